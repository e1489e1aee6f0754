/*
 * Runs the host with the Revival plugin removed to test settlement residents from the NPC plugin
 * alone, then calls the lifecycle and population rules directly. The host scripts set the restored
 * key, place a Prime location, kill residents and move the player. Together these show when
 * residents appear, are withheld or are replaced.
 */
using System.Linq;
using WelroNor.PrimeSwampNPCs;
using Xunit;

namespace Tests;

/// <summary>
/// N3 from the host with only the NPC plugin installed, and the rules settlement populations rest on.
/// </summary>
public class SettlementTests
{
    /// <summary>
    /// RespawnSeconds is set to 300, so the 320-second waits below pass the respawn delay.
    /// </summary>
    private static HostRun NpcOnly(bool enabled = true) => new HostRun().Without("002_WelroNorPrimeSwampRevival")
        .Set("com.prime.swampnpcs", "Spawning", "EnableSettlements", enabled ? "true" : "false").Set("com.prime.swampnpcs", "Spawning", "RespawnSeconds", "300");

    [Fact]
    public void LocationGetsResidentsAndADeadOneIsReplacedOutOfSight()
    {
        // After the commoner dies, the player goes to (700, 700) before the long wait, so the
        // replacement happens while nobody is near. It is found on the way back.
        var output = NpcOnly().Run("setkey prime_swamp_restored", "location PrimeSwampHut8", "wait 2", "find Prime", "hit PrimeCommoner 1000", "goto 700 700", "wait 320", "goto 2 2", "wait 2", "find PrimeCommoner");
        Assert.Contains("SETTLEMENT_INITIALIZED PrimeSwampHut8|0|0 residents=3/3", output);
        // Only the find before the kill is counted, and two of its three residents are farmers.
        Assert.Equal(2, HostRun.Count(HostRun.Between(output, "> find Prime", "> hit"), "FOUND PrimeFarmer"));
        Assert.Contains("DEATH", output);
        Assert.Contains("SETTLEMENT_RESIDENT replaced PrimeSwampHut8|0|0 slot=2 PrimeCommoner", output);
        Assert.Contains("FOUND PrimeCommoner", HostRun.Between(output, "> find PrimeCommoner"));
    }

    [Theory]
    [InlineData(false, "setkey prime_swamp_restored")]
    [InlineData(true, "listkeys")]
    public void NoResidentsUnlessRestoredAndEnabled(bool enabled, string key)
    {
        // Each case lacks one condition: settlements disabled with the key set, or enabled without
        // it.
        var output = NpcOnly(enabled).Run(key, "location PrimeSwampHut8", "wait 2", "find Prime");
        Assert.DoesNotContain("SETTLEMENT_RESIDENT", output);
        Assert.Contains("found 0", output);
    }

    [Fact]
    public void PlayerBaseWithholdsResidents()
    {
        var output = NpcOnly().Run("setkey prime_swamp_restored", "spawn piece_workbench", "location PrimeSwampHut8", "wait 2", "find Prime");
        Assert.Contains("SETTLEMENT_WITHHELD PrimeSwampHut8|0|0", output);
        Assert.DoesNotContain("SETTLEMENT_RESIDENT created", output);
    }

    [Fact]
    public void ReplacementsWaitForPlayersToLeaveAndShareThePassBudget()
    {
        // With one new resident per pass, two farmers die while the player stays through the
        // 320-second wait. Both are reported missing and none is replaced. After the player
        // leaves, each 10-second wait replaces exactly one.
        var output = NpcOnly().Set("com.prime.swampnpcs", "Spawning", "MaximumNewResidentsPerPass", "1")
            .Run("setkey prime_swamp_restored", "location PrimeSwampHut8", "wait 2", "hit PrimeFarmer 1000", "wait 1", "hit PrimeFarmer 1000", "wait 320", "goto 700 700", "wait 10", "wait 10");
        // Splitting on the echo gives the text before the first 10-second wait, the text between
        // the two, and the text after the second.
        var parts = output.Split("> wait 10");
        Assert.Equal(2, HostRun.Count(parts[0], "SETTLEMENT_RESIDENT missing"));
        Assert.Equal(0, HostRun.Count(parts[0], "SETTLEMENT_RESIDENT replaced"));
        Assert.Equal(1, HostRun.Count(parts[1], "SETTLEMENT_RESIDENT replaced"));
        Assert.Equal(1, HostRun.Count(parts[2], "SETTLEMENT_RESIDENT replaced"));
    }

