/*
 * Adds two extra Swamp spawn entries, PrimeWarrior and PrimeDruid, to the game's spawn systems. A
 * Harmony prefix on UpdateSpawning attaches a PrimeWildernessSpawns component to each SpawnSystem
 * and refreshes it on every call. The refresh copies the current configuration onto the entries it
 * owns. A postfix on IsSpawnPointGood can only reject points the game already accepted, and only
 * for these entries. It checks for ward claims, a walkable path, overhead space, player-built
 * ground and room for a standing body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace WelroNor.PrimeSwampNPCs;
// The separate spawning list lives on the spawn system and is removed with it.
public sealed class PrimeWildernessSpawns : MonoBehaviour
{
    private SpawnSystem system;
    private SpawnSystemList list;
    /// <summary>
    /// This holds the same list object as list.m_spawners, so a reassignment of that field is
    /// undone on the next refresh.
    /// </summary>
    private List<SpawnSystem.SpawnData> owned;

    internal void Refresh(SpawnSystem value)
    {
        system = value;
        // If either prefab cannot be found, no list is created, though the system reference is
        // still stored.
        if (!NpcFactory.Find("PrimeWarrior") || !NpcFactory.Find("PrimeDruid")) return;
        if (!list)
        {
            list = gameObject.AddComponent<SpawnSystemList>();
            list.m_spawners.Add(Create("PrimeWarrior", 1, 3));
            list.m_spawners.Add(Create("PrimeDruid", 1, 2));
            owned = list.m_spawners;
        }
        // Configuration changes update the exact instances managed by this component.
        list.m_spawners = owned;
        if (!system.m_spawnLists.Contains(list))
        {
            // The system's list is copied before the addition, so the list object it referenced
            // before is left unchanged.
            system.m_spawnLists = new List<SpawnSystemList>(system.m_spawnLists);
            system.m_spawnLists.Add(list);
        }
        foreach (var spawn in owned)
        {
            // Enabled is recomputed on every refresh, so turning spawning off in the configuration
            // disables entries that are already attached.
            spawn.m_enabled = PopulationPolicy.Enabled(PrimeSwampNPCsPlugin.RestorationReady, PrimeSwampNPCsPlugin.WildernessSpawning.Value);
            spawn.m_requiredGlobalKey = PopulationPolicy.RequiredGlobalKey(PrimeSwampNPCsPlugin.TestOverrideActive, PrimeSwampNPCsPlugin.RestorationKey.Value);
            spawn.m_spawnInterval = PrimeSwampNPCsPlugin.WildernessInterval.Value;
            spawn.m_spawnChance = PrimeSwampNPCsPlugin.WildernessChance.Value;
            spawn.m_spawnDistance = PrimeSwampNPCsPlugin.WildernessSpacing.Value;
            // Any entry whose prefab is not named PrimeWarrior gets the druid cap.
            spawn.m_maxSpawned = spawn.m_prefab.name == "PrimeWarrior"
                ? PrimeSwampNPCsPlugin.WildernessWarriorCap.Value
                : PrimeSwampNPCsPlugin.WildernessDruidCap.Value;
        }
    }
    /// <summary>
    /// Entries start disabled; Refresh turns them on only when the policy allows.
    /// </summary>
    private static SpawnSystem.SpawnData Create(string id, int minimum, int maximum) => new()
    {
        m_name = "PrimeSwampNPCs_" + id,
        m_enabled = false,
        m_prefab = NpcFactory.Find(id),
        m_biome = Heightmap.Biome.Swamp,
        m_biomeArea = Heightmap.BiomeArea.Everything,
        m_groupSizeMin = minimum,
        m_groupSizeMax = maximum,
        m_groupRadius = 4,
        m_spawnAtDay = true,
        m_spawnAtNight = true,
        m_minAltitude = 0.3F,
        m_maxAltitude = 1000,
        m_minTilt = 0,
        m_maxTilt = 30,
        m_spawnRadiusMin = 40,
        m_spawnRadiusMax = 80,
        m_canSpawnCloseToPlayer = false,
        // Both forested and open ground are candidate areas.
        m_insidePlayerBase = false,
        m_inForest = true,
        m_outsideForest = true,
        m_huntPlayer = false,
        m_minLevel = 1,
        m_maxLevel = 1,
        m_groundOffset = .1F
    };
    /// <summary>
    /// An entry counts as ours only if it carries the name prefix and its prefab is a wilderness
    /// role.
    /// </summary>
    internal static bool Ours(SpawnSystem.SpawnData data) => data != null && data.m_name != null && data.m_name.StartsWith("PrimeSwampNPCs_", StringComparison.Ordinal) && data.m_prefab && PopulationPolicy.WildernessRole(data.m_prefab.name);
    private void OnDestroy()
    {
        // The list is taken out of the system's spawn lists before the component is destroyed, so
        // the system keeps no reference to a destroyed component.
        if (system && list) system.m_spawnLists.Remove(list);
        if (list) Destroy(list);
    }
}

// Attaches the component with its separate candidate list while the policy holds,
// and keeps an attached one refreshed.
[HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
internal static class PrimeWildernessLists
{
    private static void Prefix(SpawnSystem __instance)
    {
        var custom = __instance.GetComponent<PrimeWildernessSpawns>();
        // A new component is attached only while spawning is enabled. One that is already attached
        // is always refreshed, so disabling reaches its entries.
        if (!custom && !PopulationPolicy.Enabled(PrimeSwampNPCsPlugin.RestorationReady, PrimeSwampNPCsPlugin.WildernessSpawning.Value)) return;
        if (!custom) custom = __instance.gameObject.AddComponent<PrimeWildernessSpawns>();
        custom.Refresh(__instance);
    }
}

// Candidate acceptance adds site validation (claims, path, collision, and headroom).
[HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
internal static class PrimeWildernessSafety
{
    /// <summary>
    /// __0 is the spawn entry and __1 is the candidate point.
    /// </summary>
    private static void Postfix(SpawnSystem.SpawnData __0, ref Vector3 __1, ref bool __result)
    {
        if (!__result || !PrimeWildernessSpawns.Ours(__0)) return;
        if (!PopulationPolicy.Enabled(PrimeSwampNPCsPlugin.RestorationReady, PrimeSwampNPCsPlugin.WildernessSpawning.Value) ||
            NpcWardFactory.NativeClaimed(__1, false) ||
            !Pathfinding.instance || !Pathfinding.instance.HavePath(__1, __1 + Vector3.forward * 2f, Pathfinding.AgentType.HumanoidNoSwim)) { __result = false; return; }
        // Trigger bounds are ignored. A vertical probe requires overhead space.
        int mask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
        // A hit within 10 units above the point, starting half a unit up, means there is a roof or
        // overhang.
        if (Physics.Raycast(__1 + Vector3.up * .5f, Vector3.up, 10F, mask, QueryTriggerInteraction.Ignore)) { __result = false; return; }
        // Ground built by a player is rejected; creatorless pieces are accepted.
        if (Physics.Raycast(__1 + Vector3.up, Vector3.down, out RaycastHit hit, 2F, mask, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<Piece>() is { } piece && piece.GetCreator() != 0L) { __result = false; return; }
        // Terrain is left out of this mask, so the capsule from 0.4 to 1.5 units up tests for
        // pieces and static obstacles, not contact with the ground.
        __result = !Physics.CheckCapsule(__1 + Vector3.up * .4F, __1 + Vector3.up * 1.5F, .35F, LayerMask.GetMask("Default", "piece", "static_solid"), QueryTriggerInteraction.Ignore);
    }
}
