using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using RentaRia.Helpers;
using RentaRia.Meters;
using RentaRia.Models;
using RentaRia.Tags;

namespace RentaRia.Windows;

// ============================================================================
// IMGUI DRAWING - header, history picker and the meter tables, drawn only in
// ImGui render mode (NativeMeterWindow renders the same view models).
// ============================================================================
public partial class MainWindow
{
    private static readonly Vector2[] OutlineOffsets = { new(-1, -1), new(1, -1), new(-1, 1), new(1, 1) };
    private static readonly Vector2[] ShadowOffsets = { new(1, 1) };

    private readonly Dictionary<string, bool> _iconExists = new(StringComparer.OrdinalIgnoreCase);
    private int _iconCacheConfigVersion = -1;

    public override void Draw()
    {
        if (Math.Abs(_config.BarFontSize - 13f) > 0.01f)
            ImGui.SetWindowFontScale(Math.Clamp(_config.BarFontSize, 6f, 40f) / 13f);

        Refresh();
        DrawHeader();

        var first = true;
        if (_config.ShowDpsTable)
            DrawTable(_viewModels[(int)MeterTableKind.Dps], ref first);
        if (_config.ShowHpsTable)
            DrawTable(_viewModels[(int)MeterTableKind.Hps], ref first);
        if (_config.ShowDamageTakenTable)
            DrawTable(_viewModels[(int)MeterTableKind.DamageTaken], ref first);
    }

    private void DrawHeader()
    {
        var encounter = _displayed;
        var title = encounter == null
            ? "RentaRia"
            : string.IsNullOrEmpty(encounter.ZoneName) ? encounter.Title : encounter.Title + " - " + encounter.ZoneName;
        var line = title + " | " + (encounter?.Duration ?? "00:00") + " | " + (_connected ? "Connected" : "Disconnected");
        if (_config.ShowGroupDpsInHeader && encounter != null)
        {
            line += " | " + TagFormatting.FormatScaled(encounter.EncounterDps, _config.DpsDecimalPlaces,
                _config.AutoUnitConversion) + " DPS";
        }
        ImGui.TextUnformatted(line);

        if (_config.DebugMode)
        {
            ImGui.TextUnformatted($"Debug: {(_pickedHistory != null && _config.ShowHistory ? "history" : "live")}, " +
                                  $"{encounter?.Combatants.Count ?? 0} combatants, view v{_viewModelVersion}");
        }

        if (_config.ShowHistory)
            DrawHistoryPicker();
    }

    private void DrawHistoryPicker()
    {
        IReadOnlyList<HistoricalEncounter> history;
        try
        {
            history = new List<HistoricalEncounter>(_combatDataService.History);
        }
        catch (InvalidOperationException)
        {
            return; // written by the network thread right now; next frame
        }

        var preview = _pickedHistory == null ? "Live" : HistoryLabel(_pickedHistory);
        if (!ImGui.BeginCombo("History##RentaRiaHistory", preview))
            return;

        if (ImGui.Selectable("Live", _pickedHistory == null))
            _pickedHistory = null;
        foreach (var entry in history)
        {
            if (ImGui.Selectable(HistoryLabel(entry) + "##" + entry.CombatKey, ReferenceEquals(entry, _pickedHistory)))
                _pickedHistory = entry;
        }
        ImGui.EndCombo();
    }

    private static string HistoryLabel(HistoricalEncounter entry)
    {
        var data = entry.EncounterData;
        return entry.IsOverall
            ? $"{data.Title} - {entry.ZoneName} ({entry.EncounterCount})"
            : $"{data.Title} ({data.Duration})";
    }

