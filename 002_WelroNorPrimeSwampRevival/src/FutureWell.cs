/*
 * During restored generation, carves a shallow pool at the well location and caps the vegetation
 * clearing radius around the tower. A SpawnLocation prefix pushes the well's origin and rotation
 * onto a stack that a finalizer pops. A postfix on Expand World Data's terrain handling reads the
 * top frame once and lowers nearby vertices toward water level. A PlaceLocations prefix records
 * the tower position, and the matching postfix shrinks the clear areas centred on it.
 */
using BepInEx;
using ExpandWorldData;
using ExpandWorldData.Locations;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WelroNor.PrimeSwampRevival {
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    static class WellTerrainContext {
        /// <summary>
        /// Frames link through Previous, so nested SpawnLocation calls restore the outer frame.
        /// </summary>
        internal static Frame Current;
        internal sealed class Frame { internal Vector3 Origin; internal Quaternion Rotation; internal Frame Previous; internal bool Applied; }
        [HarmonyPriority(int.MaxValue)]
        static void Prefix(ZoneSystem.ZoneLocation __0, Vector3 __2, Quaternion __3, ZoneSystem.SpawnMode __4, out Frame __state) {
            __state = null;
            if (FutureGeneration.Current?.Restored != true || __4 == ZoneSystem.SpawnMode.Client ||
                Integration.Name(__0) != "PrimeSwampWell1")
                return;
            __state = new Frame { Origin = __2, Rotation = __3, Previous = Current };
            Current = __state;
        }
        /// <summary>
        /// Runs whether or not SpawnLocation threw, pops the frame, and passes the exception on
        /// unchanged.
        /// </summary>
        static Exception Finalizer(Frame __state, Exception __exception) {
            if (__state != null) Current = __state.Previous;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(LocationObjectDataAndSwap), nameof(LocationObjectDataAndSwap.HandleTerrain))]
    static class ExcavateWellInterior {
        static readonly FieldInfo Build = AccessTools.Field(typeof(Heightmap), "m_buildData");
        static readonly FieldInfo Heights = AccessTools.Field(Build.FieldType, "m_baseHeights");
        static void Postfix() {
            var context = WellTerrainContext.Current;
            if (context == null || context.Applied || FutureGeneration.Current?.Restored != true) return;
            // Set before the work, so a failed attempt is not repeated within the same spawn.
            context.Applied = true;
            try {
                // The pool centre sits CenterZ along the location's rotated forward axis.
                Vector3 center = context.Origin + context.Rotation *
                    new Vector3(0f, 0f, LocationTerrainPolicy.CenterZ);
                Heightmap heightmap = Heightmap.FindHeightmap(center);
                if (!heightmap) return;
                float ground = ZoneSystem.instance.GetGroundHeight(center);
                float water = ZoneSystem.instance.m_waterLevel;
                if (!LocationTerrainPolicy.Reachable(ground, water)) {
                    PrimeSwampRevivalPlugin.Instance?.Note(
                        "WELL_WATER_SKIPPED natural water requires more than 6m excavation at " + center);
                    return;
                }
                // With OuterRadius 1.5, this passes only while the heightmap scale is at most
                // about 1.59 (2.25 / 1.415).
                if (LocationTerrainPolicy.OuterRadius + 1.415f * heightmap.m_scale > 3.75f) return;

                heightmap.WorldToVertex(center, out int cx, out int cz);
                // E.g. scale 1 gives reach 3 and a 7 by 7 vertex window; the bounds check keeps
                // the window clear of the edges.
                int reach = Mathf.CeilToInt(LocationTerrainPolicy.OuterRadius / heightmap.m_scale) + 1;
                if (cx - reach < 1 || cz - reach < 1 || cx + reach >= heightmap.m_width || cz + reach >= heightmap.m_width) return;

                int changed = 0;
                ExpandWorldData.Terrain.ChangeTerrain(center, delegate(Heightmap hm, TerrainFakeData data) {
                    var original = (List<float>)Heights.GetValue(Build.GetValue(hm));
                    var updates = new List<KeyValuePair<int, float>>(25);
                    Vector3 origin = hm.transform.position;
                    for (int z = cz - reach; z <= cz + reach; ++z) {
                        for (int x = cx - reach; x <= cx + reach; ++x) {
                            Vector3 world = origin + new Vector3((x - hm.m_width / 2) * hm.m_scale, 0f,
                                (z - hm.m_width / 2) * hm.m_scale);
                            float dx = world.x - center.x, dz = world.z - center.z;
                            float weight = LocationTerrainPolicy.Weight(Mathf.Sqrt(dx * dx + dz * dz));
                            if (weight <= 0f) continue;
                            // The row stride is width + 1 because the vertex grid has width + 1
                            // points per side.
                            int index = z * (hm.m_width + 1) + x;
                            float current = hm.GetHeight(x, z);
                            // Moves toward the target level by weight and never above current;
                            // e.g. current 30.5, level 29.65 and weight 0.5 give 30.075.
                            float target = Mathf.Min(current, Mathf.Lerp(current,
                                water - LocationTerrainPolicy.WaterDepth, weight));
                            // A single rejected vertex aborts the delegate before any SetHeight,
                            // so the pool is carved whole or not at all.
                            if (!LocationTerrainPolicy.Allowed(current, target, original[index])) return;
                            // Stored as an offset from the original base height; drops of 1 mm or
                            // less are skipped.
                            if (current - target > 0.001f) updates.Add(new KeyValuePair<int, float>(index, target - original[index]));
                        }
                    }
                    foreach (KeyValuePair<int, float> update in updates) {
                        if (data.SetHeight(update.Key, update.Value)) ++changed;
                    }
                    if (changed > 0) data.MarkOperation(center, LocationTerrainPolicy.OuterRadius);
                });
                PrimeSwampRevivalPlugin.Instance?.Note("WELL_WATER initial-generation center=" + center +
                    " outerRadius=1.5 coreRadius=1 target=" +
                    (water - LocationTerrainPolicy.WaterDepth) + " vertices=" + changed);
            } catch (Exception e) {
                PrimeSwampRevivalPlugin.Instance?.Note("WELL_WATER_FAILED retained building geometry: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
    static class TowerVegetationClearing {
        static readonly Type Area = typeof(ZoneSystem).GetNestedType("ClearArea",
            BindingFlags.NonPublic | BindingFlags.Public);
        static readonly FieldInfo Center = AccessTools.Field(Area, "m_center");
        static readonly FieldInfo Radius = AccessTools.Field(Area, "m_radius");
        [HarmonyPriority(int.MinValue)]
        static void Prefix(Vector2s __0, out Vector3? __state) {
            __state = null;
            if (FutureGeneration.Current?.Restored != true || FutureGeneration.Current.Zone != __0) return;
            if (ZoneSystem.instance.m_locationInstances.TryGetValue(__0, out var location) && !location.m_placed &&
                Integration.Name(location.m_location) == "PrimeSwampTower1")
                __state = location.m_position;
        }
        static void Postfix(Vector3? __state, object __4) {
            if (__state == null) return;
            // Caps at TowerClearRadius only those clear areas centred within 0.1 m horizontally of
            // the tower; smaller radii are kept.
            foreach (object area in (System.Collections.IList)__4) {
                Vector3 delta = (Vector3)Center.GetValue(area) - __state.Value;
                delta.y = 0f;
                if (delta.sqrMagnitude < 0.01f)
                    Radius.SetValue(area, Mathf.Min((float)Radius.GetValue(area), LocationTerrainPolicy.TowerClearRadius));
            }
        }
    }
}
