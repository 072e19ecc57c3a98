// Stand-in for the host game's dungeon (namespace Dungeonator): a floor of rooms laid out on a cell grid,
// its cells (floor, walls, pits, trap zones, occupied cells), and the grid coordinate type.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct IntVector2
{
    public int x;
    public int y;
    public IntVector2(int x, int y) { this.x = x; this.y = y; }
    public static IntVector2 One { get { return new IntVector2(1, 1); } }
    public static IntVector2 operator +(IntVector2 a, IntVector2 b) { return new IntVector2(a.x + b.x, a.y + b.y); }
    public static IntVector2 operator *(IntVector2 a, int b) { return new IntVector2(a.x * b, a.y * b); }
    public Vector2 ToVector2() { return new Vector2(x, y); }
}

public class TileIndices
{
    public GlobalDungeonData.ValidTilesets tilesetId;
}

public class GlobalDungeonData
{
    public enum ValidTilesets { GUNGEON = 1, CASTLEGEON = 2 }
}

public class PrototypeDungeonRoom : ScriptableObject
{
    public enum RoomCategory { CONNECTOR, NORMAL, BOSS, REWARD, SPECIAL, SECRET, ENTRANCE, EXIT }
    public enum RoomNormalSubCategory { COMBAT, TRAP }
    public enum RoomSpecialSubCategory { UNSPECIFIED_SPECIAL, STANDARD_SHOP }
    public RoomCategory category;
    public RoomNormalSubCategory subCategoryNormal;
    public RoomSpecialSubCategory subCategorySpecial;
}

namespace Dungeonator
{
    public enum CellType { WALL, FLOOR, PIT }

    [Flags]
    public enum CellTypes { WALL = 1, FLOOR = 2, PIT = 4 }

    public delegate bool CellValidator(IntVector2 c);

    public class CellData
    {
        public CellType type;
        public bool isOccupied;
        public RoomHandler parentRoom;
        public bool IsTrapZone { get; set; }
    }

    public class CellArea
    {
        public IntVector2 basePosition;
        public IntVector2 dimensions;
        public PrototypeDungeonRoom prototypeRoom;
        public PrototypeDungeonRoom.RoomCategory PrototypeRoomCategory { get { return prototypeRoom.category; } }
        public PrototypeDungeonRoom.RoomNormalSubCategory PrototypeRoomNormalSubcategory { get { return prototypeRoom.subCategoryNormal; } }
        public PrototypeDungeonRoom.RoomSpecialSubCategory PrototypeRoomSpecialSubcategory { get { return prototypeRoom.subCategorySpecial; } }
    }

    public class DungeonData
    {
        public List<RoomHandler> rooms = new List<RoomHandler>();
        public CellData[][] cellData;
        public RoomHandler Entrance;
        public int Width { get { return cellData.Length; } }
        public int Height { get { return cellData[0].Length; } }

        public DungeonData(int width, int height)
        {
            cellData = new CellData[width][];
            for (int x = 0; x < width; x++)
            {
                cellData[x] = new CellData[height];
                for (int y = 0; y < height; y++) cellData[x][y] = new CellData { type = CellType.WALL };
            }
        }

        public bool CheckInBoundsAndValid(int x, int y) { return x >= 0 && y >= 0 && x < Width && y < Height && cellData[x][y] != null; }
        public CellData this[IntVector2 key] { get { return cellData[key.x][key.y]; } }
        public CellData this[int x, int y] { get { return cellData[x][y]; } }

        public RoomHandler GetAbsoluteRoomFromPosition(IntVector2 pos)
        {
            return CheckInBoundsAndValid(pos.x, pos.y) ? this[pos].parentRoom : null;
        }
    }

    public class Dungeon : MonoBehaviour
    {
        public static bool IsGenerating;
        public DungeonData data;
        public TileIndices tileIndices = new TileIndices();
        public bool IsGlitchDungeon;
        public bool HasGivenBossrushGun;
        public GameManager.LevelOverrideState LevelOverrideType;

        const int RoomSize = 12, Gap = 2;

        /// <summary>Generates a floor: one room of each category in a row (entrance first), walls between them.</summary>
        public static Dungeon Generate(GlobalDungeonData.ValidTilesets tileset, bool glitch, GameManager.LevelOverrideState levelOverride)
        {
            IsGenerating = true;
            Dungeon d = new GameObject("Dungeon").AddComponent<Dungeon>();
            d.tileIndices.tilesetId = tileset;
            d.IsGlitchDungeon = glitch;
            d.LevelOverrideType = levelOverride;
            // This fixed row of ten rooms is the same floor on every call, with no randomness and
            // no branches. The game instead builds each floor's layout procedurally from room
            // prototypes.
            var layout = new (string name, PrototypeDungeonRoom.RoomCategory cat, int distance)[]
            {
                ("Entrance", PrototypeDungeonRoom.RoomCategory.ENTRANCE, 0),
                ("Hall", PrototypeDungeonRoom.RoomCategory.NORMAL, 1),
                ("Pit_Room", PrototypeDungeonRoom.RoomCategory.NORMAL, 2),
                ("Trap_Room", PrototypeDungeonRoom.RoomCategory.NORMAL, 3),
                ("Shop", PrototypeDungeonRoom.RoomCategory.SPECIAL, 2),
                ("Reward_Room", PrototypeDungeonRoom.RoomCategory.REWARD, 3),
                ("Secret_Room", PrototypeDungeonRoom.RoomCategory.SECRET, 4),
                ("Boss_Foyer", PrototypeDungeonRoom.RoomCategory.CONNECTOR, 4),
                ("Boss_Room", PrototypeDungeonRoom.RoomCategory.BOSS, 5),
                ("Exit", PrototypeDungeonRoom.RoomCategory.EXIT, 6),
            };
            d.data = new DungeonData(Gap + layout.Length * (RoomSize + Gap), RoomSize + 2 * Gap);
            RoomHandler previous = null;
            for (int i = 0; i < layout.Length; i++)
            {
                var proto = ScriptableObject.CreateInstance<PrototypeDungeonRoom>();
                proto.name = layout[i].name;
                proto.category = layout[i].cat;
                if (proto.name == "Trap_Room") proto.subCategoryNormal = PrototypeDungeonRoom.RoomNormalSubCategory.TRAP;
                if (proto.name == "Shop") proto.subCategorySpecial = PrototypeDungeonRoom.RoomSpecialSubCategory.STANDARD_SHOP;
                var area = new CellArea { basePosition = new IntVector2(Gap + i * (RoomSize + Gap), Gap), dimensions = new IntVector2(RoomSize, RoomSize), prototypeRoom = proto };
                var room = new RoomHandler(area, layout[i].distance);
                for (int x = 0; x < RoomSize; x++)
                    for (int y = 0; y < RoomSize; y++)
                    {
                        CellData c = d.data[area.basePosition.x + x, area.basePosition.y + y];
                        c.type = CellType.FLOOR;
                        c.parentRoom = room;
                        if (proto.name == "Pit_Room" && x >= 3 && x < 9 && y >= 3 && y < 9) c.type = CellType.PIT;
                        if (proto.name == "Trap_Room" && y >= 4 && y < 8) c.IsTrapZone = true;
                    }
                if (previous != null) { previous.connectedRooms.Add(room); room.connectedRooms.Add(previous); }
                previous = room;
                d.data.rooms.Add(room);
            }
            d.data.Entrance = d.data.rooms[0];
            IsGenerating = false;
            return d;
        }
    }
}
