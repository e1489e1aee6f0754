/*
 * Uses reflection to reach PrivateArea's private IsInside method and its static m_allAreas list,
 * so it can tell whether a point lies inside any Player or Dverger ward. Register builds the
 * persistent PrimeSettlementWard prefab by cloning the Dverger guardstone, removing its ward and
 * effect areas, and tagging it with the PrimeSettlementWard marker, so the clone looks like a ward
 * but protects nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs;

internal static class NpcWardFactory {
    internal const string Name="PrimeSettlementWard";
    private static readonly Func<PrivateArea,Vector3,float,bool> Inside=AccessTools.MethodDelegate<Func<PrivateArea,Vector3,float,bool>>(AccessTools.Method(typeof(PrivateArea),"IsInside"));
    private static readonly FieldInfo Areas=AccessTools.Field(typeof(PrivateArea),"m_allAreas");
    /// <summary>
    /// With includePrime false, areas carrying the marker are skipped. IsInside is called with
    /// radius 0.
    /// </summary>
    internal static bool NativeClaimed(Vector3 point,bool includePrime=true){
        var all=(List<PrivateArea>)Areas.GetValue(null);
        foreach(PrivateArea area in all){
            if(!area || (!includePrime && area.GetComponent<PrimeSettlementWard>())) continue;
            if((area.m_ownerFaction==Character.Faction.Players||area.m_ownerFaction==Character.Faction.Dverger)
                    && Inside(area,point,0)) return true;
        }
        return false;
    }

    internal static void Register(){
        GameObject donor=NpcFactory.Find("dverger_guardstone");
        if(!donor) throw new InvalidOperationException("Native decorative ward donor unavailable");

        // Clone, strip every native area component before registration and spawn; then add
        // only inert Prime metadata.
        var prime=PrefabManager.Instance.CreateClonedPrefab(Name,donor);
        // Components are stripped while the clone is inactive, and it is reactivated just before
        // registration.
        prime.SetActive(false);
        foreach(var area in prime.GetComponentsInChildren<PrivateArea>(true)) UnityEngine.Object.DestroyImmediate(area);
        foreach(var effect in prime.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(effect);
        // Damage to the clone no longer triggers private-area reactions.
        var wearNTear=prime.GetComponent<WearNTear>(); if(wearNTear) wearNTear.m_triggerPrivateArea=false;
        // A persistent ZNetView keeps spawned copies saved with the world.
        prime.GetComponent<ZNetView>().m_persistent=true; prime.AddComponent<PrimeSettlementWard>(); prime.SetActive(true);
        PrefabManager.Instance.AddPrefab(prime);
        PrimeSwampNPCsPlugin.Log("REGISTERED PrimeSettlementWard (parked decorative prefab; no ward protection, initialization, area or hostility patches)");
    }
}

// Marker type so only Prime's own prefab matches.
public sealed class PrimeSettlementWard : MonoBehaviour {}
