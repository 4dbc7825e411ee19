using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services.Breakdown;
using RentaRia.Services.LogParsing;
using RentaRia.Utilities;

namespace RentaRia.Services.Calculation;

/// <summary>
/// Computes derived damage/healing stats from the LogLine combatant totals:
/// DoT and HoT synthesis, shield synthesis, and DoT tick → buff allocation.
/// Produces derived values only; combatant totals are never modified.
/// </summary>
public class DerivedStatsCalculator
{
    // Dedup for shield diagnostic logging — only log when values change.
    // Cleared on fight start.
    private readonly Dictionary<string, (long act, long tracked, long general)> _lastLoggedShields = new();

    // Dedup for the DoT-overflow warning — only warn when the per-combatant
    // overflow changes. No collapse is applied: DoT allocation proceeds
    // on the estimate regardless.
    private readonly Dictionary<string, long> _lastLoggedDotOverflow = new();

    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly NamingHelper _namingHelper;
    private readonly BreakdownService _breakdownService;

    public DerivedStatsCalculator(
        Configuration config,
        IPluginLog log,
        NamingHelper namingHelper,
        BreakdownService breakdownService)
    {
        _config = config;
        _log = log;
        _namingHelper = namingHelper;
        _breakdownService = breakdownService;
    }

    /// <summary>
    /// Clears per-fight log-dedup caches. Called on fight start.
    /// </summary>
    public void ClearCache()
    {
        _lastLoggedShields.Clear();
        _lastLoggedDotOverflow.Clear();
    }

