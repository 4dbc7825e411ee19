/*
 * Accumulates healing and overheal into per-ability healing breakdowns on the Encounter, creating
 * each combatant's breakdown on first use. The entry points differ in how they move
 * TrackedEffectiveHealingTotal. Plain healing adds the full amount and overheal alone adds
 * nothing. The combined call adds healing minus overheal, and per-target calls leave the total
 * alone.
 */
using System.Collections.Generic;
using RentaRia.Models;

namespace RentaRia.Services.Breakdown;

/// <summary>
/// Handles healing breakdown tracking for abilities and targets.
/// </summary>
public class HealingBreakdownHandler
{
    public void AddHealing(Encounter encounter, string combatantKey, string abilityId, string abilityName, long healing)
    {
        // The breakdown is created with the combatant key as its name, and later calls for the
        // same key reuse it.
        if (!encounter.HealingBreakdowns.ContainsKey(combatantKey))
        {
            encounter.HealingBreakdowns[combatantKey] = new CombatantHealingBreakdown
            {
                CombatantName = combatantKey
            };
        }

        var breakdown = encounter.HealingBreakdowns[combatantKey];
        breakdown.GetOrCreateAbility(abilityId, abilityName).AddHealing(healing);
        breakdown.TrackedEffectiveHealingTotal += healing;
    }

    public void AddOverheal(Encounter encounter, string combatantKey, string abilityId, string abilityName, long overheal)
    {
        // Add overheal to healing breakdown
        if (!encounter.HealingBreakdowns.ContainsKey(combatantKey))
        {
            encounter.HealingBreakdowns[combatantKey] = new CombatantHealingBreakdown
            {
                CombatantName = combatantKey
            };
        }

        // Only the ability entry changes; the tracked effective total stays as it was.
        encounter.HealingBreakdowns[combatantKey].GetOrCreateAbility(abilityId, abilityName).AddOverheal(overheal);
    }

    public void AddHealingWithOverheal(Encounter encounter, string combatantKey, string abilityId, string abilityName, long healing, long overheal)
    {
        // Combined method for healing with overheal tracking
        if (!encounter.HealingBreakdowns.ContainsKey(combatantKey))
        {
            encounter.HealingBreakdowns[combatantKey] = new CombatantHealingBreakdown
            {
                CombatantName = combatantKey
            };
        }

        var breakdown = encounter.HealingBreakdowns[combatantKey];
        var healingEntry = breakdown.GetOrCreateAbility(abilityId, abilityName);
        healingEntry.AddHealing(healing);
        healingEntry.AddOverheal(overheal);
        // Example: healing 1000 with overheal 300 adds 700; an overheal larger than the healing
        // makes the addition negative.
        breakdown.TrackedEffectiveHealingTotal += healing - overheal;
    }

    public void AddTargetHealing(Encounter encounter, string combatantKey, string targetKey, string abilityId, string abilityName, long healing, long overheal)
    {
        if (!encounter.TargetHealingBreakdowns.TryGetValue(combatantKey, out var targetDict))
        {
            targetDict = new Dictionary<string, CombatantHealingBreakdown>();
            encounter.TargetHealingBreakdowns[combatantKey] = targetDict;
        }

        if (!targetDict.TryGetValue(targetKey, out var targetBreakdown))
        {
            // Named after the healer, not the target; the target lives only in the inner
            // dictionary key.
            targetBreakdown = new CombatantHealingBreakdown { CombatantName = combatantKey };
            targetDict[targetKey] = targetBreakdown;
        }

        var healingEntry = targetBreakdown.GetOrCreateAbility(abilityId, abilityName);
        healingEntry.AddHealing(healing);
        // Overheal of zero or less is not recorded here, unlike the combined method, which passes
        // any value through.
        if (overheal > 0)
        {
            healingEntry.AddOverheal(overheal);
        }
    }
}
