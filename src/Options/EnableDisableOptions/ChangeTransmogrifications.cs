using System;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeTransmogrifications : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "change-transmogrifications";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Makes transmogrified enemies keep their cursed and hallowed status.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When an enemy is transmogrified, the game replaces it with a new enemy of another kind, and that new enemy rolls for being cursed and hallowed all over again, so a cursed or hallowed enemy can lose its status just by being transmogrified. When enabled, the enemy that a transmogrification creates takes the cursed and hallowed status of the enemy it replaced.\nPossible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            Console.WriteLine($"{nameof(ChangeTransmogrifications)}: Enabled.");
        }

        protected override void DisableInternal()
        {
            Console.WriteLine($"{nameof(ChangeTransmogrifications)}: Disabled.");
        }
    }
}
