// Stand-in for the game engine's transform hierarchy (Transform).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Vector3 m_lp, m_ls = Vector3.one;
    internal Quaternion m_lr = Quaternion.identity;
    internal Transform m_parent;
    internal List<Transform> m_children = new();

    public Vector3 localPosition { get => m_lp; set => m_lp = value; }
    public Quaternion localRotation { get => m_lr; set => m_lr = value.normalized; }
    public Vector3 localScale { get => m_ls; set => m_ls = value; }
    public Vector3 position { get => m_parent != null ? m_parent.TransformPoint(m_lp) : m_lp; set => m_lp = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
    public Quaternion rotation { get => m_parent != null ? m_parent.rotation * m_lr : m_lr; set => m_lr = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>
    /// Scales are multiplied axis by axis, ignoring rotations in between; a child turned 90° about
    /// z under a parent scaled (2,1,1) reports (2,1,1) here, about (1,2,1) in Unity.
    /// </summary>
    public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_ls) : m_ls;
    public Vector3 forward => rotation * Vector3.forward;
    public Transform parent { get => m_parent; set => SetParent(value); }
    public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p is null || p.m_destroyed) p = null;
        if (ReferenceEquals(p, m_parent) || (p != null && p.IsChildOf(this))) return;
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
        if (worldPositionStays) { position = wp; rotation = wr; m_ls = p != null ? Engine.Div(ws, p.lossyScale) : ws; }
        Engine.Sync(m_go);
    }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public Vector3 TransformPoint(Vector3 p) { var v = m_lr * Vector3.Scale(m_ls, p) + m_lp; return m_parent != null ? m_parent.TransformPoint(v) : v; }
    public Vector3 InverseTransformPoint(Vector3 p) { var v = m_parent != null ? m_parent.InverseTransformPoint(p) : p; return Engine.Div(Quaternion.Inverse(m_lr) * (v - m_lp), m_ls); }
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, p)) return true; return false; }
}
