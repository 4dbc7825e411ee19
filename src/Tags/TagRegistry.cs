/*
 * Holds a case-insensitive table from tag name or alias to a TagDefinition, filled once by the
 * static constructor and read through Find when templates compile. Each resolver reads the
 * TagContext's source, combatant or config and wraps the result in a TagValue whose kind picks the
 * default formatting. Aliases share the primary's definition object, so code reading the
 * definition's name sees the primary name.
 */
using System;
using System.Collections.Generic;

namespace RentaRia.Tags;

public static class TagRegistry
{
    /// <summary>
    /// "EncDPS" and "encdps" are the same key, and a later registration of a key overwrites an
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<string, TagDefinition> Definitions =
        new(StringComparer.OrdinalIgnoreCase);

    static TagRegistry()
    {
        Add("name", static c => new TagValue(c.Source.FormatCombatantName(c.Combatant.Name)));
        Add("job", static c => new TagValue(c.Combatant.Job));

        Add("encdps", static c => new TagValue(c.Source.GetLiveDps(c.Combatant, true), TagKind.Number), "dps");
        Add("rdps", static c => new TagValue(c.Source.GetLiveRDps(c.Combatant), TagKind.Number));
        // Shows the gap between raid DPS and encounter DPS as a magnitude, green when rDPS is
        // higher and red when lower; empty when the metric is off or rDPS is not positive, and a
        // plain "0" when the gap is under half a point, e.g. rDPS 1000.2 against DPS 1000 gives
        // "0".
        AddColored("rdpsD", static c =>
        {
            if (!c.Config.CalculateRaidDpsMetrics) return TagValue.Empty;
            var rdps = c.Source.GetLiveRDps(c.Combatant);
            if (rdps <= 0) return TagValue.Empty;
            var delta = rdps - c.Source.GetLiveDps(c.Combatant, true);
            if (delta >= 0.5) return new TagValue(delta, TagKind.Number, TagColors.Positive);
            if (delta <= -0.5) return new TagValue(-delta, TagKind.Number, TagColors.Negative);
            return new TagValue("0");
        }, "rdpsdelta", "rdpsdiff");
        Add("ndps", static c => new TagValue(c.Source.GetLiveNDps(c.Combatant), TagKind.Number));
        Add("adps", static c => new TagValue(c.Combatant.aDPS, TagKind.Number));

        Add("mergedDamage", static c => new TagValue(c.Combatant.MergedDamage, TagKind.Damage));
        Add("damage", static c => new TagValue(c.Combatant.Damage, TagKind.Damage));
        Add("damagePct", static c => new TagValue(c.Combatant.MergedDamagePct, TagKind.Percent), "damage%");
        Add("hits", static c => new TagValue(c.Combatant.Hits, TagKind.Count));
        Add("crithitPct", static c => new TagValue(c.Combatant.CritHitPct, TagKind.Percent), "crit%");
        Add("directHitPct", static c => new TagValue(c.Combatant.DirectHitPct, TagKind.Percent), "dh%");
        Add("critDirectHitPct", static c => new TagValue(c.Combatant.CritDirectHitPct, TagKind.Percent), "cdh%");
        Add("maxhit", static c => new TagValue(c.Combatant.MaxHit, TagKind.Magnitude));

        Add("enchps", static c => new TagValue(c.Source.GetLiveHps(c.Combatant, true), TagKind.Number), "hps");
        Add("healedPct", static c => new TagValue(c.Combatant.MergedHealedPct, TagKind.Percent), "healed%");
        Add("mergedHealed", static c => new TagValue(c.Combatant.MergedHealed, TagKind.Damage), "healed");
        // Effective healing subtracts shield amounts from merged healing.
        Add("effHealed", static c => new TagValue(c.Combatant.MergedHealed - c.Combatant.DamageShield, TagKind.Damage));
        Add("damageShield", static c => new TagValue(c.Combatant.DamageShield, TagKind.Damage));
        Add("heals", static c => new TagValue(c.Combatant.Heals, TagKind.Count));
        Add("mergedOverHeal", static c => new TagValue(c.Combatant.MergedOverHeal, TagKind.Damage), "overheal");
        Add("overHealPct", static c => new TagValue(c.Combatant.OverHealPct, TagKind.Percent), "overheal%");
        Add("maxheal", static c => new TagValue(c.Combatant.MaxHeal, TagKind.Magnitude));

        Add("deaths", static c => new TagValue(c.Combatant.Deaths, TagKind.Count));
        Add("dtps", static c => new TagValue(c.Source.ComputeLiveDtps(c.Combatant), TagKind.Number));
        Add("dmgtaken", static c => new TagValue(c.Combatant.DamageTaken, TagKind.Damage), "damageTaken");
        // A combatant without a utility counter counts as zero.
        Add("interrupts", static c => new TagValue(c.Source.GetUtilityCounter(c.Combatant)?.Interrupts ?? 0, TagKind.Count));
        Add("dispels", static c => new TagValue(c.Source.GetUtilityCounter(c.Combatant)?.Dispels ?? 0, TagKind.Count));
    }

    private static void Add(string name, TagResolver resolver, params string[] aliases)
    {
        Register(name, resolver, false, aliases);
    }

    private static void AddColored(string name, TagResolver resolver, params string[] aliases)
    {
        Register(name, resolver, true, aliases);
    }

    /// <summary>
    /// The colored flag tells TagTemplate to allocate run buffers for templates using this tag.
    /// </summary>
    private static void Register(string name, TagResolver resolver, bool colored, string[] aliases)
    {
        var definition = new TagDefinition(name, resolver, colored);
        Definitions[name] = definition;
        foreach (var alias in aliases)
        {
            Definitions[alias] = definition;
        }
    }

    /// <summary>
    /// Returns null for unknown names; Compile then leaves the braces as literal text.
    /// </summary>
    public static TagDefinition? Find(string name)
    {
        return Definitions.TryGetValue(name, out var defn) ? defn : null;
    }
}
