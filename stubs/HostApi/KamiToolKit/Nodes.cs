// Stands in for KamiToolKit's node classes: each node keeps its properties and children (a tree the host walks
// for `:native`), and AddEvent keeps the callbacks so the host's `:nativeclick` can fire them.
using System.Numerics;
using Dalamud.Interface.Textures.TextureWraps;
using FFXIVClientStructs.FFXIV.Component.GUI;
using KamiToolKit.Enums;
using KamiToolKit.Nodes.Simplified;
using Lumina.Text.ReadOnly;

namespace KamiToolKit.Nodes
{
    public abstract class NodeBase : IDisposable
    {
        private static readonly Dictionary<string, List<NodeBase>> GameWindowNodes = new();

        private readonly List<NodeBase> _children = new();
        private readonly List<(AtkEventType Type, Delegate Callback)> _events = new();
        private Vector2 _size;

        public NodeBase? Parent { get; private set; }
        public IReadOnlyList<NodeBase> Children => _children;
        public IReadOnlyList<(AtkEventType Type, Delegate Callback)> Events => _events;
        public bool IsDisposed { get; private set; }

        public NodeFlags NodeFlags { get; set; } = NodeFlags.Visible | NodeFlags.Enabled;

        public bool IsVisible
        {
            get => NodeFlags.HasFlag(NodeFlags.Visible);
            set => NodeFlags = value ? NodeFlags | NodeFlags.Visible : NodeFlags & ~NodeFlags.Visible;
        }

        public Vector2 Position { get; set; }
        public float X { get => Position.X; set => Position = Position with { X = value }; }
        public float Y { get => Position.Y; set => Position = Position with { Y = value }; }

        public virtual Vector2 Size { get => _size; set => _size = value; }
        public float Width { get => Size.X; set => Size = Size with { X = value }; }
        public float Height { get => Size.Y; set => Size = Size with { Y = value }; }

        public Vector2 Scale { get; set; } = Vector2.One;
        public Vector4 Color { get; set; } = Vector4.One;
        public Vector3 AddColor { get; set; }
        public Vector3 MultiplyColor { get; set; } = new(100);
        public bool ShowClickableCursor { get; set; }

        /// <summary>The tooltip text, and whether the game shows it now.</summary>
        public ReadOnlySeString? Tooltip { get; set; }
        public bool TooltipShown { get; private set; }

        public void ShowTooltip() => TooltipShown = Tooltip != null;

        public void HideTooltip() => TooltipShown = false;

        /// <summary>The nodes attached to the named game window (e.g. labels on `_PartyList`), for `:native`.</summary>
        public static IReadOnlyDictionary<string, List<NodeBase>> AttachedToGameWindows
        {
            get { lock (GameWindowNodes) return GameWindowNodes.ToDictionary(p => p.Key, p => p.Value.ToList()); }
        }

        public void AttachNode(NodeBase? target, NodePosition position = NodePosition.AsLastChild)
        {
            if (target == null)
                return;
            DetachNode();
            switch (position)
            {
                case NodePosition.AsFirstChild:
                    target._children.Insert(0, this);
                    Parent = target;
                    break;
                case NodePosition.AfterTarget or NodePosition.BeforeTarget when target.Parent is { } parent:
                    var i = parent._children.IndexOf(target);
                    parent._children.Insert(position == NodePosition.AfterTarget ? i + 1 : i, this);
                    Parent = parent;
                    break;
                default:
                    target._children.Add(this);
                    Parent = target;
                    break;
            }
        }

        public void AttachNode(NativeAddon addon, NodePosition position = NodePosition.AsLastChild) => AttachNode(addon.RootNode, position);

        /// <summary>Attaches this node to a game window by name.</summary>
        public unsafe void AttachNode(AtkUnitBase* addon, NodePosition position = NodePosition.AsLastChild)
        {
            if (addon == null)
                return;
            DetachNode();
            lock (GameWindowNodes)
            {
                var name = addon->NameString;
                if (!GameWindowNodes.TryGetValue(name, out var list))
                    GameWindowNodes[name] = list = new List<NodeBase>();
                list.Add(this);
            }
        }

