/*
 * Builds the opposing side for an endless-mode round and tunes each fighter so its combat power
 * lands near a target that depends on the round. Generate is the entry point. On champion rounds
 * it takes a fixed kit from the Styles table, and on other rounds it buys random gear from the
 * catalog with a gold budget. Each fighter then goes through LimitLevel and then FitToBudget, in
 * that order. LimitLevel lowers the level, and FitToBudget rescales base health, damage and attack
 * speed. The fighters, their item ids, rewards and a death roll are written into the
 * BattleSession; a team splits the power target among its members and raises the rewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    public class EndlessOpponentGenerator
    {
        private readonly EconomyConfig _eco;
        private readonly EndlessConfig _cfg;
        private readonly GladiatorGenerator _generator;
        private readonly Dictionary<string, ItemDefinition> _catalog;

        /// <summary>
        /// Champion template. Kit holds catalog item ids. Extras are clothing content ids added
        /// straight to the appearance. Size and MoveSpeed replace the generated body size and base
        /// move speed.
        /// </summary>
        private class Style
        {
            public string Key; public Personality Personality;
            public string[] Kit, Extras;
            public float Size, MoveSpeed;
            public string EpithetRu, EpithetEn;
        }
        /// <summary>
        /// The array order sets which style each champion gets: champion number modulo the array
        /// length, so the styles repeat after the last one.
        /// </summary>
        private static readonly Style[] Styles =
        {
            new Style { Key = "swordmaster", Personality = Personality.Disciplined,
                Kit = new[] { "knightsword", "gladiatorhelmet", "manica" },
                Extras = new string[0], Size = 1.03f, MoveSpeed = 1.05f,
                EpithetRu = "Клинок", EpithetEn = "the Blade" },
            new Style { Key = "ironclad", Personality = Personality.Cautious,
                Kit = new[] { "clericmace", "centurionshield", "chest2", "ancienthelmet2", "wristguard", "ocrea" },
                Extras = new[] { "PROP_ANCIENT_SHOULDERPAD001" }, Size = 1.12f, MoveSpeed = 0.95f,
                EpithetRu = "Железный", EpithetEn = "the Iron" },
            new Style { Key = "dual", Personality = Personality.Aggressive,
                Kit = new[] { "gladius", "champ_offgladius", "manica", "gladiatorpants" },
                Extras = new string[0], Size = 0.97f, MoveSpeed = 1.15f,
                EpithetRu = "Вихрь", EpithetEn = "the Whirlwind" },
            new Style { Key = "golden", Personality = Personality.Disciplined,
                Kit = new[] { "champ_kingsword", "hopliteshield", "champ_helmet5", "chest3" },
                Extras = new[] { "PROP_ANCIENT_CAPE001" }, Size = 1.06f, MoveSpeed = 1.0f,
                EpithetRu = "Золотой", EpithetEn = "the Golden" },
            new Style { Key = "spear", Personality = Personality.Disciplined,
                Kit = new[] { "champ_greekspear", "hopliteshield", "champ_helmet3", "chest2", "ocrea" },
                Extras = new string[0], Size = 1.05f, MoveSpeed = 1.05f,
                EpithetRu = "Копьё Арены", EpithetEn = "the Arena's Spear" },
            new Style { Key = "legend", Personality = Personality.Berserk,
                Kit = new[] { "barbariansword", "chest3", "champ_helmet5", "wristguard", "ocrea" },
                Extras = new[] { "PROP_ANCIENT_CAPE001", "PROP_ANCIENT_MINOTAUR_SHOULDERPAD" },
                Size = 1.15f, MoveSpeed = 1.0f, EpithetRu = "Легендарный", EpithetEn = "the Legend" }
        };

        /// <summary>
        /// Returns a new list on every call, with every item marked ChampionOnly, so GearFor never
        /// buys them. KitFor finds them only when they are in the catalog passed to the
        /// constructor.
        /// </summary>
        public static List<ItemDefinition> ChampionItems()
        {
            return new List<ItemDefinition>
            {
                new ItemDefinition { Id = "champ_kingsword", NameRu = "Королевский меч", NameEn = "King's sword",
                    Category = ItemCategory.LongSword, Slot = EquipmentSlot.MainHand, Price = 400,
                    Content = "WEAPON_MEDIEVAL_KINGSWORD", Damage = 1.35f, AttackSpeed = 0.95f,
                    ChampionOnly = true },
                new ItemDefinition { Id = "champ_greekspear", NameRu = "Копьё элиты", NameEn = "Elite spear",
                    Category = ItemCategory.Spear, Slot = EquipmentSlot.MainHand, Price = 300,
                    Content = "WEAPON_ANCIENT_SPEAR_GREEK", Damage = 1.2f, AttackSpeed = 1.05f,
                    ChampionOnly = true },
                new ItemDefinition { Id = "champ_offgladius", NameRu = "Второй гладиус", NameEn = "Off-hand gladius",
                    Category = ItemCategory.ShortSword, Slot = EquipmentSlot.OffHand, Price = 100,
                    Content = "WEAPON_ANCIENT_GLADIUS", Damage = 1f, AttackSpeed = 1.05f, ChampionOnly = true },
                new ItemDefinition { Id = "champ_helmet3", NameRu = "Гребенчатый шлем", NameEn = "Crested helmet",
                    Category = ItemCategory.Helmet, Slot = EquipmentSlot.Head, Price = 200,
                    Content = "PROP_ANCIENT_HELMET003", Defense = 14f, MoveSpeed = 0.99f, ChampionOnly = true },
                new ItemDefinition { Id = "champ_helmet5", NameRu = "Шлем чемпиона", NameEn = "Champion's helmet",
                    Category = ItemCategory.Helmet, Slot = EquipmentSlot.Head, Price = 260,
                    Content = "PROP_ANCIENT_HELMET005", Defense = 16f, MoveSpeed = 0.99f, ChampionOnly = true }
            };
        }

        /// <summary>
        /// Parallel to LaterTitlesEn: Generate indexes both arrays with one k drawn from this
        /// array's length, so both must keep the same length and order.
        /// </summary>
        private static readonly string[] LaterTitlesRu = {
            "Неукротимый","Бессмертный","Кровавый","Непобедимый","Палач","Гроза Арены","Последний","Проклятый","Несокрушимый","Тиран"
        };
        private static readonly string[] LaterTitlesEn = {
            "the Untamed","the Undying","the Bloody","the Unbeaten","the Executioner","the Arena's Terror","the Last","the Cursed","the Unbreakable","the Tyrant"
        };

        /// <summary>
        /// The catalog serves two uses: resolving champion kit ids and acting as the shop for
        /// ordinary gear.
        /// </summary>
        public EndlessOpponentGenerator(EconomyConfig eco, EndlessConfig cfg, Dictionary<string, ItemDefinition> catalog)
        {
            _eco = eco; _cfg = cfg; _catalog = catalog;
            _generator = new GladiatorGenerator(eco);
        }

        public static string StyleKey(int round, EndlessConfig cfg)
        {
            // Champion number from the round, with Max guarding against a zero interval: with
            // ChampionEvery 5, round 10 gives 10/5-1 = 1.
            int champNo = round / Math.Max(1, cfg.ChampionEvery) - 1;
            // The double modulo keeps the index non-negative. Round 3 with ChampionEvery 5 gives
            // champNo -1, and ((-1 % 6)+6)%6 = 5.
            return Styles[((champNo % Styles.Length) + Styles.Length) % Styles.Length].Key;
        }

        public void Generate(Random rng, BattleSession session, int round, ICollection<int> usedNames)
        {
            // Rounds below 1 are treated as round 1 for every later lookup and are stored that way
            // in the session.
            round = Math.Max(1, round);
            bool champ = EndlessDifficultyManager.IsChampion(_cfg, round);
            double power = EndlessDifficultyManager.CombatPower(_cfg, round);

            Style style = null;
            if (champ)
            {
                int champNo = round / Math.Max(1, _cfg.ChampionEvery) - 1;
                // Same numbering as StyleKey: with ChampionEvery 5, round 35 gives champNo 6, and
                // 6 % 6 = 0 picks the first style again.
                style = Styles[champNo % Styles.Length];
            }

            // Champions are always Veteran. Other foes are Common before round 8.
            Tier tier = (!champ && round < 8) ? Tier.Common : Tier.Veteran;
            // The prefixed session id becomes the fighter id. usedNames is handed to the generator
            // together with the tier chosen above.
            GladiatorData o = _generator.Create(rng, "opp_" + session.SessionId, tier, usedNames);
            o.Level = EndlessDifficultyManager.OpponentLevel(_cfg, round);
            o.Personality = style != null ? style.Personality : PersonalityFor(rng, round);
            o.HireCost = 0;

            // Champion kits are taken whole, with no gold limit. Ordinary foes buy gear with the
            // round's gold.
            var gear = style != null ? KitFor(style) : GearFor(rng, round);
            if (style != null)
            {
                int idx = round / Math.Max(1, _cfg.ChampionEvery) - 1;
                // Only the first cycle of champions keeps its style's own epithet; later cycles
                // draw a random title. With ChampionEvery 5 and six styles, round 30 (idx 5) gets
                // the style epithet, and round 35 (idx 6) gets a random title.
                if (idx / Styles.Length == 0)
                {
                    o.EpithetRu = style.EpithetRu;
                    o.EpithetEn = style.EpithetEn;
                }
                else
                {
                    int k = rng.Next(LaterTitlesRu.Length);
                    o.EpithetRu = LaterTitlesRu[k];
                    o.EpithetEn = LaterTitlesEn[k];
                }
                o.Appearance.Size = style.Size;
                // FitToBudget later clamps this speed to the range 0.7 to MaxMoveSpeed.
                o.BaseStats.MoveSpeed = style.MoveSpeed;
                foreach (string e in style.Extras) o.Appearance.Clothing.Add(e);
                // Hair is set only when it is missing. 1 + Next(Length-1) draws from entries 1 to
                // Length-1, so entry 0 is never chosen.
                if (o.Appearance.Hair == null)
                    o.Appearance.Hair = DefaultCatalog.Hair[1 + rng.Next(DefaultCatalog.Hair.Length - 1)];
            }

            // The order matters: the level is capped and cut first, and the base stats are then
            // fitted at that final level.
            LimitLevel(o, gear, power);
            FitToBudget(o, gear, power);

            session.Round = round;
            session.Champion = champ;
            session.ChampionStyle = style != null ? ("champ.style." + style.Key) : null;
            // Rounds 1–5 are Easy, 6–15 Medium, 16 and up Hard.
            session.Difficulty = round <= 5 ? Difficulty.Easy : (round <= 15 ? Difficulty.Medium : Difficulty.Hard);
            session.Opponent = o;
            // The session stores item ids, not definitions.
            session.OpponentItems = gear.Select(d => d.Id).ToList();
            session.CombatPower = Formulas.Power(_eco, Formulas.Effective(_eco, o, gear),
                gear.FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand), true);
            session.RewardGold = EndlessEconomyBalancer.RewardGold(_cfg, round, champ, rng);
            session.RewardXp = EndlessEconomyBalancer.RewardXp(_cfg, round, champ);
            // Drawn once here, uniform in [0,1), and fixed for the whole session.
            session.DeathRoll = rng.NextDouble();

            // Командный бой: противник может выйти отрядом; награда растёт с силой отряда
            // и с числом бойцов.
            session.EnemyTeamPower = session.CombatPower;
            // Defaults for a lone foe: team power equals the foe's own power, and the base reward
            // equals the reward. The team branch below overwrites both.
            session.BaseRewardGold = session.RewardGold;
            // The session object may carry members from an earlier generation, so the list is
            // emptied before any new ones are added.
            session.TeamOpponents.Clear();
            // Champions always fight alone.
            int size = champ ? 1 : TeamSize(rng, round);
            if (size > 1)
            {
                // Each extra member raises the team target by 10% of the solo target: with size 3,
                // the target is power × 1.2.
                double target = power * (1.0 + 0.10 * (size - 1));
                // Each member's weight lies in [0.8, 1.2), and the leader gets +0.25. With weights
                // 1.3, 1.0 and 0.9 (sum 3.2), the leader receives about 40.6% of the target.
                var mult = Enumerable.Range(0, size).Select(i => 0.8 + rng.NextDouble() * 0.4 + (i == 0 ? 0.25 : 0.0)).ToList();
                double ms = mult.Sum();
                var members = new List<KeyValuePair<GladiatorData, List<ItemDefinition>>>();
                // The local set starts from usedNames plus the name of the solo foe built above,
                // and grows with each member, so no two members share a name.
                var used = new HashSet<int>(usedNames ?? new List<int>()) { o.NameIndex };
                for (int i = 0; i < size; i++)
                {
                    // Member ids become "opp_" + sessionId + "_" + index.
                    var m = Member(rng, session.SessionId + "_" + i, round, target * mult[i] / ms, used);
                    used.Add(m.Key.NameIndex);
                    members.Add(m);
                }
                // The leader replaces the solo foe as the main opponent; that solo foe is
                // discarded.
                session.Opponent = members[0].Key;
                session.OpponentItems = members[0].Value.Select(d => d.Id).ToList();
                float total = 0f;
                for (int i = 0; i < size; i++)
                {
                    float pw = Formulas.Power(_eco, Formulas.Effective(_eco, members[i].Key, members[i].Value),
                        members[i].Value.FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand), true);
                    total += pw;
                    // CombatPower holds only the leader's power; the other members go into
                    // TeamOpponents with their own power.
                    if (i == 0) session.CombatPower = pw;
                    else session.TeamOpponents.Add(new TeamOpponent
                    { Opponent = members[i].Key, Items = members[i].Value.Select(d => d.Id).ToList(), Power = pw });
                }
                session.EnemyTeamPower = total;
                // Gold scales by team power over the solo target, never below ×1, and is rounded
                // to a multiple of 5. Example: reward 100, power 1000, total 1180 gives 118, then
                // /5 = 23.6, rounds to 24, for 120.
                session.RewardGold = (int)(Math.Round(session.RewardGold * Math.Max(1.0, total / Math.Max(1.0, power)) / 5.0) * 5);
                session.BaseRewardGold = session.RewardGold;
                // XP gains 15% per extra member: size 3 gives ×1.3.
                session.RewardXp = (int)Math.Round(session.RewardXp * (1.0 + 0.15 * (size - 1)));
            }
        }

        // Size of the opponent's side. From round 3 on a team becomes more likely with each round
        // (capped at 55%); the largest teams appear only in later rounds.
        public static int TeamSize(Random rng, int round)
        {
            if (round < 3) return 1;
            // The team chance grows 2.5 points per round: round 3 gives 0.155 and round 10 gives
            // 0.33. From round 19 on it is capped at 0.55.
            double p = Math.Min(0.55, 0.08 + 0.025 * round);
            if (rng.NextDouble() >= p) return 1;
            // u is drawn before the round check, so every team roll uses two random numbers
            // whatever the round.
            double u = rng.NextDouble();
            if (round < 8) return 2;
            if (round < 15) return u < 0.60 ? 2 : 3;
            // From round 15 on: 40% pairs, 35% teams of three, 25% teams of four.
            return u < 0.40 ? 2 : (u < 0.75 ? 3 : 4);
        }

        // One opponent soldier at a given share of the power target (tier and gear by round, then sliced to budget).
        private KeyValuePair<GladiatorData, List<ItemDefinition>> Member(Random rng, string id, int round,
            double target, ICollection<int> usedNames)
        {
            // Same tier rule as a non-champion solo foe. Members never get a style, epithet or
            // fixed kit.
            Tier tier = round < 8 ? Tier.Common : Tier.Veteran;
            var o = _generator.Create(rng, "opp_" + id, tier, usedNames);
            o.Level = EndlessDifficultyManager.OpponentLevel(_cfg, round);
            o.Personality = PersonalityFor(rng, round);
            o.HireCost = 0;
            var gear = GearFor(rng, round);
            // The target here is this member's share of the team target, not the full solo target.
            LimitLevel(o, gear, target);
            FitToBudget(o, gear, target);
            return new KeyValuePair<GladiatorData, List<ItemDefinition>>(o, gear);
        }

        private static Personality PersonalityFor(Random rng, int round)
        {
            // The late pool lists Aggressive and Berserk twice, so each has a 2/6 chance, against
            // 1/6 each for Disciplined and Cautious. Rounds up to 3 never produce Aggressive or
            // Berserk.
            Personality[] p = round <= 3
                ? new[] { Personality.Coward, Personality.Cautious, Personality.Disciplined }
                : (round <= 10
                    ? new[] { Personality.Cautious, Personality.Disciplined, Personality.Aggressive,
                              Personality.Coward, Personality.Berserk }
                    : new[] { Personality.Aggressive, Personality.Berserk, Personality.Disciplined,
                              Personality.Cautious, Personality.Aggressive, Personality.Berserk });
            return p[rng.Next(p.Length)];
        }

        private List<ItemDefinition> KitFor(Style style)
        {
            // Ids missing from the catalog are dropped, so a kit may end up without a main-hand
            // weapon. Kit order is kept.
            return style.Kit.Select(id => { ItemDefinition d; return _catalog.TryGetValue(id, out d) ? d : null; })
                .Where(d => d != null).ToList();
        }

        private List<ItemDefinition> GearFor(Random rng, int round)
        {
            double gold = EndlessDifficultyManager.GearGold(_cfg, round);
            var all = _catalog.Values.Where(d => !d.ChampionOnly && !d.Crafted).ToList();
            var gear = new List<ItemDefinition>();

            var weapons = all.Where(d => d.Slot == EquipmentSlot.MainHand).OrderBy(d => d.Price).ToList();
            if (weapons.Count > 0)
            {
                // The weapon may use up to 45% of the gold, but never less than the cheapest
                // weapon's price, so at least one weapon is always affordable. With gold 200 and a
                // cheapest price of 50, the cap is 90.
                double weaponGold = Math.Max(weapons[0].Price, gold * 0.45);
                var affordableWeapons = weapons.Where(d => d.Price <= weaponGold).ToList();
                // Keeps the three most expensive affordable weapons, or fewer if fewer exist, and
                // picks one of them at random.
                var topWeapons = affordableWeapons.Skip(Math.Max(0, affordableWeapons.Count - 3)).ToList();
                var w = topWeapons[rng.Next(topWeapons.Count)];
                gear.Add(w);
                // When only the forced cheapest weapon fits, gold can drop below zero, and every
                // later slot is skipped.
                gold -= w.Price;
            }
            // Остальные слоты — в случайном порядке, из двух самых дорогих доступных вещей.
            foreach (var slot in new[] { EquipmentSlot.OffHand, EquipmentSlot.Head,
                                          EquipmentSlot.Torso, EquipmentSlot.Arms, EquipmentSlot.Legs }
                         .OrderBy(a => rng.Next()))
            {
                // Each slot is filtered against the gold left, so the random slot order decides
                // which slots still get filled once the budget runs low.
                var pool = all.Where(d => d.Slot == slot && d.Price <= gold).OrderBy(d => d.Price).ToList();
                if (pool.Count == 0) continue;
                // Picks the most expensive or second most expensive item. With one item, Next(1)
                // returns 0 and that item is taken.
                var pick = pool[Math.Max(0, pool.Count - 1 - rng.Next(Math.Min(2, pool.Count)))];
                gear.Add(pick);
                gold -= pick.Price;
            }
            return gear;
        }

        // First pass: lower the level until power drops to 80% of the target.
        private void LimitLevel(GladiatorData g, List<ItemDefinition> gear, double target)
        {
            var w = gear.FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand);
            // Уровень ограничен так, чтобы прирост скорости атаки не вывел её за потолок.
            if (_eco.LevelAttackSpeed > 0)
            {
                // Caps the level by how far attack speed may climb above 0.5. Example:
                // MaxAttackSpeed 2.0 and LevelAttackSpeed 0.25 give 1 + floor(1.5/0.25) = 7.
                int cap = 1 + (int)Math.Floor(Math.Max(0f, _cfg.MaxAttackSpeed - 0.5f) / _eco.LevelAttackSpeed);
                g.Level = Math.Max(1, Math.Min(g.Level, cap));
            }
            // Each step multiplies the level by 0.85 and truncates, so 20 becomes 17, then 14,
            // then 11. The loop stops at level 1, at 80% of the target, or after 60 steps, leaving
            // headroom that FitToBudget fills by raising stats.
            for (int i = 0; i < 60 && g.Level > 1; i++)
            {
                float pw = Formulas.Power(_eco, Formulas.Effective(_eco, g, gear), w, true);
                if (pw <= target * 0.8) break;
                g.Level = Math.Max(1, (int)(g.Level * 0.85));
            }
        }

        // Подгонка базовых статов под цель: здоровье растёт по квадрату отношения силы,
        // остаток делят урон и темп атаки (темп не выше потолка).
        private void FitToBudget(GladiatorData g, List<ItemDefinition> gear, double target)
        {
            var w = gear.FirstOrDefault(d => d.Slot == EquipmentSlot.MainHand);
            var b = g.BaseStats;
            // The configured ceiling is never taken below 1000.
            float ceil = Math.Max(1000f, _cfg.StatCeiling);
            // At most eight passes. The loop stops early once power is within 0.4% of the target.
            for (int iter = 0; iter < 8; iter++)
            {
                var eff = Formulas.Effective(_eco, g, gear);
                double pw = Formulas.Power(_eco, eff, w, true);
                // When power is zero, negative or NaN, health and damage are reset and the next
                // pass measures again.
                if (pw <= 0 || double.IsNaN(pw)) { b.Health = 200f; b.Damage = 1f; continue; }
                double ratio = target / pw;
                if (Math.Abs(ratio - 1.0) < 0.004) break;
                double goal = ratio * ratio;
                // For the first five passes, health takes goal^0.6 and offense takes goal^0.4, and
                // together they make up the whole goal. Ratio 1.2 gives goal 1.44, hpStep about
                // 1.244 and offStep about 1.157. After that, health alone takes the full goal.
                double hpStep = Math.Pow(goal, iter < 5 ? 0.6 : 1.0);
                double offStep = iter < 5 ? Math.Pow(goal, 0.4) : 1.0;

                float levelHp = _eco.LevelHealth * Math.Max(0, g.Level - 1);
                double goalHp = Math.Max(60.0, Math.Min((double)ceil, eff.Health * hpStep));
                // Base health is the goal effective health minus the bonuses outside base and
                // level health (eff.Health − base − levelHp), minus level health, and is never set
                // below 20.
                b.Health = (float)Math.Max(20.0, goalHp - (eff.Health - (b.Health + levelHp)) - levelHp);

                if (offStep != 1.0)
                {
                    // Speed takes offStep^0.35, but no more than the room left below
                    // MaxAttackSpeed. That room is never counted below ×1.
                    double speedMul = Math.Min(Math.Pow(offStep, 0.35),
                        Math.Max(1.0, _cfg.MaxAttackSpeed / Math.Max(0.1, (double)eff.AttackSpeed)));
                    // When offense must drop, speed falls by at most 25% per pass.
                    if (offStep < 1.0) speedMul = Math.Max(Math.Pow(offStep, 0.35), 0.75);
                    // Damage takes the rest of the factor, so speed × damage equals offStep. With
                    // offStep 1.157, speedMul is about 1.052 and damageMul about 1.1.
                    double damageMul = offStep / speedMul;
                    b.AttackSpeed = Clamp((float)(b.AttackSpeed * speedMul), 0.3f, _cfg.MaxAttackSpeed);
                    b.Damage = Clamp((float)(b.Damage * damageMul), 0.3f, ceil);
                }
                // Здоровье упёрлось в границу — разницу добирает урон.
                if (goalHp <= 60.001 && ratio < 1.0) b.Damage = Clamp((float)(b.Damage * ratio), 0.3f, ceil);
                // With health pinned at the ceiling, damage takes the whole ratio² goal.
                if (goalHp >= ceil - 0.001 && ratio > 1.0) b.Damage = Clamp((float)(b.Damage * ratio * ratio), 0.3f, ceil);

                var after = Formulas.Effective(_eco, g, gear);
                // If gear and level still push effective attack speed above the cap, base speed is
                // cut by its proportional share of the excess plus 0.01.
                if (after.AttackSpeed > _cfg.MaxAttackSpeed)
                    b.AttackSpeed = Clamp(b.AttackSpeed - (after.AttackSpeed - _cfg.MaxAttackSpeed) * b.AttackSpeed / after.AttackSpeed - 0.01f,
                        0.3f, _cfg.MaxAttackSpeed);
            }
            b.MoveSpeed = Clamp(b.MoveSpeed, 0.7f, _cfg.MaxMoveSpeed);
            b.Defense = Clamp(b.Defense, 0f, ceil);
            // Stamina gains 1.5 per level, counting at most 200 levels, and is kept between 60 and
            // 2000. Level 10 adds 15.
            b.Stamina = Clamp(b.Stamina + 1.5f * Math.Min(200, g.Level), 60f, 2000f);
            if (float.IsNaN(b.Health) || float.IsInfinity(b.Health)) b.Health = 200f;
            if (float.IsNaN(b.Damage) || float.IsInfinity(b.Damage)) b.Damage = 1f;
        }

        private static float Clamp(float v, float min, float max)
        {
            // A NaN value returns the lower bound, so a broken stat falls to its minimum.
            if (float.IsNaN(v)) return min;
            return v < min ? min : (v > max ? max : v);
        }
    }
}
