/*
 * Holds a screen rectangle whose corners are clamped into the main ImGui viewport. It keeps the
 * float corners for clip pushes and an integer Rectangle for hit tests. Construction reads the
 * viewport, so it needs a live ImGui context.
 */
using System;
using System.Numerics;
using System.Drawing;
using System.Linq;
using Dalamud.Bindings.ImGui;

namespace RentaRia.Helpers;

public struct ClipRect
{
    public readonly Vector2 Min;
    public readonly Vector2 Max;

    private readonly Rectangle Rectangle;

    public ClipRect(Vector2 min, Vector2 max)
    {
        var windowSize = ImGui.GetMainViewport().Size;
        Min = Clamp(min, Vector2.Zero, windowSize);
        Max = Clamp(max, Vector2.Zero, windowSize);

        var size = Max - Min;
        // Casts truncate: min (10.7, 5) and max (50.2, 30) give x 10, width 39.
        Rectangle = new Rectangle((int)Min.X, (int)Min.Y, (int)size.X, (int)size.Y);
    }

    public bool Contains(Vector2 point) => Rectangle.Contains((int)point.X, (int)point.Y);
    public bool IntersectsWith(ClipRect other) => Rectangle.IntersectsWith(other.Rectangle);

    private static Vector2 Clamp(Vector2 vector, Vector2 min, Vector2 max)
    {
        return new Vector2(Math.Max(min.X, Math.Min(max.X, vector.X)),
                           Math.Max(min.Y, Math.Min(max.Y, vector.Y)));
    }
}
