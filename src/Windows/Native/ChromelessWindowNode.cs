using System.Numerics;
using KamiToolKit.Nodes;

namespace RentaRia.Windows.Native;

/// <summary>
/// A WindowNode with the entire default window scaffolding stripped out: every textured piece
/// (backdrop, border, image, header) is hidden and zero-scaled, and the title-bar buttons are off.
/// </summary>
internal sealed class ChromelessWindowNode : WindowNode
{
    public ChromelessWindowNode()
    {
        BackgroundTextureNode.IsVisible = false;
        BackgroundTextureNode.Scale = Vector2.Zero;

        BorderTextureNode.IsVisible = false;
        BorderTextureNode.Scale = Vector2.Zero;

        BackgroundImageNode.IsVisible = false;
        BackgroundImageNode.Scale = Vector2.Zero;

        HeaderContainerNode.IsVisible = false;

        ShowCloseButton = false;
        ShowConfigButton = false;
        ShowHelpButton = false;
    }
}
