/*
 * While enabled, a MonoMod hook sits on the public setter of GameManager.CurrentGameMode. Every
 * assignment of the game mode passes through HookCall_GameManager_set_CurrentGameMode, which swaps
 * a boss rush for a Super Boss Rush before the real setter runs. Enabling creates the hook and
 * disabling disposes it.
 */
using System;
using System.Reflection;

namespace CyreRex.Options.EnableDisableOptions
{
    /// <summary>
    /// Option that turns a boss rush the game starts into a Super Boss Rush.
    /// </summary>
    public sealed class AddSuperBossRush : AEnableDisableOption
    {
        /// <summary>
        /// Holds the live hook while enabled and null otherwise; DisableInternal tests it, so
        /// disabling when nothing is hooked does nothing.
        /// </summary>
        private MonoMod.RuntimeDetour.Hook Hook_GameManager_set_CurrentGameMode = null;

        public override string GetOptionName()
        {
            return "add-super-boss-rush";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Makes a boss rush run as a Super Boss Rush.";
        }

        public override string GetHelpOptionDescription()
        {
            return "The game has a Super Boss Rush mode, but offers no way to start it. When enabled, a boss rush that the game starts runs as a Super Boss Rush instead. When disabled, a boss rush stays a normal boss rush.\nPossible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            // The hook method is looked up by its name string, so the string must match the
            // private method below; this is the instance the hook method runs on.
            this.Hook_GameManager_set_CurrentGameMode = new MonoMod.RuntimeDetour.Hook(
                typeof(GameManager).GetProperty("CurrentGameMode", BindingFlags.Instance | BindingFlags.Public).GetSetMethod(),
                typeof(AddSuperBossRush).GetMethod("HookCall_GameManager_set_CurrentGameMode", BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_GameManager_set_CurrentGameMode != null)
            {
                this.Hook_GameManager_set_CurrentGameMode.Dispose();
                this.Hook_GameManager_set_CurrentGameMode = null;
            }
        }

        /// <summary>
        /// Runs orig with the mode swapped: BOSSRUSH becomes SUPERBOSSRUSH, any other mode is kept.
        /// </summary>
        private void HookCall_GameManager_set_CurrentGameMode(Action<GameManager, GameManager.GameMode> orig, GameManager self, GameManager.GameMode value)
        {
            // Only BOSSRUSH is changed; SUPERBOSSRUSH or any other mode goes to orig as given.
            if (value == GameManager.GameMode.BOSSRUSH)
            {
                Console.WriteLine($"{nameof(AddSuperBossRush)}: Starting a Super Boss Rush instead of a Boss Rush.");
                value = GameManager.GameMode.SUPERBOSSRUSH;
            }
            orig(self, value);
        }
    }
}
