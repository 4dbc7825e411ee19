/*
 * Shows an ImGui window for one combatant of one encounter snapshot. It has an ability table for
 * damage, healing or damage taken, and beside it a table of targets (or sources). Below them is a
 * timeline graph and a table of that combatant's uses and deaths. Open stores the encounter,
 * combatant key and table kind, then rebuilds the cached timeline lists; Draw reads that state
 * every frame and lays out the header, the abilities child, the targets child and the timeline in
 * that order. Blacklisted abilities are filtered out at draw time, so a Hide click takes effect on
 * the next frame without a rebuild. The injected properties start as null! and are used unchecked,
 * except ExamineStatsService and FontProvider, so they need assigning before the window draws.
 */
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.ManagedFontAtlas;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin.Services;
using RentaRia.Meters;
using RentaRia.Models;
using RentaRia.Services;
using RentaRia.Services.Blacklist;
using RentaRia.Services.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RentaRia.Windows;

public partial class AbilityBreakdownWindow : Window, IDisposable
{
    /// <summary>
    /// One death of the shown combatant, with Ms as its offset from the encounter start; Killer is
    /// passed through FormatName when drawn.
    /// </summary>
    private struct TimelineDeath
    {
        public float Ms;
        public string Killer;
        public string Ability;
    }

    /// <summary>
    /// One use merged from all timeline events sharing time, ability id and pet flag: Amount is
    /// their sum and Hits their count. Being a struct held in a list, it must be copied, changed
    /// and written back.
    /// </summary>
    private struct TimelineUse
    {
        public int TimeMs;
        public string AbilityId;
        public long Amount;
        public int Hits;
        public int Crits;
        public int DirectHits;
        public bool IsHealing;
        public bool IsPet;
    }

    // Synthetic DoT, HoT and shield estimate rows; the blacklist filter never removes them.
    private static readonly HashSet<string> SyntheticAbilityIds = new(StringComparer.Ordinal) { "DOT", "HOT", "SHIELD" };

    /// <summary>
    /// Shared by every table here; the timeline table adds ScrollY.
    /// </summary>
    private const ImGuiTableFlags TableFlags = ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders | ImGuiTableFlags.SizingFixedFit;
    private static readonly Vector4 WarningColor = new(1f, 0.75f, 0.3f, 1f);
    /// <summary>
    /// Packed in ImGui's 0xAABBGGRR order, so the top byte is alpha and the graph background is
    /// half transparent.
    /// </summary>
    private const uint GraphBackground = 0x80202020;
    private const uint GraphHit = 0xFFE0A040;
    private const uint GraphCrit = 0xFF40C0F0;
    private const uint GraphDeath = 0xFF4040E0;

    /// <summary>
    /// Null until Open is called and again after Dispose; Draw then shows only a hint.
    /// </summary>
    private Encounter? _encounter;
    private string _combatantKey = "";
    private MeterTableKind _kind;
    /// <summary>
    /// Cleared when the combatant or kind changes, when the selected ability is hidden, or when its
    /// row is clicked again.
    /// </summary>
    private string? _selectedAbilityId;
    /// <summary>
    /// Built once per Open rather than per frame, and kept sorted by time so DrawTimeline can merge
    /// them in one pass.
    /// </summary>
    private readonly List<TimelineUse> _timelineUses = new();
    private readonly List<TimelineDeath> _timelineDeaths = new();

