// Stand-in for the world-data mod: the plugin, its data folder reader and its world-start hooks.
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExpandWorldData {
    [BepInPlugin("expand_world_data", "Expand World Data", "1.0.0")]
    public class EWD : BaseUnityPlugin {
        public static EWD Instance;
        public static string DataFolder;
        public static ZoneSystem LoadedFor;
        public static EnvMan EnvFor;
        public static ClutterSystem ClutterFor;

        void Awake() {
            Instance = this;
            DataFolder = Path.Combine(Path.GetDirectoryName(Info.Location), "Data");
            var harmony = new Harmony("expand_world_data");
            harmony.PatchAll(typeof(EWD).Assembly);
            // The world start is the zone system's own start when it has one, else its Awake.
            var start = AccessTools.DeclaredMethod(typeof(ZoneSystem), "Start");
            var awake = AccessTools.DeclaredMethod(typeof(ZoneSystem), "Awake");
            var hook = new HarmonyMethod(typeof(EWD), nameof(EnsureLoaded));
            if (start != null) harmony.Patch(start, prefix: hook);
            else if (awake != null) harmony.Patch(awake, postfix: hook);
            var planner = typeof(ZoneSystem).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(t => t.Name.Contains("GenerateLocationsTimeSliced") && t.GetField("location", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null);
            if (planner != null) harmony.Patch(AccessTools.Method(planner, "MoveNext"), prefix: new HarmonyMethod(typeof(Locations.HaveLocationInRange), nameof(Locations.HaveLocationInRange.Planner)) { priority = Priority.First });
            Log("data folder " + DataFolder);
        }
        void Update() => EnsureLoaded();

        public static void Log(string text) { if (Instance) Instance.Logger.LogInfo(text); else Console.WriteLine("[Info   :Expand World Data] " + text); }
        public static void Warn(string text) { if (Instance) Instance.Logger.LogWarning(text); else Console.WriteLine("[Warning:Expand World Data] " + text); }

        // Loads the data folder once per world and applies each part once its game system exists.
        public static void EnsureLoaded() {
            var zone = ZoneSystem.instance;
            if (zone && ZNetScene.instance && LoadedFor != zone) {
                LoadedFor = zone;
                Spawn.SpawnManager.Reset();
                Data.BlueprintManager.Load(Path.Combine(DataFolder, "blueprints.txt"));
                Vegetation.VegetationManager.LoadAndApply();
                Locations.LocationManager.LoadAndApply();
            }
            if (!LoadedFor || LoadedFor != zone) return;
            if (EnvMan.instance && EnvFor != EnvMan.instance) {
                EnvFor = EnvMan.instance;
                Environment.EnvironmentManager.Initialize();
                Biome.BiomeManager.Initialize();
            }
            if (ClutterSystem.instance && ClutterFor != ClutterSystem.instance) {
                ClutterFor = ClutterSystem.instance;
                Clutter.ClutterManager.Set();
            }
        }
    }

    // One data line: a key (prefab, location or biome name) followed by name=value pairs.
    public class Entry {
        public string Key;
        public Dictionary<string, string> Values = new();
        public string Get(string name, string fallback = null) => Values.TryGetValue(name, out var v) ? v : fallback;
    }

    public static class DataFile {
        static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");
        public static T Copy<T>(T item) => (T)Clone.Invoke(item, null);

        public static List<Entry> Read(string file) {
            var result = new List<Entry>();
            var path = Path.Combine(EWD.DataFolder ?? "", file);
            if (!File.Exists(path)) return result;
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var entry = new Entry { Key = parts[0] };
                foreach (var p in parts.Skip(1)) {
                    int eq = p.IndexOf('=');
                    if (eq > 0) entry.Values[p.Substring(0, eq)] = p.Substring(eq + 1);
                }
                result.Add(entry);
            }
            return result;
        }

        // Writes every m_ value of the entry into the same-named field of the target.
        public static void Apply(object target, Entry entry) {
            foreach (var pair in entry.Values) {
                if (!pair.Key.StartsWith("m_", StringComparison.Ordinal)) continue;
                var field = AccessTools.Field(target.GetType(), pair.Key);
                if (field == null) { EWD.Warn(entry.Key + ": " + target.GetType().Name + " has no field " + pair.Key); continue; }
                try { field.SetValue(target, Convert(field.FieldType, pair.Value)); }
                catch (Exception e) { EWD.Warn(entry.Key + ": bad value " + pair.Key + "=" + pair.Value + " (" + e.GetBaseException().Message + ")"); }
            }
        }

        public static object Convert(Type type, string value) {
            if (type == typeof(string)) return value;
            if (type == typeof(GameObject)) return Prefab(value);
            if (type.IsEnum) return Enum.Parse(type, value.Replace('|', ','), true);
            if (type == typeof(bool)) return bool.Parse(value);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static GameObject Prefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        public static float Float(string text, float fallback = 0f) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        public static Heightmap.Biome Biome(string text) => (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), text.Replace('|', ','), true);
        public static string Name(ZoneSystem.ZoneLocation l) => string.IsNullOrEmpty(l.m_prefabName) ? l.m_name : l.m_prefabName;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class SceneStart { static void Postfix() => EWD.EnsureLoaded(); }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))]
    static class ZoneStart {
        static readonly HashSet<Heightmap.Biome> reported = new();
        static ZoneSystem reportedFor;
        [HarmonyPriority(Priority.First)]
        static void Prefix() => EWD.EnsureLoaded();
        // Reports, once per world and biome, the first spawned zone whose biome has custom data.
        static void Postfix(Vector2s __0, bool __result) {
            if (!__result || WorldGenerator.instance == null) return;
            if (reportedFor != ZoneSystem.instance) { reportedFor = ZoneSystem.instance; reported.Clear(); }
            var biome = WorldGenerator.instance.GetBiome(ZoneSystem.GetZonePos(__0));
            if (!Biome.BiomeManager.TryGetData(biome, out var data) || !reported.Add(biome)) return;
            Biome.BiomeManager.TryGetColor(biome, out var color);
            var rgb = string.Join(",", new[] { color.r, color.g, color.b }.Select(v => v.ToString("F2", CultureInfo.InvariantCulture)));
            EWD.Log("zone " + __0 + " " + biome + " uses custom biome data " + data + ": color=" + rgb + " terrain=" +
                Biome.BiomeManager.GetTerrain(biome) + " nature=" + Biome.BiomeManager.GetNature(biome));
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    static class LocationSpawn {
        // Runs before other postfixes, so the blueprint's objects exist when they look.
        [HarmonyPriority(Priority.First)]
        static void Postfix(ZoneSystem.ZoneLocation __0, Vector3 __2, Quaternion __3, ZoneSystem.SpawnMode __4, object[] __args) {
            if (__0 == null || __4 == ZoneSystem.SpawnMode.Client || !Locations.LocationManager.IsBlueprint(__0)) return;
            // The game's list of objects spawned for the location, when it passes one.
            var spawned = __args.Length > 5 ? __args[5] as List<GameObject> : null;
            Locations.LocationObjectDataAndSwap.SpawnBlueprint(__0, __2, __3, spawned);
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    static class SpawnStart {
        [HarmonyPriority(Priority.First)]
        static void Prefix(SpawnSystem __instance) => Spawn.SpawnManager.Ensure(__instance);
    }
}
