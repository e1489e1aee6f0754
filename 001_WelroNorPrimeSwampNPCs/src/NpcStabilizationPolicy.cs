/*
 * Normalizes saved settler state: iron visuals and native health.
 */
namespace WelroNor.PrimeSwampNPCs;

internal static class NpcStabilizationPolicy {
    /// <summary>
    /// Iron chest and legs are always returned, and HelmetIron is added once if it was saved. A
    /// null array is treated as empty.
    /// </summary>
    internal static string[] IronVisuals(string[] saved) {
        var values = new System.Collections.Generic.List<string>{ "ArmorIronChest", "ArmorIronLegs" };
        foreach (string savedPiece in saved ?? System.Array.Empty<string>())
            if (savedPiece == "HelmetIron" && !values.Contains(savedPiece)) values.Add(savedPiece);
        return values.ToArray();
    }
    /// <summary>
    /// A negative saved value with a positive maximum becomes the maximum, so -1 with 200 gives
    /// 200. Otherwise the saved value is returned unchanged.
    /// </summary>
    internal static float NativeHealth(float saved, float maximum)
        => saved < 0 && maximum > 0 ? maximum : saved;
}
