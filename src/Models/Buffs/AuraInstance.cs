using System;

namespace RentaRia.Models.Buffs;

/// <summary>
/// One aura occurrence, spanning the window between its application and removal.
/// </summary>
public sealed class AuraInstance
{
    public string SourceId { get; init; } = string.Empty;
    public string SourceName { get; init; } = string.Empty;
    public string TargetId { get; init; } = string.Empty;
    public string TargetName { get; init; } = string.Empty;

    public BuffDefinition? Definition { get; init; }

    public DateTime AppliedAt { get; init; }
    public DateTime? RemovedAt { get; set; }
    public int Stacks { get; init; } = 1;
    public double ActualDamageBonus { get; init; }

    public bool IsActiveAt(DateTime timestamp)
    {
        if (timestamp < AppliedAt) return false;
        if (RemovedAt.HasValue && timestamp >= RemovedAt.Value) return false;
        return true;
    }

    public bool IsExternal { get; init; }
}
