/*
 * Lowers the meta currency price of restarting in Blessed mode once the game's RETURNED_LIGHT flag
 * is set, in two places that both take Cost. A detour replaces
 * AmmonomiconDeathPageController.GetNumMetasToQuickRestart entirely and rebuilds the quick restart
 * options, charging Cost instead of 6 for a player using random guns. A component hook runs on
 * PlayMakerFSM components and rewrites the literal cost in the NPC_Sorceress foyer state machine
 * to the same Cost. Both are installed in EnableInternal and removed in DisableInternal.
 */
using System;
using System.Reflection;
using UnityEngine;
using MonoMod.RuntimeDetour;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeCostOfBlessedMode : AEnableDisableOption
    {
        /// <summary>
        /// Price used both for the quick restart count and for the foyer FSM; it is an int and is
        /// widened to float when written into the FSM.
        /// </summary>
        private int Cost = 1;
        private MonoMod.RuntimeDetour.Hook Hook_AmmonomiconDeathPageController_GetNumMetasToQuickRestart = null;

        public override string GetOptionName() { return "change-cost-of-blessed-mode"; }

        public override string GetOptionDescriptionBasic() { return "Changes the cost of blessed mode."; }

        public override string GetHelpOptionDescription()
        {
            return @"The base cost of 6 is rather expensive. And while DD20 mode gets a cost reduction after a certain number of attempts, the cost of blessed mode does not change. This option reduces the cost of blessed mode after it is completed at least once.
Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            this.Hook_AmmonomiconDeathPageController_GetNumMetasToQuickRestart = new MonoMod.RuntimeDetour.Hook(
                typeof(AmmonomiconDeathPageController).GetMethod("GetNumMetasToQuickRestart", BindingFlags.Public | BindingFlags.Static),
                typeof(ChangeCostOfBlessedMode).GetMethod("HookCall_AmmonomiconDeathPageController_GetNumMetasToQuickRestart", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
            // DisableInternal removes this with a delegate built from the same instance method.
            ETGMod.Objects.AddHook(typeof(PlayMakerFSM), (ComponentHook)this.HandleNewComponent);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_AmmonomiconDeathPageController_GetNumMetasToQuickRestart != null)
            {
                this.Hook_AmmonomiconDeathPageController_GetNumMetasToQuickRestart.Dispose();
                this.Hook_AmmonomiconDeathPageController_GetNumMetasToQuickRestart = null;
            }
            ETGMod.Objects.RemoveHook(typeof(PlayMakerFSM), (ComponentHook)this.HandleNewComponent);
        }

        /// <summary>
        /// The detoured method is static with no arguments, so this handler has no orig parameter
        /// and computes the whole result itself. Example: one Blessed-mode player with
        /// RETURNED_LIGHT set, in challenge mode with 40 recorded deaths, costs Cost + 1 = 2.
        /// </summary>
        private QuickRestartOptions HookCall_AmmonomiconDeathPageController_GetNumMetasToQuickRestart()
        {
            Console.WriteLine($"{typeof(ChangeCostOfBlessedMode)}: Adjusting costs.");
            QuickRestartOptions result;
            result = new QuickRestartOptions();
            // The loop stops at the first player using random guns. A player earlier in the array
            // with Eevee identity has already added 5, so that pair costs 5 + Cost.
            for (int i = 0; i < GameManager.Instance.AllPlayers.Length; i++)
            {
                if (GameManager.Instance.AllPlayers[i] && GameManager.Instance.AllPlayers[i].CharacterUsesRandomGuns)
                {
                    result.GunGame = true;
                    // Without the flag the full price of 6 stays in place.
                    if (GameStatsManager.Instance.GetFlag(GungeonFlags.RETURNED_LIGHT))
                    {
                        result.NumMetas += this.Cost; // Reduce from 6.
                    }
                    else
                    {
                        result.NumMetas += 6;
                    }
                    // Only one Blessed-mode charge is added, however many players use random guns.
                    break;
                }
                if (GameManager.Instance.AllPlayers[i].characterIdentity == PlayableCharacters.Eevee)
                {
                    result.NumMetas += 5;
                }
            }
            // Challenge charges stack on top of the character charges above: ChallengeMode adds 1
            // or 6, ChallengeMegaMode adds 2 or 12.
            if (ChallengeManager.CHALLENGE_MODE_ACTIVE)
            {
                result.ChallengeMode = ChallengeManager.ChallengeModeType;
                if (ChallengeManager.ChallengeModeType == ChallengeModeType.ChallengeMode)
                {
                    // A deaths stat of 30 or more selects the reduced price; 29 still pays the
                    // full one.
                    if (GameStatsManager.Instance.GetPlayerStatValue(TrackedStats.NUMBER_DEATHS) >= 30f)
                    {
                        result.NumMetas += 1;
                    }
                    else
                    {
                        result.NumMetas += 6;
                    }
                }
                else if (ChallengeManager.ChallengeModeType == ChallengeModeType.ChallengeMegaMode)
                {
                    if (GameStatsManager.Instance.GetPlayerStatValue(TrackedStats.NUMBER_DEATHS) >= 30f)
                    {
                        result.NumMetas += 2;
                    }
                    else
                    {
                        result.NumMetas += 12;
                    }
                }
            }
            return result;
        }

        private void HandleNewComponent(Component c)
        {
            // Checked first, so the FSM is left unchanged until the same flag that gates the quick
            // restart discount is set.
            if (!GameStatsManager.Instance.GetFlag(GungeonFlags.RETURNED_LIGHT))
            {
                return;
            }

            if (c.gameObject.name != "NPC_Sorceress")
            {
                return;
            }

            // The cast relies on this handler being registered only for PlayMakerFSM in
            // EnableInternal.
            PlayMakerFSM fsm = (PlayMakerFSM)c;
            Fsm hutongFsm = fsm.Fsm;
            if (hutongFsm.Name != "Foyer FSM")
            {
                return;
            }

            Console.WriteLine($"{typeof(ChangeCostOfBlessedMode)}: New PlayMakerFSM created: '{c.gameObject.name}' '{hutongFsm.Name}'");
            // Only the Idle state is searched, and every matching action in it is rewritten, not
            // just the first.
            foreach (FsmState state in hutongFsm.States)
            {
                if (state.Name != "Idle")
                {
                    continue;
                }

                foreach (FsmStateAction action in state.Actions)
                {
                    SetFloatValue setFloatValue;
                    if ((setFloatValue = (action as SetFloatValue)) != null)
                    {
                        // Matches a SetFloatValue whose source is a literal and whose target is
                        // the FSM variable costFloat. Only the literal is replaced, so the
                        // variable receives Cost when the action runs.
                        if (!setFloatValue.floatValue.UsesVariable)
                        {
                            if (setFloatValue.floatVariable.UsesVariable)
                            {
                                if (setFloatValue.floatVariable.Name == "costFloat")
                                {
                                    Console.WriteLine($"SetFloatValue.floatValue: {setFloatValue.floatValue.Value} {setFloatValue.floatValue.UsesVariable} '{setFloatValue.floatValue.Name}'");
                                    Console.WriteLine($"SetFloatValue.floatVariable: {setFloatValue.floatVariable.Value} {setFloatValue.floatVariable.UsesVariable} '{setFloatValue.floatVariable.Name}'");
                                    Console.WriteLine($"Setting to: {this.Cost}");
                                    setFloatValue.floatValue.Value = this.Cost;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
