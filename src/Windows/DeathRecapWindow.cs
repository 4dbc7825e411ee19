using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using RentaRia.Models;

namespace RentaRia.Windows;

/// <summary>
/// The deaths of one combatant of the encounter shown: time, killer, killing ability and the events
/// before each death. Opened from a deaths cell of either meter, so it is a window of its own.
/// </summary>
internal sealed class DeathRecapWindow : Window
{
    private readonly MainWindow _mainWindow;
    private Encounter? _encounter;
    private string _name = "";
    private List<DeathRecord> _deaths = new();

    public DeathRecapWindow(MainWindow mainWindow) : base("Death Recap##RentaRiaDeathRecap")
    {
        _mainWindow = mainWindow;
        Size = new Vector2(460, 300);
        SizeCondition = ImGuiCond.FirstUseEver;
        RespectCloseHotkey = false;
    }

    /// <summary>Shows the deaths of <paramref name="combatantKey"/> in <paramref name="encounter"/>.</summary>
    public void Show(Encounter encounter, string combatantKey, string displayName)
    {
        _encounter = encounter;
        _name = displayName;
        _deaths = encounter.Deaths.Where(d => d.TargetKey == combatantKey).OrderBy(d => d.Time).ToList();
        IsOpen = true;
    }

    public override void Draw()
    {
        if (_encounter == null)
            return;

        ImGui.TextUnformatted($"{_name} - {_deaths.Count} death{(_deaths.Count == 1 ? "" : "s")} ({_encounter.Title})");
        if (_deaths.Count == 0)
        {
            ImGui.TextUnformatted("No deaths recorded.");
            return;
        }

        for (var i = 0; i < _deaths.Count; i++)
        {
            var death = _deaths[i];
            ImGui.Separator();
            var killing = death.KillingAbilityName.Length > 0
                ? $"{death.KillingAbilityName} ({death.KillingAmount.ToString("N0", CultureInfo.InvariantCulture)})"
                : "unknown ability";
            ImGui.TextUnformatted($"[{FightTime(death.Time)}] Killed by {NameOf(death.KillerName)} - {killing}");

            if (death.Events.Count == 0 || !ImGui.BeginTable("##RentaRiaDeathEvents" + i, 5))
                continue;
            ImGui.TableSetupColumn("Time");
            ImGui.TableSetupColumn("Source");
            ImGui.TableSetupColumn("Ability");
            ImGui.TableSetupColumn("Amount");
            ImGui.TableSetupColumn("HP");
            ImGui.TableHeadersRow();
            foreach (var evt in death.Events.OrderBy(e => e.Time))
            {
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                ImGui.TextUnformatted((evt.Time - death.Time).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(NameOf(evt.SourceName));
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(evt.AbilityName);
                ImGui.TableNextColumn();
                var sign = evt.Kind == "damage" ? "-" : "+";
                var amount = sign + evt.Amount.ToString("N0", CultureInfo.InvariantCulture) + (evt.IsCrit ? "!" : "");
                ImGui.TextColored(evt.Kind == "damage" ? new Vector4(1f, 0.45f, 0.45f, 1f) : new Vector4(0.45f, 1f, 0.5f, 1f), amount);
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(evt.MaxHp > 0
                    ? $"{evt.HpBefore.ToString("N0", CultureInfo.InvariantCulture)}/{evt.MaxHp.ToString("N0", CultureInfo.InvariantCulture)}"
                    : "");
            }
            ImGui.EndTable();
        }
    }

    private string NameOf(string raw) => string.IsNullOrEmpty(raw) ? "unknown" : _mainWindow.FormatCombatantName(raw);

    /// <summary>Time since the encounter start, as m:ss.</summary>
    private string FightTime(DateTime time)
    {
        var offset = time - _encounter!.StartTime;
        if (offset < TimeSpan.Zero)
            offset = TimeSpan.Zero;
        return $"{(int)offset.TotalMinutes}:{offset.Seconds:00}";
    }
}
