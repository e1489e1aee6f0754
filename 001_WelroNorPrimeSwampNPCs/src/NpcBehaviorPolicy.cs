/*
 * Pure decision rules for NPC behaviour: fleeing, defending, equipment state, idle speech, death
 * start, grudges, damage acceptance and health rescaling. NpcSpeechGate adds a list of timed,
 * positioned reservations so that NPCs near each other do not talk at once. The static methods
 * keep no state. The gate's list lives until Clear is called or its entries expire.
 */
using System;
using System.Collections.Generic;

namespace WelroNor.PrimeSwampNPCs;

internal static class NpcBehaviorPolicy
{
    /// <summary>
    /// Only these two IDs count as proactive, and Flee uses this so that they never flee.
    /// </summary>
    internal static bool Proactive(string id) => id == "PrimeWarrior" || id == "PrimeDruid";

    /// <summary>
    /// The comparison is inclusive, so a health fraction of 0.25 against a threshold of 0.25 flees
    /// when a threat exists.
    /// </summary>
    internal static bool Flee(
        string id,
        float healthFraction,
        float threshold,
        bool threat) => threat && !Proactive(id) && healthFraction <= threshold;

    internal static bool Defend(
        bool hostile,
        bool provoked,
        bool immediateThreat,
        bool proactive,
        bool player,
        bool angryAtPlayer,
        float actorHomeDistance,
        float targetHomeDistance,
        float radius)
    {
        // Both the actor and the target must be within the radius. For example, actor 10, target
        // 15 and radius 14 returns false whatever the hostility.
        if (!(actorHomeDistance <= radius && targetHomeDistance <= radius))
        {
            return false;
        }
        return player
            ? angryAtPlayer
            : hostile && (provoked || immediateThreat || proactive);
    }

    /// <summary>
    /// Fleeing always gives 0. Outside combat the result is 1 only with a torch, otherwise 0.
    /// Combat without fleeing gives 2.
    /// </summary>
    internal static int Equipment(bool combat, bool fleeing, bool torch) =>
        !combat || fleeing
            ? (torch && !fleeing ? 1 : 0)
            : 2;

    /// <summary>
    /// The chance is clamped to 0..1, so 1.7 acts as 1 and a negative chance never speaks.
    /// </summary>
    internal static bool Speech(
        float roll,
        float chance,
        bool combat,
        bool neighbourSpeaking) =>
        !combat && !neighbourSpeaking &&
        roll < Math.Max(0f, Math.Min(1f, chance));

    internal static bool BeginDeath(bool owner, bool alreadyStarted) =>
        owner && !alreadyStarted;

    /// <summary>
    /// The until bound is exclusive: when now equals until, the memory has already lapsed.
    /// </summary>
    internal static bool RemembersOffender(
        long now,
        long until,
        bool offender) => now < until && offender;

    internal static bool Retaliating(
        long now,
        long until,
        bool offender,
        bool inArea) => now < until && offender && inArea;

    /// <summary>
    /// An NPC target rejects only settler attackers. Any other target rejects player attackers
    /// unless PvP is enabled.
    /// </summary>
    internal static bool AcceptNpcDamage(
        bool targetNpc,
        bool attackerSettler,
        bool attackerPlayer,
        bool pvpEnabled) => targetNpc
            ? !attackerSettler
            : !attackerPlayer || pvpEnabled;

    /// <summary>
    /// Health keeps its fraction of the maximum: 25 of 50 moved to a maximum of 80 gives 40. An
    /// oldMax of zero or less keeps the raw health, and the result is clamped to 0..newMax.
    /// </summary>
    internal static float MigratedHealth(
        float health,
        float oldMax,
        float newMax) =>
        Math.Min(
            newMax,
            Math.Max(0f, oldMax > 0f ? health / oldMax * newMax : health));
}

internal sealed class NpcSpeechGate
{
    private readonly List<Reservation> reservations = new();

    internal void Clear() => reservations.Clear();

    internal bool TryReserve(
        double x,
        double z,
        double now,
        double quiet,
        double radius = 12)
    {
        // Expired entries (Until <= now) are purged first so they can no longer block a new
        // speaker.
        reservations.RemoveAll(r => r.Until <= now);
        foreach (var existing in reservations)
        {
            // Squared distances are compared against the squared limit, which avoids a square
            // root. The larger of the two radii wins: radii 12 and 20 block any point within 20 of
            // the older reservation.
            double distance = (existing.X - x) * (existing.X - x) +
                (existing.Z - z) * (existing.Z - z);
            double limit = Math.Max(radius, existing.Radius);
            if (distance <= limit * limit)
            {
                return false;
            }
        }
        // A granted reservation blocks its area for the quiet duration, measured from now.
        reservations.Add(new Reservation
        {
            X = x,
            Z = z,
            Until = now + quiet,
            Radius = radius
        });
        return true;
    }

    private sealed class Reservation
    {
        internal double X;
        internal double Z;
        internal double Until;
        internal double Radius;
    }
}
