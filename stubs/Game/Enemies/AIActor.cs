// Stand-in for the game's enemy (AIActor): spawned from a prefab, runs its start (the loader's start events
// around the game's cursed check), is engaged when the player is in its room, moves, runs its attack
// behaviours, and can be transmogrified into another enemy.
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

public class AIActor : GameActor
{
    public string EnemyGuid;
    public bool ForceBlackPhantom;
    public bool PreventBlackPhantom;
    public float MovementSpeed { get; set; } = 2f;
    public float LocalTimeScale { get; set; } = 1f;
    /// <summary>The attack behaviours, tried in order once engaged (a companion's when it has an owner).</summary>
    public List<BehaviorBase> Behaviors = new List<BehaviorBase>();

    public PlayerController CompanionOwner { get; set; }
    public RoomHandler ParentRoom { get; set; }
    public bool IsBlackPhantom { get { return m_isBlackPhantom; } }

    private bool m_isBlackPhantom;
    private bool m_hasBeenEngaged;
    private bool m_started;
    private BehaviorBase m_currentBehavior;

    public static AIActor Spawn(AIActor prefab, IntVector2 position, RoomHandler room)
    {
        return SpawnAt(prefab, position.ToVector2(), room);
    }

    static AIActor SpawnAt(AIActor prefab, Vector3 position, RoomHandler room)
    {
        AIActor actor = Instantiate(prefab);
        actor.gameObject.name = prefab.gameObject.name;
        actor.transform.position = position;
        actor.ParentRoom = room;
        actor.gameObject.SetActive(true);
        actor.Start();
        return actor;
    }

    void Awake()
    {
        // Each enemy gets its own behaviours (the prefab's are templates).
        Behaviors = Behaviors.ConvertAll(b => b.Copy());
    }

    /// <summary>The enemy's start: runs once, from Spawn or from the frame loop.</summary>
    void Start()
    {
        if (m_started) return;
        m_started = true;
        foreach (BehaviorBase b in Behaviors) b.Init(this);
        ETGMod.AIActor.OnPreStart?.Invoke(this);
        if (ForceBlackPhantom && !PreventBlackPhantom) BecomeBlackPhantom();
        ETGMod.AIActor.OnBlackPhantomnessCheck?.Invoke(this);
        ETGMod.AIActor.OnPostStart?.Invoke(this);
    }

    public void BecomeBlackPhantom()
    {
        m_isBlackPhantom = true;
    }

    public void UnbecomeBlackPhantom()
    {
        m_isBlackPhantom = false;
    }

    private void OnEngaged(bool isReinforcement)
    {
        m_hasBeenEngaged = true;
    }

    void Update()
    {
        PlayerController player = CompanionOwner ? CompanionOwner : GameManager.Instance.PrimaryPlayer;
        if (!m_hasBeenEngaged && !CompanionOwner && player && ParentRoom != null && player.CurrentRoom == ParentRoom)
            OnEngaged(false);
        if (!m_hasBeenEngaged && !CompanionOwner) return;

        if (m_currentBehavior != null)
        {
            if (m_currentBehavior.ContinuousUpdate() == ContinuousBehaviorResult.Finished) m_currentBehavior = null;
            return;
        }
        foreach (BehaviorBase b in Behaviors)
            if (b.Update()) { m_currentBehavior = b; return; }

        if (player)
        {
            Vector2 toPlayer = player.CenterPosition - CenterPosition;
            if (toPlayer.magnitude > 2f)
                transform.position = transform.position + (Vector3)(toPlayer.normalized * MovementSpeed * LocalTimeScale * BraveTime.DeltaTime);
        }
    }

    /// <summary>Replaces this enemy with a new one of the other kind at its place; this one is destroyed.</summary>
    public void Transmogrify(AIActor enemyPrefab, GameObject effectVFX)
    {
        if (!enemyPrefab) return;
        if (effectVFX)
        {
            GameObject vfx = Instantiate(effectVFX, transform.position, Quaternion.identity);
            vfx.SetActive(true);
        }
        SpawnAt(enemyPrefab, transform.position, ParentRoom);
        Destroy(gameObject);
    }
}
