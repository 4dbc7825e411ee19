using DalamudHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RentaRia.Services.Blacklist;
using Xunit;

namespace RentaRia.Tests;

public class MainWindowTests
{
    // At speed 5 the session's fight is over (and saved to history) after about 5 s; its log lines are all parsed.
    private const string AfterFight = ":wait 5.5";

    private static void Change(Host host, Action<Configuration> change)
    {
        change(TestHost.Config(host));
        ((Plugin)host.Plugin!).SaveConfiguration();
    }

    [Fact]
    public void TheMeterShowsTheLiveFightAndItsTablesFollowTheCommands()
    {
        using var host = TestHost.Start();
        host.Execute(":wait 2.5");
        var during = host.Execute(":frame");
        Assert.Contains("== RentaRia", during);
        Assert.Contains("Aria Tide", during);
        Assert.Contains("Kai Storm", during);

        host.Execute(AfterFight);
        var after = host.Execute(":frame");
        Assert.Contains("Ifrit - The Bowl of Embers | 00:20 | Connected", after);
        Assert.Contains("Job | Name | DPS | D% | Damage | C.Hit | Deaths", after);
        // "YOU" is shown by name; DPS, damage share, damage, crit rate and deaths of the fight, best first.
        Assert.Contains("| Aria Tide | 21.7K | 50.5% | 435K | 31.0% | 0", after);
        Assert.Contains("| Kai Storm | 15.5K | 36.0% | 310K | 7.0% | 1", after);
        Assert.True(after.IndexOf("| Aria Tide", StringComparison.Ordinal) < after.IndexOf("| Kai Storm", StringComparison.Ordinal));
        Assert.True(after.IndexOf("| Kai Storm", StringComparison.Ordinal) < after.IndexOf("| Mira Solis", StringComparison.Ordinal));
        Assert.Contains("Job | Name | HPS | H% | Healed | OV.H% | Deaths", after);
        Assert.DoesNotContain("DTPS", after);

        host.Execute("/brarerex disable hps");
        host.Execute("/brarerex enable dt");
        var tables = host.Execute(":frame");
        Assert.DoesNotContain("| HPS |", tables);
        Assert.Contains("Job | Name | DTPS | Dmg Taken | Deaths", tables);
        // Two damage-taken rows by default, the most damage taken first.
        var kai = tables.IndexOf("| Kai Storm | 5.7K | 113K | 1", StringComparison.Ordinal);
        Assert.True(kai >= 0 && kai < tables.IndexOf("| Aria Tide | 3.9K | 78K | 0", StringComparison.Ordinal));
    }

    [Fact]
    public void StartHiddenToggleAndAutoHideHideTheMeter()
    {
        using var host = TestHost.Start(c =>
        {
            c.StartHidden = true;
            c.AutoHide = true;
            c.AutoHideTime = 1;
        });
        Assert.DoesNotContain("== RentaRia", host.Execute(":frame"));

        host.Execute(":wait 2.5");
        Assert.Contains("== RentaRia", host.Execute(":frame"));
        host.Execute("/brarerex");
        Assert.DoesNotContain("== RentaRia", host.Execute(":frame"));
        host.Execute("/brarerex");
        Assert.Contains("== RentaRia", host.Execute(":frame"));

        // Combat ends at 5.1 s; one second later the meter hides itself.
        host.Execute(":wait 4.5");
        Assert.DoesNotContain("== RentaRia", host.Execute(":frame"));
        host.Execute("/brarerex");
        Assert.Contains("== RentaRia", host.Execute(":frame"));
    }

