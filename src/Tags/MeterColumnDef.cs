namespace RentaRia.Tags;

/// <summary>
/// One meter column as the configuration stores it: header text, tag template
/// (for example "{encdps}"), width (0 stretches the column) and alignment.
/// </summary>
[System.Serializable]
public class MeterColumnDef
{
    public string Header { get; set; } = "";
    public string Template { get; set; } = "";
    public float Width { get; set; }
    public bool RightAlign { get; set; }
}
