// Stand-in for the game's world generation: zones, terrain heightmaps, biomes, locations, vegetation and clutter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public uint m_value;
        public AssetID(uint v) { m_value = v; }
        public bool IsValid => m_value != 0;
        public bool Equals(AssetID o) => m_value == o.m_value;
        public override bool Equals(object o) => o is AssetID a && Equals(a);
        public override int GetHashCode() => (int)m_value;
        public override string ToString() => m_value.ToString("x8");
    }
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID; public T Asset;
        public SoftReference(T asset) { Asset = asset; m_assetID = new AssetID(asset ? (uint)asset.name.GetStableHashCode() | 1u : 0u); }
        public bool IsValid => Asset && m_assetID.IsValid;
    }
}

/// <summary>
/// Terrain and biomes here come from fixed sine waves, so m_seed never changes them and only feeds
/// ZoneSystem.Seed, whereas the game's generator derives both from seeded noise.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public int m_seed; public float m_worldRadius = 1500f;
    public class BiomeSector { public Heightmap.Biome Biome; public float Swampiness; }
    public WorldGenerator(int seed) { m_seed = seed; instance = this; }
    // Swamp where a smooth wave field is high, away from the meadows round the spawn point; e.g. around (250, 0).
    public float Swampiness(float x, float z)
    {
        float f = Mathf.Sin(x / 160f) + Mathf.Sin(z / 200f + 1f);
        float away = Mathf.Clamp01((Mathf.Sqrt(x * x + z * z) - 140f) / 40f);
        return Mathf.Clamp01((f - 0.9f) / 0.4f) * away;
    }
    public Heightmap.Biome GetBiome(float x, float z)
    {
        if (Mathf.Sqrt(x * x + z * z) > m_worldRadius) return Heightmap.Biome.Ocean;
        if (Swampiness(x, z) > 0.5f) return Heightmap.Biome.Swamp;
        return x * x + z * z > 400f * 400f && Mathf.Sin(x / 130f + 2f) * Mathf.Cos(z / 170f) > 0.6f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
    }
    public Heightmap.Biome GetBiome(Vector3 p) => GetBiome(p.x, p.z);
    public BiomeSector GetBiomeSector(float x, float z) => new BiomeSector { Biome = GetBiome(x, z), Swampiness = Swampiness(x, z) };
    public float GetHeight(float x, float z)
    {
        float meadow = 34f + 2f * Mathf.Sin(x / 37f) * Mathf.Cos(z / 41f);
        // Where the swamp's wave is lowest its banks fall to pools whose floor lies 1.8 m under the water, e.g. around (253, 182).
        float wave = Mathf.Sin(x / 23f) * Mathf.Cos(z / 29f);
        float swamp = Mathf.Max(28.2f, 30.9f + 0.7f * wave + 10f * Mathf.Min(0f, wave + 0.5f));
        return Mathf.Lerp(meadow, swamp, Mathf.SmoothStep(0f, 1f, Swampiness(x, z)));
    }
}

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// Only four biomes exist in this stub; the game's flag enum also has others, such as Mountain
    /// and Plains, each on its own bit.
    /// </summary>
    [Flags] public enum Biome { Meadows = 1, Swamp = 2, BlackForest = 8, Ocean = 256 }
    /// <summary>
    /// The game's enum also names the Edge and Median areas, whose flags combine to Everything;
    /// this stub keeps only Everything.
    /// </summary>
    public enum BiomeArea { Everything = 3 }
    public class BuildData { public List<float> m_baseHeights = new(); public float[] m_offsets; }
    public static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 64; public float m_scale = 1f;
    public BuildData m_buildData;
    public void Awake() { s_heightmaps.Add(this); Generate(); }
    public void OnDestroy() => s_heightmaps.Remove(this);
    // Vertex x (0 to m_width) lies (x - m_width / 2) * m_scale from the centre, so the outer vertices sit on the zone's edges.
    public void Generate()
    {
        // Only heights are computed in this stub; unlike the game's heightmap, no mesh or collider
        // is built, so nothing rests on or renders this terrain.
        var o = transform.position; int n = m_width + 1;
        m_buildData = new BuildData { m_offsets = new float[n * n] };
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                m_buildData.m_baseHeights.Add(WorldGenerator.instance?.GetHeight(o.x + (x - m_width / 2) * m_scale, o.z + (z - m_width / 2) * m_scale) ?? 30f);
    }
    public void WorldToVertex(Vector3 p, out int x, out int y)
    {
        var l = p - transform.position;
        x = Mathf.RoundToInt(l.x / m_scale + m_width / 2); y = Mathf.RoundToInt(l.z / m_scale + m_width / 2);
    }
    public float GetHeight(int x, int z)
    {
        int n = m_width + 1; x = Mathf.Clamp(x, 0, m_width); z = Mathf.Clamp(z, 0, m_width);
        return m_buildData.m_baseHeights[z * n + x] + m_buildData.m_offsets[z * n + x];
    }
    // Terrain edits store an offset from the base height per vertex (index = z * (m_width + 1) + x).
    public void SetHeightOffset(int index, float offset) => m_buildData.m_offsets[index] = offset;
    public bool IsPointInside(Vector3 p)
    {
        var l = p - transform.position; float h = m_width * m_scale * 0.5f;
        return l.x >= -h && l.x < h && l.z >= -h && l.z < h;
    }
    public float GetWorldHeight(Vector3 p)
    {
        var l = p - transform.position;
        float fx = l.x / m_scale + m_width / 2, fz = l.z / m_scale + m_width / 2;
        int x = Mathf.FloorToInt(fx), z = Mathf.FloorToInt(fz); float tx = fx - x, tz = fz - z;
        float a = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), tx), b = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        return Mathf.Lerp(a, b, tz);
    }
    public static Heightmap FindHeightmap(Vector3 p)
    {
        foreach (var h in s_heightmaps) if (h && h.IsPointInside(p)) return h;
        return null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client }
    public class ZoneLocation
    {
        public bool m_enable = true; public string m_name = "", m_prefabName = "", m_group = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Swamp;
        public int m_quantity = 1, m_hash; public bool m_prioritized, m_clearArea = true, m_randomRotation = true;
        public float m_exteriorRadius = 10f, m_interiorRadius, m_minDistanceFromSimilar = 128f, m_minAltitude = -1000f, m_maxAltitude = 1000f;
    }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public class ZoneVegetation
    {
        public string m_name = ""; public bool m_enable = true; public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_min, m_max = 1f, m_minAltitude = -1000f, m_maxAltitude = 1000f;
    }
    public class ClearArea { public Vector3 m_center; public float m_radius; public ClearArea(Vector3 center, float radius) { m_center = center; m_radius = radius; } }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public List<ZoneLocation> m_locations = new();
    public Dictionary<int, ZoneLocation> m_locationsByHash = new();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    public List<ZoneVegetation> m_vegetation = new();
    public GameObject m_zonePrefab;
    public float m_waterLevel = 30f;
    public HashSet<Vector2s> m_generatedZones = new();
    public Dictionary<Vector2s, GameObject> m_zoneRoots = new();
    public HashSet<string> m_globalKeys = new();
    public bool m_locationsGenerated;
    public float m_locationSliceMs = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; WorldContent.SetupZoneSystem(this); if (GameHost.PlanLocationsBeforeMods) GenerateLocations(); }
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.OrderBy(k => k).ToList();
    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);
    public float GetGroundHeight(Vector3 p)
    {
        var h = Heightmap.FindHeightmap(p);
        return h ? h.GetWorldHeight(p) : WorldGenerator.instance?.GetHeight(p.x, p.z) ?? m_waterLevel;
    }
    public ZoneLocation GetLocation(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return m_locations.FirstOrDefault(l => l.m_prefabName == name || l.m_name == name) ?? (m_locationsByHash.TryGetValue(name.GetStableHashCode(), out var l2) ? l2 : null);
    }
    public void AddLocation(ZoneLocation l, bool planned)
    {
        if (string.IsNullOrEmpty(l.m_prefabName)) l.m_prefabName = l.m_name;
        l.m_hash = l.m_prefabName.GetStableHashCode();
        if (planned) m_locations.Add(l);
        if (!m_locationsByHash.ContainsKey(l.m_hash)) m_locationsByHash[l.m_hash] = l;
    }
    // The root of a zone: its heightmap and spawn system come from the zone prefab; objects go to ZDOs.
    public GameObject ZoneRoot(Vector2s zoneID)
    {
        if (m_zoneRoots.TryGetValue(zoneID, out var r) && r) return r;
        r = Instantiate(m_zonePrefab, GetZonePos(zoneID), Quaternion.identity); r.name = "Zone" + zoneID;
        var h = r.GetComponentInChildren<Heightmap>(); if (h && h.m_buildData == null) h.Generate();
        return m_zoneRoots[zoneID] = r;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = ZoneRoot(zoneID);
        if (mode == SpawnMode.Client || IsZoneGenerated(zoneID)) return true;
        var pos = GetZonePos(zoneID); var hmap = root.GetComponentInChildren<Heightmap>();
        var clearAreas = new List<ClearArea>(); var spawned = new List<GameObject>();
        PlaceLocations(zoneID, pos, root.transform, hmap, clearAreas, mode, spawned);
        PlaceVegetation(zoneID, pos, root.transform, hmap, clearAreas, mode, spawned);
        m_generatedZones.Add(zoneID);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parentRoot, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out var li) || li.m_placed || li.m_location == null) return;
        var p = li.m_position; p.y = GetGroundHeight(p);
        var rng = new System.Random(Seed(zoneID, li.m_location.m_prefabName));
        var rot = li.m_location.m_randomRotation ? Quaternion.Euler(0f, rng.Next(0, 16) * 22.5f, 0f) : Quaternion.identity;
        if (li.m_location.m_clearArea) clearAreas.Add(new ClearArea(p, li.m_location.m_exteriorRadius));
        li.m_placed = true; m_locationInstances[zoneID] = li;
        SpawnLocation(li.m_location, rng.Next(), p, rot, mode, spawnedObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        // The seed argument is ignored in this stub, whereas the game uses it so that a location's
        // random parts come out the same for that placement.
        if (location == null || !location.m_prefab.IsValid || mode == SpawnMode.Client) return;
        var root = location.m_prefab.Asset.transform;
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i); var prefab = ZNetScene.instance.GetPrefab(ZNetScene.PrefabName(child.name));
            if (!prefab) continue;
            var p = pos + rot * child.localPosition; p.y = GetGroundHeight(p) + child.localPosition.y;
            var go = GameHost.SpawnObject(prefab.name, p, rot * child.localRotation);
            if (go) spawnedObjects?.Add(go);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    /// <summary>
    /// Only biome, clear areas and altitude filter a spot in this stub, and hmap and parentRoot are
    /// ignored; the game's vegetation also checks tilt, forest factor, ocean depth and group
    /// settings.
    /// </summary>
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parentRoot, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        var gen = WorldGenerator.instance;
        foreach (var veg in m_vegetation)
        {
            if (!veg.m_enable || !veg.m_prefab) continue;
            var rng = new System.Random(Seed(zoneID, veg.m_name + veg.m_prefab.name));
            int count = (int)veg.m_min + rng.Next(0, Math.Max(1, (int)(veg.m_max - veg.m_min) + 1));
            for (int i = 0; i < count; i++)
            {
                var p = zoneCenterPos + new Vector3((float)rng.NextDouble() * 60f - 30f, 0f, (float)rng.NextDouble() * 60f - 30f);
                if ((gen.GetBiome(p) & veg.m_biome) == 0 || clearAreas.Any(c => new Vector2(c.m_center.x - p.x, c.m_center.z - p.z).sqrMagnitude < c.m_radius * c.m_radius)) continue;
                p.y = GetGroundHeight(p); float alt = p.y - m_waterLevel;
                if (alt < veg.m_minAltitude || alt > veg.m_maxAltitude) continue;
                var go = GameHost.SpawnObject(veg.m_prefab.name, p, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
                if (go) spawnedObjects.Add(go);
            }
        }
    }

    public int Seed(Vector2s zone, string salt) => unchecked((WorldGenerator.instance?.m_seed ?? 0) * 31 + zone.x * 7919 + zone.y * 104729 + (salt ?? "").GetStableHashCode());

    // Plans every enabled location of a new world, one time-sliced iterator per location.
    public void GenerateLocations()
    {
        if (m_locationsGenerated) return;
        m_locationsGenerated = true;
        var watch = new Stopwatch();
        foreach (var location in m_locations.OrderByDescending(l => l.m_prioritized).ToList())
        {
            if (!location.m_enable || location.m_quantity <= 0) continue;
            var pkg = new ZPackage(); var it = GenerateLocationsTimeSliced(location, watch, pkg);
            while (true) { watch.Restart(); if (!it.MoveNext()) break; }
        }
        Console.WriteLine("LOCATIONS planned=" + m_locationInstances.Count + " of " + m_locations.Count(l => l.m_enable && l.m_quantity > 0) + " kinds");
    }

    public static MethodInfo s_inRange; public static bool s_inRangeLooked;
    public bool HaveLocationInRange(ZoneLocation location, Vector3 p)
    {
        if (!s_inRangeLooked)
        {
            s_inRangeLooked = true;
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ExpandWorldData.Locations.HaveLocationInRange")).FirstOrDefault(x => x != null);
            s_inRange = t?.GetMethod("InRange", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(ZoneSystem), typeof(Vector3), typeof(SoftReferenceableAssets.AssetID), typeof(string), typeof(float) }, null);
        }
        var id = location.m_prefab.IsValid ? location.m_prefab.m_assetID : default;
        if (s_inRange != null) return (bool)s_inRange.Invoke(null, new object[] { this, p, id, location.m_group ?? "", location.m_minDistanceFromSimilar });
        foreach (var li in m_locationInstances.Values)
            if (li.m_location != null && (li.m_location.m_prefabName == location.m_prefabName || (!string.IsNullOrEmpty(location.m_group) && li.m_location.m_group == location.m_group))
                && Vector3.Distance(li.m_position, p) < location.m_minDistanceFromSimilar) return true;
        return false;
    }

    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        var rng = new System.Random(Seed(default, location.m_prefabName));
        var gen = WorldGenerator.instance; int placed = 0, attempts = 0, zones = (int)(gen.m_worldRadius / c_ZoneSize);
        int budget = location.m_quantity * 200;
        while (placed < location.m_quantity && attempts < budget)
        {
            if (timeSliceStopwatch.Elapsed.TotalMilliseconds > m_locationSliceMs) yield return null;
            attempts++;
            var zone = new Vector2s(rng.Next(-zones, zones + 1), rng.Next(-zones, zones + 1));
            if (m_locationInstances.ContainsKey(zone) || (zone.x == 0 && zone.y == 0)) continue;
            var c = GetZonePos(zone); float r = Mathf.Min(location.m_exteriorRadius, 24f);
            var p = c + new Vector3((float)rng.NextDouble() * (64f - 2f * r) - (32f - r), 0f, (float)rng.NextDouble() * (64f - 2f * r) - (32f - r));
            if (p.magnitude > gen.m_worldRadius || (gen.GetBiome(p) & location.m_biome) == 0) continue;
            p.y = gen.GetHeight(p.x, p.z); float alt = p.y - m_waterLevel;
            if (alt < location.m_minAltitude || alt > location.m_maxAltitude) continue;
            if (location.m_minDistanceFromSimilar > 0f && HaveLocationInRange(location, p)) continue;
            RegisterLocation(location, p, false); placed++;
        }
        iterationsPkg.Write(attempts); iterationsPkg.Write(placed);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name = ""; public GameObject m_prefab;
        public Heightmap.Biome m_biome; public int m_amount = 10;
    }
    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new();
    public bool m_forceRebuild; public int m_rebuilds; public Heightmap.Biome m_builtFor;
    public void Awake() { instance = this; WorldContent.SetupClutter(this); }
    // Ground cover is rebuilt for the biome under the player when asked.
    public void Update()
    {
        var p = Player.m_localPlayer; if (!p || WorldGenerator.instance == null) return;
        var biome = WorldGenerator.instance.GetBiome(p.transform.position);
        if (!m_forceRebuild && biome == m_builtFor) return;
        m_forceRebuild = false; m_builtFor = biome; m_rebuilds++;
    }
}
