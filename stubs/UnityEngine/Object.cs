// Stand-in for the game engine's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    internal static int s_nextId;
    internal int m_id = ++s_nextId;
    internal string m_name = "";
    internal bool m_destroyed, m_dying;
    public virtual string name { get => m_name; set => m_name = value ?? ""; }
    public int GetInstanceID() => m_id;
    public override string ToString() => name;
    public override int GetHashCode() => m_id;
    public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && !Alive(this);
    internal static bool Alive(Object o) => !(o is null) && !o.m_destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) { bool x = Alive(a), y = Alive(b); return x && y ? ReferenceEquals(a, b) : x == y; }
    public static bool operator !=(Object a, Object b) => !(a == b);
    internal virtual Object Copy() { var o = (Object)MemberwiseClone(); o.m_id = ++s_nextId; return o; }

    public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (Alive(obj)) Engine.s_pending.Add((obj, t <= 0f ? float.NegativeInfinity : Time.time + t)); }
    public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
    /// <summary>
    /// The root of the object's hierarchy is marked as kept, so passing a child keeps its whole
    /// tree; Unity accepts only root objects and warns for a child.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { var g = target as GameObject ?? (target as Component)?.m_go; if (g) g.m_transform.root.m_go.m_keep = true; }
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var r = new List<T>();
        foreach (var g in Engine.s_objects.ToArray())
        {
            if (!g.activeInHierarchy) continue;
            if (g is T self) { r.Add(self); continue; }
            foreach (var c in g.m_components)
                if (c is T t && (!(c is Behaviour b) || b.enabled)) r.Add(t);
        }
        return r.ToArray();
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal Transform m_transform;
    internal bool m_active = true, m_asset, m_keep;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public GameObject(string name)
    {
        m_name = name ?? "";
        Attach(m_transform = new Transform());
        Engine.s_objects.Add(this);
    }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
    public Transform transform => m_transform;
    public bool activeSelf => m_active;
    public bool activeInHierarchy => !m_destroyed && TreeActive && !IsAsset;
    internal bool TreeActive { get { for (var t = m_transform; t != null; t = t.m_parent) if (!t.m_go.m_active) return false; return true; } }
    internal bool IsAsset { get { for (var t = m_transform; t != null; t = t.m_parent) if (t.m_go.m_asset) return true; return false; } }
    public SceneManagement.Scene scene => new SceneManagement.Scene(IsAsset || m_destroyed ? 0 : 1);
    public void SetActive(bool value) { if (m_active == value) return; m_active = value; Engine.Sync(this); }
    internal void Attach(Component c) { c.m_go = this; m_components.Add(c); if (c is Collider col) Engine.s_colliders.Add(col); }

    public Component AddComponent(Type type)
    {
        // A destroyed object gives null here, where Unity throws a missing-reference exception.
        if (m_destroyed) return null;
        if (typeof(Transform).IsAssignableFrom(type)) { if (!type.IsInstanceOfType(m_transform)) ReplaceTransform(type); return m_transform; }
        var c = (Component)Engine.New(type);
        Attach(c);
        if (activeInHierarchy) Engine.Wake(c);
        return c;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    internal void ReplaceTransform(Type type)
    {
        var old = m_transform; var t = (Transform)Engine.New(type);
        t.m_go = this; t.m_lp = old.m_lp; t.m_lr = old.m_lr; t.m_ls = old.m_ls; t.m_parent = old.m_parent; t.m_children = old.m_children;
        foreach (var ch in t.m_children) ch.m_parent = t;
        if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
        m_components[m_components.IndexOf(old)] = t; m_transform = t; old.m_destroyed = true;
    }

    public T GetComponent<T>() { foreach (var c in m_components) if (c is T t) return t; return default; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.m_components).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.m_components).OfType<T>().ToArray();
    /// <summary>
    /// Inactive parents are searched too; Unity's overload without includeInactive returns only
    /// components on active objects.
    /// </summary>
    public T GetComponentInParent<T>() { for (var t = m_transform; t != null; t = t.m_parent) { var c = t.m_go.GetComponent<T>(); if (c != null) return c; } return default; }
    // The object itself is always searched; below it, inactive objects are skipped unless asked for.
    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        // The object is yielded even when it is inactive, whereas Unity's child search without
        // includeInactive finds nothing on an inactive object.
        yield return this;
        foreach (var ch in m_transform.m_children.ToArray())
            if (includeInactive || ch.m_go.m_active)
                foreach (var g in ch.m_go.Tree(includeInactive)) yield return g;
    }
}

public class Component : Object
{
    internal GameObject m_go;
    internal bool m_awake, m_on, m_started;
    internal System.Reflection.MethodInfo[] m_msgs;
    public GameObject gameObject => m_go;
    public Transform transform => m_go?.m_transform;
    public override string name { get => m_go ? m_go.name : m_name; set { if (m_go) m_go.name = value; } }
    public T GetComponent<T>() => m_go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_go.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
    public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    internal bool m_enabledSelf = true;
    public bool enabled { get => m_enabledSelf; set { if (m_enabledSelf == value) return; m_enabledSelf = value; Engine.Refresh(this); } }
    public bool isActiveAndEnabled => m_enabledSelf && m_go && m_go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }
