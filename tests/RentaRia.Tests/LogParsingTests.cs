using Dalamud.Plugin.Services;
using Newtonsoft.Json.Linq;
using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services.Attribution;
using RentaRia.Services.Breakdown;
using RentaRia.Services.Calculation;
using RentaRia.Services.LogLine;
using RentaRia.Services.LogParsing;
using RentaRia.Utilities;
using Xunit;

namespace RentaRia.Tests;

public class LogParsingTests
{
    private readonly Configuration _config = new()
    {
        EnableSpellBreakdown = true, CalculateRaidDpsMetrics = true, EnableDotHotEstimation = true,
    };
    private readonly Encounter _encounter = new();
    private readonly NamingHelper _naming;
    private readonly LogParsingContext _context;
    private readonly LogLineService _lines;

    // Built as IinactWebSocketService's constructor builds them, less its pre-combat buffer
    // (21/22 lines are then parsed at once, as after the buffer merge).
    public LogParsingTests()
    {
        var log = new TestLog();
        _naming = new NamingHelper(log, _config) { CachedPlayerName = "Aria Tide" };
        var breakdown = new BreakdownService();
        var petOwnership = new Dictionary<string, PetInfo>();
        var actorIdByName = new Dictionary<string, string>();
        var pendingPetActions = new Dictionary<string, List<PendingPetAction>>();
        var petHelper = new PetHelper(_config, log, _naming, breakdown, petOwnership, actorIdByName, pendingPetActions);
        _context = new LogParsingContext(_config, log, _encounter, _naming, petHelper, breakdown,
            new(), actorIdByName, new(), new(), new(), new(), petOwnership, pendingPetActions);
        _lines = new LogLineService(_config, log, _context);
        _lines.GetType00Parser().SetPetTrackingReferences(petOwnership, pendingPetActions);
    }

    private void Feed(params string[] rawLines)
    {
        foreach (var line in rawLines)
            _lines.ProcessLogLine(line);
    }

    [Fact]
    public void SessionLogLinesLandInTheEncounterUnderCombatantKeys()
    {
        // The log lines of the recorded fight, in send order.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "RentaRia.sln")))
            dir = Path.GetDirectoryName(dir)!;
        Feed(File.ReadLines(Path.Combine(dir, "stubs/DalamudHost/sessions/ifrit-sample.jsonl"))
            .Select(l => JObject.Parse(l)["msg"]!)
            .Where(m => (string?)m["type"] == "LogLine")
            .Select(m => (string)m["rawLine"]!)
            .ToArray());

        // Damage: the local player's hits go under "YOU", the others under their names.
        Assert.False(_encounter.AbilityBreakdowns.ContainsKey("Aria Tide"));
        Assert.Equal(12880 + 13100 + 12650, _encounter.AbilityBreakdowns["YOU"].Abilities["1F"].TotalDamage);
        // Amounts with the 0x40 flag carry a third byte (11EC4001 is 70,123): the total matches IINACT's.
        Assert.Equal(434803, _encounter.AbilityBreakdowns["YOU"].Abilities.Values.Sum(a => a.TotalDamage));
        Assert.Equal(293750, _encounter.AbilityBreakdowns["Kai Storm"].Abilities.Values.Sum(a => a.TotalDamage));
        Assert.Equal(190850, _encounter.AbilityBreakdowns["Ifrit"].Abilities.Values.Sum(a => a.TotalDamage));

        // Death: the recap holds the last 30 s of hits taken, the killing blow is the last of them.
        var death = _encounter.Deaths.Single(d => d.TargetKey == "Kai Storm");
        Assert.Equal(new[] { "Radiant Plume", "Eruption" }, death.Events.Select(e => e.AbilityName));
        Assert.Equal(("Ifrit", "Eruption", 49800L), (death.KillerName, death.KillingAbilityName, death.KillingAmount));

        // Statuses: intervals keyed like the combatants, closed by the 30 line.
        var innerRelease = _encounter.StatusIntervals.Single(s => s.StatusName == "Inner Release");
        Assert.Equal(("YOU", "YOU"), (innerRelease.SourceKey, innerRelease.TargetKey));
        var divinationOnBlm = _encounter.StatusIntervals.Single(s => s.StatusIdHex == "0756" && s.TargetKey == "Kai Storm");
        Assert.NotNull(divinationOnBlm.RemovedAt);

        // DoT ticks: every aggregated DoT line records its time for the DoT buff allocation.
        Assert.Equal(6, _context.DotTickTimestamps.Count);
    }

