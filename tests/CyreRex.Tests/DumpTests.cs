// The debug dumps, called on a started mod as other code and other mods call them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CyreRex.Utilities;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace CyreRex.Tests;

public class DumpTests
{
    /// <summary>
    /// Node has one field of each kind the reflection dump handles: a string, a self-typed link for
    /// cycles, an object holding a list or an array, two vector structs and one field left null.
    /// Base adds an inherited field, which both dumps print after Node's own fields, tagged
    /// &lt;B&gt;.
    /// </summary>
    class Base { public int count = 1; }
    class Node : Base { public string name; public Node next; public object items; public Vector3 at; public Vector2 dir; public object none; }
    /// <summary>
    /// Declares an event array (it will hold a null) and an int, so its Fields section in the FSM
    /// dump has two entries and shows how arrays and plain values print.
    /// </summary>
    class Multi : FsmStateAction { public FsmEvent[] events; public int count; }

    /// <summary>
    /// Builds expected text the way the console writes it, with each line, the last one included,
    /// followed by Environment.NewLine.
    /// </summary>
    static string Lines(params string[] lines) { return string.Join(Environment.NewLine, lines) + Environment.NewLine; }
    /// <summary>
    /// Counts literal occurrences; Regex.Escape keeps dots, brackets and parentheses in part from
    /// acting as pattern syntax.
    /// </summary>
    static int Times(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }
    /// <summary>
    /// o =&gt; o uses UnityEngine.Object's bool conversion, so a destroyed object counts as null
    /// while the is tests still count it by type. For example, 10 objects holding one destroyed Gun
    /// read "Of 10 objects, 9 were real and 1 were null." and still count that Gun among the guns.
    /// </summary>
    static string Kinds(PickupObject[] objs)
    {
        return "Of " + objs.Length + " objects, " + objs.Count(o => o) + " were real and " + objs.Count(o => !o) + " were null. " + objs.Count(o => o is Gun) +
            " were guns, " + objs.Count(o => o is PassiveItem) + " were passives, and " + objs.Count(o => o is PlayerItem) + " were actives.";
    }

    [Fact]
    public void DumpsListTheObjectsAndReportTheirSummaryToTheConsole()
    {
        Loader.Start();
        // A named object with a known instance ID must appear in the all-resources dump. It is
        // destroyed right after so that later dumps do not see it.
        var marker = new GameObject("dump_marker");
        string all = Loader.Capture(() => OtherUtilities.LogDumpAllResources(true));
        Assert.Contains("]=<UnityEngine.GameObject>{" + marker.GetInstanceID() + "} name='dump_marker'", all);
        UnityEngine.Object.DestroyImmediate(marker);
        // n counts the listed resources. With true the summary shows up twice, and every listed
        // resource is live, so it reads n real and 0 null.
        int n = Regex.Matches(all, @"^UnityEngine\.Resources\[\d+\]=", RegexOptions.Multiline).Count;
        Assert.Equal(2, Times(all, "Of " + n + " objects, " + n + " were real and 0 were null."));

        string items = Loader.Capture(() => OtherUtilities.LogDumpAllPickupObjects(true));
        Assert.Equal(2, Times(items, Kinds(Resources.FindObjectsOfTypeAll<PickupObject>())));
        Assert.Contains("]=<Gun>[Gun]{" + PickupObjectDatabase.GetById(577).GetInstanceID() + "} tag='Untagged' name='turbo_gun' display='Turbo Gun'", items);

        string db = Loader.Capture(() => OtherUtilities.LogDumpAllPickupObjectDatabase(true));
        Assert.Equal(2, Times(db, Kinds(PickupObjectDatabase.Instance.Objects.ToArray())));

        Assembly mod = typeof(OtherUtilities).Assembly;
        Assert.Contains("Assembly: " + mod, Loader.Capture(OtherUtilities.LogAllActiveAssemblies));
        Assert.Contains("LogResourcesInAssembly(): '" + mod.FullName + "': ", Loader.Capture(() => OtherUtilities.LogResourcesInAssembly(mod)));
    }

