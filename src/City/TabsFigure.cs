using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.TabsBridge;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// Live, animated TABS unit for the city: a humanoid armature built from a unit base's own
    /// joints, driven by the procedural animator, wearing real gear from the content
    /// library's props, skinned team-neutral — pure display, never in an arena.
    /// Applied to the manager (Unit/Props/weapons) and the whole old guard (a name hash picks the
    /// tone), so the stands read as a crowd of individuals.
    /// </summary>
    internal static class TabsFigure
    {
        public const string BaseUnit = "UNIT_MEDIEVAL_SQUIRE"; // spear/shield base

        /// <summary>Appearance a city unit is built from. Defaults are the manager.</summary>
        public class Look
        {
            public string Name;                      // seeds a unique skin tone when Skin is null
            public string Unit;                      // base unit name; null means the shared Squire rig
            public string RightWeapon;               // null => base unit's own weapon
            public string LeftWeapon;
            public List<string> Props = new List<string>(); // equipment piece names
            public Color? Skin;
            public float Size = 1f;
        }

        /// <summary>Stable palette keeping the crowd within human tones.</summary>
        public static readonly Color[] SkinTones =
        {
            new Color(0.93f, 0.76f, 0.62f), new Color(0.86f, 0.66f, 0.50f),
            new Color(0.74f, 0.54f, 0.40f), new Color(0.58f, 0.40f, 0.28f),
            new Color(0.95f, 0.81f, 0.69f), new Color(0.80f, 0.60f, 0.45f)
        };

        // Retired-crowd cloth palette: like real fans, not in uniform.
        private static readonly Color[] Cloth =
        {
            new Color(0.55f, 0.36f, 0.22f), new Color(0.34f, 0.42f, 0.30f),
            new Color(0.60f, 0.52f, 0.36f), new Color(0.33f, 0.36f, 0.50f),
            new Color(0.50f, 0.28f, 0.24f)
        };

        /// <summary>Plain-shader clones of team-shader materials, keyed by source material.</summary>
        private static readonly Dictionary<int, Material> PlainCache = new Dictionary<int, Material>();
        private static readonly Dictionary<string, Shader> PlainShaders = new Dictionary<string, Shader>();

        /// <summary>Bone hierarchy parents (game names, M_ prefix) — animation-side joints.</summary>
        private static readonly Dictionary<string, string> Parent = new Dictionary<string, string>
        {
            {"M_Torso","M_Hip"}, {"M_Neck","M_Torso"},
            {"M_Arm_Left","M_Torso"}, {"M_Arm_Right","M_Torso"},
            {"M_Elbow_Left","M_Arm_Left"}, {"M_Elbow_Right","M_Arm_Right"},
            {"M_Leg_Left","M_Hip"}, {"M_Leg_Right","M_Hip"},
            {"M_Knee_Left","M_Leg_Left"}, {"M_Knee_Right","M_Leg_Right"},
        };

        /// <summary>Neutral cloth clones of team-coloured materials.</summary>
        private static readonly Dictionary<int, Material> ClothCache = new Dictionary<int, Material>();
        private static Shader _plain;

        /// <summary>Cached per-unit extracts.</summary>
        private static readonly Dictionary<string, Rig> Rigs = new Dictionary<string, Rig>();

        /// <summary>Dev hook: drop cached rigs so the next build re-extracts freshly.</summary>
        public static void ClearCache() => Rigs.Clear();

        private static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private sealed class Rig
        {
            public Transform Armature;
            public SkinnedMeshRenderer[] Body; // TabsUnit sections only
            public Material SkinMat;           // the unit's own skin material (clone carries the per-figure tone)
            public readonly Dictionary<UnitRig.GearType, string[]> Gear = new Dictionary<UnitRig.GearType, string[]>();
            public GameObject EyeObject;        // the unit's own googly-eye prefab
            public EyeSet EyeSet;               // the unit's own EyeSet
            public readonly List<Pose> Eyes = new List<Pose>();      // head-relative placements
            public readonly List<Vector3> EyeScales = new List<Vector3>();
        }

        /// <summary>
        /// Scan a base's rig once: the real skinned section meshes (their bones are matched by
        /// name into the cloned armature), the gear attach points and the eye placements.
        /// </summary>
        private static Rig RigFor(UnitBlueprint bp)
        {
            var unit = bp != null ? bp.UnitBase : null;
            if (unit == null) return null;
            // Only humanoid results are cached; a rejected unit is rescanned on every call.
            if (Rigs.TryGetValue(unit.name, out var cached)) return cached;

            var arm = Find(unit.transform, "Armature");
            if (arm == null || Find(arm, "M_Hip") == null || unit.GetComponent<UnitRig>() == null) return null; // not humanoid
            // Sections are sorted by name so the choice in Build is stable: it skins Body[1] when
            // there are two or more, else Body[0].
            var rig = new Rig
            {
                Armature = arm,
                Body = unit.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(s => s.name.StartsWith("TabsUnit")).OrderBy(s => s.name).ToArray()
            };
            if (rig.Body.Length == 0) return null;              // non-humanoid (e.g. quadruped)
            // The skin material always comes from the first section, even when Build skins the
            // second.
            rig.SkinMat = rig.Body[0].sharedMaterial;
            var tr = Traverse.Create(unit.GetComponent<UnitRig>());
            // The "&& t" test uses Unity's object truth check, so a missing field or a destroyed
            // transform gives a null name. Bone then resolves that null to no socket.
            Func<string, string> nm = f => tr.Field(f).GetValue<Transform>() is Transform t && t ? t.name : null;
            rig.Gear[UnitRig.GearType.Head]     = new[] { nm("m_head") };
            rig.Gear[UnitRig.GearType.Neck]     = new[] { nm("m_neck") };
            // Paired sockets are stored left then right. AttachProp reads index 0 as left and
            // index 1 as right when honouring the equip side.
            rig.Gear[UnitRig.GearType.Shoulder] = new[] { nm("m_shoulderLeft"), nm("m_shoulderRight") };
            rig.Gear[UnitRig.GearType.Arm]      = new[] { nm("m_armLeft"), nm("m_armRight") };
            rig.Gear[UnitRig.GearType.Chest]    = new[] { nm("m_torso") };
            rig.Gear[UnitRig.GearType.Wrist]    = new[] { nm("m_wristLeft"), nm("m_wristRight") };
            rig.Gear[UnitRig.GearType.Waist]    = new[] { nm("m_waist") };
            rig.Gear[UnitRig.GearType.Leg]      = new[] { nm("m_legLeft"), nm("m_legRight") };
            rig.Gear[UnitRig.GearType.Foot]     = new[] { nm("m_footLeft"), nm("m_footRight") };
            // Eyes: one eye prefab, per-head placements with the head's scale divided out.
            var eyeSpawner = unit.GetComponentInChildren<EyeSpawner>(true);
            var head = Find(arm, "M_Head");
            if (eyeSpawner != null && eyeSpawner.eyeObject != null && eyeSpawner.eyeSets != null && head != null)
            {
                // Prefer a two-eye set, else any set with an object.
                var set = eyeSpawner.eyeSets.FirstOrDefault(e => e != null && e.obj != null && e.obj.transform.childCount == 2)
                          ?? eyeSpawner.eyeSets.FirstOrDefault(e => e != null && e.obj != null);
                if (set != null && eyeSpawner.eyeObject.GetComponent<GooglyEye>() != null)
                {
                    rig.EyeObject = eyeSpawner.eyeObject;
                    rig.EyeSet = set;
                    foreach (Transform child in set.obj.transform)
                    {
                        // Placements are stored relative to the source head so they can be
                        // replayed under the figure's cloned head bone.
                        rig.Eyes.Add(new Pose(head.InverseTransformPoint(child.position),
                            Quaternion.Inverse(head.rotation) * child.rotation));
                        // The head's lossy scale is divided out because the anchors sit under the
                        // head and would otherwise inherit it twice.
                        rig.EyeScales.Add(Divide(child.lossyScale, head.lossyScale));
                    }
                }
            }
            // The cached rig references the prefab's own armature, meshes and eye objects; Build
            // only reads and copies them.
            Rigs[unit.name] = rig;
            return rig;
        }

        /// <summary>
        /// This hash is used so a name maps to the same tone on every run, which string.GetHashCode
        /// does not promise. Arithmetic wraps on overflow, so the result may be negative. Example:
        /// "a" gives 17 * 31 + 97 = 624, and 624 % 6 = 0 picks the first tone.
        /// </summary>
        private static int StableHash(string s)
        {
            int h = 17;
            foreach (char ch in s) h = h * 31 + ch;
            return h;
        }

        /// <summary>Spawn eye prefabs under the head from the rig's eye set, scaled by the set's
        /// curves, then link every GooglyEye's blinkBuddies.</summary>
        private static void SpawnEyes(Rig rig, Transform head)
        {
            // Null or keyless curves scale by 1. Other curves are sampled at the mean of two
            // random values, which favours the middle of the curve. Eye sizes therefore differ on
            // every build rather than per name.
            Func<AnimationCurve, float> curveScale = c =>
            {
                if (c == null || c.keys.Length == 0) return 1f;
                return c.Evaluate((UnityEngine.Random.value + UnityEngine.Random.value) / 2f);
            };
            var set = rig.EyeSet;
            // useCurves gates only the whole-set, parent and per-eye scales; the pupil curves
            // below apply regardless.
            float all = set.useCurves ? curveScale(set.allEyesScaleCurve) : 1f;
            float parent = set.useCurves ? curveScale(set.parentObjectScaleCurve) : 1f;
            float pup = curveScale(set.allPupilSize);
            var eyes = new List<GooglyEye>();
            var holder = new GameObject("SpawnEyes").transform;
            holder.SetParent(head, false);
            for (int i = 0; i < rig.Eyes.Count; i++)
            {
                var anchor = new GameObject((i + 1).ToString()).transform; // game names the pair 1/2
                anchor.SetParent(holder, false);
                // The parent-object scale spreads the eye positions instead of scaling the holder,
                // so it leaves eye sizes alone.
                anchor.localPosition = rig.Eyes[i].position * parent;
                anchor.localRotation = rig.Eyes[i].rotation;
                anchor.localScale = rig.EyeScales[i] * (set.useCurves ? curveScale(set.separateEyeScaleCurve) * all : 1f);

                var eye = UnityEngine.Object.Instantiate(rig.EyeObject, anchor, false);
                eye.name = "GooglyEye";
                eye.transform.localPosition = Vector3.zero;
                eye.transform.localRotation = Quaternion.identity;
                eye.transform.localScale = Vector3.one;
                // Requires the eye prefab's pupil to be the second child of its first child; any
                // other layout throws here.
                var pupil = eye.transform.GetChild(0).GetChild(1);
                // A pupil curve that evaluates to zero is skipped instead of collapsing the pupil.
                if (pup != 0f) pupil.localScale = pupil.localScale * pup;
                if (set.pupilSize != null && set.pupilSize.keys.Length > 0)
                    pupil.localScale = pupil.localScale * curveScale(set.pupilSize);
                eyes.Add(eye.GetComponent<GooglyEye>());
            }
            // All eyes share one list instance, so each eye is also in its own buddies.
            foreach (var e in eyes) e.blinkBuddies = eyes;
        }

        private static float Top(Transform holder)
        {
            // Starts at 0, so a weapon lying wholly below the holder origin yields 0.
            float top = 0f;
            foreach (var mf in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                // These are the eight corners of the mesh bounds: bits 0, 1 and 2 of i pick the
                // minus or plus extent on x, y and z.
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    top = Mathf.Max(top, holder.InverseTransformPoint(mf.transform.TransformPoint(c)).y);
                }
            }
            // Example: a highest corner at 2.0 holder-local units puts the marker at 1.7. Unlike
            // Length, this value stays in holder-local units.
            return top * 0.85f; // slightly below the highest point
        }

        /// <summary>Weapon-local grip axis extent (tip − grip, holder-scaled).</summary>
        private static float Length(Transform holder)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var mf in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    float y = holder.InverseTransformPoint(mf.transform.TransformPoint(c)).y;
                    lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                }
            }
            // No meshes, or a flat extent, gives 0, so such a weapon never counts as long.
            return hi > lo ? (hi - lo) * holder.lossyScale.y : 0f;
        }

        /// <summary>
        /// Maps a shader named "XUnit" to the shader "X" by cutting the four-letter suffix. A
        /// failed Shader.Find is cached as null, so that shader is not looked up again and its
        /// materials are left as they are.
        /// </summary>
        private static Shader PlainOf(Shader unit) =>
            unit != null && unit.name.EndsWith("Unit")
                ? (PlainShaders.TryGetValue(unit.name, out var p) ? p
                    : (PlainShaders[unit.name] = Shader.Find(unit.name.Substring(0, unit.name.Length - 4))))
                : null;

        private static void NoTeamSplit(GameObject root)
        {
            // Send every renderer whose material uses a "...Unit" shader to a cached clone using the
            // matching plain shader, keeping the material's colour.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy, so edits only take effect through the
                // assignment below, which is made only when a slot changed.
                var mats = r.sharedMaterials;
                bool send = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var src = mats[i];
                    var shader = src != null ? PlainOf(src.shader) : null;
                    if (shader == null) continue; // already plain (or no base material)
                    // The null test also catches a cached clone that Unity has destroyed; that
                    // clone is then rebuilt.
                    if (!PlainCache.TryGetValue(src.GetInstanceID(), out var plain) || plain == null)
                    {
                        plain = new Material(src);
                        plain.name = src.name + "_GMPlain";
                        plain.shader = shader;
                        // _Color is carried across explicitly, which is how the cloth and skin
                        // colours chosen earlier in Build survive this pass.
                        if (src.HasProperty("_Color") && plain.HasProperty("_Color"))
                            plain.SetColor("_Color", src.GetColor("_Color"));
                        PlainCache[src.GetInstanceID()] = plain;
                    }
                    mats[i] = plain;
                    send = true;
                }
                if (send) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Divisors are floored at 1e-4 so a zero scale cannot divide by zero. Example: a = (1,1,1)
        /// and b = (2,2,2) give (0.5,0.5,0.5).
        /// </summary>
        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(a.x / Mathf.Max(1e-4f, b.x), a.y / Mathf.Max(1e-4f, b.y), a.z / Mathf.Max(1e-4f, b.z));

        /// <summary>
        /// Accepts names with or without the M_ prefix, so UnitRig socket names and armature names
        /// both resolve; a null name gives null.
        /// </summary>
        private static Transform Bone(Dictionary<string, Transform> bones, string name) =>
            name != null && (bones.TryGetValue(name, out var t) || bones.TryGetValue("M_" + name, out t)) ? t : null;

        private static SkinnedMeshRenderer AddSkinned(Transform root, SkinnedMeshRenderer src,
            Dictionary<string, Transform> bones, Material[] mats)
        {
            var go = new GameObject(src.name);
            go.transform.SetParent(root, false);
            var skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = src.sharedMesh;
            skin.sharedMaterials = mats ?? src.sharedMaterials;
            // Bones are matched by name into the figure's armature; a bone with no match becomes a
            // null entry.
            skin.bones = src.bones.Select(b => b != null ? Bone(bones, b.name) : null).ToArray();
            skin.rootBone = src.rootBone != null ? Bone(bones, src.rootBone.name) : Bone(bones, "M_Hip");
            skin.localBounds = src.localBounds;
            // With off-screen updates disabled, culling relies on the bounds copied from the
            // source.
            skin.updateWhenOffscreen = false;
            return skin;
        }

        /// <summary>
        /// Attach a prop's rendered geometry to the figure. Skinned props are re-skinned onto the
        /// figure's bones (one LOD section); others are copied onto UnitRig's gear sockets with
        /// the prop data's equip side, offset and scale.
        /// </summary>
        private static void AttachProp(Transform root, GameObject prop, PropItemData data,
            Rig rig, Dictionary<string, Transform> bones)
        {
            var skins = prop.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length > 0)
            {
                // LOD1 first, then LOD0, else the first section.
                var lods = skins.Where(s => s.name == "LOD1").ToArray();
                if (lods.Length == 0) lods = skins.Where(s => s.name == "LOD0").ToArray();
                if (lods.Length == 0) lods = skins.Take(1).ToArray();
                // Skinned props take no gear socket, equip side, offset or scale from the prop
                // data.
                foreach (var skin in lods) AddSkinned(root, skin, bones, Neutral(skin));
                return;
            }
            var item = prop.GetComponent<CharacterItem>();
            if (item == null || !rig.Gear.TryGetValue(item.GearT, out var anchors)) return;
            var rends = prop.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<MeshFilter>() != null).ToArray();
            // At most one LOD0 or LOD1 renderer is kept, whichever comes first in hierarchy order.
            // Without either, every non-LOD renderer is copied.
            var lod = rends.Where(r => r.name == "LOD1" || r.name == "LOD0").Take(1).ToArray();
            if (lod.Length == 0) lod = rends.Where(r => !r.name.StartsWith("LOD")).ToArray();
            if (lod.Length == 0) lod = rends.Take(1).ToArray();
            var equip = data != null ? data.m_equip : UnitRig.EquipType.Both;
            // A zero or near-zero scale in the prop data is treated as unset.
            var scale = data != null && data.m_scale.sqrMagnitude > 1e-6f ? data.m_scale : Vector3.one;
            var offset = data != null ? data.m_positionOffset : Vector3.zero;
            for (int i = 0; i < anchors.Length; i++)
            {
                // Only two-socket slots honour the equip side, and single-socket slots always
                // attach. Any other equip value attaches to both sides, with one holder copy per
                // socket.
                if (anchors.Length == 2 && equip == UnitRig.EquipType.EquipLeft && i == 1) continue;
                if (anchors.Length == 2 && equip == UnitRig.EquipType.EquipRight && i == 0) continue;
                var bone = Bone(bones, anchors[i]);
                if (bone == null) continue;
                var holder = new GameObject(prop.name).transform;
                holder.SetParent(bone, false);
                holder.localPosition = offset;
                holder.localScale = scale;
                foreach (var r in lod) CopyRenderer(r, prop.transform, holder);
            }
        }

        private static void CopyRenderer(MeshRenderer r, Transform srcRoot, Transform holder, Material handSkin = null)
        {
            var go = new GameObject(r.name);
            go.transform.SetParent(holder, false);
            // Preserve the prefab-local pose.
            go.transform.localPosition = srcRoot.InverseTransformPoint(r.transform.position);
            go.transform.localRotation = Quaternion.Inverse(srcRoot.rotation) * r.transform.rotation;
            // The source's world scale becomes the copy's local scale under the holder.
            go.transform.localScale = r.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = Neutral(r);
        }

        /// <summary>
        /// Copy a weapon's visible meshes onto the hand (else wrist, else elbow) bone: closest LOD
        /// only, hand markers dropped, the ShootPosition kept as an empty socket and skinned parts
        /// copied as static meshes. Returns the holder the animator orients per pose.
        /// </summary>
        private static Transform AttachWeapon(GameObject weapon, Dictionary<string, Transform> bones, bool right, Material handSkin = null)
        {
            if (weapon == null) return null;
            // Falls back from hand to wrist to elbow; with none of the three, the weapon is not
            // attached.
            var anchor = Bone(bones, right ? "M_Hand_Right" : "M_Hand_Left")
                ?? Bone(bones, right ? "M_Wrist_Right" : "M_Wrist_Left")
                ?? Bone(bones, right ? "M_Elbow_Right" : "M_Elbow_Left");
            if (anchor == null) return null;
            var holder = new GameObject("Weapon_" + weapon.name).transform;
            holder.SetParent(anchor, false);
            // Disabled renderers are left out.
            var rends = weapon.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<MeshFilter>() != null && r.enabled).ToList();
            var lod = weapon.GetComponent<LODGroup>();
            if (lod != null) // weapons ship LOD distance variants at the same pivot: keep the closest
            {
                var lods = lod.GetLODs();
                // A renderer listed in a coarser LOD is dropped unless LOD0 also lists it;
                // renderers outside the LOD group stay.
                var coarse = new HashSet<UnityEngine.Renderer>(
                    lods.Skip(1).SelectMany(l => l.renderers).Where(x => x != null));
                foreach (var r in lods.Take(1).SelectMany(l => l.renderers)) coarse.Remove(r);
                rends.RemoveAll(r => coarse.Contains(r));
            }
            rends.RemoveAll(r => r.GetComponent<HandRight>() != null || r.GetComponent<HandLeft>() != null);
            foreach (var r in rends) CopyRenderer(r, weapon.transform, holder, handSkin);
            // The weapon's own muzzle marker, kept as an empty socket at its prefab-local pose.
            var shoot = weapon.GetComponentInChildren<ShootPosition>(true);
            if (shoot != null)
            {
                var socket = new GameObject("ShootPosition").transform;
                socket.SetParent(holder, false);
                socket.localPosition = weapon.transform.InverseTransformPoint(shoot.transform.position);
                socket.localRotation = Quaternion.Inverse(weapon.transform.rotation) * shoot.transform.rotation;
            }
            // Skinned weapon parts are copied as static meshes.
            foreach (var skin in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var child = new GameObject(skin.name);
                child.transform.SetParent(holder, false);
                child.transform.localPosition = weapon.transform.InverseTransformPoint(skin.transform.position);
                child.transform.localRotation = Quaternion.Inverse(weapon.transform.rotation) * skin.transform.rotation;
                child.AddComponent<MeshFilter>().sharedMesh = skin.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = skin.sharedMaterials;
            }
            // localScale = 1/parentLossy keeps the display size regardless of rescaled hands.
            holder.localScale = Divide(Vector3.one, anchor.lossyScale);

            // Grip orientation from a body frame: the hip's grandparent, else the hierarchy root.
            var hips = Bone(bones, "M_Hip");
            // The hip's grandparent is used when the hip has two ancestors, else the anchor's
            // root.
            Transform frame = hips != null && hips.parent != null && hips.parent.parent != null
                ? hips.parent.parent : anchor.root;
            Vector3 f = frame.forward, rt = frame.right;
            var aim = Quaternion.AngleAxis(-4f, rt) * Quaternion.AngleAxis(right ? -78f : 78f, f)
                    * Quaternion.AngleAxis(-12f, rt);
            var hold = Quaternion.AngleAxis(10f, rt);
            // With this local rotation the holder's world rotation works out to inverse(aim) *
            // hold * frame.rotation. The grip at build time therefore depends only on the body
            // frame, not on how the hand bone is turned. The roll about forward is mirrored for
            // the left hand.
            holder.localRotation = Quaternion.Inverse(aim * anchor.rotation) * hold * frame.rotation;
            return holder;
        }

        /// <summary>Swap team-coloured material slots for neutral cloth clones.</summary>
        private static Material[] Neutral(Renderer srcRender)
        {
            var mats = srcRender.sharedMaterials;
            var teams = srcRender.GetComponents<TeamColor>();
            if (teams.Length == 0) return mats; // props are not team-materialed
            mats = (Material[])mats.Clone();
            foreach (var tc in teams)
            {
                if (tc.materialID < 0 || tc.materialID >= mats.Length) continue;
                var src = tc.redMaterial != null ? tc.redMaterial : mats[tc.materialID];
                if (src == null) continue;
                // The name hash % 5 lies in -4..4, so Math.Abs cannot overflow here. Multiplying
                // by 8 keeps the five variants of one source material apart.
                int key = src.GetInstanceID() * 8 + Math.Abs(srcRender.name.GetHashCode() % 5);
                if (!ClothCache.TryGetValue(key, out var plain) || plain == null)
                {
                    plain = new Material(src);
                    plain.name = "GM_FigureCloth";
                    // Cloth colour follows the renderer name, not the figure, so parts sharing a
                    // name get the same colour on every figure. With five Cloth entries this index
                    // matches the key's variant.
                    if (plain.HasProperty("_Color")) plain.SetColor("_Color", Cloth[Math.Abs(srcRender.name.GetHashCode() % Cloth.Length)]);
                    ClothCache[key] = plain;
                }
                mats[tc.materialID] = plain;
            }
            return mats;
        }

        public static FigureAnimator Build(Look look, Vector3 position, Quaternion rotation, Transform parent)
        {
            // An unknown look.Unit falls back to the Squire blueprint, so the unit branches below
            // then attach the Squire's own props and weapons.
            UnitBlueprint bp = ContentLookup.Blueprint(look.Unit ?? BaseUnit) ?? ContentLookup.Blueprint(BaseUnit);
            // The rig comes from the Squire base whenever that blueprint resolves and is humanoid,
            // so every figure shares one skeleton and body. look.Unit's blueprint then only
            // supplies props and weapons. Whenever a rig is found, bp is non-null.
            var rig = RigFor(ContentLookup.Blueprint(BaseUnit) ?? bp) ?? RigFor(bp);
            if (rig == null) { GladiatorManager.Core.Log.Warn($"[City] no humanoid rig for {look.Unit ?? BaseUnit}"); return null; }
            var root = new GameObject("GM_Figure_" + (look.Name ?? look.Unit ?? "npc"));
            if (parent != null) root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(position, rotation);
            // Sizes under 0.5, including zero and negatives, are raised to 0.5.
            root.transform.localScale = Vector3.one * Mathf.Max(0.5f, look.Size);

            // Keyed by bone name; a name repeated in the source tree keeps the last copy.
            var bones = new Dictionary<string, Transform>();

            // Real armature instanced from the unit's own skeleton, joint-for-joint.
            var arm = new GameObject("Armature").transform;
            arm.SetParent(root.transform, false);
            // Copy the M_ bone tree.
            Action<Transform, Transform> copy = null;
            // Recursion only descends through M_ children, so anything below a non-M_ node is left
            // out of the figure.
            copy = (src, dst) =>
            {
                foreach (Transform c in src)
                {
                    if (!c.name.StartsWith("M_")) continue;
                    var t = new GameObject(c.name).transform;
                    t.SetParent(dst, false);
                    t.localPosition = c.localPosition; t.localRotation = c.localRotation; t.localScale = c.localScale;
                    bones[c.name] = t;
                    copy(c, t);
                }
            };
            // After this copy, each Parent pair whose two bones both exist is re-parented with its
            // world pose kept. Pairs with a missing bone stay as copied.
            copy(rig.Armature, arm);

            // Rewire the probed hierarchy; everything else stays where it was copied.
            foreach (var kv in Parent)
                if (bones.TryGetValue(kv.Key, out var child) && bones.TryGetValue(kv.Value, out var par))
                    child.SetParent(par, true);

            // Stable per-figure tone from a name hash.
            if (look.Skin == null)
                look.Skin = SkinTones[Math.Abs(StableHash(look.Name ?? look.Unit ?? "npc")) % SkinTones.Length];
            // By here look.Skin is set and written back into the caller's Look, so a reused Look
            // keeps its tone even if Name changes.
            var skinMat = rig.SkinMat;
            if (look.Skin.HasValue && skinMat != null)
            {
                skinMat = new Material(skinMat);
                skinMat.name = "GM_FigureSkin";
                if (skinMat.HasProperty("_Color")) skinMat.SetColor("_Color", look.Skin.Value);
            }

            // Shared body, skinned to the armature and coloured per figure.
            var skin = AddSkinned(root.transform, rig.Body[Mathf.Min(1, rig.Body.Length - 1)], bones,
                skinMat != null ? new[] { skinMat } : null);

            // Equipment: the unit's own props (with their prop data) plus any extra props.
            if (look.Unit != null && bp.m_props != null)
            {
                // Prop data is matched to props by index. A shorter or missing data array leaves
                // the remaining props with null data, which AttachProp treats as both sides, no
                // offset and unit scale.
                var data = bp.m_propData ?? new PropItemData[0];
                for (int i = 0; i < bp.m_props.Length; i++)
                    if (bp.m_props[i] != null)
                        AttachProp(root.transform, bp.m_props[i], i < data.Length ? data[i] : null, rig, bones);
            }
            // Extra props are looked up by name; unknown and null names are skipped.
            foreach (var propName in look.Props)
            {
                var p = propName != null ? ContentLookup.Prop(propName) : null;
                if (p != null) AttachProp(root.transform, p, null, rig, bones);
            }

            // Weapons: explicit overrides win, else the base unit's own.
            string rw = look.RightWeapon ?? (look.Unit != null && bp.RightWeapon != null ? bp.RightWeapon.name : null);
            // Weapons come from look.Unit's blueprint only when look.Unit is set; with look.Unit
            // null and no override, that hand stays empty.
            string lw = look.LeftWeapon ?? (look.Unit != null && bp.LeftWeapon != null ? bp.LeftWeapon.name : null);
            Transform figR = null, figL = null;
            Material weaponMat = skinMat ?? rig.SkinMat;
            // The blueprint's own prefab is attached directly; overrides go through a name lookup.
            if (look.Unit != null && look.RightWeapon == null && bp.RightWeapon != null)
                figR = AttachWeapon(bp.RightWeapon, bones, true, weaponMat);
            else if (rw != null) figR = AttachWeapon(ContentLookup.Weapon(rw), bones, true, weaponMat);
            if (look.Unit != null && look.LeftWeapon == null && bp.LeftWeapon != null)
                figL = AttachWeapon(bp.LeftWeapon, bones, false, weaponMat);
            else if (lw != null) figL = AttachWeapon(ContentLookup.Weapon(lw), bones, false, weaponMat);

            // Googly eyes: the unit prefab carries none, so the figure brings them.
            if (rig.EyeObject != null && bones.TryGetValue("M_Head", out var headBone))
                SpawnEyes(rig, headBone);

            // Runs after body, props, weapons and eyes are attached, so this pass reaches every
            // renderer of the figure.
            NoTeamSplit(root);
            var anim = root.AddComponent<FigureAnimator>();
            anim.Init(bones, skin, figR, figL);
            // Tall weapons jam under raised arms (a spear butt up between the shoulders); the
            // animator idles short ones further out along the arm.
            anim.LongRightWeapon = figR != null && Length(figR) > 1.3f;
            // Top is measured after AttachWeapon has oriented and scaled the holder, and it is in
            // holder-local units.
            if (figR != null) // marker near the top of the right held weapon
            {
                var crown = new GameObject("Head").transform;
                crown.SetParent(figR, false);
                crown.localPosition = new Vector3(0f, Top(figR), 0f);
                anim.RightHead = crown;
            }
            return anim;
        }
    }
}
