// Stand-in for the host game's item kinds that the mod names: marker passives (crest, map, bank items, mastery
// token, special key), the Superhot watch, Chance Bullets, the shield, the drill and the Chest Teleporter.
using System;
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using UnityEngine;

public class CathedralCrestItem : PassiveItem { }
public class GungeonMapItem : PassiveItem { }
public class BankBagItem : PassiveItem { }
public class BankMaskItem : PassiveItem { }
public class PaydayDrillItem : PlayerItem { }

public class BasicStatPickup : PassiveItem
{
    public bool IsMasteryToken;
}

public class SpecialKeyItem : PassiveItem
{
    public enum SpecialKeyType { RESOURCEFUL_RAT_LAIR }
    public SpecialKeyType keyType;
}

/// <summary>While its owner stands still, time slows to a quarter (a BraveTime multiplier on the watch's object).</summary>
public class SuperhotItem : PassiveItem
{
    [NonSerialized] private bool m_active;

    void Update()
    {
        bool still = m_owner && m_owner.specRigidbody && m_owner.specRigidbody.Velocity == Vector2.zero;
        if (still && !m_active) { m_active = true; BraveTime.SetTimeScaleMultiplier(0.25f, gameObject); }
        else if (!still && m_active) { m_active = false; BraveTime.ClearMultiplier(gameObject); }
    }

    protected override void OnDestroy() { base.OnDestroy(); }
}

/// <summary>Chance Bullets: by its chance, a fired projectile is replaced by another gun's projectile.</summary>
public class ProjectileRandomizerItem : PassiveItem
{
    public float ChanceToReplace = 0.25f;

    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
        player.OnPreFireProjectileModifier += HandlePreFireProjectileModification;
    }

    public override DebrisObject Drop(PlayerController player)
    {
        player.OnPreFireProjectileModifier -= HandlePreFireProjectileModification;
        return base.Drop(player);
    }

    private Projectile HandlePreFireProjectileModification(Gun sourceGun, Projectile sourceProjectile)
    {
        if (UnityEngine.Random.value >= ChanceToReplace) return sourceProjectile;
        GameObject other = GameManager.Instance.RewardManager.GunsLootTable.defaultItemDrops.SelectByWeight(
            g => g.GetComponent<Gun>() is Gun gun && gun.PickupObjectId != sourceGun.PickupObjectId && gun.DefaultModule.projectiles.Count > 0);
        return other ? other.GetComponent<Gun>().DefaultModule.projectiles[0] : sourceProjectile;
    }
}

/// <summary>Shield of the Maiden: use raises the shield, using it again while raised lowers it.</summary>
public class ActiveShieldItem : PlayerItem
{
    protected override void DoEffect(PlayerController user) { m_isCurrentlyActive = true; }
    protected override void DoActiveEffect(PlayerController user) { m_isCurrentlyActive = false; }
}

/// <summary>Use teleports the chests of the user's room away; they reappear on the next floor.</summary>
public class ChestTeleporterItem : PlayerItem
{
    public float ChanceToBossFoyerAndUpgrade = 0.25f;
    [NonSerialized] private List<CachedChestData> m_chestos = new List<CachedChestData>();
    [NonSerialized] private bool m_isSpawning;

    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
        if (LastOwner == player) player.OnNewFloorLoaded += HandleNewFloorLoaded;
    }

    protected override void OnPreDrop(PlayerController user) { user.OnNewFloorLoaded -= HandleNewFloorLoaded; }

    protected override void DoEffect(PlayerController user)
    {
        RoomHandler room = user.CurrentRoom;
        foreach (Chest chest in FindObjectsOfType<Chest>())
        {
            if (chest.IsOpen || ((Vector2)chest.transform.position).GetAbsoluteRoom() != room) continue;
            m_chestos.Add(new CachedChestData(chest));
            Destroy(chest.gameObject);
        }
    }

    /// <summary>Each cached chest goes to the entrance, or (by chance, upgraded) to the boss foyer; a chest that
    /// finds no free spot there is lost.</summary>
    private void HandleNewFloorLoaded(PlayerController obj)
    {
        if (m_isSpawning) return;
        m_isSpawning = true;
        DungeonData data = GameManager.Instance.Dungeon.data;
        RoomHandler foyer = FindBossFoyer();
        foreach (CachedChestData chest in m_chestos)
        {
            RoomHandler room = data.Entrance;
            if (foyer != null && UnityEngine.Random.value < ChanceToBossFoyerAndUpgrade) { chest.Upgrade(); room = foyer; }
            IntVector2? cell = room.GetRandomAvailableCell(IntVector2.One * 5, CellTypes.FLOOR, false, null);
            if (!cell.HasValue) continue;
            chest.SpawnChest(cell.Value + IntVector2.One);
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++) data[cell.Value + IntVector2.One + new IntVector2(x, y)].isOccupied = true;
        }
        m_chestos.Clear();
        m_isSpawning = false;
    }

    protected override void CopyStateFrom(PlayerItem other) { base.CopyStateFrom(other); }

    /// <summary>The room next to the boss room on the way from the entrance.</summary>
    public static RoomHandler FindBossFoyer()
    {
        RoomHandler boss = GameManager.Instance.Dungeon.data.rooms.FirstOrDefault(r => r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS);
        return boss?.connectedRooms.FirstOrDefault(r => r.distanceFromEntrance < boss.distanceFromEntrance);
    }
}
