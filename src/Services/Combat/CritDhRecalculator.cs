using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;
using Dalamud.Plugin.Services;

namespace RentaRia.Services.Combat;

/// <summary>
/// Recalculates crit/DH allocations for stored hits when combatant crit/DH rates change
/// </summary>
public class CritDhRecalculator
{
    private readonly LogParsingContext _context;
    private readonly IPluginLog _log;

    public CritDhRecalculator(LogParsingContext context, IPluginLog log)
    {
        _context = context;
        _log = log;
    }

    /// <summary>
    /// Recalculates all stored crit/DH allocations for a combatant with new crit/DH rates
    /// Applies only the difference against each hit's previous allocations as deltas
    /// </summary>
    public void RecalculateHits(string combatantKey, InternalCombatantState state, Combatant combatant)
    {
        if (state.IsFrozen)
            return;

        if (state.StoredCritDhHits.Count == 0)
            return;

        double currentCritRate = combatant.CritHitPct > 0 ? combatant.CritHitPct / 100.0 : 0.05;
        double currentDhRate = combatant.DirectHitPct > 0 ? combatant.DirectHitPct / 100.0 : 0.05;

        if (_context.Config.DebugMode)
        {
            _log.Info($"[CRIT-DH-RECALC] Recalculating {state.StoredCritDhHits.Count} hits for {combatantKey}");
            _log.Info($"[CRIT-DH-RECALC] Current rates: Crit={currentCritRate:F3}, DH={currentDhRate:F3}");
        }

        // Collect total deltas per source
        var totalDeltasBySource = new Dictionary<string, double>();

        // Recalculate each stored hit
        foreach (var hit in state.StoredCritDhHits)
        {
            var newAllocations = RecalculateSingleHit(hit, currentCritRate, currentDhRate);

            // Calculate delta for this hit
            foreach (var (sourceId, newContribution) in newAllocations)
            {
                var oldContribution = hit.LastAllocations.GetValueOrDefault(sourceId, 0);
                var delta = newContribution - oldContribution;

                if (!totalDeltasBySource.ContainsKey(sourceId))
                    totalDeltasBySource[sourceId] = 0;

                totalDeltasBySource[sourceId] += delta;
            }

            // Update last allocations
            hit.LastAllocations = newAllocations;
        }

        // Apply deltas to recipient
        ApplyDeltas(combatantKey, state, totalDeltasBySource);
    }

    private Dictionary<string, double> RecalculateSingleHit(
        CritDhHitEvent hit,
        double currentCritRate,
        double currentDhRate)
    {
        var newAllocations = new Dictionary<string, double>();

        // Classify hit type from the stored crit/DH flags
        var hitType = GetHitType(hit.IsCrit, hit.IsDirectHit);

        // Buffed crit/DH rates
        double cb = ComputeBuffedCritRate(currentCritRate, hit.CritBuffs);
        double db = ComputeBuffedDhRate(currentDhRate, hit.DhBuffs);

        switch (hitType)
        {
            case HitType.Crit:
                AllocateCritHit(hit, currentCritRate, cb, newAllocations);
                break;
            case HitType.DirectHit:
                AllocateDhHit(hit, currentDhRate, db, newAllocations);
                break;
            case HitType.CritDirectHit:
                AllocateCritDhHit(hit, currentCritRate, cb, currentDhRate, db, newAllocations);
                break;
        }

        return newAllocations;
    }

    /// <summary>
    /// Applies deltas to recipient stats and sources
    /// </summary>
    private void ApplyDeltas(string recipientKey, InternalCombatantState recipientState, Dictionary<string, double> deltasBySource)
    {
        foreach (var (sourceId, delta) in deltasBySource)
        {
            // Guard: NaN/Infinity allocations would poison every aggregate downstream.
            // Such deltas are counted on the encounter and skipped.
            if (!double.IsFinite(delta))
            {
                _context.CurrentEncounter.NonFiniteAllocationEvents++;
                if (_context.CurrentEncounter.NonFiniteAllocationEvents == 1 && _context.Config.DebugMode)
                {
                    _log.Warning($"[CRIT-DH-RECALC] Non-finite delta from {sourceId} to {recipientKey} - skipped. Allocation math bug; further events this encounter counted silently.");
                }
                continue;
            }

            if (Math.Abs(delta) < 0.01)
                continue;

            // Find source combatant
            var sourceCombatant = _context.CurrentEncounter.Combatants.Values
                .FirstOrDefault(c => _context.ActorIdByName.Any(kvp => kvp.Value == sourceId && _context.NamingHelper.GetCombatantKey(kvp.Key) == c.Name));

            if (sourceCombatant == null)
                continue;

            var sourceName = _context.CurrentEncounter.Combatants
                .FirstOrDefault(kvp => kvp.Value == sourceCombatant).Key;

            if (sourceName == null)
                continue;

            // Determine if this is self-buff or other-buff
            bool isSelfBuff = sourceName == recipientKey;

            if (isSelfBuff)
            {
                // Self-buff: increase BuffDamageFromSelf
                recipientState.BuffDamageGainedFromSelf += delta;
            }
            else
            {
                // Other-buff: increase BuffDamageFromOthers for recipient
                // Increase BuffDamageGivenToOthers for source
                recipientState.BuffDamageGainedFromOthers += delta;

                if (_context.CombatantStates.TryGetValue(sourceName, out var sourceState))
                {
                    sourceState.BuffDamageGivenToOthers += delta;
                }
            }

            if (_context.Config.DebugMode)
            {
                _log.Info($"[CRIT-DH-RECALC] Applied delta: {sourceName} -> {recipientKey}: {delta:F1} (self={isSelfBuff})");
            }
        }
    }

