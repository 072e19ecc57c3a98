// Stand-in for the game's enemy database: enemy prefabs by GUID (and by the names the console spawns them by).
using System;
using System.Collections.Generic;

public static class EnemyDatabase
{
    static Dictionary<string, AIActor> s_byGuid;
    static Dictionary<string, AIActor> s_byName;

    static void EnsureLoaded()
    {
        if (s_byGuid != null) return;
        s_byGuid = new Dictionary<string, AIActor>();
        s_byName = new Dictionary<string, AIActor>(StringComparer.OrdinalIgnoreCase);
        EnemyContent.Load();
    }

    internal static void Add(string name, AIActor prefab)
    {
        s_byGuid[prefab.EnemyGuid] = prefab;
        s_byName[name] = prefab;
    }

    /// <summary>The enemy prefab with this GUID, or null.</summary>
    public static AIActor GetOrLoadByGuid(string guid)
    {
        EnsureLoaded();
        return guid != null && s_byGuid.TryGetValue(guid, out AIActor a) ? a : null;
    }

    /// <summary>The enemy prefab with this name (any case), or null.</summary>
    public static AIActor GetByName(string name)
    {
        EnsureLoaded();
        return name != null && s_byName.TryGetValue(name, out AIActor a) ? a : null;
    }
}