    [Fact]
    public void RecapKeepsOnlyTheLastThirtySecondsPerActor()
    {
        var t = new DateTime(2025, 6, 1, 20, 0, 0);
        _context.RecordRecapEvent("A", new DeathRecapEvent { Time = t, AbilityName = "old" });
        _context.RecordRecapEvent("A", new DeathRecapEvent { Time = t.AddSeconds(20), AbilityName = "kept" });
        _context.RecordRecapEvent("B", new DeathRecapEvent { Time = t.AddSeconds(40), AbilityName = "other actor" });
        _context.RecordRecapEvent("A", new DeathRecapEvent { Time = t.AddSeconds(31), AbilityName = "new" });

        Assert.Equal(new[] { "kept", "new" }, _context.RecentEventsByActorId["A"].Select(e => e.AbilityName));
        Assert.Single(_context.RecentEventsByActorId["B"]);
    }

    [Fact]
    public void NamingHelperMapsTheLocalPlayerToYouAndLeavesOtherNamesAndKeys()
    {
        Assert.Equal("YOU", _naming.GetCombatantKey("Aria Tide"));
        Assert.Equal("YOU", _naming.GetCombatantKey("YOU"));
        Assert.Equal("Kai Storm", _naming.GetCombatantKey("Kai Storm"));
        Assert.Equal("", _naming.GetCombatantKey(null));
        Assert.Equal("", _naming.GetCombatantKey(""));

        _naming.CachedPlayerName = null;   // logged out: no name maps to "YOU"
        Assert.Equal("Aria Tide", _naming.GetCombatantKey("Aria Tide"));
    }

    [Fact]
    public void ActorIdsAreFoundByRawNameForCombatantKeys()
    {
        // Filled by the 39 lines: raw log name -> actor ID.
        Feed("39|2025-06-01T20:00:03.0000000+00:00|10FF0001|Aria Tide|201100|210000|10000|10000|0|0|100.12|95.40|0.00|3.1400|3db1",
             "39|2025-06-01T20:00:03.0000000+00:00|10FF0002|Mira Solis|118000|118000|10000|10000|0|0|98.50|108.20|0.00|-0.0200|3db2");
        _encounter.DurationSeconds = 20;
        _encounter.Combatants["YOU"] = new Combatant { Name = "YOU", Damage = 5000, CritHitPct = 31 };
        _encounter.Combatants["Mira Solis"] = new Combatant { Name = "Mira Solis", CritHitPct = 20 };

        // BuffSnapshotBuilder reads the source's own crit rate from its combatant.
        var snapshot = _context.BuffSnapshotBuilder.Build(DateTime.Now, "10FF0001", "4000A1B2", 0, null);
        Assert.Equal(0.31, snapshot.UnbuffedCritRate, 3);

        // DerivedStatsCalculator finds the actor of a combatant with untracked (DoT) damage.
        new DerivedStatsCalculator(_config, new TestLog(), _naming, new BreakdownService()).UpdateDerivedStats(_encounter, _context);
        Assert.Equal(5000, _context.CombatantStates["YOU"].TotalMissingDamage);

        // CritDhRecalculator credits a crit buff's re-allocation to the combatant that gave it.
        var critBuff = new BuffDefinition { StatusId = 1, PrimaryType = BuffPrimaryType.CritRate, IsExternalRaidBuff = true, CritRateBonus = 0.1 };
        var mira = new InternalCombatantState();
        mira.StoredCritDhHits.Add(new CritDhHitEvent
        {
            Damage = 10000, IsCrit = true,
            CritBuffs = [new AuraInstance { SourceId = "10FF0001", Definition = critBuff }],
        });
        _context.CritDhRecalculator.RecalculateHits("Mira Solis", mira, _encounter.Combatants["Mira Solis"]);
        Assert.True(mira.BuffDamageGainedFromOthers > 0);
        Assert.Equal(mira.BuffDamageGainedFromOthers, _context.CombatantStates["YOU"].BuffDamageGivenToOthers, 6);
    }

    private sealed class TestLog : IPluginLog
    {
        public void Info(string messageTemplate, params object[] values) { }
        public void Info(Exception? exception, string messageTemplate, params object[] values) { }
        public void Warning(string messageTemplate, params object[] values) { }
        public void Warning(Exception? exception, string messageTemplate, params object[] values) { }
        public void Error(string messageTemplate, params object[] values) { }
        public void Error(Exception? exception, string messageTemplate, params object[] values) { }
        public void Debug(string messageTemplate, params object[] values) { }
        public void Debug(Exception? exception, string messageTemplate, params object[] values) { }
        public void Verbose(string messageTemplate, params object[] values) { }
    }
}
