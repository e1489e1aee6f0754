/*
 * Drives a scripted host through console commands and checks its log for four things: the
 * restoration after Bonemass falls, the cinematic around it, the activation that follows and the
 * plugin's console commands. It then calls the policy, packet, frame-budget and music-table code
 * directly with chosen inputs. Host tests build one command list, run it once and search the
 * captured output. They use Between to cut out the stretch after a command echo, so an assertion
 * sees only what that period printed. The direct tests start from a passing case and flip one
 * argument per row, so each failing row shows the condition that argument guards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using WelroNor.PrimeSwampRevival;
using Xunit;

namespace Tests;

/// <summary>
/// R3 (Bonemass falls: restoration), R4 (activation) and R8 (console commands) from the host, and the rules
/// they rest on: the trigger, the cinematic's timing, the safety packet, the hostile cleanup, the frame budget
/// and the music table.
/// </summary>
public class RestorationTests
{

    /// <summary>
    /// The script kills Bonemass twice. The second kill comes after the key is set, and it must not
    /// commit, clean up or replay anything, which the counts of exactly one below enforce.
    /// </summary>
    [Fact]
    public void BonemassFallRestoresOnceUnderTheCinematicThenActivates()
    {
        // Three hostiles near the player, the kill, a hostile spawned during the event (held), then far away a
        // hostile that swings at the player without hurting him until the release.
        var output = new HostRun().Run(new[] { "spawn Draugr 3" }.Concat(HostRun.KillBonemass).Concat(new[] { "wait 4", "spawn Draugr", "wait 1", "find Draugr",
            "goto 160 0", "spawn Draugr", "wait 15", "listkeys" }).Concat(HostRun.KillBonemass).Concat(new[] { "wait 10" }).ToArray());
        // removed=3 matches the three Draugr spawned by the first command, near the player before
        // the kill.
        Assert.Contains("HOSTILE_CLEANUP beforeFade=True nativeDeathCompleted=True areas=1 radius=100 removed=3 ", output);
        Assert.Contains("RESTORATION_COMMITTED prime_swamp_restored boss=", output);
        Assert.Contains("found 0", HostRun.Between(output, "> find Draugr"));
        // The cinematic slice runs from the echo of "wait 4" to the release line, so the Draugr
        // spawned during the event and the far one's swings both fall inside it.
        var cinematic = HostRun.Between(output, "> wait 4", "CINEMATIC_RELEASED frame=");
        // Each expected line is mapped to its first index in the slice, where -1 means it never
        // appeared. The index list must already be sorted, so the half fade, full black, the two
        // messages, the music switch and the fade out come in that order.
        var order = new[] { "LOADING_SCREEN alpha=0.5", "LOADING_SCREEN alpha=1.0", "MESSAGE An ancient corruption begins to fade…",
            "MESSAGE Slowly, life returns to the wetlands…", "MUSIC morning", "LOADING_SCREEN alpha=0.0" }.Select(line => cinematic.IndexOf(line)).ToArray();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.OrderBy(i => i), order);
        // The far Draugr animates during the cinematic, but damage to the player may appear only
        // after the release line.
        Assert.Contains("ANIM Draugr", cinematic);
        Assert.DoesNotContain("DAMAGE Player", cinematic);
        Assert.Contains("DAMAGE Player", HostRun.Between(output, "CINEMATIC_RELEASED"));
        Assert.Contains("Global keys (2): defeated_bonemass, prime_swamp_restored", output);
        Assert.Equal(1, HostRun.Count(output, "RESTORATION_COMMITTED"));
        Assert.Equal(1, HostRun.Count(output, "HOSTILE_CLEANUP"));
        // R4: the restored tables and visuals in small units once the cinematic is released.
        Assert.Contains("ACTIVATION_START cinematicReleased=True", output);
        // Each unit must log a start with its frame and an end with its elapsed time, so every
        // unit was both begun and finished.
        foreach (var unit in new[] { "tables/vegetation", "tables/locations", "tables/ambient-spawns", "environment", "textures/prefab=SwampTree1", "trees/prefab=SwampTree1" })
        {
            Assert.Contains("WORK_START " + unit + " frame=", output);
            Assert.Contains("WORK_END " + unit + " elapsedMs=", output);
        }
        Assert.Contains("ENVIRONMENT_REFRESH restored=True swamp=", output);
        Assert.Contains("ACTIVATION_COMPLETE ready=True failedUnits=0", output);
        Assert.DoesNotContain("Exception", output);
    }

    /// <summary>
    /// The first case swaps a scenery name for one no prefab has. The second keeps only the '#'
    /// lines of the vegetation file.
    /// </summary>
    [Theory]
    [InlineData("002_WelroNorPrimeSwampRevival/plugins/Data/PrimeScenery.json", "RESTORATION_BLOCKED scenery catalog not ready; world key was not changed.")]
    [InlineData("ExpandWorldData/plugins/Data/vegetation.txt", "RESTORATION_WAITING_FOR_VEGETATION: Expand World Data has not applied a vegetation table for this world.")]
    public void RestorationWaitsForSceneryAndSwampVegetation(string file, string message)
    {
        // A scenery name no prefab has; a vegetation file whose configured entries were all removed.
        var output = new HostRun().Edit(file, text => file.EndsWith(".json") ? text.Replace("\"Rock_3\"", "\"Rock_Nowhere\"") :
            string.Join("\n", text.Split('\n').Where(line => line.StartsWith("#")))).Run(HostRun.KillBonemass.Concat(new[] { "wait 25", "listkeys" }).ToArray());
        Assert.Contains(message, output);
        // A scenery gap blocks before the key is written, so only the boss key is listed and
        // activation never starts. A vegetation gap lets activation run but finish with
        // ready=False and no failed units.
        if (file.EndsWith(".json"))
        {
            Assert.Contains("Global keys (1): defeated_bonemass", output);
            Assert.DoesNotContain("ACTIVATION_START", output);
        }
        else Assert.Contains("ACTIVATION_COMPLETE ready=False failedUnits=0", output);
    }

    [Fact]
    public void ConsoleCommandsPrintWhatTheyDescribe()
    {
        var output = new HostRun().Run(HostRun.KillBonemass.Concat(new[] { "wait 20", "help", "prime_revival_ambient", "prime_revival_status", "prime_revival_zone", "prime_revival_preflight", "prime_revival_audit" }).ToArray());
        Assert.Contains("prime_revival_status - Read visual/future-generation state; migration permanently absent.", output);
        var ambient = HostRun.Between(output, "> prime_revival_ambient");
        Assert.Contains("Seagal registered=True", ambient);
        Assert.Contains("Seagal/SwampBirds cap=3 key=prime_swamp_restored", ambient);
        Assert.Contains("Revival 0.1.14 visualReady=True contentReady=True migration=REMOVED", output);
        Assert.Contains("zone=(0, 0) nativeGenerated=True", output);
        Assert.Contains("PrimeSwampBogWitch1 mandatory leaves=", output);
        Assert.Contains("PREFLIGHT PASS blueprints=15", output);
        var audit = HostRun.Between(output, "> prime_revival_audit");
        // The audit must print exactly eight lines, each with a name, a placed flag, a position
        // and a zone flag.
        Assert.Equal(8, Regex.Matches(audit, @"\w+ placed=(True|False) position=\(.+\) zoneGenerated=(True|False)").Count);
        Assert.Contains("No new Prime blueprint observed this session", audit);
    }

    [Fact]
    public void RestorationTriggersOnceForTheOwningServer()
    {
        // Only the pattern true, false, true, true triggers. Setting the second argument, or
        // clearing any other, refuses it.
        Assert.True(RevivalPolicy.Trigger(true, false, true, true));
        Assert.False(RevivalPolicy.Trigger(false, false, true, true));
        Assert.False(RevivalPolicy.Trigger(true, true, true, true));
        Assert.False(RevivalPolicy.Trigger(true, false, false, true));
        Assert.False(RevivalPolicy.Trigger(true, false, true, false));
        // With the second argument true, 5 against 6 is a new event and 5 against 5 is not. With
        // it false, 5 against 5 counts, but a zero third value or a false first one does not.
        Assert.True(CinematicSafetyPolicy.NewEvent(true, true, 5, 6));
        Assert.True(CinematicSafetyPolicy.NewEvent(true, false, 5, 5));
        Assert.False(CinematicSafetyPolicy.NewEvent(true, true, 5, 5));
        Assert.False(CinematicSafetyPolicy.NewEvent(false, false, 0, 5));
        Assert.False(CinematicSafetyPolicy.NewEvent(true, false, 0, 0));
    }

    [Fact]
    public void CinematicTimingAndRelease()
    {
        // Black ramps from 0 to 1 over the first two seconds, so 1 s gives 0.5. It holds at 1
        // through 13.9 s, is 0.5 at 15 s and 0 by 16 s. Negative times give 0.
        Assert.Equal(new[] { 0f, 0f, 0.5f, 1f, 1f, 0.5f, 0f }, new[] { -1, 0, 1, 2, 13.9, 15, 16 }.Select(RevivalPolicy.Black));
        // Message 1 covers [2, 6.5) and message 2 covers [7, 11.5). Times before 2 and the gap
        // from 6.5 to 7 give 0.
        Assert.Equal(new[] { 0, 1, 1, 0, 2, 2, 0 }, new[] { 1.9, 2, 6.49, 6.5, 7, 11.49, 11.5 }.Select(RevivalPolicy.Message));
        // Text alpha is 0.5 at 2.25 s, 1 at 4 s, 0.5 at 6.25 s and 0 at 6.75 s, so the first
        // message fades in and out inside its window.
        Assert.Equal(new[] { 0.5f, 1f, 0.5f, 0f }, new[] { 2.25, 4, 6.25, 6.75 }.Select(RevivalPolicy.TextAlpha));
        // Activation waits for the key, the end of the sequence, the hidden overlay and the frame after the release.
        Assert.True(ActivationPolicy.Ready(true, 10, 26, 16, false, 5, 4));
        Assert.True(ActivationPolicy.Ready(true, 0, 1, 16, false, 0, -1));
        Assert.False(ActivationPolicy.Ready(false, 10, 26, 16, false, 5, 4));
        Assert.False(ActivationPolicy.Ready(true, 10, 25, 16, false, 5, 4));
        Assert.False(ActivationPolicy.Ready(true, 10, 26, 16, true, 5, 4));
        Assert.False(ActivationPolicy.Ready(true, 10, 26, 16, false, 4, 4));
        // The safety window lasts while the cinematic shows, then only until the real-time deadline, never past until.
        Assert.True(CinematicSafetyPolicy.Active(true, false, 5, 10, true, 100, 1));
        Assert.True(CinematicSafetyPolicy.Active(true, false, 5, 10, false, 1, 2));
        Assert.False(CinematicSafetyPolicy.Active(true, false, 5, 10, false, 3, 2));
        Assert.False(CinematicSafetyPolicy.Active(true, false, 10, 10, true, 1, 2));
        Assert.False(CinematicSafetyPolicy.Active(true, true, 5, 10, true, 1, 2));
        Assert.False(CinematicSafetyPolicy.Active(false, false, 5, 10, true, 1, 2));
    }

    [Fact]
    public void SafetyPacketCarriesTheAreasAndRejectsBadOnes()
    {
        // A negative and a large coordinate check that the centres come back unchanged and in the
        // same order.
        var centers = new List<Vector3> { new Vector3(1, 2, 3), new Vector3(-4, 5, 600) };
        var read = CinematicSafetyPacket.Read(new ZPackage(CinematicSafetyPacket.Write(123456789L, 42.5f, centers).GetArray()));
        Assert.Equal(123456789L, read.Start);
        Assert.Equal(42.5f, read.Radius);
        Assert.Equal(centers, read.Centers);
        // Each bad header is written on its own: a zero start, a radius of 0.5, 251 or NaN, or a
        // count of 129 or -1. Every one must raise FormatException instead of yielding a packet.
        foreach (var (start, radius, count) in new[] { (0L, 50f, 0), (1L, 0.5f, 0), (1L, 251f, 0), (1L, float.NaN, 0), (1L, 50f, 129), (1L, 50f, -1) })
        {
            var bad = new ZPackage(); bad.Write(start); bad.Write(radius); bad.Write(count);
            Assert.Throws<FormatException>(() => CinematicSafetyPacket.Read(new ZPackage(bad.GetArray())));
        }
    }

    [Fact]
    public void CleanupRemovesOnlyLivingEnemiesOfThePlayers()
    {
        // Only the row with the first four values false and the last three true counts as hostile.
        // Each later row flips exactly one of them.
        Assert.True(CinematicSafetyPolicy.Hostile(false, false, false, false, true, true, true));
        Assert.False(CinematicSafetyPolicy.Hostile(true, false, false, false, true, true, true));
        Assert.False(CinematicSafetyPolicy.Hostile(false, true, false, false, true, true, true));
        Assert.False(CinematicSafetyPolicy.Hostile(false, false, true, false, true, true, true));
        Assert.False(CinematicSafetyPolicy.Hostile(false, false, false, true, true, true, true));
        Assert.False(CinematicSafetyPolicy.Hostile(false, false, false, false, false, true, true));
        Assert.False(CinematicSafetyPolicy.Hostile(false, false, false, false, true, false, true));
        Assert.False(CinematicSafetyPolicy.Hostile(false, false, false, false, true, true, false));
    }

    [Fact]
    public void FrameBudgetCountsUnitsTimeAndFailures()
    {
        // Starting needs the first value below 4.0 and the second below 16. So 3.9 with 15 passes,
        // while 4.0 or 16 fails.
        Assert.True(ActivationPolicy.CanStart(3.9, 15));
        Assert.False(ActivationPolicy.CanStart(4.0, 0));
        Assert.False(ActivationPolicy.CanStart(0, 16));
        // A unit is overdue at 40 in the first value or above 100000 in the second. 39.9 with
        // exactly 100000 is not.
        Assert.True(ActivationPolicy.Overdue(40, 0));
        Assert.True(ActivationPolicy.Overdue(0, 100001));
        Assert.False(ActivationPolicy.Overdue(39.9, 100000));
        var allowance = new FrameAllowance();
        allowance.Reset(1);
        // The negative charge is not credited. If it were, 3.9 plus 0.1 would stay far below 4.0
        // and CanStart would still be true after the next charge.
        allowance.Charge(-100);
        allowance.Charge(3.9);
        Assert.True(allowance.CanStart);
        allowance.Charge(0.1);
        Assert.False(allowance.CanStart);
        // Resetting with the same value 1 keeps the spent allowance. Only a new value, 2, restores
        // it.
        allowance.Reset(1);
        Assert.False(allowance.CanStart);
        allowance.Reset(2);
        Assert.True(allowance.CanStart);
        // A failing unit still ends its work item and is charged, so failures cannot run past the frame's budget.
        int failed = 0;
        // Each failing run throws to the caller yet is still charged, so the loop ends through
        // CanStart within MaximumUnits. The cap of 20 only keeps the test from spinning.
        while (Performance.CanStart && failed < 20) { Assert.Throws<InvalidOperationException>(() => Performance.Run("failing", () => throw new InvalidOperationException())); failed++; }
        Assert.InRange(failed, 1, ActivationPolicy.MaximumUnits);
        // Last holds the name of the most recent work item even though that item threw.
        Assert.Equal("failing", Performance.Last);
    }

    [Fact]
    public void MusicTableEntriesMustBeValidAndResolvable()
    {
        PrimeMusicSetting Entry(string name = "morning", string[] clips = null, float volume = 0.5f, float fade = 3f) =>
            new() { name = name, clips = clips ?? new[] { "morning" }, volume = volume, fadeInTime = fade };
        // An empty clip list, zero volume and zero fade are all accepted.
        PrimeMusicSettings.Validate(new[] { Entry(), Entry("swamp", Array.Empty<string>(), 0f, 0f) });
        // Each of these is rejected: a null entry, a blank name, two entries sharing a name, null
        // clips, an empty clip name, NaN or infinite volume, and a negative fade.
        foreach (var entries in new[] { new[] { (PrimeMusicSetting)null }, new[] { Entry(" ") }, new[] { Entry(), Entry() }, new[] { new PrimeMusicSetting { name = "x", clips = null } },
            new[] { Entry(clips: new[] { "" }) }, new[] { Entry(volume: float.NaN) }, new[] { Entry(volume: float.PositiveInfinity) }, new[] { Entry(fade: -1f) } })
            Assert.Throws<ArgumentException>(() => PrimeMusicSettings.Validate(entries));
        var clips = new HashSet<string> { "morning", "swamp" };
        // Every clip of an entry must be in the available set. A single unknown name, "dawn", is
        // enough to fail.
        Assert.True(PrimeMusicSettings.CanResolve(Entry(clips: new[] { "morning", "swamp" }), clips));
        Assert.False(PrimeMusicSettings.CanResolve(Entry(clips: new[] { "morning", "dawn" }), clips));
    }
}
