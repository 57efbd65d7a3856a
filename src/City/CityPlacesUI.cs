/*
 * Runs the city conversations with the grave keeper, the dead book, the hall of fame and the yard
 * master. Each choice either opens another dialogue or calls the shared GameSession, for example
 * BuryFallen, AssignTraining or CancelTraining, and then refreshes the city figures. A successful
 * burial closes the dialogue and starts a ceremony coroutine on a lazily added Runner component.
 * That ceremony holds the busy flag, input lock and camera override until it ends. Static
 * counters, LastResult and BurialStage record what the last operation did, and OnBurialStage is
 * notified as the ceremony moves from one stage to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using Object = UnityEngine.Object;

namespace GladiatorManager.City
{
    /// <summary>
    /// Memorial NPCs and the yard master. Everything here asks the same service
    /// the menu asks—bury a gladiator, put one to training—and a player who never
    /// opens the menu just went and stood in the right place.
    /// </summary>
    internal static class CityPlacesUI
    {
        /// <summary>
        /// Created once and reused for every ceremony; see R.
        /// </summary>
        static Runner _r;
        /// <summary>
        /// Incremented only after BuryFallen succeeds, whether or not the ceremony can run.
        /// </summary>
        public static int Burials;
        public static int Replays;
        /// <summary>
        /// Incremented only when AssignTraining succeeds.
        /// </summary>
        public static int Assigned;
        /// <summary>
        /// Receives each stage name from Stage ("arrive", "rising", "name", "done"); anything it
        /// throws is swallowed so the ceremony keeps going.
        /// </summary>
        public static Action<string> OnBurialStage;

        static GameSession Game { get { return Core.Mod.Session; } }

        /// <summary>
        /// Adds the Runner to CityController.Root the first time it is needed. It stays null while
        /// Root is null. Unity's null comparison treats a destroyed component as null, so a fresh
        /// one is added after the old root is gone.
        /// </summary>
        static Runner R
        {
            get
            {
                if (_r == null && CityController.Root != null)
                    _r = CityController.Root.AddComponent<Runner>();
                return _r;
            }
        }

        static NPCDialogueSystem.Choice Leave()
        {
            return new NPCDialogueSystem.Choice(Loc.T("city.leave"), NPCDialogueSystem.Close, true);
        }

        static void Say(string speakerKey, string line, List<NPCDialogueSystem.Choice> choices)
        {
            NPCDialogueSystem.Open(Loc.T(speakerKey), line, choices, null);
        }

        /// <summary>
        /// Turns the NPC's gaze and body toward the merchant and switches it to the talk pose; does
        /// nothing if either figure is missing.
        /// </summary>
        static void Face(FigureAnimator npc)
        {
            if (npc == null || CityController.Merchant == null) return;
            npc.LookAt = CityController.Merchant.transform;
            npc.FaceTarget = CityController.Merchant.transform;
            npc.Pose = FigurePose.Talk;
        }

        // ——— Keeper ————————————————————————————————————————————

        public static void TalkKeeper()
        {
            Face(CityWorld.Keeper);
            List<FallenRecord> dead = Game.Unburied();
            // Only the first five unburied gladiators get a bury choice. The rest stay reachable
            // on later visits once these are buried.
            List<NPCDialogueSystem.Choice> choices = dead.Take(5).Select(f =>
            {
                // The id is copied so the choice looks the record up again when picked, rather
                // than keeping this record.
                string id = f.Gladiator.Id;
                return new NPCDialogueSystem.Choice(Loc.T("grave.bury", Loc.Name(f.Gladiator)), () => AskBury(id), true);
            }).ToList();
            choices.Add(new NPCDialogueSystem.Choice(Loc.T("grave.book"), () => DeadBook(0), true));
            choices.Add(Leave());
            // The count picks the greeting and is also passed as its format argument.
            Say("city.npcKeeper", Loc.T(dead.Count > 0 ? "grave.keeperHello" : "grave.keeperNone", dead.Count), choices);
        }

        static void AskBury(string id)
        {
            FallenRecord f = Game.State.Fallen.FirstOrDefault(x => x.Gladiator.Id == id);
            // The gladiator may already be buried by the time this runs; the keeper's menu is
            // shown again instead.
            if (f == null) { TalkKeeper(); return; }
            Say("city.npcKeeper", Loc.T("grave.confirm", Loc.Name(f.Gladiator)), new List<NPCDialogueSystem.Choice>
            {
                new NPCDialogueSystem.Choice(Loc.T("grave.yes"), () => Bury(id), true),
                new NPCDialogueSystem.Choice(Loc.T("city.back"), TalkKeeper, true),
            });
        }

        /// <summary>Same result through the same API the panel uses. A player talking
        /// to the keeper gets the real burial ceremony, here too.</summary>
        public static OpResult Bury(string id)
        {
            // Refuses while another location sequence holds the busy flag, including a burial
            // ceremony that is still running.
            if (CityLocations.Busy) return OpResult.Fail("err.busy");
            FallenRecord f = Game.State.Fallen.FirstOrDefault(x => x.Gladiator.Id == id);
            if (f == null) return OpResult.Fail("err.gone");
            OpResult r = Game.BuryFallen(id, Loc.Name(f.Gladiator));
            // Holds "buried" or the error key, so the outcome of the last call can be read later.
            LastResult = r.Ok ? "buried" : r.Error;
            if (!r.Ok) { CityHud.Toast(Loc.T(r.Error)); return r; }
            Burials++;
            NPCDialogueSystem.Close();
            // Without a Runner host the burial still stands, but no ceremony is played and the
            // dialogue stays closed.
            if (R != null) R.StartCoroutine(BurialScene(id));
            return r;
        }

        /// <summary>
        /// Sets BurialStage before notifying, so a listener reading it sees the new stage.
        /// </summary>
        static void Stage(string s)
        {
            BurialStage = s;
            try { if (OnBurialStage != null) OnBurialStage(s); } catch { }
        }

        // ——— Burial ceremony ———————————————————————————————————
        //
        // The camera looks on from above while the new stone rises out of the earth,
        // then comes down close to the name. Input, camera and the busy flag are all
        // handed back at the end.

        static IEnumerator BurialScene(string id)
        {
            // Taken first so no other location can start while the camera and input are being
            // driven here.
            CityLocations.SetBusy(true);
            MerchantController m = CityController.Merchant;
            m.InputLocked = true;

            // Expects BuryFallen to have added a GraveRecord for this id; First throws if none
            // exists.
            GraveRecord g = Game.State.Graves.First(x => x.GladiatorId == id);
            CityWorld.RefreshGraves();
            // Uses the 24 highest plot numbers in ascending order, so the index maps to a plot
            // slot. With plots 0–29, the window is 6–29 and the newest, 29, gets index 23. A grave
            // outside the window gives -1, which is clamped to slot 0.
            List<GraveRecord> plots = Game.State.Graves.OrderByDescending(x => x.Plot).Take(24).OrderBy(x => x.Plot).ToList();
            int idx = plots.FindIndex(x => x.GladiatorId == id);
            Vector3 at = CityWorld.PlotPosition(Mathf.Max(0, idx));

            // the new stone, and the view on it
            GameObject holder = GameObject.Find("GM_Grave_" + id);
            // Puts the merchant 2.6 units past the stone, turned by 180 degrees, before the camera
            // is taken over.
            m.Teleport(at + new Vector3(0f, 0.05f, 2.6f), 180f);
            CityController.CameraOverride = true;
            m.Cam.transform.position = at + new Vector3(2.4f, 1.8f, 3.2f);
            m.Cam.transform.LookAt(at + Vector3.up * 0.5f);
            Stage("arrive");
            // Real-time waits and unscaled deltas keep the ceremony at normal speed whatever the
            // time scale is.
            yield return new WaitForSecondsRealtime(0.8f);

            // the stone stands up out of the ground
            if (holder != null)
            {
                Vector3 final = holder.transform.position;
                // The stone starts 1.3 units below its place and eases up over 1.8 seconds. At t =
                // 0.9, k = 0.5, so it is still 0.65 units down. The "rising" stage fires once
                // after that halfway point.
                for (float t = 0f; t < 1.8f; t += Time.unscaledDeltaTime)
                {
                    float k = Mathf.SmoothStep(0f, 1f, t / 1.8f);
                    holder.transform.position = final + Vector3.down * (1f - k) * 1.3f;
                    if (t > 0.9f && BurialStage != "rising") Stage("rising");
                    yield return null;
                }
                // The loop stops just short of t = 1.8, so the stone is snapped to its exact
                // height.
                holder.transform.position = final;
            }

            // street-level close-up on the name
            m.Cam.transform.position = at + new Vector3(0.3f, 0.75f, -1.25f);
            m.Cam.transform.LookAt(at + Vector3.up * 0.62f);
            Stage("name");
            yield return new WaitForSecondsRealtime(2.2f);

            // Camera, input and busy flag are handed back before the final dialogue opens, so its
            // choices can be used straight away.
            CityController.CameraOverride = false;
            m.InputLocked = false;
            CityLocations.SetBusy(false);
            Stage("done");
            Say("city.npcKeeper", Loc.T("grave.done", g.Name), new List<NPCDialogueSystem.Choice> { Leave() });
        }

        // ——— Dead book —————————————————————————————————————————

        public static void DeadBook(int page)
        {
            // Newest plots come first.
            List<GraveRecord> all = Game.State.Graves.OrderByDescending(g => g.Plot).ToList();
            const int per = 8;
            // Rounds up: 17 graves give (17 + 7) / 8 = 3 pages. No graves still give one page,
            // which shows the empty text.
            int pages = Mathf.Max(1, (all.Count + per - 1) / per);
            // Keeps a stale or out-of-range page number inside the valid range.
            page = Mathf.Clamp(page, 0, pages - 1);
            string rows = all.Count == 0 ? Loc.T("grave.bookEmpty")
                : string.Join("\n", all.Skip(page * per).Take(per).Select(g =>
                    "† " + g.Name + "  —  " + Loc.T("grave.line", g.Level, g.Wins, g.Losses, g.DiedDay)).ToArray());
            var choices = new List<NPCDialogueSystem.Choice>();
            // Prev and next buttons appear only where a neighbouring page exists; they capture the
            // clamped page.
            if (page > 0) choices.Add(new NPCDialogueSystem.Choice(Loc.T("book.prev"), () => DeadBook(page - 1), true));
            if (page < pages - 1) choices.Add(new NPCDialogueSystem.Choice(Loc.T("book.next"), () => DeadBook(page + 1), true));
            choices.Add(Leave());
            Say("city.npcBook", Loc.T("grave.bookTitle", page + 1, pages) + "\n" + rows, choices);
        }

        public static void GraveStory(string id)
        {
            FallenRecord f = Game.State.Fallen.FirstOrDefault(x => x.Gladiator.Id == id);
            // Does nothing if no fallen record matches the id.
            if (f == null) return;
            Say("city.npcGrave", Story(f.Gladiator, true, f), new List<NPCDialogueSystem.Choice> { Leave() });
        }

        // ——— Hall of Fame ———————————————————————————————————————

        public static void Ledger()
        {
            // Rows are numbered from 1, the dead are marked †, and the score is rounded.
            List<GameSession.FameRow> top = Game.HallOfFame(10);
            string rows = top.Count == 0 ? Loc.T("fame.empty") : string.Join("\n",
                top.Select((r, i) => (i + 1) + ". " + Loc.Name(r.Gladiator) + (r.Dead ? " †" : "") + "  —  " +
                    Loc.T("fame.row", Mathf.RoundToInt(r.Score), r.Gladiator.Wins, r.Gladiator.Level)).ToArray());
            Say("city.npcLedger", Loc.T("fame.title") + "\n" + rows, new List<NPCDialogueSystem.Choice> { Leave() });
        }

        public static void FameStory(string id)
        {
            GladiatorData g = Game.Gladiator(id);
            // A living gladiator takes precedence. The fallen record is searched only when none is
            // found, so the story is told as dead only when that record exists.
            FallenRecord f = g == null ? Game.State.Fallen.FirstOrDefault(x => x.Gladiator.Id == id) : null;
            if (g == null && f == null) return;
            GladiatorData who = g ?? f.Gladiator;
            var choices = new List<NPCDialogueSystem.Choice>();
            choices.Add(Leave());
            Say("city.npcHall", Story(who, f != null, f), choices);
        }

        /// <summary>
        /// Builds the rich-text biography used by grave and hall stories. Missing Progress or Bio
        /// are replaced by empty defaults. The favourite weapon is the WeaponUse entry with the
        /// highest count; without any, the personality label is shown instead.
        /// </summary>
        public static string Story(GladiatorData g, bool dead, FallenRecord f)
        {
            GladiatorProgress pr = g.Progress ?? new GladiatorProgress();
            Biography bio = g.Bio ?? new Biography();
            string weapon = (bio.WeaponUse != null && bio.WeaponUse.Count > 0)
                ? Loc.Name(Game.Def(bio.WeaponUse.OrderByDescending(kv => kv.Value).First().Key))
                : Loc.T("pers." + g.Personality.ToString());
            // Shows the strongest beaten opponent only when the recorded power is above zero, and
            // uses the name in the current language.
            string best = pr.StrongestBeatenPower > 0
                ? (Loc.IsRussian ? pr.StrongestBeatenNameRu : pr.StrongestBeatenNameEn) + " (" + Mathf.RoundToInt(pr.StrongestBeatenPower) + ")"
                : "—";
            string titles = bio.Titles.Count > 0 ? string.Join(", ", bio.Titles.Select(t => Loc.T(t)).ToArray()) : "—";
            var rows = new List<string>();
            rows.Add("<b>" + Loc.Name(g) + "</b>" + (dead ? " †" : ""));
            rows.Add(Loc.T("story.record", g.Level, g.Wins, g.Losses, g.Draws));
            rows.Add(Loc.T("story.best", best));
            rows.Add(Loc.T("story.weapon", weapon));
            rows.Add(Loc.T("story.titles", titles));
            rows.Add(Loc.T("story.hired", Mathf.Max(1, bio.HiredDay)));
            if (dead)
            {
                // Each death detail comes first from the biography, then from the fallen record,
                // then from a fixed default.
                rows.Add(Loc.T("story.died", bio.DiedDay > 0 ? bio.DiedDay : 0,
                    Loc.T(bio.CauseKey ?? (f != null ? f.CauseKey : "cause.defeat")),
                    Loc.IsRussian ? (bio.KilledByRu ?? (f != null ? f.KilledByNameRu : "—")) : (bio.KilledByEn ?? (f != null ? f.KilledByNameEn : "—"))));
            }
            rows.Add(Loc.T("story.skills",
                Progression.SkillLevel(g, Skill.Parry), Progression.SkillLevel(g, Skill.Dodge),
                Progression.SkillLevel(g, Skill.Counter), pr.Parries, pr.Dodges));
            // Shows at most three battles: champion bouts first, then the strongest opponents.
            foreach (BattleNote b in (bio.KeyBattles ?? new List<BattleNote>()).OrderByDescending(x => x.Champion).ThenByDescending(x => x.OpponentPower).Take(3).ToList())
                rows.Add("• " + Loc.T("story.battle", b.Round, Loc.IsRussian ? b.OpponentRu : b.OpponentEn,
                    Loc.T("result." + b.Result.ToString().ToLowerInvariant()), b.Hits, b.Parries));
            return string.Join("\n", rows.ToArray());
        }

        // ——— Yard master ————————————————————————————————————————

        public static void TalkYardMaster()
        {
            Face(CityWorld.YardMaster);
            // Lists every gladiator currently training, with the kind of training.
            List<string> busy = Game.State.Gladiators.Where(Game.IsTraining).Select(g =>
                Loc.Name(g) + " — " + Loc.T("train." + g.Progress.Training.Kind.ToString())).ToList();
            // Only the first six gladiators are offered, each marked with their current training
            // if they have one.
            var choices = Game.State.Gladiators.Take(6).Select(g =>
            {
                string gid = g.Id;
                return new NPCDialogueSystem.Choice(Loc.Name(g) + (Game.IsTraining(g) ? "  ·  " + Loc.T("train." + g.Progress.Training.Kind.ToString()) : ""),
                    () => TrainMenu(gid), true);
            }).ToList();
            choices.Add(Leave());
            Say("city.npcYard", Loc.T("train.hello", Game.State.Day) + (busy.Count > 0 ? "\n" + string.Join("\n", busy.ToArray()) : "\n" + Loc.T("train.nobody")), choices);
        }

        public static void TrainMenu(string id)
        {
            GladiatorData g = Game.Gladiator(id);
            if (g == null) return;
            var choices = new List<NPCDialogueSystem.Choice>();
            // A gladiator in training is offered only cancellation. Otherwise every kind except
            // None is listed, disabled when TrainingBlock gives a reason, and the reason is shown
            // in place of what the training gives.
            if (Game.IsTraining(g))
                choices.Add(new NPCDialogueSystem.Choice(Loc.T("train.cancel"), () =>
                {
                    OpResult r = Game.CancelTraining(id);
                    CityHud.Toast(r.Ok ? Loc.T("train.cancelled") : Loc.T(r.Error));
                    CityWorld.RefreshYard();
                    CityWorld.RefreshHouseFigures();
                    // Reopens this menu so it shows the state after cancelling.
                    TrainMenu(id);
                }, true));
            else
                foreach (TrainingKind kind in Enum.GetValues(typeof(TrainingKind)))
                {
                    if (kind == TrainingKind.None) continue;
                    string why = Game.TrainingBlock(g, kind);
                    choices.Add(new NPCDialogueSystem.Choice(Loc.T("train." + kind) + "  <size=75%>" +
                        (why == null ? Loc.T("train.gives." + kind) : Loc.T(why)) + "</size>",
                        () => Assign(id, kind), why == null));
                }
            choices.Add(Leave());
            GladiatorProgress pr = g.Progress;
            // The weapon skill follows the main weapon's category. When WeaponSkill yields no
            // skill, the default value of the skill enum is used.
            Say("city.npcYard", Loc.T("train.card",
                    Loc.Name(g), pr.Strength, pr.Speed, pr.Endurance,
                    Mathf.RoundToInt(Progression.HealthBonus(pr)),
                    Progression.SkillLevel(g, Progression.WeaponSkill(Game.MainWeapon(g) != null ? (ItemCategory?)Game.MainWeapon(g).Category : null).GetValueOrDefault()),
                    Progression.SkillLevel(g, Skill.Parry), Progression.SkillLevel(g, Skill.Dodge),
                    Progression.SkillLevel(g, Skill.Block), Progression.SkillLevel(g, Skill.Reaction),
                    Progression.SkillLevel(g, Skill.Counter)) +
                (Game.IsTraining(g) ? "\n" + Loc.T("train.today", Loc.T("train." + pr.Training.Kind.ToString())) : ""), choices);
        }

        public static string LastResult = "";
        public static string BurialStage = "";

        public static OpResult Assign(string id, TrainingKind kind)
        {
            string partner = null;
            // For sparring, the partner is the first other gladiator who is not training and not
            // blocked. If there is none, null is passed and AssignTraining decides.
            if (kind == TrainingKind.Sparring)
            {
                GladiatorData p = Game.State.Gladiators.FirstOrDefault(x => x.Id != id && !Game.IsTraining(x) && Game.TrainingBlock(x, kind) == null);
                partner = p != null ? p.Id : null;
            }
            OpResult r = Game.AssignTraining(id, kind, partner);
            LastResult = r.Ok ? "assigned " + kind : r.Error;
            if (r.Ok) Assigned++;
            CityHud.Toast(r.Ok ? Loc.T("train.assigned", Loc.T("train." + kind.ToString())) : Loc.T(r.Error));
            CityWorld.RefreshYard();
            CityWorld.RefreshHouseFigures();
            // The dialogue closes after both success and failure; the toast carries the outcome.
            NPCDialogueSystem.Close();
            return r;
        }

        /// <summary>
        /// Has no members. It exists only so the static class has a component to start coroutines
        /// on.
        /// </summary>
        class Runner : MonoBehaviour
        {
        }
    }
}
