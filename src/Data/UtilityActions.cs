/*
 * Maps action IDs, given as hex strings, to a name and a category such as Interrupt, Raise or
 * Party Mitigation. The entries sit in a private array that is folded once, at type
 * initialization, into a dictionary keyed by the upper-case ID without leading zeros, and TryGet
 * is the only public way in. Incoming IDs are upper-cased and stripped of leading zeros before the
 * lookup, the opposite of DotDatabase, which pads its IDs to four digits.
 */
using System;
using System.Collections.Generic;

namespace RentaRia.Data
{
    /// <summary>
    /// One table entry, with public fields rather than properties. Category holds one of the six
    /// label constants in UtilityActions, and IdHex must be upper-case with no leading zeros to be
    /// reachable through TryGet.
    /// </summary>
    public class UtilityActionDef
    {
        public string IdHex = "";
        public string Name = "";
        public string Category = "";
    }

    /// <summary>Support actions shown in the per-combatant utility rows: interrupts,
    /// dispels, raises, and mitigations/heals (shared or targeted).</summary>
    public static class UtilityActions
    {
        /// <summary>
        /// Category labels given to entries. The section comments inside All are only grouping
        /// hints: the block headed Interrupts also holds the Dispel and Raise entries, and the
        /// Ninja, Reaper and Pictomancer block mixes Personal and Party Mitigation, so each entry's
        /// Category field is what counts.
        /// </summary>
        private const string Interrupt = "Interrupt";
        private const string Dispel = "Dispel";
        private const string Raise = "Raise";
        private const string PersonalMit = "Personal Mitigation";
        private const string PartyMit = "Party Mitigation";
        private const string SelfHeal = "Self-Heal";
        /// <summary>
        /// Esuna appears under two IDs, each its own entry. Every IdHex is written without leading
        /// zeros because Normalize strips them from the input; an entry written as "07D" could
        /// never match a lookup. Private, so the table is read only through TryGet.
        /// </summary>
        private static readonly UtilityActionDef[] All = new[]
        {
            // Interrupts
            new UtilityActionDef { IdHex = "1D72", Name = "Interject", Category = Interrupt },
            new UtilityActionDef { IdHex = "1D7F", Name = "Head Graze", Category = Interrupt },
            new UtilityActionDef { IdHex = "7E",   Name = "Esuna", Category = Dispel },
            new UtilityActionDef { IdHex = "1D90", Name = "Esuna", Category = Dispel },
            new UtilityActionDef { IdHex = "DE9",  Name = "The Warden's Paean", Category = Dispel }, // Bard dispel
            new UtilityActionDef { IdHex = "7D", Name = "Raise", Category = Raise },                // White Mage
            new UtilityActionDef { IdHex = "AD", Name = "Resurrection", Category = Raise },
            new UtilityActionDef { IdHex = "E13", Name = "Ascend", Category = Raise },              // Astrologian
            new UtilityActionDef { IdHex = "5EDF", Name = "Egeiro", Category = Raise },             // Sage
            new UtilityActionDef { IdHex = "1D63", Name = "Verraise", Category = Raise },           // Red Mage

            // Party mitigations (shared)
            new UtilityActionDef { IdHex = "1D88", Name = "Addle",           Category = PartyMit },
            new UtilityActionDef { IdHex = "1D7D", Name = "Feint",           Category = PartyMit },
            new UtilityActionDef { IdHex = "1D6F", Name = "Reprisal",        Category = PartyMit },

            // Personal mitigations (targeted at self / ally)
            new UtilityActionDef { IdHex = "1D6B", Name = "Rampart",               Category = PersonalMit },
            new UtilityActionDef { IdHex = "1D7C", Name = "Arm's Length",          Category = PersonalMit },
            new UtilityActionDef { IdHex = "1D75", Name = "Second Wind",           Category = SelfHeal },
            new UtilityActionDef { IdHex = "1D76", Name = "Bloodbath",             Category = SelfHeal },
            new UtilityActionDef { IdHex = "9D",   Name = "Manaward",              Category = PersonalMit },
            new UtilityActionDef { IdHex = "64C7", Name = "Radiant Aegis",         Category = PersonalMit },
            new UtilityActionDef { IdHex = "11",   Name = "Sentinel",              Category = PersonalMit },
            new UtilityActionDef { IdHex = "9038", Name = "Guardian",              Category = PersonalMit },
            new UtilityActionDef { IdHex = "DD6",  Name = "Sheltron",              Category = PersonalMit },
            new UtilityActionDef { IdHex = "6492", Name = "Holy Sheltron",         Category = PersonalMit },
            new UtilityActionDef { IdHex = "16",   Name = "Bulwark",               Category = PersonalMit },
            new UtilityActionDef { IdHex = "1E",   Name = "Hallowed Ground",       Category = PersonalMit },
            new UtilityActionDef { IdHex = "2C",   Name = "Vengeance",             Category = PersonalMit },
            new UtilityActionDef { IdHex = "903B", Name = "Damnation",             Category = PersonalMit },
            new UtilityActionDef { IdHex = "28",   Name = "Thrill of Battle",      Category = PersonalMit },
            new UtilityActionDef { IdHex = "DDF",  Name = "Raw Intuition",         Category = PersonalMit },
            new UtilityActionDef { IdHex = "6497", Name = "Bloodwhetting",         Category = PersonalMit },
            new UtilityActionDef { IdHex = "2B",   Name = "Holmgang",              Category = PersonalMit },
            new UtilityActionDef { IdHex = "E34",  Name = "Shadow Wall",           Category = PersonalMit },
            new UtilityActionDef { IdHex = "903F", Name = "Shadowed Vigil",        Category = PersonalMit },
            new UtilityActionDef { IdHex = "E32",  Name = "Dark Mind",             Category = PersonalMit },
            new UtilityActionDef { IdHex = "649A", Name = "Oblation",              Category = PersonalMit },
            new UtilityActionDef { IdHex = "1CE1", Name = "The Blackest Night",    Category = PersonalMit },
            new UtilityActionDef { IdHex = "E36",  Name = "Living Dead",           Category = PersonalMit },
            new UtilityActionDef { IdHex = "3F14", Name = "Nebula",                Category = PersonalMit },
            new UtilityActionDef { IdHex = "9047", Name = "Great Nebula",          Category = PersonalMit },
            new UtilityActionDef { IdHex = "3F0C", Name = "Camouflage",            Category = PersonalMit },
            new UtilityActionDef { IdHex = "649E", Name = "Heart of Corundum",     Category = PersonalMit },
            new UtilityActionDef { IdHex = "3F21", Name = "Heart of Stone",        Category = PersonalMit },
            new UtilityActionDef { IdHex = "3F18", Name = "Superbolide",           Category = PersonalMit },

            // Party mitigations (shared)
            new UtilityActionDef { IdHex = "DD4",  Name = "Divine Veil",           Category = PartyMit },
            new UtilityActionDef { IdHex = "1CD9", Name = "Passage of Arms",       Category = PartyMit },
            new UtilityActionDef { IdHex = "1CDC", Name = "Shake It Off",          Category = PartyMit },
            new UtilityActionDef { IdHex = "4057", Name = "Dark Missionary",       Category = PartyMit },
            new UtilityActionDef { IdHex = "3F20", Name = "Heart of Light",        Category = PartyMit },
            new UtilityActionDef { IdHex = "1CED", Name = "Troubadour",            Category = PartyMit },
            new UtilityActionDef { IdHex = "41F9", Name = "Tactician",             Category = PartyMit },
            new UtilityActionDef { IdHex = "3E8C", Name = "Shield Samba",          Category = PartyMit },
            new UtilityActionDef { IdHex = "6501", Name = "Magick Barrier",        Category = PartyMit },

            // Ninja, Reaper and Pictomancer
            new UtilityActionDef { IdHex = "8C1",  Name = "Shade Shift",           Category = PersonalMit },
            new UtilityActionDef { IdHex = "5F54", Name = "Arcane Crest",          Category = PersonalMit },
            new UtilityActionDef { IdHex = "877D", Name = "Tempera Coat",          Category = PersonalMit },
            new UtilityActionDef { IdHex = "877E", Name = "Tempera Grassa",        Category = PartyMit },

            // Self-heals
            new UtilityActionDef { IdHex = "DD5",  Name = "Clemency", Category = SelfHeal },
            new UtilityActionDef { IdHex = "DE0",  Name = "Equilibrium", Category = SelfHeal },
            new UtilityActionDef { IdHex = "3F17", Name = "Aurora", Category = SelfHeal },
        };
        /// <summary>
        /// Must stay declared after All: static initializers run in text order, and BuildLookup
        /// would otherwise enumerate a null array and throw at type initialization.
        /// </summary>
        private static readonly Dictionary<string, UtilityActionDef> ById = BuildLookup();

