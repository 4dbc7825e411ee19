using System.Text.Json.Serialization;

namespace RentaRia.Models;

public class Encounter
{
    public string Title { get; set; } = "Encounter";
    public string ZoneName { get; set; } = "";
    public string Duration { get; set; } = "00:00";
    public int DurationSeconds { get; set; } = 0;
    public long TotalDamage { get; set; } = 0;
    public long TotalHealing { get; set; } = 0;
    public double EncounterDps { get; set; } = 0;
    public double EncounterHps { get; set; } = 0;
    public DateTime StartTime { get; set; } = DateTime.Now;
    public DateTime? EndTime { get; set; } = null;
    public bool IsActive { get; set; } = true;
    public DateTime LastUpdate { get; set; } = DateTime.Now;

    public Dictionary<string, Combatant> Combatants { get; set; } = new();
    public Dictionary<string, CombatantAbilityBreakdown> AbilityBreakdowns { get; set; } = new();
    public Dictionary<string, CombatantHealingBreakdown> HealingBreakdowns { get; set; } = new();
    public Dictionary<string, RentaRia.Models.Combat.InternalCombatantState> CombatantStates { get; set; } = new();
    public Dictionary<string, Dictionary<string, CombatantAbilityBreakdown>> TargetDamageBreakdowns { get; set; } = new();
    public Dictionary<string, Dictionary<string, CombatantHealingBreakdown>> TargetHealingBreakdowns { get; set; } = new();
    public Dictionary<string, CombatantAbilityBreakdown> DamageTakenBreakdowns { get; set; } = new();
    public Dictionary<string, Dictionary<string, CombatantAbilityBreakdown>> DamageTakenByAttacker { get; set; } = new();
    public Dictionary<string, CombatantTimeSeries> TimeSeries { get; set; } = new();

    /// <summary>
    /// Buff timeline — one entry per status application.
    /// </summary>
    public List<StatusInterval> StatusIntervals { get; set; } = new();

    /// <summary>
    /// Map of (statusId, targetId) → the open occurrence still waiting for its removal.
    /// Not serialized.
    /// </summary>
    [JsonIgnore]
    public Dictionary<(string StatusId, string TargetId), StatusInterval> OpenStatusIntervals { get; } = new();

    /// <summary>
    /// Per-event raw damage/healing log used for the damage-over-time graph. Each event stores
    /// its time offset (ms since encounter start), raw amount, and a flags byte for
    /// crit/direct-hit/healing/pet.
    /// </summary>
    public List<TimelineEvent> TimelineEvents { get; set; } = new();
    /// <summary>True once events were dropped past the <see cref="TimelineEvent.MaxPerEncounter"/> cap.</summary>
    public bool TimelineTruncated { get; set; }

    [JsonIgnore]
    public int NonFiniteAllocationEvents { get; set; }

    /// <summary>
    /// Death records, each with the events leading up to the death.
    /// </summary>
    public List<DeathRecord> Deaths { get; set; } = new();

    /// <summary>
    /// Per-combatant counts of utility abilities (interrupts, dispels, raises) used
    /// during the encounter.
    /// </summary>
    public Dictionary<string, UtilityCounter> UtilityCounts { get; set; } = new();

    /// <summary>True once history retention dropped this encounter's timeline
    /// (<see cref="Configuration.MaxTimelineHistoryEntries"/>).</summary>
    public bool TimelineDropped { get; set; }

    /// <summary>Per-player estimated DoT damage that couldn't be attributed. Display-only.</summary>
    public Dictionary<string, long> DotEstimationOverflow { get; set; } = new();
    /// <summary>Same shape as <see cref="DotEstimationOverflow"/> but for HoT (regen) ticks.</summary>
    public Dictionary<string, long> HotEstimationOverflow { get; set; } = new();

