using System;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class SkusketSpinAttackAtHighSpeed : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "fix-skusket-spin-attack-at-high-speed";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Fixes Skuskets so that at high bullet speeds, their spinning bullets keep their orbit and fire at the right velocity.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When at higher bullet speeds, Skuskets have the same problem as Gunjurers with their spin attack: the bullets spinning around them don't move at the speed of the rest of the enemy, so they drift out of their orbit and are fired at the wrong velocity. When enabled, this fix applies the Gunjurer fix's velocity modification to the spinning bullets of a hallowed Skusket, so that they keep their orbit around it and fire at the correct velocity.\nPossible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            Console.WriteLine($"{nameof(SkusketSpinAttackAtHighSpeed)}: Enabled.");
        }

        protected override void DisableInternal()
        {
            Console.WriteLine($"{nameof(SkusketSpinAttackAtHighSpeed)}: Disabled.");
        }
    }
}
