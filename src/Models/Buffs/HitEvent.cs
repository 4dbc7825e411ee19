using System;

namespace RentaRia.Models.Buffs;

/// <summary>
/// Represents a single damage event/hit with attribution metadata.
/// </summary>
public sealed class HitEvent
{
    /// <summary>
    /// When this hit occurred.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Source entity ID (who dealt the damage).
    /// </summary>
    public string SourceId { get; init; } = string.Empty;

    /// <summary>
    /// Source entity name.
    /// </summary>
    public string SourceName { get; init; } = string.Empty;

    /// <summary>
    /// Target entity ID (who took the damage).
    /// </summary>
    public string TargetId { get; init; } = string.Empty;

    /// <summary>
    /// Target entity name.
    /// </summary>
    public string TargetName { get; init; } = string.Empty;

    /// <summary>
    /// Action ID of the skill that caused this hit.
    /// </summary>
    public int ActionId { get; init; }

    /// <summary>
    /// Name of the action/skill.
    /// </summary>
    public string ActionName { get; init; } = string.Empty;

    /// <summary>
    /// Damage amount.
    /// </summary>
    public int Damage { get; init; }

    /// <summary>
    /// Whether this hit was critical.
    /// </summary>
    public bool IsCrit { get; init; }

    /// <summary>
    /// Whether this hit was a direct hit.
    /// </summary>
    public bool IsDirectHit { get; init; }

    /// <summary>
    /// Combined hit type.
    /// </summary>
    public HitType HitType { get; init; }

    /// <summary>
    /// Whether this hit is an auto-critical.
    /// </summary>
    public bool IsAutoCrit { get; init; }

    /// <summary>
    /// Whether this hit is an auto-direct-hit.
    /// </summary>
    public bool IsAutoDh { get; init; }
}
