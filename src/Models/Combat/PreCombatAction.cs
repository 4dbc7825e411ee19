using System;

namespace RentaRia.Models.Combat
{
    /// <summary>
    /// Record of an action attempted before combat is officially engaged.
    /// </summary>
    public class PreCombatAction
    {
        public string CombatantName { get; set; } = "";
        public string AbilityId { get; set; } = "";
        public string AbilityName { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public bool IsDamage { get; set; }      // true = damage, false = healing/shield
        public bool IsShield { get; set; }      // true = shield specifically
        public long Value { get; set; }
        public bool IsCrit { get; set; }
        public bool IsDirectHit { get; set; }
    }
}
