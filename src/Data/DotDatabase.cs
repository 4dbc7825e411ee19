/*
 * Holds a fixed table of damage-over-time and heal-over-time statuses, each keyed by a hex status
 * ID and carrying a name, a potency and flags for heal, ground effect and detonation on expiry. At
 * type initialization the list is folded into a string dictionary keyed by that ID. TryGet is the
 * lookup path: it upper-cases the caller's ID and left-pads it to four characters before reading
 * the dictionary. Because the dictionary is built once from the list, the list must be filled
 * before ByStatusIdHex is initialized, and later edits to the list are not seen by TryGet.
 */
using System.Collections.Generic;
using System.Linq;

namespace RentaRia.Data
{
    /// <summary>
    /// Static, so the list and the dictionary are created once, on first use of the type, and
    /// shared by every caller; the code here only reads them after that.
    /// </summary>
    public static class DotDatabase
    {
        /// <summary>
        /// Esuna-style repeats are common here: Biolysis, Eukrasian Dosis III, Wildfire, Doton,
        /// Regen and others appear under two or three IDs, each as its own entry with matching
        /// values, so any of those IDs resolves to the same data. Every ID is written as four
        /// upper-case hex digits, the same form Normalize yields, because the dictionary compares
        /// keys exactly. IsGroundEffect and DetonatesOnExpiry stay false unless set, and
        /// DetonatesOnExpiry is set only on the two Wildfire entries; Flamethrower sets
        /// IsGroundEffect = false explicitly, which matches the default.
        /// </summary>
        public static readonly List<DotDefinition> All = new()
        {
            // --- White Mage / Astrologian DoTs ---
            new DotDefinition { StatusIdHex = "074F", Name = "Dia",              Potency = 85, IsHot = false },
            new DotDefinition { StatusIdHex = "008F", Name = "Aero",             Potency = 30, IsHot = false },
            new DotDefinition { StatusIdHex = "0090", Name = "Aero II",          Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "0346", Name = "Combust",          Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "034B", Name = "Combust II",       Potency = 60, IsHot = false },
            new DotDefinition { StatusIdHex = "0759", Name = "Combust III",      Potency = 70, IsHot = false },

            // --- Scholar / Sage DoTs ---
            new DotDefinition { StatusIdHex = "00B3", Name = "Bio",              Potency = 20, IsHot = false },
            new DotDefinition { StatusIdHex = "00BD", Name = "Bio II",           Potency = 40, IsHot = false },
            new DotDefinition { StatusIdHex = "0767", Name = "Biolysis",         Potency = 85, IsHot = false },
            new DotDefinition { StatusIdHex = "0C11", Name = "Biolysis",         Potency = 85, IsHot = false },
            new DotDefinition { StatusIdHex = "0A36", Name = "Eukrasian Dosis",  Potency = 40, IsHot = false },
            new DotDefinition { StatusIdHex = "0A37", Name = "Eukrasian Dosis II", Potency = 60, IsHot = false },
            new DotDefinition { StatusIdHex = "0A38", Name = "Eukrasian Dosis III", Potency = 90, IsHot = false },
            new DotDefinition { StatusIdHex = "0C24", Name = "Eukrasian Dosis III", Potency = 90, IsHot = false }, // Alt ID
            new DotDefinition { StatusIdHex = "0F88", Name = "Eukrasian Dosis III", Potency = 90, IsHot = false }, // Alt ID
            new DotDefinition { StatusIdHex = "0F39", Name = "Eukrasian Dyskrasia", Potency = 40, IsHot = false },

            // --- Bard / Black Mage DoTs ---
            new DotDefinition { StatusIdHex = "04B0", Name = "Caustic Bite",     Potency = 20, IsHot = false },
            new DotDefinition { StatusIdHex = "04B1", Name = "Stormbite",        Potency = 25, IsHot = false },
            new DotDefinition { StatusIdHex = "00A1", Name = "Thunder",          Potency = 45, IsHot = false },
            new DotDefinition { StatusIdHex = "00A2", Name = "Thunder II",       Potency = 30, IsHot = false },
            new DotDefinition { StatusIdHex = "00A3", Name = "Thunder III",      Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "04BA", Name = "Thunder IV",       Potency = 35, IsHot = false },
            new DotDefinition { StatusIdHex = "0F1F", Name = "High Thunder",     Potency = 60, IsHot = false },
            new DotDefinition { StatusIdHex = "0F20", Name = "High Thunder II",  Potency = 40, IsHot = false },

            // --- Samurai / Dragoon DoTs ---
            new DotDefinition { StatusIdHex = "04CC", Name = "Higanbana",        Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "0076", Name = "Chaos Thrust",     Potency = 40, IsHot = false },
            new DotDefinition { StatusIdHex = "0A9F", Name = "Chaotic Spring",   Potency = 45, IsHot = false },

            // --- Machinist DoTs ---
            new DotDefinition { StatusIdHex = "074A", Name = "Bioblaster",       Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "07E3", Name = "Bioblaster",       Potency = 50, IsHot = false },

            // --- Other DoTs ---
            new DotDefinition { StatusIdHex = "00F8", Name = "Circle of Scorn",  Potency = 30, IsHot = false },
            new DotDefinition { StatusIdHex = "007C", Name = "Venomous Bite",    Potency = 15, IsHot = false },
            new DotDefinition { StatusIdHex = "0081", Name = "Windbite",         Potency = 20, IsHot = false },
            new DotDefinition { StatusIdHex = "0F2B", Name = "Baneful Impaction",Potency = 140, IsHot = false },
            new DotDefinition { StatusIdHex = "072D", Name = "Sonic Break",      Potency = 120, IsHot = false },
            new DotDefinition { StatusIdHex = "072E", Name = "Bow Shock",        Potency = 60, IsHot = false },

            // --- Ground Effects ---
            new DotDefinition { StatusIdHex = "035D", Name = "Wildfire",         Potency = 100, IsHot = false, IsGroundEffect = true, DetonatesOnExpiry = true },
            new DotDefinition { StatusIdHex = "079A", Name = "Wildfire",         Potency = 100, IsHot = false, IsGroundEffect = true, DetonatesOnExpiry = true },
            new DotDefinition { StatusIdHex = "04B5", Name = "Flamethrower",     Potency = 120, IsHot = false, IsGroundEffect = false },
            new DotDefinition { StatusIdHex = "05AF", Name = "Flamethrower",     Potency = 120, IsHot = false, IsGroundEffect = false },
            new DotDefinition { StatusIdHex = "05B2", Name = "Flamethrower",     Potency = 120, IsHot = false, IsGroundEffect = false },
            new DotDefinition { StatusIdHex = "01F5", Name = "Doton",            Potency = 80, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0C73", Name = "Doton",            Potency = 80, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0C07", Name = "Doton",            Potency = 80, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0BDC", Name = "Salted Earth",     Potency = 50, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "02ED", Name = "Salted Earth",     Potency = 50, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0A92", Name = "Slipstream",       Potency = 30, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0C99", Name = "Slipstream",       Potency = 30, IsHot = false, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0C9A", Name = "Slipstream",       Potency = 30, IsHot = false, IsGroundEffect = true },

            // --- Misc DoTs ---
            new DotDefinition { StatusIdHex = "06B2", Name = "Bleeding",         Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "06C8", Name = "Dropsy",           Potency = 20, IsHot = false },
            new DotDefinition { StatusIdHex = "06BB", Name = "Windburn",         Potency = 40, IsHot = false },
            new DotDefinition { StatusIdHex = "09C3", Name = "Incendiary Burns", Potency = 50, IsHot = false },
            new DotDefinition { StatusIdHex = "09C6", Name = "Phantom Flurry",   Potency = 200, IsHot = false },

            // --- Blue Mage ---
            new DotDefinition { StatusIdHex = "0E80", Name = "Breath of Magic",  Potency = 120, IsHot = false },

            // --- Misc ---
            new DotDefinition { StatusIdHex = "0E34", Name = "Begrimed",         Potency = 10, IsHot = false },
            new DotDefinition { StatusIdHex = "0E3B", Name = "Mortal Flame",     Potency = 40, IsHot = false },
            new DotDefinition { StatusIdHex = "0E3C", Name = "Apokalypsis",      Potency = 140, IsHot = false },
            new DotDefinition { StatusIdHex = "0012", Name = "Poison",           Potency = 20, IsHot = false },

            // --- HOTs & Healing ---
            new DotDefinition { StatusIdHex = "009E", Name = "Regen",            Potency = 250, IsHot = true },
            new DotDefinition { StatusIdHex = "0381", Name = "Regen",            Potency = 250, IsHot = true },
            new DotDefinition { StatusIdHex = "0532", Name = "Regen",            Potency = 250, IsHot = true },
            new DotDefinition { StatusIdHex = "0096", Name = "Medica II",        Potency = 150, IsHot = true },
            new DotDefinition { StatusIdHex = "0F28", Name = "Medica III",       Potency = 175, IsHot = true },
            new DotDefinition { StatusIdHex = "0F92", Name = "Medica III",       Potency = 175, IsHot = true },
            new DotDefinition { StatusIdHex = "02E3", Name = "Asylum",           Potency = 100, IsHot = true, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0777", Name = "Asylum",           Potency = 100, IsHot = true, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "013B", Name = "Whispering Dawn",  Potency = 80,  IsHot = true },
            new DotDefinition { StatusIdHex = "0752", Name = "Angel's Whisper",  Potency = 80,  IsHot = true },
            new DotDefinition { StatusIdHex = "0798", Name = "Sacred Soil",      Potency = 100, IsHot = true, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0A4D", Name = "Sacred Soil",      Potency = 100, IsHot = true, IsGroundEffect = true },
            new DotDefinition { StatusIdHex = "0F2C", Name = "Seraphism",        Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0F2D", Name = "Seraphism",        Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "04C7", Name = "Fey Union",        Potency = 300, IsHot = true },
            new DotDefinition { StatusIdHex = "0343", Name = "Aspected Benefic", Potency = 250, IsHot = true },
            new DotDefinition { StatusIdHex = "0344", Name = "Aspected Helios",  Potency = 150, IsHot = true },
            new DotDefinition { StatusIdHex = "0F36", Name = "Helios Conjunction", Potency = 175, IsHot = true },
            new DotDefinition { StatusIdHex = "03BC", Name = "Wheel of Fortune", Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0757", Name = "Opposition",       Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0816", Name = "Opposition",       Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0F33", Name = "The Ewer",         Potency = 200, IsHot = true },
            new DotDefinition { StatusIdHex = "0B7A", Name = "Kerakeia",         Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0A39", Name = "Physis",           Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0A3C", Name = "Physis II",        Potency = 130, IsHot = true },
            new DotDefinition { StatusIdHex = "0F40", Name = "Divine Aura",      Potency = 200, IsHot = true },
            new DotDefinition { StatusIdHex = "0A87", Name = "Improvisation",    Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "083C", Name = "Shake It Off (Over Time)", Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0A74", Name = "Knight's Benediction", Potency = 250, IsHot = true },
            new DotDefinition { StatusIdHex = "0A79", Name = "Equilibrium",      Potency = 200, IsHot = true },
            new DotDefinition { StatusIdHex = "0F3C", Name = "Primeval Impulse", Potency = 300, IsHot = true },
            new DotDefinition { StatusIdHex = "072B", Name = "Aurora",           Potency = 300, IsHot = true },
            new DotDefinition { StatusIdHex = "0811", Name = "Aurora",           Potency = 300, IsHot = true },
            new DotDefinition { StatusIdHex = "049C", Name = "Earth's Resolve",  Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0F0E", Name = "Tengentsu's Foresight", Potency = 200, IsHot = true },
            new DotDefinition { StatusIdHex = "0A26", Name = "Crest of Time Returned", Potency = 50, IsHot = true },
            new DotDefinition { StatusIdHex = "0B2E", Name = "Crest of Time Returned", Potency = 50, IsHot = true },
            new DotDefinition { StatusIdHex = "074C", Name = "Everlasting Flight", Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "07EE", Name = "Everlasting Flight", Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0C9E", Name = "Everlasting Flight", Potency = 100, IsHot = true },
            new DotDefinition { StatusIdHex = "0A91", Name = "Undying Flame",    Potency = 200, IsHot = true },
            new DotDefinition { StatusIdHex = "09BF", Name = "Angel's Snack",     Potency = 200, IsHot = true },
            new DotDefinition { StatusIdHex = "0E35", Name = "Spick-and-span",    Potency = 150, IsHot = true }
        };

        /// <summary>
        /// Must stay declared after All, since static initializers run in text order and
        /// BuildLookup would otherwise read a null list. The dictionary uses the default ordinal,
        /// case-sensitive comparer, so "8f" is not a key while "008F" is; raw input should go
        /// through TryGet rather than index this directly.
        /// </summary>
        public static readonly Dictionary<string, DotDefinition> ByStatusIdHex = BuildLookup();

        /// <summary>
        /// Called once, from the ByStatusIdHex initializer.
        /// </summary>
        private static Dictionary<string, DotDefinition> BuildLookup()
        {
            // GroupBy keeps groups in order of first appearance and each group's items in list
            // order, so First() picks the earliest entry when an ID is listed more than once, and
            // ToDictionary never meets a duplicate key. Without the grouping a repeated ID would
            // make ToDictionary throw ArgumentException during type initialization, surfacing as
            // TypeInitializationException on any use of the class.
            return All.GroupBy(d => d.StatusIdHex).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>
        /// Returns true and the matching definition when the normalized ID is a key, otherwise
        /// false with def set to null. Example: "8f" becomes "008F" and yields the Aero entry with
        /// Potency 30 and IsHot false. Null or empty input normalizes to "", which is not a key, so
        /// the call returns false instead of throwing.
        /// </summary>
        public static bool TryGet(string statusIdHex, out DotDefinition? def)
        {
            var normalized = Normalize(statusIdHex);
            return ByStatusIdHex.TryGetValue(normalized, out def);
        }

        /// <summary>
        /// Produces the key form used in All: upper-case and at least four characters. Nothing
        /// checks that the characters are hex, so "zz" becomes "00ZZ" and simply misses. Longer
        /// input is neither padded nor trimmed, so "0008F" stays five characters and does not match
        /// "008F"; UtilityActions normalizes the other way, by stripping zeros.
        /// </summary>
        private static string Normalize(string raw)
        {
            // Returning early keeps null away from ToUpperInvariant and from
            // Dictionary.TryGetValue, both of which throw on null.
            if (string.IsNullOrEmpty(raw)) return "";
            // The invariant culture gives the same upper-case result under every locale, so "f"
            // always maps to "F".
            var upper = raw.ToUpperInvariant();
            // Short IDs are zero padded to 4 chars, e.g. 008F.
            // If already >= 4 chars, do not pad!
            return upper.Length >= 4 ? upper : upper.PadLeft(4, '0');
        }
    }
}
