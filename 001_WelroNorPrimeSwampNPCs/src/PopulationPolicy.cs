/*
 * Decides where NPCs of each profession may live and how many, and builds each settlement's
 * resident list. Validate checks a settlement rule once. Plan then draws a random resident list
 * for the rule, and ValidPlan rechecks a list against the same rule. Due, MissingDue and CanFill
 * work together to time refills: a slot may be filled only while living residents are below
 * target, budget remains and the due time has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs;

internal static class PopulationPolicy
{
    // A test world matches only when both the configured name and the
    // configured UID equal those of the loaded world.
    public static bool TestWorld(bool enabled, string configuredName, long configuredUID, string actualName, long actualUID) => enabled && !string.IsNullOrWhiteSpace(configuredName) && configuredUID != 0 && string.Equals(configuredName, actualName, StringComparison.Ordinal) && configuredUID == actualUID;
    /// <summary>
    /// Mix is applied only to the identity, so the slot index alone flips the low bit: for one
    /// identity, slots 0 and 1 always get opposite genders, as do 1 and 2.
    /// </summary>
    internal static int BalancedGender(uint identity, int slot) => (int)(NpcFarmerPolicy.Mix(identity ^ 0xB4A1u) + slot) & 1;
    internal static bool Enabled(bool restored, bool configured)
        => restored && configured;

    // While the test override is active no global key is required.
    internal static string RequiredGlobalKey(bool testOverrideActive, string restorationKey)
        => testOverrideActive ? "" : restorationKey;

    internal static bool WildernessRole(string id)
        => id == "PrimeWarrior" || id == "PrimeDruid";

    internal static string Identity(string location, int x, int y)
        => location + "|" + x + "|" + y;

    // A stored key is trusted only on a creatorless object.
    internal static bool Property(long creator, string key, string expected)
        => creator == 0 && !string.IsNullOrEmpty(key) && key == expected;

    /// <summary>
    /// The delay in seconds is multiplied by 1e7, the number of 100-nanosecond ticks in a second. A
    /// PrimeSculptor waits at least 300 seconds longer than the ordinary delay. For example, with
    /// ordinary 600 and sculptor 700 the wait is max(900, 700) = 900 seconds.
    /// </summary>
    internal static long Due(long now, float ordinary, float sculptor, string role)
        => now + (long)((role == "PrimeSculptor" ? Math.Max(ordinary + 300f, sculptor) : ordinary)
            * 1e7);
    /// <summary>
    /// A saved due time of zero means none was stored, so a fresh one is computed from now.
    /// </summary>
    internal static long MissingDue(long savedDue, long now, float ordinary, float sculptor, string role)
        => savedDue == 0 ? Due(now, ordinary, sculptor, role) : savedDue;
    internal static bool CanFill(int living, int target, int budget, long due, long now)
        => living < target && budget > 0 && due <= now;
    // The settlement-specific artisan classes are also their only eligible locations.
    // Commoners are ordinary settlement visitors.
    internal static bool Allowed(string location, string role) => role switch
    {
        "PrimeWitch" or "PrimeDruid" => location == "PrimeSwampBogWitch1",
        "PrimeSculptor" => location == "PrimeSwampStatue1",
        "PrimeSwimmer" => location == "PrimeSwampWell1",
        "PrimePriest" => location is "PrimeSwampChurch1" or "PrimeSwampSquare1" or "Bonemass",
        "PrimeFarmer" => location == "PrimeSwampHut8",
        "PrimeFisherman" => new[] { "PrimeSwampHut1", "PrimeSwampHut2", "PrimeSwampHut3", "PrimeSwampHut4", "PrimeSwampHut6" }.Contains(location),
        "PrimeWarrior" => new[] { "PrimeSwampTower1", "PrimeSwampRuin1", "PrimeSwampRuin2", "PrimeSwampCastle1" }.Contains(location),
        "PrimeCommoner" => location.StartsWith("PrimeSwamp", StringComparison.Ordinal) && location != "PrimeSwampStatue1" && location != "PrimeSwampWell1" && location != "PrimeSwampBogWitch1",
        _ => false
    };
    // Names and population counts are validated together.
    internal static void Validate(SettlementRule rule, string path)
    {
        if (rule.Location == "Bonemass" && rule.ProtectionRadius != 0) throw new InvalidDataException(path + ": the original Bonemass altar cannot be claimed by NPC wards");
        int minimum = 0, maximum = 0;
        foreach (var role in rule.Residents)
        {
            // Every resident entry must be eligible at the rule's location, whatever its counts.
            if (!Allowed(rule.Location, role.Prefab)) throw new InvalidDataException(path + ": profession not eligible at this location: " + role.Prefab);
            minimum += role.Min; maximum += role.Max;
        }
        // The summed role minimums must not exceed the population minimum, and the summed role
        // maximums must reach the population maximum. For example, Witch 1..1 plus Druid 1..2
        // gives 2..3, which fits a 2..3 population.
        if (minimum > rule.MinPopulation || maximum < rule.MaxPopulation) throw new InvalidDataException(path + ": role counts cannot satisfy the total population range");
        // If either role is absent, FirstOrDefault yields null, so the comparison with 1 or 2 is
        // true and the rule is rejected.
        if (rule.Location == "PrimeSwampBogWitch1" && (rule.MinPopulation != 2 || rule.MaxPopulation != 3 || rule.Residents.FirstOrDefault(r => r.Prefab == "PrimeWitch")?.Min != 1 || rule.Residents.FirstOrDefault(r => r.Prefab == "PrimeWitch")?.Max != 1 || rule.Residents.FirstOrDefault(r => r.Prefab == "PrimeDruid")?.Min != 1 || rule.Residents.FirstOrDefault(r => r.Prefab == "PrimeDruid")?.Max != 2)) throw new InvalidDataException(path + ": Bog Witch composition requires one Witch and one or two Druids");
    }

    // Every role's minimum is placed first in resident order. The remaining slots
    // are filled by a weighted wheel over the roles still below their maximum.
    internal static string[] Plan(SettlementRule rule, ref uint random)
    {
        // The target total is drawn from the population range, and Pick receives the range width
        // plus one. For a 2..3 rule that argument is 2.
        int wanted = rule.MinPopulation + NpcPolicy.Pick(ref random, rule.MaxPopulation - rule.MinPopulation + 1);
        var chosen = new List<string>();
        var counts = new int[rule.Residents.Length];
        // Minimums are added first, so they are placed before any weighted picks.
        for (int i = 0; i < counts.Length; i++) for (int n = 0; n < rule.Residents[i].Min; n++) { chosen.Add(rule.Residents[i].Prefab); counts[i]++; }
        while (chosen.Count < wanted)
        {
            float total = 0;
            // Only roles below their maximum take part in the wheel, so a full role can no longer
            // be drawn.
            for (int i = 0; i < counts.Length; i++) if (counts[i] < rule.Residents[i].Max) total += rule.Residents[i].Weight;
            // The total can reach zero once every role is at its maximum or the open roles all
            // have zero weight. The requested count then cannot be reached.
            if (total <= 0) throw new InvalidDataException("Population cannot fill remaining slots");
            double point = NpcPolicy.Unit(ref random) * total;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] >= rule.Residents[i].Max) continue;
                // Weights are subtracted in resident order. For example, with weights 1 and 3, the
                // total is 4, and a point of 2.5 leaves 1.5 after the first role and -1.5 after
                // the second, so the second role is chosen.
                point -= rule.Residents[i].Weight;
                if (point < 0) { chosen.Add(rule.Residents[i].Prefab); counts[i]++; break; }
            }
        }
        return [.. chosen];
    }
    /// <summary>
    /// Accepts a stored plan only if its length is within the population range, every entry names a
    /// resident of the rule, and each resident's count lies between its Min and Max.
    /// </summary>
    internal static bool ValidPlan(SettlementRule rule, string[] plan)
        => plan != null && plan.Length >= rule.MinPopulation && plan.Length <= rule.MaxPopulation && plan.All(role => rule.Residents.Any(r => r.Prefab == role)) && rule.Residents.All(r => { int count = plan.Count(p => p == r.Prefab); return count >= r.Min && count <= r.Max; });
}
