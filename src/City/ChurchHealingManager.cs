using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GladiatorManager.Core;
using GladiatorManager.Injury;
using GladiatorManager.Domain;
using GladiatorManager.TabsBridge;

namespace GladiatorManager.City
{
    // The priest raises his staff and a glow gathers around the sufferer. A
    // beam travels from the staff to the sufferer — the game's own heal beam,
    // taken from its healing projectile. Wounds fade and close, then every
    // lost limb regrows, one segment at a time, with soft light on the stumps.
    internal static class ChurchHealingManager
    {
        public static FigureAnimator Target { get; private set; }
        public static Transform BeamStart { get; private set; }
        public static Transform BeamEnd { get; private set; }
        public static LineRenderer Beam { get; private set; }

        public static int Played, LimbsRegrown, SegmentsGrown, WoundsShown, WoundsCleared;
        public static bool Running { get; private set; }
        public static bool BeamFromStaff, BeamIsOriginal, BeamOnTarget;
        public static float BeamWidth, BeamShownWidth;
        public static string BeamPrefabName = "", BeamInfo = "";
        public static Action<string> OnStage;
        public static string Stage = "";
        private static void Step(string stage)
        {
            Stage = stage;
            // A failing hook is only logged, so a listener cannot stop the coroutine.
            try { OnStage?.Invoke(stage); }
            catch (Exception e) { Log.Warn("[Church] stage hook: " + e.Message); }
        }

        private static readonly Color Gold = new Color(1.0f, 0.88f, 0.50f);

        /// <summary>
        /// Drops the height so a figure only turns around the vertical axis. A near-zero horizontal
        /// vector (length under 0.01) falls back to forward, so LookRotation always gets a usable
        /// direction.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude >= 0.0001f ? v : Vector3.forward; }

        public const string StaffWeapon = "WEAPON_MEDIEVAL_PRIESTSTAFF";
        public static string BeamInfo0 = "";

        private static bool IsLeg(BodyRegion r) => r == BodyRegion.ThighL || r == BodyRegion.ShinL || r == BodyRegion.FootL
                                                || r == BodyRegion.ThighR || r == BodyRegion.ShinR || r == BodyRegion.FootR;

        public static Transform StaffTip(FigureAnimator priest)
        {
            // Uses the staff's "ShootPosition" child when it has one, and otherwise the right hand
            // bone.
            if (priest.RightWeapon != null) { var t = priest.RightWeapon.Find("ShootPosition"); if (t != null) return t; }
            return priest.Bone("M_Hand_Right");
        }

        // The game's own projectile trail from the priest's staff, used as the
        // healing beam, with its projectile behaviours stripped.

        // Returns the root it made; caller destroys it.
        private static GameObject OriginalBeam(out AnimationCurve width)
        {
            width = null;
            try
            {
                var staff = ContentLookup.Weapon(StaffWeapon);
                var rw = staff != null ? staff.GetComponentInChildren<RangeWeapon>(true) : null;
                var line = rw != null ? Traverse.Create(rw).Field("objectToSpawn").GetValue<GameObject>() : null;
                if (line == null) { BeamInfo = "no projectile on " + StaffWeapon; return null; }
                BeamPrefabName = line.name;

                // The prefab is switched off before cloning, so the clone starts inactive and the
                // projectile behaviours on it never wake before they are stripped. The finally
                // block puts the prefab back as it was, even if Instantiate throws.
                bool was = line.activeSelf;
                line.SetActive(false);
                GameObject go;
                try { go = UnityEngine.Object.Instantiate(line, CityController.Root.transform, false); }
                finally { line.SetActive(was); }

                go.name = "GM_HealBeam";
                // The game's own width curve — its whip is that curve seen
                // across the whole beam, so the shape is kept and scaled.
                var axle = go.GetComponent<LineEffect>();
                if (axle != null && axle.widthCurve != null)
                    width = new AnimationCurve(axle.widthCurve.keys);

                foreach (var type in new[] { "AddTargetableEffect", "LineEffect", "RemoveAfterSeconds", "ProjectileEntity", "Projectile" })
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null)
                             .Where(m => m.GetType().Name == type).ToArray())
                        UnityEngine.Object.DestroyImmediate(mb);
                var kept = go.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null).Select(m => m.GetType().Name).ToArray();

