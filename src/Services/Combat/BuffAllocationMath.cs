/*
 * Splits the damage of one hit, or of one damage-over-time tick, into a neutral part (the damage
 * with buffs removed) and per-buff shares of the rest, all written into a new BuffedEventResult.
 * AllocateHit picks a path from the hit's crit/direct-hit outcome. AllocateDotDamage instead
 * weights all four outcomes by the buffed rates, because a tick carries no outcome. Every path
 * divides the buff-caused extra among damage buffs by log(1 + bonus). Where rate buffs could have
 * caused the crit or direct hit, the log of that multiplier becomes a further weight, and its
 * share goes to the rate buffs in proportion to their rate bonus. The only instance state is an
 * optional parsing context, read just to decide on debug logging.
 */
namespace RentaRia.Services.Combat;

using System;
using System.Collections.Generic;
using System.Linq;
using Models.Buffs;
using LogParsing;

/// <summary>
///     Pure mathematical engine for allocating multiplicative damage bonuses to the buffs that caused them.
///     Handles crit/direct-hit outcomes, independent rate buffs and their cross terms,
///     weighting damage buffs by the log of their multiplier.
/// </summary>
public class BuffAllocationMath(LogParsingContext? context = null) {
    /// <summary>
    /// Read only by the debug check in AllocateHit; with a null context that check is false and
    /// nothing is logged.
    /// </summary>
    private readonly LogParsingContext? _context = context;

    /// <summary>
    ///     Allocates a single hit event's damage to the active buffs, decomposed by its crit/dh outcome.
    /// </summary>
    public BuffedEventResult AllocateHit(HitEvent hit, BuffSnapshot snapshot) {
        // The auto-crit and auto-DH flags are copied into the result even when no buff applies, so
        // forced outcomes stay visible to whoever reads it.
        var result = new BuffedEventResult {
            TotalDamage = hit.Damage,
            HitType = hit.HitType,
            WasAutoCrit = snapshot.IsAutoCrit,
            WasAutoDh = snapshot.IsAutoDh
        };

        // With no damage, crit-rate or DH-rate buffs there is nothing to credit, so the whole hit
        // is reported as neutral and no allocation is added.
        bool hasBuffs = snapshot.DamageBuffs.Count > 0 ||
                        snapshot.CritRateBuffs.Count > 0 ||
                        snapshot.DirectHitRateBuffs.Count > 0;

        if (!hasBuffs) {
            result.NeutralDamage = hit.Damage;
            return result;
        }

        // Both the context and its log are reached through null-conditional access, so a missing
        // context or log skips the message instead of throwing.
        if (_context?.Config.DebugMode == true) {
            _context?.Log?.Info($"[BUFF-ALLOC-HITTYPE] Damage={hit.Damage}, HitType={hit.HitType}");
        }

        // Each handler sets NeutralDamage itself and adds its buff shares into the same result
        // object created above.
        switch (hit.HitType) {
            case HitType.Normal:
                AllocateNormalHit(hit, snapshot, result);
                break;
            case HitType.Crit:
                AllocateCritHit(hit, snapshot, result);
                break;
            case HitType.DirectHit:
                AllocateDirectHit(hit, snapshot, result);
                break;
            case HitType.CritDirectHit:
                AllocateCritDirectHit(hit, snapshot, result);
                break;
        }

        return result;
    }

