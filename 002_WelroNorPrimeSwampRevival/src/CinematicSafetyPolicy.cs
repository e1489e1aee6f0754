/*
 * Pure boolean rules behind the safety window, kept free of game state so callers pass every fact
 * in.
 */
namespace WelroNor.PrimeSwampRevival;

internal static class CinematicSafetyPolicy
{
    internal static bool Hostile(bool player, bool tamed, bool ambient, bool settler, bool alive, bool enemy, bool inside)
        => !(player || tamed || ambient || settler) && alive && enemy && inside;
    /// <summary>
    /// Visibility never extends past until; it only replaces the real-time deadline.
    /// </summary>
    internal static bool Active(bool sameWorld, bool ended, long now, long until, bool visible, double realtime, double deadline)
        => sameWorld && !ended && now < until && (visible || realtime < deadline);
    // Avoid restarting an event on duplicate local delivery.
    internal static bool NewEvent(bool server, bool sameWorld, long seen, long incoming)
        => server && incoming > 0 && (!sameWorld || seen != incoming);
}
