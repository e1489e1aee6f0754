/*
 * Holds runtime helpers for the Prime swamp content. They cover numeric rules for lowering terrain
 * at a well, a lazily filled cache that sorts entries into string-keyed groups, a texture folder
 * lookup that merges a packaged folder with a native one, and nested timing scopes that log work
 * and charge a per-frame allowance. A JSON music catalog is loaded up front, then merged into
 * MusicMan's list after Awake, and the manager's private hash table is rebuilt from it. A JSON
 * scenery name list is also loaded, and its prefabs are added to ZNetScene's private lookup
 * whenever Jotunn reports prefabs registered, so Install must be called before that event fires.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace WelroNor.PrimeSwampRevival {
    internal static class LocationTerrainPolicy {
        internal const float WellOffset = -6.95f, CenterZ = 0.249f, CoreRadius = 1f,
            OuterRadius = 1.5f, WaterDepth = 0.35f, MaxDig = 6f, NativeLimit = 8f,
            TowerClearRadius = 6f;
        /// <summary>
        /// True when ground is finite and lies at most MaxDig above the target level (water minus
        /// WaterDepth); e.g. water 30 gives target 29.65, so ground 35 passes (5.35) and ground 36
        /// fails (6.35). Ground already below the target also passes.
        /// </summary>
        internal static bool Reachable(float ground, float water) =>
            !float.IsNaN(ground) && !float.IsInfinity(ground) && ground - (water - WaterDepth) <= MaxDig;
        /// <summary>
        /// Full weight inside CoreRadius and none from OuterRadius outward, with a smoothstep
        /// between; e.g. radius 1.25 gives t = 0.5 and weight 0.25 * 2 = 0.5.
        /// </summary>
        internal static float Weight(float radius) {
            if (radius >= OuterRadius) return 0f;
            if (radius <= CoreRadius) return 1f;
            float t = (OuterRadius - radius) / (OuterRadius - CoreRadius);
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// The target must be finite and must never raise terrain. It may lower it by at most
        /// MaxDig and must stay within NativeLimit of the original base height; e.g. current 10,
        /// target 5, original 12 passes (dig 5, gap 7).
        /// </summary>
        internal static bool Allowed(float current, float target, float original) =>
            !float.IsNaN(target) && !float.IsInfinity(target) && target <= current &&
            current - target <= MaxDig && Math.Abs(target - original) <= NativeLimit;
    }

    /// <summary>
    /// Each group's list is built on its first Get by running the predicate over every entry, then
    /// cached. Add keeps every cached group current, and MatchCalls counts predicate calls. Get
    /// returns the cached list itself, so changing it changes later results.
    /// </summary>
    internal sealed class MatchingBuckets<T> {
        readonly List<T> entries;
        readonly Func<T, string, bool> matches;
        internal long MatchCalls;
        readonly Dictionary<string, List<T>> buckets = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        internal MatchingBuckets(IEnumerable<T> source, Func<T, string, bool> predicate) {
            entries = new List<T>(source);
            matches = predicate;
        }
        internal List<T> Get(string group) {
            // A null group shares the empty-string bucket.
            group ??= "";
            if (buckets.TryGetValue(group, out List<T> result)) return result;
            result = new List<T>();
            foreach (T entry in entries) { ++MatchCalls; if (matches(entry, group)) result.Add(entry); }
            buckets.Add(group, result);
            return result;
        }
        internal void Add(T entry) {
            entries.Add(entry);
            // Groups not yet requested are skipped here; they pick up the entry from entries when
            // first built.
            foreach (KeyValuePair<string, List<T>> bucket in buckets) {
                ++MatchCalls;
                if (matches(entry, bucket.Key)) bucket.Value.Add(entry);
            }
        }
    }

    internal static class PackagedTextureSearch {
        /// <summary>
        /// Points to a CustomTextures folder beside the assembly's folder; e.g. X/plugins/Mod/a.dll
        /// resolves to X/plugins/CustomTextures.
        /// </summary>
        internal static string Resolve(string assemblyLocation) => System.IO.Path.GetFullPath(
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assemblyLocation), "..", "CustomTextures"));
        internal static bool Exists(string native, string packaged) =>
            System.IO.Directory.Exists(native) || System.IO.Directory.Exists(packaged);
        /// <summary>
        /// Packaged files come first, then native ones. Native is skipped when both paths resolve
        /// to the same folder (ignoring case), so files are not listed twice. Missing folders add
        /// nothing.
        /// </summary>
        internal static string[] Files(string native, string pattern,
                System.IO.SearchOption option, string packaged) {
            var result = new List<string>();
            if (System.IO.Directory.Exists(packaged)) result.AddRange(System.IO.Directory.GetFiles(packaged, pattern, option));
            if (System.IO.Directory.Exists(native) && !string.Equals(
                System.IO.Path.GetFullPath(native), System.IO.Path.GetFullPath(packaged), StringComparison.OrdinalIgnoreCase))
                result.AddRange(System.IO.Directory.GetFiles(native, pattern, option));
            return result.ToArray();
        }
    }

    /// <summary>
    /// Work scopes form a stack through current and previous. Only the outermost scope charges its
    /// time to the allowance, so nested time is not counted twice.
    /// </summary>
    internal static class Performance {
        internal static bool CanStart { get { allowance.Reset(Time.frameCount); return allowance.CanStart; } }
        static readonly FrameAllowance allowance = new FrameAllowance();
        internal static string Last = "idle";
        static Work current;
        internal sealed class Work : IDisposable {
            readonly string name;
            readonly long start = Stopwatch.GetTimestamp();
            readonly Work previous;
            internal Work(string value) {
                // The read of CanStart is kept only for its Reset call with the current frame
                // number.
                _ = CanStart; name = value; previous = current; current = this; Last = name;
                PrimeSwampRevivalPlugin.Instance?.Note("WORK_START " + name + " frame=" + Time.frameCount);
            }
            /// <summary>
            /// Converts Stopwatch ticks to milliseconds; e.g. 50,000 ticks at 10,000,000 Hz gives 5
            /// ms.
            /// </summary>
            internal double Elapsed => (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            public void Dispose() {
                // Popping to previous requires scopes to be disposed in reverse order of creation.
                double ms = Elapsed; current = previous;
                if (previous == null) allowance.Charge(ms);
                PrimeSwampRevivalPlugin.Instance?.Note("WORK_END " + name + " elapsedMs=" +
                    ms.ToString("F2", CultureInfo.InvariantCulture));
                // Every scope, nested or not, that runs longer than
                // ActivationPolicy.FrameMilliseconds logs a budget warning.
                if (ms > ActivationPolicy.FrameMilliseconds) PrimeSwampRevivalPlugin.Instance?.Note("BUDGET_WARNING " + name +
                    " elapsedMs=" + ms.ToString("F2", CultureInfo.InvariantCulture) +
                    " targetMs=4 atomic engine call or batch exceeded target");
            }
        }
        internal static Work Begin(string name) => new Work(name);
        /// <summary>
        /// The using block disposes the scope even when the action throws, so the stack is unwound.
        /// </summary>
        internal static void Run(string name, Action action) { using (Begin(name)) action(); }
    }

    /// <summary>
    /// The lowercase property names match the JSON keys for Newtonsoft's default binding. An entry
    /// without a clips key gets an empty array.
    /// </summary>
    internal sealed class PrimeMusicSetting {
        public string name { get; set; }
        public string[] clips { get; set; } = Array.Empty<string>();
        public float volume { get; set; }
        public float fadeInTime { get; set; }
        public bool alwaysFadeOut { get; set; }
        public bool loop { get; set; }
        public bool resume { get; set; }
        public bool ambientMusic { get; set; }
    }

    internal static class PrimeMusicSettings {
        internal static void Validate(IEnumerable<PrimeMusicSetting> entries) {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (PrimeMusicSetting entry in entries) {
                // Throws when clips is null or holds a blank name, or when volume or fade-in time
                // is negative or not finite. Names are compared ordinally, and an empty clips
                // array passes.
                if (entry == null || string.IsNullOrWhiteSpace(entry.name) || !names.Add(entry.name) ||
                    entry.clips?.Any(string.IsNullOrWhiteSpace) != false || float.IsNaN(entry.volume) ||
                    float.IsInfinity(entry.volume) || entry.volume < 0f || float.IsNaN(entry.fadeInTime) ||
                    float.IsInfinity(entry.fadeInTime) || entry.fadeInTime < 0f)
                    throw new ArgumentException("Invalid/duplicate Prime music setting");
            }
        }
        /// <summary>
        /// Every listed clip name must be present; an entry with no clips always resolves.
        /// </summary>
        internal static bool CanResolve(PrimeMusicSetting entry, ISet<string> clips) =>
            entry.clips.All(clips.Contains);
    }

    /// <summary>
    /// Load must run before Apply. Each MusicMan instance is handled once, because applied is set
    /// on every exit after the first check, including the failure paths.
    /// </summary>
    internal static class PrimeNativeMusic {
        static PrimeMusicSetting[] entries;
        static MusicMan applied;
        internal static void Load() {
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                typeof(PrimeNativeMusic).Assembly.Location), "Data", "PrimeMusic.json");
            entries = JsonConvert.DeserializeObject<PrimeMusicSetting[]>(System.IO.File.ReadAllText(path));
            if (entries == null || entries.Length == 0) throw new System.IO.InvalidDataException("Empty Prime music catalog");
            PrimeMusicSettings.Validate(entries);
        }
        internal static void Apply(MusicMan manager) {
            if (!manager || applied == manager) return;
            if (Chainloader.PluginInfos.ContainsKey("expand_world_music")) {
                applied = manager; PrimeSwampRevivalPlugin.Instance.Note(
                    "PRIME_MUSIC_EXTERNAL Expand World Music supplies the music table."); return;
            }
            // When several native clips share a name, the first one found wins.
            var clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
            foreach (MusicMan.NamedMusic named in manager.m_music)
                foreach (AudioClip clip in named.m_clips ?? Array.Empty<AudioClip>())
                    if (clip && !clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
            var clipNames = new HashSet<string>(clips.Keys, StringComparer.Ordinal);
            string[] missing = entries.Where(e => !PrimeMusicSettings.CanResolve(e, clipNames))
                .Select(e => e.name).ToArray();
            // All or nothing: if any catalog entry cannot be resolved, no entry is applied.
            if (missing.Length > 0) {
                applied = manager; PrimeSwampRevivalPlugin.Instance.ReportError(
                    "PRIME_MUSIC_MISSING native clips for " + string.Join(", ", missing) +
                    "; native music retained; verify game/dependency baseline."); return;
            }
            var music = new List<MusicMan.NamedMusic>(manager.m_music);
            foreach (PrimeMusicSetting entry in entries) {
                var value = new MusicMan.NamedMusic {
                    m_name = entry.name, m_clips = entry.clips.Select(n => clips[n]).ToArray(),
                    m_volume = entry.volume, m_fadeInTime = entry.fadeInTime,
                    m_alwaysFadeout = entry.alwaysFadeOut, m_loop = entry.loop, m_resume = entry.resume,
                    m_ambientMusic = entry.ambientMusic, m_enabled = true
                };
                // An entry whose name matches a native one replaces it in place; otherwise it is
                // appended.
                int index = music.FindIndex(m => m.m_name == entry.name);
                if (index >= 0) music[index] = value; else music.Add(value);
            }
            var hashes = (Dictionary<int, MusicMan.NamedMusic>)AccessTools.Field(typeof(MusicMan), "m_musicHashes").GetValue(manager);
            var rebuilt = new Dictionary<int, MusicMan.NamedMusic>();
            foreach (MusicMan.NamedMusic value in music) {
                // Entries without a usable first clip stay in m_music but are left out of the hash
                // table.
                if (value.m_clips == null || value.m_clips.Length == 0 || !value.m_clips[0]) continue;
                int hash = value.m_name.GetStableHashCode();
                // A hash collision aborts before m_music or the hash table is touched, so the
                // native state stays whole.
                if (rebuilt.ContainsKey(hash)) { applied = manager; PrimeSwampRevivalPlugin.Instance.ReportError(
                    "PRIME_MUSIC_CONFLICT duplicate music identity " + value.m_name + "; native table retained."); return; }
                rebuilt.Add(hash, value);
            }
            manager.m_music = music;
            // The manager's own dictionary is cleared and refilled rather than replaced.
            hashes.Clear(); foreach (var pair in rebuilt) hashes.Add(pair.Key, pair.Value);
            applied = manager;
            PrimeSwampRevivalPlugin.Instance.Note("PRIME_MUSIC_READY entries=" + entries.Length +
                "; native clips, unchanged release settings; native selection retained.");
        }
    }

    [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.Awake))]
    static class PrimeMusicInitialized {
        /// <summary>
        /// Runs after the other Awake postfixes, so it sees their changes to m_music.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(MusicMan __instance) => PrimeNativeMusic.Apply(__instance);
    }

    /// <summary>
    /// Ready becomes true only after a Register pass with no failures; both Install and Register
    /// reset it first.
    /// </summary>
    internal static class PrimeSceneryRegistry {
        static string[] names;
        internal static bool Ready;
        internal static void Install() {
            Ready = false;
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(PrimeSceneryRegistry).Assembly.Location), "Data", "PrimeScenery.json");
            names = JsonConvert.DeserializeObject<string[]>(System.IO.File.ReadAllText(path));
            // Rejects a null or empty list, blank names and ordinal duplicates. Throwing here
            // leaves Register unsubscribed.
            if (names == null || names.Length == 0 || names.Any(string.IsNullOrWhiteSpace) ||
                names.Distinct(StringComparer.Ordinal).Count() != names.Length)
                throw new System.IO.InvalidDataException("Invalid Prime scenery catalog: " + path);
            PrefabManager.OnPrefabsRegistered += Register;
        }
        internal static void Uninstall() { PrefabManager.OnPrefabsRegistered -= Register; Ready = false; }
        static void Register() {
            ZNetScene scene = ZNetScene.instance; if (!scene) return; Ready = false;
            var hashes = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            var failed = new List<string>(); int registered = 0;
            foreach (string name in names) {
                int id = name.GetStableHashCode();
                // A name already in the lookup is accepted only when the stored object is alive
                // and carries that exact name.
                if (hashes.TryGetValue(id, out GameObject existing)) { if (!existing || existing.name != name) failed.Add(name + " (prefab hash collision)"); continue; }
                // Names starting with Prime must already have been registered by another provider,
                // so they are reported rather than fetched here.
                if (name.StartsWith("Prime", StringComparison.Ordinal)) { failed.Add(name + " (Prime provider did not register)"); continue; }
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                // Rejects a missing prefab, a name mismatch, or an object living in a loaded scene
                // rather than an asset.
                if (!prefab || prefab.name != name || prefab.scene.IsValid()) { failed.Add(name); continue; }
                hashes.Add(id, prefab);
                // Prefabs with a ZNetView go to m_prefabs, the rest to m_nonNetViewPrefabs. The
                // Contains check prevents duplicates when the event fires again.
                List<GameObject> list = prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                if (!list.Contains(prefab)) list.Add(prefab);
                ++registered;
            }
            if (failed.Count != 0) {
                PrimeSwampRevivalPlugin.Instance.ReportError("PRIME_SCENERY_MISSING " +
                    string.Join(", ", failed) + "; do not use this installation on your only world copy.");
            } else {
                Ready = true; PrimeSwampRevivalPlugin.Instance.Note("PRIME_SCENERY_READY checked=" +
                    names.Length + " registered=" + registered + "; native objects only; no build or planting menus added.");
            }
        }
    }
}
