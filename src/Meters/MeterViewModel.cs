using System.Collections.Generic;
using RentaRia.Tags;

namespace RentaRia.Meters;

/// <summary>
/// View-model of a meter: column layout, header cells and one row per visible combatant.
/// </summary>
public sealed class MeterViewModel
{
    public MeterTableKind Kind;
    public int Version;
    public readonly List<MeterColumnViewModel> Columns = new();
    public string[] HeaderCells = System.Array.Empty<string>();
    public readonly List<MeterRowViewModel> Rows = new();
    /// <summary>
    /// int.MaxValue leaves the row count uncapped until a caller sets a limit.
    /// </summary>
    public int MaxRows = int.MaxValue;
}
