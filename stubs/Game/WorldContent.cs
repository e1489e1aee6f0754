// Stand-in for the game's world content: zone prefab, vegetation, swamp locations, spawn lists, weather and music tables.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class WorldContent
{
    public static readonly List<GameObject> Assets = new();
    public static GameObject ZonePrefab;
    public static SpawnSystemList SpawnLists;
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new(), PrimeLocations = new();
    public static readonly List<ZoneSystem.ZoneVegetation> Vegetation = new();
    public static readonly List<ClutterSystem.Clutter> Clutter = new();
    static List<GameObject> s_into;

    public static readonly string[] PrimeNames = {
        "PrimeSwampHut1", "PrimeSwampHut2", "PrimeSwampHut3", "PrimeSwampHut4", "PrimeSwampHut5", "PrimeSwampHut6", "PrimeSwampHut7", "PrimeSwampHut8",
        "PrimeSwampWell1", "PrimeSwampBogWitch1", "PrimeSwampStatue1", "PrimeSwampChurch1", "PrimeSwampSquare1", "PrimeSwampTower1",
        "PrimeSwampRuin1", "PrimeSwampRuin2", "PrimeSwampCastle1" };

    // A prefab root built inactive so nothing wakes before it is marked as an asset.
    public static GameObject Root(string name, bool asset = true)
    {
        var g = new GameObject(name); g.SetActive(false);
        if (asset) Assets.Add(g);
        return g;
    }
    static GameObject Prefab(string name, bool persistent = true)
    {
        var g = Root(name, false); var v = g.AddComponent<ZNetView>(); v.m_persistent = persistent; v.m_type = ZDO.ObjectType.Solid;
        s_into.Add(g); return g;
    }
    static GameObject Find(string name) => s_into.FirstOrDefault(p => p && p.name == name);
    static void Piece(GameObject root, string prefab, float x, float z, float yaw = 0f, float y = 0f)
    {
        // Location pieces here are empty child objects that carry only a prefab name and a pose,
        // and ZoneSystem.SpawnLocation spawns the named prefab for each one, whereas the game's
        // location prefabs hold the objects themselves.
        var c = new GameObject(prefab); c.transform.SetParent(root.transform, false);
        c.transform.localPosition = new Vector3(x, y, z); c.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
    }
    static ZoneSystem.ZoneLocation Location(string name, int quantity, float radius, params (string prefab, float x, float z, float yaw)[] pieces)
    {
        var root = Root(name);
        foreach (var p in pieces) Piece(root, p.prefab, p.x, p.z, p.yaw);
        return new ZoneSystem.ZoneLocation
        {
            m_name = name, m_prefabName = name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(root), m_biome = Heightmap.Biome.Swamp,
            m_quantity = quantity, m_exteriorRadius = radius, m_interiorRadius = radius * 0.6f, m_minDistanceFromSimilar = 160f, m_hash = name.GetStableHashCode(),
            m_minAltitude = -2f, m_maxAltitude = 30f
        };
    }
    static (string, float, float, float)[] Hut(int variant) => new (string, float, float, float)[] {
        ("wood_wall", 0f, 3f, 0f), ("wood_wall", 0f, -3f, 0f), ("wood_wall", 3f, 0f, 90f), ("wood_wall", -3f, 0f, 90f),
        ("piece_chest_wood", 1f + variant * 0.2f, 1f, 0f), ("Rock_3", 6f, variant - 3f, 0f) };

    public static void Build(List<GameObject> into)
    {
        s_into = into; Assets.Clear(); Locations.Clear(); PrimeLocations.Clear(); Vegetation.Clear(); Clutter.Clear();
        var tree = Prefab("SwampTree1"); var bush = Prefab("Bush01_swamp");
        tree.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Vegetation")) { name = "swamptree_bark", mainTexture = new Texture2D(512, 512) { name = "swamptree_bark_d" } };
        var draugr = Find("Draugr");
        var spawner = Prefab("Spawner_Draugr"); var cs = spawner.AddComponent<CreatureSpawner>(); cs.m_creaturePrefab = draugr;
        var pile = Prefab("Spawner_DraugrPile"); var sa = pile.AddComponent<SpawnArea>(); sa.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = draugr });

        var lists = Root("_SpawnLists"); SpawnLists = lists.AddComponent<SpawnSystemList>();
        if (draugr) SpawnLists.m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_name = "Draugr_swamp", m_prefab = draugr, m_biome = Heightmap.Biome.Swamp, m_maxSpawned = 2, m_spawnInterval = 300f, m_spawnChance = 30f,
            m_spawnDistance = 30f, m_spawnRadiusMin = 40f, m_spawnRadiusMax = 80f, m_spawnAtDay = false, m_spawnAtNight = true, m_groupSizeMin = 1, m_groupSizeMax = 2,
            m_minAltitude = -1f, m_maxAltitude = 30f, m_huntPlayer = true
        });
        ZonePrefab = Root("_ZoneCtrl", false); into.Add(ZonePrefab);
        ZonePrefab.AddComponent<Heightmap>();
        ZonePrefab.AddComponent<SpawnSystem>().m_spawnLists.Add(SpawnLists);

        for (int i = 1; i <= 5; i++) Locations.Add(Location("SwampHut" + i, 3, 10f, Hut(i)));
        Locations.Add(Location("SwampWell1", 3, 8f, ("Rock_3", 2f, 0f, 0f), ("Rock_3", -2f, 0f, 0f), ("Rock_3", 0f, 2f, 0f), ("Rock_3", 0f, -2f, 0f)));
        Locations.Add(Location("SwampRuin1", 3, 12f, ("wood_wall", 0f, 4f, 0f), ("wood_wall", 4f, 0f, 90f), ("Rock_3", -3f, -3f, 0f)));
        Locations.Add(Location("SwampRuin2", 2, 12f, ("wood_wall", 0f, -4f, 0f), ("Rock_3", 3f, 3f, 0f), ("Rock_3", -3f, 3f, 0f)));
        Locations.Add(Location("StoneTowerRuins04", 2, 12f, ("Rock_3", 0f, 0f, 0f), ("Rock_3", 2f, 2f, 0f), ("wood_wall", -3f, 0f, 90f)));
        Locations.Add(Location("Runestone_Swamp", 3, 6f, ("Rock_3", 0f, 0f, 0f)));
        Locations.Add(Location("Grave1", 3, 8f, ("Rock_3", 0f, 0f, 0f), ("Rock_3", 1.5f, 0f, 0f)));
        Locations.Add(Location("Crypt2", 3, 12f, ("Rock_3", 0f, 0f, 0f), ("wood_wall", 0f, 5f, 0f), ("Spawner_Draugr", 0f, -4f, 0f)));
        foreach (var name in PrimeNames)
        {
            var l = name.StartsWith("PrimeSwampHut") ? Location(name, 0, 12f, Hut(name[^1] - '0'))
                : Location(name, 0, 14f, ("wood_wall", 0f, 4f, 0f), ("wood_wall", 4f, 0f, 90f), ("piece_chest_wood", -2f, 2f, 0f), ("Rock_3", 5f, -5f, 0f));
            l.m_enable = false; PrimeLocations.Add(l);
        }
        Vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "SwampTree1", m_prefab = tree, m_biome = Heightmap.Biome.Swamp, m_min = 3f, m_max = 6f, m_minAltitude = -1f, m_maxAltitude = 30f });
        Vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "Bush01_swamp", m_prefab = bush, m_biome = Heightmap.Biome.Swamp, m_min = 2f, m_max = 4f, m_minAltitude = -1f, m_maxAltitude = 30f });
        Clutter.Add(new ClutterSystem.Clutter { m_name = "swamp grass", m_prefab = Root("clutter_swampgrass"), m_biome = Heightmap.Biome.Swamp });
        Clutter.Add(new ClutterSystem.Clutter { m_name = "meadow grass", m_prefab = Root("clutter_grass"), m_biome = Heightmap.Biome.Meadows });
    }

    public static void SetupZoneSystem(ZoneSystem zs)
    {
        zs.m_zonePrefab = ZonePrefab;
        foreach (var l in Locations) zs.AddLocation(l, true);
        foreach (var l in PrimeLocations) zs.AddLocation(l, false);
        zs.m_vegetation = new List<ZoneSystem.ZoneVegetation>(Vegetation);
    }
    public static void SetupClutter(ClutterSystem cs) => cs.m_clutter = new List<ClutterSystem.Clutter>(Clutter);

    public static void SetupEnvironments(EnvMan env)
    {
        foreach (var n in new[] { "Clear", "Misty", "Rain", "DeepForest Mist", "SwampRain" })
            env.m_environments.Add(new EnvSetup { m_name = n, m_default = n == "Clear", m_isWet = n.Contains("Rain"), m_fogDensity = n == "SwampRain" ? 0.05f : 0.01f });
        BiomeEnvSetup B(string name, Heightmap.Biome b, string day, string night, params (string env, float w)[] envs)
        {
            var s = new BiomeEnvSetup { m_name = name, m_biome = b, m_musicDay = day, m_musicNight = night };
            foreach (var e in envs) s.m_environments.Add(new EnvEntry { m_environment = e.env, m_weight = e.w, m_env = env.GetEnv(e.env) });
            return s;
        }
        env.m_biomes.Add(B("Meadows", Heightmap.Biome.Meadows, "meadows", "night", ("Clear", 3f), ("Misty", 1f), ("Rain", 1f)));
        env.m_biomes.Add(B("BlackForest", Heightmap.Biome.BlackForest, "forest", "night", ("DeepForest Mist", 2f), ("Rain", 1f)));
        env.m_biomes.Add(B("Swamp", Heightmap.Biome.Swamp, "swamp", "swamp", ("SwampRain", 1f)));
        env.m_biomes.Add(B("Ocean", Heightmap.Biome.Ocean, "ocean", "ocean", ("Clear", 1f), ("Rain", 1f)));
    }

    public static void SetupMusic(MusicMan mm)
    {
        foreach (var n in new[] { "morning", "evening", "meadows", "forest", "swamp", "ocean", "night", "boss" })
            mm.m_music.Add(new MusicMan.NamedMusic
            {
                m_name = n, m_clips = new[] { AudioClip.Create(n, 44100 * 60, 2, 44100, false) }, m_volume = 0.5f,
                m_ambientMusic = n != "boss" && n != "morning" && n != "evening", m_loop = n == "boss", m_resume = true
            });
    }
}
