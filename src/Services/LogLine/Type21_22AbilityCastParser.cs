using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.LogLine;

/// <summary>
/// 21/22 ability cast parser (NetworkAbility1/8) with damage/healing extraction
/// </summary>
public class Type21_22AbilityCastParser {
    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly LogParsingContext _context;

    // Pre-combat ability buffer
    private List<(DateTime BufferedAt, string[] Parts)>? _preCombat21_22Buffer;
    private Func<bool>? _isBufferMerged;

    public Type21_22AbilityCastParser(Configuration config, IPluginLog log, LogParsingContext context) {
        _config = config;
        _log = log;
        _context = context;
    }

    /// <summary>
    /// Wires up pre-combat buffering state owned by the LogLine service.
    /// </summary>
    public void SetPreCombatBufferReferences(List<(DateTime BufferedAt, string[] Parts)>? preCombat21_22Buffer, Func<bool>? isBufferMerged) {
        _preCombat21_22Buffer = preCombat21_22Buffer;
        _isBufferMerged = isBufferMerged;
    }

    public void Parse(string[] parts, bool isReplay = false) {
        try {
            // 21/22: NetworkAbility
            if ((parts[0] != "21" && parts[0] != "22") || parts.Length < 24) {
                return;
            }

            var type = parts[0];
            var timestamp = parts[1];
            var sourceId = parts[2];
            var sourceName = parts[3];
            var abilityId = parts[4];
            var abilityName = AbilityNameResolver.Resolve(parts[5]); // Handle NONE -> Auto
            var targetId = parts[6];
            var targetName = parts[7];

            // Parse timestamp
            var castTime = DateTime.Now;
            if (DateTime.TryParse(timestamp, out var parsedCastTime)) {
                castTime = parsedCastTime;
            }

            // While the buffer has not been merged yet, hold 21/22 lines so the
            // flush can attribute them to the right encounter.
            var bufferedAt = DateTime.Now;
            if (!(_isBufferMerged?.Invoke() ?? true) && !isReplay && _preCombat21_22Buffer != null) {
                _preCombat21_22Buffer.Add((bufferedAt, (string[])parts.Clone()));
                return;
            }

            if (_context.CurrentEncounter == null) {
                if (_config.DebugMode) {
                    _log.Info($"[21/22] Skipping action (no encounter): {sourceName} cast {abilityName}");
                }
                return;
            }

            // Track recent cast for attribution
            if (!_context.RecentCastsBySourceId.ContainsKey(sourceId)) {
                _context.RecentCastsBySourceId[sourceId] = new List<RecentAbilityCast>();
            }

            var recentCasts = _context.RecentCastsBySourceId[sourceId];
            recentCasts.Add(new RecentAbilityCast {
                AbilityId = abilityId,
                AbilityName = abilityName,
                SourceId = sourceId,
                SourceName = sourceName,
                TargetId = targetId,
                TargetName = targetName,
                Time = castTime,
            });

            // Clean old casts (older than 5 seconds)
            var cutoff = castTime.AddSeconds(-5);
            recentCasts.RemoveAll(c => c.Time < cutoff);

            // Utility action counts (interrupts/dispels/raises). Cast-time only - no execution packet needed.
            RecordUtilityCounts(sourceId, sourceName, abilityId, targetName, castTime);

            // Decode action effects immediately
            DecodeActionEffects(parts, sourceId, sourceName, abilityId, abilityName, targetId, targetName);

            if (_config.DebugMode) {
                _log.Info($"[CAST-{type}] {sourceName} cast {abilityName} ({abilityId}) on {targetName}");
            }
        } catch (Exception ex) {
            if (_config.DebugMode) _log.Error(ex, "[21/22] Error parsing ability cast");
        }
    }

    /// <summary>
    /// If the cast ability is an interrupt / dispel / raiser, bump the owner's UtilityCounts.
    /// </summary>
    private void RecordUtilityCounts(string sourceId, string sourceName, string abilityId, string targetName, DateTime castTime) {
        if (!Data.UtilityActions.TryGet(abilityId, out var def)) return;

        var combatantKey = _context.PetHelper.GetCombatantKeyForSource(sourceId, sourceName, _context.CurrentEncounter!);
        if (!_context.CurrentEncounter!.UtilityCounts.TryGetValue(combatantKey, out var counter)) {
            counter = new UtilityCounter();
            _context.CurrentEncounter!.UtilityCounts[combatantKey] = counter;
        }

        if (def.Category == "Interrupt") counter.Interrupts++;
        if (def.Category == "Dispel") counter.Dispels++;
        if (def.Category == "Raise") {
            counter.Raises++;
            counter.RaiseTargets.Add(new RaiseEvent {
                Time = castTime,
                TargetKey = _context.NamingHelper.GetCombatantKey(targetName),
            });
        }

        if (!counter.Abilities.TryGetValue(def.IdHex, out var abilityCount)) {
            abilityCount = new UtilityAbilityCount { Name = def.Name, Category = def.Category };
            counter.Abilities[def.IdHex] = abilityCount;
        }
        abilityCount.Uses++;

        if (_config.DebugMode) {
            _log.Info($"[UTILITY] {combatantKey} used {def.Name} ({def.Category})");
        }
    }

