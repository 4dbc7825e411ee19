using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using RentaRia.Data;
using RentaRia.Models;
using RentaRia.Services.LogParsing;
using RentaRia.Services.Memory;

namespace RentaRia.Services.LogLine;

/// <summary>
/// Parser for HoT (Type 24, subtype HoT) and DoT (Type 24, subtype DoT) tick events
/// Line 24 has NO source attribution, so ticks are estimated from the statuses active on the target
/// </summary>
public class Type24HotDotParser
{
    // Size of the deferred tick queue, and how many cycles a deferred tick may wait
    // for the non_DoT allowance to clear before it is written with whatever allowance
    // remains.
    private const int MaxPendingEstimations = 200;
    private const int MaxPendingAttempts = 3;

    // How far past a DoT's scheduled removal its last tick is still eligible for
    // attribution. The log-line 30 "losestatus"/statusClear marker can trail the
    // tick itself by more than a second.
    private const double DetonationGraceSeconds = 3.0;

    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private readonly LogParsingContext _context;
    private readonly List<PendingEstimatedTick> _pendingEstimations = new();
    private readonly object _pendingLock = new();
    private readonly HashSet<string> _loggedUnmatchedIds = new();
    private readonly Dictionary<string, SweepLedger> _sweepLedgers = new();
    private readonly Dictionary<string, long> _trackedDamageOverstatement = new();
    private Encounter _sweepEncounter;

    public Type24HotDotParser(Configuration config, IPluginLog log, LogParsingContext context)
    {
        _config = config;
        _log = log;
        _context = context;
    }

    public void Parse(string[] parts)
    {
        try
        {
            if (parts[0] != "24" || parts.Length < 18) return;

            // parts[0] = "24" (type)
            // parts[1] = Timestamp
            // parts[2] = Target ID (hex)
            // parts[3] = Target Name
            // parts[4] = Subtype (HoT/DoT)
            // parts[5] = Status ID (hex)
            // parts[6] = Amount healed/damaged
            // parts[7] = Current HP
            // parts[8] = Max HP
            // parts[17] = Source ID (hex) - may be present
            // parts[18] = Source Name - may be present

            string subtype = parts[4];

            if (subtype == "HoT")
            {
                ParseHotTick(parts);
            }
            else if (subtype == "DoT")
            {
                ParseDotTick(parts);
            }

            // Estimation: HoT/DoT ticks are attributed to the statuses active on the target
            if (_config.EnableDotHotEstimation && (subtype == "HoT" || subtype == "DoT"))
            {
                EstimateTick(parts, subtype == "HoT");
            }
        }
        catch (System.Exception ex)
        {
            if (_config.DebugMode)
            {
                _log.Error(ex, "Error processing HoT/DoT");
            }
        }
    }

    private void ParseHotTick(string[] parts)
    {
        string targetName = parts[3];
        string statusIdHex = parts[5];
        long amount = System.Convert.ToInt64(parts[6], 16);
        long.TryParse(parts[7], System.Globalization.NumberStyles.HexNumber, null, out long currentHp);
        long.TryParse(parts[8], System.Globalization.NumberStyles.HexNumber, null, out long maxHp);

        if (_config.DebugMode)
        {
            _log.Info($"[HOT-24] Status {statusIdHex} ticked for {amount} HP on {targetName} (currentHp:{currentHp}, maxHp:{maxHp}) - NOT attributed");
        }
    }

    private void ParseDotTick(string[] parts)
    {
        System.DateTime tickTime = System.DateTime.Now;
        if (parts.Length > 1 && System.DateTime.TryParse(parts[1], out var parsed))
            tickTime = parsed;

        _context.DotTickTimestamps.Add(tickTime);

        if (_config.DebugMode)
        {
            string targetName = parts.Length > 3 ? parts[3] : "Unknown";
            string hex = parts.Length > 6 ? parts[6] : "0";
            long aggregate = 0;
            try { aggregate = System.Convert.ToInt64(hex, 16); } catch { }
            _log.Info($"[DOT-24] DoT tick at {tickTime:HH:mm:ss.fff} on {targetName} (aggregate: {aggregate}) - Global timestamp recorded");
        }
    }

    public void ClearPendingEstimations()
    {
        lock (_pendingLock)
        {
            _pendingEstimations.Clear();
            _sweepLedgers.Clear();
            _trackedDamageOverstatement.Clear();
            _sweepEncounter = null;
        }
    }

