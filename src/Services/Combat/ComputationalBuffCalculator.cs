/*
 * Recomputes an encounter's buff attribution by replaying its stored damage events.
 * BuffAllocationMath splits each event into per-buff shares. Each share is credited to the buffed
 * combatant as damage taken from that buff and, when the buff came from another combatant, to the
 * applier as damage given. RecalculateEncounter first zeroes the allocation dictionaries and
 * totals, then replays every event through ProcessDamageEvent, and only then derives DPS, so a
 * previous run's totals never add into this one. Events whose allocation is not finite are counted
 * and dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services.Snapshot;
using Dalamud.Plugin.Services;

namespace RentaRia.Services.Combat;

public class ComputationalBuffCalculator
{
    private readonly BuffAllocationMath _buffAllocationMath;
    private readonly IinactWebSocketService _webSocketService;
    private readonly Configuration _config;
    private readonly IPluginLog _log;

    public ComputationalBuffCalculator(IinactWebSocketService webSocketService, Configuration config, IPluginLog log)
    {
        // One allocator instance is created here and reused for every replayed event.
        _buffAllocationMath = new BuffAllocationMath(null);
        _webSocketService = webSocketService;
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Events for which skipPredicate returns true add nothing to any buff total, but DPS below
    /// still starts from combatant.Damage, which this method does not change.
    /// </summary>
    public void RecalculateEncounter(Encounter encounter,
        Func<StoredDamageEvent, bool>? skipPredicate = null)
    {
        // On a missing or empty state map the encounter is left untouched, including its
        // non-finite counter and DPS fields.
        if (encounter == null || encounter.CombatantStates == null || encounter.CombatantStates.Count == 0)
            return;

        // Reset all InternalCombatantState buff allocations for this encounter.
        // Only clear dictionaries — continuous-state fields are NOT cleared.
        foreach (var state in encounter.CombatantStates.Values)
        {
            state.BuffDamageGivenByBuff.Clear();
            state.BuffDamageTakenByBuff.Clear();
            state.BuffDamageGivenToOthers = 0;
            state.BuffDamageGainedFromOthers = 0;
            state.BuffDamageGainedFromSelf = 0;
        }

        // Reset so the count covers this run only; the first-warning check in ProcessDamageEvent
        // relies on the count restarting at zero.
        encounter.NonFiniteAllocationEvents = 0;

        // Iterate all InternalCombatantState and their StoredDamageEvents.
        foreach (var (combatantKey, state) in encounter.CombatantStates)
        {
            if (state.StoredDamageEvents == null || state.StoredDamageEvents.Count == 0)
                continue;

            foreach (var evt in state.StoredDamageEvents)
            {
                if (skipPredicate != null && skipPredicate(evt))
                    continue;
                ProcessDamageEvent(combatantKey, evt, encounter);
            }
        }

        // Compute DPS fields (guard against zero duration to avoid NaN/Infinity).
        if (encounter.DurationSeconds > 0)
        {
            foreach (var (combatantKey, state) in encounter.CombatantStates)
            {
                // States without a matching Combatant, and every state when DurationSeconds is not
                // positive, keep whatever DPS values they already had.
                if (!encounter.Combatants.TryGetValue(combatantKey, out var combatant) || combatant == null)
                    continue;

                // Example: Damage 100000, gained from others 12000, given to others 8000 gives
                // neutral 88000 and raid 96000; over 60 seconds that is about 1466.7 nDPS and 1600
                // rDPS.
                double neutralDamage = combatant.Damage - state.BuffDamageGainedFromOthers;
                double raidDamage = combatant.Damage + state.BuffDamageGivenToOthers - state.BuffDamageGainedFromOthers;

                combatant.TotalNeutralDamage = neutralDamage;
                combatant.TotalRaidDamage = raidDamage;

                state.nDPS = neutralDamage / encounter.DurationSeconds;
                state.rDPS = raidDamage / encounter.DurationSeconds;
                // aDPS is set equal to nDPS here.
                state.aDPS = state.nDPS;

                // These checks keep the DPS fields finite even if the damage inputs are not.
                if (double.IsNaN(state.nDPS) || double.IsInfinity(state.nDPS))
                    state.nDPS = 0;
                if (double.IsNaN(state.rDPS) || double.IsInfinity(state.rDPS))
                    state.rDPS = 0;
                if (double.IsNaN(state.aDPS) || double.IsInfinity(state.aDPS))
                    state.aDPS = 0;

                // Mirror values back onto the Combatant so existing UI code that reads
                // combatant.rDPS / combatant.nDPS reflects the recalc results.
                combatant.rDPS = state.rDPS;
                combatant.nDPS = state.nDPS;
                combatant.aDPS = state.aDPS;
            }
        }
    }

    /// <summary>
    /// Tries the exact key first, then the alias between "YOU" and the cached player name. If the
    /// cached name is itself "YOU", no alias lookup is made. Alias matching ignores case, but the
    /// dictionary lookups use the dictionary's own comparer.
    /// </summary>
    private InternalCombatantState? TryGetCombatantState(Encounter encounter, string name)
    {
        if (encounter.CombatantStates.TryGetValue(name, out var directState))
            return directState;

        var cachedPlayerName = _webSocketService.CachedPlayerName;
        if (string.Equals(cachedPlayerName, "YOU", StringComparison.OrdinalIgnoreCase))
            return null;

        // Only the local player goes by two names: "YOU" and the cached player name.
        var alias = string.Equals(name, "YOU", StringComparison.OrdinalIgnoreCase)
            ? cachedPlayerName
            : string.Equals(name, cachedPlayerName, StringComparison.OrdinalIgnoreCase) ? "YOU" : null;

        if (alias != null && encounter.CombatantStates.TryGetValue(alias, out directState))
            return directState;

        return null;
    }

    private void ProcessDamageEvent(string combatantKey, StoredDamageEvent evt, Encounter encounter)
    {
        BuffedEventResult result;

        if (evt.IsDoT)
        {
            // DoT ticks and direct hits go through different allocation methods, and only direct
            // hits carry a hit type.
            result = _buffAllocationMath.AllocateDotDamage((int)evt.Damage, evt.Snapshot);
        }
        else
        {
            var hit = new HitEvent { Damage = (int)evt.Damage, HitType = evt.HitType };
            result = _buffAllocationMath.AllocateHit(hit, evt.Snapshot);
        }

        // The state is resolved after allocation; an event whose combatant cannot be found is
        // dropped without being counted as non-finite.
        var state = TryGetCombatantState(encounter, combatantKey);
        if (state == null) return;

        // If any allocation is NaN or Infinity, discard the event rather than poison the session.
        if (!result.HasFiniteAllocations())
        {
            encounter.NonFiniteAllocationEvents++;

            // Only the first non-finite event of a run is logged, and only in debug mode; the rest
            // are just counted.
            if (encounter.NonFiniteAllocationEvents == 1 && _config.DebugMode)
            {
                _log.Warning(
                    $"[BUFF-RECALC] Non-finite buff allocation for {combatantKey} " +
                    $"(ability {evt.AbilityId}, hitType {evt.HitType}, isDoT {evt.IsDoT}) - event skipped. " +
                    $"Allocation math bug; further events this encounter counted silently.");
            }
            return;
        }

        // Aggregate totals.
        state.BuffDamageGainedFromOthers += result.ExternalBuffDamage;
        // These totals come straight from the result, so they still count shares whose buff source
        // cannot be resolved in the loop below.
        state.BuffDamageGainedFromSelf += result.SelfBuffDamage;

        // Build sourceId -> sourceName lookup across all buff lists in snapshot.
        var allBuffs = evt.Snapshot.DamageBuffs
            .Concat(evt.Snapshot.CritRateBuffs)
            .Concat(evt.Snapshot.DirectHitRateBuffs)
            .ToList();

        // If a source id appears in several buff lists, the first name seen is kept.
        var sourceNameById = new Dictionary<string, string>();
        foreach (var buff in allBuffs)
        {
            if (!sourceNameById.ContainsKey(buff.SourceId))
                sourceNameById[buff.SourceId] = buff.SourceName;
        }

        // Process each buff allocation.
        // Key format from BuffAllocationMath: "sourceId:buffName".
        foreach (var kvp in result.BuffAllocations)
        {
            // A key with more than one colon, such as a buff name containing ':', splits into more
            // than two parts and is skipped.
            var parts = kvp.Key.Split(':');
            if (parts.Length != 2) continue;

            var sourceId = parts[0];
            var buffName = parts[1];

            // Shares whose source id is missing from the snapshot's buff lists are skipped.
            if (!sourceNameById.TryGetValue(sourceId, out var sourceName))
                continue;

            var applierState = TryGetCombatantState(encounter, sourceName);
            if (applierState == null) continue;

            // Reference comparison, so a buff counts as self-applied when its source name resolves
            // to this same state, including through the "YOU" alias.
            bool isExternal = applierState != state;

            // BuffDamageTakenByBuff: always populated, even for self-buffs.
            if (!state.BuffDamageTakenByBuff.ContainsKey(sourceName))
                state.BuffDamageTakenByBuff[sourceName] = new Dictionary<string, double>();
            if (!state.BuffDamageTakenByBuff[sourceName].ContainsKey(buffName))
                state.BuffDamageTakenByBuff[sourceName][buffName] = 0;
            // Taken amounts are keyed by the applier's name, while given amounts below are keyed
            // by the receiver's combatant key.
            state.BuffDamageTakenByBuff[sourceName][buffName] += kvp.Value;

            if (isExternal)
            {
                // BuffDamageGivenByBuff: external buffs only.
                if (!applierState.BuffDamageGivenByBuff.ContainsKey(combatantKey))
                    applierState.BuffDamageGivenByBuff[combatantKey] = new Dictionary<string, double>();
                if (!applierState.BuffDamageGivenByBuff[combatantKey].ContainsKey(buffName))
                    applierState.BuffDamageGivenByBuff[combatantKey][buffName] = 0;
                applierState.BuffDamageGivenByBuff[combatantKey][buffName] += kvp.Value;

                // This running total feeds raid damage in RecalculateEncounter.
                applierState.BuffDamageGivenToOthers += kvp.Value;
            }
        }
    }
}
