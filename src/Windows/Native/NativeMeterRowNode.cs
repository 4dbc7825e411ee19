using System.Numerics;
using Dalamud.Interface.Textures.TextureWraps;
using FFXIVClientStructs.FFXIV.Component.GUI;
using KamiToolKit.Enums;
using KamiToolKit.Nodes;
using KamiToolKit.Nodes.Simplified;
using Lumina.Text.ReadOnly;
using RentaRia.Meters;
using RentaRia.Tags;

namespace RentaRia.Windows.Native;

/// <summary>
/// One table row: a bar node, a shield overlay, and per column either an icon node or a text/shadow node pair,
/// plus an event-only CollisionNode. Cells with colored runs use additional text/shadow pairs, one per run, placed
/// side by side. Nodes are created once per column layout and reused; changed values are written directly.
/// </summary>
internal sealed class NativeMeterRowNode : ResNode
{
    /// <summary>Gap added after each measured run when placing colored runs side by side.</summary>
    private const float RunAdvanceSlack = 2f;

    private readonly NativeMeterWindow _owner;
    private readonly List<Cell> _cells = new();

    private List<MeterColumnViewModel>? _columnsRef;
    private float _barHeight;
    private bool _clickable;

    /// <summary>True when the ramp texture was loaded for the bar; the row color is then split into gradient endpoints.</summary>
    private readonly bool _barGradient;
    /// <summary>The bar node, textured with the ramp when one is available.</summary>
    private readonly ImGuiImageNode _bar;
    /// <summary>The shield overlay drawn over the right end of the bar.</summary>
    private readonly ColorImageNode _shield;

    /// <summary>Color last written to the bar node.</summary>
    private Vector4 _appliedBarColor = new(-1f);

    public NativeMeterRowNode(NativeMeterWindow owner)
    {
        _owner = owner;

        _bar = new ImGuiImageNode { IsVisible = false, Position = Vector2.Zero, FitTexture = true };

        IDalamudTextureWrap? ramp = _owner.CreateBarRampTexture();
        if (ramp != null)
        {
            _bar.LoadTexture(ramp);
            _bar.TextureSize = ramp.Size;
            _barGradient = true;
        }

        _bar.AttachNode(this, NodePosition.AsLastChild);

        _shield = new ColorImageNode { IsVisible = false };
        _shield.AttachNode(this, NodePosition.AsLastChild);
    }

    /// <summary>Splits a bar color into gradient endpoints when the ramp is loaded, else paints their midpoint. Alpha untouched.</summary>
    internal void SetBarColor(Vector4 color)
    {
        if (color == _appliedBarColor)
            return;

        _appliedBarColor = color;

        MeterBarPalette.Gradient(in color, out var lo, out var hi);

        if (_barGradient)
        {
            _bar.Color = new Vector4(hi.X - lo.X, hi.Y - lo.Y, hi.Z - lo.Z, color.W);
            _bar.AddColor = new Vector3(lo.X, lo.Y, lo.Z);
        }
        else
        {
            _bar.Color = new Vector4(0f, 0f, 0f, color.W);
            _bar.AddColor = new Vector3((lo.X + hi.X) * 0.5f, (lo.Y + hi.Y) * 0.5f, (lo.Z + hi.Z) * 0.5f);
        }
    }

    internal MeterRowViewModel? Row { get; private set; }
    internal MeterTableKind SectionKind { get; private set; }
    /// <summary>Rainbow rows get their bar color from elsewhere; Apply leaves it untouched.</summary>
    internal bool IsRainbow { get; private set; }

    /// <summary>Re-stamps the bar width and the shield strip; no text work.
    /// The shield strip is the row's shield fraction of the bar's right end (hidden when there is none).</summary>
    internal void UpdateBar(float barWidth, float shieldFraction)
    {
        if (barWidth > 0.5f)
        {
            _bar.Width = barWidth;
            _bar.IsVisible = true;
        }
        else
            _bar.IsVisible = false;

        var shieldWidth = barWidth * shieldFraction;

        if (shieldWidth > 0.5f)
        {
            _shield.X = barWidth - shieldWidth;
            _shield.Width = shieldWidth;
            _shield.IsVisible = true;
        }
        else
            _shield.IsVisible = false;
    }

    internal MeterColumnViewModel? GetColumn(int index)
    {
        if (_columnsRef == null || index < 0 || index >= _columnsRef.Count)
            return null;

        return _columnsRef[index];
    }

