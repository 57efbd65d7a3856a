/*
 * Turns injury events into wound visuals and sound: armour scratches, dents and punctures, flesh
 * and cloth wound decals, blood sprays, ground splats and a bone-crack clip. OnInjury chooses what
 * to draw from the event's coverage, penetration, damage kind, severity and state change, and
 * hands the decals to WoundDecals. Spray and Bleed reuse pooled particle systems. Splat either
 * hands the mark to the game's blood system or recycles a capped queue of ground quads. Every
 * GameObject made here is recorded in Owned, so ClearAll can destroy them together with the state
 * held by WoundDecals and SkinUtil. Bleed counts its drop timer down by dt, so it expects the
 * elapsed time of each tick.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using GladiatorManager.Domain;
using Mod = GladiatorManager.Core.Mod;

namespace GladiatorManager.Injury
{
    /// <summary>Event-driven blood and bone: pooled sprays, wound decals, ground splats and the bone-crack sound. O(events), never O(units²)/frame.</summary>
    internal static class InjuryVisuals
    {
        /// <summary>
        /// Round-robin pool of one-shot sprays, filled to five by Spray and emptied when a pooled
        /// system turns out to be destroyed.
        /// </summary>
        private static readonly List<ParticleSystem> Sprays = new List<ParticleSystem>();
        /// <summary>
        /// One looping drip per anatomy, made on the first tick above the bleed floor; when
        /// bleeding drops, it is silenced rather than destroyed.
        /// </summary>
        private static readonly Dictionary<GladiatorAnatomy, ParticleSystem> Drips = new Dictionary<GladiatorAnatomy, ParticleSystem>();
        /// <summary>
        /// Seconds until the next ground drop for each anatomy; a missing entry reads as 0, so the
        /// first drop falls on the first qualifying tick.
        /// </summary>
        private static readonly Dictionary<GladiatorAnatomy, float> PoolTimers = new Dictionary<GladiatorAnatomy, float>();
        /// <summary>
        /// Every GameObject created here, so LiveParticles can count them and ClearAll can destroy
        /// them.
        /// </summary>
        private static readonly List<GameObject> Owned = new List<GameObject>();
        /// <summary>
        /// Ground splat quads in placement order; once MaxGroundSplats exist, the oldest one is
        /// moved instead of making a new one.
        /// </summary>
        private static readonly Queue<GameObject> Splats = new Queue<GameObject>();
        /// <summary>
        /// Layers that spray particles collide with and that splat raycasts can hit.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "Map", "Obstacle");
        private const int MaxGroundSplats = 70;
        private static AudioClip _crack;
        private static Mesh _quad;
        /// <summary>
        /// Spray index; taken modulo the pool size, so it wraps.
        /// </summary>
        private static int _next;

        /// <summary>Create every wound texture up front so the first hit of a fight doesn't spend frames baking tiles.</summary>
        public static void Prewarm()
        {
            // Enum.GetValues yields every WoundLook, so each texture is built here.
            foreach (WoundLook look in System.Enum.GetValues(typeof(WoundLook)))
                WoundTextures.Get(look);
            WoundTextures.Drop(); // the spray material too
        }

        /// <summary>
        /// Counters that only ever increase; nothing in this class resets them.
        /// </summary>
        public static int SpraysPlayed, CracksPlayed, WoundsDrawn, ArmorMarks, ArmorDents, GroundSplats;
        public static string ShaderUsed => WoundTextures.Shader;

        public static void OnInjury(InjuryEvent ev)
        {
            // One try covers every step, so a failure is logged instead of propagating to the
            // caller; the remaining steps for that event are skipped.
            try
            {
                var a = ev.Victim;
                // Body scale relative to a 0.34 torso, clamped to 0.5..3; a torso of 0.51 gives S
                // = 1.5, which enlarges every size and speed below by half.
                float S = Mathf.Clamp(a.TorsoLength / 0.34f, 0.5f, 3f);
                // Crushes and cracks key on this, so they fire on the hit that worsens the state
                // and not on repeat hits.
                bool gotWorse = ev.Before != ev.After;
                var body = SkinUtil.Body(a.Unit);

                // ARMOUR: a scratch on the plate, a dent where a blunt blow caved it in, a rent where it failed and let the blade through.
                if (ev.Covered)
                {
                    var plate = WoundDecals.ArmorAt(a.Unit, ev.Point, 0.25f * S, ev.ArmorContent);
                    // A null plate means no armour was found near the point, and no armour mark is
                    // drawn.
                    if (plate != null)
                    {
                        // Penetration takes precedence; a blunt hit from something other than a
                        // blade dents; anything else scratches.
                        var look = ev.Penetrated ? WoundLook.ArmorPuncture
                                 : ev.Kind == DamageKind.Blunt && !ev.WasBlade ? WoundLook.ArmorDent : WoundLook.ArmorScratch;
                        float radius = look == WoundLook.ArmorScratch ? 0.2f : 0.13f;

                        // DEEP DENT: the blow pushes the plate's vertices in, scaled with the body, and leaves a scratch mark on top.
                        if (look == WoundLook.ArmorDent)
                        {
                            // Dent depth follows severity: 0.05 or less gives 0.02, 0.25 or more
                            // gives 0.035, and 0.15 gives 0.0275, all times S.
                            float punch = Mathf.Lerp(0.02f, 0.035f, Mathf.InverseLerp(0.05f, 0.25f, ev.Severity)) * S;
                            WoundDecals.LastDentVertices = WoundDecals.DentArmor(plate, ev.Point, 0.1f * S, punch, body);
                            ArmorDents++;
                            // The vertices are already pushed in, so the decal drawn over them is
                            // a smaller scratch.
                            look = WoundLook.ArmorScratch;
                            radius = 0.12f;
                        }

                        // A scratch's second size is 0.1*S, a thin streak; a puncture uses 0.13*S
                        // for both sizes.
                        if (WoundDecals.AddAny(a, plate, ev.Point, ev.Direction, radius * S, (look == WoundLook.ArmorScratch ? 0.1f : radius) * S, look, 1.5f) != null) ArmorMarks++;
                    }
                }

                if (ev.After != InjuryState.Severed // removal has no body mark
                    && !(ev.After == InjuryState.Destroyed && ev.Region == BodyRegion.Neck)) // nor has a destroyed neck
                {
                    if (ev.WasBlade && ev.Penetrated && ev.Kind != DamageKind.Blunt)
                    {
                        // Deep when severity reaches 85% of the single-hit deep threshold, or when
                        // the state has become DeepWound.
                        bool deep = ev.Severity >= Mod.Injury.DeepWoundSingle * 0.85f || ev.After == InjuryState.DeepWound;
                        bool stab = ev.Kind == DamageKind.Pierce; // a point leaves a puncture, not a gash
                        // A stab is square, 0.15 or 0.11 times S. A cut's length goes from 0.14 to
                        // 0.3 over severity 0.02..0.2, and its width is 42% of that, or 55% when
                        // deep; severity 0.11 with S 1 gives 0.22 by about 0.092.
                        if (stab) AddWound(a, body, ev.Point, ev.Direction, (deep ? 0.15f : 0.11f) * S, (deep ? 0.15f : 0.11f) * S, WoundLook.Stab, ev.Covered);
                        else      AddWound(a, body, ev.Point, ev.Direction, Mathf.Lerp(0.14f, 0.3f, Mathf.InverseLerp(0.02f, 0.2f, ev.Severity)) * S,
                                     Mathf.Lerp(0.14f, 0.3f, Mathf.InverseLerp(0.02f, 0.2f, ev.Severity)) * S * (deep ? 0.55f : 0.42f), deep ? WoundLook.CutDeep : WoundLook.CutLight, ev.Covered);
                        // Only deep blade wounds get a drip streak.
                        if (deep) AddDrip(a, body, ev.Point, S);
                    }
                    else if (ev.Severity >= Mod.Injury.BruiseMin)
                    {
                        // The body mesh is dented only on the hit that first reaches Crushed.
                        if (ev.After == InjuryState.Crushed && gotWorse) WoundDecals.Dent(body, ev.Point, 0.09f * S, 0.012f);
                        // An exposed hard hit gets the crushed mark; lighter or covered hits get a bruise.
                        if (!ev.Covered || ev.Severity >= 0.12f)
                        {
                            // r goes from 0.13 to 0.26 over severity 0.03..0.2; the first axis is
                            // 1.25 times r. A covered hit at 0.12 or above still gets a bruise,
                            // not an abrasion.
                            float r = Mathf.Lerp(0.13f, 0.26f, Mathf.InverseLerp(0.03f, 0.2f, ev.Severity)) * S;
                            AddWound(a, body, ev.Point, ev.Direction, r * 1.25f, r, ev.Severity >= 0.12f && !ev.Covered ? WoundLook.Abrasion : WoundLook.Bruise, ev.Covered);
                        }
                    }
                }

                // A spray needs a penetrating blade, a crush or a sever, and severity of at least
                // 0.02.
                if ((ev.WasBlade && ev.Penetrated || ev.After == InjuryState.Crushed || ev.After == InjuryState.Severed) && ev.Severity >= 0.02f)
                    Spray(ev.Point, ev.Direction, ev.Severity, S, ev.After == InjuryState.Severed);

                // The crack plays when a bone newly fractures or is crushed, quieter on a sever.
                if ((ev.After == InjuryState.Fractured || ev.After == InjuryState.Crushed) && gotWorse) PlayCrack(ev.Point, 1.0f);
                else if (ev.After == InjuryState.Severed && gotWorse) PlayCrack(ev.Point, 0.8f);
            }
            catch (Exception e) { Core.Log.Error("[Injury] visuals failed", e); }
        }

        /// <summary>One wound: flesh first, then, when the area is uncovered, whatever cloth it is wearing.</summary>
        private static void AddWound(GladiatorAnatomy a, SkinnedMeshRenderer body, Vector3 p, Vector3 along, float su, float sv, WoundLook look, bool covered = false)
        {
            // The flesh decal is always attempted; the counter rises only when a decal is made.
            if (WoundDecals.Add(a, body, p, along, su, sv, look, 1f) != null) WoundsDrawn++;
            if (covered) return; // a covered wound's mark is all it gets
            // The same body scale that OnInjury computes.
            float S = Mathf.Clamp(a.TorsoLength / 0.34f, 0.5f, 3f);
            // Looks for clothing within 0.14*S of the point; none means no cloth mark.
            var cloth = WoundDecals.ClothAt(a.Unit, p, 0.14f * S);
            if (cloth != null && WoundDecals.AddAny(a, cloth, p, along, su, sv, look, 1.4f) != null) WoundsDrawn++;
        }

        private static void AddDrip(GladiatorAnatomy a, SkinnedMeshRenderer body, Vector3 p, float S)
        {
            // A horizontal axis at right angles to the gladiator's facing.
            Vector3 along = Vector3.Cross(Vector3.up, a.Forward);
            // Placed 0.06*S below the wound, taller (0.22) than wide (0.16).
            WoundDecals.Add(a, body, p - Vector3.up * 0.06f * S, along, 0.16f * S, 0.22f * S, WoundLook.Drip, 0.8f);
        }

        /// <summary>
        /// Sets rate over time to zero, so the system emits only through Emit unless a caller sets
        /// a rate. Particles simulate in world space, so moving the emitter leaves earlier drops
        /// where they are.
        /// </summary>
        private static ParticleSystem NewSpray(string name, bool loop)
        {
            var go = new GameObject(name);
            Owned.Add(go);
            var ps = go.AddComponent<ParticleSystem>();
            // Unity rejects setting duration on a playing system, so the system is stopped and
            // cleared before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = loop; main.duration = loop ? 1f : 0.2f; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 1f), new Color(0.8f, 0.8f, 0.8f, 1f));
            main.gravityModifier = 1.6f; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            var em = ps.emission; em.rateOverTime = 0f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 18f; shape.radius = 0.02f;
            var so = ps.sizeOverLifetime; so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.6f));
            var col = ps.collision; col.enabled = true;
            // lifetimeLoss 1 ends a particle on its first ground contact, and dampen 1 with bounce
            // 0 stops it there.
            col.type = ParticleSystemCollisionType.World; col.collidesWith = GroundMask; col.dampen = 1f; col.bounce = 0f; col.lifetimeLoss = 1f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = WoundTextures.Drop(); // the cached shared material, not a per-call instance
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.035f; r.lengthScale = 1.2f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        /// <summary>
        /// severe is true for a sever; it raises the particle count, the simulated drops, the
        /// number of splats and the splat size.
        /// </summary>
        public static void Spray(Vector3 point, Vector3 blow, float severity, float S, bool severe)
        {
            while (Sprays.Count < 5) Sprays.Add(NewSpray("GM_BloodSpray", false));
            // With five systems, the sixth call reuses index 0.
            var ps = Sprays[_next++ % Sprays.Count];
            if (ps == null) { Sprays.Clear(); return; } // scene reload destroyed them — rebuild next time
            // The blow's direction, or straight up when the blow is near zero, then tilted upward
            // by 0.35.
            Vector3 dir = (blow.sqrMagnitude > 0.01f ? blow.normalized : Vector3.up) + Vector3.up * 0.35f;
            ps.transform.position = point;
            ps.transform.rotation = Quaternion.LookRotation(dir);
            var main = ps.main;
            // The top speed grows with severity: 4 + 12*severity, times S.
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * S, (4f + severity * 12f) * S);
            // Count is severity*260 clamped to 10..60, or severity*500 clamped to 10..120 when
            // severe; severity 0.1 gives 26, or 50 when severe.
            ps.Emit((int)Mathf.Clamp(severity * (severe ? 500f : 260f), 10f, severe ? 120f : 60f));
            SpraysPlayed++;
            // the blood system also throws simulated drops from the same blow
            TabsBridge.BloodSystem.EmitDrops(point, dir.normalized * UnityEngine.Random.Range(1.5f, 3f) + Vector3.up * 1.2f, severe ? 14 : severity > 0.1f ? 7 : 3, 1.1f);
            // Three splats on a sever, two above severity 0.1, otherwise one.
            int splats = severe ? 3 : severity > 0.1f ? 2 : 1;
            for (int i = 0; i < splats; i++)
            {
                // With no horizontal part in dir this is zero, and the splats scatter only
                // randomly around the point.
                Vector3 d = Vector3.ProjectOnPlane(dir, Vector3.up).normalized;
                Splat(point + d * UnityEngine.Random.Range(0.2f, 0.9f) * S + UnityEngine.Random.insideUnitSphere * 0.15f * S,
                      UnityEngine.Random.Range(0.18f, 0.32f) * S * (severe ? 1.4f : 1f));
            }
        }

        /// <summary>
        /// Returns the placed mark, or null when nothing was placed.
        /// </summary>
        public static GameObject Splat(Vector3 above, float size)
        {
            // with simulated blood on, the blood system places the ground mark; otherwise a pooled splat quad
            if (TabsBridge.BloodSystem.Quality > 0) { var drop = TabsBridge.BloodSystem.Below(above, size, size > 0.25f ? TabsBridge.BloodMark.Pool : TabsBridge.BloodMark.Splat); if (drop != null) GroundSplats++; return drop; }
            // Casts 8 units down from 1.5 above the point, ignoring triggers; if nothing is hit,
            // there is no splat.
            if (!Physics.Raycast(above + Vector3.up * 1.5f, Vector3.down, out var hit, 8f, GroundMask, QueryTriggerInteraction.Ignore)) return null;
            if (hit.collider.GetComponentInParent<Unit>() != null) return null; // landed on a body — keep it on the ground
            GameObject go;
            // At the cap, reuse keeps the number of splat objects at MaxGroundSplats.
            if (Splats.Count >= MaxGroundSplats)
            {
                go = Splats.Dequeue(); // oldest splat is reused — no allocation, stays owned
                // A destroyed entry is dropped and not re-enqueued, so the next call can create a
                // fresh splat.
                if (go == null) return null;
            }
            else
            {
                go = new GameObject("GM_BloodSplat");
                Owned.Add(go);
                go.AddComponent<MeshFilter>().sharedMesh = Quad();
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // under every unit
                mr.sharedMaterial = WoundTextures.Get(WoundLook.GroundSplat);
            }
            // Lifted 0.012 along the surface normal so the quad does not z-fight with the ground.
            go.transform.position = hit.point + hit.normal * 0.012f;
            // Aligned to the surface, then spun randomly about its normal so repeated splats vary.
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            go.transform.localScale = Vector3.one * size;
            Splats.Enqueue(go);
            GroundSplats++;
            return go;
        }

        /// <summary>
        /// Built once and shared by every splat: a unit square in the XZ plane facing up, so
        /// localScale sets its width.
        /// </summary>
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "GM_GroundQuad" };
            _quad.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            _quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            return _quad;
        }

        /// <summary>Bleeding each tick: a looping drip at the worst wound while the bleed rate is above its floor, occasional ground drops.</summary>
        public static void Bleed(GladiatorAnatomy a, float dt)
        {
            // At or below 0.0008 the wound no longer drips, but an existing drip is kept for later
            // reuse.
            if (a.BleedRate <= 0.0008f)
            {
                // Setting the rate to zero stops new drops while the ones already falling finish.
                if (Drips.TryGetValue(a, out var stale) && stale != null) { var em = stale.emission; em.rateOverTime = 0f; }
                return;
            }
            if (!Drips.TryGetValue(a, out var ps) || ps == null)
            {
                // A looping variant that is slower, smaller and has a narrower cone; it plays
                // continuously, and its rate is set each tick.
                ps = NewSpray("GM_BloodDrip", true);
                var main = ps.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.04f);
                var shape = ps.shape; shape.angle = 8f;
                ps.Play();
                Drips[a] = ps;
            }
            // Can be null when the anatomy lacks a torso; then the drip stays where it is and no
            // ground drop falls.
            var worst = WorstWound(a);
            if (worst != null)
            {
                ps.transform.position = worst.position;
                ps.transform.rotation = Quaternion.LookRotation(Vector3.down + UnityEngine.Random.insideUnitSphere * 0.2f);
            }
            var e = ps.emission;
            // Bleed rates below 0.002 all floor at 3 particles per second.
            e.rateOverTime = Mathf.Clamp(a.BleedRate * 1500f, 3f, 70f); // ~0.004/s light, 0.04/s ≈ 60/s fatal

            // ground drops — paced by bleed rate, not particle count
            PoolTimers.TryGetValue(a, out float t);
            t -= dt;
            // With no wound transform, the timer stays at or below 0, so a drop falls as soon as
            // one exists.
            if (t <= 0f && worst != null)
            {
                // The interval shrinks from 0.5 s at bleed 0.002 to 0.08 s at 0.04; a bleed of
                // 0.021 gives 0.29 s.
                t = Mathf.Lerp(0.5f, 0.08f, Mathf.InverseLerp(0.002f, 0.04f, a.BleedRate));
                // Each drop carries the unit's own velocity, so the trail follows where the wound was as the gladiator moved.
                Vector3 drift = a.Unit != null && a.Unit.data != null && a.Unit.data.mainRig != null ? a.Unit.data.mainRig.velocity * 0.8f : Vector3.zero;
                // Three drops above bleed 0.02, otherwise one; counted as a ground splat even
                // though the blood system places the mark.
                if (TabsBridge.BloodSystem.Quality > 0) { TabsBridge.BloodSystem.EmitDrops(worst.position, drift + Vector3.down * 0.3f, a.BleedRate > 0.02f ? 3 : 1, 0.35f); GroundSplats++; }
                else Splat(worst.position + UnityEngine.Random.insideUnitSphere * 0.12f, UnityEngine.Random.Range(0.1f, 0.2f) * Mathf.Clamp(a.TorsoLength / 0.34f, 0.5f, 3f));
            }
            PoolTimers[a] = t;
        }

        /// <summary>A spurting jet attached to a body part, running for the given seconds.</summary>
        public static void AttachSpurt(Transform at, Vector3 outward, float seconds)
        {
            // Parented to the body part so it moves with it; tracked in Owned but not in Drips, so
            // Bleed never touches it.
            var ps = NewSpray("GM_BloodSpurt", true);
            ps.transform.SetParent(at, false);
            ps.transform.rotation = Quaternion.LookRotation(outward.sqrMagnitude > 0.01f ? outward : Vector3.up);
            var main = ps.main;
            // Non-looping, so it emits for the given seconds and then stops; the object remains
            // until ClearAll.
            main.duration = seconds; main.loop = false;
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3.5f);
            var em = ps.emission; em.rateOverTime = 45f;
            ps.Play();
        }

        /// <summary>
        /// Scores each region: severed 3, Wound 2 gives 2, Wound 1 gives 1. A strictly greater
        /// score wins, so ties keep the earlier region, and an unwounded body falls back to the
        /// torso.
        /// </summary>
        private static Transform WorstWound(GladiatorAnatomy a)
        {
            BodyRegion? worst = null;
            float score = 0f;
            foreach (var kv in a.Regions)
            {
                float s = kv.Value.Severed ? 3f : kv.Value.Wound == 2 ? 2f : kv.Value.Wound == 1 ? 1f : 0f;
                if (s > score) { score = s; worst = kv.Key; }
            }
            if (worst == null) return a.Torso != null ? a.Torso.transform : null;
            switch (worst.Value)
            {
                case BodyRegion.Head:
                case BodyRegion.Neck: return a.Head.transform;
                case BodyRegion.Chest:
                case BodyRegion.Abdomen: return a.Torso.transform;
                case BodyRegion.Pelvis: return a.Hip.transform;
                case BodyRegion.UpperArmL: return a.ArmL.transform;
                case BodyRegion.ForearmL:
                // When the upper arm is severed, a lower-arm wound bleeds from the arm transform
                // instead of the elbow.
                case BodyRegion.HandL: return a.Regions[BodyRegion.UpperArmL].Severed ? a.ArmL.transform : a.ElbowL.transform;
                case BodyRegion.UpperArmR: return a.ArmR.transform;
                case BodyRegion.ForearmR:
                case BodyRegion.HandR: return a.Regions[BodyRegion.UpperArmR].Severed ? a.ArmR.transform : a.ElbowR.transform;
                case BodyRegion.ThighL: return a.LegL.transform;
                case BodyRegion.ShinL:
                case BodyRegion.FootL: return a.KneeL.transform;
                case BodyRegion.ThighR: return a.LegR.transform;
                // Covers ShinR, FootR and any other region not listed above.
                default: return a.KneeR.transform;
            }
        }

        public static void PlayCrack(Vector3 at, float volume)
        {
            // Built on first use and kept through ClearAll.
            if (_crack == null) _crack = MakeCrack();
            AudioSource.PlayClipAtPoint(_crack, at, volume);
            CracksPlayed++;
        }

        private static AudioClip MakeCrack()
        {
            // snap + crunch burst — procedural, deterministic
            int n = 44100 * 35 / 100;
            var d = new float[n];
            // A fixed seed makes the noise, and so the clip, the same on every run.
            var rng = new System.Random(7);
            // Four crunch bursts start at about 0, 29, 59 and 95 ms.
            int[] taps = { 0, 1300, 2600, 4200 };
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // A 70 Hz thump that decays at a rate of 18 per second.
                float snap = Mathf.Sin(2f * Mathf.PI * 70f * t) * Mathf.Exp(-t * 18f) * 0.6f;
                float crunch = 0f;
                foreach (int tap in taps)
                    if (i >= tap) crunch += ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-(i - tap) / (0.006f * 44100f));
                // Clamped to the -1..1 range that AudioClip data uses.
                d[i] = Mathf.Clamp(snap + crunch * 0.7f, -1f, 1f);
            }
            var clip = AudioClip.Create("GM_BoneCrack", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        public static int LiveParticles()
        {
            int n = 0;
            // Splat quads have no ParticleSystem, so only sprays, drips and spurts add to the
            // total.
            foreach (var go in Owned) if (go != null) { var ps = go.GetComponent<ParticleSystem>(); if (ps != null) n += ps.particleCount; }
            return n;
        }

        /// <summary>
        /// Destroys every owned object and empties the pools; the cached quad mesh and crack clip
        /// survive, and the counters are not reset.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var go in Owned) if (go != null) UnityEngine.Object.Destroy(go);
            Owned.Clear();
            Sprays.Clear();
            Drips.Clear();
            PoolTimers.Clear();
            Splats.Clear();
            WoundDecals.ClearAll();
            SkinUtil.ClearAll();
        }
    }
}
