namespace RentaRia.Services.Combat;

/// <summary>
/// Per-status DoT calibration.
///
/// Records observed tick values for each (status, caster) pair and derives a tick weight
/// from them.
///
/// - MinSamplesForWeight = 3. Until then no weight is available and the caller falls back
///   to its unweighted estimate.
/// - Bounded ring buffer per key of 40 samples.
/// - Lower-quartile estimator resists outliers. Once a key has >= 3 samples, a NEW candidate
///   value outside [0.25x, 4x] of the current lower-quartile is rejected on insert.
/// </summary>
public class DotCalibration
{
    private const int MaxSamplesPerKey = 40;
    private const int MinSamplesForWeight = 3;

    // Contamination filter: once a (statusIdHex, casterKey) has MinSamplesForWeight samples,
    // a new candidate value outside [MinContaminationRatio x LowerQuartile, MaxContaminationRatio x
    // LowerQuartile] is not recorded.
    private const double MinContaminationRatio = 0.25;
    private const double MaxContaminationRatio = 4.0;

    // (statusIdHex, casterKey) -> bounded history of observed tick values.
    // Lower-quartile over this list is the tick weight.
    private readonly Dictionary<(string StatusIdHex, string CasterKey), List<long>> _samples = new();

    /// <summary>
    /// Record an observed tick value for a (status, caster) pair.
    ///
    /// Contamination filter: once a key's distribution has at least MinSamplesForWeight
    /// samples, a candidate whose ratio to the current lower-quartile falls outside
    /// [MinContaminationRatio, MaxContaminationRatio] is rejected on insert.
    /// </summary>
    public void RecordSample(string statusIdHex, string casterKey, long tickValue)
    {
        var key = (statusIdHex, casterKey);
        if (!_samples.TryGetValue(key, out var list))
        {
            list = new List<long>();
            _samples[key] = list;
        }

        if (list.Count >= MinSamplesForWeight)
        {
            var currentLq = LowerQuartile(list);
            if (currentLq > 0)
            {
                var ratio = (double)tickValue / currentLq;
                if (ratio < MinContaminationRatio || ratio > MaxContaminationRatio)
                    return; // poison; do not record
            }
        }
        // else: cold-start - too few samples for a safe bound, accept

        list.Add(tickValue);
        if (list.Count > MaxSamplesPerKey)
            list.RemoveAt(0); // ring buffer: drop oldest
    }

    /// <summary>
    /// Lower-quartile estimator. Using the 25th percentile of the distribution resists
    /// outliers. For sample counts of 3, this falls to the minimum.
    /// </summary>
    private static double LowerQuartile(List<long> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var idx = sorted.Count / 4;
        return sorted[idx];
    }

    /// <summary>
    /// Get the calibrated weight for a (status, caster) pair, if we have enough samples.
    /// Returns true when we have MinSamplesForWeight samples on record, false otherwise.
    /// </summary>
    public bool TryGetWeight(string statusIdHex, string casterKey, out double weight)
    {
        weight = 0;
        if (!_samples.TryGetValue((statusIdHex, casterKey), out var list))
            return false;
        if (list.Count < MinSamplesForWeight)
            return false;
        weight = LowerQuartile(list);
        return true;
    }
}
