// Stand-in for the game engine's physics: colliders, layers and scene queries (rays, lines, spheres, capsules, terrain).
using System;
using System.Collections.Generic;
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public struct LayerMask
{
    public int value;
    /// <summary>
    /// Layer names come only from this fixed table, so Unity's built-in names other than Default,
    /// such as Water or UI, give -1 here.
    /// </summary>
    static readonly string[] s_names = "Default,,,,,,,,,character,piece,terrain,item,,,static_solid,,,,,,,,,,,,,viewblock,,,".Split(',');
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
    public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
}

public class Collider : Component
{
    internal bool m_colliderEnabled = true;
    public bool enabled { get => m_colliderEnabled; set => m_colliderEnabled = value; }
    public bool isTrigger { get; set; }
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    /// <summary>
    /// The radius is scaled by the largest of all three axes, for capsules too, where Unity uses
    /// only the two axes across the capsule's direction.
    /// </summary>
    internal float Scaled(float r) { var s = transform.lossyScale; return r * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
    internal static Vector3 Round(Vector3 c, float r, Vector3 p) { var d = p - c; return d.magnitude <= r ? p : c + d.normalized * r; }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * Scaled(radius)));
    public override Vector3 ClosestPoint(Vector3 p) => Round(transform.TransformPoint(center), Scaled(radius), p);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds
    {
        get
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero); var e = size * 0.5f;
            for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
    public override Vector3 ClosestPoint(Vector3 p) => transform.TransformPoint(new Bounds(center, size).ClosestPoint(transform.InverseTransformPoint(p)));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal (Vector3, Vector3, float) Segment()
    {
        var axis = (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up) * Mathf.Max(0f, height * 0.5f - radius);
        return (transform.TransformPoint(center + axis), transform.TransformPoint(center - axis), Scaled(radius));
    }
    public override Bounds bounds { get { var (a, b, r) = Segment(); var bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(b - Vector3.one * r); bb.Encapsulate(b + Vector3.one * r); return bb; } }
    public override Vector3 ClosestPoint(Vector3 p) { var (a, b, r) = Segment(); return Round(Physics.OnSegment(a, b, p), r, p); }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    public float size = 1f;
    /// <summary>
    /// The shape ignores sharedMesh and convex and is an axis-aligned box of size times the
    /// absolute lossy scale, unlike Unity, which uses the mesh.
    /// </summary>
    public override Bounds bounds { get { var s = transform.lossyScale * size; return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5, D = DefaultRaycastLayers;
    public static Func<Vector3, float> TerrainHeight;
    public static Collider TerrainCollider;
    /// <summary>
    /// Queries miss triggers by default here, while Unity's project default lets queries hit
    /// triggers.
    /// </summary>
    public static bool queriesHitTriggers = false;
    /// <summary>
    /// Does nothing, as every query reads transforms directly.
    /// </summary>
    public static void SyncTransforms() { }
    const float Inf = float.PositiveInfinity;

    public static bool Raycast(Vector3 origin, Vector3 direction, float max = Inf, int mask = D, Q q = Q.UseGlobal) => Raycast(origin, direction, out _, max, mask, q);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float max = Inf, int mask = D, Q q = Q.UseGlobal)
    {
        var all = RaycastAll(origin, direction, max, mask, q);
        hitInfo = all.Length > 0 ? all.OrderBy(h => h.distance).First() : default;
        return all.Length > 0;
    }
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float max = Inf, int mask = D, Q q = Q.UseGlobal)
    {
        var hits = new List<RaycastHit>(); var dir = direction.normalized;
        if (dir == Vector3.zero) return hits.ToArray();
        foreach (var c in Candidates(mask, q)) if (Cast(c, origin, dir, max, out var h)) hits.Add(h);
        if (TerrainIn(mask) && CastTerrain(origin, dir, max, out var t)) hits.Add(t);
        return hits.ToArray();
    }
    public static bool Linecast(Vector3 start, Vector3 end, int mask = D, Q q = Q.UseGlobal) => Linecast(start, end, out _, mask, q);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int mask = D, Q q = Q.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, mask, q);
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int mask = D, Q q = Q.UseGlobal) => Overlap(start, end, radius, mask, q, true).Count > 0;

    internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }

    static IEnumerable<Collider> Candidates(int mask, Q q)
    {
        bool triggers = q == Q.Collide || (q == Q.UseGlobal && queriesHitTriggers);
        var all = Engine.s_colliders;
        for (int i = 0; i < all.Count; i++)
        {
            var c = all[i];
            if (c.m_colliderEnabled && (triggers || !c.isTrigger) && (mask & (1 << c.m_go.layer)) != 0 && !ReferenceEquals(c, TerrainCollider) && c.m_go.activeInHierarchy) yield return c;
        }
    }
    static bool TerrainIn(int mask) => TerrainHeight != null && (mask & (1 << LayerMask.NameToLayer("terrain"))) != 0;

    // A capsule is tested as spheres along its segment, close enough to overlap each other.
    static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int mask, Q q, bool any)
    {
        var r = new List<Collider>();
        // For example, length 10 and radius 0.1 give ceil(10 / 0.05) = 200, clamped to 32, so 33
        // spheres sit 0.3125 apart, coarser than Unity's exact capsule test.
        int n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / Mathf.Max(radius * 0.5f, 0.05f)), 0, 32);
        bool Touch(Func<Vector3, Vector3> closest) { for (int i = 0; i <= n; i++) { var p = n == 0 ? a : Vector3.Lerp(a, b, i / (float)n); if ((closest(p) - p).sqrMagnitude <= radius * radius) return true; } return false; }
        foreach (var c in Candidates(mask, q))
        {
            var bb = c.bounds; bb.extents += Vector3.one * radius;
            if (bb.SqrDistance(OnSegment(a, b, bb.center)) > 0f && n == 0) continue;
            if (Touch(c.ClosestPoint)) { r.Add(c); if (any) return r; }
        }
        if (TerrainIn(mask) && Touch(p => new Vector3(p.x, Mathf.Min(p.y, TerrainHeight(p)), p.z))) r.Add(TerrainCollider);
        return r;
    }

    // Sphere tracing against the collider's closest-point function; a ray that starts inside does not hit it.
    static bool Cast(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
    {
        hit = default;
        if (!c.bounds.IntersectRay(new Ray(origin, dir), out float t) || t > max || (c.ClosestPoint(origin) - origin).sqrMagnitude < 1e-8f) return false;
        for (int i = 0; i < 200 && t <= max; i++)
        {
            var p = origin + dir * t; var d = (c.ClosestPoint(p) - p).magnitude;
            if (d < 1e-3f)
            {
                var back = p - dir * 0.01f; var n = (back - c.ClosestPoint(back)).normalized;
                hit = new RaycastHit { point = p, distance = t, normal = n == Vector3.zero ? -dir : n, collider = c };
                return true;
            }
            t += Mathf.Max(d, 1e-3f);
        }
        return false;
    }

    // The terrain is a height field hit from above: march until below it, then bisect.
    static bool CastTerrain(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
    {
        hit = default; var h = TerrainHeight;
        float Above(float t) { var p = origin + dir * t; return p.y - h(p); }
        // An endless ray is cut at 10000 units for the terrain, so terrain farther along is not
        // hit, unlike Unity.
        float limit = float.IsInfinity(max) ? 10000f : max, lo = 0f, hi;
        if (Above(0f) < 0f) return false;
        if (Mathf.Abs(dir.y) > 0.999f) { if (dir.y > 0f) return false; hi = lo = Above(0f) / -dir.y; if (hi > limit) return false; }
        else for (float t = 0f; ; t = hi) { hi = Mathf.Min(t + Mathf.Clamp(Above(t) * 0.5f, 0.25f, 8f), limit); if (Above(hi) <= 0f) { lo = t; break; } if (hi >= limit) return false; }
        for (int i = 0; i < 24 && hi - lo > 1e-4f; i++) { float m = (lo + hi) * 0.5f; if (Above(m) > 0f) lo = m; else hi = m; }
        var p = origin + dir * hi; p.y = h(p); Vector3 ex = new(0.25f, 0, 0), ez = new(0, 0, 0.25f);
        hit = new RaycastHit { point = p, normal = new Vector3(h(p - ex) - h(p + ex), 0.5f, h(p - ez) - h(p + ez)).normalized, distance = hi, collider = TerrainCollider };
        return true;
    }
}
