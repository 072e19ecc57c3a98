// Stand-in for the host game's loot: weighted loot tables (GenericLootTable, WeightedGameObject(Collection)),
// a chest's loot data (LootData), LootEngine (give, spawn, spew, drop), items lying on the ground (DebrisObject)
// and the static lists of debris and shops (StaticReferenceManager).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WeightedGameObject
{
    public GameObject rawGameObject;
    public GameObject gameObject { get { return rawGameObject; } }
}

public class WeightedGameObjectCollection
{
    public List<WeightedGameObject> elements = new List<WeightedGameObject>();

    public void Add(WeightedGameObject w) { elements.Add(w); }

    /// <summary>One object picked at random (all weigh the same), skipping those the filter refuses; null if none is left.</summary>
    public GameObject SelectByWeight(Func<GameObject, bool> allowed = null, System.Random safeRandom = null)
    {
        var pool = elements.Where(e => e != null && e.gameObject && (allowed == null || allowed(e.gameObject))).ToList();
        if (pool.Count == 0) return null;
        float roll = (safeRandom != null ? (float)safeRandom.NextDouble() : UnityEngine.Random.value) * pool.Count;
        return pool[Math.Clamp((int)Math.Ceiling(roll) - 1, 0, pool.Count - 1)].gameObject;
    }
}

public class GenericLootTable : ScriptableObject
{
    public WeightedGameObjectCollection defaultItemDrops = new WeightedGameObjectCollection();

    /// <summary>An object of the table, picked by weight, that is not in the given list.</summary>
    public GameObject SelectByWeightWithoutDuplicates(List<GameObject> extant, bool useSeedRandom = false)
    {
        return defaultItemDrops.SelectByWeight(g => extant == null || !extant.Contains(g));
    }
}

public class LootData
{
    public GenericLootTable lootTable;
    public bool canDropMultipleItems;
    public List<GenericLootTable> overrideItemLootTables = new List<GenericLootTable>();
}

public class DebrisObject : BraveBehaviour
{
    void Awake() { StaticReferenceManager.AllDebris.Add(this); }
    protected override void OnDestroy() { StaticReferenceManager.AllDebris.Remove(this); }

    public Vector3 UnadjustedDebrisPosition { get { return transform.position; } }

    /// <summary>Removes the debris (and the item lying there) from the world.</summary>
    public void TriggerDestruction(bool suppressDestroyVFX = false)
    {
        StaticReferenceManager.AllDebris.Remove(this);
        Destroy(gameObject);
    }

    /// <summary>A player picks up the item lying here.</summary>
    public void Pickup(PlayerController player)
    {
        PickupObject item = GetComponent<PickupObject>() ?? GetComponentInChildren<PickupObject>();
        StaticReferenceManager.AllDebris.Remove(this);
        DestroyImmediate(this);
        if (item) item.Pickup(player);
    }
}

public static class StaticReferenceManager
{
    public static List<DebrisObject> AllDebris { get; } = new List<DebrisObject>();
    public static List<BaseShopController> AllShops { get; } = new List<BaseShopController>();
}

public static class LootEngine
{
    /// <summary>A new instance of the item is made and picked up by the player.</summary>
    public static void GiveItemToPlayer(PickupObject prefab, PlayerController player)
    {
        PickupObject item = UnityEngine.Object.Instantiate(prefab.gameObject).GetComponent<PickupObject>();
        item.Pickup(player);
    }

    public static bool TryGivePrefabToPlayer(GameObject item, PlayerController player, bool isPurchase = false)
    {
        PickupObject prefab = item ? item.GetComponent<PickupObject>() : null;
        if (!prefab || !player) return false;
        GiveItemToPlayer(prefab, player);
        return true;
    }

    /// <summary>A new instance of the item is placed on the ground at the position.</summary>
    public static DebrisObject SpawnItem(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force, bool doDefaultItemPoof = true, bool disablePostprocessing = false, bool disableHeightBoost = false)
    {
        GameObject instance = UnityEngine.Object.Instantiate(item);
        if (doDefaultItemPoof) DoDefaultItemPoof(spawnPosition);
        return DropItemWithoutInstantiating(instance, spawnPosition, spawnDirection, force);
    }

    public static List<DebrisObject> SpewLoot(List<GameObject> itemsToSpawn, Vector3 spawnPosition)
    {
        var result = new List<DebrisObject>();
        for (int i = 0; i < itemsToSpawn.Count; i++)
        {
            float angle = 360f * i / Math.Max(itemsToSpawn.Count, 1);
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            result.Add(SpawnItem(itemsToSpawn[i], spawnPosition, direction, 4f, false));
        }
        return result;
    }

    /// <summary>The object itself is put on the ground, thrown by the force along the direction.</summary>
    public static DebrisObject DropItemWithoutInstantiating(GameObject item, Vector3 position, Vector2 direction, float force)
    {
        item.transform.parent = null;
        item.transform.position = position + (Vector3)(direction.normalized * (force / 4f));
        if (!item.activeSelf) item.SetActive(true);
        return item.GetOrAddComponent<DebrisObject>();
    }

    /// <summary>The small cloud shown where an item appears or vanishes (a visual effect only).</summary>
    public static void DoDefaultItemPoof(Vector2 worldPosition, bool isSoundOnly = false, bool doNoSound = false) { }
}
