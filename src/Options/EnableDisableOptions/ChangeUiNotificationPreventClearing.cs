/*
 * Turns UINotificationController.ForceHide into a no-op while the option is on, by detouring it to
 * an empty method that never calls the original. Whatever that method would hide or clear is
 * therefore left alone. EnableInternal installs the MonoMod detour bound to this instance, and
 * DisableInternal disposes it, after which ForceHide runs normally again.
 */
using MonoMod.RuntimeDetour;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeUiNotificationPreventClearing : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "change-notifications-dont-clear";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Changes the notification system to prevent clearing notifications when certain actions are performed.";
        }

        public override string GetHelpOptionDescription()
        {
            return "By default, the game's UINotificationController clears (and hides) notifications when the minimap is opened or when the game is paused. This means that any notifications that are queued up are also lost and not displayed. If enabled, this behavior will be changed so that notifications are not cleared, and queued notifications will still be displayed. These notifications include the popup that occurs at the bottom of the screen when you pick up a new item or get a new synergy, and mods may use these notifications to display other information to the player. Note that while every effort will be made to ensure that notifications will not be cleared, it is possible that they still will be cleared (for example, when transitioning to a new level), and note that currently these notifications still display underneath the minimap (sometimes being hard to read) and display while the pause menu is up. Modifications to this option in the future may enhance this functionality with the ability to temporarily hide (and pause the time of) notifications while the minimap and pause menu are opened.\nPossible values: on, off (default)";
        }

        /// <summary>
        /// Holds the active detour and is null while disabled; DisableInternal checks it to decide
        /// whether there is anything to dispose.
        /// </summary>
        private Hook Hook_UINotificationController_ForceHide = null;

        protected override void EnableInternal()
        {
            // ForceHide is public, so it is looked up with Public|Instance, while the private
            // replacement needs NonPublic|Instance. `this` is the instance the replacement runs
            // on.
            Hook_UINotificationController_ForceHide = new Hook(
                (typeof(UINotificationController).GetMethod("ForceHide", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)),
                (typeof(ChangeUiNotificationPreventClearing)).GetMethod("HookCall_UINotificationController_ForceHide", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            // DisableInternal does nothing when no detour is installed. After disposal the field
            // is cleared, so a later EnableInternal starts from scratch.
            if (Hook_UINotificationController_ForceHide != null)
            {
                Hook_UINotificationController_ForceHide.Dispose();
                Hook_UINotificationController_ForceHide = null;
            }
        }

        /// <summary>
        /// The empty body is the whole effect: orig is ignored, so every ForceHide call on any
        /// controller returns at once.
        /// </summary>
        private void HookCall_UINotificationController_ForceHide(System.Action<UINotificationController> orig, UINotificationController self)
        {
        }
    }
}
