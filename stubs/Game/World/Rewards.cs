// Stand-in for the host game's rewards: RewardManager (loot tables, chest prefabs, boss reward roll),
// FloorRewardData, chests (Chest: contents roll and open) and their teleported form (CachedChestData), and
// reward pedestals (RewardPedestal).
using System;
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using UnityEngine;

public class FloorRewardData
{
    /// <summary>Chance that a chest holds a gun rather than an item.</summary>
    public float GunVersusItemPercentChance = 0.5f;
    /// <summary>Weights of the boss reward qualities D, C, B, A, S.</summary>
    public float[] BossQualityWeights = { 0.1f, 0.3f, 0.3f, 0.2f, 0.1f };

    public PickupObject.ItemQuality GetRandomBossTargetQuality(System.Random safeRandom = null)
    {
        float roll = (safeRandom != null ? (float)safeRandom.NextDouble() : UnityEngine.Random.value) * BossQualityWeights.Sum();
        for (int i = 0; i < BossQualityWeights.Length; i++)
        {
            roll -= BossQualityWeights[i];
            if (roll <= 0f) return PickupObject.ItemQuality.D + i;
        }
        return PickupObject.ItemQuality.S;
    }
}

public class RewardManager : ScriptableObject
{
    public enum RewardSource { UNSPECIFIED, BOSS_KILL }

    public GenericLootTable GunsLootTable;
    public GenericLootTable ItemsLootTable;
    public Chest D_Chest, C_Chest, B_Chest, A_Chest, S_Chest, Rainbow_Chest, Synergy_Chest;

    public FloorRewardData CurrentRewardData { get; } = new FloorRewardData();
    private float ItemVsGunChanceBossReward { get { return 0.5f; } }

    /// <summary>The game's reward setup: guns and items of qualities D to S in the two loot tables; a chest prefab
    /// per quality, each with its fixed loot table.</summary>
    public static RewardManager CreateDefault()
    {
        var rm = CreateInstance<RewardManager>();
        rm.GunsLootTable = CreateInstance<GenericLootTable>();
        rm.ItemsLootTable = CreateInstance<GenericLootTable>();
        foreach (PickupObject o in PickupObjectDatabase.Instance.Objects)
            if (o && o.quality >= PickupObject.ItemQuality.D && o.quality <= PickupObject.ItemQuality.S)
                (o is Gun ? rm.GunsLootTable : rm.ItemsLootTable).defaultItemDrops.Add(new WeightedGameObject { rawGameObject = o.gameObject });
        rm.D_Chest = Chest.CreatePrefab("Chest_Brown", PickupObject.ItemQuality.D, rm.ItemsLootTable);
        rm.C_Chest = Chest.CreatePrefab("Chest_Blue", PickupObject.ItemQuality.C, rm.ItemsLootTable);
        rm.B_Chest = Chest.CreatePrefab("Chest_Green", PickupObject.ItemQuality.B, rm.GunsLootTable);
        rm.A_Chest = Chest.CreatePrefab("Chest_Red", PickupObject.ItemQuality.A, rm.GunsLootTable);
        rm.S_Chest = Chest.CreatePrefab("Chest_Black", PickupObject.ItemQuality.S, rm.GunsLootTable);
        rm.Rainbow_Chest = Chest.CreatePrefab("Chest_Rainbow", PickupObject.ItemQuality.A, rm.ItemsLootTable);
        rm.Rainbow_Chest.IsRainbowChest = true;
        rm.Synergy_Chest = Chest.CreatePrefab("Chest_Synergy", PickupObject.ItemQuality.B, rm.GunsLootTable);
        rm.Synergy_Chest.IsSynergyChest = true;
        return rm;
    }

    public Chest GetChestPrefab(PickupObject.ItemQuality quality)
    {
        switch (quality)
        {
            case PickupObject.ItemQuality.C: return C_Chest;
            case PickupObject.ItemQuality.B: return B_Chest;
            case PickupObject.ItemQuality.A: return A_Chest;
            case PickupObject.ItemQuality.S: return S_Chest;
            default: return D_Chest;
        }
    }

    static bool Holds(PlayerController player, GameObject g)
    {
        int id = g.GetComponent<PickupObject>().PickupObjectId;
        return player.HasGun(id) || player.HasPassiveItem(id) || player.activeItems.Any(a => a && a.PickupObjectId == id);
    }

