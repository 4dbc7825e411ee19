/*
 * Maps FFXIV status IDs to fixed BuffDefinition templates. The table is built once, when the class
 * is first touched, by turning an inline list into a dictionary keyed on StatusId. ToDictionary
 * throws on a repeated key, so every StatusId in the list must be distinct. Name, Key and ActionId
 * may repeat: Embolden, Radiant Finale and Standard Finish each appear twice under one Key with
 * different status IDs. A throw there would surface as a type-initialization failure on any member
 * access. GetByStatusIdHex parses a hexadecimal log field and hands the number to GetByStatusId,
 * which returns null for IDs not in the table.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RentaRia.Models.Buffs;

namespace RentaRia.Data;

/// <summary>
/// Static database of tracked FFXIV buffs and debuffs.
/// </summary>
public static class BuffDatabase
{
    /// <summary>
    /// All defined buffs, keyed by status ID for fast lookup during log parsing.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, BuffDefinition> BuffsByStatusId =
        new List<BuffDefinition>
        {
            // ===== External Party Buffs =====

            new BuffDefinition
            {
                // Each entry sets the bonus field that matches its PrimaryType: Damage entries set
                // MaxDamageBonus, and CritRate or DirectHitRate entries set their rate bonus. The
                // one Mixed entry, Devilment, sets both crit and direct-hit rate to 0.20. Paired
                // entries split one effect by recipient through AffectsSelf and AffectsAllies; for
                // example, Embolden 1239 gives 0.10 to self only and 1297 gives 0.05 to allies
                // only. Every TargetDebuff entry has AffectsSelf false. StackToDamageBonus is set
                // only on variable-strength entries, whose top stack equals MaxDamageBonus
                // (Technical Finish at 4 stacks gives 0.05); on all other entries it stays null.
                Name = "Arcane Circle",
                Key = "ArcaneCircle",
                StatusId = 2599,
                ActionId = 24405,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.03,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "RPR",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Battle Litany",
                Key = "BattleLitany",
                StatusId = 786,
                ActionId = 3557,
                PrimaryType = BuffPrimaryType.CritRate,
                CritRateBonus = 0.10,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "DRG",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Battle Voice",
                Key = "BattleVoice",
                StatusId = 141,
                ActionId = 118,
                PrimaryType = BuffPrimaryType.DirectHitRate,
                DirectHitRateBonus = 0.20,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "BRD",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Brotherhood",
                Key = "Brotherhood",
                StatusId = 1185,
                ActionId = 7396,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "MNK",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Chain Stratagem",
                Key = "ChainStratagem",
                StatusId = 1221,
                ActionId = 7436,
                PrimaryType = BuffPrimaryType.CritRate,
                CritRateBonus = 0.10,
                IsExternalRaidBuff = true,
                Scope = BuffScope.TargetDebuff,
                Job = "SCH",
                AffectsAllies = true,
                AffectsSelf = false,
            },

            new BuffDefinition
            {
                Name = "Devilment",
                Key = "Devilment",
                StatusId = 1825,
                ActionId = 16011,
                PrimaryType = BuffPrimaryType.Mixed,
                CritRateBonus = 0.20,
                DirectHitRateBonus = 0.20,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartnerBuff,
                Job = "DNC",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Divination",
                Key = "Divination",
                StatusId = 1878,
                ActionId = 16552,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.06,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "AST",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Dokumori",
                Key = "Dokumori",
                StatusId = 3849,
                ActionId = 36957,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.TargetDebuff,
                Job = "NIN",
                AffectsAllies = true,
                AffectsSelf = false,
            },

            new BuffDefinition
            {
                Name = "Embolden",
                Key = "Embolden",
                StatusId = 1239,
                ActionId = 7520,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.10,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "RDM",
                AffectsAllies = false,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Embolden",
                Key = "Embolden",
                StatusId = 1297,
                ActionId = 7520,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "RDM",
                AffectsAllies = true,
                AffectsSelf = false,
            },

            new BuffDefinition
            {
                Name = "Mug",
                Key = "Mug",
                StatusId = 638,
                ActionId = 2248,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.TargetDebuff,
                Job = "NIN",
                AffectsAllies = true,
                AffectsSelf = false,
            },

            new BuffDefinition
            {
                Name = "Radiant Finale",
                Key = "RadiantFinale",
                StatusId = 2964,
                ActionId = 25785,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.06,
                IsExternalRaidBuff = true,
                IsVariableStrength = true,
                StackToDamageBonus = new Dictionary<int, double>
                {
                    { 1, 0.02 },
                    { 2, 0.04 },
                    { 3, 0.06 },
                },
                Scope = BuffScope.PartyBuff,
                Job = "BRD",
                AffectsAllies = true,
                AffectsSelf = false,
            },

            new BuffDefinition
            {
                Name = "Radiant Finale",
                Key = "RadiantFinale",
                StatusId = 2722,
                ActionId = 25785,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.06,
                IsExternalRaidBuff = true,
                IsVariableStrength = true,
                StackToDamageBonus = new Dictionary<int, double>
                {
                    { 1, 0.02 },
                    { 2, 0.04 },
                    { 3, 0.06 },
                },
                Scope = BuffScope.PartyBuff,
                Job = "BRD",
                AffectsAllies = false,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Searing Light",
                Key = "SearingLight",
                StatusId = 2703,
                ActionId = 25801,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "SMN",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Standard Finish",
                Key = "StandardFinish",
                StatusId = 1821,
                ActionId = 16192,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "DNC",
                AffectsAllies = false,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Standard Finish",
                Key = "StandardFinish",
                StatusId = 2105,
                ActionId = 16192,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "DNC",
                AffectsAllies = true,
                AffectsSelf = false,
            },

            new BuffDefinition
            {
                Name = "Starry Muse",
                Key = "StarryMuse",
                StatusId = 3685,
                ActionId = 34675,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "PCT",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Technical Finish",
                Key = "TechnicalFinish",
                StatusId = 1822,
                ActionId = 16196,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.05,
                IsExternalRaidBuff = true,
                IsVariableStrength = true,
                StackToDamageBonus = new Dictionary<int, double>
                {
                    { 1, 0.01 },
                    { 2, 0.02 },
                    { 3, 0.03 },
                    { 4, 0.05 },
                },
                Scope = BuffScope.PartyBuff,
                Job = "DNC",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            // ===== Bard songs and Astrologian cards =====

            new BuffDefinition
            {
                Name = "Mage's Ballad",
                Key = "MagesBallad",
                StatusId = 2217,
                ActionId = 114,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.01,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "BRD",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "Army's Paeon",
                Key = "ArmysPaeon",
                StatusId = 2218,
                ActionId = 116,
                PrimaryType = BuffPrimaryType.DirectHitRate,
                DirectHitRateBonus = 0.03,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "BRD",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "The Wanderer's Minuet",
                Key = "WanderersMinuet",
                StatusId = 2216,
                ActionId = 3559,
                PrimaryType = BuffPrimaryType.CritRate,
                CritRateBonus = 0.02,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "BRD",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "The Balance",
                Key = "TheBalance",
                StatusId = 3887,
                ActionId = 37023,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.06,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "AST",
                AffectsAllies = true,
                AffectsSelf = true,
            },

            new BuffDefinition
            {
                Name = "The Spear",
                Key = "TheSpear",
                StatusId = 3889,
                ActionId = 37026,
                PrimaryType = BuffPrimaryType.Damage,
                MaxDamageBonus = 0.06,
                IsExternalRaidBuff = true,
                Scope = BuffScope.PartyBuff,
                Job = "AST",
                AffectsAllies = true,
                AffectsSelf = true,
            },
        }.ToDictionary(b => b.StatusId);

    /// <summary>
    /// Retrieves a buff definition by status ID.
    /// </summary>
    public static BuffDefinition? GetByStatusId(int statusId)
    {
        // TryGetValue leaves def at its default of null when the ID is missing, so an unknown
        // status yields null instead of the KeyNotFoundException the dictionary indexer would
        // throw. A hit returns the same BuffDefinition instance held in the table, not a new
        // object, so every caller that looks up one ID shares one reference. Its init-only
        // properties keep callers from reassigning fields after construction.
        BuffsByStatusId.TryGetValue(statusId, out var def);
        // Callers must check for null before reading any field. For example, 786 returns the
        // Battle Litany entry, 2599 returns Arcane Circle, and an ID absent from the list, such as
        // 1, returns null. For the split entries, 1239 and 1297 both return a definition named
        // Embolden, but with different bonuses and recipients.
        return def;
    }

    /// <summary>
    /// Retrieves a buff definition by hex status ID (e.g., "807" from combat logs).
    /// </summary>
    public static BuffDefinition? GetByStatusIdHex(string statusIdHex)
    {
        // NumberStyles.HexNumber accepts hex digits in either case, with surrounding whitespace,
        // but no "0x" prefix and no sign. So "A27" parses to 10×256 + 2×16 + 7 = 2599, the Arcane
        // Circle entry, and "312" parses to 786, Battle Litany. For an int, eight digits are read
        // as two's complement, so "FFFFFFFF" becomes -1 and simply misses the table. Nine or more
        // significant digits overflow and fail the parse. A null or empty string also fails,
        // landing on the null return below.
        if (int.TryParse(statusIdHex, NumberStyles.HexNumber, null, out var id))
        {
            // Once parsed, the hex path reuses the decimal lookup. A well-formed hex ID that is
            // not in the table therefore still yields null, coming from GetByStatusId rather than
            // from this method.
            return GetByStatusId(id);
        }
        // Reached only when parsing fails, for example on "0x807", "G1" or an empty field. Callers
        // get the same null as for a well-formed but untracked ID and cannot tell the two cases
        // apart.
        return null;
    }
}