    internal void Apply(MeterViewModel vm, MeterRowViewModel row, in NativeMeterWindow.Style style,
        float[] colX, float[] colW, bool structureChanged)
    {
        Row = row;
        SectionKind = vm.Kind;
        _columnsRef = vm.Columns;
        IsRainbow = row.IsRainbow;
        _clickable = row.Clickable;
        _barHeight = style.BarHeight;

        Size = new Vector2(style.Width, style.BarHeight);

        IsVisible = true;

        var barColor = row.BarColor;
        barColor.W = style.BarOpacity; // user bar opacity - the gradient endpoints keep their alpha through SetBarColor
        if (!IsRainbow)
            SetBarColor(barColor);

        _bar.Height = style.BarHeight;
        _shield.Height = style.BarHeight;
        _shield.Color = new Vector4(0.5f, 0.9f, 1f, style.BarOpacity);

        var rebuiltColumns = _cells.Count != vm.Columns.Count;
        if (!rebuiltColumns)
        {
            for (var i = 0; i < _cells.Count; i++)
            {
                if (_cells[i].Kind != vm.Columns[i].Kind)
                {
                    rebuiltColumns = true;
                    break;
                }
            }
        }
        if (rebuiltColumns)
            RebuildCells(vm);

        for (var i = 0; i < _cells.Count; i++)
        {
            var cell = _cells[i];
            var column = vm.Columns[i];

            cell.Hit.Position = new Vector2(colX[i], 0f);
            cell.Hit.Size = new Vector2(colW[i], style.BarHeight);
            cell.Hit.ShowClickableCursor = _clickable;

            // A row that was captured while the window had frozen input lost its collision; restore it here, or
            // a recycled row would keep dead cells.
            cell.SuppressCapture = null;

            if (NativeMeterWindow.SetCollisionEnabled(cell.Hit, true))
                _owner.NotifyHitNodesCreated();

            // A recycled row must follow the window's current input suppression.
            if (_owner.InputSuppressed)
                SuppressCellInput(cell);

            if (cell.Kind == MeterCellKind.Icon)
                ApplyIconCell(cell, row, in style, colX[i], colW[i]);
            else
                ApplyTextCell(cell, column, i < row.CellTexts.Length ? row.CellTexts[i] : null, i < row.CellRuns.Length ? row.CellRuns[i] : default, in style, colX[i], colW[i], structureChanged || rebuiltColumns);
        }
    }

    private unsafe void RebuildCells(MeterViewModel vm)
    {
        _owner.OnRowCellsRebuilding(this);

        foreach (var old in _cells)
        {
            for (var i = 1; i < old.Runs.Count; i++)
                old.Runs[i].Dispose();
            old.Runs.Clear(); // index 0 shares Text/Shadow, disposed below
            old.Shadow?.Dispose();
            old.Text?.Dispose();
            old.Icon?.Dispose();
            old.Hit.Dispose();
        }
        _cells.Clear();

        for (var i = 0; i < vm.Columns.Count; i++)
        {
            var cell = new Cell { Kind = vm.Columns[i].Kind };
            var index = i;

            if (cell.Kind == MeterCellKind.Icon)
            {
                cell.Icon = new ImGuiImageNode { IsVisible = false, WrapMode = WrapMode.Stretch };
                cell.Icon.AttachNode(this, NodePosition.AsLastChild);
            }
            else
            {
                cell.Shadow = new TextNode { IsVisible = true };
                cell.Shadow.AttachNode(this, NodePosition.AsLastChild);

                cell.Text = new TextNode { IsVisible = true };
                cell.Text.AttachNode(this, NodePosition.AsLastChild);

                cell.Runs.Add(new RunPair(cell.Text, cell.Shadow)); // index 0 is always the single-run pair
            }

            cell.Hit = new CollisionNode { IsVisible = true };
            cell.Hit.AddEvent(AtkEventType.MouseClick, () => _owner.OnCellClick(this, index));
            cell.Hit.AddEvent(AtkEventType.MouseOver, () => _owner.OnCellHover(this, index, true));
            cell.Hit.AddEvent(AtkEventType.MouseOut, () => _owner.OnCellHover(this, index, false));
            cell.Hit.AddEvent(AtkEventType.MouseWheel, OnCellWheel);
            cell.Hit.AttachNode(this, NodePosition.AsLastChild);

            _cells.Add(cell);
        }

        _owner.NotifyHitNodesCreated();
    }

