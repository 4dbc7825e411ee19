/*
 * Records shield amounts into the same healing breakdown dictionaries the healing handler fills,
 * either per source or per source and target, creating missing levels on first use. Neither method
 * changes TrackedEffectiveHealingTotal.
 */
using System.Collections.Generic;
using RentaRia.Models;

namespace RentaRia.Services.Breakdown;

/// <summary>
/// Handles shield (barrier) breakdown tracking.
/// </summary>
public class ShieldBreakdownHandler
{
    public void AddShield(Encounter encounter, string combatantKey, string abilityId, string abilityName, long shieldAmount)
    {
        if (!encounter.HealingBreakdowns.ContainsKey(combatantKey))
        {
            encounter.HealingBreakdowns[combatantKey] = new CombatantHealingBreakdown
            {
                CombatantName = combatantKey
            };
        }

        // If the source already has a healing breakdown, the shield is added to that existing
        // object rather than a new one.
        encounter.HealingBreakdowns[combatantKey].GetOrCreateAbility(abilityId, abilityName).AddShield(shieldAmount);
    }

    public void AddTargetShield(Encounter encounter, string combatantKey, string targetKey, string abilityId, string abilityName, long shieldAmount)
    {
        if (!encounter.TargetHealingBreakdowns.TryGetValue(combatantKey, out var targetDict))
        {
            targetDict = new Dictionary<string, CombatantHealingBreakdown>();
            encounter.TargetHealingBreakdowns[combatantKey] = targetDict;
        }

        if (!targetDict.TryGetValue(targetKey, out var targetBreakdown))
        {
            // CombatantName is the shield's source; the target appears only as the dictionary key.
            targetBreakdown = new CombatantHealingBreakdown { CombatantName = combatantKey };
            targetDict[targetKey] = targetBreakdown;
        }

        targetBreakdown.GetOrCreateAbility(abilityId, abilityName).AddShield(shieldAmount);
    }
}
