/*
 * Records the last seconds of every tracked body's motion and, when the player's gladiator dies,
 * saves them as a compressed file that can be read back. Track attaches a DeathMomentSampler,
 * which registers its unit once through Register and then calls Sample every 0.05 s; each track
 * keeps a rolling queue of at most 160 frames. OnDecided copies the live queues into one pending
 * recording, and Commit writes it with the opponent's look, adds a DeathRecordMeta to the save
 * state and prunes old records. Load reads the same layout back, and the static track list and
 * pending recording last until Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Injury;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// A short time-machine of the killing blow. Every tracked unit carries a sampler that records
    /// the world pose of its whole body twenty times a second; when the bout is decided the last
    /// eight seconds of every tracked body are held, and if the player's gladiator died they are
    /// compressed to a file. At most twenty-four records are kept, the most famous fighters' last.
    /// </summary>
    internal class DeathMomentSampler : MonoBehaviour
    {
        /// <summary>
        /// Set by DeathMomentRecorder.Track right after the component is added; while it is null
        /// the sampler does nothing.
        /// </summary>
        public Unit Unit;
        private DeathMomentRecorder.TrackData _t;
        private float _next;

        private void Update()
        {
            if (Unit == null) return;
            // The body may still be being built when the sampler is attached, so it can find
            // no mesh bones yet. Wait until the body has settled before registering, otherwise
            // the track has nothing to record and a death leaves no frames.
            if (_t == null)
            {
                // Nothing registers before 0.3 s of game time. If Register returns null because
                // the unit has no mesh bones yet, _t stays null and registration is tried again on
                // the next Update.
                if (Time.time < 0.3f) return;
                _t = DeathMomentRecorder.Register(Unit);
                if (_t == null) return;
            }
            // _next starts at zero, so the first sample is taken on the frame registration
            // succeeds. Later samples are spaced 0.05 s apart, which matches Rate of 20 per
            // second.
            if (Time.time < _next) return;
            _next = Time.time + 0.05f;
            DeathMomentRecorder.Sample(_t);
        }
    }

    internal static class DeathMomentRecorder
    {
        /// <summary>Off unless switched on; while off nothing is tracked or saved.</summary>
        public static bool Enabled = false;
        /// <summary>
        /// Rate times Seconds gives the 160-frame cap that Sample enforces on every track.
        /// </summary>
        public const float Rate = 20f;
        public const float Seconds = 8f;
        public const int MaxRecords = 24;
        /// <summary>
        /// File signature written first by Commit; Load rejects any file that does not start with
        /// it.
        /// </summary>
        private const int Magic = 0x474D5244;

        /// <summary>
        /// Pseudo-bone names appended after the real bones, so the weapons are sampled like any
        /// other transform.
        /// </summary>
        private const string RightWeapon = "#W_R";
        private const string LeftWeapon = "#W_L";

        public static string LastSaved;
        public static string LastInfo = "";

        /// <summary>
        /// The recording taken by OnDecided, held until Commit writes or drops it. Both calls clear
        /// it, so a recording is written at most once.
        /// </summary>
        private static Pending _pending;

        private static readonly List<TrackData> Tracks = new List<TrackData>();
        internal class TrackData
        {
            public Unit Unit;
            public string[] Bones;
            public Transform[] Ts;
            /// <summary>
            /// Rolling window of frames, oldest first; Sample trims it from the front.
            /// </summary>
            public readonly Queue<Frame> Frames = new Queue<Frame>();
            public string GladiatorId;
        }

        internal class Frame { public float T; public Vector3[] P; public Quaternion[] R; }

        private class Pending
        {
            public string GladiatorId;
            public string SessionId;
            public BattleSession Session;
            public List<TrackData> Tracks;
            public Vector3 Origin;
            public float EndTime;
        }

        internal class Recording
        {
            public float Rate;
            /// <summary>
            /// The latest end time of any track, taking 0 for an empty track. Times are stored
            /// relative to the window start, so a full recording is about 8 s long.
            /// </summary>
            public float Length => Tracks.Count != 0 ? Tracks.Max(t => t.Times.Count > 0 ? t.Times.Last() : 0f) : 0f;
            public List<RecTrack> Tracks = new List<RecTrack>();
        }

        internal class RecTrack
        {
            public string GladiatorId;
            public bool Hero;
            public string Right;
            public string Left;
            public float Size;
            public string[] Bones;
            public List<string> Look = new List<string>();
            public List<float> Times = new List<float>();
            public List<Vector3[]> P = new List<Vector3[]>();
            public List<Quaternion[]> R = new List<Quaternion[]>();
        }

        /// <summary>Forgets every tracked body and any recording not yet committed.</summary>
        public static void Reset() { Tracks.Clear(); _pending = null; }

        /// <summary>Attaches a sampler to a unit so its body is recorded.</summary>
        public static void Track(Unit unit)
        {
            if (!Enabled) return;
            unit.gameObject.AddComponent<DeathMomentSampler>().Unit = unit;
        }

        internal static TrackData Register(Unit unit)
        {
            var anatomy = unit.GetComponent<GladiatorAnatomy>();
            // Returning null here tells the sampler to retry later instead of creating a track
            // with no bones.
            if (anatomy == null || anatomy.MeshBones.Count == 0) return null;
            // Bones are sorted by name so that index i means the same bone in every frame. The two
            // weapon entries always sit at the last two indices.
            var bones = anatomy.MeshBones.Keys.OrderBy(k => k).ToList();
            var runtime = unit.GetComponent<GladiatorRuntime>();
            var track = new TrackData { Unit = unit, GladiatorId = runtime != null ? runtime.Profile.GladiatorId : null };
            bones.Add(RightWeapon);
            bones.Add(LeftWeapon);
            track.Bones = bones.ToArray();
            track.Ts = new Transform[track.Bones.Length];
            // Drops tracks of destroyed units and any earlier track of this same unit, so
            // registering again replaces the track instead of duplicating it.
            Tracks.RemoveAll(x => x.Unit == null || x.Unit == unit);
            Tracks.Add(track);
            return track;
        }

        internal static void Sample(TrackData t)
        {
            if (t.Unit == null) return;
            var anatomy = t.Unit.GetComponent<GladiatorAnatomy>();
            WeaponHandler weapons = t.Unit.data != null ? t.Unit.data.weaponHandler : null;
            var frame = new Frame { T = Time.time, P = new Vector3[t.Bones.Length], R = new Quaternion[t.Bones.Length] };
            for (int i = 0; i < t.Bones.Length; i++)
            {
                Transform bone;
                // The weapon transforms are looked up on every sample because a weapon can be
                // absent or change during the bout.
                if (t.Bones[i] == RightWeapon)
                    bone = weapons != null && weapons.rightWeapon != null ? weapons.rightWeapon.transform : null;
                else if (t.Bones[i] == LeftWeapon)
                    bone = weapons != null && weapons.leftWeapon != null ? weapons.leftWeapon.transform : null;
                else
                    anatomy.MeshBones.TryGetValue(t.Bones[i], out bone);
                if (bone == null)
                {
                    // A missing bone is marked by a NaN position.
                    frame.P[i] = new Vector3(float.NaN, 0f, 0f);
                    frame.R[i] = Quaternion.identity;
                }
                else
                {
                    frame.P[i] = bone.position;
                    frame.R[i] = bone.rotation;
                }
            }
            // Once the queue holds more than 160 frames the oldest are dropped, so only the last 8
            // s remain.
            t.Frames.Enqueue(frame);
            while (t.Frames.Count > Rate * Seconds) t.Frames.Dequeue();
        }

        /// <summary>
        /// Takes the recorded seconds of every live body when the bout is decided, anchored on the
        /// centre of the bodies and the lowest point of any of them.
        /// </summary>
        public static void OnDecided(Unit red, BattleSession session)
        {
            _pending = null;
            if (red == null || session == null) return;
            // Bodies with four or fewer frames are left out, as are bodies whose unit has been
            // destroyed.
            var live = Tracks.Where(t => t.Unit != null && t.Frames.Count > 4).ToList();
            if (live.Count == 0) return;
            // The x and z of the anchor come from the first sorted bone of each body's latest
            // frame, summed over the non-NaN points and divided by the number of live bodies. For
            // example, points at (2,1,0) and (4,1,2) give (3,1,1) before y is replaced.
            var origin = live.Select(t => t.Frames.Last().P[0]).Where(p => !float.IsNaN(p.x)).Aggregate(Vector3.zero, (s, p) => s + p) / live.Count;
            // y becomes the lowest valid bone height over all bodies, so the recording's floor
            // sits at zero. A body with no valid bone counts as 0.
            origin.y = live.Min(t => t.Frames.Last().P.Where(p => !float.IsNaN(p.x)).Select(p => p.y).DefaultIfEmpty(0f).Min());
            // The copied tracks keep only the id and bone names, not the Unit, so the held
            // recording does not depend on the unit staying alive.
            _pending = new Pending
            {
                GladiatorId = session.GladiatorId,
                SessionId = session.SessionId,
                Session = session,
                Origin = origin,
                EndTime = Time.time,
                Tracks = live.Select(t => new TrackData { GladiatorId = t.GladiatorId, Bones = t.Bones }).ToList()
            };
            // Frames are copied into new queues, so samples taken after the decision do not shift
            // the held window.
            for (int i = 0; i < live.Count; i++)
                foreach (var f in live[i].Frames) _pending.Tracks[i].Frames.Enqueue(f);
        }

        /// <summary>Writes the held recording to disk if the player's gladiator died in the bout.</summary>
        public static void Commit(RewardSummary summary)
        {
            if (!Enabled) return;
            var p = _pending;
            // The pending recording is cleared before any check, so a bout the gladiator survived,
            // or a failed write, never reaches a later Commit.
            _pending = null;
            if (p == null || summary == null || !summary.Died || Mod.Session == null) return;
            try
            {
                var game = Mod.Session;
                string dir = CareerSaveManager.ActiveDir("deaths");
                Directory.CreateDirectory(dir);
                // There is one file per gladiator and session, and the same name would overwrite
                // an earlier file.
                string name = "death_" + p.GladiatorId + "_" + p.SessionId + ".gmrd";
                string path = Path.Combine(dir, name);
                var opponent = p.Session.Opponent;
                var look = new List<string>();
                if (opponent != null && opponent.Appearance != null)
                {
                    if (opponent.Appearance.Hair != null) look.Add(opponent.Appearance.Hair);
                    if (opponent.Appearance.Beard != null) look.Add(opponent.Appearance.Beard);
                    look.AddRange(opponent.Appearance.Clothing.Where(x => x != null));
                }
                string right = null, left = null;
                // A main-hand item goes to the right weapon and an off-hand item to the left; when
                // several share a slot, the last one read wins. Any other slot is added to the
                // look.
                foreach (string id in p.Session.OpponentItems)
                {
                    var def = game.Def(id);
                    if (def == null) continue;
                    if (def.Slot == EquipmentSlot.MainHand) right = def.Content;
                    else if (def.Slot == EquipmentSlot.OffHand) left = def.Content;
                    else look.Add(def.Content);
                }
                using (var file = File.Create(path))
                using (var gz = new GZipStream(file, CompressionMode.Compress))
                using (var w = new BinaryWriter(gz))
                {
                    // Load reads these fields in exactly this order, so any change here must be
                    // made there too.
                    w.Write(Magic);
                    w.Write(1);
                    w.Write(Rate);
                    w.Write(p.Tracks.Count);
                    foreach (var track in p.Tracks)
                    {
                        // The player's own track gets no look, empty weapon names and size 1.
                        // Every other track gets the single opponent's look, weapons and size.
                        bool hero = track.GladiatorId == p.GladiatorId;
                        var trackLook = hero ? null : look;
                        w.Write(track.GladiatorId ?? "");
                        w.Write(hero);
                        w.Write(trackLook != null ? trackLook.Count : 0);
                        if (trackLook != null)
                            foreach (string item in trackLook) w.Write(item);
                        w.Write(hero ? "" : right ?? "");
                        w.Write(hero ? "" : left ?? "");
                        w.Write(hero ? 1f : opponent != null && opponent.Appearance != null ? opponent.Appearance.Size : 1f);
                        w.Write(track.Bones.Length);
                        foreach (string bone in track.Bones) w.Write(bone);
                        w.Write(track.Frames.Count);
                        // Times are written from the start of the 8 s window. A frame taken 0.05 s
                        // before the decision is written as 7.95.
                        float start = p.EndTime - Seconds;
                        foreach (var f in track.Frames)
                        {
                            w.Write(f.T - start);
                            for (int i = 0; i < track.Bones.Length; i++)
                            {
                                // Positions are made relative to the anchor from OnDecided. Each
                                // bone then takes seven floats, 28 bytes before compression.
                                var pos = float.IsNaN(f.P[i].x) ? f.P[i] : f.P[i] - p.Origin;
                                w.Write(pos.x);
                                w.Write(pos.y);
                                w.Write(pos.z);
                                w.Write(f.R[i].x);
                                w.Write(f.R[i].y);
                                w.Write(f.R[i].z);
                                w.Write(f.R[i].w);
                            }
                        }
                    }
                }
                // Frames is the longest track's count, so 160 frames give Seconds of 8.0. Bytes is
                // the compressed file size.
                int frames = p.Tracks.Max(t => t.Frames.Count);
                int bytes = (int)new FileInfo(path).Length;
                // Only the newest record per gladiator is kept in the list.
                game.State.DeathRecords.RemoveAll(r => r.GladiatorId == p.GladiatorId);
                game.State.DeathRecords.Add(new DeathRecordMeta
                {
                    GladiatorId = p.GladiatorId,
                    File = name,
                    Frames = frames,
                    Seconds = frames / Rate,
                    Bytes = bytes,
                    Day = game.State.Day
                });
                // Pruning happens before saving, so the saved state already reflects deleted
                // records.
                Prune(game, dir);
                game.Save();
                LastSaved = path;
                LastInfo = string.Format("{0}: {1} fighters, {2} frames ({3:F1} s), {4} KB", name, p.Tracks.Count, frames, frames / Rate, bytes / 1024);
                Log.Info("[Death] recorded the last moment: " + LastInfo);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the pending recording is already gone, so nothing is
                // retried.
                Log.Error("[Death] recording could not be saved", ex);
            }
        }

        /// <summary>
        /// Keeps at most <see cref="MaxRecords"/> records, dropping the oldest of fighters outside
        /// the ten most famous first; the records of the famous are never dropped.
        /// </summary>
        private static void Prune(GameSession game, string dir)
        {
            // The legend flag is recomputed on every call, so a fighter who drops out of the top
            // ten becomes prunable again.
            var legends = new HashSet<string>(game.HallOfFame(10).Select(r => r.Gladiator.Id));
            foreach (var record in game.State.DeathRecords) record.Legend = legends.Contains(record.GladiatorId);
            while (game.State.DeathRecords.Count > MaxRecords)
            {
                // OrderBy is stable, so among records of the same day the one added earliest goes
                // first.
                var oldest = game.State.DeathRecords.Where(r => !r.Legend).OrderBy(r => r.Day).FirstOrDefault();
                // When every remaining record belongs to a legend the loop stops, so the list can
                // stay above MaxRecords.
                if (oldest == null) break;
                game.State.DeathRecords.Remove(oldest);
                // A file that cannot be deleted is ignored; the record is still removed from the
                // list.
                try { File.Delete(Path.Combine(dir, oldest.File)); }
                catch { }
                Log.Info("[Death] record of " + oldest.GladiatorId + " removed (the oldest of a fighter outside the ten most famous)");
            }
        }

        public static string FileFor(DeathRecordMeta meta)
        {
            string path = Path.Combine(CareerSaveManager.ActiveDir("deaths"), meta.File);
            // When the file is not in the active career folder, a fixed folder under persistent
            // data is tried instead. That path is returned without checking that it exists.
            if (File.Exists(path)) return path;
            return Path.Combine(Path.Combine(Path.Combine(Application.persistentDataPath, "GladiatorManager"), SelfTest.Enabled ? "deaths_selftest" : "deaths"), meta.File);
        }

        public static Recording Load(DeathRecordMeta meta)
        {
            string path = FileFor(meta);
            if (!File.Exists(path)) return null;
            using (var file = File.OpenRead(path))
            using (var gz = new GZipStream(file, CompressionMode.Decompress))
            using (var r = new BinaryReader(gz))
            {
                // A file without the signature yields null instead of throwing. The version number
                // that follows is read only to advance the stream.
                if (r.ReadInt32() != Magic) return null;
                r.ReadInt32(); // format version
                var rec = new Recording { Rate = r.ReadSingle() };
                int trackCount = r.ReadInt32();
                for (int t = 0; t < trackCount; t++)
                {
                    var track = new RecTrack { GladiatorId = r.ReadString(), Hero = r.ReadBoolean() };
                    int lookCount = r.ReadInt32();
                    for (int l = 0; l < lookCount; l++) track.Look.Add(r.ReadString());
                    track.Right = r.ReadString();
                    track.Left = r.ReadString();
                    track.Size = r.ReadSingle();
                    track.Bones = new string[r.ReadInt32()];
                    for (int b = 0; b < track.Bones.Length; b++) track.Bones[b] = r.ReadString();
                    int frameCount = r.ReadInt32();
                    for (int f = 0; f < frameCount; f++)
                    {
                        track.Times.Add(r.ReadSingle());
                        var pos = new Vector3[track.Bones.Length];
                        var rot = new Quaternion[track.Bones.Length];
                        for (int b = 0; b < track.Bones.Length; b++)
                        {
                            // The position and rotation floats are read in the order Commit wrote
                            // them. A missing bone comes back with a NaN x.
                            pos[b] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            rot[b] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        }
                        track.P.Add(pos);
                        track.R.Add(rot);
                    }
                    rec.Tracks.Add(track);
                }
                return rec;
            }
        }
    }
}
