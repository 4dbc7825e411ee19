// Stands in for the pointer and value types of Dalamud.Bindings.ImGui: draw lists (AddText records its text, once per spot),
// the main viewport (1920x1080), fonts, texture ids, style and IO.
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

public readonly struct ImTextureID(nint handle)
{
    public nint Handle { get; } = handle;

    public static implicit operator ImTextureID(nint handle) => new(handle);
    public static implicit operator nint(ImTextureID id) => id.Handle;
}

public readonly struct ImDrawListPtr
{
    public void AddRectFilled(Vector2 min, Vector2 max, uint col, float rounding = 0, ImDrawFlags flags = ImDrawFlags.None) { }
    public void AddRectFilledMultiColor(Vector2 min, Vector2 max, uint colUprLeft, uint colUprRight, uint colBotRight, uint colBotLeft) { }
    public void AddRect(Vector2 min, Vector2 max, uint col, float rounding = 0, ImDrawFlags flags = ImDrawFlags.None, float thickness = 1) { }
    public void AddLine(Vector2 p1, Vector2 p2, uint col, float thickness = 1) { }
    public void AddCircleFilled(Vector2 center, float radius, uint col, int numSegments = 0) { }
    public void AddCircle(Vector2 center, float radius, uint col, int numSegments = 0, float thickness = 1) { }
    public void AddTriangleFilled(Vector2 p1, Vector2 p2, Vector2 p3, uint col) { }
    public void AddImage(ImTextureID textureId, Vector2 min, Vector2 max) { }
    public void AddImage(ImTextureID textureId, Vector2 min, Vector2 max, Vector2 uvMin, Vector2 uvMax, uint col = 0xFFFFFFFF) { }
    public void AddText(Vector2 pos, uint col, string text) => ImGui.RecordDrawnText(pos, text);
    public void AddText(ImFontPtr font, float fontSize, Vector2 pos, uint col, string text) => ImGui.RecordDrawnText(pos, text);
    public void PushClipRect(Vector2 clipRectMin, Vector2 clipRectMax, bool intersectWithCurrentClipRect = false) { }
    public void PopClipRect() { }
}

public readonly struct ImGuiViewportPtr
{
    public Vector2 Pos => Vector2.Zero;
    public Vector2 Size => new(1920, 1080);
    public Vector2 WorkPos => Vector2.Zero;
    public Vector2 WorkSize => new(1920, 1080);
    public uint ID => 1;
}

public readonly struct ImFontPtr
{
    public float FontSize => ImGui.BaseFontSize;
    public float Scale => 1f;
    public bool IsNull => false;
}

public sealed class ImGuiStylePtr
{
    public float Alpha = 1f;
    public float DisabledAlpha = 0.6f;
    public Vector2 WindowPadding = new(8, 8);
    public float WindowRounding;
    public float WindowBorderSize = 1f;
    public Vector2 WindowMinSize = new(32, 32);
    public float ChildRounding;
    public float PopupRounding;
    public Vector2 FramePadding = new(4, 3);
    public float FrameRounding;
    public float FrameBorderSize;
    public Vector2 ItemSpacing = new(8, 4);
    public Vector2 ItemInnerSpacing = new(4, 4);
    public Vector2 CellPadding = new(4, 2);
    public float IndentSpacing = 21f;
    public float ScrollbarSize = 14f;
    public float GrabMinSize = 10f;
    public float TabRounding = 4f;
    public Vector2 ButtonTextAlign = new(0.5f, 0.5f);
    public Vector2 SelectableTextAlign = Vector2.Zero;
    public Vector4[] Colors = Enumerable.Repeat(Vector4.One, (int)ImGuiCol.COUNT).ToArray();
}

public sealed class ImGuiIOPtr
{
    public Vector2 MousePos = new(-1, -1);
    public float MouseWheel;
    public bool[] MouseDown = new bool[5];
    public Vector2 DisplaySize = new(1920, 1080);
    public bool KeyCtrl;
    public bool KeyShift;
    public bool KeyAlt;
    public float DeltaTime = 0.05f;
    public float Framerate = 20f;
    public float FontGlobalScale = 1f;
    public bool WantCaptureMouse;
    public bool WantCaptureKeyboard;
    public bool WantTextInput;
}
