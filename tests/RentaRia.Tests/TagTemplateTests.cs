using RentaRia.Models;
using RentaRia.Tags;
using Xunit;

namespace RentaRia.Tests;

public class TagTemplateTests
{
    private sealed class FixedValues : IMeterValueSource
    {
        public double Dps = 12345.67, RDps;
        public double GetLiveDps(Combatant combatant, bool useMerged) => Dps;
        public double GetLiveHps(Combatant combatant, bool useMerged) => 2500.25;
        public double GetLiveRDps(Combatant combatant) => RDps;
        public double ComputeLiveDtps(Combatant combatant) => 950.4;
        public double GetLiveNDps(Combatant combatant) => 0;
        public UtilityCounter GetUtilityCounter(Combatant combatant) => null!;
        public string FormatCombatantName(string rawName) => rawName == "YOU" ? "Aria Tide" : rawName;
    }

    private static string Resolve(string template, IMeterValueSource source, Configuration config, out TagRunList runs)
    {
        var combatant = new Combatant { Name = "YOU", Job = "WAR", MergedDamage = 1_234_567, MergedDamagePct = 48.26, MaxHit = 70540, Deaths = 2 };
        var ctx = new TagContext(source, combatant, config);
        return TagTemplateCache.Get(template).Resolve(in ctx, out runs);
    }

    [Fact]
    public void TagsResolveWithUnitsAndDecimalsPerKind()
    {
        var config = new Configuration { DpsDecimalPlaces = 1, DamageDecimalPlaces = 2, PercentDecimalPlaces = 1, AutoUnitConversion = true };

        Assert.Equal("Aria Tide: 12.3K dps, 1.23M dmg, 48.3%, max 71K, 2 deaths, dtps 950.4",
            Resolve("{name}: {encdps} dps, {mergedDamage} dmg, {damagePct}, max {maxhit}, {deaths} deaths, dtps {dtps}",
                new FixedValues(), config, out _));
        Assert.Equal("12,345.67|12,346|1234567", Resolve("{encdps:n2}|{encdps:n0}|{mergedDamage:raw}", new FixedValues(), config, out _));

        config.AutoUnitConversion = false;
        Assert.Equal("12,345.7 1,234,567.00", Resolve("{encdps} {mergedDamage}", new FixedValues(), config, out _));
    }

    [Fact]
    public void AnUnknownTagStaysAsText()
    {
        Assert.Equal("{nosuchtag} WAR", Resolve("{nosuchtag} {job}", new FixedValues(), new Configuration(), out _));
    }

    [Fact]
    public void RaidDpsDeltaIsColouredBySign()
    {
        var config = new Configuration { DpsDecimalPlaces = 0, AutoUnitConversion = false, CalculateRaidDpsMetrics = true };

        var text = Resolve("rDPS {rdpsD}", new FixedValues { Dps = 10000, RDps = 11500 }, config, out var runs);
        Assert.Equal("rDPS 1,500", text);
        Assert.Equal(2, runs.Count);
        Assert.Equal(("1,500", TagColors.Positive), (runs.Runs![1].Text, runs.Runs[1].Color));

        Resolve("rDPS {rdpsD}", new FixedValues { Dps = 10000, RDps = 9000 }, config, out runs);
        Assert.Equal(("1,000", TagColors.Negative), (runs.Runs![1].Text, runs.Runs[1].Color));

        config.CalculateRaidDpsMetrics = false;
        Assert.Equal("rDPS ", Resolve("rDPS {rdpsD}", new FixedValues { Dps = 10000, RDps = 11500 }, config, out _));
    }
}
