// Stand-in for UnityEngine's physics: Rigidbody, box and sphere colliders, SpringJoint, and the
// Physics queries (ray, sphere cast, overlap) against the colliders of active objects. A plain
// engine, not PhysX: no gravity and no contacts; Simulate moves bodies by their velocity and lets
// a spring joint pull like a rope.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Always the transform's position in this stub. Unity derives the centre of mass from the
        /// attached colliders unless it is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 dv = mode switch
            {
                ForceMode.Impulse => force / mass,
                ForceMode.VelocityChange => force,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force * (Time.fixedDeltaTime / mass),
            };
            velocity += dv;
            // A spin from the lever arm, for a body about a metre across.
            var arm = at - worldCenterOfMass;
            // Unity turns torque into spin through the body's inertia tensor. This stub has none:
            // the spin is the lever arm crossed with dv, times a fixed 2.5.
            angularVelocity += Vector3.Cross(arm, dv) * 2.5f;
        }

        /// <summary>Pushes away from the blast, weakening linearly to nothing at the radius.</summary>
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwardsModifier, ForceMode mode = ForceMode.Force)
        {
            var from = at - Vector3.up * upwardsModifier;
            var d = worldCenterOfMass - from;
            float dist = d.magnitude;
            if (radius > 0 && dist > radius) return;
            float falloff = radius > 0 ? 1f - dist / radius : 1f;
            var dir = dist > 1e-4f ? d / dist : Vector3.up;
            AddForceAtPosition(dir * (force * falloff), worldCenterOfMass, mode);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Where a ray from o along unit d first meets the shape grown by r: distance, point, normal.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        { t = 0; normal = Vector3.up; return false; }

        internal virtual Vector3 ClosestPoint(Vector3 p) => bounds.center;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                var e = size * 0.5f;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            // In the box's own space; t stays in world metres since the map is linear.
            var lo = transform.InverseTransformPoint(o) - center;
            var ld = transform.InverseTransformVector(d);
            var s = transform.lossyScale;
            var e = size * 0.5f + new Vector3(r / Math.Max(1e-6f, Math.Abs(s.x)), r / Math.Max(1e-6f, Math.Abs(s.y)), r / Math.Max(1e-6f, Math.Abs(s.z)));
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 1; float sign = 1;
            float[] os = { lo.x, lo.y, lo.z }, ds = { ld.x, ld.y, ld.z }, es = { e.x, e.y, e.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < -es[i] || os[i] > es[i]) { t = 0; normal = Vector3.up; return false; }
                    continue;
                }
                float t1 = (-es[i] - os[i]) / ds[i], t2 = (es[i] - os[i]) / ds[i];
                float sg = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
            }
            t = tmin;
            var ln = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            normal = transform.TransformDirection(ln);
            return tmin <= tmax && tmax >= 0;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var e = size * 0.5f;
            var c = new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            return transform.TransformPoint(c + center);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * WorldRadius));

        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            var c = transform.TransformPoint(center);
            float rr = WorldRadius + r;
            var m = o - c;
            float b = Vector3.Dot(m, d), q = Vector3.Dot(m, m) - rr * rr;
            float disc = b * b - q;
            t = 0; normal = Vector3.up;
            if (disc < 0 || (q > 0 && b > 0)) return false;
            t = -b - (float)Math.Sqrt(disc);
            normal = (o + d * t - c).normalized;
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.TransformPoint(center);
            var d = p - c;
            return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool enableCollision { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public class SpringJoint : Joint
    {
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float tolerance { get; set; } = 0.025f;

        /// <summary>While stretched past maxDistance, pulls this body back toward the other anchor.</summary>
        internal void Pull(Rigidbody body, float dt)
        {
            var a = transform.TransformPoint(anchor);
            var b = connectedBody != null ? connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;
            var d = b - a;
            float dist = d.magnitude, stretch = dist - maxDistance;
            // minDistance, enableCollision, breakForce and breakTorque are never read here. So
            // unlike Unity's SpringJoint, nothing pushes the bodies apart below minDistance and
            // the joint never breaks. Only this body is pulled, and connectedBody gets no pull
            // back.
            if (stretch <= tolerance || dist < 1e-6f) return;
            var dir = d / dist;
            float outward = -Vector3.Dot(body.velocity, dir);
            float dv = (spring * stretch + damper * Math.Max(0f, outward)) / body.mass * dt;
            // A spring never pulls further than the stretch in one step.
            dv = Math.Min(dv, stretch / dt + Math.Max(0f, outward));
            body.velocity += dir * dv;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live() =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<Collider>().ToList();

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity) =>
            SphereCastAll(origin, 0f, direction, maxDistance);

        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live())
            {
                if (!c.Cast(origin, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                if (t < 0)
                {
                    // A ray that starts inside a shape does not see it; a sphere cast reports it at zero.
                    if (radius <= 0) continue;
                    // For a collider already overlapped at the start, Unity's SphereCastAll
                    // reports Vector3.zero as the point; this stub reports the origin.
                    hits.Add(new RaycastHit { collider = c, distance = 0, point = origin, normal = -d });
                    continue;
                }
                var at = origin + d * t;
                hits.Add(new RaycastHit { collider = c, distance = t, point = radius > 0 ? c.ClosestPoint(at) : at, normal = n });
            }
            return new Il2CppStructArray<RaycastHit>(hits.ToArray());
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius) =>
            new Il2CppReferenceArray<Collider>(Live().Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray());

        /// <summary>One physics step: rope joints pull, then every free body moves and turns by its velocity.</summary>
        public static void Simulate(float dt)
        {
            var bodies = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<Rigidbody>()
                .Where(b => !b.isKinematic).ToList();
            foreach (var b in bodies)
                foreach (var j in b.gameObject.Components.OfType<SpringJoint>().ToList()) j.Pull(b, dt);
            foreach (var b in bodies)
            {
                b.transform.position += b.velocity * dt;
                var w = b.angularVelocity;
                if (w.sqrMagnitude > 1e-10f)
                    b.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * b.transform.rotation;
            }
        }
    }
}
