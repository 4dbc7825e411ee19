using DalamudHost;
using Xunit;

namespace RentaRia.Tests;

public class BreakdownAndSettingsTests
{
    // At speed 5 the session's fight is over and saved after about 5.5 s. The pre-combat buffer of
    // ability lines merges 2 s of wall time after combat starts, so a faster replay loses the breakdown.
    private const string AfterFight = ":wait 6";

    private static string Window(string frame, string name)
    {
        var start = frame.IndexOf("== " + name + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, frame);
        var end = frame.IndexOf("\n== ", start + 3, StringComparison.Ordinal);
        return end < 0 ? frame[start..] : frame[start..end];
    }

    [Fact]
    public void ARowClickShowsYourAbilitiesTargetsAndTimeline()
    {
        using var host = TestHost.Start();
        host.Execute(AfterFight);
        host.Execute(":click Aria Tide");
        var breakdown = Window(host.Execute(":frame"), "Ability Breakdown");

        // Named as the meter names the player.
        Assert.Contains("Aria Tide (WAR) - Damage - Ifrit (00:20)", breakdown);
        Assert.Contains("Ability | Total | Share | Uses | Hits N/C/D/CD | Crit % | DH % | Min | Max | Avg", breakdown);
        // Three crit direct hits: both rates count them.
        Assert.Contains("Fell Cleave | 210,543 | 48.4% | 3 | 0/0/0/3 | 100.0% | 100.0% | 69,880 | 70,540 | 70,181 | [Hide]", breakdown);
        Assert.Contains("Maim | 33,770 | 7.8% | 2 | 1/1/0/0 | 50.0% | 0.0% | 16,750 | 17,020 | 16,885 | [Hide]", breakdown);
        Assert.Contains("Target | Total | Share | Hits\nIfrit | 434,803 | 100.0% | 16", breakdown);
        Assert.Contains("Time | Ability | Amount | Hits | Crits | Direct hits", breakdown);
        Assert.Contains("| Primal Rend | 59,100 | 1 | 1 | 1", breakdown);

        host.Execute(":click Maim");
        var detail = Window(host.Execute(":frame"), "Ability Breakdown");
        Assert.Contains("Maim | Hits | Share | Total | Min | Max | Avg\nNormal | 1 | 50.0% | 17,020 | 17,020 | 17,020 | 17,020\n"
                        + "Critical | 1 | 50.0% | 16,750 | 16,750 | 16,750 | 16,750", detail);
    }

    [Fact]
    public void AHiddenAbilityLeavesEveryTableUntilTheSettingsRemoveIt()
    {
        using var host = TestHost.Start();
        var config = TestHost.Config(host);
        host.Execute(AfterFight);
        host.Execute(":click Aria Tide");
        // The first hide button is the biggest ability's, Fell Cleave.
        Assert.Contains("Blacklisted Fell Cleave", host.Execute(":click Hide"));
        var hidden = host.Execute(":frame");
        Assert.DoesNotContain("Fell Cleave", Window(hidden, "Ability Breakdown"));
        Assert.Contains("Ifrit | 224,260 | 100.0% | 13", hidden);
        Assert.Contains("| 224K", Window(hidden, "RentaRia"));
        Assert.Equal("YOU", Assert.Single(config.BlacklistedAbilities).AddedFromCombatant);

        host.Execute("/brarerex config");
        host.Execute(":click Blacklist");
        Assert.Contains("Fell Cleave (DDD), hidden from YOU", host.Execute(":frame"));
        host.Execute(":click Remove Fell Cleave");
        var shown = host.Execute(":frame");
        Assert.Contains("Fell Cleave | 210,543 | 48.4%", Window(shown, "Ability Breakdown"));
        Assert.Contains("| 435K", Window(shown, "RentaRia"));
        Assert.Contains("No hidden abilities.", shown);
    }

    [Fact]
    public void SwitchingToWebSocketReconnectsAndTheFightArrivesOverIt()
    {
        using var host = TestHost.Start();
        var config = TestHost.Config(host);
        host.Execute("/brarerex config");
        Assert.Contains("IINACT IPC: available", host.Execute(":frame"));
        var log = host.Execute(":set \"Connection mode\" websocket");
        Assert.Contains("Reconnecting to IINACT to apply settings changes", log);
        Assert.Contains($"Connecting to IINACT at ws://127.0.0.1:{config.WebSocketPort}/ws", log);
        Assert.Contains("\"ConnectionMode\": \"websocket\"", File.ReadAllText(Path.Combine(host.ConfigDirectory, "RentaRia.json")));

        host.Execute(AfterFight);
        Assert.Contains("Ifrit - The Bowl of Embers | 00:20 | Connected", host.Execute(":frame"));
    }

    [Fact]
    public void AColumnAddedOrRemovedInTheSettingsShowsInTheMeter()
    {
        using var host = TestHost.Start();
        var config = TestHost.Config(host);
        host.Execute("/brarerex config");
        host.Execute(":click Columns");
        host.Execute(":set \"Add DPS column\" Swing");
        Assert.Equal("{hits}", config.DpsColumns![^1].Template);
        Assert.Contains("Job | Name | DPS | D% | Damage | C.Hit | Deaths | Swing", host.Execute(":frame"));

        host.Execute(":click Remove C.Hit");
        Assert.Contains("Job | Name | DPS | D% | Damage | Deaths | Swing", host.Execute(":frame"));
        host.Execute(":click Reset DPS columns");
        Assert.Contains("Job | Name | DPS | D% | Damage | C.Hit | Deaths\n", host.Execute(":frame"));
    }
}
