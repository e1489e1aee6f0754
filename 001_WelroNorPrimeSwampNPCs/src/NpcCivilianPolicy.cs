/*
 * Classifies Prime NPC IDs as civilians, fixes the one activity mode each may use, and maps a mode
 * and tool to a trigger name. It also decides shore-water spots and weapon contact range. The
 * configuration loader relies on ValidMode and WorkTrigger to reject mismatched activity settings.
 */
namespace WelroNor.PrimeSwampNPCs;

internal static class NpcCivilianPolicy
{
    internal static bool Original(string id) =>
        id == "PrimeFarmer" ||
        id == "PrimeCommoner" ||
        id == "PrimeFisherman";

    internal static bool Additional(string id) =>
        id == "PrimeWitch" ||
        id == "PrimeDruid" ||
        id == "PrimePriest" ||
        id == "PrimeSculptor";

    /// <summary>
    /// PrimeWarrior is supported even though it is in neither group. PrimeSwimmer and any unlisted
    /// ID are not.
    /// </summary>
    internal static bool Supported(string id) =>
        Original(id) || Additional(id) || id == "PrimeWarrior";

    /// <summary>
    /// Each ID accepts exactly one mode. PrimeFarmer is absent here, so it matches no mode.
    /// </summary>
    internal static bool ValidMode(string id, string mode) =>
        id == "PrimeCommoner" && mode == "Hammer" ||
        id == "PrimeFisherman" && mode == "Fishing" ||
        id == "PrimeWitch" && mode == "Ritual" ||
        id == "PrimeDruid" && mode == "Observe" ||
        id == "PrimePriest" && mode == "Prayer" ||
        id == "PrimeSculptor" && mode == "Hammer" ||
        id == "PrimeWarrior" && mode == "Patrol" ||
        id == "PrimeSwimmer" && mode == "Bath";

    /// <summary>
    /// Observe and Patrol ignore the tool. The other modes need their matching tool, for example
    /// Hammer with Hammer. Any other pair gives the empty string, which the loader rejects as an
    /// unusable tool.
    /// </summary>
    internal static string WorkTrigger(string mode, string tool) =>
        mode == "Ritual" && tool == "StaffGreenRoots"
            ? "staff_fireball0"
            : mode == "Prayer" && tool == "StaffShield"
                ? "staff_shield"
                : mode == "Observe" || mode == "Patrol"
                    ? "emote_point"
                    : mode == "Hammer" && tool == "Hammer"
                        ? "swing_hammer"
                        : mode == "Fishing" && tool == "FishingRod"
                            ? "fishingrod_throw"
                            : "";

    /// <summary>
    /// The ground must sit at least 1 below the water level: ground 28.5 under water 30 passes,
    /// while 29.5 fails. The distance must lie between 2 and searchDistance, inclusive at both
    /// ends.
    /// </summary>
    internal static bool ShoreWater(
        float ground,
        float water,
        float distance,
        float searchDistance,
        bool loaded,
        bool clear) =>
        loaded && clear && ground <= water - 1f &&
        distance >= 2f && distance <= searchDistance;

    /// <summary>
    /// Only Fishing depends on finding a shore; every other mode can always work.
    /// </summary>
    internal static bool CanWork(string mode, bool shore)
    {
        return mode != "Fishing" || shore;
    }

    internal static int AppearanceVersion(string id)
    {
        return id == "PrimeSwimmer" ? 7 : 9;
    }

    /// <summary>
    /// Only the listed melee weapons take their reach from NpcMeleePolicy; everything else uses a
    /// fixed 2.
    /// </summary>
    internal static float ContactRange(string weapon, float nativeReach) =>
        weapon == "KnifeChitin" || weapon == "SwordIron" ||
        weapon == "MaceIron" || weapon == "SpearElderbark" ||
        weapon == "AxeIron" || weapon == "AtgeirIron" ||
        weapon == "Battleaxe"
            ? NpcMeleePolicy.ContactRange(nativeReach)
            : 2f;
}
