using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using GladiatorManager.TabsBridge;
using UnityEngine;

namespace GladiatorManager.Cinematic
{
    /// <summary>
    /// The victim, transparent, and the part that was hit.
    ///
    /// The body is the game's own skeleton — the mesh the enemy skeletons walk
    /// around with, bind poses and all, so it deforms with every animation — and
    /// it is skinned to the victim's own bones: every vertex with its dominant
    /// bone at the hit region is tinted red, the more the closer it is to the hit.
    /// The victim itself is one transparent ghost layer, so the skeleton stays
    /// readable through them.
    ///
    /// Fractures below ArmorBroken appear in mid-fight and look like ordinary
    /// hits, so they are spelled out on screen by <see cref="Caption"/>.
    /// </summary>
    internal class XRayScene : IDisposable
    {
        const string SkeletonUnit = "UNIT_HALLOWEEN_SKELETONWARRIOR";

        static SkinnedMeshRenderer _template;
        static Material _ghost;

        readonly GladiatorAnatomy _a;
        readonly InjuryEvent _ev;
        readonly GameObject _root;
        readonly List<KeyValuePair<Renderer, bool>> _hidden = new List<KeyValuePair<Renderer, bool>>();
        readonly List<KeyValuePair<Renderer, Material[]>> _swapped = new List<KeyValuePair<Renderer, Material[]>>();
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        Transform _breakBone;
        Vector3 _breakAxis;
        float _age;
        bool _disposed;

        /// <summary>
        /// Built counts only successful constructions. Restored counts every first Dispose,
        /// including those of failed builds.
        /// </summary>
        public static int Built, Restored;

        /// <summary>Triangles cut out of the skull's upper cap, to show the brain.</summary>
        public int SkullCutaway { get; private set; }
        /// <summary>The named bone of the struck region.</summary>
        public string BrokenSegment { get; private set; }
        /// <summary>Whether the bone is rigged to fold at the struck point.</summary>
        public bool Breaks { get { return _breakBone != null; } }

        /// <summary>the 3D organs shown this scene, and where they are parented</summary>
        public Dictionary<Organ, Transform> Organs { get { return _organs; } }
        public int OrgansShown { get { return _organs.Count; } }
        readonly Dictionary<Organ, Transform> _organs = new Dictionary<Organ, Transform>();
        readonly Dictionary<Organ, Vector3> _organScale = new Dictionary<Organ, Vector3>();
        Mesh _hitOrganMesh;
        Color[] _hitOrganColors;

        public XRayScene(InjuryEvent ev)
        {
            _ev = ev;
            _a = ev.Victim;
            if (_a == null || !_a.RigOk) throw new InvalidOperationException("victim rig not available");
            var template = Template();
            if (template == null) throw new InvalidOperationException("skeleton model not found in the game content");

            _root = new GameObject("GM_XRay");
            try
            {
                BuildSkeleton(template);
                BuildOrgans(template);
                ShellVictim();
                Built++;
            }
            catch
            {
                // Restores any renderers already hidden or ghosted and destroys what was created,
                // then rethrows.
                Dispose();
                throw;
            }
        }

        static SkinnedMeshRenderer Template()
        {
            // Cached for all scenes. Neither the template nor the ghost material is in _owned, so
            // Dispose never destroys them.
            if (_template != null) return _template;
            var unit = ContentLookup.Blueprint(SkeletonUnit);
            var baseGo = unit != null ? unit.UnitBase : null;
            if (baseGo == null) return null;
            // The game holds several skeleton LODs; the highest is the one you see.
            _template = baseGo.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(s => s.sharedMesh != null && s.sharedMesh.isReadable
                         && s.sharedMesh.name.Contains("Skeleton"))
                .OrderByDescending(s => s.sharedMesh.vertexCount)
                .FirstOrDefault();
            return _template;
        }

