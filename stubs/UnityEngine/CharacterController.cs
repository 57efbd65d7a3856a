// Stand-in for the Unity engine's character controller (UnityEngine.CharacterController,
// ControllerColliderHit, CollisionFlags): an upright capsule that Move slides along the other colliders,
// lifts over steps up to stepOffset and keeps a skinWidth gap from them; grounded on what lies below.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class ControllerColliderHit
    {
        internal ControllerColliderHit(CharacterController controller, RaycastHit hit, Vector3 moveDirection, float moveLength)
        {
            this.controller = controller;
            collider = hit.collider;
            point = hit.point;
            normal = hit.normal;
            this.moveDirection = moveDirection;
            this.moveLength = moveLength;
        }

        public CharacterController controller { get; }
        public Collider collider { get; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Vector3 moveDirection { get; }
        public float moveLength { get; }
    }

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public CollisionFlags collisionFlags { get; private set; }
        public bool isGrounded => (collisionFlags & CollisionFlags.Below) != 0;
        /// <summary>The displacement of the last Move over the frame's time.</summary>
        public Vector3 velocity { get; private set; }

        // The capsule during a Move: segment ends relative to the position, radius, and what lies near.
        [NonSerialized] private Vector3 _a, _b;
        [NonSerialized] private float _r, _skin;
        [NonSerialized] private readonly List<(Collider c, Matrix4x4 m)> _near = new List<(Collider, Matrix4x4)>();
        [NonSerialized] private readonly List<ControllerColliderHit> _hits = new List<ControllerColliderHit>();

        private Geo.Caps Body(Matrix4x4 m) => Geo.Capsule(m, center, radius, height, 1);
        internal override Bounds WorldBounds(Matrix4x4 m) => Body(m).Bounds;
        internal override Vector3 Closest(Vector3 p, Matrix4x4 m) => Body(m).Closest(p);
        internal override bool Cast(Matrix4x4 m, Vector3 o, Vector3 d, float r, ref float best, ref Vector3 n) => Body(m).Cast(o, d, r, ref best, ref n);

        /// <summary>Moves up, then sideways (sliding, stepping up), then down; reports what it touched.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Usable) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position;
            Geo.Caps body = Body(t.localToWorldMatrix);
            _a = body.A - start;
            _b = body.B - start;
            _r = body.R;
            _skin = Mathf.Max(1E-4f, skinWidth);
            Gather(body, motion);
            _hits.Clear();

            var flags = CollisionFlags.None;
            float cosLimit = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            Vector3 pos = start;
            RaycastHit h;
            if (motion.y > 0f && Slide(ref pos, new Vector3(0f, motion.y, 0f), false, out h)) flags |= CollisionFlags.Above;

            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            if (side.sqrMagnitude > 1E-12f)
            {
                Vector3 before = pos;
                bool wall = Slide(ref pos, side, true, out h) && h.normal.y < cosLimit;
                if (wall && stepOffset > 0f && isGrounded)
                {
                    // Again from up to stepOffset higher, then back down onto the step; kept when it got
                    // further and stands on ground that is walkable.
                    Vector3 p = before;
                    Slide(ref p, new Vector3(0f, stepOffset, 0f), false, out h);
                    float raised = p.y - before.y;
                    if (raised > 1E-4f)
                    {
                        bool stepWall = Slide(ref p, side, true, out h) && h.normal.y < cosLimit;
                        bool landed = Slide(ref p, new Vector3(0f, -raised, 0f), false, out h);
                        Vector3 dir = side.normalized;
                        if (Vector3.Dot(p - before, dir) > Vector3.Dot(pos - before, dir) + 1E-4f && (!landed || Walkable(h, cosLimit)))
                        {
                            pos = p;
                            wall = stepWall;
                        }
                    }
                }
                if (wall) flags |= CollisionFlags.Sides;
            }

            if (motion.y < 0f && Slide(ref pos, new Vector3(0f, motion.y, 0f), false, out h) && h.normal.y > 0f) flags |= CollisionFlags.Below;
            if (motion.y <= 0f && (flags & CollisionFlags.Below) == 0 && SweepBody(pos, Vector3.down, _skin * 2f + 0.01f, out h) && h.normal.y > 0f)
                flags |= CollisionFlags.Below;

            t.position = pos;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            collisionFlags = flags;
            foreach (var hit in _hits.ToArray()) StandIn.Frame.Send(gameObject, "OnControllerColliderHit", hit);
            return flags;
        }

        /// <summary>The usable, solid colliders near the move, other than the controller's own object and children.</summary>
        private void Gather(Geo.Caps body, Vector3 motion)
        {
            var reach = new Bounds(body.A, Vector3.zero);
            reach.Encapsulate(body.B);
            reach.Encapsulate(body.A + motion);
            reach.Encapsulate(body.B + motion);
            reach.extents += Vector3.one * (_r + _skin + Mathf.Max(0f, stepOffset) + 0.1f);
            _near.Clear();
            Transform own = transform;
            foreach (Collider c in All)
            {
                if (!c.Usable || c.isTrigger || c.transform.IsChildOf(own)) continue;
                Matrix4x4 m = c.transform.localToWorldMatrix;
                if (c.WorldBounds(m).Intersects(reach)) _near.Add((c, m));
            }
        }

        /// <summary>Moves along motion until something stops it, keeping skinWidth from it. Sideways, a walkable
        /// slope is climbed and anything steeper is slid along as an upright wall; up and down, it stops on
        /// ceilings and walkable ground and slides down steeper slopes. last is the last contact.</summary>
        private bool Slide(ref Vector3 pos, Vector3 motion, bool sideways, out RaycastHit last)
        {
            last = default(RaycastHit);
            bool touched = false;
            float cosLimit = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            Vector3 first = motion;
            for (int i = 0; i < 4; i++)
            {
                float len = motion.magnitude;
                if (len < 1E-6f) break;
                Vector3 dir = motion / len;
                RaycastHit h;
                if (!SweepBody(pos, dir, len + _skin, out h)) { pos += motion; break; }
                float go = Mathf.Min(len, h.distance - _skin);   // backs off when nearer than the skin
                pos += dir * go;
                touched = true;
                last = h;
                Record(h, dir, len);
                Vector3 rest = dir * (len - Mathf.Max(0f, go)), n = h.normal, wall = n;
                if (sideways && wall.y < cosLimit) { wall.y = 0f; wall = wall.normalized; }
                else if (!sideways && (n.y >= cosLimit || n.y <= 0f)) break;
                if (wall == Vector3.zero) break;
                motion = rest - wall * Vector3.Dot(rest, wall);
                if (Vector3.Dot(motion, first) <= 0f) break;
            }
            return touched;
        }

        /// <summary>Ground under a contact is walkable when its slope is within slopeLimit; on a step's edge the
        /// surface just behind the edge decides.</summary>
        private static bool Walkable(RaycastHit h, float cosLimit)
        {
            if (h.normal.y >= cosLimit) return true;
            Vector3 inward = -h.normal;
            inward.y = 0f;
            Vector3 o = h.point + inward.normalized * 0.02f + Vector3.up * 0.05f;
            RaycastHit g;
            return Physics.Sweep(h.collider, h.collider.transform.localToWorldMatrix, o, Vector3.down, 0f, 0.1f, out g) && g.normal.y >= cosLimit;
        }

        /// <summary>The capsule swept as a row of spheres along its axis (at most half a radius apart);
        /// a shape it already touches stops it only when the move goes further into it.</summary>
        private bool SweepBody(Vector3 pos, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool any = false;
            Vector3 axis = _b - _a;
            int count = _r > 0f ? Mathf.Clamp(Mathf.CeilToInt(axis.magnitude / (_r * 0.5f)), 1, 24) : 1;
            for (int i = 0; i <= count; i++)
            {
                Vector3 o = pos + _a + axis * ((float)i / count);
                foreach (var (c, m) in _near)
                {
                    RaycastHit h;
                    if (!Physics.Sweep(c, m, o, dir, _r, dist, out h)) continue;
                    if (h.distance <= 0f)
                    {
                        Vector3 q = c.Closest(o, m), away = o - q;
                        if (away.sqrMagnitude < 1E-10f || Vector3.Dot(away, dir) >= 0f) continue;
                        h = new RaycastHit(c, q, away.normalized, 0f);
                    }
                    if (!any || h.distance < best.distance) { best = h; any = true; }
                }
            }
            return any;
        }

        private void Record(RaycastHit h, Vector3 dir, float len)
        {
            foreach (var e in _hits) if (e.collider == h.collider && Vector3.Dot(e.normal, h.normal) > 0.99f) return;
            _hits.Add(new ControllerColliderHit(this, h, dir, len));
        }
    }
}
