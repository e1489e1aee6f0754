/*
 * Each test either drives a host run or calls the NPC policy functions directly. A host run is a
 * scripted list of console commands, and its test checks the printed log between the echoed
 * commands (lines starting with "> ") for HUD, DEATH, DAMAGE and FOUND markers and spoken lines.
 * The direct calls pin truth tables and thresholds for defence, fleeing, friendly fire, armour,
 * death, melee contact and reactions. The ammunition test patches the game's attack code with
 * Harmony and removes only its own patches at the end. The wilderness test builds its own world
 * and config bindings before reflecting into the spawn-safety postfix.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using WelroNor.PrimeSwampNPCs;
using Xunit;

namespace Tests;

/// <summary>
/// N4, N8, N9 and N10 from the host, and the rules defence, reactions, death and wilderness spawns rest on.
/// </summary>
public class CombatTests
{
    /// <summary>
    /// Plugin id used as the first argument of every Set call, so config overrides land in the NPC
    /// plugin's settings.
    /// </summary>
    private const string Npc = "com.prime.swampnpcs";
    /// <summary>
    /// Takes element kind-1 of every profession's reaction lists, adds the shared Warnings pool for
    /// kind 1 or the Hostile pool otherwise, and checks whether any of those lines follows ": " in
    /// the text; kind 1 therefore means warnings and kind 2 means threats.
    /// </summary>
    private static bool Says(string text, int kind) => NpcReactionPolicy.Professions.Values.Select(p => p[kind - 1]).Append(kind == 1 ? NpcReactionPolicy.Warnings : NpcReactionPolicy.Hostile).SelectMany(l => l).Any(line => text.Contains(": " + line));

    [Fact]
    public void SettlersKillAHostileCreatureAndFightBackAnOffender()
    {
        // The restoration key is set before the settlement is visited, and a Draugr is spawned
        // there before anyone hits the warden, so the defence and offence phases fall into
        // separate slices of the log.
        var output = HostRun.NpcSettlements().Run("setkey prime_swamp_restored", "location PrimeSwampTower1", "wait 2", "spawn Draugr", "wait 30", "hit PrimeWarrior 5", "wait 10");
        // Only the log from arriving at the tower up to the hit counts here, so the warden must
        // still be neutral to the player while it kills the Draugr.
        var defence = HostRun.Between(output, "> location", "> hit");
        Assert.Contains("HUD Swamp Warden neutral", defence);
        Assert.Contains("DEATH Draugr", defence);
        var offence = HostRun.Between(output, "> hit");
        Assert.Contains("HUD Swamp Warden hostile", offence);
        Assert.Contains("DAMAGE Player -", offence);
        // The warden's loss must print as 0.x to 4.x, below the 5 passed to the hit command, and
        // must be followed by its remaining health.
        Assert.Matches(new Regex(@"DAMAGE Swamp Warden -[0-4]\.\d health="), offence);
    }

    [Fact]
    public void DamagedPropertyDrawsAWarningAndAFightDrawsThreats()
    {
        // Each hit is followed by its own 21-second wait, which gives the reaction for each hit
        // its own slice of the log: the wall, then the crate, then the farmer.
        var output = HostRun.NpcSettlements().Run("setkey prime_swamp_restored", "location PrimeSwampHut8", "wait 2", "spawn supply_crate", "hit wood_wall 5", "wait 21", "hit supply_crate 5", "wait 21", "hit PrimeFarmer 5", "wait 5");
        Assert.True(Says(HostRun.Between(output, "> hit wood_wall", "> wait 21"), 1));
        Assert.True(Says(HostRun.Between(output, "> hit supply_crate", "> wait 21"), 1));
        // This slice runs to the end of the log because nothing follows the attack on the farmer
        // except the final wait.
        Assert.True(Says(HostRun.Between(output, "> hit PrimeFarmer"), 2));
    }

    [Fact]
    public void ADeadFarmerLeavesOneKindOfLootAndNoBody()
    {
        // No settlement layout is loaded here, so the only farmer is the one spawned, and the
        // 1000-damage hit is meant to kill it outright.
        var output = new HostRun().Run("spawn PrimeFarmer", "wait 2", "hit PrimeFarmer 1000", "wait 5", "find PrimeFarmer", "find Coins", "find Resin");
        // Exactly one DEATH line means the death is processed once even though the body goes on
        // receiving updates afterwards.
        Assert.Single(Regex.Matches(output, "DEATH Swamp Farmer"));
        Assert.Contains("found 0", HostRun.Between(output, "> find PrimeFarmer", "> find Coins"));
        // Coins and Resin are searched together, and only one FOUND line across both searches is
        // accepted, so exactly one kind of loot may drop.
        Assert.Single(Regex.Matches(HostRun.Between(output, "> find Coins"), "FOUND (Coins|Resin) "));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WildernessWarriorsAndDruidsSpawnInTheSwampOnlyWhenEnabled(bool enabled)
    {
        // The revival plugin is left out, and spawning is forced to a 100% chance every 60
        // seconds. Waiting 600 seconds in the swamp then gives about ten attempts, so with
        // wilderness spawning enabled both kinds are expected to appear.
        var output = new HostRun().Without("002_WelroNorPrimeSwampRevival").Set(Npc, "Spawning", "EnableWilderness", enabled ? "true" : "false")
            .Set(Npc, "Wilderness", "ChancePercent", "100").Set(Npc, "Wilderness", "IntervalSeconds", "60")
            .Run("setkey prime_swamp_restored", "goto -700 150", "wait 600", "find PrimeWarrior", "find PrimeDruid");
        Assert.Equal(enabled, HostRun.Between(output, "> find PrimeWarrior", "> find PrimeDruid").Contains("FOUND PrimeWarrior"));
        Assert.Equal(enabled, HostRun.Between(output, "> find PrimeDruid").Contains("FOUND PrimeDruid"));
    }

    [Fact]
    public void SettlersDefendTheirHomeAndFleeWhenWeak()
    {
        // The first six arguments are flags and the last three are numbers. With the first flag
        // on, at least one of flags two to four must be on. With the first flag off, flags five
        // and six together still defend. Flag five without flag six refuses.
        Assert.True(NpcBehaviorPolicy.Defend(true, false, false, true, false, false, 5, 5, 10));
        Assert.False(NpcBehaviorPolicy.Defend(true, false, false, false, false, false, 5, 5, 10));
        Assert.True(NpcBehaviorPolicy.Defend(true, false, true, false, false, false, 5, 5, 10));
        Assert.True(NpcBehaviorPolicy.Defend(true, true, false, false, false, false, 5, 5, 10));
        Assert.False(NpcBehaviorPolicy.Defend(false, true, true, true, false, false, 5, 5, 10));
        Assert.False(NpcBehaviorPolicy.Defend(true, false, false, true, true, false, 5, 5, 10));
        Assert.True(NpcBehaviorPolicy.Defend(false, false, false, false, true, true, 5, 5, 10));
        // A first number of 11 against a limit of 10 refuses even with every flag on, and a NaN in
        // the second number also refuses.
        Assert.False(NpcBehaviorPolicy.Defend(true, true, true, true, false, false, 11, 5, 10));
        Assert.False(NpcBehaviorPolicy.Defend(true, true, true, true, false, false, 5, float.NaN, 10));
        // The health fraction may equal the threshold (.35 against .35) but not exceed it (.36).
        // The last flag must be on, and a warrior never flees.
        Assert.True(NpcBehaviorPolicy.Flee("PrimeFarmer", .35f, .35f, true));
        Assert.False(NpcBehaviorPolicy.Flee("PrimeFarmer", .36f, .35f, true));
        Assert.False(NpcBehaviorPolicy.Flee("PrimeFarmer", .1f, .35f, false));
        Assert.False(NpcBehaviorPolicy.Flee("PrimeWarrior", .1f, .35f, true));
    }

    [Fact]
    public void SettlersTakeNoFriendlyFireWearTheirArmourAndDieOnce()
    {
        Assert.False(NpcBehaviorPolicy.AcceptNpcDamage(true, true, false, false));
        Assert.True(NpcBehaviorPolicy.AcceptNpcDamage(true, false, true, false));
        Assert.False(NpcBehaviorPolicy.AcceptNpcDamage(false, false, true, false));
        Assert.True(NpcBehaviorPolicy.AcceptNpcDamage(false, false, true, true));
        // The base 2 plus 2 for the rags chest and 4 for the leather legs gives 8. A null item
        // list leaves only the base 2, and the lookup is then never consulted.
        Assert.Equal(8f, NpcOutfitPolicy.Protection(2f, new[] { "ArmorRagsChest", "ArmorLeatherLegs" }, id => id == "ArmorRagsChest" ? 2f : 4f));
        Assert.Equal(2f, NpcOutfitPolicy.Protection(2f, null, id => 5f));
        // Death starts only from the (true, false) state, so a second call after the first has
        // begun it returns false.
        Assert.True(NpcBehaviorPolicy.BeginDeath(true, false));
        Assert.False(NpcBehaviorPolicy.BeginDeath(true, true));
        Assert.False(NpcBehaviorPolicy.BeginDeath(false, false));
    }

    [Fact]
    public void MeleeStartsOnlyAtContactWhenReady()
    {
        // A reach of 2 gives a contact range of 1.2, and a short reach of 0.7 gives 0.5.
        Assert.Equal(1.2f, NpcMeleePolicy.ContactRange(2f));
        Assert.Equal(.5f, NpcMeleePolicy.ContactRange(.7f));
        // A bow at a 30-unit range still gets a civilian contact range of 2, so civilian archers
        // wait for contact as well.
        Assert.Equal(2f, NpcCivilianPolicy.ContactRange("BowHuntsman", 30f));
        // The first and third flags must be on and the second off. The fourth value (1) must not
        // exceed the fifth (1.2), and the sixth (2) must be at least the seventh (1); 1.3 and .5
        // each break one of these rules.
        Assert.True(NpcMeleePolicy.Ready(true, false, true, 1f, 1.2f, 2f, 1f));
        Assert.False(NpcMeleePolicy.Ready(false, false, true, 1f, 1.2f, 2f, 1f));
        Assert.False(NpcMeleePolicy.Ready(true, true, true, 1f, 1.2f, 2f, 1f));
        Assert.False(NpcMeleePolicy.Ready(true, false, false, 1f, 1.2f, 2f, 1f));
        Assert.False(NpcMeleePolicy.Ready(true, false, true, 1.3f, 1.2f, 2f, 1f));
        Assert.False(NpcMeleePolicy.Ready(true, false, true, 1f, 1.2f, .5f, 1f));
        // A warrior's bow and a farmer's knife both count as contact weapons, but a druid's bow
        // does not.
        Assert.True(NpcProfessionPolicy.ContactWeapon("PrimeWarrior", "BowHuntsman"));
        Assert.True(NpcProfessionPolicy.ContactWeapon("PrimeFarmer", "KnifeChitin"));
        Assert.False(NpcProfessionPolicy.ContactWeapon("PrimeDruid", "BowHuntsman"));
    }

    [Fact]
    public void ReactionsFitTheirKindNeverRepeatAndWaitForTheCooldown()
    {
        // Only the first two flags on and the fourth off produces a combat reaction; the fourth
        // flag vetoes even when everything else agrees.
        Assert.True(NpcReactionPolicy.Combat(true, true, true, false));
        Assert.False(NpcReactionPolicy.Combat(false, true, true, false));
        Assert.False(NpcReactionPolicy.Combat(true, false, true, false));
        Assert.False(NpcReactionPolicy.Combat(true, true, true, true));
        // The cooldown is met when the elapsed value reaches the required one exactly: 10 against
        // 10 passes, and 9 fails.
        Assert.True(NpcReactionPolicy.Cooldown(10, 10));
        Assert.False(NpcReactionPolicy.Cooldown(9, 10));
        // Every seed from 1 to 199 is tried for both kinds, to show that no random state lets the
        // choice leave the pool or repeat the previous line.
        for (uint seed = 1; seed < 200; seed++)
            foreach (var kind in new[] { 1, 2 })
            {
                // Both calls start from the same copied seed, so the second call differs from the
                // first only by being told the previous line.
                uint first = seed, again = seed;
                var line = NpcReactionPolicy.Choose("PrimeFarmer", kind, "", ref first);
                // The line is prefixed with ": " because Says looks for each pool line after that
                // separator.
                Assert.True(Says(": " + line, kind));
                Assert.NotEqual(line, NpcReactionPolicy.Choose("PrimeFarmer", kind, line, ref again));
            }
    }

    [Fact]
    public void SettlerArchersNeverRunOutOfArrows()
    {
        var harmony = new Harmony("tests.combat.ammo");
        // Both patch classes are applied before any Attack is created, so the ammunition check and
        // the ammunition use both pass through them.
        harmony.CreateClassProcessor(typeof(SettlerUnlimitedAmmoCheck)).Patch(); harmony.CreateClassProcessor(typeof(SettlerUnlimitedAmmoUse)).Patch();
        try
        {
            var bow = new ItemDrop.ItemData(); bow.m_shared.m_ammoType = "arrow";
            // A single arrow is enough. If the patched use consumed it, the stack would drop to 0
            // and the assertion below would fail.
            var arrow = new ItemDrop.ItemData { m_stack = 1 }; arrow.m_shared.m_ammoType = "arrow";
            // The arrow is given to the settler's NpcRuntime, not put in an inventory, so the
            // patches must supply it from there.
            var settler = new GameObject("Archer").AddComponent<Humanoid>(); settler.gameObject.AddComponent<NpcRuntime>().Arrow = arrow;
            var attack = new Attack();
            Assert.True(attack.Start(settler, bow, null));
            Assert.Same(arrow, attack.m_ammoItem);
            Assert.Equal(1, arrow.m_stack);
            // A humanoid without an NpcRuntime keeps the normal rule and has no ammunition for the
            // bow.
            Assert.False(Attack.HaveAmmo(new GameObject("Stranger").AddComponent<Humanoid>(), bow));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    [Fact]
    public void WildernessPointsOnClaimedBuiltRoofedOrCrampedGroundAreRefused()
    {
        // The world is started without the host's command script, so the config entries and the
        // global key have to be set by hand below.
        GameHost.StartWorld("CombatSafety", false);
        // A fresh GUID in the file name keeps this config from colliding with leftovers of earlier
        // runs.
        var config = new BepInEx.Configuration.ConfigFile(Path.Combine(Path.GetTempPath(), "combat-" + System.Guid.NewGuid().ToString("N") + ".cfg"), false);
        PrimeSwampNPCsPlugin.RestorationKey = config.Bind("Spawning", "RestorationGlobalKey", "prime_swamp_restored", "");
        PrimeSwampNPCsPlugin.WildernessSpawning = config.Bind("Spawning", "EnableWilderness", true, "");
        ZoneSystem.instance.SetGlobalKey("prime_swamp_restored");
        var data = new SpawnSystem.SpawnData { m_name = "PrimeSwampNPCs_PrimeWarrior", m_prefab = new GameObject("PrimeWarrior") };
        // The postfix is invoked through reflection, and its third argument is the accept flag,
        // passed by reference and read back from the argument array.
        var safety = AccessTools.Method(typeof(PrimeWildernessSafety), "Postfix");
        // Test points are 20 units apart along x, so an object placed for one point does not
        // affect the next.
        bool Good(float x, string under = null, float height = 0f)
        {
            var point = new Vector3(x, 0f, 40f); point.y = ZoneSystem.instance.GetGroundHeight(point);
            if (under != null) GameHost.SpawnObject(under, point + Vector3.up * height, Quaternion.identity);
            var args = new object[] { data, point, true }; safety.Invoke(null, args); return (bool)args[2];
        }
        Assert.True(Good(0f));
        // A wall buried 2 m below the ground is accepted, while the same wall 3 m overhead is
        // refused.
        Assert.True(Good(20f, "wood_wall", -2f));
        Assert.False(Good(40f, "dverger_guardstone"));
        Assert.False(Good(70f, "wood_wall", 3f));
        // A workbench and a rock each sitting just below the ground are still refused.
        Assert.False(Good(90f, "piece_workbench", -1f));
        Assert.False(Good(110f, "Rock_3", -1.6f));
    }
}
