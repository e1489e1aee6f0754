/*
 * Harmony patches that change how the game's damage, AI, equipment and ammo code treats characters
 * carrying an NpcRuntime component, along with livestock. The two RPC_Damage prefixes run on the
 * owning peer and use Harmony's __state to pass a health snapshot to their postfixes, which react
 * only when health actually fell. A transpiler adds body armor to the damage calculation for
 * PrimeSettlerHumanoid targets. Targeting and per-frame AI hooks hand control to NpcRuntime, while
 * the equipment and ammo patches keep weapon choice, visuals and arrows under the runtime's
 * control.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs;

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class SettlerFriendlyFire {
    /// <summary>
    /// Returning false skips the game's damage handling. A null __state tells the postfix to do
    /// nothing, which is what happens for characters that are neither settlers nor livestock and on
    /// peers that do not own the character.
    /// </summary>
    private static bool Prefix(Character __instance, HitData hit, out DamageState __state) {
        __state = null;
        if (hit == null) return true;
        NpcRuntime runtime = __instance.GetComponent<NpcRuntime>(); if (!runtime && !NpcRuntime.Livestock(__instance)) return true;
        ZNetView view = __instance.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return true;
        Character attacker = hit.GetAttacker();
        // For a settler, the hit is dropped whenever NpcBehaviorPolicy.AcceptNpcDamage rejects it,
        // given whether the attacker is an NPC and whether it is a player.
        if (runtime && !NpcBehaviorPolicy.AcceptNpcDamage(true, attacker && attacker.GetComponent<NpcRuntime>(), attacker && attacker.IsPlayer(), false)) return false;
        // Any attacker carrying NpcRuntime is blocked from damaging settlers and livestock alike.
        if (attacker && attacker.GetComponent<NpcRuntime>()) return false;
        // Health is recorded before the hit so the postfix can tell whether the damage landed.
        __state = new DamageState { Health = __instance.GetHealth(), Attacker = attacker };
        return true;
    }
    private static void Postfix(Character __instance, DamageState __state) {
        // A blocked or fully resisted hit leaves health unchanged, so neither a reaction nor an
        // alert fires.
        if (__state == null || !__state.Attacker || __instance.GetHealth() >= __state.Health) return;
        NpcRuntime runtime = __instance.GetComponent<NpcRuntime>();
        if (runtime) runtime.DamageAccepted(__state.Attacker);
        else if (NpcRuntime.Livestock(__instance)) NpcRuntime.AlertNearby(__instance.transform.position, __state.Attacker, null);
    }
    /// <summary>
    /// Character.RPC_Damage takes (this, sender, hit), so Ldarg_0 and Ldarg_2 push the character
    /// and the HitData. The injected call consumes exactly those two values, which leaves the
    /// evaluation stack as it was after ApplyResistance.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        int matches = 0;
        foreach (CodeInstruction instruction in instructions) {
            yield return instruction;
            if (instruction.operand is System.Reflection.MethodInfo method && method.DeclaringType == typeof(HitData) && method.Name == nameof(HitData.ApplyResistance)) {
                matches++;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldarg_2);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SettlerFriendlyFire), nameof(ApplyCreatureArmor)));
            }
        }
        // Zero or several matches throw, so a changed method body fails at patch time instead of
        // skipping armor or applying it twice.
        if (matches != 1) throw new System.InvalidOperationException("Prime NPC armor: expected one HitData.ApplyResistance call in Character.RPC_Damage; installed game layout changed.");
    }
    /// <summary>
    /// Armor is applied only for PrimeSettlerHumanoid targets; every other character's damage is
    /// left untouched.
    /// </summary>
    private static void ApplyCreatureArmor(Character target, HitData hit) {
        if (target is PrimeSettlerHumanoid) hit.ApplyArmor(target.GetBodyArmor());
    }
    internal sealed class DamageState { internal float Health; internal Character Attacker; }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
internal static class SettlerDefensiveTarget {
    /// <summary>
    /// Fully replaces UpdateTarget for settlers, and the runtime fills both ref flags through its
    /// out parameters.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, float dt, ref bool canHearTarget, ref bool canSeeTarget) { NpcRuntime runtime = __instance.GetComponent<NpcRuntime>(); if (!runtime) return true; runtime.UpdateDefensiveTarget(dt, out canSeeTarget, out canHearTarget); return false; }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class SettlerDefensiveMovement {
    /// <summary>
    /// Runs after the game's UpdateAI, so the runtime's movement and activity updates get the last
    /// word each frame, in this fixed order.
    /// </summary>
    private static void Postfix(MonsterAI __instance, float dt) { NpcRuntime runtime = __instance.GetComponent<NpcRuntime>(); runtime?.OverrideDefensiveMovement(dt); runtime?.EnsurePlayerMelee(dt); runtime?.UpdateFarmerActivity(dt); runtime?.UpdateSwimmerActivity(dt); }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class SettlerSuccessfulHitEvidence {
    /// <summary>
    /// This is diagnostic only. Player health is recorded just for physical hits from a settler
    /// whose Look.Weapon is KnifeChitin, on the owner, and -1 marks any hit that is not tracked.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit, out float __state) {
        __state = -1f;
        if (!__instance.IsPlayer() || hit == null) return;
        Character attacker = hit.GetAttacker(); ZNetView view = __instance.GetComponent<ZNetView>();
        if (attacker && attacker.GetComponent<NpcRuntime>()?.Look?.Weapon == "KnifeChitin"
                && hit.GetTotalPhysicalDamage() > 0f && view && view.IsValid() && view.IsOwner()) __state = __instance.GetHealth();
    }
    private static void Postfix(Character __instance, HitData hit, float __state) {
        if (__state < 0f || __instance.GetHealth() >= __state) return;
        NpcRuntime runtime = hit.GetAttacker()?.GetComponent<NpcRuntime>();
        // Health lost is logged with one decimal, for example 50 down to 42 logs "8.0".
        if (runtime) PrimeSwampNPCsPlugin.Log("MELEE_HIT_CONFIRMED " + runtime.Profession + " player HP lost=" + (__state-__instance.GetHealth()).ToString("F1"));
    }
}

// Explicitly clear back slots every cycle.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
internal static class SettlerHumanVisuals {
    /// <summary>
    /// Only the owner rewrites visuals from runtime.Look. An empty hair or beard name sends hash 0,
    /// which clears that slot.
    /// </summary>
    private static void Postfix(Humanoid __instance, VisEquipment visEq) {
        NpcRuntime runtime = __instance.GetComponent<NpcRuntime>();
        if (!runtime || runtime.Look == null || !visEq || !runtime.View || !runtime.View.IsValid() || !runtime.View.IsOwner()) return;
        visEq.SetHairItem(string.IsNullOrEmpty(runtime.Look.Hair) ? 0 : runtime.Look.Hair.GetStableHashCode());
        visEq.SetBeardItem(string.IsNullOrEmpty(runtime.Look.Beard) ? 0 : runtime.Look.Beard.GetStableHashCode());
        int chest = 0, legs = 0;
        // Names that do not resolve to an ItemDrop are ignored. When several chest or legs items
        // are listed, the last one wins, and a slot with no match stays 0 and is cleared.
        foreach (string armour in runtime.Look.Armor) {
            ItemDrop drop = NpcFactory.Find(armour)?.GetComponent<ItemDrop>();
            if (drop) {
                if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) chest = armour.GetStableHashCode();
                if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) legs = armour.GetStableHashCode();
            }
        }
        visEq.SetChestItem(chest); visEq.SetLegItem(legs); visEq.SetLeftBackItem(0, 0, 0); visEq.SetRightBackItem(0, 0);
    }
}

/// <summary>
/// Settlers never stow hand items: the method reports false and the game's version is skipped.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
internal static class SettlerNoBackStow { private static bool Prefix(Humanoid __instance, ref bool __result) { if (!__instance.GetComponent<NpcRuntime>()) return true; __result = false; return false; } }
/// <summary>
/// The game's automatic weapon choice is skipped for settlers, so only the runtime's Equip decides
/// what they hold.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipBestWeapon))]
internal static class SettlerOwnEquipment { private static bool Prefix(Humanoid __instance) => !__instance.GetComponent<NpcRuntime>(); }

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
internal static class SettlerAttackSelection {
    /// <summary>
    /// The attack is always the runtime's weapon, falling back to the unarmed weapon's item data.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, ref ItemDrop.ItemData __result) {
        NpcRuntime runtime = __instance.GetComponent<NpcRuntime>();
        if (!runtime || runtime.Look == null) return true;
        __result = runtime.Weapon ?? runtime.Human.m_unarmedWeapon?.m_itemData; return false;
    }
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class SettlerCombatEquipment {
    /// <summary>
    /// Attacks are refused outside combat. In combat the combat gear is equipped first, and then
    /// the game's attack logic runs.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ref bool __result) {
        NpcRuntime runtime = __instance.GetComponent<NpcRuntime>();
        if (!runtime) return true;
        if (!runtime.InCombat) { __result = false; return false; }
        runtime.Equip(true); return true;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
internal static class SettlerUnlimitedAmmoCheck {
    /// <summary>
    /// __0 and __1 are the positional character and weapon arguments. Ammo is reported as present
    /// whenever the weapon uses the same ammo type as runtime.Arrow.
    /// </summary>
    private static bool Prefix(Humanoid __0, ItemDrop.ItemData __1, ref bool __result) {
        NpcRuntime runtime = __0 ? __0.GetComponent<NpcRuntime>() : null;
        if (!runtime || runtime.Arrow == null || __1?.m_shared.m_ammoType != runtime.Arrow.m_shared.m_ammoType) return true;
        __result = true; return false;
    }
}
[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
internal static class SettlerUnlimitedAmmoUse {
    /// <summary>
    /// The runtime's arrow becomes the attack's ammo item and the out argument, without taking
    /// anything from the inventory.
    /// </summary>
    private static bool Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ___m_ammoItem, ref ItemDrop.ItemData __0, ref bool __result) {
        NpcRuntime runtime = ___m_character ? ___m_character.GetComponent<NpcRuntime>() : null;
        if (!runtime || runtime.Arrow == null || ___m_weapon?.m_shared.m_ammoType != runtime.Arrow.m_shared.m_ammoType) return true;
        ___m_ammoItem = runtime.Arrow; __0 = runtime.Arrow; __result = true; return false;
    }
}
