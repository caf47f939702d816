/*
 * Loads the recorder: Awake hooks the game through MissionRecorder.Setup, Update drives frame
 * capture and retries, and quitting makes a last write attempt for queued rows.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MycopunkShared;
using UnityEngine;

namespace MycopunkMissionLog
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("doku_macaron.mycopunk.macaroncore", "1.1.0")]
    [MycoMod(null, ModFlags.Optional)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "solnerio.mycopunk.missionlog";
        public const string Name = "Mycopunk Mission Log";
        public const string Version = "0.1.2";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        /// <summary>
        /// Hot reload is refused while a mission records or rows are still queued.
        /// </summary>
        public bool CanHotReload => !MissionRecorder.Active;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(Guid);
            MissionRecorder.Setup(_harmony);
            Hotkeys.ReportConflicts(this);
            Log.LogInfo(Name + " " + Version + " loaded. Rows go to " + MissionRecorder.FilePath);
        }

        private void Update() { MissionRecorder.Tick(); }

        /// <summary>
        /// Removes this plugin's hooks when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchSelf(); }

        private void OnApplicationQuit() { MissionRecorder.FlushPending(); }
    }
}