    [Fact]
    public void PickupDumpsCountADestroyedItemAsItsKindAndAsNullAndReportOnlyWhenAsked()
    {
        Loader.Start();
        List<PickupObject> objs = PickupObjectDatabase.Instance.Objects;
        // A Gun whose GameObject is already destroyed joins the database list, and the summary is
        // taken while it is there.
        Gun gone = new GameObject("gone_gun").AddComponent<Gun>();
        UnityEngine.Object.DestroyImmediate(gone.gameObject);
        objs.Add(gone);
        string db, summary = Kinds(objs.ToArray());
        // Removing the Gun in finally restores the database even if the dump throws.
        try { db = Loader.Capture(() => OtherUtilities.LogDumpAllPickupObjectDatabase(false)); }
        finally { objs.RemoveAt(objs.Count - 1); }
        // With N items before the test, the added Gun sits at index N, and objs.Count is back to N
        // after the removal. The dump must therefore end with Objects[N]=null followed by the
        // summary, which still counts that Gun among the guns.
        Assert.EndsWith("Objects[" + objs.Count + "]=null" + Environment.NewLine + summary + Environment.NewLine, db);
        // With false, each summary appears once; only true reports it a second time.
        Assert.Equal(1, Times(db, summary));
        Assert.Equal(1, Times(Loader.Capture(() => OtherUtilities.LogDumpAllPickupObjects(false)), Kinds(Resources.FindObjectsOfTypeAll<PickupObject>())));
        Assert.Equal(1, Times(Loader.Capture(() => OtherUtilities.LogDumpAllResources(false)), " were real and 0 were null."));
    }

    [Fact]
    public void ReflectionDumpExpandsEachObjectOnceAndStopsOnCycles()
    {
        var a = new Node { name = "A", at = new Vector3(1.25f, 0, 0), dir = new Vector2(0.125f, 2) };
        var b = new Node { name = "B", next = a, items = new List<object> { null } };
        a.next = b;
        a.items = new object[] { b, 2.5f };
        // Shortens the full names of the test classes and the list type so the expected text stays
        // readable.
        Func<Action, string> dump = act => Loader.Capture(act).Replace(typeof(Node).ToString(), "N").Replace(typeof(Base).ToString(), "B").Replace(typeof(List<object>).ToString(), "L");
        // Objects get ids in first-seen order: a {0}, "A" {1}, b {2}, "B" {3}, the list {4}, the
        // array {5}. A later reference prints only its id and type, so b.next shows {0} and the
        // array's [0] shows {2} without expanding again. Each level indents one space, and arrays
        // add their length ([2]) while lists do not. Vectors print each component in shortest form
        // ('1.25', '0') rather than with ToString's one decimal.
        Assert.Equal(Lines(
            "{0}<N> 'N'",
            " <N>[name]={1}<System.String> 'A'",
            " <N>[next]={2}<N> 'N'",
            "  <N>[name]={3}<System.String> 'B'",
            "  <N>[next]={0}<N> 'N'",
            "  <N>[items]={4}<L> 'L'",
            "   [0]=null",
            "  <N>[at]=<UnityEngine.Vector3> '(0, 0, 0)'",
            "  <N>[dir]=<UnityEngine.Vector2> '(0, 0)'",
            "  <N>[none]=null",
            "  <B>[count]=<System.Int32> '1'",
            " <N>[items]={5}<System.Object[]> 'System.Object[]'[2]",
            "  [0]={2}<N> 'N'",
            "  [1]=<System.Single> '2.5'",
            " <N>[at]=<UnityEngine.Vector3> '(1.25, 0, 0)'",
            " <N>[dir]=<UnityEngine.Vector2> '(0.125, 2)'",
            " <N>[none]=null",
            " <B>[count]=<System.Int32> '1'"),
            dump(() => OtherUtilities.LogDumpReflection(a)));

        // One level, values through ToString, null as empty; nothing for null, strings and structs.
        Assert.Equal(Lines("<N>[name]=A", "<N>[next]=N", "<N>[items]=System.Object[]", "<N>[at]=" + a.at, "<N>[dir]=" + a.dir, "<N>[none]=", "<B>[count]=1"),
            dump(() => OtherUtilities.LogDumpReflectionSingle(a)));
        Assert.Equal("", dump(() => { OtherUtilities.LogDumpReflectionSingle(null); OtherUtilities.LogDumpReflectionSingle("s"); OtherUtilities.LogDumpReflectionSingle(a.at); }));
    }

