using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Textures;
using Dalamud.Interface.Textures.TextureWraps;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Component.GUI;
using KamiToolKit;
using KamiToolKit.Nodes;
using RentaRia.Meters;

namespace RentaRia.Windows.Native;

/// <summary>
/// One native meter window: a header row, then per shown table a column-header row and pooled
/// <see cref="NativeMeterRowNode"/>s fed with the view models MainWindow builds. The DPS window also shows the
/// HPS and damage-taken tables that have no window of their own. Runs on the framework thread only.
/// </summary>
internal sealed class NativeMeterWindow : NativeAddon
{
    private const float Padding = 4f;
    private const float HeaderHeight = 22f;
    private const float ColumnHeaderHeight = 18f;
    private const float MinStretchWidth = 60f;
    private const uint HeaderFontSize = 14;
    private const uint ColumnHeaderFontSize = 12;
    private const int MaxRenderFailures = 3;
    private const int BarRampWidth = 256;

    private const NodeFlags InputFlags = NodeFlags.RespondToMouse | NodeFlags.HasCollision | NodeFlags.EmitsEvents;

    /// <summary>Look of the rows, taken from the configuration once per frame.</summary>
    public readonly struct Style
    {
        public float Width { get; init; }
        public float BarHeight { get; init; }
        public float BarOpacity { get; init; }
        public string IconDirectory { get; init; }
        public FontType Font { get; init; }
        public uint RowFontSize { get; init; }
        public bool BoldBars { get; init; }
    }

    private readonly Plugin _plugin;
    private readonly MainWindow _mainWindow;
    private readonly IPluginLog _log;
    private readonly MeterTableKind _kind;

    private readonly List<NativeMeterRowNode> _rows = new();
    private readonly List<ColumnHeaderRow> _columnHeaders = new();
    private readonly Dictionary<MeterTableKind, int> _scrollOffsets = new();
    private ResNode? _content;
    private ColorImageNode? _background;
    private TextNode? _titleText;
    private TextNode? _durationText;

    private Style _style;
    private bool _hasStyle;
    private bool _boldTableHeaders;
    private IDalamudTextureWrap? _barRamp;
    private bool _barRampCreated;
    private bool _collisionListDirty;
    private int _renderFailures;
    private DateTime _lastInputCheck = DateTime.MinValue;

    private NativeMeterRowNode? _hoverRow;
    private Vector2 _persistedPosition = new(-1f);

    public NativeMeterWindow(Plugin plugin, MainWindow mainWindow, IPluginLog log, MeterTableKind kind)
    {
        _plugin = plugin;
        _mainWindow = mainWindow;
        _log = log;
        _kind = kind;
    }

    /// <summary>True while the window or the meter is hidden; the cells then take no mouse input.</summary>
    public bool InputSuppressed { get; private set; }

    protected override unsafe void OnSetup(AtkUnitBase* addon)
    {
        _content = new ResNode { IsVisible = true };
        _content.AttachNode(this);

        _background = new ColorImageNode { IsVisible = true };
        _background.AttachNode(_content);

        var headerRow = new ResNode { IsVisible = true };
        headerRow.AttachNode(_content);

        _titleText = new TextNode { IsVisible = true, AlignmentType = AlignmentType.Left };
        _titleText.AttachNode(headerRow);

        _durationText = new TextNode { IsVisible = true, AlignmentType = AlignmentType.Right };
        _durationText.AttachNode(headerRow);

        _hasStyle = false;
        InputSuppressed = false;

        var config = _plugin.Configuration;
        var (x, y) = _kind switch
        {
            MeterTableKind.Hps => (config.NativeHpsPosX, config.NativeHpsPosY),
            MeterTableKind.DamageTaken => (config.NativeDtPosX, config.NativeDtPosY),
            _ => (config.NativeMeterPosX, config.NativeMeterPosY),
        };
        if (x < 0f || y < 0f)
        {
            // default: center-right of the screen, the HPS and damage-taken windows cascaded 40 px lower each
            var screen = ImGui.GetMainViewport().Size;
            var size = Size;
            var offset = _kind switch { MeterTableKind.Hps => 1, MeterTableKind.DamageTaken => 2, _ => 0 } * 40f;
            x = screen.X - size.X - 40f;
            y = (screen.Y - size.Y) / 2f + offset;
        }
        Position = new Vector2(x, y);
        _persistedPosition = Position;
    }

