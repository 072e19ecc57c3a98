// Stand-in for the host game's foyer (the hub between runs): the Sorceress NPC, whose state machine sets the
// meta-currency cost of Blessed Mode that she asks for.
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

/// <summary>The Sorceress's state machine, "Foyer FSM": its "Idle" state writes the literal cost 6 into costFloat.</summary>
public class SorceressFoyerFsm : PlayMakerFSM
{
    void Awake()
    {
        FsmFloat cost = new FsmFloat { Name = "costFloat" };
        Fsm = new Fsm { Name = "Foyer FSM" };
        Fsm.Variables.FloatVariables = new[] { cost };
        var setCost = new SetFloatValue { Name = "Set Float Value", floatVariable = cost, floatValue = new FsmFloat { Value = 6f } };
        Fsm.States = new[] { new FsmState { Name = "Idle", Actions = new FsmStateAction[] { setCost } } };
    }
}
