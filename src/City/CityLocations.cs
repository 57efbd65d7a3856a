/*
 * Runs the merchant's conversations and actions at the city locations: buying gladiators from the
 * trader, the smith's shop, forge and equipment screens, endless, campaign and team battles with
 * the master, healing at the priest, and sleeping to the next day. Menu methods build a dialogue
 * through Say, and their choices call back into these methods, so a menu redraws by calling itself
 * again after each action. Game rules run in the GameSession from Mod.Session. This class records
 * each OpResult in LastResult, the counters and the Last*Error fields, then refreshes the
 * CityWorld figures so the scene matches the new state. Timed scenes (moving between anchors,
 * healing and sleeping) run as coroutines on a Runner component added to the city root, and they
 * hold the static Busy flag while they play. Battle starts save the game, close the dialogue and
 * pass the prepared BattleSession to the arena.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.TabsBridge;
using GladiatorManager.UI;
using TMPro;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// All state is static, so it outlives any single dialogue and is shared by every menu and
    /// scene below.
    /// </summary>
    internal static class CityLocations
    {
        /// <summary>
        /// Success counters. Sleeps grows after a Game.Sleep that returned Ok, Heals after a paid
        /// heal, and Purchases after a gladiator is bought. Failed attempts leave them unchanged.
        /// </summary>
        public static int Sleeps;
        public static int Heals;
        public static int Purchases;
        /// <summary>
        /// Created on first use by R and reused afterwards; every coroutine in this class runs on
        /// it.
        /// </summary>
        private static Runner _runner;
        /// <summary>
        /// Set from the quote of the heal whose scene starts in HealScene. HealSceneShown counts
        /// those scenes, and LimbsRegrown adds up how many limbs each scene regrew.
        /// </summary>
        public static int LastHealTotal;
        public static int HealSceneShown;
        public static int LimbsRegrown;
        /// <summary>
        /// One particle material cached on first use and shared by every glow and spark object, so
        /// it is built once.
        /// </summary>
        private static Material _glowMat;
        /// <summary>
        /// Short codes such as "unfit", "locked" or "team", or the arena's error text. Each start
        /// attempt resets its field to null first, so a null value after a call means the battle
        /// started.
        /// </summary>
        public static string LastCampaignError;
        public static string LastTeamError;

        /// <summary>
        /// Gladiator ids picked in TeamMenu. The list is kept between menu openings, pruned of
        /// anyone who can no longer fight, and capped at four by the toggle logic.
        /// </summary>
        public static readonly List<string> Squad = new List<string>();

        private static GameSession Game
        {
            get { return Mod.Session; }
        }

        /// <summary>
        /// Raised by Through, HealScene and SleepScene for their whole length. While it is set,
        /// Enter and Sleep do nothing and HealWithCeremony fails with "err.busy", so only one of
        /// these scenes runs at a time.
        /// </summary>
        public static bool Busy { get; private set; }

        public static void SetBusy(bool busy)
        {
            Busy = busy;
        }

        /// <summary>
        /// "bought", "crafted &lt;id&gt;", "slept" and similar on success, otherwise the error key
        /// from the game call. Each action overwrites it.
        /// </summary>
        public static string LastResult { get; private set; }

        public static string LastToast { get; private set; }

        /// <summary>
        /// Adds the Runner lazily to CityController.Root. Unity's overloaded null test also treats
        /// a destroyed runner as null, so a new one is added on a fresh root. When there is no root
        /// this stays null, and callers skip their coroutine.
        /// </summary>
        private static Runner R
        {
            get
            {
                if (_runner == null && CityController.Root != null)
                    _runner = CityController.Root.AddComponent<Runner>();
                return _runner;
            }
        }

        /// <summary>
        /// The speaker key is localised here. The optional content callback builds extra widgets
        /// into the dialogue's content area, such as cards, item lists or heal rows.
        /// </summary>
        private static void Say(string speakerKey, string line, List<NPCDialogueSystem.Choice> choices, Action<RectTransform> content = null)
        {
            NPCDialogueSystem.Open(Loc.T(speakerKey), line, choices, content);
        }

        /// <summary>
        /// A choice that is always enabled and only closes the dialogue. Most menus end with it.
        /// </summary>
        private static NPCDialogueSystem.Choice Leave()
        {
            return new NPCDialogueSystem.Choice(Loc.T("city.leave"), NPCDialogueSystem.Close, true);
        }

        /// <summary>
        /// Turns the NPC's gaze and body toward the merchant and puts it in the talk pose. It does
        /// nothing if either figure is missing.
        /// </summary>
        private static void Face(FigureAnimator npc)
        {
            if (npc == null || CityController.Merchant == null) return;
            npc.LookAt = CityController.Merchant.transform;
            npc.FaceTarget = CityController.Merchant.transform;
            npc.Pose = FigurePose.Talk;
        }

        /// <summary>
        /// Starts a faded move to a named anchor. The call is ignored while another scene holds
        /// Busy, when there is no merchant, or when no runner can be created.
        /// </summary>
        public static void Enter(string anchor)
        {
            if (Busy || CityController.Merchant == null) return;
            if (R == null) return;
            R.StartCoroutine(Through(anchor));
        }

        /// <summary>
        /// The player cannot act during the move: input stays locked until the screen fades back
        /// in. The waits use real time, so Time.timeScale does not stretch them.
        /// </summary>
        private static IEnumerator Through(string anchor)
        {
            Busy = true;
            CityController.Merchant.InputLocked = true;
            ScreenFade.To(1f, 0.25f);
            // Waiting 0.3 s covers the 0.25 s fade, so the teleport happens on a fully black
            // screen.
            yield return new WaitForSecondsRealtime(0.3f);
            float yaw;
            Vector3 position = CityWorld.Anchor(anchor, out yaw);
            CityController.Merchant.Teleport(position, yaw);
            yield return new WaitForSecondsRealtime(0.15f);
            ScreenFade.To(0f, 0.35f);
            CityController.Merchant.InputLocked = false;
            Busy = false;
        }

        /// <summary>
        /// Picks the greeting key by market size. An empty market uses the "traderEmpty" line, and
        /// both lines receive the offer count and the current day.
        /// </summary>
        public static void TalkTrader()
        {
            Face(CityWorld.Trader);
            if (CityWorld.Trader != null) CityWorld.Trader.Pose = FigurePose.Talk;
            int count = Game.State.Market.Count;
            Say("city.npcTrader", Loc.T(count > 0 ? "city.traderHello" : "city.traderEmpty", count, Game.State.Day),
                new List<NPCDialogueSystem.Choice> { Leave() });
        }

        /// <summary>
        /// If the id no longer matches an offer, the market figures are rebuilt so the stale figure
        /// disappears, and no dialogue opens.
        /// </summary>
        public static void InspectOffer(string gladiatorId)
        {
            MarketOffer offer = Game.State.Market.FirstOrDefault(o => o.Gladiator.Id == gladiatorId);
            if (offer == null)
            {
                CityWorld.RefreshMarketFigures();
                return;
            }
            GladiatorData g = offer.Gladiator;
            FigureAnimator fig;
            if (CityWorld.MarketFigures.TryGetValue(g.Id, out fig)) fig.Pose = FigurePose.Talk;
            // Buying needs enough gold for the price and a free roster slot. For example, 300 gold
            // against a 250 price with 8 of 8 slots filled still disables the button.
            bool canBuy = Game.State.Gold >= offer.Price && Game.State.Gladiators.Count < Game.State.MaxRoster;
            var choices = new List<NPCDialogueSystem.Choice>();
            // Only the id is captured. BuyOffer looks the offer up again, so it works against the
            // market as it stands when clicked.
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.buy", offer.Price), () => { BuyOffer(g.Id); }, canBuy));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), () =>
            {
                NPCDialogueSystem.Close();
                if (fig != null) fig.Pose = FigurePose.Idle;
            }, true));
            // The card shows the gladiator's effective stats, with the localised tier as its
            // subtitle.
            Say("city.npcTrader", Loc.T("city.offerLine", Loc.Name(g), offer.Price), choices,
                area => Card(area, g, Game.Effective(g), null, Loc.T("tier." + g.Tier.ToString())));
        }

        /// <summary>
        /// Shows the outcome as a trader line. On success it also rebuilds both the market figures
        /// and the house figures, since the gladiator moves from one group to the other.
        /// </summary>
        public static OpResult BuyOffer(string gladiatorId)
        {
            MarketOffer offer = Game.State.Market.FirstOrDefault(o => o.Gladiator.Id == gladiatorId);
            // The gladiator is read before the purchase call so its name is at hand for the
            // success message. It is null when the id matches no offer, and then only the error
            // path uses the result.
            GladiatorData bought = offer != null ? offer.Gladiator : null;
            OpResult result = Game.BuyGladiator(gladiatorId);
            LastResult = result.Ok ? "bought" : result.Error;
            if (result.Ok)
            {
                Purchases++;
                Say("city.npcTrader", Loc.T("city.bought", Loc.Name(bought)), new List<NPCDialogueSystem.Choice> { Leave() });
                CityWorld.RefreshMarketFigures();
                CityWorld.RefreshHouseFigures();
            }
            else
            {
                Say("city.npcTrader", Loc.T(result.Error), new List<NPCDialogueSystem.Choice> { Leave() });
            }
            return result;
        }

        public static void TalkSmith()
        {
            Face(CityWorld.Smith);
            Say("city.npcSmith", Loc.T("city.smithHello"), new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice(Loc.T("city.buyWeapons"), () => Shop(true), true),
                new NPCDialogueSystem.Choice(Loc.T("city.buyArmour"), () => Shop(false), true),
                new NPCDialogueSystem.Choice(Loc.T("city.craft"), () => CraftMenu(0), true),
                new NPCDialogueSystem.Choice(Loc.T("city.equip"), () => EquipMenu(null), true),
                Leave()
            });
        }

        /// <summary>
        /// One routine serves both pages. Each purchase shows a toast and reopens the same page, so
        /// prices and enabled states reflect the new gold.
        /// </summary>
        private static void Shop(bool weapons)
        {
            List<ItemDefinition> forSale = EquipmentUnlockManager.ForSale(Game, Game.Catalog.Values).ToList();
            // Weapons are the main-hand items and armour is every other non-ammo item. Both lists
            // are sorted by category, then by price. Ammo is left out here and gets its own
            // choices below.
            List<ItemDefinition> items = forSale
                .Where(d => !d.Ammo && (d.Slot == EquipmentSlot.MainHand) == weapons)
                .OrderBy(d => d.Category)
                .ThenBy(d => d.Price)
                .ToList();
            // Until the "tribal" chapter is done, a note about more gear later is appended to the
            // smith's line.
            string later = Game.Chapter("tribal").Done ? "" : "\n" + Loc.T("forge.moreLater");
            var choices = new List<NPCDialogueSystem.Choice>();
            // Each ammo type on sale adds a choice that opens its quantity screen. These choices
            // appear only on the weapons page.
            if (weapons)
            {
                foreach (ItemDefinition ammo in forSale.Where(d => d.Ammo))
                {
                    string id = ammo.Id;
                    choices.Add(new NPCDialogueSystem.Choice(Loc.T("forge.ammoShop", Loc.Name(ammo)), () => AmmoShop(id), true));
                }
            }
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkSmith, true));
            choices.Add(Leave());
            Say("city.npcSmith", Loc.T(weapons ? "city.smithWeapons" : "city.smithArmour") + later, choices, area =>
            {
                // Button labels and enabled states are worked out per row from the price and the
                // current gold. A purchase goes through BuyFromSmith, so LastResult is set.
                ItemList(area, items,
                    d => Loc.T("forge.buy", d.Price),
                    d => Game.State.Gold >= d.Price,
                    d =>
                    {
                        OpResult result = BuyFromSmith(d.Id);
                        Toast(result.Ok ? Loc.T("forge.bought", Loc.Name(d)) : Loc.T(result.Error));
                        Shop(weapons);
                    });
            });
        }

        /// <summary>
        /// An unknown definition id falls back to the smith's main menu.
        /// </summary>
        public static void AmmoShop(string defId)
        {
            ItemDefinition def = Game.Def(defId);
            if (def == null)
            {
                TalkSmith();
                return;
            }
            var choices = new List<NPCDialogueSystem.Choice>();
            // Offers one button per quantity from 1 to MaxStack. For example, MaxStack 4 at price
            // 15 gives buttons costing 15, 30, 45 and 60.
            for (int i = 1; i <= def.MaxStack; i++)
            {
                // The copy is needed because a C# for-loop variable is shared by all closures.
                // Without it, every button would see the final value, MaxStack + 1.
                int count = i;
                // Each button is enabled only if the current gold covers price times quantity.
                // After the purchase the screen reopens, so the limits are recomputed.
                choices.Add(new NPCDialogueSystem.Choice(Loc.T("forge.buyAmmo", count, def.Price * count), () =>
                {
                    OpResult result = BuyAmmo(defId, count);
                    Toast(result.Ok ? Loc.T("forge.boughtAmmo", count, Loc.Name(def)) : Loc.T(result.Error));
                    AmmoShop(defId);
                }, Game.State.Gold >= def.Price * count));
            }
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), () => Shop(true), true));
            choices.Add(Leave());
            Say("city.npcSmith", Loc.T("forge.ammoLine", Loc.Name(def), def.MaxStack), choices);
        }

        /// <summary>
        /// Records "bought &lt;count&gt; &lt;id&gt;" or the error key. Gold and stock checks happen
        /// inside Game.BuyAmmo.
        /// </summary>
        public static OpResult BuyAmmo(string defId, int count)
        {
            OpResult result = Game.BuyAmmo(defId, count);
            LastResult = result.Ok ? "bought " + count.ToString() + " " + defId : result.Error;
            return result;
        }

        /// <summary>
        /// Same pattern as BuyAmmo, for a single item.
        /// </summary>
        public static OpResult BuyFromSmith(string defId)
        {
            OpResult result = Game.BuyItem(defId);
            LastResult = result.Ok ? "bought " + defId : result.Error;
            return result;
        }

        /// <summary>
        /// The page argument is only handed back when the menu reopens after crafting. The list
        /// itself is not paged here and shows at most the 16 rows ItemList draws.
        /// </summary>
        public static void CraftMenu(int page)
        {
            // A recipe is listed when it is a crafted item whose base definition (Game.Def of
            // BaseId) is unlocked. The list is ordered by slot, then by price.
            List<ItemDefinition> recipes = Game.Catalog.Values
                .Where(d => d.Crafted && EquipmentUnlockManager.IsUnlocked(Game, Game.Def(d.BaseId)))
                .OrderBy(d => d.Slot)
                .ThenBy(d => d.Price)
                .ToList();
            Say("city.npcSmith", Loc.T("city.smithCraft"), new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkSmith, true),
                Leave()
            }, area =>
            {
                ItemList(area, recipes,
                    d => Loc.T("city.craftBtn", d.Price),
                    d => Game.State.Gold >= d.Price,
                    d =>
                    {
                        OpResult result = Craft(d.Id);
                        Toast(result.Ok ? Loc.T("city.crafted", Loc.Name(d)) : Loc.T(result.Error));
                        CraftMenu(page);
                    });
            });
        }

        /// <summary>
        /// On success the smith switches to the hammer pose and sparks fly near his hands.
        /// </summary>
        public static OpResult Craft(string id)
        {
            OpResult result = Game.Craft(id);
            LastResult = result.Ok ? "crafted " + id : result.Error;
            if (result.Ok && CityWorld.Smith != null)
            {
                CityWorld.Smith.Pose = FigurePose.Hammer;
                Transform smith = CityWorld.Smith.transform;
                // The sparks start 0.6 units in front of the smith and 0.8 units up from his
                // position.
                Sparks(smith.position + smith.forward * 0.6f + Vector3.up * 0.8f);
            }
            return result;
        }

        /// <summary>
        /// A null or unknown id shows the first gladiator on the roster. With an empty roster, only
        /// a notice and the back and leave choices appear.
        /// </summary>
        public static void EquipMenu(string gladiatorId)
        {
            List<GladiatorData> glads = Game.State.Gladiators;
            if (glads.Count == 0)
            {
                Say("city.npcSmith", Loc.T("city.noFighters"), new List<NPCDialogueSystem.Choice>
                {
                    new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkSmith, true),
                    Leave()
                });
                return;
            }
            GladiatorData g = Game.Gladiator(gladiatorId) ?? glads[0];
            // The arrows wrap around the roster. With 3 gladiators, ◀ on index 0 gives (0 - 1 + 3)
            // % 3 = 2, and ▶ on index 2 gives 0. Both arrows are disabled when there is only one
            // gladiator.
            int idx = glads.IndexOf(g);
            Say("city.npcSmith", Loc.T("city.equipLine", Loc.Name(g)), new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice("◀", () => EquipMenu(glads[(idx - 1 + glads.Count) % glads.Count].Id), glads.Count > 1),
                new NPCDialogueSystem.Choice("▶", () => EquipMenu(glads[(idx + 1) % glads.Count].Id), glads.Count > 1),
                new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkSmith, true),
                Leave()
            }, area => EquipList(area, g));
        }

        /// <summary>
        /// Draws three parts: the worn items line at the top, up to 12 "put on" buttons for loose
        /// inventory, and one "take off" button per occupied slot at the bottom.
        /// </summary>
        private static void EquipList(RectTransform area, GladiatorData g)
        {
            List<ItemDefinition> worn = Game.EquippedDefs(g).ToList();
            Label(area, Loc.T("city.worn") + ": " + (worn.Count == 0 ? "—" : string.Join(", ", worn.Select(d => Loc.Name(d)).ToArray())),
                20f, Theme.Parchment, new Vector2(0f, 225f), new Vector2(1000f, 40f), TextAlignmentOptions.Center, FontStyles.Normal);

            // Identical loose items collapse to one button. Ammo stacks also group by count, so a
            // stack of 3 and a stack of 5 of the same ammo show as separate buttons. Items with no
            // known definition are skipped.
            List<ItemInstance> loose = Game.State.Inventory
                .Where(i => i.EquippedBy == null && Game.Def(i) != null)
                .GroupBy(i => i.DefId + (Game.Def(i).Ammo ? ":" + i.Count.ToString() : ""))
                .Select(x => x.First())
                .Take(12)
                .ToList();
            for (int n = 0; n < loose.Count; n++)
            {
                ItemInstance inst = loose[n];
                ItemDefinition def = Game.Def(inst);
                // Three columns at x = -340, 0 and 340 (n % 3 - 1). Rows step down 62 units from y
                // = 170, so item 7 lands at (-340, -16).
                float x = (n % 3 - 1) * 340f;
                float y = 170f - n / 3 * 62f;
                string label = Loc.Name(def) + (def.Ammo ? " ×" + inst.Count.ToString() : "");
                Btn(area, Loc.T("city.putOn", label), () =>
                {
                    OpResult result = EquipItem(g.Id, inst.InstanceId);
                    Toast(result.Ok ? Loc.T("city.equipped", label) : Loc.T(result.Error));
                    EquipMenu(g.Id);
                }, new Vector2(x, y), new Vector2(330f, 54f), true);
            }
            if (loose.Count == 0)
            {
                Label(area, Loc.T("barracks.noItems"), 20f, Theme.Muted, new Vector2(0f, 150f), new Vector2(1000f, 40f), TextAlignmentOptions.Center, FontStyles.Normal);
            }

            // The equipment keys are copied to a list so each button captures a fixed slot. The
            // buttons use the same three-column pattern, starting at y = -110.
            List<EquipmentSlot> slots = g.Equipment.Keys.ToList();
            for (int k = 0; k < slots.Count; k++)
            {
                EquipmentSlot slot = slots[k];
                Btn(area, Loc.T("city.takeOff", Loc.T("slot." + slot.ToString())), () =>
                {
                    Game.Unequip(g.Id, slot);
                    CityWorld.RefreshHouseFigures();
                    EquipMenu(g.Id);
                }, new Vector2((k % 3 - 1) * 340f, -110f - k / 3 * 60f), new Vector2(330f, 50f), true);
            }
        }

        /// <summary>
        /// A successful equip rebuilds the house figures so the gladiator's model shows the new
        /// gear.
        /// </summary>
        public static OpResult EquipItem(string gladiatorId, string instanceId)
        {
            OpResult result = Game.Equip(gladiatorId, instanceId);
            LastResult = result.Ok ? "equipped" : result.Error;
            if (result.Ok) CityWorld.RefreshHouseFigures();
            return result;
        }

        /// <summary>
        /// With an active career, the endless and campaign choices are enabled. A bankrupt career
        /// gets a different line and a restart choice. With no career at all, both choices appear
        /// disabled and no restart is offered.
        /// </summary>
        public static void TalkMaster()
        {
            Face(CityWorld.Master);
            if (CityWorld.Master != null) CityWorld.Master.Pose = FigurePose.Talk;
            bool bankrupt = Game.Career != null && Game.Career.Bankrupt;
            bool active = Game.Career != null && !Game.Career.Bankrupt;
            string line = Loc.T(bankrupt ? "story.masterBankrupt" : "city.masterHello");
            var choices = new List<NPCDialogueSystem.Choice>();
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.endless"), () => EndlessMenu(null), active));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.campaign"), CampaignChapters, active));
            // The restart entry is inserted between the battle choices and Leave, and only when
            // the career is bankrupt.
            NPCDialogueSystem.Choice[] restart = bankrupt
                ? new[] { new NPCDialogueSystem.Choice(Loc.T("story.newAfterBankrupt"), StoryMenu.ConfirmNew, true) }
                : new NPCDialogueSystem.Choice[0];
            Say("city.npcMaster", line, choices.Concat(restart).Concat(new[] { Leave() }).ToList());
        }

        /// <summary>
        /// A null session is shown as bankruptcy. When the prepared round has team opponents, the
        /// team screen opens instead of the single-fighter screen.
        /// </summary>
        public static void EndlessMenu(string gladiatorId)
        {
            BattleSession session = Game.PrepareEndless();
            if (session == null)
            {
                Say("city.npcMaster", Loc.T("err.bankrupt"), new List<NPCDialogueSystem.Choice> { Leave() });
                return;
            }
            if (session.TeamOpponents.Count > 0)
            {
                TeamMenu();
                return;
            }
            // A requested gladiator who is unknown or unfit is replaced by the first fit one. idx
            // is -1 only when nobody is fit, and in that case the arrows are not shown and Fight
            // is disabled.
            List<GladiatorData> fit = Game.State.Gladiators.Where(x => Game.IsFit(x)).ToList();
            GladiatorData g = Game.Gladiator(gladiatorId) ?? fit.FirstOrDefault();
            if (g != null && !Game.IsFit(g)) g = fit.FirstOrDefault();
            int idx = g != null ? fit.IndexOf(g) : -1;
            var choices = new List<NPCDialogueSystem.Choice>();
            if (fit.Count > 1)
            {
                choices.Add(new NPCDialogueSystem.Choice("◀", () => EndlessMenu(fit[(idx - 1 + fit.Count) % fit.Count].Id), true));
                choices.Add(new NPCDialogueSystem.Choice("▶", () => EndlessMenu(fit[(idx + 1) % fit.Count].Id), true));
            }
            // Training is not checked here. StartBattle refuses a training gladiator and shows a
            // toast instead.
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.fight"), () => StartBattle(g != null ? g.Id : null), g != null));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkMaster, true));
            // Champion rounds append the champion label and the localised fighting style.
            string line = Loc.T("city.endlessLine", Game.Career.Round)
                + (session.Champion ? "  " + Loc.T("endless.champion") + ": " + Loc.T(session.ChampionStyle) : "");
            Say("city.npcMaster", line, choices, area => Matchup(area, g, session));
        }

        /// <summary>
        /// Places the player's card on the left, the threat label in the centre and the opponent's
        /// card on the right. With no fit gladiator, a red notice takes the left side.
        /// </summary>
        private static void Matchup(RectTransform area, GladiatorData g, BattleSession s)
        {
            GladiatorData opponent = s.Opponent;
            float enemyPower = Game.OpponentPower(s);
            if (g == null)
            {
                Label(area, Loc.T("city.noFit"), 24f, Theme.Loss, new Vector2(-260f, 120f), new Vector2(480f, 200f), TextAlignmentOptions.Center, FontStyles.Normal);
            }
            else
            {
                float ownPower = Game.PowerOf(g);
                Card(area, g, Game.Effective(g), new Vector2(-270f, 0f), Loc.T("arena.yours"));
                // The threat level compares enemy power with this gladiator's power. Levels of 2
                // and above are drawn in the loss colour, lower ones in gold.
                int threat = EndlessDifficultyManager.ThreatLevel(enemyPower, ownPower);
                Label(area, Loc.T("endless.threat", Loc.T("endless.threat" + threat.ToString())), 24f,
                    threat >= 2 ? Theme.Loss : Theme.Gold, new Vector2(0f, 40f), new Vector2(240f, 60f), TextAlignmentOptions.Center, FontStyles.Normal);
            }
            Card(area, opponent, Game.OpponentStats(s), new Vector2(270f, 0f), Loc.T("arena.enemy"));
            // Only endless rounds (Round > 0) pay a purse on a defeat; a campaign level pays none.
            Label(area, Loc.T("endless.reward", s.RewardGold, s.RewardXp, s.Round > 0 ? EndlessEconomyBalancer.LossPurse(Game.Endless, s.RewardGold) : 0),
                20f, Theme.Gold, new Vector2(0f, -230f), new Vector2(1000f, 36f), TextAlignmentOptions.Center, FontStyles.Normal);
        }

        /// <summary>
        /// Returns false without a dialogue when the gladiator is missing or unfit, and with a
        /// toast when the gladiator is training.
        /// </summary>
        public static bool StartBattle(string gladiatorId)
        {
            GladiatorData g = Game.Gladiator(gladiatorId);
            if (g == null || !Game.IsFit(g)) return false;
            if (Game.IsTraining(g))
            {
                Toast(Loc.T("err.training"));
                return false;
            }
            // The session is prepared again here and not reused from the menu, so the battle uses
            // the round as it stands at click time.
            BattleSession session = Game.PrepareEndless();
            if (session == null) return false;
            session.GladiatorId = g.Id;
            // The game is saved before the scene changes to the arena.
            Game.Save();
            NPCDialogueSystem.Close();
            bool ok = false;
            // ok is true only if GoToArena ran the callback before returning and the arena
            // accepted the session. Otherwise a warning is logged and the merchant is placed at
            // the arena anchor in the city.
            CityController.GoToArena(() => { ok = ArenaController.StartBattle(session); });
            if (!ok)
            {
                Log.Warn("[City] battle did not start: " + ArenaController.LastError);
                CityController.Enter("arena");
            }
            return ok;
        }

        public static void TalkPriest()
        {
            Face(CityWorld.Priest);
            ShowHealList();
        }

        /// <summary>
        /// Lists up to six injured gladiators, each with a price quote and a heal button. A quote
        /// total of 0 is labelled as free. The header says whether today's free heal is still
        /// available.
        /// </summary>
        private static void ShowHealList()
        {
            List<GladiatorData> injured = Game.InjuredGladiators();
            string line = Loc.T("city.priestHello") + "\n" + Loc.T(Game.FreeHealAvailable ? "city.freeToday" : "city.freeUsed");
            Say("city.npcPriest", line, new List<NPCDialogueSystem.Choice> { Leave() }, area =>
            {
                if (injured.Count == 0)
                {
                    Label(area, Loc.T("city.noneInjured"), 24f, Theme.Muted, new Vector2(0f, 120f), new Vector2(900f, 60f), TextAlignmentOptions.Center, FontStyles.Normal);
                    return;
                }
                // Rows are 82 units apart, starting at y = 210, so the sixth row sits at y = -200.
                for (int n = 0; n < injured.Count && n < 6; n++)
                {
                    GladiatorData g = injured[n];
                    HealQuote quote = Game.QuoteHeal(g.Id);
                    float y = 210f - n * 82f;
                    RectTransform row = UiFactory.Panel(area, "Row", new Color(0.16f, 0.13f, 0.1f, 0.95f), new Vector2(1020f, 74f), Theme.BronzeDark);
                    row.anchoredPosition = new Vector2(0f, y);
                    // The lost-limbs note appears only when the quote counts limbs, and the wound
                    // list shows at most four injuries.
                    string limbs = quote.Limbs > 0 ? "  ·  " + Loc.T("city.limbsLost", quote.Limbs) : "";
                    string wounds = string.Join(", ", g.Injuries.Take(4)
                        .Select(x => Loc.T("region." + x.Region.ToString()) + " — " + Loc.T("inj." + x.State.ToString()))
                        .ToArray());
                    Label(row, Loc.Name(g) + "  <size=18><color=#A89C86>" + Loc.T(Game.IsFit(g) ? "city.canFight" : "city.cannotFight") + limbs
                        + "</color></size>\n<size=18>" + wounds + "</size>",
                        22f, Theme.Parchment, new Vector2(-170f, 0f), new Vector2(660f, 70f), TextAlignmentOptions.Left, FontStyles.Normal);
                    string price = quote.Total == 0 ? Loc.T("city.healFree") : Loc.T("city.healPrice", quote.Total);
                    string id = g.Id;
                    Btn(row, price, () => HealWithCeremony(id), new Vector2(385f, 0f), new Vector2(230f, 56f), quote.CanHeal);
                }
            });
        }

        /// <summary>
        /// Pays for the heal first, then plays the ceremony. If the scene later fails, the healing
        /// itself still stands.
        /// </summary>
        public static OpResult HealWithCeremony(string gladiatorId)
        {
            if (Busy) return OpResult.Fail("err.busy");
            GladiatorData g = Game.Gladiator(gladiatorId);
            // The injuries are copied field by field so the scene can show the state before
            // healing even after Game.Heal changes the gladiator's records.
            List<InjuryRecord> before = g != null
                ? g.Injuries.Select(i => new InjuryRecord { Region = i.Region, State = i.State, DaysLeft = i.DaysLeft, Permanent = i.Permanent }).ToList()
                : null;
            HealQuote paid;
            OpResult result = Game.Heal(gladiatorId, out paid);
            LastResult = result.Ok ? "healed " + paid.Total.ToString() : result.Error;
            if (!result.Ok)
            {
                Toast(Loc.T(result.Error));
                return result;
            }
            Heals++;
            NPCDialogueSystem.Close();
            // Without a runner the heal still counts, but no scene plays and no follow-up dialogue
            // opens.
            if (R != null) R.StartCoroutine(HealScene(g, before, paid));
            return result;
        }

        /// <summary>
        /// Holds Busy for the whole ceremony, then refreshes the house figures and offers to heal
        /// more.
        /// </summary>
        private static IEnumerator HealScene(GladiatorData g, List<InjuryRecord> before, HealQuote paid)
        {
            Busy = true;
            LastHealTotal = paid.Total;
            HealSceneShown++;
            // ChurchHealingManager keeps its own running count of regrown limbs. Its value before
            // the scene is stored so only this scene's increase is added to LimbsRegrown.
            int limbs = ChurchHealingManager.LimbsRegrown;
            IEnumerator scene = ChurchHealingManager.Play(g, before, CityWorld.Priest);
            // The scene is stepped by hand because C# forbids yield return inside a try block that
            // has a catch clause. Only MoveNext is wrapped, so an error ends the scene early,
            // while Busy is still cleared and the dialogue still reopens.
            while (true)
            {
                bool moved;
                try
                {
                    moved = scene.MoveNext();
                }
                catch (Exception e)
                {
                    Log.Error("[Church] healing scene failed (the healing itself is already saved)", e);
                    break;
                }
                if (!moved) break;
                yield return scene.Current;
            }
            LimbsRegrown += ChurchHealingManager.LimbsRegrown - limbs;
            CityWorld.RefreshHouseFigures();
            Busy = false;
            Say("city.npcPriest", Loc.T("city.healed", Loc.Name(g)), new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice(Loc.T("city.more"), ShowHealList, true),
                Leave()
            });
        }

        /// <summary>
        /// Builds a golden particle cloud with a point light at the given world position. The
        /// caller owns the returned object and is responsible for destroying it.
        /// </summary>
        private static GameObject HealGlow(Vector3 at)
        {
            var go = new GameObject("GM_HealGlow");
            go.transform.SetParent(CityController.Root.transform, false);
            go.transform.position = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = 1.4f;
            main.startSpeed = 0.6f;
            main.startSize = 0.12f;
            main.maxParticles = 300;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.35f, 0.9f), new Color(1f, 0.95f, 0.7f, 0.8f));
            // World simulation space keeps emitted particles in place if the object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Negative gravity makes the particles drift slowly upward.
            main.gravityModifier = -0.15f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 120f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.7f;
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to 0.9 by 20% of each particle's lifetime, then falls back to 0,
            // so particles fade in and out without popping.
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.75f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            // Built once and shared by every glow object.
            if (_glowMat == null) _glowMat = ChurchHealingManager.ParticleMat();
            renderer.sharedMaterial = _glowMat;
            // The point light has a range of 6 units and adds light to the area around the glow.
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.85f, 0.45f);
            light.intensity = 2.5f;
            light.range = 6f;
            return go;
        }

        /// <summary>
        /// Reuses the glow setup and turns it into a short burst: orange, fast and non-looping.
        /// </summary>
        public static void Sparks(Vector3 at)
        {
            GameObject go = HealGlow(at);
            ParticleSystem ps = go.GetComponent<ParticleSystem>();
            // The glow plays at once; its duration can only be set on a stopped, cleared system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.startColor = new Color(1f, 0.6f, 0.15f);
            main.startSpeed = 2.5f;
            main.startLifetime = 0.5f;
            // Gravity 1 makes the sparks fall, unlike the rising glow.
            main.gravityModifier = 1f;
            main.duration = 0.6f;
            main.loop = false;
            ps.Play();
            // The 1.5 s delay outlasts the 0.6 s emission plus the 0.5 s particle lifetime (1.1
            // s), so the last sparks finish before the object is destroyed.
            UnityEngine.Object.Destroy(go, 1.5f);
        }

        /// <summary>
        /// An unknown id only rebuilds the house figures. Otherwise it shows a card with the
        /// gladiator's level next to the record, injuries, worn gear and status.
        /// </summary>
        public static void InspectOwn(string gladiatorId)
        {
            GladiatorData g = Game.Gladiator(gladiatorId);
            if (g == null)
            {
                CityWorld.RefreshHouseFigures();
                return;
            }
            Say("city.npcSchool", Loc.T("city.ownLine", Loc.Name(g)), new List<NPCDialogueSystem.Choice> { Leave() }, area =>
            {
                Card(area, g, Game.Effective(g), new Vector2(-270f, 0f), Loc.T("stat.level") + " " + g.Level.ToString());
                string injuries = g.Injuries == null || g.Injuries.Count == 0
                    ? Loc.T("inj.none")
                    : string.Join("\n", g.Injuries.Select(i => i.Permanent
                        ? Loc.T("inj.permanent", Loc.T("region." + i.Region.ToString()), Loc.T("inj." + i.State.ToString()))
                        : Loc.T("inj.days", Loc.T("region." + i.Region.ToString()), Loc.T("inj." + i.State.ToString()), i.DaysLeft)).ToArray());
                List<ItemDefinition> worn = Game.EquippedDefs(g).ToList();
                // The status has three cases: able to fight, maimed (needs a limb), or otherwise
                // unable to fight.
                string status = Game.IsFit(g) ? "city.canFight" : Game.IsMaimed(g) ? "city.needsLimb" : "city.cannotFight";
                Label(area, Loc.T("stat.record", g.Wins, g.Losses, g.Draws)
                    + "\n\n" + Loc.T("inj.title") + ":\n" + injuries
                    + "\n\n" + Loc.T("city.worn") + ": " + (worn.Count == 0 ? "—" : string.Join(", ", worn.Select(d => Loc.Name(d)).ToArray()))
                    + "\n\n<color=#E3B35A>" + Loc.T(status) + "</color>",
                    20f, Theme.Parchment, new Vector2(240f, 0f), new Vector2(520f, 460f), TextAlignmentOptions.TopLeft, FontStyles.Normal);
            });
        }

        /// <summary>
        /// Only unequipped items with a known definition are counted and listed.
        /// </summary>
        public static void OpenChest()
        {
            List<ItemDefinition> items = Game.State.Inventory
                .Where(i => i.EquippedBy == null)
                .Select(i => Game.Def(i))
                .Where(d => d != null)
                .ToList();
            Say("city.npcSchool", Loc.T("city.chestLine", items.Count), new List<NPCDialogueSystem.Choice> { Leave() }, area =>
            {
                // Up to 15 names in three columns of five rows, 40 units apart.
                for (int n = 0; n < items.Count && n < 15; n++)
                {
                    Label(area, "• " + Loc.Name(items[n]), 20f, Theme.Parchment,
                        new Vector2((n % 3 - 1) * 340f, 210f - n / 3 * 40f), new Vector2(330f, 38f), TextAlignmentOptions.Left, FontStyles.Normal);
                }
                if (items.Count == 0)
                {
                    Label(area, Loc.T("forge.empty"), 22f, Theme.Muted, new Vector2(0f, 150f), new Vector2(900f, 40f), TextAlignmentOptions.Center, FontStyles.Normal);
                }
            });
        }

        /// <summary>
        /// The current day is captured now and passed to Sleep, so the sleep request refers to the
        /// day the player confirmed.
        /// </summary>
        public static void AskSleep()
        {
            int day = Game.State.Day;
            Say("city.npcSchool", Loc.T("city.sleepAsk", day), new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice(Loc.T("city.sleepYes"), () => Sleep(day), true),
                Leave()
            });
        }

        /// <summary>
        /// Ignored while another scene holds Busy. Without a runner, the dialogue closes but no
        /// sleep happens.
        /// </summary>
        public static void Sleep(int expectedDay)
        {
            if (Busy) return;
            NPCDialogueSystem.Close();
            if (R != null) R.StartCoroutine(SleepScene(expectedDay));
        }

        /// <summary>
        /// Lies the merchant down, fades to black, advances the day, rebuilds the world while the
        /// screen is dark, shows the morning text and wakes the merchant inside the house.
        /// </summary>
        private static IEnumerator SleepScene(int expectedDay)
        {
            Busy = true;
            MerchantController merchant = CityController.Merchant;
            merchant.InputLocked = true;
            PropKit.BedAnchor bed = CityWorld.BedSleep;
            if (bed != null)
            {
                // The side point is levelled to the merchant's current height. The facing yaw
                // comes from the horizontal direction toward the bed's body point, so the merchant
                // turns to the bed without tilting.
                Vector3 side = bed.SidePosition;
                side.y = merchant.transform.position.y;
                Vector3 toBody = bed.BodyPosition - side;
                toBody.y = 0f;
                merchant.Teleport(side, Quaternion.LookRotation(toBody).eulerAngles.y);
                yield return new WaitForSecondsRealtime(0.5f);
                // The sleeping root depends on the figure's world height, so figures of different
                // scale lie correctly on the bed.
                merchant.Teleport(bed.RootFor(merchant.Figure.transform.lossyScale.y), bed.SleepRotation.eulerAngles.y);
            }
            else
            {
                // Without a bed anchor, the merchant is simply moved to the "bed" anchor.
                float bedYaw;
                Vector3 bedPosition = CityWorld.Anchor("bed", out bedYaw);
                merchant.Teleport(bedPosition, bedYaw);
            }
            merchant.Figure.Pose = FigurePose.Sleep;
            yield return new WaitForSecondsRealtime(1.4f);
            ScreenFade.To(1f, 0.8f);
            // The 1.1 s wait outlasts the 0.8 s fade, so the day changes on a fully black screen.
            yield return new WaitForSecondsRealtime(1.1f);
            // Game.Sleep receives the day captured when the question was asked. Its failure is
            // recorded in LastResult, but the scene still finishes.
            OpResult result = Game.Sleep(expectedDay);
            LastResult = result.Ok ? "slept" : result.Error;
            if (result.Ok) Sleeps++;
            // The market, yard, house and hall are rebuilt whether or not the sleep succeeded.
            CityWorld.RefreshMarketFigures();
            CityWorld.RefreshYard();
            CityWorld.RefreshHouseFigures();
            CityWorld.RefreshHall();
            ScreenFade.Text(Loc.T("city.morning", Game.State.Day));
            yield return new WaitForSecondsRealtime(1.3f);
            float yaw;
            // The merchant wakes at the "houseIn" anchor in the idle pose, and input unlocks only
            // after the fade-in starts.
            Vector3 position = CityWorld.Anchor("houseIn", out yaw);
            merchant.Figure.Pose = FigurePose.Idle;
            merchant.Teleport(position, yaw);
            ScreenFade.Text("");
            ScreenFade.To(0f, 0.8f);
            merchant.InputLocked = false;
            Busy = false;
        }

        /// <summary>
        /// Locks merchant input and builds the options dialogue. Each toggle changes a static
        /// setting and reopens the dialogue, so the labels show the new values.
        /// </summary>
        public static void Pause()
        {
            CityController.Merchant.InputLocked = true;
            var choices = new List<NPCDialogueSystem.Choice>();
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.resume"), NPCDialogueSystem.Close, true));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.invert", Loc.T(MerchantController.InvertY ? "city.on" : "city.off")), () =>
            {
                MerchantController.InvertY = !MerchantController.InvertY;
                Pause();
            }, true));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.sens", MerchantController.Sensitivity.ToString("F1")), () =>
            {
                // Steps up by 0.5 and wraps to 0.5 once the value is at least 2. From 0.5 the
                // steps are 1.0, 1.5, 2.0, then back to 0.5. A starting value of 1.2 goes 1.7,
                // 2.2, then 0.5.
                MerchantController.Sensitivity = MerchantController.Sensitivity >= 2f ? 0.5f : MerchantController.Sensitivity + 0.5f;
                Pause();
            }, true));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("hub.discord"), DiscordInvite.ClickJoin, true));
            // Closes the dialogue before leaving the city for the menu.
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.toMenu"), () =>
            {
                NPCDialogueSystem.Close();
                CityController.Leave();
            }, true));
            Say("city.npcPause", Loc.T("city.pauseLine", "0.2.0"), choices);
        }

        /// <summary>
        /// A card defaults to the left slot at (-270, 0). It shows the name, the subtitle with
        /// personality, the personality description and the stat block.
        /// </summary>
        private static void Card(RectTransform area, GladiatorData g, StatBlock eff, Vector2? at, string subtitle)
        {
            Vector2 position = at ?? new Vector2(-270f, 0f);
            RectTransform card = UiFactory.Panel(area, "Card", new Color(0.16f, 0.13f, 0.1f, 0.95f), new Vector2(480f, 470f), Theme.BronzeDark);
            card.anchoredPosition = position;
            Label(card, Loc.Name(g), 30f, Theme.Gold, new Vector2(0f, 200f), new Vector2(450f, 44f), TextAlignmentOptions.Center, FontStyles.Bold);
            Label(card, subtitle + " · " + Loc.T("pers." + g.Personality.ToString()), 20f, Theme.Parchment,
                new Vector2(0f, 162f), new Vector2(450f, 30f), TextAlignmentOptions.Center, FontStyles.Normal);
            Label(card, Loc.T("persd." + g.Personality.ToString()), 17f, Theme.Muted,
                new Vector2(0f, 120f), new Vector2(440f, 50f), TextAlignmentOptions.Center, FontStyles.Normal);
            // Damage, attack speed and move speed are multipliers shown with two decimals and a ×.
            // Health, defense and stamina are whole numbers.
            string stats = string.Format("{0}: {1:F0}\n{2}: ×{3:F2}\n{4}: ×{5:F2}\n{6}: ×{7:F2}\n{8}: {9:F0}\n{10}: {11:F0}\n{12}: {13}",
                Loc.T("stat.hp"), eff.Health,
                Loc.T("stat.dmg"), eff.Damage,
                Loc.T("stat.atk"), eff.AttackSpeed,
                Loc.T("stat.move"), eff.MoveSpeed,
                Loc.T("stat.def"), eff.Defense,
                Loc.T("stat.stamina"), eff.Stamina,
                Loc.T("stat.level"), g.Level);
            // The ammo line appears only when the gladiator carries ammo, and it passes the
            // constant 4 alongside the count to the localised text.
            stats += Game.AmmoOf(g) > 0 ? "\n" + Loc.T("stat.spears", Game.AmmoOf(g), 4) : "";
            Label(card, stats, 21f, Theme.Parchment, new Vector2(0f, -80f), new Vector2(400f, 300f), TextAlignmentOptions.TopLeft, FontStyles.Normal);
        }

        /// <summary>
        /// Draws up to 16 rows in two columns (even rows at x = -260, odd rows at +260), with row
        /// pairs 58 units apart from y = 215. Labels, enabled states and clicks come from the three
        /// callbacks.
        /// </summary>
        private static void ItemList(RectTransform area, List<ItemDefinition> items, Func<ItemDefinition, string> button,
            Func<ItemDefinition, bool> enabled, Action<ItemDefinition> click)
        {
            for (int n = 0; n < items.Count && n < 16; n++)
            {
                ItemDefinition def = items[n];
                float x = (n % 2 == 0 ? -1 : 1) * 260f;
                float y = 215f - n / 2 * 58f;
                RectTransform row = UiFactory.Panel(area, "Item", new Color(0.16f, 0.13f, 0.1f, 0.95f), new Vector2(510f, 52f), null);
                row.anchoredPosition = new Vector2(x, y);
                Label(row, Loc.Name(def) + "  <size=15><color=#A89C86>" + Stats(def) + "</color></size>", 19f, Theme.Parchment,
                    new Vector2(-75f, 0f), new Vector2(340f, 50f), TextAlignmentOptions.Left, FontStyles.Normal);
                Btn(row, button(def), () => click(def), new Vector2(175f, 0f), new Vector2(150f, 44f), enabled(def));
            }
        }

        /// <summary>
        /// Lists only stats that change something. Damage and attack speed count as neutral within
        /// 0.001 of 1, and defense only shows when positive. For example, Damage 1.25 and Defense 0
        /// give just "dmg ×1.25". An item with no effects gives an empty string.
        /// </summary>
        private static string Stats(ItemDefinition d)
        {
            var parts = new List<string>();
            if (Math.Abs(d.Damage - 1f) > 0.001f) parts.Add(Loc.T("stat.dmg") + " ×" + d.Damage.ToString("F2"));
            if (Math.Abs(d.AttackSpeed - 1f) > 0.001f) parts.Add(Loc.T("stat.atk") + " ×" + d.AttackSpeed.ToString("F2"));
            if (d.Defense > 0f) parts.Add(Loc.T("stat.def") + " +" + d.Defense.ToString("F0"));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Creates the label and then positions it at pos with the size box.
        /// </summary>
        private static void Label(Transform parent, string text, float size, Color color, Vector2 pos, Vector2 box,
            TextAlignmentOptions align = TextAlignmentOptions.Center, FontStyles style = FontStyles.Normal)
        {
            UiFactory.Place(UiFactory.Label(parent, text, size, color, align, style).rectTransform, pos, box);
        }

        /// <summary>
        /// The enabled flag goes to the factory and is also set as interactable here. The button
        /// text is fixed at size 19.
        /// </summary>
        private static void Btn(Transform parent, string text, Action click, Vector2 pos, Vector2 size, bool enabled)
        {
            UnityEngine.UI.Button button = UiFactory.Button(parent, text, click, size, enabled);
            UiFactory.Place((RectTransform)button.transform, pos, size);
            button.interactable = enabled;
            button.GetComponentInChildren<TextMeshProUGUI>().fontSize = 19f;
        }

        /// <summary>
        /// Keeps the last message in LastToast before it is shown on the HUD.
        /// </summary>
        private static void Toast(string text)
        {
            LastToast = text;
            CityHud.Toast(text);
        }

        public static void CampaignChapters()
        {
            List<NPCDialogueSystem.Choice> choices = CampaignData.Chapters.Select((c, i) =>
            {
                string id = c.Id;
                string mark = !c.Available ? "· " : Game.Chapter(id).Done ? "★ " : "► ";
                string tail = c.Available
                    ? "  " + Loc.T("camp.progress", Game.Chapter(id).Completed)
                    : "  " + Loc.T("camp.locked");
                return new NPCDialogueSystem.Choice(mark + Loc.T("camp.chapterN", Roman(i + 1), Loc.T(c.Key)) + tail,
                    () => CampaignChapter(id), c.Available);
            }).ToList();
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkMaster, true));
            Say("city.npcMaster", Loc.T("camp.chooseChapter"), choices);
        }

        /// <summary>
        /// Any index past 10 shows as X, and 0 or below shows as I, because of the clamp.
        /// </summary>
        private static string Roman(int n)
        {
            return new[] { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" }[Mathf.Clamp(n - 1, 0, 9)];
        }

        /// <summary>
        /// Only the next level can be chosen. Earlier levels, and level 10 once the chapter is
        /// done, are starred. Later levels show "· ".
        /// </summary>
        public static void CampaignChapter(string chapterId)
        {
            CampaignChapterDef chapter = CampaignData.Chapter(chapterId);
            ChapterProgress progress = Game.Chapter(chapterId);
            int next = Game.NextLevel(chapterId);
            var choices = new List<NPCDialogueSystem.Choice>();
            foreach (CampaignLevelDef level in chapter.Levels)
            {
                int n = level.N;
                string mark = n <= progress.Completed || (n == 10 && progress.Done) ? "★ "
                    : n == next ? "► "
                    : "· ";
                choices.Add(new NPCDialogueSystem.Choice(mark + Loc.T("camp.levelN", n, Loc.T(level.Key)),
                    () => CampaignLevel(chapterId, n, null), n == next));
            }
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), CampaignChapters, true));
            string line = Loc.T("camp.chapterLine", Loc.T(chapter.Key), progress.Completed)
                + (progress.Done
                    ? "\n" + Loc.T("camp.chapterDone", Loc.T("title.chieftainSlayer")) + "  " + Loc.T("camp.nextLocked")
                    : "");
            Say("city.npcMaster", line, choices);
        }

        /// <summary>
        /// A level that cannot be prepared returns to the chapter list. Fighters here must be fit
        /// and not training, and an unsuitable requested gladiator is replaced by the first one
        /// that qualifies.
        /// </summary>
        public static void CampaignLevel(string chapterId, int level, string gladiatorId)
        {
            BattleSession s = Game.PrepareCampaign(chapterId, level);
            if (s == null)
            {
                CampaignChapter(chapterId);
                return;
            }
            List<GladiatorData> fit = Game.State.Gladiators.Where(x => Game.IsFit(x) && !Game.IsTraining(x)).ToList();
            GladiatorData g = Game.Gladiator(gladiatorId) ?? fit.FirstOrDefault();
            if (g != null && !fit.Contains(g)) g = fit.FirstOrDefault();
            int idx = g != null ? fit.IndexOf(g) : -1;
            var choices = new List<NPCDialogueSystem.Choice>();
            if (fit.Count > 1)
            {
                choices.Add(new NPCDialogueSystem.Choice("◀", () => CampaignLevel(chapterId, level, fit[(idx - 1 + fit.Count) % fit.Count].Id), true));
                choices.Add(new NPCDialogueSystem.Choice("▶", () => CampaignLevel(chapterId, level, fit[(idx + 1) % fit.Count].Id), true));
            }
            // Level 10 is the boss level. It requires at least two fit gladiators on the roster,
            // counted without the training check, and adds a hint to the line when there are
            // fewer.
            bool boss = level == 10;
            bool enoughFighters = !boss || !(Game.State.Gladiators.Count(x => Game.IsFit(x)) < 2);
            // On the boss level, Fight opens a warning first. Other levels start at once.
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.fight"), () =>
            {
                if (boss)
                {
                    BossWarning(chapterId, g.Id);
                    return;
                }
                StartCampaignBattle(chapterId, level, g.Id);
            }, g != null & enoughFighters));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), () => CampaignChapter(chapterId), true));
            string line = Loc.T("camp.levelLine", level, Loc.T("camp.t" + level.ToString()))
                + "\n" + Loc.T("camp.t" + level.ToString() + ".d")
                + (boss && !enoughFighters ? "\n" + Loc.T("camp.needTwo") : "");
            Say("city.npcMaster", line, choices, area => Matchup(area, g, s));
        }

        /// <summary>
        /// The line depends on whether this chapter has a sacrifice recorded. Either way,
        /// confirming starts the level 10 battle and Back returns to the level screen.
        /// </summary>
        private static void BossWarning(string chapterId, string gladiatorId)
        {
            GladiatorData g = Game.Gladiator(gladiatorId);
            ChapterProgress progress = Game.Chapter(chapterId);
            List<GladiatorData> team = Game.BossTeam(gladiatorId);
            string line = progress.Sacrificed
                ? Loc.T("camp.bossAgain", team.Count + 1)
                : Loc.T("camp.bossWarn", Names.Get(g.NameIndex, Loc.IsRussian), team.Count);
            Say("city.npcMaster", line, new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice(Loc.T(progress.Sacrificed ? "camp.bossGo" : "camp.bossConfirm"),
                    () => StartCampaignBattle(chapterId, 10, gladiatorId), true),
                new NPCDialogueSystem.Choice(Loc.T("city.back"), () => CampaignLevel(chapterId, 10, gladiatorId), true)
            });
        }

        /// <summary>
        /// Each refusal sets a short code in LastCampaignError. Only the training refusal also
        /// shows a toast.
        /// </summary>
        public static bool StartCampaignBattle(string chapterId, int level, string gladiatorId)
        {
            LastCampaignError = null;
            GladiatorData g = Game.Gladiator(gladiatorId);
            if (g == null || !Game.IsFit(g))
            {
                LastCampaignError = "unfit";
                return false;
            }
            if (Game.IsTraining(g))
            {
                Toast(Loc.T("err.training"));
                LastCampaignError = "training";
                return false;
            }
            // The level must be the chapter's next unplayed level. Earlier or later levels are
            // refused as "locked".
            if (level != Game.NextLevel(chapterId))
            {
                LastCampaignError = "locked";
                return false;
            }
            BattleSession session = Game.PrepareCampaign(chapterId, level);
            if (session == null)
            {
                LastCampaignError = "no session";
                return false;
            }
            // A boss fight needs at least one companion from Game.BossTeam. It is set up on the
            // session before the lead gladiator is assigned.
            if (level == 10)
            {
                if (Game.BossTeam(gladiatorId).Count < 1)
                {
                    LastCampaignError = "team";
                    Toast(Loc.T("camp.needTwo"));
                    return false;
                }
                Game.SetupBossFight(session, gladiatorId);
            }
            session.GladiatorId = g.Id;
            Game.Save();
            NPCDialogueSystem.Close();
            bool ok = false;
            CityController.GoToArena(() => { ok = ArenaController.StartBattle(session); });
            if (!ok)
            {
                LastCampaignError = ArenaController.LastError;
                Log.Warn("[City] campaign battle did not start: " + ArenaController.LastError);
                CityController.Enter("arena");
            }
            return ok;
        }

        /// <summary>
        /// A null session is shown as bankruptcy. Otherwise the squad is pruned, and if it ends up
        /// empty it is seeded with the first gladiator who can fight, so the screen opens with a
        /// valid pick when possible.
        /// </summary>
        public static void TeamMenu()
        {
            BattleSession s = Game.PrepareEndless();
            if (s == null)
            {
                Say("city.npcMaster", Loc.T("err.bankrupt"), new List<NPCDialogueSystem.Choice> { Leave() });
                return;
            }
            Squad.RemoveAll(id => !Game.CanFight(Game.Gladiator(id)));
            if (Squad.Count == 0)
            {
                GladiatorData first = Game.State.Gladiators.FirstOrDefault(x => Game.CanFight(x));
                if (first != null) Squad.Add(first.Id);
            }
            var choices = new List<NPCDialogueSystem.Choice>();
            foreach (GladiatorData k in Game.State.Gladiators)
            {
                string id = k.Id;
                bool canFight = Game.CanFight(k);
                bool on = Squad.Contains(id);
                string why = canFight ? "" : Game.IsTraining(k) ? " — " + Loc.T("team.training") : " — " + Loc.T("team.hurt");
                // Each roster row toggles membership and redraws. Adding stops at four. A row is
                // enabled only if the gladiator can fight and is either already picked or there is
                // room.
                choices.Add(new NPCDialogueSystem.Choice(
                    (on ? "[x] " : "[  ] ") + Names.Get(k.NameIndex, Loc.IsRussian) + "  "
                    + Loc.T("team.row", k.Level, Mathf.RoundToInt(Game.Effective(k).Health)) + why,
                    () =>
                    {
                        if (on) Squad.Remove(id);
                        else if (Squad.Count < 4) Squad.Add(id);
                        TeamMenu();
                    }, canFight && (on || Squad.Count < 4)));
            }
            // The label shows squad size against the enemy count (the lead opponent plus the
            // team). The list is copied so later toggles do not change the squad being sent.
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("team.fight", Squad.Count, 1 + s.TeamOpponents.Count),
                () => StartTeamBattle(Squad.ToList()), Squad.Count >= 1));
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkMaster, true));
            float enemyPower = Game.EnemyPower(s);
            float squadPower = Game.SquadPower(Squad.Select(id => Game.Gladiator(id)));
            int threat = EndlessDifficultyManager.ThreatLevel(enemyPower, squadPower);
            // The reward scale is 1.2 × enemy power / squad power, clamped to 0.5–1, with squad
            // power counted as at least 1. For example, enemy 100 and squad 150 give 0.8.
            double scale = Math.Max(0.5, Math.Min(1d, 1.2 * enemyPower / Math.Max(1f, squadPower)));
            // The preview rounds to the nearest 5, preferring the base reward when it is set. For
            // example, 230 × 0.8 = 184, and 184 / 5 = 36.8, which rounds to 37 and gives 185.
            // Math.Round rounds halves to even, so 2.5 steps become 2.
            int gold = (int)(Math.Round((s.BaseRewardGold > 0 ? s.BaseRewardGold : s.RewardGold) * scale / 5d) * 5d);
            string line = Loc.T("team.line", Game.Career.Round, 1 + s.TeamOpponents.Count,
                Loc.T("endless.threat" + threat.ToString()), gold, s.RewardXp);
            Say("city.npcMaster", line, choices, area => TeamCards(area, s));
        }

        /// <summary>
        /// One line per enemy, the lead opponent first. Each line shows full name, level, health
        /// computed from the listed gear, and the gear names. Unknown item ids are dropped. Lines
        /// are 34 units apart, starting at y = 190.
        /// </summary>
        private static void TeamCards(RectTransform area, BattleSession s)
        {
            var enemies = new List<KeyValuePair<GladiatorData, List<string>>>
            {
                new KeyValuePair<GladiatorData, List<string>>(s.Opponent, s.OpponentItems)
            };
            enemies.AddRange(s.TeamOpponents.Select(t => new KeyValuePair<GladiatorData, List<string>>(t.Opponent, t.Items)));
            Label(area, Loc.T("team.enemies"), 24f, Theme.Loss, new Vector2(0f, 230f), new Vector2(1000f, 34f), TextAlignmentOptions.Center, FontStyles.Normal);
            for (int n = 0; n < enemies.Count; n++)
            {
                GladiatorData enemy = enemies[n].Key;
                List<ItemDefinition> gear = enemies[n].Value.Select(id => Game.Def(id)).Where(d => d != null).ToList();
                StatBlock stats = Formulas.Effective(Game.Config, enemy, gear);
                string gearText = gear.Count == 0
                    ? Loc.T("team.noGear")
                    : string.Join(", ", gear.Select(d => Loc.Name(d)).ToArray());
                Label(area, string.Format("{0} — {1}, {2}: {3:F0}, {4}",
                        GameSession.FullName(enemy, Loc.IsRussian), Loc.T("team.lvl", enemy.Level), Loc.T("stat.hp"), stats.Health, gearText),
                    18f, Theme.Parchment, new Vector2(0f, 190 - n * 34), new Vector2(1000f, 32f), TextAlignmentOptions.Center, FontStyles.Normal);
            }
        }

        /// <summary>
        /// Refuses an empty or null squad. The first id leads the battle, and the rest are passed
        /// to SetupSquad as teammates.
        /// </summary>
        public static bool StartTeamBattle(List<string> squad)
        {
            LastTeamError = null;
            BattleSession s = Game.PrepareEndless();
            if (s == null || squad == null || squad.Count == 0)
            {
                LastTeamError = "no session";
                return false;
            }
            // A setup error is stored, shown as a toast, and the city stays as it is.
            OpResult result = Game.SetupSquad(s, squad[0], squad.Skip(1));
            if (!result.Ok)
            {
                LastTeamError = result.Error;
                Toast(Loc.T(result.Error));
                return false;
            }
            s.GladiatorId = squad[0];
            Game.Save();
            NPCDialogueSystem.Close();
            bool ok = false;
            CityController.GoToArena(() => { ok = ArenaController.StartBattle(s); });
            if (!ok)
            {
                LastTeamError = ArenaController.LastError;
                Log.Warn("[City] team battle did not start: " + ArenaController.LastError);
                CityController.Enter("arena");
            }
            return ok;
        }

        /// <summary>
        /// An empty MonoBehaviour whose only job is to give the static class somewhere to run
        /// coroutines.
        /// </summary>
        private class Runner : MonoBehaviour
        {
        }
    }
}
