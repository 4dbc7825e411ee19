using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using RentaRia.Services.Blacklist;
using RentaRia.Tags;

namespace RentaRia.Windows;

/// <summary>
/// Settings window: edits the configuration that nothing else writes, saves each change and
/// calls back into the plugin where a setting needs it.
/// </summary>
public class ConfigWindow : Window, IDisposable
{
    private static readonly string[] ConnectionModes = { "ipc", "websocket" };
    private static readonly string[] BoldModes = { "Auto", "On", "Off" };
    private static readonly string[] ClippingModes = { "Hide", "Full" };
    private static readonly string[] NameDisplayModes = { "full", "initials", "firstname", "none" };
    private static readonly string[] ColorPalettes = { "job", "element", "ocean", "sunset", "grayscale" };
    private static readonly string[] IconSets = { "job", "glow", "simple" };
    private static readonly string[] TextOutlineStyles = { "outline", "shadow", "none" };
    private static readonly string[] RenderModes = Enum.GetNames<RenderMode>();
    private static readonly string[] NativeFonts = Enum.GetNames<NativeFontType>();
    private static readonly string[] DamageTakenColumnIds =
        Configuration.DefaultDamageTakenColumnDefs().Select(d => d.Template.Trim('{', '}')).ToArray();

    private readonly Plugin _plugin;
    private readonly Configuration _config;

