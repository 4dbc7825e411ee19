using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;
using Newtonsoft.Json.Linq;
using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services;
using RentaRia.Services.Attribution;
using RentaRia.Services.Breakdown;
using RentaRia.Services.Calculation;
using RentaRia.Services.Combat;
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

        // DerivedStatsCalculator finds the actor of a combatant with untracked (DoT) damage, and counts it once
        // however often the encounter is updated.
        var derived = new DerivedStatsCalculator(_config, new TestLog(), _naming, new BreakdownService());
        derived.UpdateDerivedStats(_encounter, _context);
        derived.UpdateDerivedStats(_encounter, _context);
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

    private static AuraInstance Aura(string sourceId, BuffPrimaryType type, double bonus, string sourceName = "", bool external = true) => new()
    {
        SourceId = sourceId, SourceName = sourceName, IsExternal = external, ActualDamageBonus = type == BuffPrimaryType.Damage ? bonus : 0,
        Definition = new BuffDefinition
        {
            Name = sourceId + "'s buff", StatusId = 1, PrimaryType = type, IsExternalRaidBuff = external,
            CritRateBonus = type == BuffPrimaryType.CritRate ? bonus : 0, DirectHitRateBonus = type == BuffPrimaryType.DirectHitRate ? bonus : 0,
        },
    };

    [Fact]
    public void BuffsAreCreditedOnlyForWhatTheyCaused()
    {
        // 20% crit and DH raised to 30% by rate buffs, a 10% damage buff: prod 1.1, crit x1.5, DH x1.25.
        BuffSnapshot Snapshot(bool autoCrit = false) => new()
        {
            UnbuffedCritRate = 0.2, BuffedCritRate = 0.3, UnbuffedDhRate = 0.2, BuffedDhRate = 0.3, IsAutoCrit = autoCrit,
            TotalDamageMultiplier = 1.1, DamageBuffs = [Aura("D", BuffPrimaryType.Damage, 0.1)],
            CritRateBuffs = [Aura("C", BuffPrimaryType.CritRate, 0.1)], DirectHitRateBuffs = [Aura("H", BuffPrimaryType.DirectHitRate, 0.1)],
        };
        var math = _context.BuffAllocationMath;

        // Neutral damage strips the crit (DH) multiplier and the damage buffs, whatever caused the crit (DH).
        Assert.Equal(10000, math.AllocateHit(new HitEvent { Damage = 16500, HitType = HitType.Crit }, Snapshot()).NeutralDamage, 3);
        Assert.Equal(10000, math.AllocateHit(new HitEvent { Damage = 13750, HitType = HitType.DirectHit }, Snapshot()).NeutralDamage, 3);

        // A guaranteed crit credits no crit rate buff, also when it direct hits.
        var autoCrit = math.AllocateHit(new HitEvent { Damage = 20625, HitType = HitType.CritDirectHit }, Snapshot(autoCrit: true));
        Assert.DoesNotContain(autoCrit.BuffAllocations.Keys, k => k.StartsWith("C:"));
        Assert.Contains(autoCrit.BuffAllocations.Keys, k => k.StartsWith("H:"));

        // Recalculated crit direct hit: a crit buff that barely moved the crit rate (20% -> 20.8%) earns less than a DH
        // buff that tripled the DH rate (20% -> 60%).
        _context.ActorIdByName["Aria Tide"] = "10FF0001";
        _context.ActorIdByName["Kai Storm"] = "10FF0003";
        foreach (var name in new[] { "YOU", "Kai Storm", "Mira Solis" })
            _encounter.Combatants[name] = new Combatant { Name = name, CritHitPct = 20, DirectHitPct = 20 };
        _context.CombatantStates["YOU"] = new InternalCombatantState();
        _context.CombatantStates["Kai Storm"] = new InternalCombatantState();
        var mira = new InternalCombatantState();
        mira.StoredCritDhHits.Add(new CritDhHitEvent
        {
            Damage = 10000, IsCrit = true, IsDirectHit = true,
            CritBuffs = [Aura("10FF0001", BuffPrimaryType.CritRate, 0.01)], DhBuffs = [Aura("10FF0003", BuffPrimaryType.DirectHitRate, 0.5)],
        });
        _context.CritDhRecalculator.RecalculateHits("Mira Solis", mira, _encounter.Combatants["Mira Solis"]);
        Assert.True(_context.CombatantStates["Kai Storm"].BuffDamageGivenToOthers > _context.CombatantStates["YOU"].BuffDamageGivenToOthers);
    }

    [Fact]
    public void RecalculatedBuffDamageGoesToTheGiverOnly()
    {
        // The local player's state is keyed "YOU"; buff snapshots name buff sources by their real names.
        var config = new Configuration { ConnectionMode = "websocket", AutoReconnect = false };
        var service = new IinactWebSocketService(config, new TestLog(), Path.GetTempPath(), null!,
            new MemoryServicesTests.FakeObjectTable(new MemoryServicesTests.FakeChara("Aria Tide", 0x10FF0001, 21, ObjectKind.Player)), null!);
        service.Update();

        static StoredDamageEvent Hit(AuraInstance buff) => new()
        {
            Damage = 11000, HitType = HitType.Normal, Snapshot = new BuffSnapshot { TotalDamageMultiplier = 1.1, DamageBuffs = [buff] },
        };
        var encounter = new Encounter { DurationSeconds = 10 };
        encounter.Combatants["YOU"] = new Combatant { Name = "YOU", Damage = 11000 };
        encounter.Combatants["Mira Solis"] = new Combatant { Name = "Mira Solis", Damage = 11000 };
        encounter.CombatantStates["YOU"] = new InternalCombatantState
        {
            StoredDamageEvents = [Hit(Aura("10FF0001", BuffPrimaryType.Damage, 0.1, "Aria Tide", external: false))],
        };
        encounter.CombatantStates["Mira Solis"] = new InternalCombatantState
        {
            StoredDamageEvents = [Hit(Aura("10FF0009", BuffPrimaryType.Damage, 0.1, "Somebody Untracked"))],
        };

        new ComputationalBuffCalculator(service, config, new TestLog()).RecalculateEncounter(encounter);

        // The player's own buff is no gift to others, and nobody is credited for the untracked source's buff.
        Assert.Equal(0, encounter.CombatantStates["YOU"].BuffDamageGivenToOthers);
        Assert.Equal(1100, encounter.Combatants["YOU"].rDPS, 3);
        Assert.Equal(1000, encounter.CombatantStates["YOU"].BuffDamageGainedFromSelf, 3);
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
