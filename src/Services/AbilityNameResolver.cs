/*
 * Turns wire names of the form "unknown_" plus a hex action id into the game's action name, looked
 * up in the Action Excel sheet through the data manager that Initialize supplies. Each result is
 * memoized per input string in a thread-safe cache, including failures, so a name resolved before
 * Initialize stays cached as the raw name.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;

namespace RentaRia.Services;

public static class AbilityNameResolver
{
    private static readonly ConcurrentDictionary<string, string> Cache = new();
    private static IDataManager? _dataManager;

    public static void Initialize(IDataManager dataManager)
    {
        _dataManager = dataManager;
    }

    public static string Resolve(string wireName)
    {
        // Nine characters is the eight-character prefix plus at least one hex digit; anything
        // shorter or without the prefix passes through uncached.
        if (wireName.Length < 9 ||
            !wireName.StartsWith("unknown_", StringComparison.OrdinalIgnoreCase))
        {
            return wireName;
        }

        return Cache.GetOrAdd(wireName, name =>
        {
            try
            {
                if (_dataManager is not null &&
                    uint.TryParse(name.AsSpan(8), NumberStyles.HexNumber, null, out var actionId))
                {
                    var sheet = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.Action>();
                    if (sheet is not null && sheet.TryGetRow(actionId, out var action))
                    {
                        var text = action.Name.ExtractText();
                        if (!string.IsNullOrWhiteSpace(text))
                            return text;
                    }
                }
            }
            catch
            {
            }

            return name;
        });
    }
}
