// Stand-in for the game's networked scene (ZNetScene): prefab catalogue and instances streamed around the player.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    public Dictionary<ZDO, ZNetView> m_instances = new();
    public float m_createRange = 128f, m_destroyRange = 160f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs)) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public static string PrefabName(string name)
    {
        int i = name.IndexOf('('); return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var p) && p) return p;
        // Unlike the game's scene, whose lookup by hash reads only m_namedPrefabs and gives null
        // on a miss, this stub falls back to scanning both prefab lists and caches any match. A
        // prefab appended to m_prefabs after Awake is therefore still found here.
        p = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(g => g && g.name.GetStableHashCode() == hash);
        if (p) m_namedPrefabs[hash] = p;
        return p;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public string GetPrefabName(int hash) { var p = GetPrefab(hash); return p ? p.name : hash.ToString(); }
    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v.gameObject : null;
    }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v : null;
    public void Destroy(GameObject go)
    {
        if (!go) return;
        var nview = go.GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != null) { var zdo = nview.GetZDO(); m_instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
        Object.Destroy(go);
    }
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return null;
        if (m_instances.TryGetValue(zdo, out var existing) && existing) return existing.gameObject;
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go;
        try { go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
        var nview = go.GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != zdo) { nview.SetZDO(zdo); m_instances[zdo] = nview; }
        return go;
    }
    // The host's world tick: owned instances write their pose to their ZDO; instances appear near the player and go beyond.
    public void UpdateInstances(Vector3 center)
    {
        foreach (var kv in m_instances.ToList())
        {
            var v = kv.Value;
            if (!v) { m_instances.Remove(kv.Key); continue; }
            if (!kv.Key.IsValid()) { m_instances.Remove(kv.Key); Object.Destroy(v.gameObject); continue; }
            if (kv.Key.IsOwner()) { kv.Key.SetPosition(v.transform.position); kv.Key.SetRotation(v.transform.rotation); }
            var d = kv.Key.GetPosition() - center; d.y = 0;
            if (d.magnitude > m_destroyRange && !(Player.m_localPlayer && v.gameObject == Player.m_localPlayer.gameObject))
            {
                m_instances.Remove(kv.Key); v.m_streamedOut = true;
                if (!kv.Key.Persistent) ZDOMan.instance.DestroyZDO(kv.Key);
                Object.Destroy(v.gameObject);
            }
        }
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(Mathf.CeilToInt(m_createRange / 64f), 0), near, null);
        foreach (var zdo in near)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            var d = zdo.GetPosition() - center; d.y = 0;
            if (d.magnitude <= m_createRange) CreateObject(zdo);
        }
    }
}
