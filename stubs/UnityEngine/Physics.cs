// Stand-in for the Unity engine's physics queries and bodies (UnityEngine.Physics, RaycastHit, LayerMask,
// Rigidbody, Joint, Collision, ContactPoint and their enums): ray and sphere casts and overlap checks
// against the enabled colliders' real shapes. There is no solver: bodies carry position and velocity,
// and the game moves its units itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        /// <summary>The hit body's transform, else the collider's.</summary>
        public Transform transform
        {
            get { Rigidbody rb = rigidbody; return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null; }
        }
    }

    public struct LayerMask
    {
        private int m_Mask;

        /// <summary>The engine's built-in layers and the host game's named layers (its project settings):
        /// map geometry is on layer 9, where the mod also puts its arena and town.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "Map", "", "Obstacle", "Tower",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
        };

        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        /// <summary>Kept as a pair; there is no contact solver here for it to act on.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            int a = collider1.GetInstanceID(), b = collider2.GetInstanceID();
            var key = a < b ? (a, b) : (b, a);
            if (ignore) Ignored.Add(key); else Ignored.Remove(key);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, all, out _);
            return all.ToArray();
        }

        /// <summary>Colliders the sphere already touches at the origin are not detected, as in the engine.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        /// <summary>A collider the sphere already touches at the origin is reported at distance 0 with the
        /// point zero and the normal against the cast, as the engine reports it.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, all, out _);
            return all.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CheckCapsule(position, position, radius, layerMask, queryTriggerInteraction);

        /// <summary>The capsule touches a shape when its start sphere does, or when that sphere moved to the
        /// end would meet the shape on the way.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            radius = Mathf.Max(0f, radius);
            Vector3 d = end - start;
            float len = d.magnitude;
            d = len > 1E-6f ? d / len : Vector3.zero;
            var reach = new Bounds(start, Vector3.zero);
            reach.Encapsulate(end);
            reach.extents += Vector3.one * radius;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Matrix4x4 m = c.transform.localToWorldMatrix;
                if (!c.WorldBounds(m).Intersects(reach)) continue;
                if (c.Overlaps(m, start, radius)) return true;
                float t = len;
                Vector3 n = Vector3.zero;
                if (len > 1E-6f && c.Cast(m, start, d, radius, ref t, ref n)) return true;
            }
            return false;
        }

        /// <summary>Enabled colliders on active objects in the mask; triggers only when asked for.</summary>
        internal static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            var all = Collider.All;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (c.Usable && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide)) yield return c;
            }
        }

        private static bool Cast(Vector3 origin, Vector3 direction, float r, float max, int mask, QueryTriggerInteraction q, List<RaycastHit> all, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            bool any = false;
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f || !(max >= 0f)) return false;
            foreach (Collider c in Candidates(mask, q))
            {
                RaycastHit h;
                if (!Sweep(c, c.transform.localToWorldMatrix, origin, d, r, max, out h) || (all == null && h.distance <= 0f)) continue;
                all?.Add(h);
                if (!any || h.distance < nearest.distance) nearest = h;
                any = true;
            }
            return any;
        }

        /// <summary>A sphere of radius r (0 = a ray) from o along the unit d against one collider (matrix m):
        /// bounds first, then the overlap at the start, then the shape. A ray starting inside a shape misses it.</summary>
        internal static bool Sweep(Collider c, Matrix4x4 m, Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Bounds b = c.WorldBounds(m);
            b.extents += Vector3.one * (r + 1E-4f);
            float enter;
            if (!b.IntersectRay(new Ray(o, d), out enter) || enter > max) return false;
            if ((r > 0f || !(c is MeshCollider)) && c.Overlaps(m, o, r))
            {
                if (r <= 0f) return false;
                hit = new RaycastHit(c, Vector3.zero, -d, 0f);
                return true;
            }
            float t = max;
            Vector3 n = Vector3.zero;
            if (!c.Cast(m, o, d, r, ref t, ref n)) return false;
            hit = new RaycastHit(c, o + d * t - n * r, n, t);
            return true;
        }
    }

    /// <summary>A body's state for the game to read and write; nothing integrates it here.</summary>
    public class Rigidbody : Component
    {
        [NonSerialized] private bool _sleeping;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>In the body's local space; zero here (the engine derives it from the colliders).</summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>Changes the velocity as one physics step of the force would; no effect on a kinematic body.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = Mathf.Max(mass, 1E-7f);
            switch (mode)
            {
                case ForceMode.Force: velocity += force / m * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / m; break;
                default: velocity += force; break;
            }
            _sleeping = false;
        }
        /// <summary>The linear part only: without inertia tensors no torque is derived from the lever.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void WakeUp() { _sleeping = false; }
        public void Sleep() { _sleeping = true; }
        public bool IsSleeping() => _sleeping;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal Collider m_This, m_Other;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
        /// <summary>The reported contacts touch.</summary>
        public float separation => 0f;
    }

    /// <summary>What a script's OnCollisionEnter receives: the other collider and body and one contact.</summary>
    public class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        /// <summary>Stand-in only (the engine has no public constructor): lets the game stand-in report a hit.</summary>
        public Collision(Collider collider, Rigidbody rigidbody, Vector3 point, Vector3 normal, Vector3 relativeVelocity, Vector3 impulse, Collider thisCollider = null)
        {
            this.collider = collider;
            this.rigidbody = rigidbody;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = normal, m_This = thisCollider, m_Other = collider } };
        }

        public Collider collider { get; }
        public Rigidbody rigidbody { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
    }
}
