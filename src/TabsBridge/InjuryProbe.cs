/*
 * Writes diagnostic text dumps of a fight's units, weapons, visuals and scene through
 * SelfTest.Write, gated by four static flags. OnFightStart is the entry point: it runs the arena
 * dump when Arena is set, the visual dump when Visual is set and a red unit exists, and the rig
 * and weapon hierarchy dumps only when Enabled is set. Each of the two optional dumps catches its
 * own exception and writes it as text, so one failing does not stop the rest. A Harmony prefix on
 * CollisionWeapon.OnCollisionEnter logs weapon hits and shares the _hits counter that caps that
 * output.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace GladiatorManager.TabsBridge
{
    // Temporary probe for working out what fields to set on a simulator-spawned
    // unit to match an arena-spawned one.
    //
    // Reports:
    //   * the live hierarchy of the red unit and of the weapons it holds, with
    //     layers, rigidbody masses, joint targets and collider sizes;
    //   * collisions of weapons with DataHandler units: where on the body,
    //     how hard, and how much damage the weapon said it dealt.
    internal static class InjuryProbe
    {
        /// <summary>
        /// Gates both the rig and weapon dumps in OnFightStart and the collision logging in the
        /// prefix.
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// Hits logged so far; the prefix only ever increments it, and it bails out once the count
        /// is above 80, so at most 81 HIT lines are written (counts 0 through 80).
        /// </summary>
        private static int _hits;
        /// <summary>
        /// Gates VisualDump, which also needs a non-null red unit.
        /// </summary>
        public static bool Visual;
        /// <summary>
        /// Gates ArenaDump, which runs even when no red unit is passed.
        /// </summary>
        public static bool Arena;

        /// <summary>
        /// Builds a text block for one skinned renderer: mesh statistics and bone names, then each
        /// non-null material, then vertex attribute counts and a bake test. Every mesh access is
        /// guarded, so a renderer with no sharedMesh still yields a line with "-" and zeros.
        /// </summary>
        private static string Smr(SkinnedMeshRenderer s)
        {
            Mesh m = s.sharedMesh;
            var sb = new StringBuilder();
            // Missing bone slots print as "null" rather than being dropped, so list positions
            // still line up with bone indices.
            sb.AppendFormat("SMR {0} enabled={1} mesh={2} readable={3} verts={4} sub={5} bindposes={6} bones=[{7}]\n",
                s.name, s.enabled, m != null ? m.name : "-",
                m != null && m.isReadable, m != null ? m.vertexCount : 0,
                m != null ? m.subMeshCount : 0, m != null ? m.bindposes.Length : 0,
                string.Join(",", s.bones.Select(b => b != null ? b.name : "null").ToArray()));
            foreach (var mat in s.sharedMaterials)
            {
                if (mat == null) continue;
                sb.AppendFormat("   material {0} shader={1} queue={2} kw=[{3}]", mat.name, mat.shader != null ? mat.shader.name : "-", mat.renderQueue, string.Join(",", mat.shaderKeywords));
                // Only properties the shader declares are printed; _Color prints the colour value,
                // the texture slots print name and size, or "null" when empty.
                foreach (var t in new[] { "_MainTex", "_BumpMap", "_Color", "_EmissionMap" })
                    if (mat.HasProperty(t))
                        sb.Append(" " + t + "=" + (t == "_Color" ? mat.GetColor(t).ToString() : (mat.GetTexture(t) != null ? mat.GetTexture(t).name + " " + mat.GetTexture(t).width + "x" + mat.GetTexture(t).height : "null")));
                sb.Append("\n");
            }
            // Unity refuses CPU reads of uv, colors32 and boneWeights on a mesh that isn't
            // readable, hence the isReadable guard.
            if (m != null && m.isReadable)
            {
                var uvs = m.uv;
                var cols = m.colors32;
                sb.AppendFormat("   uv={0} colors={1} weights={2}\n", uvs.Length, cols.Length, m.boneWeights.Length);
            }
            try
            {
                // Baking into a fresh mesh shows whether the current skinned pose can be captured;
                // the temporary mesh is destroyed once its counts are read, and a thrown exception
                // is recorded as text instead of ending the dump.
                var baked = new Mesh();
                s.BakeMesh(baked);
                sb.AppendFormat("   BakeMesh ok: verts={0} readable={1}\n", baked.vertexCount,
                    baked.isReadable);
                UnityEngine.Object.Destroy(baked);
            }
            catch (Exception e) { sb.Append("   BakeMesh failed: " + e.Message + "\n"); }
            return sb.ToString();
        }

        /// <summary>
        /// Collects rendering facts for the red unit, two skeleton unit prefabs, loaded shaders,
        /// name-matched textures, materials and particles, and the pipeline and camera settings,
        /// then writes them as one entry.
        /// </summary>
        private static void VisualDump(Unit red)
        {
            var sb = new StringBuilder("VISUAL DUMP\n");
            foreach (var s in red.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                sb.Append(Smr(s));
            // Plain mesh renderers are capped at the first twelve returned.
            foreach (var mr in red.GetComponentsInChildren<MeshRenderer>(true).Take(12))
            {
                var mf = mr.GetComponent<MeshFilter>();
                sb.AppendFormat("MR {0} parent={1} mesh={2} readable={3} mat={4} shader={5}\n",
                    mr.name, mr.transform.parent != null ? mr.transform.parent.name : "-",
                    mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "-",
                    mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable,
                    mr.sharedMaterial != null ? mr.sharedMaterial.name : "-",
                    mr.sharedMaterial != null && mr.sharedMaterial.shader != null ? mr.sharedMaterial.shader.name : "-");
            }
            // When a blueprint or its UnitBase is missing, the SKELETON line shows "-" and its
            // renderers are skipped.
            foreach (var id in new[] { "UNIT_HALLOWEEN_SKELETONWARRIOR", "UNIT_SECRET_SKELETONGIANT" })
            {
                var def = ContentLookup.Blueprint(id);
                var baseGo = def != null ? def.UnitBase : null;
                sb.Append("SKELETON " + id + " base=" + (baseGo != null ? baseGo.name : "-") + "\n");
                if (baseGo != null)
                    foreach (var s in baseGo.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        sb.Append(Smr(s));
            }
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene; names are
            // deduplicated and sorted.
            var shaders = Resources.FindObjectsOfTypeAll<Shader>().Select(x => x.name).Distinct().OrderBy(x => x).ToArray();
            sb.Append("SHADERS (" + shaders.Length + "): " + string.Join(" | ", shaders) + "\n");
            // The pattern is case-insensitive and unanchored, so a name matches if any listed word
            // appears anywhere inside it.
            var rx = new System.Text.RegularExpressions.Regex("(?i)blood|splat|decal|wound|scratch|dent|crack|dirt|smoke|spark|drop|stain|gore|cut|slash|bruise|noise|splash|skin");
            var textures = Resources.FindObjectsOfTypeAll<Texture2D>().Where(t => rx.IsMatch(t.name)).Select(t => t.name + " " + t.width + "x" + t.height).Distinct().OrderBy(x => x).ToArray();
            sb.Append("TEXTURES (" + textures.Length + "): " + string.Join(" | ", textures) + "\n");
            var mats = Resources.FindObjectsOfTypeAll<Material>().Where(t => rx.IsMatch(t.name)).Select(t => t.name + "(" + (t.shader != null ? t.shader.name : "-") + ")").Distinct().OrderBy(x => x).ToArray();
            sb.Append("MATERIALS (" + mats.Length + "): " + string.Join(" | ", mats) + "\n");
            // A particle system matches by its own name or its root object's name, is listed as
            // root/name, and the sorted list is cut to 80.
            var parts = Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(t => rx.IsMatch(t.name) || rx.IsMatch(t.transform.root.name)).Select(t => t.transform.root.name + "/" + t.name).Distinct().OrderBy(x => x).Take(80).ToArray();
            sb.Append("PARTICLES (" + parts.Length + "): " + string.Join(" | ", parts) + "\n");
            // A null renderPipelineAsset is reported as "built-in".
            sb.AppendFormat("Render pipeline: {0}, colorSpace={1}\n",
                GraphicsSettings.renderPipelineAsset != null ? GraphicsSettings.renderPipelineAsset.name : "built-in",
                QualitySettings.activeColorSpace);
            var cam = Camera.main;
            if (cam != null)
                sb.AppendFormat("Camera renderingPath={0} actual={1} hdr={2}\n",
                    cam.renderingPath, cam.actualRenderingPath, cam.allowHDR);
            SelfTest.Write(sb.ToString());
        }

        // The arena is the missing half: confirm the circle's transform, its
        // colliders, its layer and whether anything is visibly rendered at it.
        private static void ArenaDump()
        {
            var sb = new StringBuilder("ARENA DUMP\n");
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            sb.AppendLine("scene " + scene.name);
            foreach (var root in scene.GetRootGameObjects())
            {
                var rends = root.GetComponentsInChildren<Renderer>(true);
                var cols = root.GetComponentsInChildren<Collider>(true);
                // Bounds start from the first renderer, or from a zero-size box at the root's
                // position when there are none; a root with no renderers therefore reports its own
                // position and size zero.
                var b = rends.Length > 0 ? rends[0].bounds : new Bounds(root.transform.position, Vector3.zero);
                foreach (var r in rends) b.Encapsulate(r.bounds);
                sb.AppendFormat("ROOT {0} L{1} active={2} renderers={3} colliders={4} bounds c={5} size={6}\n",
                    root.name, root.layer, root.activeSelf, rends.Length, cols.Length, b.center.ToString("F1"), b.size.ToString("F1"));
                // Per-renderer lines are printed only for roots whose names contain Map, Arena or
                // Level (case-sensitive), or that have fewer than 40 renderers, and at most 25 per
                // root.
                if (root.name.Contains("Map") || root.name.Contains("Arena") || root.name.Contains("Level") || rends.Length < 40)
                    foreach (var r in rends.Take(25))
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        sb.AppendFormat("   R {0} L{1} c={2} size={3} mesh={4} mat={5} shader={6} col={7}\n",
                            r.name, r.gameObject.layer, r.bounds.center.ToString("F1"), r.bounds.size.ToString("F1"),
                            mf != null && mf.sharedMesh != null ? mf.sharedMesh.name + (mf.sharedMesh.isReadable ? "(r)" : "") : "-",
                            r.sharedMaterial != null ? r.sharedMaterial.name : "-",
                            r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "-",
                            r.GetComponent<Collider>() != null ? r.GetComponent<Collider>().GetType().Name : "-");
                    }
            }
            // GameObject.Find only returns active objects; when none is found the CIRCLE line is
            // omitted.
            var circle = GameObject.Find("Circle");
            if (circle != null)
            {
                var col = circle.GetComponent<Collider>();
                sb.AppendFormat("CIRCLE pos={0} scale={1} layer={2} collider={3} bounds={4}\n",
                    circle.transform.position, circle.transform.lossyScale, circle.layer,
                    col != null ? col.GetType().Name : "-", col != null ? col.bounds.ToString() : "-");
            }
            RaycastHit hit;
            // Casts straight down from height 200 over x 0, z -5.7 for up to 500 units and reports
            // the first collider hit; nothing is written on a miss.
            if (Physics.Raycast(new Vector3(0, 200, -5.7f), Vector3.down, out hit, 500f))
                sb.AppendFormat("GROUND at centre: {0} on {1} L{2}\n", hit.point, hit.collider.name, hit.collider.gameObject.layer);
            sb.AppendFormat("Lights: {0}\n", string.Join(", ", UnityEngine.Object.FindObjectsOfType<Light>().Select(l => l.name + " " + l.type + " i=" + l.intensity.ToString("F2") + " rot=" + l.transform.eulerAngles.ToString("F0")).ToArray()));
            sb.AppendFormat("Ambient {0} {1}; fog {2} {3}; skybox {4}\n",
                RenderSettings.ambientMode, RenderSettings.ambientLight,
                RenderSettings.fog, RenderSettings.fogColor,
                RenderSettings.skybox != null ? RenderSettings.skybox.name : "-");
            // For the squire prefab, lists transforms named Armature, Mesh or starting with "M_"
            // with their local pose and non-Transform components, then each skinned renderer's
            // root bone (with its parent) and first bone.
            var squire = ContentLookup.Blueprint("UNIT_MEDIEVAL_SQUIRE");
            var go = squire != null ? squire.UnitBase : null;
            if (go != null)
            {
                foreach (var t in go.GetComponentsInChildren<Transform>(true).Where(x => x.name.StartsWith("M_") || x.name == "Armature" || x.name == "Mesh"))
                    sb.AppendFormat("PREFAB {0} parent={1} lpos={2} lrot={3} comps=[{4}]\n",
                        t.name, t.parent != null ? t.parent.name : "-", t.localPosition.ToString("F3"), t.localEulerAngles.ToString("F0"),
                        string.Join(",", t.GetComponents<Component>().Where(x => !(x is Transform)).Select(x => x.GetType().Name).ToArray()));
                foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    sb.AppendFormat("PREFAB SMR {0} root={1} bones0={2} parent={3}\n",
                        s.name, s.rootBone != null ? s.rootBone.name + "(" + (s.rootBone.parent != null ? s.rootBone.parent.name : "-") + ")" : "-",
                        s.bones.Length > 0 && s.bones[0] != null ? s.bones[0].name : "-",
                        s.transform.parent != null ? s.transform.parent.name : "-");
            }
            SelfTest.Write(sb.ToString());
        }

        /// <summary>
        /// The arena and visual dumps run first and do not depend on Enabled; the rig and weapon
        /// dumps follow only when Enabled is set and red is not null.
        /// </summary>
        public static void OnFightStart(Unit red, Unit blue)
        {
            if (Arena) {
                try { ArenaDump(); } catch (Exception e) { SelfTest.Write("arena dump failed: " + e.ToString()); }
            }
            if (Visual && red != null) {
                try { VisualDump(red); } catch (Exception e) { SelfTest.Write("visual dump failed: " + e.ToString()); }
            }
            if (!Enabled || red == null) return;
            var sb = new StringBuilder();
            // Starts at the red unit's transform root, so the whole hierarchy it sits in is
            // dumped.
            Dump(red.transform.root, 0, sb);
            SelfTest.Write("RIG DUMP\n" + sb);

            // Only holdables whose holderData names the red unit are dumped, each from its own
            // root; the shared builder is cleared by setting Length to 0 before each one.
            foreach (var h in UnityEngine.Object.FindObjectsOfType<Holdable>())
            {
                if (h.holderData == null || h.holderData.unit != red) continue;
                sb.Length = 0;
                Dump(h.transform.root, 0, sb);
                SelfTest.Write("WEAPON DUMP\n" + sb);
            }
        }

        /// <summary>
        /// Depth-first recursive dump, indented two spaces per level, with each component's type
        /// and, for rigidbodies, joints, capsule and box colliders and skinned renderers, a detail
        /// in brackets.
        /// </summary>
        private static void Dump(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.name).Append(" L").Append(t.gameObject.layer).Append(t.gameObject.activeSelf ? "" : " (off)").Append(" [");
            foreach (var c in t.GetComponents<Component>())
            {
                // Null entries from GetComponents are skipped, as is the Transform, which every
                // node has.
                if (c == null || c is Transform) continue;
                sb.Append(c.GetType().Name);
                var rb = c as Rigidbody;
                if (rb != null) sb.AppendFormat("(m={0:F1})", rb.mass);
                var j = c as Joint;
                if (j != null) sb.AppendFormat("(to={0})", j.connectedBody != null ? j.connectedBody.name : "-");
                var cap = c as CapsuleCollider;
                if (cap != null) sb.AppendFormat("(r={0:F2},h={1:F2})", cap.radius, cap.height);
                var box = c as BoxCollider;
                if (box != null) sb.AppendFormat("({0})", box.size);
                var smr = c as SkinnedMeshRenderer;
                if (smr != null) sb.AppendFormat("(bones={0},root={1})", smr.bones.Length, smr.rootBone != null ? smr.rootBone.name : "-");
                sb.Append(' ');
            }
            sb.AppendFormat("] pos={0}\n", t.position.ToString("F2"));
            // Recursion stops at depth 14, so with the root at depth 0 at most 15 levels are
            // printed.
            if (depth < 14)
                for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, sb);
        }

        /// <summary>
        /// The prefix returns void, so the game's OnCollisionEnter always runs after it.
        /// </summary>
        [HarmonyPatch(typeof(CollisionWeapon), "OnCollisionEnter")]
        private static class CollisionLog
        {
            private static void Prefix(CollisionWeapon __instance, Collision collision)
            {
                // The cheap flag and cap checks come first; a collision with no rigidbody cannot
                // be attributed to a body part and is ignored.
                if (!Enabled || _hits > 80 || collision == null || collision.rigidbody == null) return;
                // Only hits on a rigidbody with a DataHandler on itself or a parent are logged,
                // which limits the log to units.
                if (collision.rigidbody.GetComponentInParent<DataHandler>() == null) return;
                _hits++;
                // Uses the first contact point, or the world origin when there are none, and
                // converts it into the hit rigidbody's local space so positions on the body are
                // comparable between units.
                var p = collision.contactCount > 0 ? collision.GetContact(0).point : Vector3.zero;
                var local = collision.rigidbody.transform.InverseTransformPoint(p);
                // The dmg value is the weapon's own damage field, not something derived from the
                // impulse.
                SelfTest.Write(string.Format("HIT weapon={0} rb={1} col={2} L{3} local={4} impulse={5:F1} dmg={6:F0} contacts={7}",
                    __instance.transform.root.name, collision.rigidbody.name,
                    collision.collider.name, collision.collider.gameObject.layer,
                    local.ToString("F2"), collision.impulse.magnitude, __instance.damage,
                    collision.contactCount));
            }
        }
    }
}
