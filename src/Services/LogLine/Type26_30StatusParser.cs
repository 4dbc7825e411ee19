using System;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;
using RentaRia.Data;

namespace RentaRia.Services.LogLine;

public class Type26_30StatusParser
{
    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly LogParsingContext _context;

    public Type26_30StatusParser(Configuration config, IPluginLog log, LogParsingContext context)
    {
        _config = config;
        _log = log;
        _context = context;
    }

    /// <summary>
    /// Parse status gain/loss events: 26 or 30
    /// </summary>
    public void Parse(string[] parts)
    {
        try
        {
            var eventType = parts[0];

            // Real ACT format (from logs):
            // 26 = status gain
            // [0] 26
            // [1] timestamp
            // [2] status_id (hex)
            // [3] status_name
            // [4] duration (stacks.duration format)
            // [5] source_id (where buff came from)
            // [6] source_name (actor who applied buff)
            // [7] target_id (who got the buff - ACTUAL TARGET)
            // [8] target_name

            // 30 = status loss (buff expired or removed)
            // [0] 30
            // [1] timestamp
            // [2] status_id (hex)
            // [3] status_name
            // [4] duration
            // [5] source_id
            // [6] source_name
            // [7] target_id
            // [8] target_name

            if (eventType == "26" && parts.Length >= 9)
            {
                // Status gain (buff applied)
                ProcessStatusGain(parts);
            }
            else if (eventType == "30" && parts.Length >= 9)
            {
                // Status loss (buff expired/removed)
                ProcessStatusLoss(parts);
            }
        }
        catch (Exception ex)
        {
            if (_config.DebugMode)
            {
                _log.Error(ex, "[26/30] Error processing status change");
            }
        }
    }

    private void ProcessStatusGain(string[] parts)
    {
        // 26 format:
        // [0] 26
        // [1] timestamp
        // [2] status_id (buff ID - what gave the buff)
        // [3] status_name (buff name - e.g., "Foe Requiem", "Battle High")
        // [4] duration (stacks.duration format)
        // [5] source_id (who applied the buff - actor ID)
        // [6] source_name (actor name who applied buff)
        // [7] target_id (who got the buff - ACTUAL TARGET)
        // [8] target_name (actor name or "YOU")

        // Normal tracking: Buffs applied to actor
        var statusId = parts[2].ToUpper();
        var statusName = parts[3];
        var sourceId = parts[5];
        var sourceName = parts[6];
        var targetId = parts[7];
        var targetName = parts[8];

        sourceName = _context.NamingHelper.GetCombatantKey(sourceName);
        targetName = _context.NamingHelper.GetCombatantKey(targetName);

        // Extract timestamp
        var appliedAt = DateTime.Now;
        if (DateTime.TryParse(parts[1], out var ts))
        {
            appliedAt = ts;
        }

        // Normalize status ID to uppercase hex with leading zeros
        if (statusId.Length < 4)
        {
            statusId = statusId.PadLeft(4, '0');
        }

        // Try to find which ability caused this buff
        // Look for recent ability casts by the source that could have caused this buff
        var abilityId = "";
        var abilityName = "";

        if (_context.RecentCastsBySourceId.TryGetValue(sourceId, out var recentCasts))
        {
            // Find casts named like the status within 1 second of buff gain
            var matchingCast = recentCasts
                .Where(c => (appliedAt - c.Time).TotalSeconds < 1.0)
                .Where(c => c.AbilityName.Equals(statusName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.Time)
                .FirstOrDefault();

            if (matchingCast != null)
            {
                abilityId = matchingCast.AbilityId;
                abilityName = matchingCast.AbilityName;
            }
        }

        // Track the active status so damage can query it
        var key = (statusId, targetId);
        _context.ActiveStatuses[key] = new ActiveStatus
        {
            StatusId = statusId,
            StatusName = statusName,
            SourceId = sourceId,
            SourceName = sourceName,
            TargetId = targetId,
            TargetName = targetName,
            AbilityId = abilityId,
            AbilityName = abilityName,
            AppliedAt = appliedAt
        };

        // Persist the interval into the encounter (thread-safe: this runs on worker thread, reads on main thread)
        var encounter = _context.CurrentEncounter;
        lock (_context.StatusIntervalsLock)
        {
            if (encounter.OpenStatusIntervals.TryGetValue(key, out var staleInterval))
            {
                staleInterval.RemovedAt = appliedAt;
                encounter.OpenStatusIntervals.Remove(key);
            }

            var interval = new StatusInterval
            {
                StatusIdHex = statusId,
                StatusName = statusName,
                SourceKey = sourceName,
                TargetId = targetId,
                TargetKey = targetName,
                AppliedAt = appliedAt
            };
            encounter.StatusIntervals.Add(interval);
            encounter.OpenStatusIntervals[key] = interval;
        }

        if (_config.DebugMode)
        {
            // Check if this is an external raid buff
            if (int.TryParse(statusId, System.Globalization.NumberStyles.HexNumber, null, out int statusIdInt))
            {
                var buffDef = BuffDatabase.GetByStatusId(statusIdInt);
                if (buffDef != null && buffDef.IsExternalRaidBuff)
                {
                    _log.Info($"[STATUS-RAID-BUFF] {sourceName} applied {statusName} ({statusId}/0x{statusIdInt:X}) to {targetName} at {appliedAt:HH:mm:ss.fff} - RAID BUFF!");
                }
                else
                {
                    _log.Info($"[STATUS] {sourceName} applied {statusName} ({statusId}) to {targetName}, ability: {abilityName} ({abilityId})");
                }
            }
            else
            {
                _log.Info($"[STATUS] {sourceName} applied {statusName} ({statusId}) to {targetName}, ability: {abilityName} ({abilityId})");
            }
        }
    }

    private void ProcessStatusLoss(string[] parts)
    {
        // Buff removed/expired from actor
        // Parse format same as gain:
        // [2] = status_id
        // [6] = source_name
        // [8] = target_name

        var statusId = parts[2].ToUpper();
        var targetId = parts[7];

        if (string.IsNullOrEmpty(targetId))
            return;

        // Normalize status ID to uppercase hex with leading zeros
        if (statusId.Length < 4)
        {
            statusId = statusId.PadLeft(4, '0');
        }

        // Extract timestamp
        var removedAt = DateTime.Now;
        if (DateTime.TryParse(parts[1], out var ts))
        {
            removedAt = ts;
        }

        // Mark the active status as removed (rather than deleting) so deferred DoT
        // snapshot recovery can still find it within a short grace window.
        var key = (statusId, targetId);
        if (_context.ActiveStatuses.TryGetValue(key, out var activeStatus))
        {
            activeStatus.RemovedAt = removedAt;
        }

        // Close the open interval for this status on this target.
        lock (_context.StatusIntervalsLock)
        {
            var encounter = _context.CurrentEncounter;
            if (encounter.OpenStatusIntervals.TryGetValue(key, out var interval))
            {
                interval.RemovedAt = removedAt;
                encounter.OpenStatusIntervals.Remove(key);
            }
        }

        // Clean up shield marker for this status on this target
        _context.CountedShields.Remove((statusId, targetId));
    }
}