    protected override unsafe void OnUpdate(AtkUnitBase* addon)
    {
        try
        {
            var hidden = _mainWindow.IsMeterHidden;
            if (_content != null)
                _content.IsVisible = !hidden;
            UpdateInputSuppression(hidden || !addon->IsVisible);
            if (!hidden)
                Render();
            _renderFailures = 0;
        }
        catch (Exception ex)
        {
            _renderFailures++;
            _log.Error(ex, $"[NATIVE] {_kind} meter render failed ({_renderFailures}/{MaxRenderFailures})");
            if (_renderFailures == MaxRenderFailures)
                _plugin.RequestNativeFallback($"{_kind} window: {ex.Message}");
        }

        if (_collisionListDirty)
        {
            _collisionListDirty = false;
            addon->UpdateCollisionNodeList(false);
        }

        PersistPosition();
    }

    protected override unsafe void OnFinalize(AtkUnitBase* addon)
    {
        PersistPosition();
        _hoverRow = null;
        _rows.Clear();
        _columnHeaders.Clear();
        _content?.Dispose(); // with every node hanging from it
        _content = null;
        _titleText = null;
        _durationText = null;
        _background = null;
    }

    public override void Dispose()
    {
        base.Dispose();
        _barRamp?.Dispose();
        _barRamp = null;
    }

    // ----- rendering -------------------------------------------------------------

    private void Render()
    {
        var config = _plugin.Configuration;

        var wantedSize = ConfiguredSize(config);
        if (Size != wantedSize)
            Size = wantedSize;

        var styleChanged = RefreshStyle(config, wantedSize.X - Padding * 2f);

        if (_background != null)
        {
            _background.Position = Vector2.Zero;
            _background.Size = wantedSize;
            _background.Color = new Vector4(0.06f, 0.06f, 0.06f, config.WindowOpacity);
        }

        RenderHeader(config, styleChanged);

        var y = Padding + HeaderHeight;
        var rowIndex = 0;
        var headerIndex = 0;
        var now = Environment.TickCount64 / 1000f;

        foreach (var kind in SectionKinds(config))
        {
            var vm = _mainWindow.GetViewModel(kind);
            var (colX, colW) = LayoutColumns(vm);

            var headerRow = ColumnHeaderRowNode(headerIndex++);
            headerRow.Node.IsVisible = true;
            headerRow.Node.Position = new Vector2(Padding, y);
            for (var i = 0; i < vm.Columns.Count; i++)
            {
                var header = headerRow.Cell(i, StyleColumnHeader);
                if (styleChanged)
                    StyleColumnHeader(header);
                header.AlignmentType = vm.Columns[i].Def.RightAlign && vm.Columns[i].Kind == MeterCellKind.Value
                    ? AlignmentType.Right : AlignmentType.Left;
                header.Position = new Vector2(colX[i] + 2f, 0f);
                header.Size = new Vector2(MathF.Max(0f, colW[i] - 4f), ColumnHeaderHeight);
                header.String = i < vm.HeaderCells.Length ? vm.HeaderCells[i] : "";
                header.IsVisible = colW[i] > 0f;
            }
            for (var i = vm.Columns.Count; i < headerRow.Cells.Count; i++)
                headerRow.Cells[i].IsVisible = false;
            y += ColumnHeaderHeight;

            var visible = Math.Min(vm.MaxRows, vm.Rows.Count);
            var maxOffset = vm.Rows.Count - visible;
            var offset = Math.Clamp(_scrollOffsets.GetValueOrDefault(kind), 0, maxOffset);
            _scrollOffsets[kind] = offset;

            for (var i = offset; i < offset + visible; i++)
            {
                if (y + _style.BarHeight > wantedSize.Y)
                    break;

                var rowVm = vm.Rows[i];
                var row = RowNode(rowIndex++);
                row.Position = new Vector2(Padding, y);
                row.Apply(vm, rowVm, in _style, colX, colW, styleChanged);
                row.UpdateBar(rowVm.BarFraction * _style.Width, rowVm.ShieldFraction);
                if (row.IsRainbow)
                    row.SetBarColor(RainbowColor(now + i * 0.15f, _style.BarOpacity));

                y += _style.BarHeight + config.BarSpacing;
            }

            y += config.TableGap;
        }

        for (var i = rowIndex; i < _rows.Count; i++)
        {
            if (_rows[i].Row != null)
            {
                if (_hoverRow == _rows[i])
                    HideTooltip();
                _rows[i].Deactivate();
            }
        }

        for (var i = headerIndex; i < _columnHeaders.Count; i++)
            _columnHeaders[i].Node.IsVisible = false;

        if (!InputSuppressed && (DateTime.Now - _lastInputCheck).TotalSeconds >= 1)
        {
            _lastInputCheck = DateTime.Now;
            var repaired = false;
            for (var i = 0; i < rowIndex; i++)
                repaired |= _rows[i].AssertInputEnabled();
            if (repaired)
                _collisionListDirty = true;
        }
    }

