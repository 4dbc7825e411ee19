/*
 * Holds an immutable snapshot of one character's identity, job, level, item level and combat
 * stats, with derived rates and the raw values they came from, plus when the snapshot was taken, a
 * stamp value and a dirty flag. Every value is set once in the constructor and exposed through
 * get-only properties. The two With methods change a snapshot by building a new instance that
 * copies every other value.
 */
using System;
using System.Numerics;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.FFXIV.Client.Game.Info;
using FFXIVClientStructs.FFXIV.Client.Game.Object;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace RentaRia.Services.Memory;

public sealed class ExamineStats
{
    public uint EntityId
    {
        get;
    }

    public string Name
    {
        get;
    }

    public uint JobId
    {
        get;
    }

    public int Level
    {
        get;
    }

    public int ItemLevel
    {
        get;
    }

    /// <summary>
    /// Kept beside StatsUnavailableReason; the constructor stores both as given and does not check
    /// that they agree.
    /// </summary>
    public bool HasStats
    {
        get;
    }

    public string StatsUnavailableReason
    {
        get;
    }

    public double CritRate
    {
        get;
    }

    public double DhRate
    {
        get;
    }

    public double CritMultiplier
    {
        get;
    }

    public int RawCrit
    {
        get;
    }

    public int RawDh
    {
        get;
    }

    public int RawDet
    {
        get;
    }

    public DateTime CapturedAt
    {
        get;
    }

    public int WellFedStamp
    {
        get;
    }

    public bool Dirty
    {
        get;
    }

    /// <summary>
    /// Arguments are stored without validation, so a null name or reason, or out-of-range rates,
    /// pass through unchanged.
    /// </summary>
    public ExamineStats( uint entityId,
                         string name,
                         uint jobId,
                         int level,
                         int itemLevel,
                         bool hasStats,
                         string statsUnavailableReason,
                         double critRate,
                         double dhRate,
                         double critMultiplier,
                         int rawCrit,
                         int rawDh,
                         int rawDet,
                         DateTime capturedAt,
                         int wellFedStamp,
                         bool dirty )
    {
        EntityId = entityId;
        Name = name;
        JobId = jobId;
        Level = level;
        ItemLevel = itemLevel;
        HasStats = hasStats;
        StatsUnavailableReason = statsUnavailableReason;
        CritRate = critRate;
        DhRate = dhRate;
        CritMultiplier = critMultiplier;
        RawCrit = rawCrit;
        RawDh = rawDh;
        RawDet = rawDet;
        // The capture time comes from the caller; nothing here reads the clock.
        CapturedAt = capturedAt;
        WellFedStamp = wellFedStamp;
        Dirty = dirty;
    }

    /// <summary>
    /// Returns a new instance and leaves this one unchanged, so holders of the old reference still
    /// see the old flag. CapturedAt is copied, so re-flagging keeps the original capture time.
    /// </summary>
    public ExamineStats WithDirty( bool dirty )
    {
        return new ExamineStats( EntityId, Name, JobId, Level, ItemLevel, HasStats, StatsUnavailableReason, CritRate, DhRate, CritMultiplier, RawCrit, RawDh, RawDet, CapturedAt, WellFedStamp, dirty );
    }

    /// <summary>
    /// Copies the current Dirty value, so calling WithDirty and then WithWellFedStamp keeps both
    /// changes.
    /// </summary>
    public ExamineStats WithWellFedStamp( int stamp )
    {
        return new ExamineStats( EntityId, Name, JobId, Level, ItemLevel, HasStats, StatsUnavailableReason, CritRate, DhRate, CritMultiplier, RawCrit, RawDh, RawDet, CapturedAt, stamp, Dirty );
    }
}
