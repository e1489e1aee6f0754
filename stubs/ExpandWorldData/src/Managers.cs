// Stand-in for the world-data mod: the table managers (vegetation, locations, clutter, spawns, biomes, environments).
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ExpandWorldData.Vegetation {
    public static class VegetationManager {
        public static List<ZoneSystem.ZoneVegetation> DefaultEntries = new();
        public static bool Customized;
        static ZoneSystem capturedFor;

        // The configured entries replace the game's entries for the same prefab; the others stay.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Data.SetResult LoadAndApply() {
            var zone = ZoneSystem.instance;
            if (!zone) return Data.SetResult.Failure;
            if (capturedFor != zone) { capturedFor = zone; DefaultEntries = new(zone.m_vegetation); }
            var configured = new List<ZoneSystem.ZoneVegetation>();
            foreach (var e in DataFile.Read("vegetation.txt")) {
                var prefab = DataFile.Prefab(e.Key);
                if (!prefab) { EWD.Warn("vegetation: no prefab " + e.Key); continue; }
                var donor = DefaultEntries.FirstOrDefault(v => v.m_prefab && v.m_prefab.name == e.Key) ?? DefaultEntries.FirstOrDefault();
                var entry = donor != null ? DataFile.Copy(donor) : new ZoneSystem.ZoneVegetation();
                entry.m_prefab = prefab;
                entry.m_enable = true;
                DataFile.Apply(entry, e);
                configured.Add(entry);
            }
            Customized = configured.Count > 0;
            if (!Customized) { zone.m_vegetation = new(DefaultEntries); return Data.SetResult.NotFound; }
            var names = new HashSet<string>(configured.Select(v => v.m_prefab.name));
            zone.m_vegetation = configured.Concat(DefaultEntries.Where(v => !v.m_prefab || !names.Contains(v.m_prefab.name))).ToList();
            EWD.Log("vegetation: " + configured.Count + " configured entries, " + zone.m_vegetation.Count + " in the table");
            return Data.SetResult.Success;
        }
    }
}

namespace ExpandWorldData.Locations {
    public static class LocationManager {
        public static List<ZoneSystem.ZoneLocation> DefaultEntries = new();
        public static readonly HashSet<ZoneSystem.ZoneLocation> BlueprintLocations = new();
        static ZoneSystem capturedFor;

        public static bool IsBlueprint(ZoneSystem.ZoneLocation l) => BlueprintLocations.Contains(l) || !l.m_prefab.IsValid && Data.BlueprintManager.TryGet(DataFile.Name(l), out _);

        // Adds each configured location (a copy of its donor with the blueprint as content) to the game's list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadAndApply() {
            var zone = ZoneSystem.instance;
            if (!zone) return;
            if (capturedFor != zone) { capturedFor = zone; DefaultEntries = new(zone.m_locations); }
            BlueprintLocations.Clear();
            LocationExtra.Groups.Clear();
            var byHash = (Dictionary<int, ZoneSystem.ZoneLocation>)AccessTools.Field(typeof(ZoneSystem), "m_locationsByHash").GetValue(zone);
            var result = new List<ZoneSystem.ZoneLocation>();
            foreach (var e in DataFile.Read("locations.txt")) {
                if (!Data.BlueprintManager.TryGet(e.Key, out _)) { EWD.Warn("location " + e.Key + ": no blueprint"); continue; }
                var donorName = e.Get("donor", "");
                var donor = DefaultEntries.FirstOrDefault(l => DataFile.Name(l) == donorName)
                    ?? DefaultEntries.FirstOrDefault(l => (l.m_biome & Heightmap.Biome.Swamp) != 0);
                var location = donor != null ? DataFile.Copy(donor) : new ZoneSystem.ZoneLocation();
                location.m_prefabName = e.Key;
                location.m_name = e.Key;
                location.m_prefab = default;
                location.m_enable = true;
                location.m_hash = e.Key.GetStableHashCode();
                DataFile.Apply(location, e);
                var groups = e.Get("groups");
                if (groups != null) LocationExtra.Groups[location] = groups.Split(',');
                BlueprintLocations.Add(location);
                result.Add(location);
                if (byHash != null) byHash[e.Key.GetStableHashCode()] = location;
            }
            var names = new HashSet<string>(result.Select(DataFile.Name));
            zone.m_locations = result.Concat(DefaultEntries.Where(l => !names.Contains(DataFile.Name(l)))).ToList();
            EWD.Log("locations: " + result.Count + " blueprint locations added, " + zone.m_locations.Count + " in the table");
        }
    }
}

