using System;
using System.Collections.Generic;
using System.Globalization;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.Memory;

/// <summary>
/// Fills the encounter's status intervals from the live status snapshot where the log is silent:
/// at combat start it opens a <see cref="StatusInterval.Synthesized"/> interval for every status
/// the snapshot shows that no 26 line opened (buffs applied before the pull), and closes those
/// intervals once the snapshot no longer shows them.
/// </summary>
public sealed class StatusIntervalReconciler
{
    private readonly LogParsingContext _context;
    private readonly ICondition _condition;
    private readonly IDataManager _dataManager;
    private readonly IPluginLog _log;
    private readonly Dictionary<uint, string> _statusNames = new();

    // Synthesized intervals not yet closed, under the key of Encounter.OpenStatusIntervals.
    private readonly Dictionary<(string StatusId, string TargetId), StatusInterval> _synthesized = new();

    public StatusIntervalReconciler(LogParsingContext context, StatusSnapshotService statusSnapshotService,
        ICondition condition, IDataManager dataManager, IPluginLog log)
    {
        _context = context;
        _condition = condition;
        _dataManager = dataManager;
        _log = log;
    }

    internal bool IsInCombat => _condition[ConditionFlag.InCombat];

    /// <summary>Opens a synthesized interval for each status in the snapshot that has no open interval.</summary>
    internal void OnCombatStart(StatusSnapshotService.Snapshot snapshot)
    {
        var opened = 0;
        lock (_context.StatusIntervalsLock)
        {
            var encounter = _context.CurrentEncounter;
            foreach (var (targetId, statuses) in snapshot.Statuses)
            {
                foreach (var status in statuses)
                {
                    var key = (status.StatusIdHex, targetId);
                    if (encounter.OpenStatusIntervals.ContainsKey(key) || _synthesized.ContainsKey(key))
                        continue;

                    var interval = new StatusInterval
                    {
                        StatusIdHex = status.StatusIdHex,
                        StatusName = GetStatusName(status.StatusIdHex),
                        SourceKey = status.SourceKey,
                        TargetId = targetId,
                        TargetKey = snapshot.TargetKeys[targetId],
                        AppliedAt = snapshot.TakenAt,
                        Synthesized = true
                    };
                    encounter.StatusIntervals.Add(interval);
                    encounter.OpenStatusIntervals[key] = interval;
                    _synthesized[key] = interval;
                    opened++;
                }
            }
        }

        if (opened > 0)
            _log.Info($"[STATUS-RECONCILE] Combat start: opened {opened} interval(s) for statuses applied before the pull");
    }

    /// <summary>
    /// Closes the synthesized intervals whose status the snapshot no longer shows. One that a 26 or
    /// 30 line has since replaced or closed is left to the log; one that an encounter reset dropped
    /// while its status is still up is put back into the encounter.
    /// </summary>
    internal void Reconcile(StatusSnapshotService.Snapshot snapshot)
    {
        if (_synthesized.Count == 0)
            return;

        lock (_context.StatusIntervalsLock)
        {
            var encounter = _context.CurrentEncounter;
            foreach (var (key, interval) in new List<KeyValuePair<(string StatusId, string TargetId), StatusInterval>>(_synthesized))
            {
                var isOpen = encounter.OpenStatusIntervals.TryGetValue(key, out var open);
                if (interval.RemovedAt.HasValue || (isOpen && !ReferenceEquals(open, interval)))
                {
                    _synthesized.Remove(key);
                }
                else if (!IsShown(snapshot, key))
                {
                    interval.RemovedAt = snapshot.TakenAt;
                    encounter.OpenStatusIntervals.Remove(key);
                    _synthesized.Remove(key);
                }
                else if (!isOpen)
                {
                    encounter.StatusIntervals.Add(interval);
                    encounter.OpenStatusIntervals[key] = interval;
                }
            }
        }
    }

    private static bool IsShown(StatusSnapshotService.Snapshot snapshot, (string StatusId, string TargetId) key)
    {
        if (!snapshot.Statuses.TryGetValue(key.TargetId, out var statuses))
            return false;

        foreach (var status in statuses)
        {
            if (status.StatusIdHex == key.StatusId)
                return true;
        }
        return false;
    }

    private string GetStatusName(string statusIdHex)
    {
        var id = uint.Parse(statusIdHex, NumberStyles.HexNumber);
        if (!_statusNames.TryGetValue(id, out var name))
        {
            var sheet = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.Status>();
            name = sheet != null && sheet.TryGetRow(id, out var row) ? row.Name.ExtractText() : "";
            if (string.IsNullOrEmpty(name))
                name = statusIdHex;
            _statusNames[id] = name;
        }
        return name;
    }
}
