/*
 * Speeds up the charge, telegraph and dissipate phases of beams fired by two specific enemy types,
 * but only when the enemy's AIActor_JamHallow component reports that it is hallowed. A detour on
 * BasicBeamController.FrameUpdate checks the beam's owner. For a matching enemy in one of those
 * three states, it adds an extra amount through ModifyTimer to the private timer field for that
 * state, then always runs the original FrameUpdate. The extra amount scales with
 * HallowedOtherSpeedMultiplier, so a multiplier of 1 leaves the beam unchanged.
 */
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using CyreRex.Components;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class EnemyLasersAtHighSpeed : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "fix-enemy-lasers-at-high-speed";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Fixes Dets and X-Dets so that at high bullet speed, their laser attacks behave correctly.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When at higher bullet speeds, Dets and X-Dets have their laser attacks behave incorrectly. This is because while they cycle through their attacks faster, their laser charge and beam duration are not affected by changes that affect bullet speed scales (with the exception of the global player stat that does so). When enabled, this fix applies a modifier to these laser attacks that change their durations so that they match the enemy's current speed multiplier. Note that it is possible that there is a better way to increase the Det's laser attack speed such that fix is made unnecessary, but until a better way is found this at least works for now.\nPossible values: on (default), off";
        }

        /// <summary>
        /// Holds the active detour on FrameUpdate; it is null while the option is disabled.
        /// </summary>
        private Hook Hook_BasicBeamController_FrameUpdate = null;

        protected override void EnableInternal()
        {
            Hook_BasicBeamController_FrameUpdate = new Hook(
                (typeof(BasicBeamController).GetMethod("FrameUpdate", BindingFlags.Public | BindingFlags.Instance)),
                (typeof(EnemyLasersAtHighSpeed)).GetMethod("HookCall_BasicBeamController_FrameUpdate", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_BasicBeamController_FrameUpdate != null)
            {
                Hook_BasicBeamController_FrameUpdate.Dispose();
                Hook_BasicBeamController_FrameUpdate = null;
            }
        }

        /// <summary>
        /// Runs on every beam frame update. Every path ends in orig(self), so the original update
        /// is never skipped.
        /// </summary>
        private void HookCall_BasicBeamController_FrameUpdate(Action<BasicBeamController> orig, BasicBeamController self)
        {
            AIActor enemy;
            // A beam whose owner is not an AIActor, or that has no owner, goes straight to the
            // original update.
            if ((enemy = self.Owner as AIActor) != null)
            {
                AIActor_JamHallow gchaos = AIActor_JamHallow.GetThisComponent(enemy);
                // Casting to UnityEngine.Object makes the comparison use Unity's null check, which
                // also treats destroyed components as null.
                if ((UnityEngine.Object)gchaos != null && gchaos.IsHallowed())
                {
                    // The multiplier is read every frame, so a changed value takes effect on the
                    // next update.
                    float speed = gchaos.Options.HallowedOtherSpeedMultiplier;
                    // Only the two GUIDs below are adjusted; every other enemy falls to default
                    // and is left alone.
                    switch (enemy.EnemyGuid)
                    {
                        // Det, X-Det
                        case "ac986dabc5a24adab11d48a4bccf4cb1":
                        case "48d74b9c65f44b888a94f9e093554977":
                            {
                                // Each state maps to its own private timer field. Beams in any
                                // other state get no adjustment.
                                if (self.State == BasicBeamController.BeamState.Charging)
                                {
                                    ModifyTimer(self, speed, "m_chargeTimer");
                                }
                                else if (self.State == BasicBeamController.BeamState.Telegraphing)
                                {
                                    ModifyTimer(self, speed, "m_telegraphTimer");
                                }
                                else if (self.State == BasicBeamController.BeamState.Dissipating)
                                {
                                    ModifyTimer(self, speed, "m_dissipateTimer");
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            // The timer adjustment always lands before the frame's original update runs.
            orig(self);
        }

        /// <summary>
        /// field must name a private instance float field of BasicBeamController, since the value
        /// is read back with a float cast. The FieldInfo is looked up by reflection on every call.
        /// </summary>
        private void ModifyTimer(BasicBeamController orig, float speed, string field)
        {
            FieldInfo info = typeof(BasicBeamController).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            float value = (float)info.GetValue(orig);
            // This adds DeltaTime*(speed-1). With speed 1.5 and DeltaTime 0.02 it adds 0.01; speed
            // 1 adds nothing, and a speed below 1 subtracts.
            value += BraveTime.DeltaTime * (speed - 1.0f);
            info.SetValue(orig, value);
        }
    }
}
