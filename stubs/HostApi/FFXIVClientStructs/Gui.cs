// Stands in for FFXIVClientStructs' UI component structs (FFXIV.Component.GUI): game windows (AtkUnitBase),
// components, event types and data, the loaded-windows list, and the text/node enums the plugin's native nodes use.
using System.Text;
using FFXIVClientStructs.Interop;

namespace FFXIVClientStructs.FFXIV.Component.GUI;

public unsafe struct AtkUnitBase
{
    public fixed byte Name[32];
    public short X;
    public short Y;
    public float Scale;
    public bool IsVisible;
    public AtkResNode* RootNode;

    /// <summary>Makes the game re-read the window's collision nodes; nothing to do here.</summary>
    public void UpdateCollisionNodeList(bool clearFocus)
    {
    }

    public string NameString
    {
        get
        {
            fixed (byte* p = Name)
            {
                var span = new ReadOnlySpan<byte>(p, 32);
                var end = span.IndexOf((byte)0);
                return Encoding.UTF8.GetString(end >= 0 ? span[..end] : span);
            }
        }
    }
}

public struct AtkResNode
{
    public ushort Width;
    public ushort Height;
    public float X;
    public float Y;
}

public struct AtkComponentNode
{
    public AtkResNode AtkResNode;
}

public unsafe struct AtkComponentBase
{
    public AtkComponentNode* OwnerNode;
}

public struct AtkUnitManager
{
    public AtkUnitList AllLoadedUnitsList;
}

/// <summary>The game windows that exist, read from the host's game state.</summary>
public unsafe struct AtkUnitList
{
    public ushort Count => (ushort)GameState.Current.AddonNames.Count;

    public Pointer<AtkUnitBase>[] Entries
    {
        get
        {
            var names = GameState.Current.AddonNames;
            return names.Select(n => new Pointer<AtkUnitBase>((AtkUnitBase*)GameState.Current.GetAddon(n))).ToArray();
        }
    }
}

public enum AtkEventType : byte
{
    MouseDown = 3,
    MouseUp = 4,
    MouseMove = 5,
    MouseOver = 6,
    MouseOut = 7,
    MouseWheel = 8,
    MouseClick = 9,
}

public unsafe struct AtkEventListener
{
    public static class Delegates
    {
        public delegate void ReceiveEvent(AtkEventListener* thisPtr, AtkEventType eventType, int eventParam, AtkEvent* atkEvent, AtkEventData* atkEventData);
    }
}

public struct AtkEvent
{
}

public struct AtkEventData
{
    public AtkMouseData MouseData;

    public struct AtkMouseData
    {
        public short PosX;
        public short PosY;
        public short WheelDirection;
        public byte ButtonId;
    }
}

public enum AlignmentType
{
    TopLeft = 0,
    Top = 1,
    TopRight = 2,
    Left = 3,
    Center = 4,
    Right = 5,
    BottomLeft = 6,
    Bottom = 7,
    BottomRight = 8,
}

public enum FontType : byte
{
    Axis = 0,
    MiedingerMed = 1,
    Miedinger = 2,
    TrumpGothic = 3,
    Jupiter = 4,
    JupiterLarge = 5,
}

[Flags]
public enum TextFlags : ushort
{
    AutoAdjustNodeSize = 1 << 0,
    Bold = 1 << 1,
    Italic = 1 << 2,
    Edge = 1 << 3,
    Glare = 1 << 4,
    Emboss = 1 << 5,
    WordWrap = 1 << 6,
    MultiLine = 1 << 7,
    Ellipsis = 1 << 8,
    FixedFontResolution = 1 << 9,
}

[Flags]
public enum NodeFlags : ushort
{
    Visible = 1 << 4,
    Enabled = 1 << 5,
    Clip = 1 << 6,
    Fill = 1 << 7,
    HasCollision = 1 << 8,
    RespondToMouse = 1 << 9,
    Focusable = 1 << 10,
    EmitsEvents = 1 << 13,
}
