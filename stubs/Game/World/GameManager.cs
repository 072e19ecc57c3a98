// Stand-in for the host game's GameManager: the running game (floor, players, reward manager, game mode),
// created on first access with a generated floor and the primary player standing in its entrance.
using System;
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using UnityEngine;

public enum PlayableCharacters { Pilot, Convict, Eevee }

public enum CustomSynergyType { HUNT_FOR_THE_UPGRADES }

public class GameManager : BraveBehaviour
{
    public enum GameMode { NORMAL, BOSSRUSH, SUPERBOSSRUSH }
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }
    public enum LevelOverrideState { NONE, RESOURCEFUL_RAT, END_TIMES }

    static GameManager s_instance;

    public static GameManager Instance
    {
        get
        {
            if (!s_instance)
            {
                s_instance = new GameObject("_GameManager").AddComponent<GameManager>();
                s_instance.RewardManager = RewardManager.CreateDefault();
                s_instance.LoadLevel(GlobalDungeonData.ValidTilesets.CASTLEGEON, false, LevelOverrideState.NONE);
                s_instance.PrimaryPlayer = PlayerController.Create("PlayerPilot", PlayableCharacters.Pilot, 0);
                s_instance.PlacePlayers();
            }
            return s_instance;
        }
    }

    public RewardManager RewardManager;
    public Dungeon Dungeon { get; private set; }
    public Dungeon BestGenerationDungeonPrefab { get { return Dungeon; } }
    public PlayerController PrimaryPlayer { get; private set; }
    public PlayerController SecondaryPlayer { get; }
    public PlayerController[] AllPlayers { get { return new[] { PrimaryPlayer, SecondaryPlayer }.Where(p => p).ToArray(); } }
    public GameMode CurrentGameMode { get; set; }
    public GameType CurrentGameType { get { return SecondaryPlayer ? GameType.COOP_2_PLAYER : GameType.SINGLE_PLAYER; } }
    public LevelOverrideState CurrentLevelOverrideState { get { return Dungeon.LevelOverrideType; } }
    public bool IsFoyer { get; set; }

    /// <summary>Enters the foyer between runs: its NPCs are created (the Sorceress with her state machine).</summary>
    public void LoadFoyer()
    {
        IsFoyer = true;
        new GameObject("NPC_Sorceress").AddComponent<SorceressFoyerFsm>();
    }

    /// <summary>Loads the next floor: a newly generated dungeon; each player is placed in its entrance and told
    /// (OnNewFloorLoaded) once the floor is fully loaded.</summary>
    public void LoadNextLevel(GlobalDungeonData.ValidTilesets tileset = GlobalDungeonData.ValidTilesets.GUNGEON, bool glitch = false, LevelOverrideState levelOverride = LevelOverrideState.NONE)
    {
        LoadLevel(tileset, glitch, levelOverride);
        PlacePlayers();
        foreach (PlayerController p in AllPlayers) p.NotifyNewFloorLoaded();
    }

    void LoadLevel(GlobalDungeonData.ValidTilesets tileset, bool glitch, LevelOverrideState levelOverride)
    {
        foreach (Chest c in FindObjectsOfType<Chest>()) Destroy(c.gameObject);
        foreach (RewardPedestal p in FindObjectsOfType<RewardPedestal>()) Destroy(p.gameObject);
        foreach (DebrisObject d in StaticReferenceManager.AllDebris.ToArray()) Destroy(d.gameObject);
        foreach (BaseShopController s in StaticReferenceManager.AllShops.ToArray()) Destroy(s.gameObject);
        if (Dungeon) Destroy(Dungeon.gameObject);
        Dungeon = Dungeon.Generate(tileset, glitch, levelOverride);
        RoomHandler shop = Dungeon.data.rooms.First(r => r.area.PrototypeRoomSpecialSubcategory == PrototypeDungeonRoom.RoomSpecialSubCategory.STANDARD_SHOP);
        BaseShopController.Create(shop, RewardManager);
    }

    void PlacePlayers()
    {
        PlayerController[] players = AllPlayers;
        for (int i = 0; i < players.Length; i++)
        {
            players[i].transform.position = (Dungeon.data.Entrance.Center + new IntVector2(i, 0)).ToVector2();
        }
    }
}

public enum ChallengeModeType { None, ChallengeMode, ChallengeMegaMode }

/// <summary>Challenge mode: while active, its modifiers act on each projectile the game spawns, unless the
/// projectile is marked to be left alone.</summary>
public class ChallengeManager : MonoBehaviour
{
    public static ChallengeManager Instance;
    public ChallengeModeType ChallengeMode;

    public static bool CHALLENGE_MODE_ACTIVE { get { return Instance && Instance.ChallengeMode != ChallengeModeType.None; } }
    public static ChallengeModeType ChallengeModeType { get { return Instance ? Instance.ChallengeMode : ChallengeModeType.None; } }

    /// <summary>Starts challenge mode of the given kind (None ends it).</summary>
    public static void SetChallengeMode(ChallengeModeType mode)
    {
        if (!Instance) Instance = new GameObject("_ChallengeManager").AddComponent<ChallengeManager>();
        Instance.ChallengeMode = mode;
    }

    static readonly HashSet<Projectile> s_leftAlone = new HashSet<Projectile>();

    /// <summary>Marks a projectile so that challenge modifiers leave it alone.</summary>
    public static void LeaveProjectileAlone(Projectile p) { s_leftAlone.Add(p); }

    /// <summary>Called by the game for each projectile spawned: the active modifier speeds it up by half.</summary>
    public static void HandleProjectile(Projectile p)
    {
        if (!CHALLENGE_MODE_ACTIVE || !p || s_leftAlone.Remove(p)) return;
        p.Speed *= 1.5f;
    }
}

public struct QuickRestartOptions
{
    public bool GunGame;
    public ChallengeModeType ChallengeMode;
    public int NumMetas;
}

public class AmmonomiconDeathPageController : MonoBehaviour
{
    /// <summary>The cost in meta currency of a quick restart with the current run's settings.</summary>
    public static QuickRestartOptions GetNumMetasToQuickRestart()
    {
        QuickRestartOptions result = new QuickRestartOptions();
        foreach (PlayerController p in GameManager.Instance.AllPlayers)
        {
            if (p.CharacterUsesRandomGuns) { result.GunGame = true; result.NumMetas += 6; break; }
            if (p.characterIdentity == PlayableCharacters.Eevee) result.NumMetas += 5;
        }
        if (ChallengeManager.CHALLENGE_MODE_ACTIVE)
        {
            result.ChallengeMode = ChallengeManager.ChallengeModeType;
            bool veteran = GameStatsManager.Instance.GetPlayerStatValue(TrackedStats.NUMBER_DEATHS) >= 30f;
            if (ChallengeManager.ChallengeModeType == ChallengeModeType.ChallengeMode) result.NumMetas += veteran ? 1 : 6;
            else if (ChallengeManager.ChallengeModeType == ChallengeModeType.ChallengeMegaMode) result.NumMetas += veteran ? 2 : 12;
        }
        return result;
    }
}
