/*
 * Colors are packed as 0xRRGGBBAA; the helpers unpack them into a normalized Vector4 or repack
 * them for ImGui.
 */
using System.Numerics;

namespace RentaRia.Tags;

public static class TagColors
{
    /// <summary>
    /// Zero marks an uncolored value, and run splitting compares against it.
    /// </summary>
    public const uint None = 0;

    public const uint Positive = 0x73D980FF;

    public const uint Negative = 0xE67373FF;

    public static Vector4 ToVector4(uint packed) => new(
        ((packed >> 24) & 0xFF) / 255f,
        ((packed >> 16) & 0xFF) / 255f,
        ((packed >> 8) & 0xFF) / 255f,
        (packed & 0xFF) / 255f);

    public static uint ToImGuiU32(uint packed)
    {
        var r = (packed >> 24) & 0xFF;
        var g = (packed >> 16) & 0xFF;
        var b = (packed >> 8) & 0xFF;
        var a = packed & 0xFF;
        // ImGui packs ABGR, so 0x73D980FF becomes 0xFF80D973.
        return (a << 24) | (b << 16) | (g << 8) | r;
    }
}
