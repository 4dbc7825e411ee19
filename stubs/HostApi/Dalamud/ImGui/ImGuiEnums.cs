// Stands in for the enums of Dalamud.Bindings.ImGui (values are the stand-in's own).

namespace Dalamud.Bindings.ImGui;

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    NoTitleBar = 1 << 0,
    NoResize = 1 << 1,
    NoMove = 1 << 2,
    NoScrollbar = 1 << 3,
    NoScrollWithMouse = 1 << 4,
    NoCollapse = 1 << 5,
    AlwaysAutoResize = 1 << 6,
    NoBackground = 1 << 7,
    NoSavedSettings = 1 << 8,
    NoMouseInputs = 1 << 9,
    MenuBar = 1 << 10,
    HorizontalScrollbar = 1 << 11,
    NoFocusOnAppearing = 1 << 12,
    NoBringToFrontOnFocus = 1 << 13,
    AlwaysVerticalScrollbar = 1 << 14,
    AlwaysHorizontalScrollbar = 1 << 15,
    NoNavInputs = 1 << 16,
    NoNavFocus = 1 << 17,
    UnsavedDocument = 1 << 18,
    NoDocking = 1 << 19,
}

[Flags]
public enum ImGuiTableFlags
{
    None = 0,
    Resizable = 1 << 0,
    Reorderable = 1 << 1,
    Hideable = 1 << 2,
    Sortable = 1 << 3,
    NoSavedSettings = 1 << 4,
    ContextMenuInBody = 1 << 5,
    RowBg = 1 << 6,
    BordersInnerH = 1 << 7,
    BordersOuterH = 1 << 8,
    BordersInnerV = 1 << 9,
    BordersOuterV = 1 << 10,
    NoBordersInBody = 1 << 11,
    NoBordersInBodyUntilResize = 1 << 12,
    SizingFixedFit = 1 << 13,
    SizingFixedSame = 1 << 14,
    SizingStretchProp = 1 << 15,
    SizingStretchSame = 1 << 16,
    NoHostExtendX = 1 << 17,
    NoHostExtendY = 1 << 18,
    NoKeepColumnsVisible = 1 << 19,
    PreciseWidths = 1 << 20,
    NoClip = 1 << 21,
    PadOuterX = 1 << 22,
    NoPadOuterX = 1 << 23,
    NoPadInnerX = 1 << 24,
    ScrollX = 1 << 25,
    ScrollY = 1 << 26,
    SortMulti = 1 << 27,
    SortTristate = 1 << 28,
    BordersH = BordersInnerH | BordersOuterH,
    BordersV = BordersInnerV | BordersOuterV,
    BordersInner = BordersInnerV | BordersInnerH,
    BordersOuter = BordersOuterV | BordersOuterH,
    Borders = BordersInner | BordersOuter,
}

[Flags]
public enum ImGuiTableColumnFlags
{
    None = 0,
    Disabled = 1 << 0,
    DefaultHide = 1 << 1,
    DefaultSort = 1 << 2,
    WidthStretch = 1 << 3,
    WidthFixed = 1 << 4,
    NoResize = 1 << 5,
    NoReorder = 1 << 6,
    NoHide = 1 << 7,
    NoClip = 1 << 8,
    NoSort = 1 << 9,
    NoSortAscending = 1 << 10,
    NoSortDescending = 1 << 11,
    NoHeaderLabel = 1 << 12,
    NoHeaderWidth = 1 << 13,
    PreferSortAscending = 1 << 14,
    PreferSortDescending = 1 << 15,
    IndentEnable = 1 << 16,
    IndentDisable = 1 << 17,
}

[Flags]
public enum ImGuiTableRowFlags
{
    None = 0,
    Headers = 1 << 0,
}

[Flags]
public enum ImGuiTreeNodeFlags
{
    None = 0,
    Selected = 1 << 0,
    Framed = 1 << 1,
    AllowOverlap = 1 << 2,
    NoTreePushOnOpen = 1 << 3,
    NoAutoOpenOnLog = 1 << 4,
    DefaultOpen = 1 << 5,
    OpenOnDoubleClick = 1 << 6,
    OpenOnArrow = 1 << 7,
    Leaf = 1 << 8,
    Bullet = 1 << 9,
    FramePadding = 1 << 10,
    SpanAvailWidth = 1 << 11,
    SpanFullWidth = 1 << 12,
    NavLeftJumpsBackHere = 1 << 13,
    CollapsingHeader = Framed | NoTreePushOnOpen | NoAutoOpenOnLog,
}

[Flags]
public enum ImGuiSelectableFlags
{
    None = 0,
    DontClosePopups = 1 << 0,
    SpanAllColumns = 1 << 1,
    AllowDoubleClick = 1 << 2,
    Disabled = 1 << 3,
    AllowOverlap = 1 << 4,
}