namespace ExpandWorldData.Clutter {
    public static class ClutterManager {
        public static List<ClutterSystem.Clutter> DefaultEntries = new();
        static ClutterSystem capturedFor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Set() {
            var system = ClutterSystem.instance;
            if (!system) return;
            if (capturedFor != system) { capturedFor = system; DefaultEntries = new(system.m_clutter); }
            var configured = new List<ClutterSystem.Clutter>();
            foreach (var e in DataFile.Read("clutter.txt")) {
                var prefab = DefaultEntries.FirstOrDefault(c => c.m_prefab && c.m_prefab.name == e.Key)?.m_prefab ?? DataFile.Prefab(e.Key);
                if (!prefab) { EWD.Warn("clutter: no prefab " + e.Key); continue; }
                var donor = DefaultEntries.FirstOrDefault(c => c.m_prefab && c.m_prefab.name == e.Key) ?? DefaultEntries.FirstOrDefault();
                var entry = donor != null ? DataFile.Copy(donor) : new ClutterSystem.Clutter();
                entry.m_prefab = prefab;
                DataFile.Apply(entry, e);
                configured.Add(entry);
            }
            var names = new HashSet<string>(configured.Select(c => c.m_prefab.name));
            system.m_clutter = configured.Concat(DefaultEntries.Where(c => !c.m_prefab || !names.Contains(c.m_prefab.name))).ToList();
            EWD.Log("clutter: " + configured.Count + " configured entries, " + system.m_clutter.Count + " in the table");
        }
    }
}

namespace ExpandWorldData.Spawn {
    public static class SpawnManager {
        public static List<(SpawnSystemList, List<SpawnSystem.SpawnData>)> Defaults;
        public static List<SpawnSystem.SpawnData> Override;
        static readonly HashSet<int> applied = new();

        public static void Reset() { Defaults = null; Override = null; applied.Clear(); }
        public static void Ensure(SpawnSystem system) { if (system && applied.Add(system.GetInstanceID())) ApplySpawnData(system); }

        // Keeps each list's own entries in Defaults, then gives the system's first list the configured table
        // (configured entries plus the defaults of prefabs the data does not name) and empties the others.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplySpawnData(SpawnSystem system) {
            Defaults ??= new();
            var lists = system.m_spawnLists.Where(l => l).ToList();
            foreach (var list in lists)
                if (!Defaults.Any(d => d.Item1 == list)) Defaults.Add((list, new List<SpawnSystem.SpawnData>(list.m_spawners)));
            Override ??= Build();
            if (Override == null) return;
            for (int i = 0; i < lists.Count; i++) lists[i].m_spawners = i == 0 ? new(Override) : new();
        }

        static List<SpawnSystem.SpawnData> Build() {
            var entries = DataFile.Read("spawns.txt");
            if (entries.Count == 0) return null;
            var defaults = Defaults.SelectMany(d => d.Item2).Distinct().ToList();
            var configured = new List<SpawnSystem.SpawnData>();
            foreach (var e in entries) {
                var prefab = DataFile.Prefab(e.Key);
                if (!prefab) { EWD.Warn("spawns: no prefab " + e.Key); continue; }
                var donor = defaults.FirstOrDefault(s => s.m_prefab && s.m_prefab.name == e.Key) ?? defaults.FirstOrDefault();
                var data = donor != null ? DataFile.Copy(donor) : new SpawnSystem.SpawnData();
                data.m_prefab = prefab;
                data.m_name = e.Key;
                data.m_enabled = true;
                DataFile.Apply(data, e);
                configured.Add(data);
            }
            var names = new HashSet<string>(configured.Select(s => s.m_prefab.name));
            EWD.Log("spawns: " + configured.Count + " configured entries");
            return configured.Concat(defaults.Where(s => !s.m_prefab || !names.Contains(s.m_prefab.name))).ToList();
        }
    }
}

namespace ExpandWorldData.Biome {
    public class BiomeData {
        public Heightmap.Biome Biome, Terrain, Nature;
        public Color Color;
        public bool HasColor;
        public override string ToString() => Biome + "/" + Terrain + "/" + Nature;
    }

