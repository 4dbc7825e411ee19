using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;

namespace RentaRia.Services.Memory;

/// <summary>
/// Captures a character's job, level, item level and raw substats when the game's examine window
/// opens, and turns them into rates with the same formulas as <see cref="LocalStatsProvider"/>.
/// Entries are kept by entity id and by name ("YOU" for the local player) and turn Dirty once that
/// character's gear or food changes after the capture.
/// </summary>
public sealed class ExamineStatsService : IDisposable
{
    private const string InspectAddonName = "CharacterInspect";
    private const uint WellFedStatusId = 48;

    // BaseParam rows of the substats in the examined attributes.
    private const int DirectHitAttribute = 22;
    private const int CriticalHitAttribute = 27;
    private const int DeterminationAttribute = 44;

    private readonly IFramework _framework;
    private readonly IPartyList _partyList;
    private readonly IObjectTable _objectTable;
    private readonly IAddonLifecycle _addonLifecycle;
    private readonly IDataManager _dataManager;
    private readonly IPluginLog _log;

    private readonly object _lock = new();
    private readonly Dictionary<string, ExamineStats> _byEntityId = new();
    private readonly Dictionary<string, ExamineStats> _byName = new(StringComparer.OrdinalIgnoreCase);

    // Equipment model ids at capture time, per entity id; a change marks the entry Dirty.
    private readonly Dictionary<uint, ulong[]> _gearById = new();

    private Func<List<string>>? _meterCombatantNames;

    public ExamineStatsService(IFramework framework, IPartyList partyList, IObjectTable objectTable,
        ICondition condition, IClientState clientState, IGameGui gameGui, IAddonLifecycle addonLifecycle,
        IDataManager dataManager, Configuration config, IPluginLog log)
    {
        _framework = framework;
        _partyList = partyList;
        _objectTable = objectTable;
        _addonLifecycle = addonLifecycle;
        _dataManager = dataManager;
        _log = log;

        _addonLifecycle.RegisterListener(AddonEvent.PostSetup, InspectAddonName, OnInspectSetup);
        _framework.Update += OnFrameworkUpdate;
    }

    /// <summary>Gives the names the meter shows, the players <see cref="LogDiagnostics"/> reports on.</summary>
    public void SetMeterCombatantNamesProvider(Func<List<string>> provider)
    {
        _meterCombatantNames = provider;
    }

    /// <summary>Stats captured for the character with this upper-case 8-digit hex entity id.</summary>
    public bool TryGetStats(string entityIdHex, [MaybeNullWhen(false)] out ExamineStats stats)
    {
        lock (_lock)
            return _byEntityId.TryGetValue(entityIdHex, out stats);
    }

    /// <summary>Stats captured for the character of this name; "YOU" finds the local player.</summary>
    public bool TryGetStatsByName(string name, [MaybeNullWhen(false)] out ExamineStats stats)
    {
        lock (_lock)
            return _byName.TryGetValue(name, out stats);
    }

    private unsafe void OnInspectSetup(AddonEvent type, AddonArgs args)
    {
        var agent = AgentInspect.Instance();
        if (agent == null)
            return;

        var entityId = agent->CurrentEntityId;
        if (_objectTable.SearchByEntityId(entityId) is not IBattleChara chara)
        {
            _log.Warning($"[EXAMSTATS] Examined character {entityId:X8} is not in the object table; nothing captured");
            return;
        }

        var name = chara.Name.TextValue;
        int level = chara.Level;
        var crit = agent->Attributes[CriticalHitAttribute];
        var dh = agent->Attributes[DirectHitAttribute];
        var det = agent->Attributes[DeterminationAttribute];
        var hasStats = LocalStatsProvider.TryComputeRates(level, crit, dh,
            out var critRate, out var dhRate, out var critMultiplier);

        var stats = new ExamineStats(entityId, name, chara.ClassJob.RowId, level, agent->ItemLevel, hasStats,
            hasStats ? "" : $"no substat formula for level {level} (known: 90, 100)",
            critRate, dhRate, critMultiplier, crit, dh, det, DateTime.Now, GetWellFedStamp(chara), false);

        var isLocalPlayer = _objectTable.LocalPlayer?.EntityId == entityId;
        lock (_lock)
        {
            _gearById[entityId] = GetGear(chara);
            Store(stats, isLocalPlayer);
        }

        _log.Info($"[EXAMSTATS] Captured {name} ({entityId:X8}): level {level}, item level {stats.ItemLevel}, " +
                  $"CRIT {crit} DH {dh} DET {det}" +
                  (hasStats ? $" -> CritRate {critRate * 100d:F1}% DhRate {dhRate * 100d:F1}% CritMultiplier {critMultiplier:F3}" : ""));
    }

