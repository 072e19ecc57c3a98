// Stand-in for the game's enemy parts: HealthHaver (health, boss flag), AIAnimator (facing, clips) and
// AIBulletBank (the enemy's bullet kinds and its firing, raising OnBulletSpawned for each bullet).
using System;
using System.Collections.Generic;
using Brave.BulletScript;
using UnityEngine;

public class HealthHaver : BraveBehaviour
{
    public float maximumHP = 10f;

    public bool IsBoss { get; set; }

    public float GetMaxHealth() { return maximumHP; }

    public void SetHealthMaximum(float targetValue, float? amountOfHealthToGain = null, bool keepHealthPercentage = false)
    {
        maximumHP = targetValue;
    }
}

public class AIAnimator : BraveBehaviour
{
    public float FacingDirection { get; set; }

    /// <summary>Plays the named clip once (nothing is drawn in the stand-in).</summary>
    public void PlayUntilFinished(string name, bool suppressHitStates = false, string overrideHitState = null, float warpClipDuration = -1f, bool skipChildAnimators = false) { }
}

public class AIBulletBank : BraveBehaviour
{
    [Serializable]
    public class Entry
    {
        public string Name;
        /// <summary>The projectile prefab (an inactive GameObject with a Projectile).</summary>
        public GameObject BulletObject;
        public ProjectileData ProjectileData = new ProjectileData();

        internal Entry Copy()
        {
            Entry e = (Entry)MemberwiseClone();
            e.ProjectileData = new ProjectileData { speed = ProjectileData.speed };
            return e;
        }
    }

    public List<Entry> Bullets = new List<Entry>();
    public Action<Bullet, Projectile> OnBulletSpawned;

    void Awake()
    {
        // Each enemy gets its own bullet kinds (the prefab's are templates).
        Bullets = Bullets.ConvertAll(e => e.Copy());
    }

    /// <summary>Fires one bullet of the named kind from the position in the direction (degrees), at the kind's speed;
    /// raises OnBulletSpawned with the script bullet and its projectile.</summary>
    public Projectile Fire(string name, Vector2 position, float direction)
    {
        Entry entry = Bullets.Find(e => e.Name == name);
        Bullet bullet = new Bullet { Speed = entry.ProjectileData.speed };
        GameObject go = SpawnManager.SpawnProjectile(entry.BulletObject, position, Quaternion.Euler(0f, 0f, direction));
        Projectile p = go.GetComponent<Projectile>();
        p.Owner = GetComponent<AIActor>();
        p.Shooter = specRigidbody;
        p.Speed = p.m_bulletSpeed = bullet.Speed;
        p.m_bullet = bullet;
        OnBulletSpawned?.Invoke(bullet, p);
        return p;
    }
}
