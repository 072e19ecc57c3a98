// Stand-in for the host game's player stats (PlayerStats, StatModifier): base values per stat type and the
// current values recalculated from the stat modifiers of the held guns, passives and actives.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StatModifier
{
    public enum ModifyMethod { ADDITIVE }

    public PlayerStats.StatType statToBoost;
    public float amount;
    public bool ignoredForSaveData;

    public static StatModifier Create(PlayerStats.StatType targetStat, ModifyMethod method, float amount)
    {
        return new StatModifier { statToBoost = targetStat, amount = amount };
    }
}

public class PlayerStats : MonoBehaviour
{
    public enum StatType
    {
        MovementSpeed, RateOfFire, Accuracy, Health, Coolness, Damage, ProjectileSpeed, AdditionalGunCapacity,
        AdditionalItemCapacity, AmmoCapacityMultiplier, ReloadSpeed, AdditionalShotPiercing, KnockbackMultiplier,
        GlobalPriceMultiplier, Curse, PlayerBulletScale, AdditionalClipCapacityMultiplier, AdditionalShotBounces,
        AdditionalBlanksPerFloor, ShadowBulletChance, ThrownGunDamage, DodgeRollDamage, DamageToBosses,
        EnemyProjectileSpeedMultiplier, ExtremeShadowBulletChance, ChargeAmountMultiplier, RangeMultiplier,
        DodgeRollDistanceMultiplier, DodgeRollSpeedMultiplier, TarnisherClipCapacityMultiplier, MoneyMultiplierFromEnemies,
    }

    /// <summary>Base value of each stat, indexed by (int)StatType: 0 for counts and chances, 1 for multipliers, 3 health.</summary>
    public List<float> BaseStatValues = Enum.GetValues(typeof(StatType)).Cast<StatType>().Select(DefaultBaseValue).ToList();

    [NonSerialized] List<float> m_statValues;

    static float DefaultBaseValue(StatType t)
    {
        switch (t)
        {
            case StatType.Health: return 3f;
            case StatType.Coolness: case StatType.Curse: case StatType.AdditionalGunCapacity: case StatType.AdditionalItemCapacity:
            case StatType.AdditionalShotPiercing: case StatType.AdditionalShotBounces: case StatType.AdditionalBlanksPerFloor:
            case StatType.ShadowBulletChance: case StatType.ExtremeShadowBulletChance: return 0f;
            default: return 1f;
        }
    }

    /// <summary>Current value of a stat; ArgumentOutOfRangeException for a stat the values do not reach.</summary>
    public float GetStatValue(StatType stat)
    {
        if (m_statValues == null) m_statValues = new List<float>(BaseStatValues);
        return m_statValues[(int)stat];
    }

    /// <summary>Current values = base values plus the (additive) modifiers of each held item.</summary>
    public void RecalculateStats(PlayerController owner, bool force = false, bool isGlobal = false)
    {
        var values = new List<float>(BaseStatValues);
        var modifiers = new List<StatModifier>();
        foreach (Gun g in owner.inventory.AllGuns) if (g && g.passiveStatModifiers != null) modifiers.AddRange(g.passiveStatModifiers);
        foreach (PassiveItem p in owner.passiveItems) if (p && p.passiveStatModifiers != null) modifiers.AddRange(p.passiveStatModifiers);
        foreach (PlayerItem a in owner.activeItems) if (a && a.passiveStatModifiers != null) modifiers.AddRange(a.passiveStatModifiers);
        foreach (StatModifier m in modifiers.Where(m => m != null && (int)m.statToBoost < values.Count))
            values[(int)m.statToBoost] += m.amount;
        m_statValues = values;
    }

    /// <summary>Total Curse of all players.</summary>
    public static float GetTotalCurse()
    {
        return GameManager.Instance.AllPlayers.Sum(p => p.stats.GetStatValue(StatType.Curse));
    }
}
