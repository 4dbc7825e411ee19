/*
 * Runs a draw callback on the current window's draw list, optionally keeping it out of an area
 * found by ClipRectsHelper. With clipping off, or with no clip area, it draws once. Mode "Hide"
 * skips drawing, "Full" draws once per inverted rectangle under that rectangle's clip, and any
 * other mode string draws once unclipped.
 */
using System;
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace RentaRia.Helpers;

public static class DrawHelper
{
    public static void DrawInWindow(
        string name,
        Vector2 pos,
        Vector2 size,
        ClipRectsHelper clipRectsHelper,
        Configuration config,
        Action<ImDrawListPtr> drawAction)
    {
        if (!config.WindowClippingEnabled)
        {
            drawAction.Invoke(ImGui.GetWindowDrawList());
            return;
        }

        var clipRect = clipRectsHelper.GetClipRectForArea(pos, size);
        if (!clipRect.HasValue)
        {
            drawAction.Invoke(ImGui.GetWindowDrawList());
            return;
        }

        var mode = config.WindowClippingMode;
        if (mode == "Hide")
        {
            // Don't draw
            return;
        }
        if (mode == "Full")
        {
            var invertedClipRects = ClipRectsHelper.GetInvertedClipRects(clipRect.Value);
            var drawList = ImGui.GetWindowDrawList();

            for (var i = 0; i < invertedClipRects.Length; i++)
            {
                // Rectangles with zero or negative width or height are skipped. Each push is
                // popped after the callback, so the clip stack ends where it began.
                if (invertedClipRects[i].Max.X <= invertedClipRects[i].Min.X || invertedClipRects[i].Max.Y <= invertedClipRects[i].Min.Y)
                    continue;

                drawList.PushClipRect(invertedClipRects[i].Min, invertedClipRects[i].Max, true);
                drawAction.Invoke(drawList);
                drawList.PopClipRect();
            }
        }
        else
        {
            // Fallback: just draw
            drawAction.Invoke(ImGui.GetWindowDrawList());
        }
    }
}