    /// <summary>
    ///     Allocates damage for a DoT (Damage over Time) tick.
    ///     DoTs use probabilistic math without crit-decomposition.
    /// </summary>
    public BuffedEventResult AllocateDotDamage(int damage, BuffSnapshot snapshot) {
        // A tick is tagged Normal because its real outcome is unknown; unlike AllocateHit, the
        // auto-crit and auto-DH flags are not copied here.
        var result = new BuffedEventResult {
            TotalDamage = damage,
            HitType = HitType.Normal
        };

        bool hasBuffs = snapshot.DamageBuffs.Count > 0 ||
                        snapshot.CritRateBuffs.Count > 0 ||
                        snapshot.DirectHitRateBuffs.Count > 0;

        if (!hasBuffs) {
            result.NeutralDamage = damage;
            return result;
        }

        // Lowercase c and d are chances without and with rate buffs, uppercase C and D are the
        // crit and DH damage multipliers, and prod is the snapshot's total damage-buff multiplier.
        double m_c = snapshot.UnbuffedCritRate;
        double m_cb = snapshot.BuffedCritRate;
        double m_d = snapshot.UnbuffedDhRate;
        double m_db = snapshot.BuffedDhRate;
        double m_C = snapshot.CritMultiplier;
        double m_D = snapshot.DhMultiplier;
        double prod = snapshot.TotalDamageMultiplier;

        // A rate counts as changed by buffs only when buffed and unbuffed differ by more than
        // 0.001; otherwise that outcome's damage is treated like normal damage and only damage
        // buffs are credited for it.
        bool critIndep = Math.Abs(m_c - m_cb) > 0.001;
        bool dhIndep = Math.Abs(m_d - m_db) > 0.001;

        // DoT ticks carry no crit/dh state. Damage is split probabilistically.
        double pNormal = (1 - m_cb) * (1 - m_db);
        // Example: buffed crit 0.25 and buffed DH 0.4 give weights 0.45, 0.15, 0.3 and 0.1. The
        // four weights always sum to 1, so the four parts add back up to the tick.
        double pCrit = m_cb * (1 - m_db);
        double pDh = (1 - m_cb) * m_db;
        double pCritDh = m_cb * m_db;

        double dNormal = damage * pNormal;
        double dCrit = damage * pCrit;
        double dDh = damage * pDh;
        double dCritDh = damage * pCritDh;

        // Each part is divided by every multiplier its outcome would carry, so neutral also strips
        // crit and DH bonuses. With damage 1000, the weights above, prod 1.1, C 1.5 and D 1.25
        // this gives about 409 + 91 + 218 + 49 = 767.
        result.NeutralDamage = dNormal / prod + dCrit / (m_C * prod) + dDh / (m_D * prod) + dCritDh / (m_C * m_D * prod);

        // 1. Normal Component
        if (snapshot.DamageBuffs.Count > 0 && dNormal > 0) {
            // 1 - 1/prod is the fraction of the damage above the value without damage buffs; for
            // prod 1.1 that is about 9.1% of the normal part.
            double buffComp = dNormal * (1 - 1 / prod);
            double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
        }

        // 2. Crit Component
        if (dCrit > 0) {
            // When buffs did not change the crit rate, the crit part credits only damage buffs.
            // The crit multiplier's own extra is given to no buff.
            if (!critIndep) {
                if (snapshot.DamageBuffs.Count > 0) {
                    double buffComp = dCrit * (1 - 1 / prod);
                    double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
                }
            } else {
                // Independent Crit: split Crit component
                double norm = m_c / m_cb;
                // m_c/m_cb of the crit chance existed without buffs, and the remaining (m_cb -
                // m_c)/m_cb exists only because of rate buffs; for 0.2 and 0.3 that is 2/3 and
                // 1/3.
                double crit = (m_cb - m_c) / m_cb;
                double dN = dCrit * norm;
                double dC = dCrit * crit;

                // The share that would have crit anyway credits only damage buffs, using the same
                // rule as the normal part.
                if (snapshot.DamageBuffs.Count > 0 && dN > 0) {
                    double buffComp = dN * (1 - 1 / prod);
                    double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
                }

                if (dC > 0) {
                    var prodC = m_C * prod;
                    // For the rate-caused share, the extra over neutral includes the crit
                    // multiplier. It is split between damage buffs and the crit multiplier by log
                    // weight: log 1.5 ≈ 0.405 against log 1.1 ≈ 0.095 gives the crit side about
                    // 81%.
                    double compC = dC * (1 - 1 / prodC);
                    double logM_C = Math.Log(m_C);
                    double totalLog = logM_C + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));

                    // The block runs only when the summed logs are positive, which keeps the
                    // divisions by totalLog below away from zero.
                    if (totalLog > 0) {
                        AllocateByLogWeight(snapshot.DamageBuffs, compC, totalLog, result);
                        if (snapshot.CritRateBuffs.Count > 0) {
                            // The crit multiplier's log share is what the rate buffs earned; it is
                            // passed on to be split among crit-rate buffs by CritRateBonus.
                            double m_cAlloc = compC * (logM_C / totalLog);
                            double totalCRB = snapshot.CritRateBuffs.Sum(b => b.Definition.CritRateBonus);
                            AllocateByCritRate(snapshot.CritRateBuffs, m_cAlloc, totalCRB, result);
                        }
                    }
                }
            }
        }

        // 3. DH Component
        if (dDh > 0) {
            // Same rule as the crit part, using DH rates, the DH multiplier and DH-rate buffs.
            if (!dhIndep) {
                if (snapshot.DamageBuffs.Count > 0) {
                    double buffComp = dDh * (1 - 1 / prod);
                    double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
                }
            } else {
                // Independent DH: split DH component
                double norm = m_d / m_db;
                // With unbuffed DH 0.3 and buffed 0.4, three quarters of this part would have been
                // a direct hit anyway and one quarter is credited partly to DH-rate buffs.
                double dh = (m_db - m_d) / m_db;
                double dN = dDh * norm;
                double dD = dDh * dh;

                if (snapshot.DamageBuffs.Count > 0 && dN > 0) {
                    double buffComp = dN * (1 - 1 / prod);
                    double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
                }

                if (dD > 0) {
                    var prodD = m_D * prod;
                    // The extra includes the DH multiplier as well as damage buffs; log m_D
                    // competes with the damage buffs' logs for it.
                    double compD = dD * (1 - 1 / prodD);
                    double logM_D = Math.Log(m_D);
                    double totalLog = logM_D + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));

                    if (totalLog > 0) {
                        AllocateByLogWeight(snapshot.DamageBuffs, compD, totalLog, result);
                        if (snapshot.DirectHitRateBuffs.Count > 0) {
                            // The DH multiplier's log share goes to DH-rate buffs in proportion to
                            // DirectHitRateBonus.
                            double m_DAlloc = compD * (logM_D / totalLog);
                            double totalDirectHitBonus = snapshot.DirectHitRateBuffs.Sum(b => b.Definition.DirectHitRateBonus);
                            AllocateByDhRate(snapshot.DirectHitRateBuffs, m_DAlloc, totalDirectHitBonus, result);
                        }
                    }
                }
            }
        }

        // 4. CritDH Component
        if (dCritDh > 0) {
            // When neither rate was changed by buffs, the crit-DH part again credits only damage
            // buffs.
            if (!critIndep && !dhIndep) {
                if (snapshot.DamageBuffs.Count > 0) {
                    double buffComp = dCritDh * (1 - 1 / prod);
                    double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
                }
            } else {
                // The crit-DH part is divided by which outcomes existed without buffs: both caused
                // by buffs, crit only, DH only, or neither. Example: crit 0.2 to 0.3 and DH 0.3 to
                // 0.4 give 0.083, 0.25, 0.167 and 0.5. A weight whose rate was not changed by
                // buffs is set to 0.
                double critWeight = critIndep && dhIndep ? (m_cb - m_c) / m_cb * ((m_db - m_d) / m_db) : 0;
                double critNormWeight = critIndep ? (m_cb - m_c) / m_cb * (m_d / m_db) : 0;
                double normCritWeight = dhIndep ? (m_c / m_cb) * ((m_db - m_d) / m_db) : 0;
                double critSum = m_c / m_cb * (m_d / m_db);

                double dNeither = dCritDh * critSum;
                double dCritN = dCritDh * critNormWeight;
                double dNormC = dCritDh * normCritWeight;
                double dCritC = dCritDh * critWeight;

                // The share where neither outcome depended on rate buffs credits only damage
                // buffs.
                if (snapshot.DamageBuffs.Count > 0 && dNeither > 0) {
                    double comp = dNeither * (1 - 1 / prod);
                    double total = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    AllocateByLogWeight(snapshot.DamageBuffs, comp, total, result);
                }

                // Crit caused by buffs but DH not: the crit multiplier joins the damage buffs in
                // the log split, and its share goes to crit-rate buffs.
                if (critIndep && dCritN > 0) {
                    double prodC = m_C * prod;
                    double comp = dCritN * (1 - 1 / prodC);
                    double logM_C = Math.Log(m_C);
                    double total = logM_C + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    if (total > 0) {
                        AllocateByLogWeight(snapshot.DamageBuffs, comp, total, result);
                        if (snapshot.CritRateBuffs.Count > 0) {
                            double critAlloc = comp * (logM_C / total);
                            double totalCRB = snapshot.CritRateBuffs.Sum(b => b.Definition.CritRateBonus);
                            AllocateByCritRate(snapshot.CritRateBuffs, critAlloc, totalCRB, result);
                        }
                    }
                }

                // DH caused by buffs but crit not: the DH multiplier joins the damage buffs in the
                // log split, and its share goes to DH-rate buffs.
                if (dhIndep && dNormC > 0) {
                    double prodD = m_D * prod;
                    double comp = dNormC * (1 - 1 / prodD);
                    double logM_D = Math.Log(m_D);
                    double total = logM_D + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    if (total > 0) {
                        AllocateByLogWeight(snapshot.DamageBuffs, comp, total, result);
                        if (snapshot.DirectHitRateBuffs.Count > 0) {
                            double dhAlloc = comp * (logM_D / total);
                            double totalDHB = snapshot.DirectHitRateBuffs.Sum(b => b.Definition.DirectHitRateBonus);
                            AllocateByDhRate(snapshot.DirectHitRateBuffs, dhAlloc, totalDHB, result);
                        }
                    }
                }

                // Both outcomes caused by buffs: the extra covers both multipliers and the damage
                // buffs. With log 1.5 ≈ 0.405, log 1.25 ≈ 0.223 and log 1.1 ≈ 0.095, the crit-rate
                // buffs get about 56%, the DH-rate buffs 31% and the damage buffs 13%.
                if (critIndep && dhIndep && dCritC > 0) {
                    double totalP = m_C * m_D * prod;
                    double comp = dCritC * (1 - 1 / totalP);
                    double logM_C = Math.Log(m_C);
                    double logM_D = Math.Log(m_D);
                    double totalLog = logM_C + logM_D + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
                    if (totalLog > 0) {
                        AllocateByLogWeight(snapshot.DamageBuffs, comp, totalLog, result);
                        if (snapshot.CritRateBuffs.Count > 0) {
                            double critAlloc = comp * (logM_C / totalLog);
                            double totalCRB = snapshot.CritRateBuffs.Sum(b => b.Definition.CritRateBonus);
                            AllocateByCritRate(snapshot.CritRateBuffs, critAlloc, totalCRB, result);
                        }
                        if (snapshot.DirectHitRateBuffs.Count > 0) {
                            double dhAlloc = comp * (logM_D / totalLog);
                            double totalDHB = snapshot.DirectHitRateBuffs.Sum(b => b.Definition.DirectHitRateBonus);
                            AllocateByDhRate(snapshot.DirectHitRateBuffs, dhAlloc, totalDHB, result);
                        }
                    }
                }
            }
        }

        return result;
    }


    /// <summary>
    ///     Allocates a normal hit — only damage buffs contribute.
    /// </summary>
    private void AllocateNormalHit(HitEvent hit, BuffSnapshot snapshot, BuffedEventResult result) {
        // A normal hit has no crit or DH multiplier to strip. With TotalDamageMultiplier 1.155, a
        // 10000 hit has neutral ≈ 8658 and an extra of ≈ 1342 for the damage buffs.
        double actualDamage = hit.Damage;

        // Compute neutral damage: D / prodDamage
        double prodDamage = snapshot.TotalDamageMultiplier;
        double neutralDamage = actualDamage / prodDamage;

        result.NeutralDamage = neutralDamage;
        AllocatePercentBuffs(actualDamage, neutralDamage, snapshot.DamageBuffs, result);
    }

    /// <summary>
    ///     Allocates a crit hit — damage buffs + crit rate buffs.
    /// </summary>
    private void AllocateCritHit(HitEvent hit, BuffSnapshot snapshot, BuffedEventResult result) {
        double actualDamage = hit.Damage;
        double m_c = snapshot.UnbuffedCritRate;
        double m_cb = snapshot.BuffedCritRate;
        double m_C = snapshot.CritMultiplier;

        // A forced crit is not credited to crit-rate buffs; the auto path removes only the damage
        // buffs.
        if (snapshot.IsAutoCrit) {
            double autoCritRate = 1.0;
            AllocateAutoCritHit(actualDamage, m_C, autoCritRate, snapshot, result);
            return;
        }

        // Check if crit rates are independent (m_c ≠ m_cb)
        if (Math.Abs(m_c - m_cb) < 0.001) {
            // Fully correlated: the hit is ALWAYS a crit
            // Neutral = D / (m_C * prodDamage) — remove both crit multiplier and all damage buffs
            double prodTotal = snapshot.TotalDamageMultiplier;
            // Here the rate buffs did not change the crit chance, so neutral strips both the crit
            // multiplier and the damage buffs.
            double denominatorTotal = m_C * prodTotal;
            double neutralDamage = actualDamage / denominatorTotal;
            result.NeutralDamage = neutralDamage;

            // Crit bonus portion
            double critPortion = neutralDamage * m_C;
            // neutral times m_C is the damage with only the damage buffs stripped, so the damage
            // buffs get just their extra. Example: 10000, m_C 1.5, prod 1.1 gives neutral 6061,
            // crit portion 9091, and 909 for the damage buffs.
            AllocatePercentBuffs(actualDamage, critPortion, snapshot.DamageBuffs, result);
            return;
        }

        // Independent crit rates: m_c ≠ m_cb
        double pNoCrit = m_c / m_cb;
        // Worked: unbuffed 0.2 and buffed 0.3 give 2/3 of the hit as crit-anyway and 1/3 as caused
        // by rate buffs.
        double pCrit = (m_cb - m_c) / m_cb;

        double actualDamageNoCrit = actualDamage * pNoCrit;
        double actualDamageCrit = actualDamage * pCrit;
        double prodDamage = snapshot.TotalDamageMultiplier;

        // Both shares come from a hit that did crit, so both carry the crit multiplier. Their
        // neutral values therefore add up to actualDamage / (m_C * prodDamage).
        double denominatorNoCrit = m_C * prodDamage;
        double denominatorCrit = m_C * prodDamage;

        double neutralDamageNoCrit = actualDamageNoCrit / denominatorNoCrit;
        double neutralDamageCrit = actualDamageCrit / denominatorCrit;

        result.NeutralDamage = neutralDamageNoCrit + neutralDamageCrit;

        // Allocate damage buffs to the portion that would have crit anyway
        if (snapshot.DamageBuffs.Count > 0) {
            // The share that would have crit anyway credits only the damage-buff extra, not the
            // crit bonus.
            var extraDmgTotal = actualDamageNoCrit * (1 - 1 / prodDamage);
            var totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            AllocateByLogWeight(snapshot.DamageBuffs, extraDmgTotal, totalLog, result);
        }

        // Allocate the crit portion
        var critPortionTotal = actualDamageCrit * (1 - 1 / denominatorCrit);

        // Continuing the example with 10000, m_C 1.5 and prod 1.1: the rate-caused share 3333 has
        // an extra of about 1313, and about 81% of it (≈ 1063) goes to crit-rate buffs.
        double logM_C = Math.Log(m_C);
        double totalLogSum = logM_C + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));

        if (totalLogSum > 0) {
            AllocateByLogWeight(snapshot.DamageBuffs, critPortionTotal, totalLogSum, result);
            double m_cAlloc = critPortionTotal * (logM_C / totalLogSum);
            // With no crit-rate buffs the total is 0 and the loop below has nothing to visit, so
            // the crit share is credited to no buff.
            var totalCRB = snapshot.CritRateBuffs.Sum(b => b.Definition.CritRateBonus);
            AllocateByCritRate(snapshot.CritRateBuffs, m_cAlloc, totalCRB, result);
        }
    }

    /// <summary>
    ///     Allocates a DH hit — damage buffs + DH rate buffs.
    /// </summary>
    private void AllocateDirectHit(HitEvent hit, BuffSnapshot snapshot, BuffedEventResult result) {
        // Mirrors AllocateCritHit with DH rates, the DH multiplier and DH-rate buffs.
        double actualDamage = hit.Damage;
        double m_d = snapshot.UnbuffedDhRate;
        double m_db = snapshot.BuffedDhRate;
        double m_D = snapshot.DhMultiplier;

        // A forced direct hit is not credited to DH-rate buffs; the auto path removes only the
        // damage buffs.
        if (snapshot.IsAutoDh) {
            double autoDhRate = 1.0;
            AllocateAutoDhHit(actualDamage, m_D, autoDhRate, snapshot, result);
            return;
        }

        // Check if DH rates are independent (m_d ≠ m_db)
        if (Math.Abs(m_d - m_db) < 0.001) {
            // Fully correlated: the hit is ALWAYS a DH
            double prodTotal = snapshot.TotalDamageMultiplier;
            // The rate buffs did not change the DH chance, so neutral strips the DH multiplier and
            // damage buffs, and only the damage-buff extra is handed out.
            double denominatorTotal = m_D * prodTotal;
            double neutralDamage = actualDamage / denominatorTotal;
            result.NeutralDamage = neutralDamage;

            // DH bonus portion
            double dhPortion = neutralDamage * m_D;
            AllocatePercentBuffs(actualDamage, dhPortion, snapshot.DamageBuffs, result);
            return;
        }

        // Independent DH rates: m_d ≠ m_db
        double pNoDh = m_d / m_db;
        // With unbuffed 0.3 and buffed 0.4, a quarter of the hit is treated as caused by DH-rate
        // buffs.
        double pDh = (m_db - m_d) / m_db;

        double actualDamageNoDh = actualDamage * pNoDh;
        double actualDamageDh = actualDamage * pDh;
        double prodDamage = snapshot.TotalDamageMultiplier;

        double denominatorNoDh = m_D * prodDamage;
        double denominatorDh = m_D * prodDamage;

        double neutralDamageNoDh = actualDamageNoDh / denominatorNoDh;
        double neutralDamageDh = actualDamageDh / denominatorDh;

        result.NeutralDamage = neutralDamageNoDh + neutralDamageDh;

        if (snapshot.DamageBuffs.Count > 0) {
            // The share that would have been a direct hit anyway credits only the damage-buff
            // extra.
            var extraDmgTotal = actualDamageNoDh * (1 - 1 / prodDamage);
            var totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            AllocateByLogWeight(snapshot.DamageBuffs, extraDmgTotal, totalLog, result);
        }

        var dhPortionTotal = actualDamageDh * (1 - 1 / denominatorDh);

        double logM_D = Math.Log(m_D);
        double totalLogSum = logM_D + snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));

        if (totalLogSum > 0) {
            AllocateByLogWeight(snapshot.DamageBuffs, dhPortionTotal, totalLogSum, result);
            // The DH multiplier's log share is split among DH-rate buffs by DirectHitRateBonus;
            // with none of them, that share is credited to no buff.
            double m_DAlloc = dhPortionTotal * (logM_D / totalLogSum);
            var totalDHB = snapshot.DirectHitRateBuffs.Sum(b => b.Definition.DirectHitRateBonus);
            AllocateByDhRate(snapshot.DirectHitRateBuffs, m_DAlloc, totalDHB, result);
        }
    }

    /// <summary>
    ///     Allocates a crit + DH hit — damage buffs, crit rate buffs and DH rate buffs,
    ///     split over the outcomes that would have happened without rate buffs.
    /// </summary>
    private void AllocateCritDirectHit(HitEvent hit, BuffSnapshot snapshot, BuffedEventResult result) {
        double actualDamage = hit.Damage;
        double m_c = snapshot.UnbuffedCritRate;
        double m_cb = snapshot.BuffedCritRate;
        double m_d = snapshot.UnbuffedDhRate;
        double m_db = snapshot.BuffedDhRate;
        double m_C = snapshot.CritMultiplier;
        double m_D = snapshot.DhMultiplier;

        // This shortcut applies only when both outcomes are automatic. A hit with just one forced
        // outcome goes through the rate split below, where the forced side counts as unchanged by
        // rate buffs, as in the plain auto-crit and auto-DH paths.
        if (snapshot.IsAutoCrit && snapshot.IsAutoDh) {
            double autoCritRate = 1.0;
            double autoDhRate = 1.0;
            AllocateAutoCritDhHit(actualDamage, m_C, m_D, autoCritRate, autoDhRate, snapshot, result);
            return;
        }

        // An auto flag counts as correlated, so a forced side is treated as having happened
        // without buffs and earns its rate buffs nothing.
        bool critCorrelated = snapshot.IsAutoCrit || Math.Abs(m_c - m_cb) < 0.001;
        bool dhCorrelated = snapshot.IsAutoDh || Math.Abs(m_d - m_db) < 0.001;

        if (critCorrelated && dhCorrelated) {
            // Fully correlated: the hit is ALWAYS a crit + DH
            double neutralDamage = actualDamage / (m_C * m_D * snapshot.TotalDamageMultiplier);
            result.NeutralDamage = neutralDamage;
            AllocatePercentBuffs(actualDamage, neutralDamage * m_C * m_D, snapshot.DamageBuffs, result);
            return;
        }

        // A correlated side has probability 1 of happening without buffs and 0 of being
        // buff-caused, which zeroes every weight that would credit its rate buffs.
        double pNoCrit = critCorrelated ? 1.0 : m_c / m_cb;
        double pCrit = critCorrelated ? 0.0 : (m_cb - m_c) / m_cb;
        double pNoDh = dhCorrelated ? 1.0 : m_d / m_db;
        double pDh = dhCorrelated ? 0.0 : (m_db - m_d) / m_db;

        // The four weights are products of two splits that each sum to 1, so together they always
        // sum to 1.
        double weightBoth = pCrit * pDh;
        double weightCritOnly = pCrit * pNoDh;
        double weightDhOnly = pNoCrit * pDh;
        double weightNeither = pNoCrit * pNoDh;

        double damageNeither = actualDamage * weightNeither;
        double damageCritOnly = actualDamage * weightCritOnly;
        double damageDhOnly = actualDamage * weightDhOnly;
        double damageBoth = actualDamage * weightBoth;

        double prodDamage = snapshot.TotalDamageMultiplier;
        double prodCrit = m_C * prodDamage;
        double prodDh = m_D * prodDamage;
        double prodBoth = m_C * m_D * prodDamage;

        // All four shares divide by the same multipliers because the hit really was a crit plus
        // DH; the sum is actualDamage / (m_C * m_D * prodDamage) whatever the split.
        result.NeutralDamage = damageNeither / (m_C * m_D * prodDamage) +
                               damageCritOnly / (m_C * m_D * prodDamage) +
                               damageDhOnly / (m_C * m_D * prodDamage) +
                               damageBoth / (m_C * m_D * prodDamage);

        // Portion that would have been a crit + DH anyway: only damage buffs
        if (snapshot.DamageBuffs.Count > 0) {
            // The share where neither outcome depended on rate buffs credits only the damage-buff
            // extra.
            double buffComp = damageNeither * (1 - 1 / prodDamage);
            double totalLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            AllocateByLogWeight(snapshot.DamageBuffs, buffComp, totalLog, result);
        }

        // Crit caused by rate buffs
        if (!critCorrelated) {
            // Crit caused by buffs, DH not: the divisor leaves out the DH multiplier, so only crit
            // and damage-buff extra are handed out here.
            double comp = damageCritOnly * (1 - 1 / prodCrit);
            double logM_C = Math.Log(m_C);
            double buffLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            double totalLog = logM_C + buffLog;
            if (totalLog > 0) {
                AllocateByLogWeight(snapshot.DamageBuffs, comp, totalLog, result);
                double critAlloc = comp * (logM_C / totalLog);
                double totalCRB = snapshot.CritRateBuffs.Sum(b => b.Definition.CritRateBonus);
                AllocateByCritRate(snapshot.CritRateBuffs, critAlloc, totalCRB, result);
            }
        }

        // DH caused by rate buffs
        if (!dhCorrelated) {
            // DH caused by buffs, crit not: the divisor leaves out the crit multiplier, so only DH
            // and damage-buff extra are handed out here.
            double comp = damageDhOnly * (1 - 1 / prodDh);
            double logM_D = Math.Log(m_D);
            double buffLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            double totalLog = logM_D + buffLog;
            if (totalLog > 0) {
                AllocateByLogWeight(snapshot.DamageBuffs, comp, totalLog, result);
                double dhAlloc = comp * (logM_D / totalLog);
                double totalDHB = snapshot.DirectHitRateBuffs.Sum(b => b.Definition.DirectHitRateBonus);
                AllocateByDhRate(snapshot.DirectHitRateBuffs, dhAlloc, totalDHB, result);
            }
        }

        // Both crit and DH caused by rate buffs
        if (!critCorrelated && !dhCorrelated) {
            // Both outcomes caused by buffs: the full extra is split three ways by log weight,
            // among damage buffs, crit-rate buffs and DH-rate buffs.
            double comp = damageBoth * (1 - 1 / prodBoth);
            double logM_C = Math.Log(m_C);
            double logM_D = Math.Log(m_D);
            double buffLog = snapshot.DamageBuffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));
            double totalLog = logM_C + logM_D + buffLog;
            if (totalLog > 0) {
                AllocateByLogWeight(snapshot.DamageBuffs, comp, totalLog, result);
                double critAlloc = comp * (logM_C / totalLog);
                double totalCRB = snapshot.CritRateBuffs.Sum(b => b.Definition.CritRateBonus);
                AllocateByCritRate(snapshot.CritRateBuffs, critAlloc, totalCRB, result);
                double dhAlloc = comp * (logM_D / totalLog);
                double totalDHB = snapshot.DirectHitRateBuffs.Sum(b => b.Definition.DirectHitRateBonus);
                AllocateByDhRate(snapshot.DirectHitRateBuffs, dhAlloc, totalDHB, result);
            }
        }
    }

    /// <summary>
    ///     Allocates an auto-crit hit — only damage buffs are credited, since the crit was guaranteed.
    /// </summary>
    private void AllocateAutoCritHit(double actualDamage, double m_C, double autoCritRate, BuffSnapshot snapshot,
        BuffedEventResult result) {
        // Neutral strips only the damage buffs; the crit multiplier stays in it because the crit
        // was forced rather than bought by rate buffs.
        double prodDamage = snapshot.TotalDamageMultiplier;
        double neutralDamage = actualDamage / prodDamage;
        result.NeutralDamage = neutralDamage;

        AllocatePercentBuffs(actualDamage, neutralDamage, snapshot.DamageBuffs, result);
    }

    /// <summary>
    ///     Allocates an auto-DH hit — same logic as auto-crit but for DH.
    /// </summary>
    private void AllocateAutoDhHit(double actualDamage, double m_D, double autoDhRate, BuffSnapshot snapshot,
        BuffedEventResult result) {
        // Same as the auto-crit path: neutral strips only the damage buffs and keeps the DH
        // multiplier.
        double prodDamage = snapshot.TotalDamageMultiplier;
        double neutralDamage = actualDamage / prodDamage;
        result.NeutralDamage = neutralDamage;

        AllocatePercentBuffs(actualDamage, neutralDamage, snapshot.DamageBuffs, result);
    }

    /// <summary>
    ///     Allocates an auto-crit-DH hit — only damage buffs are credited, since both outcomes were guaranteed.
    /// </summary>
    private void AllocateAutoCritDhHit(double actualDamage, double m_C, double m_D, double autoCritRate, double autoDhRate,
        BuffSnapshot snapshot, BuffedEventResult result) {
        // Neutral keeps both the crit and DH multipliers and strips only the damage buffs, so the
        // damage buffs receive the whole extra.
        double prodDamage = snapshot.TotalDamageMultiplier;
        double neutralDamage = actualDamage / prodDamage;
        result.NeutralDamage = neutralDamage;

        AllocatePercentBuffs(actualDamage, neutralDamage, snapshot.DamageBuffs, result);
    }

    /// <summary>
    ///     Allocates a bonus damage amount among damage buffs proportional to log(1 + bonus).
    /// </summary>
    private static void AllocateByLogWeight(List<AuraInstance> damageBuffs, double buffDamage, double totalLog,
        BuffedEventResult result) {
        // The shares add up to buffDamage only when totalLog equals the sum of these buffs' logs.
        // When a caller adds log m_C or log m_D to totalLog, the rest is left for that caller to
        // give to rate buffs.
        foreach (var buff in damageBuffs) {
            double buffLog = Math.Log(1 + buff.ActualDamageBonus);
            double share = buffDamage * (buffLog / totalLog);
            result.AddBuffAllocation(buff.SourceId, buff.Definition.Name, share);

            // Besides the per-buff entry, each share is totalled into the external or self bucket
            // according to the buff's IsExternal flag.
            if (buff.IsExternal)
                result.ExternalBuffDamage += share;
            else
                result.SelfBuffDamage += share;
        }
    }

    /// <summary>
    ///     Allocates crit portion among crit rate buffs proportional to CritRateBonus.
    /// </summary>
    private static void AllocateByCritRate(List<AuraInstance> critBuffs, double critPortion, double totalCritBonus,
        BuffedEventResult result) {
        // The caller sums CritRateBonus over this same list, so the shares add up to critPortion.
        // Example: bonuses 0.10 and 0.05 take two thirds and one third.
        foreach (var buff in critBuffs) {
            double share = critPortion * (buff.Definition.CritRateBonus / totalCritBonus);
            result.AddBuffAllocation(buff.SourceId, buff.Definition.Name, share);

            if (buff.IsExternal)
                result.ExternalBuffDamage += share;
            else
                result.SelfBuffDamage += share;
        }
    }

    /// <summary>
    ///     Allocates DH portion among DH rate buffs proportional to DirectHitRateBonus.
    /// </summary>
    private static void AllocateByDhRate(List<AuraInstance> dhBuffs, double dhPortion, double totalDhBonus,
        BuffedEventResult result) {
        // The caller sums DirectHitRateBonus over this same list, so the shares add up to
        // dhPortion; each is also added to the external or self total.
        foreach (var buff in dhBuffs) {
            double share = dhPortion * (buff.Definition.DirectHitRateBonus / totalDhBonus);
            result.AddBuffAllocation(buff.SourceId, buff.Definition.Name, share);

            if (buff.IsExternal)
                result.ExternalBuffDamage += share;
            else
                result.SelfBuffDamage += share;
        }
    }

    /// <summary>
    ///     Allocates percentage-type buffs proportional to their damage contribution.
    ///     Uses log-product aggregation: each buff's share of the total damage bonus
    ///     is proportional to log(1 + their damage bonus).
    /// </summary>
    private void AllocatePercentBuffs(double actualDamage, double neutralDamage, List<AuraInstance> buffs,
        BuffedEventResult result) {
        // With no buffs nothing is credited, and NeutralDamage keeps whatever value the caller
        // already set.
        if (buffs.Count == 0) return;

        // Total bonus this hit got from percentage buffs
        double totalBonus = actualDamage - neutralDamage;

        // Compute log-domain contributions
        double totalLog = buffs.Sum(b => Math.Log(1 + b.ActualDamageBonus));

        // totalLog covers only these buffs, so the whole gap between actual and neutral damage is
        // handed out. Example: a 1342 gap with bonuses 0.10 and 0.05 (logs 0.0953 and 0.0488)
        // gives about 888 and 455.
        AllocateByLogWeight(buffs, totalBonus, totalLog, result);
    }
}
