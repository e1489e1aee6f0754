// Stand-in for the game's creature spawning (SpawnSystem per zone, SpawnSystemList, CreatureSpawner, SpawnArea).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = ""; public bool m_enabled = true; public GameObject m_prefab;
        public Heightmap.Biome m_biome; public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1, m_groupSizeMin = 1, m_groupSizeMax = 1, m_minLevel = 1, m_maxLevel = 1;
        public float m_spawnInterval = 60f, m_spawnChance = 100f, m_spawnDistance = 10f, m_spawnRadiusMin, m_spawnRadiusMax;
        public float m_groupRadius = 3f, m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minTilt, m_maxTilt = 35f, m_groundOffset = 0.5f;
        public string m_requiredGlobalKey = "";
        public bool m_spawnAtDay = true, m_spawnAtNight = true, m_canSpawnCloseToPlayer, m_insidePlayerBase, m_inForest = true, m_outsideForest = true, m_huntPlayer;
    }
    public static readonly List<SpawnSystem> m_instances = new();
    public List<SpawnSystemList> m_spawnLists = new();
    public Dictionary<SpawnData, double> m_lastSpawn = new();
    public float m_updateInterval = 4f, m_timer;
    public void Awake() { m_instances.Add(this); m_lastSpawn = new(); }
    public void OnDestroy() => m_instances.Remove(this);
    public Vector2s Zone() => ZoneSystem.GetZone(transform.position);
    public void Update()
    {
        m_timer += Time.deltaTime; if (m_timer < m_updateInterval) return; m_timer = 0f;
        var p = Player.m_localPlayer;
        if (p && ZoneSystem.GetZone(p.transform.position) == Zone()) UpdateSpawning();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        // Only the global key, time of day, interval, chance, nearby count, biome and altitude are
        // checked here. Unlike the game, the biome area, tilt, forest and player-base fields and
        // the level range are ignored.
        if (!ZNet.instance || !ZNet.instance.IsServer() || !Player.m_localPlayer) return;
        double now = EnvMan.WorldSeconds();
        foreach (var list in m_spawnLists.ToList())
        {
            if (!list) continue;
            foreach (var data in list.m_spawners.ToList())
            {
                if (data == null || !data.m_enabled || !data.m_prefab) continue;
                if (!string.IsNullOrEmpty(data.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(data.m_requiredGlobalKey)) continue;
                if (EnvMan.IsNight() ? !data.m_spawnAtNight : !data.m_spawnAtDay) continue;
                if (m_lastSpawn.TryGetValue(data, out var last) && now - last < data.m_spawnInterval) continue;
                m_lastSpawn[data] = now;
                if (Random.Range(0f, 100f) > data.m_spawnChance) continue;
                if (CountNear(data.m_prefab.name, Player.m_localPlayer.transform.position, 100f) >= data.m_maxSpawned) continue;
                // The spawn distance from the player is at least 20, and its upper bound at least
                // 30, whatever smaller radii the data gives.
                float angle = Random.Range(0f, 360f), dist = Random.Range(Mathf.Max(data.m_spawnRadiusMin, 20f), Mathf.Max(data.m_spawnRadiusMax, 30f));
                var point = Player.m_localPlayer.transform.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist;
                if (!IsSpawnPointGood(data, ref point) || CountNear(data.m_prefab.name, point, data.m_spawnDistance) > 0) continue;
                int count = Random.Range(data.m_groupSizeMin, Mathf.Max(data.m_groupSizeMin, data.m_groupSizeMax) + 1);
                for (int i = 0; i < count; i++)
                {
                    var at = i == 0 ? point : point + new Vector3(Random.Range(-data.m_groupRadius, data.m_groupRadius), 0f, Random.Range(-data.m_groupRadius, data.m_groupRadius));
                    at.y = ZoneSystem.instance.GetGroundHeight(at) + data.m_groundOffset;
                    Spawn(data, at, false);
                }
            }
        }
    }
    public static int CountNear(string prefab, Vector3 center, float range)
    {
        int hash = prefab.GetStableHashCode(), n = 0;
        foreach (var z in ZDOMan.instance.AllZDOs()) if (z.GetPrefab() == hash && Vector3.Distance(z.GetPosition(), center) < range) n++;
        return n;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        var gen = WorldGenerator.instance; if (gen == null || (gen.GetBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        float ground = ZoneSystem.instance.GetGroundHeight(spawnPoint), alt = ground - ZoneSystem.instance.m_waterLevel;
        if (alt < spawn.m_minAltitude || alt > spawn.m_maxAltitude) return false;
        if (!spawn.m_canSpawnCloseToPlayer && Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, spawnPoint) < 20f) return false;
        spawnPoint.y = ground + spawn.m_groundOffset;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        // The eventSpawner flag is ignored, and no level or hunt setting is applied. The game's
        // spawn applies both from the spawn data.
        return GameHost.SpawnObject(critter.m_prefab.name, spawnPoint, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 10f, m_triggerDistance = 40f, m_timer;
    /// <summary>
    /// Spawn state lives only in these fields, not in the spawner's ZDO as in the game. It is lost
    /// when the spawner's instance is destroyed and created again.
    /// </summary>
    public ZNetView m_spawned; public double m_lastSpawn = double.MinValue;
    public void Update()
    {
        m_timer += Time.deltaTime; if (m_timer < 2f) return; m_timer = 0f;
        var p = Player.m_localPlayer;
        if (!p || m_spawned || Vector3.Distance(p.transform.position, transform.position) > m_triggerDistance) return;
        if (EnvMan.WorldSeconds() - m_lastSpawn < m_respawnTimeMinuts * 60f) return;
        m_lastSpawn = EnvMan.WorldSeconds(); m_spawned = Spawn();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (!m_creaturePrefab) return null;
        var p = transform.position; p.y = ZoneSystem.instance.GetGroundHeight(p);
        var go = GameHost.SpawnObject(m_creaturePrefab.name, p, transform.rotation);
        return go ? go.GetComponent<ZNetView>() : null;
    }
}

public class SpawnArea : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; public float m_weight = 1f; }
    public List<SpawnData> m_prefabs = new();
    public float m_spawnRadius = 3f, m_triggerDistance = 30f, m_nearRadius = 20f, m_spawnIntervalSec = 30f, m_timer;
    public int m_maxNear = 2;
    public void Update()
    {
        m_timer += Time.deltaTime; if (m_timer < m_spawnIntervalSec) return; m_timer = 0f;
        var p = Player.m_localPlayer;
        if (!p || Vector3.Distance(p.transform.position, transform.position) > m_triggerDistance) return;
        int near = m_prefabs.Where(s => s.m_prefab).Sum(s => SpawnSystem.CountNear(s.m_prefab.name, transform.position, m_nearRadius));
        if (near < m_maxNear) SpawnOne();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        var choices = m_prefabs.Where(s => s.m_prefab).ToList(); if (choices.Count == 0) return false;
        float pick = Random.Range(0f, choices.Sum(s => s.m_weight)); var chosen = choices[0];
        foreach (var s in choices) { pick -= s.m_weight; if (pick <= 0f) { chosen = s; break; } }
        var at = transform.position + new Vector3(Random.Range(-m_spawnRadius, m_spawnRadius), 0f, Random.Range(-m_spawnRadius, m_spawnRadius));
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return GameHost.SpawnObject(chosen.m_prefab.name, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
    }
}
