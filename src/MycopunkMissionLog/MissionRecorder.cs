/*
 * Records one tab-separated row per mission. Harmony hooks on the mission manager and player data
 * start a recording, note the outcome, and end it either at finalization or when the manager is
 * destroyed first. Meanwhile, Tick feeds each frame's unscaled time into one shared FrameStats.
 * Finishing builds a fixed-order row of mission, loadout, stat, teammate DPS and frame columns and
 * queues it. FlushPending appends queued rows in order; a row that fails stays queued and is
 * retried by Tick every five seconds or at quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using Unity.Netcode;

namespace MycopunkMissionLog
{
    // Fixed-size frame-time histogram.
    internal sealed class FrameStats
    {
        /// <summary>
        /// Buckets of 0.25 ms, 1000 of them, cover frames under 250 ms; slower frames go to _long
        /// with their exact value, so memory stays fixed for ordinary frames.
        /// </summary>
        private const float BucketMs = 0.25f;
        private const int Buckets = 1000;
        private readonly int[] _histogram = new int[Buckets];
        private readonly List<float> _long = new List<float>();

        public int Frames { get; private set; }
        public double TotalMs { get; private set; }
        public float WorstMs { get; private set; }
        /// <summary>
        /// Threshold counts are cumulative: a 60 ms frame increments both Over25 and Over50.
        /// </summary>
        public int Over25 { get; private set; }
        public int Over50 { get; private set; }
        public int Over100 { get; private set; }

        /// <summary>
        /// Called when a mission starts, so the figures cover only that mission.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_histogram, 0, Buckets);
            _long.Clear();
            Frames = Over25 = Over50 = Over100 = 0;
            TotalMs = 0;
            WorstMs = 0;
        }

        public void Add(float ms)
        {
            // Zero, negative, NaN and infinite deltas are dropped without counting a frame, so
            // they affect neither the average nor the 1% low.
            if (ms <= 0f || float.IsNaN(ms) || float.IsInfinity(ms)) return;
            Frames++;
            TotalMs += ms;
            if (ms > WorstMs) WorstMs = ms;
            if (ms >= 25f) Over25++;
            if (ms >= 50f) Over50++;
            if (ms >= 100f) Over100++;

            // Example: 33.4 ms / 0.25 = 133.6, truncated to bucket 133; 250 ms and above give 1000
            // or more and are kept exactly.
            int bucket = (int)(ms / BucketMs);
            if (bucket < Buckets) _histogram[bucket]++;
            else _long.Add(ms);
        }

        /// <summary>
        /// Frames per second over the recorded time, e.g. 3600 frames in 60000 ms gives 60; 0 when
        /// nothing was recorded.
        /// </summary>
        public float AverageFps =>
            TotalMs > 0 ? (float)(Frames * 1000.0 / TotalMs) : 0f;

        public float OnePercentLowFps
        {
            get
            {
                if (Frames == 0) return 0f;
                // The 1% low is the rate of the need-th slowest frame, where need is 1% of frames
                // rounded up and at least 1, e.g. 250 frames give need 3.
                int need = Math.Max(1, (int)Math.Ceiling(Frames * 0.01));
                // When enough slow frames are held exactly, sorting ascending and indexing need
                // from the end yields that frame; the sort reorders _long in place, which the
                // histogram path does not depend on.
                if (_long.Count >= need)
                {
                    _long.Sort();
                    return 1000f / _long[_long.Count - need];
                }
                int got = _long.Count;
                // Otherwise count down from the slowest bucket, starting with the exact slow
                // frames already counted; the bucket that reaches need reports its upper edge, so
                // bucket 133 gives 1000 / 33.5 ≈ 29.9 fps, at most 0.25 ms of frame time off.
                for (int i = Buckets - 1; i >= 0; i--)
                {
                    got += _histogram[i];
                    if (got >= need) return 1000f / ((i + 1) * BucketMs);
                }
                return 0f;
            }
        }
    }

    internal static class MissionRecorder
    {
        /// <summary>
        /// Number of teammate column groups; further teammates are not written and missing ones are
        /// padded with blanks.
        /// </summary>
        private const int Mates = 3;
        /// <summary>
        /// Order must match the values AddStats adds, since Header and BuildRow build their lists
        /// independently.
        /// </summary>
        private static readonly string[] StatColumns =
        {
            "enemies_killed", "targets_killed", "damage_dealt", "damage_taken", "healing",
            "friendly_fire", "deaths", "repairs", "resources", "upgrades",
        };

        /// <summary>
        /// Shared across missions and reset by OnStarted; only Tick adds to it, and only while
        /// _active.
        /// </summary>
        private static readonly FrameStats Frames = new FrameStats();
        /// <summary>
        /// _active is set by OnStarted and cleared by Finish; _outcome stays null until a completed
        /// or failed hook fires; the _start fields are baselines subtracted when the row is built.
        /// </summary>
        private static bool _active;
        private static float _nextRetry;
        private static string _outcome;
        private static DateTime _startLocal;
        private static float _startReal;
        private static int _startGen2;

        /// <summary>
        /// Bytes and Offset are fixed on the first write attempt so retries write the same bytes at
        /// the same place; Offset -1 means no attempt yet.
        /// </summary>
        private sealed class PendingRow
        {
            public string Row;
            public byte[] Bytes;
            public long Offset = -1;
        }

        private static readonly Queue<PendingRow> Pending = new Queue<PendingRow>();

        internal static string FilePath { get; private set; }
        /// <summary>
        /// Stays true while rows wait in the queue, which keeps the plugin from allowing a hot
        /// reload before they are written.
        /// </summary>
        internal static bool Active => _active || Pending.Count > 0;

        public static void Setup(Harmony harmony)
        {
            // The directory is created at setup so later writes only need to open the file.
            string dir = Path.Combine(Paths.BepInExRootPath, "MissionLog");
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, "missions-v1.tsv");
            // Each hook is applied separately so a failing one is logged and the others still
            // work; the patch classes carry their own targets, and the strings here only feed the
            // warning.
            Patch(harmony, typeof(StartedPatch), "MissionManager", "OnMissionStarted_Client");
            Patch(harmony, typeof(CompletedPatch), "PlayerData", "OnMissionCompleted");
            Patch(harmony, typeof(FailedPatch), "PlayerData", "OnMissionFailed");
            Patch(harmony, typeof(FinalizedPatch), "MissionManager", "FinalizeMissionData");
            Patch(harmony, typeof(DestroyedPatch), "MissionManager", "OnDestroy");
        }

        private static void Patch(Harmony harmony, Type patch, string type, string method)
        {
            try { harmony.CreateClassProcessor(patch).Patch(); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not hook " +
                type + "." + method + ": " + e.Message); }
        }

        // ----- frame capture and retry -----
        public static void Tick()
        {
            // Unscaled delta keeps pauses or time-scale changes from distorting the frame figures;
            // retries are throttled by _nextRetry, which FlushPending pushes 5 s ahead.
            if (_active) Frames.Add(Time.unscaledDeltaTime * 1000f);
            if (Pending.Count > 0 && Time.unscaledTime >= _nextRetry) FlushPending();
        }

        // ----- mission lifecycle -----
        [HarmonyPatch(typeof(MissionManager), "OnMissionStarted_Client")]
        private static class StartedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(MissionManager __instance) { OnStarted(__instance); }
        }

        private static void OnStarted(MissionManager manager)
        {
            // Only the current singleton manager starts a recording; starting again while active
            // resets the baselines and discards frames gathered so far.
            if (manager != MissionManager.Instance) return;
            _active = true;
            _outcome = null;
            _startLocal = DateTime.Now;
            _startReal = Time.realtimeSinceStartup;
            _startGen2 = GC.CollectionCount(2);
            Frames.Clear();
        }

        [HarmonyPatch(typeof(PlayerData), "OnMissionCompleted")]
        private static class CompletedPatch
        {
            [HarmonyPrefix]
            private static void Prefix() { OnCompleted(); }
        }

        /// <summary>
        /// The outcome prefixes only note the result; if both fire, the later one wins. The row
        /// itself is written at finalization or destruction.
        /// </summary>
        private static void OnCompleted() { if (_active) _outcome = "success"; }

        [HarmonyPatch(typeof(PlayerData), "OnMissionFailed")]
        private static class FailedPatch
        {
            [HarmonyPrefix]
            private static void Prefix() { OnFailed(); }
        }

        private static void OnFailed() { if (_active) _outcome = "fail"; }

        [HarmonyPatch(typeof(MissionManager), "FinalizeMissionData")]
        private static class FinalizedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(MissionManager __instance) { OnFinalized(__instance); }
        }

        private static void OnFinalized(MissionManager manager)
        {
            // A finalized mission takes the noted outcome, or unknown when neither outcome hook
            // fired.
            if (!_active || manager != MissionManager.Instance) return;
            Finish(manager, _outcome ?? "unknown", true);
        }

        [HarmonyPatch(typeof(MissionManager), "OnDestroy")]
        private static class DestroyedPatch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(MissionManager __instance) { OnDestroyed(__instance); }
        }

        private static void OnDestroyed(MissionManager manager)
        {
            // Destruction before finalization writes a left row with finalized false; after
            // finalization _active is already false, so no second row is written. Priority.First
            // runs this ahead of other prefixes on the same method.
            if (!_active || manager != MissionManager.Instance) return;
            Finish(manager, "left", false);
        }

        private static void Finish(MissionManager manager, string outcome, bool finalized)
        {
            // Cleared before building, so a failure while preparing the row still ends the
            // recording and no later hook can write a duplicate; a row that fails here is logged
            // and never queued.
            _active = false;
            try
            {
                Pending.Enqueue(new PendingRow { Row = BuildRow(manager, outcome, finalized) });
                FlushPending();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mission log row could not be prepared: " + e);
            }
        }

        // ----- writing -----
        internal static void FlushPending()
        {
            // Set first, so every exit, success or failure, pushes the next Tick retry 5 s out.
            _nextRetry = Time.unscaledTime + 5f;
            while (Pending.Count > 0)
            {
                // Peeking and dequeuing only after success keeps rows in order: a failure breaks
                // out and later rows wait behind it.
                var pending = Pending.Peek();
                try
                {
                    // OpenOrCreate creates the file on first use; FileShare.Read lets other
                    // programs read but not write while the row is appended.
                    using (var stream = new FileStream(FilePath, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.Read))
                    {
                        if (pending.Offset < 0)
                        {
                            // The first attempt pins the row to the current end of file and
                            // encodes it as UTF-8 without a byte-order mark, with the header
                            // prefixed only when the file is empty.
                            pending.Offset = stream.Length;
                            pending.Bytes = new UTF8Encoding(false).GetBytes(
                                (pending.Offset == 0 ? Header() + "\n" : "") + pending.Row + "\n");
                        }
                        // A file shorter than the pinned offset has lost content, so the row stays
                        // queued instead of landing at a wrong place.
                        if (stream.Length < pending.Offset)
                            throw new IOException("Mission log was shortened while a row was pending.");
                        stream.Position = pending.Offset;
                        // Bytes already past the offset must be this row's own prefix from an
                        // earlier partial attempt. Example: offset 1200, a 300-byte row, 120 bytes
                        // landed before a failure: same is 120, those bytes are compared, and the
                        // other 180 are written from 1320. If all 300 are present, nothing is
                        // written and the row is dequeued.
                        int same = (int)Math.Min(stream.Length - pending.Offset, pending.Bytes.Length);
                        for (int i = 0; i < same; i++)
                        {
                            // A mismatch means other data occupies the spot; throwing keeps the
                            // row queued rather than overwriting it.
                            if (stream.ReadByte() != pending.Bytes[i])
                                throw new IOException("Mission log changed while a row was pending.");
                        }
                        if (same < pending.Bytes.Length)
                        {
                            stream.Position = pending.Offset + same;
                            stream.Write(pending.Bytes, same, pending.Bytes.Length - same);
                            stream.Flush();
                        }
                    }
                    Pending.Dequeue();
                    Plugin.Log.LogInfo("Mission log row saved.");
                }
                catch (Exception e)
                {
                    // Stopping at the first failure leaves this row and all later ones queued for
                    // the next retry.
                    Plugin.Log.LogWarning("Mission log row pending; retrying: " + e.Message);
                    break;
                }
            }
        }

        private static string Header()
        {
            // These names and BuildRow's values must keep the same order and count, 49 columns in
            // all.
            var h = new List<string>
            {
                "start", "duration_s", "outcome", "mission_id", "mission", "region_id",
                "region", "seed", "threat", "intensity", "players", "character", "weapon1",
                "weapon2", "grenade",
            };
            h.AddRange(StatColumns);
            h.Add("my_max_dps");
            for (int i = 1; i <= Mates; i++)
                h.AddRange(new[] { "mate" + i + "_name", "mate" + i + "_character",
                    "mate" + i + "_max_dps", "mate" + i + "_kills", "mate" + i + "_estimated" });
            h.AddRange(new[] { "frames", "fps_avg", "fps_1pct_low", "worst_ms",
                "over25ms", "over50ms", "over100ms", "gen2_gc" });
            return string.Join("\t", h);
        }

        /// <summary>
        /// Cells are added in Header's order; each game lookup goes through Safe or fixed padding,
        /// so a failure leaves blanks instead of shifting columns.
        /// </summary>
        private static string BuildRow(MissionManager manager, string outcome, bool finalized)
        {
            var c = new List<string>();
            c.Add(_startLocal.ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture));
            // Wall-clock duration in whole seconds, rounded by the 0 format.
            c.Add(Num(Time.realtimeSinceStartup - _startReal, "0"));
            c.Add(outcome);
            Safe(c, () =>
            {
                var mission = MissionManager.CurrentMission.Mission;
                return mission != null ? new[] { mission.ID, mission.MissionName }
                    : new[] { "", "" };
            }, 2);
            Safe(c, () =>
            {
                var region = LevelData.Instance != null ? LevelData.Instance.Region : null;
                return region != null ? new[] { region.NameID, region.RegionName }
                    : new[] { "", "" };
            }, 2);
            // Eight uppercase hex digits, zero-padded.
            Safe(c, () => new[]
            {
                MissionManager.MissionSeed.ToString("X8", CultureInfo.InvariantCulture),
            }, 1);
            Safe(c, () => new[]
            {
                GameManager.ThreatLevel.ToString(CultureInfo.InvariantCulture),
                GameManager.IntensityLevel.ToString(CultureInfo.InvariantCulture),
            }, 2);

            // Counts every non-null player, the local one included.
            var players = Players();
            c.Add(players.Count.ToString(CultureInfo.InvariantCulture));
            Safe(c, () =>
            {
                var p = Player.LocalPlayer;
                if (p == null) return new[] { "", "", "", "" };
                // Character, then gear slots 0, 1 and 3 for the weapon1, weapon2 and grenade
                // columns.
                return new[] { p.Character != null ? p.Character.APIName : "",
                    GearName(p, 0), GearName(p, 1), GearName(p, 3) };
            }, 4);

            AddStats(c, manager, finalized);

            // The DPS source is looked up by key through the shared mod channel; when nothing is
            // registered there, every DPS, kill and estimate cell stays blank.
            var dps = MycopunkShared.ModChannels.Get<Func<ulong, string>>(
                "MycopunkShared.DpsChecker.Stats.v1");
            ulong localId = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.LocalClientId : ulong.MaxValue;
            string kills, estimated;
            // Only the DPS figure is kept for the local player; its kill and estimate outputs are
            // overwritten in the teammate loop.
            c.Add(DpsText(dps, localId, out kills, out estimated));

            int written = 0;
            foreach (var p in players)
            {
                // Skips null and local players and takes at most Mates teammates in list order;
                // the loop below pads unfilled slots with five blanks each.
                if (p == null || p.IsLocalPlayer) continue;
                if (written == Mates) break;
                written++;
                string name = "", character = "";
                // Name and character fall back to blank if the info lookup throws.
                try { var info = p.GetPlayerInfo(); name = info.name;
                    character = info.character != null ? info.character.APIName : ""; }
                catch { }
                c.Add(Clean(name)); c.Add(Clean(character));
                c.Add(DpsText(dps, p.OwnerClientId, out kills, out estimated));
                // The estimated column gets 0 when the parse reports exact and 1 otherwise.
                c.Add(kills); c.Add(estimated);
            }
            for (; written < Mates; written++)
                c.AddRange(new[] { "", "", "", "", "" });

            c.Add(Frames.Frames.ToString(CultureInfo.InvariantCulture));
            c.Add(Num(Frames.AverageFps, "0.0"));
            c.Add(Num(Frames.OnePercentLowFps, "0.0"));
            c.Add(Num(Frames.WorstMs, "0.0"));
            c.Add(Frames.Over25.ToString(CultureInfo.InvariantCulture));
            c.Add(Frames.Over50.ToString(CultureInfo.InvariantCulture));
            c.Add(Frames.Over100.ToString(CultureInfo.InvariantCulture));
            // Gen-2 collections since the mission started.
            c.Add((GC.CollectionCount(2) - _startGen2).ToString(CultureInfo.InvariantCulture));

            // Cleaning every cell turns nulls into empty strings and tabs or line breaks into
            // spaces, so no value can add a column or split the row.
            for (int i = 0; i < c.Count; i++) c[i] = Clean(c[i]);
            return string.Join("\t", c);
        }

        private static void AddStats(List<string> c, MissionManager manager, bool finalized)
        {
            var mission = manager.missionData;
            PlayerData data = null;
            // A failing PlayerData lookup leaves data null instead of aborting the row.
            try { data = PlayerData.Instance; } catch { }
            double[] now =
            {
                mission.enemiesKilled, mission.targetsKilled, mission.damageDealt,
                mission.damageTaken, mission.healingDealt, mission.friendlyFireDamageDealt,
                mission.deaths, mission.playersRepaired, mission.resourcesCollected,
                mission.upgradesCollected,
            };
            double?[] before = data == null ? null : new double?[]
            {
                data.enemiesKilled, data.targetsKilled, data.damageDealt, data.damageTaken,
                data.healingDealt, data.friendlyFireDamageDealt, data.deaths,
                data.playersRepaired, null, null,
            };
            // Finalized rows take the mission value directly. Left rows take the PlayerData value
            // minus the mission value, e.g. 7 deaths against 2 gives 5. Resources and upgrades
            // have no PlayerData counterpart and stay blank there, as do all stats when PlayerData
            // is missing.
            for (int i = 0; i < now.Length; i++)
            {
                string value = "";
                // The 0.## format rounds to two decimals and drops trailing zeros: 12.345 gives
                // 12.35, 3 gives 3.
                if (finalized) value = Num(now[i], "0.##");
                else if (before != null && before[i].HasValue) value = Num(before[i].Value - now[i], "0.##");
                c.Add(value);
            }
        }

        private static string DpsText(Func<ulong, string> dps, ulong id,
            out string kills, out string estimated)
        {
            kills = estimated = "";
            // A missing provider, a throwing provider or unparseable text all yield blank cells.
            if (dps == null) return "";
            string text;
            try { text = dps(id); }
            catch { return ""; }
            float value;
            int killCount;
            bool exact;
            if (MycopunkShared.ModChannels.TryParseDps(text, out value,
                out killCount, out exact))
            {
                kills = killCount.ToString(CultureInfo.InvariantCulture);
                estimated = exact ? "0" : "1";
                return Num(value, "0");
            }
            return "";
        }

        private static List<Player> Players()
        {
            var players = new List<Player>();
            try
            {
                // A failure while enumerating still returns the players collected so far.
                if (GameManager.players != null)
                    foreach (var player in GameManager.players)
                        if (player != null) players.Add(player);
            }
            catch { }
            return players;
        }

        private static string GearName(Player player, int index)
        {
            var gear = player.Gear;
            // A missing gear array, a short array or an empty slot yields a blank.
            if (gear == null || index >= gear.Length || gear[index] == null) return "";
            var info = gear[index].Info;
            return info != null ? info.APIName : "";
        }

        /// <summary>
        /// Always adds exactly count cells: exceptions and missing, short or null values become
        /// blanks, and extra values are dropped.
        /// </summary>
        private static void Safe(List<string> c, Func<string[]> get, int count)
        {
            string[] values = null;
            try { values = get(); } catch { }
            for (int i = 0; i < count; i++)
                c.Add(values != null && i < values.Length ? values[i] ?? "" : "");
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the system locale.
        /// </summary>
        private static string Num(double v, string format)
        {
            return v.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string Clean(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\r', ' ')
                .Replace('\n', ' ');
        }
    }
}
