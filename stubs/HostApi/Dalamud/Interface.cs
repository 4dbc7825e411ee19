// Stands in for Dalamud's UI builder, managed font atlas, texture wraps (raw and file textures) and raw image specifications.
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.ManagedFontAtlas;

namespace Dalamud.Interface
{
    public interface IUiBuilder
    {
        event Action Draw;
        event Action OpenConfigUi;
        event Action OpenMainUi;
        IFontAtlas FontAtlas { get; }
    }
}

namespace Dalamud.Interface.ManagedFontAtlas
{
    public interface IFontAtlas
    {
        IFontHandle NewDelegateFontHandle(FontAtlasBuildStepDelegate buildStepDelegate);
    }

    public interface IFontHandle : IDisposable
    {
        bool Available { get; }
        IDisposable Push();
    }

    public delegate void FontAtlasBuildStepDelegate(IFontAtlasBuildToolkit toolkit);

    public interface IFontAtlasBuildToolkit
    {
    }

    public interface IFontAtlasBuildToolkitPreBuild : IFontAtlasBuildToolkit
    {
        ImFontPtr AddFontFromFile(string path, in SafeFontConfig fontConfig);
    }

    public struct SafeFontConfig
    {
        public float SizePx { get; set; }
    }

    public static class FontAtlasBuildToolkitUtilities
    {
        /// <summary>Runs the action at once when the toolkit is a pre-build one, as the host's atlas hands it.</summary>
        public static IFontAtlasBuildToolkit OnPreBuild(this IFontAtlasBuildToolkit toolkit, Action<IFontAtlasBuildToolkitPreBuild> action)
        {
            if (toolkit is IFontAtlasBuildToolkitPreBuild preBuild)
                action(preBuild);
            return toolkit;
        }
    }
}

namespace Dalamud.Interface.Textures.TextureWraps
{
    public interface IDalamudTextureWrap : IDisposable
    {
        ImTextureID Handle { get; }
        int Width { get; }
        int Height { get; }
        Vector2 Size => new(Width, Height);
    }
}

namespace Dalamud.Interface.Textures
{
    public readonly record struct RawImageSpecification(int Width, int Height, int Pitch, int DxgiFormat)
    {
        public static RawImageSpecification Rgba32(int width, int height) => new(width, height, width * 4, 28);
    }

    public interface ISharedImmediateTexture
    {
        TextureWraps.IDalamudTextureWrap? GetWrapOrDefault(TextureWraps.IDalamudTextureWrap? defaultWrap = null);
    }

    /// <summary>A texture of an image file: a sizeless wrap while the file exists, no image.</summary>
    public sealed class FileTexture(string path) : ISharedImmediateTexture
    {
        public TextureWraps.IDalamudTextureWrap? GetWrapOrDefault(TextureWraps.IDalamudTextureWrap? defaultWrap = null)
            => File.Exists(path) ? new RawTextureWrap(0, 0) : defaultWrap;
    }

    /// <summary>A texture made from raw pixels: its size, no image.</summary>
    public sealed class RawTextureWrap(int width, int height) : TextureWraps.IDalamudTextureWrap
    {
        public Dalamud.Bindings.ImGui.ImTextureID Handle => default;
        public int Width => width;
        public int Height => height;

        public void Dispose()
        {
        }
    }
}
