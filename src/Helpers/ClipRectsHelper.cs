using System;
using System.Collections.Generic;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace RentaRia.Helpers;

/// <summary>
/// The screen rectangles of the visible game windows, for window clipping: the meter hides or clips the
/// parts that overlap one of them.
/// </summary>
public class ClipRectsHelper : IDisposable
{
    // Visible game addons that are not windows: full-screen layers, chat, tooltips and menus. HUD parts
    // ("_PartyList", "_ActionBar", ...) are skipped by their leading underscore.
    private static readonly HashSet<string> IgnoredAddons = new(StringComparer.Ordinal)
    {
        "NamePlate", "ChatLog", "ChatLogPanel_0", "ChatLogPanel_1", "ChatLogPanel_2", "ChatLogPanel_3",
        "Tooltip", "ActionDetail", "ItemDetail", "ContextMenu", "ScreenLog", "FadeMiddle", "FadeBack",
        "NowLoading", "ScreenFrameSystem",
    };

    private readonly Configuration _config;
    private readonly IPluginLog _log;

    public ClipRectsHelper(Configuration config, IPluginLog log)
    {
        _config = config;
        _log = log;
    }

    /// <summary>The rectangle of a visible game window that overlaps the area, or null when none does.</summary>
    public ClipRect? GetClipRectForArea(Vector2 pos, Vector2 size)
    {
        var area = new ClipRect(pos, pos + size);
        foreach (var rect in GetGameWindowRects())
        {
            if (rect.IntersectsWith(area))
                return rect;
        }
        return null;
    }

    /// <summary>The four rectangles of the screen around <paramref name="clipRect"/> (above, below, left, right).</summary>
    public static ClipRect[] GetInvertedClipRects(ClipRect clipRect)
    {
        var screen = ImGui.GetMainViewport().Size;
        return new[]
        {
            new ClipRect(Vector2.Zero, new Vector2(screen.X, clipRect.Min.Y)),
            new ClipRect(new Vector2(0, clipRect.Max.Y), screen),
            new ClipRect(new Vector2(0, clipRect.Min.Y), new Vector2(clipRect.Min.X, clipRect.Max.Y)),
            new ClipRect(new Vector2(clipRect.Max.X, clipRect.Min.Y), new Vector2(screen.X, clipRect.Max.Y)),
        };
    }

    private unsafe List<ClipRect> GetGameWindowRects()
    {
        var rects = new List<ClipRect>();
        try
        {
            var manager = RaptureAtkUnitManager.Instance();
            if (manager == null)
                return rects;

            var list = &manager->AtkUnitManager.AllLoadedUnitsList;
            for (var i = 0; i < list->Count; i++)
            {
                var addon = list->Entries[i].Value;
                if (addon == null || !addon->IsVisible || addon->RootNode == null)
                    continue;
                var name = addon->NameString;
                if (name.Length == 0 || name[0] == '_' || IgnoredAddons.Contains(name))
                    continue;

                var min = new Vector2(addon->X, addon->Y);
                var size = new Vector2(addon->RootNode->Width, addon->RootNode->Height) * addon->Scale;
                if (size.X > 0 && size.Y > 0)
                    rects.Add(new ClipRect(min, min + size));
            }
        }
        catch (Exception ex)
        {
            if (_config.DebugMode)
                _log.Warning(ex, "[ClipRects] Reading the game windows failed");
        }
        return rects;
    }

    public void Dispose()
    {
    }
}
