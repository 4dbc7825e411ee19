using System.Collections.Generic;

namespace RentaRia.Models;

/// <summary>
/// Represents a combat participant with calculated performance metrics.
/// </summary>
public class Combatant
{
    /// <summary>
    /// IsPetName matches these names as case-insensitive substrings, so "Carbuncle" alone already
    /// matches "Ruby Carbuncle", and decorated names such as "Eos (Owner Name)" also match. The set
    /// is scanned linearly, not looked up.
    /// </summary>
    private static readonly HashSet<string> PetNames = new()
    {
        "Carbuncle", "Ruby Carbuncle", "Topaz Carbuncle", "Emerald Carbuncle",
        "Ifrit-Egi", "Titan-Egi", "Garuda-Egi", "Ruby Ifrit", "Topaz Titan", "Emerald Garuda",
        "Demi-Bahamut", "Demi-Phoenix", "Solar Bahamut", "Eos", "Selene", "Seraphim",
        "Rook Autoturret", "Bishop Autoturret", "Automaton Queen", "Esteem", "Bunshin",
        "Earthly Star", "Liturgic Bell", "Pepsis"
    };

    /// <summary>
    /// Gets or sets the name of the combatant.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets a value indicating whether the combatant is a pet.
    /// </summary>
    public bool IsPet { get; set; } = false;

    /// <summary>
    /// Gets or sets the job class of the combatant (e.g., "WHM", "WAR").
    /// </summary>
    public string Job { get; set; } = "";

    /// <summary>
    /// Gets or sets the role of the combatant (e.g., "Tank", "Healer", "DPS").
    /// </summary>
    public string Role { get; set; } = "DPS";

    /// <summary>
    /// Gets or sets the pet owner name (empty if not a pet).
    /// </summary>
    public string PetOwner { get; set; } = "";

    /// <summary>
    /// Gets or sets the visibility state of the combatant.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Gets or sets the ranking position in the current encounter.
    /// </summary>
    public int Rank { get; set; }

    /// <summary>
    /// Gets or sets the average item level (iLvl) of the combatant's gear.
    /// </summary>
    public int? AverageItemLevel { get; set; }

    /// <summary>
    /// Gets or sets the Encounter Damage Per Second (EncDps).
    /// </summary>
    public double EncDps { get; set; }

    /// <summary>
    /// Gets or sets the Raid Damage Per Second (rDPS).
    /// </summary>
    public double rDPS { get; set; }

    /// <summary>
    /// Gets or sets the Neutral Raid Damage Per Second (nDPS).
    /// </summary>
    public double nDPS { get; set; }

    /// <summary>
    /// Gets or sets the aDPS figure.
    /// </summary>
    public double aDPS { get; set; }

    /// <summary>
    /// Gets or sets the total raid damage.
    /// </summary>
    public double TotalRaidDamage { get; set; }

    /// <summary>
    /// Gets or sets the total neutral damage.
    /// </summary>
    public double TotalNeutralDamage { get; set; }

    /// <summary>
    /// Gets or sets the total damage dealt during combat.
    /// </summary>
    public long Damage { get; set; }

    /// <summary>
    /// Gets or sets the percentage of total damage dealt by this combatant.
    /// </summary>
    public double DamagePct { get; set; }

    /// <summary>
    /// Gets or sets the percentage of critical hits.
    /// </summary>
    public double CritHitPct { get; set; }

    /// <summary>
    /// Gets or sets the percentage of direct hits.
    /// </summary>
    public double DirectHitPct { get; set; }

    /// <summary>
    /// Gets or sets the percentage of critical direct hits.
    /// </summary>
    public double CritDirectHitPct { get; set; }

    /// <summary>
    /// Gets or sets the maximum damage value in a single hit.
    /// </summary>
    public long MaxHit { get; set; }

    /// <summary>
    /// Gets or sets the name of the ability used for the maximum hit.
    /// </summary>
    public string MaxHitName { get; set; } = "";

    /// <summary>
    /// Gets or sets the number of times the combatant died.
    /// </summary>
    public int Deaths { get; set; }

    /// <summary>
    /// Gets or sets the healing per second (EncHps).
    /// </summary>
    public double EncHps { get; set; }

    /// <summary>
    /// Gets or sets the total healing provided during combat.
    /// </summary>
    public long Healed { get; set; }

    /// <summary>
    /// Gets or sets the effective healing (healing that didn't go to waste).
    /// </summary>
    public long EffHealed { get; set; }

