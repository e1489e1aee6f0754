using UnityEngine;

namespace WelroNor.PrimeSwampRevival;

internal static partial class FutureGeneration
{
    /// <summary>
    /// Rewrites the zone's unplaced location slot before native placement: the replacement stands
    /// at the same position, not yet placed, so PlaceLocations spawns it; null empties the slot, so
    /// nothing is placed there.
    /// </summary>
    internal static void Replace(Vector2s zone, ZoneSystem.ZoneLocation replacement, Vector3 position)
    {
        var instances = ZoneSystem.instance.m_locationInstances;
        if (replacement == null) { instances.Remove(zone); return; }
        instances[zone] = new ZoneSystem.LocationInstance { m_location = replacement, m_position = position, m_placed = false };
    }
}
