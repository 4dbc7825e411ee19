using System.Collections.Generic;
using Dalamud.Configuration;
using RentaRia.Services.Blacklist;
using RentaRia.Tags;

namespace RentaRia;

[System.Serializable]
public class Configuration : IPluginConfiguration
{
    public bool SortAscending { get; set; }

    public static string GetColumnDisplayName(string columnId)
    {
        return columnId switch
        {
            "icon" => "Icon",
            "name" => "Name",
            "encdps" => "DPS",
            "rdps" => "rDPS",
            "rdpsD" => "rDPS+/-",
            "ndps" => "nDPS",
            "adps" => "aDPS",
            "damagePct" => "D%",
            "mergedDamage" => "Damage",
            "hits" => "Swing",
            "directHitPct" => "D.Hit",
            "crithitPct" => "C.Hit",
            "critDirectHitPct" => "C.D.Hit",
            "maxhit" => "MaxHit",
            "deaths" => "Deaths",
            "interrupts" => "Intrpt",
            "enchps" => "HPS",
            "healedPct" => "H%",
            "mergedHealed" => "Healed",
            "effHealed" => "Eff.Heal",
            "damageShield" => "D.Shield",
            "heals" => "Heals",
            "mergedOverHeal" => "OV.H",
            "overHealPct" => "OV.H%",
            "maxheal" => "MaxHeal",
            "dispels" => "Dispels",
            "dtps" => "DTPS",
            "dmgtaken" => "Dmg Taken",
            _ => columnId
        };
    }

    public bool EnableSpellBreakdown { get; set; } = false;

    // Window-level settings
    public bool IsLocked { get; set; } = false;      // Prevent moving/resizing window
    public bool DebugMode { get; set; } = false;     // Show debug header info
    public bool DebugRdps { get; set; } = false;     // Show rDPS debug info
    public bool AutoHide { get; set; } = false;      // Auto-hide window when not in combat
    public bool SeparateWindowHiding { get; set; } = false;  // Allow individual table auto-hiding (merged mode only)
    public bool StartHidden { get; set; } = false;   // Avoid rendering a blank meter before combat data arrives
    public bool OnlyUnhideFromMain { get; set; } = false;  // Prevent individual tables from unhiding window (merged mode only)
    public bool WindowClippingEnabled { get; set; } = false;  // Enable window clipping when in combat
    public bool HideNames { get; set; } = false;  // Replace player/pet names with "You"
    public bool ShowDamageTakenTable { get; set; } = false;  // Show/hide Damage Taken section
    public bool DamageTakenDetached { get; set; } = false;  // Render Damage Taken in a detached native window (does not affect merged/separate layout)
    public bool HpsDetached { get; set; } = false;           // Render the HPS table in a detached native window (works in merged and separate layout)
    public bool CalculateRaidDpsMetrics { get; set; } = false;  // Calculate rDPS, D%, H% metrics (performance could be impacted slightly)
    public bool EnableDotHotEstimation { get; set; } = false;  // Estimate DoT/HoT contribution
    public int FontSizeOffset { get; set; } = 0;  // Font size adjustment (-5 to +5) relative to current font size
    public bool ShowGroupDpsInHeader { get; set; } = false;  // Display the aggregated party DPS next to the encounter header
    // Native window header bolding.
    // null = follow per-font auto rule; bool = explicit group override.
    public bool? NativeBoldHeaderAndBars { get; set; } = null;
    // Native table column-header bolding.
    public bool NativeBoldTableHeaders { get; set; } = false;

    public int DamageDecimalPlaces { get; set; }  // Decimal places for damage/aDPS/nDPS (0-2)

    // History defaults
    public bool ShowHistory { get; set; } = false;

    // true: instance run shows as multiple named zone rows
    // false: instance run groups under a single overall entry
    public bool SeparateOverallPerZoneVisit { get; set; } = true;

    // New-install defaults applied once on first launch.
    public void ApplyFreshInstallDefaults()
    {
        RenderMode = RenderMode.Native;
        EnableSpellBreakdown = true;   // Show Target panel (click a player row)
        CalculateRaidDpsMetrics = true;  // Calculate party percent columns (D%, H%)
        StartHidden = true;            // Hide until combat data is present
        DpsSortColumn = "rdps";        // Sort metered players by raid DPS
        var defaultColumns = new[] { "icon", "name", "rdps", "mergedDamage", "deaths" };
        DpsColumns = BuildLegacyColumnDefs(defaultColumns, null);
        DpsEnabledColumns = new HashSet<string>(defaultColumns);
    }
    // Per-abilities (DPS) and HPS column toggle sets. Both persist; UI shows the active set.
    public HashSet<string> DpsEnabledColumns { get; set; } = null!;
    public HashSet<string> HpsEnabledColumns { get; set; } = null!;

    // v1.1 player template column definitions
    public List<MeterColumnDef>? DpsColumns { get; set; }
    public List<MeterColumnDef>? HpsColumns { get; set; }
    public List<MeterColumnDef>? DamageTakenColumns { get; set; }