    [Fact]
    public void LifecycleDecidesEachSlot()
    {
        // A true first value keeps the resident. With the second value false, only the row with
        // the fifth, seventh and eighth values cleared and the ninth set gets Initial.
        Assert.Equal(ResidentAction.Keep, ResidentLifecycle.Decide(true, true, 0, 10, 3, 3, 1, true, false));
        Assert.Equal(ResidentAction.Wait, ResidentLifecycle.Decide(false, false, 0, 10, 3, 3, 1, true, true));
        Assert.Equal(ResidentAction.Initial, ResidentLifecycle.Decide(false, false, 0, 10, 0, 3, 0, false, true));
        Assert.Equal(ResidentAction.Wait, ResidentLifecycle.Decide(false, false, 0, 10, 0, 3, 1, true, false));
        // With the second value true, replacement needs a third value of 5 under a fourth of 10; 0
        // or 11 waits. It also needs a nonzero seventh value and a true eighth.
        Assert.Equal(ResidentAction.Wait, ResidentLifecycle.Decide(false, true, 0, 10, 0, 3, 1, true, false));
        Assert.Equal(ResidentAction.Wait, ResidentLifecycle.Decide(false, true, 11, 10, 0, 3, 1, true, false));
        Assert.Equal(ResidentAction.Wait, ResidentLifecycle.Decide(false, true, 5, 10, 0, 3, 1, false, false));
        Assert.Equal(ResidentAction.Wait, ResidentLifecycle.Decide(false, true, 5, 10, 0, 3, 0, true, false));
        Assert.Equal(ResidentAction.Replacement, ResidentLifecycle.Decide(false, true, 5, 10, 0, 3, 1, true, false));
    }

    [Fact]
    public void DueTimesAndStoredPlans()
    {
        // Due times are in .NET ticks, 10,000,000 per second. With a zero first value, the farmer
        // is due 600 s after 10 and the sculptor 900 s after. A nonzero first value, 5, is
        // returned as it stands.
        Assert.Equal(10 + 600L * 10000000L, PopulationPolicy.MissingDue(0, 10, 600f, 700f, "PrimeFarmer"));
        Assert.Equal(10 + 900L * 10000000L, PopulationPolicy.MissingDue(0, 10, 600f, 700f, "PrimeSculptor"));
        Assert.Equal(5L, PopulationPolicy.MissingDue(5, 10, 600f, 700f, "PrimeFarmer"));
        var rule = new SettlementRule { Location = "PrimeSwampBogWitch1", MinPopulation = 2, MaxPopulation = 3, Residents = new[] { new ResidentRule { Prefab = "PrimeWitch" }, new ResidentRule { Prefab = "PrimeDruid", Max = 2 } } };
        // For every seed from 1 to 49, the plan must begin with one witch and then one druid and
        // pass ValidPlan. random goes by ref, so Plan advances it.
        for (uint seed = 1; seed < 50; seed++)
        {
            uint random = seed; var plan = PopulationPolicy.Plan(rule, ref random);
            Assert.Equal(new[] { "PrimeWitch", "PrimeDruid" }, plan.Take(2));
            Assert.True(PopulationPolicy.ValidPlan(rule, plan));
        }
        // A second witch and a profession outside the rule are both refused.
        Assert.False(PopulationPolicy.ValidPlan(rule, new[] { "PrimeWitch", "PrimeWitch" }));
        Assert.False(PopulationPolicy.ValidPlan(rule, new[] { "PrimeWitch", "PrimeFarmer" }));
    }
}
