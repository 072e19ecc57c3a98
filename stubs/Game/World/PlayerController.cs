// Stand-in for the host game's player (PlayerController) and its gun inventory (GunInventory): held guns,
// passives and actives, starting items, drop and give, the attack/reload/use presses and Blessed Mode's gun change.
using System;
using System.Collections.Generic;
using System.Linq;
using Dungeonator;
using UnityEngine;

public class PlayerController : GameActor
{
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public List<int> startingGunIds = new List<int>();
    public List<int> startingPassiveItemIds = new List<int>();
    public List<int> startingActiveItemIds = new List<int>();
    public PlayableCharacters characterIdentity;
    public PlayerStats stats;
    /// <summary>Synergies currently active for this player.</summary>
    public List<CustomSynergyType> ActiveExtraSynergies = new List<CustomSynergyType>();
    private GungeonActions m_activeActions;

    public event Action<PlayerController> OnTriedToInitiateAttack;
    /// <summary>Raised when a new floor has fully loaded.</summary>
    public event Action<PlayerController> OnNewFloorLoaded;
    /// <summary>Lets items change each projectile a gun of this player is about to fire.</summary>
    public Func<Gun, Projectile, Projectile> OnPreFireProjectileModifier;

    public GunInventory inventory { get; private set; }
    public int PlayerIDX { get; private set; }
    /// <summary>Blessed Mode: the gun changes to a random one at intervals.</summary>
    public bool CharacterUsesRandomGuns { get; set; }
    public Gun CurrentGun { get { return inventory.CurrentGun; } }
    public RoomHandler CurrentRoom { get { return CenterPosition.GetAbsoluteRoom(); } }

    /// <summary>Creates a player as the game does: a new object with its stats and controller components, given
    /// the character's starting items.</summary>
    public static PlayerController Create(string name, PlayableCharacters character, int playerIdx)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<tk2dSprite>();
        SpeculativeRigidbody body = go.AddComponent<SpeculativeRigidbody>();
        body.PixelColliders.Add(new PixelCollider { ManualDiameter = 12, ManualOffsetX = -6, ManualOffsetY = -6 });
        body.Initialize();
        go.AddComponent<PlayerStats>();
        PlayerController p = go.AddComponent<PlayerController>();
        p.characterIdentity = character;
        p.PlayerIDX = playerIdx;
        p.m_activeActions = BraveInput.GetInstanceForPlayer(playerIdx).ActiveActions;
        BuiltInItems.GiveStartingItems(p);
        p.stats.RecalculateStats(p);
        return p;
    }

    void Awake()
    {
        stats = gameObject.GetOrAddComponent<PlayerStats>();
        inventory = new GunInventory();
    }

    internal void NotifyNewFloorLoaded() { OnNewFloorLoaded?.Invoke(this); }

    public bool HasGun(int pickupId) { return inventory.AllGuns.Any(g => g && g.PickupObjectId == pickupId); }
    public bool HasPassiveItem(int pickupId) { return passiveItems.Any(p => p && p.PickupObjectId == pickupId); }
    public bool HasActiveBonusSynergy(CustomSynergyType synergy, bool recursionSafeguard = false) { return ActiveExtraSynergies.Contains(synergy); }

    public DebrisObject DropPassiveItem(PassiveItem item)
    {
        return passiveItems.Contains(item) ? item.Drop(this) : null;
    }

    /// <summary>Drops a gun even if it is the last one; the gun lies on the ground as an interactable.</summary>
    public DebrisObject ForceDropGun(Gun g)
    {
        if (!inventory.AllGuns.Contains(g)) return null;
        inventory.RemoveGunFromInventory(g);
        stats.RecalculateStats(this);
        RoomHandler.unassignedInteractableObjects.Add(g);
        return LootEngine.DropItemWithoutInstantiating(g.gameObject, CenterPosition, Vector2.up, 4f);
    }

    /// <summary>Blessed Mode: swaps the held guns for one random gun of the guns loot table.</summary>
    public void ChangeToRandomGun()
    {
        GameObject pick = GameManager.Instance.RewardManager.GunsLootTable.SelectByWeightWithoutDuplicates(
            CurrentGun ? new List<GameObject> { PickupObjectDatabase.GetById(CurrentGun.PickupObjectId)?.gameObject } : new List<GameObject>());
        if (!pick) return;
        foreach (Gun g in inventory.AllGuns.ToArray()) { inventory.RemoveGunFromInventory(g); Destroy(g.gameObject); }
        LootEngine.GiveItemToPlayer(pick.GetComponent<PickupObject>(), this);
    }

    /// <summary>The attack button is pressed: the game tells listeners, then the current gun fires unless it is reloading.</summary>
    public void PressAttack()
    {
        OnTriedToInitiateAttack?.Invoke(this);
        if (CurrentGun && !CurrentGun.IsReloading) CurrentGun.Attack();
    }

    /// <summary>The reload button is pressed.</summary>
    public void PressReload() { if (CurrentGun) CurrentGun.Reload(); }
}

public class GunInventory
{
    public List<Gun> AllGuns { get; } = new List<Gun>();
    public Gun CurrentGun { get; private set; }
    public int GunCountModified { get { return AllGuns.Count; } }

    public void AddGunToInventory(Gun gun, bool makeActive = true)
    {
        AllGuns.Add(gun);
        if (makeActive || !CurrentGun) CurrentGun = gun;
    }

    public void RemoveGunFromInventory(Gun gun)
    {
        AllGuns.Remove(gun);
        if (CurrentGun == gun) CurrentGun = AllGuns.LastOrDefault();
    }
}