    /// <summary>
    /// Post-processing: Calculate derived stats from combatant data.
    /// This ensures we have final merged values after namespaces are combined.
    /// If context is provided, also apply DoT buff allocation for raid buff tracking.
    /// </summary>
    public void UpdateDerivedStats(
        Encounter encounter,
        LogParsingContext? context = null)
    {
        var hasDotDamage = false; // Track if ANY combatant in this encounter had DoT damage

        foreach (var combatant in encounter.Combatants.Values)
        {
            var combatantName = combatant.Name;
            var combatantKey = _namingHelper.GetCombatantKey(combatantName);

            // Reset synthesis-overflow trackers before re-evaluating — config-gated.
            if (_config.EnableDotHotEstimation)
            {
                encounter.DotEstimationOverflow.Remove(combatantKey);
                encounter.HotEstimationOverflow.Remove(combatantKey);
            }
            // Calculate Missing DoT/HoT damage
            // Missing = ACT Total (ground truth) - All Tracked Sources
            // ACT Total DOES include DoT/HoT if they're applied during the fight

            // Calculate total damage from all sources:
            // 1. Player abilities (ALL damage including BLM Thunder) - calculate from AbilityBreakdowns
            long playerAbilityDamage = 0;
            long damageWithoutDot = 0; // Damage excluding DOT pseudo-ability
            if (encounter.AbilityBreakdowns.TryGetValue(combatantKey, out var damageBreakdown))
            {
                foreach (var ability in damageBreakdown.Abilities.Values)
                {
                    // Skip synthetic DOT pseudo-entry AND ability entries whose NAME is the
                    // DoT allocation sink.
                    if (ability.AbilityId == "DOT" || ability.AbilityName == "DoTs + Unknowns")
                        continue;

                    var abilityDmg = ability.TotalDamage;
                    playerAbilityDamage += abilityDmg;

                    // Also calculate damage excluding DOT ticks (for zone DoT detection)
                    if (ability.AbilityId == null || !ability.AbilityId.StartsWith("DOT_", StringComparison.Ordinal))
                    {
                        damageWithoutDot += abilityDmg;
                    }
                }
            }

            // 2. Total DoT/HoT detected from log
            // ACT's Damage includes ALL damage (player + DoT + HoT), but NOT pet damage
            // DamageFromPets is separate from Damage, so we just subtract DoT/HoT
            var dotMissing = combatant.Damage - playerAbilityDamage;

            // 2b. Calculate DoT damage excluding DOT ticks (for detecting zone/DoT scenarios)
            // This prevents DOT ticks from masking the discrepancy
            // BUT: Don't go negative - ACT/log total is authoritative
            var adjustedDotMissing = Math.Max(0, combatant.Damage - damageWithoutDot);

            // Store the adjusted DoT missing damage for later use (both encounter and context)
            if (adjustedDotMissing > 0)
            {
                hasDotDamage = true; // Mark that we found at least one combatant with DoT
                if (context != null && _config.CalculateRaidDpsMetrics)
                {
                    ApplyDotBuffAllocation(combatantKey, adjustedDotMissing, encounter, context);
                }
            }

            // Create DOT ability entry if we have missing damage from pre-fight DoTs
            // BUT: Only if we don't exceed ACT's total (ACT is authoritative)
            if (encounter.AbilityBreakdowns.TryGetValue(combatantKey, out var dmgBreakdown))
            {
                if (dotMissing > 0)
                {
                    var dotAbility = dmgBreakdown.GetOrCreateAbility("DOT", "DoTs + Unknowns");
                    dotAbility.NormalHits = 0;
                    dotAbility.CriticalHits = 0;
                    dotAbility.DirectHits = 0;
                    dotAbility.CritDirectHits = 0;
                    dotAbility.NormalDamages.Clear();
                    dotAbility.CriticalDamages.Clear();
                    dotAbility.DirectHitDamages.Clear();
                    dotAbility.CritDirectHitDamages.Clear();

                    // Add the missing damage as a single entry
                    dotAbility.NormalDamages.Add(dotMissing);
                    dotAbility.NormalHits = 1;

                }
                else
                {
                    // No missing DoT - combatant has negative or zero dotMissing
                    // This typically means ACT/log total < combatant tracked damage (partial logs, late join, etc)
                    // Instead of creating a fake "DoT + Unknown" entry, remove any existing one
                    dmgBreakdown.Abilities.Remove("DOT");

                    if (dotMissing < 0)
                    {
                        if (_config.EnableDotHotEstimation)
                        {
                            var phantomMissing = -dotMissing;
                            var alarmThreshold = Math.Max(10_000L, (long)(combatant.Damage * 0.02));
                            if (phantomMissing > alarmThreshold)
                            {
                                encounter.DotEstimationOverflow[combatantKey] = phantomMissing;
                                if (!_lastLoggedDotOverflow.TryGetValue(combatantKey, out var lastLogged) || lastLogged != phantomMissing)
                                {
                                    _log.Warning($"[DoT-Estimation] {combatantName}: Estimated DoT damage exceeds ACT total by {phantomMissing} - estimates unreliable this fight");
                                    _lastLoggedDotOverflow[combatantKey] = phantomMissing;
                                }
                            }
                            else if (_config.DebugMode)
                            {
                                // Small overflow: expected drift below the alarm threshold. Info only — not alarmed.
                                _log.Debug($"[DoT-Estimation] {combatantName}: Estimated DoT damage exceeds ACT total by {phantomMissing} (below alarm threshold {alarmThreshold} - expected drift, not alarmed)");
                            }
                        }
                        else if (_config.DebugMode)
                        {
                            _log.Warning($"[DoT] {combatantName}: Tracked damage ({playerAbilityDamage}) exceeds ACT total ({combatant.Damage})");
                        }
                    }
                }
            }
            else if (dotMissing > 0)
            {
                // No Damage breakdown exists while the combatant record carries damage — create one when missing damage is real.
                _breakdownService.AddDamage(encounter, combatantKey, "DOT", "DoTs + Unknowns", dotMissing);
            }

            // Calculate Missing HoT healing (when tracking HoTs)
            // Missing = ACT Total (ground truth) - Player healing

            // Calculate total effective healing from all player abilities/statuses
            long playerHealingTotal = 0;
            long healingOverhealTotal = 0;
            long shieldTracked = 0;

            if (encounter.HealingBreakdowns.TryGetValue(combatantKey, out var healBreakdown))
            {
                foreach (var ability in healBreakdown.Abilities.Values)
                {
                    // Skip our own tracking entries
                    if (ability.AbilityId == "HOT" || ability.AbilityName == "HoTs + Unknown" ||
                        ability.AbilityId == "SHIELD" || ability.AbilityName == "General Shields")
                        continue;

                    // TotalEffectiveHealing = Net healing (raw - overheal)
                    playerHealingTotal += ability.TotalEffectiveHealing;
                    healingOverhealTotal += ability.TotalOverheal;
                    shieldTracked += ability.TotalShield;
                }
            }

            // ACT's EffectiveHealing excludes shields/overheal, so gap vs net healing = missing HoT
            var hotAlreadyDetected = playerHealingTotal;
            var hotMissing = combatant.EffHealed - hotAlreadyDetected;

            if (encounter.HealingBreakdowns.TryGetValue(combatantKey, out var healBreakdown2))
            {
                if (hotMissing > 0)
                {
                    // Create HOT ability entry
                    var hotAbility = healBreakdown2.GetOrCreateAbility("HOT", "HoTs + Unknown");
                    hotAbility.TotalUses = 0;
                    hotAbility.HealingAmounts.Clear();
                    hotAbility.TotalOverheal = 0;

                    // Add total healing in one call (skip per-tick iteration)
                    hotAbility.HealingAmounts.Add(hotMissing);
                    hotAbility.TotalUses = 1; // Single synthetic use
                    hotAbility.TotalOverheal = 0; // No overheal per-tick (ACT doesn't give us that granularity)
                }
                else
                {
                    // No missing HoT - combatant has negative or zero hotMissing
                    // Remove HOT pseudo-ability when player healing exceeds ACT total
                    healBreakdown2.Abilities.Remove("HOT");

                    if (hotMissing < 0)
                    {
                        if (_config.EnableDotHotEstimation)
                        {
                            var phantomMissing = -hotMissing;
                            var alarmThreshold = Math.Max(10_000L, (long)(combatant.EffHealed * 0.02));
                            if (phantomMissing > alarmThreshold)
                            {
                                encounter.HotEstimationOverflow[combatantKey] = phantomMissing;
                            }
                        }
                        else if (_config.DebugMode)
                        {
                            _log.Warning($"[HoT] {combatantName}: Tracked healing ({playerHealingTotal}) exceeds ACT effective healing ({combatant.EffHealed})");
                        }
                    }
                }
            }else if(hotMissing > 0 && hotAlreadyDetected == 0)
            {
                // No HealingBreakdown entry exists for this combatant — create one when missing healing is real.
                _breakdownService.AddHealingWithOverheal(encounter, combatantKey, "HOT", "HoTs + Unknown", hotMissing, 0);
            }

            // Calculate Missing Shield damage
            // Missing = ACT DamageShield (ground truth) - Player abilities that grant shields
            // Shields always come from SOMEONE, so missing amount = general shields (untracked sources)
            var shieldMissing = combatant.DamageShield - shieldTracked;

            // DEBUG: Log shield calculation for troubleshooting (only when values change)
            if (_config.DebugMode)
            {
                var shieldState = (act: combatant.DamageShield, tracked: shieldTracked, general: shieldMissing);
                if (!_lastLoggedShields.TryGetValue(combatantKey, out var last) || last != shieldState)
                {
                    _log.Info($"[Shield-Calc] {combatantKey}: ACT={combatant.DamageShield}, Tracked={shieldTracked}, General={shieldMissing}");
                    _lastLoggedShields[combatantKey] = shieldState;
                }
            }

            if (encounter.HealingBreakdowns.TryGetValue(combatantKey, out var healBreakdown3))
            {
                if (shieldMissing > 0)
                {
                    // Create or update general shield breakdown
                    var generalShield = healBreakdown3.GetOrCreateAbility("SHIELD", "General Shields");
                    generalShield.TotalUses = 0;
                    generalShield.HealingAmounts.Clear();
                    generalShield.TotalOverheal = 0;
                    generalShield.TotalShield = 0;

                    // Set back to authoritative missing value
                    generalShield.TotalShield = shieldMissing;
                    generalShield.TotalUses = 1; // Single synthetic use
                }
                else
                {
                    // No missing shield - combatant has negative or zero shieldMissing
                    // Remove SHIELD pseudo-entry when tracked shields exceed ACT's DamageShield
                    healBreakdown3.Abilities.Remove("SHIELD");

                    if (shieldMissing < 0 && _config.DebugMode)
                    {
                        _log.Warning($"[Shield] {combatantName}: Tracked shields ({shieldTracked}) exceeds ACT DamageShield ({combatant.DamageShield})");
                    }
                }
            }else if (shieldMissing > 0 && shieldTracked == 0)  // done here so we aren't adding them in twice to Net Healing
            {
                _breakdownService.AddShield(encounter, combatantKey, "SHIELD", "General Shields", shieldMissing);
            }
        }

        if (context != null)
        {
            if (hasDotDamage)
            {
                // Clear timestamps after processing to avoid affecting next encounter (e.g., dungeon boss fight)
                var timestampCount = context.DotTickTimestamps.Count;
                context.DotTickTimestamps.Clear();
                if (_config.DebugMode) _log.Info($"[DOT-TIMESTAMPS] Cleared {timestampCount} timestamps after processing (consumed)");
            }
            else if (context.DotTickTimestamps.Count > 0 && _config.DebugMode)
            {
                _log.Info($"[DOT-TIMESTAMPS] Keeping {context.DotTickTimestamps.Count} timestamps (no deltas found yet)");
            }
        }
    }

