// Stands in for Dalamud.Bindings.ImGui (recorder part): nothing is drawn; each widget records a line of text for the
// host's `:frame` and takes the click (`:click TEXT`) or value (`:set LABEL VALUE`) the host queued for the frame.
using System.Globalization;
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

/// <summary>The host's side of the recorder: what the last frame showed and the input queued for the next one.</summary>
public static class ImGuiHost
{
    /// <summary>Lines recorded since the last <see cref="NewFrame"/>.</summary>
    public static List<string> Lines { get; } = new();

    /// <summary>Text of the widget the next frame clicks; null once a widget took it.</summary>
    public static string? PendingClick { get; set; }

    /// <summary>Values the next frame's input widgets take, by label; a widget removes its entry when it takes it.</summary>
    public static Dictionary<string, string> PendingSets { get; } = new();

    /// <summary>Forgets all state (open tree nodes, selected tabs, queued input): a new host.</summary>
    public static void Reset()
    {
        PendingClick = null;
        PendingSets.Clear();
        ImGui.ResetState();
        NewFrame();
    }

    public static void NewFrame()
    {
        Lines.Clear();
        ImGui.ResetFrame();
    }

    /// <summary>A label as it shows: without any "##id" part.</summary>
    public static string Visible(string? label)
    {
        if (label == null)
            return string.Empty;
        var i = label.IndexOf("##", StringComparison.Ordinal);
        return i >= 0 ? label[..i] : label;
    }
}

public static partial class ImGui
{
    internal const float BaseFontSize = 13f;

    private sealed class TableState(int columns)
    {
        public readonly int Columns = Math.Max(1, columns);
        public readonly List<string> Headers = new();
        public readonly List<string> After = new();
        public List<string>[]? Row;
        public int Col = -1;
    }

    // Per host: open state of tree nodes and headers, selected tab per tab bar.
    private static readonly Dictionary<string, bool> OpenNodes = new();
    private static readonly Dictionary<string, string> SelectedTabs = new();

    // Per frame.
    private static readonly Stack<TableState?> Tables = new();
    private static readonly Stack<string> IdStack = new();
    private static readonly Stack<string> TabBars = new();
    private static string _window = string.Empty;
    private static string? _lastItem;
    private static int _hidden;
    private static string? _comboValue;
    private static readonly List<(Vector2 Pos, string Text)> DrawnTexts = new();
    private static (bool Open, ImGuiCond Cond)? _nextOpen;
    private static Vector2? _nextWindowPos;
    private static Vector2? _nextWindowSize;
    private static Vector2 _windowPos = new(100, 100);
    private static Vector2 _windowSize = new(400, 300);
    private static Vector2 _cursor;
    private static float _fontScale = 1f;
    private static readonly ImGuiStylePtr Style = new();
    private static readonly ImGuiIOPtr Io = new();

    internal static void ResetState()
    {
        OpenNodes.Clear();
        SelectedTabs.Clear();
    }

    internal static void ResetFrame()
    {
        Tables.Clear();
        IdStack.Clear();
        TabBars.Clear();
        _window = string.Empty;
        _lastItem = null;
        _hidden = 0;
        _comboValue = null;
        DrawnTexts.Clear();
    }

    private static string Scope(string id) => _window + "/" + string.Join("/", IdStack.Reverse()) + "/" + id;

    /// <summary>Records one line (or one table cell's part) of what the frame shows.</summary>
    internal static void Record(string text)
    {
        _cursor.Y += GetTextLineHeightWithSpacing();
        if (_hidden > 0)
            return;
        if (Tables.Count > 0 && Tables.Peek() is { } table)
        {
            table.Row ??= NewRow(table);
            if (table.Col < 0)
                table.Col = 0;
            table.Row[table.Col].Add(text);
            return;
        }
        // A tooltip or popup inside a table row shows after that row.
        if (Tables.FirstOrDefault(t => t != null) is { Row: not null } outer)
        {
            outer.After.Add(text);
            return;
        }
        ImGuiHost.Lines.Add(text);
    }