    /// <summary>
    /// Writes an estimated tick if it fits within the caster's remaining non_DoT
    /// allowance; otherwise it is deferred and re-evaluated every calculation cycle.
    /// Exact damage ticks are written directly.
    /// </summary>
    private void WriteEstimatedTick(
        string casterKey,
        string targetKey,
        string statusIdHex,
        DotDefinition def,
        long amount,
        bool isHot,
        System.DateTime tickTime,
        bool isExact = false)
    {
        var encounter = _context.CurrentEncounter;

        string abilityId = (isHot ? "HOT_" : "DOT_") + statusIdHex;
        string displayName = def.Name + (isHot ? " (HoT)" : " (DoT)");
        int secondIndex = (int)(tickTime - encounter.StartTime).TotalSeconds;

        // An exact damage tick carries its own source, so the allowance does not apply to it
        if (isExact && !isHot)
        {
            CoreWriteTick(encounter, casterKey, targetKey, abilityId,
                displayName, amount, isHot, secondIndex, sweepEligible: false);
            return;
        }

        if (!encounter.Combatants.TryGetValue(casterKey, out var combatant))
        {
            // Caster not known yet; re-check next cycle
            EnqueuePending(casterKey, targetKey, abilityId, displayName, amount, isHot, secondIndex);
            return;
        }

        long allowance = ComputeAllowance(encounter, casterKey, combatant, isHot);
        if (amount <= System.Math.Max(0L, allowance))
        {
            CoreWriteTick(encounter, casterKey, targetKey, abilityId,
                displayName, amount, isHot, secondIndex, sweepEligible: !isExact);
        }
        else
        {
            EnqueuePending(casterKey, targetKey, abilityId, displayName, amount, isHot, secondIndex);
        }
    }

    /// <summary>
    /// Remaining non_DoT subtraction allowance for a combatant: every point of damage
    /// (or effective healing) it is credited with that is NOT already committed to a
    /// tracked DoT/HoT row.
    /// </summary>
    private long ComputeAllowance(Encounter encounter, string casterKey, Combatant combatant, bool isHot)
    {
        if (isHot)
        {
            long trackedHealing = encounter.HealingBreakdowns.TryGetValue(casterKey, out var healingBreakdown)
                ? healingBreakdown.TrackedEffectiveHealingTotal
                : 0L;
            return combatant.EffHealed - trackedHealing;
        }

        long trackedDamage = encounter.AbilityBreakdowns.TryGetValue(casterKey, out var abilityBreakdown)
            ? abilityBreakdown.TrackedDamageTotal
            : 0L;

        // Remove the part of the tracked total that the ability rows do not actually hold
        lock (_pendingLock)
        {
            if (_trackedDamageOverstatement.TryGetValue(casterKey, out var overstatement) && overstatement > 0)
                trackedDamage -= overstatement;
        }

        return combatant.Damage - trackedDamage;
    }

    private void EnqueuePending(string casterKey, string targetKey, string abilityId,
        string displayName, long amount, bool isHot, int secondIndex)
    {
        lock (_pendingLock)
        {
            if (_pendingEstimations.Count >= MaxPendingEstimations)
            {
                // Queue cap: drop the oldest and record it as unwritten
                var oldest = _pendingEstimations[0];
                if (_context.CurrentEncounter != null)
                    RecordUnwritten(_context.CurrentEncounter, oldest.CasterKey, oldest.Amount, oldest.IsHot);
                _pendingEstimations.RemoveAt(0);
            }

            _pendingEstimations.Add(new PendingEstimatedTick
            {
                CasterKey = casterKey,
                TargetKey = targetKey,
                AbilityId = abilityId,
                DisplayName = displayName,
                Amount = amount,
                IsHot = isHot,
                SecondIndex = secondIndex,
                Attempts = 0
            });
        }
    }

