/*
 * Copies one combatant's encounter totals from a JSON object of combat data onto a Combatant. Most
 * numeric fields use TryParse, so a missing or malformed value leaves that property unchanged,
 * while name, job, max-hit names, effective healing and HPS are always set. Healing is reduced by
 * overheal, and also by shields for EffHealed, and HPS is derived from the encounter duration
 * given to the constructor. Decimal fields go through a culture-invariant helper that accepts a
 * comma as the decimal separator.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using RentaRia.Data;
using RentaRia.Models;

namespace RentaRia.Services.NetworkLog;

public class CombatDataParser
{
    private readonly Encounter _encounter;

    public CombatDataParser(Encounter encounter)
    {
        _encounter = encounter;
    }

    public void ParseCombatant(Combatant combatant, JObject data)
    {
        var combatantName = data["name"]?.ToString() ?? combatant.Name;
        if (combatantName.StartsWith("Lvl ", StringComparison.OrdinalIgnoreCase))
        {
            // Searching from index 4 skips the "Lvl " prefix: "Lvl 90 Name" finds the space at 6
            // and keeps "Name". With no second space, or one at the very end, the name stays as it
            // is.
            var secondSpace = combatantName.IndexOf(' ', 4);
            if (secondSpace > 0 && secondSpace < combatantName.Length - 1)
            {
                combatantName = combatantName.Substring(secondSpace + 1).Trim();
            }
        }

        combatant.Name = combatantName;
        combatant.Job = data["Job"]?.ToString() ?? "";

        // The combat data may carry an empty "Job" for the local player ("YOU").
        // Fall back to the cached local player job.
        if (combatant.Job.Length == 0 && combatant.Name == "YOU")
        {
            // Runs only when the data's job is empty or absent, since it was defaulted to ""
            // above.
            combatant.Job = LocalPlayerJobCache.JobAbbr;
        }

        combatant.MapJobClass();

        if (TryParseDouble(data["encdps"]?.ToString(), out var dps))
            combatant.EncDps = dps;

        if (long.TryParse(data["damage"]?.ToString(), out var damage))
            combatant.Damage = damage;

        if (TryParseDouble(data["damage%"]?.ToString()?.TrimEnd('%'), out var dmgPct))
            combatant.DamagePct = dmgPct;

        if (TryParseDouble(data["crithit%"]?.ToString()?.TrimEnd('%'), out var critPct))
            combatant.CritHitPct = critPct;

        if (TryParseDouble(data["DirectHitPct"]?.ToString()?.TrimEnd('%'), out var dhPct))
            combatant.DirectHitPct = dhPct;

        if (TryParseDouble(data["CritDirectHitPct"]?.ToString()?.TrimEnd('%'), out var cdhPct))
            combatant.CritDirectHitPct = cdhPct;

        // The last dash-separated segment is the amount and the one before it the ability name;
        // with a single segment, such as "12345", only MaxHit is set and MaxHitName becomes "".
        if (long.TryParse(data["maxhit"]?.ToString()?.Split('-')[^1], out var maxHit))
            combatant.MaxHit = maxHit;

        combatant.MaxHitName = data["maxhit"]?.ToString()?.Split('-').Length > 1
            ? AbilityNameResolver.Resolve(data["maxhit"]?.ToString()?.Split('-')[^2].Trim() ?? "")
            : "";

        if (int.TryParse(data["deaths"]?.ToString(), out var deaths))
            combatant.Deaths = deaths;

        // Healing - IINACT sends HEALED as NetHealDealt + OverHeal
        // OverHeal IS included in the healed total, so we need to subtract it
        long healed = 0;
        long overHeal = 0;

        // A failed TryParse leaves healed at 0, which also disables the percentage fallback below.
        if (long.TryParse(data["healed"]?.ToString(), out healed))
            combatant.Healed = healed;

        // When no absolute overheal is given, it is derived from the percentage: healed 10000 with
        // "25%" gives 2500, with the cast truncating any fraction.
        if (long.TryParse(data["overHeal"]?.ToString(), out overHeal))
            combatant.OverHeal = overHeal;
        else if (TryParseDouble(data["OverHealPct"]?.ToString()?.TrimEnd('%'), out var overHealPctRaw) && healed > 0)
        {
            // OverHealPct is the percentage of healed amount that was overheal
            overHeal = (long)(healed * (overHealPctRaw / 100.0));
            combatant.OverHeal = overHeal;
        }

        if (TryParseDouble(data["OverHealPct"]?.ToString()?.TrimEnd('%'), out var ohPct))
            combatant.OverHealPct = ohPct;

        long damageShield = 0;
        if (long.TryParse(data["damageShield"]?.ToString(), out damageShield))
            combatant.DamageShield = damageShield;

        // Calculate effective healing: healed - overheal - damageShield
        long effectiveHealing = Math.Max(0, healed - overHeal);
        // With healed 10000, overheal 2500 and shield 1000, effectiveHealing is 7500, used for HPS
        // and MergedHealed, and EffHealed is 6500; both are clamped at 0.
        long effectiveHealingLessShields = Math.Max(0, healed - overHeal - damageShield);
        combatant.EffHealed = effectiveHealingLessShields;

        // HPS is based on healing excluding overheal
        if (_encounter.DurationSeconds > 0)
        {
            combatant.EncHps = (double)effectiveHealing / _encounter.DurationSeconds;
        }
        else
        {
            combatant.EncHps = 0;
        }

        if (TryParseDouble(data["healed%"]?.ToString()?.TrimEnd('%'), out var healPct))
            combatant.HealedPct = healPct;

        if (long.TryParse(data["maxheal"]?.ToString()?.Split('-')[^1], out var maxHeal))
            combatant.MaxHeal = maxHeal;

        combatant.MaxHealName = data["maxheal"]?.ToString()?.Split('-').Length > 1
            ? data["maxheal"]?.ToString()?.Split('-')[^2].Trim() ?? ""
            : "";

        if (long.TryParse(data["damagetaken"]?.ToString(), out var dmgTaken))
            combatant.DamageTaken = dmgTaken;

        if (int.TryParse(data["hits"]?.ToString(), out var hits))
            combatant.Hits = hits;

        if (int.TryParse(data["heals"]?.ToString(), out var heals))
            combatant.Heals = heals;

        if (int.TryParse(data["kills"]?.ToString(), out var kills))
            combatant.Kills = kills;

        // Set MergedDps/MergedDamage to the encounter-level values
        combatant.MergedDps = combatant.EncDps;
        // Merged values start as this combatant's own totals.
        combatant.MergedDamage = combatant.Damage;
        combatant.MergedHps = combatant.EncHps;
        combatant.MergedHealed = effectiveHealing;
    }

    private bool TryParseDouble(string? value, out double result)
    {
        result = 0;
        if (string.IsNullOrEmpty(value))
            return false;
        // Replacing the comma lets "12,5" parse as 12.5 under the invariant culture.
        return double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result);
    }
}
