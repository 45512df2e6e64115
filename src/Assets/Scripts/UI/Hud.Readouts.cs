/*
 * Per-frame HUD readouts: the player's name, faction, level ring, wallet, hold meter and character
 * pane, plus the quest and group tracker, the top state pills with the target card, and the
 * radar's sector label. Each Build method creates its elements once, and the matching Update
 * method runs every tick against the session state. Fields remember the last value shown (level,
 * money, hold, signatures, hashes, sector, target vitals). Rows are rebuilt and pulses fire only
 * when a value really changes. UpdateTop ends by calling UpdateTarget, and Pill expects BuildTop
 * to have assigned topBox first.
 */
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client {
    public partial class Hud {
        /// <summary>
        /// Refreshes the name and faction mark even when the player is null. Everything after that
        /// needs a player. The ring's share is the progress through the current level band. With
        /// LevelExperience 100, NextExperience 300 and Experience 150, span is 200, into is 50 and
        /// share is 0.25. A maxed level always reads 1.
        /// </summary>
        private void UpdateIdentity(PlayerState player) {
            var account = session.Account;
            // The display name wins when it is set; otherwise the username is used. With no
            // account the label is emptied.
            nameLabel.text = account == null ? "" : string.IsNullOrEmpty(account.display_name) ? account.username : account.display_name;
            var faction = session.Faction(session.OwnFactionId);
            // With no faction found, the mark keeps whatever it showed before.
            if (faction != null) {
                factionMark.Set(faction.Symbol, Theme.Token(faction.ColorToken));
            }
            if (player == null) {
                return;
            }
            var dt = UnityEngine.Time.unscaledDeltaTime;
            var span = player.NextExperience - player.LevelExperience;
            var into = player.Experience - player.LevelExperience;
            var share = player.LevelMax ? 1f : span > 0 ? UnityEngine.Mathf.Clamp01((float)into / span) : 0f;
            // The knownLevel > 0 guard makes the first level seen only set the number. The burst
            // and pop play only when the level rises from an already known value; a drop just
            // rewrites the number.
            if (player.Level != knownLevel) {
                levelNum.text = player.Level.ToString();
                if (knownLevel > 0 && player.Level > knownLevel) {
                    levelRing.Burst();
                    HudMotion.Pulse(levelNum, "n-pop--big", 140);
                    shownXp = 0; // the new band fills from empty
                }
                knownLevel = player.Level;
            }
            // A negative shownXp means nothing has been shown yet, so it snaps straight to the
            // share. Otherwise it eases toward the share at rate 8 per unscaled second, so a
            // level-up that reset it to 0 visibly refills.
            shownXp = shownXp < 0 ? share : HudMotion.Approach(shownXp, share, 8f, dt);
            levelRing.Set(shownXp);
            levelRing.Tick(dt);
            var ranks = session.Catalogue?.Ranks;
            // Rank is a 1-based index into the catalogue's rank list. Rank 0, or a rank past the
            // list's end, gives an empty label.
            var rank = ranks != null && player.Rank >= 1 && player.Rank <= ranks.Count ? I18n.Def("ranks", ranks[player.Rank - 1].NameKey) : "";
            rankLabel.text = rank;
            // The counters ease the shown amount over time; a label is only rewritten on frames
            // where Step returns true.
            if (moneyCount.Step(player.Money, dt, out var shownMoney)) {
                moneyLabel.text = I18n.Number(shownMoney);
            }
            if (premiumCount.Step(player.PremiumCurrency, dt, out var shownPremium)) {
                premiumLabel.text = I18n.Number(shownPremium);
            }
            // walletKnown is false on the first call, so the starting balances never pulse. After
            // that, a rise pops and a fall dips.
            if (walletKnown) {
                if (player.Money != knownMoney) {
                    HudMotion.Pulse(moneyLabel, player.Money > knownMoney ? "n-pop" : "n-dip", 110);
                }
                if (player.PremiumCurrency != knownPremium) {
                    HudMotion.Pulse(premiumLabel, player.PremiumCurrency > knownPremium ? "n-pop" : "n-dip", 110);
                }
            }
            walletKnown = true;
            knownMoney = player.Money;
            knownPremium = player.PremiumCurrency;
            // The hold meter: it colours up from 80% and pulses in the
            // warning colour once the hold is full.
            var held = GameSession.CargoUnits(player);
            // The divisor is at least 1, so a zero capacity can't divide by zero. In that case any
            // cargo clamps the load to 1, yet full stays false because full needs a positive
            // capacity.
            var room = System.Math.Max(1L, player.CargoCapacity);
            var load = UnityEngine.Mathf.Clamp01((float)held / room);
            var full = player.CargoCapacity > 0 && held >= player.CargoCapacity;
            // Colour bands: 40 of 50 gives load 0.8 and the accent colour; 50 of 50 is full and
            // gets the warning colour; below 80% the secondary text colour is used.
            var loadColor = full ? Theme.Warning : load >= 0.8f ? Theme.Accent : Theme.TextSecondary;
            if (full && HudMotion.On) {
                // Alpha swings between 0.4 and 1.0 on a sine of unscaled time, and only while
                // motion is enabled.
                loadColor.a = 0.7f + 0.3f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 4f);
            }
            // The label text is rebuilt only when the held amount or the capacity changes. A
            // negative holdHeld (nothing recorded yet) and a fall in cargo both skip the pop.
            if (held != holdHeld || player.CargoCapacity != holdRoom) {
                if (holdHeld >= 0 && held > holdHeld) {
                    HudMotion.Pulse(holdLabel, "n-pop", 110);
                }
                holdHeld = held;
                holdRoom = player.CargoCapacity;
                // With no capacity, only the held count is shown.
                holdLabel.text = player.CargoCapacity > 0 ? held + " / " + player.CargoCapacity : held.ToString();
            }
            holdLabel.style.color = load >= 0.8f ? loadColor : Theme.TextPrimary;
            K.SetIconTint(holdIcon, loadColor);
            holdFill.style.width = Length.Percent(load * 100f);
            holdFill.style.backgroundColor = load >= 0.8f ? loadColor : Theme.TextPrimary;
            // holdWasFull makes the notice fire once on each change from not full to full, not
            // every frame while full.
            if (full && !holdWasFull) {
                ShowNotice(I18n.T("ui.hold.full"), false);
            }
            holdWasFull = full;
            // While the character pane is hidden, its contents are left stale and rebuilt when
            // next shown.
            if (!HudMotion.Shown(idCard)) {
                return;
            }
            // The character pane — level ladder, rank, hold.
            idXpBar.Set(share);
            idXpBar.SetText(player.LevelMax ? I18n.T("account.levelMax") : I18n.Number(player.Experience) + " / " + I18n.Number(player.NextExperience));
            // The hint gives the next level and the XP still missing, floored at 0. A maxed level
            // shows no hint.
            idXpHint.text = player.LevelMax ? "" : $"{I18n.T("account.level")} {player.Level + 1}: {I18n.Number(System.Math.Max(0L, player.NextExperience - player.Experience))}";
            idRank.text = ranks != null && ranks.Count > 0 ? $"{rank}  ·  {player.Rank} / {ranks.Count}" : rank;
            var cargo = GameSession.CargoUnits(player);
            // The bar's maximum is at least 1, so a zero capacity still gives a valid bar.
            idCargoBar.Set(cargo, System.Math.Max(1, player.CargoCapacity));
            idCargoBar.SetText($"{cargo} / {player.CargoCapacity}");
            // The signature covers rank, rank count and every cargo entry. The ladder and cargo
            // list below are cleared and rebuilt only when it differs from the last one.
            var signature = new System.Text.StringBuilder().Append(player.Rank).Append('|').Append(ranks?.Count ?? 0).Append('|');
            foreach (var item in player.Cargo) {
                signature.Append(item.ResourceId).Append(item.Count).Append(',');
            }
            if (signature.ToString() == idCardSignature) {
                return;
            }
            idCardSignature = signature.ToString();
            idLadder.Clear();
            // Ladder steps below the rank are marked done and the step at the rank is marked now;
            // later steps stay plain. At rank 3 of 5, steps 1 and 2 are done, 3 is now, and 4 and
            // 5 are plain.
            for (var index = 1; index <= (ranks?.Count ?? 0); index++) {
                var step = K.Box().In(idLadder);
                if (index < player.Rank) {
                    step.AddToClassList("h-ladder__done");
                }
                else if (index == player.Rank) {
                    step.AddToClassList("h-ladder__now");
                }
            }
            idCargoList.Clear();
            foreach (var item in player.Cargo) {
                // Entries with zero or negative counts get no line. If none remain, the empty-hold
                // text is shown instead.
                if (item.Count <= 0) {
                    continue;
                }
                var resource = session.Resource(item.ResourceId);
                var line = Ui.Layer(new string[] { "row", "mr-8", "mb-4" }).In(idCargoList);
                var dot = K.Box("k-dot").In(line);
                // An unknown resource keeps the dot's default colour but still gets its name and
                // count.
                if (resource != null) {
                    dot.style.backgroundColor = Theme.Token(resource.ColorToken);
                }
                K.Text(session.NameOf(item.ResourceId), "c-2").In(line);
                K.Text(I18n.Number(item.Count), new string[] { "t-medium", "ml-8" }).In(line);
            }
            if (idCargoList.childCount == 0) {
                K.Text(I18n.T("cargoModule.empty"), "c-muted").In(idCargoList);
            }
        }

        /// <summary>
        /// questMomentBox is the tracker's first child. UpdateTracker keeps index 0 when it clears
        /// rows, so quest moments survive rebuilds.
        /// </summary>
        private void BuildTracker() {
            tracker = Ui.Layer(new[] { "h-tracker" }).In(Root);
            questMomentBox = Ui.Layer().In(tracker);
            questMoments.Clear();
        }
        /// <summary>
        /// Runs every tick. The quest and mate rows are rebuilt only when the fingerprint or the
        /// dirty flag says so, but the mate bars and distances are refreshed on every call.
        /// </summary>
        private void UpdateTracker(PlayerState player) {
            // The tracker hides while the character pane is shown.
            tracker.Show(!HudMotion.Shown(idCard));
            if (player == null || session.Catalogue == null) {
                return;
            }
            if (questMoments.Count > 0) {
                TickQuestMoments();
            }
            // The quest rows are only rebuilt when something they show
            // changes — rebuilding per change makes the board flicker under combat.
            var fingerprint = 17;
            foreach (var active in player.ActiveQuests) {
                fingerprint = (fingerprint * 31 + (active.QuestId ?? "").GetHashCode()) * 31 + active.Progress.GetHashCode() + (active.Tracked ? 1 : 0);
            }
            var mateGroup = session.Group;
            if (mateGroup != null && mateGroup.InGroup) {
                foreach (var mate in mateGroup.Members) {
                    fingerprint = (fingerprint * 31 + (mate.DisplayName ?? "").GetHashCode()) * 31 + (mate.Online ? 2 : 0) + (mate.IsLeader ? 1 : 0);
                }
            }
            // trackerDirty forces a rebuild even when the fingerprint matches.
            if (trackerDirty || fingerprint != trackerHash) {
                trackerDirty = false;
                trackerHash = fingerprint;
                // Children are removed from the end down to index 1, which keeps questMomentBox at
                // index 0.
                for (var index = tracker.childCount - 1; index >= 1; index--) {
                    tracker.RemoveAt(index);
                }
                mateRows.Clear();
                var tracked = new System.Collections.Generic.List<ActiveQuest>(player.ActiveQuests);
                // The comparison puts quests with Tracked true ahead of the rest.
                tracked.Sort((a, b) => b.Tracked.CompareTo(a.Tracked)); // pinned quests first
                // Quest moments still playing count against the row cap, and
                // a quest with a playing moment gets no row of its own.
                var cap = phoneHud ? 2 : 3;
                var room = questMoments.Count;
                for (var index = 0; index < tracked.Count && room < cap; index++) {
                    var definition = session.Quest(tracked[index].QuestId);
                    // Quests with no definition, or with a moment playing, are skipped without
                    // taking a slot.
                    if (definition == null || QuestMomentFor(tracked[index].QuestId)) {
                        continue;
                    }
                    room++;
                    // Progress above the condition count is clamped, so the bar never passes 100%.
                    var shown = System.Math.Min(tracked[index].Progress, definition.ConditionCount);
                    var quest = Ui.Layer(new[] { "h-quest" }).In(tracker);
                    var name = K.Text(I18n.Def("quests", definition.NameKey), "h-quest__name", "shadow", "nowrap").In(quest);
                    if (tracked[index].Tracked) {
                        name.style.color = Theme.TextPrimary;
                    }
                    var track = Ui.Layer(new[] { "h-quest__track" }).In(quest);
                    var fill = Ui.Layer(new[] { "h-quest__fill" }).In(track);
                    var share = definition.ConditionCount > 0 ? 100f * shown / definition.ConditionCount : 0f;
                    var numLabel = K.Text($"{shown} / {definition.ConditionCount}", "h-quest__num", "shadow").In(quest);
                    // A step landed: the band grows from the old share and the
                    // number pulses. A step that happens as a row appears does
                    // not move — it shows directly; the width sets land a frame
                    // after the row.
                    var rose = questShown.TryGetValue(tracked[index].QuestId, out var before) && shown > before && HudMotion.On;
                    // questShown remembers the last progress shown for each quest id. A quest seen
                    // for the first time has no entry, so it never animates.
                    questShown[tracked[index].QuestId] = shown;
                    if (rose) {
                        fill.style.width = Length.Percent(definition.ConditionCount > 0 ? 100f * before / definition.ConditionCount : 0f);
                        // The final width and the pulse run 16 ms later, so the old width is laid
                        // out first and the change can animate from it.
                        fill.schedule.Execute(() => fill.style.width = Length.Percent(share)).StartingIn(16);
                        numLabel.schedule.Execute(() => HudMotion.Pulse(numLabel, "n-pop", 110)).StartingIn(16);
                    }
                    else {
                        fill.style.width = Length.Percent(share);
                    }
                }
                // The group roster under the quests — bars update every tick,
                // rows only when the group changes.
                if (mateGroup != null && mateGroup.InGroup) {
                    foreach (var mate in mateGroup.Members) {
                        // The local player's own entry is skipped by matching the account's
                        // display name against the member's display name.
                        if (session.Account != null && mate.DisplayName == session.Account.display_name) {
                            continue;
                        }
                        var line = Ui.Layer(new[] { "h-mate" }).In(tracker);
                        K.Icon(mate.IsLeader ? "chevron-up" : "users", 12, mate.Online ? Theme.TextSecondary : Theme.TextMuted).In(line);
                        K.Text(mate.DisplayName, "h-mate__name", "shadow", "nowrap").In(line);
                        var bars = Ui.Layer(new[] { "h-mate__bars" }).In(line);
                        var shield = Ui.Layer(new[] { "h-mate__fill" }).In(Ui.Layer(new[] { "h-mate__bar" }).In(bars));
                        shield.style.backgroundColor = Theme.VitalShield;
                        var hull = Ui.Layer(new[] { "h-mate__fill" }).In(Ui.Layer(new[] { "h-mate__bar" }).In(bars));
                        var far = K.Text("", "h-quest__num", "shadow").In(line);
                        // The tuple holds (member, shield fill, hull fill, distance label), read
                        // back as Item1 to Item4 in the loop below.
                        mateRows.Add((mate, shield, hull, far));
                    }
                }
            }
            // The bars and distances of the roster rows, every tick.
            foreach (var row in mateRows) {
                var mate = row.Item1;
                // Hull share is clamped to 0–1 and also picks the bar's colour.
                var share = mate.MaxHull > 0 ? UnityEngine.Mathf.Clamp01((float)mate.Hull / mate.MaxHull) : 0f;
                row.Item3.style.width = Length.Percent(share * 100f);
                row.Item3.style.backgroundColor = Theme.HullColor(share);
                row.Item2.style.width = Length.Percent(mate.MaxShield > 0 ? 100f * mate.Shield / mate.MaxShield : 0f);
                if (!mate.Online) {
                    row.Item4.text = I18n.T("group.offline");
                }
                else if (session.HasSelf) {
                    var dx = mate.X - session.Self.X;
                    var dy = mate.Y - session.Self.Y;
                    row.Item4.text = ((int)System.Math.Sqrt(dx * dx + dy * dy)) + " m";
                }
            }
        }
        /// <summary>
        /// On phones, BuildPhoneTop supplies the host for the target card and topBox is not
        /// attached to Root here. On desktop, topBox joins Root and the card goes straight onto
        /// Root. Pills stack in creation order, with the toast box after them.
        /// </summary>
        private void BuildTop() {
            topBox = Ui.Layer(new[] { "h-top" });
            var targetHost = Root; // phones: the target card joins the top cluster
            if (phoneHud) {
                targetHost = BuildPhoneTop();
            }
            else {
                topBox.In(Root);
            }
            eventPill = Pill(out eventText, out eventTime, Theme.Accent);
            instancePill = Pill(out instanceText, out _, Theme.Warning);
            dangerPill = Pill(out var dangerText, out _, Theme.Danger);
            dangerText.text = I18n.T("dangerZone.warning");
            safePill = Pill(out var safeText, out _, Theme.Success);
            sectorPill = Pill(out sectorPillText, out _, Theme.Success);
            safeText.text = I18n.T("protectionZone.notice");
            // Notices stack under the state pills.
            toastBox = Ui.Layer().In(topBox);
            toastBox.style.alignItems = Align.Center;
            // Ignore on the card itself stops it taking pointer events, while its child buttons
            // can still be picked.
            targetCard = K.Box("h-target", "glass").In(targetHost).Reveals("m-rev--fade");
            targetCard.pickingMode = PickingMode.Ignore;
            var head = K.Box("spread").In(targetCard);
            targetName = K.Text("", "h-target__name", "nowrap").In(head);
            targetDistance = K.Text("", "c-2", "t-12", "ml-8", "no-shrink").In(head);
            targetRange = K.Text(I18n.T("ui.range.out"), "h-target__out").In(targetCard);
            targetRange.Show(false);
            targetShieldBar = K.Box("h-tl").In(targetCard);
            targetShieldFill = K.Box("h-tl__fill").In(targetShieldBar);
            targetShieldFill.style.backgroundColor = Theme.VitalShield;
            targetHullFill = K.Box("h-tl__fill").In(K.Box("h-tl").In(targetCard));
            targetActions = K.Box("row", "mt-8").In(targetCard);
            // Touch devices get large buttons; other devices get small ones.
            var size = SelbevanApp.Touch ? K.Size.L : K.Size.S;
            K.Button(I18n.T("ui.trade"), () => app.Trade.Request(session.TargetId), K.Tone.Secondary, size).Cls("mr-8").In(targetActions);
            // The invite does nothing when the current target has no known identity.
            K.Button(I18n.T("ui.inviteGroup"), () => {
                if (session.Identities.TryGetValue(session.TargetId, out var identity)) {
                    app.Social.InviteToGroup(identity.Name);
                }
            }, K.Tone.Secondary, size).In(targetActions);
        }
        /// <summary>
        /// Builds one pill inside topBox, made of a coloured dot, a text label and a time label. It
        /// records them in pillParts under the pill box, so topBox must already be assigned.
        /// </summary>
        private VisualElement Pill(out Label text, out Label time, UnityEngine.Color dot) {
            var box = K.Box("h-pill", "glass").In(topBox).Reveals("m-rev--top");
            box.pickingMode = PickingMode.Ignore;
            K.Box("h-pill__dot").In(box).style.backgroundColor = dot;
            text = K.Text("", "t-13").In(box);
            time = K.Text("", "c-2", "t-13", "ml-12").In(box);
            pillParts[box] = (text, time, dot);
            return box;
        }
        private void UpdateTop() {
            var worldEvent = session.WorldEvent;
            var hasEvent = worldEvent != null && worldEvent.Active;
            eventPill.Show(hasEvent);
            if (hasEvent) {
                // The remaining time is in milliseconds and is converted to seconds for Ui.Time.
                // Once the end has passed, the value goes negative.
                var remaining = worldEvent.EndsAtUnixMs - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The suffix shows count progress when the event has a total. Otherwise it shows
                // the destination sector name if a key is set, else nothing.
                var progress = worldEvent.TotalCount > 0 ? "  ·  " + I18n.T("worldEvent.progress", ("remaining", worldEvent.RemainingCount), ("total", worldEvent.TotalCount)) : !string.IsNullOrEmpty(worldEvent.DestinationNameKey) ? "  ·  " + I18n.T("worldEvent.destination", ("name", I18n.Def("sectors", worldEvent.DestinationNameKey))) : "";
                eventText.text = I18n.Def("events", worldEvent.NameKey) + progress;
                eventTime.text = Ui.Time(remaining / 1000.0);
            }
            var welcome = session.Welcome;
            var phasedInstance = welcome != null && welcome.InstanceClosesAtUnixMs > 0;
            instancePill.Show(phasedInstance);
            if (phasedInstance) {
                var left = (welcome.InstanceClosesAtUnixMs - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0;
                instanceText.text = I18n.T("hudModule.instanceWithName", ("name", SectorName(welcome))) + "  ·  " + Ui.Time(left);
                // The instance countdown turns to the warning colour under two minutes.
                instanceText.style.color = left < 120 ? Theme.Warning : Theme.TextPrimary;
            }
            var me = session.Player;
            HudMotion.Present(dangerPill, me != null && me.InDangerZone);
            HudMotion.Present(safePill, me != null && me.InProtectionZone);
            // The sector pill only shows when the sector changes: on entering a
            // safe sector, or on leaving a safe sector for an unsafe one.
            if (welcome != null && welcome.SectorId != sectorPillFor) {
                var wasSafe = sectorPillSafe;
                var firstSector = sectorPillFor.Length == 0;
                sectorPillFor = welcome.SectorId;
                sectorPillSafe = welcome.SafeSector;
                if (welcome.SafeSector) {
                    sectorPillText.text = I18n.T("ui.sector.safe");
                    sectorPillUntil = UnityEngine.Time.unscaledTime + 9f;
                }
                else if (wasSafe && !firstSector) {
                    sectorPillText.text = I18n.T("ui.sector.unsafe");
                    sectorPillUntil = UnityEngine.Time.unscaledTime + 7f;
                }
                else {
                    sectorPillUntil = 0;
                }
            }
            HudMotion.Present(sectorPill, UnityEngine.Time.unscaledTime < sectorPillUntil);
            UpdateTarget();
        }
        /// <summary>
        /// Hides the card when there is no target, the entity is unknown, or there is no self
        /// entity, and clears the range-fire flags. On phones, while the kill cue is shown, the
        /// card is hidden directly instead of presented away.
        /// </summary>
        private void UpdateTarget() {
            if (session.TargetId == 0 || !session.TryGetEntity(session.TargetId, out var target) || !session.HasSelf) {
                if (phoneHud && HudMotion.Shown(killCue)) {
                    HudMotion.Hide(targetCard); // the kill cue owns the card
                }
                else {
                    HudMotion.Present(targetCard, false);
                }
                rangeOutFiring = rangeFireWas = false;
                return;
            }
            HudMotion.Present(targetCard, true);
            var displayName = "";
            var identityName = "";
            // NPC names come from the type definition. Drones use their owner's identity and other
            // entities their own. A structure's name then replaces whichever was found, and an
            // empty result falls back to the generic target label.
            if (target.Kind == EntityKind.Npc) {
                var definition = session.NpcTypeByIndex(target.NpcType);
                if (definition != null) {
                    identityName = I18n.Def("npcs", definition.NameKey);
                    displayName = identityName + (definition.Level > 0 ? "  " + definition.Level : "");
                }
            }
            else {
                var owner = target.Kind == EntityKind.Drone ? target.OwnerEntity : target.Id;
                if (session.Identities.TryGetValue(owner, out var identity)) {
                    displayName = identity.Name + (identity.Level > 0 ? "  " + identity.Level : "");
                }
            }
            if (target.Kind == EntityKind.Structure) {
                displayName = StructureStore.Get(session).DisplayName(target.Id) ?? "";
            }
            targetName.text = displayName.Length > 0 ? displayName : I18n.T("hudModule.target");
            // The last target and its name, for callouts that refer to it.
            lastTargetId = session.TargetId;
            lastTargetName = identityName;
            lastTargetAt = UnityEngine.Time.unscaledTime;
            // Only non-hostile ships show the trade and invite actions; the card also widens for
            // them through the class.
            var tradable = target.Kind == EntityKind.Ship && !session.IsHostile(target);
            targetActions.Show(tradable);
            targetCard.EnableInClassList("h-target--actions", tradable);
            // Hull and shield are summed as a long. A drop in this total while the target stays
            // the same flashes the card for 0.12 s. A new target only sets the baseline.
            var vitals = (long)target.Hull + target.Shield;
            // The card flashes briefly whenever the target loses hull or shield.
            if (session.TargetId == targetSeen && vitals < targetSeenVitals) {
                targetHitUntil = UnityEngine.Time.unscaledTime + 0.12f;
            }
            targetSeen = session.TargetId;
            targetSeenVitals = vitals;
            targetCard.EnableInClassList("h-target--hit", HudMotion.On && UnityEngine.Time.unscaledTime < targetHitUntil);
            var hullShare = target.MaxHull > 0 ? UnityEngine.Mathf.Clamp01((float)target.Hull / target.MaxHull) : 0f;
            targetHullFill.style.width = Length.Percent(hullShare * 100f);
            targetHullFill.style.backgroundColor = Theme.HullColor(hullShare);
            targetShieldBar.Show(target.MaxShield > 0);
            targetShieldFill.style.width = Length.Percent(target.MaxShield > 0 ? 100f * target.Shield / target.MaxShield : 0f);
            // The distance uses world coordinates, and the label is rewritten only when the
            // whole-metre value changes.
            var dx = target.X - session.Self.X;
            var dy = target.Y - session.Self.Y;
            var range = System.Math.Sqrt(dx * dx + dy * dy);
            var meters = (int)range;
            UpdateRange(target, range);
            if (meters != targetDistanceShown) {
                targetDistanceShown = meters;
                targetDistance.text = meters + " m";
            }
            // On phones the card sits in the top cluster, so it is not positioned beside the
            // target.
            if (phoneHud) {
                return;
            }
            // The card goes right of the target's on-screen radius (at least 30 world units, plus
            // a 14 px gap) and flips left when it would pass 16 px from the HUD's right edge. With
            // centre.x 900, radiusPx 50, width 200 and HUD width 1100: 950 + 200 is more than
            // 1084, so left becomes 650.
            var radius = UnityEngine.Mathf.Max(app.World.SizeOf(target.Id), 30f);
            var centre = WorldToHud(new UnityEngine.Vector2((float)target.X, (float)target.Y));
            var edge = WorldToHud(new UnityEngine.Vector2((float)target.X + radius * 0.9f, (float)target.Y));
            var radiusPx = UnityEngine.Mathf.Abs(edge.x - centre.x) + 14f;
            var cardWidth = tradable ? 250f : 200f; // wider while the trade actions show
            var hudRight = Root.resolvedStyle.width;
            var left = centre.x + radiusPx;
            if (left + cardWidth > hudRight - 16f) {
                left = centre.x - radiusPx - cardWidth;
            }
            lastTargetCardAt = new UnityEngine.Vector2(
                UnityEngine.Mathf.Round(left),
                UnityEngine.Mathf.Round(UnityEngine.Mathf.Clamp(centre.y - 28f, 16f, Root.resolvedStyle.height - 90f)));
            targetCard.style.translate = new StyleTranslate(new Translate(lastTargetCardAt.x, lastTargetCardAt.y));
        }
        /// <summary>
        /// The radar is 96 px on phones and 152 px otherwise. On touch devices, holding it opens
        /// the map page.
        /// </summary>
        private void BuildRadar() {
            var radarBox = K.Box("h-radar", "glass").In(Root);
            radar = new Radar(session, phoneHud ? 96 : 152).In(radarBox);
            if (SelbevanApp.Touch) {
                radar.Held = () => app.OpenPage("map");
            }
            sectorLabel = K.Text("", "h-sector", "shadow").In(Root);
        }
        /// <summary>
        /// The radar repaints every call. The sector label is rebuilt only when its key changes: -1
        /// while reconnecting, -2 with no self entity, otherwise a mix of the rounded coordinates
        /// and the sector id's hash.
        /// </summary>
        private void UpdateRadar() {
            radar.MarkDirtyRepaint();
            var welcome = session.Welcome;
            if (welcome == null) {
                return;
            }
            var key = session.Phase == SessionPhase.Reconnecting ? -1L : !session.HasSelf ? -2L
                : ((long)System.Math.Round(session.Self.X) * 1000003L + (long)System.Math.Round(session.Self.Y)) * 31L + welcome.SectorId.GetHashCode();
            if (key == sectorLabelKey) {
                return;
            }
            sectorLabelKey = key;
            sectorLabel.text = session.Phase == SessionPhase.Reconnecting
                ? I18n.T("hud.connectionLost")
                : (session.HasSelf ? $"{SectorName(welcome)}  ·  {session.Self.X:0} · {session.Self.Y:0}" : SectorName(welcome))
                    + (welcome.SafeSector ? "  ·  " + I18n.T("ui.sector.safeShort") : "");
            // The success colour is used only for a safe sector while connected.
            sectorLabel.style.color = welcome.SafeSector && session.Phase != SessionPhase.Reconnecting ? Theme.Success : Theme.TextSecondary;
        }

        public string CurrentPortalId => portalId;
    }
}
