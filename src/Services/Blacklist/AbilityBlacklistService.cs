/*
 * Keeps the blacklist of ability IDs in the configuration's BlacklistedAbilities list and mirrors
 * it into two lookup tables: a set of IDs and a case-insensitive map from name to entry. The
 * lookups are rebuilt after every change. Add and Remove edit the configured list, rebuild the
 * lookups, call the supplied save delegate and raise OnBlacklistChanged, in that order, so
 * subscribers already see the updated lookups and saved state. The query methods read only the
 * lookups, never the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;

namespace RentaRia.Services.Blacklist;

// Mutable list of ability IDs (stable across name<->ID conversions) hidden from DPS aggregates.
public class AbilityBlacklistService : IDisposable
{
    private readonly Configuration _config;
    private readonly Action _saveConfiguration;
    private readonly IPluginLog _log;

    /// <summary>
    /// RebuildLookups replaces this set wholesale instead of editing it in place, and volatile lets
    /// readers on other threads pick up the new reference.
    /// </summary>
    private volatile HashSet<string> _blacklistedIds = new();
    /// <summary>
    /// When two entries share a name ignoring case, the first one in the configured list wins.
    /// </summary>
    private volatile Dictionary<string, BlacklistedAbilityEntry> _blacklistedByName = new(StringComparer.OrdinalIgnoreCase);

    public AbilityBlacklistService(Configuration config, Action saveConfiguration, IPluginLog log)
    {
        _config = config;
        _saveConfiguration = saveConfiguration;
        _log = log;
        // Both lookups start empty and are filled here from whatever entries the configuration
        // already holds.
        RebuildLookups();
    }

    public event Action? OnBlacklistChanged;

    /// <summary>
    /// This is a read-only view over the configured list, so it shows later Add and Remove calls
    /// without being fetched again.
    /// </summary>
    public IReadOnlyList<BlacklistedAbilityEntry> Entries => _config.BlacklistedAbilities.AsReadOnly();

    public int Count => _config.BlacklistedAbilities.Count;

    // Fast lookup: exact ID match.
    public bool IsBlacklistedById(string? abilityId) =>
        !string.IsNullOrEmpty(abilityId) && _blacklistedIds.Contains(abilityId);

    /// <summary>
    /// Names match case-insensitively and IDs ordinally: if "Fire" is stored with ID "A1", asking
    /// with "B2" or a null ID gives true, and asking with "A1" gives false.
    /// </summary>
    public bool IsBlacklistedByNameButDifferentId(string? abilityName, string? abilityId)
    {
        if (string.IsNullOrEmpty(abilityName)) return false;
        if (!_blacklistedByName.TryGetValue(abilityName, out var entry)) return false;
        return !string.Equals(entry.AbilityId, abilityId, StringComparison.Ordinal);
    }

    public BlacklistedAbilityEntry? FindByName(string? abilityName)
    {
        if (string.IsNullOrEmpty(abilityName)) return null;
        return _blacklistedByName.TryGetValue(abilityName, out var entry) ? entry : null;
    }

    public void Add(string? abilityId, string? abilityName, string? combatantName)
    {
        if (string.IsNullOrEmpty(abilityId))
        {
            _log.Warning("[AbilityBlacklistService] Add called with empty AbilityId; ignoring");
            return;
        }

        // Adding an ID that is already present updates its name and combatant but keeps its
        // AddedUtc, so the list never gains a duplicate ID.
        var existing = _config.BlacklistedAbilities.FirstOrDefault(e => e.AbilityId == abilityId);
        if (existing != null)
        {
            existing.AbilityName = abilityName!;
            existing.AddedFromCombatant = combatantName!;
        }
        else
        {
            _config.BlacklistedAbilities.Add(new BlacklistedAbilityEntry
            {
                AbilityId = abilityId,
                AbilityName = abilityName!,
                AddedUtc = DateTime.UtcNow,
                AddedFromCombatant = combatantName!
            });
        }

        RebuildLookups();
        _saveConfiguration();
        _log.Info($"[AbilityBlacklistService] Blacklisted {abilityName} ({abilityId}) from {combatantName}");
        OnBlacklistChanged?.Invoke();
    }

    public void Remove(string? abilityId)
    {
        if (string.IsNullOrEmpty(abilityId))
        {
            _log.Warning("[AbilityBlacklistService] Remove called with empty AbilityId; ignoring");
            return;
        }

        // Every entry with this ID is removed; when none match, nothing is rebuilt, saved or
        // raised.
        var removed = _config.BlacklistedAbilities.RemoveAll(e => e.AbilityId == abilityId);
        if (removed > 0)
        {
            RebuildLookups();
            _saveConfiguration();
            _log.Info($"[AbilityBlacklistService] Removed {abilityId} from blacklist");
            OnBlacklistChanged?.Invoke();
        }
    }

    private void RebuildLookups()
    {
        _blacklistedIds = new HashSet<string>(_config.BlacklistedAbilities.Select(e => e.AbilityId));

        _blacklistedByName = new Dictionary<string, BlacklistedAbilityEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _config.BlacklistedAbilities)
        {
            // First wins on name collisions.
            if (!_blacklistedByName.ContainsKey(entry.AbilityName))
                _blacklistedByName[entry.AbilityName] = entry;
        }
    }

    public void Dispose()
    {
        // Clears all subscribers so none are called after disposal.
        OnBlacklistChanged = null;
    }
}
