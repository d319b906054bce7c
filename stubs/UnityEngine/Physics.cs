// Stand-in for the Unity engine's physics, plainly: a Rigidbody integrates the forces, impulses and torques
// it is given at each physics step (no gravity of its own, no collisions, no joint solving); bodies held by
// fixed joints move as one; other joints keep what they are set to (a hinge holds its body on its anchor), but
// a configurable joint's soft linear limit pulls like a rope; raycasts test enabled colliders by their world shape.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Bodies, joints and colliders join static lists when added and leave them when killed.
    /// Rigidbody.Step first lets configurable joints pull. It then moves each group of
    /// fixed-jointed bodies as one, from their summed mass, momentum and forces. Last, it sets each
    /// hinged body on its anchor, after the body it hangs on. Raycasts walk the collider list, and
    /// Physics.Raycast keeps the nearest hit.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct LayerMask { public int value; }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> all = new List<Rigidbody>();
        public float mass = 1f;
        public Vector3 velocity, angularVelocity;
        /// <summary>
        /// This stays one on each axis unless it is set, unlike Unity, which works the tensor out
        /// from the body's colliders and mass.
        /// </summary>
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public bool useGravity = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6, solverVelocityIterations = 1;
        /// <summary>
        /// Step never reads this, unlike Unity, which caps a body's angular speed at it.
        /// </summary>
        public float maxAngularVelocity = 7f;
        Vector3 force, torque, spin;

        internal override void Added() { all.Add(this); }
        internal override void Kill() { all.Remove(this); base.Kill(); }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// The centre of mass here is always the body's position, unlike Unity, which places it
        /// from the colliders or a set centerOfMass.
        /// </summary>
        public Vector3 worldCenterOfMass { get { return position; } }
        public Vector3 GetPointVelocity(Vector3 point) { return velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass); }

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: force += f * mass; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                default: velocity += f; break;
            }
        }
        public void AddForceAtPosition(Vector3 f, Vector3 point, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(point - worldCenterOfMass, f), mode);
        }
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: torque += t; break;
                case ForceMode.Acceleration: spin += t; break;
                case ForceMode.Impulse: angularVelocity += InverseInertia(t); break;
                default: angularVelocity += t; break;
            }
        }
        Vector3 InverseInertia(Vector3 t)
        {
            Quaternion frame = rotation * inertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(frame) * t;
            return frame * new Vector3(local.x / inertiaTensor.x, local.y / inertiaTensor.y, local.z / inertiaTensor.z);
        }

        // Bodies held together by fixed joints move as one rigid body; each other body moves on its own.
        internal static void Step(float dt)
        {
            foreach (ConfigurableJoint j in ConfigurableJoint.all.ToArray()) if (j) j.Pull();
            Dictionary<Rigidbody, Rigidbody> root = new Dictionary<Rigidbody, Rigidbody>();
            Func<Rigidbody, Rigidbody> find = null;
            find = b => { Rigidbody r; return root.TryGetValue(b, out r) && r != b ? (root[b] = find(r)) : b; };
            foreach (Rigidbody rb in all) root[rb] = rb;
            foreach (FixedJoint j in FixedJoint.all)
            {
                Rigidbody own = j.GetComponent<Rigidbody>();
                if (own != null && j.connectedBody != null && root.ContainsKey(j.connectedBody)) root[find(own)] = find(j.connectedBody);
            }
            foreach (var group in all.Where(rb => rb && rb.gameObject.activeInHierarchy).GroupBy(find))
            {
                List<Rigidbody> g = group.OrderBy(rb => Depth(rb.transform)).ToList();
                float m = g.Sum(rb => rb.mass);
                Vector3 c = Vector3.zero, v = Vector3.zero, w = Vector3.zero, f = Vector3.zero, t = Vector3.zero, a = Vector3.zero;
                foreach (Rigidbody rb in g) { c += rb.worldCenterOfMass * rb.mass; v += rb.velocity * rb.mass; w += rb.angularVelocity * rb.mass; a += rb.spin * rb.mass; }
                c /= m; v /= m; w /= m; a /= m;
                float inertia = 0f;
                foreach (Rigidbody rb in g)
                {
                    Vector3 r = rb.worldCenterOfMass - c;
                    f += rb.force;
                    t += rb.torque + Vector3.Cross(r, rb.force);
                    inertia += rb.mass * (r.sqrMagnitude + 1f);
                }
                v += f / m * dt;
                w += (g.Count == 1 ? g[0].InverseInertia(t) : t / inertia) * dt + a * dt;
                float turn = w.magnitude * dt * Mathf.Rad2Deg;
                Quaternion q = turn > 0f ? Quaternion.AngleAxis(turn, w.normalized) : Quaternion.identity;
                Vector3 c2 = c + v * dt;
                List<Vector3> pos = g.Select(rb => rb.position).ToList();
                List<Quaternion> rot = g.Select(rb => rb.rotation).ToList();
                for (int i = 0; i < g.Count; i++)
                {
                    Rigidbody rb = g[i];
                    rb.position = c2 + q * (pos[i] - c);
                    rb.rotation = q * rot[i];
                    rb.velocity = v + Vector3.Cross(w, rb.worldCenterOfMass - c2);
                    rb.angularVelocity = w;
                    rb.force = rb.torque = rb.spin = Vector3.zero;
                }
            }
            HashSet<Rigidbody> held = new HashSet<Rigidbody>();
            foreach (Rigidbody rb in all.ToArray()) Hold(rb, dt, held);
        }

        // A body on a hinge is held after the step, the body it hangs on first.
        static void Hold(Rigidbody rb, float dt, HashSet<Rigidbody> held)
        {
            HingeJoint h = rb ? rb.GetComponent<HingeJoint>() : null;
            if (!held.Add(rb) || h == null || h.connectedBody == null) return;
            Hold(h.connectedBody, dt, held);
            h.Hold(rb, dt);
        }
        static int Depth(Transform t) { int d = 0; for (; t.parent != null; t = t.parent) d++; return d; }
    }

    public struct JointLimits { public float min, max, bounciness; }
    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct JointMotor { public float force, targetVelocity; public bool freeSpin; }
    public struct SoftJointLimit { public float limit, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public class Joint : Component
    {
        Rigidbody connected;
        Quaternion rest = Quaternion.identity;
        public Vector3 anchor, connectedAnchor;
        public Vector3 axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true, enableCollision;
        /// <summary>
        /// Neither break value is ever checked, so a joint never breaks, unlike Unity, which
        /// removes a joint whose force or torque goes past them.
        /// </summary>
        public float breakForce = float.PositiveInfinity, breakTorque = float.PositiveInfinity, connectedMassScale = 1f;
        // The relative rotation when the bodies are joined is the joint's zero.
        public Rigidbody connectedBody
        {
            get { return connected; }
            set { connected = value; rest = Relative(); }
        }
        internal Quaternion Relative()
        {
            return connected != null ? Quaternion.Inverse(connected.rotation) * transform.rotation : transform.rotation;
        }
        internal Quaternion Rest { get { return rest; } }
        /// <summary>
        /// This is zero for every joint but ConfigurableJoint, unlike Unity, which reports the
        /// force the joint applies.
        /// </summary>
        public virtual Vector3 currentForce { get { return Vector3.zero; } }
    }

    public class FixedJoint : Joint
    {
        internal static readonly List<FixedJoint> all = new List<FixedJoint>();
        internal override void Added() { all.Add(this); }
        internal override void Kill() { all.Remove(this); base.Kill(); }
    }

    // Held plainly rather than solved: the body stays on its anchor and turns about the axis only, to the
    // spring's target or by the motor's target velocity, within the limits.
    public class HingeJoint : Joint
    {
        public JointLimits limits;
        public JointSpring spring;
        public JointMotor motor;
        public bool useLimits, useSpring, useMotor;
        internal void Hold(Rigidbody own, float dt)
        {
            Rigidbody c = connectedBody;
            // The angle is set outright, and limits.bounciness, motor.force and motor.freeSpin are
            // never read, unlike Unity, where the motor's force bounds how it drives the hinge.
            float a = useSpring ? spring.targetPosition : angle + (useMotor ? motor.targetVelocity * dt : 0f);
            if (useLimits) a = Mathf.Clamp(a, limits.min, limits.max);
            own.rotation = c.rotation * Rest * Quaternion.AngleAxis(a, axis);
            own.position += c.transform.TransformPoint(connectedAnchor) - transform.TransformPoint(anchor);
            own.velocity = c.GetPointVelocity(own.position);
            own.angularVelocity = c.angularVelocity;
        }
        // The turn about the axis since the bodies were joined, in degrees.
        public float angle
        {
            get
            {
                float a; Vector3 ax;
                (Quaternion.Inverse(Rest) * Relative()).ToAngleAxis(out a, out ax);
                if (a > 180f) a -= 360f;
                return Vector3.Dot(ax, axis) < 0f ? -a : a;
            }
        }
        public float velocity
        {
            get
            {
                Rigidbody own = GetComponent<Rigidbody>();
                Vector3 w = (own != null ? own.angularVelocity : Vector3.zero) - (connectedBody != null ? connectedBody.angularVelocity : Vector3.zero);
                return Vector3.Dot(w, transform.TransformDirection(axis).normalized) * Mathf.Rad2Deg;
            }
        }
    }

    public class ConfigurableJoint : Joint
    {
        internal static readonly List<ConfigurableJoint> all = new List<ConfigurableJoint>();
        internal override void Added() { all.Add(this); }
        internal override void Kill() { all.Remove(this); base.Kill(); }
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
        // The limit spring's pull, with its damper, where the anchors are further apart than the limit; worked
        // for the step ahead on the two bodies' masses, shared by the joints between them, so that stiff springs
        // stay steady.
        public override Vector3 currentForce
        {
            get
            {
                Rigidbody own = GetComponent<Rigidbody>();
                if (connectedBody == null || xMotion != ConfigurableJointMotion.Limited) return Vector3.zero;
                Vector3 a = transform.TransformPoint(anchor), b = connectedBody.transform.TransformPoint(connectedAnchor), gap = b - a;
                float excess = gap.magnitude - linearLimit.limit;
                if (excess <= 0f) return Vector3.zero;
                float rate = Vector3.Dot(connectedBody.GetPointVelocity(b) - (own != null ? own.GetPointVelocity(a) : Vector3.zero), gap.normalized);
                float k = linearLimitSpring.spring, c = linearLimitSpring.damper, dt = Time.fixedDeltaTime;
                float m = (own != null ? own.mass * connectedBody.mass / (own.mass + connectedBody.mass) : connectedBody.mass)
                          / all.Count(j => j && j.gameObject == gameObject && j.connectedBody == connectedBody);
                return gap.normalized * Mathf.Max(0f, (k * excess + (c + k * dt) * rate) / (1f + (c * dt + k * dt * dt) / m));
            }
        }
        // The soft limit acts like a rope: its pull draws the two bodies together at the anchors.
        internal void Pull()
        {
            Vector3 f = currentForce;
            if (f == Vector3.zero) return;
            Rigidbody own = GetComponent<Rigidbody>();
            if (own != null) own.AddForceAtPosition(f, transform.TransformPoint(anchor));
            connectedBody.AddForceAtPosition(-f, connectedBody.transform.TransformPoint(connectedAnchor));
        }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        public PhysicMaterial material, sharedMaterial;
        internal override void Added() { all.Add(this); }
        internal override void Kill() { all.Remove(this); base.Kill(); }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            float d; Vector3 n;
            if (!enabled || !gameObject.activeInHierarchy || !Hit(ray.origin, ray.direction, out d, out n) || d > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this };
            return true;
        }
        // The nearest point on or in the shape.
        public abstract Vector3 ClosestPoint(Vector3 point);
        internal abstract bool Hit(Vector3 o, Vector3 dir, out float distance, out Vector3 normal);

        // The box test in the collider's own space, shared by boxes and mesh bounds.
        internal bool BoxHit(Vector3 centre, Vector3 size, Vector3 o, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 lo = transform.InverseTransformPoint(o) - centre, ld = transform.InverseTransformDirection(dir);
            Vector3 s = transform.lossyScale;
            ld = new Vector3(ld.x / s.x, ld.y / s.y, ld.z / s.z);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float h = Mathf.Abs(At(size, i)) / 2f, oi = At(lo, i), di = At(ld, i);
                if (Mathf.Abs(di) < 1e-12f) { if (oi < -h || oi > h) { distance = 0; normal = Vector3.zero; return false; } continue; }
                float a = (-h - oi) / di, b = (h - oi) / di;
                if (a > b) { float t = a; a = b; b = t; }
                if (a > near) { near = a; axis = i; }
                far = Mathf.Min(far, b);
            }
            distance = near;
            Vector3 ln = Axis(axis) * (At(ld, axis) > 0f ? -1f : 1f);
            normal = transform.TransformDirection(ln).normalized;
            return near <= far && near >= 0f;
        }
        internal Vector3 BoxClosest(Vector3 centre, Vector3 size, Vector3 point)
        {
            Vector3 l = transform.InverseTransformPoint(point) - centre;
            Vector3 h = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) / 2f;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(l + centre);
        }
        internal static float At(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }
        internal static Vector3 Axis(int i) { return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward; }
        internal float MaxScale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        // Ray against a sphere, worked in double so that a planet-sized sphere stays exact near its surface.
        internal static bool SphereHit(Vector3 centre, double radius, Vector3 o, Vector3 dir, out float distance, out Vector3 normal)
        {
            double ox = (double)o.x - centre.x, oy = (double)o.y - centre.y, oz = (double)o.z - centre.z;
            double b = ox * dir.x + oy * dir.y + oz * dir.z, c = ox * ox + oy * oy + oz * oz - radius * radius;
            double disc = b * b - c;
            distance = 0f; normal = Vector3.zero;
            if (disc < 0) return false;
            double t = -b - Math.Sqrt(disc);
            // From inside the sphere this takes the far crossing, so the ray hits from within,
            // unlike Unity, whose raycasts miss a collider that holds their origin.
            if (t < 0) t = -b + Math.Sqrt(disc);
            if (t < 0) return false;
            distance = (float)t;
            normal = new Vector3((float)(ox + dir.x * t), (float)(oy + dir.y * t), (float)(oz + dir.z * t)).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Hit(Vector3 o, Vector3 dir, out float distance, out Vector3 normal) { return BoxHit(center, size, o, dir, out distance, out normal); }
        public override Vector3 ClosestPoint(Vector3 point) { return BoxClosest(center, size, point); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override bool Hit(Vector3 o, Vector3 dir, out float distance, out Vector3 normal)
        {
            return SphereHit(transform.TransformPoint(center), (double)radius * MaxScale, o, dir, out distance, out normal);
        }
        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 c = transform.TransformPoint(center), d = point - c;
            float r = radius * MaxScale;
            return d.magnitude <= r ? point : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 axis = Axis(direction);
            r = radius * MaxScale;
            float half = Mathf.Max(0f, height * Mathf.Abs(At(transform.lossyScale, direction)) / 2f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        internal override bool Hit(Vector3 o, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 a, b; float r;
            Segment(out a, out b, out r);
            distance = float.PositiveInfinity; normal = Vector3.zero;
            float d; Vector3 n;
            if (SphereHit(a, r, o, dir, out d, out n) && d < distance) { distance = d; normal = n; }
            if (SphereHit(b, r, o, dir, out d, out n) && d < distance) { distance = d; normal = n; }
            // The side: the ray against the cylinder about the segment.
            Vector3 w = b - a; float len = w.magnitude;
            if (len > 0f)
            {
                w /= len;
                Vector3 oc = o - a, dp = dir - w * Vector3.Dot(dir, w), op = oc - w * Vector3.Dot(oc, w);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(dp, op), qc = op.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / qa;
                    float along = Vector3.Dot(oc + dir * t, w);
                    if (t >= 0f && along >= 0f && along <= len && t < distance)
                    {
                        distance = t;
                        normal = (op + dp * t).normalized;
                    }
                }
            }
            return !float.IsInfinity(distance);
        }
        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 a, b; float r;
            Segment(out a, out b, out r);
            Vector3 w = b - a;
            float f = w.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, w) / w.sqrMagnitude) : 0f;
            Vector3 c = a + w * f, d = point - c;
            return d.magnitude <= r ? point : c + d.normalized * r;
        }
    }

    // A mesh collider is tested by its mesh's bounds.
    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
        Bounds Box { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); } }
        internal override bool Hit(Vector3 o, Vector3 dir, out float distance, out Vector3 normal) { return BoxHit(Box.center, Box.size, o, dir, out distance, out normal); }
        public override Vector3 ClosestPoint(Vector3 point) { return BoxClosest(Box.center, Box.size, point); }
    }

    public static class Physics
    {
        static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask)
        {
            foreach (Collider c in Collider.all.ToArray())
            {
                RaycastHit hit;
                if (!c || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Raycast(ray, out hit, maxDistance)) yield return hit;
            }
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = Hits(new Ray(origin, direction), maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider != null;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            // The triggers argument is ignored.
            return Hits(ray, maxDistance, layerMask).ToArray();
        }
        /// <summary>
        /// This does nothing, unlike Unity, which stops the two colliders from colliding with each
        /// other.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }
    }
}