    /// <summary>The tables this window shows: its own, and for the DPS window also the HPS and damage-taken
    /// tables that have no native window of their own.</summary>
    private IEnumerable<MeterTableKind> SectionKinds(Configuration config)
    {
        if (_kind != MeterTableKind.Dps)
        {
            yield return _kind;
            yield break;
        }

        if (config.ShowDpsTable)
            yield return MeterTableKind.Dps;
        if (config.ShowHpsTable && !_plugin.NativeAuxAddonPresent(MeterTableKind.Hps))
            yield return MeterTableKind.Hps;
        if (config.ShowDamageTakenTable && !_plugin.NativeAuxAddonPresent(MeterTableKind.DamageTaken))
            yield return MeterTableKind.DamageTaken;
    }

    private void RenderHeader(Configuration config, bool styleChanged)
    {
        if (_titleText == null || _durationText == null)
            return;

        if (styleChanged)
        {
            StyleText(_titleText, HeaderFontSize, _style.BoldBars);
            StyleText(_durationText, HeaderFontSize, _style.BoldBars);
        }

        var encounter = _mainWindow.DisplayedEncounter;
        var half = _style.Width / 2f;
        _titleText.Position = new Vector2(Padding + 2f, Padding);
        _titleText.Size = new Vector2(MathF.Max(0f, half - 4f), HeaderHeight);
        _titleText.String = encounter?.Title ?? "No encounter";

        var right = encounter?.Duration ?? "";
        if (encounter != null && config.ShowGroupDpsInHeader)
        {
            var groupValue = _kind == MeterTableKind.Hps ? encounter.EncounterHps : encounter.EncounterDps;
            right = $"{groupValue:N0} {(_kind == MeterTableKind.Hps ? "HPS" : "DPS")}  {right}";
        }
        _durationText.Position = new Vector2(Padding + half, Padding);
        _durationText.Size = new Vector2(MathF.Max(0f, half - 2f), HeaderHeight);
        _durationText.String = right;
    }

