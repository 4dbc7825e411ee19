using DalamudHost;
using Xunit;

namespace RentaRia.Tests;

public class NativeMeterTests
{
    /// <summary>A fresh install (native render mode) that logs in and replays the sample fight in about a second.</summary>
    private static Host Start(Action<Configuration>? configure = null)
    {
        var host = new Host("--config-dir", Directory.CreateTempSubdirectory("rr-native").FullName,
            "--session", TestHost.Session, "--speed", "25", "--logged-out");
        configure?.Invoke(TestHost.Config(host));
        host.Execute(":login");
        host.Execute(":wait 2");
        return host;
    }

    /// <summary>The `:native` lines of one window.</summary>
    private static List<string> Window(string native, string name) =>
        native.Split('\n', StringSplitOptions.RemoveEmptyEntries).SkipWhile(l => l != "== " + name).Skip(1)
            .TakeWhile(l => !l.StartsWith("== ")).ToList();

    [Fact]
    public void DpsWindowShowsTheFightWithTheHealingTableAndANameClickOpensTheBreakdown()
    {
        using var host = Start();

        var dps = Window(host.Execute(":native"), "RentaRiaDps");
        Assert.Contains(dps, l => l.StartsWith("Ifrit"));
        foreach (var name in new[] { "Aria Tide", "Mira Solis", "Kai Storm" })
            Assert.Contains(dps, l => l.StartsWith(name + " | "));
        Assert.Contains(dps, l => l.Contains("HPS"));

        host.Execute(":nativeclick Kai Storm");
        Assert.Contains("== Ability Breakdown", host.Execute(":frame"));
    }

    [Fact]
    public void AWindowTheGameClosesComesBack()
    {
        using var host = Start();
        host.Execute(":addon RentaRiaDps off");
        Assert.DoesNotContain("== RentaRiaDps", host.Execute(":native"));

        host.Execute(":wait 2");
        Assert.Contains(Window(host.Execute(":native"), "RentaRiaDps"), l => l.StartsWith("Aria Tide | "));
    }

    [Fact]
    public void DetachedHealingTableGetsItsOwnWindow()
    {
        using var host = Start(c => c.HpsDetached = true);

        var native = host.Execute(":native");
        Assert.DoesNotContain(Window(native, "RentaRiaDps"), l => l.Contains("HPS"));
        var hps = Window(native, "RentaRiaHps");
        Assert.Contains(hps, l => l.Contains("HPS"));
        Assert.Contains(hps, l => l.StartsWith("Mira Solis | "));
    }

    [Fact]
    public void RepeatedRenderFailuresFallBackToImGui()
    {
        using var host = Start();
        var config = TestHost.Config(host);

        config.IconSet = null!; // the icon directory cannot be built
        var log = host.Execute(":wait 1");

        Assert.Contains("Repeated native renderer failures", log);
        Assert.Equal(RenderMode.ImGui, config.RenderMode);
        Assert.DoesNotContain("== RentaRiaDps", host.Execute(":native"));
    }

    [Fact]
    public void PartyListLabelsShowTheTemplateAndFollowItsChanges()
    {
        using var host = Start(c =>
        {
            c.PartyListMeterEnabled = true;
            c.PartyListMeterTemplate = "{encdps}";
        });
        var config = TestHost.Config(host);

        var labels = Window(host.Execute(":native"), "_PartyList");
        Assert.Equal(3, labels.Count);
        Assert.All(labels, l => Assert.Matches(@"^[\d.,]+K?$", l));

        config.PartyListMeterTemplate = "{encdps} dps";
        host.Execute(":wait 1");
        Assert.All(Window(host.Execute(":native"), "_PartyList"), l => Assert.EndsWith(" dps", l));

        config.PartyListMeterOnlyInCombat = true;
        host.Execute(":combat off");
        host.Execute(":wait 1");
        Assert.Empty(Window(host.Execute(":native"), "_PartyList"));
    }

    [Fact]
    public void PartyListProbeLabelsEachSlot()
    {
        using var host = Start();

        host.Execute("/brarerex pltest");
        host.Execute(":wait 0.2");
        var labels = Window(host.Execute(":native"), "_PartyList");
        Assert.Equal(3, labels.Count);
        Assert.Contains(labels, l => l.Contains("Mira Solis"));

        host.Execute("/brarerex pltest");
        host.Execute(":wait 0.2");
        Assert.Empty(Window(host.Execute(":native"), "_PartyList"));
    }
}