                var lr = go.GetComponentInChildren<LineRenderer>(true);
                if (lr == null) { UnityEngine.Object.Destroy(go); BeamInfo = "projectile has no LineRenderer"; return null; }

                lr.gameObject.SetActive(true);
                lr.enabled = true;
                // The points are written in world coordinates every frame, so the root's own
                // position does not move the line.
                lr.useWorldSpace = true;
                BeamWidth = lr.widthMultiplier;
                BeamInfo0 = string.Format("line active {0}, enabled {1}, colour {2}, width curve keys {3}, shader {4}",
                    lr.gameObject.activeSelf, lr.enabled, lr.startColor, lr.widthCurve.keys.Length,
                    lr.sharedMaterial != null ? lr.sharedMaterial.shader.name : "-");
                // The original width is saved in BeamWidth first. The line then starts at zero
                // width and stays unseen until the loop sets its width.
                lr.widthMultiplier = 0f;
                go.transform.position = Vector3.zero;
                go.SetActive(true);
                BeamIsOriginal = lr.sharedMaterial != null;

                BeamInfo = string.Format("{0}: line '{1}' material {2}, {3} points, width ×{4:F2}, kept {5}",
                    line.name, lr.name, lr.sharedMaterial != null ? lr.sharedMaterial.name : "-", lr.positionCount, lr.widthMultiplier,
                    kept.Length == 0 ? "nothing else" : string.Join(", ", kept));
                return go;
            }
            catch (Exception e) { BeamInfo = "beam failed: " + e.Message; Log.Warn("[Church] " + BeamInfo); return null; }
        }

        // ---- The glow around the staff ------------------------------------

        // A small warm light and soft motes rather than the game's big burst.
        private static GameObject Glow(Transform at)
        {
            var go = new GameObject("GM_HealGlow");
            go.transform.SetParent(at, false);

            var ps = go.AddComponent<ParticleSystem>();
            var m = ps.main;
            m.startLifetime = 1.3f; m.startSpeed = 0.35f; m.startSize = 0.07f; m.maxParticles = 220;
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.86f, 0.40f, 0.9f), new Color(1f, 0.96f, 0.72f, 0.8f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = -0.12f;                      // they drift upward
            var em = ps.emission; em.rateOverTime = 90f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.45f;
            Fade(ps);

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = ParticleMat();

            var light = go.AddComponent<Light>();
            light.type = LightType.Point; light.color = new Color(1f, 0.85f, 0.45f);
            light.intensity = 2.2f; light.range = 4.5f;
            return go;
        }

        private static void Fade(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.75f, 0.3f), 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        // A material with a particle's vertex colour and alpha channel, so the
        // fade the ColorOverLifetime module describes is the one that's drawn.
        public static Material ParticleMat()
        {
            // A single material is built once and shared by every glow and stump light. It is
            // never destroyed here.
            if (_particleMat != null) return _particleMat;
            // A soft round dot — particles are squares otherwise, which read as
            // bits of paper.
            const int n = 64;
            var dot = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "GM_SoftDot", wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // d is the distance from the texture's centre, scaled so 1 lies at the middle
                    // of an edge. Alpha is 1 at the centre and 0 at that radius and beyond, which
                    // includes the corners.
                    float d = new Vector2(x - (n - 1) / 2f, y - (n - 1) / 2f).magnitude / (n / 2f);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);                       // smooth both ways
                    px[y * n + x] = new Color(1f, 1f, 1f, a);
                }
            dot.SetPixels(px); dot.Apply();

            // Additive blending is preferred, with alpha-blended as the fallback shader.
            var sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            var m = new Material(sh) { name = "GM_HealGlow", mainTexture = dot };
            _particleMat = m;
            return m;
        }
        private static Material _particleMat;

        // ---- The priest's light on the fighter ----------------------------
        //
        // Every part of the sufferer's body takes the priest's light. Clones
        // rather than the shared TABS materials — a tint must not reach the
        // rest of the colosseum.
        private static readonly Dictionary<Material, Color> BaseColor = new Dictionary<Material, Color>();

        private static List<Material> GlowMaterials(FigureAnimator fig)
        {
            var list = new List<Material>();
            foreach (var r in fig.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer) continue;
                if (r.name.StartsWith("GM_HealWound")) continue;                  // the wounds keep their own look
                if (r.GetComponentInParent<GooglyEye>() != null) continue;       // the eyes are not lit
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !mats[i].HasProperty("_Color")) continue;
                    var m = new Material(mats[i]);                                // a clone, never the shared one
                    m.name = mats[i].name + " (heal glow)";
                    // BaseColor is keyed by the clone and holds the colour to return to. The
                    // entries are removed when the scene ends.
                    BaseColor[m] = m.color;
                    list.Add(m);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            return list;
        }

        // Brighter and gold-tinged as `amount` rises; back to normal at 0.
        private static void Tint(Material m, float amount)
        {
            // Only materials registered by GlowMaterials are tinted. An amount of 0 restores the
            // stored colour exactly.
            if (m == null || !BaseColor.TryGetValue(m, out var c)) return;
            // At amount 1, the colour is the base moved 55% of the way toward Gold and then
            // brightened by 1.25.
            m.color = Color.Lerp(c, Color.Lerp(c, Gold, 0.55f) * 1.25f, amount);
        }

        // ---- Wounds that shrink and vanish --------------------------------

        private static List<Renderer> ShowWounds(FigureAnimator fig, List<InjuryRecord> before)
        {
            var list = new List<Renderer>();
            if (fig.Body == null) return list;
            // Only injuries that are neither permanent nor healed get a decal, and at most 8 of
            // them.
            foreach (var inj in before.Where(x => !x.Permanent && x.State != InjuryState.Healthy).Take(8))
            {
                var bone = fig.Bone(RegionBone(inj.Region));
                if (bone == null) continue;
                var mesh = bone.Cast<Transform>().FirstOrDefault(t => t.name.StartsWith("M_"));
                // Halfway between the bone and its mesh child, pushed 0.2 forward of the figure so
                // the decal sits on the front.
                var at = (mesh != null ? Vector3.Lerp(bone.position, mesh.position, 0.5f) : bone.position) + fig.transform.forward * 0.2f;
                // Any state other than Cut or DeepWound is shown as a bruise.
                var look = inj.State == InjuryState.Cut ? WoundLook.CutLight : inj.State == InjuryState.DeepWound ? WoundLook.CutDeep : WoundLook.Bruise;
                var decal = WoundDecals.Add(fig, fig.Body, at, fig.transform.right, 0.16f, 0.10f, look, 1.0f);
                if (decal == null) continue;
                decal.name = "GM_HealWound_" + inj.Region;
                list.Add(decal);
                WoundsShown++;
            }
            return list;
        }

        // Injury regions group limbs; the dressing should land where the wound
        // is, and the torso region is one mesh bone.
        private static string RegionBone(BodyRegion r)
        {
            switch (r)
            {
                case BodyRegion.Head: return "M_Head";
                case BodyRegion.Neck: return "M_Neck";
                case BodyRegion.Chest: case BodyRegion.Abdomen: return "M_Torso";
                case BodyRegion.Pelvis: return "M_Hip";
                default: return CityWorld.LimbBone(r);
            }
        }

        // ---- The whole scene ----------------------------------------------

        public static IEnumerator Play(GladiatorData g, List<InjuryRecord> before, FigureAnimator priest)
        {
            Running = true;
            Played++;

            var anchor = CityWorld.Anchor("churchHeal", out var yaw);
            FigureAnimator fig = null;
            GameObject beamGo = null, glow = null;
            var glowMats = new List<Material>();
            Transform start = null;

            // The setup has its own try/catch because C# allows no yield return inside a try that
            // has a catch. If setup fails, fig stays null and every later step that needs it is
            // skipped.
            try
            {
                var rot = priest != null
                    ? Quaternion.LookRotation(Flat(priest.transform.position - anchor))
                    : Quaternion.Euler(0f, yaw, 0f);

                fig = TabsFigure.Build(CityWorld.GladiatorLook(g, Mod.Session), anchor, rot, CityController.Root.transform);
                Target = fig;
                if (fig != null)
                {
                    fig.Stationary = true;
                    fig.HomeYaw = rot.eulerAngles.y;
                    // A permanent injury to any leg region seats the fighter instead of standing
                    // him.
                    bool hasLeg = before.Any(i => i.Permanent && IsLeg(i.Region));
                    fig.DefaultPose = fig.Pose = hasLeg ? FigurePose.Sit : FigurePose.Idle;
                    if (hasLeg) CityWorld.AddStool(fig);          // a missing shin has to be sat on
                    CityWorld.ShowLostLimbs(fig, new GladiatorData { Injuries = before });
                    if (priest != null) fig.LookAt = priest.transform;
                }

                if (fig != null) ShowWounds(fig, before);   // wounds only — section peeling in a heal scene looks broken

                Step("arrive");
            }
            catch (Exception ex) { Log.Error("[Church] scene setup failed", ex); }

            // Realtime waits and unscaled time throughout, so the scene plays at normal speed
            // whatever the time scale.
            yield return new WaitForSecondsRealtime(0.6f);

            // ---- the priest: turn, raise, glow -------------------------
            if (priest != null && fig != null)
            {
                priest.FaceTarget = fig.transform;
                priest.LookAt = fig.transform;
                priest.Pose = FigurePose.Wait;                 // at the ready, a staff in the hand
                float turned = 0f;
                // Waits at most 2 s for the priest to face the fighter within 6°.
                while (turned < 2f && Vector3.Angle(priest.transform.forward, Flat(fig.transform.position - priest.transform.position)) >= 6f)
                { yield return null; turned += Time.unscaledDeltaTime; }

                Step("turned");
                priest.Pose = FigurePose.RaiseStaff;           // staff raised, lowered again after
                float raised = 0f;
                // Waits at most 1.2 s, and stops early once Unsettled drops to 4 or below.
                while (raised < 1.2f && priest.Unsettled > 4f) { yield return null; raised += Time.unscaledDeltaTime; }
                Step("raised");
            }

            // ---- the beam + the glow start together --------------------
            var body = fig != null ? (fig.Bone("M_Torso") ?? fig.transform) : null;
            start = priest != null ? StaffTip(priest) : null;
            BeamStart = start; BeamEnd = body;
            // True only when the tip was found under the weapon itself, not on the hand it falls
            // back to.
            BeamFromStaff = start != null && priest.RightWeapon != null && start.IsChildOf(priest.RightWeapon);
            AnimationCurve beamWidth = null;
            if (start != null && body != null)
            {
                beamGo = OriginalBeam(out beamWidth);
                Beam = beamGo != null ? beamGo.GetComponentInChildren<LineRenderer>(true) : null;
            }

            if (fig != null) { glow = Glow(body); glowMats = GlowMaterials(fig); }
            // Collected by name, so any decal on the figure named that way is dissolved.
            var wounds = fig != null ? fig.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("GM_HealWound")).ToList() : new List<Renderer>();

            // Width on the game's own curve — it's the whip. Its peak scales
            // the original line's own width.
            float peakWidth = beamWidth != null ? Enumerable.Range(0, 21).Max(i => beamWidth.Evaluate(i / 20f)) : 1f;
            // 0.20 is used when the original line had no width of its own, or when there is no
            // original beam.
            float baseMult  = BeamWidth > 0f ? BeamWidth : 0.20f;          // the original line's width
            Step("beam");

            // The bones of each lost limb, regrown in turn.
            var heads = fig != null
                ? before.Where(i => i.Permanent).Select(i => fig.Bone(CityWorld.LimbBone(i.Region))).Where(b => b != null).Distinct().ToList()
                : new List<Transform>();

            // There are 2.2 s for the wounds plus 2.4 s per lost limb. For example, two limbs give
            // 2.2 + 4.8 = 7.0 s.
            float healFor = 2.2f + heads.Count * 2.4f;
            float t = 0f;
            int grown = -1;                       // index of the limb currently regrowing
            IEnumerator regrow = null;
            bool cleared = false;

            // The loop runs past healFor while a regrow is in progress, so a limb is never left
            // half grown.
            while (t < healFor || regrow != null)
            {
                float dt = Time.unscaledDeltaTime;
                t += dt;

                // The beam draws forward and holds, then fades.
                float life = Mathf.Clamp01(t / 0.35f) * Mathf.Clamp01((healFor - t) / 0.5f + (regrow != null ? 1f : 0f));
                if (Beam != null && start != null && body != null)
                {
                    // The beam's far end follows the bone of the limb now regrowing. Before the
                    // first limb (grown = -1) and after the last, it ends at the torso.
                    var head = grown >= 0 && grown < heads.Count && heads[grown] != null ? heads[grown].position : body.position;
                    for (int i = 0; i < Beam.positionCount; i++)
                        Beam.SetPosition(i, Vector3.Lerp(start.position, head, Beam.positionCount > 1 ? i / (Beam.positionCount - 1f) : 0f));
                    Beam.widthMultiplier = baseMult * peakWidth * life;
                    BeamShownWidth = Beam.widthMultiplier;
                    BeamOnTarget = Vector3.Distance(Beam.GetPosition(Beam.positionCount - 1), head) < 0.01f
                                && Vector3.Distance(Beam.GetPosition(0), start.position) < 0.01f;
                }

                // The priest's light on the fighter.
                foreach (var m in glowMats)
                    Tint(m, Mathf.Clamp01(t / 0.8f) * Mathf.Clamp01((healFor - t) / 0.8f + (regrow != null ? 1f : 0f)));

                // The wounds dissolve — all at once, so none is left short,
                // their cutoff rising until they are gone. A sudden switch
                // read as a flicker.
                if (!cleared)
                {
                    // c goes from 0 at t = 0.4 to 1 at t = 1.2. The cutoff ends at 1.01, just
                    // above full alpha, so every pixel is clipped before the renderer is switched
                    // off.
                    float c = Mathf.Clamp01((t - 0.4f) / 0.8f);
                    foreach (var deca in wounds)
                    {
                        // Reading .material gives this renderer its own copy, so the rising cutoff
                        // stays on this decal.
                        if (deca != null && deca.material.HasProperty("_Cutoff")) deca.material.SetFloat("_Cutoff", Mathf.Lerp(0.5f, 1.01f, c));
                    }
                    if (c >= 1f)
                    {
                        foreach (var deca in wounds)
                            if (deca != null) { deca.enabled = false; WoundsCleared++; }
                        cleared = true;
                        Step("woundsGone");
                    }
                }

                // One limb at a time — enough in hand before the next stump shows.
                if (regrow == null && cleared && grown + 1 < heads.Count && t > 1.2f + (grown + 1) * 2.4f)
                { grown++; regrow = Regrow(fig, heads[grown]); }
                if (regrow != null && !regrow.MoveNext()) { regrow = null; LimbsRegrown++; }

                yield return null;
            }

            // ---- he stands, flexes, and it is done ---------------------
            if (fig != null)
            {
                // Stands a seated fighter up before the flex, since his legs are back.
                if (fig.Pose == FigurePose.Sit) fig.DefaultPose = fig.Pose = FigurePose.Idle;
                fig.Play(FigureGesture.Flex, 1.8f);
                Step("flex");
            }
            if (beamGo != null) UnityEngine.Object.Destroy(beamGo);
            Beam = null;
            if (priest != null) { priest.Pose = priest.DefaultPose; priest.FaceTarget = null; priest.LookAt = fig != null ? fig.transform : null; }

            yield return new WaitForSecondsRealtime(1.9f);

            foreach (var m in glowMats) Tint(m, 0f);
            if (glow != null) UnityEngine.Object.Destroy(glow);
            Step("done");
            yield return new WaitForSecondsRealtime(0.4f);

            // Drops the clones from BaseColor so the dictionary does not keep destroyed materials.
            foreach (var m in glowMats) { BaseColor.Remove(m); if (m != null) UnityEngine.Object.Destroy(m); }
            if (priest != null) priest.LookAt = null;
            if (fig != null) UnityEngine.Object.Destroy(fig.gameObject);
            Target = null;
            Running = false;
        }

        // ---- A lost limb growing back -------------------------------------
        //
        // The limb's bones are scaled from nothing — proximal to distal — with
        // a light on the stump that travels with the regrowing tip.
        private static IEnumerator Regrow(FigureAnimator fig, Transform limb)
        {
            if (fig == null || limb == null) yield break;

            // Follows the first child named "M_" at each level, from the limb bone to its end.
            var chain = new List<Transform> { limb };
            Transform c = limb;
            while (true)
            {
                var next = c.Cast<Transform>().FirstOrDefault(t => t.name.StartsWith("M_"));
                if (next == null) break;
                chain.Add(next);
                c = next;
            }
            // Every bone in the chain starts at a tiny scale rather than zero, which would give a
            // degenerate transform. The grow loop keeps the same floor.
            foreach (var b in chain) b.localScale = Vector3.one * 0.001f;

            var stump = new GameObject("GM_StumpGlow");
            // Parented to the limb's parent, so the glow moves with the body but is not shrunk
            // along with the limb.
            stump.transform.SetParent(limb.parent, false);
            stump.transform.position = limb.position;
            var ps = stump.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = 0.8f; main.startSpeed = 0.25f; main.startSize = 0.05f;
            main.maxParticles = 160;
            main.startColor = new Color(1f, 0.85f, 0.40f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = 140f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.06f;
            Fade(ps);
            stump.GetComponent<ParticleSystemRenderer>().sharedMaterial = ParticleMat();
            var light = stump.AddComponent<Light>();
            light.type = LightType.Point; light.color = new Color(1f, 0.82f, 0.40f);
            light.range = 1.6f; light.intensity = 0f;

            Step("stumpGlow");
            // The stump glows before tissue comes back.
            float before0 = 0f;
            // The light rises from 0 to 3 over 0.6 s before any bone grows.
            while (before0 < 0.6f) { light.intensity = Mathf.Lerp(0f, 3f, before0 / 0.6f); yield return null; before0 += Time.unscaledDeltaTime; }

            Step("growing");
            // 1.5 s is shared across the chain. For example, three bones get 0.5 s each.
            float seg = 1.5f / chain.Count;
            for (int i = 0; i < chain.Count; i++)
            {
                var b = chain[i];
                float w = 0f;
                while (w < seg)
                {
                    float k = Mathf.SmoothStep(0f, 1f, w / seg);
                    b.localScale = Vector3.one * Mathf.Max(0.001f, k);
                    // the light travels with the regrowing tip
                    var at = i + 1 < chain.Count ? chain[i + 1].position : b.position;
                    stump.transform.position = at;
                    yield return null;
                    w += Time.unscaledDeltaTime;
                }
                b.localScale = Vector3.one;
                SegmentsGrown++;
                // Integer division: with three bones, this fires once the second bone is done.
                if (i == chain.Count / 2) Step("halfGrown");
            }
            Step("limbBack");

            float t = 0f;
            while (t < 0.5f) { light.intensity = Mathf.Lerp(3f, 0f, t / 0.5f); em.rateOverTime = Mathf.Lerp(140f, 0f, t / 0.5f); yield return null; t += Time.unscaledDeltaTime; }
            // Destroyed after a 1 s delay, so particles already emitted (0.8 s lifetime) can fade
            // out.
            UnityEngine.Object.Destroy(stump, 1f);
        }
    }
}
