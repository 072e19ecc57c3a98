// Stand-in for the mod loader's databases: IDPool<T> (namespaced ids), ItemDB (new items into the game's item
// list and loot), StringDB/StringDBTable (texts into the game's string tables) and Gungeon.Game (the item pool).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Objects by "namespace:name" id; an id without ':' is in "gungeon". A locked namespace refuses Add.</summary>
public class IDPool<T>
{
    readonly Dictionary<string, T> _Storage = new Dictionary<string, T>();
    private HashSet<string> _LockedNamespaces = new HashSet<string>();

    public void Add(string id, T obj)
    {
        id = Resolve(id);
        string ns = id.Substring(0, id.IndexOf(':'));
        if (_LockedNamespaces.Contains(ns)) throw new InvalidOperationException("Namespace " + ns + " is locked: cannot add " + id);
        if (_Storage.ContainsKey(id)) throw new InvalidOperationException("Id " + id + " is already in the pool");
        _Storage[id] = obj;
    }

    internal void LockNamespace(string ns) { _LockedNamespaces.Add(ns); }

    public T Get(string id) { return _Storage.TryGetValue(Resolve(id), out T obj) ? obj : default(T); }

    public int Count { get { return _Storage.Count; } }

    public IEnumerable<KeyValuePair<string, T>> Pairs { get { return _Storage; } }

    static string Resolve(string id) { return id.Contains(":") ? id : "gungeon:" + id; }
}

public class ItemDB
{
    public Dictionary<string, List<WeightedGameObject>> ModLootPerFloor = new Dictionary<string, List<WeightedGameObject>>();

    /// <summary>Gives the item the next id of the game's item list and puts it in the loot of the floor
    /// ("ANY": the game's live gun or item loot table). Returns the id.</summary>
    public int Add(PickupObject value, bool updateSpriteCollections = false, string floor = "ANY")
    {
        RewardManager rm = GameManager.Instance.RewardManager; // the game (and its loot tables) exists before a mod adds items
        List<PickupObject> objects = PickupObjectDatabase.Instance.Objects;
        int id = objects.Count;
        value.PickupObjectId = id;
        objects.Add(value);
        WeightedGameObject w = new WeightedGameObject();
        w.rawGameObject = value.gameObject;
        if (!ModLootPerFloor.TryGetValue(floor, out List<WeightedGameObject> list)) ModLootPerFloor[floor] = list = new List<WeightedGameObject>();
        list.Add(w);
        if (floor == "ANY")
            (value is Gun ? rm.GunsLootTable : rm.ItemsLootTable).defaultItemDrops.elements.Add(w);
        return id;
    }

    /// <summary>Names a new item and gives it its own journal entry with the string keys of its texts.</summary>
    public void SetupItem(PickupObject item, string name)
    {
        item.name = name;
        EncounterTrackable et = item.GetComponent<EncounterTrackable>() ?? item.gameObject.AddComponent<EncounterTrackable>();
        string key = "#" + name.ToUpperInvariant().Replace(' ', '_');
        JournalEntry journal = new JournalEntry();
        journal.PrimaryDisplayName = key + "_ENCNAME";
        journal.NotificationPanelDescription = key + "_SHORTDESC";
        journal.AmmonomiconFullEntry = key + "_LONGDESC";
        et.journalData = journal;
    }
}

public class StringDB
{
    public readonly StringDBTable Items = new StringDBTable(StringTableManager.ItemsTable);
}

public class StringDBTable
{
    readonly Dictionary<string, StringTableManager.StringCollection> table;

    internal StringDBTable(Dictionary<string, StringTableManager.StringCollection> table) { this.table = table; }

    public void Set(string key, string value) { table[key] = new StringTableManager.SimpleStringCollection(value); }
}

namespace Gungeon
{
    public static class Game
    {
        /// <summary>Built at first use from the game's item list as "gungeon:&lt;name&gt;"; "gungeon" is then locked.</summary>
        public static IDPool<PickupObject> Items;

        static Game()
        {
            Items = new IDPool<PickupObject>();
            foreach (PickupObject o in PickupObjectDatabase.Instance.Objects)
                if (o != null && Items.Get(o.name) == null) Items.Add(o.name, o);
            Items.LockNamespace("gungeon");
        }

        public static PlayerController PrimaryPlayer { get { return GameManager.Instance.PrimaryPlayer; } }
        public static PlayerController CoopPlayer { get { return GameManager.Instance.SecondaryPlayer; } }
    }
}
