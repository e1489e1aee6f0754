/*
 * Bootstraps the mod and provides shared helpers for its settlement NPCs. Awake binds every
 * setting, loads definitions, appearance, settlement and dialogue data from a Data folder beside
 * the plugin into static fields, applies Harmony patches and attaches a SettlementManager. Prefab
 * registration is deferred until vanilla prefabs exist. RestorationReady opens spawning when
 * either a world global key is set or a matching test world is running. ResidentLifecycle holds
 * pure slot decisions and geometry. SettlementBaseSuppression finds player-base areas for objects
 * that are not instantiated, and SettlementAnchor keeps a static list of started anchors.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs
{
    /// <summary>
    /// Jotunn's EveryoneMustHaveMod with Patch strictness makes every peer need this mod with a
    /// version matching down to the patch number.
    /// </summary>
    [BepInPlugin(Id, "Prime Swamp NPCs", "0.1.9")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class PrimeSwampNPCsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx GUID and the Harmony instance id, so UnpatchSelf in OnDestroy
        /// removes only patches made under this id.
        /// </summary>
        public const string Id = "com.prime.swampnpcs";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this object. Log and
        /// Warn drop their text while it is null.
        /// </summary>
        internal static PrimeSwampNPCsPlugin Instance;
        /// <summary>
        /// Keyed by profession Id. Dictionary.Add throws on a duplicate Id, which lands in Awake's
        /// catch and skips patching, Register hookup and the SettlementManager.
        /// </summary>
        internal static readonly Dictionary<string, NpcDefinition> Definitions = new();
        /// <summary>
        /// Keyed by pool Id, with the same duplicate-Id failure path as Definitions.
        /// </summary>
        internal static readonly Dictionary<string, DialoguePool> Dialogue = new();
        internal static AppearanceFile Appearance;
        internal static SettlementFile Settlements;
        internal static EffectList SpeechEffects;
        internal static ConfigEntry<bool> SettlementSpawning;
        internal static ConfigEntry<float> WarriorTorchChance;
        internal static ConfigEntry<float> TorchChance, AngerSeconds, DialogueDistance, SpeechMin, SpeechMax, SpeechSpacing, SpeechChance, RespawnSeconds, CultivatorChance, FarmerFemaleChance, FarmerWorkRadius, FarmerTravelMinimum, FarmerWalkTimeout, FarmerIdleMinimum, FarmerIdleMaximum, FarmerWorkMinimum, FarmerWorkMaximum, FarmerWorkChance, FarmerWaterDepth, SculptorRespawnSeconds, RespawnPlayerDistance, WildernessInterval, WildernessChance, WildernessSpacing;
        internal static ConfigEntry<int> SpawnBudget;
        internal static ConfigEntry<bool> AppearanceDiagnostics, FarmerActivityEnabled, WildernessSpawning, WardProtection, WardDiagnostics, TestWorldOverride;
        internal static ConfigEntry<string> RestorationKey, TestWorldName;
        internal static ConfigEntry<long> TestWorldUID;
        internal static ConfigEntry<int> WildernessWarriorCap, WildernessDruidCap;
        /// <summary>
        /// Falls back to the default key name if read before Awake has bound the setting.
        /// </summary>
        public static string RestorationStateKey => RestorationKey?.Value ?? "prime_swamp_restored";
        /// <summary>
        /// False while no ZoneSystem exists or before the key setting is bound. Otherwise the world
        /// global key or an active test override is enough; nothing here writes the key.
        /// </summary>
        public static bool RestorationReady => ZoneSystem.instance && RestorationKey != null && (ZoneSystem.instance.GetGlobalKey(RestorationStateKey) || TestOverrideActive);
        /// <summary>
        /// Requires a non-empty world name, then passes the three test settings and the live world
        /// name and UID to PopulationPolicy.TestWorld.
        /// </summary>
        internal static bool TestOverrideActive => ZNet.instance && !string.IsNullOrEmpty(ZNet.instance.GetWorldName()) && TestWorldOverride != null && PopulationPolicy.TestWorld(TestWorldOverride.Value, TestWorldName.Value, TestWorldUID.Value, ZNet.instance.GetWorldName(), ZNet.instance.GetWorldUID());
        private Harmony harmony;
        /// <summary>
        /// Remembers which ZNet instance was already logged, so the identity line appears once per
        /// world session.
        /// </summary>
        private ZNet loggedWorld;
        private void Update()
        {
            // Cleared when no world is running, so the next ZNet gets logged.
            if (!ZNet.instance) { loggedWorld = null; return; }
            // The world name can still be empty just after ZNet appears; logging waits until it is
            // filled.
            if (loggedWorld == ZNet.instance || string.IsNullOrEmpty(ZNet.instance.GetWorldName())) return;
            loggedWorld = ZNet.instance;
            Logger.LogInfo("NPC world identity: name=" + ZNet.instance.GetWorldName() + "; UID=" + ZNet.instance.GetWorldUID() + "; temporary test override=" + TestOverrideActive);
        }
        private void Awake()
        {
            Instance = this;
            // The AcceptableValueRange settings below are held to their ranges, but SpeechMin,
            // SpeechMax and SpeechSpacing are bound without a range.
            SettlementSpawning = Config.Bind("Spawning", "EnableSettlements", false, "Enable after manual prefab testing. Server-authoritative; existing residents persist if disabled later.");
            RestorationKey = Config.Bind("Spawning", "RestorationGlobalKey", "prime_swamp_restored", "Read-only integration gate. Only a future restoration system or an explicit test should set this world key; this plugin never sets it.");
            TestWorldOverride = Config.Bind("Testing", "EnableRestoredSpawningOverride", false, "Temporary read-only restoration gate for the exact test world name AND UID below. Does not change global keys. All peers require matching test settings; ordinary spawning switches still apply.");
            TestWorldName = Config.Bind("Testing", "WorldName", "", "Exact designated disposable-world name; blank never matches.");
            TestWorldUID = Config.Bind("Testing", "WorldUID", 0L, "Exact designated world UID from startup log; zero never matches. No save/global state is written by this override.");
            WildernessSpawning = Config.Bind("Spawning", "EnableWilderness", false, "Enable native Warrior/Druid wilderness lists only after restoration and manual acceptance.");
            WardDiagnostics = Config.Bind("Protection", "WardDiagnostics", false, "Legacy setting; ignored while the ward feature is parked.");
            WardProtection = Config.Bind("Protection", "SettlementWards", true, "Legacy setting; ignored while PrimeSettlementWard is parked as a decorative prefab.");
            SculptorRespawnSeconds = Config.Bind("Spawning", "SculptorRespawnSeconds", 7200f, new ConfigDescription("Longer Sculptor replacement delay, seconds; at least five minutes longer than ordinary resident delay.", new AcceptableValueRange<float>(300f, 86400f)));
            RespawnPlayerDistance = Config.Bind("Spawning", "MinimumPlayerDistance", 15f, new ConfigDescription("Minimum replacement exclusion distance; effective exclusion is at least 256m plus the POI radius to avoid visible replacements. Initial residents are prepared before streaming.", new AcceptableValueRange<float>(5f, 40f)));
            WildernessInterval = Config.Bind("Wilderness", "IntervalSeconds", 600f, new ConfigDescription("Native spawn attempt interval for each Prime list.", new AcceptableValueRange<float>(60f, 3600f)));
            WildernessChance = Config.Bind("Wilderness", "ChancePercent", 10f, new ConfigDescription("Native per-attempt probability in percent.", new AcceptableValueRange<float>(0f, 100f)));
            WildernessSpacing = Config.Bind("Wilderness", "Spacing", 80f, new ConfigDescription("Native minimum spacing from existing same-profession NPCs.", new AcceptableValueRange<float>(30f, 300f)));
            WildernessWarriorCap = Config.Bind("Wilderness", "WarriorCap", 4, new ConfigDescription("Native regional Warrior population cap (nearby POI residents can count too).", new AcceptableValueRange<int>(1, 12)));
            WildernessDruidCap = Config.Bind("Wilderness", "DruidCap", 2, new ConfigDescription("Native regional Druid population cap.", new AcceptableValueRange<int>(1, 8)));
            SpawnBudget = Config.Bind("Spawning", "MaximumNewResidentsPerPass", 2, new ConfigDescription("Maximum replacement NPC records per ten-second maintenance pass, across all nearby settlements.", new AcceptableValueRange<int>(1, 8)));
            RespawnSeconds = Config.Bind("Spawning", "RespawnSeconds", 1800f, new ConfigDescription("Delay after confirmed resident death/missing ZDO; world-time seconds.", new AcceptableValueRange<float>(300f, 86400f)));
            TorchChance = Config.Bind("Torches", "PatrolChance", 0.4f, new ConfigDescription("Stable per-NPC probability. Evaluated again at nightfall, after combat and sunrise.", new AcceptableValueRange<float>(0f, 1f)));
            WarriorTorchChance = Config.Bind("Torches", "WarriorPatrolChance", 0.50f, new ConfigDescription("Stable per-Warrior nighttime torch probability; combat always takes priority. Native off-hand torch with one-handed weapons; torch alone for two-handed patrols.", new AcceptableValueRange<float>(0f, 1f)));
            AngerSeconds = Config.Bind("Protection", "RetaliationSeconds", 120f, new ConfigDescription("Legacy setting retained for creature threat memory only; player hostility now uses persistent native Dvergr aggravation.", new AcceptableValueRange<float>(15f, 600f)));
            DialogueDistance = Config.Bind("Dialogue", "ApproachDistance", 6f, new ConfigDescription("Approaching player range in metres.", new AcceptableValueRange<float>(5f, 7f)));
            SpeechMin = Config.Bind("Dialogue", "CooldownMinimum", 45f, "Individual world-time speech opportunity interval, minimum seconds.");
            SpeechMax = Config.Bind("Dialogue", "CooldownMaximum", 90f, "Individual world-time speech opportunity interval, maximum seconds.");
            SpeechChance = Config.Bind("Dialogue", "OpportunityChance", 0.3f, new ConfigDescription("Chance to speak at each opportunity; otherwise remain silent.", new AcceptableValueRange<float>(0f, 1f)));
            SpeechSpacing = Config.Bind("Dialogue", "NeighbourQuietSeconds", 8f, "Nearby NPCs remain quiet for this many seconds after another speaks.");
            CultivatorChance = Config.Bind("Equipment", "FarmerCultivatorChance", 0.5f, new ConfigDescription("Probability of Cultivator for new farmers; otherwise Scythe. Saved farmers keep their original tool.", new AcceptableValueRange<float>(0f, 1f)));
            AppearanceDiagnostics = Config.Bind("Appearance", "Diagnostics", false, "Log mesh identity/bounds once after initialization or equipment transitions for the visual retest; does not alter rendering.");
            FarmerFemaleChance = Config.Bind("Appearance", "FarmerFemaleChance", 0.5f, new ConfigDescription("Female probability for new unassigned Farmers. Existing identities and explicitly balanced settlement slots are preserved.", new AcceptableValueRange<float>(0f, 1f)));
            FarmerActivityEnabled = Config.Bind("FarmerActivity", "Enabled", true, "Owner-controlled cosmetic Farmer wandering/working only; no terrain edits, crop harvesting or resource consumption.");
            FarmerWorkRadius = Config.Bind("FarmerActivity", "WorkRadius", 12f, new ConfigDescription("Home/work radius; capped at the existing defense radius minus 1m to preserve combat boundaries.", new AcceptableValueRange<float>(3f, 30f)));
            FarmerTravelMinimum = Config.Bind("FarmerActivity", "MinimumTravelDistance", 3f, new ConfigDescription("Reject tiny destination changes.", new AcceptableValueRange<float>(1f, 10f)));
            FarmerWalkTimeout = Config.Bind("FarmerActivity", "WalkTimeoutSeconds", 16f, new ConfigDescription("Abandon a blocked or slow walk and select again.", new AcceptableValueRange<float>(4f, 60f)));
            FarmerIdleMinimum = Config.Bind("FarmerActivity", "IdleMinimumSeconds", 3f, new ConfigDescription("Minimum pause on arrival.", new AcceptableValueRange<float>(1f, 60f)));
            FarmerIdleMaximum = Config.Bind("FarmerActivity", "IdleMaximumSeconds", 10f, new ConfigDescription("Maximum pause on arrival.", new AcceptableValueRange<float>(1f, 60f)));
            FarmerWorkMinimum = Config.Bind("FarmerActivity", "WorkMinimumSeconds", 3f, new ConfigDescription("Minimum cosmetic work period.", new AcceptableValueRange<float>(1f, 60f)));
            FarmerWorkMaximum = Config.Bind("FarmerActivity", "WorkMaximumSeconds", 10f, new ConfigDescription("Maximum cosmetic work period.", new AcceptableValueRange<float>(1f, 60f)));
            FarmerWorkChance = Config.Bind("FarmerActivity", "WorkChance", 0.6f, new ConfigDescription("Probability of a work period after a pause; otherwise choose another walk.", new AcceptableValueRange<float>(0f, 1f)));
            FarmerWaterDepth = Config.Bind("FarmerActivity", "MaximumWaterDepth", 0.25f, new ConfigDescription("Maximum shallow water depth accepted when selecting destinations/routes; native no-swim pathfinding is used while working.", new AcceptableValueRange<float>(0f, .4f)));
            // Any failure in here, from file loading, a duplicate Id or patching, is logged and
            // stops the remaining steps. The plugin then stays loaded but does nothing further.
            try
            {
                // Info.Location is the plugin assembly path, so the Data folder must sit next to
                // the DLL.
                var configurationDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "Data");
                var loaded = NpcConfigurationLoader.LoadDirectory(configurationDirectory);
                foreach (var definition in loaded.Professions.Professions) Definitions.Add(definition.Id, definition);
                Appearance = loaded.Appearance;
                Settlements = loaded.Settlements;
                foreach (var pool in loaded.Dialogue.Pools) Dialogue.Add(pool.Id, pool);
                Logger.LogInfo("Validated all four configuration files using Valheim's Newtonsoft.Json (configuration loader fix).");
                // Patching comes only after all data loaded without an exception.
                harmony = new(Id);
                harmony.PatchAll(typeof(PrimeSwampNPCsPlugin).Assembly);
                // Register unsubscribes itself on entry, so it runs at most once per subscription.
                PrefabManager.OnVanillaPrefabsAvailable += Register;
                // The manager is added to the plugin's own GameObject and lives as long as it
                // does.
                gameObject.AddComponent<SettlementManager>();
                Logger.LogInfo("PrimeSwampNPCs 0.1.9 clothing-dialogue.1: persistent POI populations, restored-only wilderness, parked decorative wards, corrected clothing and reactive dialogue; definitions loaded; settlement spawning=" + SettlementSpawning.Value + ". No vanilla spawn lists or blueprint files are modified.");
            }
            catch (Exception exception) { Logger.LogError("NPC initialization stopped: " + exception); }
        }
        /// <summary>
        /// Registers the shared ragdoll and anchor first. A ward failure only warns, and each
        /// profession has its own try, so one bad definition skips only itself. If the ragdoll or
        /// anchor throws, the outer catch skips every profession.
        /// </summary>
        private void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                NpcFactory.RegisterRagdoll();
                NpcFactory.RegisterAnchor();
                try { NpcWardFactory.Register(); }
                catch (Exception exception) { Logger.LogWarning("Native ward registration unavailable; NPC registration continues: " + exception); }
                foreach (var definition in Definitions.Values) try { NpcFactory.Register(definition); } catch (Exception exception) { Logger.LogError(definition.Id + " not registered: " + exception); }
            }
            catch (Exception exception) { Logger.LogError("Shared NPC prefab setup failed: " + exception); }
        }
        /// <summary>
        /// Both helpers do nothing while Instance is null, for example before Awake or after
        /// OnDestroy.
        /// </summary>
        internal static void Log(string text) { if (Instance) Instance.Logger.LogInfo(text); }
        internal static void Warn(string text) { if (Instance) Instance.Logger.LogWarning(text); }
        /// <summary>
        /// Unsubscribes in case Register never fired, removes patches, and empties both
        /// dictionaries so a later Awake's Add calls do not hit duplicate keys.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            harmony?.UnpatchSelf();
            Definitions.Clear(); Dialogue.Clear();
            if (Instance == this) Instance = null;
        }
    }
    /// <summary>
    /// Pure functions with no Unity state, so slot decisions and placement can be reasoned about
    /// from their arguments alone.
    /// </summary>
    internal static class ResidentLifecycle
    {
        /// <summary>
        /// Checks run in order: alive gives Keep, then living &gt;= cap gives Wait. An unissued
        /// slot is Initial only during the initial phase. An issued slot is Replacement only when
        /// due is non-zero and reached, the spot is hidden, and budget remains. Example: dead,
        /// living 3, cap 4, issued, due 1000, now 1200, hidden, budget 1 gives Replacement. The
        /// same with due 0 gives Wait.
        /// </summary>
        internal static ResidentAction Decide(bool alive, bool issued, long due, long now, int living, int cap, int replacementBudget, bool hidden, bool initialPhase)
            => alive ? ResidentAction.Keep : living >= cap ? ResidentAction.Wait : !issued ? initialPhase ? ResidentAction.Initial : ResidentAction.Wait : due != 0 && due <= now && hidden && replacementBudget > 0 ? ResidentAction.Replacement : ResidentAction.Wait;
        /// <summary>
        /// The 256 m floor dominates any configured minimum up to 256 plus the radius. For example,
        /// radius 20 and minimum 15 give max(276, 15) = 276.
        /// </summary>
        internal static float VisibilityRadius(float radius, float configuredMinimum) => Math.Max(256f + radius, configuredMinimum);
        /// <summary>
        /// The slot fraction of a full turn plus an identity offset in whole-degree steps. Max(1,
        /// count) avoids dividing by zero. Example: slot 1, count 4, identity 725 gives 0.25 +
        /// 5/360 = 0.2639 turns, which is about 1.658 rad.
        /// </summary>
        internal static double Angle(int slot, int count, uint identity) => Math.PI * 2.0 * ((double)slot / Math.Max(1, count) + identity % 360u / 360.0);
    }
    internal static class SettlementBaseSuppression
    {
        /// <summary>
        /// Returns true if a live player-base area covers the point. Otherwise it builds temporary
        /// collider copies of base areas belonging to nearby ZDOs that have no instance, and
        /// queries again. Every temporary object is destroyed in the finally block.
        /// </summary>
        internal static bool Blocked(Vector3 point)
        {
            // Flushes pending transform changes so the first physics query sees current collider
            // positions.
            Physics.SyncTransforms();
            if (EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase)) return true;
            var zdos = new List<ZDO>(); var distant = new List<ZDO>(); var temporary = new List<GameObject>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(2, 0), zdos, distant);
            // Merges both search lists; seen drops ZDO ids that appear more than once.
            zdos.AddRange(distant); var seen = new HashSet<ZDOID>();
            try { foreach (var zdo in zdos) {
                // Instantiated objects are skipped because the first IsPointInsideArea call
                // already covered their live areas.
                if (!seen.Add(zdo.m_uid) || ZNetScene.instance.FindInstance(zdo.m_uid)) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); if (!prefab) continue;
                foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true)) {
                    // Type is tested as a bit flag. ActiveChild rejects areas under any inactive
                    // object between them and the prefab root.
                    if ((area.m_type & EffectArea.Type.PlayerBase) == 0 || !ActiveChild(area.transform, prefab.transform)) continue;
                    var sources = area.GetComponents<Collider>(); if (sources.Length == 0) continue;
                    // The copy root stays inactive while colliders and the EffectArea are
                    // attached. It is activated only if at least one enabled collider was copied.
                    var worldRoot = new GameObject("PrimeTemporaryBaseCheck"); worldRoot.SetActive(false); temporary.Add(worldRoot);
                    worldRoot.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
                    // Uses the stored vector scale if present. Otherwise it uses the prefab scale,
                    // replaced by a stored uniform scalar when that differs. Example: prefab
                    // (1,1,1) with scalar 2 gives (2,2,2).
                    var scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                    if (scale == Vector3.zero) { scale = prefab.transform.localScale; float s = zdo.GetFloat(ZDOVars.s_scaleScalarHash, scale.x); if (s != scale.x) scale = Vector3.one * s; }
                    worldRoot.transform.localScale = scale;
                    // Rebuilds the chain of child transforms under the root so the area keeps its
                    // offset, rotation and scale. The layer matches the original area's object.
                    var copied = CopyTransform(prefab.transform, area.transform, worldRoot.transform); copied.gameObject.layer = area.gameObject.layer;
                    bool added = false;
                    foreach (var source in sources) {
                        // Disabled colliders are ignored. added stays false if none are enabled,
                        // and then no area is created.
                        if (!source.enabled) continue; added = true;
                        // An unsupported collider type counts the point as blocked instead of
                        // ignoring that base. The finally block still cleans up.
                        if (!CopyCollider(source, copied.gameObject)) { PrimeSwampNPCsPlugin.Warn("BASE_SUPPRESSION unsupported native collider on " + prefab.name + "; withholding new resident rather than bypassing suppression."); return true; }
                    }
                    // The copy gets a PlayerBase-only EffectArea regardless of other flags the
                    // source area had.
                    if (added) { copied.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase; worldRoot.SetActive(true); }
                }
            } Physics.SyncTransforms(); return EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase); }
            finally { foreach (var x in temporary) if (x) UnityEngine.Object.DestroyImmediate(x); if (temporary.Count > 0) Physics.SyncTransforms(); }
        }
        /// <summary>
        /// Walks parents from the area up to, but not including, the root. It returns false if any
        /// object is inactive or the chain ends before reaching the root.
        /// </summary>
        private static bool ActiveChild(Transform child, Transform root) { for (var t = child; t != root; t = t.parent) if (!t || !t.gameObject.activeSelf) return false; return true; }
        /// <summary>
        /// Recursive: the source root maps to the target root, and each level below gets a new
        /// object with the same local position, rotation and scale. SetParent with false keeps
        /// those local values.
        /// </summary>
        private static Transform CopyTransform(Transform sourceRoot, Transform source, Transform targetRoot) { if (source == sourceRoot) return targetRoot; var parent = CopyTransform(sourceRoot, source.parent, targetRoot); var copy = new GameObject(source.name).transform; copy.SetParent(parent, false); copy.localPosition = source.localPosition; copy.localRotation = source.localRotation; copy.localScale = source.localScale; return copy; }
        /// <summary>
        /// Handles sphere, box, capsule and mesh colliders and copies their shape fields plus
        /// isTrigger. Any other type returns false without adding a component.
        /// </summary>
        private static bool CopyCollider(Collider source, GameObject target)
        {
            Collider copy;
            if (source is SphereCollider s) { var c = target.AddComponent<SphereCollider>(); c.center = s.center; c.radius = s.radius; copy = c; }
            else if (source is BoxCollider b) { var c = target.AddComponent<BoxCollider>(); c.center = b.center; c.size = b.size; copy = c; }
            else if (source is CapsuleCollider k) { var c = target.AddComponent<CapsuleCollider>(); c.center = k.center; c.radius = k.radius; c.height = k.height; c.direction = k.direction; copy = c; }
            else if (source is MeshCollider m) { var c = target.AddComponent<MeshCollider>(); c.sharedMesh = m.sharedMesh; c.convex = m.convex; copy = c; }
            else return false;
            copy.isTrigger = source.isTrigger; return true;
        }
    }
    /// <summary>
    /// Registers each anchor in a static list once it starts and removes it on destroy. View is
    /// null until Start has run.
    /// </summary>
    public sealed class SettlementAnchor : MonoBehaviour
    {
        internal ZNetView View;
        /// <summary>
        /// Contains only anchors whose Start has run and that are not yet destroyed.
        /// </summary>
        internal static readonly List<SettlementAnchor> Loaded = new();
        private void Start()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }
        private void OnDestroy() { Loaded.Remove(this); }
    }
}
