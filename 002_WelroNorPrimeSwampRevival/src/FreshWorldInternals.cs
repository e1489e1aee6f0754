/*
 * Controls what the server generates in zones that have not been generated yet. The SpawnZone
 * prefix either defers a zone or, for swamp zones, pushes a Scope onto FutureGeneration.Current
 * recording whether restored content applies, and the finalizer pops it even when spawning throws.
 * While that scope is current, the PlaceLocations prefix swaps the zone's pending location:
 * restored scopes turn ordinary entries into Prime ones, unrestored scopes turn Prime entries back
 * into vanilla swamp entries, and slots over occupied ground are emptied. Install adds patches to
 * location generation and to two methods found by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WelroNor.PrimeSwampRevival;

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))]
internal static class FreshZoneScope
{
    private static readonly Func<ZoneSystem, Vector2s, bool> Generated = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneGenerated)));
    [HarmonyPriority(int.MaxValue)]
    internal static bool Prefix(ZoneSystem __instance, Vector2s __0, ZoneSystem.SpawnMode __1, ref GameObject __2, out FutureGeneration.Scope __state, ref bool __result)
    {
        __state = null;
        // Clients, client spawn mode and already generated zones pass through unchanged.
        if (!ZNet.instance || !ZNet.instance.IsServer() || __1 == ZoneSystem.SpawnMode.Client || Generated(__instance, __0)) return true;
        var active = PrimeSwampRevivalPlugin.Active;
        var ready = active && PrimeSwampRevivalPlugin.ContentReady;
        var swamp = FutureGeneration.Swamp(__0);
        // The corner test matters only when active but not ready; if GenerateZone refuses, the
        // root is cleared and false returned, so the zone is not spawned this time.
        if (!ActivationPolicy.GenerateZone(active, ready, swamp || active && !ready && FutureGeneration.HasSwampVegetationCorner(__instance, __0)))
        {
            __2 = null; __result = false; return false;
        }
        if (!swamp) return true;
        // Restored is active && ready, since Generate is told the zone was not already generated.
        __state = new FutureGeneration.Scope { Zone = __0, Restored = FuturePolicy.Generate(false, active, ready), Previous = FutureGeneration.Current };
        // Previous keeps any outer scope, so nested calls unwind in order.
        FutureGeneration.Current = __state;
        PrimeSwampRevivalPlugin.Instance?.Note("NEW_ZONE_BEGIN zone=" + __0 + " restored=" + __state.Restored + " nativePreviouslyGenerated=False");
        return true;
    }
    internal static Exception Finalizer(FutureGeneration.Scope __state, Exception __exception)
    {
        if (__state != null)
        {
            PrimeSwampRevivalPlugin.Instance?.Note("NEW_ZONE_END zone=" + __state.Zone + " success=" + (__exception == null));
            FutureGeneration.Current = __state.Previous;
        }
        // Returning the exception unchanged lets a failure still propagate after Current is
        // restored.
        return __exception;
    }
}

internal static partial class FutureGeneration
{
    internal static Scope Current;
    internal static ZoneSystem.ZoneLocation Planning;
    internal static void Install(Harmony h)
    {
        // Single throws unless exactly one nested type matches both the name and the location
        // field.
        var type = typeof(ZoneSystem).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).Single(t => t.Name.Contains("GenerateLocationsTimeSliced") && t.GetField("location", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null);
        h.Patch(AccessTools.Method(type, "MoveNext"),
            prefix: new(typeof(SpacingAllocation), "Prefix"),
            finalizer: new(typeof(SpacingAllocation), "Finalizer"));
        SpacingAllocation.Install(h);
        // Both methods are looked up by type and method name at runtime and get the same
        // BlueprintWitness transpiler.
        foreach (var potential in new[] { new[] { "ExpandWorldData.Create", "SharedBPO" }, new[] { "ExpandWorldData.Data.DataManager", "Instantiate" } })
            h.Patch(AccessTools.Method(AccessTools.TypeByName(potential[0]), potential[1]), transpiler: new(typeof(BlueprintWitness), "Transpile"));
    }
    internal static bool Swamp(Vector2s id)
    {
        var origin = ZoneSystem.GetZonePos(id);
        var generator = WorldGenerator.instance;
        // Samples the zone center and four points 31 units out on each diagonal; any one equal to
        // Swamp makes the zone count.
        return generator.GetBiome(origin) == Heightmap.Biome.Swamp ||
            generator.GetBiome(origin + new Vector3(-31, 0, -31)) == Heightmap.Biome.Swamp ||
            generator.GetBiome(origin + new Vector3(31, 0, -31)) == Heightmap.Biome.Swamp ||
            generator.GetBiome(origin + new Vector3(-31, 0, 31)) == Heightmap.Biome.Swamp ||
            generator.GetBiome(origin + new Vector3(31, 0, 31)) == Heightmap.Biome.Swamp;
    }
    internal static bool HasSwampVegetationCorner(ZoneSystem zone, Vector2s id)
    {
        var heightmap = zone.m_zonePrefab.GetComponentInChildren<Heightmap>();
        var generator = WorldGenerator.instance;
        // Without a heightmap or generator the zone is treated as having a swamp corner.
        if (!heightmap || generator == null) return true;
        var origin = ZoneSystem.GetZonePos(id);
        var half = heightmap.m_width * heightmap.m_scale * 0.5f;
        var west = origin.x - half;
        var south = origin.z - half;
        // Corners span the full heightmap: width 32 and scale 2 give half 32, so west is origin.x
        // minus 32 and east is west plus 64.
        var east = (float)(west + heightmap.m_width * (double)heightmap.m_scale);
        var north = (float)(south + heightmap.m_width * (double)heightmap.m_scale);
        return 0 != (generator.GetBiomeSector(west, south).Biome & Heightmap.Biome.Swamp) ||
            0 != (generator.GetBiomeSector(east, south).Biome & Heightmap.Biome.Swamp) ||
            0 != (generator.GetBiomeSector(west, north).Biome & Heightmap.Biome.Swamp) ||
            0 != (generator.GetBiomeSector(east, north).Biome & Heightmap.Biome.Swamp);
    }
    /// <summary>
    /// Linked through Previous to form a stack of generation scopes.
    /// </summary>
    internal sealed class Scope { internal Vector2s Zone; internal bool Restored; internal Scope Previous; }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
internal static class FutureLocationSlot
{
    [HarmonyPriority(int.MaxValue)]
    private static void Prefix(Vector2s __0)
    {
        // Acts only inside the scope for this exact zone, and only while its location instance
        // exists and is unplaced.
        var scope = FutureGeneration.Current; if (scope == null || scope.Zone != __0 || !ZoneSystem.instance.m_locationInstances.TryGetValue(__0, out var instance) || instance.m_placed) return;
        // In a restored scope, a Prime or ordinary location over occupied ground within its
        // exterior radius plus 3 becomes an empty slot.
        if (scope.Restored && (Integration.Name(instance.m_location).StartsWith("PrimeSwamp", System.StringComparison.Ordinal) || RevivalPolicy.Ordinary(Integration.Name(instance.m_location))) && FutureProtection.Occupied(instance.m_position, instance.m_location.m_exteriorRadius + 3f)) { FutureGeneration.Replace(__0, null, instance.m_position); PrimeSwampRevivalPlugin.Instance?.Note("NEW_ZONE_LOCATION_SKIPPED protected persistent content zone=" + __0); return; }
        var original = Integration.Name(instance.m_location); ZoneSystem.ZoneLocation replacement = null;
        // Unrestored scope: a Prime entry falls back to the first default swamp entry starting
        // with its vanilla prefix; with no prefix or no match the slot is emptied.
        if (!scope.Restored && original.StartsWith("PrimeSwamp", System.StringComparison.Ordinal))
        {
            var canonical = FuturePolicy.VanillaPrefix(original);
            var defaults = (System.Collections.Generic.List<ZoneSystem.ZoneLocation>)Integration.Field("ExpandWorldData.Locations.LocationManager", "DefaultEntries");
            if (canonical != null) replacement = defaults.FirstOrDefault(l => 0 != (l.m_biome & Heightmap.Biome.Swamp) && Integration.Name(l).StartsWith(canonical, System.StringComparison.Ordinal));
        }
        else if (scope.Restored && !original.StartsWith("PrimeSwamp", System.StringComparison.Ordinal))
        {
            // Restored scope: an ordinary entry becomes its Prime counterpart, and stays as it is
            // when no replacement or canonical entry exists.
            var prime = RevivalPolicy.Replacement(original); if (prime == null) return; replacement = Integration.Canonical(prime); if (replacement == null) return;
        }
        else return;
        FutureGeneration.Replace(__0, replacement, instance.m_position); PrimeSwampRevivalPlugin.Instance?.Note("NEW_ZONE_LOCATION zone=" + __0 + " " + original + " -> " + (replacement == null ? "empty pre-restoration slot" : Integration.Name(replacement)));
    }
}

internal static class FuturePolicy
{
    internal static bool Generate(bool alreadyGenerated, bool restored, bool cinematicReleased) => !alreadyGenerated && restored && cinematicReleased;
    /// <summary>
    /// Hut and Ruin match by prefix, the others by exact name: PrimeSwampHut3 gives SwampHut, and
    /// an unknown name gives null.
    /// </summary>
    internal static string VanillaPrefix(string prime)
        => prime.StartsWith("PrimeSwampHut", System.StringComparison.Ordinal) ? "SwampHut" :
           prime.StartsWith("PrimeSwampRuin", System.StringComparison.Ordinal) ? "SwampRuin" :
           prime == "PrimeSwampWell1" ? "SwampWell" : prime == "PrimeSwampTower1" ? "StoneTower" : prime == "PrimeSwampSquare1" ? "Runestone" : null;
}

internal static class FutureProtection
{
    /// <summary>
    /// Hash keys read from ZDOVars by reflection, used to query ZDO fields below.
    /// </summary>
    private static readonly int Creator = (int)AccessTools.Field(typeof(ZDOVars), nameof(ZDOVars.s_creator)).GetValue(null);
    private static readonly int TerrainData = (int)AccessTools.Field(typeof(ZDOVars), nameof(ZDOVars.s_TCData)).GetValue(null);
    internal static bool Occupied(Vector3 point, float radius)
    {
        var zones = new List<ZDO>(); var dead = new List<ZDO>();
        // The sector range grows with radius: 23 gives CeilToInt(0.36) + 1 = 2, and objects from
        // both result lists are checked.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0), zones, dead); zones.AddRange(dead);
        foreach (var candidate in zones)
        {
            // Distance is horizontal only; height is ignored.
            var delta = candidate.GetPosition() - point; delta.y = 0; if (delta.sqrMagnitude > radius * radius) continue;
            var prefab = ZNetScene.instance.GetPrefab(candidate.GetPrefab());
            // Prefab ID zero and unresolvable IDs cannot prove absence.
            if (!prefab) return true;
            // A creator, container, ship, plant or piece counts as occupied.
            if (candidate.GetLong(Creator) != 0 || prefab.GetComponent<Container>() || prefab.GetComponent<Ship>() || prefab.GetComponent<Plant>() || prefab.GetComponent<Piece>()) return true;
            // Terrain modifiers count only when they hold terrain data.
            if (prefab.GetComponent<TerrainComp>()) { if ((candidate.GetByteArray(TerrainData)?.Length ?? 0) > 0) return true; continue; }
            // Only tamed characters count; wild ones are skipped.
            if (prefab.GetComponent<Character>()) { if (candidate.GetBool("tamed")) return true; continue; }
            // Any other persistent object counts unless it is a tree, log or pickable.
            if (candidate.Persistent && !prefab.GetComponent<TreeBase>() && !prefab.GetComponent<TreeLog>() && !prefab.GetComponent<Pickable>()) return true;
        }
        return false;
    }
}
