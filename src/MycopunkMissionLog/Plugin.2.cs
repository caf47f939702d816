/*
 * Writes one tab-separated row per mission to a file under the BepInEx root, using Harmony hooks
 * on MissionManager and PlayerData. The start hook snapshots the clock and GC count and resets the
 * frame statistics, and the plugin's Update feeds frame times into them. The completion and
 * failure hooks only note the outcome. Whichever of the finalize postfix or the destroy prefix
 * arrives first builds and appends the row. The shared static `_active` flag ties these together:
 * it is set by the start hook and cleared before writing, so one started mission yields at most
 * one row.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using MycopunkShared;

namespace MycopunkMissionLog
{
    /// <summary>
    /// Appends one row per finished mission: timings, the frame-time distribution, the DPS of the local
    /// player and up to three mates, and the player-stat totals. Analysis-ready TSV.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("renbelia.mycopunk.macaroncore", BepInDependency.DependencyFlags.HardDependency)]
    [MycoMod(null, ModFlags.IsClientSide)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id passed to MissionRecorder.Setup.
        /// </summary>
        public const string Guid = "solnerio.mycopunk.missionlog";
        public const string Name = "Mycopunk Mission Log";
        public const string Version = "0.1.1";

        /// <summary>
        /// Assigned before Setup runs, because MissionRecorder reports missing or failed hooks
        /// through this logger.
        /// </summary>
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            MissionRecorder.Setup(new Harmony(Guid));
            Hotkeys.ReportConflicts(this);
            Logger.LogInfo(Name + " " + Version + " loaded. Rows go to " + MissionRecorder.FilePath);
        }

        void Update()
        {
            // Called every frame; MissionRecorder ignores the call unless a mission is being
            // recorded.
            MissionRecorder.Tick();
        }
    }

    internal static class MissionRecorder
    {
        // How many friends to record (you can play up to 4).
        const int Mates = 3;

        // Player stat fields read at the end of the mission.
        static readonly string[] StatFields =
        {
            "enemiesKilled", "targetsKilled", "damageDealt", "damageTaken", "healingDealt",
            "friendlyFireDamageDealt", "deaths", "playersRepaired", "resourcesCollected", "upgradesCollected",
        };
        /// <summary>
        /// Index-aligned with StatFields: the header uses these names, while rows are filled in
        /// StatFields order, so reordering one array without the other mislabels the stat columns.
        /// </summary>
        static readonly string[] StatColumns =
        {
            "enemies_killed", "targets_killed", "damage_dealt", "damage_taken", "healing", "friendly_fire",
            "deaths", "repairs", "resources", "upgrades",
        };

        /// <summary>
        /// Reflection handles for non-public fields; either may be null if the field does not
        /// exist, and every use checks for that.
        /// </summary>
        static readonly FieldInfo MissionDataField = AccessTools.Field(typeof(MissionManager), "missionData");
        static readonly FieldInfo PlayersField = AccessTools.Field(typeof(GameManager), "players");
        static readonly FrameStats Frames = new FrameStats();

        /// <summary>
        /// True from the start hook until Finish; it gates frame sampling and the outcome hooks,
        /// and prevents a second row from the same mission.
        /// </summary>
        static bool _active;
        /// <summary>
        /// Stays null until the completion or failure hook fires; Finish then falls back to
        /// "unknown".
        /// </summary>
        static string _outcome;
        static DateTime _startLocal;
        static float _startReal;
        /// <summary>
        /// Baseline for the gen2_gc column, which reports the number of collections since mission
        /// start.
        /// </summary>
        static int _startGen2;

        internal static string FilePath { get; private set; }

        public static void Setup(Harmony harmony)
        {
            string dir = Path.Combine(Paths.BepInExRootPath, "MissionLog");
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, "missions-v1.tsv");

            // Priority 400 equals Harmony's normal priority; the start hook is a postfix, so it
            // runs after the original method.
            Patch(harmony, typeof(MissionManager), "OnMissionStarted_Client", null, nameof(OnStarted), 400);
            // Prefixes, so the outcome is already set before the original method runs and before
            // any later finalize.
            Patch(harmony, typeof(PlayerData), "OnMissionCompleted", nameof(OnCompleted), null, 400);
            Patch(harmony, typeof(PlayerData), "OnMissionFailed", nameof(OnFailed), null, 400);
            // Postfix, so the row is built only after the original FinalizeMissionData has
            // returned.
            Patch(harmony, typeof(MissionManager), "FinalizeMissionData", null, nameof(OnFinalized), 400);
            // Last resort for missions that never finalize: leaving during the cinematic/debrief, or a
            // host ending the session, destroys the MissionManager before FinalizeMissionData runs.
            Patch(harmony, typeof(MissionManager), "OnDestroy", nameof(OnDestroyed), null, 800);
        }

        /// <summary>
        /// Resolves the method by name and attaches the named MissionRecorder methods as prefix
        /// and/or postfix. A missing method or a Harmony exception only logs a warning, so one
        /// broken hook does not prevent the others.
        /// </summary>
        static void Patch(Harmony harmony, Type type, string method, string prefix = null, string postfix = null, int priority = 400)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null) { Plugin.Log.LogWarning(type.Name + "." + method + " not found; the mission log may miss rows."); return; }
                harmony.Patch(original,
                    prefix == null ? null : new HarmonyMethod(typeof(MissionRecorder), prefix) { priority = priority },
                    postfix == null ? null : new HarmonyMethod(typeof(MissionRecorder), postfix) { priority = priority });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not hook " + type.Name + "." + method + ": " + e.Message); }
        }

        // Fed by the plugin's Update with the unscaled frame time.
        public static void Tick()
        {
            // Converts seconds to milliseconds, e.g. 0.0167 s becomes 16.7 ms; unscaled time keeps
            // pauses or slow-motion from changing the reading.
            if (_active) Frames.Add(Time.unscaledDeltaTime * 1000f);
        }

        static void OnStarted(MissionManager __instance)
        {
            // Ignores any MissionManager that is not the current singleton.
            if (__instance != MissionManager.Instance) return;
            _active = true;
            _outcome = null;
            // Local wall-clock time feeds the start column; realtimeSinceStartup gives the
            // duration independently of time scale.
            _startLocal = DateTime.Now;
            _startReal = Time.realtimeSinceStartup;
            _startGen2 = GC.CollectionCount(2);
            Frames.Clear();
        }

        /// <summary>
        /// Only while recording; if both hooks fire, the later one determines the outcome.
        /// </summary>
        static void OnCompleted() { if (_active) _outcome = "success"; }
        static void OnFailed() { if (_active) _outcome = "fail"; }

        static void OnFinalized(MissionManager __instance)
        {
            if (!_active || __instance != MissionManager.Instance) return;
            Finish(__instance, _outcome ?? "unknown", true);
        }

        static void OnDestroyed(MissionManager __instance)
        {
            if (!_active || __instance != MissionManager.Instance) return;
            // No finalize happened, so the outcome is "left" and AddStats switches to its
            // difference mode.
            Finish(__instance, "left", false);
        }

        // Writes one row per mission.
        static void Finish(MissionManager manager, string outcome, bool finalized)
        {
            // Cleared before building the row, so a failure in BuildRow or in the write still
            // stops a later OnDestroy from writing a duplicate.
            _active = false;
            try
            {
                string row = BuildRow(manager, outcome, finalized);
                // Checked before the append stream is opened, because opening it creates the file;
                // the header is written only into a new file.
                bool isNew = !File.Exists(FilePath);
                using (var w = new StreamWriter(FilePath, true, new UTF8Encoding(false)))
                {
                    // LF line endings on every platform, and UTF-8 without a BOM.
                    w.NewLine = "\n";
                    if (isNew) w.WriteLine(Header());
                    w.WriteLine(row);
                }
                Plugin.Log.LogInfo("Mission logged (" + outcome + ", " + Frames.Frames + " frames).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mission log row failed: " + e); }
        }

        static string Header()
        {
            // Must stay in step with BuildRow: 15 fixed columns, 10 stats, 1 own DPS, 3×5 mate
            // columns and 8 frame columns, for 49 in total.
            var cols = new List<string>
            {
                "start", "duration_s", "outcome", "mission_id", "mission", "region_id", "region", "seed",
                "threat", "intensity", "players", "character", "weapon1", "weapon2", "grenade",
            };
            cols.AddRange(StatColumns);
            cols.Add("my_max_dps");
            for (int i = 1; i <= Mates; i++)
                cols.AddRange(new[] { "mate" + i + "_name", "mate" + i + "_character", "mate" + i + "_max_dps", "mate" + i + "_kills", "mate" + i + "_estimated" });
            cols.AddRange(new[] { "frames", "fps_avg", "fps_1pct_low", "worst_ms", "over25ms", "over50ms", "over100ms", "gen2_gc" });
            return string.Join("\t", cols);
        }

        static string BuildRow(MissionManager manager, string outcome, bool finalized)
        {
            var c = new List<string>();
            c.Add(_startLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            // Whole seconds, e.g. 612.7 becomes "613".
            c.Add(Num(Time.realtimeSinceStartup - _startReal, "0"));
            c.Add(outcome);
            // Safe always appends exactly the requested count of cells, so a throwing or null
            // lookup leaves blanks and keeps the columns aligned.
            Safe(c, () => { var m = MissionManager.CurrentMission.Mission; return m != null ? new[] { m.ID, m.MissionName } : new[] { "", "" }; }, 2);
            Safe(c, () => { var r = LevelData.Instance != null ? LevelData.Instance.Region : null; return r != null ? new[] { r.NameID, r.RegionName } : new[] { "", "" }; }, 2);
            // Lets a re-run reproduce the procedural layout.
            Safe(c, () => new[] { MissionManager.MissionSeed.ToString("X8", CultureInfo.InvariantCulture) }, 1);
            Safe(c, () => new[] { GameManager.ThreatLevel.ToString(CultureInfo.InvariantCulture), GameManager.IntensityLevel.ToString(CultureInfo.InvariantCulture) }, 2);

            // The count column includes the local player and every non-null Player in
            // GameManager's list.
            var players = Players();
            c.Add(players.Count.ToString(CultureInfo.InvariantCulture));

            Safe(c, () =>
            {
                var p = Player.LocalPlayer;
                // Gear slots 0, 1 and 3 fill the weapon1, weapon2 and grenade columns.
                return p == null ? new[] { "", "", "", "" } : new[]
                {
                    p.Character != null ? p.Character.APIName : "",
                    GearName(p, 0), GearName(p, 1), GearName(p, 3),
                };
            }, 4);

            AddStats(c, manager, finalized);

            // Looked up by channel name each time a row is built; a null result makes every DPS
            // cell blank.
            var dps = ModChannels.Get<Func<ulong, string>>("MycopunkShared.DpsChecker.Stats.v1");
            // ulong.MaxValue stands in for the local id when no NetworkManager exists.
            ulong localId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : ulong.MaxValue;
            string myKills, myEstimated;
            c.Add(DpsText(dps, localId, out myKills, out myEstimated));
            int mates = 0;
            foreach (var player in players)
            {
                // Takes the first three non-null, non-local players in list order; any further
                // mates are skipped.
                if (player == null || player.IsLocalPlayer || mates >= Mates) continue;
                mates++;
                string name = "", character = "";
                // If player info cannot be read, the name and character stay blank while the DPS
                // columns are still filled.
                try
                {
                    var info = player.GetPlayerInfo();
                    name = info.name;
                    character = info.character != null ? info.character.APIName : "";
                }
                catch { }
                c.Add(Clean(name));
                c.Add(Clean(character));
                string kills, estimated;
                c.Add(DpsText(dps, player.OwnerClientId, out kills, out estimated));
                c.Add(kills);
                c.Add(estimated);
            }
            // Pads absent mates with five blanks each, so a solo run still has 49 columns.
            for (; mates < Mates; mates++) c.AddRange(new[] { "", "", "", "", "" });

            c.Add(Frames.Frames.ToString(CultureInfo.InvariantCulture));
            c.Add(Num(Frames.AverageFps, "0.0"));
            c.Add(Num(Frames.OnePercentLowFps, "0.0"));
            c.Add(Num(Frames.WorstMs, "0.0"));
            c.Add(Frames.Over25.ToString(CultureInfo.InvariantCulture));
            c.Add(Frames.Over50.ToString(CultureInfo.InvariantCulture));
            c.Add(Frames.Over100.ToString(CultureInfo.InvariantCulture));
            c.Add((GC.CollectionCount(2) - _startGen2).ToString(CultureInfo.InvariantCulture));
            // Cleans every cell, including game-provided names, so an embedded tab or newline
            // cannot split a row.
            for (int i = 0; i < c.Count; i++) c[i] = Clean(c[i]);
            return string.Join("\t", c);
        }

        static void AddStats(List<string> c, MissionManager manager, bool finalized)
        {
            object data = null;
            // If the mission data cannot be read, the stat fields are never found and all 10 stat
            // cells stay blank.
            try { data = MissionDataField != null ? MissionDataField.GetValue(manager) : null; } catch { }
            PlayerData pd = null;
            try { pd = PlayerData.Instance; } catch { }
            foreach (var name in StatFields)
            {
                string cell = "";
                try
                {
                    var f = data != null ? data.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                    if (f != null)
                    {
                        // After a finalize, the mission data value itself is written as the
                        // mission total.
                        double start = Convert.ToDouble(f.GetValue(data), CultureInfo.InvariantCulture);
                        if (finalized) cell = Num(start, "0.##");
                        else
                        {
                            // Destroy-only fallback: the live PlayerData value minus the mission data value.
                            var pf = (object)pd != null ? AccessTools.Field(typeof(PlayerData), name) : null;
                            if (pf != null) cell = Num(Convert.ToDouble(pf.GetValue(pd), CultureInfo.InvariantCulture) - start, "0.##");
                        }
                    }
                }
                catch { }
                // Exactly one cell per stat field, blank on any failure, so the stat block is
                // always 10 wide.
                c.Add(cell);
            }
        }

        // Max DPS of one player from the shared DPS channel ("" if the provider is absent or gives nothing usable).
        static string DpsText(Func<ulong, string> dps, ulong id, out string kills, out string estimated)
        {
            // Both out values are blank on every early return, matching the empty DPS cell.
            kills = estimated = "";
            if (dps == null) return "";
            string packed;
            try { packed = dps(id); } catch { return ""; }
            float value;
            int k;
            bool est;
            // An unparsable or empty reply leaves all three cells blank.
            if (!ModChannels.TryParseDps(packed, out value, out k, out est)) return "";
            kills = k.ToString(CultureInfo.InvariantCulture);
            estimated = est ? "1" : "0";
            // Rounded to a whole number, e.g. 1234.6 becomes "1235".
            return Num(value, "0");
        }

        static List<Player> Players()
        {
            var list = new List<Player>();
            try
            {
                // Read as a static field (null target); entries that are not Player are dropped.
                var players = PlayersField != null ? PlayersField.GetValue(null) as IEnumerable : null;
                if (players != null) foreach (var o in players) { var p = o as Player; if (p != null) list.Add(p); }
            }
            catch { }
            return list;
        }

        static string GearName(Player player, int index)
        {
            var gear = player.Gear;
            // Blank when the gear array is null, the slot is out of range, or the item or its Info
            // is null.
            return gear == null || index >= gear.Length || gear[index] == null ? "" : gear[index].Info != null ? gear[index].Info.APIName : "";
        }

        static void Safe(List<string> c, Func<string[]> get, int count)
        {
            string[] values = null;
            try { values = get(); } catch { }
            // Truncates or pads the returned array to count, and turns null elements into empty
            // strings.
            for (int i = 0; i < count; i++) c.Add(values != null && i < values.Length ? values[i] ?? "" : "");
        }

        static string Num(double v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }

        static string Clean(string s)
        {
            // Replaces each tab, CR and LF with a space; null becomes "".
            return string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    // Whole-run frame-time stats. 0.25 ms histogram buckets cover 0-250 ms; slower frames are rare and
    // kept exactly. The 1% low resolves to a bucket bound except across the 250 ms line.
    internal sealed class FrameStats
    {
        /// <summary>
        /// 1000 buckets of 0.25 ms cover frames from 0 up to, but not including, 250 ms.
        /// </summary>
        const float BucketMs = 0.25f;
        const int Buckets = 1000;

        readonly int[] _histogram = new int[Buckets];
        /// <summary>
        /// Exact times of frames at or above 250 ms, kept unsorted until the 1% low is requested.
        /// </summary>
        readonly List<float> _long = new List<float>();

        public int Frames { get; private set; }
        public double TotalMs { get; private set; }
        public float WorstMs { get; private set; }
        public int Over25 { get; private set; }
        public int Over50 { get; private set; }
        public int Over100 { get; private set; }

        public void Clear()
        {
            Array.Clear(_histogram, 0, Buckets);
            _long.Clear();
            Frames = 0;
            TotalMs = 0;
            WorstMs = 0;
            Over25 = Over50 = Over100 = 0;
        }

        public void Add(float ms)
        {
            // Zero, negative, NaN and infinite samples are dropped entirely and do not count as
            // frames.
            if (ms <= 0f || float.IsNaN(ms) || float.IsInfinity(ms)) return;
            Frames++;
            TotalMs += ms;
            if (ms > WorstMs) WorstMs = ms;
            if (ms >= 25f) Over25++;
            if (ms >= 50f) Over50++;
            if (ms >= 100f) Over100++;
            // E.g. 16.6 ms gives 66.4, so bucket 66 (16.5–16.75 ms); 250 ms gives 1000 and goes
            // into the exact list.
            int bucket = (int)(ms / BucketMs);
            if (bucket < Buckets) _histogram[bucket]++;
            else _long.Add(ms);
        }

        /// <summary>
        /// Frames per total milliseconds, e.g. 3600 frames over 60000 ms give 60 fps; 0 when
        /// nothing was recorded.
        /// </summary>
        public float AverageFps { get { return TotalMs > 0 ? (float)(Frames * 1000.0 / TotalMs) : 0f; } }

        public float OnePercentLowFps
        {
            get
            {
                if (Frames == 0) return 0f;
                // The slowest 1% of frames, rounded up with a minimum of one, e.g. 3600 frames
                // give 36 and 50 frames give 1.
                int worst = Math.Max(1, (int)Math.Ceiling(Frames * 0.01));
                // When the exact long frames alone cover that count, the answer is exact. E.g.
                // with 5 long frames and worst = 3, the ascending sort puts the third-slowest at
                // index 2.
                if (_long.Count >= worst)
                {
                    _long.Sort();
                    return 1000f / _long[_long.Count - worst];
                }
                // Otherwise it walks the buckets from the slowest, adding counts to the long
                // frames until worst is reached, and returns the fps at that bucket's upper bound.
                // E.g. stopping in bucket 132 gives 1000 / 33.25 ≈ 30.1 fps.
                int rank = _long.Count;
                for (int bucket = Buckets - 1; bucket >= 0; bucket--)
                {
                    rank += _histogram[bucket];
                    if (rank >= worst) return 1000f / ((bucket + 1) * BucketMs);
                }
                return 0f;
            }
        }
    }
}
