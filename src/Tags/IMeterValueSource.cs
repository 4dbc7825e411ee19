using RentaRia.Models;

namespace RentaRia.Tags;

/// <summary>
/// The environment a tag resolver reads live meter values from, so resolvers
/// don't need a direct reference to the window.
/// </summary>
public interface IMeterValueSource
{
    /// <summary>Live DPS for a combatant. <paramref name="useMerged"/> picks the merged
    /// rather than the main combatant.</summary>
    double GetLiveDps(Combatant combatant, bool useMerged);

    /// <summary>Live HPS for a combatant.</summary>
    double GetLiveHps(Combatant combatant, bool useMerged);

    /// <summary>Live rDPS for a combatant.</summary>
    double GetLiveRDps(Combatant combatant);

    /// <summary>Live DTPS for a combatant.</summary>
    double ComputeLiveDtps(Combatant combatant);

    /// <summary>Live nDPS for a combatant.</summary>
    double GetLiveNDps(Combatant combatant);

    /// <summary>Live cast/cooldown counter for a combatant.</summary>
    UtilityCounter GetUtilityCounter(Combatant combatant);

    /// <summary>Formats a raw combatant name for display.</summary>
    string FormatCombatantName(string rawName);
}
