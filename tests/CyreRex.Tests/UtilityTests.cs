// The mod's library utilities, called as the mod's other code and other mods call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyreRex.Options;
using CyreRex.Utilities;
using UnityEngine;
using Xunit;

namespace CyreRex.Tests;

public class UtilityTests
{
    /// <summary>
    /// The single-bit values 1, 2, 4 and 8 let the EnumHelpers tests combine flags.
    /// </summary>
    [Flags] public enum Bits { None = 0, A = 1, B = 2, C = 4, D = 8 }

    [Fact]
    public void UtilitiesAnswerAsTheirCallersUseThem()
    {
        // TryToEnum maps "Enable" to On. Its last argument, when false, turns off the
        // case-insensitive matching, as the enum test further down shows.
        Assert.True(EnumHelpers.TryToEnum("Enable", out AEnableDisableOption.EnableDisableOption on, true));
        Assert.Equal(AEnableDisableOption.EnableDisableOption.On, on);
        var messages = new ThreadSafeLinkedList<string>();
        messages.EnqueueOne("a"); messages.EnqueueOne("b");
        // DequeueAll returns the items in enqueue order; they are copied into a LinkedList here.
        var list = new LinkedList<string>(messages.DequeueAll());
        // Removing the first node returns the node after it, and that node now leads the list.
        Assert.Equal("b", list.RemoveAndGetNextNode(list.First).Value);
        Assert.Equal(new[] { "b" }, list);
        Assert.Equal(new byte[] { 1, 2 }, OtherUtilities.StreamToByteArray(new MemoryStream(new byte[] { 1, 2 })));
    }

