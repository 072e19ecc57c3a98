/*
 * Checks that Loader.Start logs the mod's Init and Start calls, that each of the three new items
 * is registered under the "gungeon:" prefix in both item databases and in the "ANY" per-floor mod
 * loot, and that gshbd is marked EXCLUDED.
 */
using Xunit;

namespace CyreRex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersTheItemsAndExcludesGshbd()
        {
            Loader.Start();
            Assert.Contains("CyreRex.Init()", Loader.StartLog);
            Assert.Contains("CyreRex.Start()", Loader.StartLog);
            foreach (string id in new[] { "d100", "d100i", "shoop_da_whoop" })
            {
                PickupObject item = Gungeon.Game.Items.Get("gungeon:" + id);
                Assert.NotNull(item);
                Assert.Contains(item, PickupObjectDatabase.Instance.Objects);
                Assert.Contains(ETGMod.Databases.Items.ModLootPerFloor["ANY"], w => w.gameObject == item.gameObject);
            }
            Assert.Equal(PickupObject.ItemQuality.EXCLUDED, PickupObjectDatabase.GetByName("gshbd").quality);
        }
    }
}