    /// <summary>
    /// Clone the encounter for safe UI access. Header-level fields, the per-combatant aggregates,
    /// and the per-target attribution (TargetDamageBreakdowns, TargetHealingBreakdowns) are all
    /// deep-cloned so the UI's per-row target sub-breakdown reads a stable snapshot.
    /// </summary>
    public Encounter Clone()
    {
        var clone = new Encounter
        {
            Title = Title,
            ZoneName = ZoneName,
            Duration = Duration,
            DurationSeconds = DurationSeconds,
            TotalDamage = TotalDamage,
            TotalHealing = TotalHealing,
            EncounterDps = EncounterDps,
            EncounterHps = EncounterHps,
            StartTime = StartTime,
            EndTime = EndTime,
            IsActive = IsActive,
            LastUpdate = LastUpdate,
            Combatants = new Dictionary<string, Combatant>(),
            AbilityBreakdowns = new Dictionary<string, CombatantAbilityBreakdown>(),
            HealingBreakdowns = new Dictionary<string, CombatantHealingBreakdown>()
        };

        foreach (var combatant in Combatants)
        {
            clone.Combatants[combatant.Key] = combatant.Value.Clone();
        }

        foreach (var combatant in AbilityBreakdowns)
        {
            var abilityClone = new CombatantAbilityBreakdown
            {
                CombatantName = combatant.Value.CombatantName,
                Abilities = new Dictionary<string, AbilityBreakdown>(),
                TrackedDamageTotal = combatant.Value.TrackedDamageTotal
            };

            foreach (var ability in combatant.Value.Abilities)
            {
                var a = ability.Value;
                abilityClone.Abilities[ability.Key] = new AbilityBreakdown
                {
                    AbilityName = a.AbilityName,
                    AbilityId = a.AbilityId,
                    PetName = a.PetName,
                    TotalUses = a.TotalUses,
                    NormalHits = a.NormalHits,
                    CriticalHits = a.CriticalHits,
                    DirectHits = a.DirectHits,
                    CritDirectHits = a.CritDirectHits,
                    NormalDamages = new List<long>(a.NormalDamages),
                    CriticalDamages = new List<long>(a.CriticalDamages),
                    DirectHitDamages = new List<long>(a.DirectHitDamages),
                    CritDirectHitDamages = new List<long>(a.CritDirectHitDamages)
                };
            }

            clone.AbilityBreakdowns[combatant.Key] = abilityClone;
        }

        foreach (var combatant in HealingBreakdowns)
        {
            var healingClone = new CombatantHealingBreakdown
            {
                CombatantName = combatant.Value.CombatantName,
                Abilities = new Dictionary<string, HealingAbilityBreakdown>(),
                TrackedEffectiveHealingTotal = combatant.Value.TrackedEffectiveHealingTotal
            };

            foreach (var ability in combatant.Value.Abilities)
            {
                var a = ability.Value;
                healingClone.Abilities[ability.Key] = new HealingAbilityBreakdown
                {
                    AbilityName = a.AbilityName,
                    AbilityId = a.AbilityId,
                    PetName = a.PetName,
                    TotalUses = a.TotalUses,
                    HealingAmounts = new List<long>(a.HealingAmounts),
                    TotalShield = a.TotalShield,
                    TotalEffectiveShield = a.TotalEffectiveShield,
                    TotalOverheal = a.TotalOverheal
                };
            }

            clone.HealingBreakdowns[combatant.Key] = healingClone;
        }

        foreach (var sourceTarget in TargetDamageBreakdowns)
        {
            var clonedByTarget = new Dictionary<string, CombatantAbilityBreakdown>();
            foreach (var targetEntry in sourceTarget.Value)
            {
                var targetClone = new CombatantAbilityBreakdown
                {
                    CombatantName = targetEntry.Value.CombatantName,
                    Abilities = new Dictionary<string, AbilityBreakdown>()
                };
                foreach (var ab in targetEntry.Value.Abilities)
                {
                    targetClone.Abilities[ab.Key] = CloneAbility(ab.Value);
                }
                clonedByTarget[targetEntry.Key] = targetClone;
            }
            clone.TargetDamageBreakdowns[sourceTarget.Key] = clonedByTarget;
        }

        foreach (var sourceTarget in TargetHealingBreakdowns)
        {
            var clonedByTarget = new Dictionary<string, CombatantHealingBreakdown>();
            foreach (var targetEntry in sourceTarget.Value)
            {
                var targetClone = new CombatantHealingBreakdown
                {
                    CombatantName = targetEntry.Value.CombatantName,
                    Abilities = new Dictionary<string, HealingAbilityBreakdown>()
                };
                foreach (var ab in targetEntry.Value.Abilities)
                {
                    targetClone.Abilities[ab.Key] = CloneHealingAbility(ab.Value);
                }
                clonedByTarget[targetEntry.Key] = targetClone;
            }
            clone.TargetHealingBreakdowns[sourceTarget.Key] = clonedByTarget;
        }

        foreach (var victim in DamageTakenBreakdowns)
        {
            var victimClone = new CombatantAbilityBreakdown
            {
                CombatantName = victim.Value.CombatantName,
                Abilities = new Dictionary<string, AbilityBreakdown>()
            };
            foreach (var ab in victim.Value.Abilities)
            {
                victimClone.Abilities[ab.Key] = CloneAbility(ab.Value);
            }
            clone.DamageTakenBreakdowns[victim.Key] = victimClone;
        }

        foreach (var victim in DamageTakenByAttacker)
        {
            var byAttackerClone = new Dictionary<string, CombatantAbilityBreakdown>();
            foreach (var attackerEntry in victim.Value)
            {
                var attackerClone = new CombatantAbilityBreakdown
                {
                    CombatantName = attackerEntry.Value.CombatantName,
                    Abilities = new Dictionary<string, AbilityBreakdown>()
                };
                foreach (var ab in attackerEntry.Value.Abilities)
                {
                    attackerClone.Abilities[ab.Key] = CloneAbility(ab.Value);
                }
                byAttackerClone[attackerEntry.Key] = attackerClone;
            }
            clone.DamageTakenByAttacker[victim.Key] = byAttackerClone;
        }

        foreach (var ts in TimeSeries)
        {
            var tsClone = new CombatantTimeSeries();
            foreach (var bucket in ts.Value.Buckets)
            {
                tsClone.Buckets.Add(new TimeBucket
                {
                    Damage = bucket.Damage,
                    Healing = bucket.Healing,
                    Hits = bucket.Hits,
                    Crits = bucket.Crits,
                    DirectHits = bucket.DirectHits
                });
            }
            clone.TimeSeries[ts.Key] = tsClone;
        }

        // Snapshot list-shaped side aggregates under their write locks so
        // deep enumeration never observes a concurrent AddRange/Clear.
        if (StatusIntervalsSync != null)
        {
            lock (StatusIntervalsSync)
            {
                CopyStatusIntervals();
            }
        }
        else
        {
            CopyStatusIntervals();
        }

        if (TimelineEventsSync != null)
        {
            lock (TimelineEventsSync)
            {
                clone.TimelineEvents = new List<TimelineEvent>(TimelineEvents);
            }
        }
        else
        {
            clone.TimelineEvents = new List<TimelineEvent>(TimelineEvents);
        }

        clone.TimelineTruncated = TimelineTruncated;
        clone.TimelineDropped = TimelineDropped;

        foreach (var death in Deaths)
        {
            var deathClone = new DeathRecord
            {
                TargetKey = death.TargetKey,
                Time = death.Time,
                KillerName = death.KillerName,
                KillingAbilityName = death.KillingAbilityName,
                KillingAmount = death.KillingAmount,
                Events = new List<DeathRecapEvent>()
            };
            foreach (var evt in death.Events)
            {
                deathClone.Events.Add(new DeathRecapEvent
                {
                    Time = evt.Time,
                    Kind = evt.Kind,
                    SourceName = evt.SourceName,
                    AbilityName = evt.AbilityName,
                    Amount = evt.Amount,
                    IsCrit = evt.IsCrit,
                    HpBefore = evt.HpBefore,
                    MaxHp = evt.MaxHp
                });
            }
            clone.Deaths.Add(deathClone);
        }

        foreach (var counter in UtilityCounts)
        {
            // Plain record fields plus defensive copies of the raise-target list and every
            // entry in the per-ability dict.
            var counterClone = new UtilityCounter
            {
                Interrupts = counter.Value.Interrupts,
                Dispels = counter.Value.Dispels,
                Raises = counter.Value.Raises,
                RaiseTargets = new List<RaiseEvent>()
            };
            foreach (var raiseEvent in counter.Value.RaiseTargets)
            {
                counterClone.RaiseTargets.Add(new RaiseEvent { Time = raiseEvent.Time, TargetKey = raiseEvent.TargetKey });
            }
            foreach (var ability in counter.Value.Abilities)
            {
                counterClone.Abilities[ability.Key] = new UtilityAbilityCount
                {
                    Name = ability.Value.Name,
                    Category = ability.Value.Category,
                    Uses = ability.Value.Uses
                };
            }
            clone.UtilityCounts[counter.Key] = counterClone;
        }

        foreach (var overflow in DotEstimationOverflow)
        {
            clone.DotEstimationOverflow[overflow.Key] = overflow.Value;
        }

        foreach (var overflow in HotEstimationOverflow)
        {
            clone.HotEstimationOverflow[overflow.Key] = overflow.Value;
        }

        foreach (var state in CombatantStates)
        {
            var stateClone = new RentaRia.Models.Combat.InternalCombatantState
            {
                RawDirectDamage = state.Value.RawDirectDamage,
                TotalMissingDamage = state.Value.TotalMissingDamage,
                BuffDamageGainedFromOthers = state.Value.BuffDamageGainedFromOthers,
                BuffDamageGainedFromSelf = state.Value.BuffDamageGainedFromSelf,
                BuffDamageGivenToOthers = state.Value.BuffDamageGivenToOthers,
                nDPS = state.Value.nDPS,
                rDPS = state.Value.rDPS,
                aDPS = state.Value.aDPS,
                TotalHits = state.Value.TotalHits,
                TotalCrits = state.Value.TotalCrits,
                TotalDirectHits = state.Value.TotalDirectHits,
                TotalCritDirectHits = state.Value.TotalCritDirectHits,
                IsFrozen = state.Value.IsFrozen,
                BuffDamageGivenByBuff = new Dictionary<string, Dictionary<string, double>>(),
                BuffDamageTakenByBuff = new Dictionary<string, Dictionary<string, double>>(),
                StoredDamageEvents = new List<RentaRia.Models.Combat.StoredDamageEvent>(state.Value.StoredDamageEvents)
            };
            foreach (var givenBuff in state.Value.BuffDamageGivenByBuff)
            {
                stateClone.BuffDamageGivenByBuff[givenBuff.Key] = new Dictionary<string, double>(givenBuff.Value);
            }
            foreach (var takenBuff in state.Value.BuffDamageTakenByBuff)
            {
                stateClone.BuffDamageTakenByBuff[takenBuff.Key] = new Dictionary<string, double>(takenBuff.Value);
            }
            clone.CombatantStates[state.Key] = stateClone;
        }

        void CopyStatusIntervals()
        {
            foreach (var interval in StatusIntervals)
            {
                clone.StatusIntervals.Add(new StatusInterval
                {
                    StatusIdHex = interval.StatusIdHex,
                    StatusName = interval.StatusName,
                    SourceKey = interval.SourceKey,
                    TargetId = interval.TargetId,
                    TargetKey = interval.TargetKey,
                    AppliedAt = interval.AppliedAt,
                    RemovedAt = interval.RemovedAt,
                    Synthesized = interval.Synthesized
                });
            }
        }

        return clone;
    }