    /// <summary>
    /// Re-evaluates deferred ticks against the current allowances and runs the residual sweep.
    /// </summary>
    public void ProcessPendingEstimations()
    {
        if (_pendingEstimations.Count == 0 && _sweepLedgers.Count == 0)
            return;

        var encounter = _context.CurrentEncounter;
        if (encounter == null)
            return;

        lock (_pendingLock)
        {
            RefreshAllowanceCorrections(encounter);

            int i = 0;
            while (i < _pendingEstimations.Count)
            {
                var item = _pendingEstimations[i];

                if (!encounter.Combatants.TryGetValue(item.CasterKey, out var combatant))
                {
                    // Caster not yet known — wait for data, but don't wait forever
                    if (item.Attempts >= MaxPendingAttempts)
                    {
                        RecordUnwritten(encounter, item.CasterKey, item.Amount, item.IsHot);
                        _pendingEstimations.RemoveAt(i);
                    }
                    else
                    {
                        item.Attempts++;
                        i++;
                    }
                    continue;
                }

                long allowance = ComputeAllowance(encounter, item.CasterKey, combatant, item.IsHot);
                if (item.Amount <= System.Math.Max(0L, allowance))
                {
                    CoreWriteTick(encounter, item.CasterKey, item.TargetKey, item.AbilityId,
                        item.DisplayName, item.Amount, item.IsHot, item.SecondIndex,
                        sweepEligible: true);
                    _pendingEstimations.RemoveAt(i);
                }
                else if (item.Attempts >= MaxPendingAttempts)
                {
                    // Write what the allowance covers; the rest is left to the residual sweep
                    long writable = System.Math.Min(item.Amount, System.Math.Max(0L, allowance));
                    if (writable > 0)
                    {
                        CoreWriteTick(encounter, item.CasterKey, item.TargetKey, item.AbilityId,
                            item.DisplayName, writable, item.IsHot, item.SecondIndex,
                            sweepEligible: true);
                    }
                    if (writable < item.Amount)
                        RecordUnwritten(encounter, item.CasterKey, item.Amount - writable, item.IsHot);
                    if (_config.DebugMode && writable < item.Amount)
                    {
                        _log.Info($"[DOT-DEFER] wrote {writable}/{item.Amount} for {item.DisplayName} on {item.CasterKey} " +
                            $"after {item.Attempts} waits (allowance exhausted)");
                    }
                    _pendingEstimations.RemoveAt(i);
                }
                else
                {
                    item.Attempts++;
                    i++;
                }
            }

            SweepDotResidual(encounter);
        }
    }

    private void RefreshAllowanceCorrections(Encounter encounter)
    {
        if (!_config.EnableDotHotEstimation)
            return;

        foreach (var item in _pendingEstimations)
        {
            if (!item.IsHot)
                RefreshAllowanceCorrection(encounter, item.CasterKey);
        }

        foreach (string casterKey in _sweepLedgers.Keys)
            RefreshAllowanceCorrection(encounter, casterKey);
    }

    private void RefreshAllowanceCorrection(Encounter encounter, string casterKey)
    {
        if (!encounter.AbilityBreakdowns.TryGetValue(casterKey, out var breakdown))
            return;
        if (!TryComputeTrackedDamage(breakdown, out long trackedDamage))
            return;

        _trackedDamageOverstatement[casterKey] = System.Math.Max(0L, breakdown.TrackedDamageTotal - trackedDamage);
    }

    private static bool TryComputeTrackedDamage(CombatantAbilityBreakdown breakdown, out long tracked)
    {
        tracked = 0;
        try
        {
            foreach (var ability in breakdown.Abilities.Values)
            {
                if (ability.AbilityId == "DOT" || ability.AbilityName == "DoTs + Unknowns")
                    continue;
                tracked += ability.TotalDamage;
            }
        }
        catch (System.InvalidOperationException)
        {
            // Breakdown changed mid-enumeration
            tracked = 0;
            return false;
        }
        return true;
    }

    private void RecordUnwritten(Encounter encounter, string casterKey, long amount, bool isHot)
    {
        if (isHot || amount <= 0 || encounter == null)
            return;

        if (!ReferenceEquals(_sweepEncounter, encounter))
        {
            _sweepLedgers.Clear();
            _trackedDamageOverstatement.Clear();
            _sweepEncounter = encounter;
        }

        if (!_sweepLedgers.TryGetValue(casterKey, out var ledger))
        {
            ledger = new SweepLedger();
            _sweepLedgers[casterKey] = ledger;
        }
        ledger.Unwritten += amount;
    }

