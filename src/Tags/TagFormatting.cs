using System;
using System.Globalization;

namespace RentaRia.Tags;

/// <summary>Number formatting of tag values: fixed decimals, K/M units and the per-kind defaults.</summary>
public static class TagFormatting
{
    /// <summary>With <paramref name="autoUnitConversion"/>, values from 1,000 show as K and from 1,000,000 as M.</summary>
    public static string FormatScaled(double value, int decimals, bool autoUnitConversion)
    {
        if (autoUnitConversion)
        {
            var magnitude = Math.Abs(value);
            if (magnitude >= 1_000_000) return FormatFixed(value / 1_000_000, decimals) + "M";
            if (magnitude >= 1_000) return FormatFixed(value / 1_000, decimals) + "K";
        }

        return FormatFixed(value, decimals);
    }

    public static string FormatFixed(double value, int decimals)
    {
        return value.ToString("N" + Math.Clamp(decimals, 0, 9), CultureInfo.InvariantCulture);
    }

    /// <summary>Rates use DpsDecimalPlaces, amounts DamageDecimalPlaces, percents PercentDecimalPlaces; max values and counts none.</summary>
    public static int DefaultDecimals(TagKind kind, Configuration config)
    {
        return kind switch
        {
            TagKind.Number => config.DpsDecimalPlaces,
            TagKind.Damage => config.DamageDecimalPlaces,
            TagKind.Percent => config.PercentDecimalPlaces,
            _ => 0,
        };
    }

    public static string FormatDefault(in TagValue value, Configuration config)
    {
        return value.Kind switch
        {
            TagKind.Text => value.Text ?? "",
            TagKind.Percent => FormatFixed(value.Number, config.PercentDecimalPlaces) + "%",
            TagKind.Count => FormatFixed(value.Number, 0),
            _ => FormatScaled(value.Number, DefaultDecimals(value.Kind, config), config.AutoUnitConversion),
        };
    }
}
