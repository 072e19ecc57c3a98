/*
 * Hooks PlayerController.ChangeToRandomGun so that, after the original swap, a shoot button that
 * is still held gets re-queued in the player's input buffers. Enabling installs the hook and
 * disabling disposes it; the Hook object is the only state. After the original runs, the player's
 * private active action set is read by reflection. If Shoot is pressed, buffered Shoot press and
 * hold entries are removed, and one fresh entry is added back for each kind where something was
 * removed, with progress written to the console.
 */
using MonoMod.RuntimeDetour;
using System;
using System.Linq;
using System.Reflection;
using CyreRex.Utilities;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class AutofireBeamsInBlessedMode : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "autofire-beams-in-blessed-mode";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "When a beam weapon is randomized in Blessed Mode, it will automatically start firing if the fire button is held down.";
        }

        public override string GetHelpOptionDescription()
        {
            return "This option exists because by default, when Blessed Mode swaps a gun into a beam weapon, the beam weapon will not start " +
                "firing until the player unpresses and represses the attack button. If enabled, this option will attempt to change this " +
                "behavior so that the beam will start firing as long as the attack button is pressed.\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            // The hook is bound to this instance so that it can call the non-public instance
            // handler, and it is stored so DisableInternal can dispose it.
            Hook_PlayerController_ChangeToRandomGun = new Hook(
                typeof(PlayerController).GetMethod(
                    "ChangeToRandomGun",
                    BindingFlags.Public | BindingFlags.Instance),
                typeof(AutofireBeamsInBlessedMode).GetMethod(
                    "HookCall_PlayerController_ChangeToRandomGun",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            // The null check makes disabling a no-op when no hook is installed, including on a
            // second disable in a row.
            if (Hook_PlayerController_ChangeToRandomGun != null)
            {
                Hook_PlayerController_ChangeToRandomGun.Dispose();
                Hook_PlayerController_ChangeToRandomGun = null;
            }
        }

        private void HookCall_PlayerController_ChangeToRandomGun(Action<PlayerController> orig, PlayerController self)
        {
            // The original swap runs first, so the new gun is in place before any input is
            // touched.
            orig.Invoke(self);
            GungeonActions m_activeActions = ReflectionHelpers.ReflectGetField<GungeonActions>(typeof(PlayerController), "m_activeActions", self);
            // Nothing changes when shoot is not held at the moment of the swap.
            if (m_activeActions.ShootAction.IsPressed)
            {
                System.Console.WriteLine(String.Format("{0}: Checking input buffers for player.", typeof(AutofireBeamsInBlessedMode)));
                BraveInput instanceForPlayer = BraveInput.GetInstanceForPlayer(self.PlayerIDX);

                // The removal count gates the re-add. If 2 buffered presses are removed, 1 is
                // added back; if 0 are removed, none is added.
                int pressCountRemoved = InputHelpers.RemoveControlFromBraveInputPressActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot);
                if (pressCountRemoved > 0)
                {
                    System.Console.WriteLine(String.Format("{0}: Removed '{1}' {2} press actions from buffer.", typeof(AutofireBeamsInBlessedMode), pressCountRemoved, GungeonActions.GungeonActionType.Shoot));
                    if (InputHelpers.AddControlToBraveInputPressActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot, false, false))
                    {
                        System.Console.WriteLine(String.Format("{0}: Added press action '{1}' to buffer.", typeof(AutofireBeamsInBlessedMode), GungeonActions.GungeonActionType.Shoot));
                    }
                }

                // Hold entries are handled the same way, whether or not any press entries were
                // found.
                int holdCountRemoved = InputHelpers.RemoveControlFromBraveInputHoldActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot);
                if (holdCountRemoved > 0)
                {
                    System.Console.WriteLine(String.Format("{0}: Removed '{1}' {2} hold actions from buffer.", typeof(AutofireBeamsInBlessedMode), holdCountRemoved, GungeonActions.GungeonActionType.Shoot));
                    if (InputHelpers.AddControlToBraveInputHoldActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot, false, false))
                    {
                        System.Console.WriteLine(String.Format("{0}: Added hold action '{1}' to buffer.", typeof(AutofireBeamsInBlessedMode), GungeonActions.GungeonActionType.Shoot));
                    }
                }
            }
        }

        /// <summary>
        /// Null whenever the option is disabled.
        /// </summary>
        private Hook Hook_PlayerController_ChangeToRandomGun = null;
    }
}
