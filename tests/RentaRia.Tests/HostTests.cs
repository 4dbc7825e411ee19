using DalamudHost;
using Xunit;

namespace RentaRia.Tests;

/// <summary>The start as the user runs it: the program over stdin, and the plugin config kept between starts.</summary>
public class HostTests
{
    private static Configuration Config(Host host) => ((Plugin)host.Plugin!).Configuration;

    [Fact]
    public void TheConfigThePluginSavesIsWhatTheNextStartLoads()
    {
        var dir = Directory.CreateTempSubdirectory("rentaria-host").FullName;
        using (var first = new Host("--config-dir", dir, "--logged-out"))
        {
            Assert.Equal(RenderMode.Native, Config(first).RenderMode);   // no saved config: fresh-install defaults
            first.Execute("/brarerex disable dps");
        }

        using var second = new Host("--config-dir", dir, "--logged-out");
        Assert.False(Config(second).ShowDpsTable);
        Assert.Equal(RenderMode.Native, Config(second).RenderMode);
    }

    [Fact]
    public void TheProgramRunsTypedLinesAndUnloadsThePluginAtTheEndOfInput()
    {
        var dir = Directory.CreateTempSubdirectory("rentaria-host").FullName;
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader("/brarerex help\n/nosuch\n"));
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(["--config-dir", dir, "--logged-out"]));
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        var text = output.ToString();
        Assert.Contains("RentaRia initialized", text);
        Assert.Contains("[chat] /brarerex config", text);
        Assert.Contains("[host] unknown command: /nosuch", text);
        Assert.Contains("RentaRia disposed", text);
    }
}