    /// <summary>
    /// Returns (creating it if needed) the per-combatant time series for the encounter.
    /// </summary>
    private CombatantTimeSeries GetOrCreateTimeSeries(string combatantKey) {
        var timeSeries = _context.CurrentEncounter!.TimeSeries;
        if (!timeSeries.TryGetValue(combatantKey, out var series)) {
            series = new CombatantTimeSeries();
            timeSeries[combatantKey] = series;
        }
        return series;
    }

    /// <summary>
    /// Decode action effects in field pairs.
    /// Format: fieldStart, fieldEnd pairs where each is a hex uint32 value
    /// </summary>
    private void DecodeActionEffects(string[] parts, string sourceId, string sourceName, string abilityId, string abilityName, string targetId, string targetName) {
        try {
            // Plain auto-attacks are shown as "Auto Attack"
            var cleanedAbilityName = abilityName;
            if (string.Equals(abilityName, "Attack", StringComparison.OrdinalIgnoreCase)) {
                cleanedAbilityName = "Auto Attack";
            }

            var combatantKey = _context.PetHelper.GetCombatantKeyForSource(sourceId, sourceName, _context.CurrentEncounter!, out var petOwner);
            var targetCombatantKey = _context.NamingHelper.GetCombatantKey(targetName);

            // Pet abilities are keyed with the pet's name so they can't collide
            // with a player ability sharing the same ID.
            var isPet = petOwner != null;
            var abilityKey = isPet ? sourceName + ":" + abilityId : abilityId;
            var isLimitBreak = Data.LimitBreakActions.IsLimitBreak(abilityId);
            if (isLimitBreak) {
                combatantKey = "Limit Break";
                isPet = false;
                abilityKey = abilityId;
            }

            // Compute elapsed time (seconds since encounter start) for time series
            DateTime absTimestamp = DateTime.Now;
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var absTsParse)) {
                absTimestamp = absTsParse;
            }
            var elapsed = (int)(absTimestamp - _context.CurrentEncounter!.StartTime).TotalSeconds;

