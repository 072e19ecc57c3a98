// Stand-in for the mod loader's console (ETGModConsole, ConsoleCommandUnit and ConsoleCommandGroup): command groups,
// dispatch of a typed line, Log to standard output, and the loader's built-in commands give, spawn and chest.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dungeonator;

public class ConsoleCommandUnit
{
    public Action<string[]> CommandReference;
}

public class ConsoleCommandGroup : ConsoleCommandUnit
{
    internal readonly Dictionary<string, ConsoleCommandUnit> Units = new Dictionary<string, ConsoleCommandUnit>();
    internal readonly Dictionary<string, ConsoleCommandGroup> Groups = new Dictionary<string, ConsoleCommandGroup>();

    /// <summary>Adds a command to this group; returns the group.</summary>
    public ConsoleCommandGroup AddUnit(string name, Action<string[]> action)
    {
        Units[name] = new ConsoleCommandUnit { CommandReference = action };
        return this;
    }

    /// <summary>Adds a subgroup (with an action run when no unit of it matches); returns the subgroup.</summary>
    public ConsoleCommandGroup AddGroup(string name, Action<string[]> action)
    {
        ConsoleCommandGroup g = new ConsoleCommandGroup { CommandReference = action };
        Groups[name] = g;
        return g;
    }
}

public class ETGModConsole
{
    public static ConsoleCommandGroup Commands = new ConsoleCommandGroup();
    public static ETGModConsole Instance = new ETGModConsole();

    static ETGModConsole()
    {
        Commands.AddUnit("give", Give).AddUnit("spawn", Spawn).AddUnit("chest", args => Instance.SpawnChest(args));
    }

    /// <summary>
    /// This stub prints every message to standard output and ignores debuglog; the loader's console
    /// shows messages in its in-game window instead.
    /// </summary>
    public static void Log(string text, bool debuglog = false) { Console.WriteLine(text); }

    /// <summary>True when the argument count is within [min, max]; otherwise logs the error and returns false.</summary>
    public static bool ArgCount(string[] args, int min, int max)
    {
        if (args.Length >= min && args.Length <= max) return true;
        Log(min == max ? "Error: need exactly " + min + " argument(s), got " + args.Length
                       : "Error: need " + min + " to " + max + " arguments, got " + args.Length);
        return false;
    }

    /// <summary>Runs a typed line: words are split on spaces; groups are walked, then the unit runs with the rest.</summary>
    public static void RunLine(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        ConsoleCommandGroup group = Commands;
        int i = 0;
        try
        {
            for (; i < words.Length; i++)
            {
                if (group.Groups.TryGetValue(words[i], out ConsoleCommandGroup sub)) { group = sub; continue; }
                if (group.Units.TryGetValue(words[i], out ConsoleCommandUnit unit)) { unit.CommandReference(words.Skip(i + 1).ToArray()); return; }
                break;
            }
            if (group.CommandReference != null) group.CommandReference(words.Skip(i).ToArray());
            else if (i < words.Length) Log("Command " + string.Join(" ", words.Take(i + 1)) + " not found.");
            else Log("Command group " + line.Trim() + " needs a command: " + string.Join(", ", group.Groups.Keys.Concat(group.Units.Keys)));
        }
        catch (Exception e)
        {
            Log(e.ToString());
        }
    }

    static void Give(string[] args)
    {
        if (!ArgCount(args, 1, 1)) return;
        PickupObject item = Gungeon.Game.Items.Get(args[0]);
        if (item == null) { Log("Item " + args[0] + " doesn't exist!"); return; }
        LootEngine.GiveItemToPlayer(item, GameManager.Instance.PrimaryPlayer);
    }

    static void Spawn(string[] args)
    {
        if (!ArgCount(args, 1, 2)) return;
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(args[0]) ?? EnemyDatabase.GetByName(args[0]);
        if (prefab == null) { Log("Enemy " + args[0] + " doesn't exist!"); return; }
        int count = 1;
        if (args.Length > 1 && !int.TryParse(args[1], out count)) { Log("Second argument must be an integer (number)"); return; }
        RoomHandler room = GameManager.Instance.PrimaryPlayer.CurrentRoom;
        for (int i = 0; i < count; i++)
        {
            IntVector2 cell = room.GetRandomAvailableCell() ?? room.GetBestRewardLocation(new IntVector2(1, 1), RoomHandler.RewardLocationStyle.PlayerCenter, false);
            AIActor a = AIActor.Spawn(prefab, cell, room);
            Log("Spawned " + a.name + ": black phantom " + a.IsBlackPhantom + ", max health " + a.healthHaver.GetMaxHealth() + ", materials " + a.GetComponent<MeshRenderer>().sharedMaterials.Length);
        }
    }

    /// <summary>Spawns chests of a type in the player's room. Each is a copy of the type's chest, so every chest of a
    /// quality keeps the same loot table.</summary>
    private void SpawnChest(string[] args)
    {
        if (!ArgCount(args, 1, 2)) return;
        RoomHandler room = GameManager.Instance.PrimaryPlayer.CurrentRoom;
        RewardManager rm = GameManager.Instance.RewardManager;
        Chest chest;
        bool glitch = false;
        switch (args[0].ToLower())
        {
            case "brown": case "d": chest = rm.D_Chest; break;
            case "blue": case "c": chest = rm.C_Chest; break;
            case "green": case "b": chest = rm.B_Chest; break;
            case "red": case "a": chest = rm.A_Chest; break;
            case "black": case "s": chest = rm.S_Chest; break;
            case "rainbow": case "r": chest = rm.Rainbow_Chest; break;
            case "glitched": case "g": chest = rm.B_Chest; glitch = true; break;
            default:
                Log("Chest type " + args[0] + " doesn't exist! Valid types: brown, blue, green, red, black, rainbow");
                return;
        }
        WeightedGameObject item = new WeightedGameObject();
        item.rawGameObject = chest.gameObject;
        WeightedGameObjectCollection objects = new WeightedGameObjectCollection();
        objects.Add(item);
        int num = 1;
        float overrideMimicChance = chest.overrideMimicChance;
        chest.overrideMimicChance = 0f;
        if (args.Length > 1 && !int.TryParse(args[1], out num))
        {
            Log("Second argument must be an integer (number)");
            return;
        }
        for (int i = 0; i < num; i++)
        {
            Chest spawned = room.SpawnRoomRewardChest(objects, room.GetBestRewardLocation(new IntVector2(2, 1), RoomHandler.RewardLocationStyle.PlayerCenter, true));
            spawned.ForceUnlock();
            if (glitch) spawned.BecomeGlitchChest();
        }
        chest.overrideMimicChance = overrideMimicChance;
    }
}
