using System.IO.Compression;
using System.Reflection;
using Dalamud.Interface.Windowing;
using DalamudHost;
using Xunit;

namespace RentaRia.Tests;

/// <summary>The start-up, login, logout, unload and /brarerex jobs, run through the host program's own class.</summary>
public class PluginCommandTests
{
    [Fact]
    public void StartUpAndLoginFillTheMeterAndUnloadKeepsTheFightInHistory()
    {
        var host = TestHost.Start();
        host.Execute(":wait 6");
        var frame = host.Execute(":frame");

        Assert.Contains("Ifrit - The Bowl of Embers | 00:20 | Connected", frame);
        Assert.Contains("Aria Tide", frame);
        Assert.Contains("Kai Storm", frame);
        Assert.Contains("Mira Solis", frame);

        var quit = host.Execute(":quit");
        Assert.Contains("Disconnecting from IINACT (IPC)", quit);
        Assert.Contains("RentaRia disposed", quit);
        using var history = new GZipStream(File.OpenRead(Path.Combine(host.ConfigDirectory, "encounter_history.json")), CompressionMode.Decompress);
        Assert.Contains("\"Ifrit\"", new StreamReader(history).ReadToEnd());
    }

    [Fact]
    public void LogoutClosesTheMeterAndDisconnects()
    {
        using var host = TestHost.Start(c => c.RenderMode = RenderMode.Native);
        host.Execute(":wait 1");
        Assert.Contains("== RentaRiaDps", host.Execute(":native"));

        var logout = host.Execute(":logout");
        Assert.Contains("Disconnecting from IINACT (IPC)", logout);
        Assert.Equal("", host.Execute(":native"));
        host.Execute(":wait 1.5");
        Assert.DoesNotContain("== RentaRia", host.Execute(":frame"));
    }

    [Fact]
    public void TheBareCommandHidesAndShowsTheMeter()
    {
        using var host = TestHost.Start(c => c.StartHidden = false);
        Assert.Contains("Job | Name | DPS", host.Execute(":frame"));

        host.Execute("/brarerex");
        host.Execute(":wait 1.5");   // the once-a-second reopen must not undo it
        Assert.DoesNotContain("Job | Name | DPS", host.Execute(":frame"));

        host.Execute("/brarerex");
        Assert.Contains("Job | Name | DPS", host.Execute(":frame"));
    }