    private static AbilityBreakdown CloneAbility(AbilityBreakdown ability)
    {
        return new AbilityBreakdown
        {
            AbilityName = ability.AbilityName,
            AbilityId = ability.AbilityId,
            PetName = ability.PetName,
            TotalUses = ability.TotalUses,
            NormalHits = ability.NormalHits,
            CriticalHits = ability.CriticalHits,
            DirectHits = ability.DirectHits,
            CritDirectHits = ability.CritDirectHits,
            NormalDamages = new List<long>(ability.NormalDamages),
            CriticalDamages = new List<long>(ability.CriticalDamages),
            DirectHitDamages = new List<long>(ability.DirectHitDamages),
            CritDirectHitDamages = new List<long>(ability.CritDirectHitDamages)
        };
    }

    private static HealingAbilityBreakdown CloneHealingAbility(HealingAbilityBreakdown ability)
    {
        return new HealingAbilityBreakdown
        {
            AbilityName = ability.AbilityName,
            AbilityId = ability.AbilityId,
            PetName = ability.PetName,
            TotalUses = ability.TotalUses,
            HealingAmounts = new List<long>(ability.HealingAmounts),
            TotalShield = ability.TotalShield,
            TotalEffectiveShield = ability.TotalEffectiveShield,
            TotalOverheal = ability.TotalOverheal
        };
    }

