// Stand-in for the mod library's prefab manager: custom prefabs kept under an inactive container and added to the game's scene registry.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Looks a name up among its own prefabs, then the host's list, then the live scene, and keeps
    /// new prefabs under one inactive container that survives scene loads. Prefabs go straight into
    /// the scene's private name-hash table, and one whose name or hash another object already holds
    /// is refused. The vanilla event fires once, the registered event on every RegisterToScene, and
    /// a throwing handler is logged without stopping the others.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        public readonly Dictionary<string, GameObject> Prefabs = new();
        public bool VanillaFired { get; private set; }
        private readonly ManualLogSource log = new("Jotunn");
        private GameObject container;

        public GameObject PrefabContainer
        {
            get
            {
                if (container) return container;
                container = new GameObject("PrefabContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
                return container;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var custom) && custom) return custom;
            var vanilla = GameHost.Prefabs?.FirstOrDefault(p => p && p.name == name);
            if (vanilla) return vanilla;
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || !prefab) { log.LogWarning($"Cannot clone prefab '{name}': no source"); return null; }
            var clone = UnityEngine.Object.Instantiate(prefab, PrefabContainer.transform, false);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer.transform, false);
            if (addMesh) { prefab.AddComponent<MeshFilter>(); prefab.AddComponent<MeshRenderer>(); prefab.AddComponent<BoxCollider>(); }
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!prefab) { log.LogWarning("AddPrefab: no prefab"); return; }
            if (Prefabs.TryGetValue(prefab.name, out var known) && known && known != prefab) { log.LogWarning($"Prefab {prefab.name} is already added"); return; }
            Prefabs[prefab.name] = prefab;
            if (ZNetScene.instance) AddToScene(ZNetScene.instance, prefab);
        }

        public void VanillaPrefabsAvailable()
        {
            if (VanillaFired) return;
            VanillaFired = true;
            Fire(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        public void RegisterToScene(ZNetScene scene)
        {
            foreach (var prefab in Prefabs.Values.Where(p => p)) AddToScene(scene, prefab);
            Fire(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        private void AddToScene(ZNetScene scene, GameObject prefab)
        {
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            int hash = prefab.name.GetStableHashCode();
            if (named.TryGetValue(hash, out var other) && other && other != prefab) { log.LogWarning($"Prefab {prefab.name} collides with {other.name} in the scene; not added"); return; }
            named[hash] = prefab;
            var list = prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
            if (!list.Contains(prefab)) list.Add(prefab);
        }

        private void Fire(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
                try { handler(); }
                catch (Exception e) { log.LogError($"{name} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name} failed: {e}"); }
        }
    }
}
