/*
 * Runs the restored Swamp content activation and holds it back until a restoration sequence has
 * finished playing. ActivationPipeline.Step pulls named work units from Integration.ActivationWork
 * and runs them through Performance, within a per-frame budget set by ActivationPolicy. Content
 * counts as ready only when that work has drained and the vegetation table is applied. BiomeState
 * keeps copies of the native Swamp environments and puts them back into the ExpandWorldData setup
 * until the restoration is visually ready. BlueprintWitness counts GameObject instantiations
 * during Prime Swamp location spawns, and NPC initialization waits until those counts pass
 * verification. Cinematic draws a fade-and-text overlay on the loading screen and records the
 * frame it was released.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WelroNor.PrimeSwampRevival;

/// <summary>
/// Pairs a label with an action; Step passes the label to Performance.Run and adds it to failure
/// notes.
/// </summary>
internal sealed class ScheduledWork
{
    internal readonly string Name;
    internal readonly Action Execute;
    internal ScheduledWork(string name, Action execute)
    {
        Name = name;
        Execute = execute;
    }
}

internal static class ActivationPipeline
{
    /// <summary>
    /// Enumerator over Integration.ActivationWork, kept between frames so each Step resumes where
    /// the last one stopped.
    /// </summary>
    private static IEnumerator<ScheduledWork> job;
    /// <summary>
    /// The ZNet session that all the other fields belong to; when it differs from ZNet.instance,
    /// Step resets the pipeline.
    /// </summary>
    private static ZNet world;
    private static bool started;
    private static int failures;
    /// <summary>
    /// Set when the enumerator ends, whether it ended normally or by throwing.
    /// </summary>
    private static bool drained;
    private static bool reportedWaiting;

    /// <summary>
    /// Failed units do not block readiness; only the tracked ZNet still being live, the enumerator
    /// having ended, and Integration.ContentApplied are checked.
    /// </summary>
    internal static bool Ready => world && world == ZNet.instance && ActivationPolicy.ContentReady(drained, Integration.ContentApplied);

    internal static void Step()
    {
        // A new or missing world discards the half-run enumerator and every counter, so each world
        // session runs the whole activation again from the start.
        if (world != ZNet.instance)
        {
            world = ZNet.instance;
            job?.Dispose();
            job = null;
            started = false;
            drained = false;
            reportedWaiting = false;
            failures = 0;
        }
        // Nothing starts until the restoration key is set, the cinematic window has elapsed, and
        // the overlay was released on an earlier frame.
        if (!PrimeSwampRevivalPlugin.GenerationAllowed)
            return;
        if (!started)
        {
            started = true;
            // The enumerator is created once per world; units are produced lazily as MoveNext is
            // called.
            job = Integration.ActivationWork().GetEnumerator();
            PrimeSwampRevivalPlugin.Instance?.Note("ACTIVATION_START cinematicReleased=True frame=" + Time.frameCount);
        }
        // The loop stops when Performance.CanStart says this frame's budget is used up; the
        // remaining units run on later frames from the same enumerator position.
        while (job != null && Performance.CanStart)
        {
            bool next;
            // An exception from the enumerator itself ends the sequence, which is then treated as
            // drained, so readiness can still be reached.
            try { next = job.MoveNext(); }
            catch (Exception error)
            {
                failures++;
                PrimeSwampRevivalPlugin.Instance?.ReportError("ACTIVATION_ENUMERATOR_FAILED " + error);
                next = false;
            }
            if (!next)
            {
                job.Dispose();
                job = null;
                drained = true;
                PrimeSwampRevivalPlugin.Instance?.Note("ACTIVATION_COMPLETE ready=" + Ready + " failedUnits=" + failures);
                break;
            }
            var unit = job.Current;
            // A failing unit is counted and logged, and the loop goes on to the next unit.
            try { Performance.Run(unit.Name, unit.Execute); }
            catch (Exception error)
            {
                failures++;
                PrimeSwampRevivalPlugin.Instance?.Note("ACTIVATION_UNIT_FAILED " + unit.Name + " " + error);
            }
        }
        // Waiting messages are only meaningful after all units have run.
        if (!drained)
            return;
        // reportedWaiting makes the waiting error log once; it is cleared when readiness arrives,
        // so a later loss of readiness would be reported again.
        if (!Ready && !reportedWaiting)
        {
            reportedWaiting = true;
            PrimeSwampRevivalPlugin.Instance?.ReportError(
                "RESTORATION_WAITING_FOR_VEGETATION: " + Integration.VegetationWaitReason +
                ". Check Expand World Data vegetation configuration and load errors. Fresh Swamp generation will retry after the configured table is applied.");
        }
        else if (Ready && reportedWaiting)
        {
            reportedWaiting = false;
            PrimeSwampRevivalPlugin.Instance?.Note("RESTORATION_VEGETATION_READY: native zone generation can resume when all restoration gates are ready.");
        }
    }
}

internal static class ActivationPolicy
{
    /// <summary>
    /// Budget per frame in milliseconds; it is checked before a unit starts, so one long unit can
    /// still overrun it.
    /// </summary>
    internal const double FrameMilliseconds = 4.0;
    internal const double SafetyMilliseconds = 40.0;
    internal const int MaximumUnits = 16;
    internal const int MaximumDeferred = 20000;
    /// <summary>
    /// start &lt;= 0 means no scheduled sequence, so only the key, the overlay and the frame
    /// matter. Otherwise now must reach start + duration; the plugin passes 160,000,000 ticks,
    /// which is 16 s. frame &gt; releasedFrame adds at least one frame after the overlay is
    /// released; releasedFrame starts at -1.
    /// </summary>
    internal static bool Ready(bool active, long start, long now, long duration, bool overlay, int frame, int releasedFrame) =>
        active && (start <= 0 || now >= start + duration) && !overlay && frame > releasedFrame;
    internal static bool ContentReady(bool activationDrained, bool vegetationApplied) => activationDrained && vegetationApplied;
    /// <summary>
    /// A zone is held back only when it is a Swamp zone, the world is restored, and content is not
    /// ready. Non-Swamp zones and unrestored worlds always generate.
    /// </summary>
    internal static bool GenerateZone(bool restored, bool contentReady, bool swamp) => !swamp || !restored || contentReady;
    /// <summary>
    /// Example: spent 3.9 ms with 15 units run gives true, and a 16th unit may start; 4.0 ms or 16
    /// units gives false.
    /// </summary>
    internal static bool CanStart(double spent, int units) => spent < FrameMilliseconds && units < MaximumUnits;
    /// <summary>
    /// True once 40 ms have elapsed or more than 100,000 checkpoints have passed.
    /// </summary>
    internal static bool Overdue(double elapsed, int checkpoints) => elapsed >= SafetyMilliseconds || checkpoints > 100000;
}

/// <summary>
/// Tracks the time and unit count used in one frame.
/// </summary>
internal sealed class FrameAllowance
{
    private int frame = -1;
    private int units;
    private double spent;
    /// <summary>
    /// Calling with the same frame number keeps the totals; a different number clears them. The
    /// initial -1 makes the first real frame clear them.
    /// </summary>
    internal void Reset(int value)
    {
        if (frame == value)
            return;
        frame = value;
        units = 0;
        spent = 0.0;
    }
    internal bool CanStart => ActivationPolicy.CanStart(spent, units);
    internal void Charge(double elapsed)
    {
        // Negative elapsed times are clamped to zero so they cannot give back budget.
        spent += Math.Max(0.0, elapsed);
        units++;
    }
}

internal static class AmbientPolicy
{
    /// <summary>
    /// True only in the Swamp and only for these six prefab names.
    /// </summary>
    internal static bool Selected(string prefab, bool swamp) =>
        swamp && prefab is "PrimeBoar" or "PrimeNeck" or "PrimeForestSpirit" or "Seagal" or "Fish1" or "Fish2";
    internal static bool DaySpirit(string prefab, bool day, bool night) =>
        prefab == "PrimeForestSpirit" && day && !night;
    /// <summary>
    /// Prefers the supplied name, then the root name, and falls back to an empty string.
    /// </summary>
    internal static string TextureName(string supplied, string root) =>
        supplied ?? root ?? "";
}

/// <summary>
/// Holds copies of the native Swamp biome environments and the SwampRain environment, taken from
/// the current EnvMan.
/// </summary>
internal static class BiomeState
{
    internal static BiomeEnvSetup NativeSwamp;
    private static EnvSetup nativeRain;
    private static EnvMan rainWorld;
    /// <summary>
    /// MemberwiseClone is protected, so it is called by reflection. It gives shallow copies:
    /// objects referenced by fields stay shared.
    /// </summary>
    private static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");

    /// <summary>
    /// The prefixes get int.MaxValue priority so they run before other prefixes on the same
    /// ExpandWorldData methods. The companion gates are delegates, so they read the plugin state
    /// each time they are called.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        var biomeManager = AccessTools.TypeByName("ExpandWorldData.Biome.BiomeManager");
        harmony.Patch(AccessTools.Method(biomeManager, "Initialize"), new HarmonyMethod(typeof(BiomeState), nameof(Capture)) { priority = int.MaxValue });
        harmony.Patch(AccessTools.Method(biomeManager, "SetupBiomeEnvs"), new HarmonyMethod(typeof(BiomeState), nameof(GateEnvironments)) { priority = int.MaxValue });
        var environmentManager = AccessTools.TypeByName("ExpandWorldData.Environment.EnvironmentManager");
        harmony.Patch(AccessTools.Method(environmentManager, "Initialize"), new HarmonyMethod(typeof(BiomeState), nameof(Capture)) { priority = int.MaxValue });
        var trees = AccessTools.TypeByName("PrimeSwampTrees.PrimeSwampTreesPlugin");
        if (trees != null)
            AccessTools.Field(trees, "RestorationGate")?.SetValue(null, new Func<bool>(() => PrimeSwampRevivalPlugin.VisualReady));
        var spirit = AccessTools.TypeByName("WelroNor.PrimeForestSpirit.PrimeForestSpiritPlugin");
        if (spirit != null)
            AccessTools.Field(spirit, "RestorationGate")?.SetValue(null, new Func<bool>(() => PrimeSwampRevivalPlugin.ContentReady));
        var textures = AccessTools.TypeByName("CustomTextures.BepInExPlugin");
        if (textures != null)
            harmony.Patch(AccessTools.Method(textures, "SetupVisEquipment"), new HarmonyMethod(typeof(BiomeState), nameof(NpcTextures)));
    }

    /// <summary>
    /// Returning false skips the texture plugin's equipment setup for humanoids that carry
    /// NpcRuntime; a null humanoid passes through.
    /// </summary>
    private static bool NpcTextures(Humanoid __0) =>
        !__0 || !__0.GetComponent<WelroNor.PrimeSwampNPCs.NpcRuntime>();

    /// <summary>
    /// Runs as a prefix, so the copies reflect EnvMan before the patched method changes it. The
    /// copies are taken once per EnvMan instance; a new instance clears them so they are taken
    /// again.
    /// </summary>
    private static void Capture()
    {
        if (!EnvMan.instance)
            return;
        if (rainWorld != EnvMan.instance)
        {
            NativeSwamp = null;
            nativeRain = null;
            rainWorld = EnvMan.instance;
        }
        if (NativeSwamp == null)
        {
            var swamp = EnvMan.instance.m_biomes.FirstOrDefault(biome => biome.m_biome == Heightmap.Biome.Swamp);
            if (swamp != null)
            {
                // The environment list and each entry are cloned so later edits to the live Swamp
                // setup do not reach the copy.
                NativeSwamp = (BiomeEnvSetup)Clone.Invoke(swamp, null);
                NativeSwamp.m_environments = swamp.m_environments.Select(entry => (EnvEntry)Clone.Invoke(entry, null)).ToList();
            }
        }
        if (nativeRain == null)
        {
            var rain = EnvMan.instance.m_environments.FirstOrDefault(environment => environment.m_name == "SwampRain");
            if (rain != null)
                nativeRain = (EnvSetup)Clone.Invoke(rain, null);
        }
    }

    /// <summary>
    /// Until the restoration is visually ready, any configured Swamp entry is swapped for a fresh
    /// copy of the native one. A copy is used so the patched method cannot change the stored
    /// original.
    /// </summary>
    private static void GateEnvironments(ref List<BiomeEnvSetup> __0)
    {
        Capture();
        if (PrimeSwampRevivalPlugin.VisualReady || NativeSwamp == null)
            return;
        __0 = __0.Where(biome => biome.m_biome != Heightmap.Biome.Swamp).Concat(new[] { Copy(NativeSwamp) }).ToList();
        // Puts the native SwampRain environment back in its slot by name; if no SwampRain exists,
        // the list is left as it is.
        if (nativeRain != null && EnvMan.instance)
        {
            var environments = EnvMan.instance.m_environments;
            int index = environments.FindIndex(environment => environment.m_name == "SwampRain");
            if (index >= 0)
                environments[index] = nativeRain;
        }
    }

    /// <summary>
    /// Runs SetupBiomeEnvs again with copies of the configured list. The GateEnvironments prefix
    /// then picks native or configured Swamp entries based on the current readiness. An empty
    /// configured list applies nothing.
    /// </summary>
    internal static void Apply()
    {
        if (!EnvMan.instance)
            return;
        var configured = (List<BiomeEnvSetup>)Integration.Field("ExpandWorldData.Biome.BiomeManager", "Environments");
        if (configured.Count > 0)
            AccessTools.Method(AccessTools.TypeByName("ExpandWorldData.Biome.BiomeManager"), "SetupBiomeEnvs")
                .Invoke(null, new object[] { configured.Select(Copy).ToList() });
        // Sets the stored environment period to -1 and the music timer to 3 so the current values
        // are replaced on a later update.
        AccessTools.Field(typeof(EnvMan), "m_environmentPeriod").SetValue(EnvMan.instance, -1L);
        AccessTools.Field(typeof(EnvMan), "m_ambientMusicTimer").SetValue(EnvMan.instance, 3f);
        PrimeSwampRevivalPlugin.Instance?.Note("ENVIRONMENT_REFRESH restored=" + PrimeSwampRevivalPlugin.VisualReady + " swamp=" +
            string.Join(",", EnvMan.instance.m_biomes.Where(biome => biome.m_biome == Heightmap.Biome.Swamp)
                .Select(biome => biome.m_musicDay + "/" + biome.m_musicNight + ":" + string.Join(",", biome.m_environments.Select(entry => entry.m_environment)))));
    }

    /// <summary>
    /// Clones the setup and each environment entry, so the result's list can be changed without
    /// touching the source.
    /// </summary>
    private static BiomeEnvSetup Copy(BiomeEnvSetup source)
    {
        var copy = (BiomeEnvSetup)Clone.Invoke(source, null);
        copy.m_environments = source.m_environments.Select(entry => (EnvEntry)Clone.Invoke(entry, null)).ToList();
        return copy;
    }
}

/// <summary>
/// Wraps Prime Swamp location spawns. A stack of Witness objects, linked by Previous, records how
/// many GameObjects each spawn created.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
internal static class BlueprintWitness
{
    internal static string Last = "No new Prime blueprint observed this session";
    internal sealed class Witness
    {
        internal string Name;
        internal int Expected;
        internal int Actual;
        internal int Invalid;
        internal Witness Previous;
        internal Action Npc;
        internal bool Releasing;
    }
    internal static Witness Current;
    /// <summary>
    /// Counts the objects a blueprint must always create. Each object whose prefab exists in
    /// ZNetScene counts one; any other name is treated as a nested blueprint and its own minimum is
    /// used. Only objects with chance &gt;= 1 add to the total. Example: one certain rock plus a
    /// nested blueprint at chance 0.5 holding two certain prefabs gives 1. Nested blueprints are
    /// still resolved when optional, so a missing or cyclic one throws.
    /// </summary>
    internal static int Minimum(string name, HashSet<string> visiting = null)
    {
        visiting ??= new HashSet<string>();
        if (!visiting.Add(name))
            throw new InvalidOperationException("Recursive blueprint " + name);
        var arguments = new object[] { name, null };
        if (!(bool)AccessTools.Method(AccessTools.TypeByName("ExpandWorldData.Data.BlueprintManager"), "TryGet").Invoke(null, arguments))
            throw new InvalidOperationException("Missing blueprint " + name);
        var objects = (System.Collections.IEnumerable)AccessTools.Field(arguments[1].GetType(), "Objects").GetValue(arguments[1]);
        int mandatory = 0;
        int generated = 0;
        foreach (var item in objects)
        {
            generated++;
            string prefab = (string)AccessTools.Field(item.GetType(), "Prefab").GetValue(item);
            float chance = (float)AccessTools.Field(item.GetType(), "Chance").GetValue(item);
            int required = ZNetScene.instance.GetPrefab(prefab) ? 1 : Minimum(prefab, visiting);
            if (chance >= 1f)
                mandatory += required;
        }
        // Removing the name after the walk lets the same blueprint appear in sibling branches
        // without being taken for a cycle.
        visiting.Remove(name);
        if (generated == 0)
            throw new InvalidOperationException("Empty blueprint " + name);
        return mandatory;
    }
    /// <summary>
    /// Only restored worlds, non-client spawns and locations named with the PrimeSwamp prefix are
    /// witnessed; for all others __state stays null and the finalizer does nothing.
    /// </summary>
    private static void Prefix(ZoneSystem.ZoneLocation __0, ZoneSystem.SpawnMode __4, out Witness __state)
    {
        __state = null;
        if (FutureGeneration.Current?.Restored != true || __4 == ZoneSystem.SpawnMode.Client ||
            !Integration.Name(__0).StartsWith("PrimeSwamp", StringComparison.Ordinal))
            return;
        __state = new Witness { Name = Integration.Name(__0), Previous = Current };
        Current = __state;
        PrimeSwampRevivalPlugin.Instance?.Note("BLUEPRINT_BEGIN " + __state.Name);
    }
    /// <summary>
    /// Verification passes when the spawn threw nothing, at least the minimum was attempted, every
    /// attempt produced an object, and none came back invalid. Only then is the deferred NPC
    /// initialization run. Current is restored in finally even if verification throws, and the
    /// spawn's own exception is returned unchanged.
    /// </summary>
    private static Exception Finalizer(Witness __state, Exception __exception)
    {
        if (__state == null)
            return __exception;
        try
        {
            int minimum = Minimum(__state.Name);
            bool ok = __exception == null && __state.Expected >= minimum && __state.Actual == __state.Expected && __state.Invalid == 0;
            Last = __state.Name + " factoryVerified=" + ok + " minimum=" + minimum + " expected=" + __state.Expected + " actual=" + __state.Actual;
            PrimeSwampRevivalPlugin.Instance?.Note("BLUEPRINT_END " + Last);
            if (ok && __state.Npc != null)
            {
                __state.Releasing = true;
                __state.Npc();
            }
        }
        catch (Exception error) { PrimeSwampRevivalPlugin.Instance?.Note("BLUEPRINT_VERIFY_FAILED " + __state.Name + " " + error); }
        finally { Current = __state.Previous; }
        return __exception;
    }
    /// <summary>
    /// Expected is raised before the call, so an Instantiate that throws leaves Expected above
    /// Actual and the blueprint fails verification.
    /// </summary>
    internal static GameObject Instantiate(GameObject prefab, Vector3 point, Quaternion rotation)
    {
        var current = Current;
        if (current != null)
            current.Expected++;
        var result = Object.Instantiate(prefab, point, rotation);
        if (current != null)
        {
            if (result)
                current.Actual++;
            else
                current.Invalid++;
        }
        return result;
    }
    /// <summary>
    /// Replaces calls to the generic Object.Instantiate&lt;GameObject&gt;(GameObject, Vector3,
    /// Quaternion) with the counting method above, which takes the same arguments. It throws if no
    /// call was replaced, so patching fails loudly instead of silently losing counts.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> source)
    {
        int replaced = 0;
        foreach (var instruction in source)
        {
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Object) &&
                method.Name == "Instantiate" && method.IsGenericMethod &&
                method.GetGenericArguments()[0] == typeof(GameObject))
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 3 && parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Quaternion))
                {
                    instruction.operand = typeof(BlueprintWitness).GetMethod(nameof(Instantiate), BindingFlags.Static | BindingFlags.NonPublic);
                    replaced++;
                }
            }
            yield return instruction;
        }
        if (replaced == 0)
            throw new MissingMethodException("EWD physical factory changed");
    }
}

/// <summary>
/// Handles SettlementManager.LocationInitialized. In unrestored worlds the call is skipped. Inside
/// a witnessed spawn the call is stored in the witness and skipped. When the witness is releasing
/// it, or no spawn is being witnessed, the original runs.
/// </summary>
[HarmonyPatch(typeof(WelroNor.PrimeSwampNPCs.SettlementManager), "LocationInitialized")]
internal static class FutureNpcInitialization
{
    private static bool Prefix(WelroNor.PrimeSwampNPCs.SettlementManager __instance, ZoneSystem.ZoneLocation __0, Vector3 __1, ZoneSystem.SpawnMode __2)
    {
        if (FutureGeneration.Current?.Restored != true)
            return false;
        var witness = BlueprintWitness.Current;
        if (witness != null && !witness.Releasing)
        {
            // The stored call goes through reflection, so it enters this prefix again; the
            // Releasing flag is what lets it through that second time.
            witness.Npc = () => AccessTools.Method(typeof(WelroNor.PrimeSwampNPCs.SettlementManager), "LocationInitialized")
                .Invoke(__instance, new object[] { __0, __1, __2 });
            return false;
        }
        return true;
    }
}

/// <summary>
/// Draws the revival overlay each frame while the plugin's playback window is open, and records the
/// frame on which it was removed.
/// </summary>
internal static class Cinematic
{
    private static CanvasGroup screen;
    private static TMP_Text text;
    private static bool active;
    private static bool musicPlayed;
    private static long musicSequence;
    internal static int ReleasedFrame = -1;
    internal static bool Visible => active;

    internal static void Tick()
    {
        double ticks = PrimeSwampRevivalPlugin.Now - PrimeSwampRevivalPlugin.sequenceStart;
        double elapsed = ticks / TimeSpan.TicksPerSecond;
        // Outside the playback window, or without the HUD objects, the overlay is removed; Release
        // does nothing if it was never shown.
        if (!PrimeSwampRevivalPlugin.Playing || !Hud.instance || !MessageHud.instance)
        {
            Release();
            return;
        }
        if (!active)
        {
            // Reuses the HUD loading screen and clones the centre message text under it; if either
            // is missing it tries again on the next Tick.
            screen = (CanvasGroup)AccessTools.Field(typeof(Hud), "m_loadingScreen").GetValue(Hud.instance);
            var message = (TMP_Text)AccessTools.Field(typeof(MessageHud), "m_messageCenterText").GetValue(MessageHud.instance);
            if (!screen || !message)
                return;
            text = Object.Instantiate(message, screen.transform, false);
            text.name = "PrimeRevivalText";
            text.transform.localPosition = Vector3.zero;
            text.gameObject.SetActive(true);
            text.canvasRenderer.SetAlpha(1f);
            text.raycastTarget = false;
            active = true;
        }
        // Tracking the start time lets a new sequence play the music again.
        if (musicSequence != PrimeSwampRevivalPlugin.sequenceStart)
        {
            musicSequence = PrimeSwampRevivalPlugin.sequenceStart;
            musicPlayed = false;
        }
        screen.gameObject.SetActive(true);
        screen.alpha = Mathf.SmoothStep(0f, 1f, RevivalPolicy.Black(elapsed));
        // The loading screen's progress bars are hidden every frame; a field that cannot be found
        // is skipped.
        foreach (string progress in new[] { "m_loadingProgress", "m_sleepingProgress", "m_teleportingProgress" })
            if (AccessTools.Field(typeof(Hud), progress)?.GetValue(Hud.instance) is GameObject bar && bar)
                bar.SetActive(false);
        int messageStage = RevivalPolicy.Message(elapsed);
        text.text = messageStage == 1 ? RevivalPolicy.First :
            messageStage == 2 ? RevivalPolicy.Second : "";
        text.alpha = Mathf.SmoothStep(0f, 1f, RevivalPolicy.TextAlpha(elapsed));
        // Music is triggered once per sequence at the reveal time, 14 s in, and only if "morning"
        // is not already the current music.
        if (elapsed >= RevivalPolicy.Reveal && !musicPlayed)
        {
            musicPlayed = true;
            if (MusicMan.instance)
            {
                string current = AccessTools.Method(typeof(MusicMan), "GetCurrentMusic").Invoke(MusicMan.instance, null) as string;
                if (current != "morning")
                    MusicMan.instance.TriggerMusic("morning");
            }
        }
    }

    /// <summary>
    /// The finally block resets state, ends CinematicSafety and stamps ReleasedFrame even if
    /// destroying the text throws. GenerationAllowed compares against ReleasedFrame.
    /// </summary>
    internal static void Release()
    {
        if (!active)
            return;
        try
        {
            if (text)
                Object.Destroy(text.gameObject);
            if (screen)
                screen.alpha = 0f;
        }
        finally
        {
            screen = null;
            text = null;
            active = false;
            CinematicSafety.End();
            ReleasedFrame = Time.frameCount;
            PrimeSwampRevivalPlugin.Instance?.Note("CINEMATIC_RELEASED frame=" + ReleasedFrame);
        }
    }
}

[HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
internal static class RevivalFade
{
    /// <summary>
    /// Skips the HUD's own black-screen update while the sequence plays, so it cannot override the
    /// overlay alpha set here.
    /// </summary>
    private static bool Prefix() => !PrimeSwampRevivalPlugin.Playing;
}