[Flags]
public enum ImGuiHoveredFlags
{
    None = 0,
    ChildWindows = 1 << 0,
    RootWindow = 1 << 1,
    AnyWindow = 1 << 2,
    NoPopupHierarchy = 1 << 3,
    AllowWhenBlockedByPopup = 1 << 4,
    AllowWhenBlockedByActiveItem = 1 << 5,
    AllowWhenOverlapped = 1 << 6,
    AllowWhenDisabled = 1 << 7,
    DelayShort = 1 << 8,
    DelayNormal = 1 << 9,
    RootAndChildWindows = RootWindow | ChildWindows,
}

[Flags]
public enum ImGuiFocusedFlags
{
    None = 0,
    ChildWindows = 1 << 0,
    RootWindow = 1 << 1,
    AnyWindow = 1 << 2,
    RootAndChildWindows = RootWindow | ChildWindows,
}

[Flags]
public enum ImGuiComboFlags
{
    None = 0,
    PopupAlignLeft = 1 << 0,
    HeightSmall = 1 << 1,
    HeightRegular = 1 << 2,
    HeightLarge = 1 << 3,
    HeightLargest = 1 << 4,
    NoArrowButton = 1 << 5,
    NoPreview = 1 << 6,
}

[Flags]
public enum ImGuiInputTextFlags
{
    None = 0,
    CharsDecimal = 1 << 0,
    CharsHexadecimal = 1 << 1,
    CharsUppercase = 1 << 2,
    CharsNoBlank = 1 << 3,
    AutoSelectAll = 1 << 4,
    EnterReturnsTrue = 1 << 5,
    CallbackCompletion = 1 << 6,
    CallbackHistory = 1 << 7,
    CallbackAlways = 1 << 8,
    CallbackCharFilter = 1 << 9,
    AllowTabInput = 1 << 10,
    CtrlEnterForNewLine = 1 << 11,
    NoHorizontalScroll = 1 << 12,
    AlwaysOverwrite = 1 << 13,
    ReadOnly = 1 << 14,
    Password = 1 << 15,
    NoUndoRedo = 1 << 16,
    CharsScientific = 1 << 17,
}

[Flags]
public enum ImGuiColorEditFlags
{
    None = 0,
    NoAlpha = 1 << 0,
    NoPicker = 1 << 1,
    NoOptions = 1 << 2,
    NoSmallPreview = 1 << 3,
    NoInputs = 1 << 4,
    NoTooltip = 1 << 5,
    NoLabel = 1 << 6,
    NoSidePreview = 1 << 7,
    NoDragDrop = 1 << 8,
    NoBorder = 1 << 9,
    AlphaBar = 1 << 10,
    AlphaPreview = 1 << 11,
    AlphaPreviewHalf = 1 << 12,
    HDR = 1 << 13,
    DisplayRGB = 1 << 14,
    DisplayHSV = 1 << 15,
    DisplayHex = 1 << 16,
    Uint8 = 1 << 17,
    Float = 1 << 18,
    PickerHueBar = 1 << 19,
    PickerHueWheel = 1 << 20,
    InputRGB = 1 << 21,
    InputHSV = 1 << 22,
}

[Flags]
public enum ImGuiSliderFlags
{
    None = 0,
    AlwaysClamp = 1 << 0,
    Logarithmic = 1 << 1,
    NoRoundToFormat = 1 << 2,
    NoInput = 1 << 3,
}

[Flags]
public enum ImGuiTabBarFlags
{
    None = 0,
    Reorderable = 1 << 0,
    AutoSelectNewTabs = 1 << 1,
    TabListPopupButton = 1 << 2,
    NoCloseWithMiddleMouseButton = 1 << 3,
    NoTabListScrollingButtons = 1 << 4,
    NoTooltip = 1 << 5,
    FittingPolicyResizeDown = 1 << 6,
    FittingPolicyScroll = 1 << 7,
}

[Flags]
public enum ImGuiTabItemFlags
{
    None = 0,
    UnsavedDocument = 1 << 0,
    SetSelected = 1 << 1,
    NoCloseWithMiddleMouseButton = 1 << 2,
    NoPushId = 1 << 3,
    NoTooltip = 1 << 4,
    NoReorder = 1 << 5,
    Leading = 1 << 6,
    Trailing = 1 << 7,
}

[Flags]
public enum ImGuiPopupFlags
{
    None = 0,
    MouseButtonRight = 1 << 0,
    MouseButtonMiddle = 1 << 1,
    NoOpenOverExistingPopup = 1 << 2,
    NoOpenOverItems = 1 << 3,
    AnyPopupId = 1 << 4,
    AnyPopupLevel = 1 << 5,
    MouseButtonLeft = 0,
    AnyPopup = AnyPopupId | AnyPopupLevel,
}

