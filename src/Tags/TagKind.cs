/*
 * Defines tag value kinds and the delegate that turns a TagContext into a TagValue.
 */
namespace RentaRia.Tags;

public enum TagKind : byte
{
    Number,
    Damage,
    Magnitude,
    Percent,
    Count,
    Text,
}

public delegate TagValue TagResolver(TagContext ctx);