    [Fact]
    public void ConfigAndTheInstallerButtonsOpenTheirWindows()
    {
        using var host = TestHost.Start(c => c.StartHidden = false);
        Assert.DoesNotContain("== RentaRia Settings", host.Execute(":frame"));
        host.Execute("/brarerex config");
        Assert.Contains("== RentaRia Settings", host.Execute(":frame"));

        using var other = TestHost.Start(c => c.StartHidden = false);
        other.Execute(":openconfig");
        Assert.Contains("== RentaRia Settings", other.Execute(":frame"));

        // The installer's open button reopens a closed main window at once.
        var mainWindow = (Window)typeof(Plugin).GetProperty("MainWindow", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(other.Plugin)!;
        mainWindow.IsOpen = false;
        other.Execute(":openmain");
        Assert.True(mainWindow.IsOpen);

        // ...and brings back a meter that /brarerex hid.
        other.Execute("/brarerex");
        other.Execute(":openmain");
        Assert.Contains("Job | Name | DPS", other.Execute(":frame"));
    }

    [Fact]
    public void ConnectAndDisconnectSwitchTheLink()
    {
        using var host = TestHost.Start(c => c.StartHidden = false);
        Assert.Contains("| Connected", host.Execute(":frame"));

        Assert.Contains("Manually disconnected from IINACT", host.Execute("/brarerex disconnect"));
        Assert.Contains("| Disconnected", host.Execute(":frame"));

        Assert.Contains("Connected to IINACT via IPC", host.Execute("/brarerex connect"));
        Assert.Contains("| Connected", host.Execute(":frame"));
    }

    [Fact]
    public void EnableDisableAndToggleChooseTheTables()
    {
        using var host = TestHost.Start(c => { c.StartHidden = false; c.ShowDamageTakenTable = false; });

        host.Execute("/brarerex disable dps");
        host.Execute("/brarerex enable dt");
        var frame = host.Execute(":frame");
        Assert.DoesNotContain("Job | Name | DPS", frame);
        Assert.Contains("Job | Name | HPS", frame);
        Assert.Contains("Job | Name | DTPS", frame);
        Assert.False(TestHost.Config(host).ShowDpsTable);

        Assert.Contains("[chat] Usage: /brarerex disable dps|hps|dt", host.Execute("/brarerex disable"));

        host.Execute("/brarerex toggle");
        frame = host.Execute(":frame");
        Assert.DoesNotContain("Job | Name", frame);
        Assert.Equal(["hps", "dt"], TestHost.Config(host).MeterToggleMemory);

        host.Execute("/brarerex toggle");
        frame = host.Execute(":frame");
        Assert.Contains("Job | Name | HPS", frame);
        Assert.Contains("Job | Name | DTPS", frame);
        Assert.DoesNotContain("Job | Name | DPS", frame);
    }

    [Fact]
    public void HelpAndAnUnknownWordListTheCommandsInChat()
    {
        using var host = TestHost.Start();
        var help = host.Execute("/brarerex help");
        Assert.Contains("[chat] Commands:", help);
        Assert.Contains("[chat] /brarerex toggle →", help);

        var unknown = host.Execute("/brarerex frobnicate");
        Assert.Contains("[chat] Unknown subcommand \"frobnicate\".", unknown);
        Assert.Contains("[chat] /brarerex help → Show this list", unknown);
    }

    [Fact]
    public void StatsTestAndExamStatsLogTheCharactersStats()
    {
        using var host = TestHost.Start(args: ["--stats", "90,2500,1500,2000"]);
        host.Execute(":wait 1.1");
        var stats = host.Execute("/brarerex statstest");
        // Level 90: sub 400, div 1900.
        Assert.Contains("Level=90 RawCrit=2500 RawDh=1500 RawDet=2000", stats);
        Assert.Contains("CritRate=27.1% DhRate=31.8% CritMultiplier=1.621", stats);

        host.Execute(":examine Kai Storm");
        var exam = host.Execute("/brarerex examstats");
        Assert.Contains("Kai Storm", exam);
        Assert.Contains("CRIT 2500 DH 1500 DET 2000", exam);
    }

    [Fact]
    public void NativeTestSwitchesTheRenderMode()
    {
        using var host = TestHost.Start(c => c.StartHidden = false);
        host.Execute("/brarerex nativetest");
        host.Execute(":wait 0.2");
        Assert.Contains("== RentaRiaDps", host.Execute(":native"));
        Assert.DoesNotContain("Job | Name | DPS", host.Execute(":frame"));

        host.Execute("/brarerex nativetest");
        host.Execute(":wait 0.2");
        Assert.Equal("", host.Execute(":native"));
        Assert.Contains("Job | Name | DPS", host.Execute(":frame"));
    }

    [Fact]
    public void PartyListTestWritesProbeLabels()
    {
        using var host = TestHost.Start();
        host.Execute("/brarerex pltest");
        host.Execute(":wait 0.2");
        Assert.Contains("Kai Storm", host.Execute(":native"));

        host.Execute("/brarerex pltest");
        host.Execute(":wait 0.2");
        Assert.Equal("", host.Execute(":native"));
    }

    [Fact]
    public void EscapeTestLogsTheWindowsAndWatchRepeatsIt()
    {
        using var host = TestHost.Start(c => c.RenderMode = RenderMode.Native);
        host.Execute(":addon SystemMenu on");
        host.Execute(":wait 0.2");
        var esc = host.Execute("/brarerex esctest");
        Assert.Contains("[ESC] game system menu addon 'SystemMenu' open=True", esc);
        Assert.Contains("'RentaRia' open=True", esc);
        Assert.Contains("[ESC] ===== end of escape diagnostic =====", esc);

        Assert.Contains("escape dump is now ON", host.Execute("/brarerex esctest watch"));
        Assert.Contains("[ESC] RenderMode=Native", host.Execute(":wait 1.1"));
        Assert.Contains("escape dump is now OFF", host.Execute("/brarerex esctest watch"));
    }
}
