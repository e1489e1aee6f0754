// Stand-in for the world-data mod: blueprints, their object factory, terrain changes and location spacing.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ExpandWorldData.Data {
    public enum SetResult { Success, NotFound, Failure }

    public class BlueprintObject {
        public string Prefab;
        public Vector3 Pos;
        public float Rot;
        public float Chance = 1f;
        public string Data;
    }

    public class Blueprint {
        public string Name;
        public float Terrain;
        public List<BlueprintObject> Objects = new();
    }

    public static class BlueprintManager {
        public static readonly Dictionary<string, Blueprint> Blueprints = new();

        // Reads "[Name] terrain=R" sections, each followed by "prefab x y z [rotY] [chance] [key:value,...]" lines;
        // a prefab that is not in the scene names a nested blueprint.
        public static void Load(string path) {
            Blueprints.Clear();
            if (!File.Exists(path)) { EWD.Warn("no blueprint file " + path); return; }
            Blueprint current = null;
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (line.StartsWith("[")) {
                    int end = line.IndexOf(']');
                    current = new Blueprint { Name = line.Substring(1, end - 1) };
                    foreach (var option in line.Substring(end + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                        if (option.StartsWith("terrain=")) current.Terrain = DataFile.Float(option.Substring(8));
                    Blueprints[current.Name] = current;
                    continue;
                }
                if (current == null || t.Length < 4) { EWD.Warn("blueprint line skipped: " + line); continue; }
                current.Objects.Add(new BlueprintObject {
                    Prefab = t[0],
                    Pos = new Vector3(DataFile.Float(t[1]), DataFile.Float(t[2]), DataFile.Float(t[3])),
                    Rot = t.Length > 4 ? DataFile.Float(t[4]) : 0f,
                    Chance = t.Length > 5 ? DataFile.Float(t[5], 1f) : 1f,
                    Data = t.Length > 6 ? t[6] : null,
                });
            }
            EWD.Log("blueprints: " + Blueprints.Count + " loaded (" + Blueprints.Values.Sum(b => b.Objects.Count) + " object lines)");
        }

        public static bool TryGet(string name, out Blueprint blueprint) {
            blueprint = null;
            return name != null && Blueprints.TryGetValue(name, out blueprint);
        }
    }

    public static class DataManager {
        // Creates an object and writes its data ("key:value,..." pairs) into its ZDO.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(GameObject prefab, Vector3 pos, Quaternion rot, string data) {
            var obj = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, rot);
            var view = obj ? obj.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || string.IsNullOrEmpty(data)) return obj;
            foreach (var pair in data.Split(',')) {
                var kv = pair.Split(':');
                if (kv.Length != 2) continue;
                if (int.TryParse(kv[1], out var number)) view.GetZDO().Set(kv[0], number);
                else view.GetZDO().Set(kv[0], kv[1]);
            }
            return obj;
        }
    }
}

namespace ExpandWorldData {
    public static class Create {
        // Creates a blueprint object that carries no data of its own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SharedBPO(GameObject prefab, Vector3 pos, Quaternion rot) => UnityEngine.Object.Instantiate<GameObject>(prefab, pos, rot);
    }

    public static class Terrain {
        // Lets the action edit the heights of the heightmap under the point, then writes them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ChangeTerrain(Vector3 pos, Action<Heightmap, TerrainFakeData> action) {
            var heightmap = Heightmap.FindHeightmap(pos);
            if (!heightmap) return;
            var data = new TerrainFakeData(heightmap);
            action(heightmap, data);
            data.Apply();
        }
    }

    // Pending height changes for one heightmap: an offset from the base height per vertex index.
    public class TerrainFakeData {
        static readonly FieldInfo Build = AccessTools.Field(typeof(Heightmap), "m_buildData");
        public readonly Heightmap Heightmap;
        public readonly List<float> Heights;
        public readonly Dictionary<int, float> Levels = new();
        public readonly List<(Vector3, float)> Operations = new();

        public TerrainFakeData(Heightmap heightmap) {
            Heightmap = heightmap;
            var build = Build?.GetValue(heightmap);
            Heights = build == null ? null : AccessTools.Field(build.GetType(), "m_baseHeights")?.GetValue(build) as List<float>;
        }
        public bool SetHeight(int index, float level) {
            if (Heights == null || index < 0 || index >= Heights.Count || float.IsNaN(level)) return false;
            Levels[index] = level;
            return true;
        }
        public void MarkOperation(Vector3 pos, float radius) => Operations.Add((pos, radius));
        public void Apply() {
            if (Levels.Count == 0) return;
            foreach (var pair in Levels) Heightmap.SetHeightOffset(pair.Key, pair.Value);
            EWD.Log("terrain: " + Levels.Count + " vertices changed at " + string.Join(", ", Operations.Select(o => o.Item1 + " r=" + o.Item2)));
        }
    }
}

