namespace RentaRia.Tags;

public enum TagKind : byte
{
    Dps,
    Amount,
    Amount0,
    Percent,
    Count,
    Text,
}

public delegate TagValue TagResolver(in TagContext ctx);