    private void CoreWriteTick(Encounter encounter, string casterKey, string targetKey,
        string abilityId, string displayName, long amount, bool isHot,
        int secondIndex, bool sweepEligible)
    {
        // Damage ticks eligible for the residual sweep are recorded in the caster's ledger,
        // so the sweep can apportion residual to them at a capped share.
        if (sweepEligible && !isHot && amount > 0)
        {
            lock (_pendingLock)
            {
                // Sweep ledgers span one encounter
                if (!ReferenceEquals(_sweepEncounter, encounter))
                {
                    _sweepLedgers.Clear();
                    _trackedDamageOverstatement.Clear();
                    _sweepEncounter = encounter;
                }

                if (!_sweepLedgers.TryGetValue(casterKey, out var attribution))
                {
                    attribution = new SweepLedger();
                    _sweepLedgers[casterKey] = attribution;
                }
                attribution.Attributed.TryGetValue(abilityId, out long summed);
                attribution.Attributed[abilityId] = summed + amount;
                attribution.AttributedTotal += amount;
            }
        }

        if (isHot)
        {
            _context.BreakdownService.AddHealing(
                encounter,
                casterKey,
                abilityId,
                displayName,
                amount);

            _context.BreakdownService.AddTargetHealing(
                encounter,
                casterKey,
                targetKey,
                abilityId,
                displayName,
                amount,
                0);

            GetOrCreateTimeSeries(casterKey).AddHealing(secondIndex, amount);
        }
        else
        {
            _context.BreakdownService.AddDamage(
                encounter,
                casterKey,
                abilityId,
                displayName,
                amount);

            _context.BreakdownService.AddTargetDamage(
                encounter,
                casterKey,
                targetKey,
                abilityId,
                displayName,
                amount);

            GetOrCreateTimeSeries(casterKey).AddDamage(secondIndex, amount, false, false);
        }
    }

    private CombatantTimeSeries GetOrCreateTimeSeries(string combatantKey)
    {
        var timeSeries = _context.CurrentEncounter!.TimeSeries;

        if (!timeSeries.TryGetValue(combatantKey, out var ts))
        {
            ts = new CombatantTimeSeries();
            timeSeries[combatantKey] = ts;
        }

        return ts;
    }

    private void LogUnmatchedOnce(string id, string message)
    {
        if (!_config.DebugMode) return;
        lock (_loggedUnmatchedIds)
        {
            if (!_loggedUnmatchedIds.Add(id)) return;
        }
        _log.Info(message);
    }

    private static string NormalizeStatusId(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string upper = raw.ToUpperInvariant();
        // Fixed-width lines keep ids four digits; unpadded lines are padded.
        return upper.Length >= 4 ? upper : upper.PadLeft(4, '0');
    }

    /// <summary>
    /// Handles a tick that carries its own effect id and source. The source is known,
    /// so the tick is written as exact; ids not in DotDatabase are logged once.
    /// </summary>
    private void EstimateGroundEffectTick(string[] parts, string targetName, string effectIdHex,
        long amount, bool isHot, System.DateTime tickTime)
    {
        if (!DotDatabase.TryGet(effectIdHex, out var def))
        {
            LogUnmatchedOnce(effectIdHex, $"[DOT-UNMATCHED] effectId {effectIdHex} on {targetName} - not in DotDatabase");
            return;
        }

        if (def.IsHot != isHot) return;

        string sourceId = parts[17];
        string sourceName = parts[18];
        if (string.IsNullOrEmpty(sourceName)) return;

        string casterKey = _context.PetHelper.GetCombatantKeyForSource(sourceId, sourceName, _context.CurrentEncounter!);
        string targetKey = _context.NamingHelper.GetCombatantKey(targetName);
        WriteEstimatedTick(casterKey, targetKey, effectIdHex, def, amount, isHot, tickTime, isExact: true);
    }

