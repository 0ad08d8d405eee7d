// Stand-in for the engine's physics: colliders with their world shape, rigidbodies that Physics.Simulate
// moves, joints that keep their settings, layers, and queries over the colliders that exist (each tested
// by its world-space box; a sphere cast is a ray against the box grown by the radius).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete = 0, ContinuousSpeculative = 3 }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World-space axis-aligned box around the shape.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>The shape as a box in local space; a plain collider is a unit cube.</summary>
        internal virtual void LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.one; }

        internal virtual Bounds WorldBounds()
        {
            LocalBox(out Vector3 c, out Vector3 s);
            Vector3 h = s * 0.5f;
            Bounds b = new(transform.TransformPoint(c - h), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }

        /// <summary>The point of the shape nearest to p; p itself when it lies inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 p)
        {
            LocalBox(out Vector3 c, out Vector3 s);
            Vector3 l = transform.InverseTransformPoint(p), lo = c - s * 0.5f, hi = c + s * 0.5f;
            Vector3 k = new(Mathf.Clamp(l.x, lo.x, hi.x), Mathf.Clamp(l.y, lo.y, hi.y), Mathf.Clamp(l.z, lo.z, hi.z));
            return k.Equals(l) ? p : transform.TransformPoint(k);
        }

        internal static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        internal static Vector3 Toward(Vector3 from, Vector3 p, float r)
        {
            Vector3 d = p - from;
            return d.sqrMagnitude <= r * r ? p : from + d.normalized * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Abs(size); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        /// <summary>World radius: the largest axis of the scale stretches the sphere, as in the engine.</summary>
        private float WorldRadius()
        {
            Vector3 s = Abs(transform.lossyScale);
            return Mathf.Abs(radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }

        internal override Bounds WorldBounds() => new(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius()));
        public override Vector3 ClosestPoint(Vector3 p) => Toward(transform.TransformPoint(center), p, WorldRadius());
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>The capsule in world space: the segment between its cap centres and the radius
        /// (scaled by the larger of the two cross axes, the height by the capsule's own axis).</summary>
        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = Abs(transform.lossyScale);
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            r = Mathf.Abs(radius) * across;
            float half = Mathf.Max(0f, Mathf.Abs(height) * 0.5f * along - r);
            Vector3 axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = transform.TransformPoint(center);
            a = c - axis * half;
            b = c + axis * half;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Bounds box = new(a, Vector3.zero);
            box.Encapsulate(b);
            box.Expand(2f * r);
            return box;
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Toward(a + ab * t, p, r);
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 _com;
        private bool _customCom;

        private Vector3 _position, _seen;
        private bool _placed;

        /// <summary>The body's own position, as in the engine: writing it moves the transform too, while a
        /// move of the transform reaches the body at the next physics step, so moving both moves once.</summary>
        public Vector3 position
        {
            get => _placed ? _position : transform.position;
            set { _placed = true; _position = value; transform.position = _seen = value; }
        }

        /// <summary>The step's first act: a transform moved since the body last saw it carries the body along.</summary>
        internal void SyncTransform()
        {
            if (_placed && transform.position != _seen) position = transform.position;
        }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        /// <summary>Radians per second about the vector's axis.</summary>
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>Local to the body's position and rotation. Until one is set it is worked out from
        /// the solid colliders attached to the body, weighted by the volume of their boxes.</summary>
        public Vector3 centerOfMass
        {
            get => _customCom ? _com : ColliderCentre();
            set { _com = value; _customCom = true; }
        }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
        public void ResetCenterOfMass() => _customCom = false;

        private Vector3 ColliderCentre()
        {
            Vector3 sum = Vector3.zero;
            float weight = 0f;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                float w = Mathf.Max(1e-6f, b.size.x * b.size.y * b.size.z);
                sum += b.center * w;
                weight += w;
            }
            return weight > 0f ? Quaternion.Inverse(rotation) * (sum / weight - position) : Vector3.zero;
        }

        /// <summary>No inertia tensor is kept (torque is divided by the mass), so there is nothing to reset.</summary>
        public void ResetInertiaTensor() { }
        /// <summary>Bodies here never fall asleep: Physics.Simulate moves every one each step.</summary>
        public void WakeUp() { }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) linearVelocity += Change(force, mode);
        }
        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(rotation * force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        /// <summary>Velocity change: a force acts over one fixed step, an impulse at once, both through the mass.</summary>
        private Vector3 Change(Vector3 v, ForceMode mode)
        {
            float m = Mathf.Max(1e-7f, mass);
            return mode switch
            {
                ForceMode.Force => v * (Time.fixedDeltaTime / m),
                ForceMode.Impulse => v / m,
                _ => v,
            };
        }
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>What OnCollisionEnter/Stay receive; a host that detects a contact builds one.</summary>
    public class Collision
    {
        public Collision(Collider collider, Vector3 relativeVelocity)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
        }

        public Collider collider { get; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; }
    }

    public struct LayerMask
    {
        /// <summary>The layers src names; the rest of the 32 are unnamed.</summary>
        private static readonly Dictionary<string, int> Layers = new()
        {
            ["Default"] = 0, ["PlayerOnlyCollision"] = 8, ["NavmeshOnly"] = 9, ["RoomVolume"] = 10,
        };
        private int _mask;

        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int mask) => new() { _mask = mask };

        public static int NameToLayer(string name) => name != null && Layers.TryGetValue(name, out int l) ? l : -1;
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>Every layer but 2 ("Ignore Raycast").</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        /// <summary>Collider pairs that are not to collide with each other (both orders).</summary>
        private static readonly HashSet<(Collider, Collider)> Ignored = new();

        /// <summary>One fixed step: moved transforms reach their bodies, then gravity into velocity, then
        /// velocity into position and rotation, for every non-kinematic body on an active object. Contacts are with static solid colliders
        /// (ones without a rigidbody) that the body's own colliders are not told to ignore: a wall
        /// stops the sideways move at its face, and a body moving down stops on top of ground that its
        /// own lowest point passes, or is up to 1 m inside of (the push out of a contact).</summary>
        public static void Simulate(float step)
        {
            Rigidbody[] bodies = Object.FindObjectsOfType<Rigidbody>();
            foreach (Rigidbody rb in bodies) rb.SyncTransform();
            foreach (Rigidbody rb in bodies)
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * step;
                Collider[] own = rb.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
                float drop = Mathf.Max(0f, -rb.linearVelocity.y * step);
                Vector3 move = rb.linearVelocity * step, flat = new(move.x, 0f, move.z);
                if (own.Length > 0 && flat.sqrMagnitude > 1e-10f && WallAhead(own, flat, out RaycastHit wall))
                {
                    // Up to the wall, then the rest slides along it unless that meets a wall too.
                    Vector3 rest = flat - flat.normalized * Mathf.Max(0f, wall.distance - 0.01f);
                    Vector3 slide = rest - wall.normal * Vector3.Dot(rest, wall.normal);
                    move -= rest;
                    if (slide.sqrMagnitude > 1e-10f && !WallAhead(own, slide, out _)) move += slide;
                    rb.linearVelocity -= wall.normal * Vector3.Dot(rb.linearVelocity, wall.normal);
                }
                rb.position += move;
                Vector3 w = rb.angularVelocity;
                float speed = w.magnitude;
                if (speed > 1e-6f) rb.rotation = Quaternion.AngleAxis(speed * step * Mathf.Rad2Deg, w / speed) * rb.rotation;
                if (drop <= 0f) continue;
                Vector3 low = rb.position;
                if (own.Length > 0) low.y = own.Min(c => c.bounds.min.y);
                foreach (RaycastHit hit in RaycastAll(low + Vector3.up * (drop + 1f), Vector3.down, drop + 1f, DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    if (Solid(own, hit.collider) && hit.point.y > low.y)
                    {
                        rb.position += Vector3.up * (hit.point.y - low.y);
                        rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
                        break;
                    }
            }
        }

        /// <summary>A static collider that none of the body's own colliders ignores.</summary>
        private static bool Solid(Collider[] own, Collider c) => c.attachedRigidbody == null && !own.Any(o => Ignored.Contains((o, c)));

        /// <summary>The nearest wall (a face that is not ground) that the body's box, swept as a sphere as
        /// wide as its narrower side, meets along the sideways move.</summary>
        private static bool WallAhead(Collider[] own, Vector3 flat, out RaycastHit wall)
        {
            Bounds b = own[0].bounds;
            foreach (Collider c in own) b.Encapsulate(c.bounds);
            foreach (RaycastHit hit in Cast(b.center, Mathf.Min(b.extents.x, b.extents.z), flat, flat.magnitude, DefaultRaycastLayers, QueryTriggerInteraction.Ignore, false))
                if (Mathf.Abs(hit.normal.y) < 0.5f && Solid(own, hit.collider)) { wall = hit; return true; }
            wall = default;
            return false;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a is null || b is null) return;
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));

        /// <summary>Enabled colliders on active objects, in the mask; triggers unless told to ignore them
        /// (UseGlobal hits them, the engine's default).</summary>
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        /// <summary>Like the engine, a single sphere cast skips colliders the sphere starts in.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>Colliders the sphere starts in are hits at distance 0, point zero, normal against the sweep.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>Colliders whose shape comes within the radius of the position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>Colliders whose world box overlaps the turned box (separating-axis test).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => BoxOverlaps(center, Collider.Abs(halfExtents), orientation, c.bounds)).ToArray();

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>Hits sorted by distance. A ray (radius 0) misses boxes it starts inside, as in the engine.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool startOverlaps)
        {
            List<RaycastHit> hits = new();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in Candidates(mask, q))
            {
                Bounds b = c.bounds;
                b.Expand(2f * radius);
                if (b.Contains(origin))
                {
                    if (startOverlaps) hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                    continue;
                }
                if (!Slab(origin, dir, b, out float t, out Vector3 n) || t > maxDistance) continue;
                hits.Add(new RaycastHit(c, origin + dir * t - n * radius, n, t));
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        /// <summary>Ray against a box from outside: the entry distance and the normal of the face entered.</summary>
        private static bool Slab(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 lo = b.min, hi = b.max, n = Vector3.zero;
            t = 0f;
            normal = Vector3.zero;
            if (!Axis(o.x, d.x, lo.x, hi.x, Vector3.right, ref near, ref far, ref n)
                || !Axis(o.y, d.y, lo.y, hi.y, Vector3.up, ref near, ref far, ref n)
                || !Axis(o.z, d.z, lo.z, hi.z, Vector3.forward, ref near, ref far, ref n)
                || near < 0f) return false;
            t = near;
            normal = n;
            return true;
        }

        private static bool Axis(float o, float d, float lo, float hi, Vector3 axis, ref float near, ref float far, ref Vector3 n)
        {
            if (Mathf.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; n = d > 0f ? -axis : axis; }
            if (t2 < far) far = t2;
            return near <= far;
        }

        /// <summary>Separating-axis test of a turned box against an axis-aligned one.</summary>
        private static bool BoxOverlaps(Vector3 center, Vector3 half, Quaternion rot, Bounds b)
        {
            Vector3[] a = { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            Vector3[] e = { Vector3.right, Vector3.up, Vector3.forward };
            Vector3 d = b.center - center, eb = b.extents;
            List<Vector3> axes = new(a.Concat(e));
            foreach (Vector3 ai in a)
                foreach (Vector3 ej in e)
                    axes.Add(Vector3.Cross(ai, ej));
            foreach (Vector3 l in axes)
            {
                if (l.sqrMagnitude < 1e-10f) continue;
                float ra = Mathf.Abs(Vector3.Dot(a[0], l)) * half.x + Mathf.Abs(Vector3.Dot(a[1], l)) * half.y + Mathf.Abs(Vector3.Dot(a[2], l)) * half.z;
                float rb = Mathf.Abs(l.x) * eb.x + Mathf.Abs(l.y) * eb.y + Mathf.Abs(l.z) * eb.z;
                if (Mathf.Abs(Vector3.Dot(d, l)) > ra + rb) return false;
            }
            return true;
        }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public bool enableProjection { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }
}
