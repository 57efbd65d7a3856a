/*
 * Keeps the list of endless careers, each a CareerSlot pointing at its own save file, and stores
 * that list as index.json under a careers folder, or under a separate self-test folder. Load has
 * to run first: it reads the index, or builds a new one whose first slot adopts the older
 * single-career file when that file exists, and then picks the active slot. Create, SetActive,
 * Delete, Restore and Saved each change the shared static Index and then persist it through Write.
 * Delete moves a story, its backups and its slot entry into a timestamped _deleted folder, and
 * Restore reads them back from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladiatorManager.Domain;
using Newtonsoft.Json;

namespace GladiatorManager.Persistence
{
    /// <summary>One story: its own save file, gold, and roster.</summary>
    public class CareerSlot
    {
        /// <summary>
        /// Unique key made of "story-" plus ten hex digits of a new Guid; it is also the name of
        /// the slot's folder under Root.
        /// </summary>
        public string Id;
        public string Name;
        /// <summary>
        /// Full path of the save; for an adopted legacy career it lies in SaveDir, outside the slot
        /// folder.
        /// </summary>
        public string File;
        /// <summary>
        /// Day through Bankrupt are a summary that Saved copies from the last save, so the list can
        /// be described without opening every save.
        /// </summary>
        public int Day = 1;
        public int Round = 1;
        public int Gladiators;
        public int Gold;
        public int Fallen;
        public bool Bankrupt;
        /// <summary>
        /// DateTime.UtcNow ticks; LastPlayedUtc picks the story that takes over when the active one
        /// is missing or deleted.
        /// </summary>
        public long CreatedUtc;
        public long LastPlayedUtc;
    }

    public class CareerIndex
    {
        public int Version = 1;
        /// <summary>The story on the panel.</summary>
        public string ActiveId;
        public List<CareerSlot> Slots = new List<CareerSlot>();
        /// <summary>
        /// Numbers the default names and only grows, so deleting a story never reuses its number.
        /// </summary>
        public int NextNumber = 1;
    }

    /// <summary>
    /// The list of endless careers: one save file per story, the index beside them. The first
    /// story keeps endless_slot.json, so a career started before this build survives the upgrade.
    /// </summary>
    internal static class CareerSaveManager
    {
        /// <summary>
        /// Must be set before Load, because Root and LegacyFile switch to self-test names from it.
        /// </summary>
        public static bool SelfTest;

        public static string SaveDir => Path.Combine(UnityEngine.Application.persistentDataPath, "GladiatorManager");
        public static string Root => Path.Combine(SaveDir, SelfTest ? "careers_selftest" : "careers");
        private static string IndexPath => Path.Combine(Root, "index.json");
        private static string LegacyFile => Path.Combine(SaveDir, SelfTest ? "selftest_endless.json" : "endless_slot.json");

        public static CareerIndex Index { get; private set; } = new CareerIndex();
        /// <summary>
        /// Null when ActiveId matches no slot, for example after the last story is deleted.
        /// </summary>
        public static CareerSlot Active => Index.Slots.FirstOrDefault(s => s.Id == Index.ActiveId);

        public static string DirOf(CareerSlot s) => Path.Combine(Root, s.Id);

        /// <summary>A subfolder of the active career, created if missing.</summary>
        public static string ActiveDir(string sub)
        {
            CareerSlot s = Active;
            // With no active story the subfolder goes under SaveDir instead; it is created on
            // every call, so callers can write straight into it.
            string d = s != null ? Path.Combine(DirOf(s), sub) : Path.Combine(SaveDir, sub);
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Load()
        {
            Directory.CreateDirectory(Root);
            // A missing index gives null here, and a missing or null Slots list is handled the
            // same way below.
            Index = File.Exists(IndexPath) ? SaveManager.ReadJson(IndexPath, () => new CareerIndex()) : null;
            if (Index == null || Index.Slots == null)
            {
                Index = new CareerIndex();
                // When the legacy file exists, the first slot points at it instead of a new
                // career.json, so that career continues as the first story.
                CareerSlot first = NewSlot(File.Exists(LegacyFile) ? LegacyFile : null);
                Index.ActiveId = first.Id;
                Core.Log.Info("[Careers] " + (File.Exists(LegacyFile) ? "the existing career became " + first.Name + " (" + LegacyFile + ", left in place)" : "first story created: " + first.Name));
                Write();
            }
            // An ActiveId that names no slot falls back to the most recently played slot; this
            // choice is not written until the next Write.
            if (Active == null && Index.Slots.Count > 0) { Index.ActiveId = Index.Slots.OrderByDescending(s => s.LastPlayedUtc).First().Id; }
        }

        private static CareerSlot NewSlot(string existingFile)
        {
            string id = "story-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            CareerSlot s = new CareerSlot
            {
                Id = id,
                Name = Core.Loc.T("story.name", Index.NextNumber),
                File = existingFile ?? Path.Combine(Path.Combine(Root, id), "career.json"),
                CreatedUtc = DateTime.UtcNow.Ticks,
                LastPlayedUtc = DateTime.UtcNow.Ticks,
            };
            // The name reads NextNumber before the increment, so the first story gets 1 and the
            // index then holds 2.
            Index.NextNumber++;
            // The folder is created even for an adopted legacy file, because DirOf and ActiveDir
            // are based on it.
            Directory.CreateDirectory(Path.Combine(Root, id));
            Index.Slots.Add(s);
            return s;
        }

        public static CareerSlot Create()
        {
            // Create only adds and writes the slot; making it active is a separate SetActive call.
            CareerSlot s = NewSlot(null);
            Write();
            return s;
        }

        public static void SetActive(string id)
        {
            // An unknown id leaves both the active story and the index file untouched.
            if (!Index.Slots.Any(s => s.Id == id)) { return; }
            Index.ActiveId = id;
            Write();
        }

        /// <summary>Moves a story into the _deleted folder, together with its save backups.</summary>
        public static bool Delete(string id, out string where)
        {
            where = null;
            CareerSlot s = Index.Slots.FirstOrDefault(x => x.Id == id);
            if (s == null) { return false; }
            // A UTC timestamp to the second in the folder name keeps a later deletion of the same
            // restored story in a separate folder.
            string trash = Path.Combine(Path.Combine(Root, "_deleted"), id + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(trash);
            try
            {
                // The save, its .bak and any leftover .tmp are moved from wherever s.File lives,
                // including a legacy file outside Root.
                foreach (string f in new[] { s.File, s.File + ".bak", s.File + ".tmp" })
                {
                    if (File.Exists(f)) { File.Move(f, Path.Combine(trash, Path.GetFileName(f))); }
                }
                string folder = DirOf(s);
                if (Directory.Exists(folder)) { Directory.Move(folder, Path.Combine(trash, "folder")); }
                // The slot entry lets Restore put the story back.
                File.WriteAllText(Path.Combine(trash, "slot.json"), JsonConvert.SerializeObject(s, Formatting.Indented));
            }
            catch (Exception e) { Core.Log.Error("[Careers] could not move " + s.Name + " to the deleted stories", e); return false; }
            // The slot leaves the index only after every move succeeded; on an exception the
            // method has already returned false with the slot still listed.
            Index.Slots.Remove(s);
            // Deleting the active story hands the panel to the most recently played remaining
            // story, or to null when none remain.
            if (Index.ActiveId == id) { Index.ActiveId = Index.Slots.OrderByDescending(x => x.LastPlayedUtc).Select(x => x.Id).FirstOrDefault(); }
            Write();
            where = trash;
            Core.Log.Info("[Careers] " + s.Name + " deleted (kept in " + trash + ")");
            return true;
        }

        /// <summary>Puts a deleted story back from its _deleted folder.</summary>
        public static CareerSlot Restore(string trashFolder)
        {
            string info = Path.Combine(trashFolder, "slot.json");
            if (!File.Exists(info)) { return null; }
            CareerSlot s = JsonConvert.DeserializeObject<CareerSlot>(File.ReadAllText(info));
            // A slot whose id is already listed is refused, so one story can't appear twice.
            if (s == null || Index.Slots.Any(x => x.Id == s.Id)) { return null; }
            // The folder comes back only when no folder with that id exists; otherwise it stays in
            // the trash.
            if (Directory.Exists(Path.Combine(trashFolder, "folder")) && !Directory.Exists(DirOf(s))) { Directory.Move(Path.Combine(trashFolder, "folder"), DirOf(s)); }
            // The file entry can point outside the slot folder; put its backups beside it.
            Directory.CreateDirectory(Path.GetDirectoryName(s.File));
            // Loose files go beside the save, never over an existing file. The slot entry is left
            // behind.
            foreach (string f in Directory.GetFiles(trashFolder).Where(f => Path.GetFileName(f) != "slot.json"))
            {
                // Loose files such as the save and its .bak go to the directory of s.File, which
                // for a legacy story is SaveDir.
                string dest = Path.Combine(Path.GetDirectoryName(s.File), Path.GetFileName(f));
                if (!File.Exists(dest)) { File.Move(f, dest); }
            }
            // The restored slot is not made active and keeps its old summary and LastPlayedUtc.
            Index.Slots.Add(s);
            Write();
            return s;
        }

        /// <summary>Copies day, gold, roster and bankruptcy of a saved career into its slot.</summary>
        public static void Saved(string file, SaveState state, EndlessCareer career)
        {
            // Full paths are compared ignoring case, so a relative or differently cased path still
            // finds its slot.
            CareerSlot s = Index.Slots.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.File), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase));
            // A file that matches no slot, or a null state, changes nothing.
            if (s == null || state == null) { return; }
            s.Day = state.Day;
            s.Gladiators = state.Gladiators.Count;
            s.Gold = state.Gold;
            s.Fallen = state.Fallen.Count;
            // Without a career object, Round becomes 0 and Bankrupt false.
            s.Round = career != null ? career.Round : 0;
            s.Bankrupt = career != null && career.Bankrupt;
            s.LastPlayedUtc = DateTime.UtcNow.Ticks;
            Write();
        }

        public static string Describe(CareerSlot s) =>
            Core.Loc.T(s.Bankrupt ? "story.lineBankrupt" : "story.line", s.Name, s.Day, s.Gladiators, s.Gold, s.Round);

        private static void Write()
        {
            try
            {
                Directory.CreateDirectory(Root);
                // The index goes to a .tmp first and is moved into place only after the write
                // succeeded, so a failing write leaves the previous index.json in place.
                string tmp = IndexPath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Index, Formatting.Indented));
                if (File.Exists(IndexPath)) { File.Delete(IndexPath); }
                File.Move(tmp, IndexPath);
            }
            catch (Exception e) { Core.Log.Error("[Careers] index not saved", e); }
        }
    }
}