    /// <summary>
    /// Statuses from the encounter's recorded status intervals that were active on the
    /// target at tick time and whose source is known.
    /// </summary>
    private List<DotTickCandidate> ScanStatusIntervalCandidates(Encounter encounter, string targetId, System.DateTime tickTime, bool isHot)
    {
        var candidates = new List<DotTickCandidate>();

        lock (_context.StatusIntervalsLock)
        {
            foreach (var si in encounter.StatusIntervals)
            {
                if (si.TargetId != targetId) continue;
                if (string.IsNullOrEmpty(si.SourceKey)) continue;
                if (si.AppliedAt > tickTime) continue;
                if (si.RemovedAt.HasValue && si.RemovedAt.Value <= tickTime) continue;

                if (DotDatabase.TryGet(si.StatusIdHex, out var def) && def.IsHot == isHot && !def.IsGroundEffect)
                    candidates.Add(new DotTickCandidate(si.StatusIdHex, si.SourceKey, def));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Statuses that detonate on expiry are removed before their final tick is logged.
    /// They are admitted as candidates within the grace window after their removal.
    /// </summary>
    private void AddDetonationGraceCandidates(Encounter encounter, string targetId, System.DateTime tickTime, bool isHot, List<DotTickCandidate> candidates)
    {
        lock (_context.StatusIntervalsLock)
        {
            foreach (var si in encounter.StatusIntervals)
            {
                if (si.TargetId != targetId) continue;
                if (string.IsNullOrEmpty(si.SourceKey)) continue;
                if (si.AppliedAt > tickTime) continue;
                if (!DotDatabase.TryGet(si.StatusIdHex, out var def) || def.IsHot != isHot || !def.DetonatesOnExpiry || def.IsGroundEffect) continue;
                if (si.RemovedAt.HasValue && si.RemovedAt.Value < tickTime.AddSeconds(-DetonationGraceSeconds)) continue;

                // An interval already admitted stays as it is
                bool alreadyPresent = false;
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].StatusIdHex == si.StatusIdHex && candidates[i].SourceKey == si.SourceKey)
                    {
                        alreadyPresent = true;
                        break;
                    }
                }
                if (!alreadyPresent)
                    candidates.Add(new DotTickCandidate(si.StatusIdHex, si.SourceKey, def));
            }
        }
    }

    private readonly struct DotTickCandidate
    {
        public readonly string StatusIdHex;
        public readonly string SourceKey;
        public readonly DotDefinition Def;
        public DotTickCandidate(string statusIdHex, string sourceKey, DotDefinition def)
        {
            StatusIdHex = statusIdHex;
            SourceKey = sourceKey;
            Def = def;
        }
    }

    private sealed class PendingEstimatedTick
    {
        public string CasterKey = "";
        public string TargetKey = "";
        public string AbilityId = "";
        public string DisplayName = "";
        public long Amount;
        public bool IsHot;
        public int SecondIndex;
        public int Attempts;
    }

    private sealed class SweepLedger
    {
        public long AttributedTotal;
        public long Absorbed;
        public long Unwritten;
        public int Samples;
        public int NextSlot;
        public readonly Dictionary<string, long> Attributed = new();
        public readonly long[] Window = new long[ResidualSweepWindow];
    }

    #region Residual sweep

    private const double ResidualSweepMaxRatio = 0.25;
    private const int ResidualSweepWindow = 3;

