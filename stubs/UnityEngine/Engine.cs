// Stand-in for the game engine's player loop: object lifecycle, cloning, frame timing, logging and platform info.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// Runs each frame in this order: advance the clock, call Start on newly enabled behaviours, catch
/// up fixed steps with FixedUpdate, then run Update and LateUpdate, and last destroy objects whose
/// delay has passed. Components wake and enable as their object's active state changes. Instantiate
/// rebuilds a hierarchy, then copies its fields, pointing references inside it at the copies.
/// </summary>
public static class Engine
{
    public static bool Graphics = true;
    internal static readonly List<GameObject> s_objects = new();
    internal static readonly List<Collider> s_colliders = new();
    internal static readonly List<MonoBehaviour> s_live = new();
    internal static readonly List<(Object obj, float when)> s_pending = new();
    static readonly Dictionary<(Type, bool), FieldInfo[]> s_fields = new();
    const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static void MarkAsset(GameObject root) { if (!root) return; foreach (var g in root.Tree(true)) g.m_asset = true; Sync(root); }

    public static void Frame(float dt)
    {
        Time.Advance(dt);
        foreach (var b in s_live.ToArray()) Ready(b);
        float frameDelta = Time.deltaTime;
        // Catch-up is capped at 1000 fixed steps, which is 20 s at the default 0.02, and older
        // missed steps are dropped. Unity instead clamps a frame's deltaTime to
        // Time.maximumDeltaTime, which this stub lacks, so a 1 s frame here runs 50 FixedUpdates.
        if (Time.s_fixed + 1000 * Time.fixedDeltaTime < Time.timeAsDouble) Time.s_fixed = Time.timeAsDouble - 1000 * Time.fixedDeltaTime;
        for (int i = 0; i < 1000 && Time.s_fixed + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-6; i++)
        {
            Time.s_fixed += Time.fixedDeltaTime; Time.fixedTime = (float)Time.s_fixed; Time.deltaTime = Time.fixedDeltaTime;
            foreach (var b in s_live.ToArray()) if (Ready(b)) Call(b, 3);
        }
        Time.deltaTime = frameDelta;
        foreach (var b in s_live.ToArray()) if (Ready(b)) Call(b, 4);
        foreach (var b in s_live.ToArray()) if (Ready(b)) Call(b, 5);
        EndOfFrame();
    }

    public static void Reset()
    {
        s_pending.Clear();
        foreach (var g in s_objects.ToArray()) if (g && !g.IsAsset && !g.m_keep && g.m_transform.m_parent == null) Kill(g);
    }

    internal static void EndOfFrame()
    {
        var due = s_pending.Where(p => p.when <= Time.time).ToList();
        s_pending.RemoveAll(p => p.when <= Time.time);
        foreach (var p in due) Kill(p.obj);
    }

    static bool Ready(MonoBehaviour b)
    {
        if (!b || !b.m_on) return false;
        if (!b.m_started) { b.m_started = true; Call(b, 2); }
        return b && b.m_on;
    }