    /// <summary>Column positions: fixed widths as configured, width 0 shares the rest of the row.</summary>
    private (float[] X, float[] W) LayoutColumns(MeterViewModel vm)
    {
        var count = vm.Columns.Count;
        var x = new float[count];
        var w = new float[count];

        var fixedWidth = 0f;
        var stretchCount = 0;
        foreach (var column in vm.Columns)
        {
            if (column.Def.Width > 0f)
                fixedWidth += column.Def.Width;
            else
                stretchCount++;
        }

        // too narrow a window shrinks the fixed columns so that each stretching one keeps its minimum
        var room = MathF.Max(0f, _style.Width - stretchCount * MinStretchWidth);
        var scale = fixedWidth > room ? room / fixedWidth : 1f;
        var stretchWidth = stretchCount > 0 ? MathF.Max(0f, _style.Width - fixedWidth * scale) / stretchCount : 0f;
        var cursor = 0f;
        for (var i = 0; i < count; i++)
        {
            x[i] = cursor;
            w[i] = vm.Columns[i].Def.Width > 0f ? vm.Columns[i].Def.Width * scale : stretchWidth;
            cursor += w[i];
        }

        return (x, w);
    }

    private bool RefreshStyle(Configuration config, float width)
    {
        var font = (FontType)config.NativeMeterFont;
        var style = new Style
        {
            Width = MathF.Max(0f, width),
            BarHeight = config.BarHeight,
            BarOpacity = config.BarOpacity,
            IconDirectory = _mainWindow.IconDirectory,
            Font = font,
            RowFontSize = (uint)MathF.Round(config.BarFontSize),
            // no explicit choice: bold only for Axis, the thin default font; the display fonts are heavy already
            BoldBars = config.NativeBoldHeaderAndBars ?? font == FontType.Axis,
        };

        var changed = !_hasStyle || config.NativeBoldTableHeaders != _boldTableHeaders
                      || style.Font != _style.Font || style.RowFontSize != _style.RowFontSize
                      || style.BoldBars != _style.BoldBars || style.BarHeight != _style.BarHeight
                      || style.Width != _style.Width || style.BarOpacity != _style.BarOpacity
                      || style.IconDirectory != _style.IconDirectory;
        _style = style;
        _hasStyle = true;
        _boldTableHeaders = config.NativeBoldTableHeaders;
        return changed;
    }

    private void StyleColumnHeader(TextNode node) => StyleText(node, ColumnHeaderFontSize, _boldTableHeaders);

    private void StyleText(TextNode node, uint fontSize, bool bold)
    {
        node.FontType = _style.Font;
        node.FontSize = fontSize;
        node.TextColor = new Vector4(1f, 1f, 1f, 1f);
        node.TextOutlineColor = new Vector4(0f, 0f, 0f, 1f);
        var flags = TextFlags.FixedFontResolution | TextFlags.Ellipsis | TextFlags.Edge;
        if (bold)
            flags |= TextFlags.Bold;
        node.TextFlags = flags;
    }

    private NativeMeterRowNode RowNode(int index)
    {
        while (_rows.Count <= index)
        {
            var row = new NativeMeterRowNode(this);
            row.AttachNode(_content);
            _rows.Add(row);
        }

        return _rows[index];
    }

    private ColumnHeaderRow ColumnHeaderRowNode(int index)
    {
        while (_columnHeaders.Count <= index)
        {
            var node = new ResNode { IsVisible = true };
            node.AttachNode(_content);
            _columnHeaders.Add(new ColumnHeaderRow(node));
        }

        return _columnHeaders[index];
    }

    /// <summary>The column headers of one table: a row node holding one text node per column.</summary>
    private sealed class ColumnHeaderRow(ResNode node)
    {
        public readonly ResNode Node = node;
        public readonly List<TextNode> Cells = new();

        public TextNode Cell(int index, Action<TextNode> style)
        {
            while (Cells.Count <= index)
            {
                var text = new TextNode { IsVisible = true };
                style(text);
                text.AttachNode(Node);
                Cells.Add(text);
            }

            return Cells[index];
        }
    }

