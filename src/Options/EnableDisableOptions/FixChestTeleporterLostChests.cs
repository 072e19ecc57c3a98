/*
 * Replaces the Chest Teleporter's new-floor handler so cached chests are spread over ordinary
 * rooms instead of only the entrance and boss foyer. The hook skips the END_TIMES level and
 * otherwise starts a coroutine on the item. The coroutine waits for dungeon generation, builds
 * primary and secondary room lists once, then places each cached chest in turn. Each placement
 * picks a room and asks it for a clear 5 by 5 floor area checked by RoomCellValidator. It spawns
 * the chest inside that area and marks cells occupied so later checks avoid them. Rooms with no
 * space left are removed from the shared lists, and chests that fit nowhere stay in the item's
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using UnityEngine;
using MonoMod.RuntimeDetour;
using Dungeonator;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class FixChestTeleporterLostChests : AEnableDisableOption
    {
        private Hook Hook_ChestTeleporterItem_HandleNewFloorLoaded = null;

        public override string GetOptionName() { return "fix-chest-teleporter-lost-chests"; }

        public override string GetOptionDescriptionBasic() { return "Alters the Chest Teleporter item so that chests won't be lost on teleport."; }

        public override string GetHelpOptionDescription()
        {
            return @"There's currently a bug in the Chest Teleporter where chests may be lost on teleport if there is no room in the entrance or boss foyer rooms when chests are being created. This can result in significant losses if the player has been min-maxing chest teleportation or has high coolness. This option fixes the problem by altering where the chests are spawned-in. Instead of only the entrance and boss foyer room being selected, chests will spawn randomly throughout the level in non-special rooms. This way, the player must fully explore the floor to find all the chests, will be presented with them at random for a surprise, and *should* not lose chests. Note that trap rooms are excluded, and on RR's floor, all chests will be present in the room immediately prior to the boss foyer room, so as to be guaranteed accessible (if you navigate the maze).
Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            this.Hook_ChestTeleporterItem_HandleNewFloorLoaded = new Hook(
                typeof(ChestTeleporterItem).GetMethod("HandleNewFloorLoaded", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(FixChestTeleporterLostChests).GetMethod("HookCall_ChestTeleporterItem_HandleNewFloorLoaded", BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_ChestTeleporterItem_HandleNewFloorLoaded != null)
            {
                this.Hook_ChestTeleporterItem_HandleNewFloorLoaded.Dispose();
                this.Hook_ChestTeleporterItem_HandleNewFloorLoaded = null;
            }
        }

        /// <summary>
        /// orig is never called; the END_TIMES check returns before any chest handling and leaves
        /// the cache untouched.
        /// </summary>
        private void HookCall_ChestTeleporterItem_HandleNewFloorLoaded(Action<ChestTeleporterItem, PlayerController> orig, ChestTeleporterItem self, PlayerController obj)
        {
            if (GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES)
            {
                return;
            }
            // Runs as a coroutine on the item so it can wait across frames for generation to
            // finish.
            self.StartCoroutine(this.ChestTeleporterItem_LaunchChestSpawns(self));
        }

        private IEnumerator ChestTeleporterItem_LaunchChestSpawns(ChestTeleporterItem self)
        {
            // m_isSpawning prevents overlapping runs; a second call made while one is still
            // waiting exits at once.
            if (Utilities.ReflectionHelpers.ReflectGetField<bool>(typeof(ChestTeleporterItem), "m_isSpawning", self))
            {
                yield break;
            }

            Utilities.ReflectionHelpers.ReflectSetField<bool>(typeof(ChestTeleporterItem), "m_isSpawning", true, self);

            // Waits until Dungeon.IsGenerating is false, then one further frame below, before
            // reading rooms and cells.
            while (Dungeon.IsGenerating)
            {
                yield return null;
            }

            yield return null;

            // The item's own cached list is edited in place, so the removals below change what the
            // item keeps.
            List<CachedChestData> chestos = Utilities.ReflectionHelpers.ReflectGetField<List<CachedChestData>>(typeof(ChestTeleporterItem), "m_chestos", self);

            System.Console.WriteLine($"Starting placement of chests from Chest Teleporter. count={chestos.Count}");

            if (chestos.Count > 0)
            {
                // Built once and shared by all chests in this run; rooms found full are removed
                // from these lists as placement proceeds.
                GetPrimaryAndSecondaryRoomChoices(
                    out List<RoomHandler> primaryRooms,
                    out List<RoomHandler> secondaryRooms);

                // Iterates from the end so RemoveAt(i) does not shift chests not yet visited.
                for (int i = chestos.Count - 1; i >= 0; i--)
                {
                    CachedChestData cachedChestData = chestos[i];
                    // Each chest rolls for an upgrade before placement, so a chest that is not
                    // placed stays in the list already upgraded. With the HUNT_FOR_THE_UPGRADES
                    // synergy the threshold is 1, and every chest upgrades.
                    float upgradeTarget = self.ChanceToBossFoyerAndUpgrade;
                    if (self.LastOwner && self.LastOwner.HasActiveBonusSynergy(CustomSynergyType.HUNT_FOR_THE_UPGRADES, false))
                    {
                        upgradeTarget = 1f;
                    }
                    if (UnityEngine.Random.value <= upgradeTarget)
                    {
                        cachedChestData.Upgrade();
                    }

                    if (
                        FindRoomAndCellPositionForChest(
                            primaryRooms,
                            secondaryRooms,
                            out RoomHandler roomForChest,
                            out IntVector2? cellForChest))
                    {
                        // Goes through CachedChestData.SpawnChest, so the
                        // FixChestTeleporterChestTypes detour applies when that option is enabled.
                        cachedChestData.SpawnChest(cellForChest.Value);

                        // Mark space as occupied.
                        for (int j = 0; j < 3; j++)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                IntVector2 c = cellForChest.Value + (IntVector2.One) + (new IntVector2(j, k));
                                GameManager.Instance.Dungeon.data[c].isOccupied = true;
                            }
                        }

                        chestos.RemoveAt(i);
                        System.Console.WriteLine($"Chest spawned.");
                    }
                    else
                    {
                        // The chest stays in the cached list.
                        System.Console.WriteLine($"Could not find a room for chest!");
                    }
                }
            }

            // Cleared at the end so the next floor load can run; the early exit above returns
            // before touching it, so another run's flag is left alone.
            Utilities.ReflectionHelpers.ReflectSetField<bool>(typeof(ChestTeleporterItem), "m_isSpawning", false, self);
        }

        /// <summary>
        /// Tries primary rooms first and falls back to secondary rooms, removing any room that
        /// yields no cell so both loops end. It returns false only when both lists are empty, and
        /// it mutates the caller's lists.
        /// </summary>
        private static bool FindRoomAndCellPositionForChest(
            List<RoomHandler> primaryRooms,
            List<RoomHandler> secondaryRooms,
            out RoomHandler roomForChest,
            out IntVector2? cellForChest)
        {
            roomForChest = null;
            cellForChest = null;

            while (primaryRooms.Count > 0)
            {
                // Random default pick, replaced below by the first ENTRANCE room in the list if
                // there is one, so that room is tried until it is full and removed.
                int index = UnityEngine.Random.Range(0, primaryRooms.Count);

                // Prioritize entrance rooms.
                for (int i = 0; i < primaryRooms.Count; i++)
                {
                    if (primaryRooms[i].area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.ENTRANCE)
                    {
                        index = i;
                        break;
                    }
                }

                RoomHandler room = primaryRooms[index];
                // Requests a 5 by 5 area on FLOOR cells, and each candidate cell is also checked
                // by RoomCellValidator.
                IntVector2? cell = room.GetRandomAvailableCell(
                    IntVector2.One * 5,
                    CellTypes.FLOOR,
                    false,
                    RoomCellValidator);

                if (cell.HasValue)
                {
                    // Offset by one so the chest sits inside the clear area with a one-cell margin
                    // on the low side.
                    cellForChest = cell.Value + IntVector2.One;
                    roomForChest = room;
                    System.Console.WriteLine($"Found a room for chest! name={roomForChest.GetRoomName()}");
                    return true;
                }
                else
                {
                    // A room that returns no cell is dropped from the shared list, so later chests
                    // do not retry it.
                    primaryRooms.RemoveAt(index);
                }
            }

            // Couldn't place in a primary room, try the secondary rooms instead.
            while (secondaryRooms.Count > 0)
            {
                // Same procedure as the primary loop; ENTRANCE and EXIT rooms and the added boss
                // foyer land in this list.
                int index = UnityEngine.Random.Range(0, secondaryRooms.Count);

                // Prioritize entrance rooms.
                for (int i = 0; i < secondaryRooms.Count; i++)
                {
                    if (secondaryRooms[i].area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.ENTRANCE)
                    {
                        index = i;
                        break;
                    }
                }

                RoomHandler room = secondaryRooms[index];
                IntVector2? cell = room.GetRandomAvailableCell(
                    IntVector2.One * 5,
                    CellTypes.FLOOR,
                    false,
                    RoomCellValidator);

                if (cell.HasValue)
                {
                    cellForChest = cell.Value + IntVector2.One;
                    roomForChest = room;
                    System.Console.WriteLine($"Found a backup room for chest! name={roomForChest.GetRoomName()}");
                    return true;
                }
                else
                {
                    secondaryRooms.RemoveAt(index);
                }
            }

            return false;
        }

        /// <summary>
        /// Sorts the floor's rooms into primary and fallback candidates; the room at distance 0
        /// from the entrance is left out of both lists.
        /// </summary>
        private static void GetPrimaryAndSecondaryRoomChoices(out List<RoomHandler> primaryRooms, out List<RoomHandler> secondaryRooms)
        {
            primaryRooms = new List<RoomHandler>();
            secondaryRooms = new List<RoomHandler>();

            foreach (RoomHandler room in GameManager.Instance.Dungeon.data.rooms)
            {
                if (room.distanceFromEntrance == 0)
                {
                    // Skip entrance room in the initial loop.
                    continue;
                }
                // BOSS, REWARD, SPECIAL and SECRET rooms are skipped, and ENTRANCE and EXIT rooms
                // go to the fallback list. Other categories go on to the subcategory checks.
                switch (room.area.PrototypeRoomCategory)
                {
                    case PrototypeDungeonRoom.RoomCategory.BOSS:
                    case PrototypeDungeonRoom.RoomCategory.REWARD:
                    case PrototypeDungeonRoom.RoomCategory.SPECIAL:
                    case PrototypeDungeonRoom.RoomCategory.SECRET:
                        // Ignore unwanted rooms.
                        continue;
                    case PrototypeDungeonRoom.RoomCategory.ENTRANCE:
                    case PrototypeDungeonRoom.RoomCategory.EXIT:
                        secondaryRooms.Add(room);
                        continue;
                    default:
                        break;
                }
                // Rooms whose special subcategory equals STANDARD_SHOP are dropped here; all others
                // continue into the primary list.
                if (room.area.PrototypeRoomSpecialSubcategory == PrototypeDungeonRoom.RoomSpecialSubCategory.STANDARD_SHOP)
                {
                    continue;
                }
                // Trap rooms are left out of both lists, so no chest is placed there.
                if (room.area.PrototypeRoomNormalSubcategory == PrototypeDungeonRoom.RoomNormalSubCategory.TRAP)
                {
                    continue;
                }
                primaryRooms.Add(room);
            }

            // On the RESOURCEFUL_RAT level the boss foyer is not added here, so it is a candidate
            // only if the category rules above already admitted it.
            if (GameManager.Instance.Dungeon.LevelOverrideType != GameManager.LevelOverrideState.RESOURCEFUL_RAT)
            {
                // Make sure boss foyer room is at least second tier.
                RoomHandler bossFoyerRoom = ChestTeleporterItem.FindBossFoyer();
                if (bossFoyerRoom != null)
                {
                    // Checked against both lists so the foyer is never present twice.
                    if (!primaryRooms.Contains(bossFoyerRoom))
                    {
                        if (!secondaryRooms.Contains(bossFoyerRoom))
                        {
                            secondaryRooms.Add(bossFoyerRoom);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a 5 by 5 block starting at c in which every cell is in bounds, not a pit, not
        /// occupied and not in a trap zone. Example: c = (10,10) checks x and y from 10 to 14.
        /// </summary>
        private static bool RoomCellValidator(IntVector2 c)
        {
            // Check if there's space.
            for (int j = 0; j < 5; j++)
            {
                for (int k = 0; k < 5; k++)
                {
                    // Bounds are checked before indexing; the trap-zone pass below runs only after
                    // the whole block has passed, so its indexing stays in range.
                    if (!GameManager.Instance.Dungeon.data.CheckInBoundsAndValid(c.x + j, c.y + k))
                    {
                        return false;
                    }
                    if (GameManager.Instance.Dungeon.data[c.x + j, c.y + k].type == CellType.PIT)
                    {
                        return false;
                    }
                    if (GameManager.Instance.Dungeon.data[c.x + j, c.y + k].isOccupied)
                    {
                        return false;
                    }
                }
            }

            // Don't place in trap zones.
            for (int j = 0; j < 5; j++)
            {
                for (int k = 0; k < 5; k++)
                {
                    if (GameManager.Instance.Dungeon.data[c.x + j, c.y + k].IsTrapZone)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
