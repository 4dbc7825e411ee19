/*
 * Holds either a number whose kind picks its default formatting or text with kind Text and number
 * zero, each with an optional packed color.
 */
using System;

namespace RentaRia.Tags;

public readonly struct TagValue
{
    public readonly double Number;
    public readonly string? Text;
    public readonly TagKind Kind;
    public readonly uint Color;
    public TagValue(double number, TagKind kind) : this(number, kind, TagColors.None) { }
    public TagValue(double number, TagKind kind, uint color)
    {
        Number = number;
        Text = null;
        Kind = kind;
        Color = color;
    }
    public TagValue(string text) : this(text, TagColors.None) { }
    public TagValue(string text, uint color)
    {
        Number = 0;
        Text = text;
        Kind = TagKind.Text;
        Color = color;
    }
    /// <summary>
    /// double.Equals treats NaN as equal to NaN, so a NaN value does not force a rebuild on every
    /// call.
    /// </summary>
    public bool SameAs(in TagValue other)
    {
        return Kind == other.Kind &&
               Color == other.Color &&
               Number.Equals(other.Number) &&
               string.Equals(Text, other.Text, StringComparison.Ordinal);
    }
    /// <summary>
    /// Blank text, so the tag renders as nothing.
    /// </summary>
    public static readonly TagValue Empty = new("");
}