    /// <summary>Draw-list text: the same text drawn again within two pixels (an outline or shadow, or the same text
    /// clipped into several rectangles) shows once.</summary>
    internal static void RecordDrawnText(Vector2 pos, string text)
    {
        if (DrawnTexts.Any(d => d.Text == text && Math.Abs(d.Pos.X - pos.X) <= 2f && Math.Abs(d.Pos.Y - pos.Y) <= 2f))
            return;
        DrawnTexts.Add((pos, text));
        Record(text);
    }

    private static List<string>[] NewRow(TableState table)
    {
        var row = new List<string>[table.Columns];
        for (var i = 0; i < row.Length; i++)
            row[i] = new List<string>();
        return row;
    }

    private static void FlushRow(TableState table)
    {
        if (table.Row != null && table.Row.Any(c => c.Count > 0))
            ImGuiHost.Lines.Add(string.Join(" | ", table.Row.Select(c => string.Join(" ", c))).TrimEnd());
        ImGuiHost.Lines.AddRange(table.After);
        table.After.Clear();
        table.Row = null;
        table.Col = -1;
    }

    private static bool Matches(string label, string wanted)
    {
        wanted = wanted.Trim();
        return ImGuiHost.Visible(label).Trim() == wanted || label == wanted;
    }

    /// <summary>Whether the widget with this label takes the queued click.</summary>
    private static bool TakeClick(string label)
    {
        if (_hidden > 0 || ImGuiHost.PendingClick is not { } wanted || !Matches(label, wanted))
            return false;
        ImGuiHost.PendingClick = null;
        return true;
    }

    /// <summary>Whether the input widget with this label takes a queued value.</summary>
    private static bool TakeSet(string label, out string value)
    {
        foreach (var (key, v) in ImGuiHost.PendingSets)
        {
            if (Matches(label, key))
            {
                ImGuiHost.PendingSets.Remove(key);
                value = v;
                return true;
            }
        }
        value = string.Empty;
        return false;
    }

    private static string Shown(string label)
    {
        var visible = ImGuiHost.Visible(label);
        return visible.Length > 0 ? visible : label;
    }

    private static void RecordValue(string label, string value) => Record($"{Shown(label)}: {value}");

    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static bool TryFloat(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private static bool Item(string label, string shown)
    {
        Record(shown);
        _lastItem = label;
        return TakeClick(label);
    }

    /// <summary>Text is not clicked by itself; IsItemClicked after it takes a click naming it.</summary>
    private static void TextItem(string text)
    {
        Record(text);
        _lastItem = text;
    }

    private static bool NodeOpen(string label, ImGuiTreeNodeFlags flags)
    {
        var key = Scope(label);
        if (_nextOpen is { } next)
        {
            if (next.Cond is ImGuiCond.None or ImGuiCond.Always || !OpenNodes.ContainsKey(key))
                OpenNodes[key] = next.Open;
            _nextOpen = null;
        }
        if (!OpenNodes.TryGetValue(key, out var open))
            open = OpenNodes[key] = flags.HasFlag(ImGuiTreeNodeFlags.DefaultOpen);
        if (flags.HasFlag(ImGuiTreeNodeFlags.Leaf))
        {
            Record(ImGuiHost.Visible(label));
            _lastItem = label;
            return true;
        }
        if (TakeClick(label))
            open = OpenNodes[key] = !open;
        Record((open ? "[-] " : "[+] ") + ImGuiHost.Visible(label));
        _lastItem = label;
        return open;
    }

    private static void Enter(string marker)
    {
        Tables.Push(null);
        Record(marker);
    }

    private static void Leave()
    {
        if (Tables.Count > 0 && Tables.Peek() == null)
            Tables.Pop();
    }
}
