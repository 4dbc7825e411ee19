using System;
using System.Collections.Generic;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Combat;
using RentaRia.Services.Attribution;
using RentaRia.Services.Breakdown;
using RentaRia.Services.Combat;
using RentaRia.Services.Memory;
using RentaRia.Utilities;

namespace RentaRia.Services.LogParsing;

/// <summary>
/// Shared state handed to the LogLine parsers and the combat calculators.
/// The dictionaries come from IinactWebSocketService and are kept by reference:
/// the service clears and reads the same objects the parsers fill.
/// </summary>
public class LogParsingContext
{
    // Death recap window; Type25DeathParser reads the same span before a death.
    private const double RecapWindowSeconds = 30.0;

    public Configuration Config { get; }
    public IPluginLog Log { get; }
    public Encounter CurrentEncounter { get; }
    public NamingHelper NamingHelper { get; }
    public PetHelper PetHelper { get; }
    public BreakdownService BreakdownService { get; }

    public Dictionary<string, ActorState> ActorStateById { get; }
    public Dictionary<string, string> ActorIdByName { get; }  // raw log name → actor ID
    public Dictionary<string, (long maxHp, int shieldPercent)> LastShieldPercentByTarget { get; }
    public Dictionary<(string TargetId, string StatusId), ActiveStatus> ActiveStatuses { get; }
    public HashSet<(string StatusId, string TargetId)> CountedShields { get; }
    public Dictionary<string, List<RecentAbilityCast>> RecentCastsBySourceId { get; }
    public Dictionary<string, PetInfo> PetOwnership { get; }
    public Dictionary<string, List<PendingPetAction>> PendingPetActions { get; }

    // Owned by the context
    public Dictionary<string, InternalCombatantState> CombatantStates { get; } = new();
    public List<DateTime> DotTickTimestamps { get; } = new();
    public Dictionary<string, List<DeathRecapEvent>> RecentEventsByActorId { get; } = new();

    public object StatusIntervalsLock { get; } = new();
    public object TimelineEventsLock { get; } = new();

    public RaidDpsCalculator RaidDpsCalculator { get; }
    public CritDhRecalculator CritDhRecalculator { get; }
    public BuffSnapshotBuilder BuffSnapshotBuilder { get; }
    public BuffAllocationMath BuffAllocationMath { get; }
    public DotCalibration DotCalibration { get; }

    // Memory services, set after construction
    public StatusSnapshotService? StatusSnapshotService { get; set; }
    public LocalStatsProvider? LocalStatsProvider { get; set; }
    public ExamineStatsService? ExamineStatsService { get; set; }

    public LogParsingContext(
        Configuration config,
        IPluginLog log,
        Encounter currentEncounter,
        NamingHelper namingHelper,
        PetHelper petHelper,
        BreakdownService breakdownService,
        Dictionary<string, ActorState> actorStateById,
        Dictionary<string, string> actorIdByName,
        Dictionary<string, (long maxHp, int shieldPercent)> lastShieldPercentByTarget,
        Dictionary<(string TargetId, string StatusId), ActiveStatus> activeStatuses,
        HashSet<(string StatusId, string TargetId)> countedShields,
        Dictionary<string, List<RecentAbilityCast>> recentCastsBySourceId,
        Dictionary<string, PetInfo> petOwnership,
        Dictionary<string, List<PendingPetAction>> pendingPetActions)
    {
        Config = config;
        Log = log;
        CurrentEncounter = currentEncounter;
        NamingHelper = namingHelper;
        PetHelper = petHelper;
        BreakdownService = breakdownService;
        ActorStateById = actorStateById;
        ActorIdByName = actorIdByName;
        LastShieldPercentByTarget = lastShieldPercentByTarget;
        ActiveStatuses = activeStatuses;
        CountedShields = countedShields;
        RecentCastsBySourceId = recentCastsBySourceId;
        PetOwnership = petOwnership;
        PendingPetActions = pendingPetActions;

        // Encounter.Clone and Encounter.Clear lock on these
        Encounter.StatusIntervalsSync = StatusIntervalsLock;
        Encounter.TimelineEventsSync = TimelineEventsLock;

        RaidDpsCalculator = new RaidDpsCalculator();
        CritDhRecalculator = new CritDhRecalculator(this, log);
        BuffSnapshotBuilder = new BuffSnapshotBuilder(this);
        BuffAllocationMath = new BuffAllocationMath(this);
        DotCalibration = new DotCalibration();
    }

    /// <summary>
    /// Appends an event to the actor's death recap buffer and drops what is older than the recap window.
    /// </summary>
    public void RecordRecapEvent(string actorId, DeathRecapEvent recapEvent)
    {
        if (!RecentEventsByActorId.TryGetValue(actorId, out var events))
        {
            events = new List<DeathRecapEvent>();
            RecentEventsByActorId[actorId] = events;
        }

        events.Add(recapEvent);

        var cutoff = recapEvent.Time.AddSeconds(-RecapWindowSeconds);
        events.RemoveAll(e => e.Time < cutoff);
    }
}