    public AbilityBreakdownWindow() : base("Ability Breakdown")
    {
        Size = new Vector2(820, 560);
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    public AbilityBlacklistService BlacklistService { get; set; } = null!;
    public Configuration Config { get; set; } = null!;
    public Action SaveConfig { get; set; } = null!;
    public ITextureProvider TextureProvider { get; set; } = null!;
    public IDataManager DataManager { get; set; } = null!;
    public Func<IFontHandle?> FontProvider { get; set; } = null!;
    public ExamineStatsService ExamineStatsService { get; set; } = null!;
    /// <summary>Names a combatant as the meter does.</summary>
    public Func<string, string> FormatName { get; set; } = null!;

    /// <summary>
    /// Shows one combatant (by combatant key) of the given encounter for one table kind, and opens.
    /// Called again with a newer snapshot, it refreshes the view.
    /// </summary>
    public void Open(Encounter encounter, string combatantKey, MeterTableKind kind)
    {
        // Reopening with the same combatant and kind, such as a refresh with a newer snapshot,
        // keeps the selected ability.
        if (combatantKey != _combatantKey || kind != _kind)
            _selectedAbilityId = null;
        _encounter = encounter;
        _combatantKey = combatantKey;
        _kind = kind;
        // BuildTimeline reads _combatantKey and _kind, so it has to run after they are assigned.
        BuildTimeline(encounter);
        IsOpen = true;
    }

    public override void Draw()
    {
        var encounter = _encounter;
        if (encounter == null)
        {
            ImGui.TextUnformatted("Click a row of the meter to see its breakdown.");
            return;
        }

        // Pushes the custom font only when the provider returns a handle; disposing the push at
        // the end of Draw pops it.
        using var font = FontProvider?.Invoke()?.Push();
        DrawHeader(encounter);

        var avail = ImGui.GetContentRegionAvail();
        var spacing = ImGui.GetStyle().ItemSpacing.X;
        // BreakdownTargetSplitRatio is the share of the width given to the target list.
        var targetWidth = (avail.X - spacing) * Math.Clamp(Config.BreakdownTargetSplitRatio, 0.1f, 0.9f);
        // At least 160 px, otherwise 55% of the remaining height, leaving the rest for the
        // timeline.
        var height = Math.Max(160f, avail.Y * 0.55f);

        if (ImGui.BeginChild("##abilities", new Vector2(avail.X - spacing - targetWidth, height), true))
        {
            // Dps reads AbilityBreakdowns, any other damage kind reads DamageTakenBreakdowns; a
            // missing key yields null, which the draw methods show as an empty list.
            if (_kind == MeterTableKind.Hps)
                DrawHealingAbilities(encounter.HealingBreakdowns.GetValueOrDefault(_combatantKey));
            else
                DrawDamageAbilities((_kind == MeterTableKind.Dps ? encounter.AbilityBreakdowns : encounter.DamageTakenBreakdowns)
                    .GetValueOrDefault(_combatantKey));
        }
        // EndChild is called whether or not BeginChild returned true, as ImGui requires for child
        // windows.
        ImGui.EndChild();
        ImGui.SameLine();
        if (ImGui.BeginChild("##targets", new Vector2(targetWidth, height), true))
            DrawTargets(encounter);
        ImGui.EndChild();

        DrawTimeline(encounter);
    }

    /// <summary>
    /// Only drops references and cached lists; the window holds nothing else to release.
    /// </summary>
    public void Dispose()
    {
        _encounter = null;
        _timelineUses.Clear();
        _timelineDeaths.Clear();
    }

    /// <summary>
    /// Synthetic rows are never hidden; every other id is hidden while blacklisted. Used by the
    /// ability tables, the targets table and the timeline.
    /// </summary>
    private bool IsHidden(string abilityId) =>
        !SyntheticAbilityIds.Contains(abilityId) && BlacklistService.IsBlacklistedById(abilityId);

    /// <summary>
    /// A pet ability reads like "Name (Pet)"; an empty pet name leaves the resolved name alone.
    /// </summary>
    private static string DisplayName(string abilityName, string petName)
    {
        var name = AbilityNameResolver.Resolve(abilityName);
        return petName.Length > 0 ? $"{name} ({petName})" : name;
    }

    private static string KindLabel(MeterTableKind kind) => kind switch
    {
        MeterTableKind.Hps => "Healing",
        MeterTableKind.DamageTaken => "Damage taken",
        _ => "Damage",
    };

    /// <summary>
    /// Tenths are truncated, not rounded: 125430 ms gives 2 minutes, 125 % 60 = 5 seconds and 430 /
    /// 100 = 4, shown as "2:05.4".
    /// </summary>
    private static string FormatMs(double ms) => $"{(int)(ms / 60000)}:{(int)(ms / 1000) % 60:00}.{(int)(ms % 1000) / 100}";

    /// <summary>
    /// Advances one column before writing, so the calls in a row must follow the order given to
    /// SetupColumns.
    /// </summary>
    private static void Cell(string text)
    {
        ImGui.TableNextColumn();
        ImGui.TextUnformatted(text);
    }

    private static void SetupColumns(params string[] names)
    {
        foreach (var name in names)
            ImGui.TableSetupColumn(name);
        ImGui.TableHeadersRow();
    }

    /// <summary>
    /// Falls back to the raw combatant key when the encounter has no combatant under it; the job
    /// suffix appears only when a job is known.
    /// </summary>
    private void DrawHeader(Encounter encounter)
    {
        encounter.Combatants.TryGetValue(_combatantKey, out var combatant);
        var job = string.IsNullOrEmpty(combatant?.Job) ? "" : $" ({combatant.Job})";
        ImGui.TextUnformatted($"{FormatName(combatant?.Name ?? _combatantKey)}{job} - {KindLabel(_kind)} - {encounter.Title} ({encounter.Duration})");

        // Stats are matched by name; a crit multiplier of 1.45 is shown as "Crit damage +45.0%".
        if (ExamineStatsService != null && ExamineStatsService.TryGetStatsByName(combatant?.Name ?? _combatantKey, out var stats))
        {
            var text = stats.ItemLevel > 0 ? $"Item level {stats.ItemLevel}" : "Item level unknown";
            if (stats.HasStats)
                text += $" | Crit {stats.CritRate * 100d:F1}% | Direct hit {stats.DhRate * 100d:F1}% | Crit damage +{(stats.CritMultiplier - 1d) * 100d:F1}%";
            ImGui.TextUnformatted(text);
        }
    }

    /// <summary>
    /// Always consumes a column so synthetic rows, which get no button, stay aligned. The "##"
    /// suffix gives each button a unique ImGui ID.
    /// </summary>
    private void DrawHideButton(string abilityId, string abilityName)
    {
        ImGui.TableNextColumn();
        if (SyntheticAbilityIds.Contains(abilityId))
            return;
        if (ImGui.Button("Hide##" + abilityId))
        {
            BlacklistService.Add(abilityId, abilityName, _combatantKey);
            if (_selectedAbilityId == abilityId)
                _selectedAbilityId = null;
        }
    }

    /// <summary>
    /// Clicking the selected row deselects it, clicking another row selects that one; returns true
    /// only on a click.
    /// </summary>
    private bool SelectableAbility(string label, string abilityId)
    {
        ImGui.TableNextColumn();
        if (!ImGui.Selectable(label + "##" + abilityId, _selectedAbilityId == abilityId))
            return false;
        _selectedAbilityId = _selectedAbilityId == abilityId ? null : abilityId;
        return true;
    }

    private void DrawDamageAbilities(CombatantAbilityBreakdown? breakdown)
    {
        // Hidden abilities are removed and the rest ordered by total damage, highest first; a null
        // breakdown becomes an empty list.
        var rows = breakdown?.Abilities.Values.Where(a => !IsHidden(a.AbilityId))
            .OrderByDescending(a => a.TotalDamage).ToList() ?? new List<AbilityBreakdown>();
        if (rows.Count == 0)
        {
            ImGui.TextUnformatted("No abilities recorded.");
            return;
        }

        // Summed over the visible rows only, so the Share column adds up to about 100% of what is
        // shown.
        var total = rows.Sum(a => a.TotalDamage);
        if (ImGui.BeginTable("##damage", 11, TableFlags))
        {
            SetupColumns("Ability", "Total", "Share", "Uses", "Hits N/C/D/CD", "Crit %", "DH %", "Min", "Max", "Avg", "");
            foreach (var a in rows)
            {
                var name = DisplayName(a.AbilityName, a.PetName);
                ImGui.TableNextRow();
                SelectableAbility(name, a.AbilityId);
                // Pairs each hit kind's damage count with its minimum.
                var kinds = new[]
                {
                    (a.NormalDamages.Count, a.MinNormal), (a.CriticalDamages.Count, a.MinCritical),
                    (a.DirectHitDamages.Count, a.MinDirectHit), (a.CritDirectHitDamages.Count, a.MinCritDirectHit),
                };
                // Only kinds with recorded damages count, so whatever minimum an empty kind holds
                // is ignored; with no damages at all the minimum is 0.
                var min = kinds.Where(k => k.Item1 > 0).Select(k => k.Item2).DefaultIfEmpty(0L).Min();
                var max = Math.Max(Math.Max(a.MaxNormal, a.MaxCritical), Math.Max(a.MaxDirectHit, a.MaxCritDirectHit));
                Cell(a.TotalDamage.ToString("N0"));
                // A zero total shows 0.0% instead of dividing by zero.
                Cell($"{(total > 0 ? (double)a.TotalDamage / total * 100d : 0d):F1}%");
                Cell(a.TotalUses.ToString());
                Cell($"{a.NormalHits}/{a.CriticalHits}/{a.DirectHits}/{a.CritDirectHits}");
                // A crit direct hit counts toward both rates.
                Cell($"{a.CriticalPercent + a.CritDirectHitPercent:F1}%");
                Cell($"{a.DirectHitPercent + a.CritDirectHitPercent:F1}%");
                Cell(min.ToString("N0"));
                Cell(max.ToString("N0"));
                // Average per use, not per hit: 30000 damage over 3 uses shows 10,000.
                Cell((a.TotalUses > 0 ? (double)a.TotalDamage / a.TotalUses : 0d).ToString("N0"));
                DrawHideButton(a.AbilityId, name);
            }
            ImGui.EndTable();
        }

        // The detail table appears only while the selected ability is still among the visible
        // rows.
        var selected = rows.FirstOrDefault(a => a.AbilityId == _selectedAbilityId);
        if (selected == null || !ImGui.BeginTable("##hitkinds", 7, TableFlags))
            return;
        SetupColumns(DisplayName(selected.AbilityName, selected.PetName), "Hits", "Share", "Total", "Min", "Max", "Avg");
        HitKindRow("Normal", selected.NormalHits, selected.NormalPercent, selected.TotalNormalDamage,
            selected.MinNormal, selected.MaxNormal, selected.AvgNormal);
        HitKindRow("Critical", selected.CriticalHits, selected.CriticalPercent, selected.TotalCriticalDamage,
            selected.MinCritical, selected.MaxCritical, selected.AvgCritical);
        HitKindRow("Direct hit", selected.DirectHits, selected.DirectHitPercent, selected.TotalDirectHitDamage,
            selected.MinDirectHit, selected.MaxDirectHit, selected.AvgDirectHit);
        HitKindRow("Critical direct hit", selected.CritDirectHits, selected.CritDirectHitPercent, selected.TotalCritDirectHitDamage,
            selected.MinCritDirectHit, selected.MaxCritDirectHit, selected.AvgCritDirectHit);
        ImGui.EndTable();
    }

    /// <summary>
    /// Fills one row of the seven-column hit kind table, in the same order as its headers.
    /// </summary>
    private static void HitKindRow(string kind, int hits, double percent, long total, long min, long max, double avg)
    {
        ImGui.TableNextRow();
        Cell(kind);
        Cell(hits.ToString());
        Cell($"{percent:F1}%");
        Cell(total.ToString("N0"));
        Cell(min.ToString("N0"));
        Cell(max.ToString("N0"));
        Cell(avg.ToString("N0"));
    }

    private void DrawHealingAbilities(CombatantHealingBreakdown? breakdown)
    {
        // Ordered by effective healing plus shields, which is also the basis of Share.
        var rows = breakdown?.Abilities.Values.Where(a => !IsHidden(a.AbilityId))
            .OrderByDescending(a => a.TotalEffectiveHealingAndShields).ToList() ?? new List<HealingAbilityBreakdown>();
        if (rows.Count == 0)
        {
            ImGui.TextUnformatted("No abilities recorded.");
            return;
        }

        var total = rows.Sum(a => a.TotalEffectiveHealingAndShields);
        // On failure the method returns before EndTable, which ImGui expects only after a
        // successful BeginTable.
        if (!ImGui.BeginTable("##healing", 13, TableFlags))
            return;
        SetupColumns("Ability", "Total", "Share", "Uses", "Healed", "Overheal", "OH %", "Shield", "Shield %", "Min", "Max", "Avg", "");
        foreach (var a in rows)
        {
            var name = DisplayName(a.AbilityName, a.PetName);
            ImGui.TableNextRow();
            SelectableAbility(name, a.AbilityId);
            Cell(a.TotalEffectiveHealingAndShields.ToString("N0"));
            Cell($"{(total > 0 ? (double)a.TotalEffectiveHealingAndShields / total * 100d : 0d):F1}%");
            Cell(a.TotalUses.ToString());
            Cell(a.TotalHealing.ToString("N0"));
            Cell(a.TotalOverheal.ToString("N0"));
            // Overheal as a share of total healing: 2000 overheal out of 10000 healed shows 20.0%.
            Cell($"{(a.TotalHealing > 0 ? (double)a.TotalOverheal / a.TotalHealing * 100d : 0d):F1}%");
            Cell(a.TotalShield.ToString("N0"));
            Cell($"{a.ShieldPercent:F1}%");
            Cell(a.MinHealing.ToString("N0"));
            Cell(a.MaxHealing.ToString("N0"));
            Cell(a.AvgHealing.ToString("N0"));
            DrawHideButton(a.AbilityId, name);
        }
        ImGui.EndTable();
    }

    /// <summary>
    /// Builds one row per target (or per attacker for damage taken), summing only the visible
    /// abilities of each.
    /// </summary>
    private void DrawTargets(Encounter encounter)
    {
        var rows = new List<(string Name, long Total, int Uses)>();
        if (_kind == MeterTableKind.Hps)
        {
            if (encounter.TargetHealingBreakdowns.TryGetValue(_combatantKey, out var byTarget))
            {
                foreach (var (target, b) in byTarget)
                {
                    var abilities = b.Abilities.Values.Where(a => !IsHidden(a.AbilityId)).ToList();
                    rows.Add((target, abilities.Sum(a => a.TotalEffectiveHealingAndShields), abilities.Sum(a => a.TotalUses)));
                }
            }
        }
        else
        {
            // Damage taken splits by attacker.
            var map = _kind == MeterTableKind.Dps ? encounter.TargetDamageBreakdowns : encounter.DamageTakenByAttacker;
            if (map.TryGetValue(_combatantKey, out var byTarget))
            {
                foreach (var (target, b) in byTarget)
                {
                    var abilities = b.Abilities.Values.Where(a => !IsHidden(a.AbilityId)).ToList();
                    rows.Add((target, abilities.Sum(a => a.TotalDamage), abilities.Sum(a => a.TotalUses)));
                }
            }
        }

        // A target whose abilities are all hidden sums to zero uses and is dropped.
        rows = rows.Where(r => r.Uses > 0).OrderByDescending(r => r.Total).ToList();
        if (rows.Count == 0)
        {
            ImGui.TextUnformatted(_kind == MeterTableKind.DamageTaken ? "No sources recorded." : "No targets recorded.");
            return;
        }

        var total = rows.Sum(r => r.Total);
        if (!ImGui.BeginTable("##targettable", 4, TableFlags))
            return;
        SetupColumns(_kind == MeterTableKind.DamageTaken ? "Source" : "Target", "Total", "Share", "Hits");
        foreach (var row in rows)
        {
            ImGui.TableNextRow();
            Cell(FormatName(row.Name));
            Cell(row.Total.ToString("N0"));
            Cell($"{(total > 0 ? (double)row.Total / total * 100d : 0d):F1}%");
            Cell(row.Uses.ToString());
        }
        ImGui.EndTable();
    }

    /// <summary>
    /// Called from Open only, so a newer snapshot or another combatant needs a new Open to refresh
    /// the timeline.
    /// </summary>
    private void BuildTimeline(Encounter encounter)
    {
        _timelineUses.Clear();
        _timelineDeaths.Clear();

        // Timeline events name only their source, so damage taken shows the deaths alone.
        if (_kind != MeterTableKind.DamageTaken)
        {
            var healing = _kind == MeterTableKind.Hps;
            // Maps each merge key to the position of its entry in _timelineUses.
            var index = new Dictionary<(int, string, bool), int>();
            foreach (var evt in encounter.TimelineEvents)
            {
                if (evt.SourceKey != _combatantKey || evt.IsHealing != healing)
                    continue;
                // The hits of one action on several targets share their time: one use.
                var key = (evt.TimeMs, evt.AbilityId, evt.IsPet);
                if (!index.TryGetValue(key, out var i))
                {
                    index[key] = i = _timelineUses.Count;
                    _timelineUses.Add(new TimelineUse
                    {
                        TimeMs = evt.TimeMs, AbilityId = evt.AbilityId, IsHealing = healing, IsPet = evt.IsPet,
                    });
                }
                // The entry is a struct copy, so the write back below is what stores the new
                // totals.
                var use = _timelineUses[i];
                use.Amount += evt.Amount;
                use.Hits++;
                if (evt.IsCrit) use.Crits++;
                if (evt.IsDirectHit) use.DirectHits++;
                _timelineUses[i] = use;
            }
            // Sorted after merging, because events may arrive out of time order.
            _timelineUses.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
        }

        // Deaths are gathered for every table kind, damage taken included.
        foreach (var death in encounter.Deaths)
        {
            if (death.TargetKey != _combatantKey)
                continue;
            // Stored as milliseconds after the encounter start so deaths share a time axis with
            // the uses.
            _timelineDeaths.Add(new TimelineDeath
            {
                Ms = (float)(death.Time - encounter.StartTime).TotalMilliseconds,
                Killer = death.KillerName,
                Ability = death.KillingAbilityName,
            });
        }
        _timelineDeaths.Sort((a, b) => a.Ms.CompareTo(b.Ms));
    }

    /// <summary>
    /// Prefers the name and pet recorded in the matching breakdown, and otherwise resolves the
    /// ability id itself.
    /// </summary>
    private string TimelineAbilityName(Encounter encounter, TimelineUse use)
    {
        if (use.IsHealing)
        {
            if (encounter.HealingBreakdowns.TryGetValue(_combatantKey, out var heals) && heals.Abilities.TryGetValue(use.AbilityId, out var heal))
                return DisplayName(heal.AbilityName, heal.PetName);
        }
        else if (encounter.AbilityBreakdowns.TryGetValue(_combatantKey, out var hits) && hits.Abilities.TryGetValue(use.AbilityId, out var hit))
        {
            return DisplayName(hit.AbilityName, hit.PetName);
        }
        return AbilityNameResolver.Resolve(use.AbilityId);
    }

    private void DrawTimeline(Encounter encounter)
    {
        ImGui.Separator();
        ImGui.TextUnformatted("Timeline");
        if (encounter.TimelineTruncated)
            ImGui.TextColored(WarningColor, $"Timeline truncated: events past {TimelineEvent.MaxPerEncounter:N0} were not recorded.");
        if (encounter.TimelineDropped)
            ImGui.TextColored(WarningColor, "Timeline dropped: the history keeps timelines only for its newest encounters.");

        // Filtering here, not in BuildTimeline, lets a Hide click apply without rebuilding the
        // timeline; the filter keeps the time order.
        var uses = _timelineUses.Where(u => !IsHidden(u.AbilityId)).ToList();
        if (uses.Count == 0 && _timelineDeaths.Count == 0)
        {
            ImGui.TextUnformatted("No timeline events.");
            return;
        }

        DrawTimelineGraph(encounter, uses);

        if (!ImGui.BeginTable("##timeline", 6, TableFlags | ImGuiTableFlags.ScrollY))
            return;
        SetupColumns("Time", "Ability", "Amount", "Hits", "Crits", "Direct hits");
        // Walks the sorted deaths alongside the sorted uses; a death at 5000 ms is listed before a
        // use at 5000 ms because the test is <=.
        var d = 0;
        foreach (var use in uses)
        {
            for (; d < _timelineDeaths.Count && _timelineDeaths[d].Ms <= use.TimeMs; d++)
                DeathRow(_timelineDeaths[d]);
            ImGui.TableNextRow();
            Cell(FormatMs(use.TimeMs));
            Cell(TimelineAbilityName(encounter, use));
            Cell(use.Amount.ToString("N0"));
            Cell(use.Hits.ToString());
            Cell(use.Crits.ToString());
            Cell(use.DirectHits.ToString());
        }
        // Deaths later than the last use, or all deaths when no use is visible.
        for (; d < _timelineDeaths.Count; d++)
            DeathRow(_timelineDeaths[d]);
        ImGui.EndTable();
    }

    /// <summary>
    /// Fills only the first two of the six columns.
    /// </summary>
    private void DeathRow(TimelineDeath death)
    {
        ImGui.TableNextRow();
        Cell(FormatMs(death.Ms));
        Cell($"Death: {death.Ability} by {FormatName(death.Killer)}");
    }

    private void DrawTimelineGraph(Encounter encounter, List<TimelineUse> uses)
    {
        const float height = 60f;
        var width = ImGui.GetContentRegionAvail().X;
        var origin = ImGui.GetCursorScreenPos();
        var bottom = origin.Y + height;
        // The span is at least one second and is extended to the last use or death, so no mark
        // falls past the right edge.
        var spanMs = Math.Max(1000f, encounter.DurationSeconds * 1000f);
        if (uses.Count > 0) spanMs = Math.Max(spanMs, uses[^1].TimeMs);
        if (_timelineDeaths.Count > 0) spanMs = Math.Max(spanMs, _timelineDeaths[^1].Ms);
        // At least 1 to avoid dividing by zero; a use of 5000 against a maximum of 20000 draws a
        // bar 15 px of 60 high.
        var max = Math.Max(1L, uses.Count > 0 ? uses.Max(u => u.Amount) : 1L);

        var drawList = ImGui.GetWindowDrawList();
        drawList.AddRectFilled(origin, new Vector2(origin.X + width, bottom), GraphBackground);
        foreach (var use in uses)
        {
            // Example: 30000 ms in a 60000 ms span on a 400 px graph lands 200 px from the left
            // edge.
            var x = origin.X + use.TimeMs / spanMs * width;
            drawList.AddLine(new Vector2(x, bottom), new Vector2(x, bottom - height * use.Amount / max),
                use.Crits > 0 ? GraphCrit : GraphHit, 2f);
        }
        foreach (var death in _timelineDeaths)
        {
            var x = origin.X + death.Ms / spanMs * width;
            // Deaths are drawn after the bars so they stay visible where both share an x position.
            drawList.AddLine(new Vector2(x, origin.Y), new Vector2(x, bottom), GraphDeath, 2f);
        }
        // Draw list calls do not move the cursor, so this reserves the graph's space before the
        // table below.
        ImGui.Dummy(new Vector2(width, height));
    }
}
