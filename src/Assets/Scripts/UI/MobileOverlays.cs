using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// The phone's full-screen deck: a scrolling hub of page shortcuts and session actions, plus the title bar that
    /// every tab page reuses.
    public class PhoneDeck
    {
        public readonly ScrollView Hub;
        /// The fixed title bar every tab page reuses: back - title - header slot - balances - close. Pages put their extra
        /// controls (search, tabs, paging, sort) in the VisualElement returned by SetHeader, right after the title, so they
        /// read as part of the bar.
        public readonly VisualElement Bar;
        readonly Deck deck;
        readonly GameSession session;
        readonly Label title;
        readonly VisualElement slot;
        readonly VisualElement balances;
        float armedUntil;
        string balanceSignature = "";

        /// Which destructive hub action awaits its confirming second tap; armed for 3s.
        string armed = "";

        /// <summary>
        /// Builds the bar in visual order: back, title, header slot, balances, close. The slot must
        /// follow the title so page controls read as part of the bar.
        /// </summary>
        public PhoneDeck(Deck deck, GameSession session)
        {
            this.deck = deck;
            this.session = session;
            Hub = K.Scroll("grow", "p-hub");
            // The hub starts hidden and is shown only when the deck displays it.
            Ui.Show(Hub, false);
            Bar = K.Box("p-bar");
            Ui.In(K.IconButton("chevron-left", deck.Back), Bar);
            title = Ui.In(K.Text("", "p-bar__title", "nowrap"), Bar);
            slot = Ui.In(HeaderSlot(), Bar);
            balances = Ui.In(K.Box("row", "no-shrink"), Bar);
            Ui.In(K.IconButton("x", deck.Close).Cls("ml-8"), Bar);
        }

        /// An emptied header slot: a hidden empty label plus a spacer, so whatever a page adds sits left of the balances.
        public static VisualElement HeaderSlot(VisualElement reuse = null)
        {
            // Passing the existing slot empties it in place, so the bar keeps its child order.
            // Clear drops the previous page's controls.
            var s = reuse ?? K.Box("p-bar__slot");
            s.Clear();
            Ui.Show(Ui.In(K.Text(""), s), false);
            Ui.In(K.Spacer(), s);
            return s;
        }

        /// Titles the shared bar for the page about to be built into the returned slot, which follows the title.
        public VisualElement SetHeader(string text)
        {
            // A null title shows as an empty bar rather than failing.
            title.text = text ?? "";
            return HeaderSlot(slot);
        }

        /// The bar's balances follow whichever page is entered.
        public void SyncBalances() => Balances(balances, ref balanceSignature);

        /// <summary>
        /// Rebuilds the chips only when money or premium currency changed, or when the container is
        /// empty. For example, the signature "1200|5" stays stable until a grant changes either
        /// value.
        /// </summary>
        void Balances(VisualElement into, ref string signature)
        {
            var p = session.Player;
            string sig = p == null ? "" : $"{p.Money}|{p.PremiumCurrency}";
            if (sig == signature && into.childCount > 0) return;
            signature = sig;
            into.Clear();
            // With no player the balances stay empty. The empty signature still matches, so this
            // re-clears at most once.
            if (p == null) return;
            Ui.In(Deck.BalanceChip("wallet", I18n.Number(p.Money), Theme.ValueCredits), into);
            Ui.In(Deck.BalanceChip("gem", I18n.Number(p.PremiumCurrency), Theme.ValuePremium), into);
        }

        /// Runs on the HUD's clock, so the three-second confirmation disarms while the menu is open. True once it has
        /// visibly changed.
        public bool Tick()
        {
            // Uses unscaled time so the countdown keeps running while the game's time scale is
            // paused. Clearing armed changes Signature(), so the next SyncHub restores the plain
            // button.
            if (armed.Length == 0 || Time.unscaledTime <= armedUntil) return false;
            armed = "";
            return true;
        }

        /// The shared rebuild check (see SyncHub): page availability plus what the rows read, so the menu repaints when a
        /// grant or a trade changes, not only once on its first entry.
        string hubSignature = "";

        /// Rebuilt only when the signature changes, so the hub is not rebuilt mid-drag and the scroll does not jump back
        /// to the top.
        string Signature()
        {
            var p = session.Player;
            // Locale and the armed action are part of the key, so a language switch or a first tap
            // repaints the hub.
            var sb = new System.Text.StringBuilder($"{I18n.Locale}|{armed}");
            // One character per page, e.g. "110" when the third page is unavailable.
            foreach (var page in deck.Pages) sb.Append(page.Available ? '1' : '0');
            // Appends, for example, "|1200|5|7d": money, premium, level and docked/safe/exposed.
            if (p != null) sb.Append('|').Append(p.Money).Append('|').Append(p.PremiumCurrency).Append('|').Append(p.Level)
                .Append(p.AtStation ? 'd' : p.InProtectionZone ? 's' : 'x');
            // Aliveness is in the key because the build tile depends on it.
            sb.Append('|').Append(session.Account?.display_name ?? "").Append(session.SelfAlive ? '+' : '-');
            return sb.ToString();
        }

        public void SyncHub()
        {
            if (Signature() != hubSignature) BuildHub();
        }

        public void BuildHub()
        {
            var app = SelbevanApp.Instance;
            var c = Hub.contentContainer;
            c.Clear();
            var p = session.Player;
            // Stored before building, so the stored key matches exactly the state this pass reads.
            hubSignature = Signature();

            // --- Who you are, and whether you can leave. The balances and the close x are part of this row.
            var head = Ui.In(K.Box("p-hub__head"), c);
            var ident = Ui.In(K.Col("grow"), head);
            // Empty when there is no account. Otherwise the display name wins, falling back to the
            // username.
            string who = session.Account == null ? "" :
                string.IsNullOrEmpty(session.Account.display_name) ? session.Account.username : session.Account.display_name;
            var nameRow = Ui.In(K.Row(), ident);
            // The name shares width with the level badge, so it is the one allowed to shrink.
            Ui.In(SocialActions.Plain(who, "t-18", "t-medium", "nowrap"), nameRow).style.flexShrink = 1;
            if (p != null) Ui.In(K.Badge(I18n.T("ui.levelShort", ("level", p.Level)), K.BadgeTone.Neutral).Cls("ml-8"), nameRow);
            // The strongest claim first: docked, then safe, otherwise exposed.
            bool docked = p?.AtStation == true, safe = p?.InProtectionZone == true;
            Ui.In(K.Text(I18n.T(docked ? "ui.pause.docked" : safe ? "ui.pause.safe" : "ui.pause.exposed"),
                "t-12", "nowrap", (docked || safe) ? "c-success" : "c-warning"), ident);
            // The head row uses a fresh signature each rebuild, so its chips are always built and
            // never share state with the bar's balances.
            string headSignature = "";
            Balances(Ui.In(K.Box("row", "no-shrink"), head), ref headSignature);
            Ui.In(K.IconButton("x", deck.Close).Cls("ml-8"), head);

            // --- Page shortcuts. Same Available predicate the controller buttons use, so the phone never offers a page the
            // other platforms would not or vice versa.
            var grid = Ui.In(K.Box("p-grid"), c);
            foreach (var pg in deck.Pages)
            {
                // Options is left out of the grid because the session menu below has its own entry
                // for it.
                if (!pg.Available || pg.Id == "options") continue;
                string id = pg.Id;
                Tile(grid, pg.Icon, I18n.T("ui.page." + id), () => deck.Open(id));
            }
            // Building is the one thing the hub may open that is not one of this phone's tab pages: the deck closes and
            // the HUD's build sheet opens.
            if (app != null && session.Catalogue != null && session.Catalogue.Structures.Count > 0 && session.SelfAlive)
                Tile(grid, "plus", I18n.T("ui.struct.build"), () => { deck.Close(); app.Hud.OpenBuild(); });

            // --- Session.
            var menu = Ui.In(K.Box("p-pause"), c);
            Entry(menu, I18n.T("ui.page.options"), "settings", () => deck.Open("options"));
            if (app != null)
            {
                Entry(menu, I18n.T("ui.feedback"), "message-square", () => { deck.Close(); app.Feedback.Open(); });
                if (app.Admin.Available) Entry(menu, I18n.T("ui.adminConsole"), "terminal", () => { deck.Close(); app.Admin.Open(); });
            }
            Entry(menu, I18n.T("ui.toStart"), "chevron-left", () =>
            {
                deck.Close();
                session.LeaveOrderly(GameSession.LeaveGoal.StartScreen);
            });

            // The label and tone come from the armed state at build time.
            bool sure = armed == "logout";
            Ui.In(K.Button(I18n.T(sure ? "ui.mobile.really" : "ui.logout"), () =>
            {
                // The tap re-reads armed rather than using sure. If the 3s window lapsed before a
                // rebuild, this tap arms again instead of logging out.
                if (armed == "logout") { armed = ""; deck.Close(); SelbevanApp.Instance.Logout(); }
                else
                {
                    armed = "logout";
                    // Tick disarms once unscaled time passes this point, 3s after the first tap.
                    armedUntil = Time.unscaledTime + 3f;
                    // Rebuilds at once so the button shows the confirm label in the danger tone,
                    // and hubSignature picks up the armed state.
                    BuildHub();
                }
            }, sure ? K.Tone.Danger : K.Tone.Secondary, icon: "log-out").Cls("p-pause__item"), menu);

            // The backend and the client version, at the bottom edge where a phone has no place else to put them.
            if (app != null) Ui.In(K.Text(
                session.Api.BaseUrl.Replace("https://", "").Replace("http://", "") + "  ·  " + SelbevanApp.VersionLabel +
                (app.Updates != null && app.Updates.InstalledBuild > 0 ? "  ·  " + app.Updates.InstalledBuild : ""), "p-hub__foot"), c);
        }

        static void Tile(VisualElement grid, string icon, string label, Action run)
        {
            var b = new Button(run);
            // Drops Unity's default button class so its built-in styling does not fight p-tile.
            b.RemoveFromClassList("unity-button");
            Ui.In(b.Cls("p-tile"), grid);
            Ui.In(K.Icon(icon, 26f, Theme.TextPrimary), b);
            Ui.In(K.Text(label, "p-tile__label", "nowrap"), b);
        }

        static void Entry(VisualElement into, string label, string icon, Action run)
            => Ui.In(K.Button(label, run, K.Tone.Secondary, icon: icon).Cls("p-pause__item"), into);
    }

    /// The shared layout for every end-of-run screen (death, escape, any future one): one stage, optional figures, then
    /// per-caller content, so a new screen is the same few lines as the ones before it.
    public class Podium : VisualElement
    {
        /// The diagram is one fixed-size coordinate space, scaled as a whole rather than laid out responsively: everything in
        /// it is pinned to a point - the emblem at the centre, a figure's bend near it, its label one step along.
        public const float StageWidth = 560f;
        public const float StageHeight = 400f;

        public readonly Label Title;
        public readonly Label Sub;

        /// The fixed-size drawing area holding the rings, the emblem, the showpiece and the figures.
        public readonly VisualElement Stage;
        public readonly VisualElement Footer;

        /// Phones lay the figures out as a row under the stage and scale the stage's geometry by the fraction that fits;
        /// labels stay in an unscaled layer so type keeps its size.
        public readonly bool Compact;
        readonly float scale;
        readonly VisualElement labelLayer, figureRow;
        readonly VisualElement showpiece;
        readonly Image glow;
        bool emblem;
        int figures;

        /// `scale` shrinks the stage for screens that must fit a short viewport.
        public Podium(float scale = 1f)
        {
            this.scale = scale;
            // The small tolerance keeps a computed scale of nearly 1 at full size. Scale 0.75
            // gives a 420×300 stage.
            Compact = scale < 0.999f;
            AddToClassList("d-podium");
            if (Compact) AddToClassList("d-podium--compact");
            style.alignItems = Align.Center; // the stage keeps its fixed size; the figure row spreads itself out

            // A soft spotlight behind the emblem, same for every screen: the sprite texture is built once and only the
            // tint differs
            glow = new Image { image = Shapes.Glow.texture, scaleMode = ScaleMode.StretchToFill,
                tintColor = new Color(0.42f, 0.6f, 1f, 0.34f), pickingMode = PickingMode.Ignore };
            // Added first, so the title, subtitle and stage are drawn over the glow.
            Ui.In(glow.Cls("d-podium__glow"), this);

            Title = Ui.In(K.Text("", "d-podium__name"), this);
            Sub = Ui.In(K.Text("", "d-podium__sub"), this);

            Stage = new VisualElement();
            Stage.style.width = StageWidth;
            Stage.style.height = StageHeight;
            // The stage never shrinks; its fixed coordinates rely on the full 560×400.
            Stage.style.flexShrink = 0;
            // DrawStage paints here, so any state it reads needs Stage.MarkDirtyRepaint to show.
            Stage.generateVisualContent += DrawStage;
            if (Compact)
            {
                // The stage keeps its fixed coordinates and is scaled inside a container sized to the scaled result;
                // labels go in a layer over it so text keeps its size.
                var clip = new VisualElement { pickingMode = PickingMode.Ignore };
                clip.style.width = StageWidth * scale;
                clip.style.height = StageHeight * scale;
                clip.style.flexShrink = 0;
                Add(clip);
                // Absolute, so the unscaled 560×400 box does not size the clip. A scale transform
                // does not change layout size.
                Stage.style.position = Position.Absolute;
                Stage.style.left = Stage.style.top = 0;
                // A top-left origin keeps the shrunken stage in the clip's corner instead of
                // centred in its old box.
                Stage.style.transformOrigin = new TransformOrigin(0, 0);
                Stage.style.scale = new Scale(new Vector3(scale, scale, 1f));
                clip.Add(Stage);
                labelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
                labelLayer.style.position = Position.Absolute;
                labelLayer.style.left = labelLayer.style.top = labelLayer.style.right = labelLayer.style.bottom = 0;
                clip.Add(labelLayer);
                // Added after the clip, so the figures line up below the stage.
                figureRow = Ui.In(K.Box("d-figrow"), this);
            }
            else
            {
                // The sky absorbs spare height (at least 70) and pushes the stage toward the
                // footer.
                var sky = new VisualElement { pickingMode = PickingMode.Ignore };
                sky.style.flexGrow = 1;
                sky.style.minHeight = 70;
                Add(sky);
                Add(Stage);
                // At full size, labels go straight onto the stage.
                labelLayer = Stage;
            }

            // The enlarged figure for the stage's centre. Empty until a caller supplies one.
            showpiece = new VisualElement { pickingMode = PickingMode.Ignore };
            // Added to the stage before any emblem icon or figure, so those draw over it.
            Ui.In(showpiece.Cls("d-podium__ship"), Stage);

            // The caller's buttons, pinned just above the bottom edge like the other decks' action rows.
            Footer = new VisualElement();
            Footer.style.alignSelf = Align.Stretch;
            Footer.style.flexShrink = 0;
            Footer.style.paddingBottom = Compact ? 10 : 26;
            Add(Footer);
        }

        /// Hides the generic title/subtitle pair under screens that carry their own heading - those still claim layout
        /// space, which on a short phone stage pushes their panels off-screen.
        public void HideTitle() { Ui.Show(Title, false); Ui.Show(Sub, false); }

        /// Pins a label so it sits one step past the point `at`, on its right or its left.
        /// Compact stages draw these in an unscaled layer so text keeps its size when geometry scales to fit.
        public void PlaceLabel(Label label, Vector2 at, bool rightOfPoint)
        {
            // At (280,168) with scale 0.75, a right-side label gets top 110 and left 218. A
            // left-side label gets right (560-280)×0.75+8 = 218.
            Ui.In(label, labelLayer);
            label.style.top = at.y * scale - 16f;
            if (rightOfPoint) label.style.left = at.x * scale + 8f;
            else
            {
                // Anchoring the right edge lets longer text grow leftwards, away from the point.
                label.style.right = (StageWidth - at.x) * scale + 8f;
                label.style.unityTextAlign = TextAnchor.UpperRight;
            }
        }

        /// Sets the title and subtitle, sizing the title by its length.
        public void SetTitle(string title, string sub = "")
        {
            // The title must not be null, since its length picks the font size.
            Title.text = title;
            Sub.text = sub ?? "";
            if (Compact)
            {
                // Compact titles use two sizes: 30 up to 18 characters, otherwise 24.
                Title.style.fontSize = title.Length <= 18 ? 30 : 24;
                return;
            }
            // Short titles read as a large headline; longer ones step down so they still fit the stage.
            const int stepAt1 = 10, stepAt2 = 16, stepAt3 = 24, sizeFrom2 = 72, sizeFrom3 = 56, sizeTight = 44, sizeSmall = 34;
            // For example, 9 characters give 72, 14 give 56, 20 give 44, and 30 give 34.
            int size = title.Length <= stepAt1 ? sizeFrom2 : title.Length <= stepAt2 ? sizeFrom3
                : title.Length <= stepAt3 ? sizeTight : sizeSmall;
            Title.style.fontSize = size;
            Title.style.letterSpacing = size >= sizeFrom3 ? -3 : -1; // titles read as a heading, not body text at size
            // The subtitle sits below the title's line, whatever size it was given.
            const float titleTop = 16f, lineRatio = 1.2f, gap = 6f;
            // At size 72 the subtitle sits at 16 + 86.4 + 6 = 108.4.
            Sub.style.top = titleTop + size * lineRatio + gap;
        }

        public void SetSprite(Sprite sprite, float size, float centreY = 0.44f)
        {
            // A null sprite clears the showpiece.
            showpiece.style.backgroundImage = sprite != null ? new StyleBackground(sprite) : new StyleBackground(StyleKeyword.None);
            showpiece.style.width = size;
            showpiece.style.height = size;
            // A 200-wide sprite gets left 180 and, at the default centreY, top 400×0.44-100 = 76.
            showpiece.style.left = (StageWidth - size) / 2;
            // Sprites with wing or gun points that stick out past the body keep the ART centred above the labels; otherwise
            // their bounding box's middle - not the body's - lands on the stage centre
            showpiece.style.top = StageHeight * centreY - size / 2;
        }

        /// One accent colour pair for the whole diagram: the glow and the inner ring take the main colour, the middle ring
        /// the detail colour.
        public void SetAccent(Color main, Color detail)
        {
            // Whichever of SetAccent or SetEmblem runs last sets the glow tint.
            glow.tintColor = new Color(main.r, main.g, main.b, 0.38f);
            ringInner = new Color(main.r, main.g, main.b, 0.85f);
            ringMiddle = new Color(detail.r, detail.g, detail.b, 0.6f);
            // The ring colours are read in DrawStage, so the stage must repaint.
            Stage.MarkDirtyRepaint();
        }

        /// The emblem at the stage's centre: a white icon over discs and outlines drawn by DrawStage in the given colour,
        /// which also tints the glow.
        public void SetEmblem(string icon, Color color)
        {
            emblem = true;
            emblemColor = color;
            // The emblem replaces any showpiece sprite.
            showpiece.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            const float size = 72f;
            var element = Ui.In(K.Icon(icon, size, Color.white), Stage);
            element.style.position = Position.Absolute;
            // The 72px icon is centred on (280,168), giving left 244 and top 132.
            element.style.left = EmblemCentre.x - size / 2f;
            element.style.top = EmblemCentre.y - size / 2f;
            glow.tintColor = new Color(color.r, color.g, color.b, 0.3f);
            Stage.MarkDirtyRepaint();
        }

        /// Up to four figures, alternating sides, each joined to the emblem by a leader line; the third and fourth sit
        /// lower on the stage. Compact stages list them in a row under the stage instead.
        public void AddFigure(string value, string unit, string caption)
        {
            // Figures past the fourth are ignored.
            if (figures >= 4) return;
            if (Compact)
            {
                figures++;
                var cell = Ui.In(K.Box("d-figc"), figureRow);
                var row = Ui.In(K.Box("row-end"), cell);
                Ui.In(K.Text(value, "t-24", "t-light"), row);
                if (!string.IsNullOrEmpty(unit)) Ui.In(K.Text(unit, "c-2", "t-13", "d-figc__unit"), row);
                Ui.In(K.Text(caption, "c-muted", "t-12"), cell);
                return;
            }
            // Figures 0 and 2 take the left half (text right-aligned, ending at x 140). Figures 1
            // and 3 take the right half (starting at x 420).
            bool leftSide = figures % 2 == 1;
            bool lowerRow = figures >= 2;
            figures++;
            // UI y points down, so -34° puts the upper anchors above the emblem's centre and 28°
            // puts the lower ones below it.
            float bendAngle = (lowerRow ? 28f : -34f) * Mathf.Deg2Rad;
            // Figure 0 anchors at about (215,124) on the emblem's rim: (280-78·cos34°,
            // 168-78·sin34°).
            var anchor = EmblemCentre + new Vector2((leftSide ? 1f : -1f) * Mathf.Cos(bendAngle), Mathf.Sin(bendAngle)) * EmblemRadius;
            // Upper elbows sit at y 78, reusing EmblemRadius as a coordinate. Lower elbows sit at
            // y 262.
            float elbowY = lowerRow ? 262f : (EmblemRadius);
            float labelX = leftSide ? 410f : 150f;
            var bend = new Vector2(labelX, elbowY);
            AddLeader(anchor, bend, true);

            var fig = new VisualElement { pickingMode = PickingMode.Ignore };
            Ui.In(fig.Cls("d-fig"), Stage);
            // 46 above the elbow, so the value and caption sit over the leader's flat run: top 32
            // or 216.
            fig.style.top = elbowY - 46f;
            if (leftSide) fig.style.left = bend.x + 10f;
            else
            {
                fig.style.right = StageWidth - bend.x + 10f;
                fig.style.alignItems = Align.FlexEnd;
            }

            // The caption follows where the value's own width ends.
            var text = Ui.In(K.Box("row-end"), fig);
            Ui.In(K.Text(value, "d-fig__value"), text);
            if (!string.IsNullOrEmpty(unit)) Ui.In(K.Text(unit, "d-fig__unit"), text);
            Ui.In(K.Text(caption, "d-fig__label"), fig);
        }

        // --- Drawing ----------------------------------------------------------------------
        // The stage's coordinate space is fixed-size (see StageWidth/StageHeight) and not resized with the viewport:
        // everything in it is pinned to a point in that space, so only the stage's `scale` adapts it to the screen.
        public static readonly Vector2 EmblemCentre = new Vector2(280f, 168f);
        public const float EmblemRadius = 78f;

        readonly List<(Vector2 from, Vector2 to, bool highlighted)> leaders = new();
        Color ringInner = new Color(1f, 1f, 1f, 0.3f), ringMiddle = new Color(1f, 1f, 1f, 0.18f), ringOuter = new Color(1f, 1f, 1f, 0.1f);
        Color emblemColor = Color.white;

        /// The leader lines from the emblem to each figure's label. Cleared and re-added per screen, like AddFigure.
        public void ClearLeaders()
        {
            // Only the lines are removed. Figure labels and the figure count stay.
            leaders.Clear();
            Stage.MarkDirtyRepaint();
        }

        public void AddLeader(Vector2 from, Vector2 to, bool highlighted)
        {
            leaders.Add((from, to, highlighted));
            Stage.MarkDirtyRepaint();
        }

        /// <summary>
        /// Draw order is rings, then emblem discs and outlines, then the tether, then the leaders,
        /// so each layer covers the one before.
        /// </summary>
        void DrawStage(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;

            // Three concentric ellipses below the emblem, drawn first so the emblem and every figure's lines cover them.
            Vector2 ringCentre = new Vector2(EmblemCentre.x, 320f);
            Ellipse(p, ringCentre, 236f, 50f, ringOuter, 1f);
            Ellipse(p, ringCentre, 160f, 34f, ringMiddle, 1f);
            Ellipse(p, ringCentre, 96f, 20f, ringInner, 1f);

            if (emblem)
            {
                // The emblem's discs and outlines, under its icon (see SetEmblem) and behind every line drawn later in
                // this same callback.
                Color e = emblemColor;
                p.fillColor = new Color(e.r, e.g, e.b, 0.07f);
                p.BeginPath();
                p.Arc(EmblemCentre, 104f, 0f, 360f);
                p.Fill();
                p.fillColor = new Color(e.r, e.g, e.b, 0.16f);
                p.BeginPath();
                p.Arc(EmblemCentre, EmblemRadius, 0f, 360f);
                p.Fill();
                p.strokeColor = new Color(1f, 1f, 1f, 0.5f);
                p.lineWidth = 1.2f;
                p.BeginPath();
                p.Arc(EmblemCentre, EmblemRadius, 0f, 360f);
                p.Stroke();
                p.strokeColor = new Color(1f, 1f, 1f, 0.16f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.Arc(EmblemCentre, 104f, 0f, 360f);
                p.Stroke();

                // The centre's tether below the emblem, from just under its rim straight down to the rings' centre.
                p.strokeColor = new Color(1f, 1f, 1f, 0.14f);
                p.BeginPath();
                // The tether runs from y 168+78+26 = 272 down to the rings' centre at 320.
                p.MoveTo(new Vector2(EmblemCentre.x, EmblemCentre.y + EmblemRadius + 26f));
                p.LineTo(ringCentre);
                p.Stroke();
            }

            foreach (var (from, to, highlighted) in leaders)
            {
                p.strokeColor = highlighted ? Color.white : new Color(1f, 1f, 1f, 0.4f);
                p.lineWidth = highlighted ? 1.4f : 1f;
                p.BeginPath();
                p.MoveTo(from);
                // The leader turns 46 short of the bend, toward the emblem. For figure 0 it goes
                // from (215,124) to (196,78), then flat to (150,78).
                float inward = to.x > from.x ? -46f : 46f;
                p.LineTo(new Vector2(to.x + inward, to.y));
                p.LineTo(to);
                p.Stroke();

                if (highlighted)
                {
                    p.fillColor = new Color(1f, 1f, 1f, 0.16f);
                    p.BeginPath();
                    p.Arc(from, 13f, 0f, 360f);
                    p.Fill();
                }
                // The anchor dot is filled, then outlined at radius 6. A highlighted dot gets a
                // radius-13 halo under it.
                p.fillColor = highlighted ? Color.white : new Color(0.02f, 0.03f, 0.05f, 0.8f);
                p.BeginPath();
                p.Arc(from, highlighted ? 6.5f : 6f, 0f, 360f);
                p.Fill();
                p.strokeColor = highlighted ? Color.white : new Color(1f, 1f, 1f, 0.6f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(from, 6f, 0f, 360f);
                p.Stroke();
            }
        }

        static void Ellipse(Painter2D p, Vector2 centre, float rx, float ry, Color color, float width)
        {
            p.strokeColor = color;
            p.lineWidth = width;
            p.BeginPath();
            const int segments = 72;
            // Runs to i = 72 inclusive, so the last point equals the first and the outline closes.
            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                var point = centre + new Vector2(Mathf.Cos(angle) * rx, Mathf.Sin(angle) * ry);
                if (i == 0) p.MoveTo(point); else p.LineTo(point);
            }
            p.Stroke();
        }
    }

    /// One stats row set as a split comparison: the value with its delta (or "-" when there is nothing to compare
    /// against), over a bar whose fill is this value against the best possible value and whose tick, when given, marks
    /// what the player currently has.
    public class CompareRow : VisualElement
    {
        public CompareRow(string label, string value, double delta, float fraction, float currentFraction, string deltaText = null)
        {
            AddToClassList("d-cmp");
            var head = Ui.In(K.Row(), this);
            Ui.In(K.Text(label, "c-2", "grow", "t-14"), head);
            Ui.In(K.Text(value, "d-cmp__value"), head);
            // An explicit text (such as a tier name) overrides the derived signed number.
            string shown = deltaText ?? (delta > 0 ? "+" + delta.ToString("0.##") : delta < 0 ? "−" + Math.Abs(delta).ToString("0.##") : "–");
            var deltaLabel = Ui.In(K.Text(shown, "d-cmp__delta"), head);
            deltaLabel.style.color = delta > 0 ? Theme.Success : delta < 0 ? Theme.Danger : Theme.TextMuted;
            var track = Ui.In(K.Box("d-cmp__track"), this);
            var fill = K.Box("d-cmp__fill");
            // The fraction is clamped, so 1.3 fills the full track and -0.2 shows none.
            fill.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
            Ui.In(fill, track);
            // A negative currentFraction means no tick is drawn.
            if (currentFraction >= 0f)
            {
                var mark = K.Box("d-cmp__mark");
                mark.style.left = Length.Percent(Mathf.Clamp01(currentFraction) * 100f);
                Ui.In(mark, track);
            }
        }
    }
}
