using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.LogLine;

public class Type38_39HpParser
{
    private static readonly HashSet<string> ShieldAbilityIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "1D65",
        "BA",
        "12D",
        "12E",
        "767",
        "4B8",
        "753",
        "E42",
        "1CE",
    };

    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly LogParsingContext _context;

    public Type38_39HpParser(Configuration config, IPluginLog log, LogParsingContext context)
    {
        _config = config;
        _log = log;
        _context = context;
    }

    /// <summary>
    /// Parse HP/shield updates (types 37, 38 and 39) and track actor HP and shield changes.
    /// </summary>
    public void Parse(string[] parts)
    {
        try
        {
            string eventType = parts[0];
            string targetId = null;
            string targetName = null;
            long currentHp = 0;
            long maxHp = 0;
            int shieldPercent = 0;
            DateTime updateTime = DateTime.Now;

            if (eventType == "39" && parts.Length >= 10)
            {
                targetId = parts[2];
                targetName = parts[3];
                if (long.TryParse(parts[4], out var hp) &&
                    long.TryParse(parts[5], out var maxHpVal) &&
                    int.TryParse(parts[9], out var shield))
                {
                    currentHp = hp;
                    maxHp = maxHpVal;
                    shieldPercent = shield;
                }
            }
            else if (eventType == "37" && parts.Length >= 10)
            {
                targetId = parts[2];
                targetName = parts[3];
                if (long.TryParse(parts[5], out var hp) &&
                    long.TryParse(parts[6], out var maxHpVal) &&
                    int.TryParse(parts[9], out var shield))
                {
                    currentHp = hp;
                    maxHp = maxHpVal;
                    shieldPercent = shield;
                }
            }
            else if (eventType == "38" && parts.Length >= 10)
            {
                targetId = parts[2];
                targetName = parts[3];
                if (long.TryParse(parts[5], out var hp) &&
                    long.TryParse(parts[6], out var maxHpVal) &&
                    int.TryParse(parts[9], out var shield))
                {
                    currentHp = hp;
                    maxHp = maxHpVal;
                    shieldPercent = shield;
                }
            }

            if (targetId != null && maxHp > 0)
            {
                // Ensure ActorState exists
                if (!_context.ActorStateById.ContainsKey(targetId))
                    _context.ActorStateById[targetId] = new ActorState();

                _context.ActorStateById[targetId].CurrentHp = currentHp;
                _context.ActorStateById[targetId].MaxHp = maxHp;
                _context.ActorStateById[targetId].LastUpdate = updateTime;

                if (!string.IsNullOrEmpty(targetName))
                {
                    _context.ActorIdByName[targetName] = targetId;

                    if (_config.DebugMode && eventType == "39")
                    {
                        _log.Info($"[HP-TRACK] {targetName} ({targetId}): {currentHp}/{maxHp}, Shield%: {shieldPercent}");
                    }
                }

                HandleShieldDelta(targetId, targetName, maxHp, shieldPercent);
            }
        }
        catch (Exception ex)
        {
            if (_config.DebugMode)
            {
                _log.Error(ex, "Error parsing HP/Shield update");
            }
        }
    }

    /// <summary>
    /// Computes shield delta from HP/Shield% updates and attributes to recent ability.
    /// HP Update provides max HP; Shield % can be converted to actual HP shield.
    /// </summary>
    private void HandleShieldDelta(string actorId, string actorName, long maxHp, int currentShieldPct)
    {
        int previousShieldPct = 0;

        if (_context.LastShieldPercentByTarget.TryGetValue(actorId, out var last))
        {
            previousShieldPct = last.shieldPercent;
        }

        // Store current state
        _context.LastShieldPercentByTarget[actorId] = (maxHp, currentShieldPct);

        // Calculate delta (only care about increases)
        var deltaPct = currentShieldPct - previousShieldPct;
        if (deltaPct <= 0)
            return; // No new shield added

        // Convert percentage to HP (percentage is 0-100, need to calculate actual HP)
        var shieldHp = (long)Math.Round(maxHp * (deltaPct / 100.0));

        if (_config.DebugMode)
        {
            _log.Info($"[SHIELD-DELTA] {actorName}: Shield increased by {deltaPct}% ({shieldHp} HP)");
        }

        // Attribute this shield increase to a recent ability cast
        AttributeShieldToRecentCast(actorId, actorName, shieldHp);
    }

    /// <summary>
    /// Attributes a shield increase from HP/Shield% update to the most recent ability cast on this actor.
    /// Searches for recent casts targeting this actor.
    /// </summary>
    private void AttributeShieldToRecentCast(string targetId, string targetName, long shieldHp)
    {
        var now = DateTime.Now;
        var targetKey = !string.IsNullOrEmpty(targetName)
            ? _context.NamingHelper.GetCombatantKey(targetName)
            : targetId; // Fallback to ID if name not available

        // Find most recent cast on this target
        var matchingCast = _context.RecentCastsBySourceId.Values
            .SelectMany(casts => casts)
            .Where(c =>
            {
                // Must target this actor (by ID or name)
                if (c.TargetId != targetId &&
                    (_context.NamingHelper.GetCombatantKey(c.TargetName) != targetKey))
                    return false;

                // Must be recent (within last 2 seconds — abilities typically apply shields quickly)
                var castAge = (now - c.Time).TotalSeconds;
                if (castAge > 2.0)
                    return false;

                return true;
            })
            .OrderByDescending(c => c.Time)
            .FirstOrDefault();

        if (matchingCast == null)
        {
            if (_config.DebugMode)
            {
                _log.Info($"[SHIELD-ATTR] Could not find recent shield cast for {targetName} ({shieldHp} HP shield)");
            }
            return;
        }

        // Resolve source to pet owner key
        var sourceKey = _context.PetHelper.GetCombatantKeyForSource(matchingCast.SourceId, matchingCast.SourceName, _context.CurrentEncounter);

        // Record the shield
        _context.BreakdownService.AddShield(_context.CurrentEncounter, sourceKey, matchingCast.AbilityId, matchingCast.AbilityName, shieldHp);
        _context.BreakdownService.AddTargetShield(_context.CurrentEncounter, sourceKey, targetKey, matchingCast.AbilityId, matchingCast.AbilityName, shieldHp);

        if (_config.DebugMode)
        {
            _log.Info($"[SHIELD-ATTR] {matchingCast.SourceName}'s {matchingCast.AbilityName} → {shieldHp} HP shield on {targetName}");
        }
    }
}
