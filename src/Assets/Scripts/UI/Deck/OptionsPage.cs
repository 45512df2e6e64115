/*
 * Builds the deck's options page as a tabbed layout that Refresh throws away and rebuilds from
 * scratch whenever the tab, the preset or any setting flagged for rebuild changes. The setting
 * helpers Choice, Toggle and Slide each write a value through a callback and then call Commit.
 * Commit saves Gfx, calls App.ApplyQuality, and then either rebuilds the page or only re-selects
 * the preset bar and refreshes the memory figures. The fields tab and advancedOpen survive
 * rebuilds. Each Refresh sets vramBox and presetTabs back to null, and only the graphics tab
 * assigns them again, so Commit and UpdateVram leave them alone on other tabs. On the graphics tab
 * a scheduled callback re-runs UpdateVram every 500 ms while this page is the open deck page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// Options page with the tabs General (language, device, privacy), Graphics (quality preset,
    /// advanced settings, frame rate/window, memory overview), HUD, Audio, Controls, Account and
    /// Info. Every change applies immediately and is stored.
    public class OptionsPage : DeckPage
    {
        /// "Advanced" is revealed on demand; the choice survives rebuilds.
        bool advancedOpen;

        /// Memory overview of the graphics tab; refreshed while it is visible.
        VisualElement vramBox;

        /// After an advanced setting changes, the preset reads "Custom".
        KTabs presetTabs;

        public override string Id => "options";
        public override string Icon => "settings";
        /// <summary>
        /// The Controls tab lists every deck page with a non-empty Hotkey, so this page shows up
        /// there under the key O.
        /// </summary>
        public override string Hotkey => "O";

        /// Current tab; switches in place.
        string tab = "general";

        /// Embedded into the Account tab.
        readonly AccountCard accountCard;

        /// <summary>
        /// The account card is created once here rather than in Refresh, so the same instance is
        /// re-attached by AccountTab on every rebuild.
        /// </summary>
        public OptionsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            accountCard = new AccountCard(session);
        }

        /// <summary>
        /// Each call clears Root and builds the header, the tab bar and the body of the current tab
        /// anew. A tab click stores the id and calls this method again. Only the graphics tab
        /// continues past the switch, which is what sets up the memory overview and its timer.
        /// </summary>
        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.options"), Root);

            // Only the graphics layout depends on this flag: on touch devices the memory card goes
            // into the settings column, otherwise into a separate side column.
            bool mobile = SelbevanApp.Touch;

            // The callback records the picked tab and rebuilds, so the tab bar itself is replaced
            // by a new one that re-selects the stored id.
            KTabs tabs = new KTabs(id =>
            {
                tab = id;
                Refresh();
            }, Narrow);
            // The graphics label uses a shorter text key when the page is narrow. The chain ends
            // by selecting the stored tab, so the highlight matches the field after every rebuild.
            tabs.Add("general", I18n.T("ui.general"))
                .Add("graphics", I18n.T(Narrow ? "ui.gfx.title" : "ui.options.graphics"))
                .Add("hud", "HUD")
                .Add("audio", I18n.T("ui.options.audio"))
                .Add("controls", I18n.T("ui.controls"))
                .Add("account", I18n.T("ui.account"))
                .Add("info", I18n.T("ui.options.info"))
                .Select(tab, false);
            Ui.In(Ui.Cls(tabs, Narrow ? "mb-8" : "mb-18", "no-shrink"), Root);

            // Wide: the tab bar keeps its own width at the start instead of stretching.
            // Narrow: kept full width.
            if (!Narrow)
            {
                tabs.style.alignSelf = Align.FlexStart;
            }

            // The body holds the scrolling left column that every tab fills. Only the desktop
            // graphics layout adds a second column to it.
            VisualElement body = Ui.In(K.Box("d-cols"), Root);
            VisualElement left = Ui.In(K.Scroll("d-col"), body).contentContainer;
            // Both references are cleared before building, so after switching away from graphics,
            // Commit, UpdateVram and the timer callback see null and skip their work instead of
            // touching detached elements.
            vramBox = null;
            presetTabs = null;
            // Only the graphics case assigns host, and every other case returns, so host is always
            // set when the timer below is scheduled.
            VisualElement host;

            // Any unknown tab id falls through to the default and shows the General tab.
            switch (tab)
            {
                case "graphics":
                    GraphicsTab(left);
                    // On mobile the memory overview follows below the settings.
                    // On desktop it sits on the right instead.
                    if (mobile)
                    {
                        Ui.In(K.Section(I18n.T("ui.mobile.memory"), false), left);
                        // On touch devices the card itself is both the host of the timer and the
                        // container that UpdateVram fills.
                        host = vramBox = Ui.In(K.Card("mb-8"), left);
                    }
                    else
                    {
                        // Right half: a column of its own.
                        host = Ui.In(K.Box("d-side", "glass"), body);
                        // On desktop the timer hangs on the side column, while UpdateVram fills
                        // the scroll view's content container inside it.
                        vramBox = Ui.In(K.Scroll(), host).contentContainer;
                    }
                    break;
                case "hud":
                    HudTab(left);
                    return;
                case "audio":
                    AudioTab(left);
                    return;
                case "controls":
                    Controls(left);
                    return;
                case "account":
                    AccountTab(left);
                    return;
                case "info":
                    InfoTab(left);
                    return;
                default:
                    General(left);
                    return;
            }

            // Fills the overview once right away, so it is not empty during the first 500 ms
            // before the repeating callback runs.
            UpdateVram();
            // While the graphics tab is shown, the figures refresh about twice a second.
            host.schedule.Execute(() =>
            {
                // The callback reads the field, not a captured element. It stops updating once the
                // box is gone, is no longer attached to a panel, the deck is closed, or another
                // deck page is in front.
                if (vramBox == null || vramBox.panel == null || !App.Deck.IsOpen || App.Deck.CurrentId != Id)
                {
                    return;
                }
                UpdateVram();
            }).Every(500);
        }

        /// Reset action on its own line.
        void ResetRow(VisualElement into, Action reset)
        {
            // Lays out the reset button at the end of its own row. After the reset callback has
            // run, Commit(true) rebuilds the page so every control reads back the restored values.
            VisualElement bottom = Ui.In(K.Box("row", "mb-18"), into);
            Ui.In(K.Spacer(), bottom);
            Ui.In(K.Button(I18n.T("ui.options.reset"), () =>
            {
                reset();
                Commit(true);
            }, K.Tone.Ghost, K.Size.S, "rotate-cw"), bottom);
        }

        /// Saves, applies and refreshes what is shown.
        void Commit(bool rebuild)
        {
            // Every setting change goes through here, including the privacy and volume toggles, so
            // Gfx is saved and quality is re-applied even for values that are not graphics
            // settings.
            Gfx.Save();
            App.ApplyQuality();
            // A rebuild re-reads everything, so the preset bar and memory figures need no separate
            // update on that path.
            if (rebuild)
            {
                Refresh();
                return;
            }
            // Advanced setting callbacks call Gfx.MarkCustom, so without this re-selection the
            // preset bar would keep highlighting the old preset. The id is the integer value of
            // Gfx.Current, matching the ids 0 to 4 added in GraphicsTab.
            presetTabs?.Select(((int)Gfx.Current).ToString(), false);
            // Settings such as render scale change the figures shown. Off the graphics tab vramBox
            // is null and this returns at once.
            UpdateVram();
        }

        /// Row with label and hint to the left, returning the control area to the right.
        VisualElement Row(VisualElement into, string label, string hint)
        {
            // The caller appends its control to the returned row after the text column, so the
            // control sits to the right of the label and hint.
            VisualElement box = Ui.In(K.Box("row", "o-row"), into);
            VisualElement texts = Ui.In(K.Col("grow"), box);
            // Shrink 1 with basis 0 lets the text column take only the width left over by the
            // control and wrap there, instead of pushing the control out of the row.
            texts.style.flexShrink = 1f;
            texts.style.flexBasis = 0f;
            Ui.In(K.Text(label, "t-14"), texts);
            if (hint != null)
            {
                Ui.In(K.Text(hint, "c-muted", "t-12", "wrap"), texts);
            }
            return box;
        }

        /// A setting with several options directly on it - one control, no confirm step and
        /// no popup. `rebuild` for options that build tiles below them.
        KTabs Choice(VisualElement into, string label, string[] options, int current,
                     Action<int> pick, string hint = null, bool rebuild = false)
        {
            // Each option's index, as a string, is its tab id. The callback parses the id back to
            // an int before passing it to pick.
            VisualElement row = Row(into, label, hint);
            KTabs seg = new KTabs(id =>
            {
                pick(int.Parse(id));
                // With rebuild false only the preset bar and memory figures update, so other rows
                // stay as they are. Choices that change which rows exist pass true.
                Commit(rebuild);
            }, false);
            seg.AddToClassList("o-seg");
            for (int i = 0; i < options.Length; i++)
            {
                seg.Add(i.ToString(), options[i]);
            }
            // The stored value is clamped into the option range before selecting. For example, 5
            // with three options selects "2", and -1 selects "0".
            seg.Select(Mathf.Clamp(current, 0, options.Length - 1).ToString(), false);
            Ui.In(seg, row);
            return seg;
        }

        void Toggle(VisualElement into, string label, bool current, Action<bool> pick, string hint = null)
        {
            // Maps the bool to option 0 for off and 1 for on, and maps a click back to a bool by
            // comparing the index with 1.
            Choice(into, label, new[] { I18n.T("ui.off"), I18n.T("ui.on") }, current ? 1 : 0,
                   i => pick(i == 1), hint);
        }

        void Slide(VisualElement into, string label, float min, float max, float step,
                   float current, Func<float, string> format, Action<float> pick, string hint = null)
        {
            VisualElement row = Row(into, label, hint);
            // The value label is kept in a local so the change callback can rewrite its text
            // without rebuilding the row.
            Label value = Ui.In(K.Text(format(current), "o-value", "t-mono"), row);
            Slider slider = new Slider(min, max)
            {
                value = current
            };
            Ui.In(Ui.Cls(slider, "o-slider"), row);
            slider.RegisterValueChangedCallback(evt =>
            {
                // Snaps the raw slider value to the step grid. For example, with step 0.05 a raw
                // value of 0.437 gives 8.74 steps, which rounds to 9 and stores about 0.45. Only
                // the stored value and the label are snapped; the slider keeps its raw position.
                float rounded = Mathf.Round(evt.newValue / step) * step;
                pick(rounded);
                value.text = format(rounded);
                // A rebuild here would replace the slider while it is being dragged, so only the
                // light update path runs.
                Commit(false);
            });
        }

        /// 0-100 % display.
        static string Percent(float v)
        {
            // Turns a fraction into a whole percent: 0.45 gives "45 %" and 1.5 gives "150 %".
            return Mathf.RoundToInt(v * 100f) + " %";
        }

        void GraphicsTab(VisualElement left)
        {
            // The level names are looked up once and reused across the preset bar and the option
            // lists below.
            string off = I18n.T("ui.off");
            string low = I18n.T("ui.gfx.low");
            string medium = I18n.T("ui.gfx.medium");
            string high = I18n.T("ui.gfx.high");
            string ultra = I18n.T("ui.gfx.ultra");

            // Presets: the main decision.
            Ui.In(K.Section(I18n.T("ui.gfx.preset"), true), left);
            VisualElement presetCard = Ui.In(K.Card("mb-8"), left);
            // Ids 0 to 3 are cast straight to Gfx.Preset and applied. Id 4 only marks the settings
            // as custom and leaves the values unchanged. The page is rebuilt because the advanced
            // section and the recommended button depend on the preset.
            presetTabs = new KTabs(id =>
            {
                int choice = int.Parse(id);
                if (choice < 4)
                {
                    Gfx.Use((Gfx.Preset)choice);
                }
                else
                {
                    Gfx.MarkCustom();
                }
                Commit(true);
            }, true);
            presetTabs.Add("0", low)
                      .Add("1", I18n.T("ui.gfx.balanced"))
                      .Add("2", high)
                      .Add("3", ultra)
                      .Add("4", I18n.T("ui.gfx.custom"));
            // Re-selects the current preset by its integer value, so a custom state highlights id
            // 4.
            presetTabs.Select(((int)Gfx.Current).ToString(), false);
            Ui.In(presetTabs, presetCard);
            Ui.In(K.Text(I18n.T("ui.gfx.presetHint"), "c-muted", "t-12", "wrap", "mt-8"), presetCard);

            // Device, platform and the preset picked from them: shown with the button that
            // switches back, so after experimenting it stays reachable.
            string device = DeviceName();
            string platform = PlatformName();
            Gfx.Preset recommended = Gfx.DefaultPreset();
            // Only Low gets its own name here; any other recommended preset is shown as balanced.
            string recommendedName = recommended == Gfx.Preset.Low ? low : I18n.T("ui.gfx.balanced");

            VisualElement detected = Ui.In(K.Box("row", "mt-8"), presetCard);
            detected.style.alignItems = Align.Center;
            Label detectedLabel = Ui.In(
                K.Text(I18n.T("ui.gfx.detected", ("device", device), ("platform", platform),
                              ("preset", recommendedName)),
                       "c-2", "t-12", "wrap", "grow", "mr-8"),
                detected);
            // Shrink 1 with basis 0 lets the long detection text wrap and leaves room for the
            // button beside it.
            detectedLabel.style.flexShrink = 1f;
            detectedLabel.style.flexBasis = 0f;
            // The button that switches back appears only while the current preset differs from the
            // recommended one.
            if (Gfx.Current != recommended)
            {
                Ui.In(K.Button(I18n.T("ui.gfx.useRecommended"), () =>
                {
                    Gfx.Use(recommended);
                    Commit(true);
                }, K.Tone.Secondary, K.Size.S), detected);
            }

            // Battery hint on touch devices only.
            if (SelbevanApp.Touch)
            {
                Ui.In(K.Text(I18n.T("ui.gfx.batteryHint"), "c-muted", "t-12", "wrap", "mt-4"), presetCard);
            }

            // Frame rate and window mode.
            Ui.In(K.Section(I18n.T("ui.gfx.frameRate"), false), left);
            VisualElement perfCard = Ui.In(K.Card("mb-8"), left);
            FrameRate(perfCard);
            Window(left);

            // The section is open when the user expanded it or when the preset is Custom, since
            // the custom values are only visible there.
            bool open = advancedOpen || Gfx.Current == Gfx.Preset.Custom;

            VisualElement advRow = Ui.In(K.Box("row", "mb-8"), left);
            advRow.style.alignItems = Align.Center;
            VisualElement advTexts = Ui.In(K.Col("grow"), advRow);
            advTexts.style.flexShrink = 1f;
            advTexts.style.flexBasis = 0f;
            Ui.In(K.Text(I18n.T("ui.options.advanced"), "k-section"), advTexts);
            Ui.In(K.Text(I18n.T("ui.options.advancedHint"), "c-muted", "t-12", "wrap"), advTexts);
            // With "Custom" the section stays open; the button is disabled rather than hidden.
            VisualElement advButton = Ui.In(
                K.Button(I18n.T(open ? "ui.options.hide" : "ui.options.show"), () =>
                {
                    // Trace: closed, so the click sets advancedOpen true and opens the section.
                    // Open through advancedOpen with a named preset, so the click sets it false
                    // and closes. Open because the preset is Custom, so the flag is forced false
                    // and the section still stays open through Custom.
                    advancedOpen = !open;
                    if (open && Gfx.Current == Gfx.Preset.Custom)
                    {
                        advancedOpen = false;
                    }
                    Refresh();
                }, K.Tone.Secondary, K.Size.S), advRow);
            // The button is disabled exactly when the section is open and the preset is Custom,
            // the state in which a click could not close it.
            advButton.SetEnabled(!open || Gfx.Current != Gfx.Preset.Custom);

            // Detailed settings, shown only when opened.
            if (open)
            {
                Ui.In(K.Section(I18n.T("ui.gfx.rendering"), false), left);
                VisualElement renderCard = Ui.In(K.Card("mb-8"), left);
                // Render scale ranges from 30 % to 100 % in 5 % steps. The label also shows the
                // resulting size: at 0.5 in a 1920 × 1080 window it reads "50 %  ·  960 × 540".
                Slide(renderCard, I18n.T("ui.gfx.scale"), 0.3f, 1f, 0.05f, Gfx.RenderScale,
                      v => Percent(v) + "  ·  " + Mathf.RoundToInt(Screen.width * v)
                           + " × " + Mathf.RoundToInt(Screen.height * v),
                      v =>
                      {
                          Gfx.RenderScale = v;
                          Gfx.MarkCustom();
                      }, I18n.T("ui.gfx.scaleHint"));
                Choice(renderCard, I18n.T("ui.gfx.upscale"),
                       new[] { I18n.T("ui.gfx.upscaleSoft"), I18n.T("ui.gfx.upscaleSharp") },
                       Gfx.Upscale, i => { Gfx.Upscale = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.upscaleHint"));
                Choice(renderCard, I18n.T("ui.gfx.aa"), new[] { off, "FXAA", "SMAA" }, Gfx.AntiAliasing,
                       i => { Gfx.AntiAliasing = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.aaHint"));
                Toggle(renderCard, I18n.T("ui.gfx.hdr"), Gfx.Hdr,
                       v => { Gfx.Hdr = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.hdrHint"));
                Choice(renderCard, I18n.T("ui.gfx.bloom"), new[] { off, I18n.T("ui.gfx.fast"), high },
                       Gfx.Bloom, i => { Gfx.Bloom = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.bloomHint"));
                // Bloom intensity, like nebula brightness below, does not call MarkCustom, so
                // changing it leaves the preset selection as it is. The reset sets both back to 1
                // explicitly.
                Slide(renderCard, I18n.T("ui.gfx.bloomIntensity"), 0f, 2f, 0.05f, Gfx.BloomIntensity,
                      Percent, v => Gfx.BloomIntensity = v, I18n.T("ui.gfx.bloomIntensityHint"));

                Ui.In(K.Section(I18n.T("ui.gfx.backdrop"), false), left);
                VisualElement bgCard = Ui.In(K.Card("mb-8"), left);
                Choice(bgCard, I18n.T("ui.gfx.nebula"), new[] { off, low, medium, high, ultra },
                       Gfx.Nebula, i => { Gfx.Nebula = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.nebulaHint"));
                Slide(bgCard, I18n.T("ui.gfx.nebulaBrightness"), 0.4f, 1.6f, 0.05f,
                      Gfx.NebulaBrightness, Percent, v => Gfx.NebulaBrightness = v,
                      I18n.T("ui.gfx.nebulaBrightnessHint"));
                Toggle(bgCard, I18n.T("ui.gfx.dust"), Gfx.Dust,
                       v => { Gfx.Dust = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.dustHint"));

                Ui.In(K.Section(I18n.T("ui.gfx.effects"), false), left);
                VisualElement fxCard = Ui.In(K.Card("mb-8"), left);
                Choice(fxCard, I18n.T("ui.gfx.particles"),
                       new[] { off, I18n.T("ui.gfx.reduced"), I18n.T("ui.gfx.full") }, Gfx.Particles,
                       i => { Gfx.Particles = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.particlesHint"));
                Toggle(fxCard, I18n.T("ui.gfx.trails"), Gfx.Trails,
                       v => { Gfx.Trails = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.trailsHint"));
            }

            // The reset applies the device's default preset and keeps the glass choice. It also
            // restores the frame cap, vsync, background saving and both intensity sliders, and
            // collapses the advanced section for the rebuild.
            ResetRow(left, () =>
            {
                // The glass setting is kept across the reset.
                int g = Gfx.Glass;
                Gfx.Use(Gfx.DefaultPreset());
                Gfx.Glass = g;
                Gfx.FpsLimit = 60;
                Gfx.VSync = false;
                Gfx.SaveInBackground = true;
                Gfx.BloomIntensity = 1f;
                Gfx.NebulaBrightness = 1f;
                advancedOpen = false;
            });
        }

        /// HUD fitting: motion, damage numbers, shake, glass, statistics.
        void HudTab(VisualElement left)
        {
            // Among the HUD settings only glass marks the preset as custom. Motion, damage
            // numbers, shake and statistics change without touching the preset.
            Ui.In(K.Section("HUD", true), left);
            VisualElement hudCard = Ui.In(K.Card("mb-8"), left);
            Toggle(hudCard, I18n.T("ui.gfx.motion"), Gfx.Motion, v => Gfx.Motion = v,
                   I18n.T("ui.gfx.motionHint"));
            Toggle(hudCard, I18n.T("ui.gfx.damageNumbers"), Gfx.DamageNumbers, v => Gfx.DamageNumbers = v,
                   I18n.T("ui.gfx.damageNumbersHint"));
            Slide(hudCard, I18n.T("ui.gfx.shake"), 0f, 1.5f, 0.05f, Gfx.Shake, Percent,
                  v => Gfx.Shake = v, I18n.T("ui.gfx.shakeHint"));
            // Glass is not offered on the web.
            if (!SelbevanApp.IsWeb)
            {
                Choice(hudCard, I18n.T("ui.gfx.glass"),
                       new[] { I18n.T("ui.off"), I18n.T("ui.gfx.glassMenus"), I18n.T("ui.gfx.glassAll") },
                       Gfx.Glass, i => { Gfx.Glass = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.glassHint"));
            }
            // Statistics option 0 is off, 1 shows FPS and 2 shows the full view.
            Choice(hudCard, I18n.T("ui.gfx.stats"),
                   new[] { I18n.T("ui.off"), "FPS", I18n.T("ui.gfx.statsFull") }, Gfx.Stats,
                   i => Gfx.Stats = i, I18n.T("ui.gfx.statsHint"));
            // Glass is left out of this reset; the graphics reset keeps it as well.
            ResetRow(left, () =>
            {
                Gfx.Motion = true;
                Gfx.DamageNumbers = true;
                Gfx.Shake = 1f;
                Gfx.Stats = 0;
            });
        }

        void AudioTab(VisualElement left)
        {
            Ui.In(K.Section(I18n.T("ui.options.audio"), true), left);
            VisualElement card = Ui.In(K.Card("mb-8"), left);
            // The volume value is stored on Gfx, so changing it also goes through Commit and
            // Gfx.Save.
            Slide(card, I18n.T("ui.audio.volume"), 0f, 1f, 0.05f, Gfx.Volume, Percent,
                  v => Gfx.Volume = v, I18n.T("ui.audio.volumeHint"));
            Ui.In(Ui.Cls(K.Notice(K.NoticeTone.Info, I18n.T("ui.audio.silentTitle"), I18n.T("ui.audio.silent")), "mt-8"), card);
            // Only volume: there is nothing here to reset besides that.
            ResetRow(left, () => Gfx.Volume = 1f);
        }

        /// FPS cap: presets on mobile, slider plus presets on desktop.
        void FrameRate(VisualElement card)
        {
            // On touch devices the cap is set by buttons only. Each button rebuilds the page so
            // the highlighted button follows the stored limit.
            if (SelbevanApp.Touch)
            {
                Row(card, I18n.T("ui.gfx.fps"), I18n.T("ui.gfx.fpsHint"));
                VisualElement caps = Ui.In(K.Box("row", "wrap-row", "mb-8"), card);
                List<int> fpsCaps = new List<int> { 30, 60 };
                // A 120 fps button is offered only when the display reports at least 100 Hz. A 120
                // Hz screen gets 30, 60 and 120; a 60 Hz screen gets 30 and 60.
                if (Screen.currentResolution.refreshRateRatio.value >= 100.0)
                {
                    fpsCaps.Add(120);
                }
                foreach (int fps in fpsCaps)
                {
                    int value = fps;
                    Ui.In(Ui.Cls(K.Button(fps + " fps", () =>
                    {
                        Gfx.FpsLimit = value;
                        Commit(true);
                    }, Gfx.FpsLimit == fps ? K.Tone.Primary : K.Tone.Secondary, K.Size.M), "mr-8", "mb-8"), caps);
                }
                return;
            }
            // A limit of 0 means unlimited, and the slider shows it at 240. The label reads the
            // stored limit when it is formatted. Trace: at 0 it says unlimited; dragging to 100
            // first stores 100 through pick, so the label then reads "100 fps".
            Slide(card, I18n.T("ui.gfx.fps"), 15f, 240f, 1f, Gfx.FpsLimit > 0 ? Gfx.FpsLimit : 240f,
                  v => Gfx.FpsLimit > 0 ? Mathf.RoundToInt(v) + " fps" : I18n.T("ui.gfx.unlimited"),
                  v => Gfx.FpsLimit = Mathf.RoundToInt(v), I18n.T("ui.gfx.fpsHint"));
            VisualElement fpsRow = Ui.In(K.Box("row", "wrap-row", "mb-12"), card);
            // The trailing 0 is the unlimited button. A button is highlighted when its value
            // equals the stored limit.
            int[] options = { 30, 60, 90, 120, 144, 0 };
            foreach (int fps in options)
            {
                int value = fps;
                Ui.In(Ui.Cls(K.Button(fps > 0 ? fps.ToString() : I18n.T("ui.gfx.unlimited"), () =>
                {
                    Gfx.FpsLimit = value;
                    Commit(true);
                }, Gfx.FpsLimit == fps ? K.Tone.Primary : K.Tone.Secondary, K.Size.S), "mr-8"), fpsRow);
            }
            Toggle(card, I18n.T("ui.gfx.vsync"), Gfx.VSync, v => Gfx.VSync = v, I18n.T("ui.gfx.vsyncHint"));
            Toggle(card, I18n.T("ui.gfx.background"), Gfx.SaveInBackground, v => Gfx.SaveInBackground = v,
                   I18n.T("ui.gfx.backgroundHint"));
        }

        /// Bytes as whole megabytes.
        static string Mb(long bytes)
        {
            // Divides by 2^20 bytes per megabyte. Math.Round rounds halves to even by default, so
            // 1,572,864 bytes (1.5) shows 2 MB and 2,621,440 bytes (2.5) also shows 2 MB.
            return I18n.Number((long)Math.Round(bytes / 1048576.0)) + " MB";
        }

        /// Fills the memory overview: graphics memory, process memory, breakdown and display values.
        void UpdateVram()
        {
            // The box exists only while the graphics tab is built. Each call clears it and redraws
            // all the figures.
            if (vramBox == null)
            {
                return;
            }
            vramBox.Clear();
            List<(string key, long bytes)> parts = Gfx.VramBreakdown();
            long sum = 0;
            foreach ((string key, long bytes) part in parts)
            {
                sum += part.bytes;
            }
            long measured = Gfx.VramMeasured;
            long available = Gfx.VramAvailable;
            // The measured value is preferred. Without one, the sum of the breakdown stands in;
            // for example parts of 300 MB and 200 MB with nothing measured show 500 MB together
            // with the note that no exact figure exists.
            long used = measured > 0 ? measured : sum;
            Meter(I18n.T(measured > 0 ? "ui.vram.titleMeasured" : "ui.vram.title"), used, available);
            if (measured <= 0)
            {
                Ui.In(K.Text(I18n.T("ui.vram.noExact"), "c-muted", "t-12", "wrap", "mt-4"), vramBox);
            }
            // The reserved amount is listed only when a measurement exists and the reservation is
            // larger than it.
            if (measured > 0 && Gfx.VramReserved > measured)
            {
                Ui.In(K.KeyValue(I18n.T("ui.vram.reserved"), Mb(Gfx.VramReserved)), vramBox);
            }
            // With no known total the text for the browser case is picked. Otherwise macOS and
            // touch devices count as unified memory and everything else as dedicated.
            string memoryKind = available <= 0
                ? "ui.vram.browser"
                : SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX || SelbevanApp.Touch
                    ? "ui.vram.unified"
                    : "ui.vram.dedicated";
            Ui.In(K.Text(I18n.T(memoryKind), "c-muted", "t-12", "wrap", "mt-8", "mb-18"), vramBox);

            Meter(I18n.T("ui.ram.title"), Gfx.RamProcess, Gfx.RamInstalled);
            if (Gfx.RamEngine > 0)
            {
                Ui.In(K.KeyValue(I18n.T("ui.ram.engine"), Mb(Gfx.RamEngine)), vramBox);
            }
            if (Gfx.RamScripts > 0)
            {
                Ui.In(K.KeyValue(I18n.T("ui.ram.scripts"), Mb(Gfx.RamScripts)), vramBox);
            }

            // The heading shows the total of all parts, while the list below skips parts of zero
            // bytes.
            Ui.In(K.Text(I18n.T("ui.vram.split", ("total", Mb(sum))), "c-muted", "t-12", "mt-18", "mb-4"), vramBox);
            foreach ((string key, long bytes) part in parts)
            {
                if (part.bytes > 0)
                {
                    Ui.In(K.KeyValue(I18n.T(part.key), Mb(part.bytes)), vramBox);
                }
            }

            Ui.In(Ui.Cls(K.Divider(), "mt-12", "mb-12"), vramBox);
            Ui.In(K.KeyValue(I18n.T("ui.gfx.gpu"), SystemInfo.graphicsDeviceName), vramBox);
            Ui.In(K.KeyValue(I18n.T("ui.gfx.window"), Screen.width + " × " + Screen.height), vramBox);
            // The world resolution uses the same window size times render scale as the
            // render-scale slider label.
            Ui.In(K.KeyValue(I18n.T("ui.gfx.worldRes"),
                Mathf.RoundToInt(Screen.width * Gfx.RenderScale) + " × "
                + Mathf.RoundToInt(Screen.height * Gfx.RenderScale)), vramBox);
            Ui.In(K.KeyValue(I18n.T("ui.gfx.nowFps"),
                App.Fps + " fps  ·  " + App.FrameMs.ToString("0.0") + " ms"), vramBox);
        }

        /// Title, used amount and, when the total is known, share and bar.
        void Meter(string title, long used, long total)
        {
            // Without a known total the share is 0, so the number is shown in the normal color
            // with no percentage and no bar.
            float share = total > 0 ? (float)used / total : 0f;
            Ui.In(K.Text(title, "c-muted", "t-12"), vramBox);
            VisualElement line = Ui.In(K.Box("row-end", "mt-4"), vramBox);
            // The color follows the share: above 0.9 danger, above 0.7 warning. For example, 7 GB
            // of 8 GB is 0.875 and shows the warning color.
            Ui.In(K.Text(Mb(used), "t-30", "t-light"), line).style.color =
                share > 0.9f ? Theme.Danger : share > 0.7f ? Theme.Warning : Theme.TextPrimary;
            if (total > 0)
            {
                Ui.In(K.Text(I18n.T("ui.vram.of", ("total", Mb(total))) + "  ·  "
                             + (share * 100f).ToString("0.0") + " %", "c-2", "ml-8", "mb-4"), line);
                // The bar value is clamped to 0–1, because the used amount can exceed the total,
                // while the text shows the unclamped percentage.
                Ui.In(Ui.Cls(new KBar("", KBar.Tone.Accent, false, 's'), "mt-8", "mb-8"), vramBox)
                  .Set(Mathf.Clamp01(share), 1.0);
            }
        }

        void Window(VisualElement left)
        {
            if (SelbevanApp.Touch || SelbevanApp.IsWeb)
            {
                // No window settings on touch devices or on the web.
                return;
            }
            Ui.In(K.Section(I18n.T("ui.gfx.windowSection"), false), left);
            VisualElement win = Ui.In(K.Card("mb-8"), left);
            Row(win, I18n.T("ui.gfx.mode"), I18n.T("ui.gfx.modeHint"));
            // Ids 0, 1 and 2 are passed as the integer mode. The page re-reads the state half a
            // second later, because the change does not show right away.
            KTabs mode = new KTabs(id =>
            {
                Gfx.SetWindowMode(int.Parse(id));
                // The switch takes effect shortly after; then read the state again.
                Root.schedule.Execute(Refresh).StartingIn(500);
            }, true);
            mode.Add("0", I18n.T("ui.gfx.fullscreen"))
                .Add("1", I18n.T("ui.gfx.borderless"))
                .Add("2", I18n.T("ui.gfx.windowed"))
                .Select(Gfx.WindowMode.ToString(), false);
            Ui.In(Ui.Cls(mode, "mb-12"), win);

            Ui.In(K.Text(I18n.T("ui.gfx.resolution"), "t-14", "mb-8"), win);
            // Each size is keyed as one long with the width in the high 32 bits and the height in
            // the low 32. Casting the height to uint keeps sign bits out of the high half.
            // HashSet.Add returns false for a key already present, which removes duplicates.
            HashSet<long> seen = new HashSet<long>();
            List<(int w, int h)> sizes = new List<(int, int)>();
            // The display's native size is always listed first, before deduplication starts.
            sizes.Add((Display.main.systemWidth, Display.main.systemHeight));
            foreach ((int w, int h) in sizes)
            {
                seen.Add((long)w << 32 | (uint)h);
            }
            foreach (Resolution res in Screen.resolutions)
            {
                // Reported resolutions narrower than 1024 pixels are left out.
                if (res.width >= 1024 && seen.Add((long)res.width << 32 | (uint)res.height))
                {
                    sizes.Add((res.width, res.height));
                }
            }
            // Common sizes are added as well, but only those no wider than the display.
            foreach ((int w, int h) in new[] { (2560, 1440), (1920, 1080), (1600, 900), (1280, 720) })
            {
                if (w <= Display.main.systemWidth && seen.Add((long)w << 32 | (uint)h))
                {
                    sizes.Add((w, h));
                }
            }
            // Largest first.
            sizes.Sort((a, b) => (b.w * b.h).CompareTo(a.w * a.h));
            VisualElement row = Ui.In(K.Box("row", "wrap-row"), win);
            foreach ((int w, int h) in sizes)
            {
                bool current = Screen.width == w && Screen.height == h;
                Ui.In(Ui.Cls(K.Button(w + " × " + h, () =>
                {
                    // Only the size changes; the current full-screen mode is passed back
                    // unchanged.
                    Screen.SetResolution(w, h, Screen.fullScreenMode);
                    Root.schedule.Execute(Refresh).StartingIn(500);
                }, current ? K.Tone.Primary : K.Tone.Secondary, K.Size.S), "mr-8", "mb-8"), row);
            }
            Ui.In(K.Text(I18n.T("ui.gfx.resolutionHint"), "c-muted", "t-12", "wrap"), win);
        }

        void General(VisualElement left)
        {
            Ui.In(K.Section(I18n.T("ui.language"), true), left);
            VisualElement lang = Ui.In(K.Card("mb-8"), left);
            // The tab ids are locale codes, and picking one hands the code to App.SetLocale.
            KTabs tabs = new KTabs(id => App.SetLocale(id), true);
            tabs.Add("de", "Deutsch").Add("en", "English");
            tabs.Select(I18n.Locale, false);
            Ui.In(tabs, lang);

            Ui.In(K.Section(I18n.T("ui.options.device"), false), left);
            VisualElement device = Ui.In(K.Card("mb-8"), left);
            Ui.In(K.KeyValue(I18n.T("ui.options.device"), DeviceName()), device);
            Ui.In(K.KeyValue(I18n.T("ui.options.platform"), PlatformName()), device);
            Ui.In(K.Text(I18n.T("ui.options.deviceHint"), "c-muted", "t-12", "wrap", "mt-8"), device);

            Ui.In(K.Section(I18n.T("ui.privacy.title"), false), left);
            VisualElement privacy = Ui.In(K.Card("mb-8"), left);
            // Telemetry.Set takes both flags, so each toggle passes the other flag's current value
            // and changes only its own.
            Toggle(privacy, I18n.T("ui.privacy.crash"), Telemetry.Crash,
                   v => Telemetry.Set(v, Telemetry.Stats), I18n.T("ui.privacy.crashHint"));
            Toggle(privacy, I18n.T("ui.privacy.stats"), Telemetry.Stats,
                   v => Telemetry.Set(Telemetry.Crash, v), I18n.T("ui.privacy.statsHint"));
        }

        static string DeviceName()
        {
            // Any device class other than phone or tablet is shown as desktop.
            switch (SelbevanApp.Device)
            {
                case DeviceClass.Phone: return I18n.T("ui.gfx.device.phone");
                case DeviceClass.Tablet: return I18n.T("ui.gfx.device.tablet");
                default: return I18n.T("ui.gfx.device.desktop");
            }
        }

        static string PlatformName()
        {
            // Four cases: native touch app, native desktop, installed web app, and plain web.
            if (!SelbevanApp.IsWeb)
            {
                return I18n.T(SelbevanApp.Touch ? "ui.gfx.platform.app" : "ui.gfx.platform.desktop");
            }
            return I18n.T(WebDevice.Installed ? "ui.gfx.platform.webApp" : "ui.gfx.platform.web");
        }

        void AccountTab(VisualElement left)
        {
            // The same card instance is re-attached on every rebuild and then told to show.
            Ui.In(accountCard.Root, left);
            accountCard.Show();
            if (SelbevanApp.SupportOpen)
            {
                Ui.In(K.Section(I18n.T("ui.support.section"), false), left);
                // A new support card is created on each rebuild, and only while support is open.
                Ui.In(new SupportCard(Session.Api, SelbevanApp.Support).Root, left);
            }

            Ui.In(K.Section(I18n.T("ui.options.session"), false), left);
            VisualElement actions = Ui.In(K.Card("mb-8"), left);
            if (Session.Account != null)
            {
                // The username row appears only when an account is present.
                Ui.In(K.KeyValue(I18n.T("auth.username"), Session.Account.username), actions);
            }
            VisualElement accountButtons = Ui.In(K.Box("row", "wrap-row", "mt-12"), actions);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.toStart"), () =>
            {
                // Back to the start screen.
                App.Deck.Close();
                // The deck is closed first, so the session then leaves toward the start screen
                // with no page on top.
                Session.LeaveOrderly(GameSession.LeaveGoal.StartScreen);
            }, K.Tone.Secondary, K.Size.M), "mr-8", "mb-8"), accountButtons);
            // Signing out asks for confirmation first.
            Ui.In(Ui.Cls(App.Social.Confirm("options.logout", I18n.T("ui.logoutForget"),
                () => App.Logout(), K.Size.M), "mb-8"), accountButtons);
        }

        /// Technical values for debugging and bug reports: backend, ping, version.
        void InfoTab(VisualElement left)
        {
            Ui.In(K.Section(I18n.T("ui.options.info"), true), left);
            VisualElement server = Ui.In(K.Card("mb-8"), left);
            Ui.In(K.KeyValue(I18n.T("ui.server"), Session.Api.BaseUrl), server);
            Ui.In(K.KeyValue("Ping", Session.PingMs + " ms"), server);
            // The build number is appended only when it is greater than zero.
            Ui.In(K.KeyValue("Client", SelbevanApp.VersionLabel
                + (App.Updates.InstalledBuild > 0 ? "  ·  " + App.Updates.InstalledBuild : "")), server);

            if (!SelbevanApp.IsWeb)
            {
                // Update state is shown only outside the web. Any state not listed shows a dash.
                string status = App.Updates.Current switch
                {
                    Updater.State.Checking => I18n.T("ui.update.checking"),
                    Updater.State.UpToDate => I18n.T("ui.update.current"),
                    Updater.State.Available => I18n.T("ui.update.available"),
                    Updater.State.Downloading => I18n.T("ui.update.downloading", ("percent", Mathf.RoundToInt(App.Updates.Progress * 100f))),
                    Updater.State.Ready => I18n.T("ui.update.ready"),
                    Updater.State.Failed => I18n.T("ui.update.failed"),
                    _ => "–"
                };
                VisualElement updates = Ui.In(K.Box("row", "mt-8"), server);
                Ui.In(K.Text(I18n.T("ui.update.title"), "c-2", "grow"), updates);
                Ui.In(K.Text(status, "mr-8"), updates);
                Ui.In(K.Button(I18n.T("ui.update.check"), () =>
                {
                    App.Updates.CheckNow();
                    // The page is rebuilt 2.5 seconds after the check is started, so the new
                    // status can show.
                    Root.schedule.Execute(Refresh).StartingIn(2500);
                }, K.Tone.Secondary, K.Size.S), updates);
            }

            VisualElement contactButtons = Ui.In(K.Box("row", "wrap-row", "mt-12"), server);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.feedback"), () =>
            {
                // Feedback and the admin console both close the deck before opening. The admin
                // button appears only when the admin console is available.
                App.Deck.Close();
                App.Feedback.Open();
            }, K.Tone.Secondary, K.Size.M, "message-square"), "mr-8", "mb-8"), contactButtons);
            if (App.Admin.Available)
            {
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.adminConsole"), () =>
                {
                    App.Deck.Close();
                    App.Admin.Open();
                }, K.Tone.Secondary, K.Size.M, "terminal"), "mr-8", "mb-8"), contactButtons);
            }
        }

        void Controls(VisualElement left)
        {
            // Touch devices get a list of icons with descriptions instead of keys and return
            // early, so the page hotkeys are listed only on desktop.
            if (SelbevanApp.Touch)
            {
                Ui.In(K.Section(I18n.T("ui.controls"), true), left);
                VisualElement touch = Ui.In(K.Card("mb-8"), left);
                string[][] always =
                {
                    new[] { "rocket", "ui.touch.stick" },
                    new[] { "crosshair", "ui.touch.fire" },
                    new[] { "flame", "ui.touch.fire2" },
                    new[] { "zap", "ui.touch.boost" },
                    new[] { "target", "ui.touch.target" },
                    new[] { "package", "ui.touch.ammo" },
                    new[] { "grip-vertical", "ui.touch.menu" },
                    new[] { "message-square", "ui.touch.chat" },
                };
                foreach (string[] b in always)
                {
                    VisualElement entry = Ui.In(K.Box("row", "mb-8"), touch);
                    entry.style.alignItems = Align.Center;
                    Ui.In(Ui.Cls(K.Icon(b[0], 20f, Theme.TextSecondary), "mr-12"), entry);
                    VisualElement text = Ui.In(K.Text(I18n.T(b[1]), "c-2", "wrap", "grow"), entry);
                    text.style.flexShrink = 1f;
                    text.style.flexBasis = 0f;
                }
                return;
            }
            Ui.In(K.Section(I18n.T("ui.controls"), true), left);
            VisualElement input = Ui.In(K.Card("mb-8"), left);
            // Each pair holds the key text shown as is and the text key of its description.
            string[][] bindings =
            {
                new[] { "W A S D", "ui.key.steer" },
                new[] { "Space", "ui.key.fire1" },
                new[] { "Q", "ui.key.fire2" },
                new[] { "E", "ui.key.next" },
                new[] { "Esc", "ui.key.clear" },
                new[] { "1 – 0", "ui.key.ammo" },
                new[] { "R", "ui.key.ability" },
                new[] { "F", "ui.key.portal" },
                new[] { "Tab", "ui.key.launcher" },
                new[] { "Enter", "ui.key.chat" }
            };
            foreach (string[] b in bindings)
            {
                VisualElement entry = Ui.In(K.Box("row", "mb-8"), input);
                Ui.In(K.Text(I18n.T(b[1]), "grow", "c-2"), entry);
                Ui.In(K.Key(b[0]), entry);
            }

            Ui.In(K.Section(I18n.T("ui.menu"), false), left);
            VisualElement sections = Ui.In(K.Card(), left);
            // Pages without a hotkey are skipped. Each label comes from "ui.page." plus the page
            // id, the same key this page uses for its own header.
            foreach (IDeckPage page in App.Deck.Pages)
            {
                if (page.Hotkey.Length == 0)
                {
                    continue;
                }
                VisualElement entry = Ui.In(K.Box("row", "mb-8"), sections);
                Ui.In(K.Text(I18n.T("ui.page." + page.Id), "grow", "c-2"), entry);
                Ui.In(K.Key(page.Hotkey), entry);
            }
        }
    }
}