    /// <summary>
    /// Apply buff allocation to missing DoT damage.
    /// Distributes pre-fight DoT damage across buff active during DoT ticks.
    /// </summary>
    private void ApplyDotBuffAllocation(
        string combatantKey,
        long dotDamage,
        Encounter encounter,
        LogParsingContext context)
    {
        // Check if buff tracking is available
        if (context.BuffSnapshotBuilder == null || context.BuffAllocationMath == null)
            return;

        // If no timestamps available, create synthetic one from first entry
        // This happens when DOT ticks appear in the first entry (encounter start with pre-fight DOTs)
        var timestamps = context.DotTickTimestamps;
        if (timestamps.Count == 0)
        {
            timestamps.Add(DateTime.Now); // Use current time as approximation
            if (_config.DebugMode) _log.Warning($"[DOT-ALLOC] {combatantKey}: No timestamps but has {dotDamage} DoT damage - using fallback timestamp");
        }

        // Ensure combatant state exists
        if (!context.CombatantStates.ContainsKey(combatantKey))
        {
            context.CombatantStates[combatantKey] = new InternalCombatantState();
        }

        var state = context.CombatantStates[combatantKey];

        // dotDamage is the encounter's running total; earlier passes allocated what they saw of it
        dotDamage -= (long)state.TotalMissingDamage;
        if (dotDamage <= 0)
            return;

        if (!encounter.Combatants.TryGetValue(combatantKey, out _))
        {
            if (_config.DebugMode) _log.Warning($"[DOT-ALLOC] {combatantKey}: Combatant not found in encounter");
            return;
        }

        // Find actor ID for this combatant
        string? actorId = null;
        foreach (var kvp in context.ActorIdByName)
        {
            if (_namingHelper.GetCombatantKey(kvp.Key) == combatantKey)
            {
                actorId = kvp.Value;
                break;
            }
        }

        if (actorId == null)
        {
            if (_config.DebugMode) _log.Warning($"[DOT-ALLOC] {combatantKey}: Could not find actor ID");
            return;
        }

        // Process each DOT tick with its specific timestamp
        var tickCount = timestamps.Count;

        // Track aggregated allocations across all ticks
        var neutralDamageTotal = 0.0;
        var selfBuffDamageTotal = 0.0;
        var externalBuffDamageTotal = 0.0;
        var buffAllocationTotal = new Dictionary<string, double>();
        var knownSourceIdsThisFight = new Dictionary<string, string>(); // sourceId -> sourceName


        foreach (var tickTimestamp in timestamps)
        {
            // Build buff snapshot for THIS tick's timestamp
            var buffSnapshot = context.BuffSnapshotBuilder.Build(
                tickTimestamp,
                actorId,  // Self actor ID
                "0",      // No target for DOT buff snapshot
                0,        // No job ID preference
                state.BaseStatsSnapshot  // Use base stats if available
            );

            // Calculate per-tick damage (total DOT damage / tick count)
            var perTickDamage = (int)(dotDamage / timestamps.Count);

            // Store the tick as a damage event when buffs were active and the state isn't frozen.
            if ((buffSnapshot.DamageBuffs.Count > 0 || buffSnapshot.CritRateBuffs.Count > 0 || buffSnapshot.DirectHitRateBuffs.Count > 0) && !state.IsFrozen)
            {
                var dotHit = new StoredDamageEvent
                {
                    Timestamp = tickTimestamp,
                    Damage = perTickDamage,
                    HitType = HitType.Normal,
                    IsDoT = true,
                    Snapshot = buffSnapshot
                };
                state.StoredDamageEvents.Add(dotHit);
            }

            var dotAlloc = context.BuffAllocationMath.AllocateDotDamage(perTickDamage, buffSnapshot);

            // A non-finite result means the allocation is invalid for this tick:
            // nothing is attributed and the tick is skipped.
            if (!dotAlloc.HasFiniteAllocations())
            {
                encounter.NonFiniteAllocationEvents++;
                if (encounter.NonFiniteAllocationEvents == 1 && _config.DebugMode)
                {
                    _log.Warning($"[DOT-ALLOC] Non-finite buff allocation for {combatantKey} DoT tick - skipped. " +
                        "Allocation math bug; further events this encounter counted silently.");
                }

                continue;
            }

            // Accumulate aggregated results
            neutralDamageTotal += dotAlloc.NeutralDamage;
            selfBuffDamageTotal += dotAlloc.SelfBuffDamage;
            externalBuffDamageTotal += dotAlloc.ExternalBuffDamage;

            foreach (var (buffKey, damage) in dotAlloc.BuffAllocations)
            {
                if (!buffAllocationTotal.ContainsKey(buffKey))
                    buffAllocationTotal[buffKey] = 0;
                buffAllocationTotal[buffKey] += damage;
            }

            // Track known sources discovered in this snapshot (defer updates to state)
            foreach (var buff in buffSnapshot.DamageBuffs.Concat(buffSnapshot.CritRateBuffs).Concat(buffSnapshot.DirectHitRateBuffs))
            {
                if (!knownSourceIdsThisFight.ContainsKey(buff.SourceId))
                {
                    knownSourceIdsThisFight[buff.SourceId] = buff.SourceName;
                }
            }

            // Cross-player give-to-take mapping.
            // Keys are buffSourceId:buffName; self allocations are skipped and
            // credit is recorded on BOTH sides (giver and taker).
            foreach (var (composite, damage) in dotAlloc.BuffAllocations)
            {
                var split = composite.Split(':');
                if (split.Length != 2)
                    continue;

                var buffSourceId = split[0];
                var buffName = split[1];
                if (buffSourceId == actorId || !knownSourceIdsThisFight.TryGetValue(buffSourceId, out var sourceName))
                {
                    continue;
                }

                var pkey = context.PetHelper.GetCombatantKeyForSource(buffSourceId, sourceName, encounter);
                if (!context.CombatantStates.ContainsKey(pkey))
                {
                    context.CombatantStates[pkey] = new InternalCombatantState();
                }

                if (!context.CombatantStates[pkey].BuffDamageGivenByBuff.ContainsKey(combatantKey))
                    context.CombatantStates[pkey].BuffDamageGivenByBuff[combatantKey] = new Dictionary<string, double>();
                if (!context.CombatantStates[pkey].BuffDamageGivenByBuff[combatantKey].ContainsKey(buffName))
                    context.CombatantStates[pkey].BuffDamageGivenByBuff[combatantKey][buffName] = 0;
                context.CombatantStates[pkey].BuffDamageGivenByBuff[combatantKey][buffName] += damage;

                if (!state.BuffDamageTakenByBuff.ContainsKey(pkey))
                    state.BuffDamageTakenByBuff[pkey] = new Dictionary<string, double>();
                if (!state.BuffDamageTakenByBuff[pkey].ContainsKey(buffName))
                    state.BuffDamageTakenByBuff[pkey][buffName] = 0;
                state.BuffDamageTakenByBuff[pkey][buffName] += damage;
            }
        }

        // Update total damage for this encounter
        state.TotalMissingDamage += dotDamage;

        // Update general buff trackers
        state.BuffDamageGainedFromOthers += externalBuffDamageTotal;
        state.BuffDamageGainedFromSelf += selfBuffDamageTotal;

        // ========================================================================
        // Each NON-SELF buff source credits its total in-fight DoT allocation
        // for this player to its own "given to others" total.
        // Sources are keyed per composite "buffSourceId:buffName".
        // ========================================================================
        var inFightSourceTotals = new Dictionary<string, double>(); // sourceId -> total in-fight alloc

        // Build per-source in-fight DoT allocation totals across all beneficiaries
        foreach (var (composite, amount) in buffAllocationTotal)
        {
            var split = composite.Split(':');
            if (split.Length != 2)
                continue;
            var buffSourceIdKey = split[0];

            // Exclude SELF allocations.
            if (buffSourceIdKey == actorId)
                continue;

            if (!inFightSourceTotals.ContainsKey(buffSourceIdKey))
                inFightSourceTotals[buffSourceIdKey] = 0;
            inFightSourceTotals[buffSourceIdKey] += amount;
        }

        // Distribute each source's in-fight allocation total to its combatant
        foreach (var (buffSourceIdKey, sourceTotal) in inFightSourceTotals)
        {
            // Resolve source name from this fight's snapshots
            if (!knownSourceIdsThisFight.TryGetValue(buffSourceIdKey, out var sourceName))
                continue;

            var distributorKey = context.PetHelper.GetCombatantKeyForSource(buffSourceIdKey, sourceName, encounter);
            if (!context.CombatantStates.ContainsKey(distributorKey))
            {
                context.CombatantStates[distributorKey] = new InternalCombatantState();
            }

            context.CombatantStates[distributorKey].BuffDamageGivenToOthers += sourceTotal;
        }

        if (_config.DebugMode) _log.Info($"[DOT-ALLOC] {combatantKey}: Processed {tickCount} ticks, Total={dotDamage}, " +
                          $"Neutral={neutralDamageTotal:F1}, Self={selfBuffDamageTotal:F1}, External={externalBuffDamageTotal:F1}");
    }
}
