using RentaRia.Models;
using RentaRia.Models.Combat;
using RentaRia.Services.Breakdown;
using RentaRia.Utilities;
using Dalamud.Plugin.Services;

namespace RentaRia.Services.Attribution;

/// <summary>
/// Helper service for pet ownership and combatant key resolution
/// </summary>
public class PetHelper
{
    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly NamingHelper _namingHelper;
    private readonly BreakdownService _breakdownService;
    private readonly Dictionary<string, PetInfo> _petOwnership;
    private readonly Dictionary<string, string> _actorIdByName;
    private readonly Dictionary<string, List<PendingPetAction>> _pendingPetActions;

    public PetHelper(
        Configuration config,
        IPluginLog log,
        NamingHelper namingHelper,
        BreakdownService breakdownService,
        Dictionary<string, PetInfo> petOwnership,
        Dictionary<string, string> actorIdByName,
        Dictionary<string, List<PendingPetAction>> pendingPetActions)
    {
        _config = config;
        _log = log;
        _namingHelper = namingHelper;
        _breakdownService = breakdownService;
        _petOwnership = petOwnership;
        _actorIdByName = actorIdByName;
        _pendingPetActions = pendingPetActions;
    }

    /// <summary>
    /// Determines combatant key for a source, considering pet ownership and game pet registry
    /// Pets inherit their owner's combatant key (so "Living Shadow" and "Shadowbite" become unified with the owner)
    /// UNLESS the source has its own combatant entry in the encounter and is not a known pet
    /// </summary>
    /// <param name="sourceId">Actor ID of the source</param>
    /// <param name="sourceName">Actor name of the source</param>
    /// <param name="encounter">Current encounter for checking existing combatant entries (optional)</param>
    /// <returns>Combatant key (either unified owner key or source name key)</returns>
    public string GetCombatantKeyForSource(string sourceId, string sourceName, Encounter? encounter = null)
    {
        return GetCombatantKeyForSource(sourceId, sourceName, encounter, out _);
    }

    /// <summary>
    /// Determines combatant key and optional pet name for a source, with pet name returned via out parameter
    /// </summary>
    /// <param name="petName">Out: the pet's name if this was a pet action, null otherwise</param>
    public string GetCombatantKeyForSource(string sourceId, string sourceName, Encounter? encounter, out string? petName)
    {
        petName = null;

        // First, try to get owner name from pet tracking dictionary
        string? ownerName = null;
        if (_petOwnership.TryGetValue(sourceId, out var petInfo))
        {
            ownerName = GetActorNameById(petInfo.OwnerId);
        }

        // If not found in petOwnership dictionary, check GamePetRegistry
        if (ownerName == null)
        {
            ownerName = GamePetRegistry.GetOwnerName(sourceId);
        }

        // If still not found and not a tracked pet, use the source's own key
        if (ownerName == null && !_petOwnership.ContainsKey(sourceId))
        {
            return _namingHelper.GetCombatantKey(sourceName);
        }

        // If we have encounter context, check if this source has its own combatant entry,
        // including a "Name (Owner)" key.
        // e.g., Black Mage's Greater Bomb sleep buff should create a separate "Greater Bomb" entry
        if (encounter != null)
        {
            var sourceKey = _namingHelper.GetCombatantKey(sourceName);
            var hasOwnEntry = encounter.Combatants.ContainsKey(sourceKey)
                || encounter.Combatants.ContainsKey(sourceName + " (YOU)");
            if (!hasOwnEntry && ownerName != null)
            {
                hasOwnEntry = encounter.Combatants.ContainsKey(sourceName + " (" + ownerName + ")");
            }

            if (hasOwnEntry)
            {
                // Don't attribute to owner unless we're CERTAIN this is a pet
                // Check: has "Pet" in name OR is known pet name
                var isPet = Combatant.IsPetName(sourceName) || GamePetRegistry.IsKnownPetName(sourceName);

                if (!isPet)
                {
                    // This is NOT a pet - it's a regular combatant with own entry (e.g., Greater Bomb buff)
                    if (_config.DebugMode)
                    {
                        _log.Info($"[KEYS] Pet '{sourceName}' has own combatant entry - treating as separate combatant");
                    }
                    return sourceKey;
                }
            }
        }

        // Treat as pet and unify with owner
        if (ownerName != null)
        {
            if (_config.DebugMode)
            {
                _log.Info($"[KEYS] Pet '{sourceName}' attributed to owner '{ownerName}'");
            }
            petName = sourceName;
            return _namingHelper.GetCombatantKey(ownerName);
        }

        // Not a pet or couldn't resolve owner - use source name
        return _namingHelper.GetCombatantKey(sourceName);
    }

    /// <summary>
    /// Resolves pet ownership for breakdown tracking
    /// Returns owner name (attributed key) and pet name (for breakdown display)
    /// </summary>
    public (string ownerKey, string? petName) ResolvePetOwnership(string sourceId, string sourceName)
    {
        if (_petOwnership.TryGetValue(sourceId, out var petInfo))
        {
            // This IS a pet - return owner name for attribution, pet name for breakdown
            return (_namingHelper.GetCombatantKey(GetActorNameById(petInfo.OwnerId) ?? ""), petInfo.PetName);
        }

        // Not a pet - return source name and no pet name
        return (_namingHelper.GetCombatantKey(sourceName), null);
    }

    /// <summary>
    /// Gets actor name by actor ID from the actor mapping
    /// </summary>
    public string? GetActorNameById(string actorId)
    {
        return _actorIdByName.FirstOrDefault(kvp => kvp.Value == actorId).Key;
    }

    /// <summary>
    /// Flushes pending pet actions after owner and pet are established
    /// </summary>
    public void FlushPendingPetActions(Encounter? encounter)
    {
        if (_pendingPetActions.Count == 0)
            return;

        // Flush by owner ID directly (actions are keyed by owner ID)
        var ownerIdsToRemove = new List<string>();

        foreach (var kvp in _pendingPetActions)
        {
            var ownerId = kvp.Key;
            var actions = kvp.Value;

            // Resolve owner ID to name
            var ownerName = GetActorNameById(ownerId);
            if (ownerName == null)
            {
                // Owner still not resolved, leave actions buffered
                if (_config.DebugMode)
                {
                    _log.Info($"[Breakdown] Owner ID {ownerId} still not resolved, keeping {actions.Count} actions buffered");
                }
                continue;
            }
            var ownerKey = _namingHelper.GetCombatantKey(ownerName);

            if (_config.DebugMode)
            {
                _log.Info($"[KEYS] FLUSHING {actions.Count} pending actions for owner '{ownerKey}' (ID: {ownerId})");
            }

            foreach (var pending in actions)
            {
                if (pending.Damage > 0)
                {
                    _breakdownService.AddDamage(
                        encounter,
                        ownerKey,
                        pending.PetName,  // pet name as ability for breakdown
                        pending.PetName,  // pet name as source
                        pending.Damage,
                        pending.IsCrit,
                        pending.IsDirectHit);

                    if (_config.DebugMode)
                    {
                        _log.Info($"[KEYS]   → Flushed: Pet '{pending.PetName}' damage {pending.Damage} (Crit: {pending.IsCrit}, DH: {pending.IsDirectHit}) added to owner '{ownerKey}'");
                    }
                }
            }

            // Mark owner ID for removal after flush
            ownerIdsToRemove.Add(ownerId);
        }

        // Remove flushed actions
        foreach (var ownerId in ownerIdsToRemove)
        {
            _pendingPetActions.Remove(ownerId);
        }
    }
}
