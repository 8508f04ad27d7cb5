// Stand-in for the engine's physics: Rigidbody state and forces, sphere/box/capsule colliders, scene
// queries (overlap and sphere cast) and IgnoreCollision bookkeeping. No collision response: the fixed
// step only moves each non-kinematic body by its velocity (see Physics.Step).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();

        public Rigidbody() { All.Add(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float maxAngularVelocity { get; set; } = 7f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The centre of mass is always the transform's origin here, so AddForceAtPosition measures
        /// its lever arm from there. Unity works the centre of mass out from the attached colliders
        /// unless centerOfMass is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        // Velocity change that a force in the given mode makes over one fixed step.
        private Vector3 DeltaV(Vector3 f, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += DeltaV(force, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        // Linear part as AddForce, plus a spin as for a solid ball of radius 0.5 m (inertia 0.1 * mass).
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (isKinematic) return;
            Vector3 dv = DeltaV(force, mode);
            velocity += dv;
            angularVelocity += Vector3.Cross(position - worldCenterOfMass, dv) / 0.1f;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.ParentT)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb) return rb;
                }
                return null;
            }
        }

        // Nearest point on the collider to p (p itself when inside).
        public virtual Vector3 ClosestPoint(Vector3 p) => transform.position;

        internal float MaxScale
        {
            get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = radius * MaxScale;
            Vector3 d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            var q = new Vector3(Mathf.Clamp(l.x, -Math.Abs(h.x), Math.Abs(h.x)), Mathf.Clamp(l.y, -Math.Abs(h.y), Math.Abs(h.y)),
                Mathf.Clamp(l.z, -Math.Abs(h.z), Math.Abs(h.z)));
            return q == l ? p : transform.TransformPoint(q + center);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 = X, 1 = Y, 2 = Z

        // The world-space core segment and radius.
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var axis = Vector3.zero;
            axis[Mathf.Clamp(direction, 0, 2)] = 1f;
            float axisScale = Math.Abs(transform.lossyScale[Mathf.Clamp(direction, 0, 2)]);
            // The radius is scaled here by the largest of all three lossy scale axes, including
            // the capsule's own axis. Unity uses only the larger of the two axes across the
            // capsule, so stretching a capsule along its length widens it here but not in Unity.
            r = radius * MaxScale;
            float half = Math.Max(0f, height * 0.5f * axisScale - r);
            Vector3 c = transform.TransformPoint(center), d = transform.rotation * axis;
            a = c - d * half; b = c + d * half;
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out var r);
            Vector3 q = Physics.OnSegment(a, b, p), d = p - q;
            return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// The transform here is always the hit collider's own. Unity returns the attached
        /// Rigidbody's transform when there is one, which differs for colliders on child objects of
        /// a body.
        /// </summary>
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(IntPtr, IntPtr)> Ignored = new HashSet<(IntPtr, IntPtr)>();

        private static (IntPtr, IntPtr) Key(Collider a, Collider b) =>
            (long)a.Pointer < (long)b.Pointer ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);

        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (!a || !b) return;
            if (ignore) Ignored.Add(Key(a, b)); else Ignored.Remove(Key(a, b));
        }

        // Harness: whether IgnoreCollision has been set for the pair.
        public static bool GetIgnoreCollision(Collider a, Collider b) => a && b && Ignored.Contains(Key(a, b));

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // Colliders that queries can see.
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider.All.RemoveAll(c => !c);
            foreach (var c in Collider.All.ToArray())
            {
                if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if (c.isTrigger && !triggers) continue;
                if ((mask & (1 << (c.gameObject.layer & 31))) == 0) continue;
                yield return c;
            }
        }

        // Distance from segment ab to a convex collider, by alternating projection; t = where on ab.
        private static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out float t)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude, best = float.MaxValue;
            t = 0f;
            foreach (float start in new[] { 0f, 0.5f, 1f })
            {
                Vector3 s = a + ab * start;
                for (int i = 0; i < 24; i++)
                {
                    Vector3 q = c.ClosestPoint(s), s2 = OnSegment(a, b, q);
                    if ((s2 - s).sqrMagnitude < 1e-12f) { s = s2; break; }
                    s = s2;
                }
                float d = (c.ClosestPoint(s) - s).magnitude;
                if (d < best) { best = d; t = len2 < 1e-12f ? 0f : Vector3.Dot(s - a, ab) / len2; }
            }
            return best;
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius) =>
            OverlapSphere(position, radius, -1, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask) =>
            OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var res = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) res.Add(c);
            return res.ToArray();
        }

        public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 point0, Vector3 point1, float radius) =>
            OverlapCapsule(point0, point1, radius, -1, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var res = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
                if (SegmentDistance(c, point0, point1, out _) <= radius) res.Add(c);
            return res.ToArray();
        }

        // Colliders already overlapping the start sphere get distance 0 and point (0,0,0), like the engine.
        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var res = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return res.ToArray();
            // An infinite maxDistance is cut to 100000 units here, so shapes beyond that are never
            // hit; Unity casts without such a limit.
            float max = float.IsInfinity(maxDistance) ? 1e5f : Math.Max(0f, maxDistance);
            Vector3 end = origin + dir * max;
            foreach (var c in Candidates(layerMask, q))
            {
                if ((c.ClosestPoint(origin) - origin).sqrMagnitude <= radius * radius)
                {
                    res.Add(new RaycastHit { m_Collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                if (SegmentDistance(c, origin, end, out float tMin) > radius) continue;
                // Distance to a convex shape along the ray falls until tMin: bisect for first contact.
                float lo = 0f, hi = tMin * max;
                for (int i = 0; i < 40; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    Vector3 s = origin + dir * mid;
                    if ((c.ClosestPoint(s) - s).magnitude <= radius) hi = mid; else lo = mid;
                }
                Vector3 centre = origin + dir * hi, p = c.ClosestPoint(centre);
                Vector3 n = (centre - p).normalized;
                res.Add(new RaycastHit { m_Collider = c, distance = hi, point = p, normal = n == Vector3.zero ? -dir : n });
            }
            return res.ToArray();
        }

        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) =>
            SphereCastAll(origin, radius, direction, maxDistance, -5, QueryTriggerInteraction.UseGlobal);

        // The fixed step: gravity, then move and turn each active non-kinematic body. New world poses are
        // worked out first and written parents-first, so a body under a moving body keeps its own motion.
        internal static void Step(float dt)
        {
            Rigidbody.All.RemoveAll(r => !r);
            var moves = new List<(int depth, Rigidbody rb, Vector3 pos, Quaternion rot)>();
            foreach (var rb in Rigidbody.All)
            {
                if (rb.isKinematic || rb.gameObject == null || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                Vector3 w = rb.angularVelocity;
                if (w.magnitude > rb.maxAngularVelocity) rb.angularVelocity = w = w.normalized * rb.maxAngularVelocity;
                Quaternion rot = rb.rotation;
                if (w.sqrMagnitude > 0f) rot = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rot;
                int depth = 0;
                for (var t = rb.transform.ParentT; t != null; t = t.ParentT) depth++;
                moves.Add((depth, rb, rb.position + rb.velocity * dt, rot));
            }
            moves.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var m in moves) m.rb.transform.SetPositionAndRotation(m.pos, m.rot);
        }
    }
}
