/*
 * Keeps a short protected window around a cinematic event. The server snapshots player positions,
 * quietly removes hostile creatures near them and packs the start, radius and centers into a
 * packet. A receiver rebuilds the same window from that packet. While the window is active, the
 * Harmony patches below block spawns, hostile AI updates and attacks inside the areas, skip damage
 * to players and, on the server, remove hostiles that start inside. All of this reads one set of
 * static fields, so BeginServer or Receive must run before the guards act, and End or Reset closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using WelroNor.PrimeSwampNPCs;
using HarmonyLib;
using UnityEngine;

namespace WelroNor.PrimeSwampRevival;

internal static class CinematicSafety
{
    private static readonly List<Vector3> areas = new();
    /// <summary>
    /// Snapshot taken in Initialize; IsHostile counts a creature as an enemy only of one of these
    /// players.
    /// </summary>
    private static readonly List<Player> players = new();
    /// <summary>
    /// ZDO ids already removed in BeginServer, so a creature inside several overlapping areas is
    /// destroyed and counted once.
    /// </summary>
    private static readonly HashSet<ZDOID> removed = new();
    private static readonly FieldInfo Drops = AccessTools.Field(typeof(CharacterDrop), "m_dropsEnabled");
    private static ZNet world;
    private static bool ended = true;
    /// <summary>
    /// eventId keeps the current start even after End, so a repeated delivery of the same start in
    /// the same world is ignored; until is start plus the fixed window.
    /// </summary>
    private static long eventId, until;
    private static double deadline;
    private static float radius;
    internal static ConfigEntry<float> RadiusSetting;
    internal static bool Active
    {
        get
        {
            // Reading Active has a side effect: once the policy reports the window over, End
            // clears the areas so later reads fail at once.
            if (ended || !world || world != ZNet.instance) return false;
            var active = CinematicSafetyPolicy.Active(true, false, PrimeSwampRevivalPlugin.Now, until, Cinematic.Visible, Time.realtimeSinceStartupAsDouble, deadline);
            if (!active) End();
            return active;
        }
    }
    /// <summary>
    /// Unlike End, this also clears world and eventId, so the same start can begin again; it logs
    /// nothing.
    /// </summary>
    internal static void Reset() { world = null; eventId = until = 0; ended = true; areas.Clear(); players.Clear(); removed.Clear(); }
    internal static void End()
    {
        if (ended) return;
        ended = true; areas.Clear(); players.Clear(); removed.Clear();
        PrimeSwampRevivalPlugin.Instance?.Note("CINEMATIC_SAFETY_RELEASED");
    }
    private static void Initialize(long start, float distance)
    {
        world = ZNet.instance;
        eventId = start;
        // The deadline below treats ten million units of Now as one second, so the window lasts 16
        // of those seconds after start.
        until = start + 160000000L;
        // Same 1 to 250 range that CinematicSafetyPacket.Read enforces.
        radius = Mathf.Clamp(distance, 1f, 250f);
        ended = false;
        // Real-time fallback is the remaining window in seconds plus 2: a start equal to Now gives
        // 16 + 2 = 18 seconds, a packet received 10 seconds late gives 6 + 2 = 8, and Math.Max
        // stops a late start from going negative.
        deadline = Time.realtimeSinceStartupAsDouble + Math.Max(0, (until - PrimeSwampRevivalPlugin.Now) / 10000000d) + 2d;
        players.Clear();
        players.AddRange(Player.GetAllPlayers());
    }
    internal static ZPackage BeginServer(long start)
    {
        // Returns null when not the server, when start is not positive, or when this start already
        // began in this world, so callers must handle null.
        if (!CinematicSafetyPolicy.NewEvent(ZNet.instance && ZNet.instance.IsServer(), world == ZNet.instance, eventId, start)) return null;
        Initialize(start, RadiusSetting.Value);
        // Initialize clears neither areas nor removed, so the previous event's entries are dropped
        // here.
        areas.Clear(); removed.Clear();
        foreach (var player in players) if (player) areas.Add(player.transform.position);
        var watch = Stopwatch.StartNew();
        var nearby = new List<Character>();
        var removedCount = 0;
        foreach (var area in areas)
        {
            nearby.Clear(); Character.GetCharactersInRange(area, radius, nearby);
            foreach (var character in nearby)
            {
                // removed.Add comes last, so only hostile, networked characters are recorded and a
                // second sighting from another area is skipped.
                if (!IsHostile(character) || !character.TryGetComponent(out ZNetView view) || !view.IsValid() || !removed.Add(view.GetZDO().m_uid)) continue;
                // A failure on one character is logged and the loop goes on; removedCount counts
                // only successful removals.
                try { RemoveQuietly(character, view); removedCount++; }
                catch (Exception ex) { PrimeSwampRevivalPlugin.Instance?.Note("CINEMATIC_CLEANUP_FAILED " + ex); }
            }
        }
        PrimeSwampRevivalPlugin.Instance?.Note("HOSTILE_CLEANUP beforeFade=True nativeDeathCompleted=True areas=" + areas.Count + " radius=" + radius + " removed=" + removedCount + " elapsedMs=" + watch.Elapsed.TotalMilliseconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        if (watch.Elapsed.TotalMilliseconds > ActivationPolicy.FrameMilliseconds) PrimeSwampRevivalPlugin.Instance?.Note("BUDGET_WARNING one-time local hostile cleanup elapsedMs=" + watch.Elapsed.TotalMilliseconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        return CinematicSafetyPacket.Write(start, radius, areas);
    }
    internal static void Receive(ZPackage packet)
    {
        // Read throws FormatException on an invalid packet before any state changes.
        var data = CinematicSafetyPacket.Read(packet);
        var start = data.Start;
        if (PrimeSwampRevivalPlugin.Now > start + 160000000L) return;
        // Ignores repeated delivery of the event already running in this world, including the
        // server's own copy after BeginServer.
        if (world == ZNet.instance && eventId == start) return;
        Initialize(start, data.Radius);
        // Clients only take the areas; no creatures are removed here.
        areas.Clear(); areas.AddRange(data.Centers);
    }
    internal static bool InArea(Vector3 point, float extra = 0f)
    {
        if (!Active) return false;
        var distance = radius + extra;
        // Compares squared 3D distances, so height counts: radius 30 and extra 5 give a limit of
        // 35, matching squared distances up to 1225.
        foreach (var area in areas) if ((area - point).sqrMagnitude <= distance * distance) return true;
        return false;
    }
    internal static bool IsHostile(Character character, bool prefab = false)
    {
        if (!character) return false;
        var player = character.IsPlayer();
        var tamed = character.IsTamed();
        var ownedSettler = character.GetComponent<NpcRuntime>();
        var ambient = Integration.ProtectedWildlife(character) || character.GetComponent<AnimalAI>();
        // Prefab checks skip the health test because a prefab has no live health.
        var alive = prefab || character.GetHealth() > 0f;
        var enemy = false;
        if (!(player || tamed || ambient) && alive)
            foreach (var local in players) if (local && BaseAI.IsEnemy(character, local)) { enemy = true; break; }
        // The inside argument is fixed true because callers test the area through InArea.
        return CinematicSafetyPolicy.Hostile(player, tamed, ambient, ownedSettler && !enemy, alive, enemy, true);
    }
    internal static bool Block(Character character) => Active && character && InArea(character.transform.position) && IsHostile(character);
    /// <summary>
    /// A prefab without a Character component gives null to IsHostile, which returns false, so it
    /// is not blocked.
    /// </summary>
    internal static bool BlockPrefab(GameObject prefab, Vector3 point, float extra = 0f) => Active && prefab && InArea(point, extra) && IsHostile(prefab.GetComponent<Character>(), true);
    internal static void RemoveQuietly(Character character, ZNetView view)
    {
        var drop = character.GetComponent<CharacterDrop>();
        var drops = drop && (bool)Drops.GetValue(drop);
        if (drop) drop.SetDropsEnabled(false);
        // On success drops stay disabled for the destroyed object; on failure the saved flag is
        // restored and the exception rethrown, which BeginServer logs.
        try
        {
            foreach (var source in character.GetComponentsInChildren<AudioSource>(true)) source.Stop();
            // Claims the ZDO for this session before destroying through ZNetScene.
            view.GetZDO().SetOwner(ZDOMan.GetSessionID());
            ZNetScene.instance.Destroy(character.gameObject);
        }
        catch { if (drop) drop.SetDropsEnabled(drops); throw; }
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
internal static class GuardNativeSpawn
{
    /// <summary>
    /// Returning false skips SpawnSystem.Spawn when the prefab would be hostile at the spawn point
    /// inside an active area.
    /// </summary>
    private static bool Prefix(SpawnSystem.SpawnData __0, Vector3 __1) => !CinematicSafety.BlockPrefab(__0.m_prefab, __1);
}

[HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
internal static class GuardLocalSpawner
{
    private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
    {
        if (!CinematicSafety.Active || !CinematicSafety.BlockPrefab(__instance.m_creaturePrefab, __instance.transform.position)) return true;
        __result = null; return false;
    }
}

[HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
internal static class GuardSpawnArea
{
    private static bool Prefix(SpawnArea __instance, ref bool __result)
    {
        if (!CinematicSafety.Active || __instance.m_prefabs.Count == 0) return true;
        // The spawn radius widens the area test; SpawnOne is skipped only if every listed prefab
        // would be blocked, so one allowed prefab lets it run.
        foreach (var data in __instance.m_prefabs) if (!CinematicSafety.BlockPrefab(data.m_prefab, __instance.transform.position, __instance.m_spawnRadius)) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class GuardHostileAI
{
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        if (!CinematicSafety.Active || !CinematicSafety.Block(__instance.GetComponent<Character>())) return true;
        __instance.StopMoving(); __result = false; return false;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
internal static class GuardHostileAttack
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (!CinematicSafety.Block(__instance)) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class GuardPlayerDamage
{
    /// <summary>
    /// Skips ApplyDamage for every player whenever the window is active, regardless of area; other
    /// characters take damage normally.
    /// </summary>
    private static bool Prefix(Character __instance) => !__instance.IsPlayer() || !CinematicSafety.Active;
}

[HarmonyPatch(typeof(Character), nameof(Character.Start))]
internal static class GuardExternalSpawn
{
    private static void Postfix(Character __instance)
    {
        // Only the server acts, so a hostile that starts inside an active area by any route is
        // removed there.
        if (!ZNet.instance || !ZNet.instance.IsServer() || !CinematicSafety.Block(__instance)) return;
        var view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid()) CinematicSafety.RemoveQuietly(__instance, view);
    }
}

internal sealed class CinematicSafetyPacket
{
    internal long Start;
    internal float Radius;
    internal Vector3[] Centers;
    /// <summary>
    /// Writes start, radius, count, then each center; Read must keep the same order.
    /// </summary>
    internal static ZPackage Write(long start, float radius, List<Vector3> centers)
    {
        var package = new ZPackage();
        package.Write(start);
        package.Write(radius);
        package.Write(centers.Count);
        foreach (var center in centers) package.Write(center);
        return package;
    }
    internal static CinematicSafetyPacket Read(ZPackage package)
    {
        var start = package.ReadLong();
        var radius = package.ReadSingle();
        var count = package.ReadInt();
        // Rejects the packet before allocating if start is not positive, count is outside 0 to
        // 128, or radius is not finite within 1 to 250.
        if (start <= 0 || count is < 0 or > 128 || float.IsNaN(radius) || float.IsInfinity(radius) || radius is < 1f or > 250f) throw new FormatException("Invalid cinematic safety packet");
        var centers = new Vector3[count];
        for (var i = 0; i < count; i++) centers[i] = package.ReadVector3();
        return new CinematicSafetyPacket { Start = start, Radius = radius, Centers = centers };
    }
}