    private HitType GetHitType(bool isCrit, bool isDirectHit)
    {
        if (isCrit && isDirectHit)
            return HitType.CritDirectHit;
        else if (isCrit)
            return HitType.Crit;
        else if (isDirectHit)
            return HitType.DirectHit;
        else
            return HitType.Normal;
    }

    private double ComputeBuffedCritRate(double Cu, List<AuraInstance> critBuffs)
    {
        if (critBuffs.Count == 0)
            return Cu;

        double product = 1.0;
        foreach (var buff in critBuffs)
        {
            product *= (1.0 - buff.Definition.CritRateBonus);
        }
        return Math.Clamp(1.0 - (1.0 - Cu) * product, 0.0, 1.0);
    }

    private double ComputeBuffedDhRate(double Du, List<AuraInstance> dhBuffs)
    {
        if (dhBuffs.Count == 0)
            return Du;

        double product = 1.0;
        foreach (var buff in dhBuffs)
        {
            product *= (1.0 - buff.Definition.DirectHitRateBonus);
        }
        return Math.Clamp(1.0 - (1.0 - Du) * product, 0.0, 1.0);
    }

    private void AllocateCritHit(CritDhHitEvent hit, double Cu, double Cb,
        Dictionary<string, double> allocations)
    {
        if (Math.Abs(Cu - Cb) < 0.001 || hit.CritBuffs.Count == 0)
            return;

        // Share of the crit that would have happened without buffs
        double normalizedCrit = Cu * (1.0 - Cb) / ((1.0 - Cu) * Cb + Cu * (1.0 - Cb));
        double normalizedExcessCrit = 1.0 - normalizedCrit;

        // Remove base crit contribution
        double remainingBonusDamage = hit.Damage * normalizedExcessCrit;

        // Crit multiplier = 1.5 - Dhit = 1.5 - 0 = 1.5
        const double critMultiplier = 1.5;
        double damageFromCritBuffs = remainingBonusDamage / critMultiplier;

        double totalCritBonus = hit.CritBuffs.Sum(b => b.Definition.CritRateBonus);

        foreach (var buff in hit.CritBuffs)
        {
            double contribution = damageFromCritBuffs * (buff.Definition.CritRateBonus / totalCritBonus);
            allocations[buff.SourceId] = allocations.GetValueOrDefault(buff.SourceId, 0) + contribution;
        }
    }

    private void AllocateDhHit(CritDhHitEvent hit, double Du, double Db,
        Dictionary<string, double> allocations)
    {
        if (Math.Abs(Du - Db) < 0.001 || hit.DhBuffs.Count == 0)
            return;

        // Share of the DH that would have happened without buffs
        double normalizedDh = Du * (1.0 - Db) / ((1.0 - Du) * Db + Du * (1.0 - Db));
        double normalizedExcessDh = 1.0 - normalizedDh;

        double remainingBonusDamage = hit.Damage * normalizedExcessDh;

        // DH multiplier = 1.25 - Chit = 1.25 - 0 = 1.25
        const double dhMultiplier = 1.25;
        double damageFromDhBuffs = remainingBonusDamage / dhMultiplier;

        double totalDhBonus = hit.DhBuffs.Sum(b => b.Definition.DirectHitRateBonus);

        foreach (var buff in hit.DhBuffs)
        {
            double contribution = damageFromDhBuffs * (buff.Definition.DirectHitRateBonus / totalDhBonus);
            allocations[buff.SourceId] = allocations.GetValueOrDefault(buff.SourceId, 0) + contribution;
        }
    }

