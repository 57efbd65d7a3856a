/*
 * Reads and writes the SaveState of one save file, and also provides generic JSON config reading
 * and writing. Save writes a .tmp beside the main path, flushes it to disk, then swaps it in with
 * File.Replace, which turns the previous main file into the .bak. Load tries the main file, then
 * the backup, and only when both fail moves them aside as .corrupt copies. Each successful read
 * passes through Migrate, which fills fields that older schemas lack. ReadJson and WriteJson use
 * the same serializer settings as the saves, so enums are written by name.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using GladiatorManager.Domain;

namespace GladiatorManager.Persistence
{
    /// <summary>
    /// Atomic save with backup. Invariants from the spec: a failed save never overwrites the last
    /// valid file, and gold must never disappear silently.
    /// </summary>
    public class SaveManager
    {
        /// <summary>
        /// Save stamps this onto every state; Migrate runs its steps for lower values and only
        /// warns for higher ones.
        /// </summary>
        public const int CurrentSchema = 3;
        /// <summary>
        /// In this mode Save still stamps the schema and time but writes no file, and Load always
        /// reports NoSave.
        /// </summary>
        public bool InMemory;
        /// <summary>
        /// These static flags are shared by every SaveManager, set when any loaded save needed that
        /// step, and never cleared here.
        /// </summary>
        public static bool MigratedFromV1;
        public static bool MigratedFromV2;
        public string MainPath { get; private set; }
        private string BackupPath { get { return MainPath + ".bak"; } }
        private string TempPath { get { return MainPath + ".tmp"; } }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include,
            Converters = { new StringEnumConverter() }
        };

        public SaveManager(string mainPath)
        {
            MainPath = mainPath;
        }

        public void Save(SaveState state)
        {
            // The stamps come before the InMemory check, so the state object carries them either
            // way.
            state.SchemaVersion = CurrentSchema;
            state.SavedUtcTicks = DateTime.UtcNow.Ticks;
            if (InMemory) { return; }
            string json = JsonConvert.SerializeObject(state, Settings);
            Directory.CreateDirectory(Path.GetDirectoryName(MainPath));

            using (FileStream fs = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // UTF-8 without a byte order mark, the same encoding TryRead decodes.
                byte[] data = new UTF8Encoding(false).GetBytes(json);
                fs.Write(data, 0, data.Length);
                fs.Flush(true); // fsync: the replace below must never expose a half written save
            }
            if (File.Exists(MainPath))
            {
                // The old main file becomes the .bak in the same step, so the last good save
                // survives as the backup.
                File.Replace(TempPath, MainPath, BackupPath, true);
                return;
            }
            // On the first save there is no main file to back up, so the temp file is simply
            // renamed.
            File.Move(TempPath, MainPath);
        }

        public LoadResult Load(out SaveState state)
        {
            state = null;
            // NoSave needs both files absent; a lone .bak still goes through the reads below.
            if (InMemory || (!File.Exists(MainPath) && !File.Exists(BackupPath))) { return LoadResult.NoSave; }

            if (TryRead(MainPath, out state)) { return LoadResult.Loaded; }
            Core.Log.Warn("Save: main file unreadable, trying backup");
            if (TryRead(BackupPath, out state)) { return LoadResult.LoadedFromBackup; }

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            TryMove(MainPath, MainPath + ".corrupt_" + stamp);
            TryMove(BackupPath, BackupPath + ".corrupt_" + stamp);
            Core.Log.Error("Save: main and backup are corrupt, kept as *.corrupt_" + stamp);
            // Both files have been moved aside by now, so the next Load finds neither and returns
            // NoSave.
            return LoadResult.Corrupt;
        }

        private static bool TryRead(string path, out SaveState state)
        {
            state = null;
            try
            {
                if (!File.Exists(path)) { return false; }
                state = JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(path, Encoding.UTF8), Settings);
                // A SchemaVersion of zero or below counts as unreadable, so JSON that isn't a save
                // falls through to the backup.
                if (state == null || state.SchemaVersion <= 0) { return false; }
                Migrate(state);
                return true;
            }
            catch (Exception e)
            {
                Core.Log.Warn("Save: cannot read " + path + ": " + e.Message);
                state = null;
                return false;
            }
        }

        /// <summary>
        /// SchemaVersion itself is not raised here; it becomes CurrentSchema on the next Save, and
        /// a schema 1 save passes through both steps.
        /// </summary>
        private static void Migrate(SaveState state)
        {
            if (state.SchemaVersion < 2)
            {
                // 1 -> 2: the market and heal pool fields did not exist. None of that may erase
                // gladiators, so they start at zero.
                state.FreeHealUsedDay = 0;
                // Day 0 gives MarketDay 1 and Day 1; Day 5 gives MarketDay 5 and leaves Day
                // unchanged.
                state.MarketDay = state.Day < 1 ? 1 : state.Day;
                if (state.Day < 1) { state.Day = 1; }
                Core.Log.Info($"Save: migrated schema {state.SchemaVersion} → 2 (day {state.Day}, {state.Gladiators?.Count ?? 0} gladiators kept)");
                MigratedFromV1 = true;
            }
            if (state.SchemaVersion < 3)
            {
                // 2 -> 3: fallen gladiators lose nothing; the save is marked as migrated.
                state.MigratedFromV2 = true;
                MigratedFromV2 = true;
                Core.Log.Info($"Save: migrated schema {state.SchemaVersion} → 3 ({state.Gladiators?.Count ?? 0} gladiators, {state.Fallen?.Count ?? 0} fallen kept)");
            }
            // Lists absent in older saves.
            if (state.Graves == null) { state.Graves = new List<GraveRecord>(); }
            if (state.WeaponBlood == null) { state.WeaponBlood = new Dictionary<string, WeaponBloodState>(); }
            if (state.DeathRecords == null) { state.DeathRecords = new List<DeathRecordMeta>(); }
            // Keep deserialized objects internally consistent (saves may predate fields).
            foreach (GladiatorData g in (state.Gladiators ?? new List<GladiatorData>())
                .Concat((state.Fallen ?? new List<FallenRecord>()).Where(f => f != null && f.Gladiator != null).Select(f => f.Gladiator)))
            {
                if (g.Progress == null) { g.Progress = new GladiatorProgress(); }
                if (g.Progress.SkillXp == null) { g.Progress.SkillXp = new Dictionary<Skill, float>(); }
                if (g.Bio == null) { g.Bio = new Biography { HiredDay = 1 }; }
                if (g.Bio.Titles == null) { g.Bio.Titles = new List<string>(); }
                if (g.Bio.LastLook == null) { g.Bio.LastLook = new List<string>(); }
                if (g.Bio.KeyBattles == null) { g.Bio.KeyBattles = new List<BattleNote>(); }
                if (g.Bio.WeaponUse == null) { g.Bio.WeaponUse = new Dictionary<string, int>(); }
            }
            // A newer schema still loads, with only a warning.
            if (state.SchemaVersion > CurrentSchema)
            {
                Core.Log.Warn("Save: schema " + state.SchemaVersion + " is newer than this mod (" + CurrentSchema + ")");
            }
        }

        private static void TryMove(string from, string to)
        {
            // Failures are swallowed so that Load can still return Corrupt.
            try { if (File.Exists(from)) { File.Move(from, to); } } catch { /* best effort */ }
        }

        /// <summary>Reads a config json, writing the defaults the first time.</summary>
        public static T ReadJson<T>(string path, System.Func<T> fallback)
        {
            T value;
            try
            {
                value = File.Exists(path)
                    ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8), Settings)
                    : fallback();
                // A file holding JSON null also falls back to the defaults.
                if (value == null) { value = fallback(); }
            }
            catch (Exception e)
            {
                Core.Log.Error("Config " + path + " is invalid, using defaults: " + e.Message);
                // Invalid JSON returns the fallback without writing it, so the broken file stays
                // on disk unchanged.
                return fallback();
            }
            // Every successful read rewrites the file: the first time this creates it with the
            // defaults, and later it rewrites it in the indented layout.
            WriteJson(path, value);
            return value;
        }

        /// <summary>Writes a config file as ReadJson reads it back.</summary>
        public static void WriteJson<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(value, Settings), new UTF8Encoding(false));
            }
            catch { /* read-only folder: keep running with the in-memory defaults */ }
        }
    }
}
