// Stand-in for the PlayMaker state-machine library (HutongGames.PlayMaker, HutongGames.PlayMaker.Actions,
// PlayMakerFSM): an Fsm with states, actions, transitions, events and named variables.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        public string Name { get; set; }
        public FsmState[] States { get; set; } = new FsmState[0];
        public FsmTransition[] GlobalTransitions { get; set; } = new FsmTransition[0];
        public FsmVariables Variables { get; set; } = new FsmVariables();
    }

    public class FsmState
    {
        public string Name { get; set; }
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        public FsmTransition[] Transitions { get; set; } = new FsmTransition[0];
    }

    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }
        public string ToState { get; set; }
    }

    public class FsmEvent
    {
        public FsmEvent(string name) { Name = name; }
        public string Name { get; private set; }
        public bool IsGlobal { get; set; }
        public bool IsSystemEvent { get; set; }
    }

    public abstract class FsmStateAction
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsOpen { get; set; } = true;
    }

    /// <summary>A value of an action or of the Fsm; it uses a variable of the Fsm when it has a name.</summary>
    public abstract class NamedVariable
    {
        public string Name { get; set; }
        public bool UsesVariable { get { return !string.IsNullOrEmpty(Name); } }
        public abstract object RawValue { get; }
    }

    public class FsmFloat : NamedVariable
    {
        public float Value { get; set; }
        public override object RawValue { get { return Value; } }
    }

    public class FsmString : NamedVariable
    {
        public string Value { get; set; }
        public override object RawValue { get { return Value; } }
    }

    public class FsmVariables
    {
        public FsmFloat[] FloatVariables { get; set; } = new FsmFloat[0];
        public FsmString[] StringVariables { get; set; } = new FsmString[0];

        public NamedVariable[] GetAllNamedVariables() { return FloatVariables.Cast<NamedVariable>().Concat(StringVariables).ToArray(); }
    }

    public static class ActionData
    {
        /// <summary>The public instance fields of an action type, the ones an action is configured with.</summary>
        public static FieldInfo[] GetFields(Type actionType) { return actionType.GetFields(BindingFlags.Public | BindingFlags.Instance); }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>Writes floatValue into floatVariable.</summary>
    public class SetFloatValue : FsmStateAction
    {
        public FsmFloat floatVariable;
        public FsmFloat floatValue;
    }
}

/// <summary>The component that runs an Fsm on an object.</summary>
public class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.Fsm Fsm { get; set; }
}