    internal int HitNodeCount => _cells.Count;

    /// <summary>Hides a parked row and disables the collision of every cell.</summary>
    internal void Deactivate()
    {
        Row = null;
        _columnsRef = null;
        IsVisible = false;
        _bar.IsVisible = false;
        _shield.IsVisible = false;

        foreach (var cell in _cells)
        {
            cell.SuppressCapture = null;
            NativeMeterWindow.SetCollisionEnabled(cell.Hit, false);
        }
    }

    private unsafe void OnCellWheel(AtkEventListener* listener, AtkEventType eventType, int eventParam, AtkEvent* atkEvent, AtkEventData* atkEventData)
    {
        _owner.OnRowWheel(this, atkEventData->MouseData.WheelDirection);
    }

    /// <summary>Suppresses cell collision (saving each cell's flags) or restores the saved flags of an active row.
    /// Returns whether any native input state was restored.</summary>
    internal bool SetInputEnabled(bool enabled)
    {
        var changed = false;

        if (enabled)
        {
            if (Row != null)
                foreach (var cell in _cells)
                    changed |= RestoreCellInput(cell);
        }
        else
        {
            foreach (var cell in _cells)
                SuppressCellInput(cell);
        }

        return changed;
    }

    internal bool AssertInputEnabled()
    {
        if (Row == null)
            return false;

        var repaired = false;
        foreach (var cell in _cells)
        {
            if (cell.SuppressCapture is not null)
            {
                cell.SuppressCapture = null;
                repaired = true;
            }

            repaired |= NativeMeterWindow.SetCollisionEnabled(cell.Hit, true);
        }

        return repaired;
    }

    private static void SuppressCellInput(Cell cell)
    {
        cell.SuppressCapture ??= cell.Hit.NodeFlags;
        NativeMeterWindow.SetCollisionEnabled(cell.Hit, false);
    }

    private static bool RestoreCellInput(Cell cell)
    {
        if (cell.SuppressCapture is not { } flags)
            return false;

        cell.SuppressCapture = null;
        return NativeMeterWindow.RestoreCapturedInput(cell.Hit, flags);
    }

    /// <summary>The per-column job icon, sized as a small square centered vertically; hidden for zero-width columns,
    /// columns starting past the window's right edge, and a missing icon file.</summary>
    private void ApplyIconCell(Cell cell, MeterRowViewModel row, in NativeMeterWindow.Style style, float x, float w)
    {
        if (cell.Icon == null)
            return;

        if (w <= 0f || x + 2f >= style.Width)
        {
            cell.Icon.IsVisible = false;
            return;
        }

        var size = MathF.Min(style.BarHeight - 2f, 20f);
        size = MathF.Min(size, style.Width - (x + 2f)); // never hang out past the window's right edge

        if (size <= 0f)
        {
            cell.Icon.IsVisible = false;
            return;
        }

        cell.Icon.Position = new Vector2(x + 2f, (style.BarHeight - size) / 2f);
        cell.Icon.Size = new Vector2(size, size);

        // The icon file is looked up by the row's job key.
        var path = Path.Combine(style.IconDirectory, row.JobKey + ".png");

        if (!string.Equals(path, cell.AppliedIconPath, StringComparison.OrdinalIgnoreCase))
        {
            cell.AppliedIconPath = path;
            cell.AppliedIconExists = File.Exists(path);

            if (cell.AppliedIconExists)
                cell.Icon.TexturePath = path;
        }

        cell.Icon.IsVisible = cell.AppliedIconExists;
    }

    private sealed class Cell
    {
        public MeterCellKind Kind;

        /// <summary>The job icon (icon cells only).</summary>
        public ImGuiImageNode? Icon;
        public string? AppliedIconPath;
        public bool AppliedIconExists;
        public CollisionNode Hit = null!;

        /// <summary>Saved collision flags while this cell's input is suppressed.</summary>
        public NodeFlags? SuppressCapture;
        public TextNode? Text;
        public TextNode? Shadow;

        /// <summary>Run-pair objects, created lazily up to the widest seen. Index 0 is always the single-run pair.</summary>
        public readonly List<RunPair> Runs = new();

        /// <summary>How many run pairs the last colored pass used (0 for the single-run path).</summary>
        public int AppliedRunCount;
    }