    /// <summary>
    /// Gets or sets the percentage of total healed output.
    /// </summary>
    public double HealedPct { get; set; }

    /// <summary>
    /// Gets or sets the percentage of overhealing.
    /// </summary>
    public double OverHealPct { get; set; }

    /// <summary>
    /// Gets or sets the amount of overhealing.
    /// </summary>
    public long OverHeal { get; set; }

    /// <summary>
    /// Gets or sets the maximum healing value in a single cast.
    /// </summary>
    public long MaxHeal { get; set; }

    /// <summary>
    /// Gets or sets the name of the ability used for the maximum heal cast.
    /// </summary>
    public string MaxHealName { get; set; } = "";

    /// <summary>
    /// Gets or sets the merged DPS figure (combinatorial total of owner and attached pets).
    /// </summary>
    public double MergedDps { get; set; }

    /// <summary>
    /// Gets or sets the merged aggregate damage total of owner and attached pets.
    /// </summary>
    public long MergedDamage { get; set; }

    /// <summary>
    /// Gets or sets the merged aggregate percentage of damage output (owner and pets).
    /// </summary>
    public double MergedDamagePct { get; set; }

    /// <summary>
    /// Gets or sets the merged healing per second (HPS) figure (owner and pets).
    /// </summary>
    public double MergedHps { get; set; }

    /// <summary>
    /// Gets or sets the merged healing total (owner and pets).
    /// </summary>
    public long MergedHealed { get; set; }

    /// <summary>
    /// Gets or sets the merged healing percentage output share (owner and pets).
    /// </summary>
    public double MergedHealedPct { get; set; }

    /// <summary>
    /// Gets or sets the merged aggregate overhealing total (owner and pets).
    /// </summary>
    public long MergedOverHeal { get; set; }

    /// <summary>
    /// Gets or sets the total damage taken.
    /// </summary>
    public long DamageTaken { get; set; }

    /// <summary>
    /// Gets or sets the number of total hits dealt.
    /// </summary>
    public int Hits { get; set; }

    /// <summary>
    /// Gets or sets the number of heals.
    /// </summary>
    public int Heals { get; set; }

    /// <summary>
    /// Gets or sets the amount of damage shielded.
    /// </summary>
    public long DamageShield { get; set; }

    /// <summary>
    /// Gets or sets the number of kills.
    /// </summary>
    public int Kills { get; set; }

    /// <summary>
    /// Gets or sets the list of pet combatants associated with this owner.
    /// </summary>
    public List<Combatant> Pets { get; set; } = new();

