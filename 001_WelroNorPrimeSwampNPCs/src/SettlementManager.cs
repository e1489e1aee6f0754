/*
 * Keeps settlement populations on the server. Awake sets Live, and the Harmony postfix at the end
 * hands each non-client location spawn to it; LocationInitialized then creates one persistent
 * anchor ZDO per location instance, storing a profession plan and a resident ZDO per slot at a
 * point on a ring. Update runs Maintain at most once per ten seconds, which rereads each anchor,
 * counts living residents, gives lost ones a due time and, within one spawn budget shared by all
 * anchors, recreates residents whose slot point has no player nearby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs;

/// <summary>
/// What ResidentLifecycle.Decide chooses for one settlement slot.
/// </summary>
internal enum ResidentAction { Keep, Wait, Initial, Replacement }

/// <summary>
/// Server-side settlement populations. A placed location named in settlements.json gets one
/// persistent, creatorless anchor holding its plan and, per slot, the resident's ZDOID and due
/// time; a ten-second maintenance pass replaces dead or missing residents out of sight.
/// </summary>
public sealed class SettlementManager : MonoBehaviour
{
    internal static SettlementManager Live;
    /// <summary>
    /// ResidentKey and DueKey take the slot number as a suffix, so slot 2 uses "PrimeNPC_resident2"
    /// and "PrimeNPC_due2".
    /// </summary>
    private const string Key = "PrimeNPC_settlement", LocationKey = "PrimeNPC_location", PlanKey = "PrimeNPC_plan", ResidentKey = "PrimeNPC_resident", DueKey = "PrimeNPC_due";
    /// <summary>
    /// Ten seconds at 10,000,000 ticks per second, the same scale the missing-resident log uses to
    /// turn due times into seconds.
    /// </summary>
    private const long PassTicks = 10L * 10000000L;
    private long nextPass;
    private ZNet passWorld;
    internal static string LocationName(ZoneSystem.ZoneLocation location) => string.IsNullOrEmpty(location.m_prefabName) ? location.m_name : location.m_prefabName;
    private static bool Server => ZNet.instance && ZNet.instance.IsServer() && ZDOMan.instance != null && ZoneSystem.instance;
    private void Awake() { Live = this; }
    private void OnDestroy() { if (Live == this) Live = null; }
    /// <summary>
    /// Returns null when no settlements are loaded or no rule names the location; with duplicate
    /// names the first rule wins.
    /// </summary>
    private static SettlementRule Rule(string name) => PrimeSwampNPCsPlugin.Settlements?.Locations.FirstOrDefault(r => r.Location == name);
    private static List<ZDO> Anchors() { var anchors = new List<ZDO>(); ZDOMan.instance.GetAllZDOsWithPrefab(NpcFactory.AnchorName, anchors); return anchors; }
    /// <summary>
    /// The angle depends only on slot, count and seed, so Maintain's visibility check looks at the
    /// very point Create will use. The resident stands at half the rule radius, with y set to the
    /// ground height.
    /// </summary>
    private static Vector3 SlotPoint(Vector3 centre, SettlementRule rule, int slot, int count, uint identity)
    {
        double angle = ResidentLifecycle.Angle(slot, count, identity);
        var point = centre + new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * (rule.Radius * 0.5f);
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        return point;
    }
    /// <summary>
    /// Once per location instance: the anchor and the initial residents. Safe to call again after
    /// SpawnLocation has returned, because an existing anchor with the same identity ends it.
    /// </summary>
    internal void LocationInitialized(ZoneSystem.ZoneLocation location, Vector3 position, ZoneSystem.SpawnMode mode)
    {
        string name = LocationName(location); var rule = Rule(name);
        if (rule == null || !Server || !PopulationPolicy.Enabled(PrimeSwampNPCsPlugin.RestorationReady, PrimeSwampNPCsPlugin.SettlementSpawning.Value)) return;
        var zone = ZoneSystem.GetZone(position);
        string identity = PopulationPolicy.Identity(name, zone.x, zone.y);
        // An anchor with this identity means the instance was already set up, which makes repeated
        // calls harmless; the check scans every anchor.
        if (Anchors().Any(a => a.GetString(Key, "") == identity)) return;
        // The seed comes from the identity's stable hash, so Maintain can rebuild the same seed
        // later from the stored key.
        uint seed = (uint)identity.GetStableHashCode();
        // Plan advances its generator through ref, so it works on a copy and seed stays fixed for
        // slot angles and gender.
        uint random = seed;
        var plan = PopulationPolicy.Plan(rule, ref random);
        var anchor = ZDOMan.instance.CreateNewZDO(position, NpcFactory.AnchorName.GetStableHashCode());
        anchor.Persistent = true;
        anchor.Set(Key, identity); anchor.Set(LocationKey, name); anchor.Set(PlanKey, string.Join(",", plan));
        int living = 0;
        for (int slot = 0; slot < plan.Length; slot++)
            if (ResidentLifecycle.Decide(false, false, 0L, NpcRuntime.Now, living, plan.Length, 0, false, true) == ResidentAction.Initial && Create(anchor, rule, plan, slot, seed, "created")) living++;
        PrimeSwampNPCsPlugin.Log("SETTLEMENT_INITIALIZED " + identity + " residents=" + living + "/" + plan.Length + " plan=" + string.Join(",", plan));
    }
    /// <summary>
    /// A resident record of the slot's profession on the ground around the centre; a point held by
    /// a player base gets none.
    /// </summary>
    private static bool Create(ZDO anchor, SettlementRule rule, string[] plan, int slot, uint seed, string verb)
    {
        string identity = anchor.GetString(Key, "");
        var point = SlotPoint(anchor.GetPosition(), rule, slot, plan.Length, seed);
        // A withheld slot returns false before anything is written to the anchor.
        if (SettlementBaseSuppression.Blocked(point)) { PrimeSwampNPCsPlugin.Warn("SETTLEMENT_WITHHELD " + identity + " slot=" + slot + " " + plan[slot] + ": player base at " + point); return false; }
        var resident = ZDOMan.instance.CreateNewZDO(point, plan[slot].GetStableHashCode());
        resident.Persistent = true;
        resident.Set(Key, identity);
        // First throws when no resident of the rule has this prefab.
        if (rule.Residents.First(r => r.Prefab == plan[slot]).Balanced) resident.Set("PrimeNPC_gender", PopulationPolicy.BalancedGender(seed, slot));
        // Storing the ZDOID marks the slot as issued, and resetting due to zero clears any pending
        // replacement time.
        anchor.Set(ResidentKey + slot, resident.m_uid); anchor.Set(DueKey + slot, 0L);
        PrimeSwampNPCsPlugin.Log("SETTLEMENT_RESIDENT " + verb + " " + identity + " slot=" + slot + " " + plan[slot] + " at " + point);
        return true;
    }
    private void Update()
    {
        // A newly loaded world's clock may be behind the last one's.
        if (passWorld != ZNet.instance) { nextPass = 0L; passWorld = ZNet.instance; }
        // nextPass moves only when a pass runs, so disabling spawning pauses passes without
        // shifting the schedule.
        if (!Server || PrimeSwampNPCsPlugin.Settlements == null || !PrimeSwampNPCsPlugin.SettlementSpawning.Value || NpcRuntime.Now < nextPass) return;
        nextPass = NpcRuntime.Now + PassTicks;
        Maintain();
    }
    /// <summary>
    /// One maintenance pass over the anchors whose stored key is trusted, sharing one replacement
    /// budget across all settlements.
    /// </summary>
    internal static void Maintain()
    {
        // A single budget covers every anchor in this pass and drops by one per replacement.
        int budget = PrimeSwampNPCsPlugin.SpawnBudget.Value; long now = NpcRuntime.Now;
        foreach (var anchor in Anchors())
        {
            string name = anchor.GetString(LocationKey, ""), identity = anchor.GetString(Key, ""); var zone = ZoneSystem.GetZone(anchor.GetPosition()); var rule = Rule(name);
            // Property is given the creator, the stored key and a key rebuilt from the location
            // name and the anchor's own zone; anchors it rejects are left untouched.
            if (rule == null || !PopulationPolicy.Property(anchor.GetLong(ZDOVars.s_creator), identity, PopulationPolicy.Identity(name, zone.x, zone.y))) continue;
            uint seed = (uint)identity.GetStableHashCode();
            // Splitting an empty string yields one empty entry, which ValidPlan then judges.
            var plan = anchor.GetString(PlanKey, "").Split(',');
            // A replan starts from the identity seed, the same start LocationInitialized used.
            if (!PopulationPolicy.ValidPlan(rule, plan)) { uint random = seed; plan = PopulationPolicy.Plan(rule, ref random); anchor.Set(PlanKey, string.Join(",", plan)); PrimeSwampNPCsPlugin.Warn("SETTLEMENT_REPLANNED " + identity + " plan=" + string.Join(",", plan)); }
            // Living residents are counted for the whole settlement before any replacement, so
            // Decide sees the full count for every slot.
            var alive = new bool[plan.Length]; int living = 0;
            for (int slot = 0; slot < plan.Length; slot++)
            {
                var record = ZDOMan.instance.GetZDO(anchor.GetZDOID(ResidentKey + slot));
                alive[slot] = record != null && !record.GetBool("PrimeNPC_dead");
                if (alive[slot]) living++;
            }
            float hiddenRadius = ResidentLifecycle.VisibilityRadius(rule.Radius, PrimeSwampNPCsPlugin.RespawnPlayerDistance.Value);
            for (int slot = 0; slot < plan.Length; slot++)
            {
                // A slot never issued a ZDOID, such as one withheld at creation, still has the
                // default value.
                bool issued = anchor.GetZDOID(ResidentKey + slot) != default(ZDOID);
                long due = anchor.GetLong(DueKey + slot, 0L);
                if (issued && !alive[slot])
                {
                    long missing = PopulationPolicy.MissingDue(due, now, PrimeSwampNPCsPlugin.RespawnSeconds.Value, PrimeSwampNPCsPlugin.SculptorRespawnSeconds.Value, plan[slot]);
                    // The due time and its log line are written only when MissingDue changes them,
                    // so each loss is announced once rather than every pass.
                    if (missing != due) { due = missing; anchor.Set(DueKey + slot, due); PrimeSwampNPCsPlugin.Log("SETTLEMENT_RESIDENT missing " + identity + " slot=" + slot + " " + plan[slot] + "; replacement due in " + (due - now) / 10000000L + " s"); }
                }
                // A slot is hidden when no player is within the visibility radius of its own
                // point.
                bool hidden = !Player.IsPlayerInRange(SlotPoint(anchor.GetPosition(), rule, slot, plan.Length, seed), hiddenRadius);
                if (ResidentLifecycle.Decide(alive[slot], issued, due, now, living, plan.Length, budget, hidden, false) != ResidentAction.Replacement) continue;
                // Updating living and budget at once lets later slots and later anchors in this
                // pass see the new resident.
                if (Create(anchor, rule, plan, slot, seed, "replaced")) { living++; budget--; }
            }
        }
    }
}

/// <summary>
/// Hands each location spawned on the server, other than a client's, to the live manager.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
internal static class SettlementLocationSpawn
{
    /// <summary>
    /// Harmony binds __0, __2 and __4 by position to the spawned location, its position and the
    /// spawn mode.
    /// </summary>
    private static void Postfix(ZoneSystem.ZoneLocation __0, Vector3 __2, ZoneSystem.SpawnMode __4)
    {
        if (__4 != ZoneSystem.SpawnMode.Client && ZNet.instance && ZNet.instance.IsServer() && SettlementManager.Live) SettlementManager.Live.LocationInitialized(__0, __2, __4);
    }
}
