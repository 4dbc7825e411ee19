// Stands in for KamiToolKit's library entry point and NativeAddon: a native game window the host keeps a list of,
// running OnSetup on Open, OnUpdate each frame, OnHide/OnFinalize on Close, Dispose or when the game closes the
// window. Its nodes form a tree the host walks for `:native`.
using System.Numerics;
using Dalamud.Plugin;
using FFXIVClientStructs;
using FFXIVClientStructs.FFXIV.Component.GUI;
using KamiToolKit.Nodes;
using Lumina.Text.ReadOnly;

namespace KamiToolKit
{
    public static class KamiToolKitLibrary
    {
        public static bool IsInitialized { get; private set; }

        public static void Initialize(IDalamudPluginInterface pluginInterface, string? defaultWindowSubtitle = null) => IsInitialized = true;

        public static void Cleanup() => IsInitialized = false;
    }

    public abstract unsafe class NativeAddon : IDisposable
    {
        private static readonly List<NativeAddon> OpenList = new();

        private AtkUnitBase* _addon;
        private GameState? _game;
        private Vector2 _size;

        /// <summary>The native addons that are open, for the host's frames and `:native`.</summary>
        public static IReadOnlyList<NativeAddon> OpenAddons
        {
            get { lock (OpenList) return OpenList.ToList(); }
        }

        public required string InternalName { get; init; }
        public required ReadOnlySeString Title { get; set; }
        public ReadOnlySeString Subtitle { get; set; }
        public Vector2 Position { get; set; }
        public Func<WindowNodeBase>? CreateWindowNode { get; init; }
        public bool RespectCloseAll { get; set; } = true;
        public bool EnableContextMenu { get; init; } = true;
        public int OpenWindowSoundEffectId { get; set; }
        public bool RememberClosePosition { get; set; } = true;
        public bool IgnoreGlobalScale { get; set; }
        public bool IsOpen { get; private set; }

        public Vector2 Size
        {
            get => _size;
            set
            {
                _size = value;
                if (WindowNode != null)
                    WindowNode.Size = value;
            }
        }

        /// <summary>The window frame node; the addon's content nodes are attached to its root.</summary>
        public WindowNodeBase? WindowNode { get; private set; }

        /// <summary>The node everything shown in this addon hangs from.</summary>
        public ResNode RootNode { get; } = new();

        public Vector2 ContentStartPosition => new(0, 0);
        public Vector2 ContentSize => Size;

        public void Open()
        {
            if (IsOpen)
                return;
            _game = GameState.Current;
            _addon = (AtkUnitBase*)_game.OpenAddon(InternalName);
            _game.AddonClosing += OnGameClosing;
            WindowNode = CreateWindowNode?.Invoke() ?? new WindowNode();
            WindowNode.Size = Size;
            WindowNode.AttachNode(RootNode, Enums.NodePosition.AsFirstChild);
            IsOpen = true;
            lock (OpenList)
                OpenList.Add(this);
            OnSetup(_addon);
            OnShow(_addon);
        }

        public void Close()
        {
            if (!IsOpen)
                return;
            OnHide(_addon);
            OnFinalize(_addon);
            IsOpen = false;
            lock (OpenList)
                OpenList.Remove(this);
            foreach (var child in RootNode.Children.ToList())
                child.Dispose();
            WindowNode = null;
            _game!.AddonClosing -= OnGameClosing;
            _game.CloseAddon(InternalName);
            _addon = null;
        }

        /// <summary>The game closed this window: the addon is closed, as the game finalizes it.</summary>
        private void OnGameClosing(string name)
        {
            if (name == InternalName)
                Close();
        }

        public void Toggle()
        {
            if (IsOpen)
                Close();
            else
                Open();
        }

        /// <summary>The host's per-frame call.</summary>
        public void RunUpdate()
        {
            if (IsOpen)
                OnUpdate(_addon);
        }

        protected virtual void OnSetup(AtkUnitBase* addon) { }
        protected virtual void OnShow(AtkUnitBase* addon) { }
        protected virtual void OnUpdate(AtkUnitBase* addon) { }
        protected virtual void OnHide(AtkUnitBase* addon) { }
        protected virtual void OnFinalize(AtkUnitBase* addon) { }

        public virtual void Dispose() => Close();
    }
}

namespace KamiToolKit.Enums
{
    public enum NodePosition
    {
        AsLastChild,
        AsFirstChild,
        AfterTarget,
        BeforeTarget,
    }

    public enum WrapMode
    {
        Unknown = 0,
        Tile = 1,
        Stretch = 2,
    }
}
