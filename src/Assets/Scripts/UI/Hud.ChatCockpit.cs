using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class Hud
    {
        /// <summary>
        /// Exact, case-sensitive match on the display name. Returns false when there is no friend
        /// state or no name.
        /// </summary>
        private bool Blocked(string name)
        {
            FriendState fs = session.Friends;
            if (fs == null || string.IsNullOrEmpty(name)) return false;
            foreach (FriendNameEntry b in fs.Blocked)
                if (b.DisplayName == name) return true;
            return false;
        }

        private void OnChatWelcome()
        {
            Welcome w = session.Welcome;
            if (w == null) return;
            // Announce a move only when a previous sector is known and differs. The first welcome
            // after a logout has an empty chatSector and posts nothing.
            if (chatSector.Length > 0 && chatSector != w.SectorId)
            {
                session.Chat.Add(new GameSession.ChatLine
                {
                    Channel = ChatChannel.Sector,
                    Body = I18n.T("ui.chat.sectorChanged", ("sector", SectorName(w))),
                });
                if (ChatOpen && chatChannel == ChatChannel.Sector) RenderChat();
            }
            // Stored after the comparison, so the next welcome is measured against this one.
            chatSector = w.SectorId;
        }

        private void OnChatPhase()
        {
            if (session.Phase == SessionPhase.Playing) return;

            // Something that never arrived must not reach the line after it.
            chatSent.Clear();
            whisperEchoes.Clear();
            // Any phase but Playing drops the pending sends and echoes. Only LoggedOut also clears
            // the per-account state below.
            if (session.Phase != SessionPhase.LoggedOut) return;

            chatUnread.Clear();
            whisperPartner.Clear();
            chatTimes.Clear();
            chatReported.Clear();
            chatSelected = null;
            chatMuted = false;
            lastWhisperFrom = "";
            chatSector = "";
            // chatCount is null until the chat widgets exist, and UpdateUnread writes to it.
            if (chatCount != null) UpdateUnread();
        }

        private int Unread(ChatChannel channel)
        {
            return chatUnread.TryGetValue(channel, out int count) ? count : 0;
        }

        private void UpdateUnread()
        {
            int total = 0;
            foreach (ChatChannel id in Channels)
            {
                int count = Unread(id);
                total += count;
                if (chatTabCounts.TryGetValue(id, out Label badge))
                {
                    // Counts above 99 read "99+", so 150 unread shows "99+". The total badge is
                    // hidden while chat is open.
                    badge.text = count > 99 ? "99+" : count.ToString();
                    Ui.Show(badge, count > 0);
                }
            }
            chatCount.text = total > 99 ? "99+" : total.ToString();
            Ui.Show(chatCount, total > 0 && !ChatOpen);
        }

        private void OnChatLine(GameSession.ChatLine line)
        {
            // A null line only asks for a redraw of the open chat and counts nothing.
            if (line == null)
            {
                if (ChatOpen) RenderChat();
                return;
            }
            // Two whispers in a second are both open while the first echo travels.
            if (line.Channel == ChatChannel.Direct)
            {
                if (line.Own)
                {
                    // Own whisper echoes are paired with the queued recipients in arrival order,
                    // so the oldest queued name goes to this MessageId. With an empty queue no
                    // partner is recorded, and the line later shows a bare arrow.
                    if (whisperEchoes.Count > 0) whisperPartner[line.MessageId] = whisperEchoes.Dequeue();
                }
                else if (!Blocked(line.Sender))
                {
                    // This is the default recipient of /r until the next whisper arrives.
                    lastWhisperFrom = line.Sender;
                }
            }
            // A line for the tab being read is drawn at once and never counted as unread. A
            // blocked sender's line still triggers the redraw, and RenderChat filters it out
            // there.
            if (ChatOpen && line.Channel == chatChannel)
            {
                RenderChat();
                return;
            }
            // Own lines, Unspecified-channel lines and blocked senders never count as unread or
            // raise the bubble.
            if (line.Own || line.Channel == ChatChannel.Unspecified || Blocked(line.Sender))
            {
                return;
            }
            chatUnread[line.Channel] = Unread(line.Channel) + 1;
            lastUnreadChannel = line.Channel;
            UpdateUnread();
            // With chat open on another tab, the badge counts up but no bubble appears.
            if (ChatOpen) return;
            bubble.text = ChannelName(line.Channel) + " · " + line.Sender + "   " + line.Body;
            HudMotion.Present(bubble, true);
            // Unscaled time, so a paused or slowed game does not stretch the 6 s bubble.
            // UpdateChat hides it afterwards.
            bubbleUntil = Time.unscaledTime + 6f;
        }

        private void UpdateChat()
        {
            if (Time.unscaledTime > bubbleUntil) HudMotion.Present(bubble, false);
            // Only a timed mute lifts here, judged by the device's UTC clock. With chatMuteUntilMs
            // at 0 the mute stays until something else clears chatMuted.
            if (chatMuted && chatMuteUntilMs > 0
                && System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > chatMuteUntilMs)
            {
                chatMuted = false;
                if (ChatOpen) RenderChat();
            }
        }

        // Chat is plain text. A "<" must never become a tag.
        private static string Escape(string text)
        {
            // A zero-width space after every "<" keeps the rich-text parser from seeing a tag
            // while the text looks the same, so "<b>" becomes "<", U+200B, "b>". Null becomes
            // empty.
            return (text ?? "").Replace("<", "<\u200B");
        }

        private string TimeOf(GameSession.ChatLine line)
        {
            // A line with no MessageId or no recorded time gets no timestamp.
            if (line.MessageId == 0 || !chatTimes.TryGetValue(line.MessageId, out long ms) || ms <= 0) return "";
            System.DateTime at = System.DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
            // Today's lines show the time only. Older lines add the date, day first for German
            // ("dd.MM.") and month first otherwise.
            return at.Date == System.DateTime.Now.Date
                ? at.ToString("HH:mm")
                : at.ToString(I18n.Locale == "de" ? "dd.MM. HH:mm" : "MM/dd HH:mm");
        }

        private void RenderChat()
        {
            chatScroll.Clear();
            int shown = 0;
            bool selectedThere = false;
            var rows = new List<GameSession.ChatLine>();
            // Walking newest-first lets the cap keep the latest 120 lines that pass the filters.
            // Lines of other channels and blocked senders never use up the cap, and a block never
            // hides the player's own lines.
            foreach (GameSession.ChatLine line in session.Chat.AsEnumerable().Reverse())
            {
                if (line.Channel != chatChannel) continue;
                if (!line.Own && Blocked(line.Sender)) continue;
                rows.Add(line);
                if (rows.Count >= 120) break;
            }
            // Rows were collected newest-first, so iterate backwards to put the oldest at the top
            // and the newest at the bottom.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                GameSession.ChatLine line = rows[i];
                shown++;
                var row = Ui.In(K.Text("", "h-chat__line"), chatScroll);
                // Rich text is needed for the time, colour and size markup. Body, sender and
                // partner names pass through Escape first.
                row.enableRichText = true;
                string body = Escape(line.Body);
                string when = TimeOf(line);
                string timePart = when.Length > 0
                    ? "<color=#7C8798>" + (phoneHud ? "<size=12>" : "<size=10>") + when + "</size></color>  " : "";
                if (string.IsNullOrEmpty(line.Sender))
                {
                    row.text = timePart + "<color=#A9B4C6>" + body + "</color>";
                }
                else
                {
                    FactionInfo fi = session.Faction(line.SenderFaction);
                    // The player's own name uses the primary text colour. Others use their
                    // faction's colour, or the shield colour when the faction is unknown.
                    string nameColor = "#" + ColorUtility.ToHtmlStringRGB(line.Own
                        ? Theme.TextPrimary
                        : (fi != null ? Theme.Token(fi.ColorToken) : Theme.VitalShield));
                    // Who a whisper went to, not its own line twice.
                    string who = Escape(line.Sender);
                    if (line.Channel == ChatChannel.Direct && line.Own)
                        who = whisperPartner.TryGetValue(line.MessageId, out string partner) ? "→ " + Escape(partner) : "→";
                    row.text = timePart + "<color=" + nameColor + ">" + who + "</color>   " + body;
                    // Only lines with a real MessageId can carry the reported tag, since reports
                    // are keyed by it.
                    if (chatReported.Contains(line.MessageId) && line.MessageId != 0)
                        row.text += "  <color=#7C8798>" + (phoneHud ? "<size=12>" : "<size=10>") + Escape(I18n.T("chat.reported")) + "</size></color>";

                    // The line itself is the button. Own lines stay as plain text.
                    if (!line.Own)
                    {
                        row.pickingMode = PickingMode.Position;
                        row.AddToClassList("h-chat__line--pick");
                        if (line == chatSelected)
                        {
                            row.AddToClassList("h-chat__line--on");
                            selectedThere = true;
                        }
                        GameSession.ChatLine picked = line;
                        row.RegisterCallback<ClickEvent>(_ =>
                        {
                            // Clicking the selected line again clears the selection. Lines are
                            // matched by reference, not by content.
                            chatSelected = ReferenceEquals(chatSelected, picked) ? null : picked;
                            RenderChat();
                        });
                    }
                }
            }
            // A selection survives only if the same line object was rendered in this pass. A line
            // pushed past the 120-row cap, on another tab or from a newly blocked sender is
            // dropped, so the action panel never acts on a line that is off screen.
            if (!selectedThere) chatSelected = null;
            if (shown == 0)
            {
                Ui.In(K.Text(EmptyText(), "c-muted", "t-12", "wrap"), chatScroll);
            }
            // Stick to the newest line only while nothing is selected, so a picked line is not
            // scrolled away. The 30 ms delay lets layout size the new rows first, and
            // float.MaxValue asks for the far end.
            if (chatSelected == null)
                chatScroll.schedule.Execute(() => chatScroll.scrollOffset = new Vector2(0, float.MaxValue))
                          .StartingIn(30);
            // Runs after the selection is settled above, since it renders from chatSelected.
            RenderActions();

            // No input on a clan or group tab without membership, nor on the read-only Unspecified
            // tab. RenderMute gets the same flag, so no mute notice shows where nothing can be
            // written.
            bool clanWithoutClan = chatChannel == ChatChannel.Clan && (session.Clan == null || !session.Clan.InClan);
            bool groupWithoutGroup = chatChannel == ChatChannel.Group && (session.Group == null || !session.Group.InGroup);
            bool readOnlyTab = chatChannel == ChatChannel.Unspecified;
            Ui.Show(chatInputRow, !clanWithoutClan && !groupWithoutGroup && !readOnlyTab);
            Ui.Show(chatRecipient, chatChannel == ChatChannel.Direct);
            chatNote.text = clanWithoutClan ? I18n.T("chat.noClanChannel")
                          : groupWithoutGroup ? I18n.T("chat.noGroupChannel")
                          : "";
            Ui.Show(chatNote, chatNote.text.Length > 0);
            RenderMute(!clanWithoutClan && !groupWithoutGroup && !readOnlyTab);
        }

        private string EmptyText()
        {
            string hint;
            if (chatChannel == ChatChannel.Direct)           hint = I18n.T("ui.chat.emptyDirect");
            else if (chatChannel == ChatChannel.Faction)     hint = I18n.T("ui.chat.emptyFaction");
            else if (chatChannel == ChatChannel.Unspecified) hint = I18n.T("ui.chat.emptySystem");
            else                                             hint = I18n.T("chat.emptyHistory");
            return hint;
        }

        private void RenderActions()
        {
            chatActions.Clear();
            // Name and id are captured now because every action clears chatSelected before
            // re-rendering.
            GameSession.ChatLine line = chatSelected;
            Ui.Show(chatActions, line != null);
            if (line == null) return;

            string name = line.Sender;
            long id = line.MessageId;

            var head = Ui.In(K.Row("mb-4"), chatActions);
            // The sender is shown with rich text off instead of being escaped.
            Ui.In(K.Text(name, "t-12", "t-medium", "grow", "nowrap"), head).enableRichText = false;
            Ui.In(K.IconButton("x", () => { chatSelected = null; RenderChat(); }).Cls("h-chat__x"), head);

            var row = Ui.In(K.Box("wrap-row"), chatActions);
            Button act(string key, System.Action run) { var b = K.Button(I18n.T(key), () => { run(); chatSelected = null; RenderChat(); }, size: K.Size.S); row.Add(b); return b; }

            act("ui.chat.whisper", () => ChatWhisper(name));
            act("trade.proposeButton", () => TradePropose(name));
            act("ui.chat.inviteGroup", () => GroupInvite(name));
            act("ui.chat.addFriend", () => FriendAdd(name));
            if (id != 0)
            {
                bool done = chatReported.Contains(id);
                // Reported ids are tracked only locally, added right after sending. The button
                // then stays disabled for that line.
                act(done ? "chat.reported" : "chat.report",
                    () => { session.Send(new ClientMessage { ReportChatMessage = new ReportChatMessage { MessageId = id } }); chatReported.Add(id); }).SetEnabled(!done);
            }
            // Ignoring someone is the only one of these that undoes itself.
            row.Add(app.Social.Confirm("chat.block." + name, I18n.T("friends.block"),
                () => ChatBlock(name), K.Size.S).Cls("mr-8", "mb-4"));
        }

        private void RenderMute(bool writable)
        {
            chatMute.Clear();
            Ui.Show(chatMute, chatMuted && writable);
            if (!chatMuted || !writable) return;
            Ui.In(K.Text(I18n.T("chatResult.chat_muted"), "t-12", "t-medium", "c-warning", "wrap"), chatMute);
            string until = "";
            // Four cases: end time and reason, end time only, reason only, or neither, which
            // leaves only the headline.
            if (chatMuteUntilMs > 0)
            {
                var when = System.DateTimeOffset.FromUnixTimeMilliseconds(chatMuteUntilMs).LocalDateTime;
                // "g" is the short date-and-time pattern of de-DE or en-US, chosen by the UI
                // locale.
                string at = when.ToString("g", System.Globalization.CultureInfo.GetCultureInfo(
                    I18n.Locale == "de" ? "de-DE" : "en-US"));
                until = chatMuteReason.Length > 0 ? I18n.T("chat.mutedUntil", ("time", at), ("reason", chatMuteReason))
                                                  : I18n.T("ui.chat.mutedUntilOnly", ("time", at));
            }
            else if (chatMuteReason.Length > 0)
            {
                until = I18n.T("ui.chat.mutedReasonOnly", ("reason", chatMuteReason));
            }
            if (until.Length == 0)
                return;
            var label = Ui.In(K.Text(until, "t-12", "c-2", "wrap"), chatMute);
            // Rich text is off because the mute reason is shown unescaped.
            label.enableRichText = false;
        }
        // ---------------- Cockpit ---------------------------------------

        private void BuildCockpit()
        {
            // Children lay out in the order they are added. The tray reads energy, first group,
            // separator, second group, separator, ability orb.
            cockpit = Ui.In(Ui.Layer("h-cockpit"), Root);

            // Hull and shield arc up at either side of the cockpit.
            var left = Ui.In(Ui.Layer("h-side", "h-side--l"), cockpit);
            hullNum = Ui.In(K.Text("", "h-side__num"), left);
            hullCap = Ui.In(K.Text(I18n.T("hud.hull"), "h-side__cap"), left);
            hullGauge = Ui.In(new ArcGauge(false) { Color = Theme.VitalHull }, cockpit);

            tray = Ui.In(K.Box("h-tray", "glass"), cockpit);

            energyLine = Ui.In(Ui.Layer("h-energy"), tray);
            energyFill = Ui.In(K.Box("h-energy__fill"), energyLine);
            energyCap = Ui.In(K.Text("", "h-energy__cap"), tray);

            (group1Icon, group1Glyph, group1Slots) = BuildGroup("crosshair", "Space");
            Ui.In(K.Box("h-tsep"), tray);
            (group2Icon, group2Glyph, group2Slots) = BuildGroup("flame", "Q");

            abilitySep = Ui.In(K.Box("h-tsep"), tray);

            abilityOrb = new Button(AbilityClicked);
            abilityOrb.RemoveFromClassList("unity-button");
            Ui.In(Ui.Cls(abilityOrb, "h-orb"), tray);
            Ui.In(K.Icon("zap", 20, Theme.VitalEnergy), abilityOrb);
            abilityRing = Ui.In(Ui.Cls(new RingMeter(56) { Color = Theme.VitalEnergy, Thickness = 2.5f,
                Track = new Color(1, 1, 1, 0.10f) }, "h-orb__ring"), abilityOrb);
            abilityTime = Ui.In(K.Text("", "h-orb__time"), abilityOrb);

            shieldGauge = Ui.In(new ArcGauge(true) { Color = Theme.VitalShield }, cockpit);
            var right = Ui.In(Ui.Layer("h-side", "h-side--r"), cockpit);
            shieldNum = Ui.In(K.Text("", "h-side__num", "c-shield"), right);
            Ui.In(K.Text(I18n.T("hud.shield"), "h-side__cap"), right);

            picker = HudMotion.Reveals<VisualElement>(Ui.In(K.Box("h-picker", "glass"), Root));
        }

        // Badge, its glyph and the slot row of one weapon group.
        private (VisualElement icon, VisualElement glyph, VisualElement slots) BuildGroup(string icon, string key)
        {
            var group = Ui.In(Ui.Layer("h-grp"), tray);
            var header = Ui.In(Ui.Layer("h-gh"), group);
            var badge = Ui.In(K.Box("h-gi"), header);
            var glyph = Ui.In(K.Icon(icon, 16f, Theme.TextSecondary), badge);
            Ui.In(K.Text(key, "h-gh__key", "keyhint"), header);
            var slots = Ui.In(Ui.Layer("row"), group);
            return (badge, glyph, slots);
        }

        private void UpdateCockpit(PlayerState player, float dt)
        {
            if (session.HasSelf)
            {
                EntityState self = session.Self;
                float now = Time.unscaledTime;
                // Negative vitals clamp to 0, and a zero maximum gives an empty gauge instead of a
                // division by zero. Hull 450 of 600 gives 0.75.
                int hull = Mathf.Max(0, self.Hull);
                int shield = Mathf.Max(0, self.Shield);
                float hf = self.MaxHull > 0 ? Mathf.Clamp01((float)hull / self.MaxHull) : 0f;
                float sf = self.MaxShield > 0 ? Mathf.Clamp01((float)shield / self.MaxShield) : 0f;

                Color hullColor = Theme.HullColor(hf);
                // Assign and repaint only when the colour changes, not every frame.
                if (hullGauge.Color != hullColor) { hullGauge.Color = hullColor; hullGauge.MarkDirtyRepaint(); }

                // The first frame after a world change shows the ship, not a filling gauge.
                if (lastHull <= 0 && hull > 0)
                {
                    // Hull returning after a frame at 0 snaps the gauges and counters instead of
                    // filling them from empty, and clears a stale shield-down state.
                    hullGauge.Snap(hf); shieldGauge.Snap(sf);
                    hullCount.Reset(); shieldCount.Reset();
                    shieldDown = false;
                }
                else
                {
                    if (hull < lastHull) hullHitUntil = now + 0.12f;
                    if (shield < lastShield) shieldHitUntil = now + 0.12f;
                    // Falling to zero is a break. Coming back is the quiet recharge.
                    if (self.MaxShield > 0 && lastShield > 0 && shield <= 0)
                    {
                        // A break needs a real shield that was up last frame. The 0.7 s break
                        // window also shows with motion off.
                        shieldDown = true;
                        shieldBreakUntil = now + 0.7f;
                        shieldGauge.Alarm();
                        if (HudMotion.On) hitFlash = Mathf.Max(hitFlash, 0.30f);
                    }
                    else if (shieldDown && shield > 0)
                    {
                        shieldDown = false;
                        shieldBackUntil = now + 0.19f;
                        shieldGauge.Glint();
                    }
                }
                // Stored after comparing, so the next frame measures drops against this one.
                lastHull = hull;
                lastShield = shield;

                hullGauge.Set(hf);
                // Low is never set at zero hull.
                hullGauge.Low = hull > 0 && hf < HullLowAt;
                shieldGauge.Set(sf);

                // The text is rewritten only when Step reports a new shown value.
                if (hullCount.Step(hull, dt, out long hd, 14f)) hullNum.text = hd.ToString();
                if (shieldCount.Step(shield, dt, out long sd, 14f)) shieldNum.text = sd.ToString();

                hullNum.style.color = hullColor;
                if (hullCap != null) hullCap.style.color = hf < 0.5f ? hullColor : Theme.TextSecondary;
                bool animate = HudMotion.On;
                hullNum.EnableInClassList("v-hit", animate && now < hullHitUntil);
                shieldNum.EnableInClassList("v-hit", animate && now < shieldHitUntil);
                shieldNum.EnableInClassList("v-break", now < shieldBreakUntil);
                shieldNum.EnableInClassList("v-back", animate && now < shieldBackUntil);
                // The steady down state starts only once the break window has ended.
                shieldNum.EnableInClassList("v-down", shieldDown && now >= shieldBreakUntil);
            }

            // Gauges keep ticking without a ship so that running animations finish.
            hullGauge.Tick(dt);
            shieldGauge.Tick(dt);

            if (player == null) return;

            if (group1Icon != null)
            {
                SetFiring(group1Icon, group1Glyph, session.Firing);
                SetFiring(group2Icon, group2Glyph, session.Firing2);
            }

            UpdateSlots(player);
        }

        private static void SetFiring(VisualElement badge, VisualElement glyph, bool firing)
        {
            badge.EnableInClassList("h-gi--firing", firing);
            K.SetIconTint(glyph, firing ? Theme.TextInverse : Theme.TextSecondary);
        }

        // --- Slots -----------------------------------------------------

        private void UpdateSlots(PlayerState player)
        {
            // Two fingerprints are built here. Layout covers whether the catalogue is present and
            // the ammo id in every slot. State covers the active slots and the ammo counts. Equal
            // fingerprints skip the whole update.
            int layout = session.Catalogue != null ? 1 : 0;
            long state = player.ActiveAmmoSlot * 31L + player.ActiveAmmoSlot2;
            for (int i = 0; i < player.AmmoSlots1.Count; i++)
            {
                string a = player.AmmoSlots1[i];
                layout = layout * 31 + (string.IsNullOrEmpty(a) ? 0 : a.GetHashCode());
                state = state * 1000003 + session.AmmoCount(a);
            }
            // A separator between the groups, so an id moving from the end of group 1 to the start
            // of group 2 still changes the layout.
            layout = layout * 31 + 7;
            for (int i = 0; i < player.AmmoSlots2.Count; i++)
            {
                string a = player.AmmoSlots2[i];
                layout = layout * 31 + (string.IsNullOrEmpty(a) ? 0 : a.GetHashCode());
                state = state * 1000003 + session.AmmoCount(a);
            }

            // slotsDirty forces a rebuild even when the fingerprint is unchanged.
            bool layoutChanged = slotsDirty || layout != slotLayout;
            if (!layoutChanged && state == slotState) return;

            slotsDirty = false;
            slotLayout = layout;
            slotState = state;

            // The phone HUD shows ammo chips instead, and the slot views are never built there.
            if (phoneHud)
            {
                RenderAmmoChips(player);
                return;
            }

            // Buttons are rebuilt only on a layout change. Counts and the active slot refresh on
            // any change.
            if (layoutChanged)
            {
                BuildSlots(group1Slots, slotViews1, player.AmmoSlots1, false);
                BuildSlots(group2Slots, slotViews2, player.AmmoSlots2, true);
            }
            RefreshSlots(slotViews1, player.ActiveAmmoSlot);
            RefreshSlots(slotViews2, player.ActiveAmmoSlot2);
            if (HudMotion.Shown(picker)) RenderPicker();
        }

        private void RefreshSlots(List<SlotView> views, int active)
        {
            foreach (var v in views)
            {
                // Infinite ammo is kept as -1 and shown as ∞.
                long count = v.Infinite ? -1 : session.AmmoCount(v.AmmoId);
                if (count != v.Shown)
                {
                    // An arrival, not a reload.
                    if (v.Shown != long.MinValue && count > v.Shown)
                        HudMotion.Pulse(v.Count, "n-pop", 90);
                    // long.MinValue counts as never shown, so the first fill does not pulse. Only
                    // a rise pulses, never a drop.
                    v.Shown = count;
                    v.Count.text = v.Infinite ? "∞" : I18n.Number(count);
                    v.Root.EnableInClassList("h-slot--empty-ammo", !v.Infinite && count <= 0);
                }
                v.Root.EnableInClassList("h-slot--on", v.Index == active);
            }
        }

        /// <summary>
        /// Tier is the number of ammo types of the same weapon with a strictly smaller damage
        /// multiplier, capped at the last numeral. Multipliers 1, 2, 2, 3 give tiers 0, 1, 1, 3.
        /// Needs session.Catalogue.
        /// </summary>
        private int AmmoTier(AmmoInfo ammo)
        {
            int weaker = 0;
            foreach (AmmoInfo other in session.Catalogue.Ammo)
                if (other.Weapon == ammo.Weapon && other.DamageMultiplier < ammo.DamageMultiplier) weaker++;
            return Mathf.Min(weaker, Roman.Length - 1);
        }

        private void BuildSlots(VisualElement row, List<SlotView> views, IList<string> slots, bool group2)
        {
            row.Clear();
            views.Clear();
            // Trailing empty slots get no button. An unresolved ammo before the last filled slot
            // is skipped, and the later buttons keep their own slot index.
            int last = -1;
            for (int i = 0; i < slots.Count; i++)
                if (!string.IsNullOrEmpty(slots[i])) last = i;

            for (int i = 0; i <= last; i++)
            {
                AmmoInfo ammo = session.Ammo(slots[i]);
                if (ammo == null) continue;

                int index = i;
                HoldFlag held = null;
                var button = new Button(() =>
                {
                    // The click that ends a long press is swallowed.
                    if (held != null && held.Consume()) return;
                    session.SelectAmmoSlot(index, group2);
                });
                button.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(button, "h-slot"), row);
                // Long-press to empty a slot works only on touch, and only while the touch
                // controls are active.
                if (SelbevanApp.Touch)
                    held = Hold(button, () => AssignSlot(index, "", group2), () => TouchControlsActive, 500);

                // A right click empties the slot.
                button.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Button 1 is the secondary mouse button. The event stops here so the slot is
                    // not also selected.
                    if (evt.button != 1) return;
                    evt.StopPropagation();
                    AssignSlot(index, "", group2);
                });

                // Keys run 1 to 9, then 0, so the tenth slot shows 0. Group 2 slots carry a shift
                // arrow.
                Ui.In(K.Text((group2 ? "⇧" : "") + ((i + 1) % 10), "h-slot__key", "keyhint"), button);
                Ui.In(K.Text(Roman[AmmoTier(ammo)], "h-slot__tier"), button);
                var count = Ui.In(K.Text("", "h-slot__count"), button);
                // The name label must not take the click.
                var ammoName = Ui.In(K.Text(I18n.Def("ammo", ammo.NameKey), "h-slot__name"), button);
                ammoName.pickingMode = PickingMode.Ignore;

                views.Add(new SlotView { Root = button, Count = count, AmmoId = ammo.Id, Infinite = ammo.Infinite, Index = i });
            }

            // The add button appears only when there is room after the last filled slot.
            if (last < slots.Count - 1)
            {
                var plus = new Button(() => TogglePicker(group2));
                plus.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(plus, "h-slot", "h-slot--add"), row);
                Ui.In(K.Icon("plus", 16f, Theme.TextMuted), plus);
            }
        }

        private void TogglePicker(bool group2)
        {
            // The plus of the open group closes the picker. The other group's plus switches the
            // picker over and redraws it.
            bool closing = HudMotion.Shown(picker) && pickerGroup2 == group2;
            pickerGroup2 = group2;
            HudMotion.Present(picker, !closing);
            if (!closing) RenderPicker();
        }

        public void ClosePicker() { HudMotion.Present(picker, false); CloseAmmoSheet(); }

        private static bool IsGroup2(AmmoInfo ammo)
        {
            return ammo.Weapon != "weapon.laser" && ammo.Weapon != "laser";
        }
    }
}
