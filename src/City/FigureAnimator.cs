using System.Collections.Generic;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// Adds life to an imported figure. No Animator, no keyframes: every frame the pose
    /// chooses target angles for the skeleton and the values glide toward them with a
    /// damped spring, so a change of pose or gait blends smoothly.
    ///
    /// All joint rotations are measured about three fixed axes of the figure - right,
    /// forward, up - expressed in each bone's parent frame at bind time, so the same
    /// angles turn a bone the same way whichever direction the figure faces.
    ///
    /// The gait is laid over the pose: the legs swing half a cycle apart, each knee bends
    /// only while its foot is in the air, the arms swing against the legs and the torso
    /// twists a little with them.
    /// </summary>
    internal class FigureAnimator : MonoBehaviour
    {
        // Range of the head's turn, each way.
        public const float MaxNeckYaw = 60f;
        // Range of the head's nod, each way.
        public const float MaxNeckPitch = 25f;

        /// <summary>
        /// Per-bone rest rotation plus the figure's three axes, all captured once in Init.
        /// </summary>
        private class BoneRest
        {
            public Transform T;
            public Quaternion Bind;
            public Vector3 Right;      // the figure's right, expressed in the bone's parent frame
            public Vector3 Forward;
            public Vector3 Up;
        }
        /// <summary>
        /// One spring-driven value per entry; Count sizes both arrays. Channels are in degrees,
        /// except HipDrop, which is in metres of unscaled height.
        /// </summary>
        private enum Channel { ArmSwingL, ArmSwingR, ArmDownL, ArmDownR, ElbowL, ElbowR,
                               TorsoLean, TorsoTwist, NeckPitch, NeckYaw,
                               LegL, LegR, KneeL, KneeR, HipDrop, Lie, Count }

        private Transform _hip;
        private Transform _armature;
        private Transform _kneeL;
        private Transform _kneeR;
        private Vector3 _hipBind;
        private Vector3 _footL;
        private Vector3 _footR;
        private Vector3 _armatureBind;
        private float _footBind;

        public FigurePose Pose;
        public FigurePose DefaultPose;
        public float Speed;
        public Transform LookAt;
        public Transform FaceTarget;
        public float HomeYaw;
        public bool Stationary;
        public bool LongRightWeapon;
        public float ActPhase;
        public int ActVariant;
        public System.Action OnBlow;
        public Transform RightHead;
        public Vector3? StrikeTarget;
        public float StrikeReach;
        /// <summary>Height of the blade above the target at the last blow, and its distance
        /// from the target across the ground.</summary>
        public float LastStrikeMiss;
        public float LastStrikeFlat;
        /// <summary>How far the figure stepped in to reach the target.</summary>
        public float Stepped;
        public float Phase;

        private float _time;
        private float _walk;
        private float _turn;
        private float _stepPhase;
        private float _turnPhase;
        private float _seed;

        public bool PlantedLeft { get; private set; }
        public SkinnedMeshRenderer Body { get; private set; }
        public Transform RightWeapon { get; private set; }
        public Transform LeftWeapon { get; private set; }
        public float TurnRate { get; private set; }
        public int Blows { get; private set; }
        public FigureGesture Gesture { get; private set; }
        public int GesturesPlayed { get; private set; }

        private readonly Dictionary<string, BoneRest> _b = new Dictionary<string, BoneRest>();
        private readonly float[] _cur = new float[(int)Channel.Count], _target = new float[(int)Channel.Count];
        private float _legLength = 0.9f;      // hip to foot, unscaled
        /// <summary>
        /// Four times one foot's reach, scaled, never below 0.4.
        /// </summary>
        public float Stride => Mathf.Max(0.4f, 4f * _legLength * transform.lossyScale.y *
                                                Mathf.Sin(SwingAmplitude * Mathf.Deg2Rad));
        // The legs swing wider as the figure speeds up.
        private float SwingAmplitude => 24f + 14f * Mathf.Clamp01((Speed - 1.6f) / 2.2f);
        private float _staffLean = 8f;      // degrees the staff holds from straight up
        public string StrikeDiag = "";      // read-out of the last blow

        // Fore-aft position of a foot over its cycle u in [0,1): in the first half it is
        // planted and slides from +d to -d under the body; in the second half it swings
        // back to +d through a smooth step.
        private static float FootZ(float u, float d)
        {
            // Linear while planted, so the foot moves under the body at a constant rate. At u =
            // 0.25 it is directly under the hip.
            if (u < 0.5f) return d * (1f - 4f * u);      // +d at heel strike, -d at toe-off
            return -d + 2f * d * Mathf.SmoothStep(0f, 1f, (u - 0.5f) * 2f);
        }

        public Transform Bone(string n) => _b.TryGetValue(n, out var b) ? b.T : null;

        /// <summary>World position of the foot (knee + foot vector); the body when not yet set.</summary>
        public Vector3 Foot(bool left)
        {
            var k = left ? _kneeL : _kneeR;
            return k != null ? k.TransformPoint(left ? _footL : _footR) : transform.position;
        }

        public void Init(Dictionary<string, Transform> bones, SkinnedMeshRenderer body,
                         Transform rightWeapon, Transform leftWeapon)
        {
            Body = body; RightWeapon = rightWeapon; LeftWeapon = leftWeapon;
            _seed = Random.value * 10f;       // phase of the idle breath and sway
            foreach (var kv in bones)
            {
                var t = kv.Value;
                var anim = t.parent;
                // Axes are read from the figure's current facing, so Init must run while the
                // figure is in its bind pose. Every bone needs a parent.
                _b[kv.Key] = new BoneRest
                {
                    T = t, Bind = t.localRotation,
                    Right = anim.InverseTransformDirection(transform.right),
                    Forward = anim.InverseTransformDirection(transform.forward),
                    Up = anim.InverseTransformDirection(transform.up)
                };
            }
            if (bones.TryGetValue("M_Hip", out _hip))
            {
                _hipBind = _hip.localPosition;
                _armature = _hip.parent;
                _armatureBind = _armature.localPosition;
            }
            if (bones.TryGetValue("M_Leg_Left", out var lLeg) && bones.TryGetValue("M_Knee_Left", out _kneeL))
            {
                // The shin is taken to be as long as the thigh: the foot is placed one
                // thigh-length beyond the knee, and the leg length is twice the thigh.
                var footWorld = _kneeL.position - lLeg.position;       // hip->knee drop
                _footL = _kneeL.InverseTransformPoint(_kneeL.position + footWorld);
                // Divided by scale so that Stride and hip drop can rescale it. The 0.01 floor
                // avoids dividing by zero for a zero-scaled figure. Without the left leg bones,
                // the 0.9 default stands.
                _legLength = footWorld.magnitude * 2f / Mathf.Max(0.01f, transform.lossyScale.y);
            }
            if (bones.TryGetValue("M_Leg_Right", out var rLeg) && bones.TryGetValue("M_Knee_Right", out _kneeR))
            {
                _footR = _kneeR.InverseTransformPoint(_kneeR.position + (_kneeR.position - rLeg.position));
            }
            // How far along the body's up the rig puts its feet, at rest.
            if (_kneeL != null) _footBind = Vector3.Dot(Foot(true) - transform.position, transform.up)
                / Mathf.Max(0.01f, transform.lossyScale.y);
            HomeYaw = transform.eulerAngles.y;
            _nextGesture = 2f + Random.value * 3f;
            // Starting the springs at the target means the first frame shows the pose instead of
            // blending in from all zeros.
            Targets(0f); System.Array.Copy(_target, _cur, _cur.Length);
            Apply(0f);
        }

        private void LateUpdate() => Apply(Time.deltaTime);

        /// <summary>Ground speed and turn rate, each smoothed so the body leans into a
        /// corner rather than snapping to it.</summary>
        private void Measure(float dt)
        {
            var pos = transform.position;
            var yaw = transform.eulerAngles.y;
            // On the first call, or when dt is zero (as from Init), only the reference pose is
            // recorded. Dividing by dt below depends on this guard.
            if (!_hasLast || dt <= 0f) { _lastPos = pos; _lastYaw = yaw; _hasLast = true; return; }
            var v = pos - _lastPos; v.y = 0f;
            // More than 1.5 m in one frame counts as zero speed.
            var d = v.magnitude > 1.5f ? 0f : v.magnitude / dt;     // anything further is a jump, not a walk
            float wasSpeed = Speed;
            Speed = Mathf.Lerp(Speed, d, 1f - Mathf.Exp(-12f * dt));
            // Lean with the change of speed.
            float a = (Speed - wasSpeed) / dt;
            // The target is 2.5° per m/s² of change, clamped to 6° back and 8° forward.
            _accelLean = Mathf.Lerp(_accelLean, Mathf.Clamp(a * 2.5f, -6f, 8f), 1f - Mathf.Exp(-6f * dt));
            float ty = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
            // A sudden jump in heading is not a turn.
            TurnRate = Mathf.Abs(ty) > 2000f ? 0f : Mathf.Lerp(TurnRate, ty, 1f - Mathf.Exp(-10f * dt));
            _lastPos = pos; _lastYaw = yaw;
        }

        private float _lastYaw;
        private float _gestureT, _gestureLen, _nextGesture;
        private float _hammerT, _hammerLift;
        private float _accelLean;
        private Vector3 _lastPos;
        private bool _hasLast;

        /// <summary>A stationary figure turns to face its subject instead of holding wherever
        /// it last stood - a porter stopped at a pitch, an inspector with a cart to look over.
        /// With nothing to face it turns back to its home heading, at 40 to 150 deg/s, the
        /// faster the further it has to go.</summary>
        private void FaceUpdate(float dt)
        {
            if (!Stationary || Pose == FigurePose.Sit || Pose == FigurePose.Sleep) return;
            float want = HomeYaw;
            if (FaceTarget != null)
            {
                var d = FaceTarget.position - transform.position; d.y = 0f;
                // A subject within 0.2 m across the ground gives no usable heading, so home is
                // kept.
                if (d.sqrMagnitude > 0.04f) want = Quaternion.LookRotation(d).eulerAngles.y;
            }
            float yaw = transform.eulerAngles.y;
            float diff = Mathf.DeltaAngle(yaw, want);
            // Within a degree, leave the body be.
            if (Mathf.Abs(diff) < 1f) return;
            float step = Mathf.Sign(diff) * Mathf.Min(
                Mathf.Abs(diff), Mathf.Lerp(40f, MaxNeckPitch * 6f, Mathf.Abs(diff) / 90f) * dt);
            // Rebuilt from yaw alone, so any pitch or roll on the root is cleared.
            transform.rotation = Quaternion.Euler(0f, yaw + step, 0f);
        }

        private void Apply(float dt)
        {
            // Facing runs before Measure so that this frame's own turn is counted in TurnRate,
            // which is what starts the on-the-spot shuffle.
            FaceUpdate(dt);
            Measure(dt);
            _time += dt;
            Targets(dt);
            const float rate = 9f;       // spring stiffness, 1/s - ~110 ms to settle
            var e = 1f - Mathf.Exp(-rate * dt);
            for (int i = 0; i < (int)Channel.Count; i++)
                _cur[i] = Mathf.Lerp(_cur[i], _target[i], i == (int)Channel.Lie ? 1f - Mathf.Exp(-3.5f * dt) : e);

            // While hammering, the right arm takes its targets directly once the rest of
            // the pose has settled, so each blow lands on the hammer's own clock.
            if (Pose == FigurePose.Hammer && Unsettled < 30f)
            {
                _cur[(int)Channel.ArmSwingR] = _target[(int)Channel.ArmSwingR];
                _cur[(int)Channel.ElbowR] = _target[(int)Channel.ElbowR];
            }

            bool walking = Speed > 0.08f && Pose != FigurePose.Sit && Pose != FigurePose.Sleep;
            // Ramps in over 0.25 s and out over about 0.33 s. The phase is zeroed only once fully
            // stopped, so each walk starts on the same foot.
            _walk = Mathf.MoveTowards(_walk, walking ? 1f : 0f, dt * (walking ? 4f : 3f));
            // The phase advances one full cycle per Stride of ground covered. A planted foot
            // slides 2×reach in its half cycle, so 4×reach per cycle matches Stride and the
            // planted foot keeps pace with the ground. At leg length 0.9, 24° and scale 1, that is
            // about 1.46 m per cycle.
            _stepPhase += dt * Speed / Stride * Mathf.PI * 2f;
            if (!walking && _walk <= 0f) _stepPhase = 0f;

            float fast = Mathf.Clamp01((Speed - 1.6f) / 2.2f);
            float amp = SwingAmplitude;
            float legAmp = amp * _walk;
            // How far a foot travels fore and aft of the hip.
            float reach = _legLength * Mathf.Sin(amp * Mathf.Deg2Rad);
            float u = Mathf.Repeat(_stepPhase / (Mathf.PI * 2f), 1f);     // left leg's cycle
            float uB = Mathf.Repeat(u + 0.5f, 1f);                        // right leg, half a cycle on
            float footA = FootZ(u, reach) * _walk;
            float footB = FootZ(uB, reach) * _walk;
            // The clamp keeps Asin in its domain, limiting a leg to about ±72°.
            float pSwingA = -Mathf.Asin(Mathf.Clamp(footA / _legLength, -.95f, .95f));
            float pSwingB = -Mathf.Asin(Mathf.Clamp(footB / _legLength, -.95f, .95f));
            float raiseA = u < 0.5f ? pSwingA : pSwingB;       // angle of the planted leg
            float swingSin = u >= 0.5f ? Mathf.Sin((u - 0.5f) * 2f * Mathf.PI) : 0f;
            float swingSinB = uB >= 0.5f ? Mathf.Sin((uB - 0.5f) * 2f * Mathf.PI) : 0f;
            // Which leg is ahead, -1..1, for the arms and torso to answer.
            float planted = reach > 0f ? (footB - footA) / (2f * reach) : 0f;

            // Turning on the spot shuffles the feet: the legs swing and the knees lift in
            // turn. Ramped in rather than switched on, so a figure that stops or starts
            // turning does not snap.
            bool spinning = Mathf.Abs(TurnRate) > 25f && Speed < 0.5f
                && Pose != FigurePose.Sit && Pose != FigurePose.Sleep;
            _turn = Mathf.MoveTowards(_turn, spinning ? 1f : 0f, dt * 5f);
            // One shuffle cycle per 90° turned.
            _turnPhase += dt * Mathf.Abs(TurnRate) / 90f * Mathf.PI * 2f;
            float turnIn = Mathf.Sin(_turnPhase), turnT = Mathf.Cos(_turnPhase);
            float legL = _cur[(int)Channel.LegL] + pSwingA * Mathf.Rad2Deg + turnIn * 10f * _turn;
            float legR = _cur[(int)Channel.LegR] + pSwingB * Mathf.Rad2Deg - turnIn * 10f * _turn;
            // Each knee bends only through the swing half of its own leg's cycle.
            float kneeL = _cur[(int)Channel.KneeL] + swingSin * (40f + 30f * fast) * _walk
                          + Mathf.Max(0f, -turnT) * 28f * _turn;
            float kneeR = _cur[(int)Channel.KneeR] + swingSinB * (40f + 30f * fast) * _walk
                          + Mathf.Max(0f, turnT) * 28f * _turn;

            // Arms run against the legs, and the elbows bend more as the pace quickens.
            float armL = _cur[(int)Channel.ArmSwingL] - planted * legAmp * 0.75f;
            float armR = _cur[(int)Channel.ArmSwingR] + planted * legAmp * 0.75f;
            float elbowL = _cur[(int)Channel.ElbowL] - (20f + 30f * fast) * _walk;
            float elbowR = _cur[(int)Channel.ElbowR] - (20f + 30f * fast) * _walk;

            float torso = _cur[(int)Channel.TorsoLean] + (3f + 7f * fast) * _walk + _accelLean;
            float twist = _cur[(int)Channel.TorsoTwist] + planted * 6f * _walk;
            // The hips sink as the planted leg swings off vertical, and bob a little while
            // turning on the spot.
            float hipDrop = -_legLength * (1f - Mathf.Cos(raiseA)) + (Mathf.Abs(turnT) - .5f) * .015f * _turn;

            Set("M_Arm_Left", armL, _cur[(int)Channel.ArmDownL]);
            Set("M_Arm_Right", armR, _cur[(int)Channel.ArmDownR]);
            Set("M_Elbow_Left", elbowL, 0f);
            Set("M_Elbow_Right", elbowR, 0f);
            Set("M_Torso", torso + Mathf.Sin((_time + _seed) * 1.6f) * 0.5f, 0f, twist);
            Set("M_Neck", _cur[(int)Channel.NeckPitch], 0f, _cur[(int)Channel.NeckYaw]);
            Set("M_Leg_Left", legL, 0f);
            Set("M_Leg_Right", legR, 0f);
            // The floor at zero keeps knees from bending backwards, whatever the channels and
            // turning add.
            Set("M_Knee_Left", Mathf.Max(0f, kneeL), 0f);
            Set("M_Knee_Right", Mathf.Max(0f, kneeR), 0f);
            // Which leg holds the weight.
            PlantedLeft = u < 0.5f;

            // A handed staff leans the way the figure is moving, held near vertical: the
            // head is the heavy end and runs ahead of the hand on the lead.
            if (LongRightWeapon && RightWeapon != null
                && Pose != FigurePose.Sleep && Pose != FigurePose.Sit && Pose != FigurePose.Hammer)
            {
                // The staff is lifted to 38° for RaiseStaff. Otherwise it rocks between 4° and 12°
                // with the stride.
                float targetLean = Pose == FigurePose.RaiseStaff ? 38f : 8f + planted * 4f * _walk;
                _staffLean = Mathf.Lerp(_staffLean, targetLean, 1 - Mathf.Exp(-8f * dt));
                RightWeapon.rotation = Quaternion.AngleAxis(_staffLean, transform.right) * transform.rotation;
            }

            if (Pose == FigurePose.Hammer && RightWeapon != null) HoldHammer();

            if (_hip)
            {
                // Hip height along the figure's up, in the hip's parent frame, with a faint breath.
                var parentUp = _hip.parent.InverseTransformDirection(transform.up);
                // Rebuilt from the bind position every frame, so offsets never accumulate.
                _hip.localPosition = _hipBind + parentUp * (hipDrop + _cur[(int)Channel.HipDrop] +
                    Mathf.Sin((_time + _seed) * 1.6f) * 0.002f);
                // Keep the planted foot at its bind depth: without this the planted heel
                // climbs while the other foot is up.
                if (_walk > 0f && (PlantedLeft ? _kneeL : _kneeR) != null)
                {
                    // Foot depth along up, unscaled, compared with its rest depth. A positive err
                    // means the planted foot is too high, so the hip is pushed down by that much,
                    // in full once the gait has ramped in.
                    float err = Vector3.Dot(Foot(PlantedLeft) - transform.position, transform.up)
                        / Mathf.Max(0.01f, transform.lossyScale.y) - _footBind;
                    _hip.localPosition -= parentUp * (err * _walk);
                }
            }
            // Lying down is a whole-body pose, carried by the rig's armature node: it is
            // tipped over about the hip and lowered toward the ground as it goes.
            if (_armature)
            {
                float lie = _cur[(int)Channel.Lie];
                var bodyDrop = Quaternion.AngleAxis(-90f * lie, Vector3.right);
                _armature.localRotation = bodyDrop;
                // The first offset keeps the hip where it was as the armature rotates about its
                // own origin. The second lowers it so that, with lie at 1, the hip sits 0.16 above
                // the armature's parent origin.
                _armature.localPosition = _armatureBind
                    + (_hipBind - bodyDrop * _hipBind)
                    + Vector3.down * ((_armatureBind + _hipBind).y - 0.16f) * lie;
            }
        }

        /// <summary>Biggest gap between where the pose values are and where they are
        /// heading, leaving out the lie.</summary>
        public float Unsettled
        {
            get
            {
                float m = 0f;
                // Covers every channel before Lie in the enum, so a channel added after Lie would
                // also be left out.
                for (int i = 0; i < (int)Channel.Lie; i++) m = Mathf.Max(m, Mathf.Abs(_target[i] - _cur[i]));
                return m;
            }
        }

        private void Set(string name, float aboutRight, float aboutForward, float aboutUp = 0f)
        {
            if (!_b.TryGetValue(name, out var b) || !b.T) return;
            // Rotate about the figure's axes expressed in the parent's space: applied in parent
            // space these turn the bone the same way on a figure facing any direction.
            b.T.localRotation = Quaternion.AngleAxis(aboutUp, b.Up)
                * Quaternion.AngleAxis(aboutRight, b.Right)
                * Quaternion.AngleAxis(aboutForward, b.Forward) * b.Bind;
        }

        /// <summary>Current head turn and nod, in degrees.</summary>
        public float NeckYaw => _cur[(int)Channel.NeckYaw];
        public float NeckPitch => _cur[(int)Channel.NeckPitch];

        /// <summary>How far over a reclining figure leans, 0 upright to 1 laid flat.</summary>
        public float Lie => _cur[(int)Channel.Lie];

        /// <summary>Start a conversational gesture. <paramref name="seconds"/> is its full length.</summary>
        public void Play(FigureGesture g, float seconds = 1.4f)
        {
            // Playing again restarts the gesture from its start. Lengths under 0.4 s are raised to
            // 0.4.
            Gesture = g; _gestureT = 0f; _gestureLen = Mathf.Max(0.4f, seconds);
            GesturesPlayed++;
        }

        private void HoldHammer()
        {
            var hand = Bone("M_Hand_Right") ?? Bone("M_Wrist_Right");
            if (hand == null) return;
            // With no target, the blade aims 0.3 forward of and 0.5 below the hand.
            Vector3 toTarget = ((StrikeTarget ?? hand.position + transform.forward * .3f
                - transform.up * .5f) - hand.position).normalized;
            // The blade points at the target, lifted back with the swing.
            Vector3 swinging = Quaternion.AngleAxis(-_hammerLift * 120f, transform.right) * toTarget;
            Vector3 right = Vector3.Cross(transform.right, swinging);
            // When the swing lies along the figure's right, the cross product vanishes and the
            // previous blade rotation is kept.
            if (right.sqrMagnitude < 0.0001f) return;
            RightWeapon.rotation = Quaternion.LookRotation(right, swinging);
        }

        private void AimStrike()
        {
            if (RightHead == null || StrikeTarget == null) return;
            // Miss in height, in metres, of the blade above the target.
            LastStrikeMiss = RightHead.position.y - StrikeTarget.Value.y;
            // How far the blade is from the target across the ground.
            var f = RightHead.position - StrikeTarget.Value;
            f.y = 0f;                                   // height is the miss above
            LastStrikeFlat = f.magnitude;
            // Where the blade, the hand and the man actually sit.
            var hand = Bone("M_Hand_Right");
            StrikeDiag = $"hand {(hand != null ? (hand.position - transform.position).ToString("F2") : "-")}"
                       + $" head {(RightHead.position - transform.position).ToString("F2")}"
                       + $" target {(StrikeTarget.Value - transform.position).ToString("F2")}"
                       + $" body {transform.position.ToString("F1")} fwd {transform.forward.ToString("F2")}"
                       + $" lift {_hammerLift:F2} swingR {_cur[(int)Channel.ArmSwingR]:F0}";

            // Blows is incremented before this call, so the step-in fires only on the blow that
            // brings the count to exactly 3.
            if (Blows == 3 && hand != null)
            {
                // On the third blow the man steps in by the horizontal gap between his hand
                // and the blade's hitting point on the target, a metre at most.
                var gap = StrikeTarget.Value - hand.position;
                gap.y = 0f;
                gap -= transform.forward * 0.12f;        // the blade's hitting point, past the head
                gap = Vector3.ClampMagnitude(gap, 1.0f);
                transform.position += gap;
                Stepped = gap.magnitude;          // how far he had to come
                StrikeReach = 0f;
            }
            else
            {
                // Otherwise the reach builds up or eases off with the height miss.
                StrikeReach = Mathf.Clamp(StrikeReach + Mathf.Clamp(LastStrikeMiss * 40f, -6f, 6f),
                                          -10f, MaxNeckPitch);
            }
        }

        private float _prevAct;

        // -------------------------------------------------------------- targets

        private void Targets(float dt)
        {
            float t = _time + _seed;
            // Defaults: arms hang, elbows straight, head level & forward.
            var d = _target;
            // Every target is reset each frame, so a pose only sets what differs, and leaving a
            // pose leaves nothing behind.
            d[(int)Channel.ArmSwingL] = -4f; d[(int)Channel.ArmSwingR] = -4f;
            d[(int)Channel.ArmDownL] = 78f; d[(int)Channel.ArmDownR] = -78f;
            d[(int)Channel.ElbowL] = -12f; d[(int)Channel.ElbowR] = -12f;
            d[(int)Channel.TorsoLean] = 0f; d[(int)Channel.TorsoTwist] = 0f;
            d[(int)Channel.NeckPitch] = 0f; d[(int)Channel.NeckYaw] = 0f;
            d[(int)Channel.LegL] = 0f; d[(int)Channel.LegR] = 0f;
            d[(int)Channel.KneeL] = 3f; d[(int)Channel.KneeR] = 3f;
            d[(int)Channel.HipDrop] = 0f;
            d[(int)Channel.Lie] = 0f;

            switch (Pose)
            {
                case FigurePose.Idle:
                case FigurePose.Walk:
                    {
                        // Weight shifting from leg to leg while standing, a glance about now
                        // and then - the swinging gait itself is driven in Apply.
                        float sway = Mathf.Sin(t * 0.45f) * (1f - _walk);
                        d[(int)Channel.LegL] += sway * 2.5f; d[(int)Channel.LegR] -= sway * 2.5f;
                        d[(int)Channel.KneeL] += Mathf.Max(0f, sway) * 6f; d[(int)Channel.KneeR] += Mathf.Max(0f, -sway) * 6f;
                        d[(int)Channel.TorsoTwist] = sway * 2f;
                        d[(int)Channel.NeckYaw] = Mathf.Sin(t * 0.31f) * Mathf.Sin(t * 0.13f) * MaxNeckPitch;
                        break;
                    }
                case FigurePose.Wait:
                    {
                        // Arms folded, a slow half-turn of the head.
                        d[(int)Channel.ArmDownL] = 70f; d[(int)Channel.ArmDownR] = -70f;
                        d[(int)Channel.ArmSwingL] = -22f; d[(int)Channel.ArmSwingR] = -22f;
                        d[(int)Channel.ElbowL] = -55f; d[(int)Channel.ElbowR] = -55f;
                        d[(int)Channel.NeckYaw] = Mathf.Sin(t * 0.27f) * 20f;
                        d[(int)Channel.NeckPitch] = 3f;
                        break;
                    }
                case FigurePose.Talk:
                    {
                        // The right hand opens out now and then as he speaks; the left hangs.
                        float talk = Mathf.Max(0f, Mathf.Sin(t * 1.3f)) * Mathf.Max(0f, Mathf.Sin(t * 0.37f + 1f));
                        d[(int)Channel.ArmDownR] = -62f + talk * 14f;
                        d[(int)Channel.ArmSwingR] = -18f - talk * 30f;
                        d[(int)Channel.ElbowR] = -30f - talk * 40f;
                        d[(int)Channel.ArmDownL] = 74f;
                        d[(int)Channel.ElbowL] = -18f;
                        d[(int)Channel.NeckPitch] = Mathf.Sin(t * 2.1f) * 3f * talk;
                        d[(int)Channel.TorsoTwist] = talk * 4f;
                        break;
                    }
                case FigurePose.Trade:
                    {
                        // Arms folded, with the odd exchange gesture - a hand held out to the
                        // other party, or rubbing his hands.
                        d[(int)Channel.ArmDownL] = 72f; d[(int)Channel.ArmDownR] = -72f;
                        d[(int)Channel.ArmSwingL] = -18f; d[(int)Channel.ArmSwingR] = -18f;
                        d[(int)Channel.ElbowL] = -45f; d[(int)Channel.ElbowR] = -45f;
                        d[(int)Channel.NeckYaw] = Mathf.Sin(t * 0.35f) * 30f;
                        if (Gesture == FigureGesture.None)
                        {
                            // The countdown runs only in Trade with no gesture playing. After each
                            // gesture the next comes 3 to 7 s later; after Init, 2 to 5 s.
                            if ((_nextGesture -= dt) <= 0f)
                            {
                                Play(Random.value < .5f ? FigureGesture.Interact : FigureGesture.RubHands, 1.6f);
                                _nextGesture = 3f + Random.value * 4f;
                            }
                        }
                        break;
                    }
                case FigurePose.Inspect:
                    {
                        // Both arms forward at his height as he works, head bent over it.
                        d[(int)Channel.ArmDownL] = 60f; d[(int)Channel.ArmSwingL] = -30f; d[(int)Channel.ElbowL] = -80f;
                        d[(int)Channel.ArmDownR] = -60f; d[(int)Channel.ArmSwingR] = -30f; d[(int)Channel.ElbowR] = -80f;
                        d[(int)Channel.TorsoLean] = 8f; d[(int)Channel.NeckPitch] = 12f;
                        break;
                    }
                case FigurePose.RaiseStaff:
                    {
                        // One arm going up with the request; the staff is lifted alongside it.
                        d[(int)Channel.ArmDownR] = -30f; d[(int)Channel.ArmSwingR] = -95f + Mathf.Sin(t * 2) * 4; d[(int)Channel.ElbowR] = -8f;
                        d[(int)Channel.ArmDownL] = 55f; d[(int)Channel.ArmSwingL] = -45f; d[(int)Channel.ElbowL] = -25f;
                        d[(int)Channel.TorsoLean] = -4f; d[(int)Channel.NeckPitch] = -6f;
                        break;
                    }
                case FigurePose.Hammer:
                    {
                        // Three blows in the first 2.4 s of a 5 s cycle, then a rest. Each blow
                        // is a wind-up over most of its 0.8 s, the stroke, then a small rebound.
                        float prev = _hammerT;
                        // The 5 s cycle wraps, so each cycle gives exactly three swings of 0.8 s.
                        // The blow test needs the previous time inside the active 2.4 s as well.
                        _hammerT = (_hammerT + dt) % 5f;
                        float up = 0f;
                        if (_hammerT < 2.4f)
                        {
                            float s = (_hammerT % 0.8f) / 0.8f;    // one arm's swing
                            // Wind-up over 0 to 0.6 of the swing, a fall from 1 to 0 over 0.6 to
                            // 0.72, then a rebound peaking at 0.15.
                            up = s < 0.6f ? Mathf.SmoothStep(0f, 1f, s / 0.6f) : s < 0.72f ? 1f - (s - 0.6f) / 0.12f : Mathf.Sin((s - 0.72f) / 0.28f * Mathf.PI) * 0.15f;
                            float was = (prev % 0.8f) / 0.8f;
                            // A blow is counted when a swing crosses 0.72, the bottom of the
                            // stroke.
                            if (prev < 2.4f && was < .72f && s >= .72f) { Blows++; AimStrike(); OnBlow?.Invoke(); }
                        }
                        d[(int)Channel.ArmDownR] = -45f;
                        // Past 15 degrees of reach the resting arm is held higher.
                        d[(int)Channel.ArmSwingR] = -40f - up * 95f + Mathf.Max(0f, StrikeReach - 15f) * (1f - up);
                        d[(int)Channel.ElbowR] = -50f + up * 25f;
                        d[(int)Channel.ArmDownL] = 58f;
                        d[(int)Channel.ArmSwingL] = -45f; d[(int)Channel.ElbowL] = -55f;
                        // The torso leans further and the knees bend as the reach grows.
                        d[(int)Channel.TorsoLean] = 14f - up * 5f + Mathf.Min(StrikeReach, 22f);
                        d[(int)Channel.NeckPitch] = 18f;
                        // Up to 22° of reach adds up to 17.6° of knee bend.
                        d[(int)Channel.KneeR] = d[(int)Channel.KneeL] = 3f + Mathf.Clamp(StrikeReach, 0f, 22f) * .8f;
                        // How high the blade is carried this swing, for the blade to hang off: 0 at the
                        // low point of the stroke, 1 at the full reach.
                        _hammerLift = up;
                        break;
                    }
                case FigurePose.Strike:
                    {
                        // Three strikes over the first two thirds of the act, each a wind-up,
                        // the stroke and a recovery; the middle one comes from a different guard.
                        float p = ActPhase;
                        float raise = 0f; bool on = false;
                        if (p < 0.66f)
                        {
                            // Maps the first two thirds of the act onto three swings: xs is which
                            // swing, xk how far through it.
                            float x = p / 0.66f * 3; int xs = (int)x; float xk = x - xs;
                            on = xs == 1;
                            raise = xk < 0.55f ? Mathf.SmoothStep(0f, 1f, xk / 0.55f) : xk < 0.7f ? 1f - (xk - 0.55f) / 0.15f : 0;
                            float xp = _prevAct / 0.66f * 3; float xkp = xp - (int)xp;
                            // The same-swing test keeps a step into the next swing from counting
                            // as a blow.
                            if ((int)xp == xs && xkp < .7f && xk >= .7f) { Blows++; OnBlow?.Invoke(); }
                        }
                        if (on) { d[(int)Channel.ArmDownR] = -78 + raise * 70; d[(int)Channel.ArmSwingR] = -70; d[(int)Channel.ElbowR] = -40 + raise * 20; d[(int)Channel.TorsoTwist] = 25 * raise - 15; }
                        else { d[(int)Channel.ArmDownR] = -45f; d[(int)Channel.ArmSwingR] = -40f - raise * 110f; d[(int)Channel.ElbowR] = -50f + raise * 30f; }
                        d[(int)Channel.ArmDownL] = 60f; d[(int)Channel.ArmSwingL] = -30f; d[(int)Channel.ElbowL] = -50f;
                        d[(int)Channel.TorsoLean] = 8f + (1f - raise) * 6f;
                        d[(int)Channel.LegL] = -12f; d[(int)Channel.LegR] = 10f;
                        d[(int)Channel.KneeL] = 14f; d[(int)Channel.KneeR] = 8f;
                        // Shared with Lift, which also detects its crossing from this value.
                        _prevAct = p;
                        break;
                    }
                case FigurePose.Spar:
                    {
                        // Attack and guard alternate with each half of the exchange;
                        // ActVariant says which comes first.
                        bool outward = ActPhase < 0.5f == (ActVariant == 0);
                        float s = Mathf.Repeat(ActPhase * 2f, 1f);
                        if (outward)
                        {
                            float a = s < 0.6f ? Mathf.SmoothStep(0f, 1f, s / 0.6f) : 1f - (s - 0.6f) / 0.4f;
                            d[(int)Channel.ArmDownR] = -45f; d[(int)Channel.ArmSwingR] = -40f - a * 100f;
                            d[(int)Channel.ElbowR] = -45f + a * 25f;
                            d[(int)Channel.TorsoLean] = 10f;
                        }
                        else
                        {
                            // The guard is fully in after the first 40% of its half.
                            float into = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s * 2.5f));
                            d[(int)Channel.ArmDownR] = Mathf.Lerp(-60f, -15f, into);
                            d[(int)Channel.ArmSwingR] = Mathf.Lerp(-30f, -85f, into);
                            d[(int)Channel.ElbowR] = Mathf.Lerp(-40f, -80f, into);
                            d[(int)Channel.TorsoLean] = -4f * into;
                        }
                        d[(int)Channel.ArmDownL] = 62f;
                        d[(int)Channel.ArmSwingL] = -35f; d[(int)Channel.ElbowL] = -55f;
                        d[(int)Channel.LegL] = -14f; d[(int)Channel.LegR] = 12f;
                        d[(int)Channel.KneeL] = 18f; d[(int)Channel.KneeR] = 14f;
                        break;
                    }
                case FigurePose.Lift:
                    {
                        // Crouch, grip, lift overhead, put down; the blow is counted as the load comes up.
                        float p = ActPhase;
                        // Crouch over 0 to 0.25 of the act, rise over 0.25 to 0.4, then crouch
                        // again from 0.9 to set the load down.
                        float up = p < 0.25f ? Mathf.SmoothStep(0f, 1f, p / 0.25f) : p < 0.4f ? 1f - Mathf.SmoothStep(0f, 1f, (p - 0.25f) / 0.15f) : p > 0.9f ? Mathf.SmoothStep(0f, 1f, (p - 0.9f) / 0.1f) : 0f;
                        // Overhead from 0.45 to 0.6, held until 0.75, lowered by 0.9.
                        float above = p < 0.45f ? 0f : p < 0.6f ? Mathf.SmoothStep(0f, 1f, (p - .45f) / .15f) : p < 0.75f ? 1f : p < 0.9f ? 1f - Mathf.SmoothStep(0f, 1f, (p - .75f) / .15f) : 0f;
                        // Counted once per act, as the load reaches full height at 0.6.
                        if (_prevAct < 0.6f && p >= .6f) { Blows++; OnBlow?.Invoke(); }
                        _prevAct = p;
                        d[(int)Channel.KneeR] = d[(int)Channel.KneeL] = 3f + up * 95f;
                        d[(int)Channel.LegL] = d[(int)Channel.LegR] = -up * 70f;
                        // The hips are lowered directly with the crouch.
                        d[(int)Channel.HipDrop] = -up * 0.42f;
                        d[(int)Channel.TorsoLean] = up * 32f;
                        // The arms stay down to the grip and only come up the body.
                        float arm = Mathf.Lerp(74f, -62f, above);
                        d[(int)Channel.ArmDownL] = arm;  d[(int)Channel.ArmDownR] = -arm;
                        d[(int)Channel.ArmSwingL] = d[(int)Channel.ArmSwingR] = Mathf.Lerp(-72f - up * 15, -12f, above);
                        d[(int)Channel.ElbowL] = d[(int)Channel.ElbowR] = Mathf.Lerp(-105f + up * 50, -15f, above);
                        d[(int)Channel.NeckPitch] = above * -12f;
                        break;
                    }
                case FigurePose.Block:
                    {
                        // The right arm comes up across into the guard and the left draws in,
                        // eased in over the act.
                        float o = ActPhase;
                        d[(int)Channel.ArmDownR] = Mathf.Lerp(-60f, -10f, o);
                        d[(int)Channel.ArmSwingR] = Mathf.Lerp(-30f, -88f, o); d[(int)Channel.ElbowR] = Mathf.Lerp(-40f, -85f, o);
                        d[(int)Channel.ArmDownL] = Mathf.Lerp(65f, 25f, o);
                        d[(int)Channel.ArmSwingL] = Mathf.Lerp(-30f, -70f, o);
                        d[(int)Channel.ElbowL] = -60f;
                        d[(int)Channel.TorsoLean] = -5f * o;
                        d[(int)Channel.LegL] = -12f; d[(int)Channel.LegR] = 12f;
                        d[(int)Channel.KneeL] = 16f + o * 8f; d[(int)Channel.KneeR] = 12f + o * 8f;
                        break;
                    }
                case FigurePose.Duck:
                    {
                        // A crouch that deepens over the act, arms drawn in, head up.
                        float p = ActPhase;
                        d[(int)Channel.KneeR] = d[(int)Channel.KneeL] = 10f + p * 70f;
                        d[(int)Channel.LegL] = d[(int)Channel.LegR] = -p * 45f;
                        d[(int)Channel.HipDrop] = -p * 0.32f;
                        d[(int)Channel.TorsoLean] = 8f + p * 35f;
                        d[(int)Channel.ArmDownL] = 60f; d[(int)Channel.ArmDownR] = -60f;
                        d[(int)Channel.ArmSwingL] = d[(int)Channel.ArmSwingR] = -40f;
                        d[(int)Channel.ElbowL] = d[(int)Channel.ElbowR] = -70f;
                        d[(int)Channel.NeckPitch] = -p * 20f;
                        break;
                    }
                case FigurePose.Carry:
                    {
                        // Both hands at the load, leaning into the step.
                        d[(int)Channel.ArmDownR] = -15f; d[(int)Channel.ArmSwingR] = -30f; d[(int)Channel.ElbowR] = -125f;
                        d[(int)Channel.ArmDownL] = 20f; d[(int)Channel.ArmSwingL] = -60f; d[(int)Channel.ElbowL] = -110f;
                        d[(int)Channel.TorsoLean] = 6f; d[(int)Channel.TorsoTwist] = -6f;
                        break;
                    }
                case FigurePose.Sit:
                    {
                        // Thighs forward, shins hanging down, arms slack.
                        d[(int)Channel.LegL] = d[(int)Channel.LegR] = -85f;
                        d[(int)Channel.KneeL] = d[(int)Channel.KneeR] = 90f;
                        d[(int)Channel.HipDrop] = -0.45f;
                        d[(int)Channel.ArmDownL] = 70f; d[(int)Channel.ArmDownR] = -70f;
                        d[(int)Channel.ArmSwingL] = d[(int)Channel.ArmSwingR] = -25f;
                        d[(int)Channel.ElbowL] = d[(int)Channel.ElbowR] = -50f;
                        d[(int)Channel.TorsoLean] = 6f;
                        break;
                    }
                case FigurePose.Sleep:
                    {
                        // Lying down, head turned aside, knees a little drawn up, arms low.
                        d[(int)Channel.ArmDownL] = 82f; d[(int)Channel.ArmDownR] = -82f;
                        d[(int)Channel.KneeL] = 6f; d[(int)Channel.KneeR] = 10f;
                        d[(int)Channel.NeckYaw] = 18f; d[(int)Channel.Lie] = 1f;
                        break;
                    }
            }

            // A gesture lays an arc over whatever the pose wants, for its short length.
            if (Gesture != FigureGesture.None)
            {
                _gestureT += dt;
                // A half sine, 0 at both ends and 1 halfway, so a gesture blends in and out
                // without a jump.
                float k = Mathf.Sin(Mathf.Clamp01(_gestureT / _gestureLen) * Mathf.PI);
                switch (Gesture)
                {
                    case FigureGesture.Interact:     // hand out to the other party
                        d[(int)Channel.ArmDownR] = Mathf.Lerp(d[(int)Channel.ArmDownR], -35, k);
                        d[(int)Channel.ArmSwingR] = Mathf.Lerp(d[(int)Channel.ArmSwingR], -75, k);
                        d[(int)Channel.ElbowR] = Mathf.Lerp(d[(int)Channel.ElbowR], -15, k);
                        d[(int)Channel.TorsoLean] += 6 * k; break;
                    case FigureGesture.Explain:            // explaining, the hand working at height
                        d[(int)Channel.ArmDownR] = Mathf.Lerp(d[(int)Channel.ArmDownR], -45, k);
                        d[(int)Channel.ArmSwingR] = Mathf.Lerp(d[(int)Channel.ArmSwingR], -50, k);
                        d[(int)Channel.ElbowR] = Mathf.Lerp(d[(int)Channel.ElbowR], -40 + Mathf.Sin(_gestureT * 7) * 10, k);
                        break;
                    case FigureGesture.RubHands:        // rubbing his hands together
                        d[(int)Channel.ArmDownL] = Mathf.Lerp(d[(int)Channel.ArmDownL], 64, k);
                        d[(int)Channel.ArmDownR] = Mathf.Lerp(d[(int)Channel.ArmDownR], -64, k);
                        d[(int)Channel.ArmSwingL] = Mathf.Lerp(d[(int)Channel.ArmSwingL], -35 + Mathf.Sin(_gestureT * 12) * 6, k);
                        d[(int)Channel.ArmSwingR] = Mathf.Lerp(d[(int)Channel.ArmSwingR], -35 - Mathf.Sin(_gestureT * 12) * 6, k);
                        d[(int)Channel.ElbowL] = Mathf.Lerp(d[(int)Channel.ElbowL], -70, k);
                        d[(int)Channel.ElbowR] = Mathf.Lerp(d[(int)Channel.ElbowR], -70, k);
                        break;
                    case FigureGesture.Nod:             // a nod
                        d[(int)Channel.NeckPitch] += Mathf.Sin(_gestureT * 9) * 10 * k; break;
                    case FigureGesture.Flex:   // both arms up and flexing, stepping from foot to foot
                        d[(int)Channel.ArmSwingL] = Mathf.Lerp(d[(int)Channel.ArmSwingL], -70, k);
                        d[(int)Channel.ArmSwingR] = Mathf.Lerp(d[(int)Channel.ArmSwingR], -70, k);
                        d[(int)Channel.ElbowL] = Mathf.Lerp(d[(int)Channel.ElbowL], -60 - Mathf.Sin(_gestureT * 5) * 30, k);
                        d[(int)Channel.ElbowR] = Mathf.Lerp(d[(int)Channel.ElbowR], -60 + Mathf.Sin(_gestureT * 5) * 30, k);
                        d[(int)Channel.LegL] += -Mathf.Max(0, Mathf.Sin(_gestureT * 4)) * 30 * k;
                        d[(int)Channel.KneeL] += Mathf.Max(0, Mathf.Sin(_gestureT * 4)) * 45 * k;
                        d[(int)Channel.LegR] += -Mathf.Max(0, -Mathf.Sin(_gestureT * 4)) * 30 * k;
                        d[(int)Channel.KneeR] += Mathf.Max(0, -Mathf.Sin(_gestureT * 4)) * 45 * k;
                        d[(int)Channel.NeckPitch] += 8 * k;
                        break;
                }
                if (_gestureT >= _gestureLen)
                {
                    Gesture = FigureGesture.None;
                }
            }

            // The head turns toward whatever the figure is paying attention to, unless it is
            // well behind him.
            if (LookAt != null && Pose != FigurePose.Sleep)
            {
                // Eye height of 1.65 times the figure's scale, aimed at 1.5 times the subject's
                // scale.
                Vector3 from = transform.position + Vector3.up * 1.65f * transform.lossyScale.y;
                Vector3 to = LookAt.position + Vector3.up * 1.5f * LookAt.lossyScale.y - from;
                Vector3 head = transform.InverseTransformDirection(to);
                float flatYaw = Mathf.Atan2(head.x, head.z) * Mathf.Rad2Deg;
                // The 110° cut-off is wider than the clamp below, so a subject between 60° and
                // 110° holds the head at full turn.
                if (Mathf.Abs(flatYaw) < 110f)
                {
                    d[(int)Channel.NeckYaw] = flatYaw;
                    // Looking up gives a negative pitch.
                    d[(int)Channel.NeckPitch] += -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
                }
            }

            // The final clamps apply to every pose, gesture and look: a turn of ±60° and a nod of
            // ±25°.
            d[(int)Channel.NeckYaw] = Mathf.Clamp(d[(int)Channel.NeckYaw], -MaxNeckYaw, MaxNeckYaw);
            d[(int)Channel.NeckPitch] = Mathf.Clamp(d[(int)Channel.NeckPitch], -25f, MaxNeckPitch);
        }
    }
}
