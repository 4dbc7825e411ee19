/*
 * Produces a filtered copy of an encounter. Apply clones the input and refreshes its per-second
 * rates and percentages from the duration. Unless the blacklist is empty, it then strips
 * blacklisted abilities from each combatant's damage and healing breakdowns while subtracting
 * their totals. It also removes them from the target, damage-taken and timeline data, and
 * recomputes encounter totals and percentages. DOT, HOT and SHIELD entries are exempt from removal
 * in every step. The calculator's RecalculateEncounter runs last on both paths: with null when the
 * blacklist is empty, and otherwise with a predicate that flags events whose ability ID is
 * blacklisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Combat;
using RentaRia.Services.Combat;

namespace RentaRia.Services.Blacklist;

// Returns a copy of the encounter with blacklisted ability contributions removed.
// This never mutates its input.
public class EncounterBlacklistFilter
{
    // Synthetic pseudo-abilities (DOT/HOT/SHIELD); the filter never removes these entries.
    private static readonly HashSet<string> SyntheticAbilityIds = new(StringComparer.Ordinal)
    {
        "DOT", "HOT", "SHIELD"
    };

    private readonly AbilityBlacklistService _blacklist;
    private readonly ComputationalBuffCalculator _calculator;
    private readonly IPluginLog _log;

    public EncounterBlacklistFilter(
        AbilityBlacklistService blacklist,
        ComputationalBuffCalculator calculator,
        IPluginLog log)
    {
        _blacklist = blacklist;
        _calculator = calculator;
        _log = log;
    }

    public Encounter Apply(Encounter raw)
    {
        var clone = raw.Clone();

        // This runs before the empty-blacklist check, so even the fast path returns rates based on
        // the actual duration.
        NormalizeRates(clone);

        // Fast path: empty blacklist returns the recalculated clone.
        if (_blacklist.Count == 0)
        {
            _calculator.RecalculateEncounter(clone, null);
            return clone;
        }

        // Per combatant, the two subtract helpers also reset hits, crit and direct-hit
        // percentages, per-second rates and, where needed, max hit and max heal.
        foreach (var (name, combatant) in clone.Combatants)
        {
            SubtractFromDamageBreakdown(clone, name, combatant);
            SubtractFromHealingBreakdown(clone, name, combatant);
        }

        // Mirrored breakdowns (target/damage-taken) aren't touched by SubtractFromDamage/HealingBreakdown, so remove blacklisted abilities here.
        RemoveFromTargetBreakdowns(clone);
        RemoveFromDamageTakenBreakdowns(clone);
        RemoveFromTimelineEvents(clone);

        // Totals are summed again after subtraction because the percentages below depend on them;
        // for example, combatants with 600 and 400 damage give a total of 1000, and a DamagePct of
        // 60 and 40.
        clone.TotalDamage = clone.Combatants.Values.Sum(c => c.Damage);
        clone.TotalHealing = clone.Combatants.Values.Sum(c => c.EffHealed + c.DamageShield);

        // With a zero duration, the encounter rates keep whatever values the clone carried.
        if (clone.DurationSeconds > 0)
        {
            clone.EncounterDps = (double)clone.TotalDamage / clone.DurationSeconds;
            clone.EncounterHps = (double)clone.TotalHealing / clone.DurationSeconds;
        }

        foreach (var combatant in clone.Combatants.Values)
        {
            combatant.DamagePct = clone.TotalDamage > 0
                ? (double)combatant.Damage / clone.TotalDamage * 100
                : 0;
            combatant.HealedPct = clone.TotalHealing > 0
                ? (double)(combatant.EffHealed + combatant.DamageShield) / clone.TotalHealing * 100
                : 0;
            // Overheal is measured against the combatant's own Healed, not the encounter total:
            // Healed 1000 with OverHeal 250 gives 25.
            combatant.OverHealPct = combatant.Healed > 0
                ? (double)combatant.OverHeal / combatant.Healed * 100
                : 0;
            // Merged stats are recalculated first because the two merged percentages below read
            // MergedDamage and MergedHealed.
            combatant.CalculateMergedStats();
            combatant.MergedDamagePct = clone.TotalDamage > 0
                ? (double)combatant.MergedDamage / clone.TotalDamage * 100
                : 0;
            combatant.MergedHealedPct = clone.TotalHealing > 0
                ? (double)combatant.MergedHealed / clone.TotalHealing * 100
                : 0;
        }

        // The predicate lets the calculator leave out events from blacklisted abilities.
        _calculator.RecalculateEncounter(
            clone,
            evt => _blacklist.IsBlacklistedById(evt.AbilityId));

        return clone;
    }

    /// <summary>
    /// Yields every recorded hit from all four outcome lists; it is used only to find a new max
    /// hit.
    /// </summary>
    private static IEnumerable<long> AllDamagesOf(AbilityBreakdown a)
    {
        foreach (var d in a.NormalDamages) yield return d;
        foreach (var d in a.CriticalDamages) yield return d;
        foreach (var d in a.DirectHitDamages) yield return d;
        foreach (var d in a.CritDirectHitDamages) yield return d;
    }

    /// <summary>
    /// Sums over the abilities still present, so after removal this gives the remaining uses rather
    /// than the original count.
    /// </summary>
    private static long TotalUsesAcrossBreakdown(CombatantAbilityBreakdown b)
    {
        long t = 0;
        foreach (var a in b.Abilities.Values) t += a.TotalUses;
        return t;
    }

    private static long TotalCritsAcrossBreakdown(CombatantAbilityBreakdown b)
    {
        long t = 0;
        foreach (var a in b.Abilities.Values) t += a.CriticalHits;
        return t;
    }

    private static long TotalDhsAcrossBreakdown(CombatantAbilityBreakdown b)
    {
        long t = 0;
        foreach (var a in b.Abilities.Values) t += a.DirectHits;
        return t;
    }

    private static long TotalCritDhsAcrossBreakdown(CombatantAbilityBreakdown b)
    {
        long t = 0;
        foreach (var a in b.Abilities.Values) t += a.CritDirectHits;
        return t;
    }

    // --- private helpers --------------------------------------------------------

    private void RemoveFromTargetBreakdowns(Encounter enc)
    {
        // Keys are collected into a list before removal because removing from a dictionary while
        // enumerating it throws. No totals are adjusted in these breakdowns; only the ability
        // entries go.
        foreach (var targetMap in enc.TargetDamageBreakdowns.Values)
        {
            foreach (var byAbility in targetMap.Values)
            {
                var toRemove = byAbility.Abilities
                    .Where(kvp => !SyntheticAbilityIds.Contains(kvp.Value.AbilityId) && _blacklist.IsBlacklistedById(kvp.Value.AbilityId))
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var k in toRemove)
                    byAbility.Abilities.Remove(k);
            }
        }

        // Healing per target is filtered the same way as damage per target.
        foreach (var targetMap in enc.TargetHealingBreakdowns.Values)
        {
            foreach (var byAbility in targetMap.Values)
            {
                var toRemove = byAbility.Abilities
                    .Where(kvp => !SyntheticAbilityIds.Contains(kvp.Value.AbilityId) && _blacklist.IsBlacklistedById(kvp.Value.AbilityId))
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var k in toRemove)
                    byAbility.Abilities.Remove(k);
            }
        }
    }

    /// <summary>
    /// Damage taken is kept both as a flat per-key breakdown and nested by attacker, and both forms
    /// are filtered here.
    /// </summary>
    private void RemoveFromDamageTakenBreakdowns(Encounter enc)
    {
        foreach (var byAbility in enc.DamageTakenBreakdowns.Values)
        {
            var toRemove = byAbility.Abilities
                .Where(kvp => !SyntheticAbilityIds.Contains(kvp.Value.AbilityId) && _blacklist.IsBlacklistedById(kvp.Value.AbilityId))
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (var k in toRemove)
                byAbility.Abilities.Remove(k);
        }

        foreach (var attackerMap in enc.DamageTakenByAttacker.Values)
        {
            foreach (var byAbility in attackerMap.Values)
            {
                var toRemove = byAbility.Abilities
                    .Where(kvp => !SyntheticAbilityIds.Contains(kvp.Value.AbilityId) && _blacklist.IsBlacklistedById(kvp.Value.AbilityId))
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var k in toRemove)
                    byAbility.Abilities.Remove(k);
            }
        }
    }

    /// <summary>
    /// Removes blacklisted events while keeping synthetic ones.
    /// </summary>
    private void RemoveFromTimelineEvents(Encounter enc)
    {
        var events = enc.TimelineEvents;
        if (events.Count == 0) return;

        // Linear-time compaction (single pass copy-left) instead of RemoveAll.
        int writeIndex = 0;
        // Kept events are copied left in their original order: for [a, X, b] with X blacklisted, a
        // stays at index 0, b moves to 1, and RemoveRange trims the one leftover slot at index 2.
        for (int i = 0; i < events.Count; i++)
        {
            var e = events[i];
            bool keep = SyntheticAbilityIds.Contains(e.AbilityId) ||
                        !_blacklist.IsBlacklistedById(e.AbilityId);
            if (keep)
            {
                events[writeIndex++] = e;
            }
        }
        if (writeIndex < events.Count)
        {
            events.RemoveRange(writeIndex, events.Count - writeIndex);
        }
    }

    // Normalize rates using the actual duration.
    private static void NormalizeRates(Encounter enc)
    {
        // A non-positive duration leaves every rate and percentage untouched, which also avoids
        // dividing by zero.
        if (enc.DurationSeconds <= 0) return;

        double duration = enc.DurationSeconds;

        foreach (var combatant in enc.Combatants.Values)
        {
            combatant.EncDps = combatant.Damage / duration;
            combatant.EncHps = (combatant.EffHealed + combatant.DamageShield) / duration;
            // Merged stats are refreshed before the merged percentages below are computed from
            // them.
            combatant.CalculateMergedStats();
        }

        enc.TotalDamage = enc.Combatants.Values.Sum(c => c.Damage);
        enc.TotalHealing = enc.Combatants.Values.Sum(c => c.EffHealed + c.DamageShield);

        enc.EncounterDps = enc.TotalDamage / duration;
        enc.EncounterHps = enc.TotalHealing / duration;

        // Also update percentages for accurate merged-rate calcs.
        foreach (var combatant in enc.Combatants.Values)
        {
            combatant.DamagePct = enc.TotalDamage > 0 ? (double)combatant.Damage / enc.TotalDamage * 100 : 0;
            combatant.HealedPct = enc.TotalHealing > 0 ? (double)(combatant.EffHealed + combatant.DamageShield) / enc.TotalHealing * 100 : 0;
            combatant.MergedDamagePct = enc.TotalDamage > 0 ? (double)combatant.MergedDamage / enc.TotalDamage * 100 : 0;
            combatant.MergedHealedPct = enc.TotalHealing > 0 ? (double)combatant.MergedHealed / enc.TotalHealing * 100 : 0;
        }
    }

    /// <summary>
    /// Combatants without a damage breakdown are left unchanged. The damage of the removed
    /// abilities is summed from their TotalDamage and subtracted from the combatant.
    /// </summary>
    private void SubtractFromDamageBreakdown(Encounter enc, string combatantName, Combatant combatant)
    {
        if (!enc.AbilityBreakdowns.TryGetValue(combatantName, out var abilityBreakdown))
            return;

        var blacklistedKeys = abilityBreakdown.Abilities
            .Where(kvp => !SyntheticAbilityIds.Contains(kvp.Value.AbilityId) && _blacklist.IsBlacklistedById(kvp.Value.AbilityId))
            .Select(kvp => kvp.Key)
            .ToList();

        if (blacklistedKeys.Count == 0)
            return;

        long removedDamage = 0;
        var removedAbilityNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in blacklistedKeys)
        {
            var ab = abilityBreakdown.Abilities[key];
            removedDamage += ab.TotalDamage;
            removedAbilityNames.Add(ab.AbilityName);
            abilityBreakdown.Abilities.Remove(key);
        }

        long damageBefore = combatant.Damage;
        // The result is clamped at zero: Damage 500 with 700 removed becomes 0, and a debug line
        // records the shortfall.
        combatant.Damage = Math.Max(0, combatant.Damage - removedDamage);
        if (damageBefore - removedDamage < 0)
        {
            _log.Debug($"[EncounterBlacklistFilter] Damage clamp for {combatantName}: wanted -{removedDamage} from {damageBefore}");
        }

        long remainingHits = TotalUsesAcrossBreakdown(abilityBreakdown);
        long remainingCrits = TotalCritsAcrossBreakdown(abilityBreakdown);
        long remainingDhs = TotalDhsAcrossBreakdown(abilityBreakdown);
        long remainingCritDhs = TotalCritDhsAcrossBreakdown(abilityBreakdown);

        // Hits is rebuilt from the remaining abilities' uses instead of being reduced by the
        // removed ones.
        combatant.Hits = (int)Math.Max(0, remainingHits);

        // Per-second uses the encounter duration.
        combatant.EncDps = enc.DurationSeconds > 0
            ? (double)combatant.Damage / enc.DurationSeconds
            : 0;

        // Rates are taken over the remaining hits: 200 hits with 50 crits gives a CritHitPct of
        // 25; with no hits left, all three percentages are 0.
        if (remainingHits > 0)
        {
            combatant.CritHitPct = (double)remainingCrits / remainingHits * 100.0;
            combatant.DirectHitPct = (double)remainingDhs / remainingHits * 100.0;
            combatant.CritDirectHitPct = (double)remainingCritDhs / remainingHits * 100.0;
        }
        else
        {
            combatant.CritHitPct = 0;
            combatant.DirectHitPct = 0;
            combatant.CritDirectHitPct = 0;
        }

        // Recompute MaxHit only if it came from a removed ability.
        if (removedAbilityNames.Contains(combatant.MaxHitName))
        {
            // The match is on ability name, not ID. The strict greater-than keeps the first
            // maximum found on ties, and with no damage left the max hit becomes 0 with an empty
            // name.
            long newMax = 0;
            string newName = "";
            foreach (var ab in abilityBreakdown.Abilities.Values)
            {
                foreach (var dmg in AllDamagesOf(ab))
                {
                    if (dmg > newMax)
                    {
                        newMax = dmg;
                        newName = ab.AbilityName;
                    }
                }
            }
            combatant.MaxHit = newMax;
            combatant.MaxHitName = newName;
        }
    }

    /// <summary>
    /// Healed, effective healing, overheal and shield are each subtracted and clamped at zero on
    /// their own, but only a shortfall in Healed is logged.
    /// </summary>
    private void SubtractFromHealingBreakdown(Encounter enc, string combatantName, Combatant combatant)
    {
        if (!enc.HealingBreakdowns.TryGetValue(combatantName, out var healingBreakdown))
            return;

        var blacklistedKeys = healingBreakdown.Abilities
            .Where(kvp => !SyntheticAbilityIds.Contains(kvp.Value.AbilityId) && _blacklist.IsBlacklistedById(kvp.Value.AbilityId))
            .Select(kvp => kvp.Key)
            .ToList();

        if (blacklistedKeys.Count == 0)
            return;

        long removedHealed = 0;
        long removedEffHealed = 0;
        long removedOverheal = 0;
        long removedShield = 0;
        var removedAbilityNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in blacklistedKeys)
        {
            var ab = healingBreakdown.Abilities[key];
            removedHealed += ab.TotalHealing;
            removedEffHealed += ab.TotalEffectiveHealing;
            removedOverheal += ab.TotalOverheal;
            removedShield += ab.TotalShield;
            removedAbilityNames.Add(ab.AbilityName);
            healingBreakdown.Abilities.Remove(key);
        }

        long healedBefore = combatant.Healed;
        combatant.Healed = Math.Max(0, combatant.Healed - removedHealed);
        combatant.EffHealed = Math.Max(0, combatant.EffHealed - removedEffHealed);
        combatant.OverHeal = Math.Max(0, combatant.OverHeal - removedOverheal);
        combatant.DamageShield = Math.Max(0, combatant.DamageShield - removedShield);
        if (healedBefore - removedHealed < 0)
        {
            _log.Debug($"[EncounterBlacklistFilter] Healed clamp for {combatantName}: wanted -{removedHealed} from {healedBefore}");
        }

        // Per-second healing counts effective healing plus shields, matching how TotalHealing is
        // summed.
        combatant.EncHps = enc.DurationSeconds > 0
            ? (double)(combatant.EffHealed + combatant.DamageShield) / enc.DurationSeconds
            : 0;

        // As with max hit, the heal is looked up by name, and a breakdown with no amounts left
        // gives 0 with an empty name.
        if (removedAbilityNames.Contains(combatant.MaxHealName))
        {
            long newMax = 0;
            string newName = "";
            foreach (var ab in healingBreakdown.Abilities.Values)
            {
                foreach (var amt in ab.HealingAmounts)
                {
                    if (amt > newMax)
                    {
                        newMax = amt;
                        newName = ab.AbilityName;
                    }
                }
            }
            combatant.MaxHeal = newMax;
            combatant.MaxHealName = newName;
        }
    }
}
