using System.Collections;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.ClientState.Party;
using Dalamud.Game.ClientState.Statuses;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;
using FFXIVClientStructs;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using Lumina.Excel;
using ClassJob = Lumina.Excel.Sheets.ClassJob;
using RentaRia.Services;
using RentaRia.Services.LogLine;
using RentaRia.Services.Memory;
using Xunit;
using Status = Dalamud.Game.ClientState.Statuses.Status;

namespace RentaRia.Tests;

public class MemoryServicesTests
{
    [Theory]
    // Level 100, 3000 CRIT / 2000 DH: the character window shows 23.5% crit, +58.5% crit damage, 31.2% DH.
    [InlineData(100, 3000, 2000, 0.235, 1.585, 0.312)]
    // Level 90, 2500 CRIT / 1500 DH: 27.1%, +62.1%, 31.8%.
    [InlineData(90, 2500, 1500, 0.271, 1.621, 0.318)]
    public void LocalStatsMatchTheCharacterWindow(int level, int crit, int dh, double rate, double multiplier, double dhRate)
    {
        GameState.Current = new GameState { PlayerLoaded = true, Level = level, CriticalHit = crit, DirectHit = dh, Determination = 2500 };
        var framework = new FakeFramework();
        var provider = new LocalStatsProvider(framework, new RentaRia.Configuration(), new FakeLog());
        framework.Tick();

        Assert.True(provider.TryGetLocalStats(out var stats));
        Assert.Equal((level, crit, dh, 2500), (stats.Level, stats.RawCrit, stats.RawDh, stats.RawDet));
        Assert.Equal(rate, stats.CritRate, 9);
        Assert.Equal(multiplier, stats.CritMultiplier, 9);
        Assert.Equal(dhRate, stats.DhRate, 9);
    }

    [Fact]
    public void LocalStatsDiagnosticSaysWhyThereIsNoSnapshot()
    {
        GameState.Current = new GameState { PlayerLoaded = false };
        var framework = new FakeFramework();
        var provider = new LocalStatsProvider(framework, new RentaRia.Configuration(), new FakeLog());
        framework.Tick();
        Assert.False(provider.TryGetLocalStats(out _));
        Assert.Contains("not logged in", provider.GetDiagnostic());

        GameState.Current = new GameState { PlayerLoaded = true, Level = 80 };
        provider = new LocalStatsProvider(framework, new RentaRia.Configuration(), new FakeLog());
        framework.Tick();
        Assert.False(provider.TryGetLocalStats(out _));
        Assert.Contains("level 80", provider.GetDiagnostic());
    }

    [Fact]
    public void SnapshotKeysStatusesByEntityIdWithTheApplierAsCombatantKey()
    {
        var (me, mira, ifrit) = Party();
        me.Statuses.Add(new Status(48, 4650, me.EntityId));
        ifrit.Statuses.Add(new Status(0xF1F, 0, 0x10FF0003)); // Kai Storm, not in the object table
        ifrit.Statuses.Add(new Status(0x759, 0, mira.EntityId));
        var framework = new FakeFramework();
        var service = new StatusSnapshotService(framework, new FakeObjectTable(me, mira, ifrit), new RentaRia.Configuration(), new FakeLog());
        Assert.False(service.TryGetStatusesOn("10FF0001", out _));
        Assert.True(service.SnapshotAge > TimeSpan.FromSeconds(2));

        framework.Tick();
        Assert.True(service.SnapshotAge < TimeSpan.FromSeconds(2));
        Assert.True(service.TryGetStatusesOn("10FF0001", out var mine));
        Assert.Equal(new[] { ("0030", (ushort)4650, "YOU", true) }, mine.Select(e => (e.StatusIdHex, e.Param, e.SourceKey, e.SourceIsPlayer)));
        Assert.True(service.TryGetStatusesOn("4000A1B2", out var onIfrit));
        Assert.Equal(new[] { ("0F1F", "", false), ("0759", "Mira Solis", true) }, onIfrit.Select(e => (e.StatusIdHex, e.SourceKey, e.SourceIsPlayer)));
    }