    public void EnsureColumnDefs()
    {
        if (DpsColumns == null)
            DpsColumns = BuildLegacyColumnDefs(AvailableDpsColumns, DpsEnabledColumns);
        if (HpsColumns == null)
            HpsColumns = BuildLegacyColumnDefs(AvailableHpsColumns, HpsEnabledColumns);
        if (DamageTakenColumns == null)
            DamageTakenColumns = BuildLegacyColumnDefs(LegacyDamageTakenOrder, null);
    }

    public static List<MeterColumnDef> DefaultDpsColumnDefs()
        => BuildLegacyColumnDefs(AvailableDpsColumns, new HashSet<string>
        {
            "icon", "name", "encdps", "mergedDamage", "damagePct", "crithitPct", "deaths"
        });

    public static List<MeterColumnDef> DefaultHpsColumnDefs()
        => BuildLegacyColumnDefs(AvailableHpsColumns, new HashSet<string>
        {
            "icon", "name", "enchps", "mergedHealed", "healedPct", "overHealPct", "deaths"
        });

    public static List<MeterColumnDef> DefaultDamageTakenColumnDefs()
        => BuildLegacyColumnDefs(LegacyDamageTakenOrder, null);

    public static readonly List<string> AvailableDpsColumns = new()
    {
        "icon", "name", "encdps", "rdps", "ndps", "damagePct", "mergedDamage",
        "hits", "directHitPct", "crithitPct", "critDirectHitPct", "maxhit", "interrupts", "deaths"
    };

    public static readonly List<string> AvailableHpsColumns = new()
    {
        "icon", "name", "enchps", "healedPct", "mergedHealed", "effHealed", "damageShield",
        "mergedOverHeal", "overHealPct", "dispels", "deaths"
    };

    private static readonly string[] LegacyDamageTakenOrder =
    {
        "icon", "name", "dtps", "dmgtaken", "deaths"
    };

    private static List<MeterColumnDef> BuildLegacyColumnDefs(IEnumerable<string> order, HashSet<string>? enabled)
    {
        var defs = new List<MeterColumnDef>();
        foreach (var id in order)
        {
            if (enabled != null && !enabled.Contains(id)) continue;
            defs.Add(CreateLegacyColumnDef(id));
        }
        return defs;
    }

    public static MeterColumnDef CreateLegacyColumnDef(string columnId)
    {
        return new MeterColumnDef
        {
            Header = columnId == "icon" ? "Job" : GetColumnDisplayName(columnId),
            Template = "{" + columnId + "}",
            Width = LegacyColumnWidth(columnId),
            RightAlign = false,
        };
    }

    public static float LegacyColumnWidth(string columnId) =>
        columnId switch
        {
            "icon" => 25f,
            "name" => 0f,
            "encdps" => 60f,
            "rdps" => 60f,
            "rdpsD" => 60f,
            "ndps" => 60f,
            "adps" => 60f,
            "damagePct" => 50f,
            "mergedDamage" => 70f,
            "hits" => 55f,
            "directHitPct" => 50f,
            "crithitPct" => 50f,
            "critDirectHitPct" => 55f,
            "maxhit" => 70f,
            "deaths" => 55f,
            "dtps" => 60f,
            "dmgtaken" => 70f,
            "interrupts" => 55f,
            "dispels" => 55f,
            _ => 60f,
        };

    public string DpsSortColumn { get; set; } = "encdps";  // Default sort by DPS (codebase uses "encdps" not "dps")
    public string HpsSortColumn { get; set; } = "enchps";   // Default sort by HPS

    // Connection settings
    public string ConnectionMode { get; set; } = "ipc";  // "ipc" or "websocket"
    public string WebSocketHost { get; set; } = "127.0.0.1";
    public int WebSocketPort { get; set; } = 10501;         // ACT default
    public bool AutoReconnect { get; set; } = true;
    public bool SyncEncounterEnd { get; set; } = true;

    public int Version { get; set; } = 1;
    public bool IsVisible { get; set; } = true;
    public bool IsResizable { get; set; } = true;  // Allow window resizing (disabled when locked)
    public int AutoHideTime { get; set; } = 5;
    public bool AutoShowOnNewCombatData { get; set; } = true;
    public bool FilterUnknowns { get; set; } = true;
    public string WindowClippingMode { get; set; } = "Hide";  // "Hide" or "Full"
    public bool ReplaceYouWithPlayerName { get; set; } = true;

    // Section visibility settings
    public bool ShowDpsTable { get; set; } = true;
    public bool ShowHpsTable { get; set; } = true;

    // Display settings
    public bool ShowTooltips { get; set; } = true;
    public bool CaptureAbilityTimeline { get; set; } = true;
    public RenderMode RenderMode { get; set; }
    public NativeFontType NativeMeterFont { get; set; }

