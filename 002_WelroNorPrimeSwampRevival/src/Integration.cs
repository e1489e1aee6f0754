/*
 * Reconciles the vegetation, location, clutter and spawn tables loaded by Expand World Data with
 * the vanilla Swamp entries, and holds back Swamp visual overrides until the plugin reports its
 * visuals ready. Harmony postfixes on the data managers snapshot each configured table. The Apply
 * methods rebuild the live tables from those snapshots plus the managers' default entries, so they
 * can be re-run whenever the plugin's state changes. Vegetation and location snapshots belong to
 * the current ZoneSystem and are dropped when it changes. ZNetScene.Awake takes a tree material
 * snapshot first and reapplies the tables last, and ActivationWork splits the same reapplication
 * into named, ordered steps.
 */
using ExpandWorldData.Vegetation;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WelroNor.PrimeSwampRevival {
    internal static class Integration {
        /// <summary>
        /// Shallow copy through object.MemberwiseClone, so Merge and the ambient spawn code can
        /// change a biome or key on an entry without touching the instance the managers still hold.
        /// </summary>
        private static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Material copies of each swamp tree renderer as they were when first seen, keyed by
        /// renderer; entries are added once and pruned only after the renderer is destroyed.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> vanillaTrees = new();
        /// <summary>
        /// Per spawn list, the source table chosen in SpawnsLoaded before merging: the configured
        /// override or that list's default table; ApplyAmbientSpawns reads from it.
        /// </summary>
        private static readonly Dictionary<SpawnSystemList, List<SpawnSystem.SpawnData>> spawns = new();
        /// <summary>
        /// Ambient copies added to live spawner lists, kept so the next ApplyAmbientSpawns pass can
        /// remove exactly these and nothing else.
        /// </summary>
        private static readonly HashSet<SpawnSystem.SpawnData> ambientOwned = new();
        private static readonly SpawnRefreshGate spawnRefresh = new();
        /// <summary>
        /// Holds the same list references that were assigned to m_spawners, so later in-place
        /// ambient additions are included when a matching refresh restores them.
        /// </summary>
        private static readonly Dictionary<SpawnSystemList, List<SpawnSystem.SpawnData>> preparedSpawns = new();
        private static readonly FieldInfo spawnDefaults = AccessTools.Field(AccessTools.TypeByName("ExpandWorldData.Spawn.SpawnManager"), "Defaults");
        private static readonly FieldInfo spawnOverride = AccessTools.Field(AccessTools.TypeByName("ExpandWorldData.Spawn.SpawnManager"), "Override");
        /// <summary>
        /// Starts with the two built-in prefabs and only grows: SpawnsLoaded adds every
        /// ambient-selected prefab name and never removes any.
        /// </summary>
        private static readonly HashSet<int> wildlifeHashes = new() { "Boar".GetStableHashCode(), "Neck".GetStableHashCode() };
        private const Heightmap.Biome Swamp = Heightmap.Biome.Swamp;
        private static List<ZoneSystem.ZoneVegetation> vegetation;
        private static List<ZoneSystem.ZoneLocation> locations;
        private static List<ClutterSystem.Clutter> clutter;
        private static ZoneSystem zone;
        private static bool configuredSwamp;

        /// <summary>
        /// True only while the zone system that took the snapshot is still current, the snapshot
        /// had an enabled Swamp prefab, and that exact list instance (reference equality, not
        /// content) is still installed.
        /// </summary>
        internal static bool ContentApplied => zone && zone == ZoneSystem.instance && configuredSwamp && vegetation != null && zone.m_vegetation == vegetation;

        /// <summary>
        /// Checks mirror ContentApplied from the outside in: no current zone or snapshot gives the
        /// last message, a snapshot without enabled Swamp content the middle one, and a replaced
        /// table the first.
        /// </summary>
        internal static string VegetationWaitReason =>
            zone && zone == ZoneSystem.instance && vegetation != null ? configuredSwamp ? "the configured Swamp table is no longer installed on the current zone system" : "Expand World Data did not load custom vegetation with enabled Swamp prefabs" : "Expand World Data has not applied a vegetation table for this world";

        /// <summary>
        /// Uses the networked prefab hash when the view is valid; otherwise derives the hash from
        /// the object name with the "(Clone)" suffix removed, so "Boar(Clone)" matches the "Boar"
        /// hash.
        /// </summary>
        internal static bool ProtectedWildlife(Character character) {
            var zn = character.GetComponent<ZNetView>();
            var key = zn && zn.IsValid() ? zn.GetZDO().GetPrefab() : character.gameObject.name.Replace("(Clone)", "").Trim().GetStableHashCode();
            return wildlifeHashes.Contains(key);
        }
        /// <summary>
        /// Reads a static field by type and field name through reflection; the instance argument is
        /// null, so only static fields work here.
        /// </summary>
        internal static object Field(string type, string field) => AccessTools.Field(AccessTools.TypeByName(type), field).GetValue(null);
        /// <summary>
        /// Prefers the prefab name and falls back to the display name when it is null or empty;
        /// Canonical, VanillaDonor and the location filter all match on this value.
        /// </summary>
        internal static string Name(ZoneSystem.ZoneLocation l) => string.IsNullOrEmpty(l.m_prefabName) ? l.m_name : l.m_prefabName;

        private static T Copy<T>(T item) => (T)Clone.Invoke(item, null);

        /// <summary>
        /// Postfixes go on the four loaders so they see the final tables; prefixes go on the
        /// BiomeManager lookups so they can answer first. The CustomTextures hook is added only
        /// when that type is found.
        /// </summary>
        internal static void Install(Harmony h) {
            Patch(h, "ExpandWorldData.Vegetation.VegetationManager", "LoadAndApply", nameof(VegetationLoaded));
            Patch(h, "ExpandWorldData.Locations.LocationManager", "LoadAndApply", nameof(LocationsLoaded));
            Patch(h, "ExpandWorldData.Clutter.ClutterManager", "Set", nameof(ClutterLoaded));
            Patch(h, "ExpandWorldData.Spawn.SpawnManager", "ApplySpawnData", nameof(SpawnsLoaded));
            foreach (var method in new[] { "TryGetColor", "TryGetData" })
                Patch(h, "ExpandWorldData.Biome.BiomeManager", method, nameof(BiomeGate), true);
            foreach (var method in new[] { "GetTerrain", "GetNature" })
                Patch(h, "ExpandWorldData.Biome.BiomeManager", method, nameof(BiomeIdentity), true);
            var textures = AccessTools.TypeByName("CustomTextures.BepInExPlugin");
            if (textures != null)
                h.Patch(AccessTools.Method(textures, "LoadTexture"), prefix: new HarmonyMethod(typeof(Integration), nameof(TextureGate)));
        }

        /// <summary>
        /// A missing target method throws MissingMethodException, so Install stops at the first
        /// hook it cannot find. Prefixes get Priority.First and postfixes Priority.Last, placing
        /// the hook outermost on both sides.
        /// </summary>
        private static void Patch(Harmony h, string type, string method, string hook, bool prefix = false) {
            var original = AccessTools.Method(AccessTools.TypeByName(type), method) ?? throw new System.MissingMethodException(type, method);
            var patch = new HarmonyMethod(typeof(Integration), hook) { priority = prefix ? Priority.First : Priority.Last };
            h.Patch(original, prefix ? patch : null, prefix ? null : patch);
        }

        /// <summary>
        /// Builds a new list: configured entries lose the Swamp bit, and defaults that had the
        /// Swamp bit are kept as Swamp only. Example: configured Meadows|Swamp becomes Meadows,
        /// configured Swamp alone is dropped, default BlackForest|Swamp becomes Swamp, and default
        /// Meadows is skipped.
        /// </summary>
        private static List<T> Merge<T>(IEnumerable<T> configured, IEnumerable<T> defaults, string biomeField) {
            var field = AccessTools.Field(typeof(T), biomeField);
            var result = new List<T>();
            foreach (var e in configured ?? Enumerable.Empty<T>()) {
                var b = (Heightmap.Biome)field.GetValue(e) & ~Heightmap.Biome.Swamp;
                if (b == 0) continue;
                var copy = Copy(e);
                field.SetValue(copy, b);
                result.Add(copy);
            }
            foreach (var e in defaults ?? Enumerable.Empty<T>()) {
                if (((Heightmap.Biome)field.GetValue(e) & Heightmap.Biome.Swamp) == 0) continue;
                var copy = Copy(e);
                field.SetValue(copy, Heightmap.Biome.Swamp);
                result.Add(copy);
            }
            return result;
        }

        /// <summary>
        /// Clears the vegetation and location snapshots and the Swamp flag once ZoneSystem.instance
        /// is a different object, so data from an earlier world is never reapplied; the clutter
        /// snapshot is not reset here.
        /// </summary>
        private static void TrackZone() {
            if (zone == ZoneSystem.instance) return;
            zone = ZoneSystem.instance;
            vegetation = null; locations = null; configuredSwamp = false;
        }

        /// <summary>
        /// Acts only on a successful load. It copies the live list, then notes whether customized
        /// vegetation includes an enabled Swamp entry with a prefab before ApplyVegetation uses
        /// that flag.
        /// </summary>
        private static void VegetationLoaded(ExpandWorldData.Data.SetResult __result) {
            TrackZone();
            if (__result != ExpandWorldData.Data.SetResult.Success || !zone) return;
            vegetation = new(zone.m_vegetation);
            configuredSwamp = VegetationManager.Customized && vegetation.Any(e => e.m_enable && e.m_prefab && (e.m_biome & Swamp) != 0);
            ApplyVegetation();
        }

        private static void LocationsLoaded() {
            TrackZone();
            if (zone) { locations = new(zone.m_locations); ApplyLocations(); }
        }

        private static void ClutterLoaded() {
            if (ClutterSystem.instance) { clutter = new(ClutterSystem.instance.m_clutter); ApplyClutter(); }
        }

        /// <summary>
        /// __0 is the SpawnSystem passed to ApplySpawnData. When the refresh gate sees the same
        /// zone, tables and counts as last time, the prepared lists are reassigned. If any list is
        /// null or was never prepared, the whole table is rebuilt instead.
        /// </summary>
        private static void SpawnsLoaded(SpawnSystem __0) {
            var defaults = (System.Collections.IList)spawnDefaults.GetValue(null);
            if (defaults == null) return;
            var configured = (List<SpawnSystem.SpawnData>)spawnOverride.GetValue(null);
            if (spawnRefresh.Matches(ZoneSystem.instance, configured, defaults, configured?.Count ?? 0, defaults.Count)) {
                var restored = true;
                foreach (var key in __0.m_spawnLists)
                    if (key && preparedSpawns.TryGetValue(key, out var value)) key.m_spawners = value;
                    else restored = false;
                if (restored) return;
            }
            var timer = System.Diagnostics.Stopwatch.StartNew();
            spawns.Clear();
            preparedSpawns.Clear();
            ambientOwned.Clear();
            // Each default item is read through its Item1 (spawn list) and Item2 (default table)
            // fields. The configured override replaces a table only for lists owned by this
            // SpawnSystem.
            foreach (var item in defaults) {
                var t = item.GetType();
                var key = (SpawnSystemList)t.GetField("Item1").GetValue(item);
                if (!key) continue;
                var table = (List<SpawnSystem.SpawnData>)t.GetField("Item2").GetValue(item);
                var selected = configured != null && __0.m_spawnLists.Contains(key);
                spawns[key] = new(selected ? configured : table);
                foreach (var e in spawns[key])
                    if (e.m_prefab && AmbientPolicy.Selected(e.m_prefab.name, (e.m_biome & Heightmap.Biome.Swamp) != 0))
                        wildlifeHashes.Add(e.m_prefab.name.GetStableHashCode());
                // The merged list is both installed and remembered, so ApplyAmbientSpawns edits
                // the same object that a later restore reassigns.
                key.m_spawners = Merge(spawns[key], table, "m_biome");
                preparedSpawns[key] = key.m_spawners;
            }
            if (PrimeSwampRevivalPlugin.ContentReady) ApplyAmbientSpawns();
            spawnRefresh.Remember(ZoneSystem.instance, configured, defaults, configured?.Count ?? 0, defaults.Count);
            PrimeSwampRevivalPlugin.Instance?.Note("SPAWN_TABLE_PREPARED lists="+preparedSpawns.Count+" configured="+(configured?.Count??0)+" elapsedMs="+timer.Elapsed.TotalMilliseconds.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+"; subsequent zone loads reuse rules");
        }

        /// <summary>
        /// Removes the copies from the previous pass before adding new ones, so repeated calls do
        /// not stack duplicates. Within one list, entries repeating a name/prefab pair are added
        /// once.
        /// </summary>
        private static void ApplyAmbientSpawns() {
            foreach (var pair in spawns) if (pair.Key) pair.Key.m_spawners.RemoveAll(e => ambientOwned.Contains(e));
            ambientOwned.Clear();
            foreach (var pair in spawns) {
                if (!pair.Key) continue;
                var identities = new HashSet<string>();
                foreach (var e in pair.Value) {
                    if (!e.m_prefab || !AmbientPolicy.Selected(e.m_prefab.name, (e.m_biome & Heightmap.Biome.Swamp) != 0)) continue;
                    if (AmbientPolicy.DaySpirit(e.m_prefab.name, e.m_spawnAtDay, e.m_spawnAtNight)) continue;
                    var identity = e.m_name + "/" + e.m_prefab.name;
                    if (!identities.Add(identity)) continue;
                    // An entry that already requires another global key is skipped instead of
                    // overwritten. Added copies are Swamp only and require the plugin key, so they
                    // spawn only while that key is set.
                    if (!string.IsNullOrEmpty(e.m_requiredGlobalKey) && e.m_requiredGlobalKey != PrimeSwampRevivalPlugin.Key) { PrimeSwampRevivalPlugin.Instance?.Note("AMBIENT_SKIPPED conflicting required key "+identity); continue; }
                    var copy = Copy(e);
                    copy.m_biome = Heightmap.Biome.Swamp;
                    copy.m_requiredGlobalKey = PrimeSwampRevivalPlugin.Key;
                    pair.Key.m_spawners.Add(copy);
                    ambientOwned.Add(copy);
                    PrimeSwampRevivalPlugin.Instance?.Note("AMBIENT_ENABLED "+identity+" cap="+copy.m_maxSpawned+" interval="+copy.m_spawnInterval+" chance="+copy.m_spawnChance+" day="+copy.m_spawnAtDay+" night="+copy.m_spawnAtNight);
                }
            }
        }

        internal static string AmbientSummary() => string.Join("; ", ambientOwned.Select(e => e.m_prefab.name + "/" + e.m_name + " cap=" + e.m_maxSpawned + " key=" + e.m_requiredGlobalKey));

        /// <summary>
        /// Prefix on TryGetColor and TryGetData: while visuals are not ready, a Swamp lookup
        /// reports false and the original method is skipped; other biomes run normally.
        /// </summary>
        private static bool BiomeGate(Heightmap.Biome __0, ref bool __result) {
            if (__0 != Heightmap.Biome.Swamp || PrimeSwampRevivalPlugin.VisualReady) return true;
            __result = false; return false;
        }
        /// <summary>
        /// Prefix on GetTerrain and GetNature: while visuals are not ready, Swamp maps to itself
        /// and the original is skipped.
        /// </summary>
        private static bool BiomeIdentity(Heightmap.Biome __0, ref Heightmap.Biome __result) {
            if (__0 != Heightmap.Biome.Swamp || PrimeSwampRevivalPlugin.VisualReady) return true;
            __result = Heightmap.Biome.Swamp; return false;
        }
        private static bool TreeGate() => PrimeSwampRevivalPlugin.VisualReady;
        /// <summary>
        /// While visuals are not ready, a swamptree texture name (case-insensitive) with an
        /// existing Texture2D returns that texture and skips the load, leaving the current texture
        /// in place.
        /// </summary>
        private static bool TextureGate(string __0, Texture __1, ref Texture2D __result) {
            if (!PrimeSwampRevivalPlugin.VisualReady && (__0 ?? "").IndexOf("swamptree", System.StringComparison.OrdinalIgnoreCase) >= 0 && __1 is Texture2D t) { __result = t; return false; }
            return true;
        }

        /// <summary>
        /// When active, the configured snapshot is installed only if it had Swamp content;
        /// otherwise the current table is left alone. When inactive, Swamp entries come from the
        /// manager's defaults through Merge.
        /// </summary>
        private static void ApplyVegetation() {
            if (!zone || vegetation == null) return;
            if (PrimeSwampRevivalPlugin.Active) { if (configuredSwamp) zone.m_vegetation = vegetation; }
            else zone.m_vegetation = Merge(vegetation, Field("ExpandWorldData.Vegetation.VegetationManager", "DefaultEntries") as List<ZoneSystem.ZoneVegetation>, "m_biome");
        }

        private static void ApplyLocations() {
            if (!zone || locations == null) return;
            // Drops Swamp locations that RevivalPolicy calls ordinary unless their name starts
            // with "Prime"; non-Swamp locations always stay.
            zone.m_locations = locations.Where(l => (l.m_biome & Swamp) == 0 || !RevivalPolicy.Ordinary(Name(l)) || Name(l).StartsWith("Prime", System.StringComparison.Ordinal)).ToList();
            var byHash = (Dictionary<int, ZoneSystem.ZoneLocation>)AccessTools.Field(typeof(ZoneSystem), "m_locationsByHash").GetValue(zone);
            // Default locations are added to m_locationsByHash only under prefab hashes not
            // already present, so lookups by hash still find vanilla prefabs while configured
            // entries keep their place.
            foreach (var donor in (List<ZoneSystem.ZoneLocation>)Field("ExpandWorldData.Locations.LocationManager", "DefaultEntries")) {
                if (!string.IsNullOrEmpty(donor.m_prefabName) && !byHash.ContainsKey(donor.m_prefabName.GetStableHashCode()))
                    byHash[donor.m_prefabName.GetStableHashCode()] = donor;
            }
        }

        private static void ApplyClutter() {
            if (!ClutterSystem.instance || clutter == null) return;
            ClutterSystem.instance.m_clutter = Merge(clutter, Field("ExpandWorldData.Clutter.ClutterManager", "DefaultEntries") as List<ClutterSystem.Clutter>, "m_biome");
            // Sets m_forceRebuild so the clutter system rebuilds with the new table.
            AccessTools.Field(typeof(ClutterSystem), "m_forceRebuild").SetValue(ClutterSystem.instance, true);
        }

        /// <summary>
        /// When inactive, the swamp tree renderers get back copies of the materials kept by
        /// SnapshotTrees, so later texture edits leave the snapshot untouched.
        /// </summary>
        internal static void Apply() { TrackZone(); ApplyVegetation(); ApplyLocations(); ApplyClutter(); if (!PrimeSwampRevivalPlugin.Active) foreach (var pair in vanillaTrees) if (pair.Key) pair.Key.sharedMaterials = Copies(pair.Value); }

        /// <summary>
        /// Each material is copied with new Material; null slots stay null so the array length and
        /// slot order match the renderer's.
        /// </summary>
        private static Material[] Copies(Material[] materials) => materials.Select(m => m ? new Material(m) : null).ToArray();

        /// <summary>
        /// Destroyed renderers and their stored copies are pruned first, along with destroyed spawn
        /// list keys, even without graphics.
        /// </summary>
        internal static void SnapshotTrees(ZNetScene scene) {
            foreach (var dead in vanillaTrees.Where(e => !e.Key).ToArray()) { foreach (var m in dead.Value) if (m) Object.Destroy(m); vanillaTrees.Remove(dead.Key); }
            foreach (var key in spawns.Keys.Where(k => !k).ToArray()) spawns.Remove(key);
            if (!PrimeSwampRevivalPlugin.HasGraphics) return;
            // Copies of earlier snapshots are put back before scanning, so the prefabs carry their
            // original materials again.
            foreach (var pair in vanillaTrees) if (pair.Key) pair.Key.sharedMaterials = Copies(pair.Value);
            foreach (var prefab in scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs)) {
                if (!prefab || prefab.name.IndexOf("swamptree", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                    // A renderer already recorded keeps its first snapshot, so the stored
                    // materials are never replaced by later edits.
                    if (vanillaTrees.ContainsKey(renderer)) continue;
                    vanillaTrees[renderer] = Copies(renderer.sharedMaterials);
                }
            }
        }

        /// <summary>
        /// Order matters: the zone is tracked before vegetation, tables come before the
        /// environment, and visual refresh is added only when graphics exist.
        /// </summary>
        internal static IEnumerable<ScheduledWork> ActivationWork() {
            yield return new ScheduledWork("tables/vegetation", () => { TrackZone(); ApplyVegetation(); });
            yield return new ScheduledWork("tables/locations", ApplyLocations);
            yield return new ScheduledWork("tables/ambient-spawns", ApplyAmbientSpawns);
            yield return new ScheduledWork("environment", BiomeState.Apply);
            if (PrimeSwampRevivalPlugin.HasGraphics) foreach (var item in RefreshVisuals()) yield return item;
        }

        /// <summary>
        /// Runs lazily as an iterator, so roots and live instances are collected when enumeration
        /// reaches them. Roots are scene prefabs plus clutter prefabs, deduplicated by the set.
        /// Every work item rechecks that its object still exists before it runs.
        /// </summary>
        internal static IEnumerable<ScheduledWork> RefreshVisuals() {
            var trees = AccessTools.TypeByName("PrimeSwampTrees.PrimeSwampTreesPlugin");
            var instance = trees == null ? null : AccessTools.Field(trees, "Instance").GetValue(null);
            var textures = AccessTools.TypeByName("CustomTextures.BepInExPlugin");
            var replace = textures == null ? null : AccessTools.Method(textures, "ReplaceOneGameObjectTextures", new[] { typeof(GameObject), typeof(string), typeof(string) });
            var roots = new HashSet<GameObject>();
            if (ZNetScene.instance) foreach (var root in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)) if (root) roots.Add(root);
            if (ClutterSystem.instance) foreach (var clutter in ClutterSystem.instance.m_clutter) if (clutter.m_prefab) roots.Add(clutter.m_prefab);
            foreach (var root in roots.Where(r => r && r.name.IndexOf("swamptree", System.StringComparison.OrdinalIgnoreCase) >= 0)) {
                // Texture replacement is scheduled only when the CustomTextures method was found,
                // and never for "_NetSceneRoot".
                if (replace != null && root.name != "_NetSceneRoot") yield return new ScheduledWork("textures/prefab=" + root.name, () => { if (root) replace.Invoke(null, new object[] { root, root.name, "object" }); });
            }
            // The tree steps need both the trees plugin instance and a scene: its prepared cache
            // is cleared first, then each swamptree prefab graph is prepared, then each live tree
            // is passed to OnCreated.
            if (instance == null || !ZNetScene.instance) yield break;
            yield return new ScheduledWork("trees/cache", () => AccessTools.Method(AccessTools.Field(trees, "prepared").FieldType, "Clear").Invoke(AccessTools.Field(trees, "prepared").GetValue(instance), null));
            var prepare = AccessTools.Method(trees, "PrepareGraph", new[] { typeof(GameObject) });
            foreach (var root in roots.Where(r => r && r.name.IndexOf("swamptree", System.StringComparison.OrdinalIgnoreCase) >= 0)) {
                yield return new ScheduledWork("trees/prefab=" + root.name, () => { if (root) prepare.Invoke(instance, new object[] { root }); });
            }
            // Live instances are copied to an array first, so scheduling is unaffected by later
            // changes to the scene dictionary.
            var instances = ((IDictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance)).Values.ToArray();
            foreach (var created in instances) {
                if (!created || created.gameObject.name.IndexOf("swamptree", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                yield return new ScheduledWork("trees/live=" + created.GetZDO()?.m_uid, () => { if (created) AccessTools.Method(trees, "OnCreated").Invoke(instance, new object[] { created.gameObject, "revival" }); });
            }
        }
        internal static IReadOnlyList<ZoneSystem.ZoneLocation> ConfiguredLocations => locations;
        /// <summary>
        /// Searches the configured snapshot, not the filtered live table, and returns null if no
        /// snapshot exists or no name matches.
        /// </summary>
        internal static ZoneSystem.ZoneLocation Canonical(string name) => locations?.FirstOrDefault(l => Name(l) == name);
        /// <summary>
        /// Returns the first default location named "SwampHut1", or null when there is none.
        /// </summary>
        internal static ZoneSystem.ZoneLocation VanillaDonor() => ((List<ZoneSystem.ZoneLocation>)Field("ExpandWorldData.Locations.LocationManager", "DefaultEntries")).FirstOrDefault(l => Name(l) == "SwampHut1");
    }

    /// <summary>
    /// Runs last among postfixes so that, while visuals are not ready, a non-null Swamp result
    /// becomes the stored native setup when BiomeState has one.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "GetBiomeEnvSetup")]
    internal static class VanillaSwampEnvironment {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Heightmap.Biome __0, ref BiomeEnvSetup __result) {
            if (__result != null && __0 == Heightmap.Biome.Swamp && !PrimeSwampRevivalPlugin.VisualReady)
                __result = BiomeState.NativeSwamp ?? __result;
        }
    }
    /// <summary>
    /// The snapshot prefix runs first so tree materials are recorded before other Awake code
    /// changes them; the postfix runs last to reapply the tables once the scene is set up.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class TreeSnapshot {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNetScene __instance) => Integration.SnapshotTrees(__instance);
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => Integration.Apply();
    }
}
