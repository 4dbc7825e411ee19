using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RentaRia.Models;

/// <summary>
/// Represents the breakdown of an individual ability's execution and damage history.
/// </summary>
public class AbilityBreakdown
{
    /// <summary>
    /// Gets or sets the name of the ability.
    /// </summary>
    public string AbilityName { get; set; } = "";

    /// <summary>
    /// Gets or sets the ability identifier.
    /// </summary>
    public string AbilityId { get; set; } = "";

    /// <summary>
    /// Gets or sets the name of the pet using this ability (empty if owner).
    /// </summary>
    public string PetName { get; set; } = "";

    /// <summary>
    /// Gets or sets the total number of recorded uses.
    /// </summary>
    public int TotalUses { get; set; }

    /// <summary>
    /// Gets or sets the cumulative count of non-crit, non-direct ability strikes.
    /// </summary>
    public int NormalHits { get; set; }

    /// <summary>
    /// Gets or sets the cumulative count of critical standard ability strikes.
    /// </summary>
    public int CriticalHits { get; set; }

    /// <summary>
    /// Gets or sets the cumulative count of non-critical direct-hit ability strikes.
    /// </summary>
    public int DirectHits { get; set; }

    /// <summary>
    /// Gets or sets the cumulative count of simultaneous critical direct-hit ability strikes.
    /// </summary>
    public int CritDirectHits { get; set; }

    /// <summary>
    /// Gets or sets the list of non-critical strike values.
    /// </summary>
    public List<long> NormalDamages { get; set; } = new();

    /// <summary>
    /// Gets or sets the list of critical strike values.
    /// </summary>
    public List<long> CriticalDamages { get; set; } = new();

    /// <summary>
    /// Gets or sets the list of direct hit strike values.
    /// </summary>
    public List<long> DirectHitDamages { get; set; } = new();

    /// <summary>
    /// Gets or sets the list of critical direct hit strike values.
    /// </summary>
    public List<long> CritDirectHitDamages { get; set; } = new();

    /// <summary>
    /// Gets the computed aggregate total damage values across all strike instances.
    /// </summary>
    [JsonIgnore] public long TotalDamage => NormalDamages.Sum() + CriticalDamages.Sum() + DirectHitDamages.Sum() + CritDirectHitDamages.Sum();

    /// <summary>
    /// Gets the aggregate cumulative value sum of non-critical strikes.
    /// </summary>
    [JsonIgnore] public long TotalNormalDamage => NormalDamages.Sum();

    /// <summary>
    /// Gets the aggregate cumulative value sum of critical strikes.
    /// </summary>
    [JsonIgnore] public long TotalCriticalDamage => CriticalDamages.Sum();

    /// <summary>
    /// Gets the aggregate cumulative value sum of direct hit strikes.
    /// </summary>
    [JsonIgnore] public long TotalDirectHitDamage => DirectHitDamages.Sum();

    /// <summary>
    /// Gets the aggregate cumulative value sum of critical direct hit strikes.
    /// </summary>
    [JsonIgnore] public long TotalCritDirectHitDamage => CritDirectHitDamages.Sum();

    /// <summary>
    /// Gets the relative hit percentage share of non-critical strikes.
    /// </summary>
    [JsonIgnore] public double NormalPercent => TotalUses > 0 ? (double)NormalHits / TotalUses * 100.0 : 0.0;

    /// <summary>
    /// Gets the relative hit percentage share of critical strikes.
    /// </summary>
    [JsonIgnore] public double CriticalPercent => TotalUses > 0 ? (double)CriticalHits / TotalUses * 100.0 : 0.0;

    /// <summary>
    /// Gets the relative hit percentage share of direct strikes.
    /// </summary>
    [JsonIgnore] public double DirectHitPercent => TotalUses > 0 ? (double)DirectHits / TotalUses * 100.0 : 0.0;

    /// <summary>
    /// Gets the relative hit percentage share of critical direct strikes.
    /// </summary>
    [JsonIgnore] public double CritDirectHitPercent => TotalUses > 0 ? (double)CritDirectHits / TotalUses * 100.0 : 0.0;

    /// <summary>
    /// Gets the minimum damage of a non-critical hit.
    /// </summary>
    [JsonIgnore] public long MinNormal => NormalDamages.Count > 0 ? NormalDamages.Min() : 0L;

    /// <summary>
    /// Gets the maximum damage of a non-critical hit.
    /// </summary>
    [JsonIgnore] public long MaxNormal => NormalDamages.Count > 0 ? NormalDamages.Max() : 0L;

    /// <summary>
    /// Gets the average damage of non-critical hits.
    /// </summary>
    [JsonIgnore] public double AvgNormal => NormalDamages.Count > 0 ? NormalDamages.Average() : 0.0;

    /// <summary>
    /// Gets the minimum damage of a critical strike.
    /// </summary>
    [JsonIgnore] public long MinCritical => CriticalDamages.Count > 0 ? CriticalDamages.Min() : 0L;

