/*
 * Stops boss rewards from being forced to guns on glitch floors by wrapping
 * RewardManager.IsBossRewardForcedGun. The wrapper calls the original first and returns its
 * result, except that a forced true becomes false when the current dungeon is a glitch dungeon.
 * The result therefore equals the original answer and not glitch dungeon. EnableInternal installs
 * the detour bound to this instance, and DisableInternal disposes it.
 */
using System;
using System.Reflection;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class FixGlitchBossesRewardingOnlyGuns : AEnableDisableOption
    {
        /// <summary>
        /// Null while not installed; the null check in DisableInternal makes repeated disables
        /// harmless.
        /// </summary>
        private MonoMod.RuntimeDetour.Hook Hook_RewardManager_IsBossRewardForcedGun = null;

        public override string GetOptionName() { return "fix-glitch-bosses-rewarding-only-guns"; }

        public override string GetOptionDescriptionBasic() { return "Fixes Glitch bosses so that they drop a mix of items and guns instead of just only guns."; }

        public override string GetHelpOptionDescription()
        {
            return @"Glitch bosses (the double Beholsters) drop only guns unless you pick up a gun from a chest or by running out of ammo and throwing a gun against a wall then picking it back up. This option changes the behavior of the rewards so you get passives, actives, and guns instead of just guns (which can often be duplicates as well).
Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            this.Hook_RewardManager_IsBossRewardForcedGun = new MonoMod.RuntimeDetour.Hook(
                typeof(RewardManager).GetMethod("IsBossRewardForcedGun", BindingFlags.Instance | BindingFlags.Public),
                typeof(FixGlitchBossesRewardingOnlyGuns).GetMethod("HookCall_RewardManager_IsBossRewardForcedGun", BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_RewardManager_IsBossRewardForcedGun != null)
            {
                this.Hook_RewardManager_IsBossRewardForcedGun.Dispose();
                this.Hook_RewardManager_IsBossRewardForcedGun = null;
            }
        }

        /// <summary>
        /// Calls orig first so the game's own logic always runs and its answer is logged. The
        /// result can only flip from true to false, never from false to true. Example: orig true on
        /// a glitch floor gives false, and on a normal floor gives true.
        /// </summary>
        private bool HookCall_RewardManager_IsBossRewardForcedGun(Func<RewardManager, bool> orig, RewardManager self)
        {
            bool giveAGunAnyway = orig(self);
            System.Console.WriteLine($"{nameof(FixGlitchBossesRewardingOnlyGuns)}: Current gun force: {giveAGunAnyway}, is glitched dungeon: {GameManager.Instance.Dungeon.IsGlitchDungeon}");
            if (!giveAGunAnyway)
            {
                return giveAGunAnyway;
            }

            if (GameManager.Instance.Dungeon.IsGlitchDungeon)
            {
                System.Console.WriteLine($"{nameof(FixGlitchBossesRewardingOnlyGuns)}: Glitched bosses, changing gun force to {false}");
                return false;
            }

            return giveAGunAnyway;
        }
    }
}
