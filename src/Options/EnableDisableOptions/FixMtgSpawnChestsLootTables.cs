/*
 * Replaces the console's private ETGModConsole.SpawnChest command handler with a full
 * reimplementation that never calls the original. It maps the first argument to a chest prefab
 * from the RewardManager, reads an optional count, and spawns that many chests near the primary
 * player in the player's current room. Each chest is unlocked, and turned glitched when that type
 * was asked for. After each spawn, UnityEngine.Random.value is rolled against the current floor's
 * GunVersusItemPercentChance to give that chest the item or the gun loot table, so every chest
 * rolls on its own. The prefab's mimic chance is set to zero while spawning and restored on every
 * exit after it was changed.
 */
using System;
using MonoMod.RuntimeDetour;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class FixMtgSpawnChestsLootTables : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "fix-mtg-spawnchest-loottables";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Fixes Mod the Gungeon's spawning of chests to have random loot tables (items/guns) instead of the same loot tables every time.";
        }

        public override string GetHelpOptionDescription()
        {
            return "By default, Mod the Gungeon creates copies of chests when spawning them in via the console. However, due to an oversight, each chest spawned of the same quality will have the same type of item inside of it. Eg, all blue chests spawn with passives and actives, and you can never get a blue tier gun out of a mod console spawned chest. If enabled, this option fixes this problem by properly setting the loot tables of the spawned chests to have a chance of being a gun or an item.\nPossible values: on (default), off";
        }

        /// <summary>
        /// Holds the active detour on the console command; it is null while the option is disabled.
        /// </summary>
        private Hook Hook_ETGModConsole_SpawnChest = null;

        protected override void EnableInternal()
        {
            Hook_ETGModConsole_SpawnChest = new Hook(
                (typeof(ETGModConsole).GetMethod("SpawnChest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)),
                typeof(FixMtgSpawnChestsLootTables).GetMethod("HookCall_ETGModConsole_SpawnChest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_ETGModConsole_SpawnChest != null)
            {
                Hook_ETGModConsole_SpawnChest.Dispose();
                Hook_ETGModConsole_SpawnChest = null;
            }
        }

        /// <summary>
        /// args is the command's argument list: a chest type, then an optional count.
        /// </summary>
        private void HookCall_ETGModConsole_SpawnChest(Action<ETGModConsole, string[]> orig, ETGModConsole self, string[] args)
        {
            // If ArgCount, called with bounds 1 and 2, rejects the argument count, the command
            // ends before anything is looked up or changed.
            if (!ETGModConsole.ArgCount(args, 1, 2)) return;
            // Chests always spawn in the primary player's current room.
            Dungeonator.RoomHandler currentRoom = GameManager.Instance.PrimaryPlayer.CurrentRoom;
            Chest chest;
            bool glitch = false;
            // Lowercasing makes type names case-insensitive, so "Blue" and "BLUE" both reach the
            // "blue" case. Each colour also has a one-letter alias.
            switch (args[0].ToLower())
            {
                case "brown":
                case "d":
                    chest = GameManager.Instance.RewardManager.D_Chest;
                    break;
                case "blue":
                case "c":
                    chest = GameManager.Instance.RewardManager.C_Chest;
                    break;
                case "green":
                case "b":
                    chest = GameManager.Instance.RewardManager.B_Chest;
                    break;
                case "red":
                case "a":
                    chest = GameManager.Instance.RewardManager.A_Chest;
                    break;
                case "black":
                case "s":
                    chest = GameManager.Instance.RewardManager.S_Chest;
                    break;
                case "rainbow":
                case "r":
                    chest = GameManager.Instance.RewardManager.Rainbow_Chest;
                    break;
                case "glitched":
                case "g":
                    // Glitched chests start from the B_Chest prefab and are converted after
                    // spawning, driven by the glitch flag.
                    chest = GameManager.Instance.RewardManager.B_Chest;
                    glitch = true;
                    break;
                default:
                    // Unknown types return here, before overrideMimicChance is touched, so there
                    // is nothing to restore.
                    ETGModConsole.Log("Chest type " + args[0] + " doesn't exist! Valid types: brown, blue, green, red, black, rainbow", false);
                    return;
            }
            // The collection holds only this prefab, so SpawnRoomRewardChest has just one
            // candidate to choose from.
            WeightedGameObject item = new WeightedGameObject();
            item.rawGameObject = chest.gameObject;
            WeightedGameObjectCollection objects = new WeightedGameObjectCollection();
            objects.Add(item);
            // The count defaults to one when no second argument is given.
            int num = 1;
            float overrideMimicChance = chest.overrideMimicChance;
            // The prefab's mimic chance is set to 0 so console-spawned chests are never mimics,
            // and restored at the end, or before the early return on a bad count.
            chest.overrideMimicChance = 0f;
            if (args.Length > 1)
            {
                // Zero or a negative number parses fine and spawns no chests; only text that isn't
                // an integer is rejected.
                bool flag = int.TryParse(args[1], out num);
                if (!flag)
                {
                    ETGModConsole.Log("Second argument must be an integer (number)", false);
                    chest.overrideMimicChance = overrideMimicChance;
                    return;
                }
            }
            for (int i = 0; i < num; i++)
            {
                // Each chest asks the room for its best reward spot of size 2 by 1, centred on the
                // player.
                Chest chest2 = currentRoom.SpawnRoomRewardChest(objects, currentRoom.GetBestRewardLocation(new IntVector2(2, 1), Dungeonator.RoomHandler.RewardLocationStyle.PlayerCenter, true));
                // Each spawned chest is unlocked straight away.
                chest2.ForceUnlock();
                if (glitch)
                {
                    chest2.BecomeGlitchChest();
                }
                FloorRewardData currentRewardData = GameManager.Instance.RewardManager.CurrentRewardData;
                // Worked example: with GunVersusItemPercentChance 0.3, a roll of 0.25 gives the
                // gun table and a roll of 0.7 gives the item table. The chance is therefore the
                // probability of getting a gun.
                float value = UnityEngine.Random.value;
                Console.WriteLine(string.Format("FixMtgSpawnChestLootTables.HookCall_ETGModConsole_SpawnChest(): Randomizing loot table of chest to: {0} (rolled {1}>={2})",
                    ((value >= currentRewardData.GunVersusItemPercentChance) ? "item" : "gun"), value, currentRewardData.GunVersusItemPercentChance));
                // This uses the same comparison as the log line, so the logged choice matches the
                // table that is assigned.
                GenericLootTable lootTable = value >= currentRewardData.GunVersusItemPercentChance ?
                    GameManager.Instance.RewardManager.ItemsLootTable : GameManager.Instance.RewardManager.GunsLootTable;
                chest2.lootTable.lootTable = lootTable;
                // When the chest can drop several items and has override tables, the first
                // override is replaced too, so it uses the same rolled table. A null or empty
                // override list is left alone.
                if (chest2.lootTable.canDropMultipleItems &&
                    chest2.lootTable.overrideItemLootTables != null && chest2.lootTable.overrideItemLootTables.Count > 0)
                {
                    chest2.lootTable.overrideItemLootTables[0] = lootTable;
                }
            }
            // Restoring the prefab's own mimic chance confines the change to this command.
            chest.overrideMimicChance = overrideMimicChance;
        }
    }
}
