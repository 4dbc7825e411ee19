/*
 * Reads combatant lines tagged "03" and records each owned entity in the parsing context's shared
 * PetOwnership map, keyed by its entity id and holding its owner id and name. Lines with another
 * tag or fewer than seven fields are ignored, and any exception is swallowed, so a bad line never
 * stops parsing.
 */
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.LogLine;

public class Type03CombatantParser
{
    private readonly Configuration _config;
    private readonly Dalamud.Plugin.Services.IPluginLog _log;
    private readonly LogParsingContext _context;

    public Type03CombatantParser(
        Configuration config,
        Dalamud.Plugin.Services.IPluginLog log,
        LogParsingContext context)
    {
        _config = config;
        _log = log;
        _context = context;
    }

    public void Parse(string[] parts)
    {
        try
        {
            // Format: 03|timestamp|EntityId|Name|Job|Level|OwnerId|WorldId|...
            // Track pets/companions by OwnerId to exclude their damage from DPS
            if (parts[0] != "03" || parts.Length < 7) return;

            var entityId = parts[2];
            var entityName = parts[3];
            var job = parts[4];
            var ownerId = parts[6];

            // An owner id of "00" or "E0000000" counts as no owner, so only owned entities with a
            // nonzero job are stored. The indexer overwrites, so a repeated entity id keeps its
            // latest owner and name.
            if (ownerId != "00" && ownerId != "E0000000" && job != "0")
            {
                // Only track owned entities whose job field is not "0"
                _context.PetOwnership[entityId] = new PetInfo
                {
                    OwnerId = ownerId,
                    PetName = entityName
                };

                if (_config.DebugMode)
                {
                    _log.Info($"[PET] Tracked {entityName} ({entityId}) owned by {ownerId}, JobID={job}");
                }
            }
        }
        catch
        {
            // Silently skip parse errors
        }
    }
}
