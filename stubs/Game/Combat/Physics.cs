// Stand-in for the game's physics types: PhysicsEngine (pixel units), SpeculativeRigidbody, PixelCollider, CollisionLayer.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum CollisionLayer { HighObstacle }

public static class PhysicsEngine
{
    public const int PixelsPerUnit = 16;

    public static int UnitToPixel(float unit) { return (int)Math.Round(unit * PixelsPerUnit); }
}

public class PixelCollider
{
    public enum PixelColliderGeneration { Circle }

    public PixelColliderGeneration ColliderGenerationMode;
    public CollisionLayer CollisionLayer;
    public int ManualOffsetX, ManualOffsetY, ManualDiameter;
    [NonSerialized] internal SpeculativeRigidbody m_body;

    internal PixelCollider Copy() { return (PixelCollider)MemberwiseClone(); }

    /// <summary>Centre of the circle in world units: the body's position plus the pixel offset and radius.</summary>
    public Vector2 UnitCenter
    {
        get
        {
            Vector2 origin = m_body ? (Vector2)m_body.transform.position : Vector2.zero;
            float r = ManualDiameter / 2f;
            return origin + new Vector2(ManualOffsetX + r, ManualOffsetY + r) / PhysicsEngine.PixelsPerUnit;
        }
    }
}

public class SpeculativeRigidbody : BraveBehaviour
{
    public List<PixelCollider> PixelColliders = new List<PixelCollider>();
    public Action<SpeculativeRigidbody, PixelCollider, SpeculativeRigidbody, PixelCollider> OnPreRigidbodyCollision;

    /// <summary>Units per second; projectiles move by it (see Projectile).</summary>
    public Vector2 Velocity { get; set; }

    public PixelCollider HitboxPixelCollider { get { return PixelColliders.Count > 0 ? PixelColliders[0] : null; } }

    public Vector2 UnitCenter { get { return HitboxPixelCollider != null ? HitboxPixelCollider.UnitCenter : (Vector2)transform.position; } }

    void Awake()
    {
        // A clone gets its own colliders (the engine stand-in copies plain objects by reference).
        PixelColliders = PixelColliders.ConvertAll(c => c.Copy());
        Initialize();
    }

    /// <summary>Binds the colliders to this body, so that their positions follow it.</summary>
    public void Initialize()
    {
        foreach (PixelCollider c in PixelColliders) c.m_body = this;
    }
}
