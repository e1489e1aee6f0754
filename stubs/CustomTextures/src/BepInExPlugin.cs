// Stand-in for the texture mod: replaces object and character textures with image files from its folder.
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CustomTextures {
    [BepInPlugin("cjayride.CustomTextures", "Custom Textures", "1.0.0")]
    public class BepInExPlugin : BaseUnityPlugin {
        public static BepInExPlugin context;
        public static readonly Dictionary<string, string> customTextures = new();
        public static readonly Dictionary<string, Texture2D> cachedTextures = new();
        static readonly string[] properties = { "_MainTex", "_BumpMap" };

        void Awake() {
            context = this;
            new Harmony("cjayride.CustomTextures").PatchAll(typeof(BepInExPlugin).Assembly);
        }

        static void Log(string text) { if (context) context.Logger.LogInfo(text); }

        // The texture search: every .png/.jpg under <dll folder>/CustomTextures, keyed by file name without
        // extension ("<kind>_<name>_<property>", e.g. object_SwampTree1_MainTex). Runs at each world start.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadCustomTextures() {
            customTextures.Clear();
            cachedTextures.Clear();
            string folder = Path.Combine(Path.GetDirectoryName(typeof(BepInExPlugin).Assembly.Location), "CustomTextures");
            if (!Directory.Exists(folder)) { Log("no texture folder " + folder); return; }
            foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories)) {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension != ".png" && extension != ".jpg") continue;
                string id = Path.GetFileNameWithoutExtension(file);
                var texture = new Texture2D(2, 2);
                if (!texture.LoadImage(File.ReadAllBytes(file))) continue;
                texture.name = id;
                customTextures[id] = file;
                cachedTextures[id] = texture;
                Log("loaded texture " + Path.GetFileName(file));
            }
        }

        // The custom texture for the id, or the vanilla one when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Texture2D LoadTexture(string id, Texture vanilla, bool isBump = false) =>
            cachedTextures.TryGetValue(id, out var texture) ? texture : vanilla as Texture2D;

        // Replaces the textures of every material under the object whose id has a custom file.
        public static void ReplaceOneGameObjectTextures(GameObject obj, string thingName, string prefix) {
            if (!obj) return;
            int replaced = 0;
            foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true)) {
                if (renderer.sharedMaterials == null) continue;
                foreach (var material in renderer.sharedMaterials) {
                    if (!material) continue;
                    foreach (string property in properties) {
                        if (!material.HasProperty(property)) continue;
                        string id = prefix + "_" + thingName + "_" + property.TrimStart('_');
                        var vanilla = material.GetTexture(property);
                        var texture = LoadTexture(id, vanilla, property == "_BumpMap");
                        if (!texture || texture == vanilla) continue;
                        material.SetTexture(property, texture);
                        replaced++;
                    }
                }
            }
            if (replaced > 0) Log("replaced " + replaced + " textures on " + thingName);
        }

        // Gives a character's equipment and body its custom textures.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupVisEquipment(Humanoid humanoid) {
            if (!humanoid) return;
            ReplaceOneGameObjectTextures(humanoid.gameObject, humanoid.gameObject.name.Replace("(Clone)", "").Trim(), "humanoid");
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class WorldStart {
        [HarmonyPriority(Priority.First)]
        static void Prefix() => BepInExPlugin.LoadCustomTextures();
        // Object prefabs get their textures once the scene knows them.
        static void Postfix(ZNetScene __instance) {
            foreach (var prefab in __instance.m_prefabs) if (prefab) BepInExPlugin.ReplaceOneGameObjectTextures(prefab, prefab.name, "object");
            foreach (var prefab in __instance.m_nonNetViewPrefabs) if (prefab) BepInExPlugin.ReplaceOneGameObjectTextures(prefab, prefab.name, "object");
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    static class HumanoidLook {
        static void Postfix(Humanoid __instance) => BepInExPlugin.SetupVisEquipment(__instance);
    }
}
