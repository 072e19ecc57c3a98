// Stand-in for the host game's guns (Gun, ProjectileModule) and the gun behaviours the mod touches
// (MaxNumberAliveModifier: a limit of live projectiles; RechargeGunModifier: reload presses counted during a reload).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class ProjectileModule
{
    public List<Projectile> projectiles = new List<Projectile>();
}

public class Gun : PickupObject, IPlayerInteractable
{
    public StatModifier[] passiveStatModifiers = new StatModifier[0];
    public ProjectileModule DefaultModule = new ProjectileModule();
    [NonSerialized] GameActor m_owner;
    [NonSerialized] bool m_isReloading;
    [NonSerialized] float m_reloadElapsed;
    [NonSerialized] readonly List<Projectile> m_liveProjectiles = new List<Projectile>();

    /// <summary>Raised on each reload press: (owner, gun, manual).</summary>
    [field: NonSerialized] public event Action<PlayerController, Gun, bool> OnReloadPressed;

    /// <summary>Aim angle in degrees.</summary>
    public float CurrentAngle { get; set; }
    public GameActor CurrentOwner { get { return m_owner; } }
    public bool IsReloading { get { return m_isReloading; } }

    public override void Pickup(PlayerController player)
    {
        m_owner = player;
        player.inventory.AddGunToInventory(this, true);
        player.stats.RecalculateStats(player);
    }

    /// <summary>Fires the module's projectile from the owner along the aim; the owner's items may swap the projectile first.</summary>
    public Projectile Attack()
    {
        Projectile prefab = DefaultModule.projectiles.FirstOrDefault();
        if (!prefab) return null;
        PlayerController player = m_owner as PlayerController;
        if (player && player.OnPreFireProjectileModifier != null)
            foreach (Func<Gun, Projectile, Projectile> modifier in player.OnPreFireProjectileModifier.GetInvocationList()) prefab = modifier(this, prefab);
        Vector3 origin = m_owner ? (Vector3)m_owner.CenterPosition : transform.position;
        Projectile p = SpawnManager.SpawnProjectile(prefab.gameObject, origin, Quaternion.Euler(0f, 0f, CurrentAngle), true).GetComponent<Projectile>();
        p.Owner = m_owner;
        p.PossibleSourceGun = this;
        MaxNumberAliveModifier limit = GetComponent<MaxNumberAliveModifier>();
        if (limit)
        {
            m_liveProjectiles.RemoveAll(x => !x);
            while (m_liveProjectiles.Count >= Math.Max(limit.MaxNumberAlive, 1)) { Destroy(m_liveProjectiles[0].gameObject); m_liveProjectiles.RemoveAt(0); }
            m_liveProjectiles.Add(p);
        }
        return p;
    }

    /// <summary>The reload button: every press is reported (the one that starts a reload is not during it), then
    /// a reload starts unless one is running.</summary>
    public void Reload()
    {
        OnReloadPressed?.Invoke(m_owner as PlayerController, this, true);
        if (!m_isReloading) { m_isReloading = true; m_reloadElapsed = 0f; }
    }

    /// <summary>A reload takes one second.</summary>
    void Update()
    {
        if (m_isReloading && (m_reloadElapsed += BraveTime.DeltaTime) >= 1f) m_isReloading = false;
    }
}

public class MaxNumberAliveModifier : MonoBehaviour
{
    /// <summary>Most projectiles of this gun alive at once; firing past it removes the oldest.</summary>
    public int MaxNumberAlive = 10;
}

public class RechargeGunModifier : MonoBehaviour
{
    [NonSerialized] private bool m_wasReloading;
    [NonSerialized] private int m_counter;
    [NonSerialized] Gun m_gun;

    /// <summary>Damage multiplier earned by the presses of the last reload: 0.1 more per press.</summary>
    public float CurrentDamageMultiplier { get; private set; } = 1f;

    void Start()
    {
        m_gun = GetComponent<Gun>();
        m_gun.OnReloadPressed += HandleReloadPressed;
    }

    void HandleReloadPressed(PlayerController player, Gun gun, bool manual)
    {
        if (!gun.IsReloading) return;
        if (!m_wasReloading) { m_counter = 0; m_wasReloading = true; }
        m_counter++;
    }

    void Update()
    {
        if (m_wasReloading && m_gun && !m_gun.IsReloading)
        {
            m_wasReloading = false;
            CurrentDamageMultiplier = 1f + 0.1f * m_counter;
        }
    }
}
