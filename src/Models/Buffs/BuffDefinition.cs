using System.Collections.Generic;

namespace RentaRia.Models.Buffs;

/// <summary>
/// Static definition of a buff or debuff.
/// This is the template; the runtime state is tracked separately.
/// </summary>
public sealed class BuffDefinition
{
    /// <summary>Buff display name (e.g., "Arcane Circle", "Battle Litany").</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Short stable key (e.g., "ArcaneCircle", "BattleLitany", "RadiantFinale").
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>FFXIV Status ID (hex format in logs).</summary>
    public required int StatusId { get; init; }

    /// <summary>
    /// Optional Action ID that triggers this buff.
    /// Null for statuses/buffs not tied to a specific action.
    /// </summary>
    public int? ActionId { get; init; }

    /// <summary>
    /// Primary stat type for this buff.
    /// Use Mixed for buffs that modify more than one stat.
    /// </summary>
    public required BuffPrimaryType PrimaryType { get; init; }

    /// <summary>
    /// Maximum damage bonus at full stack (e.g., 0.05 for 5%).
    /// 0.0 if not a damage buff.
    /// </summary>
    public double MaxDamageBonus { get; init; }

    /// <summary>Critical rate bonus (e.g., 0.10 for 10%). 0.0 if none.</summary>
    public double CritRateBonus { get; init; }

    /// <summary>Direct hit rate bonus (e.g., 0.20 for 20%). 0.0 if none.</summary>
    public double DirectHitRateBonus { get; init; }

    /// <summary>True if this is an external raid buff.</summary>
    public required bool IsExternalRaidBuff { get; init; }

    /// <summary>
    /// True if the buff strength can vary with stacks.
    /// </summary>
    public bool IsVariableStrength { get; init; }

    /// <summary>
    /// For variable-strength buffs: maps stack count to damage bonus.
    /// E.g., {1: 0.01, 2: 0.02, 3: 0.03, 4: 0.05} for Technical Finish.
    /// </summary>
    public IReadOnlyDictionary<int, double> StackToDamageBonus { get; init; }

    /// <summary>
    /// Scope of this status.
    /// - TargetDebuff: applied to the enemy, e.g. Mug, Dokumori, Chain Stratagem.
    /// - Otherwise: a buff applied to party members.
    /// </summary>
    public BuffScope Scope { get; init; }

    /// <summary>
    /// Job key if this is a job-specific buff; empty string if not job-specific.
    /// E.g., "DNC" for Standard Finish/Technical Finish.
    /// </summary>
    public string Job { get; init; } = string.Empty;

    /// <summary>True if the status applies to allies.</summary>
    public bool AffectsAllies { get; init; }

    /// <summary>True if the status applies to the player.</summary>
    public bool AffectsSelf { get; init; }
}
