// Stand-in for the host game's room of a floor (Dungeonator.RoomHandler): its cells, free-cell search,
// reward chest spawning and the boss room's clear reward.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dungeonator
{
    public class RoomHandler
    {
        public enum RewardLocationStyle { Original, PlayerCenter }

        public static List<IPlayerInteractable> unassignedInteractableObjects = new List<IPlayerInteractable>();
        public CellArea area;
        public int distanceFromEntrance;
        public List<RoomHandler> connectedRooms = new List<RoomHandler>();

        public RoomHandler(CellArea area, int distanceFromEntrance)
        {
            this.area = area;
            this.distanceFromEntrance = distanceFromEntrance;
        }

        public string GetRoomName() { return area.prototypeRoom.name; }

        public IntVector2 Center { get { return area.basePosition + new IntVector2(area.dimensions.x / 2, area.dimensions.y / 2); } }

        /// <summary>True when every cell of the footprint at c lies in this room, is of a passable type and is free
        /// (and, unless near the perimeter is allowed, keeps one cell away from the room's edge).</summary>
        bool FootprintFits(IntVector2 c, IntVector2 footprint, CellTypes passable, bool canBeNearPerimeter)
        {
            DungeonData data = GameManager.Instance.Dungeon.data;
            int margin = canBeNearPerimeter ? 0 : 1;
            for (int x = 0; x < footprint.x; x++)
                for (int y = 0; y < footprint.y; y++)
                {
                    IntVector2 p = new IntVector2(c.x + x, c.y + y);
                    if (p.x < area.basePosition.x + margin || p.y < area.basePosition.y + margin
                        || p.x >= area.basePosition.x + area.dimensions.x - margin || p.y >= area.basePosition.y + area.dimensions.y - margin) return false;
                    CellData cell = data[p];
                    CellTypes t = cell.type == CellType.FLOOR ? CellTypes.FLOOR : cell.type == CellType.PIT ? CellTypes.PIT : CellTypes.WALL;
                    if ((passable & t) == 0 || cell.isOccupied) return false;
                }
            return true;
        }

        public IntVector2? GetRandomAvailableCell(IntVector2? footprint = null, CellTypes? passableCellTypes = null, bool canBeNearPerimeter = false, CellValidator cellValidator = null)
        {
            IntVector2 size = footprint ?? IntVector2.One;
            CellTypes passable = passableCellTypes ?? CellTypes.FLOOR;
            var candidates = new List<IntVector2>();
            for (int x = 0; x < area.dimensions.x; x++)
                for (int y = 0; y < area.dimensions.y; y++)
                {
                    IntVector2 c = area.basePosition + new IntVector2(x, y);
                    if (FootprintFits(c, size, passable, canBeNearPerimeter) && (cellValidator == null || cellValidator(c))) candidates.Add(c);
                }
            if (candidates.Count == 0) return null;
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>The free floor spot for a reward of the given size nearest to the room's centre (or to the player).</summary>
        public IntVector2 GetBestRewardLocation(IntVector2 rewardSize, RewardLocationStyle locationStyle = RewardLocationStyle.Original, bool giveChestBuffer = true)
        {
            IntVector2 target = Center;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            if (locationStyle == RewardLocationStyle.PlayerCenter && player) target = player.CenterPosition.ToIntVector2();
            IntVector2 size = giveChestBuffer ? rewardSize + new IntVector2(2, 2) : rewardSize;
            IntVector2 best = Center;
            int bestDistance = int.MaxValue;
            for (int x = 0; x < area.dimensions.x; x++)
                for (int y = 0; y < area.dimensions.y; y++)
                {
                    IntVector2 c = area.basePosition + new IntVector2(x, y);
                    int distance = Math.Abs(c.x - target.x) + Math.Abs(c.y - target.y);
                    if (distance < bestDistance && FootprintFits(c, size, CellTypes.FLOOR, true))
                    {
                        bestDistance = distance;
                        best = giveChestBuffer ? c + IntVector2.One : c;
                    }
                }
            return best;
        }

        /// <summary>Spawns a chest picked by weight from the collection at the position.</summary>
        public Chest SpawnRoomRewardChest(WeightedGameObjectCollection chestCollection, IntVector2 pos)
        {
            GameObject prefab = chestCollection.SelectByWeight();
            return prefab ? Chest.Spawn(prefab.GetComponent<Chest>(), pos) : null;
        }

        /// <summary>Called by the game when the last enemy of the room dies.</summary>
        public void OnEnemiesCleared()
        {
            if (area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS) HandleBossClearReward();
        }

        /// <summary>Spawns the boss reward pedestals: one per player, each holding the boss-style reward roll.</summary>
        private void HandleBossClearReward()
        {
            PlayerController[] players = GameManager.Instance.AllPlayers;
            for (int i = 0; i < players.Length; i++)
            {
                GameObject reward = GameManager.Instance.RewardManager.GetRewardObjectBossStyle(players[i]);
                Vector2 spot = (Center + new IntVector2(3 * i - 1, 0)).ToVector2();
                RewardPedestal.Spawn(reward ? reward.GetComponent<PickupObject>() : null, spot, true);
            }
        }
    }
}
