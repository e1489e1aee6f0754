/*
 * The generation tests run a new or pre-existing world through the host and read its log for zone,
 * location, blueprint, well-water, environment and spawn-table markers. They compare the log
 * before and after restoration, and measure distances from positions printed in FOUND or planning
 * lines. The direct tests call the generation rules through their public policies, and reach the
 * tower-clearing postfix, the table merge and the spacing index through reflection on the revival
 * assembly. Log slices use the activation and restoration markers as boundaries, so a marker
 * printed too early or too late moves text into the wrong slice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using WelroNor.PrimeSwampRevival;
using Xunit;

namespace Tests;

/// <summary>
/// R5 (fresh swamp generation), R6 (vanilla swamp until restored) and R7 (location spacing) from the host,
/// and the rules they rest on: zone gating, slot replacement both ways, blueprint verification, well digging
/// and tower clearing limits, table merges and the spacing index.
/// </summary>
public class GenerationTests
{
    // World "R5", created before the mods were installed, has a vanilla SwampWell1 at (213.4, -892.3) and a
    // StoneTowerRuins04 at (-719.3, 201.7). New world "R7" plans a PrimeSwampHut4 at (211.7, 145.4) and another
    // at (444.1, -13.2).
    private static IEnumerable<(string Name, Vector3 At)> Positions(string text, string pattern) =>
        Regex.Matches(text, pattern + @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)").Select(m => (m.Groups[1].Value,
            new Vector3(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), 0f, float.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture))));

    [Fact]
    public void RestoredSwampWaitsThenGeneratesPrimeLocationsWithWaterAndResidents()
    {
        // The world predates the mods. Killing Bonemass restores the swamp, and the run then waits
        // at the old well before stepping onto its exact centre.
        var output = HostRun.OldWorld().RunWorld("R5", HostRun.KillBonemass.Concat(new[] { "goto 213 -892", "wait 30", "goto 213.13 -892.16", "find Prime", "goto -719 202", "find SwampTree1" }).ToArray());
        // Between arriving at the well and activation reporting ready, no new zone may be
        // generated.
        var waiting = HostRun.Between(output, "> goto 213 -892", "ACTIVATION_COMPLETE ready=True");
        Assert.DoesNotContain("NEW_ZONE_BEGIN", waiting);
        Assert.Contains("NEW_ZONE_BEGIN zone=(3, -14) restored=True", output);
        Assert.Contains("NEW_ZONE_LOCATION zone=(3, -14) SwampWell1 -> PrimeSwampWell1", output);
        Assert.Contains("BLUEPRINT_END PrimeSwampWell1 factoryVerified=True", output);
        // The water is dug to a target of 29.65, with a core radius of 1 fading out to 1.5, and at
        // least one vertex must have been changed.
        Assert.Matches(@"WELL_WATER initial-generation center=\(213\.\d\d, [\d.]+, -892\.\d\d\) outerRadius=1\.5 coreRadius=1 target=29\.65 vertices=[1-9]", output);
        // The pit is dug around the well's centre, so the ground there lies at the water target.
        Assert.Matches(@"POS \(213\.13, 29\.6\d, -892\.16\)", output);
        Assert.Contains("SETTLEMENT_INITIALIZED PrimeSwampWell1|3|-14", output);
        Assert.Contains("FOUND PrimeSwimmer", HostRun.Between(output, "> find Prime", "> goto -719"));
        // The tower keeps a clearing of 6 m instead of its exterior radius of 14 m.
        Assert.Contains("BLUEPRINT_END PrimeSwampTower1 factoryVerified=True minimum=13", output);
        var tower = new Vector3(-719.34f, 0f, 201.67f);
        var trees = Positions(HostRun.Between(output, "> find SwampTree1"), "FOUND (SwampTree1) ").Select(t => Vector3.Distance(t.At, tower)).ToList();
        // Trees within the 14 m exterior radius prove the clearing was narrowed, while none within
        // 6 m proves it still applies.
        Assert.Contains(trees, d => d < 14f);
        Assert.DoesNotContain(trees, d => d < 6f);
    }

    [Fact]
    public void SwampStaysVanillaUntilRestored()
    {
        // Ambient state is sampled twice, once before Bonemass is killed and once 30 seconds
        // after. The second goto leads into a zone that is generated only after restoration.
        var output = new HostRun().RunWorld("R7", new[] { "wait 5", "prime_revival_ambient", "goto 212 145", "goto 2 2" }.Concat(HostRun.KillBonemass)
            .Concat(new[] { "wait 30", "prime_revival_ambient", "goto 444 -13" }).ToArray());
        // Everything before the commit marker counts as the vanilla swamp, and everything after it
        // counts as the restored one.
        var before = output.Substring(0, output.IndexOf("RESTORATION_COMMITTED"));
        var after = HostRun.Between(output, "RESTORATION_COMMITTED");
        Assert.Contains("SPAWN_TABLE_PREPARED lists=1 configured=5", before);
        Assert.Contains("NEW_ZONE_BEGIN zone=(3, 2) restored=False", before);
        // Before restoration a planned Prime hut is swapped back to a vanilla hut.
        Assert.Contains("NEW_ZONE_LOCATION zone=(3, 2) PrimeSwampHut4 -> SwampHut1", before);
        Assert.Contains("ENVIRONMENT SwampRain biome=Swamp", before);
        Assert.DoesNotContain("uses custom biome data", before);
        Assert.DoesNotContain("textures on SwampTree1", before);
        Assert.DoesNotContain("key=prime_swamp_restored", before);
        Assert.Contains("ENVIRONMENT_REFRESH restored=True swamp=meadows/night:PrimeSwampClear", after);
        Assert.Contains("replaced 1 textures on SwampTree1", after);
        Assert.Contains("Seagal/SwampBirds cap=3 key=prime_swamp_restored", after);
        Assert.Contains("Swamp uses custom biome data", after);
        // Only after restoration is the Prime hut built, verified and given a minimum of 5.
        Assert.Contains("BLUEPRINT_END PrimeSwampHut4 factoryVerified=True minimum=5", after);
        Assert.Contains("ENVIRONMENT PrimeSwampClear biome=Swamp", after);
    }

    [Fact]
    public void NewWorldPlansSameNamedLocationsApartThroughTheIndex()
    {
        var output = new HostRun().RunWorld("R7", "prime_revival_audit");
        Assert.Contains("ALLOC_BEGIN name=PrimeSwampHut1 quantity=3", output);
        // Planning Hut4 must query the spacing index and run distance tests at least once each,
        // and must finish without an error.
        Assert.Matches(@"ALLOC_END name=PrimeSwampHut4 slices=\d+ .* spacingQueries=[1-9]\d* identityTests=\d+ distanceTests=[1-9]\d* error=none", output);
        var planned = Positions(HostRun.Between(output, "> prime_revival_audit"), @"(PrimeSwamp\w+) placed=False position=").ToList();
        Assert.True(planned.Count(p => p.Name == "PrimeSwampHut4") >= 2);
        // Every planned pair sharing a name, and every pair of huts even with different names,
        // must be at least 96 apart.
        foreach (var a in planned)
            foreach (var b in planned.Where(b => b != a && (b.Name == a.Name || b.Name.StartsWith("PrimeSwampHut") && a.Name.StartsWith("PrimeSwampHut"))))
                Assert.True(Vector3.Distance(a.At, b.At) >= 96f, a.Name + " " + a.At + " and " + b.Name + " " + b.At);
    }

    [Fact]
    public void ATamedAnimalProtectsItsSlotAndAWildOneDoesNot()
    {
        // A boar is spawned at the first hut and a seagal at the second site before the restoring
        // wait. The first site's zone is then replaced while the second's is skipped as protected.
        var output = HostRun.OldWorld().RunWorld("R5", HostRun.KillBonemass.Concat(new[] { "goto 463 63", "spawn Boar", "goto 243 273", "spawn Seagal", "wait 30", "goto 463 63" }).ToArray());
        Assert.Contains("NEW_ZONE_LOCATION zone=(4, 4) SwampHut4 -> PrimeSwampHut4", output);
        Assert.Contains("NEW_ZONE_LOCATION_SKIPPED protected persistent content zone=(7, 1)", output);
    }

    [Fact]
    public void UnverifiedBlueprintGetsNoSettlement()
    {
        // One extra object line added to the well's blueprint is enough to make verification fail.
        var output = HostRun.OldWorld().Edit("ExpandWorldData/plugins/Data/blueprints.txt", text => text.Replace("[PrimeSwampWell1] terrain=4", "[PrimeSwampWell1] terrain=4\nPrimeWellCover 0 0 0 0"))
            .RunWorld("R5", HostRun.KillBonemass.Concat(new[] { "goto 213 -892", "wait 30", "find Prime" }).ToArray());
        Assert.Contains("BLUEPRINT_VERIFY_FAILED PrimeSwampWell1", output);
        // A failed blueprint stops the settlement and its swimmer entirely, not just the
        // mismatched object.
        Assert.DoesNotContain("SETTLEMENT_INITIALIZED", output);
        Assert.DoesNotContain("FOUND PrimeSwimmer", output);
    }

    [Fact]
    public void SwampZonesWaitOnlyBetweenRestorationAndReadyContent()
    {
        // A zone waits only when the first flag is on, the second off and the third on; turning
        // the third flag off lets generation go ahead.
        Assert.True(ActivationPolicy.GenerateZone(false, false, true));
        Assert.False(ActivationPolicy.GenerateZone(true, false, true));
        Assert.True(ActivationPolicy.GenerateZone(true, true, true));
        Assert.True(ActivationPolicy.GenerateZone(true, false, false));
        // Future generation needs the first flag off and both others on.
        Assert.True(FuturePolicy.Generate(false, true, true));
        Assert.False(FuturePolicy.Generate(false, false, true));
        Assert.False(FuturePolicy.Generate(false, true, false));
        Assert.False(FuturePolicy.Generate(true, true, true));
    }

    [Fact]
    public void SlotsSwapBothWays()
    {
        // Several vanilla names can map to one Prime location, as the grave and the runestone both
        // do. A null value means the vanilla location is kept as it is.
        var restored = new Dictionary<string, string> {
            ["SwampHut3"] = "PrimeSwampHut3", ["SwampHut"] = "PrimeSwampHut1", ["SwampRuin2"] = "PrimeSwampRuin2", ["SwampRuin1"] = "PrimeSwampRuin1",
            ["SwampWell1"] = "PrimeSwampWell1", ["StoneTowerRuins04"] = "PrimeSwampTower1", ["Grave1"] = "PrimeSwampSquare1", ["Runestone_Swamp"] = "PrimeSwampSquare1",
            ["Crypt2"] = null, ["Bonemass"] = null };
        foreach (var pair in restored) Assert.Equal(pair.Value, RevivalPolicy.Replacement(pair.Key));
        var vanilla = new Dictionary<string, string> {
            ["PrimeSwampHut8"] = "SwampHut", ["PrimeSwampRuin2"] = "SwampRuin", ["PrimeSwampWell1"] = "SwampWell", ["PrimeSwampTower1"] = "StoneTower",
            ["PrimeSwampSquare1"] = "Runestone", ["PrimeSwampBogWitch1"] = null, ["PrimeSwampCastle1"] = null, ["PrimeSwampWell2"] = null };
        // The reverse map returns the vanilla name prefix, and the Prime locations with no vanilla
        // counterpart return null.
        foreach (var pair in vanilla) Assert.Equal(pair.Value, FuturePolicy.VanillaPrefix(pair.Key));
    }

    [Fact]
    public void WellDiggingAndTowerClearingLimits()
    {
        // A height of 35.5 over 30 is still reachable, 36 is not, and NaN never is.
        Assert.True(LocationTerrainPolicy.Reachable(35.5f, 30f));
        Assert.False(LocationTerrainPolicy.Reachable(36f, 30f));
        Assert.False(LocationTerrainPolicy.Reachable(float.NaN, 30f));
        // The weight is 1 inside radius 1, falls to .5 at 1.25 and reaches 0 at 1.5. These are the
        // core and outer radii in the well-water log line.
        Assert.Equal(1f, LocationTerrainPolicy.Weight(1f));
        Assert.Equal(0.5f, LocationTerrainPolicy.Weight(1.25f), 3);
        Assert.Equal(0f, LocationTerrainPolicy.Weight(1.5f));
        // The target must lie below the ground (31.5 over 31 fails), and 36 is too high.
        Assert.True(LocationTerrainPolicy.Allowed(31f, 29.65f, 31f));
        Assert.False(LocationTerrainPolicy.Allowed(31f, 31.5f, 31f));
        Assert.False(LocationTerrainPolicy.Allowed(36f, 29.65f, 36f));
        Assert.False(LocationTerrainPolicy.Allowed(31f, 29.65f, 38f));
        // Only a clear area centred on the tower (horizontally within 0.1 m) is narrowed, to at most 6 m.
        var tower = new Vector3(10f, 30f, 10f);
        // The first area sits 0.05 m from the tower horizontally and 2 m above it. The second is
        // already smaller than 6, and the third lies 1 m off-centre.
        var areas = new List<ZoneSystem.ClearArea> { new(tower + new Vector3(0.05f, 2f, 0f), 14f), new(tower, 4f), new(tower + new Vector3(1f, 0f, 0f), 14f) };
        var postfix = typeof(PrimeSwampRevivalPlugin).Assembly.GetType("WelroNor.PrimeSwampRevival.TowerVegetationClearing").GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
        // With no tower position the postfix changes nothing.
        postfix.Invoke(null, new object[] { null, areas });
        Assert.Equal(14f, areas[0].m_radius);
        postfix.Invoke(null, new object[] { (Vector3?)tower, areas });
        // Only the centred 14 m area is narrowed to 6. The 4 m area keeps its smaller radius, and
        // the off-centre one is left alone.
        Assert.Equal(new[] { 6f, 4f, 14f }, areas.Select(a => a.m_radius));
    }

    [Fact]
    public void SwampEntriesComeFromTheGameUntilRestored()
    {
        ZoneSystem.ZoneVegetation Entry(string name, Heightmap.Biome biome) => new() { m_name = name, m_biome = biome };
        var configured = new List<ZoneSystem.ZoneVegetation> { Entry("trees", Heightmap.Biome.Swamp), Entry("bushes", Heightmap.Biome.Swamp | Heightmap.Biome.Meadows) };
        var defaults = new List<ZoneSystem.ZoneVegetation> { Entry("vanilla trees", Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest), Entry("grass", Heightmap.Biome.Meadows) };
        // Merge is private and generic, so it is reflected and closed over the vegetation type;
        // "m_biome" names the biome field it edits.
        var merge = typeof(PrimeSwampRevivalPlugin).Assembly.GetType("WelroNor.PrimeSwampRevival.Integration").GetMethod("Merge", BindingFlags.NonPublic | BindingFlags.Static)
            .MakeGenericMethod(typeof(ZoneSystem.ZoneVegetation));
        var merged = (List<ZoneSystem.ZoneVegetation>)merge.Invoke(null, new object[] { configured, defaults, "m_biome" });
        // Configured entries lose their Swamp bit, and the swamp-only trees drop out entirely.
        // Default entries come back restricted to Swamp, and the meadows-only grass is not added.
        Assert.Equal(new[] { "bushes:Meadows", "vanilla trees:Swamp" }, merged.Select(e => e.m_name + ":" + e.m_biome));
        // The inputs keep their original biomes, so the merge changes copies and not the lists it
        // was given.
        Assert.Equal(Heightmap.Biome.Swamp | Heightmap.Biome.Meadows, configured[1].m_biome);
        Assert.Equal(Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, defaults[0].m_biome);
    }

    [Fact]
    public void SpacingIndexStaysEqualToAFreshFilter()
    {
        var index = new MatchingBuckets<string>(new[] { "hut:a", "hut:b", "well:a" }, (entry, group) => entry.EndsWith(":" + group) || entry.StartsWith(group + ":"));
        // The first lookup of a group tests all 3 entries once and then caches the result.
        Assert.Equal(new[] { "hut:a", "hut:b" }, index.Get("hut"));
        Assert.Equal(3, index.MatchCalls);
        // Repeated lookups return the same cached list and add no match calls.
        Assert.Same(index.Get("hut"), index.Get("hut"));
        Assert.Equal(3, index.MatchCalls);
        // Null and the empty group share one bucket, which costs 3 more calls the first time (6 in
        // all).
        Assert.Same(index.Get(null), index.Get(""));
        // An added entry is tested against each of the 2 cached groups, which costs 2 calls and
        // updates them in place.
        index.Add("hut:c");
        Assert.Equal(new[] { "hut:a", "hut:b", "hut:c" }, index.Get("hut"));
        Assert.Equal(new[] { "hut:a", "well:a" }, index.Get("a"));
        // 3 for "hut" and 3 for the empty group, then 2 for the add and 4 for the new group "a",
        // give 12.
        Assert.Equal(6 + 2 + 4, index.MatchCalls);
    }
}
