/*
 * Holds one school's game in memory and carries out every change the game makes to it: hiring and
 * selling gladiators, buying, crafting and equipping items, training, healing, sleeping, and
 * preparing and resolving arena, endless, squad and campaign battles. Mutating methods usually
 * check their inputs, change State, then call Save, which writes the save and raises Changed.
 * Prepared opponents are cached in State.Pending under string keys ("id:difficulty",
 * "endless:round", "campaign:chapter:level"), so leaving a fight and coming back offers the same
 * foe; changes to a gladiator's strength drop his arena entries. A battle moves from Prepared to
 * Running in BeginBattle, and ResolveBattle, RecoverInterrupted or CancelBattle ends it;
 * ResolvedBattleIds stops a battle from paying twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;

namespace GladiatorManager.Services
{
    /// <summary>
    /// State stays null until LoadOrCreate or NewGame runs, and nearly every member reads State, so
    /// one of those two must be called first.
    /// </summary>
    public class GameSession
    {
        /// <summary>
        /// Only EnableEndless creates this. PrepareEndless returns early outside endless mode, but
        /// PreviewEndless calls it without checking.
        /// </summary>
        private EndlessOpponentGenerator _endlessGenerator;
        /// <summary>
        /// Highest number of men, leader included, that SetupSquad accepts.
        /// </summary>
        public const int MaxSquad = 4;
        /// <summary>
        /// Persistence back end: Load feeds LoadOrCreate, Save writes State, and MainPath is
        /// exposed as SavePath.
        /// </summary>
        private readonly SaveManager _save;
        /// <summary>
        /// Makes market recruits, arena opponents and campaign tribesmen from an rng, an id, a tier
        /// and a set of name indexes already in use.
        /// </summary>
        private readonly GladiatorGenerator _generator;

        /// <summary>
        /// The whole persisted game. LoadOrCreate or NewGame replaces it, and Save writes it.
        /// </summary>
        public SaveState State { get; private set; }
        public EconomyConfig Config { get; private set; }
        /// <summary>
        /// Item definitions keyed by Id. The constructor builds it with the first definition of any
        /// duplicate Id kept, and EnableEndless adds to it.
        /// </summary>
        public Dictionary<string, ItemDefinition> Catalog { get; private set; }
        /// <summary>
        /// Raised at the end of every Save, including when writing the file failed.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// The current bout's action tally, set by the caller. ApplyBattleProgress reads it once
        /// and clears it; when null, an empty tally is used.
        /// </summary>
        public CombatStats PendingCombat;
        /// <summary>
        /// Action XP from the most recent ApplyBattleProgress call, kept so a screen can show it.
        /// </summary>
        public int LastActionXp;
        /// <summary>
        /// Courses that CompleteTrainings paid out during this run. It is not written to State.
        /// </summary>
        public int TrainingsPaid;
        /// <summary>
        /// Spears thrown in the current bout, keyed by gladiator id. ConsumeThrown subtracts each
        /// entry from the off-hand stack and removes it.
        /// </summary>
        public Dictionary<string, int> PendingThrown = new Dictionary<string, int>();

        /// <summary>
        /// Non-null means endless mode is on. TrainingCost, Train, RestDay, BeginBattle,
        /// ResolveBattle and others branch on IsEndless.
        /// </summary>
        public EndlessConfig Endless { get; private set; }
        public bool IsEndless { get { return Endless != null; } }
        /// <summary>
        /// The endless career stored in the save. It is null before State exists and when the save
        /// has no career.
        /// </summary>
        public EndlessCareer Career { get { return State == null ? null : State.Endless; } }

        /// <summary>
        /// Call after the constructor, because it uses Config and Catalog, and before LoadOrCreate
        /// or NewGame, which start a career only when IsEndless is already true. It adds champion
        /// and campaign items, then a crafted variant of each ordinary item, never replacing an Id
        /// already in the catalog. The opponent generator is then built over the enlarged catalog.
        /// </summary>
        public void EnableEndless(EndlessConfig cfg)
        {
            Endless = cfg ?? new EndlessConfig();
            foreach (ItemDefinition d in EndlessOpponentGenerator.ChampionItems().Concat(CampaignData.CampaignItems()))
            {
                if (!Catalog.ContainsKey(d.Id)) Catalog[d.Id] = d;
            }
            // ToList takes the whole crafted set before the loop writes to Catalog. CraftedItems
            // reads Catalog.Values lazily, and adding to a dictionary while enumerating it throws.
            foreach (ItemDefinition d in CraftedItems(Catalog.Values).ToList())
            {
                if (!Catalog.ContainsKey(d.Id)) Catalog[d.Id] = d;
            }
            _endlessGenerator = new EndlessOpponentGenerator(Config, Endless, Catalog);
        }

        /// <summary>
        /// Cache key for one endless round, used both to store the prepared fight and to remove it
        /// once that round is resolved.
        /// </summary>
        private static string EndlessKey(int round) { return "endless:" + round; }

        /// <summary>
        /// Returns the current round's opponent, generating and caching it on the first call so
        /// that reopening the screen shows the same fight. It returns null outside endless mode,
        /// with no career, or after bankruptcy. Generating uses one NewRng step, and the session is
        /// saved before it is returned.
        /// </summary>
        public BattleSession PrepareEndless()
        {
            if (!IsEndless || Career == null || Career.Bankrupt) return null;
            string key = EndlessKey(Career.Round);
            BattleSession cached;
            if (State.Pending.TryGetValue(key, out cached) && cached != null) return cached;
            // The round number is part of the id: round 7 gives "e7_" followed by ten hex digits
            // of a new Guid.
            var s = new BattleSession { SessionId = "e" + Career.Round + "_" + Guid.NewGuid().ToString("N").Substring(0, 10), State = BattleState.Prepared };
            // The roster's name indexes are passed to the generator as names already in use.
            var used = new HashSet<int>(State.Gladiators.Select(x => x.NameIndex));
            _endlessGenerator.Generate(NewRng(), s, Career.Round, used);
            State.Pending[key] = s;
            Save();
            return s;
        }

        /// <summary>
        /// Builds a throwaway opponent for any round from an explicit seed. It uses new
        /// Random(seed) instead of NewRng, so the save's RNG counter, Pending and the save file
        /// stay as they were.
        /// </summary>
        public BattleSession PreviewEndless(int round, int seed)
        {
            var s = new BattleSession { SessionId = "sim" + round, State = BattleState.Prepared };
            _endlessGenerator.Generate(new Random(seed), s, round, new HashSet<int>());
            return s;
        }

        /// <summary>
        /// Sets gold to the endless starting purse and opens a new career record, replacing any
        /// career object already in State.
        /// </summary>
        private void NewCareer()
        {
            State.Gold = Endless.StartGold;
            State.Endless = new EndlessCareer { CareerId = "c_" + Guid.NewGuid().ToString("N").Substring(0, 10), StartedUtcTicks = DateTime.UtcNow.Ticks };
        }

        #region §2 training

        /// <summary>
        /// Price of the next paid endless training session: base cost × growth^sessions taken,
        /// rounded to a multiple of 5 and clamped to 5..1,000,000,000. Growth below 1 counts as 1,
        /// so the price never falls. Example: base 50, growth 1.5, Training 2 gives 112.5; 112.5/5
        /// = 22.5, which Math.Round takes to 22 (round half to even), so the price is 110. Outside
        /// endless mode, or for null, it returns int.MaxValue, so every gold check fails.
        /// </summary>
        public int TrainingCost(GladiatorData g)
        {
            if (!IsEndless || g == null) return int.MaxValue;
            double c = Endless.TrainingBaseCost * Math.Pow(Math.Max(1.0, Endless.TrainingCostGrowth), g.Training);
            return EndlessEconomyBalancer.ClampInt(Math.Round(c / 5.0) * 5.0, 5, 1000000000);
        }

        /// <summary>
        /// Endless permanent training: adds the configured health, damage and defense to BaseStats
        /// right away. It refuses a missing gladiator, the man in the active battle, a man at the
        /// session cap, and a purse that is too small. This is separate from AssignTraining's daily
        /// courses, which pay out only when the day is slept.
        /// </summary>
        public OpResult Train(string gladiatorId)
        {
            var g = Gladiator(gladiatorId);
            if (!IsEndless || g == null) return OpResult.Fail("err.gone");
            if (State.Active != null && State.Active.GladiatorId == gladiatorId) return OpResult.Fail("err.busy");
            if (g.Training >= Endless.TrainingMaxSessions) return OpResult.Fail("err.trainMax");
            int cost = TrainingCost(g);
            if (State.Gold < cost) return OpResult.Fail("err.gold");
            State.Gold -= cost;
            Spent(cost);
            // Training goes up before the next price is asked, so the following TrainingCost uses
            // the higher exponent.
            g.Training++;
            g.BaseStats.Health += Endless.TrainingHealth;
            g.BaseStats.Damage += Endless.TrainingDamage;
            g.BaseStats.Defense += Endless.TrainingDefense;
            Save();
            return OpResult.Success();
        }

        /// <summary>
        /// Career statistics only, so it does nothing when there is no career. A negative amount
        /// counts as zero, and hire also adds one hired gladiator.
        /// </summary>
        private void Spent(int amount, bool hire = false)
        {
            if (Career == null) return;
            Career.Stats.GoldSpent += Math.Max(0, amount);
            if (hire) Career.Stats.GladiatorsHired++;
        }
        #endregion

        #region §4 + §6 endless result application

        /// <summary>
        /// ResolveBattle calls this for every battle, but it returns at once without a career or
        /// when the session's Round is not positive. On a non-win it pays a loss purse while the
        /// loss streak is within the limit and gives a surviving gladiator a capped share of the
        /// round's XP. It then updates career stats, adds a history entry, moves the round on when
        /// this was the current round, drops that round's cached fight and refreshes the
        /// best-gladiator record.
        /// </summary>
        private void ApplyEndlessResult(BattleSession s, RewardSummary summary, GladiatorData g)
        {
            var c = Career;
            if (c == null || s.Round <= 0) return;
            var st = c.Stats;
            if (summary.Result != DuelResult.Win)
            {
                // Draws count as well, and the streak grows before the purse check. With a limit
                // of 2, the first two non-wins in a row get a purse and the third does not.
                c.Stats.LossStreak = c.Stats.LossStreak + 1;
                int purse = c.Stats.LossStreak <= Math.Max(0, Endless.LossPurseStreakLimit) ? EndlessEconomyBalancer.LossPurse(Endless, s.RewardGold) : 0;
                summary.Gold += purse;
                State.Gold += purse;
                if (g != null && !summary.Died)
                {
                    // The extra XP is RewardXp × LossXpFraction, rounded and capped at LossXpMax.
                    // For example, RewardXp 80, fraction 0.25 and max 15 give min(15, 20) = 15. A
                    // dead man gets none.
                    int extra = (int)Math.Min(Math.Max(0, Endless.LossXpMax), Math.Round(s.RewardXp * Math.Max(0f, Endless.LossXpFraction)));
                    summary.Xp += extra;
                    g.Xp += extra;
                    // Each XpToNext threshold crossed takes that much XP and adds a level, so one
                    // large gain can raise several levels.
                    while (g.Xp >= Formulas.XpToNext(Config, g.Level))
                    {
                        g.Xp -= Formulas.XpToNext(Config, g.Level);
                        g.Level++;
                        summary.LevelsGained++;
                    }
                }
            }
            // GoldEarned counts the loss purse added above as well as whatever ResolveBattle
            // already put into summary.Gold.
            st.GoldEarned += summary.Gold;
            st.BattlesFought++;
            if (summary.Result == DuelResult.Win)
            {
                st.Wins++;
                st.CurrentStreak++;
                st.LossStreak = 0;
                st.BestStreak = Math.Max(st.BestStreak, st.CurrentStreak);
                if (s.Champion) st.ChampionsDefeated++;
            }
            else
            {
                // Any result other than Win or Loss is counted as a draw here.
                if (summary.Result == DuelResult.Loss) st.Losses++; else st.Draws++;
                st.CurrentStreak = 0;
            }
            if (summary.Died) st.GladiatorsDied++;
            st.HighestRound = Math.Max(st.HighestRound, s.Round);
            // Names are stored in both languages when the fight happens, so the history stays
            // readable after the roster changes. GladiatorId falls back to the session's id when
            // the man no longer exists.
            c.History.Add(new EndlessHistoryEntry
            {
                Round = s.Round,
                BattleId = s.SessionId,
                Champion = s.Champion,
                OpponentPower = s.CombatPower,
                OpponentNameRu = FullName(s.Opponent, true),
                OpponentNameEn = FullName(s.Opponent, false),
                GladiatorId = g != null ? g.Id : s.GladiatorId,
                GladiatorNameRu = g != null ? Names.Get(g.NameIndex, true) : "-",
                GladiatorNameEn = g != null ? Names.Get(g.NameIndex, false) : "-",
                Result = summary.Result,
                Gold = summary.Gold,
                Died = summary.Died
            });
            // Trims from the oldest end down to the configured limit, but never below 10 entries.
            // With a limit of 50 and 53 entries, the first 3 are removed.
            if (c.History.Count > Math.Max(10, Endless.HistoryLimit)) c.History.RemoveRange(0, c.History.Count - Math.Max(10, Endless.HistoryLimit));
            // The round moves on after any result, win or not, but only when the fight was the
            // current round. The bound stops Round at 2147483646.
            if (s.Round == c.Round && c.Round < 2147483646) c.Round++;
            // Removing the key means the next PrepareEndless call generates a fight for the new
            // round.
            State.Pending.Remove(EndlessKey(s.Round));
            summary.Round = s.Round;
            summary.NextRound = c.Round;
            // Picks the best man among the living and the fallen by wins, then level. The stored
            // record changes only when that man has at least one win.
            var best = State.Gladiators.Concat(State.Fallen.Select(f => f.Gladiator)).OrderByDescending(x => x.Wins).ThenByDescending(x => x.Level).FirstOrDefault();
            if (best != null && best.Wins > 0)
            {
                c.BestGladiatorNameRu = Names.Get(best.NameIndex, true);
                c.BestGladiatorNameEn = Names.Get(best.NameIndex, false);
                c.BestGladiatorWins = best.Wins;
            }
        }

        /// <summary>
        /// Asks BankruptcyManager to evaluate the session. The first time the result says bankrupt,
        /// the career is marked bankrupt with the reason and end time; later calls never clear that
        /// flag. Callers that save straight afterwards pass save false so the file is not written
        /// twice.
        /// </summary>
        public BankruptcyStatus UpdateBankruptcy(bool save = true)
        {
            if (Career == null) return null;
            var s = BankruptcyManager.Evaluate(this);
            if (s.Bankrupt && !Career.Bankrupt)
            {
                Career.Bankrupt = true;
                Career.BankruptReason = s.ReasonKey;
                Career.EndedUtcTicks = DateTime.UtcNow.Ticks;
                Log.Info(string.Format("[Endless] career {0} bankrupt after {1} battles (round {2}): liquidity {3}, cheapest hire {4}",
                    Career.CareerId, Career.Stats.BattlesFought, Career.Round, s.Liquidity, s.CheapestHire));
                if (save) Save();
            }
            return s;
        }
        #endregion

        #region name helpers (localize at display / archive, principle 20)

        /// <summary>
        /// The localized name, plus the epithet in the same language when that epithet is not
        /// empty. A null gladiator gives "-".
        /// </summary>
        public static string FullName(GladiatorData g, bool ru)
        {
            if (g == null) return "-";
            string name = Names.Get(g.NameIndex, ru);
            string ep = ru ? g.EpithetRu : g.EpithetEn;
            return string.IsNullOrEmpty(ep) ? name : name + " " + ep;
        }
        #endregion

        /// <summary>
        /// True for the twelve arm and leg regions (upper arm, forearm, hand, thigh, shin and foot
        /// on each side). Torso and head regions are not limbs.
        /// </summary>
        public static bool IsLimb(BodyRegion r)
        {
            return r == BodyRegion.UpperArmL || r == BodyRegion.ForearmL || r == BodyRegion.HandL
                || r == BodyRegion.UpperArmR || r == BodyRegion.ForearmR || r == BodyRegion.HandR
                || r == BodyRegion.ThighL || r == BodyRegion.ShinL || r == BodyRegion.FootL
                || r == BodyRegion.ThighR || r == BodyRegion.ShinR || r == BodyRegion.FootR;
        }

        /// <summary>
        /// Sleep skips heavy injuries when it counts days down and removes expired ones, so in
        /// endless mode they stay until Heal. AdvanceDay makes no such distinction.
        /// </summary>
        public static bool IsHeavy(InjuryState s) { return s == InjuryState.Fractured || s == InjuryState.Crushed; }

        // T2: the church and bodies.
        public const int OrdinaryHealPrice = 100;
        /// <summary>
        /// Church prices: all ordinary injuries together cost one OrdinaryHealPrice, however many
        /// there are, and each permanent injury costs LimbHealPrice.
        /// </summary>
        public const int LimbHealPrice = 250;
        /// <summary>
        /// One free ordinary heal per day. Heal sets FreeHealUsedDay to the current Day, and the
        /// free heal returns after Sleep moves the day on.
        /// </summary>
        public bool FreeHealAvailable { get { return State.FreeHealUsedDay != State.Day; } }

        public List<GladiatorData> InjuredGladiators()
        {
            // Includes men whose only injuries are permanent.
            return State.Gladiators.Where(g => g.Injuries != null && g.Injuries.Count > 0).ToList();
        }

        /// <summary>
        /// Prices a full heal without changing anything. ReasonKey gives the refusal: dead, gone,
        /// busy, healthy or short of gold. Example: two ordinary injuries and one permanent one,
        /// with the free heal already used, give OrdinaryCost 100 and LimbCost 250. CanHeal
        /// compares gold with the quote's Total.
        /// </summary>
        public HealQuote QuoteHeal(string gladiatorId)
        {
            var q = new HealQuote();
            var g = Gladiator(gladiatorId);
            if (g == null) { q.ReasonKey = State.Fallen.Any(f => f.Gladiator.Id == gladiatorId) ? "church.dead" : "err.gone"; return q; }
            if (State.Active != null && State.Active.GladiatorId == gladiatorId) { q.ReasonKey = "err.busy"; return q; }
            var inj = g.Injuries ?? new List<InjuryRecord>();
            // Every permanent injury is priced as a limb, whatever region it is on.
            q.Ordinary = inj.Count(i => !i.Permanent);
            q.Limbs = inj.Count(i => i.Permanent);
            if (q.Ordinary == 0 && q.Limbs == 0) { q.ReasonKey = "church.healthy"; return q; }
            q.OrdinaryFree = q.Ordinary > 0 && FreeHealAvailable;
            q.OrdinaryCost = q.Ordinary > 0 && !q.OrdinaryFree ? OrdinaryHealPrice : 0;
            q.LimbCost = q.Limbs * LimbHealPrice;
            q.CanHeal = State.Gold >= q.Total;
            q.ReasonKey = q.CanHeal ? null : "err.gold";
            return q;
        }

        // Paying happens HERE and nowhere else — the church never sees State.Gold.
        public OpResult Heal(string gladiatorId, out HealQuote paid)
        {
            // Re-quotes instead of taking a quote from the caller, so the price and any refusal
            // match the state at the moment of payment.
            paid = QuoteHeal(gladiatorId);
            if (!paid.CanHeal) return OpResult.Fail(paid.ReasonKey ?? "err.gone");
            var g = Gladiator(gladiatorId);
            State.Gold -= paid.Total;
            Spent(paid.Total);
            if (paid.OrdinaryFree) State.FreeHealUsedDay = State.Day;
            // Clears every injury, permanent ones included.
            g.Injuries.Clear();
            State.HealsDone++;
            InvalidatePending(g.Id); // a healed man outfights the sick one's cached opponent
            Save();
            Log.Info(string.Format("[Church] healed {0}: {1} injuries ({2}), {3} limbs, paid {4}",
                g.Id, paid.Ordinary, paid.OrdinaryFree ? "free" : paid.OrdinaryCost + " gold", paid.Limbs, paid.Total));
            return OpResult.Success();
        }

        // Sleeping finishes the day's training, advances the calendar and the healing clock, and renews the market.
        public OpResult Sleep(int expectedDay)
        {
            // Guards against a stale or repeated request: once Day has moved on, a second Sleep
            // naming the old day fails.
            if (expectedDay != State.Day) return OpResult.Fail("err.gone");
            if (State.Active != null) return OpResult.Fail("err.busy");
            // Trainings complete before Day increments, because CompleteTrainings pays only
            // assignments dated the day being slept.
            CompleteTrainings(State.Day);
            State.Day++;
            foreach (var g in State.Gladiators)
            {
                if (g.Injuries == null) { g.Injuries = new List<InjuryRecord>(); continue; }
                // Only light, non-permanent injuries count down; an injury already at zero is
                // removed on the next line without going negative.
                foreach (var i in g.Injuries) if (!i.Permanent && !IsHeavy(i.State) && i.DaysLeft > 0) i.DaysLeft--;
                g.Injuries.RemoveAll(i => !i.Permanent && !IsHeavy(i.State) && i.DaysLeft <= 0);
            }
            // The market is rebuilt every night without charging the refresh price.
            FillMarket();
            State.MarketDay = State.Day;
            Save();
            Log.Info("[Day] the merchant slept: day " + State.Day + ", new market of " + State.Market.Count);
            return OpResult.Success();
        }

        #region T1 crafting — the ability to repeat something remarkable (design principle 5)

        /// <summary>
        /// Yields a "fine_" copy of each ordinary item, meaning one that is not champion-only,
        /// crafted or ammo. Weapons get +12% damage and +4% attack speed; other slots get defense ×
        /// 1.3 + 1. The price becomes 1.8 × base, rounded to fives, plus 40: base 100 gives 36 × 5
        /// + 40 = 220. The copy records BaseId so the crafted item can be traced to its base.
        /// </summary>
        public static IEnumerable<ItemDefinition> CraftedItems(IEnumerable<ItemDefinition> catalog)
        {
            // ToList takes a snapshot of the source on the first MoveNext, so the copies never
            // read items that are added while they are being produced.
            foreach (var b in catalog.Where(x => !x.ChampionOnly && !x.Crafted && !x.Ammo).ToList())
            {
                bool weapon = b.Slot == EquipmentSlot.MainHand;
                yield return new ItemDefinition
                {
                    Id = "fine_" + b.Id,
                    NameRu = b.NameRu + " (тонкая работа)",
                    NameEn = "Fine " + b.NameEn.ToLowerInvariant(),
                    Category = b.Category,
                    Slot = b.Slot,
                    Content = b.Content,
                    Price = ((int)System.Math.Round(b.Price * 1.8f / 5f)) * 5 + 40,
                    Damage = weapon ? b.Damage * 1.12f : b.Damage,
                    AttackSpeed = weapon ? b.AttackSpeed * 1.04f : b.AttackSpeed,
                    MoveSpeed = b.MoveSpeed,
                    Defense = weapon ? b.Defense : b.Defense * 1.3f + 1f,
                    Health = b.Health,
                    Crafted = true,
                    BaseId = b.Id
                };
            }
        }

        /// <summary>
        /// Buys a crafted item outright at its catalog price; no base item is used up. Instance ids
        /// come from NextItemSeq padded to five digits, so 42 becomes "it_00042".
        /// </summary>
        public OpResult Craft(string craftedId)
        {
            var def = Def(craftedId);
            if (def == null || !def.Crafted) return OpResult.Fail("err.gone");
            if (State.Gold < def.Price) return OpResult.Fail("err.gold");
            State.Gold -= def.Price;
            Spent(def.Price);
            State.Inventory.Add(new ItemInstance { InstanceId = "it_" + string.Format("{0:D5}", State.NextItemSeq++), DefId = craftedId });
            State.ItemsCrafted++;
            Save();
            return OpResult.Success();
        }
        #endregion

        #region T1.2 what combat teaches — skills rise from USE (design principle 6)

        // Returns the action XP the bout taught (already added, and already paid its Xp).
        private int ApplyBattleProgress(GladiatorData g, BattleSession s, DuelResult result)
        {
            // All tuning here comes from Progression.Config, not from this session's
            // EconomyConfig.
            var cfg = Progression.Config;
            var a = PendingCombat ?? new CombatStats();
            PendingCombat = null;
            if (g.Progress == null) g.Progress = new GladiatorProgress();
            if (g.Bio == null) g.Bio = new Biography();
            var p = g.Progress;

            // The weaker the foe, the less the bout teaches — but never nothing.
            float own = Math.Max(1f, PowerOf(g));
            // Uses the session's stored CombatPower when it is set, and otherwise recomputes it
            // from the opponent's stats and items. Both sides are floored at 1, so the ratio never
            // divides by zero.
            float theirs = Math.Max(1f, s.CombatPower > 0 ? s.CombatPower : OpponentPower(s));
            float ratio = theirs / own;
            // Below WeakOpponentRatio the gains shrink in proportion to the ratio, but never below
            // WeakOpponentXpFloor. A ratio of 0.5 with threshold 0.8 and floor 0.3 scales gains by
            // 0.625.
            float weakScale = ratio >= cfg.WeakOpponentRatio
                ? 1f
                : Math.Max(cfg.WeakOpponentXpFloor, ratio / cfg.WeakOpponentRatio);

            // Actions beyond these caps add nothing to XP or skill; the uncapped totals still go
            // to the progress record below.
            int hits = Math.Min(a.Hits, cfg.MaxHitsCounted);
            int parries = Math.Min(a.Parries, cfg.MaxDefensesCounted);
            int dodges = Math.Min(a.Dodges, cfg.MaxDefensesCounted);
            int counters = Math.Min(a.Counters, cfg.MaxDefensesCounted);

            float rawXp = cfg.XpParticipation
                + hits * cfg.XpPerHit + parries * cfg.XpPerParry
                + dodges * cfg.XpPerDodge + counters * cfg.XpPerCounter;
            // A win adds XpWin, plus XpStrongerBonus when the foe was at least StrongerRatio times
            // as strong.
            if (result == DuelResult.Win) rawXp += cfg.XpWin + (ratio >= cfg.StrongerRatio ? cfg.XpStrongerBonus : 0);
            // Example: participation 5 plus 10 hits at 2 plus a win worth 20 gives 45. Scaled by
            // 0.625 that is 28.125, which rounds to 28.
            int gained = (int)Math.Round(rawXp * weakScale);

            // The DOMINANT skill is the one swung in the hand that did the work; defences
            // accrue to the reaction skills, and at a smaller rate (design principle 1).
            Skill? weaponSkill = Progression.WeaponSkill(a.WeaponCategory);
            // Hits train the skill that belongs to the weapon category used. When no category maps
            // to a skill, the enum's zero value gets the points.
            Progression.AddSkill(g, weaponSkill ?? 0, hits * cfg.SkillPerHit * weakScale);
            Progression.AddSkill(g, Skill.Parry, parries * cfg.SkillPerParry * weakScale);
            Progression.AddSkill(g, Skill.Dodge, dodges * cfg.SkillPerDodge * weakScale);
            Progression.AddSkill(g, Skill.Counter, counters * cfg.SkillPerCounter * weakScale);
            Progression.AddSkill(g, Skill.Block, Math.Min(a.Blocks, cfg.MaxDefensesCounted) * cfg.SkillPerBlock * weakScale);
            // Reaction grows from parries and dodges at a fixed 4 per action, not at a rate from
            // the config.
            Progression.AddSkill(g, Skill.Reaction, (parries + dodges) * 4f * weakScale);

            // Lifetime counters take the raw, uncapped numbers that feed titles and fame.
            p.HitsLanded += a.Hits;
            p.Parries += a.Parries;
            p.Dodges += a.Dodges;
            p.Counters += a.Counters;
            p.Blocks += a.Blocks;
            p.FightsCompleted++;

            // Chronicle bookkeeping: streaks, champions beaten and the strongest foe beaten.
            if (result == DuelResult.Win)
            {
                p.CurrentStreak++;
                p.BestStreak = Math.Max(p.BestStreak, p.CurrentStreak);
                if (s.Champion) p.ChampionsBeaten++;
                // StrongestBeatenPower uses the same floored power as the ratio above, so the two
                // always agree.
                if (theirs > p.StrongestBeatenPower)
                {
                    p.StrongestBeatenPower = theirs;
                    p.StrongestBeatenNameEn = FullName(s.Opponent, false);
                    p.StrongestBeatenNameRu = FullName(s.Opponent, true);
                }
            }
            else p.CurrentStreak = 0;

            if (a.WeaponDefId != null)
            {
                // A missing entry reads as 0, so a weapon's first use stores 1.
                int u; g.Bio.WeaponUse.TryGetValue(a.WeaponDefId, out u);
                g.Bio.WeaponUse[a.WeaponDefId] = u + 1;
            }

            // Past the limit, champion fights and wins over stronger foes are kept, plus the most recent of the rest.
            g.Bio.KeyBattles.Add(new BattleNote
            {
                Day = State.Day,
                Round = s.Round,
                OpponentEn = FullName(s.Opponent, false),
                OpponentRu = FullName(s.Opponent, true),
                OpponentPower = theirs,
                Result = result,
                Champion = s.Champion,
                Hits = a.Hits,
                Parries = a.Parries,
                Dodges = a.Dodges
            });
            // Past 16 notes, every champion fight and every win over a foe at least StrongerRatio
            // times his current power is kept, then the most recent ten of the rest, and the list
            // is sorted by round and then day. With 17 notes and 3 kept, 4 of the other 14 are
            // skipped and 10 stay. Because the notable ones all stay, the list can remain above
            // 16.
            if (g.Bio.KeyBattles.Count > 16)
            {
                var keep = g.Bio.KeyBattles.Where(b => b.Champion || (b.Result == DuelResult.Win && b.OpponentPower >= own * cfg.StrongerRatio)).ToList();
                keep.AddRange(g.Bio.KeyBattles.Except(keep).Skip(Math.Max(0, g.Bio.KeyBattles.Count - keep.Count - 10)));
                g.Bio.KeyBattles = keep.OrderBy(b => b.Round).ThenBy(b => b.Day).ToList();
            }

            UpdateTitles(g);
            LastActionXp = gained;
            return gained;
        }

        // Titles derive from the record and are stored as keys, localized at display.
        private static readonly string[] TitleKeys = { "title.champSlayer", "title.unbroken", "title.veteran", "title.wall", "title.ghost", "title.butcher" };

        /// <summary>
        /// Grants each title once its threshold is reached. Titles are never taken away, and a
        /// title already held is not added again.
        /// </summary>
        private void UpdateTitles(GladiatorData g)
        {
            var p = g.Progress; var t = g.Bio.Titles;
            Action<bool, string> give = (cond, key) => { if (cond && !t.Contains(key)) t.Add(key); };
            give(p.ChampionsBeaten > 0, "title.champSlayer");
            give(p.BestStreak >= 5, "title.unbroken");
            give(p.FightsCompleted >= 20, "title.veteran");
            give(p.Parries >= 40, "title.wall");
            give(p.Dodges >= 40, "title.ghost");
            give(p.HitsLanded >= 150, "title.butcher");
        }

        // Records what the man currently wears and holds in each hand.
        public void NoteLook(GladiatorData g)
        {
            if (g == null) return;
            if (g.Bio == null) g.Bio = new Biography();
            // LastLook lists the Content of every equipped item outside the hands. The main hand
            // and off hand are stored separately as the right and left weapon.
            g.Bio.LastLook = EquippedDefs(g).Where(d => d.Slot != EquipmentSlot.MainHand && d.Slot != EquipmentSlot.OffHand).Select(d => d.Content).ToList();
            var main = EquippedDefs(g).FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand);
            var off = EquippedDefs(g).FirstOrDefault(d => d.Slot == EquipmentSlot.OffHand);
            g.Bio.LastRightWeapon = main != null ? main.Content : null;
            g.Bio.LastLeftWeapon = off != null ? off.Content : null;
        }
        #endregion

        #region T1.3 training — WoW-style preparation between battles (design principle 2)

        // Is this gladiator occupied with training (paid, not yet slept off)?
        public bool IsTraining(GladiatorData g)
        {
            var t = g != null && g.Progress != null ? g.Progress.Training : null;
            // An assignment counts only on the day it was made, so after Sleep moves the day on, a
            // leftover or cancelled one no longer blocks anything.
            return t != null && !t.Cancelled && t.Kind != TrainingKind.None && t.Day == State.Day;
        }

        /// <summary>
        /// Injuries that stop training: permanent, heavy, or a deep wound. Lighter wounds never
        /// block.
        /// </summary>
        private static bool Bad(InjuryRecord i) { return i.Permanent || IsHeavy(i.State) || i.State == InjuryState.DeepWound; }

        private static bool IsArm(BodyRegion r)
        {
            return r == BodyRegion.UpperArmL || r == BodyRegion.ForearmL || r == BodyRegion.HandL
                || r == BodyRegion.UpperArmR || r == BodyRegion.ForearmR || r == BodyRegion.HandR;
        }

        private static bool IsLegRegion(BodyRegion r)
        {
            return r == BodyRegion.ThighL || r == BodyRegion.ShinL || r == BodyRegion.FootL
                || r == BodyRegion.ThighR || r == BodyRegion.ShinR || r == BodyRegion.FootR;
        }

        private static bool IsRightArm(BodyRegion r)
        {
            return r == BodyRegion.UpperArmR || r == BodyRegion.ForearmR || r == BodyRegion.HandR;
        }

        // Why a gladiator may NOT train today, or null. Injuries gate what his body can do
        // (T2.2): WoW training was between the fights; here a hurt man visibly cannot.
        public string TrainingBlock(GladiatorData g, TrainingKind kind)
        {
            if (g == null) return "err.gone";
            if (State.Active != null && State.Active.GladiatorId == g.Id) return "err.busy";
            var bad = (g.Injuries ?? new List<InjuryRecord>()).Where(Bad).ToList();
            bool rightArm = bad.Any(i => IsRightArm(i.Region));
            // otherArm is true only when the right arm is also hurt, so an injury to the left arm
            // alone blocks none of the courses.
            bool otherArm = rightArm && bad.Any(i => IsArm(i.Region) && !IsRightArm(i.Region));
            bool leg = bad.Any(i => IsLegRegion(i.Region));
            bool body = bad.Any(i => i.Region == BodyRegion.Chest || i.Region == BodyRegion.Abdomen || i.Region == BodyRegion.Pelvis
                || i.Region == BodyRegion.Head || i.Region == BodyRegion.Neck);
            // Any other kind, including None, is refused with err.gone.
            switch (kind)
            {
                case TrainingKind.Dummy: return rightArm ? "train.noArm" : null; // the dummy asks for the arm
                case TrainingKind.Defense: return rightArm ? "train.noArm" : null;
                case TrainingKind.Sparring: return (rightArm || leg || body) ? "train.tooHurt" : null;
                case TrainingKind.Running: return leg ? "train.noLeg" : null; // the course asks for the leg
                case TrainingKind.Dodging: return leg ? "train.noLeg" : null;
                case TrainingKind.Weights: return (otherArm || rightArm || body) ? "train.noArm" : null;
                case TrainingKind.Endurance: return (leg || body) ? "train.tooHurt" : null;
                default: return "err.gone";
            }
        }

        /// <summary>
        /// Queues today's course; nothing is learned until CompleteTrainings runs at the start of
        /// Sleep. For sparring, a named partner must exist, be someone else, not be training and
        /// have no blocking injury; both then get matching assignments that point at each other.
        /// Sparring with no partner named is accepted.
        /// </summary>
        public OpResult AssignTraining(string gladiatorId, TrainingKind kind, string partnerId = null)
        {
            var g = Gladiator(gladiatorId);
            string block = TrainingBlock(g, kind);
            if (block != null) return OpResult.Fail(block);
            // g is not null here, because TrainingBlock returns err.gone for a null gladiator.
            if (IsTraining(g)) return OpResult.Fail("train.already");
            GladiatorData partner = null;
            if (kind == TrainingKind.Sparring && partnerId != null)
            {
                partner = Gladiator(partnerId);
                if (partner == null || partner.Id == g.Id || IsTraining(partner) || TrainingBlock(partner, kind) != null)
                    return OpResult.Fail("train.noPartner");
            }
            // Relies on g.Progress being set, which BuyGladiator does for every man it hires.
            g.Progress.Training = new TrainingAssignment { Kind = kind, Day = State.Day, PartnerId = partner != null ? partner.Id : null };
            if (partner != null) partner.Progress.Training = new TrainingAssignment { Kind = kind, Day = State.Day, PartnerId = g.Id };
            Save();
            return OpResult.Success();
        }

        /// <summary>
        /// Marks the assignment cancelled instead of removing it, so IsTraining becomes false and
        /// CompleteTrainings skips it and clears it. A sparring partner's assignment stays, but his
        /// PartnerId is cleared, so he trains alone.
        /// </summary>
        public OpResult CancelTraining(string gladiatorId)
        {
            var g = Gladiator(gladiatorId);
            if (g == null || !IsTraining(g)) return OpResult.Fail("err.gone");
            g.Progress.Training.Cancelled = true;
            var partner = g.Progress.Training.PartnerId != null ? Gladiator(g.Progress.Training.PartnerId) : null;
            if (partner != null && IsTraining(partner) && partner.Progress.Training.PartnerId == g.Id) partner.Progress.Training.PartnerId = null;
            Save();
            return OpResult.Success();
        }

        // Runs at the START of Sleep, before the day advances — so a course paid today rises today.
        private void CompleteTrainings(int sleptDay)
        {
            var cfg = Progression.Config;
            foreach (var g in State.Gladiators)
            {
                var p = g.Progress;
                var t = p != null ? p.Training : null;
                if (t == null) continue;
                // A course pays only if it is not cancelled, is dated the day being slept, was not
                // already paid for that day, and is still allowed by his current injuries. Every
                // assignment, paid or not, is cleared below.
                if (!t.Cancelled && t.Day == sleptDay && p.TrainingPaidDay < sleptDay && TrainingBlock(g, t.Kind) == null)
                {
                    float xp = cfg.TrainSkillXp, at = cfg.TrainAttribute;
                    switch (t.Kind)
                    {
                        case TrainingKind.Dummy:
                            // Dummy work trains the main weapon's skill (the enum's zero value
                            // when he is unarmed or the category has no skill) and gives a quarter
                            // as much to reaction.
                            Progression.AddSkill(g, Progression.WeaponSkill(MainWeapon(g) != null ? (ItemCategory?)MainWeapon(g).Category : null) ?? 0, xp);
                            Progression.AddSkill(g, Skill.Reaction, xp * 0.25f);
                            break;
                        case TrainingKind.Sparring:
                            Progression.AddSkill(g, Skill.Parry, xp * 0.6f);
                            Progression.AddSkill(g, Skill.Counter, xp * 0.6f);
                            Progression.AddSkill(g, Skill.Reaction, xp * 0.5f);
                            Progression.AddSkill(g, Progression.WeaponSkill(MainWeapon(g) != null ? (ItemCategory?)MainWeapon(g).Category : null) ?? 0, xp * 0.3f);
                            break;
                        case TrainingKind.Running: p.Speed = Progression.AddAttribute(p.Speed, at); p.Endurance = Progression.AddAttribute(p.Endurance, at * 0.3f); break;
                        case TrainingKind.Weights: p.Strength = Progression.AddAttribute(p.Strength, at); break;
                        case TrainingKind.Defense: Progression.AddSkill(g, Skill.Parry, xp * 0.7f); Progression.AddSkill(g, Skill.Block, xp * 0.7f); Progression.AddSkill(g, Skill.Counter, xp * 0.3f); break;
                        case TrainingKind.Dodging: Progression.AddSkill(g, Skill.Dodge, xp); Progression.AddSkill(g, Skill.Reaction, xp * 0.5f); break;
                        case TrainingKind.Endurance: p.Endurance = Progression.AddAttribute(p.Endurance, at); p.Strength = Progression.AddAttribute(p.Strength, at * 0.2f); break;
                    }
                    // Adds the fixed TrainingXp, then levels up through the same loop the battles
                    // use.
                    g.Xp += (int)cfg.TrainingXp;
                    while (g.Xp >= Formulas.XpToNext(Config, g.Level)) { g.Xp -= Formulas.XpToNext(Config, g.Level); g.Level++; }
                    p.TrainingPaidDay = sleptDay;
                    TrainingsPaid++;
                    // The man is now stronger, so his cached arena opponents are dropped and made
                    // again to match.
                    InvalidatePending(g.Id);
                }
                p.Training = null;
            }
        }
        #endregion

        // T0: the archive of notable lives (spec §16).
        public float FameScore(GladiatorData g)
        {
            // Weighted sum: wins 10, best streak 8, strongest power beaten 0.08, champions 40,
            // level 5, titles 15, fights 1.5, days served 0.5, minus 2 per loss. Days run from
            // hiring (at least day 1) to death, or to today for the living. Hired on day 3 and
            // dead on day 13 gives 10 days, worth 5 points.
            if (g == null) return 0;
            var p = g.Progress ?? new GladiatorProgress();
            var bio = g.Bio ?? new Biography();
            int days = Math.Max(0, (bio.DiedDay > 0 ? bio.DiedDay : State.Day) - Math.Max(1, bio.HiredDay));
            return g.Wins * 10f + p.BestStreak * 8f + p.StrongestBeatenPower * 0.08f + p.ChampionsBeaten * 40f
                 + g.Level * 5f + bio.Titles.Count * 15f + p.FightsCompleted * 1.5f + days * 0.5f - g.Losses * 2f;
        }

        /// <summary>
        /// One hall-of-fame row: the gladiator, whether he is dead, his score, and his fallen
        /// record for the dead.
        /// </summary>
        public class FameRow
        {
            public GladiatorData Gladiator;
            public bool Dead;
            public float Score;
            public FallenRecord Fallen;
        }

        /// <summary>
        /// Ranks the living and the fallen together. Only men with at least one win or a score of
        /// 20 or more appear, ties are ordered by Id so the list is stable, and count caps the
        /// number of rows.
        /// </summary>
        public List<FameRow> HallOfFame(int count)
        {
            var rows = State.Gladiators.Select(g => new FameRow { Gladiator = g, Score = FameScore(g) })
                .Concat(State.Fallen.Where(f => f != null && f.Gladiator != null)
                .Select(f => new FameRow { Gladiator = f.Gladiator, Dead = true, Score = FameScore(f.Gladiator), Fallen = f }));
            return rows.Where(r => r.Gladiator.Wins > 0 || r.Score >= 20f)
                       .OrderByDescending(r => r.Score).ThenBy(r => r.Gladiator.Id).Take(count).ToList();
        }

        /// <summary>
        /// Fallen men with no grave yet, matched to graves by gladiator id.
        /// </summary>
        public List<FallenRecord> Unburied()
        {
            return State.Fallen.Where(f => f != null && f.Gladiator != null
                && !State.Graves.Any(x => x.GladiatorId == f.Gladiator.Id)).ToList();
        }

        // Buries by ID; the NAME is stored as given, so the caller passes it already localized
        // and the grave reads true on either language (see GraveRecord).
        public OpResult BuryFallen(string gladiatorId, string shownName)
        {
            var f = State.Fallen.FirstOrDefault(x => x != null && x.Gladiator != null && x.Gladiator.Id == gladiatorId);
            if (f == null) return OpResult.Fail("err.gone");
            // One grave per gladiator id; a second burial is refused.
            if (State.Graves.Any(x => x.GladiatorId == gladiatorId)) return OpResult.Fail("grave.already");
            var g = f.Gladiator;
            // Plot numbers continue from the highest plot so far, so gaps are never reused; the
            // first grave gets plot 0.
            State.Graves.Add(new GraveRecord
            {
                GladiatorId = gladiatorId,
                Plot = State.Graves.Count == 0 ? 0 : State.Graves.Max(x => x.Plot) + 1,
                BuriedDay = State.Day,
                Name = shownName,
                Level = g.Level,
                Wins = g.Wins,
                Losses = g.Losses,
                DiedDay = g.Bio != null ? g.Bio.DiedDay : 0,
            });
            Save();
            return OpResult.Success();
        }

        /// <summary>
        /// Stores the injuries taken so far in the running battle and saves, so RecoverInterrupted
        /// can apply them if the battle never resolves. It is ignored unless sessionId matches the
        /// active, running battle, and each call replaces the earlier checkpoint instead of adding
        /// to it.
        /// </summary>
        public void Checkpoint(string sessionId, List<InjuryRecord> injuries)
        {
            var s = State.Active;
            if (s == null || s.SessionId != sessionId || s.State != BattleState.Running) return;
            s.CheckpointInjuries = injuries ?? new List<InjuryRecord>();
            s.LastCheckpointUtc = System.DateTime.UtcNow.Ticks;
            Save();
        }

        // T2.4: marks the active battle's death as confirmed and saves it at once.
        public void ConfirmDeath(string sessionId, string cause)
        {
            var s = State.Active;
            // Only the first confirmation counts, so later calls keep the first cause.
            if (s == null || s.SessionId != sessionId || s.State != BattleState.Running || s.ConfirmedDeath) return;
            s.ConfirmedDeath = true;
            s.DeathCause = cause;
            Save();
            Log.Info("[Battle] death of " + s.GladiatorId + " confirmed (" + cause + ") — saved");
        }

        /// <summary>
        /// Short text describing the last recovery, empty until one happens. It is kept in memory
        /// only.
        /// </summary>
        public string LastRecovery = "";

        // T2.4: the session ended without a ResolveBattle (engine crash, hung node, ending
        // all encounters without a win). No reward is granted — reward without a win would
        // be a small exploit — but the man keeps the injuries already taken, CONFIRMED deaths
        // stand, and the same opponent waits (Prepared) for the next attempt.
        public RecoveryOutcome RecoverInterrupted(string reason)
        {
            var s = State.Active;
            // Only a running active battle is recovered; anything else reports Nothing.
            if (s == null || s.State != BattleState.Running) return RecoveryOutcome.Nothing;
            if (s.ConfirmedDeath)
            {
                // A confirmed death is settled as a fatal loss through ResolveBattle, so the
                // checkpointed injuries, burial, records and endless bookkeeping all follow the
                // normal path.
                var fatal = new BattleInjuryReport { Fatal = true, CauseKey = s.DeathCause ?? "cause.defeat",
                    Injuries = s.CheckpointInjuries ?? new List<InjuryRecord>() };
                // With the tally cleared, ApplyBattleProgress counts no actions and gives only the
                // participation XP, scaled for the foe's strength.
                PendingCombat = null;
                ResolveBattle(s.SessionId, DuelResult.Loss, fatal);
                LastRecovery = "death kept (" + reason + ")";
                Log.Warn("[Battle] " + s.SessionId + " ended without a result (" + reason + "): his confirmed death stands");
                return RecoveryOutcome.DeathKept;
            }
            var g = Gladiator(s.GladiatorId);
            // Checkpointed injuries are added to the man before the session goes back to Prepared.
            if (g != null && s.CheckpointInjuries != null && s.CheckpointInjuries.Count > 0) AddInjuries(g, s.CheckpointInjuries);
            // The session object is also the one cached in Pending, so returning it to Prepared
            // means the same opponent is offered next time.
            s.State = BattleState.Prepared;
            s.Interruptions++;
            s.CheckpointInjuries = new List<InjuryRecord>();
            State.Active = null;
            if (Career != null) Career.Stats.TechnicalFailures++;
            Save();
            LastRecovery = "rematch (" + reason + ")";
            Log.Warn("[Battle] " + s.SessionId + " ended without a result (" + reason + "): no reward; injuries taken so far kept; the same opponent waits");
            return RecoveryOutcome.Rematch;
        }

        #region T3.4 throwing spears — the one renewable item death allowed

        // Buying ammo does NOT touch the market or the pending opponent, so a fight
        // prepared before the purchase stays the fight it was.
        public OpResult BuyAmmo(string defId, int count)
        {
            var def = Def(defId);
            if (def == null || !def.Ammo) return OpResult.Fail("err.gone");
            if (!EquipmentUnlockManager.IsUnlocked(this, def)) return OpResult.Fail("err.locked");
            // One purchase buys between 1 and MaxStack spears.
            if (count < 1 || count > def.MaxStack) return OpResult.Fail("err.tooMany");
            int cost = def.Price * count;
            if (State.Gold < cost) return OpResult.Fail("err.gold");
            State.Gold -= cost;
            Spent(cost);
            // Each purchase creates a new stack instance; stacks already owned are not topped up.
            State.Inventory.Add(new ItemInstance { InstanceId = "it_" + string.Format("{0:D5}", State.NextItemSeq++), DefId = defId, Count = count });
            Save();
            return OpResult.Success();
        }

        // Ammo rides in a gladiator's OTHER hand (T3.4 decision) — so this reads the slot,
        // and a count above the stack size is clipped to it.
        public int AmmoOf(GladiatorData g)
        {
            if (g == null) return 0;
            string id;
            if (!g.Equipment.TryGetValue(EquipmentSlot.OffHand, out id)) return 0;
            var it = Item(id);
            var def = Def(it);
            if (it == null || def == null || !def.Ammo) return 0;
            // The count read is limited to 0..MaxStack.
            return Math.Max(0, Math.Min(def.MaxStack, it.Count));
        }

        // What a bout threw is GONE, win or lose; an emptied stack leaves the hand and the inventory.
        private void ConsumeThrown(GladiatorData g)
        {
            if (g == null) return;
            int thrown;
            // The tally is removed before the slot is checked, so a tally for a man with no ammo
            // in his off hand is still thrown away.
            if (PendingThrown == null || !PendingThrown.TryGetValue(g.Id, out thrown) || thrown <= 0) return;
            PendingThrown.Remove(g.Id);
            string id;
            if (!g.Equipment.TryGetValue(EquipmentSlot.OffHand, out id)) return;
            var it = Item(id);
            var def = Def(it);
            if (it == null || def == null || !def.Ammo) return;
            // Throwing more than the stack holds takes the count to 0, never below.
            it.Count = Math.Max(0, it.Count - thrown);
            if (it.Count == 0)
            {
                g.Equipment.Remove(EquipmentSlot.OffHand);
                State.Inventory.Remove(it);
            }
            Log.Info("[Ammo] " + g.Id + " threw " + thrown + ", " + it.Count + " left");
        }
        #endregion

        #region T4.1 a team of gladiators

        // Team power: the sum of each member's power.
        public float SquadPower(IEnumerable<GladiatorData> squad)
        {
            // Null entries are skipped.
            return squad.Where(g => g != null).Sum(g => PowerOf(g));
        }

        // The enemy side's power: the team power when set, otherwise the lone opponent's.
        public float EnemyPower(BattleSession s)
        {
            return s != null ? (s.EnemyTeamPower > 0 ? s.EnemyTeamPower : OpponentPower(s)) : 0f;
        }

        // A man fights only when fit and not training today.
        public bool CanFight(GladiatorData g) { return g != null && IsFit(g) && !IsTraining(g); }

        // Sets the allies and re-weights the purse by SQUAD power, so a weaker enemy pays less,
        // but never below half.
        public OpResult SetupSquad(BattleSession s, string leaderId, IEnumerable<string> others)
        {
            // Leader first, then each other id that is not null and not already listed; duplicates
            // and the leader repeated in others are dropped.
            if (s == null) return OpResult.Fail("err.gone");
            var team = new List<string> { leaderId };
            foreach (var id in others ?? new string[0]) if (id != null && !team.Contains(id)) team.Add(id);
            if (team.Count > MaxSquad) return OpResult.Fail("team.tooMany");
            var men = team.Select(Gladiator).ToList();
            // Also refuses ids that match no gladiator, since CanFight(null) is false.
            if (men.Any(g => !CanFight(g))) return OpResult.Fail("err.injured");
            s.Allies = team.Skip(1).ToList();
            s.Sacrifice = false;
            // BaseRewardGold keeps the original purse, so setting up again re-weights from it
            // instead of compounding.
            if (s.BaseRewardGold <= 0) s.BaseRewardGold = s.RewardGold;
            float ef = EnemyPower(s), allied = SquadPower(men);
            // The factor is 1.2 × enemy power ÷ squad power, held within 0.5..1. Enemy 300 against
            // a squad of 500 gives 0.72, so a 200 purse becomes 144, which rounds to 145.
            double factor = Math.Max(0.5, Math.Min(1.0, 1.2 * ef / Math.Max(1f, allied)));
            s.RewardGold = (int)(Math.Round(s.BaseRewardGold * factor / 5.0) * 5.0); // coin in whole fives, as throughout
            Save();
            Log.Info(string.Format("[Team] squad of {0} (power {1:F0}) against {2} (power {3:F0}): purse {4} of {5}",
                men.Count, allied, 1 + s.TeamOpponents.Count, ef, s.RewardGold, s.BaseRewardGold));
            return OpResult.Success();
        }

        // Resolves a LINE per gladiator (design §4.4): the dead are buried and get nothing;
        // each survivor keeps his own condition and his own experience, scaled by his share of
        // the work. ONE reward marker for the whole round, so a repeated call is a no-op.
        public RewardSummary ResolveSquad(BattleSession s, DuelResult result, Dictionary<string, BattleInjuryReport> reports, Dictionary<string, int> actions)
        {
            var summary = new RewardSummary { Result = result };
            string key = "squad:" + s.SessionId;
            // The key starts with "squad:", so it never matches the bare session id that
            // ResolveBattle stores.
            if (State.ResolvedBattleIds.Contains(key)) { summary.AlreadyRewarded = true; return summary; }
            int most = 1;
            // most is the highest action count and at least 1, so the division below never divides
            // by zero.
            foreach (var v in actions.Values) if (v > most) most = v;
            // Only s.Allies are resolved here; SetupSquad leaves the leader out of that list.
            foreach (var id in s.Allies)
            {
                var g = Gladiator(id);
                if (g == null) continue;
                ConsumeThrown(g); // his spears were gone the moment he was used
                BattleInjuryReport rep;
                reports.TryGetValue(id, out rep);
                if (rep != null && rep.Fatal)
                {
                    Bury(g, s, string.IsNullOrEmpty(rep.CauseKey) ? "cause.defeat" : rep.CauseKey);
                    summary.Died = true;
                    continue; // the dead neither own the round nor get paid (design §4.4)
                }
                if (rep != null) AddInjuries(g, rep.Injuries);
                int acted;
                actions.TryGetValue(id, out acted);
                // Each man's share of the XP runs from 30% for a man who did nothing to 100% for
                // the busiest. Five actions when the most was 10 gives 0.3 + 0.7 × 0.5 = 0.65.
                double part = 0.3 + 0.7 * Math.Min(1.0, (double)acted / most); // the line worked together
                // A win uses the round's RewardXp; a loss or draw uses Config.LossXp.
                int xp = (int)Math.Round((result == DuelResult.Win ? s.RewardXp : Config.LossXp) * part);
                g.Xp += xp;
                summary.Xp += xp;
                while (g.Xp >= Formulas.XpToNext(Config, g.Level)) { g.Xp -= Formulas.XpToNext(Config, g.Level); g.Level++; summary.LevelsGained++; }
                if (result == DuelResult.Win) g.Wins++;
                else if (result == DuelResult.Loss) g.Losses++;
                else g.Draws++;
                InvalidatePending(g.Id);
            }
            State.ResolvedBattleIds.Add(key);
            if (IsEndless && Career != null) { UpdateBankruptcy(false); summary.Bankrupt = Career.Bankrupt; }
            Save();
            Log.Info(string.Format("[Team] squad resolved: {0}, {1} men, xp {2}, a death: {3}",
                result, s.Allies.Count, summary.Xp, summary.Died));
            return summary;
        }
        #endregion

        /// <summary>
        /// Builds only the catalog and the generator, leaving State null until LoadOrCreate or
        /// NewGame. Null items and items without an Id are dropped.
        /// </summary>
        public GameSession(SaveManager save, EconomyConfig config, IEnumerable<ItemDefinition> catalog)
        {
            _save = save;
            Config = config;
            Catalog = catalog.Where(i => i != null && !string.IsNullOrEmpty(i.Id))
                             .GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
            _generator = new GladiatorGenerator(config);
        }

        #region Startup
        /// <summary>
        /// A loaded save is repaired, gets a career if endless mode is on and it has none, and has
        /// any interrupted battle recovered before it is saved again. If nothing loads, a new game
        /// starts. Either way the load result is returned.
        /// </summary>
        public LoadResult LoadOrCreate()
        {
            SaveState loaded;
            var result = _save.Load(out loaded);
            if (loaded != null)
            {
                State = loaded;
                Repair();
                if (IsEndless && State.Endless == null) NewCareer();
                if (State.Active != null && State.Active.State == BattleState.Running)
                    RecoverInterrupted("the game closed during the battle");
                Save();
                return result;
            }
            NewGame();
            return result;
        }

        public void NewGame()
        {
            // The seed mixes the tick count with a Guid hash; every later NewRng stream is derived
            // from it and the persisted counter.
            State = new SaveState { Gold = Config.StartGold, MaxRoster = Config.MaxRoster, Seed = Environment.TickCount ^ Guid.NewGuid().GetHashCode() };
            if (IsEndless) NewCareer();
            FillMarket();
            Save();
            Log.Info("New school created");
        }

        public void Save()
        {
            State.ModVersion = "0.2.0";
            // Errors are logged and not rethrown, so the caller carries on with State in memory.
            // CareerSaveManager receives the path, the state and the career after the main write.
            try { _save.Save(State); CareerSaveManager.Saved(_save.MainPath, State, Career); }
            catch (Exception e) { Log.Error("Save failed", e); }
            if (Changed != null) Changed();
        }

        // Robustness (principle 12): tolerate manual edits and corruption.
        private void Repair()
        {
            // Roster ids, used to drop item owners that no longer exist.
            var ids = new HashSet<string>(State.Gladiators.Select(g => g.Id));
            foreach (var g in State.Gladiators)
                if (g.Equipment == null) g.Equipment = new Dictionary<EquipmentSlot, string>();
            foreach (var it in State.Inventory)
                if (it.EquippedBy != null && !ids.Contains(it.EquippedBy)) it.EquippedBy = null;
            foreach (var g in State.Gladiators)
            {
                // drop dangling instance ids and slot/owner mismatches
                foreach (var slot in g.Equipment.Keys.ToList())
                {
                    // A slot link stays only if its instance exists, names this gladiator as
                    // owner, and has a definition for that same slot.
                    var inst = State.Inventory.FirstOrDefault(i => i.InstanceId == g.Equipment[slot]);
                    if (inst == null || inst.EquippedBy != g.Id || Def(inst) == null || Def(inst).Slot != slot)
                    {
                        Log.Warn("Repair: removed stale equipment link " + g.Id + "/" + slot);
                        g.Equipment.Remove(slot);
                    }
                }
            }
            // Second pass, from the item side: an owned item must be the instance sitting in its
            // owner's slot, or it loses its owner.
            foreach (var it in State.Inventory.Where(i => i.EquippedBy != null))
            {
                // First finds an owner because the earlier pass cleared every owner id not on the
                // roster.
                var owner = State.Gladiators.First(x => x.Id == it.EquippedBy);
                var def = Def(it);
                string cur;
                if (def == null || !owner.Equipment.TryGetValue(def.Slot, out cur) || cur != it.InstanceId) it.EquippedBy = null;
            }
            if (State.Market == null) State.Market = new List<MarketOffer>();
            if (State.Pending == null) State.Pending = new Dictionary<string, BattleSession>();
            if (State.Fallen == null) State.Fallen = new List<FallenRecord>();
            if (State.ResolvedBattleIds == null) State.ResolvedBattleIds = new List<string>();
            if (State.Gold < 0) { Log.Warn("Repair: negative gold " + State.Gold + " set to 0"); State.Gold = 0; }
            if (State.Endless != null)
            {
                if (State.Endless.Stats == null) State.Endless.Stats = new EndlessCareerStats();
                if (State.Endless.History == null) State.Endless.History = new List<EndlessHistoryEntry>();
                // Round numbers start at 1, so any lower stored value becomes 1.
                if (State.Endless.Round < 1) State.Endless.Round = 1;
            }
        }
        #endregion

        #region RNG (deterministic, seedable)
        /// <summary>
        /// Each call increments the persisted counter and seeds from Seed×397 XOR counter×7919 with
        /// wrapping arithmetic, so the run of generated values can be rebuilt from the save's Seed
        /// and counter.
        /// </summary>
        private Random NewRng()
        {
            State.RngCounter++;
            return new Random(unchecked(State.Seed * 397 ^ State.RngCounter * 7919));
        }
        #endregion

        /// <summary>
        /// Returns null for a null instance or a definition id missing from the catalog.
        /// </summary>
        public ItemDefinition Def(ItemInstance item)
        {
            ItemDefinition d;
            return item != null && Catalog.TryGetValue(item.DefId, out d) ? d : null;
        }
        public ItemDefinition Def(string defId)
        {
            ItemDefinition d;
            return defId != null && Catalog.TryGetValue(defId, out d) ? d : null;
        }
        public GladiatorData Gladiator(string id) { return State.Gladiators.FirstOrDefault(g => g.Id == id); }
        public ItemInstance Item(string instanceId) { return State.Inventory.FirstOrDefault(i => i.InstanceId == instanceId); }
        public IEnumerable<ItemDefinition> EquippedDefs(GladiatorData g)
        {
            // Slots whose instance or definition is missing are skipped.
            return g.Equipment.Values.Select(id => Def(Item(id))).Where(d => d != null);
        }
        public StatBlock Effective(GladiatorData g) { return Formulas.Effective(Config, g, EquippedDefs(g)); }
        public ItemDefinition MainWeapon(GladiatorData g) { return EquippedDefs(g).FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand); }
        /// <summary>
        /// Combines effective stats with the main-hand weapon; OpponentPower uses the same formula,
        /// so ratios between the two compare like with like.
        /// </summary>
        public float PowerOf(GladiatorData g) { return Formulas.Power(Config, Effective(g), MainWeapon(g), true); }
        public float OpponentPower(BattleSession s)
        {
            var main = s.OpponentItems.Select(Def).FirstOrDefault(d => d != null && d.Slot == EquipmentSlot.MainHand);
            return Formulas.Power(Config, OpponentStats(s), main, true);
        }
        /// <summary>
        /// Sell-back is the price times SellBackFactor, rounded to whole gold.
        /// </summary>
        public int SellPrice(ItemDefinition d) { return (int)Math.Round(d.Price * Config.SellBackFactor); }
        public int SellPrice(GladiatorData g) { return (int)Math.Round(g.HireCost * Config.SellBackFactor); }

        #region Market
        private void FillMarket()
        {
            var rng = NewRng();
            // Names of the living and the fallen are treated as in use, and each recruit's name is
            // added as he is made, so the generator is not offered a name already taken.
            var used = new HashSet<int>(State.Gladiators.Select(g => g.NameIndex).Concat(State.Fallen.Select(f => f.Gladiator.NameIndex)));
            State.Market.Clear();
            for (int i = 0; i < Config.MarketSize; i++)
            {
                // Each recruit separately has VeteranChance of being a veteran.
                var tier = rng.NextDouble() < Config.VeteranChance ? Tier.Veteran : Tier.Common;
                var g = _generator.Create(rng, NewGladiatorId(), tier, used);
                used.Add(g.NameIndex);
                State.Market.Add(new MarketOffer { Gladiator = g, Price = g.HireCost });
            }
        }

        /// <summary>
        /// Sequence 7 gives "g_0007_" followed by six hex digits of a new Guid.
        /// </summary>
        private string NewGladiatorId() { return "g_" + string.Format("{0:D4}", State.NextGladiatorSeq++) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6); }

        public OpResult RefreshMarket(bool free = false)
        {
            if (!free && State.Gold < Config.MarketRefreshCost) return OpResult.Fail("err.gold");
            if (!free) { State.Gold -= Config.MarketRefreshCost; Spent(Config.MarketRefreshCost); }
            // Free refreshes count too.
            State.MarketRefreshes++;
            FillMarket();
            Save();
            return OpResult.Success();
        }

        public OpResult BuyGladiator(string gladiatorId)
        {
            var offer = State.Market.FirstOrDefault(o => o.Gladiator != null && o.Gladiator.Id == gladiatorId);
            if (offer == null) return OpResult.Fail("err.gone");
            if (State.Gladiators.Count >= State.MaxRoster) return OpResult.Fail("err.roster");
            if (State.Gold < offer.Price) return OpResult.Fail("err.gold");
            // Refuses an offer whose id is already on the roster.
            if (State.Gladiators.Any(g => g.Id == gladiatorId)) return OpResult.Fail("err.gone");
            State.Gold -= offer.Price;
            Spent(offer.Price, true);
            State.Market.Remove(offer);
            State.Gladiators.Add(offer.Gladiator);
            if (offer.Gladiator.Bio == null) offer.Gladiator.Bio = new Biography();
            if (offer.Gladiator.Progress == null) offer.Gladiator.Progress = new GladiatorProgress();
            // HiredDay starts the day count used by FameScore.
            offer.Gladiator.Bio.HiredDay = State.Day;
            Save();
            Log.Info("Bought gladiator " + gladiatorId + " for " + offer.Price);
            return OpResult.Success();
        }

        /// <summary>
        /// His items go back to the inventory unowned, the school gets SellBackFactor of his hire
        /// cost, and his cached arena fights are dropped.
        /// </summary>
        public OpResult SellGladiator(string gladiatorId)
        {
            var g = Gladiator(gladiatorId);
            if (g == null) return OpResult.Fail("err.gone");
            if (State.Active != null && State.Active.GladiatorId == gladiatorId) return OpResult.Fail("err.busy");
            foreach (var i in State.Inventory.Where(i => i.EquippedBy == gladiatorId)) i.EquippedBy = null;
            State.Gladiators.Remove(g);
            State.Gold += SellPrice(g);
            foreach (var k in State.Pending.Keys.Where(k => k.StartsWith(gladiatorId + ":")).ToList()) State.Pending.Remove(k);
            Save();
            return OpResult.Success();
        }
        #endregion

        #region Merchant
        public OpResult BuyItem(string defId)
        {
            var def = Def(defId);
            if (def == null) return OpResult.Fail("err.gone");
            if (State.Gold < def.Price) return OpResult.Fail("err.gold");
            // Price is checked before this rule, so an item the merchant doesn't stock can still
            // fail with err.gold first.
            if (def.ChampionOnly || def.Crafted) return OpResult.Fail("err.gone"); // the merchant does not stock these
            if (!EquipmentUnlockManager.IsUnlocked(this, def)) return OpResult.Fail("err.locked");
            // Ammo goes through BuyAmmo as a single spear, so it gets a stack Count and the same
            // checks.
            if (def.Ammo) return BuyAmmo(defId, 1);
            State.Gold -= def.Price;
            Spent(def.Price);
            State.Inventory.Add(new ItemInstance { InstanceId = "it_" + string.Format("{0:D5}", State.NextItemSeq++), DefId = defId });
            Save();
            return OpResult.Success();
        }

        /// <summary>
        /// An equipped item must be unequipped before it can be sold. An instance whose definition
        /// is missing is removed for no gold.
        /// </summary>
        public OpResult SellItem(string instanceId)
        {
            var it = Item(instanceId);
            if (it == null) return OpResult.Fail("err.gone");
            if (it.EquippedBy != null) return OpResult.Fail("err.equipped");
            var def = Def(it);
            State.Inventory.Remove(it);
            State.Gold += def != null ? SellPrice(def) : 0;
            Save();
            return OpResult.Success();
        }

        public OpResult Equip(string gladiatorId, string instanceId)
        {
            var g = Gladiator(gladiatorId);
            var it = Item(instanceId);
            var def = Def(it);
            if (g == null || it == null || def == null) return OpResult.Fail("err.gone");
            // Refuses while either the target or the item's current owner is in the active battle.
            if (State.Active != null && (State.Active.GladiatorId == gladiatorId || State.Active.GladiatorId == it.EquippedBy))
                return OpResult.Fail("err.busy");
            // A pile larger than one hand holds cannot be equipped.
            if (def.Ammo && it.Count > def.MaxStack) return OpResult.Fail("err.tooMany"); // a pile larger than one hand holds cannot be equipped
            // Moving an item from another gladiator first empties that slot on him.
            if (it.EquippedBy != null)
            {
                var prev = Gladiator(it.EquippedBy);
                if (prev != null) prev.Equipment.Remove(def.Slot);
            }
            string existing;
            // Whatever the target already had in that slot goes back to the inventory unowned.
            if (g.Equipment.TryGetValue(def.Slot, out existing))
            {
                var occupied = Item(existing);
                if (occupied != null) occupied.EquippedBy = null;
            }
            g.Equipment[def.Slot] = it.InstanceId;
            it.EquippedBy = g.Id;
            // His gear changed his power, so his cached arena opponents are made again.
            InvalidatePending(g.Id);
            Save();
            return OpResult.Success();
        }

        public OpResult Unequip(string gladiatorId, EquipmentSlot slot)
        {
            var g = Gladiator(gladiatorId);
            string instId;
            if (g == null || !g.Equipment.TryGetValue(slot, out instId)) return OpResult.Fail("err.gone");
            var it = Item(instId);
            if (it != null) it.EquippedBy = null;
            g.Equipment.Remove(slot);
            InvalidatePending(g.Id);
            Save();
            return OpResult.Success();
        }

        /// <summary>
        /// Drops arena fights cached for this gladiator, whose keys are "id:difficulty". Endless
        /// and campaign keys don't start with a gladiator id, so they stay.
        /// </summary>
        private void InvalidatePending(string gladiatorId)
        {
            foreach (var k in State.Pending.Keys.Where(k => k.StartsWith(gladiatorId + ":")).ToList()) State.Pending.Remove(k);
        }
        #endregion

        #region Arena
        /// <summary>
        /// Returns the cached fight for this gladiator and difficulty, or makes, caches and saves a
        /// new one. Returns null for an unknown gladiator.
        /// </summary>
        public BattleSession GetOrPrepare(string gladiatorId, Difficulty difficulty)
        {
            var g = Gladiator(gladiatorId);
            if (g == null) return null;
            string key = gladiatorId + ":" + difficulty;
            BattleSession cached;
            if (State.Pending.TryGetValue(key, out cached) && cached != null) return cached;

            var rng = NewRng();
            var s = new BattleSession
            {
                SessionId = "b_" + Guid.NewGuid().ToString("N").Substring(0, 10),
                GladiatorId = gladiatorId,
                Difficulty = difficulty,
                State = BattleState.Prepared
            };
            GenerateOpponent(rng, g, s);
            State.Pending[key] = s;
            Save();
            return s;
        }

        private void GenerateOpponent(Random rng, GladiatorData player, BattleSession session)
        {
            // The target is the difficulty's multiplier times the player's current power.
            float targetPower = (session.Difficulty == Difficulty.Easy ? Config.EasyPower
                               : session.Difficulty == Difficulty.Medium ? Config.MediumPower : Config.HardPower) * PowerOf(player);
            var used = new HashSet<int>(State.Gladiators.Select(g => g.NameIndex)) { player.NameIndex };
            var tier = session.Difficulty == Difficulty.Hard ? Tier.Veteran : Tier.Common;
            var opp = _generator.Create(rng, "opp_" + session.SessionId, tier, used);
            // The opponent is one level below the player on Easy, one above on Hard, and never
            // below level 1.
            opp.Level = Math.Max(1, player.Level + (session.Difficulty == Difficulty.Easy ? -1 : session.Difficulty == Difficulty.Hard ? 1 : 0));

            // The catalog must hold at least one ordinary main-hand weapon for this pick.
            var weapons = Catalog.Values.Where(d => d.Slot == EquipmentSlot.MainHand && !d.ChampionOnly && !d.Crafted).ToList();
            var chosen = new List<ItemDefinition> { weapons[rng.Next(weapons.Count)] };
            // off-hand, armour and headgear, richer with difficulty
            var plan = new List<EquipmentSlot> { EquipmentSlot.OffHand, EquipmentSlot.Head, EquipmentSlot.Torso, EquipmentSlot.Arms, EquipmentSlot.Legs };
            // Extra gear pieces: none on Easy, 1–2 on Medium, 3–4 on Hard, drawn from random slots
            // below.
            int extra = session.Difficulty == Difficulty.Easy ? 0 : session.Difficulty == Difficulty.Medium ? 1 + rng.Next(2) : 3 + rng.Next(2);
            foreach (var slot in plan.OrderBy(x => rng.Next()).Take(extra))
            {
                var pool = Catalog.Values.Where(d => d.Slot == slot && !d.ChampionOnly && !d.Crafted).ToList();
                if (pool.Count > 0) chosen.Add(pool[rng.Next(pool.Count)]);
            }

            // scale into target
            var stats = Formulas.Effective(Config, opp, chosen);
            float power = Formulas.Power(Config, stats, chosen.FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand), true);
            if (power > 1f)
            {
                // Health is scaled by the square of target ÷ current power. Target 120 against
                // power 100 gives 1.44, so 200 health becomes 288, held within 80..900.
                float ratio = targetPower / power * (targetPower / power);
                float hp = Math.Max(80f, Math.Min(900f, stats.Health * ratio));
                // The change goes into base health, so item health bonuses stay as they are.
                opp.BaseStats.Health += (hp - stats.Health);
                float live = Formulas.Power(Config, Formulas.Effective(Config, opp, chosen), chosen.FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand), true);
                // If the opponent is still more than 5% over target, damage is cut by the square
                // of the remaining ratio, down to a floor of 0.4. An opponent under target only
                // gains health.
                if (live > targetPower * 1.05f)
                {
                    float back = targetPower / live * (targetPower / live);
                    opp.BaseStats.Damage = Math.Max(0.4f, opp.BaseStats.Damage * back);
                }
            }

            session.Opponent = opp;
            session.OpponentItems = chosen.Select(d => d.Id).ToList();
            int lo, hi;
            switch (session.Difficulty)
            {
                case Difficulty.Easy: lo = Config.EasyRewardMin; hi = Config.EasyRewardMax; session.RewardXp = Config.EasyXp; break;
                case Difficulty.Medium: lo = Config.MediumRewardMin; hi = Config.MediumRewardMax; session.RewardXp = Config.MediumXp; break;
                default: lo = Config.HardRewardMin; hi = Config.HardRewardMax; session.RewardXp = Config.HardXp; break;
            }
            // Integer division rounds down to a multiple of five: 137 becomes 135.
            session.RewardGold = (rng.Next(lo, hi + 1) / 5) * 5; // round to 5 gold
            // The death roll is fixed when the fight is prepared, so re-fighting the same cached
            // session keeps the same roll.
            session.DeathRoll = rng.NextDouble();
        }

        /// <summary>
        /// Unknown item ids become null definitions here; Formulas.Effective receives them as they
        /// are.
        /// </summary>
        public StatBlock OpponentStats(BattleSession s) { return Formulas.Effective(Config, s.Opponent, s.OpponentItems.Select(Def)); }

        /// <summary>
        /// Checks in order that no battle is active, the man exists and is fit and not training,
        /// and the session is unresolved. In endless mode it also needs a solvent career and, for
        /// non-campaign fights, the current round. Then it marks the session Running, makes it
        /// Active and saves.
        /// </summary>
        public OpResult BeginBattle(BattleSession session)
        {
            if (session == null) return OpResult.Fail("err.gone");
            if (State.Active != null) return OpResult.Fail("err.busy");
            if (Gladiator(session.GladiatorId) == null) return OpResult.Fail("err.gone");
            if (!IsFit(Gladiator(session.GladiatorId))) return OpResult.Fail("err.injured");
            if (IsTraining(Gladiator(session.GladiatorId))) return OpResult.Fail("err.training"); // training is a day's work, not a paid promise
            NoteLook(Gladiator(session.GladiatorId));
            if (State.ResolvedBattleIds.Contains(session.SessionId)) return OpResult.Fail("err.gone");
            if (IsEndless)
            {
                if (Career == null || Career.Bankrupt) return OpResult.Fail("err.bankrupt");
                // Campaign fights skip the round check; every other endless fight must be the
                // current round.
                if (string.IsNullOrEmpty(session.Campaign) && session.Round != Career.Round) return OpResult.Fail("err.gone"); // only the current round
            }

            session.State = BattleState.Running;
            State.Active = session;
            Save();
            return OpResult.Success();
        }

        // Injuries last days and heal with time; a permanent one never does.
        public bool IsFit(GladiatorData g) { return g != null && (g.Injuries == null || !g.Injuries.Any(i => i.Permanent || i.DaysLeft > 0)); }
        /// <summary>
        /// Maimed means at least one permanent injury.
        /// </summary>
        public bool IsMaimed(GladiatorData g) { return g != null && g.Injuries != null && g.Injuries.Any(i => i.Permanent); }
        /// <summary>
        /// The longest remaining non-permanent injury, or 0 when there are none.
        /// </summary>
        public int DaysToRecover(GladiatorData g) { return g == null || g.Injuries == null || g.Injuries.Count == 0 ? 0 : g.Injuries.Where(i => !i.Permanent).Select(i => i.DaysLeft).DefaultIfEmpty(0).Max(); }

        // Passes a day without a battle: time passes, the wounds heal a little.
        public OpResult RestDay()
        {
            // In endless mode, resting is a full Sleep for the current day, which also settles
            // trainings and renews the market.
            if (IsEndless) return Sleep(State.Day);
            AdvanceDay();
            Save();
            return OpResult.Success();
        }

        /// <summary>
        /// The day tick outside endless mode: every non-permanent injury counts down, heavy ones
        /// included, and those reaching zero are removed. No trainings or market work happen here.
        /// </summary>
        private void AdvanceDay()
        {
            State.Day++;
            foreach (var g in State.Gladiators)
            {
                if (g.Injuries == null) { g.Injuries = new List<InjuryRecord>(); continue; }
                foreach (var i in g.Injuries) if (!i.Permanent && i.DaysLeft > 0) i.DaysLeft--;
                g.Injuries.RemoveAll(i => !i.Permanent && i.DaysLeft <= 0);
            }
        }

        /// <summary>
        /// Merges by region, one record per region: the worse state, the longer duration, and
        /// permanent if either is. Expired non-permanent entries and nulls are skipped, and new
        /// records are copies.
        /// </summary>
        private static void AddInjuries(GladiatorData g, IEnumerable<InjuryRecord> fresh)
        {
            if (g.Injuries == null) g.Injuries = new List<InjuryRecord>();
            foreach (var f in fresh)
            {
                if (f == null || (!f.Permanent && f.DaysLeft <= 0)) continue;
                var existing = g.Injuries.FirstOrDefault(i => i.Region == f.Region);
                if (existing == null) g.Injuries.Add(new InjuryRecord { Region = f.Region, State = f.State, DaysLeft = f.DaysLeft, Permanent = f.Permanent });
                else { if (f.State > existing.State) existing.State = f.State; existing.DaysLeft = Math.Max(existing.DaysLeft, f.DaysLeft); existing.Permanent |= f.Permanent; }
            }
        }

        public RewardSummary ResolveBattle(string sessionId, DuelResult result, BattleInjuryReport report = null)
        {
            var summary = new RewardSummary { Result = result };
            var s = State.Active;
            // A mismatched, non-running or already-resolved session returns AlreadyRewarded and
            // changes nothing.
            if (s == null || s.SessionId != sessionId || s.State != BattleState.Running || State.ResolvedBattleIds.Contains(sessionId))
            {
                summary.AlreadyRewarded = true;
                return summary; // no churn, no double reward
            }

            var g = Gladiator(s.GladiatorId);
            ConsumeThrown(g); // his spears were in the air before the outcome was called
            if (g != null)
            {
                // A win pays the purse and RewardXp, a loss gives LossXp, and a draw pays
                // DrawGold.
                if (result == DuelResult.Win) { summary.Gold = s.RewardGold; summary.Xp = s.RewardXp; g.Wins++; }
                else if (result == DuelResult.Loss) { summary.Xp = Config.LossXp; g.Losses++; }
                else { summary.Gold = Config.DrawGold; g.Draws++; }
                State.Gold += summary.Gold;
                // T1: action experience is earned before `Xp` is added, so one level-up check
                // covers both the fixed bonuses and what the fighting itself taught.
                summary.ActionXp = ApplyBattleProgress(g, s, result);
                summary.Xp += summary.ActionXp;
                g.Xp += summary.Xp;
                while (g.Xp >= Formulas.XpToNext(Config, g.Level)) { g.Xp -= Formulas.XpToNext(Config, g.Level); g.Level++; summary.LevelsGained++; }
                summary.GladiatorId = g.Id;
                // Endless mode instead moves time on only through Sleep.
                if (!IsEndless) AdvanceDay(); // outside endless mode a battle passes a day
                bool fatal = report != null && report.Fatal;
                // A fatal report kills. Without one, a loss kills when the preset DeathRoll is
                // under DeathChance; a roll of 0.03 against a chance of 0.05 is a death.
                if (fatal || (result == DuelResult.Loss && s.DeathRoll < Config.DeathChance))
                {
                    summary.Died = true;
                    summary.CauseKey = fatal && !string.IsNullOrEmpty(report.CauseKey) ? report.CauseKey : "cause.defeat";
                    Bury(g, s, summary.CauseKey);
                }
                else if (report != null)
                {
                    AddInjuries(g, report.Injuries);
                    // The summary gets copies of the merged injuries, so the caller cannot change
                    // the stored ones through it.
                    summary.Injuries = g.Injuries.Select(i => new InjuryRecord { Region = i.Region, State = i.State, DaysLeft = i.DaysLeft, Permanent = i.Permanent }).ToList();
                }
            }

            // Runs even when the gladiator is gone; it returns early for sessions without a career
            // or a round.
            ApplyEndlessResult(s, summary, g); // round progression, treasury, history (§4, §6, rule 11)
            ApplyCampaignResult(s, summary);

            s.State = BattleState.Rewarded;
            State.ResolvedBattleIds.Add(sessionId);
            // Only the latest 500 resolved ids are kept.
            if (State.ResolvedBattleIds.Count > 500) State.ResolvedBattleIds.RemoveRange(0, State.ResolvedBattleIds.Count - 500);
            State.Pending.Remove(s.GladiatorId + ":" + s.Difficulty);
            if (g != null) InvalidatePending(g.Id);
            State.Active = null;
            State.BattlesFought++;
            // Outside endless mode, when the config enables it, the market renews after each
            // battle at no cost.
            if (Config.FreeMarketRefreshAfterBattle && !IsEndless) FillMarket(); // new market after arena (spec)
            if (IsEndless && Career != null)
            {
                UpdateBankruptcy(false);
                summary.Bankrupt = Career.Bankrupt;
            }
            Save();
            return summary;
        }

        /// <summary>
        /// Records the look and the death in the biography, frees his items, removes him from the
        /// roster and his cached fights, and appends a fallen record that keeps the opponent's
        /// names in both languages.
        /// </summary>
        private void Bury(GladiatorData g, BattleSession s, string causeKey)
        {
            NoteLook(g);
            if (g.Bio == null) g.Bio = new Biography();
            g.Bio.DiedDay = State.Day;
            g.Bio.CauseKey = causeKey;
            g.Bio.KilledByEn = FullName(s.Opponent, false);
            g.Bio.KilledByRu = FullName(s.Opponent, true);
            foreach (var i in State.Inventory.Where(i => i.EquippedBy == g.Id)) i.EquippedBy = null;
            g.Equipment.Clear();
            State.Gladiators.Remove(g);
            InvalidatePending(g.Id);
            State.Fallen.Add(new FallenRecord
            {
                Gladiator = g,
                KilledByNameEn = FullName(s.Opponent, false),
                KilledByNameRu = FullName(s.Opponent, true),
                Difficulty = s.Difficulty,
                BattleId = s.SessionId,
                DiedUtcTicks = DateTime.UtcNow.Ticks,
                CauseKey = causeKey
            });
            Log.Info("Gladiator " + g.Id + " fell in battle " + s.SessionId + " (" + causeKey + ")");
        }

        /// <summary>
        /// Leaves without a result: no reward, no injuries applied, no day passes, and the cached
        /// session stays for another attempt.
        /// </summary>
        public void CancelBattle(string sessionId)
        {
            if (State.Active == null || State.Active.SessionId != sessionId) return;
            State.Active.State = BattleState.Prepared; // exited without a result: back to the menu
            State.Active = null;
            Save();
        }

        public string SavePath { get { return _save.MainPath; } }
        /// <summary>
        /// Lets tests rebuild the market directly; unlike RefreshMarket, it neither charges gold
        /// nor saves.
        /// </summary>
        public void FillMarketForTest() { FillMarket(); }
        #endregion

        #region T4.2 the campaign

        private static string CampaignKey(string chapter, int level) { return "campaign:" + chapter + ":" + level; }

        /// <summary>
        /// Gets the chapter's progress or creates it, also creating the campaign dictionary on
        /// first use, so even a read can add entries to State.
        /// </summary>
        public ChapterProgress Chapter(string id)
        {
            if (State.Campaign == null) State.Campaign = new Dictionary<string, ChapterProgress>();
            ChapterProgress c;
            if (!State.Campaign.TryGetValue(id, out c) || c == null) State.Campaign[id] = c = new ChapterProgress();
            return c;
        }

        // The next battle NOT beaten, in order — design §1.1: the level the map offers.
        public int NextLevel(string chapter)
        {
            // Returns 0 when there is nothing to offer (the chapter is done or unknown), otherwise
            // Completed + 1 capped at the level count: 3 done gives 4, 9 done gives 10.
            var c = Chapter(chapter);
            var def = CampaignData.Chapter(chapter);
            return c.Done || def == null ? 0 : Math.Min(def.Levels.Count, c.Completed + 1);
        }

        // Prepares the level as a duel. The same pending cache as endless: an escaped
        // fight is the SAME fight on the next visit — no reroll to do better.
        public BattleSession PrepareCampaign(string chapter, int level)
        {
            var def = CampaignData.Chapter(chapter);
            var lvl = def != null ? def.Levels.FirstOrDefault(x => x.N == level) : null;
            if (lvl == null || !def.Available) return null;
            string key = CampaignKey(chapter, level);
            BattleSession cached;
            // A cached fight is offered again unless it has already been resolved.
            if (State.Pending.TryGetValue(key, out cached) && cached != null && !State.ResolvedBattleIds.Contains(cached.SessionId)) return cached;

            var rng = NewRng();
            var used = new HashSet<int>(State.Gladiators.Select(x => x.NameIndex));
            // Purse, XP and the death roll are fixed from the level definition when the fight is
            // prepared.
            var s = new BattleSession { SessionId = "c" + level + "_" + Guid.NewGuid().ToString("N").Substring(0, 10), Campaign = chapter, CampaignLevel = level,
                State = BattleState.Prepared, RewardGold = lvl.Gold, RewardXp = lvl.Xp, DeathRoll = rng.NextDouble() };
            s.Opponent = Tribesman(rng, "camp_" + s.SessionId, lvl, lvl.Items, used);
            // Item ids missing from the catalog are dropped.
            s.OpponentItems = lvl.Items.Where(i => Def(i) != null).ToList();
            s.OpponentSpears = lvl.Spears;
            s.AmbusherSpears = lvl.AmbusherSpears;
            if (lvl.Ambush)
            {
                // The main opponent's name is reserved so the ambusher gets a different one.
                used.Add(s.Opponent.NameIndex);
                s.Ambusher = Tribesman(rng, "amb_" + s.SessionId, lvl, lvl.AmbusherItems, used);
                s.AmbusherItems = lvl.AmbusherItems.Where(i => Def(i) != null).ToList();
            }
            if (lvl.Boss)
            {
                // the Chieftain's own look: his epithet, a larger build, no hair, the tribal beard
                var cf = s.Opponent;
                cf.EpithetRu = "Великий вождь"; cf.EpithetEn = "the Great Chieftain";
                cf.Appearance.Size = 1.35f; cf.Appearance.Hair = null; cf.Appearance.Beard = "PROP_TRIBAL_BEARD001";
                cf.Personality = Personality.Disciplined;
            }
            State.Pending[key] = s;
            Save();
            Log.Info(string.Format("[Campaign] {0} level {1} prepared: {2} ({3}){4}", chapter, level,
                FullName(s.Opponent, false), string.Join(", ", s.OpponentItems.ToArray()), s.Ambusher != null ? " + ambusher " + FullName(s.Ambusher, false) : ""));
            return s;
        }

        // A campaign tribesman: a generated man with the level's stats and tribal clothing,
        // sometimes tribal hair and beard; a coward is made aggressive.
        private GladiatorData Tribesman(Random rng, string id, CampaignLevelDef def, string[] items, HashSet<int> used)
        {
            // The level's tier, level, health, damage and move speed replace the generated values.
            var g = _generator.Create(rng, id, def.Tier, used);
            g.Level = def.OppLevel;
            g.BaseStats.Health = def.Health;
            g.BaseStats.Damage = def.Damage;
            g.BaseStats.MoveSpeed = def.Move;
            // The generated Coward personality is swapped for Aggressive.
            if (g.Personality == Personality.Coward) g.Personality = Personality.Aggressive;
            var ap = g.Appearance;
            ap.Clothing = def.Clothing.ToList();
            // One in three gets the first hair prop; of the rest, one in two gets the second. The
            // beard is rolled separately at one in two.
            if (rng.Next(3) == 0) ap.Hair = "PROP_TRIBAL_HAIR001"; else if (rng.Next(2) == 0) ap.Hair = "PROP_TRIBALHAIR002";
            if (rng.Next(2) == 0) ap.Beard = "PROP_TRIBAL_BEARD001";
            return g;
        }

        // The fit countrymen who go to the Chieftain's fight with the chosen one.
        public List<GladiatorData> BossTeam(string chosenId)
        {
            // Every fit roster man who isn't training, other than the chosen one.
            return State.Gladiators.Where(g => g.Id != chosenId && IsFit(g) && !IsTraining(g)).ToList();
        }

        // Sizes the Chieftain's health to the number of men he faces.
        public void SetupBossFight(BattleSession s, string chosenId)
        {
            // The chosen man leads, the fit rest join as allies, and the Chieftain's health is set
            // from how many bodies he faces.
            var c = Chapter(s.Campaign);
            s.GladiatorId = chosenId;
            s.Allies = BossTeam(chosenId).Select(g => g.Id).ToList();
            // A sacrifice is asked for only until one has been made in this chapter.
            s.Sacrifice = !c.Sacrificed;
            // With a sacrifice pending, the chosen man is not counted: 3 allies give 3 bodies, or
            // 4 once the chapter has already made its sacrifice.
            int bodies = s.Allies.Count + (s.Sacrifice ? 0 : 1);
            s.Opponent.BaseStats.Health = CampaignData.BossHealth(bodies);
            Save();
        }

        /// <summary>
        /// Campaign bookkeeping for a duel: counts the attempt, drops the cached level, records a
        /// level-10 sacrifice death, and moves Completed forward on a win below level 10 or adds a
        /// defeat otherwise.
        /// </summary>
        private void ApplyCampaignResult(BattleSession s, RewardSummary summary)
        {
            if (string.IsNullOrEmpty(s.Campaign)) return;
            var c = Chapter(s.Campaign);
            c.Attempts++;
            State.Pending.Remove(CampaignKey(s.Campaign, s.CampaignLevel));
            // Level 10 is the Chieftain. Dying there in a sacrifice fight marks the chapter's
            // sacrifice and stores the name in the language Loc.IsRussian selects.
            if (s.CampaignLevel == 10 && s.Sacrifice && summary.Died)
            {
                c.Sacrificed = true; // the sacrifice is remembered for good in this chapter
                var f = State.Fallen.LastOrDefault(x => x.BattleId == s.SessionId);
                c.SacrificedName = f != null ? FullName(f.Gladiator, Loc.IsRussian) : null;
            }
            // Completed only rises, so winning an earlier level again never lowers it.
            if (summary.Result == DuelResult.Win && s.CampaignLevel < 10)
                c.Completed = Math.Max(c.Completed, s.CampaignLevel);
            else if (summary.Result != DuelResult.Win && s.CampaignLevel < 10)
                c.Defeats++;
            Log.Info(string.Format("[Campaign] {0} level {1}: {2}; completed {3}/10{4}", s.Campaign, s.CampaignLevel, summary.Result,
                c.Completed, c.Sacrificed ? ", sacrifice made" : ""));
        }

        // The Chieftain's fight, resolved per man: the fallen are buried, survivors keep their
        // injuries; one reward marker for the whole fight.
        public RewardSummary ResolveBossTeam(BattleSession s, DuelResult result, Dictionary<string, BattleInjuryReport> reports)
        {
            // The key starts with "team:", so it never matches ResolveBattle's or ResolveSquad's
            // markers.
            var summary = new RewardSummary { Result = result };
            string key = "team:" + s.SessionId;
            if (State.ResolvedBattleIds.Contains(key)) { summary.AlreadyRewarded = true; return summary; }
            var c = Chapter(s.Campaign);
            var fought = new List<string>(s.Allies);
            foreach (var id in fought)
            {
                var g = Gladiator(id);
                if (g == null) continue;
                ConsumeThrown(g);
                BattleInjuryReport rep;
                reports.TryGetValue(id, out rep);
                if (rep != null && rep.Fatal)
                {
                    Bury(g, s, string.IsNullOrEmpty(rep.CauseKey) ? "cause.defeat" : rep.CauseKey);
                    summary.Died = true;
                    continue;
                }
                if (rep != null) AddInjuries(g, rep.Injuries);
                // On a win, each survivor gets a win and the full RewardXp with level-ups;
                // otherwise he gets a loss. There is no draw branch.
                if (result == DuelResult.Win)
                {
                    g.Wins++;
                    g.Xp += s.RewardXp;
                    while (g.Xp >= Formulas.XpToNext(Config, g.Level)) { g.Xp -= Formulas.XpToNext(Config, g.Level); g.Level++; summary.LevelsGained++; }
                }
                else g.Losses++;
                InvalidatePending(g.Id);
            }
            if (result == DuelResult.Win)
            {
                // Gold is paid only for a sacrifice fight. The summary's Xp is the per-man amount,
                // not a total.
                summary.Gold = s.Sacrifice ? s.RewardGold : 0;
                summary.Xp = s.RewardXp;
                State.Gold += summary.Gold;
                // The trophy club always goes into the inventory as a new instance, and the school
                // title is added once.
                State.Inventory.Add(new ItemInstance { InstanceId = "it_" + string.Format("{0:D5}", State.NextItemSeq++), DefId = "trophy_chieftainclub" });
                if (!State.Titles.Contains("title.chieftainSlayer")) State.Titles.Add("title.chieftainSlayer");
                c.Completed = 10;
                c.Done = true;
                c.CompletedUtc = DateTime.UtcNow.Ticks;
            }
            else c.Defeats++;
            // The cached boss level is dropped whatever the result.
            State.Pending.Remove(CampaignKey(s.Campaign, 10));
            State.ResolvedBattleIds.Add(key);
            if (IsEndless && Career != null) { UpdateBankruptcy(false); summary.Bankrupt = Career.Bankrupt; }
            Save();
            Log.Info(string.Format("[Campaign] chieftain fight: {0}, team of {1}, gold {2}, trophy {3}, chapter done {4}", result, fought.Count, summary.Gold, result == DuelResult.Win, c.Done));
            return summary;
        }
        #endregion
    }
}
