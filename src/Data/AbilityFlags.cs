using System.Collections.Generic;

namespace RentaRia.Data;

/// <summary>
/// Action and status identifiers that guarantee a critical or direct hit.
/// The sets start empty.
/// </summary>
public static class AbilityFlags
{
    /// <summary>Action IDs that always result in a critical hit when used.</summary>
    public static readonly HashSet<int> AutoCritActionIds = new();

    /// <summary>Action IDs that always result in a direct hit when used.</summary>
    public static readonly HashSet<int> AutoDhActionIds = new();

    /// <summary>Status IDs that always result in a critical hit when present.</summary>
    public static readonly HashSet<int> AutoCritStatusIds = new();

    /// <summary>Status IDs that always result in a direct hit when present.</summary>
    public static readonly HashSet<int> AutoDhStatusIds = new();

    /// <summary>Returns true if the action is configured to always crit.</summary>
    public static bool IsAutoCrit(int actionId) => AutoCritActionIds.Contains(actionId);

    /// <summary>Returns true if the action is configured to always direct-hit.</summary>
    public static bool IsAutoDh(int actionId) => AutoDhActionIds.Contains(actionId);

    /// <summary>Returns true if the status is configured to always crit.</summary>
    public static bool IsAutoCritStatus(int statusId) => AutoCritStatusIds.Contains(statusId);

    /// <summary>Returns true if the status is configured to always direct-hit.</summary>
    public static bool IsAutoDhStatus(int statusId) => AutoDhStatusIds.Contains(statusId);
}
