/*
 * Draws and drives the game's hub overlay: one canvas with a fixed frame (title, gold, roster, tab
 * row, status line, mode, back and invite buttons) and a content area that is wiped and redrawn
 * from scratch on every Rebuild. All view state (tab, selected gladiator, difficulty, page
 * numbers, picker slot, confirm flags, status text) lives in static fields, so it survives Close
 * and is restored by the next Open. Buttons call game-session operations, feed each OpResult
 * through Apply into the status line, and then rebuild. In endless mode Rebuild first checks
 * bankruptcy and may replace the whole tab view with the bankruptcy summary or the career history,
 * and the School and Arena tabs swap to their endless versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.TabsBridge;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GladiatorManager.UI
{
    /// <summary>The hub: school, market, barracks, forge and arena, all from one screen.</summary>
    internal class HubScreen : MonoBehaviour
    {
        /// <summary>
        /// Declaration order matters: BuildFrame lays out one tab button per value in this order,
        /// and Rebuild pairs _tabButtons[i] with the i-th enum value to highlight the current tab.
        /// </summary>
        public enum Tab { School, Market, Barracks, Forge, Arena }

        /// <summary>
        /// The one live hub, or null when closed; every static entry point checks it before
        /// rebuilding, so calling them while closed only updates the stored state below.
        /// </summary>
        private static HubScreen _instance;
        /// <summary>
        /// The static fields below outlive the MonoBehaviour, so reopening the hub returns to the
        /// same tab, selection, difficulty and page numbers.
        /// </summary>
        private static Tab _tab = Tab.School;
        private static string _selectedGladiator;
        private static Difficulty _difficulty = Difficulty.Easy;
        private static string _status = "";
        private static bool _forgeArmour;
        private static int _listPage;
        private static int _shopPage;
        private static int _invPage;
        private static int _pickPage;
        /// <summary>
        /// Slot whose equipment picker is open in the barracks, or null when no picker is shown;
        /// Escape and tab or gladiator changes reset it to null.
        /// </summary>
        private static EquipmentSlot? _picking;
        /// <summary>
        /// First click on the school's new-game button only sets this and rebuilds with a wider
        /// confirm button; the second click actually starts the new game.
        /// </summary>
        private static bool _confirmNewGame;
        private static bool _statusError;

        private RectTransform _content;
        private TextMeshProUGUI _goldLabel;
        private TextMeshProUGUI _rosterLabel;
        private TextMeshProUGUI _statusLabel;
        private TextMeshProUGUI _titleLabel;
        private Button _modeButton;
        private readonly List<Button> _tabButtons = new List<Button>();
        /// <summary>
        /// Barracks roster list shows 8 names per page; the forge shop and inventory columns show 7
        /// rows per page, and the equipment picker uses a fixed 6.
        /// </summary>
        private const int ListPageSize = 8;
        private const int RowPageSize = 7;

        /// <summary>When the career is over, the screen shows the final record instead of a school.</summary>
        public static bool ShowingBankruptcy =>
            _instance != null && Mod.InEndless && Game != null && Game.Career != null
            && Game.Career.Bankrupt && !_endlessHistory;

        /// <summary>
        /// Refused while a battle is running or when Mod.UseEndless rejects the switch; on success
        /// the selection, confirm flags, history view and status are all reset so nothing from the
        /// other mode carries over.
        /// </summary>
        public static void SwitchMode(bool endless)
        {
            if (ArenaController.IsBusy) return;
            if (!Mod.UseEndless(endless)) return;
            _selectedGladiator = null;
            // Chained assignment clears all three flags in one statement.
            _confirmNewGame = _confirmNewCareer = _endlessHistory = false;
            _status = "";
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>
        /// Same two-click confirm pattern as _confirmNewGame, but for starting a new endless
        /// career.
        /// </summary>
        private static bool _confirmNewCareer;
        /// <summary>
        /// When true and the career is bankrupt, Rebuild shows the full history list instead of the
        /// bankruptcy summary.
        /// </summary>
        private static bool _endlessHistory;

        /// <summary>
        /// Skips the confirmation step entirely by passing confirmed: true.
        /// </summary>
        public static void ClickNewCareer()
        {
            if (_instance != null) _instance.NewCareer(confirmed: true);
        }

        public static void ClickHistory(bool on)
        {
            _endlessHistory = on;
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>
        /// Called with confirmed false from the endless school button, so the first press only
        /// flips _confirmNewCareer and redraws; the next press (or any call with confirmed true)
        /// resets the game and reports the starting gold from the fresh state.
        /// </summary>
        private void NewCareer(bool confirmed)
        {
            if (!confirmed && !_confirmNewCareer)
            {
                _confirmNewCareer = true;
                Rebuild();
                return;
            }
            _confirmNewCareer = false;
            _endlessHistory = false;
            Game.NewGame();
            _selectedGladiator = null;
            _status = Loc.T("endless.started", Game.State.Gold);
            _statusError = false;
            Rebuild();
        }

        /// <summary>
        /// Overwrites the gold and roster labels that Rebuild set in school form, replacing max
        /// roster with the career round and the count of fit gladiators.
        /// </summary>
        private void BuildEndlessHeader()
        {
            var state = Game.State;
            // Count(Game.IsFit) passes the method group as the predicate, so fit is the number of
            // gladiators for which IsFit returns true.
            var fit = state.Gladiators.Count(Game.IsFit);
            _goldLabel.text = Loc.T("hub.gold", state.Gold);
            _rosterLabel.text = Loc.T("endless.top", Game.Career.Round, state.Gladiators.Count, fit);
        }

        private void BuildEndlessSchool()
        {
            var state = Game.State;
            var career = Game.Career;
            var stats = career.Stats;
            var fit = state.Gladiators.Count(Game.IsFit);
            // The bankruptcy evaluation supplies the warning line below: its ReasonKey is shown
            // when set, otherwise the "bk.fit" text, coloured as a win when at least one gladiator
            // is fit and gold otherwise.
            var bk = BankruptcyManager.Evaluate(Game);
            // Best gladiator name is stored in both languages on the career and picked by the
            // current locale; with no wins recorded the "none" text is used instead.
            var legend = career.BestGladiatorWins > 0
                ? (Loc.IsRussian ? career.BestGladiatorNameRu : career.BestGladiatorNameEn) + " (" + career.BestGladiatorWins + ")"
                : Loc.T("school.none");

            Text(_content, Loc.T("endless.summary",
                    career.Round, state.Gold, state.Gladiators.Count, fit, stats.CurrentStreak, stats.BestStreak,
                    stats.Wins, stats.Losses, stats.Draws, stats.GoldEarned, stats.GoldSpent,
                    stats.GladiatorsHired, stats.GladiatorsDied, legend),
                26, Theme.Parchment, -390, 60, 760, 470, TextAlignmentOptions.TopLeft);

            Text(_content, Loc.T(bk.ReasonKey ?? "bk.fit"), 22,
                bk.FitGladiators > 0 ? Theme.Win : Theme.Gold, -390, -205, 760, 60, TextAlignmentOptions.TopLeft);

            // Right half of the content area shows the 8 most recent bouts.
            BuildHistoryBox(400, 70, 760, 460, 8);

            // Button width grows from 340 to 640 while the confirm prompt is showing, to fit the
            // longer text.
            Button(_content, Loc.T(_confirmNewCareer ? "endless.confirmNew" : "endless.newCareer"),
                () => NewCareer(false), 0, -275, _confirmNewCareer ? 640 : 340, 58, enabled: true);
        }

        /// <summary>
        /// Draws a bordered box titled with the total battles fought, then up to rows entries from
        /// the career history, newest first. Row height splits the box below its 90-unit header
        /// evenly, e.g. h 460 and 8 rows give (460 - 90) / 8 = 46.25 per row, with the first row
        /// placed 80 units below the top edge.
        /// </summary>
        private void BuildHistoryBox(float x, float y, float w, float h, int rows)
        {
            var career = Game.Career;
            var box = Box(_content, x, y, w, h, Theme.Stone, Theme.BronzeDark);
            Text(box, Loc.T("endless.history") + "  (" + career.Stats.BattlesFought + ")", 28, Theme.Gold,
                0, h / 2f - 34, w - 40, 44, TextAlignmentOptions.Center, FontStyles.Bold);

            if (career.History.Count == 0)
            {
                Text(box, Loc.T("endless.noHistory"), 22, Theme.Muted, 0, 0, w - 60, 80);
                return;
            }

            // Reverse on a copy via AsEnumerable so the stored history keeps its oldest-first
            // order.
            var recent = career.History.AsEnumerable().Reverse().Take(rows).ToList();
            var rowH = (h - 90) / rows;
            for (var i = 0; i < recent.Count; i++)
            {
                var e = recent[i];
                var res = Loc.T(e.Result == DuelResult.Win ? "result.win"
                    : e.Result == DuelResult.Loss ? "result.loss" : "result.draw");
                var line = Loc.T("endless.historyEntry", e.Round,
                    Loc.IsRussian ? e.GladiatorNameRu : e.GladiatorNameEn,
                    Loc.IsRussian ? e.OpponentNameRu : e.OpponentNameEn,
                    res, e.Gold) + (e.Champion ? " ★" : "") + (e.Died ? " †" : "");
                // Only wins use the normal text colour; losses and draws both get the reddish
                // tint.
                var col = e.Result == DuelResult.Win ? Theme.Parchment : new Color(0.95f, 0.6f, 0.5f);
                Text(box, line, 18, col, 0, h / 2f - 80 - i * rowH, w - 40, rowH, TextAlignmentOptions.Left);
            }
        }

        /// <summary>
        /// PrepareEndless returns the current endless bout (or null, in which case nothing is
        /// drawn). The opponent column is drawn before the roster check so the enemy and reward
        /// stay visible even when the school has no fighters.
        /// </summary>
        private void BuildEndlessArena()
        {
            var state = Game.State;
            var career = Game.Career;
            var bout = Game.PrepareEndless();
            if (bout == null) return;

            var title = Loc.T("endless.round", career.Round);
            // Champion bouts append a gold-coloured rich-text suffix naming the champion style,
            // which is itself a localisation key.
            if (bout.Champion) title += "  ·  <color=#E3B35A>" + Loc.T("endless.champion") + ": "
                                        + Loc.T(bout.ChampionStyle) + "</color>";
            Text(_content, title, 32, Theme.Gold, 0, 300, 1200, 50, TextAlignmentOptions.Center, FontStyles.Bold);

            var oppStats = Game.OpponentStats(bout);
            var oppItems = bout.OpponentItems.Select(Game.Def).Where(x => x != null).ToList();
            var oppPower = Game.OpponentPower(bout);
            Column(450, Loc.T("arena.enemy"), bout.Opponent, oppStats, oppItems, oppPower, "endless:opp:" + bout.SessionId, Team.Blue);

            if (state.Gladiators.Count == 0)
            {
                Text(_content, Loc.T("endless.noFighters"), 26, Theme.Muted, -450, 0, 600, 200);
                Text(_content, Loc.T("endless.reward", bout.RewardGold, bout.RewardXp, EndlessEconomyBalancer.LossPurse(Game.Endless, bout.RewardGold)),
                    22, Theme.Gold, 0, -225, 1300, 40);
                return;
            }

            // Falls back to the first gladiator when the stored id no longer resolves, and writes
            // the result back so the arrows and StartBattle use the same fighter.
            var g = Game.Gladiator(_selectedGladiator) ?? state.Gladiators[0];
            _selectedGladiator = g.Id;
            var index = state.Gladiators.IndexOf(g);
            // Adding Count before the modulo keeps the index non-negative, e.g. index 0 of 3 wraps
            // to 2; the arrows are disabled with a single gladiator.
            Button(_content, "◀", () => SelectGladiator(state.Gladiators[(index - 1 + state.Gladiators.Count) % state.Gladiators.Count].Id),
                -720, 300, 64, 50, enabled: state.Gladiators.Count > 1);
            Button(_content, "▶", () => SelectGladiator(state.Gladiators[(index + 1) % state.Gladiators.Count].Id),
                -180, 300, 64, 50, enabled: state.Gladiators.Count > 1);

            var eff = Game.Effective(g);
            var weapons = Game.EquippedDefs(g).ToList();
            var power = Game.PowerOf(g);
            Column(-450, Loc.T("arena.yours"), g, eff, weapons, power, "endless:me:" + g.Id, Team.Red);

            // Threat is judged against the strongest fit gladiator's power; DefaultIfEmpty(0)
            // avoids Max throwing on an empty set, and a zero result falls back to the selected
            // gladiator's power.
            var strongest = state.Gladiators.Where(Game.IsFit).Select(Game.PowerOf).DefaultIfEmpty(0).Max();
            var threat = EndlessDifficultyManager.ThreatLevel(oppPower, strongest > 0 ? strongest : power);
            Text(_content, Loc.T("arena.vs"), 36, Theme.Bronze, 0, 60, 260, 60, TextAlignmentOptions.Center, FontStyles.Bold);
            // The threat number is appended to the key ("endless.threat" + level) to pick its
            // label, and levels 2 and above are drawn in the loss colour.
            Text(_content, Loc.T("endless.threat", Loc.T("endless.threat" + threat)), 22,
                threat >= 2 ? Theme.Loss : Theme.Parchment, 0, 10, 280, 60, TextAlignmentOptions.Center);
            Text(_content, Loc.T("arena.chance", WinChance(power, oppPower)), 18, Theme.Muted, 0, -40, 260, 50);

            var fit = Game.IsFit(g);
            if (fit)
                Text(_content, Loc.T("endless.reward", bout.RewardGold, bout.RewardXp, EndlessEconomyBalancer.LossPurse(Game.Endless, bout.RewardGold)),
                    22, Theme.Gold, 0, -225, 1300, 40);
            else
                Text(_content, Game.IsMaimed(g) ? Loc.T("inj.maimed") : Loc.T("inj.recovering", Game.DaysToRecover(g)),
                    24, Theme.Loss, 0, -225, 1300, 40);

            // Start stays disabled while another battle is active or the selected gladiator is
            // unfit.
            Button(_content, Loc.T("arena.start"), () => StartBattle(), 0, -285, 380, 60,
                primary: true, enabled: state.Active == null && fit);
        }

        /// <summary>
        /// Binds the selected gladiator to the prepared endless session and saves before launching,
        /// so the assignment is on disk before the battle begins. On failure the hub stays open and
        /// shows ArenaController.LastError (or "err.gone") as an error; on success the hub closes.
        /// </summary>
        private bool StartEndlessBattle()
        {
            var g = Game.Gladiator(_selectedGladiator);
            var session = Game.PrepareEndless();
            if (g == null || session == null) return false;
            session.GladiatorId = g.Id;
            Game.Save();
            if (!ArenaController.StartBattle(session))
            {
                _status = Loc.T(ArenaController.LastError ?? "err.gone");
                _statusError = true;
                Rebuild();
                return false;
            }
            _status = "";
            Close();
            return true;
        }

        /// <summary>
        /// Replaces every tab while the endless career is bankrupt, showing the final statistics
        /// and offering a new career, the main menu or the history view.
        /// </summary>
        private void BuildBankruptcy()
        {
            var state = Game.State;
            var career = Game.Career;
            var stats = career.Stats;

            Text(_content, Loc.T("bk.title"), 56, Theme.Loss, 0, 280, 1500, 80, TextAlignmentOptions.Center, FontStyles.Bold);

            var legend = career.BestGladiatorWins > 0
                ? (Loc.IsRussian ? career.BestGladiatorNameRu : career.BestGladiatorNameEn) + " (" + career.BestGladiatorWins + ")"
                : Loc.T("school.none");
            Text(_content, Loc.T("bk.stats",
                    stats.BattlesFought, stats.Wins, stats.Losses, stats.HighestRound,
                    stats.GoldEarned, stats.GoldSpent, stats.GladiatorsHired, stats.GladiatorsDied,
                    legend, stats.BestStreak),
                28, Theme.Parchment, 0, 20, 900, 420, TextAlignmentOptions.TopLeft);

            Text(_content, Loc.T("bk.why", state.Gold), 22, Theme.Muted, 0, -200, 1300, 40);

            // Bypasses the two-click confirm, since the career is already over.
            Button(_content, Loc.T("bk.newCareer"), () => NewCareer(confirmed: true), -420, -275, 360, 60, primary: true, enabled: true);
            Button(_content, Loc.T("bk.menu"), Close, 0, -275, 360, 60, enabled: true);
            Button(_content, Loc.T("bk.history"), () => ClickHistory(true), 420, -275, 360, 60, enabled: true);
        }

        /// <summary>
        /// Full-width history with 12 rows; its close button returns to the bankruptcy summary.
        /// </summary>
        private void BuildEndlessHistoryView()
        {
            BuildHistoryBox(0, 30, 1500, 560, 12);
            Button(_content, Loc.T("barracks.close"), () => ClickHistory(false), 0, -300, 300, 50, enabled: true);
        }

        /// <summary>
        /// Every read of game data goes through Mod.Session; Rebuild does nothing while it is null.
        /// </summary>
        private static GameSession Game => Mod.Session;

        /// <summary>True while the hub is on screen.</summary>
        public static bool IsOpen => _instance != null;

        /// <summary>The tab the hub currently shows.</summary>
        public static Tab CurrentTab => _tab;

        /// <summary>The gladiator the hub is inspecting.</summary>
        public static string SelectedGladiator => _selectedGladiator;

        /// <summary>
        /// Reopens on whichever tab was last shown.
        /// </summary>
        public static void Open() => Open(_tab);

        /// <summary>
        /// When the hub is already open this only switches tab and redraws; otherwise it creates
        /// the overlay canvas, attaches the component, builds the fixed frame once and then fills
        /// the content.
        /// </summary>
        public static void Open(Tab tab)
        {
            _tab = tab;
            if (_instance != null)
            {
                _instance.Rebuild();
                return;
            }
            var canvas = UiFactory.CreateOverlayCanvas("GladiatorManager_Hub");
            _instance = canvas.gameObject.AddComponent<HubScreen>();
            _instance.BuildFrame(canvas.transform);
            _instance.Rebuild();
        }

        /// <summary>
        /// Previews are cleared even if the hub was not open. Clearing _instance right after
        /// Destroy means OnDestroy, which Unity runs later, sees a different instance and does
        /// nothing.
        /// </summary>
        public static void Close()
        {
            PreviewStage.ClearAll();
            if (_instance == null) return;
            Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        /// <summary>Switches between the hub's tabs.</summary>
        public static void ShowTab(Tab tab)
        {
            // Changing tab always closes the picker and cancels a pending new-game confirmation.
            _tab = tab;
            _picking = null;
            _confirmNewGame = false;
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>Selects which gladiator the hub is currently inspecting.</summary>
        public static void SelectGladiator(string id)
        {
            _selectedGladiator = id;
            _picking = null;
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>Sets the difficulty tier the hub shows.</summary>
        public static void SelectDifficulty(Difficulty d)
        {
            _difficulty = d;
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>Opens the equipment picker for one slot, or closes it.</summary>
        public static void OpenPicker(EquipmentSlot? slot)
        {
            _picking = slot;
            _pickPage = 0;
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>Starts the battle the hub is showing. Returns false if it could not.</summary>
        public static bool ClickStartBattle()
        {
            return _instance != null && _instance.StartBattle();
        }

        /// <summary>Sets the status line shown under the arena controls.</summary>
        public static void SetStatus(string text, bool error)
        {
            _status = text ?? "";
            _statusError = error;
            if (_instance != null) _instance.Rebuild();
        }

        /// <summary>The status line the hub currently shows.</summary>
        public static string Status => _status;

        /// <summary>
        /// Builds the parts that persist for the hub's lifetime; Rebuild only refreshes their text
        /// and colours and never recreates them.
        /// </summary>
        private void BuildFrame(Transform root)
        {
            UiFactory.FullScreen(root, "Dim", Theme.Dim);
            var panel = UiFactory.Panel(root, "Panel", Theme.Stone, new Vector2(1680, 980), Theme.Bronze);

            _titleLabel = Text(panel, Loc.T("hub.title"), 52, Theme.Gold, 0, 440, 1000, 70, TextAlignmentOptions.Center, FontStyles.Bold);
            _goldLabel = Text(panel, "", 28, Theme.Gold, -620, 440, 400, 50, TextAlignmentOptions.Left, FontStyles.Bold);
            _rosterLabel = Text(panel, "", 26, Theme.Parchment, 620, 440, 400, 50, TextAlignmentOptions.Right);
            var sep = UiFactory.Rect(panel, "Divider");
            sep.gameObject.AddComponent<Image>().color = Theme.BronzeDark;
            UiFactory.Place(sep, new Vector2(0, 398), new Vector2(1620, 3));

            var tabNames = Enum.GetValues(typeof(Tab));
            // Five tab buttons at x = -620 + i * 310 span -620 to 620; the enum value is copied
            // into a local so each lambda captures its own tab.
            for (var i = 0; i < tabNames.Length; i++)
            {
                var tab = (Tab)tabNames.GetValue(i);
                var b = Button(panel, Loc.T("tab." + tab.ToString().ToLowerInvariant()),
                    () => ShowTab(tab), -620 + i * 310, 350, 290, 58);
                _tabButtons.Add(b);
            }

            // All per-tab widgets are parented here, which is what lets Rebuild clear a view by
            // destroying this rect's children.
            _content = UiFactory.Rect(panel, "Content");
            UiFactory.Place(_content, new Vector2(0, -40), new Vector2(1620, 680));
            _content.gameObject.AddComponent<Image>().color = Theme.StoneLight;
            var outline = _content.gameObject.AddComponent<Outline>();
            outline.effectColor = Theme.BronzeDark;
            outline.effectDistance = new Vector2(2, -2);

            _statusLabel = Text(panel, "", 24, Theme.Parchment, -60, -428, 640, 50, TextAlignmentOptions.Left);
            // Whether the mode button is clickable is fixed here from whether an endless career
            // exists; Rebuild only changes its label.
            _modeButton = Button(panel, "", () => SwitchMode(!Mod.InEndless), -620, -428, 360, 60, primary: false, enabled: Mod.EndlessCareer != null);
            Button(panel, Loc.T("hub.back"), Close, 620, -428, 320, 60);
            var discord = Button(panel, Loc.T("hub.discord"), DiscordInvite.ClickJoin, 380, -428, 140, 60);
            // The invite button gets its own fill and white, smaller label text so it stands apart
            // from the themed buttons.
            discord.targetGraphic.color = new Color32(88, 101, 242, 255);
            discord.GetComponentInChildren<TextMeshProUGUI>().color = Color.white;
            discord.GetComponentInChildren<TextMeshProUGUI>().fontSize = 22;
            Text(panel, Loc.T("hub.version", "0.2.0"), 18, Theme.Muted, 620, 400, 400, 28, TextAlignmentOptions.Right);
        }

        /// <summary>
        /// Redraws the whole content area from the static state. Loc.BeginFrame and EndFrame
        /// bracket all localisation lookups, with EndFrame in finally so it runs even when a
        /// builder throws; any exception is logged and swallowed, leaving a partly drawn view
        /// rather than breaking the UI.
        /// </summary>
        private void Rebuild()
        {
            if (Game == null) return;
            Loc.BeginFrame();
            try
            {
                // Old widgets are destroyed, not reused; every builder below creates fresh ones.
                foreach (Transform child in _content) Object.Destroy(child.gameObject);

                var state = Game.State;
                _goldLabel.text = Loc.T("hub.gold", state.Gold);
                _rosterLabel.text = Loc.T("hub.roster", state.Gladiators.Count, state.MaxRoster);
                _titleLabel.text = Loc.T(Mod.InEndless ? "endless.title" : "hub.title");
                _modeButton.GetComponentInChildren<TextMeshProUGUI>().text =
                    Loc.T(Mod.InEndless ? "endless.toSchool" : "endless.toEndless");
                if (Mod.InEndless) BuildEndlessHeader();
                _statusLabel.text = _status;
                _statusLabel.color = _statusError ? Theme.Loss : Theme.Win;

                var tabNames = (Tab[])Enum.GetValues(typeof(Tab));
                for (var i = 0; i < _tabButtons.Count; i++)
                {
                    // Relies on _tabButtons having been filled in enum order by BuildFrame.
                    var selected = tabNames[i] == _tab;
                    _tabButtons[i].targetGraphic.color = selected ? Theme.Leather : Theme.StoneLight;
                    _tabButtons[i].GetComponent<Outline>().effectColor = selected ? Theme.Gold : Theme.BronzeDark;
                }

                // Repairs a stale selection (sold, dead or from another save) by picking the first
                // gladiator, or null with an empty roster.
                if (_selectedGladiator == null || Game.Gladiator(_selectedGladiator) == null)
                    _selectedGladiator = state.Gladiators.FirstOrDefault()?.Id;

                if (Mod.InEndless && Game.Career != null)
                {
                    // Bankruptcy is re-evaluated on each redraw so the summary appears as soon as
                    // the career can no longer continue.
                    Game.UpdateBankruptcy(true);
                    BuildEndlessHeader();
                    // A bankrupt career returns early, so no tab content is drawn regardless of
                    // _tab.
                    if (Game.Career.Bankrupt)
                    {
                        if (_endlessHistory) BuildEndlessHistoryView();
                        else BuildBankruptcy();
                        return;
                    }
                }

                switch (_tab)
                {
                    case Tab.School: if (Mod.InEndless) BuildEndlessSchool(); else BuildSchool(); break;
                    case Tab.Market: BuildMarket(); break;
                    case Tab.Barracks: BuildBarracks(); break;
                    case Tab.Forge: BuildForge(); break;
                    case Tab.Arena: if (Mod.InEndless) BuildEndlessArena(); else BuildArena(); break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Hub rebuild failed", ex);
            }
            finally
            {
                Loc.EndFrame();
            }
        }

        /// <summary>
        /// Funnels every game operation through the status line: success shows the given text,
        /// failure shows the localised error key from the result; either way the view is redrawn to
        /// reflect the new state.
        /// </summary>
        private void Apply(OpResult r, string successText)
        {
            _status = r.Ok ? successText : Loc.T(r.Error);
            _statusError = !r.Ok;
            Rebuild();
        }

        /// <summary>
        /// Summary totals include the fallen as well as the living, so wins, losses and draws never
        /// drop when a gladiator dies.
        /// </summary>
        private void BuildSchool()
        {
            var state = Game.State;
            // The school's legend is the highest-level gladiator, ties broken by most wins.
            var leader = state.Gladiators.OrderByDescending(g => g.Level).ThenByDescending(g => g.Wins).FirstOrDefault();
            var legend = leader != null
                ? Loc.Name(leader) + " (" + Loc.T("stat.level") + " " + leader.Level + ")"
                : Loc.T("school.none");
            var wins = state.Gladiators.Sum(g => g.Wins) + state.Fallen.Sum(f => f.Gladiator.Wins);
            var losses = state.Gladiators.Sum(g => g.Losses) + state.Fallen.Sum(f => f.Gladiator.Losses);
            var draws = state.Gladiators.Sum(g => g.Draws) + state.Fallen.Sum(f => f.Gladiator.Draws);
            Text(_content, Loc.T("school.summary", state.Gold, state.Gladiators.Count, state.MaxRoster,
                    wins, losses, draws, state.BattlesFought, legend),
                30, Theme.Parchment, -390, 90, 760, 360, TextAlignmentOptions.TopLeft);
            Text(_content, Loc.T("inj.day", state.Day), 24, Theme.Muted, -390, -120, 760, 40, TextAlignmentOptions.Left);

            // The right half shows instructions until someone has died, after which it becomes a
            // memorial of the 7 most recent deaths.
            if (state.Fallen.Count == 0)
            {
                Text(_content, Loc.T("school.howto"), 26, Theme.Muted, 400, 90, 760, 360, TextAlignmentOptions.TopLeft);
            }
            else
            {
                var box = Box(_content, 400, 70, 760, 420, Theme.Stone, Theme.Loss);
                Text(box, Loc.T("memory.title") + "  (" + state.Fallen.Count + ")", 30, Theme.Gold,
                    0, 175, 700, 44, TextAlignmentOptions.Center, FontStyles.Bold);
                var recent = state.Fallen.AsEnumerable().Reverse().Take(7).ToList();
                for (var i = 0; i < recent.Count; i++)
                {
                    var f = recent[i];
                    var g = f.Gladiator;
                    var killer = Loc.IsRussian ? f.KilledByNameRu : f.KilledByNameEn;
                    // The cause is only appended when it is set and is something other than plain
                    // defeat.
                    var why = f.CauseKey != null && f.CauseKey != "cause.defeat"
                        ? " · " + Loc.T(f.CauseKey) : "";
                    var line = "† " + Loc.T("memory.entry", Loc.Name(g), g.Level, g.Wins, g.Losses, killer) + why;
                    Text(box, line, 19, Theme.Parchment, 0, 120 - i * 46, 700, 42, TextAlignmentOptions.Left);
                }
            }

            Button(_content, Loc.T(_confirmNewGame ? "school.confirm" : "school.newgame"), () =>
            {
                if (!_confirmNewGame)
                {
                    _confirmNewGame = true;
                    Rebuild();
                    return;
                }
                _confirmNewGame = false;
                Game.NewGame();
                _selectedGladiator = null;
                _status = Loc.T("school.started");
                _statusError = false;
                Rebuild();
            }, 0, -250, _confirmNewGame ? 560 : 320, 62);
        }

        /// <summary>
        /// Lays out MarketSize cards centred on zero: x = (i - (slots - 1) / 2) * 310, so 4 slots
        /// sit at -465, -155, 155 and 465. Slots past the current offer count show as sold.
        /// </summary>
        private void BuildMarket()
        {
            var state = Game.State;
            var slots = Game.Config.MarketSize;
            for (var i = 0; i < slots; i++)
            {
                var x = (i - (slots - 1) / 2f) * 310;
                var box = Box(_content, x, 30, 296, 600, Theme.Stone, Theme.BronzeDark);
                if (i >= state.Market.Count)
                {
                    Text(box, Loc.T("market.sold"), 28, Theme.Muted, 0, 0, 260, 60);
                    continue;
                }
                var offer = state.Market[i];
                var g = offer.Gladiator;
                Text(box, Loc.Name(g), 30, Theme.Gold, 0, 272, 280, 44, TextAlignmentOptions.Center, FontStyles.Bold);
                var eff = Game.Effective(g);
                // The preview is built with no items, so the signature is just the gladiator id
                // followed by a bar.
                Preview(box, 0, 140, 210, 220, "market:" + g.Id, Signature(g, System.Array.Empty<ItemDefinition>()),
                    () => FighterSpec.From(g, Array.Empty<ItemDefinition>(), eff, Loc.Name(g), Team.Red), Team.Red);
                Text(box, Loc.T("tier." + g.Tier), 19, g.Tier == Tier.Veteran ? Theme.Gold : Theme.Muted, 0, 16, 280, 26);
                Text(box, Loc.T("pers." + g.Personality), 21, Theme.Parchment, 0, -8, 280, 28, TextAlignmentOptions.Center, FontStyles.Bold);
                Text(box, StatLines(g, eff, withLevel: false), 19, Theme.Parchment, 0, -128, 250, 200, TextAlignmentOptions.TopLeft);

                // Id and name are copied into locals so the click handler does not depend on the
                // loop variables.
                var buyId = g.Id;
                var buyName = Loc.Name(g);
                // Buying needs both enough gold and a free roster place.
                var affordable = state.Gold >= offer.Price && state.Gladiators.Count < state.MaxRoster;
                Button(box, Loc.T("market.buy", offer.Price), () => Apply(Game.BuyGladiator(buyId),
                    Loc.T("market.bought", buyName)), 0, -262, 260, 54, primary: true, enabled: affordable);
            }

            Button(_content, Loc.T("market.refresh", Game.Config.MarketRefreshCost), () => Apply(Game.RefreshMarket(false),
                Loc.T("market.refreshed")), 0, -305, 420, 50, enabled: state.Gold >= Game.Config.MarketRefreshCost);
        }

        /// <summary>
        /// Multipliers print with two decimals behind a ×, flat values with none; the level line is
        /// prepended only when withLevel is true.
        /// </summary>
        private string StatLines(GladiatorData g, StatBlock eff, bool withLevel = true)
        {
            var lines = Loc.T("stat.hp") + ": " + eff.Health.ToString("F0") + "\n"
                        + Loc.T("stat.dmg") + ": ×" + eff.Damage.ToString("F2") + "\n"
                        + Loc.T("stat.atk") + ": ×" + eff.AttackSpeed.ToString("F2") + "\n"
                        + Loc.T("stat.move") + ": ×" + eff.MoveSpeed.ToString("F2") + "\n"
                        + Loc.T("stat.def") + ": " + eff.Defense.ToString("F0") + "\n"
                        + Loc.T("stat.stamina") + ": " + eff.Stamina.ToString("F0");
            return withLevel ? Loc.T("stat.level") + ": " + g.Level + "\n" + lines : lines;
        }

        /// <summary>
        /// Key for the preview's appearance: the gladiator id plus the sorted ids of its non-null
        /// items, e.g. "g7|helm,sword"; sorting makes equip order irrelevant, so only a real change
        /// of items changes the signature.
        /// </summary>
        private static string Signature(GladiatorData g, IEnumerable<ItemDefinition> items)
        {
            return g.Id + "|" + string.Join(",", items.Where(i => i != null).Select(i => i.Id).OrderBy(x => x).ToArray());
        }

        /// <summary>
        /// Wraps the preview in a dark bordered frame. Nothing more is added when PreviewStage
        /// returns no texture, and the image stays hidden until PreviewStage reports the key ready.
        /// </summary>
        private static void Preview(Transform parent, float x, float y, float w, float h,
            string key, string signature, Func<FighterSpec> spec, Team team)
        {
            var frame = Box(parent, x, y, w + 6, h + 6, new Color(0.10f, 0.09f, 0.08f), Theme.BronzeDark);
            var tex = PreviewStage.Get(key, signature, spec, team);
            if (tex == null) return;
            var rt = UiFactory.Rect(frame, "Preview");
            UiFactory.Place(rt, Vector2.zero, new Vector2(w, h));
            var raw = rt.gameObject.AddComponent<RawImage>();
            raw.texture = tex;
            raw.raycastTarget = false;
            raw.enabled = PreviewStage.IsReady(key);
            var pi = frame.gameObject.AddComponent<PreviewImage>();
            pi.Key = key;
            pi.Image = raw;
            // Crops the texture through uvRect as if it were 3:4 width to height. A wider box
            // (210×220, aspect 0.95) keeps the full width and 0.75/0.95 ≈ 0.79 of the height
            // centred; a narrower one (250×470, aspect 0.53) keeps the full height and 0.53/0.75 ≈
            // 0.71 of the width centred.
            const float target = 3f / 4f;
            var aspect = w / h;
            raw.uvRect = aspect > target
                ? new Rect(0, (1 - target / aspect) / 2, 1, target / aspect)
                : new Rect((1 - aspect / target) / 2, 0, aspect / target, 1);
        }

        /// <summary>
        /// Left column lists the roster with paging; the rest shows the selected gladiator's
        /// preview, stats, per-slot equipment, injuries and actions, and the picker overlay when a
        /// slot is being changed.
        /// </summary>
        private void BuildBarracks()
        {
            var state = Game.State;
            if (state.Gladiators.Count == 0)
            {
                Text(_content, Loc.T("barracks.empty"), 30, Theme.Muted, 0, 0, 1200, 80);
                return;
            }

            // Clamps the page after roster changes, e.g. 9 gladiators allow pages 0 and 1, so a
            // stale page 2 becomes 1.
            _listPage = Mathf.Clamp(_listPage, 0, (state.Gladiators.Count - 1) / ListPageSize);
            var visible = state.Gladiators.Skip(_listPage * ListPageSize).Take(ListPageSize).ToList();

            for (var i = 0; i < visible.Count; i++)
            {
                var g = visible[i];
                var id = g.Id;
                var b = Button(_content, Loc.Name(g) + "  ·  " + Loc.T("stat.level") + " " + g.Level,
                    () => SelectGladiator(id), -615, 280 - i * 66, 350, 58, primary: g.Id == _selectedGladiator);
                b.GetComponentInChildren<TextMeshProUGUI>().fontSize = 22;
            }
            Pager(-600, -270, _listPage, state.Gladiators.Count, ListPageSize, v => _listPage = v);

            var sel = Game.Gladiator(_selectedGladiator);
            if (sel == null) return;
            var eff = Game.Effective(sel);
            var items = Game.EquippedDefs(sel).ToList();
            Preview(_content, -275, 40, 250, 470, "barracks:" + sel.Id, Signature(sel, items),
                () => FighterSpec.From(sel, items, eff, Loc.Name(sel), Team.Red), Team.Red);

            Text(_content, Loc.Name(sel), 36, Theme.Gold, 35, 292, 290, 52, TextAlignmentOptions.Left, FontStyles.Bold);
            Text(_content, Loc.T("tier." + sel.Tier) + " · " + Loc.T("pers." + sel.Personality),
                19, Theme.Parchment, 35, 252, 290, 30, TextAlignmentOptions.Left);
            Text(_content, Loc.T("persd." + sel.Personality), 16, Theme.Muted, 35, 208, 290, 56, TextAlignmentOptions.TopLeft);
            Text(_content, Loc.T("stat.level") + " " + sel.Level + " · "
                           + Loc.T("stat.xp", sel.Xp, Formulas.XpToNext(Game.Config, sel.Level)), 19, Theme.Parchment, 35, 162, 290, 30, TextAlignmentOptions.Left);
            // Progress fraction toward the next level, e.g. 30 of 120 XP fills a quarter of the
            // bar.
            Bar(35, 140, 290, 12, Mathf.Clamp01((float)sel.Xp / Formulas.XpToNext(Game.Config, sel.Level)), Theme.Gold);
            Text(_content, Loc.T("stat.record", sel.Wins, sel.Losses, sel.Draws), 18, Theme.Parchment, 35, 112, 290, 30, TextAlignmentOptions.Left);

            Text(_content, StatLines(sel, eff, withLevel: false), 22, Theme.Parchment, 35, -45, 290, 250, TextAlignmentOptions.TopLeft);

            var slotNames = (EquipmentSlot[])Enum.GetValues(typeof(EquipmentSlot));
            for (var i = 0; i < slotNames.Length; i++)
            {
                var slot = slotNames[i];
                var row = 290 - i * 70;
                Text(_content, Loc.T("slot." + slot), 22, Theme.Muted, 270, row, 130, 50, TextAlignmentOptions.Left);
                // A missing slot leaves iid at its default; the worn text then shows a dash when
                // no definition is found.
                sel.Equipment.TryGetValue(slot, out var iid);
                var worn = Game.Def(Game.Item(iid));
                Text(_content, worn != null ? Loc.Name(worn) + "\n<size=16>" + ItemStats(worn) + "</size>" : "—",
                    22, Theme.Parchment, 465, row, 260, 64, TextAlignmentOptions.Left);
                // Local copy so each row's lambdas capture their own slot.
                var s = slot;
                var change = Button(_content, Loc.T("barracks.change"), () => { _picking = s; _pickPage = 0; Rebuild(); }, 655, row, 110, 46);
                change.GetComponentInChildren<TextMeshProUGUI>().fontSize = 19;
                if (worn != null)
                {
                    var gid = sel.Id;
                    var rm = Button(_content, Loc.T("barracks.remove"), () => Apply(Game.Unequip(gid, s), ""), 760, row, 90, 46);
                    rm.GetComponentInChildren<TextMeshProUGUI>().fontSize = 19;
                }
            }

            Text(_content, InjuryText(sel), 16, sel.Injuries != null && sel.Injuries.Count > 0 ? new Color(0.95f, 0.6f, 0.5f) : Theme.Muted,
                35, -222, 290, 110, TextAlignmentOptions.TopLeft);
            var rest = Button(_content, Loc.T("inj.rest"), () => Apply(Game.RestDay(), Loc.T("inj.day", Game.State.Day)),
                -275, -270, 250, 54);
            rest.GetComponentInChildren<TextMeshProUGUI>().fontSize = 20;

            var selId = sel.Id;
            if (Game.IsEndless)
            {
                var cost = Game.TrainingCost(sel);
                // The success text reads the gladiator again after Train runs, so it shows the
                // updated training count.
                var train = Button(_content, Loc.T("endless.train", cost), () => Apply(Game.Train(selId),
                    Loc.T("endless.trained", Game.Endless.TrainingHealth,
                        Game.Endless.TrainingDamage * 100, Game.Gladiator(selId)?.Training ?? 0)),
                    35, -270, 290, 54, enabled: Game.State.Gold >= cost);
                train.GetComponentInChildren<TextMeshProUGUI>().fontSize = 20;
            }

            // Sends the gladiator to the arena tab with it preselected; disabled while it is
            // unfit.
            Button(_content, Loc.T("barracks.toArena"), () => { _selectedGladiator = selId; ShowTab(Tab.Arena); }, 400, -270, 320, 60, primary: true, enabled: Game.IsFit(sel));
            Button(_content, Loc.T("barracks.sell", Game.SellPrice(sel)), () => Apply(Game.SellGladiator(selId),
                Loc.T("barracks.sold")), 680, -270, 220, 60);

            // Drawn last so the overlay sits above the barracks widgets created before it.
            if (_picking != null) BuildPicker(sel, _picking.Value);
        }

        /// <summary>
        /// Injuries are sorted by State descending and the maimed note is appended last; the output
        /// keeps only the first 6 lines including the heading, so with many injuries later entries
        /// and the maimed note are cut.
        /// </summary>
        private string InjuryText(GladiatorData g)
        {
            if (g.Injuries == null || g.Injuries.Count == 0) return Loc.T("inj.title") + ": " + Loc.T("inj.none");
            var lines = new List<string> { Loc.T("inj.title") + ":" };
            foreach (var i in g.Injuries.OrderByDescending(x => x.State))
            {
                lines.Add(i.Permanent
                    ? Loc.T("inj.permanent", Loc.T("region." + i.Region), Loc.T("inj." + i.State))
                    : Loc.T("inj.days", Loc.T("region." + i.Region), Loc.T("inj." + i.State), i.DaysLeft));
            }
            if (Game.IsMaimed(g)) lines.Add(Loc.T("inj.maimed"));
            return string.Join("\n", lines.Take(6).ToArray());
        }

        /// <summary>
        /// Offers every inventory item of this slot not already on the selected gladiator,
        /// including items worn by others, which are tagged with the wearer's name. Choosing one
        /// closes the picker before applying Equip.
        /// </summary>
        private void BuildPicker(GladiatorData sel, EquipmentSlot slot)
        {
            var overlay = Box(_content, 445, 30, 690, 560, Theme.Stone, Theme.Gold);
            Text(overlay, Loc.T("barracks.pick", Loc.T("slot." + slot)), 26, Theme.Gold, 0, 240, 660, 44,
                TextAlignmentOptions.Center, FontStyles.Bold);
            var free = Game.State.Inventory.Where(i => Game.Def(i)?.Slot == slot && i.EquippedBy != sel.Id).ToList();
            // Math.Max keeps the upper bound at 0 when the list is empty, since (0 - 1) / 6 is 0
            // in integer division but the clamp needs a non-negative maximum regardless.
            _pickPage = Mathf.Clamp(_pickPage, 0, Math.Max(0, (free.Count - 1) / 6));
            if (free.Count == 0) Text(overlay, Loc.T("barracks.noItems"), 22, Theme.Muted, 0, 60, 620, 80);
            var visible = free.Skip(_pickPage * 6).Take(6).ToList();
            for (var i = 0; i < visible.Count; i++)
            {
                var inst = visible[i];
                var def = Game.Def(inst);
                var worn = inst.EquippedBy != null ? " " + Loc.T("barracks.worn", Loc.Name(Game.Gladiator(inst.EquippedBy))) : "";
                var gid = sel.Id;
                var iid = inst.InstanceId;
                Button(overlay, Loc.Name(def) + " · " + ItemStats(def) + worn, () => { _picking = null; Apply(Game.Equip(gid, iid), ""); },
                    0, 175 - i * 62, 640, 54).GetComponentInChildren<TextMeshProUGUI>().fontSize = 19;
            }
            // The page is captured so both arrows step from the page that was drawn.
            var page = _pickPage;
            if (free.Count > 6)
            {
                Button(overlay, "◀", () => { _pickPage = Math.Max(0, page - 1); Rebuild(); }, -120, -215, 80, 46, enabled: page > 0);
                Button(overlay, "▶", () => { _pickPage = page + 1; Rebuild(); }, 120, -215, 80, 46, enabled: (page + 1) * 6 < free.Count);
            }
            Button(overlay, Loc.T("barracks.close"), () => { _picking = null; Rebuild(); }, 250, -215, 160, 46);
        }

        /// <summary>
        /// Multipliers are listed only when they differ from 1 by more than 0.001 and flat bonuses
        /// only when positive, so a plain item yields an empty string; e.g. damage 1.25 and defense
        /// 5 give "×1.25" and "+5".
        /// </summary>
        private static string ItemStats(ItemDefinition d)
        {
            var bits = new List<string>();
            if (Math.Abs(d.Damage - 1) > 0.001f) bits.Add(Loc.T("stat.dmg") + " ×" + d.Damage.ToString("F2"));
            if (Math.Abs(d.AttackSpeed - 1) > 0.001f) bits.Add(Loc.T("stat.atk") + " ×" + d.AttackSpeed.ToString("F2"));
            if (d.Defense > 0) bits.Add(Loc.T("stat.def") + " +" + d.Defense.ToString("F0"));
            if (Math.Abs(d.MoveSpeed - 1) > 0.001f) bits.Add(Loc.T("stat.move") + " ×" + d.MoveSpeed.ToString("F2"));
            if (d.Health > 0) bits.Add(Loc.T("stat.hp") + " +" + d.Health.ToString("F0"));
            return string.Join(", ", bits.ToArray());
        }

        private void BuildForge()
        {
            var state = Game.State;
            Button(_content, Loc.T("forge.weapons"), () => { _forgeArmour = false; _shopPage = 0; Rebuild(); }, -620, 290, 220, 52, primary: !_forgeArmour);
            Button(_content, Loc.T("forge.armour"), () => { _forgeArmour = true; _shopPage = 0; Rebuild(); }, -390, 290, 220, 52, primary: _forgeArmour);

            Text(_content, Loc.T("forge.shop"), 26, Theme.Gold, -160, 290, 300, 50, TextAlignmentOptions.Right, FontStyles.Bold);
            Text(_content, Loc.T("forge.inventory"), 26, Theme.Gold, 400, 290, 700, 50, TextAlignmentOptions.Center, FontStyles.Bold);

            // Main-hand items count as weapons and every other slot as armour; champion-only and
            // crafted items are never sold here. The list is sorted by category, then price.
            var catalog = Game.Catalog.Values
                .Where(d => !d.ChampionOnly && !d.Crafted && (d.Slot == EquipmentSlot.MainHand) != _forgeArmour)
                .OrderBy(d => d.Category).ThenBy(d => d.Price).ToList();
            _shopPage = Mathf.Clamp(_shopPage, 0, Math.Max(0, (catalog.Count - 1) / RowPageSize));
            var shown = catalog.Skip(_shopPage * RowPageSize).Take(RowPageSize).ToList();
            for (var i = 0; i < shown.Count; i++)
            {
                var def = shown[i];
                var row = 220 - i * 68;
                Box(_content, -400, row, 760, 60, Theme.Stone, null);
                Text(_content, Loc.Name(def) + "  <size=17><color=#A89C86>" + Loc.T("cat." + def.Category) + "</color></size>\n<size=17>" + ItemStats(def) + "</size>",
                    22, Theme.Parchment, -500, row, 540, 60, TextAlignmentOptions.Left);
                var id = def.Id;
                var name = Loc.Name(def);
                Button(_content, Loc.T("forge.buy", def.Price), () => Apply(Game.BuyItem(id), Loc.T("forge.bought", name)),
                    -110, row, 170, 48, primary: true, enabled: state.Gold >= def.Price).GetComponentInChildren<TextMeshProUGUI>().fontSize = 20;
            }
            Pager(-400, -270, _shopPage, catalog.Count, RowPageSize, v => _shopPage = v);

            // Inventory entries whose definition no longer resolves are left out; the rest are
            // grouped by slot and ordered by item id within each slot.
            var owned = state.Inventory.Where(i => Game.Def(i) != null)
                .OrderBy(i => Game.Def(i).Slot).ThenBy(i => Game.Def(i).Id).ToList();
            if (owned.Count == 0) Text(_content, Loc.T("forge.empty"), 24, Theme.Muted, 400, 100, 700, 60);
            _invPage = Mathf.Clamp(_invPage, 0, Math.Max(0, (owned.Count - 1) / RowPageSize));
            var ownedShown = owned.Skip(_invPage * RowPageSize).Take(RowPageSize).ToList();
            for (var i = 0; i < ownedShown.Count; i++)
            {
                var inst = ownedShown[i];
                var def = Game.Def(inst);
                var row = 220 - i * 68;
                Box(_content, 400, row, 760, 60, Theme.Stone, null);
                var where = inst.EquippedBy != null ? Loc.T("barracks.worn", Loc.Name(Game.Gladiator(inst.EquippedBy))) : Loc.T("forge.free");
                Text(_content, Loc.Name(def) + "\n<size=17><color=#A89C86>" + Loc.T("slot." + def.Slot) + " · " + where + "</color></size>",
                    22, Theme.Parchment, 300, row, 540, 60, TextAlignmentOptions.Left);
                var iid = inst.InstanceId;
                // Selling is only possible for items nobody is wearing.
                Button(_content, Loc.T("forge.sell", Game.SellPrice(def)), () => Apply(Game.SellItem(iid), Loc.T("forge.soldItem")),
                    690, row, 170, 48, enabled: inst.EquippedBy == null).GetComponentInChildren<TextMeshProUGUI>().fontSize = 20;
            }
            Pager(400, -270, _invPage, owned.Count, RowPageSize, v => _invPage = v);
        }

        /// <summary>
        /// Classic arena: pick a gladiator with the arrows and a difficulty tier, then GetOrPrepare
        /// supplies the session for that pair, which drives the opponent column, win chance and
        /// reward.
        /// </summary>
        private void BuildArena()
        {
            var state = Game.State;
            if (state.Gladiators.Count == 0)
            {
                Text(_content, Loc.T("arena.empty"), 30, Theme.Muted, 0, 0, 1200, 80);
                return;
            }
            var g = Game.Gladiator(_selectedGladiator) ?? state.Gladiators[0];
            _selectedGladiator = g.Id;
            var index = state.Gladiators.IndexOf(g);
            Button(_content, "◀", () => SelectGladiator(state.Gladiators[(index - 1 + state.Gladiators.Count) % state.Gladiators.Count].Id),
                -330, 290, 70, 52, enabled: state.Gladiators.Count > 1);
            Text(_content, Loc.Name(g), 32, Theme.Gold, 0, 290, 520, 52, TextAlignmentOptions.Center, FontStyles.Bold);
            Button(_content, "▶", () => SelectGladiator(state.Gladiators[(index + 1) % state.Gladiators.Count].Id),
                330, 290, 70, 52, enabled: state.Gladiators.Count > 1);

            var tiers = (Difficulty[])Enum.GetValues(typeof(Difficulty));
            // One button per difficulty at x = -340 + i * 340, highlighted when it matches the
            // stored tier.
            for (var i = 0; i < tiers.Length; i++)
            {
                var d = tiers[i];
                Button(_content, Loc.T("arena." + d.ToString().ToLowerInvariant()),
                    () => SelectDifficulty(d), -340 + i * 340, 220, 320, 54, primary: d == _difficulty);
            }

            var session = Game.GetOrPrepare(g.Id, _difficulty);
            if (session == null) return;

            var eff = Game.Effective(g);
            var oppStats = Game.OpponentStats(session);
            var myItems = Game.EquippedDefs(g).ToList();
            var oppItems = session.OpponentItems.Select(Game.Def).Where(x => x != null).ToList();
            var myPower = Game.PowerOf(g);
            var oppPower = Game.OpponentPower(session);

            Column(-450, Loc.T("arena.yours"), g, eff, myItems, myPower, "arena:me:" + g.Id, Team.Red);
            Text(_content, Loc.T("arena.vs"), 36, Theme.Bronze, 0, 30, 260, 60, TextAlignmentOptions.Center, FontStyles.Bold);
            Text(_content, Loc.T("arena.chance", WinChance(myPower, oppPower)), 20, Theme.Parchment, 0, -20, 260, 60, TextAlignmentOptions.Center);
            Column(450, Loc.T("arena.enemy"), session.Opponent, oppStats, oppItems, oppPower, "arena:opp:" + session.SessionId, Team.Blue);

            var fit = Game.IsFit(g);
            if (fit) Text(_content, Loc.T("arena.reward", session.RewardGold, session.RewardXp), 26, Theme.Gold, 0, -225, 1000, 40);
            else Text(_content, Game.IsMaimed(g) ? Loc.T("inj.maimed") : Loc.T("inj.recovering", Game.DaysToRecover(g)),
                26, Theme.Loss, 0, -225, 1000, 40);
            Button(_content, Loc.T("arena.start"), () => StartBattle(), 0, -285, 380, 60, primary: true, enabled: state.Active == null && fit);
        }

        /// <summary>
        /// Logistic curve on the log of the power ratio, steepened by 6: equal power gives 50, 120
        /// vs 100 gives ln 1.2 × 6 ≈ 1.09 and 100 / (1 + e^-1.09) ≈ 75, 100 vs 200 gives about 2.
        /// Non-positive power on either side returns 50.
        /// </summary>
        private static int WinChance(float mine, float theirs)
        {
            if (mine <= 0 || theirs <= 0) return 50;
            var ratio = Math.Log((double)(mine / theirs)) * 6;
            return (int)Math.Round((100 / (1 + Math.Exp(-ratio))));
        }

        /// <summary>
        /// One fighter's card: preview on the left, stats with the level line, weapon (the first
        /// main-hand item, or fists), a count of non-main-hand items as armour, and the power
        /// figure in gold.
        /// </summary>
        private void Column(float x, string title, GladiatorData g, StatBlock eff, List<ItemDefinition> items, float power, string previewKey, Team team)
        {
            var box = Box(_content, x, -10, 600, 390, Theme.Stone, Theme.BronzeDark);
            Text(box, title, 19, Theme.Muted, 0, 175, 560, 28);
            Text(box, Loc.Name(g) + "  <size=20>" + Loc.T("pers." + g.Personality) + "</size>", 28, Theme.Gold, 0, 145, 560, 40,
                TextAlignmentOptions.Center, FontStyles.Bold);

            Preview(box, -160, -35, 230, 290, previewKey, Signature(g, items),
                () => FighterSpec.From(g, items, eff, Loc.Name(g), team), team);

            var weapon = items.FirstOrDefault(i => i.Slot == EquipmentSlot.MainHand);
            var armour = items.Count(i => i.Slot != EquipmentSlot.MainHand);
            Text(box, StatLines(g, eff) + "\n" + Loc.T("stat.weapon") + ": " + (weapon != null ? Loc.Name(weapon) : Loc.T("stat.fists"))
                      + "\n" + Loc.T("stat.armour") + ": " + armour + "\n<color=#E3B35A>" + Loc.T("stat.power") + ": " + power.ToString("F0") + "</color>",
                20, Theme.Parchment, 120, -40, 320, 300, TextAlignmentOptions.TopLeft);
        }

        /// <summary>
        /// The fill is a child stretched by anchors from 0 to the clamped fraction of the width,
        /// with zero offsets so it matches that span exactly.
        /// </summary>
        private void Bar(float x, float y, float w, float h, float fill, Color color)
        {
            var back = UiFactory.Rect(_content, "BarBack");
            UiFactory.Place(back, new Vector2(x, y), new Vector2(w, h));
            back.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.45f);
            var bar = UiFactory.Rect(back, "BarFill");
            bar.anchorMin = new Vector2(0, 0);
            bar.anchorMax = new Vector2(Mathf.Clamp01(fill), 1);
            bar.offsetMin = bar.offsetMax = Vector2.zero;
            bar.gameObject.AddComponent<Image>().color = color;
        }

        /// <summary>
        /// Endless mode hands off entirely to StartEndlessBattle. Otherwise the session for the
        /// selected gladiator and tier is fetched; a failed start keeps the hub open with the error
        /// in the status line, and a successful one clears the status and closes the hub.
        /// </summary>
        private bool StartBattle()
        {
            if (Mod.InEndless) return StartEndlessBattle();
            var g = Game.Gladiator(_selectedGladiator);
            if (g == null) return false;
            var session = Game.GetOrPrepare(g.Id, _difficulty);
            if (session == null) return false;
            if (!ArenaController.StartBattle(session))
            {
                _status = Loc.T(ArenaController.LastError ?? "err.gone");
                _statusError = true;
                Rebuild();
                return false;
            }
            _status = "";
            Close();
            return true;
        }

        /// <summary>
        /// Draws nothing when everything fits on one page. Pages = (count - 1) / size + 1, e.g. 20
        /// items at 8 per page give 3; the setter writes the caller's page field before the redraw,
        /// and the builders clamp it again.
        /// </summary>
        private void Pager(float x, float y, int p, int count, int size, Action<int> set)
        {
            if (count <= size) return;
            var pages = (count - 1) / size + 1;
            Text(_content, (p + 1) + " / " + pages, 22, Theme.Parchment, x, y, 160, 46);
            Button(_content, "◀", () => { set(Math.Max(0, p - 1)); Rebuild(); }, x - 130, y, 80, 46, enabled: p > 0);
            Button(_content, "▶", () => { set(p + 1); Rebuild(); }, x + 130, y, 80, 46, enabled: p + 1 < pages);
        }

        /// <summary>
        /// Every label is created through UiFactory and then placed by centre position and size.
        /// </summary>
        private static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
            float x, float y, float w, float h, TextAlignmentOptions align = TextAlignmentOptions.Center, FontStyles style = FontStyles.Normal)
        {
            var t = UiFactory.Label(parent, text, size, color, align, style);
            UiFactory.Place(t.rectTransform, new Vector2(x, y), new Vector2(w, h));
            return t;
        }

        private static Button Button(Transform parent, string text, Action onClick, float x, float y, float w, float h,
            bool primary = false, bool enabled = true)
        {
            var b = UiFactory.Button(parent, text, onClick, new Vector2(w, h), primary: primary);
            UiFactory.Place((RectTransform)b.transform, new Vector2(x, y), new Vector2(w, h));
            // Disabled buttons are still created, just made non-interactable.
            b.interactable = enabled;
            return b;
        }

        private static RectTransform Box(Transform parent, float x, float y, float w, float h, Color color, Color? border)
        {
            var box = UiFactory.Panel(parent, "Box", color, new Vector2(w, h), border);
            box.anchoredPosition = new Vector2(x, y);
            return box;
        }

        /// <summary>
        /// Escape closes an open equipment picker first; only a second press closes the hub.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (_picking != null) { _picking = null; Rebuild(); return; }
                Close();
            }
        }

        /// <summary>
        /// Only the current instance clears the previews and the static reference, so destroying a
        /// stale hub object cannot wipe a newer one.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this) PreviewStage.ClearAll();
            if (_instance == this) _instance = null;
        }
    }
}