    [Fact]
    public void APickedHistoryEntryReplacesTheLiveFight()
    {
        var dir = Directory.CreateTempSubdirectory("rentaria-main").FullName;
        using (var first = TestHost.Start(c => c.ShowHistory = true, dir))
            first.Execute(AfterFight);

        // A new start with no fight: the saved fight can be picked, and "Live" returns to the (empty) live data.
        using var host = TestHost.Start(c => c.ShowHistory = true, dir, session: "");
        var live = host.Execute(":frame");
        Assert.Contains("History: Live", live);
        Assert.DoesNotContain("Aria Tide", live);

        host.Execute(":set History Ifrit (00:20)");
        var picked = host.Execute(":frame");
        Assert.Contains("History: Ifrit (00:20)", picked);
        Assert.Contains("Ifrit - The Bowl of Embers | 00:20", picked);
        Assert.Contains("| Aria Tide | 21.7K | 50.5% | 435K", picked);

        host.Execute(":set History Live");
        Assert.DoesNotContain("Aria Tide", host.Execute(":frame"));
    }

    [Fact]
    public void EachFightIsSavedOnceAndAZoneVisitBetweenTwoFightsSplitsTheOverall()
    {
        // The sample's CombatData twice (the second fight a second longer) in The Bowl of Embers, a visit to The
        // Navel between them (01 lines), then a CombatData from The Navel out of combat.
        var fight = File.ReadLines(TestHost.Session).Select(JObject.Parse).Where(l => (string?)l["msg"]!["type"] == "CombatData").ToList();
        var lines = fight.Select(l => l.DeepClone()).ToList();
        foreach (var (t, zone) in new[] { (25.0, "CE|The Navel"), (25.2, "CA|The Bowl of Embers") })
            lines.Add(JObject.FromObject(new { t, inCombat = false, msg = new { type = "LogLine", rawLine = $"01|2025-06-01T20:00:22.0000000+00:00|{zone}|0" } }));
        foreach (var l in fight.Select(l => l.DeepClone()))
        {
            l["t"] = (double)l["t"]! + 29;
            if ((double)l["t"]! >= 49)
                l["msg"]!["Encounter"]!["duration"] = "00:21";
            lines.Add(l);
        }
        var navel = lines[^1].DeepClone();
        navel["t"] = 54.0;
        navel["msg"]!["Encounter"]!["CurrentZoneName"] = "The Navel";
        lines.Add(navel);
        var session = Path.Combine(Directory.CreateTempSubdirectory("rentaria-main").FullName, "zones.jsonl");
        File.WriteAllLines(session, lines.Select(l => l.ToString(Formatting.None)));

        foreach (var separate in new[] { false, true })
        {
            using var host = TestHost.Start(c => { c.ShowHistory = true; c.SeparateOverallPerZoneVisit = separate; }, session: session);
            host.Execute(":wait 11.5");
            Assert.Equal(2, host.Transcript.Split("Added to history: Ifrit (The Bowl of Embers)").Length - 1);
            // Both fights share one Overall entry unless the zone visit split them.
            host.Execute(":set History Overall Data - The Bowl of Embers (2)");
            Assert.Contains(separate ? "History: Live" : "History: Overall Data - The Bowl of Embers (2)", host.Execute(":frame"));
        }
    }

    [Fact]
    public void AFightWhoseTitleArrivesAfterCombatIsSavedWithIt()
    {
        // The sample ends combat titled "Encounter"; the one update after it carries the title, then nothing comes.
        var session = Path.Combine(Directory.CreateTempSubdirectory("rentaria-main").FullName, "title.jsonl");
        File.WriteAllLines(session, File.ReadLines(TestHost.Session).Where(l => (double)JObject.Parse(l)["t"]! <= 23));
        using var host = TestHost.Start(session: session);
        host.Execute(AfterFight);
        Assert.Contains("Added to history: Ifrit (The Bowl of Embers)", host.Transcript);
    }

    [Fact]
    public void ADeathsCellOpensTheDeathRecapAndARowTheBreakdown()
    {
        using var host = TestHost.Start();
        host.Execute(AfterFight);

        host.Execute(":click 1"); // Kai Storm's deaths cell
        var recap = host.Execute(":frame");
        Assert.Contains("== Death Recap", recap);
        Assert.Contains("Kai Storm - 1 death (Ifrit)", recap);
        Assert.Contains("] Killed by Ifrit - ", recap);
        Assert.Contains("Time | Source | Ability | Amount | HP", recap);

        Assert.Equal("", host.Execute(":click Mira Solis"));
        Assert.Contains("== Ability Breakdown\nMira Solis (AST)", host.Execute(":frame"));
    }

