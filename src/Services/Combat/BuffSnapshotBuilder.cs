using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RentaRia.Data;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.Combat;

/// <summary>
/// Builds a BuffSnapshot by looking up active statuses at a given timestamp.
/// </summary>
public class BuffSnapshotBuilder
{
    private readonly LogParsingContext _context;

    public BuffSnapshotBuilder(LogParsingContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Build a buff snapshot for an action at the specified timestamp.
    /// Looks up which statuses were active (applied but not removed) at that time.
    /// </summary>
    public BuffSnapshot Build(DateTime timestamp, string sourceId, string targetId, int actionId, BaseStats? baseStats)
    {
        // Without base stats the multipliers default to 1.5 and 1.25.
        var snapshot = new BuffSnapshot
        {
            Timestamp = timestamp,
            CritMultiplier = baseStats?.CritMultiplier ?? 1.5,
            DhMultiplier = baseStats?.DhMultiplier ?? 1.25
        };

        // Check if the ability is an auto-crit or auto-DH ability (from Lumina AbilityFlags data)
        bool isAutoCrit = AbilityFlags.IsAutoCrit(actionId);
        bool isAutoDh = AbilityFlags.IsAutoDh(actionId);

        // Get all active statuses applied BY the source (self-buffs)
        // and ON the target (debuffs like Shadow Flare)
        var activeStatuses = _context.ActiveStatuses.Values
            .Where(s => IsActiveAt(s, timestamp))
            .ToList();

        // Source-side statuses are those whose target is the attacker, whoever applied them.
        var sourceStatuses = activeStatuses.Where(s => s.TargetId == sourceId).ToList();
        var targetStatuses = activeStatuses.Where(s => s.TargetId == targetId).ToList();

        // Statuses can only turn the auto flags on, never off.
        ProcessSourceStatuses(sourceStatuses, sourceId, snapshot, ref isAutoCrit, ref isAutoDh);
        ProcessTargetStatuses(targetStatuses, sourceId, snapshot);

        snapshot.IsAutoCrit = isAutoCrit;
        snapshot.IsAutoDh = isAutoDh;

        ComputeRates(snapshot, baseStats, sourceId);
        snapshot.TotalDamageMultiplier = ComputeDamageMultiplier(snapshot.DamageBuffs);

        return snapshot;
    }

    private bool IsActiveAt(ActiveStatus status, DateTime timestamp)
    {
        var isActive = true;
        if (timestamp < status.AppliedAt)
        {
            isActive = false;
        }
        else if (status.RemovedAt.HasValue && timestamp >= status.RemovedAt.Value)
        {
            // AppliedAt is inclusive and RemovedAt exclusive. A hit at exactly RemovedAt no longer
            // sees the status, and a status with no RemovedAt stays active.
            isActive = false;
        }
        return isActive;
    }

    private void ProcessSourceStatuses(
        List<ActiveStatus> sourceStatuses,
        string sourceId,
        BuffSnapshot snapshot,
        ref bool isAutoCrit,
        ref bool isAutoDh)
    {
        foreach (var status in sourceStatuses)
        {
            // Status ids arrive as hex strings. Any that fail to parse are dropped from every list
            // and flag.
            if (!int.TryParse(status.StatusId, NumberStyles.HexNumber, null, out var statusId))
                continue;

            // Check for auto-crit status (e.g., Chain Stratagem, Starstruck)
            if (AbilityFlags.IsAutoCritStatus(statusId))
            {
                isAutoCrit = true;
                snapshot.AutoCritStatuses.Add(CreateAuraInstance(status, sourceId));
            }

            // Check for auto-DH status
            if (AbilityFlags.IsAutoDhStatus(statusId))
            {
                isAutoDh = true;
                snapshot.AutoDhStatuses.Add(CreateAuraInstance(status, sourceId));
            }

            var buffDef = BuffDatabase.GetByStatusId(statusId);
            if (buffDef == null || !buffDef.IsExternalRaidBuff)
                continue;

            var instance = CreateAuraInstance(status, sourceId, buffDef);

            switch (buffDef.PrimaryType)
            {
                case BuffPrimaryType.Damage:
                    snapshot.DamageBuffs.Add(instance);
                    break;
                case BuffPrimaryType.CritRate:
                    snapshot.CritRateBuffs.Add(instance);
                    break;
                case BuffPrimaryType.DirectHitRate:
                    snapshot.DirectHitRateBuffs.Add(instance);
                    break;
                // A Mixed buff enters both rate lists, so its CritRateBonus and DirectHitRateBonus
                // each count once. It is not added to the damage buffs.
                case BuffPrimaryType.Mixed:
                    // Mixed buffs appear in multiple lists if they have multiple effects
                    snapshot.CritRateBuffs.Add(instance);
                    snapshot.DirectHitRateBuffs.Add(instance);
                    break;
                // Multiplier-type buffs enter no list and do not affect rates or damage.
                case BuffPrimaryType.CritMultiplier:
                case BuffPrimaryType.DhMultiplier:
                default:
                    break;
            }
        }
    }

    private void ProcessTargetStatuses(
        List<ActiveStatus> targetStatuses,
        string sourceId,
        BuffSnapshot snapshot)
    {
        // Debuffs like Shadow Flare are often TargetDebuff scope affecting all damage
        foreach (var status in targetStatuses)
        {
            if (!int.TryParse(status.StatusId, NumberStyles.HexNumber, null, out var statusId))
                continue;

            var buffDef = BuffDatabase.GetByStatusId(statusId);
            // Only TargetDebuff-scoped entries on the target count. Among them, only Damage and
            // CritRate types are added.
            if (buffDef == null || !buffDef.IsExternalRaidBuff || buffDef.Scope != BuffScope.TargetDebuff)
                continue;

            var instance = CreateAuraInstance(status, sourceId, buffDef);

            // For debuffs like Shadow Flare, add to damage buffs
            // The ActualDamageBonus already has the negative value if it's a debuff
            switch (buffDef.PrimaryType)
            {
                case BuffPrimaryType.Damage:
                    snapshot.DamageBuffs.Add(instance);
                    break;
                case BuffPrimaryType.CritRate:
                    snapshot.CritRateBuffs.Add(instance);
                    break;
            }
        }
    }

    private AuraInstance CreateAuraInstance(ActiveStatus status, string damageSourceId, BuffDefinition? buffDef = null)
    {
        var actualDamageBonus = 0.0;
        var stacks = 1;

        if (buffDef != null)
        {
            if (buffDef.IsVariableStrength && buffDef.StackToDamageBonus != null)
            {
                // Prefer the live status param value when it maps to a known bonus.
                if (TryGetLiveStackParam(status, buffDef) is { } liveParam && buffDef.StackToDamageBonus.TryGetValue(liveParam, out var liveBonus))
                {
                    stacks = liveParam;
                    actualDamageBonus = liveBonus;
                }
                else
                {
                    // Fallback: use highest known value
                    stacks = buffDef.StackToDamageBonus.Keys.Max();
                    // StackToDamageBonus needs at least one entry here, because Max throws on an
                    // empty collection.
                    actualDamageBonus = buffDef.StackToDamageBonus[stacks];
                }
            }
            else
            {
                // Constant strength
                actualDamageBonus = buffDef.MaxDamageBonus;
            }
        }

        return new AuraInstance
        {
            Definition = buffDef!,
            SourceId = status.SourceId,
            SourceName = status.SourceName,
            TargetId = status.TargetId,
            TargetName = status.TargetName,
            AppliedAt = status.AppliedAt,
            RemovedAt = status.RemovedAt,
            Stacks = stacks,
            ActualDamageBonus = actualDamageBonus,
            IsExternal = status.SourceId != damageSourceId
        };
    }

    /// <summary>
    /// Read the live status param value for the buff's status on the status's target.
    /// Returns null when no recent snapshot or no matching non-zero param exists.
    /// </summary>
    private int? TryGetLiveStackParam(ActiveStatus status, BuffDefinition buffDef)
    {
        var svc = _context.StatusSnapshotService;
        // A live snapshot 2 seconds old or more is ignored. The caller then falls back to the
        // highest known stack value.
        if (svc == null || svc.SnapshotAge >= TimeSpan.FromSeconds(2))
            return null;

        if (!svc.TryGetStatusesOn(status.TargetId.ToUpperInvariant(), out var statuses))
            return null;

        // The 4-digit upper-case hex form must match StatusIdHex, e.g. 0x31 becomes "0031".
        var targetHex = buffDef.StatusId.ToString("X4");
        foreach (var s in statuses)
        {
            // A param of 0 is treated as carrying no stack value and is skipped.
            if (s.StatusIdHex == targetHex && s.Param != 0)
                return s.Param;
        }
        return null;
    }

    private void ComputeRates(BuffSnapshot snapshot, BaseStats? baseStats, string sourceId)
    {
        // Start from default rates, take the combatant's parsed rates when present,
        // then let fresh local stats or examined stats override them.
        var unbuffedCritRate = 0.05;
        var unbuffedDhRate = 0.05;

        // This is a reverse lookup by value, so the first matching name wins, taken as its combatant
        // key. With no match the key is empty, which the IsNullOrEmpty check catches.
        var sourceName = _context.NamingHelper.GetCombatantKey(_context.ActorIdByName.FirstOrDefault(kvp => kvp.Value == sourceId).Key);
        if (!string.IsNullOrEmpty(sourceName) && _context.CurrentEncounter.Combatants.TryGetValue(sourceName, out var sourceCombatant))
        {
            // Parsed percentages such as 25.3 become 0.253. Zero keeps the 0.05 default.
            if (sourceCombatant.CritHitPct > 0)
                unbuffedCritRate = sourceCombatant.CritHitPct / 100.0;
            if (sourceCombatant.DirectHitPct > 0)
                unbuffedDhRate = sourceCombatant.DirectHitPct / 100.0;
        }

        // Fresh local stats (under 10 seconds) apply only to "YOU" and take precedence over
        // examined stats. Only CritMultiplier is replaced; DhMultiplier keeps its earlier value.
        if (string.Equals(sourceName, "YOU", StringComparison.OrdinalIgnoreCase)
                 && _context.Config.CalculateRaidDpsMetrics
                 && _context.LocalStatsProvider != null
                 && _context.LocalStatsProvider.TryGetLocalStats(out var localStats)
                 && DateTime.Now - localStats.CapturedAt < TimeSpan.FromSeconds(10))
        {
            unbuffedCritRate = localStats.CritRate;
            unbuffedDhRate = localStats.DhRate;
            snapshot.CritMultiplier = localStats.CritMultiplier;
        }
        else if (_context.Config.CalculateRaidDpsMetrics
                 && !string.IsNullOrEmpty(sourceId)
                 && _context.ExamineStatsService != null
                 && _context.ExamineStatsService.TryGetStats(sourceId.ToUpperInvariant(), out var examineStats)
                 && examineStats.HasStats && !examineStats.Dirty)
        {
            unbuffedCritRate = examineStats.CritRate;
            unbuffedDhRate = examineStats.DhRate;
            snapshot.CritMultiplier = examineStats.CritMultiplier;
        }

        snapshot.UnbuffedCritRate = unbuffedCritRate;
        snapshot.UnbuffedDhRate = unbuffedDhRate;

        // Compute buffed rates: union of all crit-rate-bonus buffs that are active
        // The union formula: 1 - (1 - base) * (1 - bonus1) * (1 - bonus2) * ...
        var critMultProduct = 1.0;
        foreach (var buff in snapshot.CritRateBuffs)
        {
            critMultProduct *= 1.0 - buff.Definition.CritRateBonus;
        }
        // Worked example: unbuffed 0.05 with one 0.10 bonus gives 1 - 0.95 * 0.90 = 0.145. With no
        // crit-rate buffs the product stays 1.0, so the buffed rate equals the unbuffed rate.
        var buffedCrit = 1.0 - (1.0 - unbuffedCritRate) * critMultProduct;
        // The clamp keeps the rate within 0 to 1 even when bonuses exceed 1 or are negative.
        snapshot.BuffedCritRate = Math.Clamp(buffedCrit, 0.0, 1.0);

        var dhMultProduct = 1.0;
        foreach (var buff in snapshot.DirectHitRateBuffs)
        {
            dhMultProduct *= 1.0 - buff.Definition.DirectHitRateBonus;
        }
        var buffedDh = 1.0 - (1.0 - unbuffedDhRate) * dhMultProduct;
        snapshot.BuffedDhRate = Math.Clamp(buffedDh, 0.0, 1.0);
    }

    private double ComputeDamageMultiplier(List<AuraInstance> damageBuffs)
    {
        // Multiply (1 + each bonus)
        var multiplier = 1.0;
        foreach (var buff in damageBuffs)
        {
            // Bonuses stack multiplicatively: 0.05 and 0.03 give 1.05 * 1.03 = 1.0815. A negative
            // bonus lowers the product. An empty list yields 1.0.
            multiplier *= 1.0 + buff.ActualDamageBonus;
        }
        return multiplier;
    }
}
