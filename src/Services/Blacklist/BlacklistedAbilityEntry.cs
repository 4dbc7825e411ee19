using System;

namespace RentaRia.Services.Blacklist;

[Serializable]
public class BlacklistedAbilityEntry
{
    public string AbilityId { get; set; } = "";
    public string AbilityName { get; set; } = "";
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
    // Name of combatant context at add-time (not used for matching).
    public string AddedFromCombatant { get; set; } = "";
}