    /// <summary>
    /// Checks one tuple size: the count and item types, then a get and set at each position. It
    /// also checks that a value of the wrong type throws InvalidCastException without changing the
    /// item, and that -1 and n throw ArgumentOutOfRangeException.
    /// </summary>
    static void CheckTuple(ITuple t, object[] values, object[] others)
    {
        int n = values.Length;
        Assert.Equal(n, t.Count());
        Assert.Equal(values.Select(v => v.GetType()), t.ItemTypes());
        // The clone is taken before any SetItem, so it must keep the original values even after t
        // is changed.
        ITuple clone = t.Clone();
        for (int i = 0; i < n; i++)
        {
            Assert.Equal(values[i].GetType(), t.ItemType(i));
            Assert.Equal(values[i], t.GetItem(i));
            t.SetItem(i, others[i]);
            Assert.Equal(others[i], t.GetItem(i));
            Assert.Equal(values[i], clone.GetItem(i));
            Assert.Throws<InvalidCastException>(() => t.SetItem(i, new object()));
            Assert.Equal(others[i], t.GetItem(i));
        }
        foreach (int bad in new[] { -1, n })
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => t.ItemType(bad));
            Assert.Throws<ArgumentOutOfRangeException>(() => t.GetItem(bad));
            Assert.Throws<ArgumentOutOfRangeException>(() => t.SetItem(bad, values[0]));
        }
    }

    [Fact]
    public void TuplesCountTypeGetSetAndCloneEachPositionAndRejectOthers()
    {
        CheckTuple(new Tuple<int>(1), new object[] { 1 }, new object[] { 2 });
        CheckTuple(new Tuple<int, string>(1, "a"), new object[] { 1, "a" }, new object[] { 2, "b" });
        CheckTuple(new Tuple<int, string, double>(1, "a", 1.5), new object[] { 1, "a", 1.5 }, new object[] { 2, "b", 2.5 });
        CheckTuple(new Tuple<int, string, double, char>(1, "a", 1.5, 'a'), new object[] { 1, "a", 1.5, 'a' }, new object[] { 2, "b", 2.5, 'b' });
        CheckTuple(new Tuple<int, string, double, char, long>(1, "a", 1.5, 'a', 1L), new object[] { 1, "a", 1.5, 'a', 1L }, new object[] { 2, "b", 2.5, 'b', 2L });
        // A tuple whose last item is itself a tuple counts as extended; a flat pair does not.
        Assert.True(new Tuple<int, Tuple<string, int>>(1, new Tuple<string, int>("a", 2)).HasExtendedTuple());
        Assert.False(new Tuple<int, string>(1, "a").HasExtendedTuple());
    }

    [Fact]
    public void QueuesKeepOrderDequeueAllAndInsertAtTheFront()
    {
        // Even though it was built with the argument 1, the queue takes and holds five items
        // below.
        var q = new ThreadSafeQueue<string>(1);
        // Each operation comes in a plain form and a form with an out success flag. With no other
        // thread holding the lock, every flag must come back true.
        q.EnqueueOne("a"); q.EnqueueAll(new[] { "b", "c" }); q.EnqueueOne("d", out bool o1); q.EnqueueAll(new[] { "e" }, out bool o2);
        Assert.Equal(5, q.Count());
        Assert.Equal(5, q.Count(out bool o3));
        Assert.Equal("a", q.DequeueOne());
        Assert.Equal("b", q.DequeueOne(out bool o4));
        Assert.Equal(new[] { "c", "d", "e" }, q.DequeueAll());
        // An empty queue returns null from DequeueOne and an empty array from DequeueAll, in both
        // forms.
        Assert.True(q.DequeueOne() == null && q.DequeueAll().Length == 0 && q.DequeueOne(out _) == null && q.DequeueAll(out _).Length == 0);
        q.EnqueueOne("f");
        Assert.Equal(new[] { "f" }, q.DequeueAll(out bool o5));
        Assert.True(o1 && o2 && o3 && o4 && o5);

        var l = new ThreadSafeLinkedList<string>();
        l.EnqueueAll(new[] { "h", "i" }); l.EnqueueOne("j", out o1); l.EnqueueAll(new[] { "k" }, out o2); l.EnqueueOne("l");
        // Front insertion puts items ahead of everything already queued, and AddAll keeps its own
        // order. Queuing h..l, then adding g, then d,e,f, then c, then a,b to the front gives a b
        // c ... l, 12 items. Adding an empty array changes nothing.
        l.AddOneToFrontOfQueue("g", out o3); l.AddAllToFrontOfQueue(new[] { "d", "e", "f" }, out o4);
        l.AddOneToFrontOfQueue("c"); l.AddAllToFrontOfQueue(new[] { "a", "b" }); l.AddAllToFrontOfQueue(new string[0]);
        Assert.Equal(12, l.Count());
        Assert.Equal(12, l.Count(out o5));
        Assert.True(o1 && o2 && o3 && o4 && o5);
        Assert.Equal("a", l.DequeueOne());
        Assert.Equal("b", l.DequeueOne(out o1));
        Assert.Equal("cdefghijkl", string.Concat(l.DequeueAll(out o2)));
        Assert.True(o1 && o2 && l.DequeueOne() == null && l.DequeueAll().Length == 0 && l.DequeueOne(out _) == null && l.DequeueAll(out _).Length == 0);
        l.EnqueueOne("m");
        Assert.Equal(new[] { "m" }, l.DequeueAll());
    }

    /// <summary>Holds the collection's private lock on another thread for holdMs (or until the action ends).</summary>
    static void WithLockHeldElsewhere(object collection, int holdMs, Action action)
    {
        // Reads the private lockObject field by reflection and locks it on a new thread. Waiting
        // on held makes the action start only once the lock is taken, and setting done lets the
        // holder release it early.
        object gate = collection.GetType().GetField("lockObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(collection);
        var held = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        // done.Wait(holdMs) limits how long the lock is held, so a short hold frees the lock while
        // the action is still running.
        var holder = new Thread(() => { lock (gate) { held.Set(); done.Wait(holdMs); } });
        holder.Start();
        held.Wait();
        // The finally block releases and joins the holder thread even when an assertion fails.
        try { action(); }
        finally { done.Set(); holder.Join(); }
    }

    [Fact]
    public void TimedOverloadsChangeNothingWhileTheLockIsHeldElsewhereAndWaitForIt()
    {
        var oks = new List<bool>();
        bool ok;
        var q = new ThreadSafeQueue<string>();
        var l = new ThreadSafeLinkedList<string>();
        q.EnqueueOne("a"); l.EnqueueOne("a");
        WithLockHeldElsewhere(q, 5000, () =>
        {
            // While another thread holds the lock, each overload with an out flag returns false
            // and changes nothing. Count reads 0, dequeues give null or empty, and adds are
            // dropped, as the single "a" left afterwards shows.
            Assert.Equal(0, q.Count(out ok)); oks.Add(ok);
            // The last argument is how long to wait for the lock. 20 is far below the 5000 ms
            // hold, so the call still fails.
            Assert.Null(q.DequeueOne(out ok, 20)); oks.Add(ok);
            Assert.Empty(q.DequeueAll(out ok)); oks.Add(ok);
            q.EnqueueOne("b", out ok); oks.Add(ok);
            q.EnqueueAll(new[] { "c" }, out ok); oks.Add(ok);
        });
        WithLockHeldElsewhere(l, 5000, () =>
        {
            Assert.Equal(0, l.Count(out ok)); oks.Add(ok);
            Assert.Null(l.DequeueOne(out ok)); oks.Add(ok);
            Assert.Empty(l.DequeueAll(out ok, 20)); oks.Add(ok);
            l.EnqueueOne("b", out ok); oks.Add(ok);
            l.EnqueueAll(new[] { "c" }, out ok); oks.Add(ok);
            l.AddOneToFrontOfQueue("d", out ok); oks.Add(ok);
            l.AddAllToFrontOfQueue(new[] { "e" }, out ok); oks.Add(ok);
        });
        // Twelve flags are collected, five from the queue and seven from the linked list, and all
        // must be false.
        Assert.Equal(Enumerable.Repeat(false, 12), oks);
        Assert.Equal(new[] { "a" }, q.DequeueAll());
        Assert.Equal(new[] { "a" }, l.DequeueAll());

        // A wait longer than the hold gets the lock once the other thread lets go.
        WithLockHeldElsewhere(q, 100, () => { q.EnqueueOne("x", out ok, 10000); Assert.True(ok); });
        WithLockHeldElsewhere(l, 100, () => { l.AddOneToFrontOfQueue("y", out ok, 10000); Assert.True(ok); });
        Assert.Equal("x", q.DequeueOne());
        Assert.Equal("y", l.DequeueOne());
    }

    [Fact]
    public void EnumHelpersMatchNamesCaseNumbersDefaultsAndFlagPositions()
    {
        // CyreRex.Helpers: exact names; ToEnum also reads numbers; the default overload swallows errors.
        Assert.Equal(new[] { Bits.B, Bits.C, Bits.D, Bits.D }, new[] { Helpers.ToEnum<Bits>("B"), Helpers.ToEnum<Bits>("4"), Helpers.ToEnum("b", Bits.D), Helpers.ToEnum(null, Bits.D) });
        // The overload without a default throws ArgumentException on a wrong-case name.
        Assert.Throws<ArgumentException>(() => Helpers.ToEnum<Bits>("b"));
        // Only the exact name counts: a different case or a number gives false.
        Assert.Equal(new[] { true, false, false }, new[] { Helpers.IsEnum<Bits>("A"), Helpers.IsEnum<Bits>("a"), Helpers.IsEnum<Bits>("1") });
        // CyreRex.Utilities.EnumHelpers: case ignored unless asked; numbers are no name.
        Assert.Equal(new[] { Bits.B, Bits.C, Bits.D, Bits.D }, new[] { EnumHelpers.ToEnum<Bits>("b"), EnumHelpers.ToEnum("c", Bits.D), EnumHelpers.ToEnum("c", Bits.D, false), EnumHelpers.ToEnum("2", Bits.D) });
        Assert.Throws<ArgumentException>(() => EnumHelpers.ToEnum<Bits>("b", false));
        Assert.Equal(new[] { true, false, false }, new[] { EnumHelpers.IsEnum<Bits>("b"), EnumHelpers.IsEnum<Bits>("b", false), EnumHelpers.IsEnum<Bits>("2") });
        // A failed TryToEnum leaves the out value at the enum's default, None.
        Assert.False(EnumHelpers.TryToEnum("c", out Bits c, false));
        Assert.Equal(Bits.None, c);
        // Flags; with positions only the bits inside them are compared.
        Assert.Equal(new[] { true, false, true, true, true, false, false }, new[] { EnumHelpers.HasFlag(Bits.B | Bits.C, Bits.C), EnumHelpers.HasFlag(Bits.B, Bits.B | Bits.C),
            EnumHelpers.HasFlag(Bits.B, Bits.None), EnumHelpers.HasFlag(Bits.D | Bits.B, Bits.B, Bits.A | Bits.B), EnumHelpers.HasFlag(Bits.B, Bits.B | Bits.C, Bits.A | Bits.B),
            EnumHelpers.HasFlag(Bits.D | Bits.B, Bits.A | Bits.B, Bits.A | Bits.B), EnumHelpers.HasFlag(Bits.A, Bits.None, Bits.A) });
    }

    [Fact]
    public void ConversionGivesFalseAndTheTargetsDefaultWhenItCannotConvert()
    {
        // The string is parsed into the target type. On failure the out value is the target type's
        // default: 0 for int, and null for a list or for a null type.
        Assert.True("12".TryConvertToType(typeof(int), out object v));
        Assert.Equal(12, v);
        // An enum target is read by member name.
        Assert.True("On".TryConvertToType(typeof(AEnableDisableOption.EnableDisableOption), out v));
        Assert.Equal(AEnableDisableOption.EnableDisableOption.On, v);
        Assert.False("twelve".TryConvertToType(typeof(int), out v));
        Assert.Equal(0, v);
        Assert.False("x".TryConvertToType(typeof(List<int>), out v));
        Assert.Null(v);
        Assert.False("x".TryConvertToType(null, out v));
        Assert.Null(v);
    }

    [Fact]
    public void AngleIsFromUpCounterclockwiseAndRemovingANodeGivesTheNextOne()
    {
        // Angles are in degrees, measured from up with counterclockwise positive: right is -90,
        // left 90, down 180, and (-2, 2), up and to the left, is 45.
        Assert.Equal(0f, Vector2.up.GetAngle(), 3);
        Assert.Equal(-90f, Vector2.right.GetAngle(), 3);
        Assert.Equal(90f, Vector2.left.GetAngle(), 3);
        Assert.Equal(180f, Vector2.down.GetAngle(), 3);
        Assert.Equal(45f, new Vector2(-2, 2).GetAngle(), 3);

        var list = new LinkedList<int>(new[] { 1, 2, 3 });
        // Removing the last node returns null, because there is no next node.
        Assert.Null(list.RemoveAndGetNextNode(list.Last));
        Assert.Equal(new[] { 1, 2 }, list);
    }

    [Fact]
    public void DeathDropKeepsOnlyUndroppableStartingItemsAndGivesEachDropAtItsItemsIndex()
    {
        Loader.Start();
        PlayerController p = PlayerController.Create("DropTester", PlayableCharacters.Pilot, 7);
        // Gives item 52 and lists it among the starting active items, so the player holds two
        // active items. The item at index 0 is id 51.
        LootEngine.GiveItemToPlayer(PickupObjectDatabase.GetById(52), p);
        p.startingActiveItemIds.Add(52);
        PlayerItem lockpicks = p.activeItems[0], medkit = p.activeItems[1], notHeld = (PlayerItem)PickupObjectDatabase.GetById(53);
        Assert.Equal(51, lockpicks.PickupObjectId);

        // Returns one slot per input position. The slot is null for lockpicks, which stays held,
        // and for notHeld, which the player never had. Index 2 gets the item 52 drop. dropped
        // keeps these results because drops is reassigned below.
        List<DebrisObject> drops = p.DropActiveItems(new List<PlayerItem> { lockpicks, notHeld, medkit }, 4f, true), dropped = new List<DebrisObject>(drops);
        Assert.Equal(3, drops.Count);
        Assert.True(drops[0] == null && drops[1] == null && drops[2] != null);
        Assert.Equal(new[] { lockpicks }, p.activeItems);
        // Called with the list alone, the same method drops lockpicks too and empties the active
        // items.
        drops = p.DropActiveItems(new List<PlayerItem> { lockpicks });
        Assert.NotNull(drops[0]);
        Assert.Empty(p.activeItems);
        // Unity's bool check skips the null slots. One frame after the destroy, the dropped items
        // compare equal to null, while notHeld, which was never dropped, does not.
        foreach (DebrisObject d in dropped.Concat(drops)) if (d) UnityEngine.Object.Destroy(d.gameObject);
        UnityEngine.Object.Destroy(p.gameObject);
        Loader.Frames(1);
        Assert.True(lockpicks == null && medkit == null && notHeld != null);
    }

    [Fact]
    public void InputHelpersRemoveAndAddBufferedPressesAndHoldsByTheirRules()
    {
        BraveInput input = new GameObject("InputTester").AddComponent<BraveInput>();
        var shoot = GungeonActions.GungeonActionType.Shoot;
        // add offers Shoot to both the press and hold buffers with the two flags and returns both
        // results. remove returns how many Shoot entries each buffer lost.
        Func<bool, bool, (bool, bool)> add = (evenIfQueued, evenIfNotPressed) => (InputHelpers.AddControlToBraveInputPressActions(input, shoot, evenIfQueued, evenIfNotPressed),
            InputHelpers.AddControlToBraveInputHoldActions(input, shoot, evenIfQueued, evenIfNotPressed));
        Func<(int, int)> remove = () => (InputHelpers.RemoveControlFromBraveInputPressActions(input, shoot), InputHelpers.RemoveControlFromBraveInputHoldActions(input, shoot));
        Assert.Equal((false, false), add(false, false)); // not pressed
        // With evenIfNotPressed set, the control is added while it is not pressed.
        Assert.Equal((true, true), add(false, true));
        input.ActiveActions.ShootAction.IsPressed = true;
        Assert.Equal((false, false), add(false, false)); // already queued
        // With evenIfQueued set, a second copy is added, so the next remove takes two entries from
        // each buffer.
        Assert.Equal((true, true), add(true, false));
        Assert.Equal((2, 2), remove());
        Assert.Equal((0, 0), remove());
        // With the buffers emptied and the control pressed, a plain add succeeds and adds one
        // entry to each buffer.
        Assert.Equal((true, true), add(false, false));
        Assert.Equal((1, 1), remove());
        // With empty buffer arrays, both adds fail even with both flags set.
        input.PressActions = input.HoldActions = new BraveInput.BufferedInput[0]; // no template
        Assert.Equal((false, false), add(true, true));
        UnityEngine.Object.DestroyImmediate(input.gameObject);
    }

    [Fact]
    public void OtherUtilitiesReadStreamsWholeTellRealNullsAndFindBosses()
    {
        byte[] data = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray();
        // The stream starts at Position 5, so the result is the rest of the stream from there, not
        // the whole 40000-byte buffer.
        var s = new MemoryStream(data) { Position = 5 };
        Assert.Equal(data.Skip(5), OtherUtilities.StreamToByteArray(s));
        Assert.Empty(OtherUtilities.StreamToByteArray(new MemoryStream()));

        // After DestroyImmediate, Unity's overloaded == reports the object as null while the C#
        // reference is still set. IsUnityObjectActuallyNull tells the two apart and is true only
        // for a real null reference.
        var go = new GameObject("dying");
        UnityEngine.Object.DestroyImmediate(go);
        Assert.True(go == null);
        Assert.False(go.IsUnityObjectActuallyNull());
        Assert.True(((GameObject)null).IsUnityObjectActuallyNull());

        Loader.Start();
        // gatling_gull is a boss and bullet_kin is not. A bare AIActor added to a new GameObject,
        // and a null, also give false.
        Assert.True(OtherUtilities.IsBossEnemy(EnemyDatabase.GetByName("gatling_gull")));
        Assert.False(OtherUtilities.IsBossEnemy(EnemyDatabase.GetByName("bullet_kin")));
        var bare = new GameObject("no_health");
        Assert.False(OtherUtilities.IsBossEnemy(bare.AddComponent<AIActor>()));
        UnityEngine.Object.DestroyImmediate(bare);
        Assert.False(OtherUtilities.IsBossEnemy(null));
    }
}
