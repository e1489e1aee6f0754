// Stand-in for the game's world start and world tick (GameHost) as the host drives them.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameHost
{
    public static readonly List<GameObject> Prefabs = new();
    public static string WorldName = "";
    public static long WorldUID;
    public static bool Resetting, Started;
    public static int ZoneReach = 1;
    // Plans the new world's locations from the game's own table, before mods change it (a world made before they were installed).
    public static bool PlanLocationsBeforeMods;

    /// <summary>
    /// The world UID here comes only from the name, so a restart with the same name gives the same
    /// UID and the same generator seed. The game's own world UID has a random part.
    /// </summary>
    public static long StableUID(string name)
    {
        unchecked { return (((long)name.GetStableHashCode() << 32) | (uint)("world:" + name).GetStableHashCode()) & long.MaxValue; }
    }

    public static void StartWorld(string worldName, bool graphics)
    {
        if (Started) { Resetting = true; try { Engine.Reset(); } finally { Resetting = false; } }
        Started = true;
        Engine.Graphics = graphics;
        WorldName = worldName; WorldUID = StableUID(worldName);
        Console.WriteLine("World: " + WorldName + " UID=" + WorldUID);
        Prefabs.Clear();
        ActorPrefabs.Build(Prefabs);
        WorldContent.Build(Prefabs);
        foreach (var p in Prefabs) if (p) { Engine.MarkAsset(p); p.SetActive(true); }
        foreach (var p in WorldContent.Assets) if (p) { Engine.MarkAsset(p); p.SetActive(true); }

        Single<ZNet>("_ZNet");
        new ZDOMan(StableUID("peer:" + worldName) % 1000000000L + 1);
        new ZRoutedRpc();
        // The scene's prefab lists are filled before it wakes, as the game's serialized scene is.
        var scene = new GameObject("_ZNetScene"); scene.SetActive(false);
        var netScene = scene.AddComponent<ZNetScene>();
        foreach (var p in Prefabs) (p.GetComponent<ZNetView>() ? netScene.m_prefabs : netScene.m_nonNetViewPrefabs).Add(p);
        scene.SetActive(true);
        new WorldGenerator((int)WorldUID);
        Single<ZoneSystem>("_ZoneSystem");
        Single<EnvMan>("_EnvMan");
        Single<MusicMan>("_MusicMan");
        Single<Hud>("_Hud");
        Single<MessageHud>("_MessageHud");
        Single<Chat>("_Chat");
        Single<Terminal>("_Terminal");
        Single<ClutterSystem>("_ClutterSystem");
        Single<Pathfinding>("_Pathfinding");
        Single<EnemyHud>("_EnemyHud");
        var terrain = new GameObject("_Terrain", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        var col = terrain.GetComponent<BoxCollider>(); col.enabled = false;
        Physics.TerrainCollider = col;
        Physics.TerrainHeight = p => ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : 30f;

        ZoneSystem.instance.GenerateLocations();
        var spawn = new Vector3(2f, 0f, 2f); spawn.y = ZoneSystem.instance.GetGroundHeight(spawn);
        var player = SpawnObject("Player", spawn, Quaternion.identity);
        if (!player) Console.WriteLine("World start: no Player prefab");
        WorldTick(0f);
    }

    static T Single<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    public static void Frame(float dt)
    {
        WorldTick(dt);
        Engine.Frame(dt);
    }

    public static void WorldTick(float dt)
    {
        if (!ZNet.instance) return;
        ZNet.instance.m_netTime += dt;
        var player = Player.m_localPlayer;
        if (!player || !ZNetScene.instance || !ZoneSystem.instance) return;
        var pos = player.transform.position;
        ZNetScene.instance.UpdateInstances(pos);
        var zone = ZoneSystem.GetZone(pos);
        for (int dy = -ZoneReach; dy <= ZoneReach; dy++)
            for (int dx = -ZoneReach; dx <= ZoneReach; dx++)
            {
                var id = new Vector2s(zone.x + dx, zone.y + dy);
                if (!ZoneSystem.instance.IsZoneGenerated(id)) ZoneSystem.instance.SpawnZone(id, ZoneSystem.SpawnMode.Full, out _);
            }
    }

    // Creates the object's ZDO (when it is networked) and its instance.
    public static GameObject SpawnObject(string prefabName, Vector3 pos, Quaternion rot)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (!prefab) return null;
        var nview = prefab.GetComponent<ZNetView>();
        if (!nview) return Object.Instantiate(prefab, pos, rot);
        var zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.name.GetStableHashCode());
        zdo.Persistent = nview.m_persistent; zdo.Distant = nview.m_distant; zdo.Type = nview.m_type; zdo.SetRotation(rot);
        return ZNetScene.instance.CreateObject(zdo);
    }

    public static void MovePlayer(Vector3 to)
    {
        var p = Player.m_localPlayer; if (!p) return;
        to.y = ZoneSystem.instance.GetGroundHeight(to);
        p.transform.position = to;
        var zdo = p.GetComponent<ZNetView>()?.GetZDO(); zdo?.SetPosition(to);
        WorldTick(0f);
        to.y = ZoneSystem.instance.GetGroundHeight(to); p.transform.position = to;
    }
}
