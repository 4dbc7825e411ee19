using RentaRia.Models.Combat;
using RentaRia.Models;

namespace RentaRia.Services.Combat;

/// <summary>
/// Calculates nDPS, rDPS, and aDPS for combatants in an encounter using ledger-based buff tracking
/// NOTE: This does NOT modify combatant.Damage, which remains the total dealt amount
/// </summary>
public class RaidDpsCalculator
{
    /// <summary>
    /// Calculates DPS metrics for all combatants in the encounter
    /// </summary>
    /// <param name="combatantStates">Dictionary of combatant internal states</param>
    /// <param name="encounter">Encounter to calculate metrics for</param>
    public void CalculateMetrics(Dictionary<string, InternalCombatantState> combatantStates, Encounter? encounter)
    {
        if (encounter == null || encounter.DurationSeconds <= 0)
            return;

        var durationSeconds = encounter.DurationSeconds;

        foreach (var (actorName, state) in combatantStates)
        {
            if (!encounter.Combatants.TryGetValue(actorName, out var combatant))
                continue;

            // nDPS = damage - BuffDamageFromOthers (neutral damage only)
            // rDPS = damage + BuffDamageGivenToOthers - BuffDamageFromOthers (raid damage)
            // aDPS = nDPS (alias)
            // Damage field remains untouched as total dealt

            var neutralDamage = combatant.Damage - state.BuffDamageGainedFromOthers;
            var raidDamage = combatant.Damage + state.BuffDamageGivenToOthers - state.BuffDamageGainedFromOthers;

            // Store corrected damage fields in Combatant for consistent display/saving
            combatant.TotalNeutralDamage = neutralDamage;
            combatant.TotalRaidDamage = raidDamage;

            state.nDPS = neutralDamage / durationSeconds;
            state.rDPS = raidDamage / durationSeconds;
            state.aDPS = state.nDPS;

            // Sanitize DPS values
            if (double.IsNaN(state.nDPS) || double.IsInfinity(state.nDPS)) state.nDPS = 0;
            if (double.IsNaN(state.rDPS) || double.IsInfinity(state.rDPS)) state.rDPS = 0;
            if (double.IsNaN(state.aDPS) || double.IsInfinity(state.aDPS)) state.aDPS = 0;

            // Also set corrected DPS values in Combatant model for consistent display/saving
            combatant.rDPS = state.rDPS;
            combatant.nDPS = state.nDPS;
            combatant.aDPS = state.aDPS;
        }
    }
}