            // Parse effect pairs from parts[8] onwards
            // Fields come in pairs - start (even offset) and end (odd offset)
            for (var i = 8; i < 24 && i + 1 < parts.Length; i += 2) {
                var fieldStart = parts[i];
                var fieldEnd = parts[i + 1];

                if (string.IsNullOrEmpty(fieldStart) || string.IsNullOrEmpty(fieldEnd)) continue;

                if (!uint.TryParse(fieldStart, System.Globalization.NumberStyles.HexNumber, null, out var valueStart) ||
                    !uint.TryParse(fieldEnd, System.Globalization.NumberStyles.HexNumber, null, out var valueEnd)) continue;

                // Extract type from lower byte of valueStart
                var type = (byte)(valueStart & 0xFF);

                var amount = DecodeEffectAmount(valueEnd);

                if (amount <= 0) continue;

                // Extract flags from the start field: crit = 0x2000, direct hit = 0x4000
                var isCrit = (valueStart & 0x2000) != 0;
                var isDirectHit = (valueStart & 0x4000) != 0;

                // Damage types
                if (type == 3 || type == 5 || type == 6 || type == 51) {
                    _context.BreakdownService.AddDamage(_context.CurrentEncounter!, combatantKey, abilityKey, cleanedAbilityName, amount, isCrit, isDirectHit);
                    _context.BreakdownService.AddTargetDamage(_context.CurrentEncounter!, combatantKey, targetCombatantKey, abilityKey, cleanedAbilityName, amount, isCrit, isDirectHit);
                    if (isPet) {
                        _context.CurrentEncounter!.AbilityBreakdowns[combatantKey].GetOrCreateAbility(abilityKey, cleanedAbilityName).PetName = sourceName;
                        _context.CurrentEncounter!.TargetDamageBreakdowns[combatantKey][targetCombatantKey].GetOrCreateAbility(abilityKey, cleanedAbilityName).PetName = sourceName;
                    }
                    _context.BreakdownService.AddDamageTaken(_context.CurrentEncounter!, targetCombatantKey, combatantKey, abilityId, cleanedAbilityName, amount, isCrit, isDirectHit);
                    GetOrCreateTimeSeries(combatantKey).AddDamage(elapsed, amount, isCrit, isDirectHit);

                    // Optional per-event timeline capture for the ability timeline view.
                    if (_config.CaptureAbilityTimeline) {
                        var tlFlags = TimelineEventFlags.None;
                        if (isCrit) tlFlags |= TimelineEventFlags.Crit;
                        if (isDirectHit) tlFlags |= TimelineEventFlags.DirectHit;
                        if (isPet) tlFlags |= TimelineEventFlags.Pet;
                        RecordTimelineEvent(absTimestamp, combatantKey, abilityKey, amount, tlFlags);
                    }

                    // Buff allocation tracking (Raid DPS). Limit Break hits are skipped entirely.
                    if (_config.CalculateRaidDpsMetrics && !isLimitBreak) {
                        ProcessBuffAllocation(sourceId, combatantKey, targetId, abilityId, cleanedAbilityName, amount, isCrit, isDirectHit, parts);
                    }

                    // Recap: damage taken by this target, with HP-before-hit from parts[24]/[25] when present.
                    {
                        long hpSrc = -1, hpMax = -1;
                        if (parts.Length >= 26 && long.TryParse(parts[24], out var rHpCur) && long.TryParse(parts[25], out var rHpMax)) { hpSrc = rHpCur; hpMax = rHpMax; }
                        _context.RecordRecapEvent(targetId, new DeathRecapEvent {
                            Time = absTimestamp, Kind = "damage",
                            SourceName = isLimitBreak ? "Limit Break" : sourceName,
                            AbilityName = cleanedAbilityName, Amount = amount, IsCrit = isCrit,
                            HpBefore = hpSrc, MaxHp = hpMax,
                        });
                    }
                } else if (type == 4) {
                    // Healing
                    // Parse overheal: cur HP and max HP are last 2 fields
                    long overheal = 0;
                    if (parts.Length >= 26 && long.TryParse(parts[24], out var curHp) && long.TryParse(parts[25], out var maxHp)) {
                        var missingHp = maxHp - curHp;
                        if (amount > missingHp) {
                            overheal = amount - missingHp;
                        }
                    }

                    _context.BreakdownService.AddHealingWithOverheal(_context.CurrentEncounter!, combatantKey, abilityKey, cleanedAbilityName, amount, overheal);
                    _context.BreakdownService.AddTargetHealing(_context.CurrentEncounter!, combatantKey, targetCombatantKey, abilityKey, cleanedAbilityName, amount, overheal);
                    if (isPet) {
                        _context.CurrentEncounter!.HealingBreakdowns[combatantKey].GetOrCreateAbility(abilityKey, cleanedAbilityName).PetName = sourceName;
                        _context.CurrentEncounter!.TargetHealingBreakdowns[combatantKey][targetCombatantKey].GetOrCreateAbility(abilityKey, cleanedAbilityName).PetName = sourceName;
                    }

                    GetOrCreateTimeSeries(combatantKey).AddHealing(elapsed, amount);

                    if (_config.CaptureAbilityTimeline) {
                        var tlFlags = TimelineEventFlags.Healing;
                        if (isPet) tlFlags |= TimelineEventFlags.Pet;
                        RecordTimelineEvent(absTimestamp, combatantKey, abilityKey, amount, tlFlags);
                    }

                    // Recap: heal taken by this target, with HP-before (see damage branch).
                    {
                        long hpSrc = -1, hpMax = -1;
                        if (parts.Length >= 26 && long.TryParse(parts[24], out var hHpCur) && long.TryParse(parts[25], out var hHpMax)) { hpSrc = hHpCur; hpMax = hHpMax; }
                        _context.RecordRecapEvent(targetId, new DeathRecapEvent {
                            Time = absTimestamp, Kind = "heal",
                            SourceName = isLimitBreak ? "Limit Break" : sourceName,
                            AbilityName = cleanedAbilityName, Amount = amount, IsCrit = false,
                            HpBefore = hpSrc, MaxHp = hpMax,
                        });
                    }

                    if (_config.DebugMode) {
                        _log.Info($"[21/22-HEAL] {sourceName}'s {cleanedAbilityName} healed {amount} on {targetName} (Overheal:{overheal})");
                    }
                }
            }

        } catch (Exception ex) {
            if (_config.DebugMode) _log.Error(ex, "[21/22] Error decoding action effects");
        }
    }

    /// <summary>
    /// Decode effect amount from the two upper bytes; when bit 14 (0x4000) is set,
    /// the lowest byte extends the amount as its highest byte.
    /// </summary>
    private int DecodeEffectAmount(uint value) {
        // Extract bytes
        var b1 = (byte)((value >> 24) & 0xFF);
        var b2 = (byte)((value >> 16) & 0xFF);
        var b3 = (byte)(value & 0xFF);

        // Check for extended amount bit (0x4000 = bit 14)
        var hasExtendedAmount = (value & 0x4000) != 0;

        if (hasExtendedAmount) {
            // Extended: value = byte3(lowest), byte1, then byte2 less byte3
            return (b3 << 16) | (b1 << 8) | ((b2 - b3) & 0xFF);
        } else {
            // Normal: value = 2 bytes
            return (b1 << 8) | b2;
        }
    }

    /// <summary>
    /// Buff allocation tracking for Raid DPS calculation:
    /// external allocations are credited to the buff providers and
    /// StoredCritDhHits are captured for Crit/DH recalculation.
    /// </summary>
    private void ProcessBuffAllocation(string sourceId, string sourceKey, string targetId, string abilityId, string abilityName, int amount, bool isCrit, bool isDirectHit, string[] parts) {
        try {
            if (_context.BuffSnapshotBuilder == null || _context.BuffAllocationMath == null) return;
            if (!int.TryParse(abilityId, System.Globalization.NumberStyles.HexNumber, null, out var actionId)) return;

            // Hit time from the log line
            var hitTime = DateTime.Now;
            if (parts.Length > 1 && DateTime.TryParse(parts[1], out var parsedHitTime)) {
                hitTime = parsedHitTime;
            }

            // Ensure combatant state exists
            if (!_context.CombatantStates.ContainsKey(sourceKey)) {
                _context.CombatantStates[sourceKey] = new InternalCombatantState();
            }

            var sourceState = _context.CombatantStates[sourceKey];

            // Track hit/crit/DH percentages
            sourceState.TotalHits++;
            if (isCrit && isDirectHit) {
                sourceState.TotalCrits++;
                sourceState.TotalDirectHits++;
                sourceState.TotalCritDirectHits++;
            } else if (isCrit) {
                sourceState.TotalCrits++;
            } else if (isDirectHit) {
                sourceState.TotalDirectHits++;
            }

            // Base crit/DH rates - the stored BaseStatsSnapshot when present, else
            // (after more than 10 hits) a snapshot built from the observed rates.
            var baseStatsSnapshot = sourceState.BaseStatsSnapshot;
            if (baseStatsSnapshot == null && sourceState.TotalHits > 10) {
                baseStatsSnapshot = new BaseStats {
                    CritRate = sourceState.TotalHits > 0 ? (double)sourceState.TotalCrits / sourceState.TotalHits : 0.05,
                    DhRate = sourceState.TotalHits > 0 ? (double)sourceState.TotalDirectHits / sourceState.TotalHits : 0.05,
                    CritMultiplier = 1.50,
                    DhMultiplier = 1.25,
                };
                sourceState.BaseStatsSnapshot = baseStatsSnapshot;
            }

            // Create hit event
            var hitEvent = new HitEvent {
                Timestamp = hitTime,
                SourceId = sourceId,
                SourceName = parts[3],
                TargetId = targetId,
                TargetName = parts[7],
                ActionId = actionId,
                ActionName = abilityName,
                Damage = amount,
                IsCrit = isCrit,
                IsDirectHit = isDirectHit,
                HitType = GetHitType(isCrit, isDirectHit),
                IsAutoCrit = Data.AbilityFlags.IsAutoCrit(actionId),
                IsAutoDh = Data.AbilityFlags.IsAutoDh(actionId),
            };

            // Get buff snapshot for this hit
            var snapshot = _context.BuffSnapshotBuilder.Build(hitTime, sourceId, targetId, actionId, baseStatsSnapshot);

            // Calculate allocations
            var result = _context.BuffAllocationMath.AllocateHit(hitEvent, snapshot);

            // Update source's combatant state
            sourceState.RawDirectDamage += amount;
            var hasFiniteAllocations = result.HasFiniteAllocations();

            // Non-finite allocations are never applied. Count them and warn on the
            // first occurrence per encounter.
            if (!hasFiniteAllocations && _context.CurrentEncounter != null) {
                _context.CurrentEncounter.NonFiniteAllocationEvents++;
                if (_context.CurrentEncounter.NonFiniteAllocationEvents == 1 && _config.DebugMode) {
                    _log.Warning($"[BUFF-ALLOC] Non-finite buff allocation for {sourceKey} (ability {abilityId}, hitType {hitEvent.HitType}) - skipped. Allocation math bug; further hits this encounter counted silently.");
                }
            }

            if (hasFiniteAllocations) {
                sourceState.BuffDamageGainedFromOthers += result.ExternalBuffDamage;
                sourceState.BuffDamageGainedFromSelf += result.SelfBuffDamage;
            }

            // Store crit/DH hit data for this ability when it had buffs.
            // Skipped when no finite allocation exists.
            bool hasCritDhBuffs = snapshot.CritRateBuffs.Count > 0 || snapshot.DirectHitRateBuffs.Count > 0;
            if (hasFiniteAllocations && hasCritDhBuffs && !sourceState.IsFrozen) {
                var critDhHitEvent = new CritDhHitEvent {
                    Damage = amount,
                    IsCrit = isCrit,
                    IsDirectHit = isDirectHit,
                    CritBuffs = snapshot.CritRateBuffs.ToList(),
                    DhBuffs = snapshot.DirectHitRateBuffs.ToList(),
                    LastAllocations = new Dictionary<string, double>(result.BuffAllocations),
                };
                sourceState.StoredCritDhHits.Add(critDhHitEvent);
            }

            // Store damage event for recalculation when the snapshot has
            // damage buffs or crit/DH buffs.
            bool hasBuffsForStorage = snapshot.DamageBuffs.Count > 0 || snapshot.CritRateBuffs.Count > 0 || snapshot.DirectHitRateBuffs.Count > 0;
            if (hasBuffsForStorage && !sourceState.IsFrozen) {
                var storedEvent = new StoredDamageEvent {
                    Timestamp = hitTime,
                    Damage = amount,
                    HitType = hitEvent.HitType,
                    IsDoT = false,
                    AbilityId = abilityId,
                    Snapshot = snapshot,
                };
                sourceState.StoredDamageEvents.Add(storedEvent);
            }

            if (!hasFiniteAllocations) return;

            // Track who provided buffs to whom
            var allBuffs = snapshot.DamageBuffs.Concat(snapshot.CritRateBuffs).Concat(snapshot.DirectHitRateBuffs).ToList();
            var uniqueBuffSources = new Dictionary<string, string>(); // SourceId -> SourceName
            foreach (var buff in allBuffs) {
                if (!uniqueBuffSources.ContainsKey(buff.SourceId)) {
                    uniqueBuffSources[buff.SourceId] = buff.SourceName;
                }
            }

            foreach (var (allocKey, allocValue) in result.BuffAllocations) {
                // Extract buff owner SourceId from key (format: "sourceId:defId")
                var keyParts = allocKey.Split(':');
                if (keyParts.Length != 2) continue;

                var buffOwnerSourceId = keyParts[0];
                var defId = keyParts[1];

                // Get buff owner's display name from snapshot
                if (buffOwnerSourceId == sourceId || !uniqueBuffSources.TryGetValue(buffOwnerSourceId, out var buffOwnerName)) {
                    continue;
                }

                // Resolve buff provider to their combatant key so pet buff damage
                // is aggregated under the pet row.
                var buffOwnerKey = _context.PetHelper.GetCombatantKeyForSource(buffOwnerSourceId, buffOwnerName, _context.CurrentEncounter);

                // Ensure buff owner has combatant state
                if (!_context.CombatantStates.ContainsKey(buffOwnerKey)) {
                    _context.CombatantStates[buffOwnerKey] = new InternalCombatantState();
                }

                // Credit buff owner
                _context.CombatantStates[buffOwnerKey].BuffDamageGivenToOthers += allocValue;

                // Track buff damage given by this buff owner
                if (!_context.CombatantStates[buffOwnerKey].BuffDamageGivenByBuff.ContainsKey(sourceKey)) {
                    _context.CombatantStates[buffOwnerKey].BuffDamageGivenByBuff[sourceKey] = new Dictionary<string, double>();
                }
                if (!_context.CombatantStates[buffOwnerKey].BuffDamageGivenByBuff[sourceKey].ContainsKey(defId)) {
                    _context.CombatantStates[buffOwnerKey].BuffDamageGivenByBuff[sourceKey][defId] = 0;
                }
                _context.CombatantStates[buffOwnerKey].BuffDamageGivenByBuff[sourceKey][defId] += allocValue;

                // Store on source: which buffs were applied by whom
                if (!sourceState.BuffDamageTakenByBuff.ContainsKey(buffOwnerKey)) {
                    sourceState.BuffDamageTakenByBuff[buffOwnerKey] = new Dictionary<string, double>();
                }
                if (!sourceState.BuffDamageTakenByBuff[buffOwnerKey].ContainsKey(defId)) {
                    sourceState.BuffDamageTakenByBuff[buffOwnerKey][defId] = 0;
                }
                sourceState.BuffDamageTakenByBuff[buffOwnerKey][defId] += allocValue;

                if (_config.DebugMode) {
                    _log.Info($"[BUFF-CREDIT] {buffOwnerName} - {defId}: {allocValue:F1} to {parts[3]}");
                }
            }

        } catch (Exception ex) {
            if (_config.DebugMode) _log.Error(ex, "[BUFF-ALLOC] Error processing buff allocation");
        }
    }

    /// <summary>
    /// Get hit type from crit/DH flags
    /// </summary>
    private HitType GetHitType(bool isCrit, bool isDirectHit) {
        if (isCrit && isDirectHit) return HitType.CritDirectHit;
        if (isCrit) return HitType.Crit;
        if (isDirectHit) return HitType.DirectHit;
        return HitType.Normal;
    }

    // --- Ability Timeline capture ------------------------------------------------
    // Ability and combatant-key strings repeat a lot across a fight.
    // Pooling them per-encounter keeps timeline memory bounded.
    // Reset whenever we see a new encounter instance.
    private readonly Dictionary<string, string> _timelineStringPool = new(StringComparer.Ordinal);
    private Encounter? _timelinePoolEncounter;

    // Circuit breaker: if any timeline-capture step throws, abandon timeline
    // capture for the rest of the session so a timeline bug can never take
    // down hit/heal parsing (damage attribution is unaffected by this flag).
    private bool _timelineCaptureDisabled;

    private string PoolTimelineString(string value) {
        if (_timelineStringPool.TryGetValue(value, out var existing)) return existing;
        if (_timelineStringPool.Count < 4096) _timelineStringPool[value] = value;
        return value;
    }

    /// <summary>
    /// Records one damage/heal event into the encounter's timeline list.
    /// Callers check config.CaptureAbilityTimeline first.
    /// </summary>
    private void RecordTimelineEvent(DateTime effectTime, string sourceKey, string abilityId, int amount, TimelineEventFlags flags) {
        if (_timelineCaptureDisabled) return;
        try {
            RecordTimelineEventCore(effectTime, sourceKey, abilityId, amount, flags);
        } catch (Exception ex) {
            // Timeline capture is advisory UX - it must never abort parsing.
            _timelineCaptureDisabled = true;
            _log.Error(ex, "[21/22] Ability Timeline capture failed - timeline recording is now DISABLED for the rest of this session. Damage/healing attribution is UNAFFECTED.");
        }
    }

    private void RecordTimelineEventCore(DateTime effectTime, string sourceKey, string abilityId, int amount, TimelineEventFlags flags) {
        var encounter = _context.CurrentEncounter!;
        // Reset the pool whenever the current encounter instance changes.
        if (!ReferenceEquals(_timelinePoolEncounter, encounter)) {
            _timelineStringPool.Clear();
            _timelinePoolEncounter = encounter;
        }

        // Milliseconds since encounter start. Negative offsets clamp to 0.
        var offsetMs = (int)(effectTime - encounter.StartTime).TotalMilliseconds;
        if (offsetMs < 0) offsetMs = 0;

        var evt = new TimelineEvent {
            TimeMs = offsetMs,
            SourceKey = PoolTimelineString(sourceKey),
            AbilityId = PoolTimelineString(abilityId),
            Amount = amount,
            Flags = (byte)flags,
        };

        // Appends are guarded by the shared TimelineEventsLock.
        lock (_context.TimelineEventsLock) {
            var events = encounter.TimelineEvents;
            if (events.Count >= TimelineEvent.MaxPerEncounter) {
                encounter.TimelineTruncated = true;
                return;
            }
            events.Add(evt);
        }
    }
}