    private void DrawTable(MeterViewModel vm, ref bool first)
    {
        if (vm.Columns.Count == 0)
            return;
        if (!first)
            ImGui.Dummy(new Vector2(0, _config.TableGap));
        first = false;

        var tableLeft = ImGui.GetCursorScreenPos().X;
        var tableWidth = ImGui.GetContentRegionAvail().X;
        // NoClip lets the row's bar, drawn from the first cell, span every column.
        if (!ImGui.BeginTable("##RentaRiaMeter" + vm.Kind, vm.Columns.Count, ImGuiTableFlags.NoClip))
            return;

        foreach (var column in vm.Columns)
        {
            var width = column.Def.Width;
            ImGui.TableSetupColumn(column.Def.Header + "##" + vm.Kind,
                width > 0 ? ImGuiTableColumnFlags.WidthFixed : ImGuiTableColumnFlags.WidthStretch, width);
        }
        ImGui.TableHeadersRow();

        for (var r = 0; r < vm.Rows.Count; r++)
        {
            var row = vm.Rows[r];
            ImGui.TableNextRow(ImGuiTableRowFlags.None, _config.BarHeight + _config.BarSpacing);
            ImGui.TableNextColumn();

            var rowMin = new Vector2(tableLeft, ImGui.GetCursorScreenPos().Y);
            var rowSize = new Vector2(tableWidth, _config.BarHeight);
            var drawn = false;
            DrawHelper.DrawInWindow("RentaRiaBar" + vm.Kind + r, rowMin, rowSize, _clipRectsHelper, _config, drawList =>
            {
                drawn = true;
                DrawBar(drawList, row, rowMin, rowSize);
            });
            // A row hidden by window clipping shows no cells either.
            if (!drawn)
                continue;

            for (var c = 0; c < vm.Columns.Count; c++)
            {
                if (c > 0)
                    ImGui.TableNextColumn();
                DrawCell(vm, row, c, "RentaRiaCell" + vm.Kind + r + "_" + c);
            }
        }

        ImGui.EndTable();
    }

    private void DrawBar(ImDrawListPtr drawList, MeterRowViewModel row, Vector2 min, Vector2 size)
    {
        var width = size.X * row.BarFraction;
        if (width <= 0.5f)
            return;

        var color = row.BarColor;
        color.W = _config.BarOpacity;
        MeterBarPalette.Gradient(in color, out var dark, out var light);
        var max = min + new Vector2(width, size.Y);
        var top = ImGui.GetColorU32(light);
        var bottom = ImGui.GetColorU32(dark);
        drawList.AddRectFilledMultiColor(min, max, top, top, bottom, bottom);

        var shieldWidth = width * row.ShieldFraction;
        if (shieldWidth > 0.5f)
        {
            drawList.AddRectFilled(new Vector2(max.X - shieldWidth, min.Y), max,
                ImGui.GetColorU32(new Vector4(0.5f, 0.9f, 1f, _config.BarOpacity)));
        }
    }

    /// <summary>
    /// One cell: an invisible button takes the click and the hover; the icon or the text is drawn on the
    /// window's draw list, so window clipping hides or clips it like the bar.
    /// </summary>
    private void DrawCell(MeterViewModel vm, MeterRowViewModel row, int index, string id)
    {
        var column = vm.Columns[index];
        var text = column.Kind == MeterCellKind.Icon || index >= row.CellTexts.Length ? "" : row.CellTexts[index];
        var pos = ImGui.GetCursorScreenPos();
        var size = new Vector2(MathF.Max(1f, ImGui.GetContentRegionAvail().X), _config.BarHeight);
        // "###" keeps the id stable while the value in the label changes.
        var clicked = ImGui.InvisibleButton(text + "###" + id, size);
        var hovered = ImGui.IsItemHovered();

        DrawHelper.DrawInWindow(id, pos, size, _clipRectsHelper, _config, drawList =>
        {
            if (column.Kind == MeterCellKind.Icon)
                DrawIcon(drawList, row, pos);
            else
                DrawText(drawList, column, index < row.CellRuns.Length ? row.CellRuns[index] : default, text, pos, size);
        });

        if (clicked)
            HandleCellClick(vm.Kind, row, column.Click);
        else if (hovered && _config.ShowTooltips && column.RdpsTooltip)
            ImGui.SetTooltip(RdpsTooltip(row.Combatant));
    }