    /// <summary>
    /// Gets the maximum damage of a critical strike.
    /// </summary>
    [JsonIgnore] public long MaxCritical => CriticalDamages.Count > 0 ? CriticalDamages.Max() : 0L;

    /// <summary>
    /// Gets the average damage of critical strikes.
    /// </summary>
    [JsonIgnore] public double AvgCritical => CriticalDamages.Count > 0 ? CriticalDamages.Average() : 0.0;

    /// <summary>
    /// Gets the minimum damage of a direct hit.
    /// </summary>
    [JsonIgnore] public long MinDirectHit => DirectHitDamages.Count > 0 ? DirectHitDamages.Min() : 0L;

    /// <summary>
    /// Gets the maximum damage of a direct hit.
    /// </summary>
    [JsonIgnore] public long MaxDirectHit => DirectHitDamages.Count > 0 ? DirectHitDamages.Max() : 0L;

    /// <summary>
    /// Gets the average damage of direct hits.
    /// </summary>
    [JsonIgnore] public double AvgDirectHit => DirectHitDamages.Count > 0 ? DirectHitDamages.Average() : 0.0;

    /// <summary>
    /// Gets the minimum damage of a critical direct hit.
    /// </summary>
    [JsonIgnore] public long MinCritDirectHit => CritDirectHitDamages.Count > 0 ? CritDirectHitDamages.Min() : 0L;

    /// <summary>
    /// Gets the maximum damage of a critical direct hit.
    /// </summary>
    [JsonIgnore] public long MaxCritDirectHit => CritDirectHitDamages.Count > 0 ? CritDirectHitDamages.Max() : 0L;

    /// <summary>
    /// Gets the average damage of critical direct hits.
    /// </summary>
    [JsonIgnore] public double AvgCritDirectHit => CritDirectHitDamages.Count > 0 ? CritDirectHitDamages.Average() : 0.0;

    /// <summary>
    /// Records a damage event, sorted by its hit type.
    /// </summary>
    public void AddDamage(long damage, bool isCrit, bool isDirectHit)
    {
        // AddDamage increments TotalUses once per call and exactly one of the four hit counters
        // below. The four counts therefore sum to TotalUses, and the four percentages sum to 100
        // once TotalUses is above zero.
        TotalUses++;
        // Crit plus direct is tested first, so a hit with both flags is counted only here.
        // CriticalHits and DirectHits count crit-only and direct-only hits. Example: 10 uses with
        // 3 crit-only and 2 crit-direct give CriticalPercent 30 and CritDirectHitPercent 20, so
        // the overall crit rate is 50.
        if (isCrit && isDirectHit)
        {
            CritDirectHits++;
            // Every hit value is kept individually because totals, min, max and average are all
            // recomputed from these lists on each read. Those derived values are JsonIgnore'd, so
            // only the counters and lists are serialized. Memory grows by one entry per hit.
            CritDirectHitDamages.Add(damage);
        }
        else if (isCrit)
        {
            CriticalHits++;
            CriticalDamages.Add(damage);
        }
        else if (isDirectHit)
        {
            DirectHits++;
            DirectHitDamages.Add(damage);
        }
        else
        {
            // This branch is taken only when neither flag is set.
            NormalHits++;
            NormalDamages.Add(damage);
        }
    }
}

/// <summary>
/// Encapsulates a combatant's full categorized action and damage portfolio.
/// </summary>
public class CombatantAbilityBreakdown
{
    /// <summary>
    /// Gets or sets the combatant name.
    /// </summary>
    public string CombatantName { get; set; } = "";

    /// <summary>
    /// Gets or sets the total tracked damage.
    /// </summary>
    public long TrackedDamageTotal { get; set; }

    /// <summary>
    /// Gets or sets the ability breakdowns keyed by ability identifier.
    /// </summary>
    public Dictionary<string, AbilityBreakdown> Abilities { get; set; } = new();

    /// <summary>
    /// Retrieves an existing unique ability breakdown portfolio object, or initializes a new instance on the fly.
    /// </summary>
    /// <param name="abilityId">The unique identifier of the combat action.</param>
    /// <param name="abilityName">The standard localized action string.</param>
    /// <returns>The existing instance or a newly created entry.</returns>
    public AbilityBreakdown GetOrCreateAbility(string abilityId, string abilityName)
    {
        // Entries are keyed by abilityId alone. abilityName is used only when the entry is first
        // created, so a later call with another name returns the existing entry unchanged. A null
        // id makes Dictionary throw ArgumentNullException.
        if (!Abilities.ContainsKey(abilityId))
        {
            Abilities[abilityId] = new AbilityBreakdown
            {
                AbilityId = abilityId,
                AbilityName = abilityName
            };
        }
        return Abilities[abilityId];
    }
}
