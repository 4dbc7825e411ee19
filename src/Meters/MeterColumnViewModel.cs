using RentaRia.Tags;

namespace RentaRia.Meters;

/// <summary>Column definition + cell kind + click behaviour for one column.</summary>
public sealed class MeterColumnViewModel
{
    /// <summary>
    /// Kind picks how the cell is drawn; Click picks what a click on it does.
    /// </summary>
    public MeterColumnDef Def;
    public MeterCellKind Kind;
    public MeterCellClick Click;
    /// <summary>True when the column's cell carries a custom rDPS tooltip.</summary>
    public bool RdpsTooltip;
}
