/*
 * Enums naming meter table types, cell parts and cell click actions.
 */
namespace RentaRia.Meters
{
    public enum MeterTableKind
    {
        Dps,
        Hps,
        DamageTaken,
    }

    public enum MeterCellKind
    {
        Icon,
        Name,
        Value,
    }

    public enum MeterCellClick
    {
        Breakdown,
        Deaths,
    }
}