    /// <summary>An object of the table of the target quality (any quality if none is left), not excluded and,
    /// unless player traits are ignored, not held by the player.</summary>
    public GameObject GetItemForPlayer(PlayerController player, GenericLootTable tableToUse, PickupObject.ItemQuality targetQuality, List<GameObject> excludedObjects, bool ignorePlayerTraits = false, System.Random safeRandom = null, bool bossStyle = false, List<GameObject> additionalExcludedObjects = null, bool forceSynergyCompletion = false, RewardSource rewardSource = RewardSource.UNSPECIFIED)
    {
        Func<GameObject, bool> allowed = g => (excludedObjects == null || !excludedObjects.Contains(g))
            && (additionalExcludedObjects == null || !additionalExcludedObjects.Contains(g))
            && (ignorePlayerTraits || !player || !Holds(player, g));
        return tableToUse.defaultItemDrops.SelectByWeight(g => allowed(g) && g.GetComponent<PickupObject>().quality == targetQuality, safeRandom)
            ?? tableToUse.defaultItemDrops.SelectByWeight(allowed, safeRandom);
    }

    /// <summary>True on glitch floors: their bosses reward guns only.</summary>
    public bool IsBossRewardForcedGun() { return GameManager.Instance.Dungeon.IsGlitchDungeon; }

    /// <summary>The boss reward: a gun or an item. A single player with few guns gets a gun by 80% on the first
    /// floor and 70% later; otherwise the base item-vs-gun chance decides; forced on glitch floors and for the
    /// first boss of a boss rush.</summary>
    public GameObject GetRewardObjectBossStyle(PlayerController player)
    {
        GameManager gm = GameManager.Instance;
        bool gun;
        bool single = gm.CurrentGameType == GameManager.GameType.SINGLE_PLAYER && player && player.inventory != null;
        if (single && gm.BestGenerationDungeonPrefab.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.CASTLEGEON && player.inventory.GunCountModified <= 3) gun = UnityEngine.Random.value > 0.2f;
        else if (single && player.inventory.GunCountModified <= 2) gun = UnityEngine.Random.value > 0.3f;
        else gun = UnityEngine.Random.value > ItemVsGunChanceBossReward;
        if (IsBossRewardForcedGun()) gun = true;
        if ((gm.CurrentGameMode == GameManager.GameMode.BOSSRUSH || gm.CurrentGameMode == GameManager.GameMode.SUPERBOSSRUSH) && !gm.Dungeon.HasGivenBossrushGun)
        {
            gm.Dungeon.HasGivenBossrushGun = true;
            gun = true;
        }
        if (gun) return GetItemForPlayer(player, GunsLootTable, CurrentRewardData.GetRandomBossTargetQuality(), null, false, null, false, null, false, RewardSource.BOSS_KILL);
        return GetRewardItemDaveStyle(player, true);
    }

    private GameObject GetRewardItemDaveStyle(PlayerController player, bool bossStyle)
    {
        return GetItemForPlayer(player, ItemsLootTable, CurrentRewardData.GetRandomBossTargetQuality(), null, false, null, bossStyle);
    }

    /// <summary>Spawns a reward chest whose loot table is rolled from the gun-versus-item chance.</summary>
    private Chest SpawnInternal(IntVector2 position, float gunVersusItemPercentChance, PickupObject.ItemQuality targetQuality, Chest overrideChestPrefab)
    {
        Chest chest = Chest.Spawn(overrideChestPrefab ? overrideChestPrefab : GetChestPrefab(targetQuality), position);
        chest.lootTable.lootTable = UnityEngine.Random.value < gunVersusItemPercentChance ? GunsLootTable : ItemsLootTable;
        return chest;
    }
}

public class Chest : DungeonPlaceableBehaviour
{
    public PickupObject.ItemQuality ChestQuality;
    public LootData lootTable = new LootData();
    public float overrideMimicChance = -1f;
    public bool IsRainbowChest;
    public bool IsSynergyChest;
    public bool IsGlitched;
    [NonSerialized] public List<PickupObject> contents;

    public bool IsLocked { get; set; }
    public bool IsOpen { get; private set; }

    /// <summary>An inactive chest prefab (not in the world) of the quality with its loot table.</summary>
    void Awake()
    {
        // A clone gets its own loot data (the engine stand-in copies plain objects by reference).
        lootTable = new LootData { lootTable = lootTable.lootTable, canDropMultipleItems = lootTable.canDropMultipleItems, overrideItemLootTables = new List<GenericLootTable>(lootTable.overrideItemLootTables) };
    }