    [Fact]
    public void CombatStartOpensSynthesizedIntervalsForPrePullStatusesAndClosesThemWhenGone()
    {
        var (me, mira, _) = Party();
        me.Statuses.Add(new Status(48, 4650, me.EntityId));   // food eaten before the pull: no 26 line
        me.Statuses.Add(new Status(0x756, 0, mira.EntityId)); // Divination, announced by its 26 line
        var config = new RentaRia.Configuration();
        var log = new FakeLog();
        var objects = new FakeObjectTable(me, mira);
        var framework = new FakeFramework();
        var condition = new FakeCondition();
        var ws = new IinactWebSocketService(config, log, Path.GetTempPath(), null!, objects, null!);
        var context = ws.LogParsingContext;
        var service = new StatusSnapshotService(framework, objects, config, log);
        ws.SetStatusSnapshotService(service);
        service.SetReconciler(new StatusIntervalReconciler(context, service, condition, new FakeData(), log));
        context.NamingHelper.CachedPlayerName = "Aria Tide";
        new Type26_30StatusParser(config, log, context).Parse(
            "26|2025-06-01T20:00:06.02+00:00|756|Divination|20.00|10FF0002|Mira Solis|10FF0001|Aria Tide|00|210000|118000|0".Split('|'));
        var encounter = context.CurrentEncounter;

        framework.Tick();
        Assert.Single(encounter.StatusIntervals);
        condition.InCombat = true;
        framework.Tick();
        var food = encounter.OpenStatusIntervals[("0030", "10FF0001")];
        Assert.Equal(("Well Fed", "YOU", "YOU", true, (DateTime?)null), (food.StatusName, food.SourceKey, food.TargetKey, food.Synthesized, food.RemovedAt));
        Assert.False(encounter.OpenStatusIntervals[("0756", "10FF0001")].Synthesized);
        Assert.Equal(2, encounter.StatusIntervals.Count);

        // The meter resets its encounter after the pull; the food is still up, so its interval comes back.
        encounter.Clear();
        framework.Tick();
        Assert.Same(food, Assert.Single(encounter.StatusIntervals));

        me.Statuses.RemoveAll(st => st.StatusId == 48);
        framework.Tick();
        Assert.NotNull(food.RemovedAt);
        Assert.Empty(encounter.OpenStatusIntervals);
    }

    [Fact]
    public void ExamineCapturesStatsByIdAndNameAndTurnsDirtyOnGearOrFoodChange()
    {
        GameState.Current = new GameState { Level = 100, CriticalHit = 3000, DirectHit = 2000, Determination = 2500 };
        var (me, mira, ifrit) = Party();
        mira.Statuses.Add(new Status(48, 4650, mira.EntityId));
        var framework = new FakeFramework();
        var lifecycle = new FakeAddonLifecycle();
        var log = new FakeLog();
        var objects = new FakeObjectTable(me, mira, ifrit);
        var service = new ExamineStatsService(framework, new FakePartyList(me, mira), objects, null!, null!, null!,
            lifecycle, new FakeData(), new RentaRia.Configuration(), log);
        service.SetMeterCombatantNamesProvider(() => new List<string> { "YOU", "Mira Solis", "Kai Storm" });

        foreach (var (id, itemLevel) in new[] { (mira.EntityId, 710), (me.EntityId, 705) })
        {
            GameState.Current.InspectedEntityId = id;
            GameState.Current.InspectedItemLevel = itemLevel;
            lifecycle.Fire(AddonEvent.PostSetup, "CharacterInspect");
        }

        Assert.True(service.TryGetStats("10FF0002", out var stats));
        Assert.Equal(("Mira Solis", 33u, 100, 710, true, false), (stats.Name, stats.JobId, stats.Level, stats.ItemLevel, stats.HasStats, stats.Dirty));
        Assert.Equal((0.235, 1.585, 0.312), (stats.CritRate, stats.CritMultiplier, stats.DhRate));
        Assert.True(service.TryGetStatsByName("YOU", out var mine));
        Assert.Equal((me.EntityId, 705), (mine.EntityId, mine.ItemLevel));
        framework.Tick();
        Assert.False(service.TryGetStats("10FF0001", out mine) && mine.Dirty);

        // Mira's food runs out; I change my gloves.
        mira.Statuses.Clear();
        unsafe
        {
            ((Character*)GameState.Current.GetCharacter(me.EntityId))->DrawData.EquipmentModelIds[2].Value = 9001;
        }
        framework.Tick();
        Assert.True(service.TryGetStatsByName("Mira Solis", out stats) && stats.Dirty);
        Assert.True(service.TryGetStatsByName("YOU", out mine) && mine.Dirty);
        Assert.True(service.TryGetStats("10FF0001", out mine) && mine.Dirty);

        service.LogDiagnostics();
        Assert.Contains(log.Lines, l => l.StartsWith("[EXAMSTATS] YOU: WAR level 100, item level 705") && l.Contains("DIRTY"));
        Assert.Contains("[EXAMSTATS] Kai Storm: no stats - not examined, and not in the party list", log.Lines);
    }

