namespace RentaRia.Services;

/// <summary>
/// Cross-thread publish of the local player's job abbreviation (e.g. "WAR"),
/// held in a single volatile reference. Empty string = unknown.
/// </summary>
public static class LocalPlayerJobCache
{
    public static volatile string JobAbbr = "";
}