    [Fact]
    public void RowsFollowSortFiltersRowCapBlacklistAndMergePets()
    {
        var session = Path.Combine(Directory.CreateTempSubdirectory("rentaria-main").FullName, "pets.jsonl");
        static string Combatant(string name, string job, long damage) =>
            $"\"{name}\":{{\"name\":\"{name}\",\"Job\":\"{job}\",\"encdps\":\"{damage / 10}\",\"damage\":\"{damage}\",\"deaths\":\"0\"}}";
        File.WriteAllLines(session, new[]
        {
            "{\"t\":0,\"inCombat\":true,\"msg\":{\"type\":\"CombatData\",\"Encounter\":{\"title\":\"Dummy\",\"duration\":\"00:10\",\"DURATION\":\"10\"," +
            "\"damage\":\"26000\",\"CurrentZoneName\":\"Somewhere\"},\"Combatant\":{" + string.Join(",",
                Combatant("YOU", "War", 10000), Combatant("Mira Solis", "Ast", 3000), Combatant("Eos (Mira Solis)", "", 5000),
                Combatant("Kai Storm", "Blm", 7000), Combatant("Helper", "", 1000)) + "},\"isActive\":\"true\"}}",
        });

        using var host = TestHost.Start(c =>
        {
            c.DpsColumns = new() { Configuration.CreateLegacyColumnDef("name"), Configuration.CreateLegacyColumnDef("mergedDamage") };
            c.DpsSortColumn = "mergedDamage";
            c.ShowHpsTable = false;
        }, session: session);
        host.Execute(":wait 0.5");

        // The pet's damage counts in its owner's row; the job-less helper is filtered out.
        var frame = host.Execute(":frame");
        Assert.Contains("Aria Tide | 10K", frame);
        Assert.Contains("Mira Solis | 8K", frame);
        Assert.DoesNotContain("Eos", frame);
        Assert.DoesNotContain("Helper", frame);
        Assert.True(frame.IndexOf("Mira Solis", StringComparison.Ordinal) < frame.IndexOf("Kai Storm", StringComparison.Ordinal));

        Change(host, c =>
        {
            c.SortAscending = true;
            c.MaxDpsRows = 2;
        });
        frame = host.Execute(":frame");
        Assert.True(frame.IndexOf("Kai Storm", StringComparison.Ordinal) < frame.IndexOf("Mira Solis", StringComparison.Ordinal));
        Assert.DoesNotContain("Aria Tide", frame);

        Change(host, c =>
        {
            c.SortAscending = false;
            c.MaxDpsRows = 4;
            c.DpsShowHealers = false;
            c.FilterUnknowns = false;
        });
        frame = host.Execute(":frame");
        Assert.DoesNotContain("Mira Solis", frame);
        Assert.Contains("Helper | 1K", frame);
        Assert.Contains("Kai Storm | 7K", frame);
    }

    [Fact]
    public void ABlacklistedAbilityLeavesTheRows()
    {
        using var host = TestHost.Start(c =>
        {
            c.BlacklistedAbilities.Add(new BlacklistedAbilityEntry { AbilityId = "DDD", AbilityName = "Fell Cleave" });
            c.BlacklistedAbilities.Add(new BlacklistedAbilityEntry { AbilityId = "E1A", AbilityName = "Benefic II" });
        });
        host.Execute(AfterFight);
        // Fell Cleave's 210,543 damage is gone from the player's row.
        var frame = host.Execute(":frame");
        Assert.Contains("| Aria Tide | 11.2K | 34.5% | 224K |", frame);
        // Healing shares and HPS still count shields: the only healer keeps 100%, and without Benefic II's 28,300
        // her 62,410 healing (16,800 of it shields) over 20 s is 3.1K HPS.
        Assert.Contains("| Mira Solis | 3.1K | 100.0% | 62K |", frame);
    }
}
