/*
 * Fixed per-profession rules: the appearance seed, which weapons count as contact weapons, the
 * work animation state, the altar distance check and the location a sculptor is bound to.
 */
using Jotunn.Managers;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs;

internal static class NpcProfessionPolicy {
    /// <summary>
    /// The sculptor always uses one constant seed and so always looks the same.
    /// </summary>
    internal static uint AppearanceSeed(string id,uint identity)=>id=="PrimeSculptor"?3782328611u:unchecked(identity^0x64F37A21u);
    internal static bool ContactWeapon(string id,string weapon)=>id=="PrimeWarrior"||weapon=="KnifeChitin"||(id=="PrimeFisherman"&&weapon=="SwordIron")||(id=="PrimePriest"&&weapon=="MaceIron")||(id=="PrimeDruid"&&weapon=="SpearElderbark");
    internal static string WorkState(string id)=>id=="PrimeWitch"?"Base Layer.staff_fireball 0":id=="PrimePriest"?"Base Layer.staff_shield":id=="PrimeDruid"?"Base Layer.Emotes.Emote_point":"";
    /// <summary>
    /// The check passes at a horizontal distance of at least 35 from the origin, compared squared.
    /// </summary>
    internal static bool AltarSafe(float x,float z)=>x*x+z*z>=35f*35f;
    internal static bool SculptorLocation(string location, string role)=>role!="PrimeSculptor" || location=="PrimeSwampStatue1";
}
