using System.Globalization;

namespace RentaRia.Data
{
    /// <summary>Limit Break action IDs. They carry no job name, so they are
    /// recognized by ID.</summary>
    public static class LimitBreakActions
    {
        /// <summary>Combatant key used for party Limit Break damage.</summary>
        public const string CombatantKey = "Limit Break";

        public static bool IsLimitBreak(uint actionId)
        {
            if (actionId is >= 197 and <= 208) return true;
            if (actionId is >= 4238 and <= 4248) return true;
            return actionId is 7861 or 7862
                or 17105 or 17106 or 24858 or 24859 or 34866 or 34867;
        }

        public static bool IsLimitBreak(string abilityIdHex)
        {
            if (!uint.TryParse(abilityIdHex, NumberStyles.HexNumber,
                               CultureInfo.InvariantCulture, out var id))
                return false;
            return IsLimitBreak(id);
        }
    }
}