    /// <summary>
    /// Determines if a combatant name contains a known pet name.
    /// </summary>
    /// <param name="name">The name to check.</param>
    /// <returns>True if it matches a known pet.</returns>
    public static bool IsPetName(string name)
    {
        // Each entry is tested with Contains rather than equality, so any name that includes a pet
        // name anywhere returns true. A null name throws NullReferenceException.
        foreach (var pet in PetNames)
        {
            if (name.Contains(pet, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts the name of the owner from a pet entity string enclosed in parentheses.
    /// </summary>
    /// <param name="petName">The raw combatant name.</param>
    /// <returns>The extracted owner name, or <c>null</c> if not found.</returns>
    public static string? ExtractOwnerFromPetName(string petName)
    {
        // The first '(' and the first ')' are used. open > 0 requires at least one character
        // before the parenthesis, so a name starting with '(' returns null. Example: "Eos (Owner
        // Name)" gives open 4 and close 15, and Substring(5, 10) returns "Owner Name".
        var open = petName.IndexOf('(');
        var close = petName.IndexOf(')');
        if (open > 0 && close > open)
        {
            return petName.Substring(open + 1, close - open - 1).Trim();
        }
        return null;
    }

    /// <summary>
    /// Normalizes the job class string and synchronizes the matching combat role.
    /// </summary>
    public void MapJobClass()
    {
        // Job is stored upper-cased so later comparisons with abbreviations such as "WHM" match
        // regardless of the input casing.
        Job = Job.ToUpperInvariant();
        Role = GetRoleForJob(Job);
    }

    /// <summary>
    /// Derives the combat role category from a standard job abbreviation.
    /// </summary>
    /// <param name="job">The job abbreviation.</param>
    /// <returns>The assigned role group name.</returns>
    public static string GetRoleForJob(string job)
    {
        // Any unlisted or empty job falls through to "DPS", which matches Role's default value.
        // Base classes map to the same role as their jobs.
        return job.ToUpperInvariant() switch
        {
            "PLD" or "WAR" or "DRK" or "GNB" or "GLA" or "MRD" => "Tank",
            "WHM" or "SCH" or "AST" or "SGE" or "CNJ" => "Healer",
            "MNK" or "DRG" or "NIN" or "SAM" or "RPR" or "VPR" or "BST" or "PGL" or "LNC" or "ROG" => "DPS",
            "BRD" or "MCH" or "DNC" or "ARC" => "DPS",
            "BLM" or "SMN" or "RDM" or "PCT" or "BLU" or "THM" or "ACN" => "DPS",
            "CRP" or "BSM" or "ARM" or "GSM" or "LTW" or "WVR" or "ALC" or "CUL" => "Crafter",
            "MIN" or "BTN" or "FSH" => "Gatherer",
            _ => "DPS",
        };
    }

    /// <summary>
    /// Calculates combinatorial merged metrics by aggregating owner statistics with attached combat pet statistics.
    /// </summary>
    public void CalculateMergedStats()
    {
        // Everything is reassigned from the owner's values first, so repeated calls recompute
        // rather than accumulate. Healing is merged as effective healing clamped at zero, while
        // damage is merged raw. Example: Healed 1000 with OverHeal 1200 contributes 0, not -200.
        // The Merged*Pct fields are not set here.
        MergedDamage = Damage;
        MergedDps = EncDps;
        MergedHealed = System.Math.Max(0, Healed - OverHeal);
        MergedHps = EncHps;
        MergedOverHeal = OverHeal;

        // Only direct pets are added, not pets of pets, and each pet's healing is clamped
        // separately. Example: owner 5000 healed with 1000 overheal, plus a pet with 2000 healed
        // and 500 overheal, give MergedHealed 5500 and MergedOverHeal 1500.
        foreach (var pet in Pets)
        {
            MergedDamage += pet.Damage;
            MergedDps += pet.EncDps;
            MergedHealed += System.Math.Max(0, pet.Healed - pet.OverHeal);
            MergedHps += pet.EncHps;
            MergedOverHeal += pet.OverHeal;
        }
    }

    /// <summary>
    /// Copies core field values from a source combatant instance.
    /// </summary>
    /// <param name="other">The source combatant.</param>
    public void CopyFrom(Combatant other)
    {
        // IsPet, PetOwner, IsVisible, Rank and Pets are not copied, so the target keeps its own
        // values for those fields.
        Name = other.Name;
        Job = other.Job;
        Role = other.Role;
        AverageItemLevel = other.AverageItemLevel;
        EncDps = other.EncDps;
        Damage = other.Damage;
        DamagePct = other.DamagePct;
        CritHitPct = other.CritHitPct;
        DirectHitPct = other.DirectHitPct;
        CritDirectHitPct = other.CritDirectHitPct;
        MaxHit = other.MaxHit;
        MaxHitName = other.MaxHitName;
        Deaths = other.Deaths;
        EncHps = other.EncHps;
        Healed = other.Healed;
        EffHealed = other.EffHealed;
        HealedPct = other.HealedPct;
        OverHealPct = other.OverHealPct;
        OverHeal = other.OverHeal;
        MaxHeal = other.MaxHeal;
        MaxHealName = other.MaxHealName;
        DamageTaken = other.DamageTaken;
        Hits = other.Hits;
        Heals = other.Heals;
        DamageShield = other.DamageShield;
        Kills = other.Kills;
        MergedDps = other.MergedDps;
        MergedDamage = other.MergedDamage;
        MergedDamagePct = other.MergedDamagePct;
        MergedHps = other.MergedHps;
        MergedHealed = other.MergedHealed;
        MergedHealedPct = other.MergedHealedPct;
        MergedOverHeal = other.MergedOverHeal;
        rDPS = other.rDPS;
        nDPS = other.nDPS;
        aDPS = other.aDPS;
        TotalRaidDamage = other.TotalRaidDamage;
        TotalNeutralDamage = other.TotalNeutralDamage;
    }

    /// <summary>
    /// Creates a copy of the combatant's core values.
    /// </summary>
    /// <returns>A copy of this combatant instance.</returns>
    public Combatant Clone()
    {
        // Because CopyFrom skips Pets, the clone keeps its own empty Pets list and the defaults
        // IsPet false, IsVisible true and Rank 0.
        var clone = new Combatant();
        clone.CopyFrom(this);
        return clone;
    }
}
