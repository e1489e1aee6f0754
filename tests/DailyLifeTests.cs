/*
 * Host-run tests check what players see of residents: steady looks with torches at night and
 * weapons in a fight, work animations in every settlement, and spoken lines drawn from the
 * profession's own pool. The looks come from APPEARANCE_STATE diagnostic lines and the movement
 * from FOUND positions taken before and after a long wait. The speech is read as "Name: text"
 * lines and checked against the loaded dialogue data. The direct tests reuse that same data to pin
 * the seeded look roll and its migration, the equipment and torch modes, the work-clock phases,
 * farm radius and shore rules, speech choice and spacing, and the exact test-world match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using WelroNor.PrimeSwampNPCs;
using Xunit;

namespace Tests;

/// <summary>
/// N5 (look and gear), N6 (civilian routines), N7 (dialogue) and N11 (world identity and test-world override) from
/// the host with only the NPC plugin installed, and the rules they rest on: the look roll and its migration,
/// equipment modes, the work clock and destinations, speech choice and spacing, the test-world match.
/// </summary>
public class DailyLifeTests
{
    private const string Npc = "com.prime.swampnpcs";
    /// <summary>
    /// Professions, appearance options and dialogue pools are loaded once from the plugin's Data
    /// folder, four directories above the test binaries, so the tests check against the same files
    /// the plugin ships.
    /// </summary>
    private static readonly NpcConfiguration Data = NpcConfigurationLoader.LoadDirectory(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "001_WelroNorPrimeSwampNPCs", "Data"));
    private static NpcDefinition Profession(string id) => Data.Professions.Professions.Single(p => p.Id == id);
    /// <summary>
    /// Each appearance line is reduced to profession, model, clothing, work tool and right-hand
    /// item, then sorted, so two snapshots compare equal whatever order the residents were logged
    /// in.
    /// </summary>
    private static string[] Looks(string text) => Regex.Matches(text, @"APPEARANCE_STATE (\S+ model=\S+ clothing=\S* work=\S*) right=(\S+)").Select(m => m.Groups[1].Value + " right=" + m.Groups[2].Value).OrderBy(s => s).ToArray();

    [Fact]
    public void ResidentsKeepTheirLookCarryATorchAtNightAndWeaponsInCombat()
    {
        // Going 800 units away and coming back unloads and reloads the residents, so the look is
        // compared across a reload. The 1000-second wait then moves the run into night, and a
        // patrol chance of 1 makes every resident take a torch.
        var output = HostRun.NpcSettlements().Set(Npc, "Appearance", "Diagnostics", "true").Set(Npc, "Torches", "PatrolChance", "1")
            .Run("setkey prime_swamp_restored", "location PrimeSwampHut8", "wait 2", "goto 800 800", "wait 5", "goto 2 2", "wait 2", "wait 1000", "hit PrimeCommoner 5", "wait 5");
        var first = Looks(HostRun.Between(output, "> wait 2", "> goto 800 800"));
        Assert.Equal(3, first.Length);
        Assert.Equal(first, Looks(HostRun.Between(output, "> goto 2 2", "> wait 1000")));
        var night = Looks(HostRun.Between(output, "> wait 1000", "> hit"));
        // The part of each daytime look before " right=" must reappear at night with only the
        // right hand changed to Torch.
        foreach (var look in first) Assert.Contains(look.Substring(0, look.IndexOf(" right=")) + " right=Torch", night);
        // In a fight the commoner's work tool stays Hammer, while its right hand switches to the
        // knife or the axe.
        Assert.Matches(@"APPEARANCE_STATE PrimeCommoner model=\S+ clothing=\S* work=Hammer right=(KnifeChitin|AxeIron)", HostRun.Between(output, "> hit"));
    }

    [Fact]
    public void CiviliansWalkAndPlayTheirWork()
    {
        // Each settlement is visited by going to a point offset from it, and the run then returns
        // to the centre. The two "find Prime" snapshots 300 seconds apart cover the residents of
        // every visited place, and Hut4 is visited last for the fishers.
        var output = HostRun.NpcSettlements().Run("setkey prime_swamp_restored", "location PrimeSwampHut8", "goto 60 2", "location PrimeSwampBogWitch1", "goto 2 60", "location PrimeSwampStatue1",
            "goto -60 2", "location PrimeSwampChurch1", "goto 2 -60", "location PrimeSwampTower1", "goto -50 -50", "location PrimeSwampWell1", "goto 2 2", "wait 1", "find Prime", "wait 300", "find Prime",
            "goto 281 182", "location PrimeSwampHut4", "wait 120");
        string before = HostRun.Between(output, "> find Prime", "> wait 300"), after = HostRun.Between(output, "> wait 300", "> goto 281 182");
        foreach (var id in new[] { "PrimeFarmer", "PrimeCommoner", "PrimeWitch", "PrimeDruid", "PrimePriest", "PrimeSculptor", "PrimeWarrior", "PrimeSwimmer" })
        {
            // The greedy match takes everything from the id's opening bracket to the last closing
            // bracket on the line, and the whole line is later compared as text.
            var moved = Regex.Matches(after, "FOUND " + id + @" \(.*\)").Select(m => m.Value).ToList();
            Assert.NotEmpty(moved);
            // No position seen after the wait may appear anywhere in the earlier snapshot, so
            // every resident of each profession must have moved.
            Assert.All(moved, position => Assert.DoesNotContain(position, before));
        }
        // A farmer may show either of two work animations, while each of the other professions has
        // exactly one expected trigger.
        Assert.Matches("ANIM Swamp Farmer (swing_hoe|scything)", after);
        foreach (var work in new[] { "Settler swing_hammer", "Bog Witch staff_fireball0", "Druid emote_point", "Priest staff_shield", "Sculptor swing_hammer", "Swamp Warden emote_point" })
            Assert.Contains("ANIM " + work, after);
        // Hut4 stands on the bank of a swamp pool: its fishers cast towards the water.
        Assert.Contains("ANIM Fisher fishingrod_throw", HostRun.Between(output, "> goto 281 182"));
    }

    [Fact]
    public void ResidentBesideThePlayerSpeaksLinesOfItsOwnPoolNeverTheSameTwice()
    {
        // The revival plugin is left out and every opportunity to speak is taken with a 5 to 10
        // second cooldown. The farmer's work radius of 3 keeps it beside the player for the
        // 300-second run.
        var output = new HostRun().Without("002_WelroNorPrimeSwampRevival").Set(Npc, "Dialogue", "OpportunityChance", "1").Set(Npc, "Dialogue", "CooldownMinimum", "5")
            .Set(Npc, "Dialogue", "CooldownMaximum", "10").Set(Npc, "FarmerActivity", "WorkRadius", "3").Run("spawn PrimeFarmer", "wait 300");
        // Multiline mode lets ^ and $ match each log line, and the trailing '\r' is trimmed so
        // lines compare the same under CRLF output.
        var said = Regex.Matches(output, "^Swamp Farmer: (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value.TrimEnd('\r')).ToList();
        var pool = Data.Dialogue.Pools.Single(p => p.Id == "PrimeFarmer").Lines;
        Assert.True(said.Count >= 3, output);
        // Bonemass is never killed in this run, so no AfterBonemass line may be spoken.
        Assert.All(said, text => Assert.Contains(pool, line => line.Text == text && line.Condition != "AfterBonemass"));
        // Only consecutive lines must differ; a line may come back later in the run.
        for (int i = 1; i < said.Count; i++) Assert.NotEqual(said[i - 1], said[i]);
    }

    [Fact]
    public void TestWorldOverrideCountsAsRestoredWithoutAKey()
    {
        // The UID is derived from the world name in the same way the host derives it, so the
        // configured UID matches the running world.
        long uid = GameHost.StableUID("TestWorld");
        var output = HostRun.NpcSettlements().Set(Npc, "Testing", "EnableRestoredSpawningOverride", "true").Set(Npc, "Testing", "WorldName", "TestWorld").Set(Npc, "Testing", "WorldUID", uid.ToString())
            .Run("location PrimeSwampHut8", "wait 2", "listkeys");
        Assert.Single(Regex.Matches(output, "NPC world identity: "));
        // The identity line reports the world name, its UID and that the temporary override is on.
        Assert.Contains("NPC world identity: name=TestWorld; UID=" + uid + "; temporary test override=True", output);
        // All three residents of the hut are set up even though the global key list below is
        // empty, which shows that the override alone counts as restored.
        Assert.Contains("SETTLEMENT_INITIALIZED PrimeSwampHut8|0|0 residents=3/3", output);
        Assert.Contains("Global keys (0)", output);
    }

    [Fact]
    public void LookRollIsStableAndMigrationKeepsTheIdentity()
    {
        var farmer = Profession("PrimeFarmer");
        // Both rolls start from one seed copied into a and b, so equal JSON proves the roll
        // depends only on its inputs.
        uint a = NpcProfessionPolicy.AppearanceSeed("PrimeFarmer", 1234u), b = a;
        var look = NpcPolicy.CreateAppearance(farmer, Data.Appearance, -1, ref a, .5f, .5f);
        Assert.Equal(JsonConvert.SerializeObject(look), JsonConvert.SerializeObject(NpcPolicy.CreateAppearance(farmer, Data.Appearance, -1, ref b, .5f, .5f)));
        // For the sculptor the seed does not change with the second argument, so every sculptor
        // gets the same look.
        Assert.Equal(NpcProfessionPolicy.AppearanceSeed("PrimeSculptor", 1u), NpcProfessionPolicy.AppearanceSeed("PrimeSculptor", 2u));
        // An older record with an outfit no longer offered keeps its person and gear; only the clothing is rebuilt.
        var saved = JsonConvert.DeserializeObject<AppearanceRecord>(JsonConvert.SerializeObject(look));
        // The outfit is swapped for one the data no longer offers, the record gets a beard, and
        // its protection list is cleared, so the migration has to rebuild the clothing.
        saved.Armor = new[] { "ArmorRetired" }; saved.Beard = "Beard1"; saved.ProtectionItems = null;
        uint c = NpcProfessionPolicy.AppearanceSeed("PrimeFarmer", 99u);
        // The new roll keeps the saved gender, which leaves the checks below to the fields the
        // migration itself copies.
        var migrated = NpcPolicy.CreateAppearance(farmer, Data.Appearance, saved.Gender, ref c, .5f, .5f);
        NpcClothingPolicy.Migrate(farmer, saved, migrated);
        Assert.Equal((saved.Gender, saved.Skin, saved.Hair, saved.Weapon, saved.Peace), (migrated.Gender, migrated.Skin, migrated.Hair, migrated.Weapon, migrated.Peace));
        // A beard is carried over only when the saved gender is 0, and is otherwise left empty.
        Assert.Equal(saved.Gender == 0 ? "Beard1" : "", migrated.Beard);
        // The retired outfit is not discarded but moves into the protection items, so its armour
        // still counts.
        Assert.Equal(saved.Armor, migrated.ProtectionItems);
        Assert.True(NpcOutfitPolicy.RecordCompatible(farmer, migrated));
        var kept = NpcPolicy.CreateAppearance(farmer, Data.Appearance, look.Gender, ref c, .5f, .5f);
        // Migrating a record whose outfit is still offered leaves that outfit in place.
        NpcClothingPolicy.Migrate(farmer, look, kept);
        Assert.Equal(look.Armor, kept.Armor);
    }

    [Fact]
    public void EquipmentModesFollowCombatFleeingAndNightTorches()
    {
        // Mode 0 is the default and mode 1 needs only the third flag. Mode 2 needs the first and
        // third flags, and the second flag drops back to 0 even when both are set.
        Assert.Equal(0, NpcBehaviorPolicy.Equipment(false, false, false));
        Assert.Equal(1, NpcBehaviorPolicy.Equipment(false, false, true));
        Assert.Equal(2, NpcBehaviorPolicy.Equipment(true, false, true));
        Assert.Equal(0, NpcBehaviorPolicy.Equipment(true, true, true));
        // Seed 7 at a chance of 1 lights a torch only when the third flag is on, the fourth is off
        // and the fifth is on; a chance of 0 never lights.
        Assert.True(NpcPolicy.Torch(7u, 1f, true, false, true));
        Assert.False(NpcPolicy.Torch(7u, 1f, false, false, true));
        Assert.False(NpcPolicy.Torch(7u, 1f, true, true, true));
        Assert.False(NpcPolicy.Torch(7u, 1f, true, false, false));
        Assert.False(NpcPolicy.Torch(7u, 0f, true, false, true));
        // Over seeds 1 to 1000 at a chance of .4, about 400 should light, and 330 to 470 allows
        // for spread in the seeded roll.
        int lit = Enumerable.Range(1, 1000).Count(i => NpcPolicy.Torch((uint)i, .4f, true, false, true));
        Assert.InRange(lit, 330, 470);
    }

    [Fact]
    public void WorkClockDestinationsAndShore()
    {
        var clock = new FarmerClock();
        // An idle clock starts by seeking a destination.
        clock.Advance(1f, false, false, 0f, 0f, false); Assert.Equal(FarmerPhase.Seeking, clock.Phase);
        // A 5-second walk is interrupted after 2 seconds by the arrival flag with a pause of 3,
        // which leaves the clock pausing with 3 remaining.
        clock.BeginWalk(5f); clock.Advance(2f, false, true, 3f, 0f, false); Assert.Equal((FarmerPhase.Pausing, 3f), (clock.Phase, clock.Remaining));
        // When the pause's 3 seconds run out and work is allowed, the clock switches to working
        // for the 4 seconds supplied.
        clock.Advance(3f, false, false, 0f, 4f, true); Assert.Equal((FarmerPhase.Working, 4f), (clock.Phase, clock.Remaining));
        clock.Advance(4f, false, false, 0f, 0f, false); Assert.Equal(FarmerPhase.Seeking, clock.Phase);
        // A 2-second walk advanced by 3 seconds runs out and goes back to seeking without passing
        // through a pause.
        clock.BeginWalk(2f); clock.Advance(3f, false, false, 0f, 0f, false); Assert.Equal(FarmerPhase.Seeking, clock.Phase);
        // The second argument interrupts a walk even with no time elapsed, and the next advance
        // resumes seeking.
        clock.BeginWalk(9f); clock.Advance(0f, true, false, 0f, 0f, false); Assert.Equal(FarmerPhase.Interrupted, clock.Phase);
        clock.Advance(1f, false, false, 0f, 0f, false); Assert.Equal(FarmerPhase.Seeking, clock.Phase);
        // The first value is kept below the second: 30 against 20 gives 19, while 12 against 14
        // stays 12.
        Assert.Equal(19f, NpcFarmerPolicy.Radius(30f, 20f));
        Assert.Equal(12f, NpcFarmerPolicy.Radius(12f, 14f));
        uint random = 5u;
        // The 0.01 margin allows for float rounding on the circle edge of 12² = 144.
        for (int i = 0; i < 200; i++) { NpcFarmerPolicy.Destination(ref random, 12f, out float x, out float z); Assert.True(x * x + z * z <= 144.01f); }
        // Ground at 29.8 is accepted and 29.7 refused, which puts the cutoff at 30 minus the
        // margin of .25 = 29.75.
        Assert.True(NpcFarmerPolicy.SafeGround(29.8f, 30f, .25f, 30f, true, true));
        Assert.False(NpcFarmerPolicy.SafeGround(29.7f, 30f, .25f, 30f, true, true));
        Assert.False(NpcFarmerPolicy.SafeGround(31f, 30f, .25f, 40f, true, true));
        // Water at 29 against a level of 30 is accepted and 29.5 refused. A third value of 1 or
        // the last flag off also refuses.
        Assert.True(NpcCivilianPolicy.ShoreWater(29f, 30f, 3f, 6f, true, true));
        Assert.False(NpcCivilianPolicy.ShoreWater(29.5f, 30f, 3f, 6f, true, true));
        Assert.False(NpcCivilianPolicy.ShoreWater(29f, 30f, 1f, 6f, true, true));
        Assert.False(NpcCivilianPolicy.ShoreWater(29f, 30f, 3f, 6f, true, false));
        // Fishing cannot be done without the flag, but hammering can.
        Assert.False(NpcCivilianPolicy.CanWork("Fishing", false));
        Assert.True(NpcCivilianPolicy.CanWork("Hammer", false));
        // The fishing trigger needs the fishing rod; with a hammer it gives an empty trigger
        // instead of the hammer's animation.
        Assert.Equal(new[] { "staff_fireball0", "staff_shield", "emote_point", "emote_point", "swing_hammer", "fishingrod_throw", "" },
            new[] { ("Ritual", "StaffGreenRoots"), ("Prayer", "StaffShield"), ("Observe", ""), ("Patrol", ""), ("Hammer", "Hammer"), ("Fishing", "FishingRod"), ("Fishing", "Hammer") }
                .Select(w => NpcCivilianPolicy.WorkTrigger(w.Item1, w.Item2)));
    }

    [Fact]
    public void SpeechChoiceAndNeighbourSpacing()
    {
        var pool = Data.Dialogue.Pools.Single(p => p.Id == "PrimeFarmer").Lines;
        uint random = 11u; string last = "";
        // The last line is carried over from the runs without Bonemass into those with Bonemass,
        // so the no-repeat rule also holds across the switch.
        foreach (bool bonemass in new[] { false, true })
            for (int i = 0; i < 100; i++)
            {
                string line = NpcPolicy.ChooseSpeech(pool, last, bonemass, false, ref random);
                Assert.NotEqual(last, line);
                // Before Bonemass no AfterBonemass line may come, and after it no BeforeBonemass
                // line.
                Assert.Contains(pool, l => l.Text == line && l.Condition != (bonemass ? "BeforeBonemass" : "AfterBonemass"));
                last = line;
            }
        // The fourth flag selects lines about draugr or the undead, matched here without regard to
        // case.
        Assert.Matches("(?i)draugr|undead", NpcPolicy.ChooseSpeech(pool, "", false, true, ref random));
        // When the only line in the pool is the one just spoken, nothing is chosen rather than
        // repeating it.
        Assert.Null(NpcPolicy.ChooseSpeech(new[] { new DialogueLine { Text = "only", Condition = "Any" } }, "only", false, false, ref random));
        // Speech needs the roll to be strictly below the chance (.2 against .3), and the first
        // flag vetoes it.
        Assert.True(NpcBehaviorPolicy.Speech(.2f, .3f, false, false));
        Assert.False(NpcBehaviorPolicy.Speech(.3f, .3f, false, false));
        Assert.False(NpcBehaviorPolicy.Speech(.2f, .3f, true, false));
        var gate = new NpcSpeechGate();
        // After a reservation at 0 when the third value is 100, one at 5 with 101 is refused while
        // one at 20 is accepted. One at 5 succeeds again at 108, when 8 has passed since the first
        // reservation.
        Assert.True(gate.TryReserve(0, 0, 100, 8));
        Assert.False(gate.TryReserve(5, 0, 101, 8));
        Assert.True(gate.TryReserve(20, 0, 101, 8));
        Assert.True(gate.TryReserve(5, 0, 108, 8));
    }

    [Fact]
    public void TestWorldMatchesOnlyTheExactNameAndUid()
    {
        // Both the name and the UID must match exactly, with case counting, and the flag must be
        // on. A blank name or a UID of 0 never matches.
        Assert.True(PopulationPolicy.TestWorld(true, "Dev", 42L, "Dev", 42L));
        Assert.False(PopulationPolicy.TestWorld(false, "Dev", 42L, "Dev", 42L));
        Assert.False(PopulationPolicy.TestWorld(true, "dev", 42L, "Dev", 42L));
        Assert.False(PopulationPolicy.TestWorld(true, "Dev", 43L, "Dev", 42L));
        Assert.False(PopulationPolicy.TestWorld(true, " ", 42L, " ", 42L));
        Assert.False(PopulationPolicy.TestWorld(true, "Dev", 0L, "Dev", 0L));
    }
}
