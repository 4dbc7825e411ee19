using System.Collections.Generic;

namespace RentaRia.Models;

/// <summary>
/// Represents an individual time-sliced chronological sampling bucket.
/// </summary>
public class TimeBucket
{
    /// <summary>
    /// Gets or sets the aggregate damage magnitude registered inside this window.
    /// </summary>
    public long Damage { get; set; }

    /// <summary>
    /// Gets or sets the aggregate healing magnitude registered inside this window.
    /// </summary>
    public long Healing { get; set; }

    /// <summary>
    /// Gets or sets the number of discrete hits recorded inside this window.
    /// </summary>
    public int Hits { get; set; }

    /// <summary>
    /// Gets or sets the count of critical hits occurring inside this window.
    /// </summary>
    public int Crits { get; set; }

    /// <summary>
    /// Gets or sets the count of direct hits occurring inside this window.
    /// </summary>
    public int DirectHits { get; set; }
}

/// <summary>
/// Aggregates sequential sampling buckets representing continuous statistical transitions.
/// </summary>
public class CombatantTimeSeries
{
    /// <summary>
    /// There is one bucket per second index, and 21600 is 6 × 3600 seconds.
    /// </summary>
    private const int MaxBuckets = 21600; // Upper threshold: Support up to 6 hours of session time

    /// <summary>
    /// Gets or sets the chronological list of dynamic statistical time buckets.
    /// </summary>
    public List<TimeBucket> Buckets { get; set; } = new();

    /// <summary>
    /// Incorporates a new damage strike event into its target sampling bucket.
    /// </summary>
    public void AddDamage(int secondIndex, long amount, bool isCrit, bool isDirectHit)
    {
        var bucket = GetBucket(secondIndex);
        if (bucket == null) return;

        bucket.Damage += amount;
        // Hits counts every damage event. A crit direct hit increments both Crits and DirectHits,
        // so Crits + DirectHits can exceed Hits.
        bucket.Hits++;
        if (isCrit) bucket.Crits++;
        if (isDirectHit) bucket.DirectHits++;
    }

    /// <summary>
    /// Incorporates a new healing restoration event into its target sampling bucket.
    /// </summary>
    public void AddHealing(int secondIndex, long amount)
    {
        var bucket = GetBucket(secondIndex);
        if (bucket == null) return;

        bucket.Healing += amount;
    }

    private TimeBucket? GetBucket(int secondIndex)
    {
        // Negative indexes are folded into the first second rather than dropped.
        if (secondIndex < 0) secondIndex = 0;
        // Events at or beyond the cap are ignored, because AddDamage and AddHealing return on
        // null.
        if (secondIndex >= MaxBuckets) return null;

        // Gaps are filled with empty buckets so Buckets[i] always belongs to second i. A jump to a
        // high index allocates every bucket in between.
        while (Buckets.Count <= secondIndex)
        {
            Buckets.Add(new TimeBucket());
        }
        return Buckets[secondIndex];
    }
}
