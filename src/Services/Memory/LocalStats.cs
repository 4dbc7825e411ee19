using System;

namespace RentaRia.Services.Memory;

/// <summary>
/// The local player's level, raw substats and the rates the character window shows for them.
/// </summary>
public sealed class LocalStats
{
    public DateTime CapturedAt { get; init; }

    public int Level { get; init; }

    public int RawCrit { get; init; }

    public int RawDh { get; init; }

    public int RawDet { get; init; }

    /// <summary>Critical hit rate as a fraction (0.235 = 23.5%).</summary>
    public double CritRate { get; init; }

    /// <summary>Direct hit rate as a fraction.</summary>
    public double DhRate { get; init; }

    /// <summary>Critical hit damage multiplier (1.585 = +58.5%).</summary>
    public double CritMultiplier { get; init; }
}
