using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.LogLine;

public class Type25DeathParser
{
    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly LogParsingContext _context;
    private const double RecapWindowSeconds = 30.0;

    public Type25DeathParser(Configuration config, IPluginLog log, LogParsingContext context)
    {
        _config = config;
        _log = log;
        _context = context;
    }

    /// <summary>
    /// Parse death event: 25|timestamp|targetId|targetName|flags|killerName|killingBlow
    /// </summary>
    public void Parse(string[] parts)
    {
        try
        {
            // Death event format from ACT (NetworkDeath parser):
            // 25|timestamp|targetId|targetName|flags|killerName|killingBlow

            if (parts.Length < 6)
                return;

            var targetId = parts[2];
            var targetName = parts[3];
            var killerName = parts[5];

            if (string.IsNullOrEmpty(targetName))
                return;

            // Add death to current encounter
            // IMPORTANT: Only add if there's a current encounter (ignore deaths between encounters)
            if (_context.CurrentEncounter == null)
                return;

            // Extract timestamp for death record
            var deathTime = DateTime.Now;
            if (DateTime.TryParse(parts[1], out var dt))
            {
                deathTime = dt;
            }

            // Normalize target name
            var targetKey = _context.NamingHelper.GetCombatantKey(targetName);

            // Capture rolling recap from the death recap buffer.
            // Take all events for this actor within the last 30 seconds before death.
            var recapCutoff = deathTime.AddSeconds(-RecapWindowSeconds);
            var events = _context.RecentEventsByActorId.TryGetValue(targetId, out var actorEvents)
                ? actorEvents
                    .Where(e => e.Time >= recapCutoff && e.Time <= deathTime)
                    .Select(e => new DeathRecapEvent
                    {
                        Time = e.Time,
                        Kind = e.Kind,
                        SourceName = e.SourceName,
                        AbilityName = e.AbilityName,
                        Amount = e.Amount,
                        IsCrit = e.IsCrit,
                        HpBefore = e.HpBefore,
                        MaxHp = e.MaxHp,
                    })
                    .ToList()
                : new List<DeathRecapEvent>();

            var deathRecord = new DeathRecord
            {
                TargetKey = targetKey,
                Time = deathTime,
                Events = events
            };

            // Find the killing blow: last damaging event in the recap
            var killingBlow = events.LastOrDefault(e => e.Kind == "damage");
            if (killingBlow != null)
            {
                deathRecord.KillerName = killingBlow.SourceName;
                deathRecord.KillingAbilityName = killingBlow.AbilityName;
                deathRecord.KillingAmount = killingBlow.Amount;
            }
            else
            {
                // Fallback: use parts[5] name if the recap holds no damage event
                deathRecord.KillerName = killerName;
            }

            _context.CurrentEncounter.Deaths.Add(deathRecord);
            _context.RecentEventsByActorId.Remove(targetId);

            if (_config.DebugMode)
            {
                _log.Info($"[DEATH] {targetName} died at {deathTime:HH:mm:ss}, killed by {deathRecord.KillerName} ({deathRecord.KillingAbilityName}, {deathRecord.KillingAmount})");
            }
        }
        catch (Exception ex)
        {
            if (_config.DebugMode)
            {
                _log.Error(ex, "[25] Error parsing death");
            }
        }
    }
}
