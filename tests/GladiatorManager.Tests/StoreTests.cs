/*
 * Checks the in-process persistence layer against the fresh temp folder TestBed provides. It
 * covers story slots kept by CareerSaveManager, each slot's save file with its .bak copy, the
 * upgrade of an old schema, and the translation lookup. CareerSaveManager is static, so the slot
 * tests call Load() first to read the index from the current persistentDataPath before touching
 * Active or Index. Sessions come from TestBed.Session, which wires SaveManager, EconomyConfig and
 * the default catalog the same way for every test.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>Saves, story slots and the language switch.</summary>
    public class StoreTests : TestBed
    {
        [Fact]
        public void StorySlots_CreatedSwitchedDeletedAndRestored()
        {
            // Load on an empty folder leaves one active slot, named Story 1.
            CareerSaveManager.Load();
            var first = CareerSaveManager.Active;
            Assert.Equal("Story 1", first.Name);
            // Create numbers the next slot Story 2. The test makes it active explicitly before
            // saving into its file.
            var second = CareerSaveManager.Create();
            Assert.Equal("Story 2", second.Name);
            CareerSaveManager.SetActive(second.Id);
            var game = Session(path: second.File);
            game.State.Gold = 321;
            game.Save();

            // Reloading from disk must keep the active id and report the saved 321 gold in the
            // slot's summary.
            CareerSaveManager.Load();
            Assert.Equal(second.Id, CareerSaveManager.Active.Id);
            Assert.Equal(321, CareerSaveManager.Active.Gold);
            Assert.Equal(2, CareerSaveManager.Index.Slots.Count);

            // Deleting the active slot hands back a trash location through the out parameter and
            // makes the first slot active again.
            Assert.True(CareerSaveManager.Delete(second.Id, out string trash));
            Assert.Equal(first.Id, CareerSaveManager.Active.Id);
            Assert.Single(CareerSaveManager.Index.Slots);
            Assert.False(File.Exists(second.File));

            // Restore works once. A second call with the same trash returns null, and the slot
            // count stays at 2.
            Assert.NotNull(CareerSaveManager.Restore(trash));
            Assert.Null(CareerSaveManager.Restore(trash));
            Assert.Equal(2, CareerSaveManager.Index.Slots.Count);
            Assert.Equal(LoadResult.Loaded, new SaveManager(second.File).Load(out SaveState st));
            Assert.Equal(321, st.Gold);
        }

        [Fact]
        public void StorySlots_RestoringTheLegacyStoryBringsBackItsNewestSave()
        {
            // A save at the old fixed file name is picked up by Load as the active slot.
            string legacy = Path.Combine(CareerSaveManager.SaveDir, "endless_slot.json");
            var save = new SaveManager(legacy);
            save.Save(new SaveState { Gold = 111 });
            // Two saves leave both states on disk, the newer in the main file. Restoring must
            // bring back the 222 one.
            save.Save(new SaveState { Gold = 222 });
            CareerSaveManager.Load();
            var slot = CareerSaveManager.Active;
            Assert.Equal(legacy, slot.File);

            Assert.True(CareerSaveManager.Delete(slot.Id, out string trash));
            Assert.NotNull(CareerSaveManager.Restore(trash));
            Assert.Equal(LoadResult.Loaded, new SaveManager(legacy).Load(out SaveState st));
            Assert.Equal(222, st.Gold);
        }

        [Fact]
        public void Save_KeepsTheLastOneAsBak_AndACorruptMainIsRecoveredFromIt()
        {
            var game = Session();
            // LoadOrCreate has already written the 500-gold starting state, but without a .bak.
            // Save(400) moves that previous content into .bak, which is why .bak reads 500 and not
            // 400.
            Assert.False(File.Exists(SlotPath + ".bak"));
            game.State.Gold = 400;
            game.Save();
            Assert.Equal(500, JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(SlotPath + ".bak")).Gold);

            // Truncated JSON makes the main file unreadable.
            File.WriteAllText(SlotPath, "{ \"Gold\": 9");
            // A new session over the same path keeps nothing from the first one in memory, so the
            // state can only come from disk.
            var back = new GameSession(new SaveManager(SlotPath), new EconomyConfig(), DefaultCatalog.Items());
            Assert.Equal(LoadResult.LoadedFromBackup, back.LoadOrCreate());
            Assert.Equal(500, back.State.Gold);
        }

        [Fact]
        public void SchemaOneSave_IsUpgradedKeepingItsGladiators()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SlotPath));
            // A schema 1 record with Day 0, a heal day of 4, and null Graves, Bio and Progress.
            // Every one of these must be repaired on load.
            File.WriteAllText(SlotPath, "{\"SchemaVersion\":1,\"Gold\":321,\"Day\":0,\"FreeHealUsedDay\":4,\"Graves\":null," +
                "\"Gladiators\":[{\"Id\":\"g_old\",\"Level\":3,\"Bio\":null,\"Progress\":null}]}");
            var game = new GameSession(new SaveManager(SlotPath), new EconomyConfig(), DefaultCatalog.Items());
            Assert.Equal(LoadResult.Loaded, game.LoadOrCreate());
            var s = game.State;
            Assert.Equal(321, s.Gold);
            Assert.Equal(1, s.Day);
            Assert.Equal(1, s.MarketDay);
            Assert.Equal(0, s.FreeHealUsedDay);
            Assert.True(s.MigratedFromV2);
            Assert.NotNull(s.Graves);
            var g = s.Gladiators.Single();
            Assert.Equal(3, g.Level);
            Assert.Equal(1, g.Bio.HiredDay);
            Assert.NotNull(g.Progress);
            // Loading also rewrites the file at the current schema, so the upgrade runs only once.
            Assert.Equal(SaveManager.CurrentSchema, (int)JObject.Parse(File.ReadAllText(SlotPath))["SchemaVersion"]);
        }

        [Fact]
        public void Loc_UnknownKeyIsItself_AndRussianFollowsTheGamesLocale()
        {
            // The locale is a private static field, so reflection sets it. The old value is
            // restored in finally because the field is shared by every test in the run.
            var field = typeof(Localizer).GetField("m_locale", BindingFlags.NonPublic | BindingFlags.Static);
            object old = field.GetValue(null);
            try
            {
                // An unknown key comes back unchanged instead of throwing or returning empty.
                Assert.Equal("no.such.key", Loc.T("no.such.key"));
                field.SetValue(null, "LANG_RU");
                Assert.Equal("Не хватает золота.", Loc.T("err.gold"));
                // Arguments are formatted into the text: 3 yields "История 3".
                Assert.Equal("История 3", Loc.T("story.name", 3));
                field.SetValue(null, "LANG_EN");
                Assert.Equal("Not enough gold.", Loc.T("err.gold"));
            }
            finally { field.SetValue(null, old); }
        }
    }
}
