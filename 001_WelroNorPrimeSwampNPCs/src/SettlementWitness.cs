/*
 * Turns player damage to settlement pieces and containers into an RPC to one settler. Two
 * RPC_Damage prefixes filter for owned, live objects and real damage from a living player, then
 * pass the object to Damage. Damage uses Property to confirm the point lies inside a configured
 * settlement location, then picks the nearest eligible settler who can see the player.
 */
using HarmonyLib;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs;

// Damage by a player to settlement property is reported to the nearest settler who can see the player.
internal static class SettlementWitness {
    /// <summary>
    /// The 3×3 block of zones around the point is checked, so a settlement near a zone edge still
    /// counts. A placed location matches when its name equals a rule's location other than Bonemass
    /// and the horizontal distance is within the rule's radius.
    /// </summary>
    internal static bool Property(Vector3 point){
        if(!ZoneSystem.instance || PrimeSwampNPCsPlugin.Settlements==null) return false;
        Vector2s zone=ZoneSystem.GetZone(point);
        for(int dx=-1;dx<=1;dx++)
            for(int dy=-1;dy<=1;dy++){
                if(!ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2s((short)(zone.x+dx),(short)(zone.y+dy)),out ZoneSystem.LocationInstance instance) || !instance.m_placed) continue;
                string name=SettlementManager.LocationName(instance.m_location);
                foreach(SettlementRule rule in PrimeSwampNPCsPlugin.Settlements.Locations){
                    if(name!=rule.Location || name=="Bonemass") continue;
                    Vector3 offset=point-instance.m_position; offset.y=0f;
                    if(offset.sqrMagnitude<=rule.Radius*rule.Radius) return true;
                }
            }
        return false;
    }
    internal static void Damage(Component piece,Character player){
        if(!Property(piece.transform.position)) return;
        // The starting value 400 is a squared distance, so only settlers within 20 units can
        // become the witness.
        NpcRuntime witness=null; float closest=400f;
        foreach(NpcRuntime runtime in NpcRuntime.Instances){
            // Settlers that are dead, already in combat, or unable to see the player are never
            // chosen.
            if(!runtime || !runtime.View || !runtime.View.IsValid() || !runtime.Human || runtime.Human.IsDead() || runtime.InCombat || !runtime.AI || !runtime.AI.CanSeeTarget(player)) continue;
            float distance=(runtime.transform.position-piece.transform.position).sqrMagnitude;
            if(distance<closest){ witness=runtime; closest=distance; }
        }
        // The RPC carries the player's ZDOID and the damaged object's ZDO id.
        if(witness) witness.View.InvokeRPC("PrimeNPC_WitnessDamage",player.GetZDOID(),piece.GetComponent<ZNetView>().GetZDO().m_uid);
    }
}

[HarmonyPatch(typeof(WearNTear),nameof(WearNTear.RPC_Damage))]
internal static class SettlementDamageSpeech {
    private static void Prefix(WearNTear __instance,HitData hit){
        ZNetView view=__instance.GetComponent<ZNetView>();
        // Only the owner reports, so each hit is reported once. An object whose stored health is
        // already 0, or a hit with no total damage, is ignored.
        if(hit==null || !view || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetFloat("health",__instance.m_health)==0f || hit.m_damage.GetTotalDamage()<=0f) return;
        Character attacker=hit.GetAttacker();
        if(attacker && attacker.IsPlayer() && !attacker.IsDead()) SettlementWitness.Damage(__instance,attacker);
    }
}
[HarmonyPatch(typeof(Destructible),nameof(Destructible.RPC_Damage))]
internal static class SettlementObjectDamageSpeech {
    private static void Prefix(Destructible __instance,HitData hit){
        // Only destructibles that are building pieces or containers count as settlement property.
        if(!__instance.GetComponent<Piece>() && !__instance.GetComponent<Container>()) return;
        ZNetView view=__instance.GetComponent<ZNetView>();
        if(hit==null || !view || !view.IsValid() || !view.IsOwner() || hit.m_damage.GetTotalDamage()<=0f) return;
        Character attacker=hit.GetAttacker();
        if(attacker && attacker.IsPlayer() && !attacker.IsDead()) SettlementWitness.Damage(__instance,attacker);
    }
}
