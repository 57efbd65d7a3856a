/*
 * Base class for in-process tests. Each instance creates its own temp folder, points Unity's
 * persistentDataPath at it, and restores the old path on Dispose, so saves land in that folder.
 * xUnit builds a new instance per test, so every test starts from an empty folder. The assembly
 * attribute keeps tests serial because that path and the managers' statics are shared. Session and
 * Hire set up a game and give it a fighter.
 */
using System;
using System.IO;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using Xunit;

// CareerSaveManager, SaveManager, Loc and Application.persistentDataPath hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GladiatorManager.Tests
{
    /// <summary>A temp folder per test, set as persistentDataPath, and sessions joined as the mod joins them.</summary>
    public abstract class TestBed : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "gm_tests_" + Guid.NewGuid().ToString("N"));
        readonly string _oldData = UnityEngine.Application.persistentDataPath;

        protected TestBed()
        {
            Directory.CreateDirectory(Dir);
            UnityEngine.Application.persistentDataPath = Dir;
            CareerSaveManager.SelfTest = false;
        }

        public void Dispose()
        {
            UnityEngine.Application.persistentDataPath = _oldData;
            // Only IOException is ignored, for example a file still held open, so a leftover
            // folder does not fail a test that passed.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        protected string SlotPath => Path.Combine(Dir, "GladiatorManager", "slot1.json");

        protected GameSession Session(bool endless = false, string path = null)
        {
            var game = new GameSession(new SaveManager(path ?? SlotPath), new EconomyConfig(), DefaultCatalog.Items());
            // Endless is switched on before LoadOrCreate, so the loaded or newly created state
            // already sees it.
            if (endless) game.EnableEndless(new EndlessConfig());
            game.LoadOrCreate();
            return game;
        }

        /// <summary>Hires the cheapest offer and returns the man.</summary>
        protected static GladiatorData Hire(GameSession game)
        {
            var offer = game.State.Market[0];
            // The strict < keeps the first of equally cheap offers. An empty market would already
            // throw at Market[0].
            foreach (var o in game.State.Market) if (o.Price < offer.Price) offer = o;
            Assert.True(game.BuyGladiator(offer.Gladiator.Id).Ok);
            return game.Gladiator(offer.Gladiator.Id);
        }
    }
}
