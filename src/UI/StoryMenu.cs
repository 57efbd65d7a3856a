/*
 * Builds a chain of dialogue screens over NPCDialogueSystem for managing career save slots:
 * continuing, starting, loading, deleting and adjusting a few settings. Each screen is a method
 * that opens the dialogue with choices whose callbacks open the next screen, so navigation works
 * by reopening a parent, not by a stack. Continue, StartNew and Play all end in Enter. Enter
 * either activates the city, opens the hub, or stores a pending request while the city is busy or
 * the main menu button is absent. TickPending replays that request through the shared EnterPending
 * and _pendingAt fields, so it must be polled for deferred entry to happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using GladiatorManager.Persistence;

namespace GladiatorManager.UI
{
    internal static class StoryMenu
    {
        /// <summary>
        /// Number of slots List shows per page; it also drives the page-count arithmetic.
        /// </summary>
        private const int PageSize = 5;

        /// <summary>
        /// Counters bumped by Open, StartNew and a successful Delete.
        /// </summary>
        public static int Opened, Started, Deleted;
        /// <summary>
        /// Fallback id reported by CareerSaveManager.Delete on the last successful delete.
        /// </summary>
        public static string LastDeletedTo;

        // PAUSE-menu continue: activate the (yet to be unpaused) city after the menu closes.
        public static bool EnterPending;
        /// <summary>
        /// The at argument of a deferred Enter, handed back to Enter by TickPending; null means
        /// Enter's default.
        /// </summary>
        private static string _pendingAt;

        /// <summary>
        /// Every submenu returns by reopening its parent screen through this choice.
        /// </summary>
        private static global::GladiatorManager.City.NPCDialogueSystem.Choice Back(Action to)
        { return new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("city.back"), to); }

        public static void Open()
        {
            // Continue is built with slot != null and Load with a non-empty slot list as the third
            // Choice argument, so both depend on save state at the moment the menu opens.
            Opened++;
            var slot = CareerSaveManager.Active;
            var choices = new List<global::GladiatorManager.City.NPCDialogueSystem.Choice>
            {
                new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.continue"), Continue, slot != null),
                new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.new"),      ConfirmNew),
                new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.load"),     delegate { List(0); },
                    CareerSaveManager.Index.Slots.Count > 0),
                new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.settings"), Settings),
                new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("support.menu"),   delegate { global::GladiatorManager.City.NPCDialogueSystem.Close(); SupportWindow.Show(); }),
                new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.close"),    global::GladiatorManager.City.NPCDialogueSystem.Close),
            };
            global::GladiatorManager.City.NPCDialogueSystem.Open(Loc.T("story.title"),
                slot != null
                    ? Loc.T("story.current", CareerSaveManager.Describe(slot))
                    : Loc.T("story.none"),
                choices);
        }

        /// <summary>Continue from the book: close, activate.</summary>
        public static void Continue()
        {
            // Closing first means the dialogue is gone whether Enter activates now or only records
            // a pending entry.
            global::GladiatorManager.City.NPCDialogueSystem.Close();
            Enter();
        }

        /// <summary>
        /// at is forwarded to CityController.Enter; StartNew passes "houseIn", while Continue and
        /// Play pass nothing.
        /// </summary>
        private static void Enter(string at = null)
        {
            // From the pause menu the close animation is still running: defer until
            // the city is idle and the main menu is ready.
            if (City.CityController.IsActive
                || City.CityController.Phase != City.CityPhase.Off
                || !TabsBridge.MainMenuIntegration.ButtonPresent)
            {
                // The flag stays set until TickPending sees all three conditions clear.
                EnterPending = true;
                _pendingAt = at;
                return;
            }
            // The city takes over only when an endless career exists, UseEndless(true) agrees and
            // CityController.Enter succeeds; any failure falls through to the hub screen.
            if (Mod.EndlessCareer != null && Mod.UseEndless(true) && City.CityController.Enter(at))
            { return; }
            HubScreen.Open();
        }

        /// <summary>The edge where the pause close animation runs: activate the city
        /// once the game is really closed.</summary>
        public static void TickPending()
        {
            // These are the same three checks Enter defers on, so the Enter call below will not
            // defer again.
            if (!EnterPending || City.CityController.IsActive
                || City.CityController.Phase != City.CityPhase.Off
                || !TabsBridge.MainMenuIntegration.ButtonPresent)
            { return; }
            // Cleared before Enter so a successful entry does not leave the request set and replay
            // on the next tick.
            EnterPending = false;
            Enter(_pendingAt);
        }

        public static void ConfirmNew()
        {
            global::GladiatorManager.City.NPCDialogueSystem.Open(Loc.T("story.title"),
                Loc.T("story.confirmNew"),
                new List<global::GladiatorManager.City.NPCDialogueSystem.Choice>
                {
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.startNew"), StartNew),
                    Back(Open),
                });
        }

        public static void StartNew()
        {
            // Returns without closing the dialogue or creating a story, so the confirm screen
            // stays open.
            if (TabsBridge.ArenaController.IsBusy) { return; } // don't break an ongoing run
            // The city is left before Mod.NewStory replaces the career it was showing.
            if (City.CityController.IsActive) { City.CityController.Leave(); }
            Mod.NewStory();
            Started++;
            global::GladiatorManager.City.NPCDialogueSystem.Close();
            Enter("houseIn");
        }

        public static void List(int page)
        {
            // Newest first, so page 0 holds the most recently played slots.
            var slots = CareerSaveManager.Index.Slots.OrderByDescending(s => s.LastPlayedUtc).ToList();
            // Ceiling division with a floor of one page: 0 slots gives 1, 5 gives 1, 6 gives 2, 11
            // gives 3.
            int lastPage = Math.Max(1, (slots.Count + PageSize - 1) / PageSize);
            // Clamps out-of-range requests, e.g. page 7 with 3 pages becomes 2 and -1 becomes 0.
            page = Math.Max(0, Math.Min(page, lastPage - 1));

            var choices = slots.Skip(page * PageSize).Take(PageSize).Select(s =>
            {
                string id = s.Id;
                // The active slot gets a star prefix before its description.
                return new global::GladiatorManager.City.NPCDialogueSystem.Choice(
                    (s.Id == CareerSaveManager.Index.ActiveId ? "★ " : "")
                    + CareerSaveManager.Describe(s),
                    delegate { Slot(id); });
            }).ToList();
            // Prev and Next are added only when a page exists in that direction, after the slot
            // choices and before Back.
            if (page > 0) { choices.Add(new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("book.prev"), delegate { List(page - 1); })); }
            if (page < lastPage - 1) { choices.Add(new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("book.next"), delegate { List(page + 1); })); }
            choices.Add(Back(Open));
            global::GladiatorManager.City.NPCDialogueSystem.Open(Loc.T("story.title"),
                Loc.T("story.listTitle", page + 1, lastPage), choices);
        }

        /// <summary>
        /// The slot is looked up again by id because the index can change between screens; a
        /// missing slot sends the player back to page 0.
        /// </summary>
        private static void Slot(string id)
        {
            var slot = CareerSaveManager.Index.Slots.FirstOrDefault(x => x.Id == id);
            if (slot == null) { List(0); return; }
            global::GladiatorManager.City.NPCDialogueSystem.Open(Loc.T("story.title"),
                CareerSaveManager.Describe(slot), new List<global::GladiatorManager.City.NPCDialogueSystem.Choice>
                {
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.play"),   delegate { Play(id); }),
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.delete"), delegate { ConfirmDelete(id); }),
                    Back(delegate { List(0); }),
                });
        }

        /// <summary>
        /// When SwitchCareer fails it returns false with the dialogue still open, although the city
        /// has already been left.
        /// </summary>
        public static bool Play(string id)
        {
            if (City.CityController.IsActive) { City.CityController.Leave(); }
            if (!Mod.SwitchCareer(id)) { return false; }
            global::GladiatorManager.City.NPCDialogueSystem.Close();
            Enter();
            return true;
        }

        private static void ConfirmDelete(string id)
        {
            // Same missing-slot fallback as Slot.
            var slot = CareerSaveManager.Index.Slots.FirstOrDefault(x => x.Id == id);
            if (slot == null) { List(0); return; }
            global::GladiatorManager.City.NPCDialogueSystem.Open(Loc.T("story.title"),
                Loc.T("story.confirmDelete", slot.Name), new List<global::GladiatorManager.City.NPCDialogueSystem.Choice>
                {
                    // Returns to the main screen whatever Delete returns, so a refused delete
                    // shows no message here.
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("story.deleteYes", slot.Name), delegate { Delete(id); Open(); }),
                    Back(delegate { Slot(id); }),
                });
        }

        public static bool Delete(string id)
        {
            // Captured before the delete, since CareerSaveManager.Delete may change ActiveId.
            bool active = id == CareerSaveManager.Index.ActiveId;
            // Deleting the active slot is refused while the city is running on it.
            if (active && City.CityController.IsActive) { return false; }
            string fallback;
            if (!CareerSaveManager.Delete(id, out fallback)) { return false; }
            LastDeletedTo = fallback;
            Deleted++;
            // If the deleted slot was active and none replaced it, a new slot is created and made
            // active; Mod is then switched to whichever slot is active now.
            if (active)
            {
                if (CareerSaveManager.Active == null) { CareerSaveManager.SetActive(CareerSaveManager.Create().Id); }
                Mod.SwitchCareer(CareerSaveManager.Index.ActiveId);
            }
            return true;
        }

        private static void Settings()
        {
            // Each toggle changes a static on MerchantController and then calls Settings again to
            // redraw the labels; sensitivity steps by 0.5 and wraps once it reaches 2, e.g. 1.0 to
            // 1.5 to 2.0 to 0.5, and from 1.2 to 1.7, 2.2, then 0.5.
            global::GladiatorManager.City.NPCDialogueSystem.Open(Loc.T("story.settings"), Loc.T("story.settingsLine"),
                new List<global::GladiatorManager.City.NPCDialogueSystem.Choice>
                {
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(
                        Loc.T("city.invert", Loc.T(global::GladiatorManager.City.MerchantController.InvertY ? "city.on" : "city.off")),
                        delegate { global::GladiatorManager.City.MerchantController.InvertY = !global::GladiatorManager.City.MerchantController.InvertY; Settings(); }),
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(
                        Loc.T("city.sens", global::GladiatorManager.City.MerchantController.Sensitivity.ToString("F1")),
                        delegate { global::GladiatorManager.City.MerchantController.Sensitivity = global::GladiatorManager.City.MerchantController.Sensitivity >= 2f ? 0.5f : global::GladiatorManager.City.MerchantController.Sensitivity + 0.5f; Settings(); }),
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("discord.join"), DiscordInvite.ClickJoin),
                    new global::GladiatorManager.City.NPCDialogueSystem.Choice(Loc.T("support.menu"),  delegate { global::GladiatorManager.City.NPCDialogueSystem.Close(); SupportWindow.Show(); }),
                    Back(Open),
                });
        }
    }
}