    private void AllocateCritDhHit(CritDhHitEvent hit, double Cu, double Cb,
        double Du, double Db, Dictionary<string, double> allocations)
    {
        // If both metrics unchanged, skip allocation entirely
        bool missingCritBuff = Math.Abs(Cu - Cb) < 0.001;
        bool missingDhBuff = Math.Abs(Du - Db) < 0.001;

        if (missingCritBuff && missingDhBuff)
            return; // No buffs to allocate to

        if (hit.CritBuffs.Count == 0 && hit.DhBuffs.Count == 0)
            return; // No buffs present

        // Crit-DH multipliers: Crit=1.5, DH=1.25
        const double critMultiplier = 1.5;
        const double dhMultiplier = 1.25;

        // Calculate excess probabilities
        double missingCritChance = 1.0 - Cu;
        double missingBuffedCritChance = 1.0 - Cb;
        double missingDhChance = 1.0 - Du;
        double missingBuffedDhChance = 1.0 - Db;

        // Joint probabilities
        // If a metric has no buff, normal and buffed are forced to be the same
        double normalCritChance = missingCritBuff ? 1.0 : missingCritChance * Cb;
        double buffedCritChance = missingCritBuff ? 1.0 : Cu * missingBuffedCritChance;
        double normalDhChance = missingDhBuff ? 1.0 : missingDhChance * Db;
        double buffedDhChance = missingDhBuff ? 1.0 : Du * missingBuffedDhChance;

        // Sum of all crit-DH combinations
        double sumBuffedCritOrDhMixedEvents = buffedCritChance * normalDhChance + buffedCritChance * buffedDhChance + normalCritChance * normalDhChance + normalCritChance * buffedDhChance;

        // Guard against degenerate inputs where every chance is zero; the
        // divisions below would otherwise produce NaN allocations.
        if (sumBuffedCritOrDhMixedEvents <= 0.0)
            return;

        // Weights for buffs being the cause of a mixed-event: normal*Chance is the share the buffs
        // caused, buffed*Chance the share that would have happened anyway
        double weightBuffedCritOrDhMixedEvents = normalCritChance * buffedDhChance / sumBuffedCritOrDhMixedEvents;
        double weightBuffedDhOrCritMixedEvents = buffedCritChance * normalDhChance / sumBuffedCritOrDhMixedEvents;
        double weightBuffedCritAndDh = buffedCritChance * buffedDhChance / sumBuffedCritOrDhMixedEvents;
        double weightBuffedNeither = 1.0 - weightBuffedCritOrDhMixedEvents - weightBuffedDhOrCritMixedEvents - weightBuffedCritAndDh;

        // Apply weights to damage
        double damageBuffedCritOrDhMixedEvents = hit.Damage * weightBuffedCritOrDhMixedEvents;
        double damageBuffedDhOrCritMixedEvents = hit.Damage * weightBuffedDhOrCritMixedEvents;
        double damageWithoutBuffs = hit.Damage * weightBuffedNeither;

        // Allocate Crit-only contribution (if crit buffs exist and crit is missing)
        if (hit.CritBuffs.Count > 0 && !missingCritBuff)
        {
            double critOnlyDivisor = critMultiplier * dhMultiplier;
            double damageFromCritBuffs = damageBuffedCritOrDhMixedEvents / critOnlyDivisor;
            double totalCritBonusContribution = hit.CritBuffs.Sum(b => b.Definition.CritRateBonus);

            foreach (var buff in hit.CritBuffs)
            {
                double critOnlyContribution = damageFromCritBuffs * (buff.Definition.CritRateBonus / totalCritBonusContribution);
                allocations[buff.SourceId] = allocations.GetValueOrDefault(buff.SourceId, 0) + critOnlyContribution;
            }
        }

        // Allocate DH-only contribution (if DH buffs exist) and missing DH
        if (hit.DhBuffs.Count > 0 && !missingDhBuff)
        {
            double dhOnlyDivisor = critMultiplier * dhMultiplier;
            double damageFromDhBuffs = damageBuffedDhOrCritMixedEvents / dhOnlyDivisor;
            double totalDhBonusContribution = hit.DhBuffs.Sum(b => b.Definition.DirectHitRateBonus);

            foreach (var buff in hit.DhBuffs)
            {
                double dhOnlyContribution = damageFromDhBuffs * (buff.Definition.DirectHitRateBonus / totalDhBonusContribution);
                allocations[buff.SourceId] = allocations.GetValueOrDefault(buff.SourceId, 0) + dhOnlyContribution;
            }
        }

        // Allocate Crit-DH combined contribution
        double combinedBonus = damageWithoutBuffs / (critMultiplier * dhMultiplier);

        if (hit.CritBuffs.Count > 0 && !missingCritBuff)
        {
            double totalCritBonusContribution = hit.CritBuffs.Sum(b => b.Definition.CritRateBonus);

            foreach (var buff in hit.CritBuffs)
            {
                double combinedContribution = (combinedBonus / 2.0) * (buff.Definition.CritRateBonus / totalCritBonusContribution);
                allocations[buff.SourceId] = allocations.GetValueOrDefault(buff.SourceId, 0) + combinedContribution;
            }
        }

        if (hit.DhBuffs.Count > 0 && !missingDhBuff)
        {
            double totalDhBonusContribution = hit.DhBuffs.Sum(b => b.Definition.DirectHitRateBonus);

            foreach (var buff in hit.DhBuffs)
            {
                double combinedContribution = (combinedBonus / 2.0) * (buff.Definition.DirectHitRateBonus / totalDhBonusContribution);
                allocations[buff.SourceId] = allocations.GetValueOrDefault(buff.SourceId, 0) + combinedContribution;
            }
        }
    }
}
