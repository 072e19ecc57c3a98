/*
 * Runs the mod's console options through Loader.Run as typed cyrerex commands. Each test checks
 * both the text a command prints and the value it leaves, either in the game's quick-restart cost
 * or in ModOptions. Most values a test changes are set back in finally.
 */
using Xunit;

namespace CyreRex.Tests
{
    public class ConsoleTests
    {
        static int BlessedRestartCost() { return AmmonomiconDeathPageController.GetNumMetasToQuickRestart().NumMetas; }

        [Fact]
        public void OnOffOptionSwitchedFromTheConsole()
        {
            Loader.Start();
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            // The test sets up random guns and the RETURNED_LIGHT flag. In that state the
            // quick-restart cost asserted below is 6 with the option off and 1 with it on.
            player.CharacterUsesRandomGuns = true;
            GameStatsManager.Instance.SetFlag(GungeonFlags.RETURNED_LIGHT, true);
            try
            {
                // Values match regardless of case and by synonym: OFF is reported as Off and
                // enable turns the option on. Help later reports the value as on.
                Assert.Contains("successfully set to: Off", Loader.Run("cyrerex change-cost-of-blessed-mode OFF"));
                Assert.Equal(6, BlessedRestartCost());
                Loader.Run("cyrerex change-cost-of-blessed-mode enable");
                Assert.Equal(1, BlessedRestartCost());

                // None of the three rejected commands changes the value, which stays 1.
                Assert.Contains("Error: No values specified!", Loader.Run("cyrerex change-cost-of-blessed-mode"));
                Assert.Contains("Error: Too many values specified!", Loader.Run("cyrerex change-cost-of-blessed-mode off on"));
                Assert.Contains("Error: Bad value specified!", Loader.Run("cyrerex change-cost-of-blessed-mode maybe"));
                Assert.Equal(1, BlessedRestartCost());

                string help = Loader.Run("cyrerex help change-cost-of-blessed-mode");
                Assert.Contains("Changes the cost of blessed mode.", help);
                Assert.Contains("Current value: on", help);
                Assert.Contains("Unknown option 'no-such-thing'", Loader.Run("cyrerex no-such-thing 1"));
            }
            finally
            {
                Loader.Run("cyrerex change-cost-of-blessed-mode on");
                player.CharacterUsesRandomGuns = false;
                GameStatsManager.Instance.SetFlag(GungeonFlags.RETURNED_LIGHT, false);
            }
        }

        [Fact]
        public void TuningValuesSetValidatedAndReported()
        {
            Loader.Start();
            ModOptions options = CyreRexMain.Instance.ConsoleOptions.Options;
            float health = options.HallowedHealthMultiplier;
            try
            {
                Loader.Run("cyrerex hallowed-enemy-health-multiplier 2.5");
                Assert.Equal(2.5f, options.HallowedHealthMultiplier);
                Assert.Contains("Bad value", Loader.Run("cyrerex hallowed-enemy-health-multiplier abc"));
                Assert.Equal(2.5f, options.HallowedHealthMultiplier);

                // 10 is refused, and the option is reported and stored as 20.
                Assert.Contains("resetting to: 20", Loader.Run("cyrerex curse-super-threshold 10"));
                Assert.Equal(20f, options.CurseSuperThreshold);

                Loader.Run("cyrerex all-cursed ForceOn");
                Assert.Equal(ModOptions.ForceEnableOption.ForceOn, options.AllCursed);
            }
            finally
            {
                // Invariant formatting keeps the decimal point the command parses (as in 2.5
                // above) when the saved multiplier is restored.
                Loader.Run("cyrerex hallowed-enemy-health-multiplier " + health.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Loader.Run("cyrerex all-cursed On");
            }
        }
    }
}
