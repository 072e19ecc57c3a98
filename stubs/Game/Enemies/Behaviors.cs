// Stand-in for the game's enemy behaviours: the behaviour bases (BehaviorBase, BasicAttackBehavior,
// ContinuousBehaviorResult) and the attacks of the built-in enemies: the spin attacks (SpinAttackBehavior) of the
// Gunjurer (WizardSpinShootBehavior) and the Skusket (SpinBulletsBehavior), the Baby Good Mimic's
// BabyGoodMimicAttackBehavior, a plain shot and a beam.
using System.Collections.Generic;
using UnityEngine;

public enum ContinuousBehaviorResult { Ongoing, Finished }

public abstract class BehaviorBase
{
    protected AIActor m_aiActor;
    protected AIAnimator m_aiAnimator;

    internal BehaviorBase Copy() { return (BehaviorBase)MemberwiseClone(); }

    internal virtual void Init(AIActor actor)
    {
        m_aiActor = actor;
        m_aiAnimator = actor.GetComponent<AIAnimator>();
    }

    /// <summary>Called each frame while no attack runs; true starts this one, which then gets ContinuousUpdate
    /// each frame until it answers Finished.</summary>
    public virtual bool Update() { return false; }

    public virtual ContinuousBehaviorResult ContinuousUpdate() { return ContinuousBehaviorResult.Finished; }

}

public abstract class BasicAttackBehavior : BehaviorBase
{
    public float Cooldown = 2f;
    protected float m_cooldownTimer;

    /// <summary>Counts the cooldown down in the actor's time; true (and the cooldown restarts) when it is over.</summary>
    public override bool Update()
    {
        m_cooldownTimer -= BraveTime.DeltaTime * m_aiActor.LocalTimeScale;
        if (m_cooldownTimer > 0f) return false;
        m_cooldownTimer = Cooldown;
        return true;
    }
}

/// <summary>Fires one bullet of the bank at the player.</summary>
public class ShootBulletBehavior : BasicAttackBehavior
{
    public string BulletName = "default";

    public override bool Update()
    {
        PlayerController player = GameManager.Instance.PrimaryPlayer;
        if (!base.Update() || !player) return false;
        Vector2 to = player.CenterPosition - m_aiActor.CenterPosition;
        m_aiActor.bulletBank.Fire(BulletName, m_aiActor.CenterPosition, Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg);
        return false;
    }
}

/// <summary>Fires a beam and waits until it has ended.</summary>
public class ShootBeamBehavior : BasicAttackBehavior
{
    public BasicBeamController BeamPrefab;
    private BasicBeamController m_beam;

    public override bool Update()
    {
        if (!base.Update()) return false;
        m_beam = Object.Instantiate(BeamPrefab, m_aiActor.CenterPosition, Quaternion.identity);
        m_beam.Owner = m_aiActor;
        m_beam.gameObject.SetActive(true);
        return true;
    }

    public override ContinuousBehaviorResult ContinuousUpdate()
    {
        return m_beam && m_beam.State != BasicBeamController.BeamState.Ended ? ContinuousBehaviorResult.Ongoing : ContinuousBehaviorResult.Finished;
    }
}

/// <summary>The spin attacks: bullets spawned in a circle around the actor orbit it (angle advanced in the actor's
/// time, the bullets steered there through their rigidbody velocity), then fly off outwards. Each enemy's kind
/// declares its own ContinuousUpdate, so a hook on one kind leaves the other alone.</summary>
public abstract class SpinAttackBehavior : BasicAttackBehavior
{
    public string BulletName = "default";
    public int NumBullets;
    public float BulletCircleRadius, SpinSpeed, SpinTime;
    private List<Tuple<Projectile, float>> m_bulletPositions = new List<Tuple<Projectile, float>>();
    private float m_spinTimer;

    internal override void Init(AIActor actor)
    {
        base.Init(actor);
        m_bulletPositions = new List<Tuple<Projectile, float>>();
    }

