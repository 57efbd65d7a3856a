/*
 * Runs a timed, scripted walkthrough of the town as an in-game self-test, one step each time the
 * timer in Tick runs out. BuildScript fills Script once with named steps. Each step performs game
 * actions, records expectations through SelfTest and returns how many seconds to wait before the
 * next step. Wait steps poll a condition by stepping the index back so the same step runs again,
 * and Walk feeds scripted movement input that Tick switches off when its time runs out. Static
 * fields carry state between steps: the bought fighters, first-load figure and mesh counts, the
 * day and gold before sleeping, and the frame counters for the performance check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladiatorManager.City;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Persistence;
using GladiatorManager.Services;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GladiatorManager.TabsBridge;

/// <summary>
/// City walkthrough:
/// new endless career → the town → walking, running, camera and walls → buying at the
/// market → the smith (buy, craft, equip) → the house → healing in the church (free,
/// paid, lost limbs) → sleeping to a new day → a dead gladiator → two arena trips and
/// back in the town → save, migration, bankruptcy and performance checks → leave.
/// </summary>
internal static class CitySuite
{
    /// <summary>
    /// Ordered steps, each a name for log messages plus a function that runs the step and returns
    /// the delay in seconds before the next one.
    /// </summary>
    private static readonly List<KeyValuePair<string, Func<float>>> Script =
        new List<KeyValuePair<string, Func<float>>>();

    /// <summary>
    /// Seconds left before the next step runs; each step's return value is stored here.
    /// </summary>
    private static float _timer;
    /// <summary>
    /// Index of the current step; it starts at -1 so the first timer expiry increments it to step
    /// 0.
    /// </summary>
    private static int _i = -1;
    /// <summary>
    /// Seconds of scripted movement left; when it reaches zero, Tick clears
    /// MerchantController.Scripted.
    /// </summary>
    private static float _walkLeft;
    /// <summary>
    /// Guards BuildScript so Script is filled only on the first Tick.
    /// </summary>
    private static bool _built;

    private static GameSession Game => Mod.Session;
    /// <summary>
    /// Ids of the two gladiators bought at the market, in purchase order; later steps index them as
    /// [0] and [1].
    /// </summary>
    private static readonly List<string> Fighters = new List<string>();
    /// <summary>
    /// Figure count, GM_ mesh count and GM_ mesh names taken right after the first town load, as
    /// the baseline for the duplicate check after each arena trip.
    /// </summary>
    private static int _firstLoadFigures;
    private static int _firstLoadMeshes;
    private static HashSet<string> _firstLoadNames = new HashSet<string>();
    /// <summary>
    /// Day and gold captured just before sleeping, so the morning step can check for exactly one
    /// night and no gold change.
    /// </summary>
    private static int _sleepDay;
    private static int _sleepGold;
    private static int _roundBefore;
    /// <summary>
    /// Unscaled time and frame count gathered only while the town view is steady; the checks step
    /// divides them to get the town's frame rate.
    /// </summary>
    private static float _fpsTime;
    private static int _fpsFrames;
    /// <summary>
    /// Market offer ids from day 1, used to prove the next morning's offers are all new.
    /// </summary>
    private static List<string> _yesterdayMarket;
    /// <summary>
    /// Merchant position before the wall walk; the wall step measures how far he got from it.
    /// </summary>
    private static Vector3 _mark;

    /// <summary>
    /// Called every frame. It counts down the scripted walk, samples frame timing, and runs the
    /// next step once the timer drops to zero.
    /// </summary>
    public static void Tick(float dt)
    {
        // Filling the script lazily means the step closures are created only on the first Tick,
        // and only once.
        if (!_built) { BuildScript(); _built = true; }

        // Scripted WASD for walking tests.
        if (_walkLeft > 0f)
        {
            _walkLeft -= dt;
            // Clearing the scripted input stops the merchant. Walk durations are kept shorter than
            // the delay their step returns (for example a 3.2 s walk with 3.6 s returned), so he
            // stands still when the next check runs.
            if (_walkLeft <= 0f) MerchantController.Scripted = null;
        }

        // Per-frame cost of the town.
        if (CityController.IsActive && !CityLocations.Busy)
            // Only while the view is steady (not in a fade, a dialogue or a scene).
            if (ScreenFade.Alpha < 0.01f) { _fpsTime += Time.unscaledDeltaTime; _fpsFrames++; }

        // The timer counts down in the same dt as the walk, so walk lengths and step delays line
        // up.
        _timer -= dt;
        if (_timer > 0f) return;
        // A step that decremented _i before returning cancels this increment and so runs again
        // after its delay; Wait and the "enter" step rely on this.
        _i++;
        if (_i >= Script.Count)
        {
            SelfTest.Finish("city suite completed");
            // Parks the index far past the end so the check against Script.Count keeps holding on
            // later ticks.
            _i = int.MaxValue / 2;
            return;
        }
        // The step's return value becomes the wait before the next step.
        try { _timer = Script[_i].Value(); }
        catch (Exception e)
        {
            SelfTest.Write("EXCEPTION in step " + Script[_i].Key + ": " + e);
            SelfTest.Expect(false, "step " + Script[_i].Key + " ran");
            // A step that throws is logged as a failed expectation and not retried; the suite
            // moves on after half a second.
            _timer = 0.5f;
        }
    }

    /// <summary>
    /// Id of the fighter sent into the current arena trip; the "returned" step compares his saved
    /// state before and after a reload.
    /// </summary>
    private static string _fighter;

    /// <summary>
    /// Appends a named step; the order of calls in BuildScript is the order the steps run.
    /// </summary>
    private static void S(string name, Func<float> step) => Script.Add(new KeyValuePair<string, Func<float>>(name, step));

    /// <summary>Polls until the predicate holds or the timeout runs out.</summary>
    private static void Wait(string name, Func<bool> done, float timeout)
    {
        // Each Wait call gets its own captured start time; -1 means polling has not begun yet.
        float started = -1f;
        S(name, () =>
        {
            if (started < 0f) started = Time.unscaledTime;
            // Resets the start time on success or timeout, so the captured state is clean if this
            // step ever runs again.
            if (done()) { started = -1f; return 0.3f; }
            if (Time.unscaledTime - started > timeout)
            {
                SelfTest.Expect(false, "wait: " + name + " (timed out)");
                started = -1f;
                // On timeout the failure is recorded and the suite continues instead of blocking
                // on the condition.
                return 0.1f;
            }
            // Undoes Tick's coming increment so this same step polls again in 0.25 s.
            _i--;
            return 0.25f;
        });
    }

    /// <summary>Scripted WASD for a couple of seconds (camera-relative, like real keys).</summary>
    private static void Walk(Vector2 move, float seconds, bool run = false)
    {
        // Move is a 2D input where (0, 1) means straight ahead relative to the camera. Run
        // corresponds to holding Shift, and the input stays active until _walkLeft runs out.
        MerchantController.Scripted = new MerchantController.ScriptedInput { Move = move, Run = run };
        _walkLeft = seconds;
    }

    /// <summary>
    /// Teleports the merchant to a named anchor. A yawOffset of 180 turns him half around from the
    /// anchor's yaw, which decides the direction a following forward Walk takes.
    /// </summary>
    private static void At(string anchor, float yawOffset = 0f)
    {
        // Anchor returns the anchor's position and writes its yaw through the out parameter.
        var pose = CityWorld.Anchor(anchor, out float yaw);
        CityController.Merchant.Teleport(pose, yaw + yawOffset);
    }

    /// <summary>Stands the merchant next to the interactable, facing it, and presses E.</summary>
    private static void Use(string id)
    {
        var x = CityWorld.Get(id);
        if (x == null) { SelfTest.Expect(false, "interactable " + id + " exists"); return; }
        var merchant = CityController.Merchant;
        // The offset points from the merchant's side toward the interactable, with length min(1.1,
        // radius/2); a radius of 4 gives 1.1 m and a radius of 1 gives 0.5 m. Subtracting it
        // places the merchant that far from the object, on the side he was already standing.
        var offset = (merchant.transform.position - x.Position).normalized * -Mathf.Min(1.1f, x.Radius * 0.5f);
        var pose = x.Position - offset;
        // Horizontal direction from the new spot to the object, so the merchant faces it without
        // tilting.
        var face = x.Position - pose;
        face.y = 0f;
        // The height is taken from the interactable. If the face vector is under 0.1 m long (for
        // example when the merchant stood exactly on the object, so the normalized offset was
        // zero), his current yaw is kept, because LookRotation needs a non-zero direction.
        merchant.Teleport(new Vector3(pose.x, x.Position.y, pose.z),
            face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face).eulerAngles.y : merchant.transform.eulerAngles.y);
        // Triggers the interaction as the E key would, after the merchant has been placed.
        CityWorld.Use(x);
    }

    private static void Shot(string name) => SelfTest.ShotNow(name);

    /// <summary>
    /// Builds the whole walkthrough in order: town entry, movement, market, smith, house, church,
    /// sleep, death, two arena trips, then save and sanity checks. Each step's return value is the
    /// pause before the next.
    /// </summary>
    private static void BuildScript()
    {
        // ---- enter the town ----
        S("enter", () =>
        {
            // Until the main menu and its button exist, the step steps back and retries every half
            // second.
            if (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent) { _i--; return 0.5f; }
            SelfTest.Expect(Mod.EndlessCareer != null && Mod.UseEndless(true), "endless career selected");
            Game.NewGame();
            // A fresh career must start with 500 gold, day 1, battle round 1 and no gladiators.
            SelfTest.Expect(Game.State.Gold == 500 && Game.Career.Round == 1 && Game.State.Day == 1 && Game.State.Gladiators.Count == 0,
                "[1] new career: 500 gold, day 1, battle #1");
            SelfTest.Expect(Game.State.Market.Count == 5, "market stocked with five offers on day 1");
            // Continuing the story menu starts the town load; the next step polls up to 60 s for
            // CityController to become active.
            UI.StoryMenu.Continue();
            return 1.0f;
        });

        Wait("town loaded", () => CityController.IsActive, 60f);

        S("spawn", () =>
        {
            var m = CityController.Merchant;
            SelfTest.Expect(m != null && m.Figure != null && m.Body != null && CityWorld.Get("master") != null,
                "[2] the merchant appears in the town");
            // Inside the town the arena must be locked, with no placement UI and zero units.
            SelfTest.Expect(ArenaLock.Engaged && !ArenaLock.PlacementUiVisible(ArenaController.CurrentMode()) && ArenaController.UnitCount == 0,
                "[25] no sandbox in the town: locked, UI hidden, no units");
            // Try to open TABS' escape menu; the patch must block it.
            var esc = Object.FindObjectOfType<Landfall.TABS.EscapeMenuHandler>();
            if (esc != null) esc.GoToEscapeMenu();
            // When no escape menu handler exists in the scene, the check passes without testing
            // the block.
            SelfTest.Expect(esc == null || Patches.TownEscapeMenuPatch.Blocked > 0,
                "TABS' escape menu stays closed in the town (Esc = the merchant's pause)");
            CityLocations.Pause();
            // The pause dialogue must be open with the town pause speaker and five choices.
            SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Speaker == Loc.T("city.npcPause") &&
                   NPCDialogueSystem.Choices.Count == 5,
                "the town's pause: resume, mouse settings, Discord, main menu");
            Shot("c00_pause");
            NPCDialogueSystem.Close();
            // Baseline counts taken right after the first load; the "returned" steps compare
            // against them.
            _firstLoadFigures = Object.FindObjectsOfType<FigureAnimator>().Length;
            _firstLoadNames = new HashSet<string>(
                Resources.FindObjectsOfTypeAll<Mesh>().Where(x => x.name.StartsWith("GM_")).Select(x => x.name));
            // Counts every loaded mesh whose name is in the baseline set, so a name already
            // present twice at first load counts twice here.
            _firstLoadMeshes = Resources.FindObjectsOfTypeAll<Mesh>()
                .Count(x => _firstLoadNames.Contains(x.name));
            SelfTest.Write($"   town: {_firstLoadFigures} figures, {_firstLoadMeshes} own meshes, {CityWorld.Interactables.Count} interactables, {PropKit.Lights.Count} lights");
            Shot("c01_spawn");
            // A 3 s forward walk. This step waits 1.5 s and "walk" waits 1.6 s, so the run starts
            // 3.1 s later, after the walk has ended.
            Walk(new Vector2(0f, 1f), 3f);
            return 1.5f;
        });

        S("walk", () =>
        {
            Shot("c02_walking");
            return 1.6f;
        });

        S("run", () =>
        {
            // A 2 s run with a 2.3 s wait, so the merchant has stopped when "walked" measures the
            // distance.
            Walk(new Vector2(0f, 1f), 2.0f, run: true);
            return 2.3f;
        });

        S("walked", () =>
        {
            var m = CityController.Merchant;
            // Over 3 s of walking and 2 s of running the merchant must have covered more than 8 m
            // and be standing on the ground.
            SelfTest.Expect(m.Travelled > 8f && m.Body.isGrounded, $"[3] WASD walking and Shift running ({m.Travelled:F1} m, grounded)");
            var cam = m.Cam.transform;
            // Vector from the camera to a point 1.4 m above the merchant's root.
            var toFigure = (m.transform.position + Vector3.up * 1.4f) - cam.position;
            // Checks three things: the camera is 1.5 to 7.5 m away; it looks at that point within
            // about 37 degrees (dot product above 0.8); and the merchant faces away from the
            // camera (positive dot), meaning the camera is behind him.
            SelfTest.Expect(toFigure.magnitude > 1.5f && toFigure.magnitude < 7.5f
                   && Vector3.Dot(cam.forward, toFigure.normalized) > 0.8f
                   && Vector3.Dot(m.transform.forward, toFigure.normalized) > 0f,
                $"[4] third-person camera behind the merchant ({toFigure.magnitude:F1} m)");

            // Into a wall: face a building close by and walk into it for 2.5 s.
            m.Teleport(CityWorld.Centre + new Vector3(4f, 0.05f, -20f), 90f);
            // Remembers the start point at the wall so the next step can measure how far the 2.5 s
            // walk got.
            _mark = m.transform.position;
            Walk(new Vector2(0f, 1f), 2.5f);
            return 2.8f;
        });

        S("wall", () =>
        {
            var moved = Vector3.Distance(_mark, CityController.Merchant.transform.position);
            // Without a wall, a 2.5 s walk would carry him well past 2.2 m, so anything less shows
            // he was stopped.
            SelfTest.Expect(moved < 2.2f, $"[5] building walls stop the merchant (moved {moved:F2} m in a 2.5 s walk at a wall 1.3 m away)");
            Shot("c03_wall");
            return 0.2f;
        });

        // ---- market ----
        S("market", () =>
        {
            At("market");
            // Both the figure count and the day's offers must be five before anything is bought.
            SelfTest.Expect(CityWorld.MarketFigures.Count == 5 && Game.State.Market.Count == 5,
                $"[13] five gladiators stand on the market ({CityWorld.MarketFigures.Count} figures)");
            SelfTest.Expect(Object.FindObjectsOfType<Landfall.TABS.Unit>().Length == 0, "market gladiators are figures, not units");
            return 1.2f;
        });

        S("market shot", () =>
        {
            Shot("c04_market");
            return 0.3f;
        });

        S("buy", () =>
        {
            // Picks the cheapest offer. First throws on an empty market, and Tick reports that as
            // a failed step.
            var offer = Game.State.Market.OrderBy(o => o.Price).First();
            Use("offer:" + offer.Gladiator.Id);
            SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line.Contains(offer.Price.ToString()),
                "E on a market gladiator opens his card with the price");
            return 0.6f;
        });

        S("buy click", () =>
        {
            Shot("c05_offer_card");
            // Recomputing the cheapest offer yields the same one as in "buy", because nothing was
            // bought in between.
            var offer = Game.State.Market.OrderBy(o => o.Price).First();
            var gold = Game.State.Gold;
            // Find returns the index of the choice with that label, or a negative value if none
            // matches; because of &&, Pick runs only for a real index.
            var buy = NPCDialogueSystem.Find(Loc.T("city.buy", offer.Price));
            SelfTest.Expect(buy >= 0 && NPCDialogueSystem.Pick(buy), "the card's Buy button");
            SelfTest.Expect(Game.Gladiator(offer.Gladiator.Id) != null && Game.State.Gold == gold - offer.Price
                   && Game.State.Market.Count == 4 && CityWorld.MarketFigures.Count == 4,
                $"[14] bought: gold {gold} → {Game.State.Gold}, in the school, gone from the market");
            // A second purchase of the bought gladiator must fail and leave gold unchanged.
            SelfTest.Expect(!CityLocations.BuyOffer(offer.Gladiator.Id).Ok && Game.State.Gold == gold - offer.Price,
                "[15] the same gladiator cannot be bought twice");
            Fighters.Add(offer.Gladiator.Id);
            NPCDialogueSystem.Close();

            // A second fighter for the church and the arena.
            Game.State.Gold += 600;
            // The gold top-up is saved so the second purchase and the later Reload work from the
            // same figure.
            Game.Save();
            // With the first fighter gone, this is the next cheapest of the four remaining offers.
            var second = Game.State.Market.OrderBy(o => o.Price).First();
            SelfTest.Expect(CityLocations.BuyOffer(second.Gladiator.Id).Ok, "second gladiator bought");
            Fighters.Add(second.Gladiator.Id);
            NPCDialogueSystem.Close();
            // Stores the remaining offers for two checks: the reload right after, and the new-day
            // comparison after sleeping.
            _yesterdayMarket = Game.State.Market.Select(o => o.Gladiator.Id).ToList();
            // Reload builds a separate session from the save file, so this compares what was
            // written to disk with the live market.
            SelfTest.Expect(Reload().State.Market.Select(o => o.Gladiator.Id).SequenceEqual(_yesterdayMarket),
                "[16] the day's assortment survives a reload (no reroll)");
            return 0.3f;
        });

        // ---- smith ----
        S("smith", () =>
        {
            At("forge");
            Use("smith");
            SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line == Loc.T("city.smithHello"),
                $"smith: \"{NPCDialogueSystem.Line}\"");
            return 1.0f;
        });

        S("smith shot", () =>
        {
            Shot("c06_smith");
            // Opens the smith's weapon shop; the next step buys through CityLocations directly and
            // uses the open shop only for the screenshot.
            NPCDialogueSystem.Pick(NPCDialogueSystem.Find(Loc.T("city.buyWeapons")));
            return 0.6f;
        });

        S("buy weapon", () =>
        {
            Shot("c07_smith_shop");
            var gold = Game.State.Gold;
            var count = Game.State.Inventory.Count;
            // Gold must drop by exactly the catalogue price of the stone axe, and the inventory
            // must grow by one.
            SelfTest.Expect(CityLocations.BuyFromSmith("stoneaxe").Ok && Game.State.Gold == gold - Game.Def("stoneaxe").Price
                   && Game.State.Inventory.Count == count + 1,
                "[17] bought a stone axe from the smith");
            // Extra gold so crafting cannot fail for lack of money; it is saved before crafting.
            Game.State.Gold += 1000;
            Game.Save();
            var before = Game.State.Gold;
            var craft = CityLocations.Craft("fine_gladius");
            // The crafted item is taken to be the last inventory entry; the DefId check in the
            // expectation confirms it.
            var item = Game.State.Inventory.LastOrDefault();
            SelfTest.Expect(craft.Ok && item != null && item.DefId == "fine_gladius" && Game.State.Gold == before - Game.Def("fine_gladius").Price,
                $"[18] crafted a fine gladius ({Game.Def("fine_gladius").Price} gold), it is in storage");

            // One instance, two fighters: the second equip moves it.
            var first = CityLocations.EquipItem(Fighters[0], item.InstanceId);
            var moved = CityLocations.EquipItem(Fighters[1], item.InstanceId);
            SelfTest.Expect(first.Ok && moved.Ok && Game.Item(item.InstanceId).EquippedBy == Fighters[1]
                   && !Game.Gladiator(Fighters[0]).Equipment.ContainsValue(item.InstanceId),
                "one weapon instance is worn by one fighter only (moved, never copied)");
            // The first fighter gets the plain stone axe so both fighters go into the arena armed.
            CityLocations.EquipItem(Fighters[0], Game.State.Inventory.First(i => i.DefId == "stoneaxe").InstanceId);
            // Closes any dialogue the shop left open before moving on to the house.
            NPCDialogueSystem.Close();
            return 0.3f;
        });

        // ---- house ----
        S("house", () =>
        {
            // Turned around from the home anchor's yaw, a 3.2 s forward walk carries him through
            // the doorway; the step waits 3.6 s so he has stopped.
            At("home", yawOffset: 180f);
            Walk(new Vector2(0f, 1f), 3.2f);            // through the doorway
            return 3.6f;
        });

        S("inside house", () =>
        {
            // CurrentPlace must have switched to the house interior purely from walking.
            SelfTest.Expect(CityWorld.CurrentPlace == "houseInside", $"[20] walked home through the doorway (place: {CityWorld.CurrentPlace})");
            // The house figure of the second fighter, or null if the house has none for him.
            var fighter = CityWorld.HouseFigures.TryGetValue(Fighters[1], out var figure) ? figure : null;
            // Both fighters must stand in the house, and the second must show the moved fine
            // gladius in his right hand.
            SelfTest.Expect(CityWorld.HouseFigures.Count == 2 && fighter != null && fighter.RightWeapon != null,
                "[19] both gladiators stand in the house, the fine gladius in his hand");
            // Places the merchant 2 m in front of the fighter, turned 180 degrees so the two face
            // each other for the screenshot.
            if (fighter != null)
                CityController.Merchant.Teleport(fighter.transform.position + fighter.transform.forward * 2f,
                    fighter.transform.eulerAngles.y + 180f);
            return 1.2f;
        });

        S("house shot", () =>
        {
            Shot("c08_house_fighter");
            // Opens the own gladiator's card; the next step checks it and closes it.
            Use("own:" + Fighters[1]);
            return 0.6f;
        });

        S("inspect own", () =>
        {
            SelfTest.Expect(NPCDialogueSystem.IsOpen, "E on an own gladiator shows his card");
            Shot("c09_own_card");
            NPCDialogueSystem.Close();
            return 0.3f;
        });

        // ---- church ----
        S("church", () =>
        {
            // Like the house, the anchor is turned around and a 5 s walk (5.3 s wait) carries him
            // through the church door.
            At("church", yawOffset: 180f);
            Walk(new Vector2(0f, 1f), 5f);            // into the door opening
            return 5.3f;
        });

        S("inside church", () =>
        {
            SelfTest.Expect(CityWorld.CurrentPlace == "churchInside", $"[6] walked into the church (place: {CityWorld.CurrentPlace})");
            Shot("c10_church_nave");

            // An injured fighter for the priest's list.
            Mod.Session.Gladiator(Fighters[0]).Injuries.Add(new InjuryRecord
            {
                Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 6,
            });
            Mod.Session.Save();
            // The priest's greeting must start with the hello line; the injured list follows in
            // the same text.
            Use("priest");
            SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line.StartsWith(Loc.T("city.priestHello")),
                "[7] the priest greets with the list of the injured");
            return 1.0f;
        });

        S("priest shot", () =>
        {
            Shot("c11_priest_list");
            return 0.2f;
        });

        S("free heal", () =>
        {
            var gold = Game.State.Gold;
            // The first ceremony of the day costs nothing, clears the injuries and marks
            // FreeHealUsedDay as today, so FreeHealAvailable turns false.
            SelfTest.Expect(CityLocations.HealWithCeremony(Fighters[0]).Ok && Game.State.Gold == gold
                   && Game.Gladiator(Fighters[0]).Injuries.Count == 0 && !Game.FreeHealAvailable
                   && Game.State.FreeHealUsedDay == Game.State.Day,
                $"[8] the first healing of the day is free (gold {gold} → {Game.State.Gold})");
            return 1.3f;
        });

        S("heal scene", () =>
        {
            Shot("c12_healing");
            return 0.1f;
        });

        // Waits up to 25 s for the healing ceremony to finish; CityLocations.Busy stays true while
        // it plays.
        Wait("heal scene ends", () => !CityLocations.Busy, 25f);

        S("paid heal", () =>
        {
            NPCDialogueSystem.Close();
            Mod.Session.Gladiator(Fighters[1]).Injuries.Add(new InjuryRecord
            {
                Region = BodyRegion.Chest, State = InjuryState.DeepWound, DaysLeft = 3,
            });
            var gold = Game.State.Gold;
            // With the free heal used, the same-day heal of the second fighter must cost exactly
            // 100 gold.
            SelfTest.Expect(CityLocations.HealWithCeremony(Fighters[1]).Ok && Game.State.Gold == gold - 100,
                $"[9] the next healing that day costs 100 (gold {gold} → {Game.State.Gold})");
            return 0.2f;
        });

        Wait("scene 2", () => !CityLocations.Busy, 25f);

        // A lost arm: maimed, restored for 250 gold without touching the free heal,
        // and the fighter is fit again.
        S("arm", () =>
        {
            NPCDialogueSystem.Close();
            var g = Game.Gladiator(Fighters[0]);
            g.Injuries.Add(new InjuryRecord
            {
                Region = BodyRegion.UpperArmL, State = InjuryState.Severed, Permanent = true,
            });
            Mod.Session.Save();
            // Maimed is read before healing, since the heal removes the severed limb.
            var maimed = Game.IsMaimed(g);
            var gold = Game.State.Gold;
            // Records the free-heal day to prove that restoring a limb neither uses nor resets the
            // daily free heal.
            var usedDay = Game.State.FreeHealUsedDay;
            var r = CityLocations.HealWithCeremony(g.Id);
            // The limb must be restored for exactly 250 gold, with no injuries left and the
            // fighter fit again.
            SelfTest.Expect(maimed && r.Ok && Game.State.Gold == gold - 250
                   && g.Injuries.Count == 0 && Game.IsFit(g) && Game.State.FreeHealUsedDay == usedDay,
                $"[10] a lost arm restored for 250 (gold {gold} → {Game.State.Gold}), he can fight again");
            return 1.6f;
        });

        S("limb scene", () =>
        {
            Shot("c13_arm_regrows");
            return 0.1f;
        });

        Wait("scene 3", () => !CityLocations.Busy, 25f);

        S("leg", () =>
        {
            NPCDialogueSystem.Close();
            var g = Game.Gladiator(Fighters[1]);
            g.Injuries.Add(new InjuryRecord
            {
                Region = BodyRegion.ThighR, State = InjuryState.Severed, Permanent = true,
            });
            var gold = Game.State.Gold;
            // Same as the arm, for a leg on the other fighter: 250 gold and fit afterwards.
            SelfTest.Expect(CityLocations.HealWithCeremony(g.Id).Ok && Game.State.Gold == gold - 250 && Game.IsFit(g),
                $"[11] a lost leg restored for 250 (gold {gold} → {Game.State.Gold})");
            return 0.2f;
        });

        Wait("scene 4", () => !CityLocations.Busy, 25f);

        S("double charge", () =>
        {
            NPCDialogueSystem.Close();
            // Four ceremonies ran so far (free, paid, arm, leg), so the scene counter must be at
            // least 4, and at least the two severed limbs must have regrown.
            SelfTest.Expect(CityLocations.LimbsRegrown >= 2 && CityLocations.HealSceneShown >= 4,
                $"the healing scene ran each time (staff, golden light, {CityLocations.LimbsRegrown} limbs grew back on the figure)");
            var gold = Game.State.Gold;
            // Healing a fighter with no injuries must fail and cost nothing.
            SelfTest.Expect(!CityLocations.HealWithCeremony(Fighters[1]).Ok && Game.State.Gold == gold, "[31] healing a healthy fighter charges nothing");
            return 0.2f;
        });

        // ---- sleep and a new day's market ----
        S("sleep", () =>
        {
            At("houseIn");
            Use("bed");
            // The bed's question includes the current day number.
            SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line == Loc.T("city.sleepAsk", Game.State.Day),
                $"E at the bed: \"{NPCDialogueSystem.Line}\"");

            // The night's bill: a light cut (closed by sleep) and a crushed shin (not).
            Mod.Session.Gladiator(Fighters[0]).Injuries.Add(new InjuryRecord
            { Region = BodyRegion.ShinL, State = InjuryState.Crushed, DaysLeft = 5 });
            Mod.Session.Gladiator(Fighters[1]).Injuries.Add(new InjuryRecord
            { Region = BodyRegion.ForearmR, State = InjuryState.Cut, DaysLeft = 1 });
            Mod.Session.Save();
            // Snapshot before sleeping; "new day" expects day + 1 and the same gold.
            _sleepDay = Game.State.Day;
            _sleepGold = Game.State.Gold;
            // Pick "yes" and press once more: a double press must sleep one night only.
            NPCDialogueSystem.Pick(NPCDialogueSystem.Find(Loc.T("city.sleepYes")));
            // A second Sleep call for the same day right after the dialogue pick must not add
            // another night.
            CityLocations.Sleep(_sleepDay);   // second push for the same day
            return 2.3f;
        });

        S("night", () =>
        {
            Shot("c14_night");
            return 0.2f;
        });

        // Waits up to 12 s for the night transition to finish.
        Wait("morning", () => !CityLocations.Busy, 12f);

        S("new day", () =>
        {
            SelfTest.Expect(Game.State.Day == _sleepDay + 1 && Game.State.Gold == _sleepGold,
                $"[21] one night: day {_sleepDay} → {Game.State.Day} despite the double press, no gold from sleeping");
            // Sleeping on the previous day number must be rejected.
            SelfTest.Expect(!Game.Sleep(_sleepDay).Ok && Game.State.Day == _sleepDay + 1, "the old day cannot be slept again");
            var today = Game.State.Market.Select(o => o.Gladiator.Id).ToList();
            // The morning market must hold five offers, none of them from the previous day.
            SelfTest.Expect(today.Count == 5 && !today.Intersect(_yesterdayMarket).Any()
                   && CityWorld.MarketFigures.Count == 5,
                $"[22] five new gladiators at the market in the morning");

            // The cuts healed by the night.
            SelfTest.Expect(Game.FreeHealAvailable, "[23] the church's free healing is back");
            var g = Game.Gladiator(Fighters[0]);
            var h1 = Game.Gladiator(Fighters[1]);
            // The crushed shin must still be there with 5 days left, while the second fighter's
            // one-day cut is gone.
            SelfTest.Expect(g.Injuries.Any(i => i.State == InjuryState.Crushed && i.DaysLeft == 5) && h1.Injuries.Count == 0,
                "sleep closes the light cut but not the crushed shin (that needs the church)");
            // The merchant must wake inside the house, not at the place he was before sleeping.
            SelfTest.Expect(CityWorld.CurrentPlace == "houseInside", "the merchant wakes up at home");
            Shot("c15_morning");

            // Leave the fighters fit for the fight: the free heal takes the crushed shin off.
            CityLocations.HealWithCeremony(g.Id);
            return 0.3f;
        });

        Wait("scene 5", () => !CityLocations.Busy, 25f);

        // ---- a dead gladiator cannot be healed or raised ----
        S("dead", () =>
        {
            NPCDialogueSystem.Close();
            // Gold for the extra gladiator who is sent to die; the change is saved before buying.
            Mod.Session.State.Gold += 400;
            Mod.Session.Save();
            var offer = Game.State.Market.OrderBy(x => x.Price).First();
            Game.BuyGladiator(offer.Gladiator.Id);
            // Prepares an endless trip and points it at the new gladiator, then resolves it right
            // away as a fatal loss without playing the arena.
            var trip = Game.PrepareEndless();
            trip.GladiatorId = offer.Gladiator.Id;
            Game.BeginBattle(trip);
            var s = Game.ResolveBattle(trip.SessionId, DuelResult.Loss,
                new BattleInjuryReport { Fatal = true, CauseKey = "cause.heart" });
            var gold = Game.State.Gold;
            var quote = Game.QuoteHeal(offer.Gladiator.Id);
            // The result must report the death, the quote must give church.dead as the reason, and
            // a ceremony must fail without charging.
            SelfTest.Expect(s.Died && quote.ReasonKey == "church.dead"
                   && !CityLocations.HealWithCeremony(offer.Gladiator.Id).Ok && Game.State.Gold == gold,
                "[12] a dead gladiator cannot be healed or raised");
            // Rebuilds the house figures after the death changed the roster.
            CityWorld.RefreshHouseFigures();
            return 0.3f;
        });

        // ---- endless → fight ----
        for (int trip = 0; trip < 2; trip++)
        {
            // A per-iteration copy, because all lambdas in a C# for loop share one loop variable;
            // capturing trip directly would give every step the value 2.
            int t = trip;
            S($"arena master {t}", () =>
            {
                NPCDialogueSystem.Close();
                At("arena");
                Use("master");
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line == Loc.T("city.masterHello"),
                    $"arena master: \"{NPCDialogueSystem.Line}\"");
                return 0.6f;
            });

            S($"modes {t}", () =>
            {
                // Only the first trip visits the campaign chapter list and then goes back; both
                // trips open endless mode.
                if (t == 0)
                {
                    Shot("c16_master");
                    NPCDialogueSystem.Pick(NPCDialogueSystem.Find(Loc.T("city.campaign")));
                    // The campaign must list 10 chapters, with the tribal chapter holding 10
                    // levels and exactly one chapter available.
                    SelfTest.Expect(NPCDialogueSystem.Line == Loc.T("camp.chooseChapter") && CampaignData.Chapters.Count == 10
                           && CampaignData.Chapter("tribal").Levels.Count == 10
                           && CampaignData.Chapters.Count(x => x.Available) == 1,
                        $"campaign: chapter list ({CampaignData.Chapters.Count} chapters, tribal playable with 10 levels, the rest locked)");
                    NPCDialogueSystem.Pick(NPCDialogueSystem.Find(Loc.T("city.back")));
                }
                NPCDialogueSystem.Pick(NPCDialogueSystem.Find(Loc.T("city.endless")));
                // The endless dialogue line must contain the current round number.
                SelfTest.Expect(NPCDialogueSystem.IsOpen && NPCDialogueSystem.Line.Contains(Game.Career.Round.ToString()),
                    "endless: round, fighter choice, opponent and purse shown");
                return 0.8f;
            });

            S($"matchup {t}", () =>
            {
                if (t == 0) Shot("c17_matchup");
                // Round before the fight, so the result step can check the round went up by one
                // and the history entry belongs to this round.
                _roundBefore = Game.Career.Round;
                // Sends the strongest fit gladiator by PowerOf. First throws if no one is fit,
                // which is why the end of each trip heals or buys.
                var fit = Game.State.Gladiators.Where(Game.IsFit).OrderByDescending(Game.PowerOf).First();
                _fighter = fit.Id;
                SelfTest.Expect(CityLocations.StartBattle(fit.Id), $"[24] the fight starts from the arena master (battle #{_roundBefore})");
                return 1.0f;
            });

            // Waits up to 60 s for the arena to reach the fighting phase.
            Wait($"fighting {t}", () => ArenaController.Phase == ArenaPhase.Fighting, 60f);

            S($"in battle {t}", () =>
            {
                SelfTest.Expect(ArenaLock.Engaged && !ArenaLock.PlacementUiVisible(ArenaController.CurrentMode())
                       && ArenaController.UnitCount == 2 && Cinematic.CinematicDirector.Instance != null,
                    "[25][26] closed battle: no sandbox, two fighters, the cinematic camera filming");
                // During the fight the town root must be gone, with no figure animators left over.
                SelfTest.Expect(CityController.Root == null && Object.FindObjectsOfType<FigureAnimator>().Length == 0,
                    "the town is unloaded during the battle (no leftover figures)");
                if (t == 0) Shot("c18_battle");
                return 0.5f;
            });

            // Waits up to 240 s for the duel to finish and the results screen to show.
            Wait($"result {t}", () => ArenaController.Phase == ArenaPhase.Results && UI.BattleResultScreen.IsShown, 240f);

            S($"result {t}", () =>
            {
                if (t == 0) Shot("c19_result");
                var entry = Game.Career.History.LastOrDefault();
                // The round must have advanced by one, and the last history entry must record the
                // round just fought.
                SelfTest.Expect(Game.Career.Round == _roundBefore + 1 && entry != null && entry.Round == _roundBefore,
                    $"[26] the duel was decided ({entry?.Result.ToString() ?? "-"}), battle #{_roundBefore} → #{Game.Career.Round}");
                UI.BattleResultScreen.ClickBackToSchool();
                return 1.0f;
            });

            // Returning to school reloads the town; this polls up to 90 s for it.
            Wait($"back in town {t}", () => CityController.IsActive, 90f);

            S($"returned {t}", () =>
            {
                var gate = CityWorld.Anchor("arena", out float _);
                // The merchant must come back within 3 m of the arena anchor.
                SelfTest.Expect(Vector3.Distance(CityController.Merchant.transform.position, gate) < 3f,
                    $"[27] back in the town at the arena gate (trip {t + 1})");

                // The fighter's body state survived the battle.
                var before = Game.Gladiator(_fighter);
                // Compares the live fighter with a fresh session read from disk.
                var reloaded = Reload();
                var after = reloaded.Gladiator(_fighter);
                // If the fighter died, the reloaded save must list him among the fallen. Otherwise
                // it must hold the same number of injuries, each matching an injury of the live
                // fighter by region and state.
                SelfTest.Expect(before == null
                       ? reloaded.State.Fallen.Any(f => f.Gladiator.Id == _fighter)
                       : after != null && after.Injuries.Count == before.Injuries.Count &&
                         after.Injuries.All(i => before.Injuries.Any(x => x.Region == i.Region && x.State == i.State)),
                    $"[28] the fighter's state after the battle is saved ({(before == null ? "fallen" : $"{before.Injuries.Count} injuries")})");

                // No duplicated NPCs: one set per load, each mesh once.
                var figures = Object.FindObjectsOfType<FigureAnimator>().Length;
                // Counts all GM_ meshes now, for the log line only.
                var ownNow = Resources.FindObjectsOfTypeAll<Mesh>().Count(x => x.name.StartsWith("GM_"));
                SelfTest.Write($"   after trip {t + 1}: {figures} figures (first load {_firstLoadFigures}), {ownNow} own meshes (first load {_firstLoadMeshes})");
                SelfTest.Write("   own meshes now: " + string.Join(", ",
                    Resources.FindObjectsOfTypeAll<Mesh>().Where(x => x.name.StartsWith("GM_")).GroupBy(x => x.name).Select(g2 => g2.Key + "×" + g2.Count()).ToArray()));
                // Groups the loaded GM_ meshes by name; any group larger than one is a duplicate.
                var dupe = Resources.FindObjectsOfTypeAll<Mesh>()
                    .Where(x => x.name.StartsWith("GM_")).GroupBy(x => x.name).ToList();
                // The town comes back with the same meshes as the first load - no
                // second copy - one by one (this project's own meshes carry unique
                // mesh names, so equality is checkable).
                var townMeshes = dupe.Where(g2 => _firstLoadNames.Contains(g2.Key)).Sum(g2 => g2.Count());
                // Three conditions must hold: the baseline names add up to the first-load count,
                // every GM_ name is loaded exactly once, and there are at most 4 more figures than
                // at first load.
                SelfTest.Expect(townMeshes == _firstLoadMeshes && dupe.All(g2 => g2.Count() == 1) && figures <= _firstLoadFigures + 4,
                    $"[32] no duplicated NPCs or meshes after town → arena → town ({figures} figures; town meshes {townMeshes}/{_firstLoadMeshes}; every mesh once)");
                if (t == 1) Shot("c20_back_in_town");

                // Next trip's fighters: heal whoever is hurt with fresh gold, buy one if nobody is fit.
                foreach (var g2 in Game.State.Gladiators.Where(y => !Game.IsFit(y)).ToList())
                {
                    // Adds 600 gold before each Heal call for an unfit fighter, so money is not
                    // what blocks the heal; the heal's out result is discarded.
                    Game.State.Gold += 600;
                    Game.Heal(g2.Id, out _);
                }
                // If no one is fit after healing, 400 gold is added and the cheapest market
                // gladiator is bought, so the next trip's First() finds a fighter.
                if (!Game.State.Gladiators.Any(Game.IsFit))
                {
                    Game.State.Gold += 400;
                    var fresh = Game.State.Market.OrderBy(o => o.Price).First();
                    Game.BuyGladiator(fresh.Gladiator.Id);
                }
                // Saves so the next trip's Reload sees the healed or newly bought roster.
                Game.Save();
                return 0.5f;
            });
        }

        // ---- checks ----
        S("checks", () =>
        {
            // Every inventory instance id must be unique, and every worn item's owner must exist
            // and list that instance in its equipment.
            var ids = Game.State.Inventory.Select(i => i.InstanceId).ToList();
            SelfTest.Expect(ids.Distinct().Count() == ids.Count &&
                   Game.State.Inventory.Where(i => i.EquippedBy != null)
                       .All(i => Game.Gladiator(i.EquippedBy) != null &&
                                 Game.Gladiator(i.EquippedBy).Equipment.ContainsValue(i.InstanceId)),
                "[31] no duplicated items; every worn item has exactly one owner");
            // Gold, day, round and roster size must match between the live session and the save
            // file.
            var r = Reload();
            SelfTest.Expect(r.State.Gold == Game.State.Gold && r.State.Day == Game.State.Day
                   && r.Career.Round == Game.Career.Round && r.State.Gladiators.Count == Game.State.Gladiators.Count,
                "[31] gold, day, round and fighters identical after a reload");

            // Bankruptcy: four situations on a fresh in-memory career, only the first is hopeless.
            BankruptcyStatus Probe(Action<GameSession> setup)
            {
                // Each probe builds a new session on a save manager marked InMemory, with the same
                // catalogue filter as Reload. The setup action then shapes the situation before
                // BankruptcyManager evaluates it.
                var probe = new GameSession(new SaveManager("scenario.json") { InMemory = true }, Game.Config,
                    Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
                probe.EnableEndless(Game.Endless);
                probe.LoadOrCreate();
                setup(probe);
                return BankruptcyManager.Evaluate(probe);
            }
            // 40 gold and no gladiators is the only hopeless case the probes expect.
            var b1 = Probe(g => { g.State.Gold = 40; });
            var b2 = Probe(g =>
            {
                // 120 gold with every offer priced at 180: nothing is affordable today, yet the
                // expectation is not bankrupt, with a reason key logged.
                g.State.Gold = 120;
                foreach (var o in g.State.Market) o.Price = 180;
            });
            var b3 = Probe(g =>
            {
                // A bought gladiator with a severed hand, 260 gold left, offers at 400, and the
                // bought offer's HireCost changed to 20 afterwards; this must not count as
                // bankrupt.
                g.State.Gold += 1000;
                var offer = g.State.Market.First();
                g.BuyGladiator(offer.Gladiator.Id);
                g.State.Gold = 260;
                g.Gladiator(offer.Gladiator.Id).Injuries.Add(new InjuryRecord
                { Region = BodyRegion.HandR, State = InjuryState.Severed, Permanent = true });
                foreach (var o in g.State.Market) o.Price = 400;
                offer.Gladiator.HireCost = 20;
            });
            var b4 = Probe(g =>
            {
                g.State.Gold += 1000;
                var offer = g.State.Market.First();
                g.BuyGladiator(offer.Gladiator.Id);
                // Zero gold and a fractured thigh on the only fighter; this must not count as
                // bankrupt either.
                g.State.Gold = 0;
                g.Gladiator(offer.Gladiator.Id).Injuries.Add(new InjuryRecord
                { Region = BodyRegion.ThighL, State = InjuryState.Fractured, DaysLeft = 6 });
            });
            SelfTest.Expect(b1.Bankrupt && !b2.Bankrupt && !b3.Bankrupt && !b4.Bankrupt,
                $"[29] bankruptcy: 40 gold, nobody → bankrupt; 120 gold → wait for the morning ({b2.ReasonKey}); maimed + 260 → church ({b3.ReasonKey}); fractured + 0 gold → free healing ({b4.ReasonKey})");

            // A 0.1.0 save migrates: gold, gladiator, injury, item and round kept, day initialised.
            var v1 = Path.Combine(Path.GetDirectoryName(SlotPath), "selftest_v010.json");
            // Writes the old-format save next to the slot file so migration runs on a real file.
            File.WriteAllText(v1, V010Save);
            // The static flag is cleared first, so finding it set afterwards proves this load
            // migrated.
            SaveManager.MigratedFromV1 = false;
            var m = new GameSession(new SaveManager(v1), Game.Config, Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
            m.EnableEndless(Game.Endless);
            m.LoadOrCreate();
            // Values checked against V010Save: 777 gold, one gladiator with one injury, one item,
            // round 7 and day 3. MarketDay must be set to 3, and the free heal must be available.
            SelfTest.Expect(SaveManager.MigratedFromV1 && m.State.Gold == 777 && m.State.Gladiators.Count == 1 &&
                   m.State.Gladiators[0].Injuries.Count == 1 && m.State.Inventory.Count == 1 &&
                   m.Career.Round == 7 && m.State.Day == 3 && m.State.MarketDay == 3 && m.FreeHealAvailable,
                "[30] a 0.1.0 save loads: gold, gladiator, injury, item and battle #7 kept; day and daily offers initialised");
            // Removes the test file and its .bak copy; any error during cleanup is ignored.
            try { File.Delete(v1); File.Delete(v1 + ".bak"); } catch { }

            // Performance of the town itself (frames counted while the view was steady).
            float fps = _fpsFrames / Mathf.Max(0.01f, _fpsTime);
            SelfTest.Write($"   town fps {fps:F1} over {_fpsFrames} frames; {PropKit.Lights.Count} lights, {Object.FindObjectsOfType<FigureAnimator>().Length} figures");
            // The rate is frames divided by the steady time; for example 1800 frames over 50 s
            // gives 36 fps and passes. Mathf.Max avoids dividing by zero, so with no frames
            // counted the rate is 0 and the check fails.
            SelfTest.Expect(fps >= 30f, $"[32] town performance ({fps:F1} fps)");

            // Leave the town: back to the main menu nothing remains.
            CityController.Leave();
            // Leaving the town takes the game back to the main menu; the next step polls up to 30
            // s for it.
            return 3.0f;
        });

        // Done when the main menu exists again and the town root is gone.
        Wait("menu", () => MainMenuButtons.Instance != null && CityController.Root == null, 30f);
        S("left", () =>
        {
            // After leaving, the arena lock must be released and no figure animators may remain.
            SelfTest.Expect(!ArenaLock.Engaged && Object.FindObjectsOfType<FigureAnimator>().Length == 0, "leaving the town releases everything");
            // Switches endless mode off again at the end of the suite.
            Mod.UseEndless(false);
            return 0.2f;
        });
    }

    /// <summary>
    /// Builds an independent session from the slot file with the same config, catalogue filter and
    /// endless setup as the live game. Comparing it with Game shows whether the state was actually
    /// saved.
    /// </summary>
    private static GameSession Reload()
    {
        var s = new GameSession(new SaveManager(SlotPath), Game.Config,
            Game.Catalog.Values.Where(i => !i.ChampionOnly && !i.Crafted));
        s.EnableEndless(Game.Endless);
        s.LoadOrCreate();
        return s;
    }

    /// <summary>
    /// Uses the endless career's save path when there is one, otherwise selftest_endless.json in a
    /// GladiatorManager folder under persistentDataPath.
    /// </summary>
    private static string SlotPath =>
        Mod.EndlessCareer != null ? Mod.EndlessCareer.SavePath
                                  : Path.Combine(Path.Combine(Application.persistentDataPath, "GladiatorManager"), "selftest_endless.json");

    /// <summary>A v0.1.0 save: gold, one fighter with an injury, one weapon and round 7.</summary>
    private const string V010Save = """
    {
      "SchemaVersion": 1, "ModVersion": "0.1.0", "SavedUtcTicks": 0, "Gold": 777, "MaxRoster": 6, "Seed": 5, "RngCounter": 3,
      "NextItemSeq": 2, "NextGladiatorSeq": 2, "BattlesFought": 6, "Day": 3, "MarketRefreshes": 0,
      "Gladiators": [ { "Id": "g_0001_old", "NameIndex": 4, "Personality": "Disciplined", "Tier": "Common",
          "Appearance": { "Hair": "PROP_ANCIENT_HAIR001", "Beard": null, "Clothing": [ "PROP_ANCIENT_SKIRT001" ], "Size": 1.0, "VoicePitch": 1.0 },
          "BaseStats": { "Health": 210, "Damage": 1.0, "AttackSpeed": 1.0, "MoveSpeed": 1.0, "Defense": 3, "Stamina": 100 },
          "Level": 3, "Xp": 40, "Wins": 4, "Losses": 2, "Draws": 0, "HireCost": 120, "CreatedUtcTicks": 0,
          "Equipment": { "MainHand": "it_00001" }, "Injuries": [ { "Region": "ThighL", "State": "Fractured", "DaysLeft": 4, "Permanent": false } ] } ],
      "Inventory": [ { "InstanceId": "it_00001", "DefId": "gladius", "EquippedBy": "g_0001_old" } ],
      "Market": [], "Pending": {}, "Active": null, "ResolvedBattleIds": [], "Fallen": [],
      "Endless": { "CareerId": "c_old", "Round": 7, "Bankrupt": false, "Stats": { "BattlesFought": 6, "Wins": 4, "Losses": 2 }, "History": [] }
    }
    """;
}
