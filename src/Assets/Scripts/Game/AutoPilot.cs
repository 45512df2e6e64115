/*
 * Runs a whole client session as a scripted test inside one Unity coroutine. Start steps through
 * login, movement, boost, combat, respawn, collection, docking, menus, logout and resume, portal
 * travel and chat, and records each outcome as a line in the checks list. Event handlers attached
 * at the start fill the error list, the combat log and the hit and kill counters that later steps
 * read. Shot saves a numbered screenshot only when a shots directory was given, and WaitFor caps
 * each wait with a real-time timeout. Finish writes the report, logs out and quits with exit code
 * 1 if any check failed; with -bench it times graphics configurations instead of the gameplay
 * steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// End-to-end self test. Inside the real game: logs in, waits for the world, moves
    /// by a world click, boosts, fights, respawns, collects, docks, opens every menu,
    /// pages through the shop's categories, logs out and back in, travels through a
    /// portal, chats, saves a screenshot of every step, reports the results, then logs
    /// out and quits.
    /// </summary>
    public class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Result lines in the order they were made, each starting with PASS, FAIL, WARN, SKIP or
        /// BENCH; Finish copies them into the report.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Error, exception and assert messages with their stack, collected from Unity's log
        /// callback; any entry here fails the final "no errors logged" check and is printed as an
        /// ERROR line.
        /// </summary>
        readonly List<string> errors = new List<string>();
        /// <summary>
        /// Written to combat.txt beside the report: one line per combat event that involves the own
        /// ship or is a destruction, plus a FOCUS line each time a new NPC is chosen.
        /// </summary>
        readonly List<string> combatLog = new List<string>();
        /// <summary>
        /// Id of the NPC being fought, shared with the combat event handler so a destruction whose
        /// source is this id is counted; it is set to 0 before the fight so an id from earlier
        /// cannot match.
        /// </summary>
        ulong focusId;
        /// <summary>
        /// Set by any failing Check and never cleared; it ends the run right after login, picks the
        /// RESULT line and sets the process exit code.
        /// </summary>
        bool failed;
        /// <summary>
        /// Counted by the combat handler: Hit events from the own ship, Hit events on the own ship,
        /// and qualifying Destroyed events.
        /// </summary>
        int hitsDealt;
        int hitsTaken;
        int destroyed;
        /// <summary>
        /// Counts every LogReceived event; only checked for being above zero.
        /// </summary>
        int logEntries;
        /// <summary>
        /// Running screenshot number, used as the two-digit file prefix; combat screenshots are
        /// only taken while it is below 5.
        /// </summary>
        int shot;
        /// <summary>
        /// Stays null when no -shots value is given, which turns every Shot into a no-op.
        /// </summary>
        string shotDir;
        /// <summary>
        /// Stays null when no -report value is given; Finish then writes neither the report nor
        /// combat.txt.
        /// </summary>
        string reportPath;
        SelbevanApp app;
        GameSession session;

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so each yield lets frames, network
        /// traffic and UI updates happen between the test's steps.
        /// </summary>
        IEnumerator Start()
        {
            app = SelbevanApp.Instance;
            session = app.Session;
            shotDir = SelbevanApp.Arg("-shots");
            reportPath = SelbevanApp.Arg("-report");
            // The shots directory is created up front so every later screenshot can be written
            // into it.
            if (shotDir != null) Directory.CreateDirectory(shotDir);

            // Only error, exception and assert messages are kept; ordinary logs, including the
            // [autopilot] lines written by Check, are ignored.
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) errors.Add(message + "\n" + stack);
            };
            session.CombatEvents += events =>
            {
                foreach (var e in events)
                {
                    // The own id is read from the session at event time, so events are judged
                    // against the current ship id.
                    if (e.SourceEntityId == session.SelfId || e.TargetEntityId == session.SelfId
                        || e.Kind == CombatEventKind.Destroyed)
                    {
                        combatLog.Add(
                            $"t={Time.time:0.00} {e.Kind} source={e.SourceEntityId} target={e.TargetEntityId} "
                            + $"damage={e.Damage} cause={e.CauseId} self={session.SelfId}");
                    }
                    if (e.Kind == CombatEventKind.Hit && e.SourceEntityId == session.SelfId) hitsDealt++;
                    if (e.Kind == CombatEventKind.Hit && e.TargetEntityId == session.SelfId) hitsTaken++;
                    // A destruction counts only when the own ship is not its source and either the
                    // own ship is its target or the source is the focused NPC; the fight loop
                    // compares this counter against a value taken before it.
                    if (e.Kind == CombatEventKind.Destroyed && e.SourceEntityId != session.SelfId &&
                        (e.TargetEntityId == session.SelfId || e.SourceEntityId == focusId)) destroyed++;
                }
            };
            session.LogReceived += _ => logEntries++;

            // One frame passes before the first screenshot so the opening screen is rendered.
            yield return null;
            yield return Shot("auth");

            // ----- session -----
            var login = app.Auth.LoginWith(SelbevanApp.Arg("-user") ?? "", SelbevanApp.Arg("-pass") ?? "");
            // WaitFor returns after completion or 20 s of real time; a login still running then is
            // neither faulted nor reported here, and the phase check below decides the outcome.
            yield return WaitFor(() => login.IsCompleted, 20);
            if (login.IsFaulted) errors.Add("login task: " + login.Exception);
            if (!string.IsNullOrEmpty(app.Auth.ErrorText)) errors.Add("auth screen: " + app.Auth.ErrorText);
            // Waits for exactly the four conditions the next check asserts, so a pass means all of
            // them held within 20 s.
            yield return WaitFor(() => session.Phase == SessionPhase.Playing && session.HasSelf
                && session.Catalogue != null && session.Player != null, 20);

            Check("login + welcome + catalogue + player state",
                session.Phase == SessionPhase.Playing && session.HasSelf
                && session.Catalogue != null && session.Player != null);
            // Without a playing session later steps have nothing to drive, so the run goes
            // straight to the report.
            if (failed) { yield return Finish(); yield break; }

            yield return new WaitForSeconds(1.5f);
            // Measured after 1.5 s in the world; fewer than 10 snapshots a second fails and is
            // reported with the measured rate.
            Check("snapshots arriving (>= 10/s)", session.SnapshotRate >= 10f, $"{session.SnapshotRate}/s");
            yield return Shot("spawn");

            // In benchmark mode only the timing runs, then the report; none of the gameplay checks
            // are made.
            if (SelbevanApp.HasArg("-bench"))
            {
                yield return Bench();
                yield return Finish();
                yield break;
            }

            // ----- movement -----
            yield return new WaitForSeconds(4);
            // Positions are server doubles narrowed to float for Vector2 math.
            var start = new Vector2((float)session.Self.X, (float)session.Self.Y);
            // Pick a target point with nothing already parked near it: a crowded point
            // holds the ship short of it, which is an accident of spawn, not a movement fault.
            var target = start + new Vector2(320, 140);
            // Offsets are tried in this order and the first whose point has no other entity within
            // 140 units wins; if none is clear the target stays start + (320, 140). Example: an
            // entity at start + (300, 150) is about 22 units from the first point, so (-320, 140)
            // is tried next.
            foreach (var offset in new[] { new Vector2(320, 140), new Vector2(-320, 140), new Vector2(320, -140), new Vector2(-320, -140), new Vector2(0, 340), new Vector2(0, -340) })
            {
                bool clear = true;
                foreach (var e in session.Frame)
                {
                    if (e.Id == session.SelfId) continue;
                    if ((new Vector2((float)e.X, (float)e.Y) - (start + offset)).magnitude < 140) { clear = false; break; }
                }
                if (clear) { target = start + offset; break; }
            }
            // The move is issued through the InputController component on this object rather than
            // a direct session call.
            GetComponent<InputController>().ClickWorld(target);
            yield return new WaitForSeconds(2.5f);
            // Each candidate offset is between 340 and 349 units long, so a ship that moved more
            // than 60 units in 2.5 s passes.
            var moved = (new Vector2((float)session.Self.X, (float)session.Self.Y) - start).magnitude;
            Check("ship moved after MoveIntent", moved > 60, $"{moved:0} units");

            // Equip an afterburner if the ship did not have one, so the boost check below
            // has something to use.
            if (session.HoldAbility == null && session.Catalogue != null)
            {
                // Equips the first catalogue ability marked Held, then waits 1.2 s; HoldAbility is
                // read again below, so if nothing got equipped the boost checks are skipped.
                foreach (var info in session.Catalogue.Abilities)
                {
                    if (!info.Held) continue;
                    session.Shop(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = info.Id });
                    break;
                }
                yield return new WaitForSeconds(1.2f);
            }

            // ----- afterburner: it must burn while held and stop when released -----
            if (session.HoldAbility != null)
            {
                // Energy is sampled before the boost so the drop can be measured against the
                // server's value.
                double before = session.Player.Energy;
                session.SetBoost(true);
                yield return new WaitForSeconds(1.5f);
                // BoostActive is read while the boost is still held, since releasing it is
                // expected to clear the flag.
                bool confirmed = session.Player.BoostActive;
                yield return Shot("boost");
                session.SetBoost(false);
                // The 0.6 s pause gives the server time to report the release before both checks.
                yield return new WaitForSeconds(0.6f);
                // Burning must lower the server's energy, and releasing must stop the burn.
                Check("afterburner burns energy while held",
                    confirmed && session.Player.Energy < before - 1.0,
                    $"confirmed={confirmed} energy {before:0} -> {session.Player.Energy:0}");
                Check("afterburner ends on release", !session.Player.BoostActive);
            }
            yield return Shot("moved");

            // ----- combat -----
            float deadline = Time.time + 75;
            // The fight ends when the kill counter rises above this value, after 75 s, or when the
            // own ship dies.
            int destroyedBefore = destroyed;
            // The local focus drives target choice each pass; the focusId field mirrors it for the
            // combat event handler.
            ulong focus = 0;
            focusId = 0;   // reset so a stale id cannot match
            while (Time.time < deadline && destroyed == destroyedBefore && session.SelfAlive)
            {
                var best = new EntityState();
                // The current focus is kept while it is still in the frame with hull left;
                // otherwise the nearest living rank-0 NPC within 2500 units becomes the new focus
                // and is logged with its surroundings.
                bool have = focus != 0 && TryNearest(e => e.Id == focus && e.Hull > 0, out best);
                if (!have && TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0 && e.NpcRank == 0 && Distance(e) < 2500f, out best))
                {
                    focus = best.Id;
                    focusId = best.Id;
                    // Record what we are fighting and what is around it.
                    int crowd = 0;
                    foreach (var o in session.Frame)
                        if (o.Kind == EntityKind.Npc && o.Hull > 0 && Distance(o) < 900f) crowd++;
                    combatLog.Add($"t={Time.time:0.00} FOCUS npc={best.Id} hull={best.Hull}/{best.MaxHull} " +
                        $"shield={best.Shield}/{best.MaxShield} distance={Distance(best):0} npcsWithin900={crowd} " +
                        $"ownHull={session.Self.Hull} ownShield={session.Self.Shield}");
                    have = true;
                }
                if (have)
                {
                    // Attack is only re-sent when the target differs or firing has stopped, rather
                    // than on every 0.4 s pass.
                    if (session.TargetId != best.Id || !session.Firing) session.Attack(best.Id);   // Attack() also resumes the fire hold
                    // Beyond 380 units the ship moves to the NPC's current position; closer, it
                    // holds its place and keeps firing.
                    if (Distance(best) > 380f) session.MoveTo(best.X, best.Y);
                    // The shot counter includes earlier screenshots: after auth, spawn, moved and
                    // possibly boost it stands at 3 or 4, so one or two combat screenshots are
                    // taken.
                    if (shot < 5 && hitsDealt > 2) yield return Shot("combat");
                }
                else
                {
                    // With no NPC to fight the ship heads for the nearest NPC spawn point; with no
                    // spawn points it stays put.
                    var spawn = NearestSpawn();
                    if (spawn.HasValue) session.MoveTo(spawn.Value.x, spawn.Value.y);
                }
                yield return new WaitForSeconds(0.4f);
            }
            // A ship destroyed before landing any hit gets a WARN, which does not set failed;
            // otherwise zero hits is a FAIL.
            if (hitsDealt > 0 || session.SelfAlive) Check("dealt damage to an NPC", hitsDealt > 0, $"{hitsDealt} hits");
            else checks.Add("WARN dealt damage to an NPC — destroyed before the first hit landed");
            // Winning the fight is reported as PASS or WARN only, so a lost fight never fails the
            // run.
            checks.Add((destroyed > destroyedBefore ? "PASS" : "WARN")
                + " destroyed an NPC" + (destroyed > destroyedBefore ? "" : " — the ship did not win the fight"));
            yield return new WaitForSeconds(0.3f);
            yield return Shot("after-kill");

            session.ClearTarget();
            // Death during combat is expected to end in a respawn within 20 s, which is checked
            // before collecting.
            if (!session.SelfAlive)
            {
                yield return Shot("death");
                yield return WaitFor(() => session.SelfAlive, 20);
                Check("respawned after death", session.SelfAlive);
            }

            // ----- collect something -----
            long cargoBefore = GameSession.CargoUnits(session.Player);
            long moneyBefore = session.Player.Money;
            deadline = Time.time + 25;
            bool sawDrop = false;
            while (Time.time < deadline && session.SelfAlive)
            {
                // The loop ends as soon as either baseline is exceeded, before asking for another
                // pickup.
                if (GameSession.CargoUnits(session.Player) > cargoBefore || session.Player.Money > moneyBefore) break;
                // Every 0.5 s a Collect is sent for the nearest collectable within 1500 units,
                // with its position.
                if (TryNearest(e => GameSession.IsCollectable(e.Kind) && Distance(e) < 1500f, out var drop))
                {
                    sawDrop = true;
                    session.Collect(drop.Id, drop.X, drop.Y);
                }
                yield return new WaitForSeconds(0.5f);
            }
            // The detail names the server's last collect result and the nearest remaining drop, to
            // explain a failure.
            string collectDetail = "last result: " + session.LastCollectReason
                + (TryNearest(e => GameSession.IsCollectable(e.Kind), out var leftover)
                    ? $", nearest drop {leftover.Kind} at {Distance(leftover):0} units" : ", no drop left in view");
            // When no drop was ever in range the check is skipped instead of failed; AmmoGained
            // also counts as a successful pickup.
            if (sawDrop)
                Check("collected a drop", GameSession.CargoUnits(session.Player) > cargoBefore || session.Player.Money > moneyBefore || session.AmmoGained, collectDetail);
            else
                checks.Add("SKIP collected a drop (none in view)");
            Check("event log received entries", logEntries > 0, $"{logEntries} entries");
            yield return Shot("collected");

            // ----- dock -----
            Priviria.V1.Landmark dock = null;
            // The nearest station is chosen by straight-line distance; dock stays null when the
            // sector has no station, which skips docking.
            double dd = double.MaxValue;
            foreach (var lm in session.Landmarks)
            {
                if (lm.Kind != LandmarkKind.Station) continue;
                double dx = lm.X - session.Self.X, dy = lm.Y - session.Self.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < dd) { dd = dist; dock = lm; }
            }
            if (dock != null)
            {
                deadline = Time.time + 45;
                // The move order is repeated every 0.5 s while alive, for up to 45 s, until the
                // player state reports AtStation.
                while (Time.time < deadline && !session.Player.AtStation)
                {
                    if (session.SelfAlive) session.MoveTo(dock.X, dock.Y);
                    yield return new WaitForSeconds(0.5f);
                }
                Check("docked at a station", session.Player.AtStation);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("docked");
            }

            // ----- every menu page, including the shop's categories -----
            // Pages that are not available here are skipped.
            foreach (var page in app.Deck.Pages)
            {
                // Unavailable pages are reported as SKIP and neither opened nor photographed.
                if (!page.Available) { checks.Add("SKIP page " + page.Id + " (not available here)"); continue; }
                app.Deck.Open(page.Id);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("page-" + page.Id);

                // Page through the shop's categories so each of them is seen.
                if (page.Id == "shop")
                {
                    // The shop page is cast to ShopPage to select each catalogue category in turn,
                    // each with its own screenshot.
                    foreach (var cat in session.Catalogue.Categories)
                    {
                        ((ShopPage)page).SelectCategory(cat.Id);
                        yield return new WaitForSeconds(0.3f);
                        yield return Shot("shop-" + cat.Id);
                    }
                }
            }
            // The deck must still be open after paging, which shows that opening pages and
            // categories did not close it.
            Check("menu is open after paging through it", app.Deck.IsOpen);
            app.Deck.Close();

            // ----- the pause menu -----
            app.Pause.Open();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("pause-menu");
            Check("pause menu opens", app.Pause.IsOpen);
            app.Pause.Close();

            // ----- the staff console -----
            if (app.Admin.Available)
            {
                // The console is opened, typed into and photographed at each stage, with pauses
                // for its answers.
                app.Admin.Open();
                yield return new WaitForSeconds(0.6f);
                yield return Shot("admin-commands");

                app.Admin.DevType("tele", false);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("admin-search");

                app.Admin.DevType("players", true);
                yield return new WaitForSeconds(0.8f);
                app.Admin.DevType("unmute Nova", true);
                yield return new WaitForSeconds(0.8f);
                app.Admin.DevType("teleport Nova ", false);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("admin-results");
                Check("staff console opens", app.Admin.IsOpen);

                // The whole log must be there to copy, not only the part on screen.
                Clip.Copy(app.Admin.DevAllText());
                // The check requires the full console text to include "players", which was typed
                // earlier, and reports its length.
                Check("console output can be copied", app.Admin.DevAllText().Contains("players"),
                    $"{app.Admin.DevAllText().Length} characters");
                app.Admin.Close();
                app.Admin.Close();
                app.Admin.Close();
            }

            // ----- the launcher -----
            app.OpenLauncher();
            yield return new WaitForSeconds(0.4f);
            yield return Shot("launcher");
            app.Launcher.Close();

            // ----- logging out leaves the game and returns to the start screen -----
            // Open the chat first so the test also proves the countdown is shown there and
            // is not hidden behind it.
            app.Hud.OpenChat();

            // Logging out is a countdown first, and a player must be able to take it back.
            session.LeaveOrderly(GameSession.LeaveGoal.StartScreen);
            // Unscaled time keeps these waits independent of the time scale; the countdown must
            // appear within 3 s.
            float logoutAsked = Time.unscaledTime;
            while (session.LogoutSecondsLeft == 0 && Time.unscaledTime - logoutAsked < 3f) yield return null;
            int countdown = session.LogoutSecondsLeft;
            Check("logout countdown starts", countdown > 0, $"{countdown} s");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("logout-countdown");

            // Cancelling must bring the countdown back to 0 within 3 s while the session stays in
            // the Playing phase.
            session.CancelLogout();
            float cancelAsked = Time.unscaledTime;
            while (session.LogoutSecondsLeft > 0 && Time.unscaledTime - cancelAsked < 3f) yield return null;
            Check("logout countdown can be cancelled",
                session.LogoutSecondsLeft == 0 && session.Phase == SessionPhase.Playing);

            // The flow ends on the start screen, not with a reconnect into the world.
            bool aliveAtLogout = session.SelfAlive;
            // The second request is left to run; the wait ends once the phase leaves Playing or
            // after 30 s.
            session.LeaveOrderly(GameSession.LeaveGoal.StartScreen);
            float logoutStart = Time.unscaledTime;
            while (session.Phase == SessionPhase.Playing && Time.unscaledTime - logoutStart < 30f)
                yield return null;
            // A ship that was destroyed logs out immediately, so the countdown rule is
            // only meaningful while alive.
            if (aliveAtLogout)
                Check("logout completes on the start screen without reconnecting",
                    session.Phase == SessionPhase.LoggedOut && session.LastCloseCode == GameSession.LogoutCloseCode,
                    $"phase {session.Phase}, close {session.LastCloseCode}, after {Time.unscaledTime - logoutStart:0.0} s");
            else
                checks.Add("SKIP logout completion (the ship was destroyed; leaving is immediate then)");

            // A short pause lets the start screen settle before it is checked.
            yield return new WaitForSeconds(1.2f);
            // The start screen offers a one-click resume for the account it remembers.
            Check("start screen shows the remembered account", app.Auth.ShowsProfile);
            yield return Shot("welcome-back");
            if (app.Auth.ShowsProfile)
            {
                // Resuming is only tried when the remembered account is shown, then waits for the
                // session to be playing again.
                var resume = app.Auth.ResumeRemembered();
                yield return WaitFor(() => resume.IsCompleted, 15);
                yield return WaitFor(() => session.Phase == SessionPhase.Playing && session.HasSelf, 20);
                Check("one click signs the remembered account back in", session.Phase == SessionPhase.Playing);
            }

            // ----- sector jump through the first portal that leads somewhere -----
            Priviria.V1.Landmark gate = null;
            // The first portal with a destination is used; portals without one are passed over.
            foreach (var lm in session.Landmarks)
            {
                if (lm.Kind == LandmarkKind.Portal && !string.IsNullOrEmpty(lm.DestinationSectorId)) { gate = lm; break; }
            }
            if (gate == null)
            {
                checks.Add("SKIP sector jump (no portal with a destination)");
            }
            else
            {
                // The jump is detected by the sector id in Welcome changing from this value.
                string from = session.Welcome.SectorId;
                // Holds "(no answer)" until the server answers a portal request; the handler then
                // stores its reason and required level for the check's detail.
                string portalReason = "(no answer)";
                session.MessageReceived += m =>
                {
                    if (m.PayloadCase == ServerMessage.PayloadOneofCase.EnterPortalResult)
                        portalReason = "reason='" + m.EnterPortalResult.Reason + "' level=" + m.EnterPortalResult.RequiredLevel;
                };
                deadline = Time.time + 60;
                while (Time.time < deadline && session.Welcome.SectorId == from)
                {
                    // While the ship is dead the loop only waits a second at a time, still bound
                    // by the 60 s deadline.
                    if (!session.SelfAlive) { yield return new WaitForSeconds(1); continue; }
                    double gdx = session.Self.X - gate.X, gdy = session.Self.Y - gate.Y;
                    // The portal is entered only within half its radius; with radius 200 the ship
                    // must be within 100 units of the centre, otherwise it keeps moving there.
                    if (Math.Sqrt(gdx * gdx + gdy * gdy) > gate.Radius * 0.5)
                    {
                        session.MoveTo(gate.X, gate.Y);
                    }
                    else
                    {
                        // Portal screenshots are taken only while no portal answer has arrived.
                        if (shotDir != null && portalReason == "(no answer)") yield return Shot("portal");
                        // The request is repeated every 0.5 s until the sector changes or 60 s
                        // pass.
                        session.EnterPortal(gate.Id);
                    }
                    yield return new WaitForSeconds(0.5f);
                }
                Check("jumped to another sector", session.Welcome.SectorId != from,
                    $"{from} -> {session.Welcome.SectorId}, portal {gate.Id} r={gate.Radius:0}, {portalReason}");
                yield return new WaitForSeconds(1.5f);
                // After the jump, snapshots must again arrive at 10 a second or more and the own
                // ship must be present.
                Check("snapshots arriving after the jump", session.SnapshotRate >= 10f && session.HasSelf, $"{session.SnapshotRate}/s");
                yield return Shot("after-jump");
            }

            // The chat panel opened before logout is still open here, so the sent line is in the
            // screenshot before it is closed.
            session.SendChat(ChatChannel.Sector, "o7", "");
            yield return new WaitForSeconds(1);
            yield return Shot("chat");
            app.Hud.CloseChat();
            yield return new WaitForSeconds(0.3f);
            yield return Shot("final");

            // Made last so errors logged anywhere in the run are counted.
            Check("no errors logged", errors.Count == 0, $"{errors.Count} errors");
            yield return Finish();
        }

        // ---------------- benchmark ----------------
        //
        // The same still scene is timed once per quality configuration, and the numbers
        // go into the report.
        IEnumerator Bench()
        {
            // Each entry starts from a preset and then overrides single settings; the menu entries
            // also open a deck page.
            var configurations = new (string name, Action apply)[]
            {
                ("before: per-pixel nebula, glass everywhere, 100 %", () =>
                {
                    Gfx.Use(Gfx.Preset.Ultra);
                    // LegacyNebula is set only in this entry and cleared by the next one; later
                    // entries never set it again.
                    Gfx.LegacyNebula = true;
                }),
                ("ultra, glass everywhere, 100 %", () => { Gfx.LegacyNebula = false; Gfx.Use(Gfx.Preset.Ultra); }),
                ("ultra, glass menus only", () => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; }),
                ("ultra, nebula medium", () => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 2; }),
                ("ultra, nebula off", () => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 0; }),
                // One effect at a time off the same Ultra base, so the decision to keep or
                // drop an effect is justified by a number rather than a guess.
                ("ultra, no bloom", () => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 2; Gfx.Bloom = 0; }),
                ("ultra, no dust", () => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 2; Gfx.Dust = false; }),
                ("high", () => Gfx.Use(Gfx.Preset.High)),
                ("balanced", () => Gfx.Use(Gfx.Preset.Balanced)),
                ("low", () => Gfx.Use(Gfx.Preset.Low)),
                // The cost of an open menu over the world.
                ("balanced, MENU open (shop)", () => { Gfx.Use(Gfx.Preset.Balanced); app.Deck.Open("shop"); }),
                ("balanced, MENU open (options)", () => { Gfx.Use(Gfx.Preset.Balanced); app.Deck.Open("options"); }),
                ("balanced, MENU open (map)", () => { Gfx.Use(Gfx.Preset.Balanced); app.Deck.Open("map"); }),
                ("balanced, MENU open, glass off", () =>
                {
                    Gfx.Use(Gfx.Preset.Balanced);
                    Gfx.Glass = 0;   // measure what glass costs by comparison
                    app.Deck.Open("shop");
                }),
            };

            foreach (var (name, apply) in configurations)
            {
                apply();
                // Set after apply() so the uncapped frame rate holds whatever the preset chose;
                // ApplyQuality then applies the settings.
                Gfx.FpsLimit = 0;          // measure the ceiling, not the cap
                app.ApplyQuality();
                yield return new WaitForSeconds(1.0f);   // let the window settle first
                // The frame count and real-time clock are read at the start of a 6 s window.
                int frames = Time.frameCount;
                float start = Time.realtimeSinceStartup;
                yield return new WaitForSeconds(6.0f);
                // Milliseconds per frame is the window's elapsed time over the frames rendered;
                // Max(1, …) avoids dividing by zero. Example: 6 s over 360 frames gives 16.67 ms,
                // shown as 60 fps.
                float frame = (Time.realtimeSinceStartup - start) * 1000f / Mathf.Max(1, Time.frameCount - frames);
                // Memory figures are divided by 1048576 and labelled MB.
                checks.Add($"BENCH {name}: {frame:0.00} ms/frame ({1000f / frame:0} fps) at {Screen.width}x{Screen.height}, "
                    + $"VRAM measured {Gfx.VramMeasured / 1048576} est {Gfx.VramEstimate() / 1048576} of {Gfx.VramAvailable / 1048576} MB, "
                    + $"RAM {Gfx.RamProcess / 1048576} of {Gfx.RamInstalled / 1048576} MB");
                // The name becomes a file name: commas and percent signs removed, spaces turned
                // into dashes. Example: "ultra, nebula off" gives "bench-ultra-nebula-off".
                yield return Shot("bench-" + name.Replace(",", "").Replace(" ", "-").Replace("%", ""));
            }
        }

        // ---------------- helpers ----------------

        float Distance(in EntityState e)
        {
            // Straight-line distance from the own ship, computed in double and returned as float;
            // it needs session.Self to be present.
            double dx = e.X - session.Self.X;
            double dy = e.Y - session.Self.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        bool TryNearest(Func<EntityState, bool> match, out EntityState found)
        {
            // With no match, found stays default and the result is false.
            found = default(EntityState);
            float nearest = float.MaxValue;
            foreach (var e in session.Frame)
            {
                if (!match(e)) continue;
                float d = Distance(e);
                // Ties keep the first entity seen in the frame.
                if (d < nearest) { nearest = d; found = e; }
            }
            return nearest < float.MaxValue;
        }

        Vector2? NearestSpawn()
        {
            // Returns null when the welcome lists no NPC spawn points.
            Vector2? nearest = null;
            float best = float.MaxValue;
            foreach (var sp in session.Welcome.NpcSpawns)
            {
                var at = new Vector2((float)sp.X, (float)sp.Y);
                float d = (at - new Vector2((float)session.Self.X, (float)session.Self.Y)).magnitude;
                if (d < best) { best = d; nearest = at; }
            }
            return nearest;
        }

        void Check(string name, bool ok, string detail = "")
        {
            // Line format is "PASS name — detail"; the dash and detail are left out when detail is
            // empty.
            checks.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " — " + detail : ""));
            if (!ok) failed = true;
            Debug.Log("[autopilot] " + checks[checks.Count - 1]);
        }

        IEnumerator WaitFor(Func<bool> condition, float timeoutSeconds)
        {
            // Uses real time and checks the condition once per frame; a timeout is not reported,
            // so callers check the state themselves afterwards.
            float deadline = Time.realtimeSinceStartup + timeoutSeconds;
            while (!condition() && Time.realtimeSinceStartup < deadline) yield return null;
        }

        IEnumerator Shot(string name)
        {
            // Without a shots directory nothing is captured and the shot number does not advance.
            if (shotDir == null) yield break;
            shot++;
            // The capture is requested after the frame has rendered, and two more frames pass
            // before the caller changes the scene.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, $"{shot:00}-{name}.png"));
            yield return null;
            yield return null;
        }

        IEnumerator Finish()
        {
            var report = new StringBuilder();
            // Report order: RESULT line, every check line, counters and connection figures, then
            // each logged error.
            report.AppendLine(failed ? "RESULT: FAIL" : "RESULT: PASS");
            foreach (var c in checks) report.AppendLine(c);
            report.AppendLine($"hitsDealt={hitsDealt} hitsTaken={hitsTaken} destroyed={destroyed} ping={session.PingMs}ms "
                + $"entities={session.Frame.Count} sector={session.Welcome?.SectorId}");
            foreach (var e in errors) report.AppendLine("ERROR: " + e);
            if (reportPath != null)
                File.WriteAllLines(Path.Combine(Path.GetDirectoryName(reportPath) ?? ".", "combat.txt"), combatLog);
            if (reportPath != null)
                File.WriteAllText(reportPath, report.ToString());
            Debug.Log("[autopilot]\n" + report);
            yield return new WaitForSeconds(0.5f);
            // Half-second pauses around the logout give the report log and the logout message time
            // to go out before the process ends.
            session.Logout();
            yield return new WaitForSeconds(0.5f);
            // The exit code is 1 when any check failed, otherwise 0.
            Application.Quit(failed ? 1 : 0);
        }
    }
}
