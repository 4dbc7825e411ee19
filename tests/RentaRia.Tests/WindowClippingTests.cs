using System.Numerics;
using FFXIVClientStructs;
using RentaRia.Helpers;
using Xunit;

namespace RentaRia.Tests;

public class WindowClippingTests
{
    [Fact]
    public void HideModeSkipsWhatAGameWindowOverlapsAndFullModeDrawsAroundIt()
    {
        // The host's game windows sit at 0,0 with 400x300.
        var config = new Configuration { WindowClippingEnabled = true, WindowClippingMode = "Hide" };
        var helper = new ClipRectsHelper(config, null!);
        int Draws(Vector2 pos)
        {
            var count = 0;
            DrawHelper.DrawInWindow("test", pos, new Vector2(50, 20), helper, config, _ => count++);
            return count;
        }

        GameState.Current.OpenAddon("_TestHud"); // HUD parts are no windows
        try
        {
            Assert.Equal(1, Draws(new Vector2(100, 100)));

            GameState.Current.OpenAddon("Inventory");
            Assert.Equal(0, Draws(new Vector2(100, 100)));
            Assert.Equal(1, Draws(new Vector2(1000, 600)));

            // Below and right of the window; the empty strips above and left are skipped.
            config.WindowClippingMode = "Full";
            Assert.Equal(2, Draws(new Vector2(100, 100)));
        }
        finally
        {
            GameState.Current.CloseAddon("Inventory");
            GameState.Current.CloseAddon("_TestHud");
        }
    }
}
