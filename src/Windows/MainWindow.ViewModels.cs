using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using RentaRia.Meters;
using RentaRia.Models;
using RentaRia.Tags;

namespace RentaRia.Windows;

// ============================================================================
// VIEW MODELS - the encounter shown and one MeterViewModel per table kind,
// shared by the ImGui drawing and the native meter windows. Runs on the
// frame thread only.
// ============================================================================
public partial class MainWindow
{
    private static readonly Dictionary<string, Vector4> JobColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PLD"] = Rgb(168, 210, 230), ["WAR"] = Rgb(207, 38, 33), ["DRK"] = Rgb(209, 38, 204),
        ["GNB"] = Rgb(121, 109, 48), ["WHM"] = Rgb(255, 240, 220), ["SCH"] = Rgb(134, 87, 255),
        ["AST"] = Rgb(255, 231, 74), ["SGE"] = Rgb(144, 176, 255), ["MNK"] = Rgb(214, 156, 0),
        ["DRG"] = Rgb(65, 100, 205), ["NIN"] = Rgb(175, 25, 100), ["SAM"] = Rgb(228, 109, 4),
        ["RPR"] = Rgb(150, 90, 144), ["VPR"] = Rgb(16, 130, 16), ["BRD"] = Rgb(145, 186, 94),
        ["MCH"] = Rgb(110, 225, 214), ["DNC"] = Rgb(226, 176, 175), ["BLM"] = Rgb(165, 121, 214),
        ["SMN"] = Rgb(45, 155, 120), ["RDM"] = Rgb(232, 123, 123), ["PCT"] = Rgb(252, 146, 225),
        ["BLU"] = Rgb(0, 185, 247),
    };

    // Tank, healer and DPS colors of the palettes other than "job".
    private static readonly Dictionary<string, Vector4[]> RolePalettes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["element"] = new[] { Rgb(90, 140, 240), Rgb(90, 200, 90), Rgb(230, 90, 65) },
        ["ocean"] = new[] { Rgb(25, 90, 165), Rgb(25, 150, 150), Rgb(50, 130, 215) },
        ["sunset"] = new[] { Rgb(140, 65, 140), Rgb(240, 165, 75), Rgb(230, 90, 75) },
        ["grayscale"] = new[] { Rgb(140, 140, 140), Rgb(190, 190, 190), Rgb(100, 100, 100) },
    };

    private static readonly Vector4 UnknownJobColor = Rgb(128, 128, 128);

    private static Vector4 Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1f);

    private readonly MeterViewModel[] _viewModels =
    {
        new() { Kind = MeterTableKind.Dps }, new() { Kind = MeterTableKind.Hps }, new() { Kind = MeterTableKind.DamageTaken },
    };

    private Encounter? _displayed;
    private object? _builtSource;
    private int _builtDataVersion = -1;
    private int _builtBlacklistVersion = -1;
    private int _builtConfigVersion = -1;
    private long _lastBuildTicks;
    private int _viewModelVersion;

    /// <summary>The encounter shown (live or a picked history entry), after the blacklist filter and the pet merge.</summary>
    internal Encounter? DisplayedEncounter
    {
        get
        {
            Refresh();
            return _displayed;
        }
    }

    /// <summary>The view model of one table kind for the encounter shown.</summary>
    internal MeterViewModel GetViewModel(MeterTableKind kind)
    {
        Refresh();
        return _viewModels[(int)kind];
    }

    /// <summary>The bar color of a job under the configured palette.</summary>
    private Vector4 BarColorFor(string job)
    {
        if (RolePalettes.TryGetValue(_config.ColorPalette ?? "", out var roles))
        {
            return Combatant.GetRoleForJob(job ?? "") switch
            {
                "Tank" => roles[0],
                "Healer" => roles[1],
                _ => roles[2],
            };
        }

        return JobColors.TryGetValue(job ?? "", out var color) ? color : UnknownJobColor;
    }

    private Encounter? SelectSource()
    {
        if (_config.ShowHistory && _pickedHistory != null)
            return _pickedHistory.EncounterData;
        return _combatDataService.CurrentEncounter;
    }

    /// <summary>
    /// Rebuilds the shown encounter and the view models when the source encounter, the blacklist or the
    /// configuration changed; live data updates at most LiveDpsUpdateRate times a second, 0 pauses them.
    /// </summary>
    private void Refresh()
    {
        var source = SelectSource();
        var dataVersion = Volatile.Read(ref _dataVersion);
        var blacklistVersion = Volatile.Read(ref _blacklistVersion);
        var configVersion = _plugin.ConfigurationVersion;
        var now = Environment.TickCount64;

        var forced = !ReferenceEquals(source, _builtSource)
                     || blacklistVersion != _builtBlacklistVersion
                     || configVersion != _builtConfigVersion;
        if (!forced)
        {
            if (dataVersion == _builtDataVersion)
                return;
            var rate = _config.LiveDpsUpdateRate;
            if (rate <= 0 || now - _lastBuildTicks < 1000 / rate)
                return;
        }

        Encounter? displayed = null;
        if (source != null)
        {
            try
            {
                displayed = _blacklistFilter.Apply(source);
                MergePets(displayed);
            }
            catch (Exception ex)
            {
                // The live encounter is written on other threads; try again on the next frame.
                if (_config.DebugMode)
                    _log.Warning(ex, "[MainWindow] Encounter snapshot failed, retrying");
                return;
            }
        }

        _displayed = displayed;
        _builtSource = source;
        _builtDataVersion = dataVersion;
        _builtBlacklistVersion = blacklistVersion;
        _builtConfigVersion = configVersion;
        _lastBuildTicks = now;

        for (var i = 0; i < _viewModels.Length; i++)
            _viewModels[i] = BuildViewModel((MeterTableKind)i, displayed);
    }

    /// <summary>Pets count in their owner's row: the filtered clone lost the pet links, so merge again.</summary>
    private void MergePets(Encounter encounter)
    {
        _petStatsAggregator.MergePetStats(encounter);
        foreach (var combatant in encounter.Combatants.Values)
        {
            if (combatant.IsPet || combatant.Pets.Count == 0)
                continue;
            if (encounter.TotalDamage > 0)
                combatant.MergedDamagePct = (double)combatant.MergedDamage / encounter.TotalDamage * 100;
            if (encounter.TotalHealing > 0)
                combatant.MergedHealedPct = (double)combatant.MergedHealed / encounter.TotalHealing * 100;
        }
    }

    private MeterViewModel BuildViewModel(MeterTableKind kind, Encounter? encounter)
    {
        var (defs, maxRows, sortTag, defaultSortTag) = kind switch
        {
            MeterTableKind.Hps => (_config.HpsColumns ?? Configuration.DefaultHpsColumnDefs(), _config.MaxHpsRows,
                _config.HpsSortColumn, "enchps"),
            MeterTableKind.DamageTaken => (_config.DamageTakenColumns ?? Configuration.DefaultDamageTakenColumnDefs(),
                _config.MaxDamageTakenRows, "dmgtaken", "dmgtaken"),
            _ => (_config.DpsColumns ?? Configuration.DefaultDpsColumnDefs(), _config.MaxDpsRows,
                _config.DpsSortColumn, "encdps"),
        };

        var vm = new MeterViewModel { Kind = kind, Version = ++_viewModelVersion, MaxRows = Math.Max(1, maxRows) };
        var headers = new string[defs.Count];
        for (var i = 0; i < defs.Count; i++)
        {
            var def = defs[i];
            var template = TagTemplateCache.Get(def.Template);
            var source = (def.Template ?? "").Trim();
            vm.Columns.Add(new MeterColumnViewModel
            {
                Def = def,
                Kind = source.Equals("{icon}", StringComparison.OrdinalIgnoreCase) ? MeterCellKind.Icon
                    : source.Equals("{name}", StringComparison.OrdinalIgnoreCase) ? MeterCellKind.Name
                    : MeterCellKind.Value,
                Click = template.ContainsTag("deaths") ? MeterCellClick.Deaths : MeterCellClick.Breakdown,
                RdpsTooltip = template.ContainsTag("rdps"),
            });
            headers[i] = def.Header;
        }
        vm.HeaderCells = headers;

        if (encounter == null)
            return vm;

        var sortDef = TagRegistry.Find(sortTag ?? "") ?? TagRegistry.Find(defaultSortTag)!;
        var candidates = new List<(string Key, Combatant Combatant, double Value)>();
        foreach (var (key, combatant) in encounter.Combatants)
        {
            if (combatant.IsPet || !PassesFilters(kind, combatant))
                continue;
            var ctx = new TagContext(this, combatant, _config);
            var value = sortDef.Resolve(in ctx);
            candidates.Add((key, combatant, value.Kind == TagKind.Text ? 0 : value.Number));
        }

        candidates.Sort((a, b) =>
        {
            var byValue = _config.SortAscending ? a.Value.CompareTo(b.Value) : b.Value.CompareTo(a.Value);
            return byValue != 0 ? byValue : string.Compare(a.Key, b.Key, StringComparison.Ordinal);
        });
        if (candidates.Count > vm.MaxRows)
            candidates.RemoveRange(vm.MaxRows, candidates.Count - vm.MaxRows);

        var top = 0d;
        foreach (var candidate in candidates)
            top = Math.Max(top, candidate.Value);

        foreach (var (key, combatant, value) in candidates)
        {
            var ctx = new TagContext(this, combatant, _config);
            var texts = new string[defs.Count];
            var runs = new TagRunList[defs.Count];
            for (var i = 0; i < defs.Count; i++)
            {
                if (vm.Columns[i].Kind == MeterCellKind.Icon)
                {
                    texts[i] = "";
                    continue;
                }
                texts[i] = TagTemplateCache.Get(defs[i].Template).Resolve(in ctx, out runs[i]);
            }

            vm.Rows.Add(new MeterRowViewModel
            {
                Combatant = combatant,
                CombatantKey = key,
                JobKey = combatant.Job.ToUpperInvariant(),
                BarColor = BarColorFor(combatant.Job),
                BarFraction = top > 0 ? (float)Math.Clamp(value / top, 0, 1) : 0f,
                ShieldFraction = kind == MeterTableKind.Hps && combatant.MergedHealed > 0
                    ? (float)Math.Clamp((double)combatant.DamageShield / combatant.MergedHealed, 0, 1)
                    : 0f,
                Clickable = _config.EnableSpellBreakdown || combatant.Deaths > 0,
                CellTexts = texts,
                CellRuns = runs,
            });
        }

        return vm;
    }

    /// <summary>Role toggles (DPS and HPS tables) and FilterUnknowns (a combatant without a job).</summary>
    private bool PassesFilters(MeterTableKind kind, Combatant combatant)
    {
        if (_config.FilterUnknowns && string.IsNullOrEmpty(combatant.Job))
            return false;
        if (kind == MeterTableKind.DamageTaken)
            return true;

        var dps = kind == MeterTableKind.Dps;
        return combatant.Role switch
        {
            "Tank" => dps ? _config.DpsShowTanks : _config.HpsShowTanks,
            "Healer" => dps ? _config.DpsShowHealers : _config.HpsShowHealers,
            _ => dps ? _config.DpsShowDps : _config.HpsShowDps,
        };
    }
}
