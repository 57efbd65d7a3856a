/*
 * Plays back a captured final sequence by building one figure per recorded track and writing each
 * recorded bone pose straight onto it every frame. Play stops any running replay, picks a start
 * time with StartTime, builds the figures and bone maps, poses them once and stores a text
 * summary. LateUpdate then advances the clock and calls Apply, which interpolates between the two
 * frames around the current time and places recorded positions relative to the stage spot and yaw.
 * The static Current holds the live replay; Play replaces it, and Stop or OnDestroy clear it.
 */
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.City;
using GladiatorManager.Domain;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// Replays a recorded final sequence as animation. No physics: every recorded bone transform is written onto
    /// the same bone on a replay figure placed at the stage spot, interpolated between captured frames.
    /// </summary>
    internal class DeathReplay : MonoBehaviour
    {
        public static DeathReplay Current;

        /// <summary>Worst replayed position error the last tick, in metres.</summary>
        public float LastBoneError;
        /// <summary>
        /// Filled once by Play with per-track bone counts, unmapped bone names, frame counts and
        /// recorded versus built hip positions.
        /// </summary>
        public string Diagnostics = "";

        /// <summary>
        /// Parallel to the recording's tracks by index; a track whose figure could not be built
        /// keeps a null entry in both lists so indices stay aligned.
        /// </summary>
        private readonly List<FigureAnimator> _figs = new List<FigureAnimator>();
        private readonly List<Transform[]> _map = new List<Transform[]>();
        private DeathMomentRecorder.Recording _rec;
        /// <summary>
        /// _t is the playback clock in recording seconds; _len is the recording length.
        /// </summary>
        private float _t, _len;

        /// <summary>0..1 across the replay.</summary>
        public float Time01 => _len > 0 ? Mathf.Clamp01(_t / _len) : 1f;
        /// <summary>
        /// Also true immediately when the recording length is zero.
        /// </summary>
        public bool Done => _t >= _len;
        public float StartedAt;

        /// <summary>Figures that were actually built (null entries = figure could not be built).</summary>
        public int FiguresShown => _figs.Count(f => f != null);

        /// <summary>
        /// Recorded positions and rotations are relative to an origin; Apply turns them by _turn
        /// and then offsets positions by _stage.
        /// </summary>
        private Vector3 _stage;
        private Quaternion _turn;

        // Start at the first frame where every captured body's hip is within the radius of its recorded origin,
        // but always leave at least minShown seconds before the end.
        private static float StartTime(DeathMomentRecorder.Recording rec, float radius, float minShown)
        {
            float end = rec.Length;
            // Index of each track's hip bone, or -1 when absent, in which case that track is
            // skipped in the check.
            var hipIdx = rec.Tracks.Select(t => System.Array.IndexOf(t.Bones, "M_Hip")).ToList();
            // The first track's frame times are the candidate start times; with no tracks playback
            // starts at 0.
            var main = rec.Tracks.Count > 0 ? rec.Tracks[0] : null;
            if (main == null) return 0f;
            for (int fi = 0; fi < main.Times.Count; fi++)
            {
                float t = main.Times[fi];
                // Example: length 6 and minShown 2.5 give 3.5 as soon as a candidate frame passes
                // 3.5 seconds.
                if (end - t < minShown) return Mathf.Max(0f, end - minShown);
                bool ok = true;
                for (int tri = 0; tri < rec.Tracks.Count && ok; tri++)
                {
                    var tr = rec.Tracks[tri];
                    int h = hipIdx[tri];
                    if (h < 0 || tr.Times.Count == 0) continue;
                    // Latest frame at or before t, clamped to frame 0 when t precedes every frame
                    // of this track.
                    int last = Mathf.Max(0, tr.Times.FindLastIndex(x => x <= t));
                    var p = tr.P[last][h];
                    // A NaN x marks a missing sample, which does not block the start.
                    if (float.IsNaN(p.x)) continue;
                    // Only horizontal distance counts, so a body lying or falling at the origin
                    // still passes.
                    if (new Vector2(p.x, p.z).magnitude > radius) ok = false;
                }
                if (ok) return t;
            }
            // Reached when the first track has no frames.
            return 0f;
        }

        public static DeathReplay Play(DeathMomentRecorder.Recording rec, GladiatorData hero, Vector3 stage, float yaw, Transform parent)
        {
            // Destroys any earlier replay so only one is ever driven through Current.
            Stop();
            var go = new GameObject("GM_DeathReplay");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<DeathReplay>();
            r._rec = rec; r._stage = stage; r._turn = Quaternion.Euler(0, yaw, 0); r._len = rec.Length;
            // Starts when bodies have settled within 2.3 m of their origins, leaving at least 2.5
            // s to show.
            r._t = StartTime(rec, 2.3f, 2.5f);
            r.StartedAt = r._t;
            foreach (var trk in rec.Tracks)
            {
                // The hero's actual loadout; opponents from the recorded kit.
                TabsFigure.Look look;
                if (trk.Hero && hero != null)
                {
                    look = CityWorld.GladiatorLook(hero, null);
                    if (hero.Bio != null)
                    {
                        look.Props.AddRange(hero.Bio.LastLook ?? new List<string>());
                        look.RightWeapon = hero.Bio.LastRightWeapon;
                        look.LeftWeapon = hero.Bio.LastLeftWeapon;
                    }
                }
                else look = new TabsFigure.Look { Name = "ReplayOpponent", Props = trk.Look,
                    RightWeapon = string.IsNullOrEmpty(trk.Right) ? null : trk.Right,
                    LeftWeapon = string.IsNullOrEmpty(trk.Left) ? null : trk.Left, Size = trk.Size, Skin = new Color(0.82f, 0.62f, 0.5f) };
                // The animator is disabled: the replay drives every mapped bone itself.
                var fig = TabsFigure.Build(look, stage, r._turn, go.transform);
                if (fig == null) { r._figs.Add(null); r._map.Add(null); continue; }
                fig.enabled = false;
                var map = new Transform[trk.Bones.Length];
                for (int i = 0; i < trk.Bones.Length; i++)
                    map[i] = trk.Bones[i] == "#W_R" ? fig.RightWeapon : trk.Bones[i] == "#W_L" ? fig.LeftWeapon : fig.Bone(trk.Bones[i]);
                r._figs.Add(fig); r._map.Add(map);
            }
            Current = r;
            // Poses recording time 0 once; the next LateUpdate jumps to the chosen start time.
            r.Apply(0f);
            var dsb = new System.Text.StringBuilder($"stage {stage:F1}");
            for (int ti = 0; ti < rec.Tracks.Count; ti++) { var trk = rec.Tracks[ti]; var map = r._map[ti];
                int hi = System.Array.IndexOf(trk.Bones, "M_Hip");
                dsb.Append($"; track {ti} hero={trk.Hero}: {trk.Bones.Length} bones ({(map != null ? map.Count(x => x != null) : 0)} mapped: {(map != null ? string.Join(",", trk.Bones.Where((b, i) => map[i] == null).ToArray()) : "-")}), {trk.Times.Count} frames, hip rec {(hi >= 0 && trk.P.Count > 0 ? trk.P[0][hi].ToString("F2") : "-")} → {(hi >= 0 && trk.P.Count > 0 ? trk.P[trk.P.Count-1][hi].ToString("F2") : "-")}, figure hip {(r._figs[ti] != null && r._figs[ti].Bone("M_Hip") != null ? r._figs[ti].Bone("M_Hip").position.ToString("F1") : "-")}"); }
            r.Diagnostics = dsb.ToString();
            return r;
        }

        public static void Stop()
        {
            if (Current != null) Destroy(Current.gameObject);
            Current = null;
        }

        private void LateUpdate()
        {
            // The clock stops at the end, but Apply still runs every frame, so the final pose is
            // held.
            if (_t < _len) _t += Time.deltaTime;
            Apply(_t);
        }

        private void Apply(float time)
        {
            float worst = 0;
            for (int ti = 0; ti < _rec.Tracks.Count; ti++)
            {
                var trk = _rec.Tracks[ti];
                var map = _map[ti];
                if (map == null || trk.Times.Count == 0) continue;
                // Example: frames at 0.0, 0.1 and 0.2 with time 0.15 give a=1, b=2, f=0.5; at or
                // past the last frame b equals a and f is 0.
                int a = Mathf.Max(0, trk.Times.FindLastIndex(x => x <= time));
                int b = Mathf.Min(trk.Times.Count - 1, a + 1);
                float f = b > a ? Mathf.InverseLerp(trk.Times[a], trk.Times[b], time) : 0f;
                // Bones are set in order of depth so a parent is placed before its children and
                // moving it later cannot displace them.
                foreach (int bi in Enumerable.Range(0, map.Length).Where(x => map[x] != null).OrderBy(x => Depth(map[x])))
                {
                    var pa = trk.P[a][bi]; var pb = trk.P[b][bi];
                    if (float.IsNaN(pa.x) || float.IsNaN(pb.x)) continue;
                    var pos = _stage + _turn * Vector3.Lerp(pa, pb, f);
                    var rot = _turn * Quaternion.Slerp(trk.R[a][bi], trk.R[b][bi], f);
                    map[bi].SetPositionAndRotation(pos, rot);
                    // Reads the world position back after setting it; the largest gap across all
                    // bones becomes LastBoneError.
                    worst = Mathf.Max(worst, Vector3.Distance(map[bi].position, pos));
                }
            }
            LastBoneError = worst;
        }
        /// <summary>
        /// Counts the transform itself plus every ancestor.
        /// </summary>
        private static int Depth(Transform t) { int d = 0; for (var p = t; p != null; p = p.parent) d++; return d; }

        /// <summary>
        /// Clears Current only if it is still this replay, so a newer replay started by Play stays
        /// registered.
        /// </summary>
        private void OnDestroy() { if (Current == this) Current = null; }
    }
}