    public override bool Update()
    {
        if (!base.Update()) return false;
        m_bulletPositions.Clear();
        for (int i = 0; i < NumBullets; i++)
        {
            float angle = 360f * i / NumBullets;
            Projectile p = m_aiActor.bulletBank.Fire(BulletName, m_aiActor.CenterPosition + Dir(angle) * BulletCircleRadius, angle);
            p.ManualControl = true;
            p.specRigidbody.Velocity = Vector2.zero;
            m_bulletPositions.Add(new Tuple<Projectile, float>(p, angle));
        }
        m_spinTimer = 0f;
        return true;
    }

    /// <summary>Advances the orbit; once the time is over the bullets are released along their angle and Finished.</summary>
    protected ContinuousBehaviorResult Spin()
    {
        float dt = BraveTime.DeltaTime;
        float actorDt = dt * m_aiActor.LocalTimeScale;
        m_spinTimer += actorDt;
        m_bulletPositions.RemoveAll(t => !t.First);
        if (m_spinTimer >= SpinTime)
        {
            foreach (Tuple<Projectile, float> t in m_bulletPositions)
            {
                t.First.ManualControl = false;
                t.First.Direction = Dir(t.Second);
            }
            m_bulletPositions.Clear();
            return ContinuousBehaviorResult.Finished;
        }
        Vector2 center = m_aiActor.CenterPosition;
        foreach (Tuple<Projectile, float> t in m_bulletPositions)
        {
            t.Second += SpinSpeed * actorDt;
            Vector2 target = center + Dir(t.Second) * BulletCircleRadius;
            t.First.specRigidbody.Velocity = dt > 0f ? (target - (Vector2)t.First.transform.position) / dt : Vector2.zero;
        }
        return ContinuousBehaviorResult.Ongoing;
    }

    static Vector2 Dir(float degrees)
    {
        return new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad));
    }
}

/// <summary>The Gunjurer's spin attack: a ring of bullets orbits it, then is shot outwards.</summary>
public class WizardSpinShootBehavior : SpinAttackBehavior
{
    public override ContinuousBehaviorResult ContinuousUpdate() { return Spin(); }
}

/// <summary>The Skusket's spinning bullets: a ring of bullets orbits it, then flies off outwards.</summary>
public class SpinBulletsBehavior : SpinAttackBehavior
{
    public override ContinuousBehaviorResult ContinuousUpdate() { return Spin(); }
}

/// <summary>The Baby Good Mimic companion's attack: NumberOfAttacks volleys in random directions, one every
/// TimeBetweenAttacks, fired through the game's volley firing.</summary>
public class BabyGoodMimicAttackBehavior : BasicAttackBehavior
{
    public string AttackAnimationName = "attack";
    public int NumberOfAttacks = 3;
    public float TimeBetweenAttacks = 0.25f;
    public VFXPool ShootVFX = new VFXPool();
    public ProjectileVolleyData Volley;
    private float m_continuousElapsed;
    private float m_continuousShotTimer;

    public override bool Update()
    {
        if (!base.Update()) return false;
        m_continuousElapsed = 0f;
        m_continuousShotTimer = 0f;
        return true;
    }

    public override ContinuousBehaviorResult ContinuousUpdate()
    {
        if (m_continuousElapsed > NumberOfAttacks * TimeBetweenAttacks) return ContinuousBehaviorResult.Finished;
        m_continuousShotTimer -= BraveTime.DeltaTime;
        if (m_continuousShotTimer <= 0f)
        {
            Vector2 vector = Random.insideUnitCircle.normalized;
            float angle = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg;
            m_aiAnimator.FacingDirection = angle;
            if (m_aiAnimator != null) m_aiAnimator.PlayUntilFinished(AttackAnimationName, true);
            ShootVFX.SpawnAtPosition(m_aiActor.CenterPosition, angle);
            VolleyUtility.FireVolley(Volley, m_aiActor.CenterPosition, vector, m_aiActor.CompanionOwner);
            m_continuousShotTimer += TimeBetweenAttacks;
        }
        m_continuousElapsed += BraveTime.DeltaTime;
        return ContinuousBehaviorResult.Ongoing;
    }
}
