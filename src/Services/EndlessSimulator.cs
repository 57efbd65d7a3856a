/*
 * Runs bot careers on an in-memory GameSession and checks endless-round generation. Each pass of
 * Run's loop heals, recovers when nobody is fit, tops up the roster, sells maimed fighters, spends
 * on gear and training for the strongest fit gladiator, then fights one battle. The battle's
 * outcome is drawn from a logistic curve of the power ratio, and its injuries come from
 * InjuryModel. Hire, Upgrade, Strip and SellEverything change the session's shared state between
 * battles. CheckGeneration previews rounds in the given order and compares each opponent with the
 * difficulty budget and with the previous round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;

namespace GladiatorManager.Services
{
    /// <summary>
    /// Headless career simulator. Exercises the state machine (healing, hire,
    /// equipment, battle lifecycle) and resolves duels with a power-based
    /// probability — no game runtime needed. The "model" determines how much a
    /// bigger gap in power matters; GameSession supplies the powers themselves.
    /// </summary>
    public class EndlessSimulator
    {
        readonly EconomyConfig _eco;
        readonly EndlessConfig _cfg;
        /// <summary>
        /// Copied to a list once, so Upgrade can enumerate the catalog on every step without
        /// re-running the caller's sequence.
        /// </summary>
        readonly List<ItemDefinition> _items;
        /// <summary>
        /// Incremented by CheckGeneration for each accepted shortfall at the stat ceiling; nothing
        /// here resets it, so it accumulates across calls.
        /// </summary>
        public int Capped;

        public EndlessSimulator(EconomyConfig eco, EndlessConfig cfg, IEnumerable<ItemDefinition> items)
        {
            _eco = eco; _cfg = cfg; _items = items.ToList();
        }

        // ---- bot strategies ----

        public enum Strategy { Frugal, Balanced, StarFighter, WideRoster, None }

        /// <summary>
        /// Tunes the outcome draw in Run: Skill multiplies the player's power before the ratio is
        /// taken, and K scales the log of that ratio.
        /// </summary>
        public class Model
        {
            public string Name;
            public double K = 6;           // sensitivity of win chance to power ratio
            public double Skill = 1.0;     // 1.0 = plays as well as the formulas assume
        }

        /// <summary>
        /// Per-battle counters and maxima are updated inside the loop; HighestRound, Hired, Earned,
        /// Spent and Bankrupt are copied from the career stats after it ends.
        /// </summary>
        public class CareerResult
        {
            public int Battles, HighestRound, Wins, Losses, Deaths;
            public int Hired;
            public long Earned, Spent;
            public bool Bankrupt;
            public int RoundAt30Gold = -1;
            public int MaxGold, BestLevel;
            public float BestPower;
            public string EndReason;
        }

        /// <summary>
        /// Stops after maxBattles battles, on bankruptcy, or when the career is stuck or a battle
        /// cannot begin; EndReason is set only in the last two cases.
        /// </summary>
        public CareerResult Run(Strategy strategy, Model model, int seed, int maxBattles)
        {
            var save = new SaveManager("sim.json") { InMemory = true };
            var game = new GameSession(save, _eco, _items);
            game.EnableEndless(_cfg);
            game.LoadOrCreate();
            // Seed is assigned again after NewGame, so the state the battles use carries this
            // seed.
            game.State.Seed = seed; game.State.RngCounter = 0;
            game.NewGame();
            game.State.Seed = seed;
            // A separate Random drives outcomes and injuries; it is derived from the seed, so one
            // seed always yields the same sequence of draws.
            var rng = new Random(seed * 7 + 1);
            var result = new CareerResult();
            // keep is the gold reserve that healing, hiring, gear and training must leave
            // untouched: zero for StarFighter, CommonPriceMin for every other bot.
            int keep = strategy == Strategy.StarFighter ? 0 : _eco.CommonPriceMin;
            // Count of non-maimed gladiators the bot tops up to each pass: WideRoster 3, Balanced
            // 2, the rest 1.
            int desiredRoster = strategy == Strategy.WideRoster ? 3 : strategy == Strategy.Balanced ? 2 : 1;
            // None never invests (no gear, training or paid heal); it hires only when none can fight.
            bool invests = strategy != Strategy.None;

            // Passes that rest, hire or sleep fight no battle, so the safety bound of four passes
            // per battle keeps such passes from looping forever.
            for (int safety = 0; safety < maxBattles * 4 && result.Battles < maxBattles; safety++)
            {
                // Checked first on every pass, so a bankruptcy declared further down is recorded
                // here on the next pass.
                if (game.Career.Bankrupt) { result.Bankrupt = true; break; }

                // ---- healing ----
                foreach (var g in game.State.Gladiators.Where(x => !game.IsFit(x)).OrderByDescending(game.PowerOf).ToList())
                {
                    // Gladiators are healed strongest first, so when gold runs short the best
                    // fighter gets treated.
                    var quote = game.QuoteHeal(g.Id);
                    // Free heals are always taken. Other heals must leave gold at or above the
                    // reserve: keep + 100 for non-limb injuries, keep alone for limb injuries;
                    // Frugal never pays for limbs, and None never pays. With keep 50, gold 300 and
                    // a 120 quote without limbs, 180 ≥ 150, so it heals.
                    bool wantsToHeal = quote.CanHeal
                        && (quote.Total == 0
                            || (invests && quote.Limbs == 0 && game.State.Gold - quote.Total >= keep + 100)
                            || (invests && quote.Limbs > 0 && game.State.Gold - quote.Total >= keep && strategy != Strategy.Frugal));
                    if (wantsToHeal) game.Heal(g.Id, out _);
                }

                // ---- nothing fit to fight? ----
                if (game.State.Gladiators.Where(game.IsFit).ToList().Count == 0)
                {
                    // If anyone is merely injured rather than maimed, the bot rests a day to let
                    // them recover instead of hiring.
                    if (game.State.Gladiators.Any(g => !game.IsFit(g) && !game.IsMaimed(g))) { game.RestDay(); continue; }
                    // Hires with no reserve; if that fails, it sells the maimed and all unequipped
                    // items and tries once more.
                    if (Hire(game, strategy, 0)) continue;
                    SellEverything(game);
                    if (Hire(game, strategy, 0)) continue;
                    // still none fit: wait for the market, or let the career declare bankruptcy
                    var status = game.UpdateBankruptcy(true);
                    // Sleeps to the next day when bankruptcy is waiting on the market or no offer
                    // is affordable, hoping new offers appear.
                    if (!game.Career.Bankrupt && (status.ReasonKey == "bk.waitMarket" || game.State.Market.Count == 0
                        || game.State.Market.All(o => o.Price > game.State.Gold)))
                    { game.Sleep(game.State.Day); continue; }
                    // Returning to the top lets the bankruptcy check there record the result and
                    // leave the loop.
                    if (game.Career.Bankrupt) continue;
                    result.EndReason = "stuck:" + status.ReasonKey + " gold " + game.State.Gold + " glads " + game.State.Gladiators.Count;
                    break;
                }

                // ---- roster upkeep / hiring ----
                if (game.State.Gladiators.Count(g => !game.IsMaimed(g)) < desiredRoster)
                    Hire(game, strategy, keep + 60);

                // ---- sell the maimed, then gear up the best fighter ----
                foreach (var maimed in game.State.Gladiators.Where(game.IsMaimed).ToList())
                {
                    Strip(game, maimed);
                    game.SellGladiator(maimed.Id);   // a maimed gladiator rides as dead weight and blocks new hires
                }
                // g0 is the strongest fit gladiator and the only one that receives gear, training
                // and this pass's battle.
                var g0 = game.State.Gladiators.Where(game.IsFit).OrderByDescending(game.PowerOf).First();
                // Frugal buys at most one item, and only for a fighter with no gear. Other bots
                // make up to six upgrades, except None.
                if (invests && (strategy != Strategy.Frugal || g0.Equipment.Count == 0))
                    Upgrade(game, g0, strategy == Strategy.Frugal ? 1 : 6, keep);

                // ---- training (every bot but Frugal and None) ----
                int trainCeiling = strategy == Strategy.StarFighter ? _eco.CommonPriceMin : _eco.CommonPriceMax;
                // Trains up to ten times while gold minus the next cost stays at or above the
                // ceiling. With ceiling 200, gold 500 and cost 120, 380 ≥ 200, so it trains. It
                // stops at the first failed Train.
                for (int t = 0; t < 10 && invests && strategy != Strategy.Frugal
                                       && game.State.Gold - game.TrainingCost(g0) >= trainCeiling; t++)
                    if (!game.Train(g0.Id).Ok) break;

                // ---- battle ----
                var provisional = game.PrepareEndless();
                // The prepared session's fighter is replaced by g0 before the battle begins.
                provisional.GladiatorId = g0.Id;
                var begin = game.BeginBattle(provisional);
                if (!begin.Ok) { result.EndReason = "begin:" + begin.Error; break; }

                float playerPower = game.PowerOf(g0);
                float oppPower = game.OpponentPower(provisional);
                // logit = K·ln(player·Skill / opponent); both clamps keep the log and the division
                // finite. With K 6 and a ratio of 1.2, logit ≈ 1.09 and pWin ≈ 0.75; equal power
                // gives 0.5.
                double logit = model.K * Math.Log(Math.Max(1e-6, playerPower * model.Skill
                                                  / Math.Max(1e-6, oppPower)));
                double pWin = 1.0 / (1.0 + Math.Exp(-logit));
                var outcome = rng.NextDouble() < pWin ? DuelResult.Win : DuelResult.Loss;
                // The outcome is decided here, not simulated, and passed to ResolveBattle along
                // with a random injury report.
                var fight = game.ResolveBattle(provisional.SessionId, outcome, InjuryModel(rng, outcome));

                result.Battles++;
                if (outcome == DuelResult.Win) result.Wins++; else result.Losses++;
                if (fight.Died) result.Deaths++;
                result.MaxGold = Math.Max(result.MaxGold, game.State.Gold);
                // Records g0's power as measured before this battle.
                result.BestPower = Math.Max(result.BestPower, playerPower);
                // DefaultIfEmpty keeps Max from throwing when a death has emptied the roster.
                result.BestLevel = Math.Max(result.BestLevel, game.State.Gladiators.Select(g => g.Level).DefaultIfEmpty(0).Max());
            }

            var stats = game.Career.Stats;
            result.HighestRound = stats.HighestRound;
            result.Hired = stats.GladiatorsHired;
            result.Earned = stats.GoldEarned;
            result.Spent = stats.GoldSpent;
            result.Bankrupt = game.Career.Bankrupt;
            return result;
        }

        /// <summary>
        /// On a win there is a 30% chance of a 1–2 day forearm cut. On a loss, the roll picks one
        /// band: below 0.06 death by bleeding, 0.06–0.12 a permanently severed hand, 0.12–0.35 a
        /// thigh fracture of 4–7 days, 0.35–0.70 a chest wound of 2–3 days, and no injury above
        /// that.
        /// </summary>
        static BattleInjuryReport InjuryModel(Random rng, DuelResult result)
        {
            var r = new BattleInjuryReport();
            double roll = rng.NextDouble();
            if (result == DuelResult.Win)
            {
                if (roll < 0.30) r.Injuries.Add(new InjuryRecord { Region = BodyRegion.ForearmL, State = InjuryState.Cut, DaysLeft = 1 + rng.Next(2) });
            }
            else
            {
                if (roll < 0.06) { r.Fatal = true; r.CauseKey = "cause.bleed"; }
                else if (roll < 0.12) r.Injuries.Add(new InjuryRecord { Region = BodyRegion.HandR, State = InjuryState.Severed, Permanent = true });
                else if (roll < 0.35) r.Injuries.Add(new InjuryRecord { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 4 + rng.Next(4) });
                else if (roll < 0.70) r.Injuries.Add(new InjuryRecord { Region = BodyRegion.Chest, State = InjuryState.DeepWound, DaysLeft = 2 + rng.Next(2) });
            }
            return r;
        }

        /// <summary>
        /// Returns false at the roster cap or when no offer fits under gold minus the reserve.
        /// Frugal and None pick the cheapest offer, StarFighter the strongest, the rest the best
        /// power per gold.
        /// </summary>
        bool Hire(GameSession game, Strategy strategy, int keep)
        {
            var s = game.State;
            if (s.Gladiators.Count >= s.MaxRoster) return false;
            // Only offers that leave at least keep gold after purchase are candidates.
            var market = s.Market.Where(o => o.Price + keep <= s.Gold).ToList();
            if (market.Count == 0) return false;
            MarketOffer pick;
            // Power per gold favours value: power 80 for 40 gold (2.0) beats power 120 for 80 gold
            // (1.5).
            if (strategy == Strategy.Frugal || strategy == Strategy.None) pick = market.OrderBy(o => o.Price).First();
            else if (strategy == Strategy.StarFighter) pick = market.OrderByDescending(o => game.PowerOf(o.Gladiator)).First();
            else pick = market.OrderByDescending(o => game.PowerOf(o.Gladiator) / o.Price).First();
            // A refused purchase returns false, just like having no candidate.
            return game.BuyGladiator(pick.Gladiator.Id).Ok;
        }

        /// <summary>
        /// Greedy upgrades, up to n steps. Each step scores every affordable item for sale that
        /// costs more than the item worn in its slot. The score is power gain per gold with the
        /// item swapped into the current loadout, and the top score is bought. Power 100 rising to
        /// 112 with a 60-gold item scores 0.2.
        /// </summary>
        void Upgrade(GameSession game, GladiatorData g, int n, int keep)
        {
            for (int step = 0; step < n; step++)
            {
                float current = game.PowerOf(g);
                ItemDefinition best = null; double bestValue = 0;
                foreach (var def in EquipmentUnlockManager.ForSale(game, _items).Where(d => d.Price + keep <= game.State.Gold))
                {
                    g.Equipment.TryGetValue(def.Slot, out var worn);
                    var wornDef = game.Def(game.Item(worn));
                    // Price stands in for quality here: only items dearer than the one worn, or
                    // items for an empty slot, are weighed.
                    if (wornDef == null || wornDef.Price < def.Price)
                    {
                        var loadout = game.EquippedDefs(g).Where(x => x.Slot != def.Slot).Concat(new[] { def });
                        // The main-hand item is passed separately so the weapon in the candidate
                        // loadout is the one scored.
                        double value = (Formulas.Power(game.Config, Formulas.Effective(game.Config, g, loadout),
                            loadout.FirstOrDefault(x => x.Slot == EquipmentSlot.MainHand), true) - current) / def.Price;
                        if (value > bestValue) { bestValue = value; best = def; }
                    }
                }
                // bestValue starts at zero, so a step that finds no positive power gain ends the
                // upgrading.
                if (best == null) break;
                var bought = game.BuyItem(best.Id);
                if (!bought.Ok) break;
                // The replaced item's id is read before Equip changes the slot, so it can be sold
                // afterwards.
                string old = g.Equipment.TryGetValue(best.Slot, out var w) ? w : null;
                // Relies on the item just bought being the last inventory entry.
                game.Equip(g.Id, game.State.Inventory.Last().InstanceId);
                if (old != null) game.SellItem(old);
            }
        }

        static void Strip(GameSession game, GladiatorData g)
        {
            foreach (var slot in g.Equipment.Keys.ToList()) game.Unequip(g.Id, slot);
        }

        /// <summary>
        /// Turns every sellable asset into gold: maimed gladiators with their gear removed, then
        /// every unequipped item.
        /// </summary>
        static void SellEverything(GameSession game)
        {
            foreach (var m in game.State.Gladiators.Where(game.IsMaimed).ToList()) { Strip(game, m); game.SellGladiator(m.Id); }
            foreach (var inst in game.State.Inventory.Where(i => i.EquippedBy == null).ToList()) game.SellItem(inst.InstanceId);
        }

        // ---- structural checks (no strategy involved) ----

        public List<string> CheckGeneration(IEnumerable<int> rounds, List<string> report)
        {
            var issues = new List<string>();
            var save = new SaveManager("gen.json") { InMemory = true };
            var game = new GameSession(save, _eco, _items);
            game.EnableEndless(_cfg); game.LoadOrCreate();
            // prevN 0 marks "no previous round", so the monotonic checks skip the first entry.
            double prevBudget = 0, prevReward = 0; int prevN = 0;
            foreach (int n in rounds)
            {
                double budget = EndlessDifficultyManager.CombatPower(_cfg, n);
                // Budget and reward are compared only when the round number rises over the
                // previous one.
                if (n > prevN && prevN > 0 && budget <= prevBudget) issues.Add($"round {n}: CombatPower not increasing ({budget} ≤ {prevBudget})");
                double reward = EndlessEconomyBalancer.BaseReward(_cfg, n);
                if (prevN > 0 && n > prevN && reward < prevReward) issues.Add($"round {n}: reward decreasing");
                // The preview seed depends only on the round number, so repeated checks generate
                // the same opponent.
                var session = game.PreviewEndless(n, 1000 + n);
                var stats = game.OpponentStats(session);
                float generated = game.EnemyPower(session);
                if (!Finite(stats.Health) || !Finite(stats.Damage) || !Finite(stats.AttackSpeed) || !Finite(stats.MoveSpeed)
                    || !Finite(stats.Defense) || !Finite(generated) || session.RewardGold <= 0 || session.RewardXp <= 0)
                    issues.Add($"round {n}: non-finite or invalid values");
                // Attack speed may exceed MaxAttackSpeed by up to 40% before it is reported.
                if (stats.Health <= 0 || stats.Damage <= 0 || stats.AttackSpeed <= 0
                    || stats.AttackSpeed > _cfg.MaxAttackSpeed * 1.4f)
                    issues.Add($"round {n}: stat out of range (hp {stats.Health}, dmg {stats.Damage}, atk {stats.AttackSpeed})");
                // A shortfall is accepted and counted when health or damage sits within 2% of
                // StatCeiling. Otherwise, a gap over 3% is reported: budget 1000 against generated
                // 1040 is 4%. A team is held to the budget plus 10% per extra member, as generated.
                if (generated < budget && (stats.Health >= _cfg.StatCeiling * 0.98f || stats.Damage >= _cfg.StatCeiling * 0.98f)) Capped++;
                else if (Math.Abs(generated / (budget * (1 + 0.10 * session.TeamOpponents.Count)) - 1) > 0.03)
                    issues.Add($"round {n}: generated power {generated:F0} vs budget {budget:F0}");
                // A round's champion flag must match the schedule, and a champion must also carry
                // a non-empty EpithetRu title.
                if (EndlessDifficultyManager.IsChampion(_cfg, n) != session.Champion
                    || (session.Champion && string.IsNullOrEmpty(session.Opponent.EpithetRu)))
                    issues.Add($"round {n}: champion flag/title wrong");
                // The report line is optional; pass null to collect issues only.
                if (report != null)
                    report.Add($"r{n,-6} power {generated,9:F0} (budget {budget,9:F0}) hp {stats.Health,9:F0} dmg ×{stats.Damage,7:F2} atk ×{stats.AttackSpeed:F2} def {stats.Defense,5:F0} lvl {session.Opponent.Level,5} {session.Opponent.Personality}{(session.Champion ? " ★" + GameSession.FullName(session.Opponent, false) : "")} gear [{string.Join(",", session.OpponentItems)}] purse {session.RewardGold} xp {session.RewardXp}");
                prevBudget = budget; prevReward = reward; prevN = n;
            }
            return issues;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