    static readonly string[] s_names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
    static readonly Dictionary<Type, MethodInfo[]> s_messages = new();
    internal static void Call(Component c, string message) => Call(c, Array.IndexOf(s_names, message));
    internal static void Call(Component c, int message)
    {
        var t = c.GetType();
        if (c.m_msgs == null && !s_messages.TryGetValue(t, out c.m_msgs))
            s_messages[t] = c.m_msgs = Array.ConvertAll(s_names, n =>
            {
                for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(object); k = k.BaseType)
                    if (k.GetMethod(n, Declared, null, Type.EmptyTypes, null) is MethodInfo m) return m;
                return null;
            });
        var mi = c.m_msgs[message];
        if (mi == null) return;
        // A Start written as an iterator only returns an enumerator, which is dropped, so its body
        // never runs here, unlike Unity, which runs it as a coroutine.
        try { mi.Invoke(c, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static void Wake(Component c)
    {
        if (c.m_awake || !Object.Alive(c)) return;
        c.m_awake = true;
        if (c is MonoBehaviour mb) { s_live.Add(mb); Call(c, "Awake"); }
        Refresh(c);
    }

    internal static void Refresh(Component c)
    {
        bool want = Object.Alive(c) && !c.m_dying && c.m_awake && (!(c is Behaviour b) || b.m_enabledSelf) && c.m_go.activeInHierarchy;
        if (want == c.m_on) return;
        c.m_on = want;
        if (c is MonoBehaviour) Call(c, want ? "OnEnable" : "OnDisable");
    }

    internal static void Sync(GameObject g)
    {
        if (!g) return;
        bool act = g.activeInHierarchy, asset = g.IsAsset;
        foreach (var c in g.m_components.ToArray())
        {
            if (act && !c.m_awake) Wake(c); else Refresh(c);
            // A component woken before its object became an asset is put back to sleep.
            if (asset && c.m_awake) { c.m_awake = c.m_started = false; if (c is MonoBehaviour mb) { s_live.Remove(mb); Call(c, "OnDestroy"); } }
        }
        foreach (var ch in g.m_transform.m_children.ToArray()) Sync(ch.m_go);
    }

    internal static void Kill(Object o)
    {
        if (!Object.Alive(o) || o.m_dying) return;
        if (o is GameObject g)
        {
            var all = g.Tree(true).ToList();
            foreach (var x in all) { x.m_dying = true; foreach (var c in x.m_components) c.m_dying = true; }
            foreach (var x in all) foreach (var c in x.m_components.ToArray()) Refresh(c);
            foreach (var x in all) foreach (var c in x.m_components.ToArray()) if (c.m_awake && c is MonoBehaviour) Call(c, "OnDestroy");
            foreach (var x in all)
            {
                foreach (var c in x.m_components) Forget(c);
                x.m_destroyed = true; s_objects.Remove(x);
            }
            g.m_transform.m_parent?.m_children.Remove(g.m_transform);
        }
        else if (o is Transform t) Kill(t.m_go);
        else if (o is Component c)
        {
            c.m_dying = true; Refresh(c);
            if (c.m_awake && c is MonoBehaviour) Call(c, "OnDestroy");
            Forget(c); c.m_go?.m_components.Remove(c);
        }
        else o.m_destroyed = true;
    }

    static void Forget(Component c)
    {
        c.m_destroyed = true;
        if (c is MonoBehaviour mb) s_live.Remove(mb);
        if (c is Collider col) s_colliders.Remove(col);
    }

    internal static object New(Type t)
    {
        try { return Activator.CreateInstance(t, true); }
        catch (MissingMethodException) { var o = RuntimeHelpers.GetUninitializedObject(t); if (o is Object u) { u.m_id = ++Object.s_nextId; u.m_name = ""; } return o; }
    }

    internal static Object Clone(Object src, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
    {
        if (!src) throw new ArgumentException("The Object you want to instantiate is null.");
        var sg = src as GameObject ?? (src as Component)?.m_go;
        if (sg == null) { var copy = src.Copy(); copy.m_name = src.m_name + "(Clone)"; return copy; }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component, Component)>();
        var root = CloneTree(sg, map, pairs);
        foreach (var (s, d) in pairs) CopyFields(s, d, map, false);
        root.m_name = sg.m_name + "(Clone)";
        var t = root.m_transform;
        if (parent) { t.m_parent = parent; parent.m_children.Add(t); }
        if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
        else if (parent && worldSpace) { t.position = sg.m_transform.position; t.rotation = sg.m_transform.rotation; t.m_ls = Div(sg.m_transform.lossyScale, parent.lossyScale); }
        Sync(root);
        return (Object)map[src];
    }

    static GameObject CloneTree(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var g = new GameObject(s.m_name) { layer = s.layer, tag = s.tag };
        g.m_active = s.m_active;
        if (s.m_transform.GetType() != typeof(Transform)) { g.ReplaceTransform(s.m_transform.GetType()); pairs.Add((s.m_transform, g.m_transform)); }
        var t = g.m_transform; t.m_lp = s.m_transform.m_lp; t.m_lr = s.m_transform.m_lr; t.m_ls = s.m_transform.m_ls;
        map[s] = g; map[s.m_transform] = t;
        foreach (var c in s.m_components)
        {
            if (c is Transform) continue;
            var d = (Component)New(c.GetType());
            g.Attach(d); map[c] = d; pairs.Add((c, d));
        }
        foreach (var ch in s.m_transform.m_children)
        {
            var cg = CloneTree(ch.m_go, map, pairs);
            cg.m_transform.m_parent = t; t.m_children.Add(cg.m_transform);
        }
        return g;
    }

    static FieldInfo[] Fields(Type type, bool plain)
    {
        if (s_fields.TryGetValue((type, plain), out var f)) return f;
        var list = new List<FieldInfo>();
        for (var k = type; k != null && k != typeof(object) && (plain || (k != typeof(Component) && k != typeof(Transform) && k != typeof(Object))); k = k.BaseType)
            list.AddRange(k.GetFields(Declared));
        return s_fields[(type, plain)] = list.ToArray();
    }

    static void CopyFields(object s, object d, Dictionary<object, object> map, bool plain)
    {
        // Every instance field is copied, private ones included, unlike Unity, which copies only
        // serialized fields and leaves the rest at their initial values.
        foreach (var f in Fields(s.GetType(), plain)) f.SetValue(d, Map(f.GetValue(s), f.GetValue(d), map));
    }

    static object Map(object v, object fresh, Dictionary<object, object> map)
    {
        if (v == null || v is string || v.GetType().IsValueType) return v;
        if (v is Object) return map.TryGetValue(v, out var m) ? m : v;
        if (map.TryGetValue(v, out var done)) return done;
        var t = v.GetType();
        if (v is Array a)
        {
            if (a.Rank != 1 || t.GetElementType().IsValueType) return map[v] = a.Clone();
            var r = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = r;
            for (int i = 0; i < a.Length; i++) r.SetValue(Map(a.GetValue(i), null, map), i);
            return r;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var l = (IList)Activator.CreateInstance(t); map[v] = l;
            foreach (var e in (IList)v) l.Add(Map(e, null, map));
            return l;
        }
#pragma warning disable SYSLIB0050
        if ((t.Attributes & TypeAttributes.Serializable) != 0 && !(v is Delegate) && !t.Assembly.GetName().Name.StartsWith("System"))
        {
            var o = New(t); map[v] = o;
            CopyFields(v, o, map, true);
            return o;
        }
        return fresh ?? (v is Delegate ? null : v);
    }

    internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0 ? a.x / b.x : 0, b.y != 0 ? a.y / b.y : 0, b.z != 0 ? a.z / b.z : 0);
}

public static class Time
{
    public static float time, deltaTime, unscaledTime, unscaledDeltaTime, fixedTime, timeScale = 1f, fixedDeltaTime = 0.02f;
    public static int frameCount;
    public static double timeAsDouble, realtimeSinceStartupAsDouble;
    internal static double s_fixed;
    internal static void Advance(float dt)
    {
        frameCount++;
        // These real-time clocks advance by the given step rather than by wall time as in Unity.
        unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartupAsDouble += dt;
        deltaTime = dt * timeScale; timeAsDouble += deltaTime; time = (float)timeAsDouble;
    }
}

public static class Debug
{
    public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
}

public static class SystemInfo
{
    /// <summary>
    /// Reports Vulkan whenever graphics are on, whatever device the machine has.
    /// </summary>
    public static Rendering.GraphicsDeviceType graphicsDeviceType => Engine.Graphics ? Rendering.GraphicsDeviceType.Vulkan : Rendering.GraphicsDeviceType.Null;
}
