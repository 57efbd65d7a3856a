/*
 * Stages scripted blows between the Red and Blue fighters, points the debug camera at each result,
 * holds the bodies still for screenshots and records pass/fail expectations about wounds, armour,
 * X-ray scenes and performance. Each script is a list of timed acts whose lambdas share captured
 * locals, so a later act reads what an earlier one stored and the timeline order matters. Focus
 * chooses a camera direction by testing candidates against Blocked and Hidden, and starts a freeze
 * through Freeze. SampleFrame must be called every frame: it both releases that freeze and fills
 * the frame-time window that the final performance check averages.
 */
using System; using System.Collections.Generic; using System.IO;
using System.Linq;
using BepInEx;
using GladiatorManager.Cinematic; using GladiatorManager.Core; using GladiatorManager.Domain;
using GladiatorManager.Injury;
using Landfall.TABS;
using UnityEngine;
using static GladiatorManager.TabsBridge.InjurySuite;

namespace GladiatorManager.TabsBridge
{
    /// <summary>The wound showcase: the scripted blows, every camera angle and every freeze
    /// used to photograph and check the injuries.</summary>
    internal static class WoundSuite
    {
        /// <summary>Set while the fighters' bodies are held still for a shot; released once
        /// <see cref="_unfreezeAt"/> has passed.</summary>
        private static bool _frozen;
        /// <summary>
        /// Compared against Time.unscaledTime, so a freeze lasts its real seconds even while slow
        /// motion scales game time down.
        /// </summary>
        private static float _unfreezeAt;
        /// <summary>
        /// Rolling window of the last 600 frame durations in seconds, appended by SampleFrame and
        /// read only by the performance check at the end of Script.
        /// </summary>
        private static readonly List<float> FrameTimes = new List<float>();

        /// <summary>The fighter's own size, so every camera angle and every hit point scales
        /// with a giant or a dwarf instead of being fitted to an average Roman.</summary>
        private static float S(Unit u)
        {
            // Scale is torso length over 0.34, clamped to 0.5..3, and 1 when there is no anatomy.
            // A torso of 0.51 gives 1.5; one of 0.1 gives 0.29, clamped up to 0.5.
            var a = InjurySuite.A(u);
            return a == null ? 1f : Mathf.Clamp(a.TorsoLength / 0.34f, 0.5f, 3f);
        }

        /// <summary>
        /// Picks, among the eleven limb and trunk rigidbodies that are not null, the one whose
        /// centre of mass is closest to p by squared distance. OrderBy is stable, so on a tie the
        /// earlier entry in this list wins; with every body null the result is null.
        /// </summary>
        private static Transform NearestBone(GladiatorAnatomy a, Vector3 p) =>
            new Rigidbody[] { a.Head, a.Torso, a.Hip, a.ArmL, a.ElbowL, a.ArmR, a.ElbowR,
                a.LegL, a.KneeL, a.LegR, a.KneeR }
                .Where(r => r != null).OrderBy(r => (p - r.worldCenterOfMass).sqrMagnitude)
                .Select(r => r.transform).FirstOrDefault();

