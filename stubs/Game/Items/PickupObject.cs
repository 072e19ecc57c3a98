// Stand-in for the host game's items: PickupObject (+ItemQuality), passive items, active items (use, cooldown,
// consumption, drop and pick-up), their journal entries (EncounterTrackable, JournalEntry) and the item
// database (PickupObjectDatabase, index = PickupObjectId).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PickupObject : BraveBehaviour
{
    public enum ItemQuality { EXCLUDED = -100, SPECIAL = -50, COMMON = 0, D = 1, C = 2, B = 3, A = 4, S = 5 }

    public int PickupObjectId = -1;
    public string itemName;
    public ItemQuality quality;
    public bool PreventStartingOwnerFromDropping;
    public bool CanBeDropped = true;
    public int purchasePrice = 20;

    public int PurchasePrice { get { return purchasePrice; } }

    /// <summary>The journal's display name from the items string table, else the item's own name.</summary>
    public string DisplayName
    {
        get
        {
            EncounterTrackable et = encounterTrackable;
            return et && !string.IsNullOrEmpty(et.journalData.PrimaryDisplayName) ? StringTableManager.GetItemsString(et.journalData.PrimaryDisplayName) : itemName;
        }
    }

    public virtual bool CanActuallyBeDropped(PlayerController owner) { return CanBeDropped; }

    /// <summary>The player takes this item.</summary>
    public virtual void Pickup(PlayerController player) { }
}

[Serializable]
public class JournalEntry
{
    public string PrimaryDisplayName;
    public string NotificationPanelDescription;
    public string AmmonomiconFullEntry;
    public string AmmonomiconSprite;
    public bool SuppressInAmmonomicon;
}

public class EncounterTrackable : MonoBehaviour
{
    public static bool SuppressNextNotification;
    public JournalEntry journalData = new JournalEntry();
    /// <summary>Flags that must be set before the item counts as unlocked.</summary>
    public List<GungeonFlags> prerequisites = new List<GungeonFlags>();

    public bool PrerequisitesMet() { return prerequisites.All(f => GameStatsManager.Instance.GetFlag(f)); }
}

public class PassiveItem : PickupObject
{
    public StatModifier[] passiveStatModifiers = new StatModifier[0];
    [NonSerialized] protected PlayerController m_owner;

    public PlayerController Owner { get { return m_owner; } }

    public override void Pickup(PlayerController player)
    {
        m_owner = player;
        player.passiveItems.Add(this);
        player.stats.RecalculateStats(player);
    }

    /// <summary>The owner drops the item; it lies on the ground.</summary>
    public virtual DebrisObject Drop(PlayerController player)
    {
        player.passiveItems.Remove(this);
        m_owner = null;
        player.stats.RecalculateStats(player);
        return LootEngine.DropItemWithoutInstantiating(gameObject, player.CenterPosition, Vector2.up, 4f);
    }
}

public class PlayerItem : PickupObject
{
    public bool consumable;
    public float damageCooldown;
    public float timeCooldown;
    public StatModifier[] passiveStatModifiers = new StatModifier[0];
    [NonSerialized] public PlayerController LastOwner;
    [NonSerialized] protected bool m_isCurrentlyActive;
    [NonSerialized] protected float m_remainingDamageCooldown;
    [NonSerialized] protected float m_remainingTimeCooldown;
    [NonSerialized] bool m_wasDropped;

    public bool IsCurrentlyActive { get { return m_isCurrentlyActive; } }
    public bool IsOnCooldown { get { return m_remainingDamageCooldown > 0f || m_remainingTimeCooldown > 0f; } }

    protected virtual void Update()
    {
        if (m_remainingTimeCooldown > 0f) m_remainingTimeCooldown -= BraveTime.DeltaTime;
    }

    /// <summary>The user presses the use button: ends an active effect, or plays the cooldown effect, or does
    /// the effect (a consumable item is then used up, any other goes on cooldown).</summary>
    public void Use(PlayerController user)
    {
        if (m_isCurrentlyActive) { DoActiveEffect(user); return; }
        if (IsOnCooldown) { DoOnCooldownEffect(user); return; }
        DoEffect(user);
        if (consumable)
        {
            user.activeItems.Remove(this);
            user.stats.RecalculateStats(user);
            Destroy(gameObject);
        }
        else
        {
            m_remainingDamageCooldown = damageCooldown;
            m_remainingTimeCooldown = timeCooldown;
        }
    }

    protected virtual void DoEffect(PlayerController user) { }
    protected virtual void DoActiveEffect(PlayerController user) { }
    protected virtual void DoOnCooldownEffect(PlayerController user) { }

    /// <summary>Takes over the state (cooldowns) of another instance of this item.</summary>
    protected virtual void CopyStateFrom(PlayerItem other)
    {
        m_remainingDamageCooldown = other.m_remainingDamageCooldown;
        m_remainingTimeCooldown = other.m_remainingTimeCooldown;
    }

    protected virtual void OnPreDrop(PlayerController user) { }

    /// <summary>A dropped item picked up again comes to the player as a new item that takes over its state.</summary>
    public override void Pickup(PlayerController player)
    {
        if (m_wasDropped)
        {
            PlayerItem fresh = Instantiate(gameObject).GetComponent<PlayerItem>();
            fresh.CopyStateFrom(this);
            Destroy(gameObject);
            fresh.Pickup(player);
            return;
        }
        LastOwner = player;
        player.activeItems.Add(this);
        player.stats.RecalculateStats(player);
    }

    /// <summary>The held item leaves the player and a copy carrying its state lies on the ground.</summary>
    public DebrisObject Drop(PlayerController player, float overrideForce = 4f)
    {
        OnPreDrop(player);
        player.activeItems.Remove(this);
        player.stats.RecalculateStats(player);
        PlayerItem dropped = Instantiate(gameObject).GetComponent<PlayerItem>();
        dropped.CopyStateFrom(this);
        dropped.m_wasDropped = true;
        Destroy(gameObject);
        return LootEngine.DropItemWithoutInstantiating(dropped.gameObject, player.CenterPosition, Vector2.up, overrideForce);
    }
}

public class PickupObjectDatabase : ScriptableObject
{
    static PickupObjectDatabase s_instance;

    public static PickupObjectDatabase Instance
    {
        get
        {
            if (!s_instance)
            {
                s_instance = CreateInstance<PickupObjectDatabase>();
                BuiltInItems.Register(s_instance);
            }
            return s_instance;
        }
    }

    public List<PickupObject> Objects = new List<PickupObject>();

    public static PickupObject GetById(int id) { return id >= 0 && id < Instance.Objects.Count ? Instance.Objects[id] : null; }

    public static PickupObject GetByName(string name)
    {
        return Instance.Objects.FirstOrDefault(o => o && (o.name == name || o.itemName == name));
    }
}
