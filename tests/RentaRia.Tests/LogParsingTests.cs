using Dalamud.Plugin.Services;
using RentaRia.Utilities;
using Xunit;

namespace RentaRia.Tests;

public class LogParsingTests
{
    private readonly Configuration _config = new();
    private readonly NamingHelper _naming;

    public LogParsingTests()
    {
        _naming = new NamingHelper(new TestLog(), _config) { CachedPlayerName = "Aria Tide" };
    }

    [Fact]
    public void NamingHelperMapsTheLocalPlayerToYouAndLeavesOtherNamesAndKeys()
    {
        Assert.Equal("YOU", _naming.GetCombatantKey("Aria Tide"));
        Assert.Equal("YOU", _naming.GetCombatantKey("YOU"));
        Assert.Equal("Kai Storm", _naming.GetCombatantKey("Kai Storm"));
        Assert.Equal("", _naming.GetCombatantKey(null));
        Assert.Equal("", _naming.GetCombatantKey(""));

        _naming.CachedPlayerName = null;   // logged out: no name maps to "YOU"
        Assert.Equal("Aria Tide", _naming.GetCombatantKey("Aria Tide"));
    }

    private sealed class TestLog : IPluginLog
    {
        public void Info(string messageTemplate, params object[] values) { }
        public void Info(Exception? exception, string messageTemplate, params object[] values) { }
        public void Warning(string messageTemplate, params object[] values) { }
        public void Warning(Exception? exception, string messageTemplate, params object[] values) { }
        public void Error(string messageTemplate, params object[] values) { }
        public void Error(Exception? exception, string messageTemplate, params object[] values) { }
        public void Debug(string messageTemplate, params object[] values) { }
        public void Debug(Exception? exception, string messageTemplate, params object[] values) { }
        public void Verbose(string messageTemplate, params object[] values) { }
    }
}
