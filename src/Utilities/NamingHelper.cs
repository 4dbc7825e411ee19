using Dalamud.Plugin.Services;

namespace RentaRia.Utilities;

/// <summary>
/// Maps names from log lines to the combatant keys of the CombatData side,
/// where ACT keys the local player as "YOU".
/// </summary>
public class NamingHelper
{
    private const string LocalPlayerKey = "YOU";

    /// <summary>
    /// The local player's name, refreshed every frame by IinactWebSocketService.
    /// </summary>
    public string? CachedPlayerName { get; set; }

    public NamingHelper(IPluginLog log, Configuration config)
    {
    }

    /// <summary>
    /// Returns the combatant key for a name: the local player's name becomes "YOU",
    /// any other name (or a key passed in again) is returned unchanged, null becomes "".
    /// </summary>
    public string GetCombatantKey(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return "";

        if (!string.IsNullOrEmpty(CachedPlayerName) && name == CachedPlayerName)
            return LocalPlayerKey;

        return name;
    }
}