    /// <summary>The job icon, when ShowJobIcons is on and the icon set has a file for the job.</summary>
    private void DrawIcon(ImDrawListPtr drawList, MeterRowViewModel row, Vector2 pos)
    {
        if (!_config.ShowJobIcons || row.JobKey.Length == 0)
            return;
        var path = Path.Combine(IconDirectory, row.JobKey + ".png");
        if (!IconExists(path) || _textureProvider.GetFromFile(path).GetWrapOrDefault() is not { } icon)
            return;

        var size = MathF.Max(1f, MathF.Min(_config.BarHeight - 2f, 20f));
        var min = pos + new Vector2(2f, (_config.BarHeight - size) / 2f);
        drawList.AddImage(icon.Handle, min, min + new Vector2(size, size));
    }

    /// <summary>The cell text, centered vertically, right-aligned when the column says so; colored runs side by side.</summary>
    private void DrawText(ImDrawListPtr drawList, MeterColumnViewModel column, TagRunList runs, string text, Vector2 pos, Vector2 size)
    {
        var textSize = ImGui.CalcTextSize(text);
        var x = pos.X + 2f;
        if (column.Def.RightAlign && column.Kind == MeterCellKind.Value)
            x = MathF.Max(x, pos.X + size.X - textSize.X - 2f);
        var y = pos.Y + MathF.Max(0f, (size.Y - textSize.Y) / 2f);
        var white = ImGui.GetColorU32(ImGuiCol.Text);

        if (!runs.HasRuns)
        {
            DrawOutlinedText(drawList, new Vector2(x, y), text, white);
            return;
        }
        for (var i = 0; i < runs.Count; i++)
        {
            var run = runs.Runs![i];
            DrawOutlinedText(drawList, new Vector2(x, y), run.Text,
                run.Color == TagColors.None ? white : TagColors.ToImGuiU32(run.Color));
            x += ImGui.CalcTextSize(run.Text).X;
        }
    }

    /// <summary>TextOutlineStyle: "outline" draws the text dark around it, "shadow" below-right, "none" neither.</summary>
    private void DrawOutlinedText(ImDrawListPtr drawList, Vector2 pos, string text, uint color)
    {
        if (text.Length == 0)
            return;
        var offsets = _config.TextOutlineStyle switch
        {
            "outline" => OutlineOffsets,
            "shadow" => ShadowOffsets,
            _ => Array.Empty<Vector2>(),
        };
        var dark = ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.85f));
        foreach (var offset in offsets)
            drawList.AddText(pos + offset, dark, text);
        drawList.AddText(pos, color, text);
    }

    private string RdpsTooltip(Combatant combatant)
    {
        var decimals = _config.DpsDecimalPlaces;
        var auto = _config.AutoUnitConversion;
        var text = $"rDPS: {TagFormatting.FormatScaled(GetLiveRDps(combatant), decimals, auto)}\n" +
                   $"nDPS: {TagFormatting.FormatScaled(GetLiveNDps(combatant), decimals, auto)}\n" +
                   $"aDPS: {TagFormatting.FormatScaled(combatant.aDPS, decimals, auto)}";
        if (_config.DebugRdps)
        {
            text += $"\nRaid damage: {TagFormatting.FormatScaled(combatant.TotalRaidDamage, decimals, auto)}" +
                    $"\nNeutral damage: {TagFormatting.FormatScaled(combatant.TotalNeutralDamage, decimals, auto)}";
        }
        return text;
    }

    private bool IconExists(string path)
    {
        if (_iconCacheConfigVersion != _plugin.ConfigurationVersion)
        {
            _iconCacheConfigVersion = _plugin.ConfigurationVersion;
            _iconExists.Clear();
        }
        if (!_iconExists.TryGetValue(path, out var exists))
            _iconExists[path] = exists = File.Exists(path);
        return exists;
    }
}
