/*
 * Accumulates damage events into per-ability breakdowns held on the Encounter. It creates any
 * missing dictionary level and breakdown object on first use, so callers never prepare them. Three
 * views are kept: per source, per source and target, and damage taken per victim and per
 * victim-and-attacker. Only the per-source view also keeps a running TrackedDamageTotal.
 */
using System.Collections.Generic;
using RentaRia.Models;

namespace RentaRia.Services.Breakdown;

/// <summary>
/// Handles damage breakdown tracking for abilities, targets, and damage taken.
/// </summary>
public class DamageBreakdownHandler
{
    public void AddDamage(Encounter encounter, string combatantKey, string abilityId, string abilityName, long damage, bool isCrit, bool isDirectHit)
    {
        // The first hit for this key creates the breakdown and later hits reuse it, so repeated
        // calls accumulate rather than replace.
        if (!encounter.AbilityBreakdowns.ContainsKey(combatantKey))
        {
            encounter.AbilityBreakdowns[combatantKey] = new CombatantAbilityBreakdown
            {
                CombatantName = combatantKey
            };
        }

        var breakdown = encounter.AbilityBreakdowns[combatantKey];
        breakdown.GetOrCreateAbility(abilityId, abilityName).AddDamage(damage, isCrit, isDirectHit);
        // Only this method adds to TrackedDamageTotal; target and damage-taken records leave it
        // unchanged, and auto-attacks reach it through here.
        breakdown.TrackedDamageTotal += damage;
    }

    public void AddAutoAttackDamage(Encounter encounter, string combatantKey, string displayName, long damage, bool isCrit, bool isDirectHit)
    {
        AddDamage(encounter, combatantKey, "Swing", displayName, damage, isCrit, isDirectHit);
    }

    public void AddTargetDamage(Encounter encounter, string combatantKey, string targetKey, string abilityId, string abilityName, long damage, bool isCrit, bool isDirectHit)
    {
        if (!encounter.TargetDamageBreakdowns.TryGetValue(combatantKey, out var targetDict))
        {
            targetDict = new Dictionary<string, CombatantAbilityBreakdown>();
            encounter.TargetDamageBreakdowns[combatantKey] = targetDict;
        }

        if (!targetDict.TryGetValue(targetKey, out var targetBreakdown))
        {
            // CombatantName holds the attacker key, not the target; the target is known only from
            // the dictionary key.
            targetBreakdown = new CombatantAbilityBreakdown { CombatantName = combatantKey };
            targetDict[targetKey] = targetBreakdown;
        }

        targetBreakdown.GetOrCreateAbility(abilityId, abilityName).AddDamage(damage, isCrit, isDirectHit);
    }

    public void AddDamageTaken(Encounter encounter, string victimKey, string attackerKey, string abilityId, string abilityName, long damage, bool isCrit, bool isDirectHit)
    {
        // Add to victim's damage taken breakdown
        if (!encounter.DamageTakenBreakdowns.TryGetValue(victimKey, out var victimBreakdown))
        {
            victimBreakdown = new CombatantAbilityBreakdown { CombatantName = victimKey };
            encounter.DamageTakenBreakdowns[victimKey] = victimBreakdown;
        }
        // The victim view groups by ability only and loses who dealt the damage; the block below
        // keeps that split.
        victimBreakdown.GetOrCreateAbility(abilityId, abilityName).AddDamage(damage, isCrit, isDirectHit);

        // Add to victim's damage taken by attacker breakdown
        if (!encounter.DamageTakenByAttacker.TryGetValue(victimKey, out var attackerDict))
        {
            attackerDict = new Dictionary<string, CombatantAbilityBreakdown>();
            encounter.DamageTakenByAttacker[victimKey] = attackerDict;
        }

        if (!attackerDict.TryGetValue(attackerKey, out var attackerBreakdown))
        {
            // Named after the attacker, since this breakdown lists what that attacker's abilities
            // did to the victim.
            attackerBreakdown = new CombatantAbilityBreakdown { CombatantName = attackerKey };
            attackerDict[attackerKey] = attackerBreakdown;
        }
        attackerBreakdown.GetOrCreateAbility(abilityId, abilityName).AddDamage(damage, isCrit, isDirectHit);
    }
}
