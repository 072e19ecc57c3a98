/*
 * Drives the live game through Loader to check the mod's reward options: console-spawned chests,
 * the Chest Teleporter, boss reward gun-or-item rolls, Blessed mode cost and Boss Rush mode. Most
 * tests check a behaviour with its option on, then repeat it inside Off with the option off and
 * expect the other result. Off turns the option back on afterwards, even when an assertion fails.
 * NewFloor loads a level, after which the previous floor's chests are gone, so tests call it in
 * finally blocks to hand a clean floor to the next test. Random outcomes are pinned with
 * UnityEngine.Random.InitState, and Roll searches for a seed whose first value falls in a wanted
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dungeonator;
using HutongGames.PlayMaker.Actions;
using Xunit;
using Object = UnityEngine.Object;
using Tileset = GlobalDungeonData.ValidTilesets;

namespace CyreRex.Tests
{
    public class RewardTests
    {
        /// <summary>
        /// These shortcuts read GameManager.Instance on every use, so they always refer to whatever
        /// level is currently loaded.
        /// </summary>
        static GameManager Game { get { return GameManager.Instance; } }
        static RewardManager Rewards { get { return Game.RewardManager; } }
        static PlayerController Player { get { return Game.PrimaryPlayer; } }

        /// <summary>Runs the body with the option off, then switches it back on (its default).</summary>
        static void Off(string option, Action body)
        {
            // The option name goes into a "cyrerex <option> off" console line. The finally block
            // switches it back on, because later tests expect the default.
            Loader.Run("cyrerex " + option + " off");
            try { body(); }
            finally { Loader.Run("cyrerex " + option + " on"); }
        }

        /// <summary>A new floor of the tileset; the last floor's chests and pedestals are gone.</summary>
        static void NewFloor(Tileset tileset = Tileset.CASTLEGEON, bool glitch = false, GameManager.LevelOverrideState state = GameManager.LevelOverrideState.NONE)
        {
            Game.LoadNextLevel(tileset, glitch, state);
            // The test waits three frames after asking for the level before it queries the scene.
            Loader.Frames(3);
        }

        static Chest[] Chests() { return Object.FindObjectsOfType<Chest>(); }

        /// <summary>
        /// Counts the distinct loot tables across the chests: 2 means the chests did not all get
        /// the same table, and 1 means they share one.
        /// </summary>
        static int LootTables(IEnumerable<Chest> chests) { return chests.Select(c => c.lootTable.lootTable).Distinct().Count(); }

        // ---- Console chests ----

        [Fact]
        public void ConsoleChestsRollTheirLootTables()
        {
            Loader.Start();
            try
            {
                NewFloor();
                // Spawns 20 blue chests from the console. With the option on, each chest logs one
                // "Randomizing loot table of chest" line, so exactly 20 such lines must appear.
                string log = Loader.Run("chest blue 20");
                Assert.Equal(20, log.Split('\n').Count(l => l.Contains("Randomizing loot table of chest")));
                Assert.Equal(2, LootTables(Chests()));
                Off("fix-mtg-spawnchest-loottables", () =>
                {
                    NewFloor();
                    // With the option off nothing is randomized, and all 20 chests keep the items
                    // table.
                    Assert.DoesNotContain("Randomizing", Loader.Run("chest blue 20"));
                    Assert.Equal(20, Chests().Length);
                    Assert.All(Chests(), c => Assert.Same(Rewards.ItemsLootTable, c.lootTable.lootTable));
                });
            }
            finally { NewFloor(); }
        }

        [Fact]
        public void ConsoleChestErrors()
        {
            Loader.Start();
            try
            {
                NewFloor();
                // A bad type, a non-integer count and a missing argument each print their own
                // error.
                Assert.Contains("Chest type purple doesn't exist! Valid types:", Loader.Run("chest purple"));
                Assert.Contains("Second argument must be an integer", Loader.Run("chest blue five"));
                Assert.Contains("Error: need 1 to 2 arguments, got 0", Loader.Run("chest"));
                // Count 0 spawns nothing and "g" is accepted for glitched, so exactly 2 chests
                // exist. Each of them is glitched, unlocked and of quality B.
                Loader.Run("chest glitched 0");
                Loader.Run("chest g 2");
                Assert.Equal(2, Chests().Length);
                Assert.All(Chests(), c => Assert.True(c.IsGlitched && !c.IsLocked && c.ChestQuality == PickupObject.ItemQuality.B));
            }
            finally { NewFloor(); }
        }

        // ---- Chest Teleporter ----

        static List<CachedChestData> Cache(ChestTeleporterItem item)
        {
            // Reads the item's private m_chestos list by reflection to see which chests it is
            // holding. GetField returns null if that field name does not match.
            return (List<CachedChestData>)typeof(ChestTeleporterItem).GetField("m_chestos", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item);
        }

        /// <summary>On a new floor the player takes a Chest Teleporter, spawns chests by the console line, marks them
        /// and teleports them away.</summary>
        static ChestTeleporterItem TeleportChests(string chestLine, Action<Chest> mark = null)
        {
            NewFloor();
            Loader.Run("give chest_teleporter");
            // Last() takes the teleporter that was just given, even if the player already holds
            // another one.
            ChestTeleporterItem item = Player.activeItems.OfType<ChestTeleporterItem>().Last();
            Loader.Run(chestLine);
            // The mark runs before Use, so the flags are set on the very chests that get
            // teleported.
            foreach (Chest c in Chests()) mark?.Invoke(c);
            item.Use(Player);
            return item;
        }

        /// <summary>The player drops the item and the copy on the ground is destroyed.</summary>
        static void Discard(ChestTeleporterItem item)
        {
            // The item is dropped and its ground copy destroyed only while the player still holds
            // it. Unity's bool check also skips a null or destroyed item. The NewFloor call that
            // follows clears any chests left on the floor.
            if (item && Player.activeItems.Contains(item)) Object.Destroy(item.Drop(Player).gameObject);
            NewFloor();
        }

        [Fact]
        public void TeleportedChestRollsItsContentsAndKeepsItsFlags()
        {
            Loader.Start();
            // Locked, glitched and rainbow are three flags that must survive the teleport.
            Action<Chest> mark = c => { c.IsLocked = true; c.BecomeGlitchChest(); c.BecomeRainbowChest(); };
            ChestTeleporterItem item = null;
            try
            {
                // The fixed seed makes the loot table each chest rolls repeatable, so the
                // expectation of two distinct tables holds on every run.
                UnityEngine.Random.InitState(16);
                item = TeleportChests("chest green 8", mark);
                NewFloor();
                Assert.Equal(8, Chests().Length);
                // The teleported chests reappear on the next floor: all eight of them, and not all
                // with the same loot table.
                Assert.Equal(2, LootTables(Chests()));
                Assert.All(Chests(), c => Assert.True(c.IsLocked && c.IsGlitched && c.IsRainbowChest));
                Off("fix-chest-teleporter-chest-types", () =>
                {
                    Discard(item);
                    item = TeleportChests("chest green 8", mark);
                    NewFloor();
                    Assert.Equal(8, Chests().Length);
                    // With the option off, the flags still survive, but every chest comes back
                    // with the guns table.
                    Assert.All(Chests(), c => Assert.True(c.IsLocked && c.IsGlitched && c.IsRainbowChest && c.lootTable.lootTable == Rewards.GunsLootTable));
                });
            }
            finally { Discard(item); }
        }

        [Fact]
        public void TeleportedChestsSpreadThroughOrdinaryRooms()
        {
            Loader.Start();
            ChestTeleporterItem item = null;
            // The entrance is full when the floor loads (subscribed before the item, so it runs first).
            Action<PlayerController> fillEntrance = p =>
            {
                // Marks every cell of the entrance room as occupied, so the teleported chests have
                // to be placed somewhere else.
                foreach (CellData cell in Game.Dungeon.data.cellData.SelectMany(col => col))
                    if (cell.parentRoom == Game.Dungeon.data.Entrance) cell.isOccupied = true;
            };
            // The handler is removed in the finally block, so later floors in other tests are not
            // filled.
            Player.OnNewFloorLoaded += fillEntrance;
            try
            {
                UnityEngine.Random.InitState(17);
                item = TeleportChests("chest brown 5");
                Assert.Equal(5, Cache(item).Count);
                // On an END_TIMES floor no chest is expected to appear, and all five stay in the
                // item's cache.
                NewFloor(Tileset.GUNGEON, false, GameManager.LevelOverrideState.END_TIMES);
                Assert.Empty(Chests());
                Assert.Equal(5, Cache(item).Count);

                // On the next ordinary Gungeon floor the cache empties and all five chests appear.
                NewFloor(Tileset.GUNGEON);
                Assert.Empty(Cache(item));
                Assert.Equal(5, Chests().Length);
                foreach (Chest c in Chests())
                {
                    // The chest's position is turned into a cell index. That cell must be floor,
                    // outside any trap zone, and in one of the two named rooms.
                    CellData cell = Game.Dungeon.data[((UnityEngine.Vector2)c.transform.position).ToIntVector2()];
                    Assert.Equal(CellType.FLOOR, cell.type);
                    Assert.False(cell.IsTrapZone);
                    Assert.Contains(cell.parentRoom.GetRoomName(), new[] { "Hall", "Boss_Foyer" });
                }

                Off("fix-chest-teleporter-lost-chests", () =>
                {
                    Discard(item);
                    item = TeleportChests("chest brown 5");
                    NewFloor(Tileset.GUNGEON);
                    Assert.Empty(Cache(item));
                    // With the option off the cache still empties, but at most four of the five
                    // chests appear.
                    Assert.InRange(Chests().Length, 0, 4);
                });
            }
            finally
            {
                Player.OnNewFloorLoaded -= fillEntrance;
                Discard(item);
            }
        }

        [Fact]
        public void ChestsSurviveDropAndPickUp()
        {
            Loader.Start();
            ChestTeleporterItem item = null;
            // Teleports three chests, then drops the item and picks it up again. The held
            // teleporter is looked up again from the player's active items instead of reusing the
            // old reference.
            Func<int> dropPickUpAndTeleport = () =>
            {
                item = TeleportChests("chest brown 3");
                item.Drop(Player).Pickup(Player);
                item = Player.activeItems.OfType<ChestTeleporterItem>().Last();
                NewFloor();
                return Chests().Length;
            };
            try
            {
                Assert.Equal(3, dropPickUpAndTeleport());
                Off("fix-chest-teleporter-lose-chests-on-drop", () =>
                {
                    Discard(item);
                    // With the option off, the chests are lost across the drop and pickup, so none
                    // appear.
                    Assert.Equal(0, dropPickUpAndTeleport());
                });
            }
            finally { Discard(item); }
        }

        // ---- Boss rewards ----

        /// <summary>A seed whose first random value lies in (lo, hi): the boss reward's roll.</summary>
        static int Roll(float lo, float hi)
        {
            // Tries seeds 0, 1, 2 and so on until the first Random.value lies strictly between lo
            // and hi. The loop has no bound, so the range must be one that some seed reaches.
            for (int s = 0; ; s++)
            {
                UnityEngine.Random.InitState(s);
                float v = UnityEngine.Random.value;
                if (v > lo && v < hi) return s;
            }
        }

        /// <summary>
        /// Seeds the generator, asks for a boss-style reward for the player, and reports whether
        /// the reward object carries a Gun component.
        /// </summary>
        static bool GunReward(int seed)
        {
            UnityEngine.Random.InitState(seed);
            return Rewards.GetRewardObjectBossStyle(Player).GetComponent<Gun>() != null;
        }

        /// <summary>Runs the body while the player holds the number of guns.</summary>
        static void WithGuns(int count, Action body)
        {
            // The player's gun list is changed in place to count copies of the first gun, so the
            // reward code sees that many guns. The finally block restores the saved list. At least
            // one gun must be held, because saved[0] is read.
            List<Gun> guns = Player.inventory.AllGuns;
            Gun[] saved = guns.ToArray();
            guns.Clear();
            guns.AddRange(Enumerable.Repeat(saved[0], count));
            try { body(); }
            finally { guns.Clear(); guns.AddRange(saved); }
        }

        [Fact]
        public void GlitchFloorBossRewardCanBeAnItem()
        {
            Loader.Start();
            Func<PickupObject> bossReward = () =>
            {
                // On a glitch Gungeon floor, clearing the boss room's enemies spawns a reward
                // pedestal, and its contents are returned.
                NewFloor(Tileset.GUNGEON, true);
                UnityEngine.Random.InitState(Roll(0f, 0.2f));
                Game.Dungeon.data.rooms.First(r => r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS).OnEnemiesCleared();
                return Object.FindObjectsOfType<RewardPedestal>()[0].contents;
            };
            try
            {
                Assert.IsNotType<Gun>(bossReward());
                // With the option off, the same roll on a glitch floor yields a gun.
                Off("fix-glitch-bosses-rewarding-only-guns", () => Assert.IsType<Gun>(bossReward()));
            }
            finally { NewFloor(); }
        }

        [Fact]
        public void BlessedBossRewardUsesTheBaseChance()
        {
            Loader.Start();
            int roll40 = Roll(0.3f, 0.5f);
            // CharacterUsesRandomGuns is set for the Blessed case and cleared in the finally
            // block.
            Player.CharacterUsesRandomGuns = true;
            try
            {
                NewFloor(Tileset.GUNGEON);
                WithGuns(1, () =>
                {
                    // With one gun held, a roll in (0.3, 0.5) gives an item while the option is
                    // on, and a gun when it is off.
                    Assert.False(GunReward(roll40));
                    Off("change-boss-reward-item-vs-gun-chance", () => Assert.True(GunReward(roll40)));
                });
            }
            finally
            {
                Player.CharacterUsesRandomGuns = false;
                NewFloor();
            }
        }

        [Fact]
        public void BossRewardRules()
        {
            Loader.Start();
            // Three seeds whose first rolls fall in (0, 0.2), (0.2, 0.3) and (0.3, 0.5). Each name
            // gives a value inside its range.
            int roll10 = Roll(0f, 0.2f), roll25 = Roll(0.2f, 0.3f), roll40 = Roll(0.3f, 0.5f);
            try
            {
                // On the Keep, a roll in (0.2, 0.3) gives a gun with 3 guns held but an item with
                // 4 held, because the item threshold rises once the gun count leaves the few-guns
                // case.
                NewFloor(Tileset.CASTLEGEON);
                WithGuns(3, () => Assert.True(GunReward(roll25)));   // Keep, few guns: 20% item
                WithGuns(4, () => Assert.False(GunReward(roll25)));  // Keep, more guns: base chance

                // On the Gungeon with 2 guns, a roll in (0.2, 0.3) gives an item and one in (0.3,
                // 0.5) gives a gun, so the item threshold lies between the two ranges.
                NewFloor(Tileset.GUNGEON);
                WithGuns(2, () =>                                    // few guns: 30% item
                {
                    Assert.False(GunReward(roll25));
                    Assert.True(GunReward(roll40));
                });
                WithGuns(3, () =>                                    // base chance
                {
                    // With 3 guns, a roll in (0.3, 0.5) still gives an item while one above 0.5
                    // gives a gun, so the base item chance lies between 0.3 and 0.5.
                    Assert.False(GunReward(roll40));
                    Assert.True(GunReward(Roll(0.5f, 1f)));

                    // The same low-roll seed gives an item on the second call, so only the first
                    // reward in this mode is forced to be a gun.
                    Game.CurrentGameMode = GameManager.GameMode.BOSSRUSH;  // boss rush: the first reward is a gun
                    Assert.True(GunReward(roll10));
                    Assert.False(GunReward(roll10));
                    Game.CurrentGameMode = GameManager.GameMode.NORMAL;

                    NewFloor(Tileset.GUNGEON, true);                 // glitch floor: forced gun
                    // Only with the option off does a glitch floor force a gun here;
                    // GlitchFloorBossRewardCanBeAnItem covers the option-on case.
                    Off("fix-glitch-bosses-rewarding-only-guns", () => Assert.True(GunReward(roll10)));
                });
            }
            finally
            {
                Game.CurrentGameMode = GameManager.GameMode.NORMAL;
                NewFloor();
            }
        }

        // ---- Blessed mode cost ----

        static float SorceressCost()
        {
            // Loads the foyer, takes the last SorceressFoyerFsm, destroys its object at once, and
            // reads the value of the single SetFloatValue action in the FSM's first state as the
            // cost.
            Game.LoadFoyer();
            SorceressFoyerFsm fsm = Object.FindObjectsOfType<SorceressFoyerFsm>().Last();
            Object.DestroyImmediate(fsm.gameObject);
            return fsm.Fsm.States[0].Actions.OfType<SetFloatValue>().Single().floatValue.Value;
        }

        /// <summary>
        /// The number of metas asked for a quick restart from the death page.
        /// </summary>
        static int RestartCost() { return AmmonomiconDeathPageController.GetNumMetasToQuickRestart().NumMetas; }

        [Fact]
        public void BlessedModeCostsOneAfterReturnedLight()
        {
            Loader.Start();
            GameStatsManager stats = GameStatsManager.Instance;
            // The test overwrites the death count, so the original value is saved here and
            // restored in the finally block.
            float deaths = stats.GetPlayerStatValue(TrackedStats.NUMBER_DEATHS);
            Player.CharacterUsesRandomGuns = true;
            try
            {
                // Both costs start at 6 and drop to 1 once RETURNED_LIGHT is set. With the option
                // off they stay at 6.
                Assert.Equal(6, RestartCost());
                Assert.Equal(6f, SorceressCost());
                stats.SetFlag(GungeonFlags.RETURNED_LIGHT, true);
                Assert.Equal(1, RestartCost());
                Assert.Equal(1f, SorceressCost());
                Off("change-cost-of-blessed-mode", () =>
                {
                    Assert.Equal(6, RestartCost());
                    Assert.Equal(6f, SorceressCost());
                });

                Player.CharacterUsesRandomGuns = false;
                // Without random guns, the cost depends on the challenge mode and the death count.
                // At 29 deaths, ChallengeMode costs 6 and ChallengeMegaMode 12. At 30 deaths they
                // fall to 1 and 2.
                stats.SetStat(TrackedStats.NUMBER_DEATHS, 29f);
                ChallengeManager.SetChallengeMode(ChallengeModeType.ChallengeMode);
                Assert.Equal(6, RestartCost());
                ChallengeManager.SetChallengeMode(ChallengeModeType.ChallengeMegaMode);
                Assert.Equal(12, RestartCost());
                stats.SetStat(TrackedStats.NUMBER_DEATHS, 30f);
                Assert.Equal(2, RestartCost());
                ChallengeManager.SetChallengeMode(ChallengeModeType.ChallengeMode);
                Assert.Equal(1, RestartCost());
            }
            finally
            {
                Player.CharacterUsesRandomGuns = false;
                stats.SetFlag(GungeonFlags.RETURNED_LIGHT, false);
                stats.SetStat(TrackedStats.NUMBER_DEATHS, deaths);
                ChallengeManager.SetChallengeMode(ChallengeModeType.None);
                Game.IsFoyer = false;
            }
        }

        // ---- Boss Rush ----

        [Fact]
        public void BossRushRunsAsSuperBossRush()
        {
            Loader.Start();
            try
            {
                // With the option on, assigning BOSSRUSH reads back as SUPERBOSSRUSH, while NORMAL
                // is kept as set.
                Game.CurrentGameMode = GameManager.GameMode.BOSSRUSH;
                Assert.Equal(GameManager.GameMode.SUPERBOSSRUSH, Game.CurrentGameMode);
                Game.CurrentGameMode = GameManager.GameMode.NORMAL;
                Assert.Equal(GameManager.GameMode.NORMAL, Game.CurrentGameMode);
                Off("add-super-boss-rush", () =>
                {
                    Game.CurrentGameMode = GameManager.GameMode.BOSSRUSH;
                    Assert.Equal(GameManager.GameMode.BOSSRUSH, Game.CurrentGameMode);
                });
            }
            finally { Game.CurrentGameMode = GameManager.GameMode.NORMAL; }
        }
    }
}
