// Stand-in for the game's projectiles: Projectile (a fired bullet that moves itself each frame), ProjectileData,
// ProjectileVolleyData and the game's volley firing (VolleyUtility), SpawnManager.SpawnProjectile and VFXPool.
using System;
using System.Collections.Generic;
using Brave.BulletScript;
using UnityEngine;

[Serializable]
public class ProjectileData
{
    public float speed = 10f;
}

public class Projectile : BraveBehaviour
{
    public ProjectileData baseData = new ProjectileData();
    public Func<Vector2, Vector2> ModifyVelocity;
    public Gun PossibleSourceGun;
    /// <summary>While true the projectile does not steer itself: it moves by its rigidbody's Velocity, which
    /// its controller (e.g. an orbiting attack) sets.</summary>
    public bool ManualControl;

    public GameActor Owner { get; set; }
    public SpeculativeRigidbody Shooter { get; set; }
    public float Speed { get; set; }
    public Vector2 Direction { get; set; } = Vector2.right;
    /// <summary>The bullet script driving this projectile, if any (set by AIBulletBank).</summary>
    [NonSerialized] internal Bullet m_bullet;
    [NonSerialized] internal float m_bulletSpeed;

    void Awake() { Speed = baseData.speed; }

    /// <summary>On its first frame, after whoever fired it could mark it to be left alone, the active challenge
    /// modifiers act on it.</summary>
    void Start() { ChallengeManager.HandleProjectile(this); }

    void Update()
    {
        float dt = BraveTime.DeltaTime;
        if (m_bullet != null)
        {
            // The script sets the projectile's speed when it changes its own; its time scale scales its time.
            if (m_bullet.Speed != m_bulletSpeed) Speed = m_bulletSpeed = m_bullet.Speed;
            dt *= m_bullet.TimeScale;
        }
        SpeculativeRigidbody body = specRigidbody;
        Vector2 velocity = ManualControl && body ? body.Velocity : Direction.normalized * Speed;
        if (!ManualControl && body) body.Velocity = velocity;
        if (ModifyVelocity != null) velocity = ModifyVelocity(velocity);
        transform.position = transform.position + (Vector3)(velocity * dt);
    }
}

public class ProjectileVolleyData : ScriptableObject
{
    /// <summary>The projectile prefabs fired together, each along the volley's direction.</summary>
    public List<Projectile> projectiles = new List<Projectile>();
}

public static class VolleyUtility
{
    public static void FireVolley(ProjectileVolleyData volley, Vector2 position, Vector2 direction, GameActor owner)
    {
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        foreach (Projectile prefab in volley.projectiles)
        {
            Projectile p = SpawnManager.SpawnProjectile(prefab.gameObject, position, Quaternion.Euler(0f, 0f, angle)).GetComponent<Projectile>();
            p.Owner = owner;
            p.Shooter = owner ? owner.specRigidbody : null;
        }
    }
}

public static class SpawnManager
{
    /// <summary>A new projectile from the (inactive) prefab, placed, aimed along the rotation and activated.</summary>
    public static GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, bool ignoresPools = true)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        go.name = prefab.name;
        go.SetActive(true);
        Projectile p = go.GetComponent<Projectile>();
        if (p) p.Direction = rotation * Vector3.right;
        return go;
    }
}

public class VFXPool
{
    /// <summary>Shows the pool's visual effect at the position (nothing is drawn in the stand-in).</summary>
    public void SpawnAtPosition(Vector3 position, float zRotation = 0f, Transform parent = null) { }
}
