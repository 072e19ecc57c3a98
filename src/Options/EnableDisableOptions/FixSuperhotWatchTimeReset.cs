/*
 * Makes destroying a Superhot Watch clear a time multiplier it may still hold. A detour on the
 * private SuperhotItem.OnDestroy reads the private m_active field through reflection before the
 * original runs. If the field is set, the detour clears it and calls BraveTime.ClearMultiplier for
 * the item's game object. EnableInternal installs the detour bound to this instance, and
 * DisableInternal disposes it.
 */
using System;
using System.Reflection;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class FixSuperhotWatchTimeReset : AEnableDisableOption
    {
        /// <summary>
        /// Null while not installed, which lets DisableInternal skip disposal on a repeated call.
        /// </summary>
        private MonoMod.RuntimeDetour.Hook Hook_SuperhotItem_OnDestroy = null;

        public override string GetOptionName() { return "fix-superhot-watch-time-reset"; }

        public override string GetOptionDescriptionBasic() { return "Fix the Superhot Watch item so that it properly resets the time scale when the item is destroyed."; }

        public override string GetHelpOptionDescription()
        {
            return @"There is a small oversight in rare situations (usually involving mods) in which the Superhot Watch item can fail to reset the time multiplier when it is destroyed. This is because the item must receive an Update() frame in order to reset the time, but if it is immediately destroyed then it will not receive this update frame, and time will be slow forever. This fix adds in a hook so that if the Superhot Watch item is ever destroyed, it will reset the time multiplier if it needs to be done, which should safeguard against a player being 'stuck' in slow-mo.
Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            this.Hook_SuperhotItem_OnDestroy = new MonoMod.RuntimeDetour.Hook(
                typeof(SuperhotItem).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(FixSuperhotWatchTimeReset).GetMethod("HookCall_SuperhotItem_OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_SuperhotItem_OnDestroy != null)
            {
                this.Hook_SuperhotItem_OnDestroy.Dispose();
                this.Hook_SuperhotItem_OnDestroy = null;
            }
        }

        /// <summary>
        /// The cleanup runs before orig, so the original OnDestroy sees m_active already false;
        /// orig is called whether or not cleanup was needed.
        /// </summary>
        private void HookCall_SuperhotItem_OnDestroy(Action<SuperhotItem> orig, SuperhotItem self)
        {
            Console.WriteLine($"{nameof(FixSuperhotWatchTimeReset)}: Checking if we need to clear the time multiplier.");
            if (Utilities.ReflectionHelpers.ReflectGetField<bool>(typeof(SuperhotItem), "m_active", self))
            {
                Console.WriteLine($"{nameof(FixSuperhotWatchTimeReset)}: Clearing the time multiplier.");
                // The flag is reset first, and the multiplier is then cleared using this item's
                // game object as the key.
                Utilities.ReflectionHelpers.ReflectSetField<bool>(typeof(SuperhotItem), "m_active", false, self);
                BraveTime.ClearMultiplier(self.gameObject);
            }
            orig(self);
        }
    }
}
