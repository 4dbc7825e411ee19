/*
 * Forwards every breakdown call unchanged to one of three handlers (damage, healing or shield) and
 * adds no logic of its own. The handlers keep no fields, so each call reads and writes only the
 * dictionaries on the Encounter passed in, and one service instance can serve any number of
 * encounters. Shield calls write into the same healing dictionaries the healing handler uses, so
 * the two share per-combatant breakdown objects.
 */
using RentaRia.Models;

namespace RentaRia.Services.Breakdown;

/// <summary>
/// Main service that coordinates all breakdown tracking.
/// Delegates to specialized handlers for damage, healing, and shields.
/// </summary>
public class BreakdownService
{
    /// <summary>
    /// Created once in the constructor and reused for every call; none of these handlers holds
    /// per-encounter data.
    /// </summary>
    private readonly DamageBreakdownHandler _damageHandler;
    private readonly HealingBreakdownHandler _healingHandler;
    private readonly ShieldBreakdownHandler _shieldHandler;

    public BreakdownService()
    {
        _damageHandler = new DamageBreakdownHandler();
        _healingHandler = new HealingBreakdownHandler();
        _shieldHandler = new ShieldBreakdownHandler();
    }

    #region Damage Breakdown

    /// <summary>
    /// Crit and direct-hit flags default to false, so a caller that omits them records a normal
    /// hit; this is the only damage path that raises the combatant's tracked damage total.
    /// </summary>
    public void AddDamage(Encounter encounter, string combatantKey, string abilityId, string abilityName, long damage, bool isCrit = false, bool isDirectHit = false)
    {
        _damageHandler.AddDamage(encounter, combatantKey, abilityId, abilityName, damage, isCrit, isDirectHit);
    }

    /// <summary>
    /// Auto-attacks are stored under the fixed ability id "Swing", with displayName passed as the
    /// ability name, so all swings from one combatant share one entry.
    /// </summary>
    public void AddAutoAttackDamage(Encounter encounter, string combatantKey, string displayName, long damage, bool isCrit = false, bool isDirectHit = false)
    {
        _damageHandler.AddAutoAttackDamage(encounter, combatantKey, displayName, damage, isCrit, isDirectHit);
    }

    public void AddTargetDamage(Encounter encounter, string combatantKey, string targetKey, string abilityId, string abilityName, long damage, bool isCrit = false, bool isDirectHit = false)
    {
        _damageHandler.AddTargetDamage(encounter, combatantKey, targetKey, abilityId, abilityName, damage, isCrit, isDirectHit);
    }

    /// <summary>
    /// Records the hit twice: once in the victim's overall damage-taken breakdown and once under
    /// the attacker. Each of the two views receives the full damage once.
    /// </summary>
    public void AddDamageTaken(Encounter encounter, string victimKey, string attackerKey, string abilityId, string abilityName, long damage, bool isCrit = false, bool isDirectHit = false)
    {
        _damageHandler.AddDamageTaken(encounter, victimKey, attackerKey, abilityId, abilityName, damage, isCrit, isDirectHit);
    }

    #endregion

    #region Healing Breakdown

    public void AddHealing(Encounter encounter, string combatantKey, string abilityId, string abilityName, long healing)
    {
        _healingHandler.AddHealing(encounter, combatantKey, abilityId, abilityName, healing);
    }

    public void AddOverheal(Encounter encounter, string combatantKey, string abilityId, string abilityName, long overheal)
    {
        _healingHandler.AddOverheal(encounter, combatantKey, abilityId, abilityName, overheal);
    }

    /// <summary>
    /// Records healing and overheal on one ability entry and raises the tracked effective total by
    /// healing minus overheal.
    /// </summary>
    public void AddHealingWithOverheal(Encounter encounter, string combatantKey, string abilityId, string abilityName, long healing, long overheal)
    {
        _healingHandler.AddHealingWithOverheal(encounter, combatantKey, abilityId, abilityName, healing, overheal);
    }

    public void AddTargetHealing(Encounter encounter, string combatantKey, string targetKey, string abilityId, string abilityName, long healing, long overheal)
    {
        _healingHandler.AddTargetHealing(encounter, combatantKey, targetKey, abilityId, abilityName, healing, overheal);
    }

    #endregion

    #region Shield Breakdown

    /// <summary>
    /// Shields go into the healing breakdowns rather than a separate store, and they leave the
    /// tracked effective healing total unchanged.
    /// </summary>
    public void AddShield(Encounter encounter, string combatantKey, string abilityId, string abilityName, long shieldAmount)
    {
        _shieldHandler.AddShield(encounter, combatantKey, abilityId, abilityName, shieldAmount);
    }

    public void AddTargetShield(Encounter encounter, string combatantKey, string targetKey, string abilityId, string abilityName, long shieldAmount)
    {
        _shieldHandler.AddTargetShield(encounter, combatantKey, targetKey, abilityId, abilityName, shieldAmount);
    }

    #endregion
}
