using System;
using System.Collections.Generic;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using RentaRia.Services.Snapshot;

namespace RentaRia.Services.Memory;

/// <summary>
/// Snapshots the statuses on the battle characters of the object table every framework tick,
/// keyed by upper-case 8-digit hex entity id (the id form of the log lines). The snapshot is
/// swapped in whole, so the log-parsing thread always reads a complete one. At the InCombat rising
/// edge it hands the snapshot to its <see cref="StatusIntervalReconciler"/>.
/// </summary>
public sealed class StatusSnapshotService : IDisposable
{
    /// <summary>One framework tick's view of the statuses; never changed after it is published.</summary>
    internal sealed class Snapshot
    {
        public DateTime TakenAt { get; init; }

        /// <summary>Combatant key ("YOU" for the local player) per entity id.</summary>
        public Dictionary<string, string> TargetKeys { get; } = new();

        public Dictionary<string, List<StatusSnapshotEntry>> Statuses { get; } = new();
    }

    private readonly IFramework _framework;
    private readonly IObjectTable _objectTable;
    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private StatusIntervalReconciler? _reconciler;
    private volatile Snapshot? _snapshot;
    private bool _wasInCombat;

    public StatusSnapshotService(IFramework framework, IObjectTable objectTable, Configuration config, IPluginLog log)
    {
        _framework = framework;
        _objectTable = objectTable;
        _config = config;
        _log = log;
        _framework.Update += OnFrameworkUpdate;
    }

    /// <summary>Time since the last snapshot; <see cref="TimeSpan.MaxValue"/> before the first.</summary>
    public TimeSpan SnapshotAge => _snapshot is { } snapshot ? DateTime.Now - snapshot.TakenAt : TimeSpan.MaxValue;

    public void SetReconciler(StatusIntervalReconciler reconciler)
    {
        _reconciler = reconciler;
    }

    /// <summary>The statuses the last snapshot saw on the character with this upper-case hex entity id.</summary>
    public bool TryGetStatusesOn(string entityIdHex, out IEnumerable<StatusSnapshotEntry> statuses)
    {
        if (_snapshot is { } snapshot && snapshot.Statuses.TryGetValue(entityIdHex, out var list))
        {
            statuses = list;
            return true;
        }

        statuses = Array.Empty<StatusSnapshotEntry>();
        return false;
    }

    private void OnFrameworkUpdate(IFramework framework)
    {
        var snapshot = TakeSnapshot();
        _snapshot = snapshot;

        var reconciler = _reconciler;
        if (reconciler == null)
            return;

        // At the InCombat rising edge the reconciler opens intervals for the statuses already up.
        var inCombat = reconciler.IsInCombat;
        if (inCombat && !_wasInCombat)
        {
            if (_config.DebugMode)
                _log.Info($"[STATUS-SNAPSHOT] Combat start: {snapshot.Statuses.Count} characters in the snapshot");
            reconciler.OnCombatStart(snapshot);
        }
        _wasInCombat = inCombat;

        reconciler.Reconcile(snapshot);
    }

    private Snapshot TakeSnapshot()
    {
        var localPlayerId = _objectTable.LocalPlayer?.EntityId;

        var objectsById = new Dictionary<uint, IGameObject>();
        foreach (var obj in _objectTable)
            objectsById.TryAdd(obj.EntityId, obj);

        var snapshot = new Snapshot { TakenAt = DateTime.Now };
        foreach (var obj in objectsById.Values)
        {
            if (obj is not IBattleChara chara)
                continue;

            var entries = new List<StatusSnapshotEntry>();
            foreach (var status in chara.StatusList)
            {
                // Empty status slots carry id 0.
                if (status.StatusId == 0)
                    continue;

                objectsById.TryGetValue(status.SourceId, out var source);
                entries.Add(new StatusSnapshotEntry(
                    status.StatusId.ToString("X4"),
                    status.Param,
                    source == null ? "" : CombatantKey(source, localPlayerId),
                    source?.ObjectKind == ObjectKind.Player));
            }

            var id = chara.EntityId.ToString("X8");
            snapshot.TargetKeys[id] = CombatantKey(chara, localPlayerId);
            snapshot.Statuses[id] = entries;
        }

        return snapshot;
    }

    // The NamingHelper key convention: the local player is "YOU", everyone else goes by name.
    private static string CombatantKey(IGameObject obj, uint? localPlayerId)
    {
        return obj.EntityId == localPlayerId ? "YOU" : obj.Name.TextValue;
    }

    public void Dispose()
    {
        _framework.Update -= OnFrameworkUpdate;
    }
}
