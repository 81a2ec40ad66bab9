// Stand-in for the engine's physics (UnityEngine): casts against the enabled box colliders of the
// scene, taken as axis-aligned, and rigidbodies that fall under gravity until they rest on the
// first box below them. A cast that starts inside a box does not hit it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Rigidbody rigidbody => collider != null ? collider.GetComponentInParent<Rigidbody>() : null;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public Vector3 size { get; set; } = Vector3.one;

    internal (Vector3 min, Vector3 max) Bounds(float grow)
    {
        var s = transform.lossyScale;
        var half = new Vector3(Math.Abs(s.x * size.x), Math.Abs(s.y * size.y), Math.Abs(s.z * size.z)) * 0.5f + Vector3.one * grow;
        var c = transform.TransformPoint(center);
        return (c - half, c + half);
    }
}

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public Vector3 linearVelocity { get; set; }
    /// <summary>
    /// Step never applies this, so bodies never turn, unlike Unity, which rotates a body by its
    /// angular velocity.
    /// </summary>
    public Vector3 angularVelocity { get; set; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// The position is set at once, unlike Unity, where a kinematic body is moved there during the
    /// next physics step.
    /// </summary>
    public void MovePosition(Vector3 p) => position = p;
    public void MoveRotation(Quaternion q) => rotation = q;
    /// <summary>
    /// Only a zero velocity counts, unlike Unity, where sleep is decided by the body's energy
    /// staying under a threshold.
    /// </summary>
    public bool IsSleeping() => linearVelocity.sqrMagnitude == 0f;
}

public static class Physics
{
    private static readonly Vector3 gravity = new(0f, -9.81f, 0f);
    private static readonly HashSet<(int, int)> ignored = [];

    public static void IgnoreLayerCollision(int a, int b) => ignored.Add((Math.Min(a, b), Math.Max(a, b)));

    public static bool GetIgnoreLayerCollision(int a, int b) => ignored.Contains((Math.Min(a, b), Math.Max(a, b)));

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        => SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, triggers);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        var n = 0;
        foreach (var box in Boxes())
        {
            if (n == results.Length) break;
            if ((layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && triggers == QueryTriggerInteraction.Ignore)) continue;
            if (Cast(box, origin, direction.normalized, radius, maxDistance, out results[n])) n++;
        }
        return n;
    }

    private static IEnumerable<BoxCollider> Boxes()
        => GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<BoxCollider>()).Where(b => b.enabled);

    private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

    // The slab test against the box grown by the radius.
    private static bool Cast(BoxCollider box, Vector3 o, Vector3 d, float radius, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        var (min, max) = box.Bounds(radius);
        float near = 0f, far = maxDistance;
        var normal = Vector3.zero;
        for (var i = 0; i < 3; i++)
        {
            float oi = Axis(o, i), di = Axis(d, i), lo = Axis(min, i), hi = Axis(max, i);
            if (Math.Abs(di) < 1e-8f)
            {
                if (oi < lo || oi > hi) return false;
                continue;
            }
            float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
            if (Math.Min(t1, t2) > near)
            {
                near = Math.Min(t1, t2);
                normal = new Vector3(i == 0 ? 1f : 0f, i == 1 ? 1f : 0f, i == 2 ? 1f : 0f) * (di > 0f ? -1f : 1f);
            }
            far = Math.Min(far, Math.Max(t1, t2));
            if (near > far) return false;
        }
        // No face was crossed: the cast started inside.
        if (normal.sqrMagnitude == 0f) return false;
        hit = new RaycastHit { point = o + d * near - normal * radius, normal = normal, distance = near, collider = box };
        return true;
    }

    /// <summary>One fixed step for every loose rigidbody.</summary>
    internal static void Step(float dt)
    {
        var bodies = GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<Rigidbody>()).ToArray();
        foreach (var rb in bodies.Where(b => !b.isKinematic))
        {
            var v = rb.linearVelocity + gravity * dt;
            var box = rb.GetComponentsInChildren<BoxCollider>().FirstOrDefault();
            var below = box != null ? rb.position.y - box.Bounds(0f).min.y : 0f;
            var layer = box != null ? box.gameObject.layer : rb.gameObject.layer;
            var mask = Enumerable.Range(0, 32).Where(l => !GetIgnoreLayerCollision(layer, l)).Aggregate(0, (m, l) => m | 1 << l);
            var hits = new RaycastHit[16];
            var n = v.y <= 0f ? RaycastNonAlloc(rb.position, Vector3.down, hits, below - v.y * dt, mask, QueryTriggerInteraction.Ignore) : 0;
            if (n > 0)
            {
                // Comes to rest on the nearest box below.
                var floor = hits.Take(n).OrderBy(h => h.distance).First();
                rb.position = new Vector3(rb.position.x, floor.point.y + below, rb.position.z);
                rb.linearVelocity = Vector3.zero;
            }
            else
            {
                // Sideways motion passes through boxes, unlike Unity, which resolves contacts on
                // every side.
                rb.position += v * dt;
                rb.linearVelocity = v;
            }
        }
    }
}
