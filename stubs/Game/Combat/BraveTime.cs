// Stand-in for the game's BraveTime: the game's delta time, the engine's delta time scaled by the time-scale
// multipliers that game objects (e.g. the Superhot Watch) set and clear.
using System.Collections.Generic;
using UnityEngine;

public static class BraveTime
{
    static readonly Dictionary<GameObject, float> s_multipliers = new Dictionary<GameObject, float>(ReferenceEqualityComparer.Instance);

    public static float DeltaTime
    {
        get
        {
            float scale = 1f;
            foreach (float m in s_multipliers.Values) scale *= m;
            return Time.deltaTime * scale;
        }
    }

    public static void SetTimeScaleMultiplier(float multiplier, GameObject source) { s_multipliers[source] = multiplier; }

    public static void ClearMultiplier(GameObject source) { s_multipliers.Remove(source); }
}
