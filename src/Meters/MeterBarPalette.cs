using System.Numerics;

namespace RentaRia.Meters;

/// <summary>
/// Generates the per-row gradient pair from a base color (dark = base × 0.7, light = base + (1-base) × 0.1).
/// </summary>
public static class MeterBarPalette
{
    public static void Gradient(in Vector4 baseColor, out Vector4 dark, out Vector4 light)
    {
        // Alpha is kept unchanged in both colors. A base channel of 0.5 gives 0.35 dark and 0.55
        // light.
        dark = new Vector4(baseColor.X * 0.7f, baseColor.Y * 0.7f, baseColor.Z * 0.7f, baseColor.W);
        light = new Vector4(
            baseColor.X + (1f - baseColor.X) * 0.1f,
            baseColor.Y + (1f - baseColor.Y) * 0.1f,
            baseColor.Z + (1f - baseColor.Z) * 0.1f,
            baseColor.W);
    }
}