namespace ExpandWorldData.Locations {
    public static class LocationObjectDataAndSwap {
        // Spawns the blueprint of a location at its position and rotation, then shapes the terrain under it.
        public static void SpawnBlueprint(ZoneSystem.ZoneLocation location, Vector3 pos, Quaternion rot, List<GameObject> spawned) {
            var name = DataFile.Name(location);
            if (!Data.BlueprintManager.TryGet(name, out var blueprint)) return;
            var random = new System.Random(name.GetStableHashCode() ^ Mathf.RoundToInt(pos.x) * 73856093 ^ Mathf.RoundToInt(pos.z) * 19349663);
            levelCenter = pos;
            levelRadius = blueprint.Terrain;
            levelHeight = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
            int count = Spawn(blueprint, pos, rot, random, 0, 0f, spawned);
            HandleTerrain(pos, blueprint.Terrain);
            EWD.Log("spawned blueprint " + name + " at " + pos + ": " + count + " objects");
        }

        // Objects stand on the ground plus their own height plus the lift of the blueprints they are nested in.
        static Vector3 levelCenter;
        static float levelRadius, levelHeight;
        // The ground under a point, as it will be once HandleTerrain has levelled the location's area.
        static float Ground(Vector3 p) {
            float dx = p.x - levelCenter.x, dz = p.z - levelCenter.z;
            return dx * dx + dz * dz <= levelRadius * levelRadius ? levelHeight : ZoneSystem.instance.GetGroundHeight(p);
        }
        static int Spawn(Data.Blueprint blueprint, Vector3 pos, Quaternion rot, System.Random random, int depth, float lift, List<GameObject> spawned) {
            int count = 0;
            foreach (var o in blueprint.Objects) {
                if (o.Chance < 1f && random.NextDouble() >= o.Chance) continue;
                var point = pos + rot * o.Pos;
                var rotation = rot * Quaternion.Euler(0f, o.Rot, 0f);
                var prefab = DataFile.Prefab(o.Prefab);
                if (prefab) {
                    if (ZoneSystem.instance) point.y = Ground(point) + lift + o.Pos.y;
                    var obj = o.Data == null ? Create.SharedBPO(prefab, point, rotation) : Data.DataManager.Instantiate(prefab, point, rotation, o.Data);
                    if (!obj) continue;
                    count++;
                    spawned?.Add(obj);
                } else if (depth < 8 && Data.BlueprintManager.TryGet(o.Prefab, out var nested)) count += Spawn(nested, point, rotation, random, depth + 1, lift + o.Pos.y, spawned);
                else EWD.Warn(blueprint.Name + ": no prefab or blueprint " + o.Prefab);
            }
            return count;
        }

        // Levels the ground within the radius to the height at the centre (nothing when the radius is 0).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleTerrain(Vector3 pos, float radius) {
            if (radius <= 0f || !ZoneSystem.instance) return;
            float target = ZoneSystem.instance.GetGroundHeight(pos);
            Terrain.ChangeTerrain(pos, (heightmap, data) => {
                if (data.Heights == null) return;
                heightmap.WorldToVertex(pos, out int cx, out int cz);
                int reach = Mathf.CeilToInt(radius / heightmap.m_scale);
                for (int z = Math.Max(0, cz - reach); z <= Math.Min(heightmap.m_width, cz + reach); z++)
                    for (int x = Math.Max(0, cx - reach); x <= Math.Min(heightmap.m_width, cx + reach); x++) {
                        float dx = (x - cx) * heightmap.m_scale, dz = (z - cz) * heightmap.m_scale;
                        if (dx * dx + dz * dz > radius * radius) continue;
                        int index = z * (heightmap.m_width + 1) + x;
                        if (index < data.Heights.Count && Mathf.Abs(heightmap.GetHeight(x, z) - target) > 0.01f)
                            data.SetHeight(index, target - data.Heights[index]);
                    }
                data.MarkOperation(pos, radius);
            });
        }
    }

    public static class LocationExtra {
        public static readonly Dictionary<ZoneSystem.ZoneLocation, string[]> Groups = new();

        // True when the target is the location's name, its group or one of its extra groups.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool MatchesTarget(ZoneSystem.ZoneLocation location, string target) =>
            location != null && !string.IsNullOrEmpty(target) &&
            (DataFile.Name(location) == target || location.m_group == target || Groups.TryGetValue(location, out var groups) && groups.Contains(target));
    }

    public static class HaveLocationInRange {
        public static ZoneSystem.ZoneLocation Planning;
        static FieldInfo locationField;

        // Prefix of the game's location planner: remembers which location is being planned.
        public static void Planner(object __instance) {
            EWD.EnsureLoaded();
            locationField ??= __instance.GetType().GetField("location", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Planning = locationField?.GetValue(__instance) as ZoneSystem.ZoneLocation;
        }

        // True when a placed or planned location of the same asset (or, without one, of the planned name) or of the
        // group lies closer than the radius.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InRange(ZoneSystem zone, Vector3 point, SoftReferenceableAssets.AssetID prefab, string group, float radius) {
            var name = Planning != null ? DataFile.Name(Planning) : null;
            foreach (var instance in zone.m_locationInstances.Values) {
                var l = instance.m_location;
                if (l == null) continue;
                bool same = prefab.IsValid ? l.m_prefab.IsValid && l.m_prefab.m_assetID.Equals(prefab) : name != null && DataFile.Name(l) == name;
                same = same || LocationExtra.MatchesTarget(l, group);
                if (same && Vector3.Distance(instance.m_position, point) < radius) return true;
            }
            return false;
        }
    }
}
