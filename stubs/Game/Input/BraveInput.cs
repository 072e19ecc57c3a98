// Stand-in for the game's per-player input buffer (BraveInput) with its pooled lists (PooledLinkedList<T>,
// ObjectPool<T>): a press of a buffered action is queued as a PressAction, a held one as a HoldAction (dropped on release).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectPool<T> where T : class
{
    readonly Func<T> create;
    readonly Stack<T> free = new Stack<T>();

    public ObjectPool(Func<T> create) { this.create = create; }

    public T Allocate() { return free.Count > 0 ? free.Pop() : create(); }

    public void Free(ref T obj)
    {
        if (obj != null) free.Push(obj);
        obj = null;
    }
}

/// <summary>A linked list that reuses its nodes.</summary>
public class PooledLinkedList<T>
{
    readonly LinkedList<T> list = new LinkedList<T>();
    readonly Stack<LinkedListNode<T>> pool = new Stack<LinkedListNode<T>>();

    public LinkedListNode<T> First { get { return list.First; } }

    public LinkedListNode<T> AddLast(T value)
    {
        LinkedListNode<T> node = pool.Count > 0 ? pool.Pop() : new LinkedListNode<T>(value);
        node.Value = value;
        list.AddLast(node);
        return node;
    }

    public void Remove(LinkedListNode<T> node)
    {
        list.Remove(node);
        pool.Push(node);
    }
}

public class BraveInput : MonoBehaviour
{
    /// <summary>An action the game buffers.</summary>
    public class BufferedInput
    {
        public GungeonActions.GungeonActionType Control;
        public BufferedInput(GungeonActions.GungeonActionType control) { Control = control; }
    }

    public class PressAction
    {
        public static ObjectPool<PressAction> Pool = new ObjectPool<PressAction>(() => new PressAction());
        public GungeonActions.GungeonActionType Control { get; private set; }
        public void SetAll(BufferedInput bufferedInput) { Control = bufferedInput.Control; }
    }

    public class HoldAction
    {
        public static ObjectPool<HoldAction> Pool = new ObjectPool<HoldAction>(() => new HoldAction());
        public GungeonActions.GungeonActionType Control { get; private set; }
        public void SetAll(BufferedInput bufferedInput) { Control = bufferedInput.Control; }
    }

    static readonly Dictionary<int, BraveInput> instances = new Dictionary<int, BraveInput>();

    public BufferedInput[] PressActions = { new BufferedInput(GungeonActions.GungeonActionType.Shoot) };
    public BufferedInput[] HoldActions = { new BufferedInput(GungeonActions.GungeonActionType.Shoot) };

    private PooledLinkedList<PressAction> m_pressActions = new PooledLinkedList<PressAction>();
    private PooledLinkedList<HoldAction> m_holdActions = new PooledLinkedList<HoldAction>();
    private GungeonActions m_activeGungeonActions = new GungeonActions();
    private readonly HashSet<GungeonActions.GungeonActionType> m_wasPressed = new HashSet<GungeonActions.GungeonActionType>();

    /// <summary>The player's actions (the game's PlayerController reads its actions from here).</summary>
    public GungeonActions ActiveActions { get { return m_activeGungeonActions; } }

    /// <summary>The input of a player (0 primary, 1 coop), made on first use.</summary>
    public static BraveInput GetInstanceForPlayer(int id)
    {
        lock (instances)
        {
            if (!instances.TryGetValue(id, out BraveInput input) || !input)
                instances[id] = input = new GameObject("BraveInput " + id).AddComponent<BraveInput>();
            return input;
        }
    }

    /// <summary>Each frame: a new press of a buffered action is queued; a held action is queued once and dropped on release.</summary>
    private void Update()
    {
        foreach (BufferedInput b in PressActions)
        {
            bool pressed = m_activeGungeonActions.GetActionFromType(b.Control).IsPressed;
            if (pressed && !m_wasPressed.Contains(b.Control))
            {
                PressAction a = PressAction.Pool.Allocate();
                a.SetAll(b);
                m_pressActions.AddLast(a);
            }
            if (pressed) m_wasPressed.Add(b.Control); else m_wasPressed.Remove(b.Control);
        }
        foreach (BufferedInput b in HoldActions)
        {
            bool pressed = m_activeGungeonActions.GetActionFromType(b.Control).IsPressed;
            LinkedListNode<HoldAction> held = null;
            for (LinkedListNode<HoldAction> n = m_holdActions.First; n != null; n = n.Next) if (n.Value.Control == b.Control) held = n;
            if (pressed && held == null)
            {
                HoldAction a = HoldAction.Pool.Allocate();
                a.SetAll(b);
                m_holdActions.AddLast(a);
            }
            else if (!pressed && held != null)
            {
                HoldAction a = held.Value;
                HoldAction.Pool.Free(ref a);
                m_holdActions.Remove(held);
            }
        }
    }
}