    public void ParseDuration(string durationStr)
    {
        Duration = durationStr;

        var parts = durationStr.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[0], out var minutes) && int.TryParse(parts[1], out var seconds))
        {
            DurationSeconds = (minutes * 60) + seconds;
        }
        else if (parts.Length == 3 && int.TryParse(parts[0], out var hours) && int.TryParse(parts[1], out var mins) && int.TryParse(parts[2], out var secs))
        {
            DurationSeconds = (hours * 3600) + (mins * 60) + secs;
        }
    }

    /// <summary>
    /// Lock object guarding <see cref="StatusIntervals"/> while it is copied; skipped when null.
    /// </summary>
    public static object? StatusIntervalsSync;

    /// <summary>
    /// Lock object guarding <see cref="TimelineEvents"/> while it is copied or cleared; skipped when null.
    /// </summary>
    public static object? TimelineEventsSync;

    /// <summary>
    /// Clear all encounter data. The <see cref="TimelineEvents"/> list is cleared in place
    /// under <see cref="TimelineEventsSync"/> so no reader observes a half-cleared list.
    /// </summary>
    public void Clear()
    {
        Combatants.Clear();
        AbilityBreakdowns.Clear();
        HealingBreakdowns.Clear();
        TargetDamageBreakdowns.Clear();
        TargetHealingBreakdowns.Clear();
        DamageTakenBreakdowns.Clear();
        DamageTakenByAttacker.Clear();
        TimeSeries.Clear();
        StatusIntervals.Clear();
        OpenStatusIntervals.Clear();
        if (TimelineEventsSync != null)
        {
            lock (TimelineEventsSync)
            {
                TimelineEvents.Clear();
            }
        }
        else
        {
            TimelineEvents.Clear();
        }
        TimelineTruncated = false;
        TimelineDropped = false;
        Deaths.Clear();
        UtilityCounts.Clear();
        DotEstimationOverflow.Clear();
        HotEstimationOverflow.Clear();
        TotalDamage = 0;
        TotalHealing = 0;
        EncounterDps = 0;
        EncounterHps = 0;
        Duration = "00:00";
        DurationSeconds = 0;
        IsActive = true;
        StartTime = DateTime.Now;
        EndTime = null;
    }


    public Combatant GetOrCreateCombatant(string name)
    {
        if (!Combatants.ContainsKey(name))
        {
            Combatants[name] = new Combatant { Name = name };
        }
        return Combatants[name];
    }
}

