/*
 * Stand-in for the shared mod library, another mod that cannot be had here: the mod attribute,
 * hotkey conflict reports (this plugin declares no hotkeys), and the channels through which one
 * mod hands another a value by key, with the parser for the DPS text such a value returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;

namespace MycopunkShared
{
    public enum ModFlags
    {
        Optional = 1,
    }

    public class MycoMod : Attribute
    {
        public MycoMod(string id, ModFlags flags) { }
    }

    public static class Hotkeys
    {
        public static void ReportConflicts(BaseUnityPlugin plugin) { }
    }

    public static class ModChannels
    {
        private static readonly Dictionary<string, object> Channels = new Dictionary<string, object>();

        /// <summary>
        /// Called by the providing mod; registering null takes its value away.
        /// </summary>
        public static void Register(string key, object value) { Channels[key] = value; }

        /// <summary>
        /// The value registered under key, or null when there is none or it is of another type.
        /// </summary>
        public static T Get<T>(string key) where T : class
        {
            object value;
            return Channels.TryGetValue(key, out value) ? value as T : null;
        }

        /// <summary>
        /// DPS text is packed as "value;kills;exact" in invariant culture, exact being 1 or 0,
        /// e.g. "412.5;17;0" for an estimated 412.5 DPS over 17 kills.
        /// </summary>
        public static bool TryParseDps(string text, out float value, out int kills, out bool exact)
        {
            value = 0f;
            kills = 0;
            exact = false;
            if (text == null) return false;
            var parts = text.Split(';');
            if (parts.Length != 3 || (parts[2] != "1" && parts[2] != "0")) return false;
            exact = parts[2] == "1";
            return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out kills);
        }
    }
}
