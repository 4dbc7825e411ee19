using System;
using System.Collections.Generic;

namespace RentaRia.Models.Buffs;

/// <summary>
/// Snapshot of active buffs and their effects at a point in time.
/// </summary>
public sealed class BuffSnapshot
{
    /// <summary>
    /// Timestamp representing when this snapshot was captured.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// The crit rate before any buffs are applied.
    /// </summary>
    public double UnbuffedCritRate { get; set; }

    /// <summary>
    /// The crit rate with buffs applied.
    /// </summary>
    public double BuffedCritRate { get; set; }

    /// <summary>
    /// The direct hit rate before any buffs are applied.
    /// </summary>
    public double UnbuffedDhRate { get; set; }

    /// <summary>
    /// The direct hit rate with buffs applied.
    /// </summary>
    public double BuffedDhRate { get; set; }

    /// <summary>
    /// Whether the hit is an auto-crit.
    /// </summary>
    public bool IsAutoCrit { get; set; }

    /// <summary>
    /// Whether the hit is an auto-direct-hit.
    /// </summary>
    public bool IsAutoDh { get; set; }

    /// <summary>Damage multiplier buffs.</summary>
    public List<AuraInstance> DamageBuffs { get; init; } = [];

    /// <summary>Critical rate increase buffs (e.g., Battle Litany, The Wanderer's Minuet)</summary>
    public List<AuraInstance> CritRateBuffs { get; init; } = [];

    /// <summary>Direct hit rate increase buffs (e.g., Battle Voice, Army's Paeon)</summary>
    public List<AuraInstance> DirectHitRateBuffs { get; init; } = [];

    /// <summary>Auto-critical status effects</summary>
    public List<AuraInstance> AutoCritStatuses { get; init; } = [];

    /// <summary>Auto-direct-hit status effects</summary>
    public List<AuraInstance> AutoDhStatuses { get; init; } = [];

    /// <summary>Combined damage multiplier from all damage buffs</summary>
    public double TotalDamageMultiplier { get; set; } = 1.0;

    /// <summary>Critical hit multiplier (1.5 by default)</summary>
    public double CritMultiplier { get; set; } = 1.5;

    /// <summary>Direct hit multiplier (1.25 by default)</summary>
    public double DhMultiplier { get; set; } = 1.25;
}
