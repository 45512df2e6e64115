using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// Login and account creation for the website and the downloaded game — the same build either
    /// way, with the backend serving as its origin on the web.
    public class AuthScreen
    {
        public readonly VisualElement Root;

        private readonly SelbevanApp app;
        private readonly Action<AccountInfo> onAuthenticated;
        /// <summary>
        /// This is read through app on every use, never cached, so it always follows app.Api.
        /// </summary>
        private ApiClient api { get { return app.Api; } }

        private enum Mode { Login, Register, Forgot }

        private KInput username;
        private KInput password;
        private KInput email;
        private KInput invite;
        private KInput server;
        private Label serverStatus;
        private Label hint;
        private VisualElement notice;
        private Button submit;
        private Button toggle;
        private Button forgot;
        private Mode mode = Mode.Login;
        private bool busy;
        private bool serverOpen;

        /// <summary>
        /// This is in Time.unscaledTime seconds. Submit is blocked until then.
        /// </summary>
        private float lockedUntil;
        private RememberedLogin remembered;
        private bool useForm;
        private bool formBuilt;
        private RingMeter profileRing;
        private Label profileHint;
        private Label profileAction;
        private const float AutoResumeSeconds = 5f;
        private VisualElement desktopHint;
        /// <summary>
        /// These statics outlive Rebuild and any new AuthScreen, for the rest of the run.
        /// </summary>
        private static bool demoLinkUsed;   // the ?demo=1 link is one-shot
        private static bool demoCodeOpen;   // "I HAVE A CODE" revealed the demo field
        private Button demoLink;
        private Button demoCodeLink;
        private KInput demoCode;
        private static string demoCodeValue = "";

        /// What the server last answered with, for the tests.
        public string ServerStatus
        {
            get { return serverStatus == null ? "" : serverStatus.text; }
        }

        public string ErrorText { get { return errorText; } }
        private string errorText = "";

        private string infoText = "";

        private string errorCode = "";

        private bool autoResumeArmed = true;
        private float autoResumeAt = -1f;

        public AuthScreen(SelbevanApp app, Action<AccountInfo> onAuthenticated)
        {
            this.app = app;
            this.onAuthenticated = onAuthenticated;
            Root = K.Box("veil", "a-wrap");
            if (SelbevanApp.Touch)
            {
                Ui.Cls(Root, "touch", Phone ? "phone" : "tablet");
            }
            TouchText.Guard(Root);
            Build();
        }

        /// Re-read the language: the screen is a hand-built tree, not a bound view.
        public void Rebuild()
        {
            Root.Clear();
            Build();
        }

        private static bool Phone { get { return SelbevanApp.Device == DeviceClass.Phone; } }

        public void ShowStart()
        {
            useForm = false;
            busy = false;
            Rebuild();
            // a shared `?demo=1` link plays the trial at once — no button, no account
            if (!demoLinkUsed && SelbevanApp.IsWeb && Application.absoluteURL.Contains("demo=1"))
            {
                demoLinkUsed = true;
                demoCodeValue = CodeFromUrl();
                // The form's field was built from the old value, so it is updated by hand. The
                // profile has no such field.
                if (formBuilt) demoCode.Value = demoCodeValue;
                StartDemo();
            }
        }

        private void Build()
        {
            // Taking the notice consumes it. A logout message forces the form, so it is shown
            // once, above the login fields.
            string logout = GameSession.Instance != null ? GameSession.Instance.TakeLogoutNotice() : "";
            if (logout.Length > 0)
            {
                errorText = logout;
                errorCode = "";
                useForm = true;
            }
            if (SelbevanApp.IsWeb || SelbevanApp.HasArg("-webhint"))
            {
                BuildDesktopHint();
            }
            remembered = RememberedLogin.Load();
            // While this is false, Refresh does nothing. The profile has none of the form's
            // fields, so they would be null.
            formBuilt = false;
            // A stored non-empty session shows the profile instead of the form, unless something
            // earlier in this build (a logout notice, "other account", an error) set useForm.
            if (remembered != null && remembered.session.Length > 0 && !useForm)
            {
                BuildProfile();
                return;
            }
            formBuilt = true;
            autoResumeArmed = false; // coming back from NEW PLAYER must not start a resume countdown
            BuildForm();
            if (remembered != null && username.Value.Length == 0)
            {
                username.Value = remembered.username;
                if (!SelbevanApp.Touch)
                {
                    // With the name already filled in, focus goes to the password. The short delay
                    // lets the new field attach first; touch devices skip this so no keyboard pops
                    // up.
                    password.Field.schedule.Execute(() => password.Field.Focus()).StartingIn(80);
                }
            }
        }

        /// Browser users learn that the polished experience is downloaded — but can play
        /// right here. One thin bar, dismissible forever.
        private void BuildDesktopHint()
        {
            // The dismissal is stored in PlayerPrefs, so it holds across runs. Touch layouts never
            // get the bar.
            if (PlayerPrefs.GetInt("web.desktopHint.dismissed", 0) == 1 || SelbevanApp.Touch) return;
            VisualElement bar = K.Box("a-hint", "glass", "a-enter").In(Root);
            desktopHint = bar;
            K.Icon("rocket", 20f, Theme.TextPrimary).In(bar);
            VisualElement text = K.Col("grow", "ml-12").In(bar);
            text.style.flexShrink = 1;
            K.Text(I18n.T("ui.desktopHint.title"), "t-14", "t-medium").In(text);
            K.Text(I18n.T("ui.desktopHint.text"), "c-2", "t-12", "wrap").In(text);
            K.Button(I18n.T("ui.desktopHint.download"), () =>
            {
                Application.OpenURL(SelbevanApp.WebOrigin() + SelbevanApp.DesktopDownloadPath);
            }, K.Tone.Primary, K.Size.S).Cls("ml-12").In(bar);
            K.IconButton("x", () =>
            {
                PlayerPrefs.SetInt("web.desktopHint.dismissed", 1);
                PlayerPrefs.Save();
                // The entry class is put back to play the bar out, and it is removed from the tree
                // after the 300 ms it takes.
                bar.AddToClassList("a-enter");
                bar.schedule.Execute(() => bar.RemoveFromHierarchy()).StartingIn(300);
            }).Cls("ml-8").In(bar);
            // The bar is built with the entry class and loses it after 400 ms, which plays its
            // entrance.
            bar.schedule.Execute(() => bar.RemoveFromClassList("a-enter")).StartingIn(400);
        }

        /// Back to the server: show who you are and wait a moment before going in.
        private void BuildProfile()
        {
            VisualElement col = K.Col().In(Root);
            col.style.alignItems = Align.Center;

            // Phone (and any too-small layout): content pinned to the top, as far as the
            // virtual keyboard (the footer underneath) rides.
            VisualElement brand = col;
            VisualElement links = col;
            if (Phone)
            {
                col.AddToClassList("a-start");
                brand = links = K.Col("a-start__brand").In(col);
            }

            Mark().In(brand);
            K.Text(I18n.T("auth.title"), "a-brand").In(brand);

            Button profile = new Button(() => Resume());
            profile.RemoveFromClassList(Button.ussClassName); profile.Cls("a-profile", "glass", "a-enter").In(col);

            // Ship ring around the avatar
            VisualElement avatar = K.Box("a-avatar").In(profile);
            Color ringColor;
            // A color string that does not parse gives a white ring.
            if (!ColorUtility.TryParseHtmlString(remembered.factionColor, out ringColor)) ringColor = Color.white;
            profileRing = new RingMeter(132f) { Color = ringColor, Thickness = 3f };
            profileRing.style.position = Position.Absolute;
            profileRing.Set(1f);
            profileRing.In(avatar);

            // Faint decorative orbit next to the ring
            RingMeter orbit = new RingMeter(150f) { Color = new Color(1f, 1f, 1f, 0.5f), Track = new Color(1f, 1f, 1f, 0f), Thickness = 1.5f };
            orbit.Cls("a-orbit").In(avatar);
            orbit.Set(0.18f);
            float angle = 0f;
            orbit.schedule.Execute(() =>
            {
                // The orbit advances every 16 ms tick: 1.2° idle (about 75° a second), 9° while
                // busy. Wrapping at 360 keeps the angle bounded.
                angle = (angle + (busy ? 9f : 1.2f)) % 360f;
                orbit.style.rotate = new Rotate(angle);
            }).Every(16);

            // Ship picture (photo), or its initial until it loads
            VisualElement ship = K.Box("a-avatar__ship").In(avatar);
            Sprite portrait = remembered.shipSprite.Length > 0 ? Shapes.World(remembered.shipSprite) : null;
            if (portrait != null) ship.style.backgroundImage = new StyleBackground(portrait);
            else K.Text(remembered.displayName.Substring(0, 1).ToUpperInvariant(), "t-56", "t-light").In(ship);

            K.Text(remembered.displayName, "t-30", "t-light", "mt-18").In(profile);
            profileHint = K.Text(remembered.level > 0 ? I18n.T("ui.levelShort", ("level", remembered.level)) : "", "c-2", "mt-4").In(profile);
            profileAction = K.Text(I18n.T("ui.resume"), "a-profile__action", "mt-18").In(profile);

            profile.schedule.Execute(() => profile.RemoveFromClassList("a-enter")).StartingIn(40);

            // Only the first profile build of this screen's life can count down. After any form
            // has been built, coming back to the profile waits for a click or Enter.
            autoResumeAt = autoResumeArmed ? -2f : -1f; // armed only until the form has been shown
            autoResumeArmed = false;

            notice = K.Box("mt-12").In(links);
            notice.style.maxWidth = 380f;

            Link(I18n.T("ui.otherAccount"), () => { useForm = true; errorText = infoText = ""; Rebuild(); }).Cls("mt-12").In(links);

            // Server metadata sits under the controls as its own aligned group,
            // instead of competing horizontally with the primary actions.
            VisualElement serverMeta = K.Box("row", "mt-8").In(links);
            serverStatus = K.Text("", "c-muted", "t-12").In(serverMeta);
            // On desktop the remembered server becomes the current one before probing. On the web
            // the page's origin stays the server.
            if (!SelbevanApp.IsWeb && remembered.server != api.BaseUrl)
                app.SetServer(remembered.server);
            ProbeServer();

            if (errorText.Length > 0)
                K.Notice(K.NoticeTone.Danger, errorText).In(notice);
        }

        /// Auto-resume countdown and the Escape abort. Driven from a window update so it
        /// runs regardless of focus or layout; a no-op once the form is up or while busy.
        public void Update()
        {
            // Everything here needs the profile to be on screen and idle. Once the form is built,
            // or a request is running, the keyboard is left to the form.
            if (formBuilt || remembered == null || busy || profileAction == null || app.SplashShowing) return;
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Enter resumes whether or not a countdown is running. Escape only matters while one
            // is, which is why it is checked after the -1 early return.
            if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                autoResumeAt = -1f;
                _ = Resume();
                return;
            }
            // A deadline of -2 means "armed but not yet timed". The first Update after the profile
            // is up turns it into a real deadline, so the five seconds start when the screen can
            // run, not when the tree was built. A value of -1 means no countdown.
            if (autoResumeAt == -2f) autoResumeAt = Time.unscaledTime + AutoResumeSeconds;
            if (autoResumeAt < 0f) return;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                autoResumeAt = -1f;
                profileRing.Set(1f);
                profileAction.text = I18n.T("ui.resume");   // back to the idle state
                profileHint.text = remembered.level > 0 ? I18n.T("ui.levelShort", ("level", remembered.level)) : "";
                return;
            }
            float left = autoResumeAt - Time.unscaledTime;
            // The ring fills from 0 to 1 over the countdown. With 5 s total and 2.5 s left, it
            // shows 0.5. Clamp01 keeps it in range after the deadline passes.
            profileRing.Set(1f - Mathf.Clamp01(left / AutoResumeSeconds));
            // Ceil with a floor of 1 means the label reads 5…1 and never 0. For example, 0.2 s
            // left shows "1".
            profileAction.text = I18n.T("ui.resumeIn", ("seconds", Mathf.Max(1, Mathf.CeilToInt(left))));
            profileHint.text = I18n.T("ui.resumeHint");
            if (left <= 0f)
            {
                autoResumeAt = -1f;
                _ = Resume();
            }
        }

        public bool ShowsProfile { get { return !formBuilt; } }

        public Task ResumeRemembered()
        {
            return Resume();
        }

        private async Task Resume()
        {
            if (busy) return;
            busy = true;
            profileAction.text = I18n.T("ui.connecting");
            try
            {
                // On desktop the stored token must be put on the client before the check.
                if (!SelbevanApp.IsWeb) api.SessionToken = remembered.session; // desktop sends the stored token
                // On the web the token rides in the browser's HttpOnly cookie; verify
                // it without sending the raw token back up to the page.
                AccountInfo me = await api.Me();
                // Every UI touch after an await first returns to the main thread.
                await Awaiters.MainThread;
                if (me != null)
                {
                    onAuthenticated(me);
                }
                else
                {
                    // A rejected session is dropped from storage, so the next start shows the form
                    // instead of this profile again.
                    RememberedLogin.ForgetSession();
                    errorText = I18n.T("ui.sessionExpired");
                    useForm = true;
                    // This is cleared before the rebuild, so the new tree's orbit and Update see
                    // an idle screen.
                    busy = false;
                    Rebuild();
                }
            }
            catch (ApiException)
            {
                await Awaiters.MainThread;
                errorText = I18n.T("hud.connectionLost") + " (" + api.BaseUrl + ")";
                busy = false;
                Rebuild();
            }
            finally
            {
                await Awaiters.MainThread;
                busy = false;
            }
        }

        private void BuildForm()
        {
            VisualElement card = K.Box("a-card", "glass").In(Root);
            // Phone: brand and action stay pinned while the fields scroll.
            VisualElement brand = card;
            VisualElement body = card;
            if (Phone)
            {
                card.AddToClassList("a-card--wide");
                brand = K.Col("a-card__brand").In(card);
                body = K.Scroll("a-card__form").In(card).contentContainer;
            }
            Mark().In(brand);
            K.Text(I18n.T("auth.title"), "a-brand").In(brand);

            hint = K.Text("", "c-2", "wrap", "center-text", "mb-12").In(body);
            notice = K.Box().In(body);

            username = K.Input(I18n.T("auth.username"), false, 24)
                .OnSubmit(() => Submit()).In(body);
            password = K.Input(I18n.T("auth.password"), true, 256)
                .OnSubmit(() => Submit()).In(body);
            email = K.Input(I18n.T("auth.email"), false, 254)
                .OnSubmit(() => Submit()).In(body);
            invite = K.Input(I18n.T("auth.inviteCode"), false, 64, I18n.T("auth.inviteCodeHint"))
                .OnSubmit(() => Submit()).In(body);

            submit = K.Button(" ", () => Submit(), K.Tone.Primary, K.Size.L).Cls("mt-12").In(body);
            // Mode links on Phone get a wrapping row: together they are wider than a
            // portrait screen, and the last one would fall straight off its right edge.
            VisualElement links = Phone ? K.Box("row", "a-links").In(body) : body;
            toggle = Link("", () => SetMode(mode == Mode.Login ? Mode.Register : Mode.Login)).In(links);
            forgot = Link(I18n.T("auth.forgotPassword"), () => SetMode(Mode.Forgot)).In(links);
            demoLink = Link(I18n.T("ui.demo.play"), () => StartDemo()).In(Phone ? body : links);
            Ui.Show(demoLink, !SelbevanApp.DemoOff);
            // No account needed: straight into a demo session, no name, no position,
            // nothing kept — for seeing the game before paying for it.
            // A code only for those the event (Discord, a link) sent away from the public door.
            demoCodeLink = Link(I18n.T(demoCodeOpen ? "ui.demo.startWithCode" : "ui.demo.haveCode"),
                () => { if (demoCodeOpen) StartDemo(); else OpenDemoCode("", false); }).In(Phone ? body : links);
            demoCode = K.Input(I18n.T("ui.demo.code"), false, 32).Small().OnSubmit(() => StartDemo()).In(body);
            demoCode.Value = demoCodeValue;
            Ui.Show(demoCode, demoCodeOpen);

            // Server + language + legal. Desktop keeps the old horizontal control
            // bar. Phone stacks Server on its own row above a wrapping footer row —
            // "WOLLT…A-SPRACHE" happened when all five shared untoggled flex-1 space.
            VisualElement controls = K.Box(Phone ? "col" : "row", "mt-12");
            VisualElement footer = Phone ? K.Box("row", "a-footlinks") : controls;
            if (Phone) controls.In(brand);
            server = K.Input(I18n.T("ui.server"), false, 200).Small().In(brand);
            server.Value = api.BaseUrl;
            Ui.Show(server, serverOpen);
            if (!Phone) controls.In(brand);
            Button serverLink = new Button(() =>
            {
                // The web build has no server field to open; the click does nothing.
                if (SelbevanApp.IsWeb) return; // the page is its own server
                serverOpen = !serverOpen;
                Ui.Show(server, serverOpen);
            });
            serverLink.RemoveFromClassList(Button.ussClassName);
            serverLink.Cls("a-link", "grow").In(controls);
            serverLink.style.unityTextAlign = TextAnchor.MiddleLeft;
            serverLink.style.marginTop = 0f;
            serverStatus = K.Text("", "c-muted", "t-12").In(serverLink);
            if (Phone) footer.In(controls);
            Link(I18n.Locale == "de" ? "English" : "Deutsch", () =>
            {
                I18n.SetLocale(I18n.Locale == "de" ? "en" : "de");
                // Rebuild creates new fields, so what was typed is carried over by hand.
                string u = username.Value, p = password.Value;
                Rebuild();
                username.Value = u; password.Value = p;
            }).In(footer).style.marginTop = 0f;
            Link(I18n.T("ui.legal.privacy"), () => Application.OpenURL(SelbevanApp.LegalUrl("datenschutz"))).In(footer).style.marginTop = 0f;
            Link(I18n.T("ui.legal.imprint"), () => Application.OpenURL(SelbevanApp.LegalUrl("impressum"))).In(footer).style.marginTop = 0f;

            ProbeServer();

            Refresh();
            if (!SelbevanApp.Touch) username.Field.schedule.Execute(() => username.Field.Focus()).StartingIn(50);
        }

        private static VisualElement Mark()
        {
            VisualElement mark = K.Box("a-mark");
            Texture2D icon = Resources.Load<Texture2D>("Brand/icon");
            if (icon != null) mark.style.backgroundImage = icon;
            return mark;
        }

        private static Button Link(string text, Action onClick)
        {
            Button button = new Button(onClick);
            button.RemoveFromClassList(Button.ussClassName);
            button.text = text;
            return button.Cls("a-link");
        }

        private void SetMode(Mode next)
        {
            mode = next;
            errorText = infoText = errorCode = "";
            Refresh();
        }

        private async Task ProbeServer()
        {
            // The client is captured before the await so the answer is matched to the server that
            // was asked, even if the address changes while the request is in flight.
            ApiClient probeApi = api;
            Label status = serverStatus;
            try
            {
                VersionInfo version = await probeApi.Version();
                await Awaiters.MainThread;
                SelbevanApp.ServerVersion = version.version ?? "";
                SelbevanApp.PaymentMode = version.payment_mode ?? "";
                if (SelbevanApp.HasArg("-shopmock")) SelbevanApp.PaymentMode = "sandbox";
                SelbevanApp.DemoOff = version.demo_off;
                if (demoLink != null) Ui.Show(demoLink, !SelbevanApp.DemoOff);
                if (demoCodeLink != null) Ui.Show(demoCodeLink, mode == Mode.Login);
                // The probe captured the label before awaiting. If the screen was rebuilt in the
                // meantime, that label is detached and a newer probe owns the current one, so a
                // stale answer writes nothing.
                if (ReferenceEquals(status, serverStatus))
                    status.text = string.IsNullOrEmpty(version.version)
                        ? "✓ " + version.environment + " · " + version.commit_hash
                        : "✓ " + (string.IsNullOrEmpty(version.channel) ? "" : char.ToUpper(version.channel[0]) + version.channel.Substring(1) + " · ") + version.version;
            }
            catch (ApiException)
            {
                await Awaiters.MainThread;
                if (ReferenceEquals(status, serverStatus))
                    status.text = I18n.T("hud.connectionLost");
            }
        }

        private void Refresh()
        {
            if (!formBuilt) return;
            if (desktopHint != null && desktopHint.parent != null)
                Ui.Show(desktopHint, mode == Mode.Login);
            Ui.Show(username, mode != Mode.Forgot);
            Ui.Show(password, mode != Mode.Forgot);
            Ui.Show(email, mode != Mode.Login);
            Ui.Show(invite, mode == Mode.Register);
            Ui.Show(demoCode, demoCodeOpen && mode == Mode.Login);
            Ui.Show(demoCodeLink, mode == Mode.Login);
            Ui.Show(forgot, mode == Mode.Login);
            K.SetButtonText(submit, I18n.T(mode == Mode.Register ? "auth.register" : mode == Mode.Forgot ? "auth.forgotSubmit" : "auth.login"));
            toggle.text = I18n.T(mode == Mode.Login ? "auth.needAccount" : mode == Mode.Register ? "auth.haveAccount" : "auth.backToLogin");
            hint.text = mode == Mode.Register
                ? I18n.T("auth.usernameHint") + " · " + I18n.T("auth.passwordHint") + "\n" + I18n.T("auth.emailRecoveryHint")
                : mode == Mode.Forgot ? I18n.T("auth.forgotEmailHint") + " " + I18n.T("ui.net.resetInBrowser") : "";
            // Login mode has no hint text, so the label is hidden rather than left as an empty
            // gap.
            Ui.Show(hint, hint.text.Length > 0);

            float wait = lockedUntil - Time.unscaledTime;
            submit.SetEnabled(!busy && wait <= 0f);
            if (wait > 0f)
            {
                // The submit button is re-enabled by a second Refresh just after the lock runs
                // out. For example, 2.3 s left schedules one at 2350 ms.
                Root.schedule.Execute(() => Refresh()).StartingIn((long)(wait * 1000f) + 50);
            }

            bool fieldLevel = MarkFields();
            notice.Clear();
            if (errorText.Length > 0 && !fieldLevel)
            {
                K.Notice(K.NoticeTone.Danger, errorText).Cls("mb-12").In(notice);
            }
            else if (infoText.Length > 0)
            {
                K.Notice(K.NoticeTone.Success, infoText).Cls("mb-12").In(notice);
            }
        }

        /// Show a plain message outside the submit flow.
        public void SetError(string text)
        {
            errorText = text ?? "";
            errorCode = "";
            Refresh();
        }

        /// Put a server-side error on the field it concerns: name, password, code, or mail.
        private bool MarkFields()
        {
            KInput culprit = errorCode == "INVALID_USERNAME" ? username
                : errorCode == "INVALID_PASSWORD" ? password
                : errorCode == "INVALID_INVITE_CODE" ? invite
                : (errorCode == "INVALID_EMAIL" || errorCode == "EMAIL_TAKEN") ? email : null;
            foreach (KInput field in new[] { username, password, invite, email })
                field.SetError(ReferenceEquals(field, culprit) ? errorText : null);
            // This only counts as field-level when the field is visible. For example, EMAIL_TAKEN
            // while in Login mode (email hidden) returns false, and Refresh shows the text in the
            // notice instead.
            return culprit != null && culprit.style.display != DisplayStyle.None;
        }

        /// `?code=` from the link a web user copied.
        private static string CodeFromUrl()
        {
            string url = Application.absoluteURL ?? "";
            int i = url.IndexOf("code=", StringComparison.Ordinal);
            if (i < 0) return "";
            // 5 is the length of "code=". For example, "…?demo=1&code=ab%20c#top" gives "ab c":
            // the value is cut at '&' or '#', unescaped and trimmed.
            string rest = url.Substring(i + 5);
            int end = rest.IndexOfAny(new[] { '&', '#' });
            return Uri.UnescapeDataString(end < 0 ? rest : rest.Substring(0, end)).Trim();
        }

        /// A Discord/shared `?demo=1` link asked for the trial — straight into it.
        public void PlayDemo()
        {
            StartDemo();
        }

        /// A Discord/shared `?register=1` link asked for the signup screen:
        /// the code arrives in the URL, so no hunting for the NEW PLAYER toggle.
        public void ShowRegister()
        {
            useForm = true;
            busy = false;
            errorText = infoText = "";
            Rebuild();
            // SetMode runs after the rebuild because it needs the new form, and it clears any
            // message left from before.
            SetMode(Mode.Register);
        }

        private async Task StartDemo()
        {
            if (busy) return;
            busy = true;
            errorText = infoText = "";
            try
            {
                // The code lives in this client even when the authenticated account snapshot drops it.
                if (formBuilt && demoCode != null) demoCodeValue = demoCode.Value.Trim();
                AccountInfo me = await api.Me();
                // An existing demo session is reused as it is. A new one is only started when
                // there is no session or it is a real account.
                if (me == null || !me.is_demo)
                {
                    await api.StartDemo(demoCodeValue);
                    me = await api.Me();
                }
                await Awaiters.MainThread;
                if (me == null) { errorText = I18n.ApiError("DEMO_START_FAILED"); return; }
                onAuthenticated(me);
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                // A shared link sometimes arrives with the old code: show the field pre-filled
                // with the right notice instead of a dead end.
                if (e.Code == "INVALID_INVITE_CODE")
                {
                    OpenDemoCode(I18n.ApiError(e.Code), true);
                    return;
                }
                if (e.Code == "DEMO_DISABLED" && demoCodeValue.Length == 0)
                {
                    OpenDemoCode(I18n.ApiError(e.Code) + " " + I18n.T("ui.demo.codeNeeded"), true);
                    return;
                }
                useForm = true;
                Fail(e);
                Rebuild();
            }
            finally
            {
                // The finally block runs after every early return above. busy is always cleared,
                // but only a built form gets refreshed.
                await Awaiters.MainThread;
                busy = false;
                if (formBuilt) Refresh();
            }
        }

        /// Reveal the hidden code field — from a shared link or a mistyped code.
        private void OpenDemoCode(string message, bool isError)
        {
            useForm = true;
            demoCodeOpen = true;
            errorText = isError ? message : "";
            infoText = isError ? "" : message;
            Rebuild();
        }

        private void Fail(ApiException e)
        {
            errorCode = e.Code;
            // A network failure names the server that was tried, instead of a translated error
            // code.
            if (e.Code == "NETWORK_ERROR")
            {
                errorText = I18n.T("hud.connectionLost") + " (" + api.BaseUrl + ")";
                return;
            }
            errorText = I18n.ApiError(e.Code);
            if (e.Status == 429 || e.Status == 503)
            {
                // 429 and 503 lock submitting for the server's Retry-After, or 5 s when none was
                // given. Submit rejects presses until lockedUntil, and the wait is appended to the
                // message.
                int wait = e.RetryAfterSeconds > 0 ? e.RetryAfterSeconds : 5;
                lockedUntil = Time.unscaledTime + wait;
                errorText += " " + I18n.T("ui.net.retryIn", ("seconds", wait));
            }
        }

        /// After registering the player is still at the login screen — the HUD's
        /// notice line is where they will look, so put it there too.
        private static void AnnounceInGame(string text)
        {
            GameSession session = GameSession.Instance;
            // With no session running there is nowhere to announce, and nothing is queued.
            if (session == null) return;
            Action once = null;
            // The handler removes itself before acting, so the notice appears on the first welcome
            // only. It is declared as null first so the lambda can refer to itself.
            once = () => { session.WelcomeReceived -= once; session.Notify(text, false); session.AddSystemLine(text); };
            session.WelcomeReceived += once;
        }

        /// Pre-fill and submit — kept for the desktop build's login test hook.
        public Task LoginWith(string user, string pass)
        {
            // Submit reads form fields, so the form is built first. The mode set here is applied
            // to the view by Submit's Refresh.
            if (!useForm) { useForm = true; Rebuild(); }
            username.Value = user;
            password.Value = pass;
            mode = Mode.Login;
            return Submit();
        }

        private async Task Submit()
        {
            // The same lock that disables the button also stops Enter in a field from submitting.
            if (busy || Time.unscaledTime < lockedUntil) return;
            busy = true;
            errorText = infoText = errorCode = "";
            Refresh();
            try
            {
                // A changed server address from the login form.
                string entered = server.Value.Trim();
                if (entered.Length > 0 && entered != api.BaseUrl)
                {
                    if (!entered.StartsWith("http://") && !entered.StartsWith("https://"))
                    {
                        entered = "https://" + entered;
                    }
                    app.SetServer(entered);
                    // The field shows back whatever address the app actually took on.
                    server.Value = api.BaseUrl;
                    // This is not awaited: the login below goes ahead while the status line
                    // updates on its own.
                    ProbeServer();
                }

                if (mode == Mode.Forgot)
                {
                    string address = email.Value.Trim();
                    // The code routes this message onto the email field, which is visible in
                    // Forgot mode. The return still runs the finally block, so busy is cleared and
                    // the form refreshes.
                    if (address.Length == 0) { errorText = I18n.T("ui.forgotNoEmail"); errorCode = "INVALID_EMAIL"; return; }
                    await api.RequestPasswordReset(address);
                    await Awaiters.MainThread;
                    infoText = I18n.T("auth.forgotSentNotice") + " " + I18n.T("ui.net.resetInBrowser");
                    return;
                }

                bool registered = false;
                string mail = email.Value.Trim();
                if (mode == Mode.Register)
                {
                    await api.Register(username.Value.Trim(), password.Value, mail, invite.Value.Trim());
                    await Awaiters.MainThread;
                    registered = true;
                    // Account made — now sign in so the rest of the flow (station, language,
                    // HUD) gets a session without special cases.
                    mode = Mode.Login;
                    if (mail.Length > 0) infoText = I18n.T("auth.checkInboxNotice");
                }

                await api.Login(username.Value.Trim(), password.Value);
                AccountInfo me = await api.Me();
                await Awaiters.MainThread;
                if (me == null) { errorText = I18n.ApiError("LOGIN_FAILED"); return; }
                if (registered && mail.Length > 0)
                {
                    // Login clears the screen's message, and Registered is telegrammed
                    // before the welcome — the confirmation mail needs to be said again.
                    AnnounceInGame(I18n.T("auth.checkInboxNotice"));
                }
                // The notice set after registering is dropped here. AnnounceInGame repeats it in
                // game instead.
                infoText = "";
                onAuthenticated(me);
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                Fail(e);
            }
            finally
            {
                await Awaiters.MainThread;
                busy = false;
                Refresh();
            }
        }
    }
}
