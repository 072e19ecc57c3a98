using System;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class AddSuperBossRush : AEnableDisableOption
    {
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
            Console.WriteLine($"{nameof(AddSuperBossRush)}: Enabled.");
        }

        protected override void DisableInternal()
        {
            Console.WriteLine($"{nameof(AddSuperBossRush)}: Disabled.");
        }
    }
}