    // Callers hold _lock.
    private void Store(ExamineStats stats, bool isLocalPlayer)
    {
        _byEntityId[stats.EntityId.ToString("X8")] = stats;
        _byName[stats.Name] = stats;
        if (isLocalPlayer)
            _byName["YOU"] = stats;
        else if (_byName.TryGetValue("YOU", out var you) && you.EntityId == stats.EntityId)
            _byName["YOU"] = stats;
    }

    private void OnFrameworkUpdate(IFramework framework)
    {
        lock (_lock)
        {
            foreach (var stats in _byEntityId.Values.ToList())
            {
                if (stats.Dirty || _objectTable.SearchByEntityId(stats.EntityId) is not IBattleChara chara)
                    continue;

                var gearChanged = chara.ClassJob.RowId != stats.JobId
                                  || !_gearById.TryGetValue(stats.EntityId, out var gear)
                                  || !gear.SequenceEqual(GetGear(chara));
                var foodChanged = GetWellFedStamp(chara) != stats.WellFedStamp;
                if (!gearChanged && !foodChanged)
                    continue;

                _log.Info($"[EXAMSTATS] {stats.Name}: {(gearChanged ? "gear" : "food")} changed since the examine; " +
                          "captured stats are dirty until examined again");
                Store(stats.WithDirty(true), false);
            }
        }
    }

    // The food's item id from the Well Fed status param; 0 without food.
    private static int GetWellFedStamp(IBattleChara chara)
    {
        foreach (var status in chara.StatusList)
        {
            if (status.StatusId == WellFedStatusId)
                return status.Param;
        }
        return 0;
    }

    private static unsafe ulong[] GetGear(IGameObject obj)
    {
        var character = (Character*)obj.Address;
        var gear = new ulong[10];
        if (character == null)
            return gear;

        for (var i = 0; i < gear.Length; i++)
            gear[i] = character->DrawData.EquipmentModelIds[i].Value;
        return gear;
    }

    /// <summary>Logs each meter combatant with its captured stats, or why it has none ("/brarerex examstats").</summary>
    public void LogDiagnostics()
    {
        List<string> names;
        try
        {
            names = _meterCombatantNames?.Invoke() ?? new List<string>();
        }
        catch (InvalidOperationException)
        {
            // The provider enumerates the live encounter, which the log thread may change meanwhile.
            _log.Info("[EXAMSTATS] The meter's combatants changed while being read; run the command again");
            return;
        }

        int captured;
        lock (_lock)
            captured = _byEntityId.Count;
        _log.Info($"[EXAMSTATS] {names.Count} meter combatant(s), {captured} examined character(s)");

        var partyNames = _partyList.Select(m => m.Name.TextValue).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var localName = _objectTable.LocalPlayer?.Name.TextValue;
        foreach (var name in names)
        {
            if (!TryGetStatsByName(name, out var stats))
            {
                var inParty = partyNames.Contains(name) || (name == "YOU" && localName != null);
                _log.Info($"[EXAMSTATS] {name}: no stats - " +
                          (inParty ? "not examined yet (examine them to capture)" : "not examined, and not in the party list"));
                continue;
            }

            var job = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.ClassJob>() is { } sheet
                      && sheet.TryGetRow(stats.JobId, out var row)
                ? row.Abbreviation.ExtractText()
                : stats.JobId.ToString();
            var head = $"[EXAMSTATS] {name}: {job} level {stats.Level}, item level {stats.ItemLevel}, " +
                       $"CRIT {stats.RawCrit} DH {stats.RawDh} DET {stats.RawDet}";
            if (!stats.HasStats)
            {
                _log.Info($"{head} - no stats: {stats.StatsUnavailableReason}");
                continue;
            }

            _log.Info($"{head} -> CritRate {stats.CritRate * 100d:F1}% DhRate {stats.DhRate * 100d:F1}% " +
                      $"CritMultiplier {stats.CritMultiplier:F3}, captured {(DateTime.Now - stats.CapturedAt).TotalSeconds:F0}s ago" +
                      (stats.Dirty ? " - DIRTY: gear or food changed since; not used until examined again" : ""));
        }
    }

    public void Dispose()
    {
        _framework.Update -= OnFrameworkUpdate;
        _addonLifecycle.UnregisterListener(AddonEvent.PostSetup, InspectAddonName, OnInspectSetup);
    }
}
