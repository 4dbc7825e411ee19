using System.Numerics;
using RentaRia.Models;
using RentaRia.Tags;

namespace RentaRia.Meters;

/// <summary>
/// One row of a meter, with cell texts and their pre-parsed <see cref="TagRunList"/>s.
/// </summary>
public sealed class MeterRowViewModel
{
    public Combatant Combatant;
    public string CombatantKey = "";
    public string JobKey = "";
    public Vector4 BarColor;
    public float BarFraction;
    public float ShieldFraction;
    public bool IsRainbow;
    public bool Clickable;
    /// <summary>
    /// CellTexts and CellRuns are parallel, one entry per column. Both start empty rather than
    /// null.
    /// </summary>
    public string[] CellTexts = System.Array.Empty<string>();
    public TagRunList[] CellRuns = System.Array.Empty<TagRunList>();
}