    private uint _lineHeightFontSize;
    private FontType _lineHeightFont;
    private bool _lineHeightBold;
    private float _textLineHeight;

    /// <summary>One run: the visible text and its dark shadow twin.</summary>
    private sealed class RunPair
    {
        public readonly TextNode Text; // colored visible run
        public readonly TextNode Shadow; // dark twin, offset +1,+1, stamped to the identical string

        /// <summary>Last string stamped onto BOTH nodes - the steady state then assigns nothing.</summary>
        public string? AppliedString;
        public float AppliedBox = -1f;
        public uint AppliedColor = uint.MaxValue; // 0 = default text color
        private string? _measuredText;
        private FontType _measuredFont;
        private uint _measuredFontSize;
        private bool _measuredBold;

        public float MeasuredWidth;

        public RunPair(TextNode text, TextNode shadow)
        {
            Text = text;
            Shadow = shadow;
        }

        public void SetVisible(bool visible)
        {
            Text.IsVisible = visible;
            Shadow.IsVisible = visible;
        }

        public void SetAlignment(AlignmentType align)
        {
            if (Text.AlignmentType != align)
                Text.AlignmentType = align;

            if (Shadow.AlignmentType != align)
                Shadow.AlignmentType = align;
        }

        /// <summary>White text for a colorless run, else the tag palette color.</summary>
        public void SetColor(uint packed)
        {
            if (packed == AppliedColor)
                return;

            AppliedColor = packed;
            Text.TextColor = packed == 0 ? new Vector4(1f, 1f, 1f, 1f) : TagColors.ToVector4(packed);
        }

        /// <summary>Assigns the text to both nodes unless the same string and box width were already applied
        /// and no refresh is forced.</summary>
        public void Stamp(string text, float box, bool force)
        {
            if (!force && MathF.Abs(AppliedBox - box) <= 0.5f && string.Equals(AppliedString, text, StringComparison.Ordinal))
                return;

            AppliedString = text;
            AppliedBox = box;
            Text.String = text;
            Shadow.String = text;
        }

        public float Measure(string text, FontType font, uint fontSize, bool bold)
        {
            if (_measuredText != null && _measuredFont == font && _measuredFontSize == fontSize && _measuredBold == bold && string.Equals(_measuredText, text, StringComparison.Ordinal))
                return MeasuredWidth;

            _measuredText = text;
            _measuredFont = font;
            _measuredFontSize = fontSize;
            _measuredBold = bold;
            MeasuredWidth = text.Length == 0 ? 0f : Text.GetTextDrawSize(text, true).X;
            return MeasuredWidth;
        }

        public void Dispose()
        {
            Shadow.Dispose();
            Text.Dispose();
        }
    }