    private static Vector4 RainbowColor(float time, float alpha)
    {
        var hue = time * 0.25f % 1f * 6f;
        var x = 1f - MathF.Abs(hue % 2f - 1f);
        var (r, g, b) = (int)hue switch
        {
            0 => (1f, x, 0f),
            1 => (x, 1f, 0f),
            2 => (0f, 1f, x),
            3 => (0f, x, 1f),
            4 => (x, 0f, 1f),
            _ => (1f, 0f, x),
        };
        return new Vector4(r, g, b, alpha);
    }

    // ----- position and size -------------------------------------------------------

    private static Vector2 ConfiguredSize(Configuration config, MeterTableKind kind)
    {
        var raw = kind switch
        {
            MeterTableKind.Hps => new Vector2(config.NativeHpsWidth, config.NativeHpsHeight),
            MeterTableKind.DamageTaken => new Vector2(config.NativeDtWidth, config.NativeDtHeight),
            _ => new Vector2(config.NativeMeterWidth, config.NativeMeterHeight),
        };
        return new Vector2(Math.Clamp(raw.X, 150f, 4000f), Math.Clamp(raw.Y, 150f, 4000f));
    }

    private Vector2 ConfiguredSize(Configuration config) => ConfiguredSize(config, _kind);

    /// <summary>Writes a moved window's position to the configuration (RememberClosePosition is off).</summary>
    private void PersistPosition()
    {
        if (!IsOpen)
            return;

        var position = Position;
        if (position == _persistedPosition)
            return;

        _persistedPosition = position;
        var config = _plugin.Configuration;
        switch (_kind)
        {
            case MeterTableKind.Hps:
                config.NativeHpsPosX = position.X;
                config.NativeHpsPosY = position.Y;
                break;
            case MeterTableKind.DamageTaken:
                config.NativeDtPosX = position.X;
                config.NativeDtPosY = position.Y;
                break;
            default:
                config.NativeMeterPosX = position.X;
                config.NativeMeterPosY = position.Y;
                break;
        }
        _plugin.SaveConfiguration();
    }

    public void SetExternalPosition(Vector2 position)
    {
        if (!IsOpen)
            return;

        Position = position;
        PersistPosition();
    }

    public bool TryGetRect(out Vector2 position, out Vector2 size)
    {
        if (!IsOpen)
        {
            position = default;
            size = default;
            return false;
        }

        position = Position;
        size = Size;
        return true;
    }

    // ----- row callbacks -----------------------------------------------------------

    /// <summary>A horizontal black-to-white ramp that each row tints into its gradient (Color scales, AddColor offsets).
    /// Created once and shared by all rows; null when the texture cannot be made, the rows then paint flat.</summary>
    public IDalamudTextureWrap? CreateBarRampTexture()
    {
        if (_barRampCreated)
            return _barRamp;

        _barRampCreated = true;
        try
        {
            var pixels = new byte[BarRampWidth * 4];
            for (var i = 0; i < BarRampWidth; i++)
            {
                var v = (byte)(i * 255 / (BarRampWidth - 1));
                pixels[i * 4] = v;
                pixels[i * 4 + 1] = v;
                pixels[i * 4 + 2] = v;
                pixels[i * 4 + 3] = 255;
            }

            _barRamp = _mainWindow.TextureProvider.CreateFromRaw(
                RawImageSpecification.Rgba32(BarRampWidth, 1), pixels, "RentaRia bar ramp");
        }
        catch (Exception ex)
        {
            _log.Warning($"[NATIVE] Bar ramp texture unavailable, bars are drawn flat: {ex.Message}");
            _barRamp = null;
        }

        return _barRamp;
    }

    /// <summary>New or re-enabled hit nodes: the game's collision list of the addon is refreshed on this frame.</summary>
    public void NotifyHitNodesCreated() => _collisionListDirty = true;

    public void OnRowCellsRebuilding(NativeMeterRowNode row)
    {
        // the row's cell nodes are about to be disposed: drop the tooltip shown over them
        if (_hoverRow == row)
            HideTooltip();
    }

