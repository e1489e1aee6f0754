/*
 * Rebuilds an NPC's saved appearance record against the current profession definition. Identity
 * and gear fields are copied straight across. Armour is kept as saved when NpcOutfitPolicy accepts
 * the whole record. Otherwise it is rebuilt from a matching outfit, or from the result's existing
 * items, and then given back at most one saved helmet that is valid for the saved gender.
 */
using System;
using System.Collections.Generic;

namespace WelroNor.PrimeSwampNPCs;

internal static class NpcClothingPolicy
{
    internal static bool LegItem(string id) =>
        id == "ArmorRagsLegs" || id == "ArmorLeatherLegs" ||
        id == "ArmorTrollLeatherLegs" || id == "ArmorRootLegs" ||
        id == "ArmorIronLegs";

    internal static void Migrate(
        NpcDefinition definition,
        AppearanceRecord saved,
        AppearanceRecord result)
    {
        result.Gender = saved.Gender;
        result.Skin = saved.Skin;
        result.HairColor = saved.HairColor;
        result.Hair = saved.Hair;
        // Only gender 0 keeps its beard; every other gender gets an empty string.
        result.Beard = saved.Gender == 0 ? saved.Beard : "";
        result.Weapon = saved.Weapon;
        result.Shield = saved.Shield;
        result.Peace = saved.Peace;
        // When no separate protection list was saved, the saved armour list stands in for it.
        result.ProtectionItems = saved.ProtectionItems ?? saved.Armor;
        result.CombatArmor = saved.CombatArmor;
        if (NpcOutfitPolicy.RecordCompatible(definition, saved))
        {
            result.Armor = saved.Armor;
            return;
        }
        OutfitDefinition savedTunic = null;
        // The first outfit that matches the saved gender, is compatible, and has its Chest in the
        // saved armour wins. Later matches are ignored.
        foreach (var outfit in definition.Outfits)
        {
            if (outfit.Gender == saved.Gender &&
                NpcOutfitPolicy.Compatible(outfit, definition.Id) &&
                Array.IndexOf(
                    saved.Armor ?? Array.Empty<string>(),
                    outfit.Chest) >= 0)
            {
                savedTunic = outfit;
                break;
            }
        }
        var components = new List<string>();
        if (savedTunic != null)
        {
            // Empty chest or leg slots are skipped, so the result may hold one item or none from
            // the outfit.
            if (savedTunic.Chest != "")
            {
                components.Add(savedTunic.Chest);
            }
            if (savedTunic.Legs != "")
            {
                components.Add(savedTunic.Legs);
            }
        }
        else
        {
            // With no matching tunic, the non-helmet items already in result.Armor are kept. This
            // method has not assigned that field at this point.
            foreach (var item in result.Armor)
            {
                if (!item.StartsWith("Helmet", StringComparison.Ordinal))
                {
                    components.Add(item);
                }
            }
        }
        // Gender 0 uses the male helmet list; any other value uses the female list.
        var savedHelmets = saved.Gender == 0
            ? definition.MaleHelmets
            : definition.FemaleHelmets;
        // Only the first qualifying saved helmet is appended. A helmet missing from the gender's
        // list is dropped.
        foreach (var item in saved.Armor ?? Array.Empty<string>())
        {
            if (item.StartsWith("Helmet", StringComparison.Ordinal) &&
                Array.IndexOf(
                    savedHelmets ?? Array.Empty<string>(),
                    item) >= 0)
            {
                components.Add(item);
                break;
            }
        }
        result.Armor = components.ToArray();
    }
}