    /// <summary>
    /// Residual damage that stays present over the sample window is apportioned to the
    /// combatant's attributed DoT rows by their share of what was attributed. The amount
    /// is bounded by the combatant's unwritten tick damage and by a capped share of the
    /// attributed DoT total; the largest row takes the rounding remainder.
    /// </summary>
    private void SweepDotResidual(Encounter encounter)
    {
        if (!_config.EnableDotHotEstimation)
            return;

        // Sweep ledgers span one encounter: their keys are combatant keys that a new
        // encounter reuses, and stale attribution would absorb the new fight's residual
        if (!ReferenceEquals(_sweepEncounter, encounter))
        {
            _sweepLedgers.Clear();
            _trackedDamageOverstatement.Clear();
            _sweepEncounter = encounter;
            return;
        }

        if (_sweepLedgers.Count == 0)
            return;

        int secondIndex = (int)(System.DateTime.Now - encounter.StartTime).TotalSeconds;
        if (secondIndex < 0) secondIndex = 0;

        var keys = new string[_sweepLedgers.Count];
        _sweepLedgers.Keys.CopyTo(keys, 0);

        foreach (string combatantKey in keys)
        {
            if (!_sweepLedgers.TryGetValue(combatantKey, out var attribution)) continue;
            if (!encounter.Combatants.TryGetValue(combatantKey, out var combatant)) continue;
            if (!encounter.AbilityBreakdowns.TryGetValue(combatantKey, out var breakdown)) continue;
            if (!TryComputeTrackedDamage(breakdown, out long trackedDamage)) continue;

            // Live overstatement correction for the allowance computations
            _trackedDamageOverstatement[combatantKey] = System.Math.Max(0L, breakdown.TrackedDamageTotal - trackedDamage);

            long residual = combatant.Damage - trackedDamage;
            attribution.Window[attribution.NextSlot] = residual > 0 ? residual : 0;
            attribution.NextSlot = (attribution.NextSlot + 1) % ResidualSweepWindow;
            if (attribution.Samples < ResidualSweepWindow)
            {
                attribution.Samples++;
                continue;
            }

            long minimum = attribution.Window[0];
            for (int i = 1; i < ResidualSweepWindow; i++)
                if (attribution.Window[i] < minimum) minimum = attribution.Window[i];
            if (minimum <= 0) continue;

            long budget = attribution.Unwritten;
            long capBudget = (long)(attribution.AttributedTotal * ResidualSweepMaxRatio) - attribution.Absorbed;
            if (capBudget < budget) budget = capBudget;
            if (budget <= 0) continue;

            long absorb = System.Math.Min(minimum, budget);
            if (absorb <= 0) continue;

            // Apportion by each row's share of what was attributed, so a single DoT can
            // never take the whole residual. The largest row takes the rounding remainder.
            long distributed = 0;
            string largestId = null;
            long largestAmount = 0;
            var abilityIds = new string[attribution.Attributed.Count];
            attribution.Attributed.Keys.CopyTo(abilityIds, 0);
            foreach (string abilityId in abilityIds)
            {
                long attributedAmount = attribution.Attributed[abilityId];
                if (attributedAmount <= 0) continue;
                if (attributedAmount > largestAmount) { largestAmount = attributedAmount; largestId = abilityId; }

                long share = (long)(absorb * ((double)attributedAmount / attribution.AttributedTotal));
                if (share <= 0) continue;
                if (share > absorb - distributed) share = absorb - distributed;
                WriteSweepShare(encounter, combatantKey, abilityId, share, secondIndex);
                distributed += share;
            }
            if (distributed < absorb && largestId != null)
            {
                WriteSweepShare(encounter, combatantKey, largestId, absorb - distributed, secondIndex);
                distributed = absorb;
            }

            if (distributed <= 0) continue;

            attribution.Absorbed += distributed;
            attribution.Unwritten -= distributed;
            attribution.Samples = 0;
            attribution.NextSlot = 0;
            for (int i = 0; i < ResidualSweepWindow; i++) attribution.Window[i] = 0;

            if (_config.DebugMode)
            {
                _log.Info($"[DOT-SWEEP] {combatantKey}: absorbed {distributed} of residual " +
                    $"{residual} into {abilityIds.Length} DoT row(s) (attributed {attribution.AttributedTotal}, " +
                    $"absorbed so far {attribution.Absorbed})");
            }
        }
    }

    private void WriteSweepShare(Encounter encounter, string casterKey, string abilityId,
        long amount, int secondIndex)
    {
        string displayName = abilityId;
        if (encounter.AbilityBreakdowns.TryGetValue(casterKey, out var breakdown) &&
            breakdown.Abilities.TryGetValue(abilityId, out var ability) &&
            !string.IsNullOrEmpty(ability.AbilityName))
        {
            displayName = ability.AbilityName;
        }

        string targetKey = SweepTargetKey(encounter, casterKey, abilityId);
        CoreWriteTick(encounter, casterKey, targetKey, abilityId,
            displayName, amount, isHot: false, secondIndex, sweepEligible: false);
    }

    /// <summary>
    /// The swept share goes to the target that the ability's damage went to most,
    /// or to the caster key when no target row holds the ability.
    /// </summary>
    private static string SweepTargetKey(Encounter encounter, string casterKey, string abilityId)
    {
        string bestTarget = casterKey;
        long bestAmount = -1;
        try
        {
            if (encounter.TargetDamageBreakdowns.TryGetValue(casterKey, out var targetBreakdowns))
            {
                foreach (var targetBreakdown in targetBreakdowns)
                {
                    if (!targetBreakdown.Value.Abilities.TryGetValue(abilityId, out var ability))
                        continue;
                    long total = ability.TotalDamage;
                    if (total > bestAmount)
                    {
                        bestAmount = total;
                        bestTarget = targetBreakdown.Key;
                    }
                }
            }
        }
        catch (System.InvalidOperationException)
        {
            // Encounter reset mid-enumeration; the caster row is the safe credit
            return casterKey;
        }
        return bestTarget;
    }

    #endregion

    #region DoT Estimation

    /// <summary>
    /// Estimates which DoT/HoT status a tick belongs to. Ticks that carry a status id
    /// are handled as ground effect ticks; aggregated ticks are split between the
    /// statuses active on the target.
    /// </summary>
    private void EstimateTick(string[] parts, bool isHot)
    {
        if (_context.CurrentEncounter == null) return;
        if (parts.Length < 19) return;

        // parts[2]=targetId, parts[3]=targetName, parts[4]=Type(HoT/DoT)
        // parts[5]=ActualStatusId, parts[6]=Effect/tick, parts[17]=sourceId, parts[18]=sourceName
        string targetId = parts[2];
        string targetName = parts[3];
        string statusIdHex = parts[5];
        string hex = parts[6];

        if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(hex)) return;

