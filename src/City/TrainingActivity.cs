/*
 * Plays a training gladiator's drill in the yard on a loop and keeps count of its reps and the
 * ground it covers. Start adds the component to All, takes the FigureAnimator on the same object,
 * puts the figure at the yard points for its Kind and builds any props it needs. Update then moves
 * the clock on, drives the pose phase, position and props for that Kind, and adds the frame's
 * level movement to Distance. OnDestroy takes it out of All and destroys its props. A
 * FigureAnimator must sit on the same GameObject, since _f is used without a null check.
 */
using System.Collections.Generic;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.UI;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// The yard, but alive. Each training gladiator is a figure that does the drill - the dummy
    /// struck, the practice post blocked, the ring run, the pendulums dodged, the stone lifted,
    /// the sack carried. Reps and distance are counted as the drill plays out.
    /// </summary>
    internal class TrainingActivity : MonoBehaviour
    {
        /// <summary>
        /// Shared by every activity: each one adds itself in Start and removes itself in OnDestroy,
        /// so the list holds only live drills.
        /// </summary>
        public static readonly List<TrainingActivity> All = new List<TrainingActivity>();
        public TrainingKind Kind;
        public string GladiatorId;
        /// <summary>
        /// For Dummy drills the slot's parity picks the station: an even slot uses dummy0 and an
        /// odd slot uses dummy1.
        /// </summary>
        public int Slot;
        public FigureAnimator Partner;   // Sparring: the opposing gladiator's actor
        /// <summary>
        /// Reps are counted per Kind: by the animator's blow callback for Dummy and Weights, by
        /// phase wrap for Sparring, by completed laps for Running, by threshold crossings for
        /// Defense and Dodging, and by arrivals at the drop for Endurance.
        /// </summary>
        public int Reps;
        /// <summary>
        /// Level distance in world units. Running adds to it directly and also uses it as its lap
        /// position; every other Kind adds up its frame-to-frame movement.
        /// </summary>
        public float Distance;

        private FigureAnimator _f;
        /// <summary>
        /// Seconds since the first Update; every drill cycle is timed from it.
        /// </summary>
        private float _t;
        private Transform _prop;
        private Transform _postArm;
        private readonly List<Transform> _pendulums = new List<Transform>();
        /// <summary>
        /// Even while carrying toward the drop point, odd while walking back to the pile.
        /// </summary>
        private int _leg;
        private Vector3 _last;

        public string Station
        {
            get
            {
                switch (Kind)
                {
                    case TrainingKind.Dummy: return Slot % 2 == 0 ? "dummy0" : "dummy1";
                    case TrainingKind.Sparring: return "sparA";
                    case TrainingKind.Running: return "dummy0";
                    case TrainingKind.Weights: return "weights";
                    case TrainingKind.Defense: return "post";
                    case TrainingKind.Dodging: return "dodge";
                    default: return "pile";
                }
            }
        }

        /// <summary>
        /// A yard point key that is missing resolves to the figure's own position, so that part of
        /// the drill stays where it is and nothing throws.
        /// </summary>
        private Vector3 P(string k)
        {
            Vector3 p;
            return CityWorld.YardPoints.TryGetValue(k, out p) ? p : transform.position;
        }

        private void Start()
        {
            All.Add(this);
            _f = GetComponent<FigureAnimator>();
            var at = P(Station);
            switch (Kind)
            {
                case TrainingKind.Dummy:
                    Place(at, P(Station) + Vector3.forward * 0.8f);
                    _f.Pose = FigurePose.Strike;
                    // Reps here come from the animator's blow event, not from the timer.
                    _f.OnBlow = () => { Reps++; };
                    break;
                case TrainingKind.Sparring:
                    Place(P("sparA"), P("sparB"));
                    _f.Pose = FigurePose.Spar;
                    if (Partner != null)
                    {
                        // The partner stands at sparB and faces back along the line toward sparA.
                        Partner.transform.SetPositionAndRotation(P("sparB"),
                            Quaternion.LookRotation(Flat(P("sparA") - P("sparB"))));
                        Partner.Pose = FigurePose.Spar;
                        Partner.ActVariant = 1; // the partner plays the other side of the exchange
                    }
                    break;
                case TrainingKind.Running:
                    // Lap position 0 is the point 5.4 units along +x from the yard centre.
                    transform.position = Lap(0f);
                    _f.Pose = FigurePose.Walk;
                    break;
                case TrainingKind.Weights:
                    Place(at, at + Vector3.right);
                    _f.Pose = FigurePose.Lift;
                    _prop = Stone();
                    _f.OnBlow = () => { Reps++; };
                    break;
                case TrainingKind.Defense:
                    Place(at, P("postArm"));
                    _f.Pose = FigurePose.Block;
                    // The arm is made under the city root, not the figure, so OnDestroy has to
                    // remove it explicitly.
                    _postArm = PostArm();
                    break;
                case TrainingKind.Dodging:
                    Place(at, at + Vector3.forward);
                    _f.Pose = FigurePose.Duck;
                    foreach (var k in new[] { "pend0", "pend1", "pend2" })
                        _pendulums.Add(Pendulum(P(k)));
                    break;
                case TrainingKind.Endurance:
                    transform.position = P("pile");
                    _f.Pose = FigurePose.Carry;
                    _prop = SackProp();
                    break;
            }
            // Seeding _last here keeps the first frame from counting the jump from the spawn point
            // as distance.
            _last = transform.position;
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_prop != null) UnityEngine.Object.Destroy(_prop.gameObject);
            if (_postArm != null) UnityEngine.Object.Destroy(_postArm.gameObject);
            foreach (var p in _pendulums) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
        }

        /// <summary>
        /// Keeps only the yaw direction. A vector shorter than 0.01 returns forward, so
        /// LookRotation never gets a zero vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude < 1e-4f ? Vector3.forward : v.normalized;
        }

        private void Place(Vector3 at, Vector3 lookAt)
        {
            transform.SetPositionAndRotation(CityWorld.Ground(at),
                Quaternion.LookRotation(Flat(lookAt - at)));
        }

        /// <summary>
        /// The angle treats 32 units of s as one lap. For example, s = 8 gives a = π/2, which is
        /// the point 4.4 units along +z.
        /// </summary>
        private Vector3 Lap(float s)
        {
            // Fixed ellipse around the yard, walked round and round.
            float a = s / 32f * Mathf.PI * 2f;
            return CityWorld.Ground(CityWorld.Centre + CityWorld.YardAt
                + new Vector3(Mathf.Cos(a) * 5.4f, 0, Mathf.Sin(a) * 4.4f));
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _t += dt;
            switch (Kind)
            {
                case TrainingKind.Dummy:
                    // One strike cycle lasts 3.4 seconds.
                    _f.ActPhase = Mathf.Repeat(_t / 3.4f, 1f);
                    break;

                case TrainingKind.Sparring:
                    // Both figures play the same repeating beat.
                    float ph = Mathf.Repeat(_t / 2.4f, 1f);
                    _f.ActPhase = ph;
                    if (Partner != null) Partner.ActPhase = ph;
                    // The pair closes and opens the distance around the midpoint.
                    Vector3 mid = (P("sparA") + P("sparB")) * 0.5f;
                    // The gap between the pair swings between 1.0 and 1.5 units.
                    float reach = 1.25f + 0.25f * Mathf.Sin(_t * 1.3f);
                    Vector3 axis = Flat(P("sparB") - P("sparA"));
                    transform.position = CityWorld.Ground(mid - axis * (reach * 0.5f));
                    if (Partner != null)
                        Partner.transform.position = CityWorld.Ground(mid + axis * (reach * 0.5f));
                    // One full cycle of the beat = one rep.
                    if (Mathf.Repeat((_t - dt) / 2.4f, 1f) > ph) Reps++;
                    break;

                case TrainingKind.Running:
                    // Steady 3.4 units per second; this total is both the lap position and the
                    // distance stat.
                    Distance += 3.4f * dt;
                    Vector3 next = Lap(Distance);
                    var step = next - transform.position;
                    step.y = 0;
                    transform.position = next;
                    // The rotation only turns on a real step. 1 - exp(-10·dt) makes the turn rate
                    // independent of frame rate.
                    if (step.sqrMagnitude > 1e-6f)
                        transform.rotation = Quaternion.Slerp(transform.rotation,
                            Quaternion.LookRotation(step.normalized), 1f - Mathf.Exp(-10f * dt));
                    // Completed 32-unit laps; for example, Distance 70 gives 2.
                    Reps = (int)(Distance / 32f);
                    break;

                case TrainingKind.Weights:
                    _f.ActPhase = Mathf.Repeat(_t / 3.2f, 1f);
                    if (_prop != null)
                    {
                        // Between the hands - tracked off the animated bones, so the stone
                        // climbs with the lift.
                        var lh = _f.Bone("M_Hand_Left");
                        var rh = _f.Bone("M_Hand_Right");
                        if (lh != null && rh != null)
                            _prop.position = (lh.position + rh.position) * 0.5f + Vector3.up * 0.08f;
                    }
                    break;

                case TrainingKind.Defense:
                {
                    // The post arm winds round; the answer is him squaring into the stroke.
                    float face = _t * 140f;
                    if (_postArm != null) _postArm.rotation = Quaternion.Euler(0, face, 0);
                    // Angle between the arm's heading and the direction from the post to the
                    // figure.
                    float dAng = Mathf.DeltaAngle(face, Quaternion.LookRotation(
                        Flat(transform.position - P("postArm"))).eulerAngles.y);
                    // 1 when squared up, falling to 0 at 60 degrees or more; for example, dAng 6
                    // gives held 0.9.
                    float held = Mathf.Clamp01(1f - Mathf.Abs(dAng) / 60f);
                    // ActPhase still holds last frame's value here, so a rep counts only when held
                    // rises through 0.8, not on every frame it stays high.
                    if (_f.ActPhase < 0.8f && held >= 0.8f) Reps++;
                    _f.ActPhase = held;
                    break;
                }

                case TrainingKind.Dodging:
                {
                    // The pendulums swing; he slips side to side under them.
                    float sw = Mathf.Sin(_t * 2.1f);
                    for (int i = 0; i < _pendulums.Count; i++)
                        if (_pendulums[i] != null)
                            _pendulums[i].localRotation = Quaternion.Euler(0, 0, sw * 55f * (i % 2 == 0 ? 1 : -1));
                    // clear is 1 when the swing is at its middle and 0 once |sw| reaches 0.625.
                    float clear = Mathf.Clamp01(1f - Mathf.Abs(sw) * 1.6f);
                    var mark = CityWorld.Ground(P("dodge"));
                    // The side flips roughly every 3 seconds, which is half of the 2π/1.05 period.
                    Vector3 side = Vector3.right * (Mathf.Sin(_t * 1.05f) > 0 ? 1f : -1f);
                    transform.position = Vector3.Lerp(transform.position,
                        mark + side * 0.55f * clear, 1f - Mathf.Exp(-6f * dt));
                    // Same rising-edge rule as Defense, at a 0.7 threshold.
                    if (_f.ActPhase < 0.7f && clear >= 0.7f) Reps++;
                    _f.ActPhase = clear;
                    break;
                }

                case TrainingKind.Endurance:
                {
                    // Carry from one end to the other, again and again.
                    Vector3 a = CityWorld.Ground(P("pile")), b = CityWorld.Ground(P("drop"));
                    var target = (_leg % 2 == 0) ? b : a;
                    var toward = target - transform.position;
                    toward.y = 0;
                    // Arriving within 0.2 units ends a leg. Only arrivals at the drop count,
                    // because they make _leg odd.
                    if (toward.magnitude < 0.2f)
                    {
                        _leg++;
                        if (_leg % 2 == 1) Reps++;
                    }
                    else
                    {
                        // Walks at 1.2 units per second; the Min keeps the last step from
                        // overshooting the target.
                        transform.position += toward.normalized * Mathf.Min(toward.magnitude, 1.2f * dt);
                        transform.rotation = Quaternion.Slerp(transform.rotation,
                            Quaternion.LookRotation(toward.normalized), 1f - Mathf.Exp(-8f * dt));
                    }
                    // The sack rides the back - visible only on the outbound leg.
                    if (_prop != null)
                    {
                        // The sack shows on even legs only, the trip from pile to drop.
                        _prop.gameObject.SetActive(_leg % 2 == 0);
                        var torso = _f.Bone("M_Torso");
                        // The sack sits 0.42 along the torso's up axis and 0.12 to the figure's
                        // right.
                        if (torso != null) _prop.position = torso.position + torso.up * 0.42f + transform.right * 0.12f;
                        _prop.rotation = transform.rotation;
                    }
                    break;
                }
            }
            var dm = transform.position - _last;
            dm.y = 0;
            // Running is left out because it has already added its speed to Distance this frame.
            if (Kind != TrainingKind.Running) Distance += dm.magnitude;
            _last = transform.position;
        }

        // ---- props --------------------------------------------------------------------------

        private Transform Stone()
        {
            var kit = new PropKit();
            kit.Push(Vector3.zero, 0);
            TownBuilder.Rock(kit, Vector3.zero, 0.22f, 30);
            kit.Pop();
            // Emitted with the figure's transform, unlike the post arm and pendulums, which go
            // under the city root.
            var g = kit.Emit("GM_TrainStone", transform, CityWorld.TownMaterial, CityWorld.OwnedList);
            return g != null ? g.transform : null;
        }

        private Transform SackProp()
        {
            var kit = new PropKit();
            kit.Push(Vector3.zero, 0);
            // The sack is a tan log shape 0.20 by 0.6.
            kit.Log(Vector3.zero, 0.20f, 0.6f, 8, new Color(0.78f, 0.68f, 0.5f));
            kit.Pop();
            var g = kit.Emit("GM_TrainSack", transform, CityWorld.TownMaterial, CityWorld.OwnedList);
            return g != null ? g.transform : null;
        }

        /// <summary>A practice post arm - two wooden bars, placed at the post and turned round
        /// in Update.</summary>
        private Transform PostArm()
        {
            var kit = new PropKit();
            kit.Push(Vector3.zero, 0);
            // The long bar is centred 0.6 out, so it runs from the pivot to 1.2 on one side; the
            // short bar hangs lower on the opposite side.
            kit.Box(new Vector3(0.6f, 0, 0), new Vector3(1.2f, 0.10f, 0.10f), PropKit.Wood);
            kit.Box(new Vector3(-0.30f, -0.25f, 0), new Vector3(0.6f, 0.08f, 0.08f), PropKit.Wood);
            kit.Pop();
            var g = kit.Emit("GM_TrainPostArm", CityController.Root.transform, CityWorld.TownMaterial, CityWorld.OwnedList);
            // Placed at the postArm yard point; Update turns it round that point.
            if (g != null) g.transform.position = P("postArm");
            return g != null ? g.transform : null;
        }

        private Transform Pendulum(Vector3 pivot)
        {
            // Rotating the holder about its own origin swings the mesh around the pivot point.
            var holder = new GameObject("GM_Pendulum").transform;
            holder.SetParent(CityController.Root.transform, false);
            holder.position = pivot;
            var kit = new PropKit();
            kit.Push(Vector3.zero, 0);
            // The rod hangs from 0 to -1.2 and the weight sits at -1.5, so everything hangs below
            // the pivot.
            kit.Box(new Vector3(0, -0.6f, 0), new Vector3(0.05f, 1.2f, 0.05f), PropKit.Straw);
            kit.Prism(new Vector3(0, -1.5f, 0), 0.16f, 0.16f, 0.4f, 8, PropKit.Straw * 0.9f,
                false, true);
            kit.Pop();
            var g = kit.Emit("GM_PendulumMesh", holder, CityWorld.TownMaterial, CityWorld.OwnedList);
            // The holder is returned even if the mesh was not emitted, so the pendulum still
            // rotates and is destroyed later.
            if (g != null) { g.transform.SetParent(holder, false); g.transform.localPosition = Vector3.zero; }
            return holder;
        }
    }
}
