/*
 * Hooks two ActiveShieldItem methods to manage buffered Shoot input around the shield. After
 * DoEffect runs and leaves the shield active, all buffered Shoot press and hold entries for that
 * player are removed, so a shot queued before activation is not processed afterwards. After
 * DoActiveEffect runs and finds the shield no longer active, Shoot press and hold entries are
 * added back through the helper, so a held button can resume firing. Enabling installs both hooks,
 * and disabling disposes each one that exists.
 */
using MonoMod.RuntimeDetour;
using System;
using System.Linq;
using System.Reflection;
using CyreRex.Utilities;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ClearBufferedInputOnShieldOfTheMaidenUse : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "clear-buffered-input-on-shield-of-the-maiden-use";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Clear the player's buffered control input when the Shield of the Maiden is activated, to help prevent it from 'failing'.";
        }

        public override string GetHelpOptionDescription()
        {
            return "I've always had a problem with Shield of the Maiden, but for the longest time I didn't know what the problem was. Some people tell me " +
                "that they swear by the item, but whenever I tried to use it I would still take damage and wouldn't understand why. But then one day, I " +
                "figured it out. Because Enter the Gungeon uses buffered control inputs, then it's possible for the player to correctly use the Shield but " +
                "still have it 'disappear' when used because of a queued control input, such as firing your gun. This option helps prevent the Shield from " +
                "failing by clearing the user's buffered control inputs when it is used, so theoretically it should be more reliable.\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            // Both hooks bind to this instance and are stored separately, so either one can be
            // disposed on its own.
            Hook_ActiveShieldItem_DoEffect = new Hook(
                typeof(ActiveShieldItem).GetMethod(
                    "DoEffect",
                    BindingFlags.NonPublic | BindingFlags.Instance),
                typeof(ClearBufferedInputOnShieldOfTheMaidenUse).GetMethod(
                    "HookCall_ActiveShieldItem_DoEffect",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                this);

            // DoActiveEffect is hooked as well, so that Shoot input cleared on activation can be
            // queued again once the shield is inactive.
            Hook_ActiveShieldItem_DoActiveEffect = new Hook(
                typeof(ActiveShieldItem).GetMethod(
                    "DoActiveEffect",
                    BindingFlags.NonPublic | BindingFlags.Instance),
                typeof(ClearBufferedInputOnShieldOfTheMaidenUse).GetMethod(
                    "HookCall_ActiveShieldItem_DoActiveEffect",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            // Each hook is checked and cleared independently, so disabling works even when only
            // one of them exists.
            if (Hook_ActiveShieldItem_DoEffect != null)
            {
                Hook_ActiveShieldItem_DoEffect.Dispose();
                Hook_ActiveShieldItem_DoEffect = null;
            }
            if (Hook_ActiveShieldItem_DoActiveEffect != null)
            {
                Hook_ActiveShieldItem_DoActiveEffect.Dispose();
                Hook_ActiveShieldItem_DoActiveEffect = null;
            }
        }

        /// <summary>
        /// This runs after the original so that IsCurrentlyActive shows whether this use actually
        /// left the shield on.
        /// </summary>
        private void HookCall_ActiveShieldItem_DoEffect(Action<ActiveShieldItem, PlayerController> orig, ActiveShieldItem self, PlayerController user)
        {
            orig.Invoke(self, user);
            // When the shield did not end up active, the input buffers are left untouched.
            if (self.IsCurrentlyActive)
            {
                Console.WriteLine(String.Format("{0}: Checking input buffers for player.", typeof(ClearBufferedInputOnShieldOfTheMaidenUse)));
                // Buffers are per player and looked up by the user's index, so other players'
                // input stays as it was.
                BraveInput instanceForPlayer = BraveInput.GetInstanceForPlayer(user.PlayerIDX);

                // Unlike the Blessed Mode beam option, nothing is added back here. For example, 1
                // press and 1 hold removed leaves no Shoot entries buffered until the shield is
                // inactive.
                int pressCountRemoved = InputHelpers.RemoveControlFromBraveInputPressActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot);
                if (pressCountRemoved > 0)
                {
                    Console.WriteLine(String.Format("{0}: Removed '{1}' {2} press actions from buffer.", typeof(ClearBufferedInputOnShieldOfTheMaidenUse), pressCountRemoved, GungeonActions.GungeonActionType.Shoot));
                }

                int holdCountRemoved = InputHelpers.RemoveControlFromBraveInputHoldActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot);
                if (holdCountRemoved > 0)
                {
                    Console.WriteLine(String.Format("{0}: Removed '{1}' {2} hold actions from buffer.", typeof(ClearBufferedInputOnShieldOfTheMaidenUse), holdCountRemoved, GungeonActions.GungeonActionType.Shoot));
                }
            }
        }

        /// <summary>
        /// This runs after the original; once the shield is no longer active, shoot press and hold
        /// actions are queued if shoot is still pressed.
        /// </summary>
        private void HookCall_ActiveShieldItem_DoActiveEffect(Action<ActiveShieldItem, PlayerController> orig, ActiveShieldItem self, PlayerController user)
        {
            orig.Invoke(self, user);
            if (!self.IsCurrentlyActive)
            {
                Console.WriteLine(String.Format("{0}: Attempting to check+activate shoot input buffer for player.", typeof(ClearBufferedInputOnShieldOfTheMaidenUse)));
                BraveInput instanceForPlayer = BraveInput.GetInstanceForPlayer(user.PlayerIDX);
                // These are queued only while the button is pressed (evenIfNotPressed is false);
                // the helper's return value reports whether the add succeeded.
                if (InputHelpers.AddControlToBraveInputPressActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot, false, false))
                {
                    Console.WriteLine(String.Format("{0}: Added press action '{1}' to buffer.", typeof(ClearBufferedInputOnShieldOfTheMaidenUse), GungeonActions.GungeonActionType.Shoot));
                }
                // The hold entry is attempted whether or not the press add succeeded.
                if (InputHelpers.AddControlToBraveInputHoldActions(instanceForPlayer, GungeonActions.GungeonActionType.Shoot, false, false))
                {
                    Console.WriteLine(String.Format("{0}: Added hold action '{1}' to buffer.", typeof(ClearBufferedInputOnShieldOfTheMaidenUse), GungeonActions.GungeonActionType.Shoot));
                }
            }
        }

        /// <summary>
        /// Null whenever the option is disabled.
        /// </summary>
        private Hook Hook_ActiveShieldItem_DoEffect = null;
        /// <summary>
        /// Null whenever the option is disabled.
        /// </summary>
        private Hook Hook_ActiveShieldItem_DoActiveEffect = null;
    }
}
