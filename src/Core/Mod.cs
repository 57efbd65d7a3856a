using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;

namespace GladiatorManager.Core
{
    /// <summary>Composition root: loads the economy config and wires the game session.</summary>
    internal static class Mod
    {
        /// <summary>
        /// The session the panel is showing: either School or EndlessCareer. School is set once in
        /// Init, and UseEndless(false) always switches back to it.
        /// </summary>
        public static GameSession Session { get; private set; }
        public static GameSession School { get; private set; }
        /// <summary>The endless career session, or null when it failed to load.</summary>
        public static GameSession EndlessCareer { get; private set; }
        /// <summary>True while the Endless session is the one the panel is showing.</summary>
        public static bool InEndless => Session != null && Session == EndlessCareer;

        public static string PluginDir { get; private set; }

        private static EconomyConfig _economy;
        private static List<ItemDefinition> _items;
        private static EndlessConfig _endlessCfg;

        public static void Init(string pluginDir, bool selfTest)
        {
            PluginDir = pluginDir;
            EconomyConfig econ = SaveManager.ReadJson(Path.Combine(pluginDir, "economy.json"), () => new EconomyConfig());
            List<ItemDefinition> items = SaveManager.ReadJson(Path.Combine(pluginDir, "items.json"), () => DefaultCatalog.Items());
            // Upgrades that shipped in the default catalog after this items.json was first written: the
            // file stays hand-editable, but a mod update should not leave the new items missing.
            HashSet<string> known = new HashSet<string>(items.Where(i => i != null).Select(i => i.Id));
            // Entries are matched by Id only, so an item already in the file keeps its edited
            // values. Null entries in the file are skipped when the known Ids are collected.
            List<ItemDefinition> added = DefaultCatalog.Items().Where(i => !known.Contains(i.Id)).ToList();
            if (added.Count > 0)
            {
                items.AddRange(added);
                SaveManager.WriteJson(Path.Combine(pluginDir, "items.json"), items);
                Log.Info("[Catalog] added " + added.Count + " new items to items.json");
            }

            // This runs after the merge, so the newly added catalog items get the weapon balance
            // too.
            WeaponBalance.Apply(pluginDir, items);

            Injury = SaveManager.ReadJson(Path.Combine(pluginDir, "injury.json"), () => new InjuryConfig());
            string dir = Path.Combine(UnityEngine.Application.persistentDataPath, "GladiatorManager");
            // Self-test runs use their own slot, so they never touch slot1.json.
            string slotName = selfTest ? "selftest_slot.json" : "slot1.json";
            SaveManager save = new SaveManager(Path.Combine(dir, slotName));
            GameSession school = new GameSession(save, econ, items);
            School = school;
            Session = school;
            LoadResult r = Session.LoadOrCreate();
            Log.Info($"School loaded ({r}) from {save.MainPath}: {Session.State.Gold} gold, {Session.State.Gladiators.Count} gladiators, {Session.State.Inventory.Count} items");

            // The endless career is a second, independent save; it must never take the free school
            // down with it.
            try
            {
                // These are kept for LoadCareer, which SwitchCareer and NewStory call long after
                // Init.
                _economy = econ;
                _items = items;
                _endlessCfg = SaveManager.ReadJson(Path.Combine(pluginDir, "endless.json"), () => new EndlessConfig());
                // This must be set before Load, because Root and LegacyFile depend on it.
                CareerSaveManager.SelfTest = selfTest;
                CareerSaveManager.Load();
                LoadCareer(CareerSaveManager.Active);
            }
            catch (Exception e)
            {
                // With EndlessCareer null, UseEndless(true) returns false and the panel stays on
                // the school.
                Log.Error("Endless career failed to load; the free school still works", e);
                EndlessCareer = null;
            }
        }

        /// <summary>Puts another session in force.</summary>
        public static void ReplaceSession(GameSession session)
        {
            Session = session;
        }

        /// <summary>Injury rules, read from injury.json.</summary>
        public static InjuryConfig Injury { get; private set; } = new InjuryConfig();

        /// <summary>Puts the chosen story's save, rules and gladiators on the panel.</summary>
        private static void LoadCareer(CareerSlot slot)
        {
            SaveManager endless = new SaveManager(slot.File);
            GameSession career = new GameSession(endless, _economy, _items);
            career.EnableEndless(_endlessCfg);
            LoadResult r = career.LoadOrCreate();
            // This is read before EndlessCareer is replaced. If the panel showed the old story it
            // follows the new one; otherwise the school stays on the panel.
            bool wasEndless = Session != null && Session == EndlessCareer;
            EndlessCareer = career;
            if (wasEndless) { Session = career; }
            Domain.EndlessCareer ec = career.Career;
            Log.Info($"Story '{slot.Name}' loaded ({r}) from {endless.MainPath}: day {career.State.Day}, round {ec.Round}, {career.State.Gold} gold, {career.State.Gladiators.Count} gladiators, bankrupt={ec.Bankrupt}");
        }

        public static bool SwitchCareer(string slotId)
        {
            CareerSlot slot = CareerSaveManager.Index.Slots.FirstOrDefault(s => s.Id == slotId);
            // A story cannot be switched while its arena fight is running.
            if (slot == null || (EndlessCareer != null && EndlessCareer.State.Active != null && TabsBridge.ArenaController.IsBusy)) { return false; }
            CareerSaveManager.SetActive(slotId);
            LoadCareer(slot);
            UseEndless(true);
            return true;
        }

        public static CareerSlot NewStory()
        {
            CareerSlot slot = CareerSaveManager.Create();
            CareerSaveManager.SetActive(slot.Id);
            LoadCareer(slot);
            // The new slot has no save yet, so it is reset to a new game after loading.
            EndlessCareer.NewGame();
            UseEndless(true);
            return slot;
        }

        /// <summary>Points the panel at the story or the free school.</summary>
        public static bool UseEndless(bool endless)
        {
            if (endless && EndlessCareer == null) { return false; }
            Session = endless ? EndlessCareer : School;
            return true;
        }
    }
}