    internal static (FakeChara Me, FakeChara Mira, FakeChara Ifrit) Party() => (
        new FakeChara("Aria Tide", 0x10FF0001, 21, ObjectKind.Player),
        new FakeChara("Mira Solis", 0x10FF0002, 33, ObjectKind.Player),
        new FakeChara("Ifrit", 0x4000A1B2, 0, ObjectKind.BattleNpc));

    internal sealed class FakeChara(string name, uint entityId, uint jobId, ObjectKind kind) : IPlayerCharacter
    {
        public readonly List<Status> Statuses = new();
        public SeString Name { get; } = name;
        public uint EntityId { get; } = entityId;
        public ulong GameObjectId => EntityId;
        public ObjectKind ObjectKind { get; } = kind;
        public uint OwnerId => 0xE0000000;
        public nint Address => GameState.Current.GetCharacter(EntityId);
        public RowRef<ClassJob> ClassJob { get; } = new(jobId);
        public byte Level => 100;
        public uint CurrentHp => 1;
        public uint MaxHp => 1;
        public StatusList StatusList => new(Statuses);
    }

    internal sealed class FakeObjectTable(params IGameObject[] objects) : IObjectTable
    {
        public IPlayerCharacter? LocalPlayer => (IPlayerCharacter)objects[0];
        public int Length => objects.Length;
        public IGameObject? this[int index] => objects[index];
        public IGameObject? SearchById(ulong gameObjectId) => objects.FirstOrDefault(o => o.GameObjectId == gameObjectId);
        public IGameObject? SearchByEntityId(uint entityId) => objects.FirstOrDefault(o => o.EntityId == entityId);
        public IEnumerator<IGameObject> GetEnumerator() => ((IEnumerable<IGameObject>)objects).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed class FakePartyList(params FakeChara[] members) : IPartyList
    {
        private sealed class Member(FakeChara c) : IPartyMember
        {
            public SeString Name => c.Name;
            public uint EntityId => c.EntityId;
            public long ContentId => c.EntityId;
            public RowRef<ClassJob> ClassJob => c.ClassJob;
            public byte Level => c.Level;
            public IGameObject? GameObject => c;
        }

        public int Length => members.Length;
        public IPartyMember? this[int index] => new Member(members[index]);
        public IEnumerator<IPartyMember> GetEnumerator() => members.Select(m => (IPartyMember)new Member(m)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class FakeFramework : IFramework
    {
        public event IFramework.OnUpdateDelegate? Update;
        public bool IsFrameworkUnloading => false;
        public DateTime LastUpdate => DateTime.Now;
        public Task RunOnFrameworkThread(Action action) { action(); return Task.CompletedTask; }
        public Task<T> RunOnFrameworkThread<T>(Func<T> func) => Task.FromResult(func());
        public void Tick() => Update?.Invoke(this);
    }

    private sealed class FakeAddonLifecycle : IAddonLifecycle
    {
        private readonly List<(AddonEvent Type, string Name, IAddonLifecycle.AddonEventDelegate Handler)> _listeners = new();
        public void RegisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate handler) => _listeners.Add((eventType, addonName, handler));
        public void UnregisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate? handler = null) => _listeners.RemoveAll(l => l.Type == eventType && l.Name == addonName);
        public void Fire(AddonEvent type, string name) => _listeners.Where(l => l.Type == type && l.Name == name).ToList().ForEach(l => l.Handler(type, new AddonArgs(name, 0)));
    }

    private sealed class FakeCondition : ICondition
    {
        public bool InCombat;
        public bool this[ConditionFlag flag] => flag == ConditionFlag.InCombat && InCombat;
    }

    internal sealed class FakeData : IDataManager
    {
        public ExcelSheet<T>? GetExcelSheet<T>() where T : struct, IExcelRow<T> => ExcelSheet<T>.Load();
    }

    internal sealed class FakeLog : IPluginLog
    {
        public readonly List<string> Lines = new();
        public void Info(string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Info(Exception? exception, string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Warning(string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Warning(Exception? exception, string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Error(string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Error(Exception? exception, string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Debug(string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Debug(Exception? exception, string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
        public void Verbose(string messageTemplate, params object[] values) => Lines.Add(messageTemplate);
    }
}
