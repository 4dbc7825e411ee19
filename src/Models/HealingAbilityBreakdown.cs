using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RentaRia.Models;

/// <summary>
/// Represents a categorized ledger container for an individual healing ability breakdown.
/// </summary>
public class HealingAbilityBreakdown
{
    /// <summary>
    /// Gets or sets the healing ability name.
    /// </summary>
    public string AbilityName { get; set; } = "";

    /// <summary>
    /// Gets or sets the identifier of the healing ability.
    /// </summary>
    public string AbilityId { get; set; } = "";

    /// <summary>
    /// Gets or sets the character name of the pet performing this healing action (empty if owner).
    /// </summary>
    public string PetName { get; set; } = "";

    /// <summary>
    /// Gets or sets the list of recorded healing values.
    /// </summary>
    public List<long> HealingAmounts { get; set; } = new();

    /// <summary>
    /// Gets or sets the cumulative count of healing and shield applications.
    /// </summary>
    public int TotalUses { get; set; }

    /// <summary>
    /// Gets or sets the total shield amount applied.
    /// </summary>
    public long TotalShield { get; set; }

    /// <summary>
    /// Gets or sets the total effective shield amount.
    /// </summary>
    public long TotalEffectiveShield { get; set; }

    /// <summary>
    /// Gets or sets the total volume sum of wasted, capped over-healing points.
    /// </summary>
    public long TotalOverheal { get; set; }

    /// <summary>
    /// Gets the aggregate sum of pure healing points performed.
    /// </summary>
    [JsonIgnore] public long TotalHealing => HealingAmounts.Sum();

    /// <summary>
    /// Gets the aggregate sum of effective delivered healing points.
    /// </summary>
    [JsonIgnore] public long TotalEffectiveHealing => TotalHealing - TotalOverheal;

    /// <summary>
    /// Gets the minimum applied heal magnitude.
    /// </summary>
    [JsonIgnore] public long MinHealing => HealingAmounts.Count > 0 ? HealingAmounts.Min() : 0L;

    /// <summary>
    /// Gets the maximum applied heal magnitude.
    /// </summary>
    [JsonIgnore] public long MaxHealing => HealingAmounts.Count > 0 ? HealingAmounts.Max() : 0L;

    /// <summary>
    /// Gets the arithmetic mean average of the contributed healing actions.
    /// </summary>
    [JsonIgnore] public double AvgHealing => HealingAmounts.Count > 0 ? HealingAmounts.Average() : 0.0;

    /// <summary>
    /// Gets the total restorative output combining core healing and shielding gains.
    /// </summary>
    [JsonIgnore] public long TotalHealingAndShields => TotalHealing + TotalShield;

    /// <summary>
    /// Gets the total effective gain combining delivered core healing and shielding.
    /// </summary>
    [JsonIgnore] public long TotalEffectiveHealingAndShields => TotalEffectiveHealing + TotalShield;

    /// <summary>
    /// Gets the relative proportional percentage weighting of shielding in total restorative metrics.
    /// </summary>
    [JsonIgnore] public double ShieldPercent => TotalHealingAndShields > 0 ? (double)TotalShield / TotalHealingAndShields * 100.0 : 0.0;

    /// <summary>
    /// Ingests a core non-shielding healing event.
    /// </summary>
    public void AddHealing(long healing)
    {
        // Heals and shields both increment TotalUses, so TotalUses can exceed
        // HealingAmounts.Count. AvgHealing, MinHealing and MaxHealing cover heals only.
        TotalUses++;
        HealingAmounts.Add(healing);
    }

    /// <summary>
    /// Ingests a shield application event.
    /// </summary>
    public void AddShield(long shield)
    {
        TotalUses++;
        // Shields go only into a running total, with no per-event list, so they have no min, max
        // or average.
        TotalShield += shield;
    }

    /// <summary>
    /// Ingests a wasted over-healing loss metric.
    /// </summary>
    public void AddOverheal(long overheal)
    {
        // Overheal does not change TotalUses. TotalEffectiveHealing subtracts this sum from
        // TotalHealing. Example: heals of 800 and 500 with 300 overheal give 1000 effective
        // healing.
        TotalOverheal += overheal;
    }
}

/// <summary>
/// Aggregates healing ability analytics for an individual character.
/// </summary>
public class CombatantHealingBreakdown
{
    /// <summary>
    /// Gets or sets the name of the healing character.
    /// </summary>
    public string CombatantName { get; set; } = "";

    /// <summary>
    /// Gets or sets the accumulated total of effective delivered healing across all actions.
    /// </summary>
    public long TrackedEffectiveHealingTotal { get; set; }

    /// <summary>
    /// Gets or sets the map containing individual healing ability portfolios.
    /// </summary>
    public Dictionary<string, HealingAbilityBreakdown> Abilities { get; set; } = new();

    /// <summary>
    /// Retrieves an existing healing ability portfolio object, or initializes a new instance on the fly.
    /// </summary>
    /// <param name="abilityId">The unique identifier of the action.</param>
    /// <param name="abilityName">The localized action string.</param>
    /// <returns>The existing instance or a newly created entry.</returns>
    public HealingAbilityBreakdown GetOrCreateAbility(string abilityId, string abilityName)
    {
        // Entries are keyed by abilityId alone, and abilityName is applied only on first creation.
        // A null id makes Dictionary throw ArgumentNullException.
        if (!Abilities.ContainsKey(abilityId))
        {
            Abilities[abilityId] = new HealingAbilityBreakdown
            {
                AbilityId = abilityId,
                AbilityName = abilityName
            };
        }
        return Abilities[abilityId];
    }
}