public class HistoricalEncounter
{
    public string CombatKey { get; set; } = "";
    public Encounter EncounterData { get; set; } = new();
    public DateTime SavedAt { get; set; } = DateTime.Now;
    public bool IsOverall { get; set; } = false;
    public int EncounterCount { get; set; } = 1;

    // Zone name used for filtering.
    public string ZoneName { get; set; } = "";

    public static HistoricalEncounter FromEncounter(Encounter encounter, int encounterCount = 1)
    {
        return new HistoricalEncounter
        {
            CombatKey = Guid.NewGuid().ToString(),
            SavedAt = DateTime.Now,
            EncounterCount = encounterCount,
            ZoneName = encounter.ZoneName,
            EncounterData = encounter.Clone()
        };
    }

    public static HistoricalEncounter CreateOverall(string zoneName, int encounterCount)
    {
        return new HistoricalEncounter
        {
            CombatKey = $"{zoneName}_OVERALL_{Guid.NewGuid()}",
            IsOverall = true,
            EncounterCount = encounterCount,
            ZoneName = zoneName,
            SavedAt = DateTime.Now,
            EncounterData = new Encounter
            {
                Title = "Overall Data",
                ZoneName = zoneName
            }
        };
    }
}

/// <summary>One status occurrence in the encounter — an application paired with its removal.
/// </summary>
public class StatusInterval
{
    public DateTime AppliedAt { get; set; }
    public DateTime? RemovedAt { get; set; }

