// Stand-in for the trees plugin: gives swamp trees their restored look once the restoration gate allows it.
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PrimeSwampTrees {
    // The prefabs whose tree graph has been prepared, by instance id.
    public class PreparedSet {
        readonly HashSet<int> ids = new();
        public bool Add(GameObject prefab) => ids.Add(prefab.GetInstanceID());
        public void Clear() => ids.Clear();
    }

    [BepInPlugin("com.primeswamp.trees", "Prime Swamp Trees", "0.4.2")]
    public class PrimeSwampTreesPlugin : BaseUnityPlugin {
        public static Func<bool> RestorationGate;
        public static PrimeSwampTreesPlugin Instance;
        public PreparedSet prepared = new();

        void Awake() {
            Instance = this;
            var harmony = new Harmony("com.primeswamp.trees");
            harmony.PatchAll(typeof(PrimeSwampTreesPlugin).Assembly);
            // Every object the scene creates for a saved object passes through OnCreated.
            var create = AccessTools.Method(typeof(ZNetScene), "CreateObject");
            if (create != null && create.ReturnType == typeof(GameObject))
                harmony.Patch(create, postfix: new HarmonyMethod(typeof(PrimeSwampTreesPlugin), nameof(Created)));
        }

        static bool Allowed => RestorationGate == null || RestorationGate();
        static bool IsTree(GameObject obj) => obj && obj.name.IndexOf("swamptree", StringComparison.OrdinalIgnoreCase) >= 0;
        static void Created(GameObject __result) { if (Instance && IsTree(__result)) Instance.OnCreated(__result, "created"); }

        // Gives the prefab's renderers their restored materials, once per prefab until the cache is cleared.
        public void PrepareGraph(GameObject prefab) {
            if (!IsTree(prefab) || !Allowed || !prepared.Add(prefab)) return;
            Logger.LogInfo("prepared tree graph " + prefab.name + ": " + Swap(prefab) + " materials restored");
        }

        // Restores the look of one tree object the world created.
        public void OnCreated(GameObject obj, string source) {
            if (!IsTree(obj) || !Allowed) return;
            int swapped = Swap(obj);
            if (swapped > 0) Logger.LogInfo("restored tree " + obj.name + " (" + source + "): " + swapped + " materials");
        }

        static int Swap(GameObject root) {
            int count = 0;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) {
                var materials = renderer.sharedMaterials;
                if (materials == null) continue;
                renderer.sharedMaterials = materials.Select(m => {
                    if (!m || m.name.EndsWith("_restored", StringComparison.Ordinal)) return m;
                    count++;
                    var restored = new Material(m) { name = m.name + "_restored" };
                    restored.color = new Color(0.36f, 0.58f, 0.30f, 1f);
                    return restored;
                }).ToArray();
            }
            return count;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class PrepareOnSceneStart {
        static void Postfix(ZNetScene __instance) {
            if (!PrimeSwampTreesPlugin.Instance) return;
            foreach (var prefab in __instance.m_prefabs.Concat(__instance.m_nonNetViewPrefabs).ToList())
                PrimeSwampTreesPlugin.Instance.PrepareGraph(prefab);
        }
    }
}
