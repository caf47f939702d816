/*
 * Stand-in for the game's own classes, which cannot run here: plain data that the host sets, and
 * the methods that the plugin hooks, kept from being inlined so that Harmony's patches run.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using UnityEngine;

public class MissionManager : MonoBehaviour
{
    public static MissionManager Instance;
    public static ActiveMission CurrentMission;
    public static int MissionSeed;

    public MissionData missionData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMissionStarted_Client() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalizeMissionData() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class ActiveMission
{
    public Mission Mission;
}

public class Mission
{
    public string ID;
    public string MissionName;
}

public class MissionData
{
    public int enemiesKilled, targetsKilled, deaths, playersRepaired;
    public float damageDealt, damageTaken, healingDealt, friendlyFireDamageDealt;
    public int resourcesCollected, upgradesCollected;
}

public class PlayerData
{
    public static PlayerData Instance;

    public int enemiesKilled, targetsKilled, deaths, playersRepaired;
    public float damageDealt, damageTaken, healingDealt, friendlyFireDamageDealt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMissionCompleted() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMissionFailed() { }
}

public static class GameManager
{
    public static List<Player> players;
    public static int ThreatLevel;
    public static int IntensityLevel;
}

public class LevelData
{
    public static LevelData Instance;
    public Region Region;
}

public class Region
{
    public string NameID;
    public string RegionName;
}

public class Dude
{
    public string APIName;
}

public interface IUpgradable
{
    UpgradableInfo Info { get; }
}

public class UpgradableInfo
{
    public string APIName;
}

/// <summary>
/// A piece of gear that a player carries.
/// </summary>
public class Equipment : IUpgradable
{
    public UpgradableInfo Info { get; set; }
}

namespace Pigeon.Movement
{
    public class Player : Unity.Netcode.NetworkBehaviour
    {
        public static Player LocalPlayer;

        public string PlayerName;
        public Dude Character;
        public IUpgradable[] Gear;

        public PlayerInfo GetPlayerInfo()
        {
            return new PlayerInfo { name = PlayerName, character = Character };
        }
    }

    public struct PlayerInfo
    {
        public string name;
        public Dude character;
    }
}