        public void DetachNode()
        {
            Parent?._children.Remove(this);
            Parent = null;
            lock (GameWindowNodes)
            {
                foreach (var list in GameWindowNodes.Values)
                    list.Remove(this);
            }
        }

        public void AddEvent(AtkEventType eventType, Action callback) => AddEventCallback(eventType, callback);

        public void AddEvent(AtkEventType eventType, AtkEventListener.Delegates.ReceiveEvent callback) => AddEventCallback(eventType, callback);

        private void AddEventCallback(AtkEventType eventType, Delegate callback)
        {
            _events.Add((eventType, callback));
            NodeFlags |= NodeFlags.EmitsEvents | NodeFlags.RespondToMouse | NodeFlags.HasCollision;
        }

        public void RemoveEvent(AtkEventType eventType) => _events.RemoveAll(e => e.Type == eventType);

        /// <summary>The host's way to deliver an event (e.g. `:nativeclick`) to this node's callbacks.</summary>
        public unsafe void FireEvent(AtkEventType eventType, short wheelDirection = 0)
        {
            var data = new AtkEventData();
            data.MouseData.WheelDirection = wheelDirection;
            foreach (var (type, callback) in _events.ToList())
            {
                if (type != eventType)
                    continue;
                if (callback is Action action)
                    action();
                else if (callback is AtkEventListener.Delegates.ReceiveEvent receive)
                    receive(null, eventType, 0, null, &data);
            }
        }

        public virtual void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            foreach (var child in _children.ToList())
                child.Dispose();
            DetachNode();
            _events.Clear();
        }
    }

    public class ResNode : NodeBase
    {
    }

    public class CollisionNode : NodeBase
    {
    }

    public class TextNode : NodeBase
    {
        public AlignmentType AlignmentType { get; set; } = AlignmentType.Left;
        public Vector4 TextColor { get; set; } = Vector4.One;
        public Vector4 TextOutlineColor { get; set; }
        public FontType FontType { get; set; }
        public uint FontSize { get; set; } = 12;
        public TextFlags TextFlags { get; set; }
        public ReadOnlySeString String { get; set; }

        public string Text
        {
            get => String.ExtractText();
            set => String = value;
        }

        /// <summary>A plain estimate: half the font size per character, one font size high.</summary>
        public Vector2 GetTextDrawSize(ReadOnlySeString text, bool considerScale = true)
        {
            var size = new Vector2(text.ExtractText().Length * FontSize * 0.5f, FontSize);
            return considerScale ? size * Scale : size;
        }
    }

    public class ImageNode : NodeBase
    {
        public bool FitTexture { get; set; }
        public WrapMode WrapMode { get; set; }
    }

    public class ImGuiImageNode : SimpleImageNode
    {
        public IDalamudTextureWrap? LoadedTexture { get; private set; }

        public void LoadTexture(IDalamudTextureWrap texture) => LoadedTexture = texture;
    }

    public class ColorImageNode : SimpleImageNode
    {
        public new Vector4 Color { get; set; } = Vector4.One;
    }

    public abstract class WindowNodeBase : ResNode
    {
    }

    public class WindowBackgroundTextureNode : ResNode
    {
    }

    public class WindowNode : WindowNodeBase
    {
        public ImageNode BackgroundImageNode { get; } = new();
        public WindowBackgroundTextureNode BackgroundTextureNode { get; } = new();
        public WindowBackgroundTextureNode BorderTextureNode { get; } = new();
        public ResNode HeaderContainerNode { get; } = new();
        public bool ShowCloseButton { get; set; } = true;
        public bool ShowConfigButton { get; set; }
        public bool ShowHelpButton { get; set; }
    }
}

namespace KamiToolKit.Nodes.Simplified
{
    public class SimpleImageNode : ImageNode
    {
        public Vector2 TextureSize { get; set; }
        public virtual string TexturePath { get; set; } = string.Empty;
    }
}