        static Material Ghost()
        {
            if (_ghost != null) return _ghost;
            var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader is null) shader = Shader.Find("Sprites/Default");
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "GM_XRayGhost" };
            tex.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            tex.Apply();
            // Queue 3000 puts the ghost with the transparent geometry, so it blends over what is
            // behind it.
            _ghost = new Material(shader) { name = "GM_XRay_Ghost", mainTexture = tex, renderQueue = 3000 };
            // The particle shader tints through _TintColor. The fallback shader uses the plain
            // material colour instead.
            if (_ghost.HasProperty("_TintColor")) _ghost.SetColor("_TintColor", new Color(0.25f, .5f, .9f, .16f));
            else _ghost.color = new Color(0.35f, .62f, 1f, 0.18f);
            return _ghost;
        }

        // ---------------------------------------------------------------
        // The skeleton, with the part that was hit tinted red

        public static string BoneFor(BodyRegion r)
        {
            switch (r)
            {
                case BodyRegion.Head: return "M_Head";
                case BodyRegion.Neck: return "M_Neck";
                case BodyRegion.Chest:
                case BodyRegion.Abdomen: return "M_Torso";
                case BodyRegion.Pelvis: return "M_Hip";
                case BodyRegion.UpperArmL: return "M_Arm_Left";
                case BodyRegion.ForearmL: return "M_Elbow_Left";
                case BodyRegion.HandL: return "M_Hand_Left";
                case BodyRegion.UpperArmR: return "M_Arm_Right";
                case BodyRegion.ForearmR: return "M_Elbow_Right";
                case BodyRegion.HandR: return "M_Hand_Right";
                case BodyRegion.ThighL: return "M_Leg_Left";
                case BodyRegion.ShinL: return "M_Knee_Left";
                case BodyRegion.FootL: return "M_Foot_Left";
                case BodyRegion.ThighR: return "M_Leg_Right";
                case BodyRegion.ShinR: return "M_Knee_Right";
                // Also covers any region not listed above.
                default: return "M_Foot_Right";
            }
        }

        // ---------------------------------------------------------------

        /// <summary>the segment below a bone — the part that folds away at a fracture, so
        /// the break shows on the bone itself instead of only as a vertex tint</summary>
        static string ChildOf(string bone)
        {
            switch (bone)
            {
                case "M_Arm_Left": return "M_Elbow_Left";
                case "M_Elbow_Left": return "M_Hand_Left";
                case "M_Arm_Right": return "M_Elbow_Right";
                case "M_Elbow_Right": return "M_Hand_Right";
                case "M_Leg_Left": return "M_Knee_Left";
                case "M_Knee_Left": return "M_Foot_Left";
                case "M_Leg_Right": return "M_Knee_Right";
                case "M_Knee_Right": return "M_Foot_Right";
                case "M_Neck": return "M_Head";
                // Hands, feet, head, torso and hip have no segment below them, so a fracture there
                // only tints.
                default: return null;
            }
        }

        void BuildSkeleton(SkinnedMeshRenderer template)
        {
            // Instantiate the mesh too, otherwise the template's vertex colours and
            // weights are shared with the changes we are about to make.
            var mesh = UnityEngine.Object.Instantiate(template.sharedMesh);
            mesh.name = "GM_XRaySkeleton";
            _owned.Add(mesh);
            var names = template.bones.Select(b => b != null ? b.name : "").ToList();
            var bones = new List<Transform>();
            foreach (var n in names)
            {
                Transform t;
                // Every template bone must exist on the victim rig. Otherwise construction fails,
                // and the catch below undoes everything done so far.
                if (!_a.MeshBones.TryGetValue(n, out t) || t == null)
                    throw new InvalidOperationException("victim has no bone " + n);
                bones.Add(t);
            }
            var bindposes = mesh.bindposes.ToList();

            // The segment that was hit.
            string seg = BoneFor(_ev.Region);
            int hitBone = names.IndexOf(seg);
            BrokenSegment = seg;

            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            var colors = mesh.colors32;
            // A mesh without one colour per vertex starts from a uniform bone colour.
            if (colors.Length != verts.Length)
                colors = Enumerable.Repeat(new Color32(236, 230, 214, 255), verts.Length).ToArray();

            // --- FRACTURE ---------------------------------------------------
            // At a real fracture (Fractured and worse) the vertices beyond the
            // break line are re-assigned to a new bone placed exactly there, so
            // the mesh folds where the bone actually broke instead of only
            // recolouring. A scratch renderer gives SkinUtil the victim's live pose
            // to skin with.
            bool breaking = _ev.After == InjuryState.Fractured || _ev.After == InjuryState.Crushed
                         || _ev.After == InjuryState.Severed || _ev.After == InjuryState.Destroyed;
            {
                // SkinUtil skins through a renderer bound to the victim's bones. The probe exists
                // only for that and is destroyed straight after.
                var probeGo = new GameObject("tmp");
                var probe = probeGo.AddComponent<SkinnedMeshRenderer>();
                probe.sharedMesh = mesh;
                probe.bones = bones.ToArray();
                Vector3[] worldNow; Vector3[] _n;
                SkinUtil.Skin(probe, mesh, out worldNow, out _n);
                UnityEngine.Object.Destroy(probeGo);

                // Stays -1 when the template has no bone of that name; then nothing is tinted or
                // folded.
                if (hitBone >= 0)
                {
                    var hb = bones[hitBone];
                    for (int v = 0; v < verts.Length; v++)
                    {
                        if (SkinUtil.Dominant(weights[v]) != hitBone) continue;
                        float d = Vector3.Distance(worldNow[v], _ev.Point);
                        // Tint weight falls to zero at 0.22 × max(0.5, TorsoLength / 0.34). For
                        // example, a torso of 0.34 gives a radius of 0.22, and a vertex 0.11 from
                        // the hit gets t = 0.5. A torso below 0.17 clamps the radius to 0.11.
                        float t = Mathf.Clamp01(1f - d / (0.22f * Mathf.Max(0.5f, _a.TorsoLength / 0.34f)));
                        var c = colors[v];
                        // Even at t = 0, every vertex of the hit bone moves 25% toward red and 15%
                        // toward the dark green and blue, so the whole segment reads as hit. Only
                        // at t = 1 does it reach full red.
                        colors[v] = new Color32(
                            (byte)Mathf.Lerp(c.r, 255f, 0.25f + 0.75f * t),
                            (byte)Mathf.Lerp(c.g, 70f, 0.15f + 0.85f * t),
                            (byte)Mathf.Lerp(c.b, 50f, 0.15f + 0.85f * t), 255);
                    }

                    // The segment below this bone folds away at the fracture, so the
                    // break shows on the bone itself, not just as a tint.
                    Transform child = null;
                    if (breaking && ChildOf(seg) != null)
                        _a.MeshBones.TryGetValue(ChildOf(seg), out child);

                    if (breaking && child != null)
                    {
                        var seg_vec = child.position - hb.position;
                        float segLen = seg_vec.magnitude;
                        // Guards the division when the child bone sits on the hit bone.
                        if (segLen > 1e-4f)
                        {
                            var segDir = seg_vec / segLen;
                            // the break lands at the hit, kept within the middle half of the segment
                            float frac = Mathf.Clamp(
                                Vector3.Dot(_ev.Point - hb.position, segDir) / segLen, 0.25f, 0.75f);
                            var breakPos = hb.position + seg_vec * frac;

                            // anchor the virtual bone where the break is
                            var bb = new GameObject("GM_XRayBreak").transform;
                            bb.SetParent(hb, false);
                            bb.position = breakPos;
                            // Matching the hit bone's rotation leaves the break bone's rest
                            // localRotation at identity, which Update overwrites with the fold
                            // alone.
                            bb.rotation = hb.rotation;
                            _owned.Add(bb.gameObject);
                            _breakBone = bb;
                            // swings about the hit axis, not about its own rotated y
                            _breakAxis = bb.InverseTransformDirection(
                                Vector3.Cross(segDir, (
                                    Vector3.ProjectOnPlane(_ev.Direction.sqrMagnitude > .01f ? _ev.Direction : _a.Forward, segDir)
                                    is Vector3 pl && pl.sqrMagnitude >= 1e-4f ? pl : Vector3.Cross(segDir, Vector3.up)).normalized))
                                .normalized;

                            // the reassigned bindpose makes the parts already at the
                            // break follow it at rest; animation then swings them with it
                            var bind = Matrix4x4.TRS(bb.localPosition, bb.localRotation, Vector3.one);
                            // The break bone's world matrix is the hit bone's times its local TRS,
                            // so its bindpose is the inverse of that local TRS times the hit
                            // bone's bindpose. Reassigned vertices therefore land exactly where
                            // they were at rest until the break bone rotates.
                            bindposes.Add(bind.inverse * bindposes[hitBone]);
                            int breakIdx = bones.Count;
                            bones.Add(bb);

                            int n = 0;
                            for (int v = 0; v < verts.Length; v++)
                            {
                                if (SkinUtil.Dominant(weights[v]) != hitBone) continue;
                                // Only vertices past the break line along the segment move to the
                                // break bone. Those at or before it stay on the hit bone, so the
                                // fold starts at breakPos.
                                if (Vector3.Dot(worldNow[v] - breakPos, segDir) <= 0f) continue;
                                var w = weights[v];
                                // Every slot that points at the hit bone is renamed, not just the
                                // first. The weights are untouched, so each vertex keeps its total
                                // weight of one.
                                if (w.boneIndex0 == hitBone) w.boneIndex0 = breakIdx;
                                if (w.boneIndex1 == hitBone) w.boneIndex1 = breakIdx;
                                if (w.boneIndex2 == hitBone) w.boneIndex2 = breakIdx;
                                if (w.boneIndex3 == hitBone) w.boneIndex3 = breakIdx;
                                weights[v] = w;
                                n++;
                            }
                            Log.Info($"[XRay] {seg} breaks at {frac:F2} of its length ({n} vertices)");
                        }
                    }
                }

                // Unity hands back copies of these arrays, so the edits only take effect once
                // assigned back to the mesh.
                mesh.boneWeights = weights;
                mesh.bindposes = bindposes.ToArray();
                mesh.colors32 = colors;

                // --- SKULL ----------------------------------------------------
                // For a head hit, the skull cap is cut away so the player can see
                // through to the brain and the injury inside, instead of only the
                // outside of the head getting a dent. Only triangles lying wholly in
                // the cap are dropped, so the bones around it stay intact.
                int nHead = names.IndexOf("M_Head");
                // A brain hit opens the skull even when the region is not the head.
                if (_ev.Region == BodyRegion.Head || (_ev.OrganHit.HasValue && _ev.OrganHit.Value == Organ.Brain))
                {
                    if (nHead >= 0)
                    {
                        var up = _a.Up;
                        // everything of the head above a line just below the skull centre
                        float cutoff = Vector3.Dot(_a.SkullCenter, up) - 0.15f * _a.SkullRadius;
                        int[] tris = mesh.triangles;
                        var keep = new List<int>(tris.Length);
                        int cut = 0;
                        for (int i = 0; i < tris.Length; i += 3)
                        {
                            bool inSkull = true;
                            for (int k = 0; k < 3; k++)
                            {
                                int v = tris[i + k];
                                // A triangle is dropped only if all three vertices belong mostly
                                // to the head and lie above the cutoff in the pose sampled at
                                // build time.
                                if (SkinUtil.Dominant(weights[v]) != nHead || Vector3.Dot(worldNow[v], up) < cutoff)
                                { inSkull = false; break; }
                            }
                            if (inSkull) { cut++; continue; }
                            keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]);
                        }
                        mesh.triangles = keep.ToArray();
                        SkullCutaway = cut;
                        Log.Info($"[XRay] skull cap cut away ({cut} triangles) to show the brain");
                    }
                }
            }
            // --------------------------------------------------------------

            var go = new GameObject("Skeleton");
            go.transform.SetParent(_root.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones.ToArray();
            // Falls back to the first bone if the template has no M_Hip.
            smr.rootBone = bones[Mathf.Max(0, names.IndexOf("M_Hip"))];

            var mat = new Material(template.sharedMaterial);
            mat.name = "GM_XRay_Bone";
            mat.renderQueue = 3100;
            _owned.Add(mat);
            smr.sharedMaterial = mat;
            // Keeps the skinned skeleton updating even when its bounds fall outside the view.
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // ---------------------------------------------------------------
        // Internal organs

        /// <summary>Visual size relative to the organ's sphere radius, shared by every
        /// fight so an organ looks the same wherever it is hit.</summary>
        static Vector3 ModelScale(Organ o)
        {
            switch (o)
            {
                case Organ.Heart: return new Vector3(1.00f, 1.00f, 1.00f);
                case Organ.LungL:
                case Organ.LungR: return new Vector3(1.00f, 0.95f, 1.00f);
                case Organ.Liver: return new Vector3(1.05f, 1.05f, 1.05f);
                case Organ.KidneyL:
                case Organ.KidneyR: return new Vector3(1.00f, 0.95f, 1.00f);
                default: return new Vector3(1.05f, 1.05f, 1.05f);
            }
        }

        void BuildOrgans(SkinnedMeshRenderer template)
        {
            var mat = new Material(template.sharedMaterial);
            mat.name = "GM_XRay_Organ";
            // Queue order is ghost 3000, then bone 3100, then organs 3105.
            mat.renderQueue = 3105; // drawn after the bone and the ghost shell
            _owned.Add(mat);

            // all of them are in the scene, positioned from the victim's own rig and
            // parented to it; only the one that was hit is animated or recoloured
            foreach (Organ o in Enum.GetValues(typeof(Organ)))
            {
                Vector3 pos; float r;
                _a.OrganSphere(o, out pos, out r);
                // The brain follows the head. Every other organ follows the torso.
                var parent = o == Organ.Brain ? _a.Head.transform : _a.Torso.transform;
                var go = new GameObject("GM_XRay_" + o);
                go.transform.SetParent(_root.transform, false);
                go.transform.SetPositionAndRotation(pos,
                    Quaternion.LookRotation(_a.Forward, _a.Up));
                var s = ModelScale(o) * r;
                go.transform.localScale = s;
                // The organ is placed under _root, then moved to the victim bone keeping its world
                // pose, so localScale becomes relative to that bone. That resulting local scale is
                // the base AnimateOrgans scales from.
                go.transform.SetParent(parent, true);
                _organScale[o] = go.transform.localScale;

                var mesh = OrganMeshes.Get(o);
                if (_ev.OrganHit.HasValue && _ev.OrganHit.Value == o)
                {
                    // its own mesh, so recolouring it cannot recolour the others
                    _hitOrganMesh = UnityEngine.Object.Instantiate(mesh);
                    _hitOrganMesh.name = mesh.name + "_hit";
                    // These are the untouched colours. Every frame lerps from them rather than
                    // from the last result, so the damage tint never compounds.
                    _hitOrganColors = _hitOrganMesh.colors;
                    _owned.Add(_hitOrganMesh);
                    mesh = _hitOrganMesh;
                }

                var filter = go.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                _organs[o] = go.transform;
                _owned.Add(go);
            }
            Log.Info("[XRay] organs shown: " + string.Join(", ", _organs.Keys
                .Select(k => k + "(" + OrganMeshes.Triangles(k) + " tris)").ToArray()));
        }

        /// <summary>The part itself reacts: it pulses, swells or takes up the damage
        /// colour, so the memory is of the structure and not only of a number.</summary>
        void AnimateOrgans()
        {
            Transform tr;
            if (_ev.OrganHit == null || !_organs.TryGetValue(_ev.OrganHit.Value, out tr) || tr == null) return;
            var o = _ev.OrganHit.Value;
            var baseScale = _organScale[o];
            // The heart beats and, on a fatal one, gives up; the lungs shrink;
            // anything else swells with a brief shudder.
            if (o == Organ.Heart)
            {
                // Non-fatal: 16 rad/s, about 2.5 beats a second. Fatal: the rate falls from 14 to
                // 0 and the amplitude to nothing over 1.2 s. Max(0, sin) means the heart only ever
                // swells above its base, by at most 14%.
                float rate = _ev.Fatal ? Mathf.Lerp(14f, 0f, Mathf.Clamp01(_age / 1.2f)) : 16f;
                float beat = 1f + 0.14f * Mathf.Max(0f, Mathf.Sin(_age * rate)) * (_ev.Fatal ? Mathf.Clamp01(1f - _age / 1.2f) : 1f);
                tr.localScale = baseScale * beat;
            }
            else if (o == Organ.LungL || o == Organ.LungR)
            {
                // slow, and the smaller the more it has taken
                float burden = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / 0.8f))
                             * Mathf.Clamp01(_ev.OrganDamage + 0.2f);
                tr.localScale = new Vector3(baseScale.x * (1f - 0.25f * burden),
                                            baseScale.y * (1f - 0.18f * burden),
                                            baseScale.z * (1f - 0.30f * burden));
            }
            else
            {
                // The swell reaches 8% by 0.5 s. The 6% shudder at 60 rad/s fades out by 0.6 s.
                float settle = Mathf.Clamp01(1f - _age / 0.6f);
                float swell = 0.08f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / 0.5f));
                tr.localScale = baseScale * (1f + swell + 0.06f * Mathf.Sin(_age * 60f) * settle);
            }

            // the struck organ reads as hurt: it takes up the damage colour, the more
            // the worse the damage. Resolved from the mesh's own vertex colours.
            if (_hitOrganMesh != null && _hitOrganColors != null)
            {
                // The flash reaches its full strength at 0.6 s: 0.35 for no damage, 0.75 for
                // OrganDamage of 1 or more.
                float flash = Mathf.Clamp01(_age / 0.6f) * (0.35f + 0.4f * Mathf.Clamp01(_ev.OrganDamage));
                var dmg = new Color(0.25f, 0.02f, 0.05f, 1f);
                var cols = new Color[_hitOrganColors.Length];
                for (int i = 0; i < cols.Length; i++) cols[i] = Color.Lerp(_hitOrganColors[i], dmg, flash);
                _hitOrganMesh.colors = cols;
            }
        }

        // ---------------------------------------------------------------
        // Shell the victim, transparent

        void ShellVictim()
        {
            // Every renderer the victim's own unit uses is hidden or ghosted — the
            // game's own heads, eyes and armour.
            var skipRoot = _root.transform;
            foreach (var r in _a.Unit.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer) continue;
                if (r.transform.IsChildOf(skipRoot)) continue;
                // The organs are parented under the victim's torso and head, so they would
                // otherwise be hidden along with the victim's own renderers.
                if (r.name.StartsWith("GM_XRay_")) continue;
                // anything held in the hand is left alone
                if (r.GetComponentInParent<Holdable>() != null) continue;

                // The body stays on screen — but as a transparent ghost, so the
                // skeleton shows through it instead of disappearing. Every other
                // renderer is simply hidden.
                if (r is SkinnedMeshRenderer && r.name.StartsWith("TabsUnit"))
                {
                    _swapped.Add(new KeyValuePair<Renderer, Material[]>(r, r.sharedMaterials));
                    r.sharedMaterials = Enumerable.Repeat(Ghost(),
                        Math.Max(1, r.sharedMaterials.Length)).ToArray();
                    continue;
                }
                // The prior enabled state is kept so Dispose restores it rather than forcing it
                // on.
                _hidden.Add(new KeyValuePair<Renderer, bool>(r, r.enabled));
                r.enabled = false;
            }
        }

        // ---------------------------------------------------------------

        public void Update(float realDt)
        {
            // After Dispose nothing is touched again.
            if (_disposed) return;
            _age += realDt;
            AnimateOrgans();

            // The fracture folds to 28 degrees over about half a second, then gives
            // a few degrees more and settles back.
            if (_breakBone != null)
            {
                float t = Mathf.Clamp01(_age / 0.45f);
                // The quarter sine reaches 28° at 0.45 s. A half-sine bump of 4° follows over the
                // next 0.25 s, peaking at 32° around 0.575 s and back at 28° by 0.7 s.
                float folded = Mathf.Sin(t * Mathf.PI * 0.5f) * 28f
                             + Mathf.Sin(Mathf.Clamp01((_age - 0.45f) / 0.25f) * Mathf.PI) * 4f;
                _breakBone.localRotation = Quaternion.AngleAxis(folded, _breakAxis);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var kv in _swapped) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            foreach (var kv in _hidden) if (kv.Key != null) kv.Key.enabled = kv.Value;
            _swapped.Clear(); _hidden.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            foreach (var o in _organs.Values)
                if (o != null) { o.gameObject.SetActive(false); o.SetParent(null, false); }
            if (_breakBone != null) { _breakBone.gameObject.SetActive(false); _breakBone.SetParent(null, false); }
            foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o);
            Restored++;
        }

        /// <summary>plain-language caption: the region hit, and either the organ hit
        /// or the injury state</summary>
        public static string Caption(InjuryEvent ev)
        {
            // The organ is named when one was hit and the state is below Fractured or fatal.
            // Otherwise the injury state is named.
            string tier = ev.OrganHit.HasValue && (ev.After < InjuryState.Fractured || ev.Fatal)
                ? Loc.T("organ." + ev.OrganHit.Value)
                : Loc.T("inj." + ev.After);
            return Loc.T("xray.caption", Loc.T("region." + ev.Region), tier).ToUpperInvariant();
        }
    }
}