    public ConfigWindow(Plugin plugin) : base("RentaRia Settings")
    {
        _plugin = plugin;
        _config = plugin.Configuration;
        Size = new Vector2(620, 640);
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    public AbilityBlacklistService BlacklistService { get; set; } = null!;

    public override void Draw()
    {
        if (!ImGui.BeginTabBar("##settings"))
            return;
        DrawTab("Connection", DrawConnection);
        DrawTab("Display", DrawDisplay);
        DrawTab("Columns", DrawColumns);
        DrawTab("Data", DrawData);
        DrawTab("Blacklist", DrawBlacklist);
        ImGui.EndTabBar();
    }

    public void Dispose()
    {
    }

    private static void DrawTab(string label, Action draw)
    {
        if (!ImGui.BeginTabItem(label))
            return;
        draw();
        ImGui.EndTabItem();
    }

    private void DrawConnection()
    {
        var c = _config;
        var reconnect = Combo("Connection mode", c.ConnectionMode, ConnectionModes, v => c.ConnectionMode = v);

        var host = c.WebSocketHost;
        if (ImGui.InputText("WebSocket host", ref host, 256, ImGuiInputTextFlags.EnterReturnsTrue))
        {
            c.WebSocketHost = host.Trim();
            Save();
            reconnect = true;
        }

        var port = c.WebSocketPort;
        if (ImGui.InputInt("WebSocket port", ref port, 1, 100, ImGuiInputTextFlags.EnterReturnsTrue))
        {
            c.WebSocketPort = Math.Clamp(port, 1, 65535);
            Save();
            reconnect = true;
        }

        Checkbox("Auto reconnect", c.AutoReconnect, v => c.AutoReconnect = v);
        // The log-line subscription is decided at connect time.
        reconnect |= Checkbox("Enable spell breakdown", c.EnableSpellBreakdown, v => c.EnableSpellBreakdown = v);
        if (reconnect)
            _plugin.ReconnectWebSocket();

        ImGui.TextUnformatted("IINACT IPC: " + (_plugin.IsIinactIpcAvailable() ? "available" : "not available"));
    }

    private void DrawDisplay()
    {
        var c = _config;
        Heading("Rendering");
        var mode = (int)c.RenderMode;
        if (ImGui.Combo("Render mode", ref mode, RenderModes, RenderModes.Length))
            _plugin.SetRenderMode((RenderMode)mode);
        if (!_plugin.NativeAvailable)
            ImGui.TextDisabled("Native mode is unavailable: KamiToolKit failed to initialize.");

        var font = (int)c.NativeMeterFont;
        if (ImGui.Combo("Native meter font", ref font, NativeFonts, NativeFonts.Length))
        {
            c.NativeMeterFont = (NativeFontType)font;
            Save();
        }
        var bold = c.NativeBoldHeaderAndBars switch { null => 0, true => 1, false => 2 };
        if (ImGui.Combo("Bold header and bars", ref bold, BoldModes, BoldModes.Length))
        {
            c.NativeBoldHeaderAndBars = bold switch { 1 => true, 2 => false, _ => null };
            Save();
        }
        Checkbox("Bold table headers", c.NativeBoldTableHeaders, v => c.NativeBoldTableHeaders = v);
        if (SliderInt("Font size offset", c.FontSizeOffset, -5, 5, v => c.FontSizeOffset = v))
            _plugin.RebuildCustomFonts();

        Heading("Meter window");
        Checkbox("Lock window", c.IsLocked, v => c.IsLocked = v);
        Checkbox("Resizable window", c.IsResizable, v => c.IsResizable = v);
        Checkbox("Start hidden", c.StartHidden, v => c.StartHidden = v);
        Checkbox("Auto-hide out of combat", c.AutoHide, v => c.AutoHide = v);
        SliderInt("Auto-hide delay (s)", c.AutoHideTime, 1, 60, v => c.AutoHideTime = v);
        Checkbox("Show on new combat data", c.AutoShowOnNewCombatData, v => c.AutoShowOnNewCombatData = v);
        Checkbox("Detach HPS table", c.HpsDetached, v => c.HpsDetached = v);
        Checkbox("Detach damage taken table", c.DamageTakenDetached, v => c.DamageTakenDetached = v);
        Checkbox("Group DPS in header", c.ShowGroupDpsInHeader, v => c.ShowGroupDpsInHeader = v);
        Checkbox("Show history", c.ShowHistory, v => c.ShowHistory = v);
        Checkbox("Hide unknown combatants", c.FilterUnknowns, v => c.FilterUnknowns = v);
        Checkbox("Show tooltips", c.ShowTooltips, v => c.ShowTooltips = v);
        SliderInt("Live updates per second (0 pauses)", c.LiveDpsUpdateRate, 0, 20, v => c.LiveDpsUpdateRate = v);
        Checkbox("Hide names", c.HideNames, v => c.HideNames = v);
        Combo("Name display", c.NameDisplayMode, NameDisplayModes, v => c.NameDisplayMode = v);
        Checkbox("Show my name instead of YOU", c.ReplaceYouWithPlayerName, v => c.ReplaceYouWithPlayerName = v);

        Heading("Bars");
        Combo("Color palette", c.ColorPalette, ColorPalettes, v => c.ColorPalette = v);
        Combo("Icon set", c.IconSet, IconSets, v => c.IconSet = v);
        Combo("Text outline", c.TextOutlineStyle, TextOutlineStyles, v => c.TextOutlineStyle = v);
        Checkbox("Show job icons", c.ShowJobIcons, v => c.ShowJobIcons = v);
        SliderFloat("Bar opacity", c.BarOpacity, 0f, 1f, v => c.BarOpacity = v);
        SliderFloat("Window opacity", c.WindowOpacity, 0f, 1f, v => c.WindowOpacity = v);
        SliderFloat("Bar spacing", c.BarSpacing, 0f, 10f, v => c.BarSpacing = v);
        SliderFloat("Bar height", c.BarHeight, 14f, 32f, v => c.BarHeight = v);
        SliderFloat("Table gap", c.TableGap, 0f, 40f, v => c.TableGap = v);
        SliderFloat("Bar font size", c.BarFontSize, 8f, 24f, v => c.BarFontSize = v);
        SliderInt("Max DPS rows", c.MaxDpsRows, 1, 30, v => c.MaxDpsRows = v);
        SliderInt("Max HPS rows", c.MaxHpsRows, 1, 30, v => c.MaxHpsRows = v);
        SliderInt("Max damage taken rows", c.MaxDamageTakenRows, 1, 30, v => c.MaxDamageTakenRows = v);
        SliderFloat("Breakdown target list width", c.BreakdownTargetSplitRatio, 0.1f, 0.9f, v => c.BreakdownTargetSplitRatio = v);

        Heading("Game windows");
        Checkbox("Window clipping", c.WindowClippingEnabled, v => c.WindowClippingEnabled = v);
        Combo("Clipping mode", c.WindowClippingMode, ClippingModes, v => c.WindowClippingMode = v);

        Heading("Party list");
        var partyList = Checkbox("Party list meter", c.PartyListMeterEnabled, v => c.PartyListMeterEnabled = v);
        partyList |= Checkbox("Party list only in combat", c.PartyListMeterOnlyInCombat, v => c.PartyListMeterOnlyInCombat = v);
        partyList |= Checkbox("Party list color by job", c.PartyListMeterColorByJob, v => c.PartyListMeterColorByJob = v);
        var color = c.PartyListMeterFixedColor;
        if (ImGui.ColorEdit4("Party list text color", ref color))
        {
            c.PartyListMeterFixedColor = color;
            Save();
            partyList = true;
        }
        partyList |= SliderFloat("Party list offset X", c.PartyListMeterTextOffsetX, -300f, 300f, v => c.PartyListMeterTextOffsetX = v);
        partyList |= SliderFloat("Party list offset Y", c.PartyListMeterTextOffsetY, -100f, 100f, v => c.PartyListMeterTextOffsetY = v);
        partyList |= SliderInt("Party list font size", c.PartyListMeterFontSize, 6, 32, v => c.PartyListMeterFontSize = v);
        var template = c.PartyListMeterTemplate;
        if (ImGui.InputText("Party list template", ref template, 256, ImGuiInputTextFlags.EnterReturnsTrue))
        {
            c.PartyListMeterTemplate = template;
            Save();
            partyList = true;
        }
        if (partyList)
            _plugin.ApplyPartyListMeterConfig("settings");
    }

    private void DrawColumns()
    {
        var c = _config;
        DrawColumnList("DPS", c.DpsColumns!, Configuration.AvailableDpsColumns, Configuration.DefaultDpsColumnDefs);
        DrawColumnList("HPS", c.HpsColumns!, Configuration.AvailableHpsColumns, Configuration.DefaultHpsColumnDefs);
        DrawColumnList("Damage taken", c.DamageTakenColumns!, DamageTakenColumnIds, Configuration.DefaultDamageTakenColumnDefs);

        Heading("Sorting");
        var dpsSort = Configuration.AvailableDpsColumns.Where(id => id != "icon").ToArray();
        Combo("DPS sort column", c.DpsSortColumn, dpsSort, v => c.DpsSortColumn = v, dpsSort.Select(Configuration.GetColumnDisplayName).ToArray());
        var hpsSort = Configuration.AvailableHpsColumns.Where(id => id != "icon").ToArray();
        Combo("HPS sort column", c.HpsSortColumn, hpsSort, v => c.HpsSortColumn = v, hpsSort.Select(Configuration.GetColumnDisplayName).ToArray());

        Heading("Decimals");
        SliderInt("DPS and HPS decimals", c.DpsDecimalPlaces, 1, 3, v => c.DpsDecimalPlaces = v);
        SliderInt("Damage decimals", c.DamageDecimalPlaces, 0, 2, v => c.DamageDecimalPlaces = v);
        SliderInt("Percent decimals", c.PercentDecimalPlaces, 1, 3, v => c.PercentDecimalPlaces = v);
        Checkbox("Shorten large values (K/M)", c.AutoUnitConversion, v => c.AutoUnitConversion = v);
    }

    private void DrawColumnList(string title, List<MeterColumnDef> columns, IReadOnlyList<string> ids, Func<List<MeterColumnDef>> defaults)
    {
        Heading(title + " table");
        var tag = title.Replace(" ", "");
        for (var i = 0; i < columns.Count; i++)
        {
            var def = columns[i];
            var id = $"##{tag}{i}";
            var header = def.Header;
            ImGui.SetNextItemWidth(90f);
            if (ImGui.InputText("Header" + id, ref header, 64))
            {
                def.Header = header;
                Save();
            }
            ImGui.SameLine();
            var template = def.Template;
            ImGui.SetNextItemWidth(150f);
            if (ImGui.InputText("Template" + id, ref template, 256))
            {
                def.Template = template;
                Save();
            }
            ImGui.SameLine();
            var width = def.Width;
            ImGui.SetNextItemWidth(60f);
            if (ImGui.InputFloat("Width" + id, ref width))
            {
                def.Width = Math.Max(0f, width);
                Save();
            }
            ImGui.SameLine();
            var rightAlign = def.RightAlign;
            if (ImGui.Checkbox("Right align" + id, ref rightAlign))
            {
                def.RightAlign = rightAlign;
                Save();
            }
            ImGui.SameLine();
            if (ImGui.Button($"Remove {def.Header}{id}"))
            {
                columns.RemoveAt(i);
                Save();
                break;
            }
        }

        var add = -1;
        var names = ids.Select(Configuration.GetColumnDisplayName).ToArray();
        if (ImGui.Combo($"Add {title} column", ref add, names, names.Length) && add >= 0)
        {
            columns.Add(Configuration.CreateLegacyColumnDef(ids[add]));
            Save();
        }
        if (ImGui.Button($"Reset {title} columns"))
        {
            columns.Clear();
            columns.AddRange(defaults());
            Save();
        }
    }

    private void DrawData()
    {
        var c = _config;
        Checkbox("Calculate rDPS, D% and H%", c.CalculateRaidDpsMetrics, v => c.CalculateRaidDpsMetrics = v);
        Checkbox("Estimate DoT and HoT ticks", c.EnableDotHotEstimation, v => c.EnableDotHotEstimation = v);
        Checkbox("Capture ability timeline", c.CaptureAbilityTimeline, v => c.CaptureAbilityTimeline = v);
        Checkbox("Hide Limit Break", c.HideLimitBreak, v => c.HideLimitBreak = v);
        Checkbox("Send /endenc when combat ends", c.SyncEncounterEnd, v => c.SyncEncounterEnd = v);
        Checkbox("Separate overall per zone visit", c.SeparateOverallPerZoneVisit, v => c.SeparateOverallPerZoneVisit = v);
        SliderInt("History entries", c.MaxHistoryEntries, 1, 200, v => c.MaxHistoryEntries = v);
        SliderInt("Saved history entries", c.MaxSavedHistoryEntries, 0, 100, v => c.MaxSavedHistoryEntries = v);
        SliderInt("History entries with timeline", c.MaxTimelineHistoryEntries, 0, 100, v => c.MaxTimelineHistoryEntries = v);
        Checkbox("Debug mode", c.DebugMode, v => c.DebugMode = v);
        Checkbox("rDPS debug", c.DebugRdps, v => c.DebugRdps = v);
    }

    private void DrawBlacklist()
    {
        // Entries is a live view of the configuration list: copy it before removing.
        var entries = BlacklistService.Entries.ToList();
        if (entries.Count == 0)
        {
            ImGui.TextUnformatted("No hidden abilities.");
            return;
        }
        foreach (var entry in entries)
        {
            if (ImGui.Button($"Remove {entry.AbilityName}##bl{entry.AbilityId}"))
                BlacklistService.Remove(entry.AbilityId);
            ImGui.SameLine();
            ImGui.TextUnformatted($"{entry.AbilityName} ({entry.AbilityId}), hidden from {entry.AddedFromCombatant}");
        }
    }

    private void Save() => _plugin.SaveConfiguration();

    private static void Heading(string text)
    {
        ImGui.Separator();
        ImGui.TextDisabled(text);
    }

    private bool Checkbox(string label, bool value, Action<bool> set)
    {
        if (!ImGui.Checkbox(label, ref value))
            return false;
        set(value);
        Save();
        return true;
    }

    private bool SliderInt(string label, int value, int min, int max, Action<int> set)
    {
        if (!ImGui.SliderInt(label, ref value, min, max))
            return false;
        set(Math.Clamp(value, min, max));
        Save();
        return true;
    }

    private bool SliderFloat(string label, float value, float min, float max, Action<float> set)
    {
        if (!ImGui.SliderFloat(label, ref value, min, max))
            return false;
        set(Math.Clamp(value, min, max));
        Save();
        return true;
    }

    private bool Combo(string label, string current, string[] values, Action<string> set, string[]? names = null)
    {
        var index = Array.IndexOf(values, current);
        if (!ImGui.Combo(label, ref index, names ?? values, values.Length) || index < 0 || values[index] == current)
            return false;
        set(values[index]);
        Save();
        return true;
    }
}
