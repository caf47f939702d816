/*
 * Drives the plugin as the mod loader, Unity and the game would: the real Plugin gets Awake,
 * Update, OnApplicationQuit and OnDestroy, the game's hooked methods are called so that the
 * Harmony hooks fire, and rows are read back from the file under a root folder of the test's own.
 * The recorder and the hooks are static, so tests run one at a time and each unloads the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MycopunkShared;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MycopunkMissionLog.Tests
{
    public sealed class MissionLogTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test and calls Dispose after it, so each test gets
        /// its own Plugin, game state and root folder.
        /// </summary>
        private const string DpsKey = "MycopunkShared.DpsChecker.Stats.v1";
        /// <summary>
        /// A fresh temporary folder per test instance; Dispose deletes it with everything the
        /// plugin wrote into it.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("missionlog-").FullName;
        /// <summary>
        /// Kept so Dispose can put the console back after the capture.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;
        /// <summary>
        /// The plugin's log text lands here, which is where the load test finds the loaded message.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly Plugin _plugin = new Plugin();
        /// <summary>
        /// These figures are what a finished row shows and what a left row subtracts from
        /// PlayerData; targets and upgrades stay at 0.
        /// </summary>
        private readonly MissionManager _manager = new MissionManager
        {
            missionData = new MissionData
            {
                enemiesKilled = 5, deaths = 2, damageDealt = 1234.567f, resourcesCollected = 9,
            },
        };

        /// <summary>
        /// The game's statics are set before Awake, so each test starts from a loaded plugin that
        /// already sees a mission, a region and players.
        /// </summary>
        public MissionLogTests()
        {
            // Redirected before Awake so that the loaded message is captured.
            Console.SetOut(_log);
            // The plugin's folder goes under this root, giving the MissionLog/missions-v1.tsv path
            // that LogFile reads.
            Paths.BepInExRootPath = _root;
            MissionManager.Instance = _manager;
            MissionManager.CurrentMission = new ActiveMission
            {
                Mission = new Mission { ID = "m7", MissionName = "Sweep" },
            };
            // Shows in the seed column as eight upper-case hex digits, 0000BEEF.
            MissionManager.MissionSeed = 0xBEEF;
            LevelData.Instance = new LevelData { Region = new Region { NameID = "r2", RegionName = "Spires" } };
            GameManager.ThreatLevel = 4;
            GameManager.IntensityLevel = 1;
            PlayerData.Instance = new PlayerData { enemiesKilled = 12, deaths = 7, damageDealt = 2000f };
            // Id 5 is the local player's; in the DPS test the provider's answer for 5 fills
            // my_max_dps and those for 1 and 2 fill the teammates.
            NetworkManager.Singleton = new NetworkManager { LocalClientId = 5 };
            // The row names weapon1 and weapon2 from the first two slots and grenade from the
            // fourth; no asserted column holds the third slot's name.
            var local = new Player
            {
                IsLocalPlayer = true, OwnerClientId = 5, Character = new Dude { APIName = "scout" },
                Gear = new IUpgradable[] { Gear("rifle"), Gear("pistol"), Gear("unused"), Gear("grenade") },
            };
            Player.LocalPlayer = local;
            // The players column reads 3, so the null entry is not counted; the local player is
            // left out of the mate columns, making Ash mate1 and Moss mate2, with mate3 blank and
            // mate2_character blank because Moss has no Character.
            GameManager.players = new List<Player>
            {
                new Player { OwnerClientId = 1, PlayerName = "Ash", Character = new Dude { APIName = "medic" } },
                null,
                local,
                new Player { OwnerClientId = 2, PlayerName = "Moss" },
            };
            // ModChannels is static, so a provider registered by an earlier test would still
            // answer; registering null takes it away.
            ModChannels.Register(DpsKey, null);
            // SendMessage also finds non-public methods, so this reaches Awake as Unity would.
            _plugin.SendMessage("Awake");
        }

        /// <summary>
        /// OnDestroy removes the hooks, which are static, so this plugin sees none of the next
        /// test's calls; the console is then restored and the folder deleted with its contents.
        /// </summary>
        public void Dispose()
        {
            _plugin.SendMessage("OnDestroy");
            Console.SetOut(_stdout);
            Directory.Delete(_root, true);
        }

        private string LogFile => Path.Combine(_root, "MissionLog", "missions-v1.tsv");

        private static Equipment Gear(string apiName)
        {
            return new Equipment { Info = new UpgradableInfo { APIName = apiName } };
        }

        /// <summary>
        /// One frame of the given length: all three clocks move by the same delta before Update
        /// runs. They are static and keep growing across tests, so only differences between
        /// readings matter.
        /// </summary>
        private void Frame(float ms)
        {
            Time.unscaledDeltaTime = ms / 1000f;
            Time.unscaledTime += ms / 1000f;
            Time.realtimeSinceStartup += ms / 1000f;
            _plugin.SendMessage("Update");
        }

        /// <summary>
        /// One mission through the three hooks in start, completed, finalize order, with no Update
        /// in between.
        /// </summary>
        private void PlaySuccess()
        {
            _manager.OnMissionStarted_Client();
            PlayerData.Instance.OnMissionCompleted();
            _manager.FinalizeMissionData();
        }

        /// <summary>
        /// Turns each line after the first into a dictionary keyed by header name, failing unless
        /// the header has 49 columns and each line has as many cells.
        /// </summary>
        private List<Dictionary<string, string>> Rows()
        {
            var lines = File.ReadAllLines(LogFile);
            var header = lines[0].Split('\t');
            Assert.Equal(49, header.Length);
            return lines.Skip(1).Select(line =>
            {
                var cells = line.Split('\t');
                Assert.Equal(header.Length, cells.Length);
                return header.Zip(cells).ToDictionary(p => p.First, p => p.Second);
            }).ToList();
        }

        // ----- one test a job -----
        [Fact]
        public void Load_CreatesTheFolder_HooksFiveMethods_AndLogsWhereRowsGo()
        {
            Assert.True(Directory.Exists(Path.Combine(_root, "MissionLog")));
            foreach (var method in new[]
            {
                AccessTools.Method(typeof(MissionManager), "OnMissionStarted_Client"),
                AccessTools.Method(typeof(PlayerData), "OnMissionCompleted"),
                AccessTools.Method(typeof(PlayerData), "OnMissionFailed"),
                AccessTools.Method(typeof(MissionManager), "FinalizeMissionData"),
                AccessTools.Method(typeof(MissionManager), "OnDestroy"),
            })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
            Assert.Contains("Mycopunk Mission Log 0.1.2 loaded. Rows go to " + LogFile, _log.ToString());
        }

        [Fact]
        public void FinishedMission_AppendsHeaderAndOneRow()
        {
            _manager.OnMissionStarted_Client();
            // One 1600 ms frame gives duration_s 2: the duration is written in whole seconds.
            Frame(1600f);
            PlayerData.Instance.OnMissionCompleted();
            _manager.FinalizeMissionData();

            var row = Assert.Single(Rows());
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", row["start"]);
            Assert.Equal(
                new[] { "2", "success", "m7", "Sweep", "r2", "Spires", "0000BEEF", "4", "1", "3",
                    "scout", "rifle", "pistol", "grenade" },
                new[] { "duration_s", "outcome", "mission_id", "mission", "region_id", "region", "seed",
                    "threat", "intensity", "players", "character", "weapon1", "weapon2", "grenade" }
                    .Select(column => row[column]));
            // damageDealt 1234.567 is written with two decimals as 1234.57, and the unset targets
            // and upgrades show 0 rather than blank.
            Assert.Equal(new[] { "5", "0", "1234.57", "2", "9", "0" },
                new[] { "enemies_killed", "targets_killed", "damage_dealt", "deaths", "resources", "upgrades" }
                    .Select(column => row[column]));
        }

        [Fact]
        public void ManagerDestroyedBeforeFinalization_WritesLeftRowFromPlayerDataMinusMission()
        {
            _manager.OnMissionStarted_Client();
            _manager.SendMessage("OnDestroy");

            var row = Assert.Single(Rows());
            // With no finalized data the figures are PlayerData minus the manager's: kills 12 − 5
            // = 7, damage 2000 − 1234.567 ≈ 765.43, deaths 7 − 2 = 5. PlayerData has no resource
            // or upgrade counts, and those cells are blank.
            Assert.Equal(new[] { "left", "7", "765.43", "5", "", "" },
                new[] { "outcome", "enemies_killed", "damage_dealt", "deaths", "resources", "upgrades" }
                    .Select(column => row[column]));
        }

        [Fact]
        public void Update_FeedsFrameFiguresIntoTheRow()
        {
            _manager.OnMissionStarted_Client();
            Frame(16.7f);
            Frame(16.7f);
            // A full collection in the middle of the mission, so gen2_gc counts at least one.
            GC.Collect();
            Frame(33.4f);
            Frame(260f);
            PlayerData.Instance.OnMissionCompleted();
            _manager.FinalizeMissionData();

            var row = Assert.Single(Rows());
            // Frames of 16.7, 16.7, 33.4 and 260 ms total 326.8 ms, so 4 / 0.3268 s ≈ 12.2 fps on
            // average. Four frames need one slowest frame for the 1% low, 260 ms, giving 1000 /
            // 260 ≈ 3.8. Over 25 ms are 33.4 and 260; over 50 and over 100 only 260.
            Assert.Equal(new[] { "4", "12.2", "3.8", "260.0", "2", "1", "1" },
                new[] { "frames", "fps_avg", "fps_1pct_low", "worst_ms", "over25ms", "over50ms", "over100ms" }
                    .Select(column => row[column]));
            Assert.True(int.Parse(row["gen2_gc"]) >= 1);
        }

        [Fact]
        public void DpsColumns_ComeFromTheRegisteredProvider_AndMissingTeammatesAreBlank()
        {
            // Text in the "value;kills;exact" form: 412.6 rounds to 413, Ash shows 200 with 5
            // kills and estimated 0 because exact is 1, and Moss shows 150.4 rounded to 150 with
            // estimated 1. mate3 stays blank, as there are only two teammates.
            var answers = new Dictionary<ulong, string> { { 5, "412.6;17;1" }, { 1, "200;5;1" }, { 2, "150.4;3;0" } };
            ModChannels.Register(DpsKey, new Func<ulong, string>(id => answers[id]));
            PlaySuccess();

            var row = Assert.Single(Rows());
            Assert.Equal(
                new[] { "413", "Ash", "medic", "200", "5", "0", "Moss", "", "150", "3", "1", "", "", "", "", "" },
                new[] { "my_max_dps", "mate1_name", "mate1_character", "mate1_max_dps", "mate1_kills",
                    "mate1_estimated", "mate2_name", "mate2_character", "mate2_max_dps", "mate2_kills",
                    "mate2_estimated", "mate3_name", "mate3_character", "mate3_max_dps", "mate3_kills",
                    "mate3_estimated" }.Select(column => row[column]));
        }

        [Fact]
        public void UnwritableRow_StaysQueued_AndUpdateRetriesItAfterFiveSeconds()
        {
            // A directory at the file's path makes the write fail, so the finished row stays
            // queued and CanHotReload is false while it waits.
            Directory.CreateDirectory(LogFile);
            PlaySuccess();
            Assert.False(_plugin.CanHotReload);

            Directory.Delete(LogFile);
            // 4 s after the failure no retry has run yet; by 5.1 s the retry has written the row
            // and the queue is empty again.
            Frame(4000f);
            Assert.False(File.Exists(LogFile));
            Frame(1100f);
            Assert.Equal("success", Assert.Single(Rows())["outcome"]);
            Assert.True(_plugin.CanHotReload);
        }

        [Fact]
        public void CanHotReload_IsFalseWhileRecording_AndOnDestroyRemovesTheHooks()
        {
            Assert.True(_plugin.CanHotReload);
            _manager.OnMissionStarted_Client();
            Assert.False(_plugin.CanHotReload);
            PlayerData.Instance.OnMissionCompleted();
            _manager.FinalizeMissionData();
            Assert.True(_plugin.CanHotReload);

            // With the hooks gone this mission writes no second row, and the second OnDestroy,
            // sent by Dispose, must not fail.
            _plugin.SendMessage("OnDestroy");
            PlaySuccess();
            Assert.Single(Rows());
            Assert.True(_plugin.CanHotReload);
        }

        // ----- the rules the jobs rest on -----
        [Fact]
        public void Outcome_IsFailAfterTheFailedHook_AndUnknownWhenNeitherFired()
        {
            _manager.OnMissionStarted_Client();
            PlayerData.Instance.OnMissionFailed();
            _manager.FinalizeMissionData();
            _manager.OnMissionStarted_Client();
            _manager.FinalizeMissionData();

            Assert.Equal(new[] { "fail", "unknown" }, Rows().Select(row => row["outcome"]));
        }

        [Fact]
        public void ManagerDestroyedAfterFinalization_WritesNoSecondRow()
        {
            PlaySuccess();
            _manager.SendMessage("OnDestroy");

            Assert.Equal("success", Assert.Single(Rows())["outcome"]);
        }

        [Fact]
        public void HooksFromAnotherManager_AreIgnored()
        {
            // Not MissionManager.Instance: its start begins no recording, as CanHotReload stays
            // true, and its finalize and destroy during the other manager's mission neither write
            // a row nor end that mission.
            var other = new MissionManager { missionData = new MissionData() };
            other.OnMissionStarted_Client();
            Assert.True(_plugin.CanHotReload);

            _manager.OnMissionStarted_Client();
            other.FinalizeMissionData();
            other.SendMessage("OnDestroy");
            Assert.False(File.Exists(LogFile));

            PlayerData.Instance.OnMissionCompleted();
            _manager.FinalizeMissionData();
            Assert.Equal("success", Assert.Single(Rows())["outcome"]);
        }

        [Fact]
        public void DpsCells_AreBlank_WithoutAProvider_AndWhenItsAnswerDoesNotParse()
        {
            PlaySuccess();
            // "fast" does not split into three parts, so TryParseDps rejects it and the DPS cells
            // are blank, as they are with no provider; names still come from the players list.
            ModChannels.Register(DpsKey, new Func<ulong, string>(id => "fast"));
            PlaySuccess();

            foreach (var row in Rows())
                Assert.Equal(new[] { "", "Ash", "", "", "" },
                    new[] { "my_max_dps", "mate1_name", "mate1_max_dps", "mate1_kills", "mate1_estimated" }
                        .Select(column => row[column]));
        }

        [Fact]
        public void QueuedRows_KeepTheirOrder_AndQuittingWritesThemUnderOneHeader()
        {
            // Both rows fail to write and queue in order; quitting writes them without waiting for
            // the retry delay, under a single header line.
            Directory.CreateDirectory(LogFile);
            PlaySuccess();
            _manager.OnMissionStarted_Client();
            PlayerData.Instance.OnMissionFailed();
            _manager.FinalizeMissionData();

            Directory.Delete(LogFile);
            _plugin.SendMessage("OnApplicationQuit");
            Assert.Equal(new[] { "success", "fail" }, Rows().Select(row => row["outcome"]));
            Assert.Single(File.ReadAllLines(LogFile), line => line.StartsWith("start\t"));
        }
    }
}
