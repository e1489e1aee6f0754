/*
 * Keeps NPC gear visible while removing its game effects. Protection forwards the armour
 * calculation to NpcOutfitPolicy. StripBenefits clears armour, damage modifiers, set data and
 * status effects from the shared item data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WelroNor.PrimeSwampNPCs;

internal static class NpcCosmetics
{
    internal static float Protection(
        float baseArmor, IEnumerable<string> legacyItems,
        Func<string, float> sourceArmor)
    {
        return NpcOutfitPolicy.Protection(baseArmor, legacyItems, sourceArmor);
    }

    internal static void StripBenefits(ItemDrop.ItemData.SharedData shared)
    {
        // Preserve equipment appearance and slots while removing every
        // modifier available on the shared equipment data.
        shared.m_armor = shared.m_armorPerLevel = 0f;
        shared.m_damageModifiers = new List<HitData.DamageModPair>();
        shared.m_equipStatusEffect = null;
        shared.m_setStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        // The reflection sweep zeroes every public float field whose name ends in Modifier and
        // nulls every StatusEffect-typed field, including ones not named above. Fields of other
        // types are left untouched.
        foreach (var field in typeof(ItemDrop.ItemData.SharedData)
            .GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (field.FieldType == typeof(float) &&
                field.Name.EndsWith("Modifier", StringComparison.Ordinal))
            {
                field.SetValue(shared, 0f);
            }
            if (typeof(StatusEffect).IsAssignableFrom(field.FieldType))
            {
                field.SetValue(shared, null);
            }
        }
    }
}