    private void ApplyTextCell(Cell cell, MeterColumnViewModel column, string? text, in TagRunList runList, in NativeMeterWindow.Style style, float x, float w, bool styleChanged)
    {
        if (cell.Text == null || cell.Shadow == null || cell.Runs.Count == 0)
            return;

        var primary = cell.Runs[0];
        var textLeft = x + 2f;
        var boxWidth = MathF.Max(0f, w - 4f);
        var availableWidth = MathF.Max(0f, style.Width - textLeft);
        if (availableWidth <= 0f)
        {
            HideRunsFrom(cell, 0);
            return;
        }
        var align = column.Def.RightAlign && column.Kind == MeterCellKind.Value ? AlignmentType.Right : AlignmentType.Left;
        var width = cell.Kind == MeterCellKind.Name || align == AlignmentType.Right ? MathF.Min(boxWidth, availableWidth) : MathF.Max(boxWidth, availableWidth);
        float offsetY;

        if (styleChanged)
        {
            for (var i = 0; i < cell.Runs.Count; i++)
                ApplyRunStyle(cell.Runs[i], in style);

            if (_lineHeightFont != style.Font || _lineHeightFontSize != style.RowFontSize || _lineHeightBold != style.BoldBars)
            {
                _lineHeightFont = style.Font;
                _lineHeightFontSize = style.RowFontSize;
                _lineHeightBold = style.BoldBars;
                _textLineHeight = cell.Text.GetTextDrawSize("Ag", true).Y;
            }
        }
        // The text box is the measured line height plus 2, capped at the bar height, and centered vertically.
        var trimmedHeight = _textLineHeight > 0f ? MathF.Min(style.BarHeight, _textLineHeight + 2f) : style.BarHeight;

        offsetY = MathF.Floor((style.BarHeight - trimmedHeight) / 2f);

        // An empty string still stamps an empty single run, so the cell clears instead of keeping the previous runs.
        if (text == null)
            text = "";

        if (!runList.HasRuns)
        {
            primary.SetVisible(true);
            primary.SetColor(TagColors.None);
            primary.SetAlignment(align);
            primary.Text.Position = new Vector2(textLeft, offsetY);
            primary.Text.Size = new Vector2(width, trimmedHeight);
            primary.Shadow.Position = new Vector2(textLeft + 1f, offsetY + 1f);
            primary.Shadow.Size = new Vector2(width, trimmedHeight);

            primary.Stamp(text, width, styleChanged || cell.AppliedRunCount != 0);

            cell.AppliedRunCount = 0;
            HideRunsFrom(cell, 1);
            return;
        }

        var runCount = Math.Min(runList.Count, TagTemplate.MaxRuns);

        EnsureRunPairs(cell, runCount, in style);

        // Total width of all runs plus the gap between them, used to right-align the run group.
        var runsWidth = 0f;
        for (var i = 0; i < runCount; i++)
            runsWidth += cell.Runs[i].Measure(runList.Runs[i].Text, style.Font, style.RowFontSize, style.BoldBars) + (i < runCount - 1 ? RunAdvanceSlack : 0f);

        var runsBox = cell.Kind == MeterCellKind.Name || align == AlignmentType.Right ? MathF.Min(textLeft + boxWidth, style.Width) : style.Width;
        var runsStart = align == AlignmentType.Right ? textLeft + MathF.Max(0f, boxWidth - runsWidth) : textLeft;
        var runsChanged = cell.AppliedRunCount != runCount;

        for (var i = 0; i < runCount; i++)
        {
            var pair = cell.Runs[i];
            var run = runList.Runs[i];
            var remainingWidth = MathF.Max(0f, runsBox - runsStart);
            pair.SetVisible(remainingWidth > 0);
            pair.SetAlignment(AlignmentType.Left);
            pair.Text.Position = new Vector2(runsStart, offsetY);
            pair.Text.Size = new Vector2(remainingWidth, trimmedHeight);
            pair.Shadow.Position = new Vector2(runsStart + 1f, offsetY + 1f);
            pair.Shadow.Size = new Vector2(remainingWidth, trimmedHeight);
            pair.SetColor(run.Color);

            pair.Stamp(run.Text, remainingWidth, styleChanged || runsChanged);
            runsStart += pair.MeasuredWidth + RunAdvanceSlack;
        }

        cell.AppliedRunCount = runCount;
        HideRunsFrom(cell, runCount);
    }

    private void EnsureRunPairs(Cell cell, int needed, in NativeMeterWindow.Style style)
    {
        while (cell.Runs.Count < needed)
        {
            var extraShadow = new TextNode { IsVisible = false };
            extraShadow.AttachNode(this, NodePosition.AsLastChild);

            var extraText = new TextNode { IsVisible = false };
            extraText.AttachNode(this, NodePosition.AsLastChild);

            var pair = new RunPair(extraText, extraShadow);
            ApplyRunStyle(pair, in style);
            cell.Runs.Add(pair);
        }
    }

    private static void HideRunsFrom(Cell cell, int from)
    {
        for (var i = from; i < cell.Runs.Count; i++)
            cell.Runs[i].SetVisible(false);
    }

    private static void ApplyRunStyle(RunPair pair, in NativeMeterWindow.Style style)
    {
        // Visible text and shadow share font, size and flags; the shadow is drawn in translucent black.

        pair.Text.FontType = style.Font;
        pair.Text.FontSize = style.RowFontSize;
        pair.Text.TextOutlineColor = new Vector4(0f, 0f, 0f, 0f);
        var flags = TextFlags.FixedFontResolution | TextFlags.Ellipsis;
        if (style.BoldBars)
            flags |= TextFlags.Bold;

        pair.Text.TextFlags = flags;

        pair.Shadow.FontType = style.Font;
        pair.Shadow.FontSize = style.RowFontSize;
        pair.Shadow.TextColor = new Vector4(0f, 0f, 0f, 0.8f);
        pair.Shadow.TextOutlineColor = new Vector4(0f, 0f, 0f, 0f);

        // The shadow uses the same flag word so both nodes are placed the same way.
        pair.Shadow.TextFlags = flags;
    }
}
