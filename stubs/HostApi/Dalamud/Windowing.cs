// Stands in for Dalamud's Window and WindowSystem: open windows are drawn into the ImGui recorder.
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Windowing
{
    public abstract class Window
    {
        private bool _wasOpen;

        protected Window(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None, bool forceMainWindow = false)
        {
            WindowName = name;
            Flags = flags;
            ForceMainWindow = forceMainWindow;
        }

        public string WindowName { get; set; }
        public ImGuiWindowFlags Flags { get; set; }
        public bool ForceMainWindow { get; set; }
        public bool IsOpen { get; set; }
        public Vector2? Size { get; set; }
        public ImGuiCond SizeCondition { get; set; }
        public WindowSizeConstraints? SizeConstraints { get; set; }
        public Vector2? Position { get; set; }
        public ImGuiCond PositionCondition { get; set; }
        public float? BgAlpha { get; set; }
        public bool? Collapsed { get; set; }
        public ImGuiCond CollapsedCondition { get; set; }
        public bool RespectCloseHotkey { get; set; } = true;
        public bool DisableWindowSounds { get; set; }
        public bool IsFocused { get; protected set; }
        public bool IsPinned { get; set; }
        public bool IsClickthrough { get; set; }
        public bool ShowCloseButton { get; set; } = true;
        public bool AllowPinning { get; set; } = true;
        public bool AllowClickthrough { get; set; } = true;

        public void Toggle() => IsOpen = !IsOpen;

        public virtual bool DrawConditions() => true;
        public virtual void PreDraw() { }
        public virtual void PostDraw() { }
        public virtual void OnOpen() { }
        public virtual void OnClose() { }
        public virtual void Update() { }
        public abstract void Draw();

        /// <summary>One frame of this window as WindowSystem.Draw runs it.</summary>
        internal void DrawInternal()
        {
            Update();
            if (IsOpen != _wasOpen)
            {
                _wasOpen = IsOpen;
                if (IsOpen)
                    OnOpen();
                else
                    OnClose();
            }
            if (!IsOpen || !DrawConditions())
                return;

            ImGui.Begin(WindowName);
            PreDraw();
            Draw();
            PostDraw();
            ImGui.End();
        }

        public struct WindowSizeConstraints
        {
            public WindowSizeConstraints()
            {
            }

            public Vector2 MinimumSize { get; set; } = Vector2.Zero;
            public Vector2 MaximumSize { get; set; } = new(float.MaxValue);
        }
    }

    public class WindowSystem(string? imNamespace = null)
    {
        private readonly List<Window> _windows = new();

        public string? Namespace { get; set; } = imNamespace;
        public IReadOnlyList<Window> Windows => _windows;

        public void AddWindow(Window window) => _windows.Add(window);
        public void RemoveWindow(Window window) => _windows.Remove(window);
        public void RemoveAllWindows() => _windows.Clear();

        public void Draw()
        {
            foreach (var window in _windows.ToList())
                window.DrawInternal();
        }
    }
}