        private static Dictionary<string, UtilityActionDef> BuildLookup()
        {
            // Default ordinal, case-sensitive comparer, so both the table and the normalized input
            // have to be upper-case for a match.
            var d = new Dictionary<string, UtilityActionDef>();
            // A repeated IdHex keeps the first entry in array order instead of overwriting it, so
            // moving an entry earlier gives it priority.
            foreach (var def in All)
                if (!d.ContainsKey(def.IdHex))
                    d[def.IdHex] = def;
            return d;
        }

        /// <summary>Action IDs arrive zero padded (e.g. "007D"); the curated table is
        /// written unpadded. Strip leading zeros so both forms match.</summary>
        private static string? Normalize(string? abilityIdHex)
        {
            // Null and empty pass through unchanged; TryGet describes what each does at the
            // lookup.
            if (string.IsNullOrEmpty(abilityIdHex)) return abilityIdHex;
            // Example: "007d" becomes "007D", then "7D", which is the key of the Raise entry.
            var t = abilityIdHex.ToUpperInvariant().TrimStart('0');
            // An all-zero ID such as "0000" trims to nothing, so it becomes "0" to keep a
            // non-empty key; no entry uses "0", so it misses.
            return t.Length == 0 ? "0" : t;
        }

        /// <summary>
        /// Returns false with def null when the normalized ID is not a key, including for "". A
        /// null argument stays null through Normalize, and Dictionary.TryGetValue throws
        /// ArgumentNullException for a null key, so callers need to pass a non-null string.
        /// </summary>
        public static bool TryGet(string abilityIdHex, out UtilityActionDef? def)
            => ById.TryGetValue(Normalize(abilityIdHex)!, out def);
    }
}
