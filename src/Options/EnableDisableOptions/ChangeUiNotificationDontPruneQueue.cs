/*
 * Replaces the game's private UINotificationController.DoNotificationInternal with a method that
 * never calls the original, so none of the game's own queue handling runs, pruning included. Each
 * call gets the notification's IEnumerator from the controller's HandleNotification and appends it
 * to the private m_queuedNotifications list. It then appends the same NotificationParams to
 * m_queuedNotificationParams, so each list gains one entry per notification. EnableInternal
 * installs the MonoMod detour bound to this option instance, and DisableInternal disposes it,
 * which restores the original method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeUiNotificationDontPruneQueue : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "change-notifications-dont-prune";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Changes the notification system to not prune notifications after 2 are queued up.";
        }

        public override string GetHelpOptionDescription()
        {
            return "By default, the game's UINotificationController prunes the notification queue after more than 2 are added to it. If enabled, this behavior will be changed so that no pruning of notifications occurs and all notifications will be eventually displayed. These notifications include the popup that occurs at the bottom of the screen when you pick up a new item or get a new synergy, and mods may use these notifications to display other information to the player. \nPossible values: on, off (default)";
        }

        /// <summary>
        /// Holds the live detour while the option is enabled; it is null when no detour is
        /// installed.
        /// </summary>
        private Hook Hook_UINotificationController_DoNotificationInternal = null;

        protected override void EnableInternal()
        {
            // The replacement is an instance method, so `this` is passed as the object the detour
            // invokes it on. Both lookups need NonPublic|Instance because both methods are
            // private.
            Hook_UINotificationController_DoNotificationInternal = new Hook(
                (typeof(UINotificationController).GetMethod("DoNotificationInternal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)),
                (typeof(ChangeUiNotificationDontPruneQueue)).GetMethod("HookCall_UINotificationController_DoNotificationInternal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            // Because of the null check, disabling twice or before any enable does nothing.
            if (Hook_UINotificationController_DoNotificationInternal != null)
            {
                Hook_UINotificationController_DoNotificationInternal.Dispose();
                Hook_UINotificationController_DoNotificationInternal = null;
            }
        }

        /// <summary>
        /// orig is never called, so no part of the original method's body runs while this detour is
        /// active.
        /// </summary>
        private void HookCall_UINotificationController_DoNotificationInternal(Action<UINotificationController, NotificationParams> orig, UINotificationController self, NotificationParams notificationParams)
        {
            // HandleNotification is resolved by its single NotificationParams parameter and
            // invoked on self; the IEnumerator it returns is queued, not stepped here.
            ReflectionHelpers.ReflectGetField<List<IEnumerator>>(typeof(UINotificationController), "m_queuedNotifications", self).Add(
                (IEnumerator)ReflectionHelpers.ReflectGetMethod(typeof(UINotificationController), "HandleNotification",
                bindingAttr: null, parameterTypes: new Type[] { typeof(NotificationParams) }).Invoke(self, new object[] { notificationParams })
            );
            // The params list receives the same object, so both queues gain an entry for this
            // notification.
            ReflectionHelpers.ReflectGetField<List<NotificationParams>>(typeof(UINotificationController), "m_queuedNotificationParams", self).Add(notificationParams);
        }
    }
}
