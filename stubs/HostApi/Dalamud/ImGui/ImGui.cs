// Stands in for Dalamud.Bindings.ImGui (the ImGui calls): windows, text, buttons, inputs, tables, tabs, trees, menus,
// popups and tooltips record what they show; layout calls return plain fixed measures; drawing does nothing.
using System.Globalization;
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

public static partial class ImGui
{
    // ----- windows -----

    public static bool Begin(string name) => Begin(name, ImGuiWindowFlags.None);

    public static bool Begin(string name, ImGuiWindowFlags flags)
    {
        _window = name;
        _windowPos = _nextWindowPos ?? _windowPos;
        _windowSize = _nextWindowSize ?? _windowSize;
        _nextWindowPos = null;
        _nextWindowSize = null;
        _cursor = Style.WindowPadding;
        _fontScale = 1f;
        ImGuiHost.Lines.Add("== " + ImGuiHost.Visible(name));
        return true;
    }

    public static bool Begin(string name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => Begin(name, flags);

    public static void End() { }

    public static bool BeginChild(string id) => true;
    public static bool BeginChild(string id, Vector2 size) => true;
    public static bool BeginChild(string id, Vector2 size, bool border, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => true;
    public static bool BeginChild(string id, Vector2 size, ImGuiChildFlags childFlags, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => true;
    public static void EndChild() { }

    public static bool BeginGroup() => true;
    public static void EndGroup() { }
    public static void BeginDisabled(bool disabled = true) { }
    public static void EndDisabled() { }

    // ----- text -----

    public static void Text(string text) => TextItem(text);
    public static void TextColored(Vector4 col, string text) => TextItem(text);
    public static void TextUnformatted(string text) => TextItem(text);
    public static void TextDisabled(string text) => TextItem(text);
    public static void TextWrapped(string text) => TextItem(text);
    public static void BulletText(string text) => TextItem(text);
    public static void LabelText(string label, string text) => RecordValue(label, text);
    public static void Bullet() { }

    // ----- buttons and toggles -----

    public static bool Button(string label) => Item(label, $"[{Shown(label)}]");
    public static bool Button(string label, Vector2 size) => Button(label);
    public static bool SmallButton(string label) => Button(label);
    public static bool ArrowButton(string id, ImGuiDir dir) => Button(id);

    public static bool InvisibleButton(string id, Vector2 size, ImGuiButtonFlags flags = ImGuiButtonFlags.None)
    {
        _lastItem = id;
        return TakeClick(id);
    }

    public static bool ImageButton(string id, ImTextureID textureId, Vector2 size) => Button(id);

    public static bool Checkbox(string label, ref bool v)
    {
        var changed = false;
        if (TakeSet(label, out var s) && (s is "true" or "on" or "1" || s is "false" or "off" or "0"))
        {
            var b = s is "true" or "on" or "1";
            changed = b != v;
            v = b;
        }
        if (TakeClick(label))
        {
            v = !v;
            changed = true;
        }
        Record((v ? "[x] " : "[ ] ") + ImGuiHost.Visible(label));
        _lastItem = label;
        return changed;
    }

    public static bool RadioButton(string label, bool active)
    {
        Record((active ? "(*) " : "( ) ") + ImGuiHost.Visible(label));
        _lastItem = label;
        return TakeClick(label);
    }

    public static bool RadioButton(string label, ref int v, int vButton)
    {
        if (!RadioButton(label, v == vButton))
            return false;
        v = vButton;
        return true;
    }

    public static bool Selectable(string label, bool selected = false, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, Vector2 size = default)
    {
        if (_hidden > 0 && _comboValue != null && Matches(label, _comboValue))
        {
            _comboValue = null;
            return true;
        }
        return Item(label, ImGuiHost.Visible(label));
    }

    public static bool Selectable(string label, ref bool selected, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, Vector2 size = default)
    {
        if (!Selectable(label, selected, flags, size))
            return false;
        selected = !selected;
        return true;
    }

    public static void ProgressBar(float fraction, Vector2 size = default, string? overlay = null)
        => Record(overlay ?? (fraction * 100f).ToString("0", CultureInfo.InvariantCulture) + "%");

    public static void Image(ImTextureID textureId, Vector2 size) { }
    public static void Image(ImTextureID textureId, Vector2 size, Vector2 uv0, Vector2 uv1) { }
    public static void Image(ImTextureID textureId, Vector2 size, Vector2 uv0, Vector2 uv1, Vector4 tintCol) { }

    // ----- inputs -----

    public static bool InputText(string label, ref string input, int maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        var changed = TakeSet(label, out var s);
        if (changed)
            input = s.Length > maxLength && maxLength > 0 ? s[..maxLength] : s;
        RecordValue(label, input);
        _lastItem = label;
        return changed;
    }

    public static bool InputText(string label, ref string input, uint maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
        => InputText(label, ref input, (int)maxLength, flags);

    public static bool InputTextWithHint(string label, string hint, ref string input, int maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
        => InputText(label, ref input, maxLength, flags);

    public static bool InputTextMultiline(string label, ref string input, int maxLength, Vector2 size, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
        => InputText(label, ref input, maxLength, flags);

    public static bool InputInt(string label, ref int v, int step = 1, int stepFast = 100, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        var changed = TakeSet(label, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        RecordValue(label, v.ToString(CultureInfo.InvariantCulture));
        _lastItem = label;
        return changed;
    }

    public static bool InputFloat(string label, ref float v, float step = 0, float stepFast = 0, string format = "%.3f", ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        var changed = TakeSet(label, out var s) && TryFloat(s, out v);
        RecordValue(label, F(v));
        _lastItem = label;
        return changed;
    }

    public static bool SliderFloat(string label, ref float v, float min, float max, string format = "%.3f", ImGuiSliderFlags flags = ImGuiSliderFlags.None)
        => InputFloat(label, ref v);

    public static bool SliderInt(string label, ref int v, int min, int max, string format = "%d", ImGuiSliderFlags flags = ImGuiSliderFlags.None)
        => InputInt(label, ref v);

    public static bool DragFloat(string label, ref float v, float speed = 1, float min = 0, float max = 0, string format = "%.3f", ImGuiSliderFlags flags = ImGuiSliderFlags.None)
        => InputFloat(label, ref v);

    public static bool DragInt(string label, ref int v, float speed = 1, int min = 0, int max = 0, string format = "%d", ImGuiSliderFlags flags = ImGuiSliderFlags.None)
        => InputInt(label, ref v);

    public static bool Combo(string label, ref int current, string[] items, int itemsCount = -1, int popupMaxHeightInItems = -1)
    {
        var changed = false;
        if (TakeSet(label, out var s))
        {
            var i = Array.FindIndex(items, it => it == s);
            if (i < 0)
                i = Array.FindIndex(items, it => string.Equals(it, s, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && int.TryParse(s, out var n) && n >= 0 && n < items.Length)
                i = n;
            if (i >= 0)
            {
                changed = i != current;
                current = i;
            }
        }
        RecordValue(label, current >= 0 && current < items.Length ? items[current] : string.Empty);
        _lastItem = label;
        return changed;
    }

    /// <summary>Shows "Label: preview"; the items inside are not shown, and the one `:set LABEL ITEM` names is selected.</summary>
    public static bool BeginCombo(string label, string previewValue, ImGuiComboFlags flags = ImGuiComboFlags.None)
    {
        RecordValue(label, previewValue);
        _lastItem = label;
        _comboValue = TakeSet(label, out var s) ? s : null;
        _hidden++;
        return true;
    }

    public static void EndCombo()
    {
        _hidden--;
        _comboValue = null;
    }

    public static bool ColorEdit4(string label, ref Vector4 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None)
    {
        var changed = false;
        if (TakeSet(label, out var s))
        {
            var parts = s.Split(',');
            var vals = new float[4] { col.X, col.Y, col.Z, col.W };
            for (var i = 0; i < Math.Min(4, parts.Length); i++)
                TryFloat(parts[i].Trim(), out vals[i]);
            col = new Vector4(vals[0], vals[1], vals[2], vals[3]);
            changed = true;
        }
        RecordValue(label, $"{F(col.X)},{F(col.Y)},{F(col.Z)},{F(col.W)}");
        _lastItem = label;
        return changed;
    }

    public static bool ColorEdit3(string label, ref Vector3 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None)
    {
        var v = new Vector4(col, 1f);
        var changed = ColorEdit4(label, ref v, flags);
        col = new Vector3(v.X, v.Y, v.Z);
        return changed;
    }

    public static bool ColorButton(string id, Vector4 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None, Vector2 size = default)
        => Button(id);

    // ----- tables -----

    public static bool BeginTable(string id, int columns, ImGuiTableFlags flags = ImGuiTableFlags.None, Vector2 outerSize = default, float innerWidth = 0)
    {
        Tables.Push(new TableState(columns));
        return true;
    }

    public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags = ImGuiTableColumnFlags.None, float initWidthOrWeight = 0, uint userId = 0)
    {
        if (Tables.Count > 0 && Tables.Peek() is { } table)
            table.Headers.Add(ImGuiHost.Visible(label));
    }

    public static void TableSetupScrollFreeze(int cols, int rows) { }

    public static void TableHeadersRow()
    {
        if (Tables.Count == 0 || Tables.Peek() is not { } table)
            return;
        FlushRow(table);
        if (_hidden == 0)
            ImGuiHost.Lines.Add(string.Join(" | ", table.Headers).TrimEnd());
    }

    public static void TableHeader(string label) => Record(ImGuiHost.Visible(label));

    public static void TableNextRow(ImGuiTableRowFlags flags = ImGuiTableRowFlags.None, float minRowHeight = 0)
    {
        if (Tables.Count == 0 || Tables.Peek() is not { } table)
            return;
        FlushRow(table);
        table.Row = NewRow(table);
    }

    public static bool TableNextColumn()
    {
        if (Tables.Count == 0 || Tables.Peek() is not { } table)
            return true;
        table.Row ??= NewRow(table);
        if (++table.Col >= table.Columns)
        {
            FlushRow(table);
            table.Row = NewRow(table);
            table.Col = 0;
        }
        return true;
    }

    public static bool TableSetColumnIndex(int column)
    {
        if (Tables.Count == 0 || Tables.Peek() is not { } table)
            return true;
        table.Row ??= NewRow(table);
        table.Col = Math.Clamp(column, 0, table.Columns - 1);
        return true;
    }

    public static int TableGetColumnIndex() => Tables.Count > 0 && Tables.Peek() is { } t ? Math.Max(0, t.Col) : 0;
    public static void TableSetBgColor(ImGuiTableBgTarget target, uint color, int columnN = -1) { }

    public static void EndTable()
    {
        if (Tables.Count > 0 && Tables.Peek() is { } table)
        {
            FlushRow(table);
            Tables.Pop();
        }
    }

    // ----- tabs, trees, headers -----

    public static bool BeginTabBar(string id, ImGuiTabBarFlags flags = ImGuiTabBarFlags.None)
    {
        TabBars.Push(Scope(id));
        return true;
    }

    public static void EndTabBar()
    {
        if (TabBars.Count > 0)
            TabBars.Pop();
    }

    /// <summary>Only the selected tab (the first one until another is clicked) is open; tabs show as "[tab] Name", "[tab*] Name" when selected.</summary>
    public static bool BeginTabItem(string label, ImGuiTabItemFlags flags = ImGuiTabItemFlags.None)
    {
        var bar = TabBars.Count > 0 ? TabBars.Peek() : Scope("");
        SelectedTabs.TryAdd(bar, label);
        if (TakeClick(label) || flags.HasFlag(ImGuiTabItemFlags.SetSelected))
            SelectedTabs[bar] = label;
        var selected = SelectedTabs[bar] == label;
        Record((selected ? "[tab*] " : "[tab] ") + ImGuiHost.Visible(label));
        _lastItem = label;
        return selected;
    }

    public static bool BeginTabItem(string label, ref bool open, ImGuiTabItemFlags flags = ImGuiTabItemFlags.None) => BeginTabItem(label, flags);

    public static void EndTabItem() { }

    public static void SetNextItemOpen(bool isOpen, ImGuiCond cond = ImGuiCond.None) => _nextOpen = (isOpen, cond);

    /// <summary>Shows "[+] Name" when closed, "[-] Name" when open; a click toggles it.</summary>
    public static bool CollapsingHeader(string label, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None) => NodeOpen(label, flags);

    public static bool CollapsingHeader(string label, ref bool visible, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None) => NodeOpen(label, flags);

    public static bool TreeNode(string label) => NodeOpen(label, ImGuiTreeNodeFlags.None);
    public static bool TreeNode(string id, string text) => NodeOpen(text + "##" + id, ImGuiTreeNodeFlags.None);
    public static bool TreeNodeEx(string label, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None) => NodeOpen(label, flags);
    public static void TreePop() { }

    // ----- menus, popups, tooltips -----

    public static bool BeginMenuBar() => true;
    public static void EndMenuBar() { }
    public static bool BeginMainMenuBar() => true;
    public static void EndMainMenuBar() { }

    public static bool BeginMenu(string label, bool enabled = true)
    {
        Record(ImGuiHost.Visible(label) + " >");
        return true;
    }

    public static void EndMenu() { }

    public static bool MenuItem(string label, bool selected = false, bool enabled = true)
        => Item(label, selected ? "[x] " + ImGuiHost.Visible(label) : $"[{Shown(label)}]") && enabled;

    public static bool MenuItem(string label, string? shortcut, bool selected = false, bool enabled = true) => MenuItem(label, selected, enabled);

    public static bool MenuItem(string label, string? shortcut, ref bool selected, bool enabled = true)
    {
        if (!MenuItem(label, selected, enabled))
            return false;
        selected = !selected;
        return true;
    }

    public static void OpenPopup(string id, ImGuiPopupFlags flags = ImGuiPopupFlags.None) { }
    public static bool IsPopupOpen(string id, ImGuiPopupFlags flags = ImGuiPopupFlags.None) => false;
    public static void CloseCurrentPopup() { }

    /// <summary>Popups are always open; their content follows a "(popup ID)" line.</summary>
    public static bool BeginPopup(string id, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        Enter($"(popup {ImGuiHost.Visible(id)})");
        return true;
    }

    public static bool BeginPopupModal(string name) => BeginPopup(name);
    public static bool BeginPopupModal(string name, ImGuiWindowFlags flags) => BeginPopup(name);
    public static bool BeginPopupModal(string name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => BeginPopup(name);
    public static bool BeginPopupContextItem() => BeginPopup("context");
    public static bool BeginPopupContextItem(string id, ImGuiPopupFlags flags = ImGuiPopupFlags.MouseButtonRight) => BeginPopup(id);
    public static bool BeginPopupContextWindow() => BeginPopup("context");
    public static bool BeginPopupContextWindow(string id, ImGuiPopupFlags flags = ImGuiPopupFlags.MouseButtonRight) => BeginPopup(id);
    public static void EndPopup() => Leave();

    /// <summary>Tooltips show (every item counts as hovered); their content follows a "(tooltip)" line.</summary>
    public static bool BeginTooltip()
    {
        Enter("(tooltip)");
        return true;
    }

    public static void EndTooltip() => Leave();

    public static void SetTooltip(string text)
    {
        Tables.Push(null);
        Record("(tooltip) " + text);
        Leave();
    }

    // ----- item and mouse state -----

    public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => true;

    /// <summary>True when the host's click names the last text, cell, or labelled item.</summary>
    public static bool IsItemClicked(ImGuiMouseButton button = ImGuiMouseButton.Left)
        => button == ImGuiMouseButton.Left && _lastItem != null && TakeClick(_lastItem);

    public static bool IsMouseClicked(ImGuiMouseButton button, bool repeat = false) => IsItemClicked(button);
    public static bool IsMouseDoubleClicked(ImGuiMouseButton button) => false;
    public static bool IsMouseDown(ImGuiMouseButton button) => false;
    public static bool IsMouseReleased(ImGuiMouseButton button) => false;
    public static bool IsMouseDragging(ImGuiMouseButton button, float lockThreshold = -1) => false;
    public static bool IsMouseHoveringRect(Vector2 min, Vector2 max, bool clip = true) => false;
    public static Vector2 GetMousePos() => Io.MousePos;
    public static Vector2 GetMouseDragDelta(ImGuiMouseButton button = ImGuiMouseButton.Left, float lockThreshold = -1) => Vector2.Zero;
    public static void SetMouseCursor(ImGuiMouseCursor cursor) { }
    public static bool IsItemActive() => false;
    public static bool IsItemDeactivatedAfterEdit() => false;
    public static bool IsAnyItemHovered() => false;
    public static bool IsWindowHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => false;
    public static bool IsWindowFocused(ImGuiFocusedFlags flags = ImGuiFocusedFlags.None) => false;
    public static bool IsWindowAppearing() => false;
    public static bool IsKeyDown(ImGuiKey key) => false;
    public static bool IsKeyPressed(ImGuiKey key, bool repeat = true) => false;
    public static Vector2 GetItemRectMin() => _windowPos + _cursor;
    public static Vector2 GetItemRectMax() => _windowPos + _cursor + new Vector2(100, GetTextLineHeight());
    public static Vector2 GetItemRectSize() => new(100, GetTextLineHeight());

    // ----- layout -----

    public static void SameLine(float offsetFromStartX = 0, float spacing = -1) { }
    public static void NewLine() => _cursor.Y += GetTextLineHeightWithSpacing();
    public static void Separator() { }
    public static void Spacing() { }
    public static void Dummy(Vector2 size) => _cursor.Y += size.Y;
    public static void Indent(float indentW = 0) { }
    public static void Unindent(float indentW = 0) { }
    public static void AlignTextToFramePadding() { }
    public static void PushID(string id) => IdStack.Push(id);
    public static void PushID(int id) => IdStack.Push(id.ToString(CultureInfo.InvariantCulture));
    public static void PopID()
    {
        if (IdStack.Count > 0)
            IdStack.Pop();
    }

    public static void PushStyleColor(ImGuiCol idx, Vector4 col) { }
    public static void PushStyleColor(ImGuiCol idx, uint col) { }
    public static void PopStyleColor(int count = 1) { }
    public static void PushStyleVar(ImGuiStyleVar idx, float val) { }
    public static void PushStyleVar(ImGuiStyleVar idx, Vector2 val) { }
    public static void PopStyleVar(int count = 1) { }
    public static void PushItemWidth(float itemWidth) { }
    public static void PopItemWidth() { }
    public static void SetNextItemWidth(float itemWidth) { }
    public static float CalcItemWidth() => 200f;
    public static void PushTextWrapPos(float wrapLocalPosX = 0) { }
    public static void PopTextWrapPos() { }
    public static void PushFont(ImFontPtr font) { }
    public static void PopFont() { }
    public static ImFontPtr GetFont() => default;
    public static float GetFontSize() => BaseFontSize * _fontScale;
    public static void SetWindowFontScale(float scale) => _fontScale = scale;

    public static Vector2 GetCursorPos() => _cursor;
    public static float GetCursorPosX() => _cursor.X;
    public static float GetCursorPosY() => _cursor.Y;
    public static void SetCursorPos(Vector2 pos) => _cursor = pos;
    public static void SetCursorPosX(float x) => _cursor.X = x;
    public static void SetCursorPosY(float y) => _cursor.Y = y;
    public static Vector2 GetCursorScreenPos() => _windowPos + _cursor;
    public static void SetCursorScreenPos(Vector2 pos) => _cursor = pos - _windowPos;
    public static Vector2 GetCursorStartPos() => Style.WindowPadding;
    public static Vector2 GetContentRegionAvail() => Vector2.Max(Vector2.Zero, _windowSize - Style.WindowPadding - _cursor);
    public static Vector2 GetContentRegionMax() => _windowSize - Style.WindowPadding;
    public static Vector2 GetWindowContentRegionMin() => Style.WindowPadding;
    public static Vector2 GetWindowContentRegionMax() => _windowSize - Style.WindowPadding;
    public static Vector2 GetWindowPos() => _windowPos;
    public static Vector2 GetWindowSize() => _windowSize;
    public static float GetWindowWidth() => _windowSize.X;
    public static float GetWindowHeight() => _windowSize.Y;
    public static void SetNextWindowPos(Vector2 pos, ImGuiCond cond = ImGuiCond.None, Vector2 pivot = default) => _nextWindowPos = pos;
    public static void SetNextWindowSize(Vector2 size, ImGuiCond cond = ImGuiCond.None) => _nextWindowSize = size;
    public static void SetNextWindowSizeConstraints(Vector2 sizeMin, Vector2 sizeMax) { }
    public static void SetNextWindowBgAlpha(float alpha) { }
    public static void SetWindowPos(Vector2 pos, ImGuiCond cond = ImGuiCond.None) => _windowPos = pos;
    public static void SetWindowSize(Vector2 size, ImGuiCond cond = ImGuiCond.None) => _windowSize = size;
    public static float GetScrollY() => 0;
    public static float GetScrollMaxY() => 0;
    public static void SetScrollY(float scrollY) { }
    public static void SetScrollHereY(float centerYRatio = 0.5f) { }

    public static Vector2 CalcTextSize(string text, bool hideTextAfterDoubleHash = false, float wrapWidth = -1)
        => new(ImGuiHost.Visible(text).Length * 7f * _fontScale, GetTextLineHeight());

    public static float GetTextLineHeight() => BaseFontSize * _fontScale;
    public static float GetTextLineHeightWithSpacing() => GetTextLineHeight() + Style.ItemSpacing.Y;
    public static float GetFrameHeight() => GetTextLineHeight() + Style.FramePadding.Y * 2;
    public static float GetFrameHeightWithSpacing() => GetFrameHeight() + Style.ItemSpacing.Y;

    // ----- style, io, colours, draw lists -----

    public static ImGuiStylePtr GetStyle() => Style;
    public static ImGuiIOPtr GetIO() => Io;
    public static double GetTime() => Environment.TickCount64 / 1000.0;
    public static ImGuiViewportPtr GetMainViewport() => default;
    public static ImDrawListPtr GetWindowDrawList() => default;
    public static ImDrawListPtr GetForegroundDrawList() => default;
    public static ImDrawListPtr GetBackgroundDrawList() => default;

    public static uint ColorConvertFloat4ToU32(Vector4 col)
    {
        static uint C(float v) => (uint)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
        return C(col.X) | C(col.Y) << 8 | C(col.Z) << 16 | C(col.W) << 24;
    }

    public static Vector4 ColorConvertU32ToFloat4(uint col)
        => new((col & 0xFF) / 255f, (col >> 8 & 0xFF) / 255f, (col >> 16 & 0xFF) / 255f, (col >> 24 & 0xFF) / 255f);

    public static uint GetColorU32(ImGuiCol idx) => ColorConvertFloat4ToU32(Style.Colors[(int)idx]);
    public static uint GetColorU32(ImGuiCol idx, float alphaMul) => ColorConvertFloat4ToU32(Style.Colors[(int)idx] * new Vector4(1, 1, 1, alphaMul));
    public static uint GetColorU32(Vector4 col) => ColorConvertFloat4ToU32(col);
}
