using System.Collections.Generic;

namespace RentaRia.Models.Buffs;

/// <summary>
/// Result of buffed damage calculation for a single hit.
/// </summary>
public sealed class BuffedEventResult
{
    /// <summary>
    /// The observed total damage of the hit.
    /// </summary>
    public required int TotalDamage { get; init; }

    /// <summary>
    /// How much of TotalDamage came from unbuffed damage.
    /// </summary>
    public double NeutralDamage { get; set; }

    /// <summary>
    /// How much of TotalDamage came from buffs applied to the hitting player.
    /// </summary>
    public double SelfBuffDamage { get; set; }

    /// <summary>
    /// How much of TotalDamage came from buffs applied by other players.
    /// </summary>
    public double ExternalBuffDamage { get; set; }

    /// <summary>
    /// True if this hit was an auto-critical.
    /// </summary>
    public bool WasAutoCrit { get; init; }

    /// <summary>
    /// True if this hit was an auto-direct-hit.
    /// </summary>
    public bool WasAutoDh { get; init; }

    /// <summary>
    /// The hit type for this event.
    /// </summary>
    public HitType HitType { get; init; }

    /// <summary>
    /// Per-buff damage attribution. Maps "sourceId:buffName" -> damage attributed to that buff.
    /// </summary>
    public Dictionary<string, double> BuffAllocations { get; init; } = new();

    /// <summary>
    /// Adds a buff allocation to the current hit.
    /// </summary>
    public void AddBuffAllocation(string sourceId, string buffName, double allocation)
    {
        // The key joins source and buff name, so the same buff cast by two different players stays
        // in two separate entries.
        var key = $"{sourceId}:{buffName}";
        // A missing key starts at zero so repeated calls for one source and buff add up instead of
        // overwriting: allocations of 120.5 then 30 leave 150.5.
        if (!BuffAllocations.ContainsKey(key))
        {
            BuffAllocations[key] = 0;
        }

        BuffAllocations[key] += allocation;
    }

    /// <summary>
    /// Checks if all allocations in this result are finite (no NaN or Infinity values).
    /// </summary>
    public bool HasFiniteAllocations()
    {
        // Any NaN or infinity in the three totals or in any allocation fails the check. An empty
        // allocation map with finite totals passes.
        if (!double.IsFinite(NeutralDamage) || !double.IsFinite(SelfBuffDamage) || !double.IsFinite(ExternalBuffDamage))
        {
            return false;
        }

        foreach (var kvp in BuffAllocations)
        {
            if (!double.IsFinite(kvp.Value))
            {
                return false;
            }
        }

        return true;
    }
}