    public static class BiomeManager {
        public static List<BiomeEnvSetup> Environments = new();
        public static readonly Dictionary<Heightmap.Biome, BiomeData> Biomes = new();

        // Reads biomes.txt: colour, terrain and nature mapping, environments ("name:weight,...") and music per biome.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize() {
            Biomes.Clear();
            Environments = new();
            if (!EnvMan.instance) return;
            foreach (var e in DataFile.Read("biomes.txt")) {
                var biome = DataFile.Biome(e.Key);
                var data = new BiomeData { Biome = biome, Terrain = DataFile.Biome(e.Get("terrain", e.Key)), Nature = DataFile.Biome(e.Get("nature", e.Key)) };
                var c = e.Get("color")?.Split(',');
                if (c != null && c.Length >= 3) { data.Color = new Color(DataFile.Float(c[0]), DataFile.Float(c[1]), DataFile.Float(c[2]), 1f); data.HasColor = true; }
                Biomes[biome] = data;
                var envs = e.Get("environments");
                if (envs == null) continue;
                var native = EnvMan.instance.m_biomes.FirstOrDefault(b => b.m_biome == biome);
                var setup = native != null ? DataFile.Copy(native) : new BiomeEnvSetup();
                var donorEntry = native?.m_environments.FirstOrDefault();
                setup.m_biome = biome;
                setup.m_environments = envs.Split(',').Select(item => {
                    var parts = item.Split(':');
                    var entry = donorEntry != null ? DataFile.Copy(donorEntry) : new EnvEntry();
                    entry.m_environment = parts[0];
                    entry.m_weight = parts.Length > 1 ? DataFile.Float(parts[1], 1f) : 1f;
                    entry.m_env = EnvMan.instance.GetEnv(parts[0]);
                    return entry;
                }).ToList();
                setup.m_musicDay = e.Get("musicDay", setup.m_musicDay);
                setup.m_musicNight = e.Get("musicNight", setup.m_musicNight);
                Environments.Add(setup);
            }
            if (Environments.Count > 0) SetupBiomeEnvs(Environments.Select(Copy).ToList());
            EWD.Log("biomes: " + Biomes.Count + " configured, environments for " + string.Join(",", Environments.Select(b => b.m_biome)));
        }

        static BiomeEnvSetup Copy(BiomeEnvSetup source) {
            var copy = DataFile.Copy(source);
            copy.m_environments = source.m_environments.Select(DataFile.Copy).ToList();
            return copy;
        }

        // Each given setup replaces the game's setup of the same biome.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupBiomeEnvs(List<BiomeEnvSetup> setups) {
            if (!EnvMan.instance) return;
            var biomes = EnvMan.instance.m_biomes;
            foreach (var setup in setups) {
                int index = biomes.FindIndex(b => b.m_biome == setup.m_biome);
                if (index >= 0) biomes[index] = setup; else biomes.Add(setup);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetColor(Heightmap.Biome biome, out Color color) {
            color = default;
            if (!Biomes.TryGetValue(biome, out var data) || !data.HasColor) return false;
            color = data.Color;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetData(Heightmap.Biome biome, out object data) {
            data = Biomes.TryGetValue(biome, out var value) ? value : null;
            return data != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Heightmap.Biome GetTerrain(Heightmap.Biome biome) => Biomes.TryGetValue(biome, out var d) ? d.Terrain : biome;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Heightmap.Biome GetNature(Heightmap.Biome biome) => Biomes.TryGetValue(biome, out var d) ? d.Nature : biome;
    }
}

namespace ExpandWorldData.Environment {
    public static class EnvironmentManager {
        // Reads environments.txt: each line adds (or replaces) an environment copied from another one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize() {
            if (!EnvMan.instance) return;
            var list = EnvMan.instance.m_environments;
            int added = 0;
            foreach (var e in DataFile.Read("environments.txt")) {
                var from = e.Get("copy", e.Key);
                var donor = list.FirstOrDefault(env => env.m_name == from) ?? list.FirstOrDefault();
                var env = donor != null ? DataFile.Copy(donor) : new EnvSetup();
                env.m_name = e.Key;
                DataFile.Apply(env, e);
                int index = list.FindIndex(x => x.m_name == e.Key);
                if (index >= 0) list[index] = env; else list.Add(env);
                added++;
            }
            EWD.Log("environments: " + added + " configured");
        }
    }
}