        /// <summary>
        /// Aims the camera at a point for a given number of seconds, from the first of sixteen
        /// directions that passes both occlusion tests. With freeze set it also holds every fighter
        /// still for the same time.
        /// </summary>
        private static void Focus(Unit u, Vector3 point, float dist, float seconds,
            Vector3? fromDir = null, bool freeze = true)
        {
            var d = CinematicDirector.Instance;
            var a = InjurySuite.A(u);
            // Without a director or anatomy nothing happens, not even the freeze.
            if (d == null || a == null) return;
            // Hold the fighters still while the shot is being taken.
            if (freeze) Freeze(true, seconds);
            // The default view direction runs from the nearest bone's centre of mass out to the
            // point, so the camera faces the surface of the wound rather than the far side of the
            // limb.
            var nearest = NearestBone(a, point);
            var forward = fromDir ?? (nearest != null
                ? point - nearest.GetComponent<Rigidbody>().worldCenterOfMass : a.Forward);
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            // A point lying straight above or on the bone's centre leaves almost no horizontal
            // part, so the fighter's facing is used instead.
            if (forward.sqrMagnitude < 1e-4f) forward = a.Forward;
            // Flattened a second time because the fallback facing may itself tilt up or down.
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            Vector3 away = forward.normalized;
            // The distance scales with the shot (a wide view pulls further back than a close
            // wound) and with the fighter's size; the travel speed with the shot alone.
            float fromDist = Mathf.Max(2.6f, dist * 2.6f) * S(u);
            // dist 0.6 gives 7.2, clamped up to 9; dist 2 gives 24; dist 3 gives 36, clamped down
            // to 30.
            float travel = Mathf.Clamp(dist * 12f, 9f, 30f);
            // Try angles around the point. Every candidate is checked first, so the camera
            // never starts inside a fighter or behind something else.
            Vector3 dir = (away + Vector3.up * 0.4f).normalized * fromDist;
            bool clear = false;
            // The low elevation is tried first. Within it the yaw starts straight out, widens
            // alternately left and right, and ends behind the fighter.
            foreach (float elev in new float[] { 22f, 50f })
            {
                foreach (float ang in new float[]
                    { 0f, 40f, -40f, 80f, -80f, 120f, -120f, 180f })
                {
                    // away is horizontal and unit length, so cos(elev) times the rotated vector
                    // plus sin(elev) times up is already unit length. At 22° that is about 0.93
                    // horizontal and 0.37 vertical.
                    var c = Quaternion.AngleAxis(ang, Vector3.up) * away *
                        Mathf.Cos(elev * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(elev * Mathf.Deg2Rad);
                    var cand = c.normalized * fromDist;
                    // Both tests run outward from the wound to the candidate camera position, so
                    // anything that would sit between lens and wound rejects the angle.
                    if (Blocked(point, point + cand, u) || Hidden(point, point + cand, u)) continue;
                    dir = cand;
                    clear = true;
                    break;
                }
                if (clear) break;
            }
            d.DebugFocus(nearest, point, dir, seconds, travel);
        }

        /// <summary>True when the renderer bounds of the other fighter lie between the two
        /// points.</summary>
        private static bool Hidden(Vector3 from, Vector3 to, Unit self)
        {
            // The ray starts at the wound. A box hit with t below the full length lies before the
            // camera position, not behind it.
            var ray = new Ray(from, (to - from).normalized);
            float dist = (to - from).magnitude;
            foreach (Unit other in new[] { Red, Blue })
            {
                // Only the other fighter is tested here; the fighter's own renderers never hide
                // the shot.
                if (other == null || other == self) continue;
                foreach (var r in other.GetComponentsInChildren<Renderer>())
                {
                    // Disabled renderers and particle renderers are skipped, so flying blood drops
                    // do not count as an obstruction.
                    if (!r.enabled || r is ParticleSystemRenderer) continue;
                    // Bounds grow by 5 cm on each side, which also rejects rays that only graze
                    // the other fighter.
                    var b = r.bounds; b.Expand(0.05f);
                    if (b.IntersectRay(ray, out float t) && t < dist) return true;
                }
            }
            return false;
        }

        /// <summary>True when another fighter or static geometry - the floor, a post, a prop -
        /// lies between the two points, so the camera never films through a body or the sand.</summary>
        private static bool Blocked(Vector3 from, Vector3 to, Unit self)
        {
            var dir = to - from;
            // The cast begins 5 cm out from the wound so that the surface it sits on is not the
            // first hit. It uses a 10 cm sphere, tests all layers (~0) and ignores triggers.
            var hits = Physics.SphereCastAll(from + dir.normalized * 0.05f, 0.1f, dir.normalized,
                dir.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                var u = h.collider != null ? h.collider.GetComponentInParent<Unit>() : null;
                // Any collider belonging to another fighter blocks; the fighter's own body parts
                // never do.
                if (u != null && u != self) return true;
                // Anything that is not a fighter at all: the floor, a post, a prop.
                if (u == null && h.collider != null && h.collider.attachedRigidbody == null
                    && h.distance > 0.01f) return true;
            }
            return false;
        }

        private static void FocusEvent(string tag, Unit u, float dist = 0.75f)
        {
            // With no event stored under the tag the camera does not move. Otherwise it frames the
            // recorded point and holds it for 1.4 s.
            if (InjurySuite.E.TryGetValue(tag, out var e))
                Focus(u, e.Point, dist, 1.4f);
        }

        private static int Patches(Unit u)
        {
            // A null fighter counts as having no patches, so the before/after comparisons still
            // evaluate.
            if (u == null) return 0;
            return u.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Count(s => s.name.StartsWith("GM_Wound"));
        }

        /// <summary>True when every wound patch, measured at its own skinned geometry, still
        /// sits close to its nearest body part.</summary>
        private static bool PatchesAttached(Unit u, out float worst)
        {
            // Stays 0 when the fighter carries no wound patch, so the check then passes.
            worst = 0f;
            var a = InjurySuite.A(u);
            foreach (SkinnedMeshRenderer s in u.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!s.name.StartsWith("GM_Wound")) continue;
                // The patch is skinned into its current pose, so the measurement follows wherever
                // the body has actually moved.
                SkinUtil.Skin(s, s.sharedMesh, out Vector3[] v, out _);
                // Average of the vertex positions; the divisor of at least 1 turns an empty mesh
                // into the origin rather than a division by zero.
                var c = v.Aggregate(Vector3.zero, (acc, p) => acc + p) / Mathf.Max(1, v.Length);
                var nearest = NearestBone(a, c);
                float da = nearest != null
                    ? Vector3.Distance(nearest.GetComponent<Rigidbody>().worldCenterOfMass, c) : 99f;
                worst = Mathf.Max(worst, da);
            }
            // The limit scales with the fighter's size: at scale 1.5 a patch may sit up to 0.9 m
            // from its body part.
            return worst < 0.6f * S(u);
        }

