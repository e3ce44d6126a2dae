// Stand-in for the engine's physics: sphere, box and capsule colliders, queries, rigidbodies. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int value) => new LayerMask { mask = value };
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
        /// <summary>
        /// Always the collider's own transform here; Unity gives the transform of the attached
        /// Rigidbody when the collider has one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    /// <summary>The base shape is round: the points within a radius of a world segment (a sphere or
    /// a capsule). BoxCollider overrides the geometry.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        internal Collider() => all.Add(this);
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual (Vector3 a, Vector3 b, float r) Round => (transform.position, transform.position, 0f);
        internal static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        public virtual Bounds bounds { get { var (a, b, r) = Round; return new Bounds((a + b) * .5f, Abs(b - a) + Vector3.one * (2 * r)); } }
        /// <summary>The point of the shape nearest to position; position itself when inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            var (a, b, r) = Round; var s = OnSegment(position, a, b); var v = position - s;
            return v.sqrMagnitude <= r * r ? position : s + v.normalized * r;
        }
        internal virtual Vector3 Normal(Vector3 p) { var (a, b, _) = Round; return (p - OnSegment(p, a, b)).normalized; }
        /// <summary>Distance along the unit direction d at which a sphere of the given radius from o
        /// (outside) first touches the shape; +infinity when it never does.</summary>
        internal virtual float Cast(Vector3 o, Vector3 d, float radius)
        {
            var (a, b, r) = Round; r += radius;
            float t = MathF.Min(Sphere(o, d, a, r), Sphere(o, d, b, r));
            Vector3 ab = b - a, oa = o - a;
            float baba = ab.sqrMagnitude, bard = Vector3.Dot(ab, d), baoa = Vector3.Dot(ab, oa), k = baba - bard * bard;
            if (baba > 1e-12f && k > 1e-9f * baba)
            {
                float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba, h = B * B - k * C;
                if (h >= 0) { float tc = (-B - MathF.Sqrt(h)) / k, y = baoa + tc * bard; if (tc >= 0 && y > 0 && y < baba) t = MathF.Min(t, tc); }
            }
            return t;
        }
        static float Sphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), h = b * b - oc.sqrMagnitude + r * r;
            float t = h < 0 ? -1 : -b - MathF.Sqrt(h);
            return t >= 0 ? t : float.PositiveInfinity;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override (Vector3 a, Vector3 b, float r) Round
        {
            get { var c = transform.TransformPoint(center); var s = Abs(transform.lossyScale); return (c, c, radius * MathF.Max(s.x, MathF.Max(s.y, s.z))); }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis: 0 x, 1 y, 2 z. The radius scales with the larger of the other two
        /// scale components, the height with the axis' own.</summary>
        public int direction { get; set; } = 1;
        internal override (Vector3 a, Vector3 b, float r) Round
        {
            get
            {
                var s = Abs(transform.lossyScale); int i = direction;
                float r = radius * MathF.Max(s[(i + 1) % 3], s[(i + 2) % 3]), half = MathF.Max(0, height * s[i] / 2 - r);
                var axis = transform.rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward) * half;
                var c = transform.TransformPoint(center);
                return (c - axis, c + axis, r);
            }
        }
    }

    /// <summary>An oriented box; sphere casts test the box grown by the cast radius on every side.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        Vector3 Half => Abs(Vector3.Scale(size, transform.lossyScale)) * .5f;
        Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
        public override Bounds bounds
        {
            get
            {
                var q = transform.rotation; var h = Half;
                return new Bounds(transform.TransformPoint(center), (Abs(q * Vector3.right) * h.x + Abs(q * Vector3.up) * h.y + Abs(q * Vector3.forward) * h.z) * 2);
            }
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 q = Local(position), h = Half, c = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            return (c - q).sqrMagnitude == 0 ? position : transform.TransformPoint(center) + transform.rotation * c;
        }
        internal override Vector3 Normal(Vector3 p)
        {
            Vector3 q = Local(p), h = Half; int k = 0;
            for (int i = 1; i < 3; i++) if (MathF.Abs(q[i]) - h[i] > MathF.Abs(q[k]) - h[k]) k = i;
            return transform.rotation * ((k == 0 ? Vector3.right : k == 1 ? Vector3.up : Vector3.forward) * (q[k] < 0 ? -1 : 1));
        }
        internal override float Cast(Vector3 o, Vector3 d, float radius)
        {
            Vector3 q = Local(o), ld = Quaternion.Inverse(transform.rotation) * d, h = Half + Vector3.one * radius;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ld[i]) < 1e-9f) { if (MathF.Abs(q[i]) > h[i]) return float.PositiveInfinity; continue; }
                float a = (-h[i] - q[i]) / ld[i], b = (h[i] - q[i]) / ld[i];
                near = MathF.Max(near, MathF.Min(a, b)); far = MathF.Min(far, MathF.Max(a, b));
            }
            return near <= far && near >= 0 ? near : float.PositiveInfinity;
        }
    }

    /// <summary>Non-kinematic bodies move by their velocity after every fixed step, gaining gravity
    /// when useGravity; there is no collision response.</summary>
    public sealed class Rigidbody : Component
    {
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static Rigidbody() => EngineLoop.FixedStepped += Step;
        public Rigidbody() => bodies.Add(this);
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        static void Step()
        {
            bodies.RemoveAll(b => b.destroyed);
            foreach (var b in bodies.ToArray())
            {
                if (b.isKinematic || !b.gameObject || !b.gameObject.activeInHierarchy) continue;
                if (b.useGravity) b.velocity += Physics.gravity * Time.fixedDeltaTime;
                b.transform.position += b.velocity * Time.fixedDeltaTime;
            }
        }
    }

    /// <summary>Queries see every enabled collider on an active game object whose layer is in the
    /// mask. Triggers are skipped only for QueryTriggerInteraction.Ignore (UseGlobal hits them, the
    /// engine's default setting). A ray starting inside a shape does not hit it; a sphere cast starting
    /// within its radius of a shape hits it at distance 0, at the cast origin, normal against the cast.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        /// <summary>
        /// The pair is only recorded, and nothing in this stub reads it because no contacts are
        /// resolved; in Unity the two colliders then stop colliding with each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2)); }

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            Collider.all.RemoveAll(c => c.destroyed);
            return Collider.all.Where(c => c.enabled && c.gameObject && c.gameObject.activeInHierarchy && (layerMask >> c.gameObject.layer & 1) != 0
                && (!c.isTrigger || query != QueryTriggerInteraction.Ignore)).ToList();
        }
        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>(); var d = direction.normalized;
            if (d.sqrMagnitude == 0) return hits;
            foreach (var c in Candidates(layerMask, query))
            {
                if ((c.ClosestPoint(origin) - origin).sqrMagnitude <= radius * radius)
                {
                    if (radius > 0) hits.Add(new RaycastHit { collider = c, point = origin, normal = -d, distance = 0 });
                    continue;
                }
                float t = c.Cast(origin, d, radius);
                if (t > maxDistance) continue;
                var p = origin + d * t;
                hits.Add(new RaycastHit { collider = c, point = c.ClosestPoint(p), normal = c.Normal(p), distance = t });
            }
            return hits;
        }
        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count == 0 ? default : hits.OrderBy(h => h.distance).First();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Nearest(Sweep(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Nearest(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
