using System.Collections.Generic;

namespace RentaRia.Services;

/// <summary>
/// Shared, lock-free game-pet registry. Readers index the current snapshot while writers build a
/// new collection and swap the reference in whole, so a reader always sees a complete snapshot.
/// <para>Entries accumulate: a name once published as a game pet stays known, as does the owner
/// recorded for a pet id, even after the pet is no longer present in a live scan.</para>
/// </summary>
public static class GamePetRegistry
{
    private static volatile HashSet<string> _petNames = new(System.StringComparer.OrdinalIgnoreCase);

    // Owner name per pet id. Accumulates the same way _petNames does.
    private static volatile Dictionary<string, string>
        _ownerNameByPetId = new(System.StringComparer.OrdinalIgnoreCase);

    // Merges a fresh live scan into the registries. Never removes an entry.
    public static void Publish(
        HashSet<string> livePetNames,
        Dictionary<string, string> liveOwnerNameByPetId)
    {
        var current = _petNames;
        if (!livePetNames.IsSubsetOf(current))
        {
            var merged = new HashSet<string>(current, System.StringComparer.OrdinalIgnoreCase);
            merged.UnionWith(livePetNames);
            _petNames = merged;
        }

        var currentOwners = _ownerNameByPetId;
        var changed = false;
        foreach (var kv in liveOwnerNameByPetId)
        {
            if (!currentOwners.TryGetValue(kv.Key, out var existing) || existing != kv.Value)
            {
                changed = true;
                break;
            }
        }

        if (changed)
        {
            var merged = new Dictionary<string, string>(currentOwners, System.StringComparer.OrdinalIgnoreCase);
            foreach (var kv in liveOwnerNameByPetId)
                merged[kv.Key] = kv.Value;
            _ownerNameByPetId = merged;
        }
    }

    /// <summary>
    /// Pure lookup. Returns true for a name once it has ever been published as a game pet.
    /// </summary>
    public static bool IsKnownPetName(string bareName)
    {
        return _petNames.Contains(bareName);
    }

    /// <summary>
    /// Owner-name lookup for a pet id. Returns null if no published scan has recorded this pet.
    /// </summary>
    public static string? GetOwnerName(string petIdHex)
    {
        return _ownerNameByPetId.TryGetValue(petIdHex, out var name) ? name : null;
    }
}