        /// <summary>Counts primitive meshes (Sphere/Cylinder/Cube and the like) on our effect
        /// objects. Those on the spectators are only reported.</summary>
        private static int Primitives()
        {
            // Mesh names that Unity gives its built-in primitives.
            var names = new HashSet<string> { "Sphere", "Cylinder", "Capsule", "Cube", "Quad", "Plane" };
            int ours = 0, foreign = 0;
            var offenders = new HashSet<string>();
            foreach (var mf in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                if (mf.sharedMesh == null || !names.Contains(mf.sharedMesh.name)) continue;
                // Effect meshes count toward the result. Spectator meshes are only counted
                // separately and logged; everything else is ignored.
                if (IsOurs(mf.transform)) ours++;
                else if (mf.GetComponentInParent<Transform>().root.name == "GM_ArenaSpectators")
                {
                    foreign++;
                    offenders.Add(mf.name + ":" + mf.sharedMesh.name);
                }
            }
            if (foreign > 0)
                SelfTest.Write("   game meshes with primitive names on spectators: " + foreign +
                    " (" + string.Join(", ", offenders.ToArray()) + ")");
            // Every skinned renderer in the scene that carries a primitive mesh name is added
            // without an ownership check.
            foreach (var s in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
                if (s.sharedMesh != null && names.Contains(s.sharedMesh.name)) ours++;
            return ours;
        }

        private static bool IsOurs(Transform t)
        {
            // Anything below the spectator root is excluded first, even when one of its ancestors
            // also carries the GM_ prefix.
            for (var c = t; c != null; c = c.parent)
                if (c.name == "GM_ArenaSpectators") return false;
            // Otherwise the transform itself or any ancestor named with the GM_ prefix makes it
            // count.
            for (var c = t; c != null; c = c.parent)
                if (c.name.StartsWith("GM_")) return true;
            return false;
        }

        /// <summary>Per-frame sampling for the performance check; also releases the freeze
        /// of <see cref="Freeze"/> once its time is up.</summary>
        public static void SampleFrame(float dt)
        {
            FrameTimes.Add(dt);
            // Once the window is full, the oldest sample is dropped before the next one is kept.
            if (FrameTimes.Count > 600) FrameTimes.RemoveAt(0);
            if (_frozen && Time.unscaledTime >= _unfreezeAt) Freeze(false, 0f);
        }

        /// <summary>
        /// Holds only the bodies this class switched to kinematic. Bodies that were already
        /// kinematic are left out, so releasing the freeze does not wake them.
        /// </summary>
        private static readonly List<Rigidbody> FrozenBodies = new List<Rigidbody>();

        /// <summary>Holds every fighter's rigidbodies static for a while, which is what makes
        /// a still frame of something that was moving.</summary>
        private static void Freeze(bool on, float seconds)
        {
            if (on)
            {
                // A repeated freeze resets the deadline to now plus the new duration; this may
                // shorten a longer hold that is still running.
                _unfreezeAt = Time.unscaledTime + seconds;
                // When a freeze is already active, the bodies are not collected a second time.
                if (_frozen) return;
                FrozenBodies.Clear();
                foreach (Unit u in new[] { Red, Blue })
                    if (u != null)
                        foreach (var r in u.GetComponentsInChildren<Rigidbody>())
                            if (!r.isKinematic) { r.isKinematic = true; FrozenBodies.Add(r); }
                _frozen = true;
            }
            else
            {
                // Bodies destroyed meanwhile are skipped.
                foreach (var r in FrozenBodies)
                    if (r != null) r.isKinematic = false;
                // The list is cleared so that the next freeze starts from only the bodies it
                // changes itself.
                FrozenBodies.Clear();
                _frozen = false;
            }
        }

        // ----------------------------------------------------------------- scripts

        public static List<Act> ArmorScript()
        {
            // chest, hit and mark are captured by the lambdas below. chest is set at 1.0 and
            // reused at 2.3; hit and mark are set at 3.6, and mark is read again at 9.2.
            Vector3 chest = Vector3.zero;
            InjuryEvent hit = null;
            Renderer mark = null;
            return new List<Act>
            {
                At(0.6f, Passive),
                At(1.0f, () => {
                    var a0 = InjurySuite.A(Red);
                    PointFor(a0, BodyRegion.Chest, out _, out chest);
                    // A front view of the chest, the first of the before/after pair.
                    Focus(Red, chest, 0.6f, 1.2f, a0.Forward);
                }),
                At(1.6f, () => {
                    SelfTest.ShotNow("a01_cuirass_before_front");
                }),
                At(2.3f, () => { Focus(Red, chest, 0.6f, 1.2f, InjurySuite.A(Red).Right); }),
                At(2.9f, () => { SelfTest.ShotNow("a02_cuirass_before_side"); }),
                At(3.6f, () => {
                    // The counters are captured before the blow, so each expectation checks only
                    // the change this blow caused.
                    int dents = InjuryVisuals.ArmorDents, marks = InjuryVisuals.ArmorMarks;
                    hit = Hit("mace_cuirass", Red, Blue, BodyRegion.Chest, DamageKind.Blunt, true, 160);
                    // The same scale S(Red) would compute. At a torso of 0.34 it is 1, allowing
                    // the dent centre to sit up to 0.15 m from the contact point.
                    float t = Mathf.Clamp(InjurySuite.A(Red).TorsoLength / 0.34f, 0.5f, 3f);
                    float off = hit != null
                        ? Vector3.Distance(WoundDecals.LastDentCentre, hit.Point) : 99f;
                    Expect(hit != null && hit.Covered && !hit.Penetrated,
                        "mace stopped by the metal cuirass (covered, not penetrated)");
                    Expect(InjuryVisuals.ArmorDents > dents && WoundDecals.LastDentVertices > 0,
                        "the cuirass mesh is really dented (" + WoundDecals.LastDentInfo + ")");
                    Expect(off < 0.15f * t,
                        "dent centred at the actual point of impact (" + off.ToString("F3") +
                        " m from the contact)");
                    Expect(InjuryVisuals.ArmorMarks > marks, "scuffed rim mark added on the metal");
                    // Keeps the most recently listed armour renderer on Red; it may be null, and
                    // then the movement check at 9.2 fails.
                    mark = Red.GetComponentsInChildren<Renderer>().LastOrDefault(r =>
                        r.name.StartsWith("GM_Wound_Armor") ||
                        r.name.StartsWith("GM_Mark_Armor"));
                }),
                At(3.9f, () => {
                    Focus(Red, WoundDecals.LastDentCentre, 0.6f, 1.2f, InjurySuite.A(Red).Forward);
                }),
                At(4.5f, () => {
                    SelfTest.ShotNow("a03_cuirass_after_front");
                }),
                At(5.2f, () => { Focus(Red, WoundDecals.LastDentCentre, 0.6f, 1.2f, InjurySuite.A(Red).Right); }),
                At(5.8f, () => { SelfTest.ShotNow("a04_cuirass_after_side"); }),
                // The fighter keeps moving: the dent rides the cuirass with him.
                At(8.3f, () => {
                    // freeze is false so the fighter keeps moving while the camera follows for 0.5
                    // s.
                    Focus(Red, InjurySuite.A(Red).Torso.worldCenterOfMass, 1.2f, 0.5f,
                        InjurySuite.A(Red).Forward, false);
                }),
                At(8.5f, () => { SelfTest.ShotNow("a05_cuirass_moving_1"); }),
                At(8.65f, () => {
                    Focus(Red, InjurySuite.A(Red).Torso.worldCenterOfMass, 1.2f, 0.5f,
                        InjurySuite.A(Red).Forward, false);
                }),
                At(8.9f, () => { SelfTest.ShotNow("a06_cuirass_moving_2"); }),
                At(9.2f, () => {
                    // A skinned mark is measured at its skinned vertices, any other at its bounds.
                    bool onBody = false;
                    float off = 99f;
                    if (mark is SkinnedMeshRenderer sk)
                    {
                        SkinUtil.Skin(sk, sk.sharedMesh, out Vector3[] v, out _);
                        off = Vector3.Distance(v.Aggregate(Vector3.zero, (acc, p) => acc + p)
                            / Mathf.Max(1, v.Length), InjurySuite.A(Red).Torso.worldCenterOfMass);
                        onBody = off < 0.6f;
                    }
                    else if (mark != null)
                    {
                        off = Vector3.Distance(mark.bounds.center, InjurySuite.A(Red).Torso.worldCenterOfMass);
                        onBody = off < 0.6f;
                    }
                    Expect(onBody, "the dent mark stays on the cuirass while the fighter moves (" +
                        off.ToString("F2") + " m from the torso)");
                }),
                At(10.0f, () => {
                    // The closing blow, tagged "end", to the head with the brain as organ.
                    Hit("end", Blue, Red, BodyRegion.Head, DamageKind.Pierce, false, 260, Organ.Brain);
                }),
            };
        }

        /// <summary>One spear thrust per organ, each shown in the X-ray scene, photographed and
        /// checked to animate afterwards.</summary>
        public static List<Act> XRayScript()
        {
            // A passive opening act, then three acts per organ case, then the mesh export and the
            // closing blow.
            var acts = new List<Act> { At(0.6f, Passive) };
            var cases = new[]
            {
                new { Tag = "lung", Region = BodyRegion.Chest, Organ = Organ.LungR, Raw = 80f },
                new { Tag = "liver", Region = BodyRegion.Abdomen, Organ = Organ.Liver, Raw = 80f },
                new { Tag = "kidney", Region = BodyRegion.Abdomen, Organ = Organ.KidneyL, Raw = 80f },
                new { Tag = "heart", Region = BodyRegion.Chest, Organ = Organ.Heart, Raw = 60f },
                new { Tag = "brain", Region = BodyRegion.Head, Organ = Organ.Brain, Raw = 40f },
            };
            // Case start times are 1.5, 5.1, 8.7, 12.3 and 15.9 s, each 3.6 s after the previous
            // one.
            float t = 1.5f;
            for (int k = 0; k < cases.Length; k++)
            {
                var c = cases[k];
                // The for variable is shared by every lambda, so a per-iteration copy is needed
                // for the shot names; c is already fresh on each iteration.
                int idx = k;
                float t0 = t + k * 3.6f;
                // Written by the hit act and read by the act 0.9 s later, so that act measures how
                // far the organ's scale has changed since the hit.
                Vector3 scale0 = Vector3.zero;
                acts.Add(At(t0, () =>
                {
                    // As in the other scripts, the first fighter passed to Hit is the one the
                    // checks then inspect, here Blue.
                    var ev = Hit(c.Tag, Blue, Red, c.Region, DamageKind.Pierce, false, c.Raw, c.Organ);
                    var director = CinematicDirector.Instance;
                    var s = director != null ? director.CurrentXRay : null;
                    Expect(ev != null && ev.OrganHit == c.Organ,
                        "spear reaches the " + c.Organ + " (" +
                        (ev == null ? "-" : ev.OrganHit + " " + ev.OrganDamage.ToString("F2")) + ")");
                    Expect(s != null, "X-ray scene for the " + c.Organ);
                    if (s == null) return;
                    Expect(s.OrgansShown == 7,
                        "all 7 organ models in the scene (" + s.OrgansShown + ")");
                    var a = InjurySuite.A(Blue);
                    // Same size scale as S; it widens the allowed distance for each organ.
                    float uu = Mathf.Clamp(a.TorsoLength / 0.34f, 0.5f, 3f);
                    var misplaced = new List<string>();
                    foreach (var kv in s.Organs)
                    {
                        var mf = kv.Value.GetComponent<MeshFilter>();
                        int tris = mf != null && mf.sharedMesh != null ? mf.sharedMesh.triangles.Length / 3 : 0;
                        // The brain is measured against the skull centre. Every other organ is
                        // measured against a point 0.55 torso lengths up the torso from its
                        // position.
                        var basis = kv.Key == Organ.Brain ? a.SkullCenter
                            : a.Torso.position + a.Up * 0.55f * a.TorsoLength;
                        float d = Vector3.Distance(kv.Value.position, basis);
                        // An organ passes with at least 150 triangles, a mesh not named Sphere,
                        // and a distance within 0.25 (brain) or 0.45 of the scale. A missing
                        // MeshFilter gives 0 triangles, and the && stops before the mesh is
                        // accessed.
                        if (tris >= 150 && !mf.sharedMesh.name.StartsWith("Sphere") &&
                            d <= (kv.Key == Organ.Brain ? 0.25f : 0.45f) * uu) continue;
                        misplaced.Add(kv.Key + " tris=" + tris + " d=" + d.ToString("F2"));
                    }
                    Expect(misplaced.Count == 0, "organ models are real meshes inside their body part" +
                        (misplaced.Count > 0 ? ": " + string.Join(", ", misplaced.ToArray()) : ""));
                    scale0 = s.Organs[c.Organ].localScale;
                    if (c.Organ == Organ.Brain)
                        Expect(s.SkullCutaway > 0, "skull cap cut away to show the brain (" + s.SkullCutaway + " triangles)");
                }));
                acts.Add(At(t0 + 0.45f, () => { SelfTest.ShotNow("x" + (idx + 1) + "_" + c.Tag); }));
                acts.Add(At(t0 + 0.9f, () => {
                    var director = CinematicDirector.Instance;
                    var s2 = director != null ? director.CurrentXRay : null;
                    // If the organ is gone from the later scene, the old scale is reused, so the
                    // change is 0 and the animation check fails.
                    var sc2 = s2 != null && s2.Organs.ContainsKey(c.Organ) ? s2.Organs[c.Organ].localScale : scale0;
                    Expect(s2 != null && (sc2 - scale0).magnitude > 0.0001f,
                        "the hit " + c.Organ + " animates (scale " + scale0.x.ToString("F3") +
                        " -> " + sc2.x.ToString("F3") + ")");
                    // The heart gets one extra shot at this later moment.
                    if (c.Organ == Organ.Heart) SelfTest.ShotNow("x" + (idx + 1) + "b_heart_beat");
                }));
            }
            // The organ models are exported so they can be inspected outside the game.
            acts.Add(At(t + cases.Length * 3.6f + 0.5f, () => {
                // Exported to a GladiatorManager/organs_obj folder under the BepInEx root; the log
                // line lists the triangle count of every Organ value.
                string d = Path.Combine(Path.Combine(Paths.BepInExRootPath, "GladiatorManager"), "organs_obj");
                OrganMeshes.ExportObj(d);
                SelfTest.Write("   organ models exported to " + d + ": " +
                    string.Join(", ", ((Organ[])Enum.GetValues(typeof(Organ))).Select(o =>
                        o.ToString() + " " + OrganMeshes.Triangles(o) + " tris").ToArray()));
            }));
            // At 21 s, the same closing blow as in the other scripts.
            acts.Add(At(t + cases.Length * 3.6f + 1.5f, () => {
                Hit("end", Blue, Red, BodyRegion.Head, DamageKind.Pierce, false, 260, Organ.Brain);
            }));
            return acts;
        }

        public static List<Act> Script()
        {
            // Blue takes the skin wounds and Red the armour blows. The checks on wound patches
            // rely on every earlier patch still existing when the later acts run.
            return new List<Act>
            {
                At(0.6f, Passive),

                At(1.0f, () => {
                    var e = Hit("light_cut", Blue, Red, BodyRegion.ForearmR, DamageKind.Cut, false, 50);
                    Expect(e != null && e.After == InjuryState.Cut,
                        "light sword cut (" + (e == null ? "-" : e.After.ToString()) + ")");
                }),
                At(1.2f, () => { FocusEvent("light_cut", Blue, 1.2f); }),
                At(1.9f, () => {
                    Expect(Patches(Blue) >= 1, "cut drawn on the skin (" + Patches(Blue) + " patches)");
                    SelfTest.ShotNow("w01_light_cut");
                }),
                At(3.0f, () => {
                    var e = Hit("deep_cut", Blue, Red, BodyRegion.Chest, DamageKind.Cut, true, 150);
                    Expect(e != null && e.After == InjuryState.DeepWound,
                        "deep sword wound (" + (e == null ? "-" : e.After.ToString()) + ")");
                }),
                At(3.2f, () => { FocusEvent("deep_cut", Blue, 1.1f); }),
                At(3.9f, () => { SelfTest.ShotNow("w02_deep_cut"); }),
                At(5.0f, () => {
                    var e = Hit("stab", Blue, Red, BodyRegion.Abdomen, DamageKind.Pierce, false, 110);
                    // Accepts DeepWound or any state ordered after it in the enum.
                    Expect(e != null && !(e.After < InjuryState.DeepWound), "spear stab (" + (e == null ? "-" : e.After.ToString()) + ")");
                }),
                At(5.2f, () => { FocusEvent("stab", Blue, 1.1f); }),
                At(5.9f, () => { SelfTest.ShotNow("w03_stab"); }),

                At(7.0f, () => {
                    int before = Patches(Blue);
                    var e = Hit("bruise", Blue, Red, BodyRegion.UpperArmL, DamageKind.Blunt, true, 55);
                    Expect(e != null && e.After == InjuryState.Bruised && Patches(Blue) > before,
                        "mace bruise drawn on the skin (" + (e == null ? "-" : e.After.ToString()) +
                        ", patches " + before + " -> " + Patches(Blue) + ")");
                }),
                At(7.2f, () => { FocusEvent("bruise", Blue, 0.8f); }),
                At(7.9f, () => { SelfTest.ShotNow("w04_bruise"); }),
                At(9.0f, () => {
                    var e = Hit("leg_fracture", Blue, Red, BodyRegion.ShinR, DamageKind.Blunt, true, 170);
                    // A fracture must also cut the movement multiplier below 0.9.
                    Expect(e != null && !(e.After < InjuryState.Fractured) &&
                        Blue.GetComponent<GladiatorRuntime>().InjuryMove < 0.9f,
                        "hammer breaks the shin (" + (e == null ? "-" : e.After.ToString()) +
                        ", move ×" + Blue.GetComponent<GladiatorRuntime>().InjuryMove.ToString("F2") + ")");
                }),
                At(9.2f, () => { FocusEvent("leg_fracture", Blue, 1.2f); }),
                At(9.9f, () => { SelfTest.ShotNow("w05_leg_fracture"); }),

                // Every wound above is still on the body.
                At(11.0f, () => {
                    Focus(Blue, InjurySuite.A(Blue).Torso.worldCenterOfMass, 2f, 1.4f,
                        InjurySuite.A(Blue).Forward);
                }),
                At(11.7f, () => {
                    // Five patches matches the five blows dealt so far; a lower count means a
                    // later wound replaced an earlier one.
                    Expect(Patches(Blue) >= 5, "every wound stays visible, none replaced (" +
                        Patches(Blue) + " patches)");
                    SelfTest.ShotNow("w06_multiple_wounds");
                }),

                // The wounds stay where they were put when the fighter walks a few paces.
                At(14.0f, () => {
                    // Runs 2.3 s after the last hit, so the fighter has had time to move before
                    // the patches are measured.
                    bool ok = PatchesAttached(Blue, out float off);
                    Expect(ok, "wounds follow the body while moving (farthest patch " +
                        off.ToString("F2") + " m from its body part)");
                    Focus(Blue, InjurySuite.A(Blue).Torso.worldCenterOfMass, 2f, 1.4f,
                        InjurySuite.A(Blue).Forward);
                }),
                At(14.6f, () => { SelfTest.ShotNow("w07_after_moving"); }),

                // The game's own fall puts the fighter on the ground.
                At(15.2f, () => {
                    // Setting the game's fall timer makes the fighter collapse; the attachment
                    // check follows 1.2 s later, once it is down.
                    if (Blue.data != null) Blue.data.fallTime = 3f;
                }),
                At(16.4f, () => {
                    bool ok = PatchesAttached(Blue, out float off);
                    Expect(ok, "wounds stay on the ragdoll when it falls (farthest " + off.ToString("F2") + " m)");
                    // Adding an upward part to the facing sets a higher starting direction for the
                    // camera over the fallen body.
                    Focus(Blue, InjurySuite.A(Blue).Torso.worldCenterOfMass, 2.2f, 1.4f,
                        Vector3.up * 0.6f + InjurySuite.A(Blue).Forward);
                }),
                At(17.0f, () => { SelfTest.ShotNow("w08_ragdoll_fall"); }),

                At(18.5f, () => {
                    // Passes only when the fighter is still bleeding and at least one splat has
                    // reached the ground.
                    Expect(InjurySuite.A(Blue).BleedRate > 0f && InjuryVisuals.GroundSplats > 0,
                        "bleeding: drops and blood on the sand (" + InjuryVisuals.GroundSplats + " splats, " +
                        InjuryVisuals.LiveParticles() + " drops alive)");
                    Focus(Blue, InjurySuite.A(Blue).Hip.position, 3f, 1.4f,
                        InjurySuite.A(Blue).Forward + Vector3.up * 0.8f);
                }),
                At(19.1f, () => { SelfTest.ShotNow("w09_bleeding"); }),

                At(20.0f, () => {
                    Hit("sever", Blue, Red, BodyRegion.ForearmL, DamageKind.Cut, true, 260);
                    Expect(InjurySuite.A(Blue).Regions[BodyRegion.ForearmL].Severed &&
                        GladiatorDismemberment.LastPieceTriangles > 0 &&
                        GladiatorDismemberment.LastCapTriangles > 0,
                        "forearm cut off the mesh: piece " +
                        GladiatorDismemberment.LastPieceTriangles + " triangles, stump cap " +
                        GladiatorDismemberment.LastCapTriangles + " triangles, " +
                        GladiatorDismemberment.LastMeshesCut + " meshes cut");
                }),
                At(20.2f, () => {
                    var body = SkinUtil.Body(Blue);
                    Expect(body != null && body.sharedMaterials.Any(
                        m => m != null && m.name.Contains("StumpCap")),
                        "the body keeps a cut surface where the forearm was");
                    var an = InjurySuite.A(Blue);
                    // The camera direction runs from the upper-arm bone to the elbow, so it looks
                    // back along the arm at the cut surface.
                    var elb = an.MeshBones["M_Elbow_Left"].position;
                    Focus(Blue, elb, 0.8f, 1.4f, elb - an.MeshBones["M_Arm_Left"].position);
                }),
                At(20.9f, () => { SelfTest.ShotNow("w10_stump"); }),
                At(21.6f, () => {
                    var piece = GameObject.Find("GM_Severed_ForearmL");
                    Expect(piece != null && piece.GetComponentsInChildren<MeshRenderer>().Length != 0,
                        "the severed forearm lies on the ground as a real piece of the model");
                    if (piece != null)
                    {
                        // Calls the director directly instead of Focus, so there is no freeze and
                        // no occlusion test. The camera is placed 1.1 × scale up and forward of
                        // the piece and given a travel value of 32.
                        CinematicDirector.Instance.DebugFocus(piece.transform,
                            piece.GetComponentInChildren<MeshRenderer>().bounds.center,
                            (Vector3.up + InjurySuite.A(Blue).Forward).normalized * 1.1f *
                                S(Blue), 1.4f, 32f);
                    }
                }),
                At(22.3f, () => { SelfTest.ShotNow("w10b_severed_piece"); }),

                // A sword on the helmet leaves only a scratch on the metal.
                At(23.5f, () => {
                    int marks = InjuryVisuals.ArmorMarks;
                    var e = Hit("helmet", Red, Blue, BodyRegion.Head, DamageKind.Cut, false, 35);
                    // Red is struck here; the blow passes only if the helmet stops it and a new
                    // armour mark appears.
                    Expect(e != null && e.Covered && !e.Penetrated && InjuryVisuals.ArmorMarks > marks,
                        "sword on the helmet leaves a scratch, no open wound on the metal");
                    // With no event the camera falls back to the skull centre.
                    Focus(Red, e != null ? e.Point : InjurySuite.A(Red).SkullCenter, 1.3f, 1.4f);
                }),
                At(24.2f, () => { SelfTest.ShotNow("w11_helmet_scratch"); }),

                At(25.0f, () => {
                    int marks = InjuryVisuals.ArmorMarks;
                    var e = Hit("cuirass", Red, Blue, BodyRegion.Chest, DamageKind.Blunt, true, 120);
                    Expect(e != null && e.Covered && InjuryVisuals.ArmorMarks > marks, "mace dents the cuirass");
                    Focus(Red, e != null ? e.Point : InjurySuite.A(Red).Torso.position, 1.5f, 1.4f);
                }),
                At(25.7f, () => { SelfTest.ShotNow("w11b_cuirass_dent"); }),

                // The X-ray: the game skeleton on the victim and a visible fracture.
                At(27.0f, () => {
                    // The X-ray mode is switched on before the blow, so this hit is shown on the
                    // skeleton.
                    GladiatorManager.Core.Mod.Injury.XRay = true;
                    Hit("xray", Blue, Red, BodyRegion.UpperArmR, DamageKind.Blunt, true, 170);
                    var sr = CinematicDirector.Instance;
                    Expect(sr != null && sr.XRayActive && sr.LastXRayBone == "M_Arm_Right" && sr.LastXRayBreaks,
                        "X-ray: game skeleton on the victim, the right upper arm bone breaks (" +
                        (sr != null ? sr.LastXRayBone + " breaks=" + sr.LastXRayBreaks : "-") + ")");
                }),
                At(27.5f, () => {
                    // Half a second after the hit, time must be slowed below 0.15 while the
                    // effects still run.
                    Expect(Time.timeScale < 0.15f, "effects keep running in slow motion (×" +
                        Time.timeScale.ToString("F2") + ", " + InjuryVisuals.LiveParticles() + " drops)");
                    SelfTest.ShotNow("w12_xray_fracture");
                }),
                At(28.0f, () => { SelfTest.ShotNow("w13_xray_late"); }),

                At(30.0f, () => {
                    // Both figures are in seconds over up to the last 600 frames; the threshold of
                    // 0.04 s is 40 ms, and the log prints them in ms.
                    float avg = FrameTimes.Count > 0 ? FrameTimes.Average() : 0f;
                    float worst = FrameTimes.Count > 0 ? FrameTimes.Max() : 0f;
                    SelfTest.Write(string.Format(
                        "   perf: avg frame {0:F1} ms, worst {1:F1} ms over {2} frames; wound patches {3}, armour marks {4}, ground splats {5}, live drops {6}",
                        avg * 1000f, worst * 1000f, FrameTimes.Count, WoundDecals.Created,
                        InjuryVisuals.ArmorMarks, InjuryVisuals.GroundSplats, InjuryVisuals.LiveParticles()));
                    Expect(avg < 0.04f, "frame time stays playable with all effects (avg " +
                        (avg * 1000f).ToString("F1") + " ms)");
                    Expect(InjuryVisuals.LiveParticles() < 1500, "particle count bounded");
                    // Any primitive-named mesh counted as ours fails this check.
                    int prims = Primitives();
                    Expect(prims == 0, "no primitive spheres/cylinders/cubes anywhere in our effects (" + prims + ")");
                    Focus(Blue, InjurySuite.A(Blue).Torso.worldCenterOfMass, 2.4f, 1.4f,
                        InjurySuite.A(Blue).Forward);
                }),
                At(30.6f, () => { SelfTest.ShotNow("w14_final_state"); }),
                At(31.5f, () => {
                    // The same closing blow as the other two scripts.
                    Hit("end", Blue, Red, BodyRegion.Head, DamageKind.Pierce, false, 260, Organ.Brain);
                }),
            };
        }
    }
}