    /// <summary>Display name of the status.</summary>
    public string StatusName { get; set; } = "";

    /// <summary>Hex key of the status (e.g. "0x7C4").</summary>
    public string StatusIdHex { get; set; } = "";

    /// <summary>
    /// True for rows synthesized rather than captured from a live client.
    /// </summary>
    public bool Synthesized { get; set; }

    /// <summary>Source combatant key (caster).</summary>
    public string SourceKey { get; set; } = "";

    /// <summary>Target combatant key (recipient). Same encoding as SourceKey.</summary>
    public string TargetKey { get; set; } = "";

    /// <summary>Target actor id at encounter time.</summary>
    public string TargetId { get; set; } = "";


}

/// <summary>
/// A single damage or healing event captured during recording, stored as a compact record
/// with short JSON property names.
/// </summary>
public sealed class TimelineEvent
{
    public const int MaxPerEncounter = 20_000;

    /// <summary>ms since encounter StartTime.</summary>
    [JsonPropertyName("t")]
    public int TimeMs { get; set; }

    /// <summary>Damage or healing amount, raw.</summary>
    [JsonPropertyName("v")]
    public int Amount { get; set; }

    /// <summary>Bit flags: 0x01 crit, 0x02 direct hit, 0x04 healing, 0x08 pet.</summary>
    [JsonPropertyName("f")]
    public byte Flags { get; set; }

    /// <summary>CombatantKey of the caster.</summary>
    [JsonPropertyName("s")]
    public string SourceKey { get; set; } = "";

    /// <summary>Hex ability id.</summary>
    [JsonPropertyName("a")]
    public string AbilityId { get; set; } = "";

    [JsonIgnore]
    public bool IsHealing => (Flags & (byte)TimelineEventFlags.Healing) != 0;

    [JsonIgnore]
    public bool IsCrit => (Flags & (byte)TimelineEventFlags.Crit) != 0;

    [JsonIgnore]
    public bool IsDirectHit => (Flags & (byte)TimelineEventFlags.DirectHit) != 0;

    [JsonIgnore]
    public bool IsPet => (Flags & (byte)TimelineEventFlags.Pet) != 0;
}

/// <summary>One raise landing on a target.</summary>
public class RaiseEvent
{
    public DateTime Time { get; set; }
    public string TargetKey { get; set; } = "";
}

/// <summary>Per-ability use count and category for the utility-actions panel.</summary>
public class UtilityAbilityCount
{
    public int Uses { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
}

/// <summary>Per-combatant utility summary surfaced in the encounter panel.</summary>
public class UtilityCounter
{
    /// <summary>Interrupt ability uses.</summary>
    public int Interrupts { get; set; }

    /// <summary>Dispel ability uses.</summary>
    public int Dispels { get; set; }

    /// <summary>Total raise casts.</summary>
    public int Raises { get; set; }

    /// <summary>Per-target raise timestamps in cast order.</summary>
    public List<RaiseEvent> RaiseTargets { get; set; } = new();

    /// <summary>Per-ability breakdown of utility abilities.</summary>
    public Dictionary<string, UtilityAbilityCount> Abilities { get; set; } = new();
}
