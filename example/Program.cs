/*
 * Plays the host's part for one mission: creates the plugin and sends it Awake as the mod loader
 * and Unity would, sets up a mission in the game's stand-ins with a DPS provider as the DPS mod
 * would, sends Update once for each frame time given, ends the mission by the outcome named first,
 * then quits.
 * Usage: dotnet run --project example -- success|fail|none|left [frame ms ...]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MycopunkShared;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

namespace MycopunkMissionLog.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The outcome must be one of the four words; anything else prints usage and returns
            // exit code 2 before any plugin or game state is created.
            if (args.Length == 0 || Array.IndexOf(new[] { "success", "fail", "none", "left" }, args[0]) < 0)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- success|fail|none|left [frame ms ...]");
                return 2;
            }

            var plugin = new Plugin();
            plugin.SendMessage("Awake");

            var manager = new MissionManager
            {
                missionData = new MissionData
                {
                    enemiesKilled = 48, targetsKilled = 3, damageDealt = 15230.5f, damageTaken = 812.25f,
                    healingDealt = 340f, friendlyFireDamageDealt = 12.5f, deaths = 1, playersRepaired = 2,
                    resourcesCollected = 27, upgradesCollected = 4,
                },
            };
            // The recorder ignores a manager that is not MissionManager.Instance, so this must be
            // set before OnMissionStarted_Client is called.
            MissionManager.Instance = manager;
            MissionManager.CurrentMission = new ActiveMission
            {
                Mission = new Mission { ID = "mission_extract_04", MissionName = "Extraction" },
            };
            // The row writes the seed as eight uppercase hex digits, here 005EED42.
            MissionManager.MissionSeed = 0x5EED42;
            LevelData.Instance = new LevelData
            {
                Region = new Region { NameID = "region_spires", RegionName = "The Spires" },
            };
            GameManager.ThreatLevel = 3;
            GameManager.IntensityLevel = 2;
            // The player's running totals.
            PlayerData.Instance = new PlayerData
            {
                enemiesKilled = 1048, targetsKilled = 53, damageDealt = 415230.5f, damageTaken = 20812.25f,
                healingDealt = 9340f, friendlyFireDamageDealt = 212.5f, deaths = 31, playersRepaired = 40,
            };

            NetworkManager.Singleton = new NetworkManager { LocalClientId = 0 };
            // Gear slot 2 is null because the recorder reads slots 0, 1 and 3 for weapon1, weapon2
            // and grenade, giving rifle, shotgun and spore_grenade.
            var local = new Player
            {
                IsLocalPlayer = true, OwnerClientId = 0, PlayerName = "You",
                Character = new Dude { APIName = "scout" },
                Gear = new IUpgradable[] { Gear("rifle"), Gear("shotgun"), null, Gear("spore_grenade") },
            };
            Player.LocalPlayer = local;
            // Three players give a players count of 3; Ash and Moss fill two teammate groups and
            // the third is padded with blanks.
            GameManager.players = new List<Player>
            {
                local,
                new Player { OwnerClientId = 1, PlayerName = "Ash", Character = new Dude { APIName = "bruiser" } },
                new Player { OwnerClientId = 2, PlayerName = "Moss", Character = new Dude { APIName = "medic" } },
            };

            // The DPS mod's answers per client id, as "value;kills;exact".
            var dps = new Dictionary<ulong, string> { { 0, "412.5;48;1" }, { 1, "388.2;31;1" }, { 2, "120.7;9;0" } };
            // The key must match the one the recorder looks up. Moss's exact flag 0 gives
            // estimated 1, and the local player's kills are not written, only its DPS.
            ModChannels.Register("MycopunkShared.DpsChecker.Stats.v1",
                new Func<ulong, string>(id => dps.TryGetValue(id, out var text) ? text : null));

            // This starts the recording, resetting the baselines and frame figures, so any frames
            // sent before it would not count.
            manager.OnMissionStarted_Client();
            for (int i = 1; i < args.Length; i++)
            {
                // Frame times are read with the invariant culture, so "16.7" means 16.7 ms, or
                // 0.0167 s.
                float seconds = float.Parse(args[i], CultureInfo.InvariantCulture) / 1000f;
                Time.unscaledDeltaTime = seconds;
                // unscaledTime and realtimeSinceStartup accumulate the frame times: frames of 16.7
                // and 33.4 ms give a duration of 0.05 s, written as 0.
                Time.unscaledTime += seconds;
                Time.realtimeSinceStartup += seconds;
                plugin.SendMessage("Update");
            }

            switch (args[0])
            {
                case "success":
                    // The completed prefix only notes success; the row is written by the finalize
                    // postfix that follows.
                    PlayerData.Instance.OnMissionCompleted();
                    manager.FinalizeMissionData();
                    break;
                case "fail":
                    PlayerData.Instance.OnMissionFailed();
                    manager.FinalizeMissionData();
                    break;
                case "none":
                    // Without an outcome hook the finalized row gets the outcome unknown.
                    manager.FinalizeMissionData();
                    break;
                case "left":
                    // Destroying the manager before finalizing writes a left row whose stats are
                    // PlayerData minus mission values, e.g. deaths 31 - 1 = 30 and enemies 1048 -
                    // 48 = 1000, with resources and upgrades blank.
                    manager.SendMessage("OnDestroy");
                    break;
            }

            plugin.SendMessage("OnApplicationQuit");
            plugin.SendMessage("OnDestroy");
            return 0;
        }

        /// <summary>
        /// The API name is set on Info because the recorder reads Info.APIName for each gear
        /// column.
        /// </summary>
        private static Equipment Gear(string apiName)
        {
            return new Equipment { Info = new UpgradableInfo { APIName = apiName } };
        }
    }
}
