// Stand-in for the game's saved progress (GameStatsManager, GungeonFlags, TrackedStats): flags and tracked stats.
using System.Collections.Generic;

public enum GungeonFlags { RETURNED_LIGHT, ITEMSPECIFIC_STOLE_BANKBAG, ITEMSPECIFIC_STOLE_BANKMASK, ITEMSPECIFIC_STOLE_DRILL }

public enum TrackedStats { NUMBER_DEATHS }

public class GameStatsManager
{
    static GameStatsManager m_instance;
    readonly HashSet<GungeonFlags> flags = new HashSet<GungeonFlags>();
    readonly Dictionary<TrackedStats, float> stats = new Dictionary<TrackedStats, float>();

    public static GameStatsManager Instance { get { return m_instance ?? (m_instance = new GameStatsManager()); } }

    public bool GetFlag(GungeonFlags flag) { return flags.Contains(flag); }

    public void SetFlag(GungeonFlags flag, bool value) { if (value) flags.Add(flag); else flags.Remove(flag); }

    public float GetPlayerStatValue(TrackedStats stat) { return stats.TryGetValue(stat, out float v) ? v : 0f; }

    public void SetStat(TrackedStats stat, float value) { stats[stat] = value; }

    /// <summary>The game counts one more encounter of the object here; nothing reads the counts, so none are kept.</summary>
    public void SingleIncrementDifferentiator(EncounterTrackable et) { }
}