    public static Chest CreatePrefab(string name, PickupObject.ItemQuality quality, GenericLootTable table)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<tk2dSprite>();
        Chest chest = go.AddComponent<Chest>();
        chest.ChestQuality = quality;
        chest.lootTable.lootTable = table;
        chest.IsLocked = quality != PickupObject.ItemQuality.D;
        return chest;
    }

    /// <summary>A new chest from the prefab at the cell position (its 2x1 footprint becomes occupied).</summary>
    public static Chest Spawn(Chest prefab, IntVector2 position)
    {
        Chest chest = Instantiate(prefab.gameObject).GetComponent<Chest>();
        chest.transform.position = position.ToVector2();
        chest.gameObject.SetActive(true);
        DungeonData data = GameManager.Instance.Dungeon.data;
        for (int x = 0; x < 2; x++)
            if (data.CheckInBoundsAndValid(position.x + x, position.y)) data[position.x + x, position.y].isOccupied = true;
        return chest;
    }

    public void ForceUnlock() { IsLocked = false; }
    public void BecomeGlitchChest() { IsGlitched = true; }
    public void BecomeRainbowChest() { IsRainbowChest = true; }
    /// <summary>Shows the chest on the room's minimap (nothing is drawn in the stand-in).</summary>
    public void RegisterChestOnMinimap(RoomHandler r) { }

    /// <summary>Rolls the contents: one pick from the loot table of the chest's quality raised by the tier shift
    /// (a rainbow chest gives one of each of three picks).</summary>
    private List<PickupObject> GenerateContents(PlayerController player, int tierShift, System.Random safeRandom)
    {
        var result = new List<PickupObject>();
        var quality = (PickupObject.ItemQuality)Mathf.Clamp((int)ChestQuality + tierShift, (int)PickupObject.ItemQuality.D, (int)PickupObject.ItemQuality.S);
        for (int i = 0; i < (IsRainbowChest ? 3 : 1); i++)
        {
            GameObject pick = GameManager.Instance.RewardManager.GetItemForPlayer(player, lootTable.lootTable, quality, result.Select(r => r.gameObject).ToList(), false, safeRandom);
            if (pick) result.Add(pick.GetComponent<PickupObject>());
        }
        return result;
    }

    /// <summary>The player opens the (unlocked) chest: its contents are rolled, the loader is told, the items spill out.</summary>
    public void Open(PlayerController player)
    {
        if (IsOpen || IsLocked) return;
        IsOpen = true;
        if (contents == null) contents = GenerateContents(player, 0, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
        ETGMod.Chest.OnPostOpen?.Invoke(this, player);
        LootEngine.SpewLoot(contents.Where(c => c).Select(c => c.gameObject).ToList(), transform.position);
    }
}

/// <summary>A chest taken by the Chest Teleporter: it keeps the chest's quality and flags, not its contents type.</summary>
public class CachedChestData
{
    private PickupObject.ItemQuality chestQuality;
    private bool m_synergy, m_isLocked, m_glitch, m_rainbow;

    public CachedChestData(Chest chest)
    {
        chestQuality = chest.ChestQuality;
        m_synergy = chest.IsSynergyChest;
        m_isLocked = chest.IsLocked;
        m_glitch = chest.IsGlitched;
        m_rainbow = chest.IsRainbowChest;
    }

    public void Upgrade() { if (chestQuality >= PickupObject.ItemQuality.D && chestQuality < PickupObject.ItemQuality.S) chestQuality++; }

    /// <summary>Spawns the chest again from the prefab of its quality (so with that prefab's loot table).</summary>
    public void SpawnChest(IntVector2 position)
    {
        RewardManager rm = GameManager.Instance.RewardManager;
        Chest chest = Chest.Spawn(m_synergy ? rm.Synergy_Chest : rm.GetChestPrefab(chestQuality), position);
        chest.RegisterChestOnMinimap(position.ToVector2().GetAbsoluteRoom());
        chest.IsLocked = m_isLocked;
        if (m_glitch) chest.BecomeGlitchChest();
        if (m_rainbow) chest.BecomeRainbowChest();
    }
}

public class RewardPedestal : DungeonPlaceableBehaviour
{
    public PickupObject contents;
    public bool IsBossRewardPedestal;
    public Transform spawnTransform;
    [NonSerialized] public bool pickedUp;
    [NonSerialized] private tk2dBaseSprite m_itemDisplaySprite;

    /// <summary>A pedestal at the position showing the item it holds.</summary>
    public static RewardPedestal Spawn(PickupObject contents, Vector2 position, bool isBossReward)
    {
        GameObject go = new GameObject("RewardPedestal");
        go.transform.position = position;
        go.AddComponent<tk2dSprite>();
        RewardPedestal p = go.AddComponent<RewardPedestal>();
        p.contents = contents;
        p.IsBossRewardPedestal = isBossReward;
        p.spawnTransform = new GameObject("SpawnTransform").transform;
        p.spawnTransform.parent = go.transform;
        p.spawnTransform.position = position + Vector2.up;
        GameObject display = new GameObject("ItemDisplay");
        display.transform.parent = go.transform;
        p.m_itemDisplaySprite = display.AddComponent<tk2dSprite>();
        if (contents && contents.sprite && contents.sprite.Collection) p.m_itemDisplaySprite.SetSprite(contents.sprite.Collection, contents.sprite.spriteId);
        return p;
    }
}