        long amount;
        try { amount = System.Convert.ToInt64(hex, 16); } catch { return; }
        if (amount <= 0) return;

        System.DateTime tickTime = System.DateTime.Now;
        if (System.DateTime.TryParse(parts[1], out var parsed))
            tickTime = parsed;

        string normalizedStatusId = NormalizeStatusId(statusIdHex);
        if (normalizedStatusId != "" && normalizedStatusId != "0000")
        {
            EstimateGroundEffectTick(parts, targetName, normalizedStatusId, amount, isHot, tickTime);
            return;
        }

        EstimateAggregatedTick(targetId, targetName, amount, isHot, tickTime);
    }

    /// <summary>
    /// Aggregated tick for a target: the candidates are the statuses active on it,
    /// and the amount is split between them by their calibrated weights.
    /// </summary>
    private void EstimateAggregatedTick(string targetId, string targetName, long amount, bool isHot, System.DateTime tickTime)
    {
        var encounter = _context.CurrentEncounter!;
        List<DotTickCandidate> candidates;

        // The live status snapshot is the primary source while it is fresh;
        // the recorded status intervals are the fallback.
        var snap = _context.StatusSnapshotService;
        if (snap != null && snap.SnapshotAge < System.TimeSpan.FromSeconds(2))
        {
            if (snap.TryGetStatusesOn(targetId.ToUpperInvariant(), out var snapStatuses))
            {
                candidates = new List<DotTickCandidate>();
                foreach (var entry in snapStatuses)
                {
                    if (!entry.SourceIsPlayer || string.IsNullOrEmpty(entry.SourceKey))
                        continue;

                    if (!DotDatabase.TryGet(entry.StatusIdHex, out var def))
                    {
                        LogUnmatchedOnce(entry.StatusIdHex,
                            $"[DOT-UNMATCHED] status {entry.StatusIdHex} on {targetName} from " +
                            $"{entry.SourceKey} - not in DotDatabase");
                        continue;
                    }
                    if (def.IsHot != isHot) continue;
                    if (def.IsGroundEffect) continue;
                    candidates.Add(new DotTickCandidate(entry.StatusIdHex, entry.SourceKey, def));
                }
            }
            else
            {
                // Target not in the snapshot; the intervals scan is authoritative for it
                candidates = ScanStatusIntervalCandidates(encounter, targetId, tickTime, isHot);
            }
        }
        else
        {
            candidates = ScanStatusIntervalCandidates(encounter, targetId, tickTime, isHot);
        }

        // Detonating statuses leave the target's status list at their final tick
        AddDetonationGraceCandidates(encounter, targetId, tickTime, isHot, candidates);

        if (candidates.Count == 0)
            return;

        string targetKey = _context.NamingHelper.GetCombatantKey(targetName);

        if (candidates.Count == 1)
        {
            var owner = candidates[0];
            if (owner.Def.DetonatesOnExpiry)
            {
                WriteEstimatedTick(owner.SourceKey, targetKey, owner.StatusIdHex, owner.Def, amount,
                    isHot, tickTime);
                return;
            }

            if (_context.DotCalibration.TryGetWeight(owner.StatusIdHex, owner.SourceKey, out double soleAmount) &&
                amount > 3 * soleAmount)
            {
                // A tick far above the source's recorded weight is capped at the weight
                // and not recorded as a sample.
                WriteEstimatedTick(owner.SourceKey, targetKey, owner.StatusIdHex, owner.Def,
                    (long)soleAmount, isHot, tickTime);
                return;
            }
            _context.DotCalibration.RecordSample(owner.StatusIdHex, owner.SourceKey, amount);
            WriteEstimatedTick(owner.SourceKey, targetKey, owner.StatusIdHex, owner.Def, amount,
                isHot, tickTime);
            return;
        }

        // Per-status weighting, then one proportional split. A status without a sample
        // of its own is weighted by its potency, or by its potency scaled with the pooled
        // sample-per-potency ratio of the other candidates. Shares are capped relative to
        // their weights; a detonating status takes what the others leave.
        var weights = new double[candidates.Count];
        var individualWeights = new double?[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            double w;
            if (_context.DotCalibration.TryGetWeight(c.StatusIdHex, c.SourceKey, out double sampledWeight))
            {
                w = sampledWeight;
                individualWeights[i] = sampledWeight;
            }
            else
            {
                w = c.Def.Potency;
            }
            if (w <= 0) w = 1;
            weights[i] = w;
        }

        double? pooled = null;
        double pooledSum = 0;
        int pooledCount = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            double? weight = individualWeights[i];
            if (!weight.HasValue) continue;
            if (candidates[i].Def.Potency <= 0) continue;
            pooledSum += weight.Value / candidates[i].Def.Potency;
            pooledCount++;
        }
        if (pooledCount > 0) pooled = pooledSum / pooledCount;

        bool hasDetonatingCandidate = candidates.Any(c => c.Def.DetonatesOnExpiry);
        if (pooled.HasValue && !hasDetonatingCandidate)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (individualWeights[i].HasValue) continue;
                double estimated = candidates[i].Def.Potency * pooled.Value;
                weights[i] = estimated > 0 ? estimated : 1;
            }
        }

        double weightSum = 0;
        for (int i = 0; i < candidates.Count; i++) weightSum += weights[i];
        if (weightSum <= 0) return;

        var shares = new long[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            long share = (long)System.Math.Round(amount * (weights[i] / weightSum), System.MidpointRounding.AwayFromZero);
            if (!candidates[i].Def.DetonatesOnExpiry)
            {
                if (individualWeights[i].HasValue)
                {
                    long upper = (long)(individualWeights[i]!.Value * 1.5);
                    if (share > upper) share = upper;
                }
                else if (pooled.HasValue)
                {
                    long upper = (long)(candidates[i].Def.Potency * pooled.Value * 1.5);
                    if (share > upper) share = upper;
                }
            }
            shares[i] = share;
        }

        if (hasDetonatingCandidate)
        {
            long committed = 0;
            double detonatorMass = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Def.DetonatesOnExpiry)
                    detonatorMass += candidates[i].Def.Potency > 0 ? candidates[i].Def.Potency : 1;
                else
                    committed += shares[i];
            }

            long detonatorSurplus = amount - committed;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!candidates[i].Def.DetonatesOnExpiry) continue;
                if (detonatorSurplus <= 0 || detonatorMass <= 0)
                {
                    shares[i] = 0;
                    continue;
                }
                double mass = candidates[i].Def.Potency > 0 ? candidates[i].Def.Potency : 1;
                shares[i] = (long)System.Math.Round(detonatorSurplus * (mass / detonatorMass),
                    System.MidpointRounding.AwayFromZero);
            }
        }

        int unknownCount = 0, unknownIndex = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!individualWeights[i].HasValue) { unknownCount++; unknownIndex = i; }
        }

        if (!hasDetonatingCandidate && unknownCount == 1)
        {
            long committed = 0;
            for (int i = 0; i < candidates.Count; i++)
                if (individualWeights[i].HasValue) committed += shares[i];
            long surplus = amount - committed;
            if (surplus > 0)
            {
                long unknownAmount = surplus;
                if (pooled.HasValue)
                {
                    long upper = (long)(candidates[unknownIndex].Def.Potency * pooled.Value * 1.5);
                    if (unknownAmount > upper) unknownAmount = upper;
                }
                shares[unknownIndex] = unknownAmount;
                _context.DotCalibration.RecordSample(candidates[unknownIndex].StatusIdHex, candidates[unknownIndex].SourceKey, unknownAmount);
            }
            else
            {
                shares[unknownIndex] = 0;
            }
        }

        if (!hasDetonatingCandidate)
        {
            long allocated = 0;
            for (int i = 0; i < candidates.Count; i++) allocated += shares[i];
            long residual = amount - allocated;
            if (residual > 0)
            {
                long distributed = 0;
                for (int i = 0; i < candidates.Count && distributed < residual; i++)
                {
                    long extra = (long)System.Math.Round(residual * (weights[i] / weightSum), System.MidpointRounding.AwayFromZero);
                    if (extra > residual - distributed) extra = residual - distributed;
                    shares[i] += extra;
                    distributed += extra;
                }
            }
        }

        for (int i = 0; i < candidates.Count; i++)
        {
            if (shares[i] <= 0) continue;
            var c = candidates[i];
            WriteEstimatedTick(c.SourceKey, targetKey, c.StatusIdHex, c.Def, shares[i], isHot, tickTime, false);
        }
    }

    #endregion
}
