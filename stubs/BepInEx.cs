/*
 * Stand-in for the BepInEx mod loader, which cannot run here: the plugin attributes, the plugin
 * base class with a logger that prints to the console, and the loader's root folder.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { Name = name; }

        public string Name { get; }
    }

    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder BepInEx under the current directory unless the host points it elsewhere.
        /// </summary>
        public static string BepInExRootPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + _source + "] " + data); }

        public void LogWarning(object data) { Console.WriteLine("[Warning:" + _source + "] " + data); }
    }
}