    [Fact]
    public void FsmDumpPrintsVariablesTransitionsStatesActionsAndFieldsInOrderAndAddsAppend()
    {
        // The private static core string table is reached by reflection. The two keys let
        // FsmString values that name them print their collection, and they are removed in finally.
        var core = (Dictionary<string, StringTableManager.StringCollection>)typeof(StringTableManager).GetField("m_coreTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        core["#DUMP_SIMPLE"] = new StringTableManager.SimpleStringCollection("one\ntwo");
        core["#DUMP_COMPLEX"] = new StringTableManager.ComplexStringCollection("x", "y");
        var fsm = new Fsm { Name = "Shop" };
        var cost = new FsmFloat { Name = "cost", Value = 4 };
        fsm.Variables.FloatVariables = new[] { cost };
        fsm.Variables.StringVariables = new[] { new FsmString { Name = "greet", Value = "#DUMP_SIMPLE" }, new FsmString { Value = "#DUMP_COMPLEX" }, new FsmString { Value = "plain" }, new FsmString() };
        var buy = new FsmEvent("BUY") { IsGlobal = true };
        var idle = new FsmState { Name = "Idle" };
        // floatVariable is the cost variable itself, so its Field line shows Name='cost' and value
        // 4; floatValue is an unnamed literal 2.
        var pay = new FsmState { Name = "Pay", Actions = new FsmStateAction[] { new SetFloatValue { Name = "Set", floatVariable = cost, floatValue = new FsmFloat { Value = 2 } }, new Multi { Enabled = false, events = new[] { buy, null }, count = 3 } } };
        fsm.AddState(idle);
        fsm.AddState(pay);
        idle.AddTransition(new FsmTransition { FsmEvent = buy, ToState = "Pay" });
        idle.AddTransition(new FsmTransition { ToState = "Idle" });
        fsm.AddGlobalTransition(new FsmTransition { FsmEvent = buy, ToState = "Pay" });
        // Strips the PlayMaker namespace and Multi's nested type name from the printed types.
        Func<Fsm, string> dump = f => Loader.Capture(() => FsmHelpers.PrintDebugFsm(f)).Replace("HutongGames.PlayMaker.", "").Replace(typeof(Multi).ToString(), "Multi");
        const string T = "<FsmTransition> FsmEvent=(<FsmEvent>='BUY' IsSystem=False Global=True) ToState='Pay'";
        string text;
        try { text = dump(fsm); }
        finally { core.Remove("#DUMP_SIMPLE"); core.Remove("#DUMP_COMPLEX"); }
        // The dump prints the header, then the variables (floats before strings, 1 + 4 = #5), the
        // global transitions and the state list. After those come each state's transitions and
        // actions, and each action's fields. Idle prints no Actions section and Pay no Transitions
        // section. A null event prints [[null]], and UsesVariable is True here exactly where Name
        // is set.
        Assert.Equal(Lines(
            "<Fsm>='Shop'",
            " Variables: #5",
            "  [0]=<FsmFloat>='4' Name='cost' UsesVariable=True",
            "  [1]=<FsmString>='#DUMP_SIMPLE' Name='greet' UsesVariable=True StringCollection('one\\ntwo')",
            "  [2]=<FsmString>='#DUMP_COMPLEX' Name='' UsesVariable=False ComplexStringCollection('x','y')",
            "  [3]=<FsmString>='plain' Name='' UsesVariable=False",
            "  [4]=<FsmString>='' Name='' UsesVariable=False",
            " GlobalTransitions: #1",
            "  [0]=" + T,
            " States: #2",
            "  [0]=<FsmState>='Idle'",
            "  [1]=<FsmState>='Pay'",
            " State[0]='Idle'",
            "  Transitions: #2",
            "   [0]=" + T,
            "   [1]=<FsmTransition> FsmEvent=([[null]]) ToState='Idle'",
            " State[1]='Pay'",
            "  Actions: #2",
            "   [0]=<Actions.SetFloatValue>='Set' Enabled=True Open=True",
            "   [1]=<Multi>='' Enabled=False Open=True",
            "  Action[0]='Actions.SetFloatValue' Fields=#2",
            "   Field[0]='floatVariable'=<FsmFloat>='4' Name='cost' UsesVariable=True",
            "   Field[1]='floatValue'=<FsmFloat>='2' Name='' UsesVariable=False",
            "  Action[1]='Multi' Fields=#2",
            "   Field[0]='events'=<FsmEvent[]>=#2",
            "    [0]=<FsmEvent>='BUY' IsSystem=False Global=True",
            "    [1]=[[null]]",
            "   Field[1]='count'=<System.Int32>=3"), text);

        // Missing or empty parts print no section.
        var bare = new Fsm { Name = "Bare", Variables = null, GlobalTransitions = null, States = new[] { new FsmState { Name = "Only", Transitions = null, Actions = null } } };
        Assert.Equal(Lines("<Fsm>='Bare'", " States: #1", "  [0]=<FsmState>='Only'", " State[0]='Only'"), dump(bare));
    }
}