[Flags]
public enum ImGuiChildFlags
{
    None = 0,
    Border = 1 << 0,
    AlwaysUseWindowPadding = 1 << 1,
    ResizeX = 1 << 2,
    ResizeY = 1 << 3,
    AutoResizeX = 1 << 4,
    AutoResizeY = 1 << 5,
    AlwaysAutoResize = 1 << 6,
    FrameStyle = 1 << 7,
    Borders = Border,
}

[Flags]
public enum ImDrawFlags
{
    None = 0,
    Closed = 1 << 0,
    RoundCornersTopLeft = 1 << 1,
    RoundCornersTopRight = 1 << 2,
    RoundCornersBottomLeft = 1 << 3,
    RoundCornersBottomRight = 1 << 4,
    RoundCornersNone = 1 << 5,
    RoundCornersTop = RoundCornersTopLeft | RoundCornersTopRight,
    RoundCornersBottom = RoundCornersBottomLeft | RoundCornersBottomRight,
    RoundCornersLeft = RoundCornersTopLeft | RoundCornersBottomLeft,
    RoundCornersRight = RoundCornersTopRight | RoundCornersBottomRight,
    RoundCornersAll = RoundCornersTop | RoundCornersBottom,
}

[Flags]
public enum ImGuiButtonFlags
{
    None = 0,
    MouseButtonLeft = 1 << 0,
    MouseButtonRight = 1 << 1,
    MouseButtonMiddle = 1 << 2,
}

public enum ImGuiCol
{
    Text,
    TextDisabled,
    WindowBg,
    ChildBg,
    PopupBg,
    Border,
    BorderShadow,
    FrameBg,
    FrameBgHovered,
    FrameBgActive,
    TitleBg,
    TitleBgActive,
    TitleBgCollapsed,
    MenuBarBg,
    ScrollbarBg,
    ScrollbarGrab,
    ScrollbarGrabHovered,
    ScrollbarGrabActive,
    CheckMark,
    SliderGrab,
    SliderGrabActive,
    Button,
    ButtonHovered,
    ButtonActive,
    Header,
    HeaderHovered,
    HeaderActive,
    Separator,
    SeparatorHovered,
    SeparatorActive,
    ResizeGrip,
    ResizeGripHovered,
    ResizeGripActive,
    Tab,
    TabHovered,
    TabActive,
    TabUnfocused,
    TabUnfocusedActive,
    PlotLines,
    PlotLinesHovered,
    PlotHistogram,
    PlotHistogramHovered,
    TableHeaderBg,
    TableBorderStrong,
    TableBorderLight,
    TableRowBg,
    TableRowBgAlt,
    TextSelectedBg,
    DragDropTarget,
    NavHighlight,
    NavWindowingHighlight,
    NavWindowingDimBg,
    ModalWindowDimBg,
    COUNT,
}

public enum ImGuiStyleVar
{
    Alpha,
    DisabledAlpha,
    WindowPadding,
    WindowRounding,
    WindowBorderSize,
    WindowMinSize,
    WindowTitleAlign,
    ChildRounding,
    ChildBorderSize,
    PopupRounding,
    PopupBorderSize,
    FramePadding,
    FrameRounding,
    FrameBorderSize,
    ItemSpacing,
    ItemInnerSpacing,
    IndentSpacing,
    CellPadding,
    ScrollbarSize,
    ScrollbarRounding,
    GrabMinSize,
    GrabRounding,
    TabRounding,
    ButtonTextAlign,
    SelectableTextAlign,
}

public enum ImGuiCond
{
    None,
    Always,
    Once,
    FirstUseEver,
    Appearing,
}

public enum ImGuiMouseButton
{
    Left,
    Right,
    Middle,
}

public enum ImGuiTableBgTarget
{
    None,
    RowBg0,
    RowBg1,
    CellBg,
}

public enum ImGuiDir
{
    None = -1,
    Left,
    Right,
    Up,
    Down,
}

public enum ImGuiMouseCursor
{
    None = -1,
    Arrow,
    TextInput,
    ResizeAll,
    ResizeNS,
    ResizeEW,
    ResizeNESW,
    ResizeNWSE,
    Hand,
    NotAllowed,
}

public enum ImGuiKey
{
    None,
    Tab,
    LeftArrow,
    RightArrow,
    UpArrow,
    DownArrow,
    PageUp,
    PageDown,
    Home,
    End,
    Insert,
    Delete,
    Backspace,
    Space,
    Enter,
    Escape,
    LeftCtrl,
    LeftShift,
    LeftAlt,
    A,
    C,
    V,
    X,
    Y,
    Z,
}
