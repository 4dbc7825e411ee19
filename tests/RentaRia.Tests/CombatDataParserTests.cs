using Newtonsoft.Json.Linq;
using RentaRia.Models;
using RentaRia.Services.NetworkLog;
using Xunit;

namespace RentaRia.Tests;

public class CombatDataParserTests
{
    [Fact]
    public void CombatantFieldsOfACombatDataMessageLandOnTheCombatant()
    {
        var encounter = new Encounter { DurationSeconds = 20 };
        var combatant = new Combatant();
        new CombatDataParser(encounter).ParseCombatant(combatant, JObject.Parse("""
            {"name":"Lvl 100 Mira Solis","Job":"Ast","encdps":"5790.50","damage":"115810","damage%":"13%",
             "crithit%":"31%","DirectHitPct":"20%","maxhit":"Malefic IV-9100","healed":"94300","maxheal":"Benefic II-28300","overHeal":"3590",
             "damageShield":"16800","healed%":"100%","deaths":"1","damagetaken":"20100","hits":"12"}
            """));

        Assert.Equal("Mira Solis", combatant.Name);
        Assert.Equal("AST", combatant.Job);
        Assert.Equal(5790.50, combatant.EncDps);
        Assert.Equal(115810, combatant.MergedDamage);
        Assert.Equal(13, combatant.DamagePct);
        Assert.Equal(31, combatant.CritHitPct);
        Assert.Equal(9100, combatant.MaxHit);
        Assert.Equal("Malefic IV", combatant.MaxHitName);
        Assert.Equal(1, combatant.Deaths);
        Assert.Equal((28300, "Benefic II"), (combatant.MaxHeal, combatant.MaxHealName));
        // Overheal is part of "healed"; HPS and merged healing leave it out, effective healing leaves shields out too.
        Assert.Equal(90710, combatant.MergedHealed);
        Assert.Equal(90710 / 20.0, combatant.EncHps);
        Assert.Equal(90710 - 16800, combatant.EffHealed);
    }

    [Fact]
    public void OverhealFallsBackToItsPercentageWhenTheAmountIsMissing()
    {
        var combatant = new Combatant();
        new CombatDataParser(new Encounter()).ParseCombatant(combatant,
            JObject.Parse("""{"name":"Mira Solis","healed":"1000","OverHealPct":"25%"}"""));

        Assert.Equal(250, combatant.OverHeal);
        Assert.Equal(0, combatant.EncHps);
    }
}