    public void OnCellClick(NativeMeterRowNode row, int columnIndex)
    {
        var rowVm = row.Row;
        var column = row.GetColumn(columnIndex);
        if (rowVm == null || column == null || !rowVm.Clickable || InputSuppressed)
            return;

        _mainWindow.HandleCellClick(row.SectionKind, rowVm, column.Click);
    }

    public void OnCellHover(NativeMeterRowNode row, int columnIndex, bool hovered)
    {
        if (!hovered)
        {
            if (_hoverRow == row)
                HideTooltip();
            return;
        }

        var rowVm = row.Row;
        var column = row.GetColumn(columnIndex);
        if (!_plugin.Configuration.ShowTooltips || rowVm == null || column == null)
            return;

        string text;
        if (column.RdpsTooltip && rowVm.Combatant != null)
        {
            var c = rowVm.Combatant;
            text = $"rDPS: {c.rDPS:N1}\naDPS: {c.aDPS:N1}\nnDPS: {c.nDPS:N1}";
        }
        else
        {
            text = columnIndex < rowVm.CellTexts.Length ? rowVm.CellTexts[columnIndex] : "";
        }

        if (string.IsNullOrEmpty(text))
            return;

        if (_hoverRow != null && _hoverRow != row)
            HideTooltip();
        _hoverRow = row;
        row.Tooltip = text;
        row.ShowTooltip();
    }

    private void HideTooltip()
    {
        _hoverRow?.HideTooltip();
        _hoverRow = null;
    }

    /// <summary>Scrolls the rows of the wheeled table by one row; the next frame clamps and draws it.</summary>
    public void OnRowWheel(NativeMeterRowNode row, int wheelDirection)
    {
        if (row.Row == null || wheelDirection == 0)
            return;

        var kind = row.SectionKind;
        _scrollOffsets[kind] = _scrollOffsets.GetValueOrDefault(kind) - Math.Sign(wheelDirection);
    }

    private void UpdateInputSuppression(bool suppressed)
    {
        if (suppressed == InputSuppressed)
            return;

        InputSuppressed = suppressed;
        if (suppressed)
            HideTooltip();

        var changed = false;
        foreach (var row in _rows)
            changed |= row.SetInputEnabled(!suppressed);
        if (changed || suppressed)
            _collisionListDirty = true;
    }

    /// <summary>Turns a hit node's mouse input on or off. True when its flags changed.</summary>
    public static bool SetCollisionEnabled(CollisionNode node, bool enabled)
    {
        var flags = node.NodeFlags;
        var wanted = enabled ? flags | InputFlags : flags & ~InputFlags;
        if (wanted == flags)
            return false;

        node.NodeFlags = wanted;
        return true;
    }

    /// <summary>Puts back the flags a hit node had before its input was suppressed. True when they differed.</summary>
    public static bool RestoreCapturedInput(CollisionNode node, NodeFlags savedFlags)
    {
        if (node.NodeFlags == savedFlags)
            return false;

        node.NodeFlags = savedFlags;
        return true;
    }

    /// <summary>/brarerex esctest: what this window does with mouse and keyboard focus.</summary>
    public void LogEscapeDiagnostics()
    {
        var activeRows = 0;
        var hitNodes = 0;
        foreach (var row in _rows)
        {
            if (row.Row == null)
                continue;
            activeRows++;
            hitNodes += row.HitNodeCount;
        }

        TryGetRect(out var position, out var size);
        _log.Info($"[ESC] native {_kind} window open={IsOpen} inputSuppressed={InputSuppressed} " +
                  $"activeRows={activeRows} hitNodes={hitNodes} pooledRows={_rows.Count} " +
                  $"pos={position.X:F0},{position.Y:F0} size={size.X:F0}x{size.Y:F0} " +
                  $"renderFailures={_renderFailures}");
    }
}
