/*
 * Runs the crowd part of the arena self-test across a series of battles. OnArm resets the
 * per-battle state and picks a crowd quality, then Probe is fed each frame with the arena phase
 * and elapsed time. Probe requests camera views, records shots, samples seat positions and
 * occlusion every quarter second, runs FightChecks once early in the fight, and runs EndChecks
 * once on reaching Results. AfterBattle confirms teardown, and Finish compares the crowd sizes
 * recorded per quality. Counts, Fps and Taken are not cleared by OnArm, so they accumulate over
 * the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Arena;
using GladiatorManager.Cinematic;
using static GladiatorManager.Core.Mod;
using GladiatorManager.Injury;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>The crowd pass of the self-test. Armed after the arena is built, it counts the spectator
    /// population, samples whether a fan ever steps off the stands or in front of a fighter, and
    /// waits for the finale shot to see the crowd.</summary>
    internal static class ArenaCrowdChecks
    {
        public static bool Enabled;
        /// <summary>
        /// The order matters because the 1-based battle index cycles through this array, and Finish
        /// needs a count for each of the three entries.
        /// </summary>
        private static readonly string[] Qualities = { "medium", "low", "high" };
        private static string _quality;
        private static int _index;
        private static bool _checked;
        private static bool _endChecked;
        private static bool _overviewAsked, _closeAsked;
        private static float _frameTime;
        private static int _frames;
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> Fps = new Dictionary<string, float>();
        private static int _occludedSamples, _occlusionSamples, _maxCrowdDuringBattle;
        private static float _minRadius = float.MaxValue, _minHeight = float.MaxValue, _sampleTimer;
        private static readonly HashSet<CrowdMood> FightMoods = new HashSet<CrowdMood>();
        private static readonly HashSet<CrowdMood> FinishMoods = new HashSet<CrowdMood>();
        /// <summary>
        /// Names of shots already taken. Because OnArm never clears it, a fixed name fires at most
        /// once per run, while overview names carry the quality so each quality gets its own.
        /// </summary>
        private static readonly HashSet<string> Taken = new HashSet<string>();
        private static bool _victoryCrowdShot;

        public static void OnArm(int index)
        {
            if (!Enabled) return;
            _index = index;
            // Index 1 gives medium, 2 gives low, 3 gives high, and 4 wraps back to medium.
            _quality = Qualities[(index - 1) % Qualities.Length];
            Session.Config.CustomArena = true;
            Session.Config.CrowdQuality = _quality;
            // Every one-shot flag and accumulator is reset so checks and shot requests run again
            // for the new battle.
            _checked = _endChecked = _overviewAsked = _closeAsked = _victoryCrowdShot = false;
            _frameTime = 0;
            _frames = 0;
            _occludedSamples = _occlusionSamples = 0;
            _maxCrowdDuringBattle = 0;
            _minRadius = _minHeight = float.MaxValue;
            FightMoods.Clear();
            FinishMoods.Clear();
            SelfTest.Write("   crowd quality " + _quality);
        }

        /// <summary>Called from the probe; drives the director and takes the viewpoints.</summary>
        public static void Probe(float dt, ArenaPhase phase, float timeIn, Action<string> shot)
        {
            if (!Enabled) return;
            var director = CinematicDirector.Instance;
            // The intro shot is taken only in the first battle, once 1.45 s of the cinematic have
            // passed.
            if (phase == ArenaPhase.IntroCinematic && _index == 1 && timeIn > 1.45f) Once("intro_crowd", shot);

            if (phase == ArenaPhase.Fighting)
            {
                // Unscaled time makes the frame-rate figure independent of Time.timeScale.
                _frameTime += Time.unscaledDeltaTime;
                _frames++;
                // The peak is compared in EndChecks against the final count to show the crowd
                // never changed size after the fight.
                _maxCrowdDuringBattle = Math.Max(_maxCrowdDuringBattle, ArenaSpectators.Count);
                // FightChecks waits one second into the fight and runs exactly once per battle.
                if (!_checked && timeIn > 1.0f)
                {
                    _checked = true;
                    FightChecks();
                }
                FightMoods.Add(ArenaSpectators.Mood);
                _sampleTimer -= dt;
                // The timer counts down by dt and reloads to 0.25 s, so Sample runs about four
                // times per second of game time.
                if (_sampleTimer <= 0) { _sampleTimer = 0.25f; Sample(); }
                if (director != null && !_overviewAsked && timeIn > 6.0f)
                {
                    _overviewAsked = true;
                    var c = GladiatorArena.Center;
                    // The camera is placed outside the stands at 1.05 times the outer radius, 16 m
                    // above the top of the stands.
                    director.DebugFocus(null, c, new Vector3(-GladiatorArena.OuterRadius * 1.05f, GladiatorArena.TopHeight + 16f, -GladiatorArena.OuterRadius * 0.6f), 1.2f, 55f);
                }
                // The shot waits until 6.8 s, which leaves 0.8 s after the focus request at 6.0 s.
                if (_overviewAsked && timeIn > 6.8f) Once("overview_" + _quality, shot);
                if (_index == 1 && director != null && !_closeAsked && timeIn > 8.0f)
                {
                    _closeAsked = true;
                    // Picks the spectator nearest a point 30 m forward of the arena centre. If
                    // there are no spectators, the close-up is skipped.
                    var seat = ArenaSpectators.Roots.OrderBy(r => Vector3.Distance(r.position, GladiatorArena.Center + Vector3.forward * 30f)).FirstOrDefault();
                    if (seat != null)
                    {
                        // The flattened direction toward the centre places the camera 4.5 m
                        // inward, 0.8 m up and 1.5 m to the side of the seat.
                        var to = GladiatorArena.Center - seat.position; to.y = 0;
                        director.DebugFocus(seat, seat.position + Vector3.up * 1.2f,
                            to.normalized * 4.5f + Vector3.up * 0.8f + Vector3.Cross(Vector3.up, to.normalized) * 1.5f, 1.2f, 40f);
                    }
                }
                if (_index == 1 && _closeAsked && timeIn > 8.8f) Once("crowd_close", shot);
            }
            if (phase == ArenaPhase.Finishing || phase == ArenaPhase.Results)
            {
                FinishMoods.Add(ArenaSpectators.Mood);
                // Requires 2 s of the finishing phase and more than one director crowd shot. The
                // flag is set in every battle, but only the first battle records the picture.
                if (!_victoryCrowdShot && phase == ArenaPhase.Finishing && timeIn > 2.0f && director != null && director.CrowdShots > 1)
                {
                    _victoryCrowdShot = true;
                    if (_index == 1) shot("victory_crowd");
                }
                // EndChecks runs once, on the first probe in the Results phase.
                if (!_endChecked && phase == ArenaPhase.Results) { _endChecked = true; EndChecks(); }
            }
        }

        private static void Once(string name, Action<string> shot)
        {
            // HashSet.Add returns false for a name already present, which suppresses repeat shots.
            if (Taken.Add(name)) shot(name);
        }

        private static void Sample()
        {
            foreach (var root in ArenaSpectators.Roots)
            {
                // Height is read before y is zeroed, so the radius is the horizontal distance
                // only.
                var off = root.position - GladiatorArena.Center;
                _minHeight = Mathf.Min(_minHeight, off.y);
                off.y = 0;
                _minRadius = Mathf.Min(_minRadius, off.magnitude);
            }
            var cam = Camera.main;
            if (cam != null)
            {
                // Each present fighter adds one sample per tick, so two fighters give eight
                // samples per second. Fighters without data or a hip bone are skipped and are not
                // counted.
                foreach (var fighter in new[] { ArenaController.RedUnit, ArenaController.BlueUnit })
                {
                    if (fighter == null || fighter.data == null || fighter.data.hip == null) continue;
                    _occlusionSamples++;
                    if (ArenaSpectators.Occludes(cam.transform.position, fighter.data.hip.position)) _occludedSamples++;
                }
            }
        }

        private static void FightChecks()
        {
            var q = _quality;
            SelfTest.Expect(GladiatorArena.Built && GladiatorArena.Root != null && GladiatorArena.Root.activeInHierarchy, q + ": battle runs on the stone arena");
            var circle = GameObject.Find("Circle");
            // The grid counts as hidden if the object is absent, has no renderer, or has its
            // renderer disabled.
            SelfTest.Expect(circle == null || circle.GetComponent<Renderer>() == null || !circle.GetComponent<Renderer>().enabled, q + ": sandbox grid hidden");
            var colliders = GladiatorArena.Root != null ? GladiatorArena.Root.GetComponentsInChildren<MeshCollider>() : new MeshCollider[0];
            // Exactly two mesh colliders must exist under the arena root, all on layer 9.
            SelfTest.Expect(colliders.Length == 2 && colliders.All(w => w.gameObject.layer == 9), q + ": wall and stands are solid map geometry (" + colliders.Length + " colliders)");

            var expected = ArenaSpectators.CountFor(q, Session.Config);
            var count = ArenaSpectators.Count;
            Counts[q] = count;
            SelfTest.Write($"   crowd: {count} spectators (config {expected}), {ArenaSpectators.TemplatesBuilt} unit types");
            // The count may fall short by 10%, so a configured 200 needs at least 180.
            SelfTest.Expect(count > 0 && count >= expected * 0.9f, q + ": spectators spawned (" + count + "/" + expected + ")");

            // Not units, not injurable, not a fifth fighter.
            var crowd = ArenaSpectators.RootObject;
            // Passing true includes inactive children, so disabled components are counted too.
            var units = crowd != null ? crowd.GetComponentsInChildren<Unit>(true).Length : 0;
            var datas = crowd != null ? crowd.GetComponentsInChildren<DataHandler>(true).Length : 0;
            var cols = crowd != null ? crowd.GetComponentsInChildren<Collider>(true).Length : 0;
            var bodies = crowd != null ? crowd.GetComponentsInChildren<Rigidbody>(true).Length : 0;
            var anatomies = crowd != null ? crowd.GetComponentsInChildren<GladiatorAnatomy>(true).Length : 0;
            var renderers = crowd != null ? crowd.GetComponentsInChildren<Renderer>(true).Length : 0;
            SelfTest.Write($"   crowd components: units {units}, data {datas}, colliders {cols}, rigidbodies {bodies}, anatomy {anatomies}, renderers {renderers}");
            SelfTest.Expect(units == 0 && datas == 0 && cols == 0 && bodies == 0, q + ": spectators are not units (no Unit, DataHandler, collider, rigidbody)");
            SelfTest.Expect(ArenaController.UnitCount == 2, q + ": TeamSystem sees only the two gladiators (" + ArenaController.UnitCount + ")");
            // This is a scene-wide search, so the only two anatomies in the scene must be the
            // gladiators'.
            var injurable = UnityEngine.Object.FindObjectsOfType<GladiatorAnatomy>().Length;
            SelfTest.Expect(anatomies == 0 && injurable == 2, q + ": injury system tracks only the two gladiators (" + injurable + ")");

            // Placement: every seat is above the wall and inside the outer radius.
            var wallR = GladiatorArena.Radius + 0.9f;
            SelfTest.Expect(ArenaSpectators.Roots.All(r =>
            {
                var off = r.position - GladiatorArena.Center;
                float y = off.y; off.y = 0;
                return off.magnitude >= wallR - 0.05f && off.magnitude <= GladiatorArena.OuterRadius && y >= 3.2f;
            }), q + ": every spectator sits on the stands, above the wall");
            // Every spectator has a skinned body.
            var bodiesAliveCount = ArenaSpectators.Roots.Select(r => r.GetComponentsInChildren<SkinnedMeshRenderer>().Length).ToList();
            SelfTest.Expect(bodiesAliveCount.Count > 0 && bodiesAliveCount.All(k => k >= 1),
                q + ": every spectator has a skinned TABS body");
        }

        private static void EndChecks()
        {
            var q = _quality;
            // Frames divided by elapsed time, so 600 frames over 20 s gives 30 fps. The 0.001
            // floor avoids division by zero.
            var fps = _frames > 0 ? _frames / Mathf.Max(0.001f, _frameTime) : 0f;
            Fps[q] = fps;
            SelfTest.Write($"   crowd {q}: fps {fps:F1} over {_frames} fight frames; min seat radius {_minRadius:F2} m, min height {_minHeight:F2} m; " +
                           $"occluded samples {_occludedSamples}/{_occlusionSamples}; moods fight [{string.Join(",", FightMoods.Select(m => m.ToString()).ToArray())}] finish [{string.Join(",", FinishMoods.Select(m => m.ToString()).ToArray())}]; " +
                           $"director crowd shots {(CinematicDirector.Instance != null ? CinematicDirector.Instance.CrowdShots : -1)}");
            var di = CinematicDirector.Instance;
            if (di != null)
                SelfTest.Write("   finale shots: " + string.Join(" | ", di.ShotLog.Skip(Math.Max(0, di.ShotLog.Count - 4)).ToArray()));
            var wallR = GladiatorArena.Radius + 0.9f;
            // Uses the same seat limits as FightChecks, with the height bound loosened to 3.19 m
            // for rounding.
            SelfTest.Expect(_minRadius >= wallR - 0.05f && _minHeight >= 3.19f, q + ": no spectator ever left the stands (min radius " + _minRadius.ToString("F2") + " m)");
            // At most 2% of samples may be blocked, so 400 samples allow 8. Zero samples fails the
            // check.
            SelfTest.Expect(_occlusionSamples > 0 && _occludedSamples <= _occlusionSamples * 0.02f, q + ": spectators do not block the view of the fighters (" + _occludedSamples + "/" + _occlusionSamples + ")");
            SelfTest.Expect(FightMoods.Contains(CrowdMood.Excited) || FightMoods.Contains(CrowdMood.Shock) || FightMoods.Contains(CrowdMood.Cheering), q + ": crowd reacted during the fight");
            SelfTest.Expect(FinishMoods.Contains(CrowdMood.Cheering) || FinishMoods.Contains(CrowdMood.Shock), q + ": crowd reacted to the finale");
            // The crowd must end at its fight-time peak, and no more than two units may exist.
            SelfTest.Expect(ArenaSpectators.Count == _maxCrowdDuringBattle && ArenaController.UnitCount <= 2 &&
                (ArenaSpectators.RootObject == null || ArenaSpectators.RootObject.GetComponentsInChildren<Unit>(true).Length == 0),
                q + ": sandbox probes and hotkeys never turned a spectator into a fighter");
            SelfTest.Expect(fps >= 20, q + ": performance acceptable (" + fps.ToString("F1") + " fps)");
        }

        public static void AfterBattle(int index)
        {
            if (!Enabled) return;
            // Runs after the return to school. The arena must be unbuilt and the crowd root and
            // count cleared.
            SelfTest.Expect(!GladiatorArena.Built && ArenaSpectators.RootObject == null && ArenaSpectators.Count == 0,
                "battle " + index + ": arena and crowd gone after returning to school");
        }

        public static void Finish()
        {
            if (!Enabled) return;
            // A quality that never ran leaves its value at 0, which fails the comparison below.
            Counts.TryGetValue("low", out var low);
            Counts.TryGetValue("medium", out var med);
            Counts.TryGetValue("high", out var high);
            SelfTest.Write($"ARENA crowd sizes low/medium/high = {low}/{med}/{high}; fps {string.Join(", ", Fps.Select(kv => kv.Key + "=" + kv.Value.ToString("F1")).ToArray())}");
            // Requires strict growth from low to medium to high, and low must be above zero.
            SelfTest.Expect(low > 0 && low < med && med < high, "low quality spawns fewer spectators than medium and high");
        }
    }
}