    /// <summary>
    /// When enabled, draws the live DPS/HPS text over the native party list.
    /// </summary>
    public bool PartyListMeterEnabled { get; set; } = false;

    /// <summary>
    /// When true, wipes the party list metric text while out of combat.
    /// </summary>
    public bool PartyListMeterOnlyInCombat { get; set; } = false;

    /// <summary>
    /// When true, overrides the configured text color with the job's role color during combat.
    /// </summary>
    public bool PartyListMeterColorByJob { get; set; } = false;

    // Settings memory for shared toggles between the main window and toggle menu.
    public List<string>? MeterToggleMemory { get; set; } = null;

    // Display mode
    public int LiveDpsUpdateRate { get; set; } = 10;  // Updates per second (0-20) 0 indicates Pause Updates

    // Visual customization settings
    public string ColorPalette { get; set; } = "job";           // "job", "element", "ocean", "sunset", "grayscale"
    public string IconSet { get; set; } = "glow";               // "job", "glow", "simple"
    public string TextOutlineStyle { get; set; } = "outline";   // "outline", "shadow", "none"
    public float BarOpacity { get; set; } = 0.85f;              // 0.0 - 1.0 (transparency of bars)
    public float WindowOpacity { get; set; } = 0.9f;            // 0.0 - 1.0 (transparency of window background)
    public float BarSpacing { get; set; } = 2.0f;               // Pixels between bars
    public float BarHeight { get; set; } = 20f;                 // Bar height in pixels (14-32)
    public float TableGap { get; set; } = 10f;                  // Gap between DPS and HPS tables in merged mode
    public float BarFontSize { get; set; } = 13f;               // Base font size for bar text
    // Display configuration
    public string NameDisplayMode { get; set; } = "full";       // "full", "initials", "firstname", "none"
    public bool ShowJobIcons { get; set; } = true;

    // Table row limits
    public int MaxDpsRows { get; set; } = 4;                  // Max rows for DPS (abilities) table (1-30)
    public int MaxHpsRows { get; set; } = 2;                  // Max rows for HPS table (1-30)
    public int MaxDamageTakenRows { get; set; } = 2;          // Max rows for Damage Taken table (1-30)

    // Per-target breakdown panel settings
    // Fraction of window width allocated to target list vs. spell breakdown
    public float BreakdownTargetSplitRatio { get; set; } = 0.8f;  // 0.0-1.0

    public bool HideLimitBreak { get; set; } = true;  // Filter Limit Break row in spell tables

    // Encounter blacklist. Empty by default.
    public List<BlacklistedAbilityEntry> BlacklistedAbilities { get; set; } = new();
    // Job visibility settings (remember which job groups to show per mode)
    public bool DpsShowTanks { get; set; } = true;
    public bool DpsShowHealers { get; set; } = true;
    public bool DpsShowDps { get; set; } = true;
    public bool HpsShowTanks { get; set; } = true;
    public bool HpsShowHealers { get; set; } = true;
    public bool HpsShowDps { get; set; } = true;

    // Decimal precision settings
    public int DpsDecimalPlaces { get; set; } = 1;      // DPS/HPS values (1-3)
    public int PercentDecimalPlaces { get; set; } = 1;  // Percentage values D%/H% (1-3)
    public bool AutoUnitConversion { get; set; } = true; // Auto-convert large values to K/M (1,000/1,000,000)

    // Encounter history settings
    public int MaxHistoryEntries { get; set; } = 50;    // In-memory ring buffer (source of truth for the session)
    public int MaxSavedHistoryEntries { get; set; } = 10;
    public int MaxTimelineHistoryEntries { get; set; } = 25;

    // Native window positions (persisted across sessions)
    public float NativeMeterPosX { get; set; } = -1f;  // -1 = default (center-right)
    public float NativeMeterPosY { get; set; } = -1f;
    public float NativeMeterWidth { get; set; } = 320f;
    public float NativeMeterHeight { get; set; } = 240f;
    public float NativeHpsPosX { get; set; } = -1f;
    public float NativeHpsPosY { get; set; } = -1f;
    public float NativeHpsWidth { get; set; } = 320f;
    public float NativeHpsHeight { get; set; } = 200f;
    public float NativeDtPosX { get; set; } = -1f;
    public float NativeDtPosY { get; set; } = -1f;
    public float NativeDtWidth { get; set; } = 320f;
    public float NativeDtHeight { get; set; } = 200f;

    public float PartyListMeterTextOffsetX { get; set; } = 100f;
    public float PartyListMeterTextOffsetY { get; set; } = 26f;
    public int PartyListMeterFontSize { get; set; } = 12;
    public System.Numerics.Vector4 PartyListMeterFixedColor { get; set; } = new(1f, 0.86f, 0.35f, 1f);

    /// <summary>
    /// String template for the PartyList meter overlay. Empty string leaves it blank.
    /// </summary>
    public string PartyListMeterTemplate { get; set; } = "";
}
