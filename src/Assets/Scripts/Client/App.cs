/*
 * Boots and runs the client. A Bootstrap hook creates a persistent host with this component, and
 * Awake picks the server, sets up the camera and UI document, creates the session and world view,
 * and builds every screen. It then runs a probe, hands control to an autopilot, or tries to resume
 * a saved login. Device class, server address and channel are worked out once and cached in
 * statics. Awake's order matters: Session and World must exist before BuildScreens, and
 * BuildScreens creates the Auth screen that OnPhaseChanged and Probe read. Each frame, Update
 * drives the screens, the safe-area insets and the frame-rate readout.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Priviria.V1;
using Selbevan.Client.UI;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    public partial class SelbevanApp : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. Bootstrap checks it so that it never creates a second host.
        /// </summary>
        public static SelbevanApp Instance { get; private set; }

        /// <summary>
        /// The last signature that Remember wrote. An equal signature skips the save.
        /// </summary>
        string rememberedSignature = "";
        /// <summary>
        /// The previous frame's "logged out" state, so that Update blurs text only on the frame the
        /// session leaves LoggedOut.
        /// </summary>
        bool wasLoggedOut = true;

        Onboarding onboarding;
        Splash splash;
        UIDocument document;
        VisualElement root;
        VisualElement worldLayer;
        DeathOverlay death;
        ConnectionOverlay connectionOverlay;
        FactionPicker factionPicker;
        Label fpsLabel;
        /// <summary>
        /// Start of the current frame-rate sampling window. Update closes the window every half
        /// second.
        /// </summary>
        float fpsWindowStart;
        int fpsFrames;

        public ApiClient Api { get; private set; }
        public GameSession Session { get; private set; }
        public WorldView World { get; private set; }
        public AuthScreen Auth { get; private set; }
        public Hud Hud { get; private set; }
        public Deck Deck { get; private set; }
        public Launcher Launcher { get; private set; }
        public SocialActions Social { get; private set; }
        public Updater Updates { get; private set; }
        public TradeDialog Trade { get; private set; }
        public InstanceResult InstanceResult { get; private set; }
        public SystemMenu Pause { get; private set; }
        public FeedbackDialog Feedback { get; private set; }
        public DemoBanner Demo { get; private set; }
        public PrivacyPrompt Privacy { get; private set; }
        public AdminConsole Admin { get; private set; }
        /// <summary>
        /// False when no splash was ever created, as in autopilot, probe or -nosplash runs.
        /// </summary>
        public bool SplashShowing => splash != null && !splash.Done;
        public static bool Touch => Device != DeviceClass.Desktop;
        /// <summary>
        /// The -phone and -tablet arguments win. On the web, a non-mobile platform without touch is
        /// Desktop, a CSS short side between 0 and 600 is Phone, and anything else, including an
        /// unknown (0) short side, is Tablet. A native non-mobile build is Desktop. A native mobile
        /// build divides its short side by the DPI, using 326 when the DPI is unknown: 1080 px /
        /// 326 ≈ 3.3 inches, under 3.9, so Phone. The result is cached in device.
        /// </summary>
        public static DeviceClass Device => device ?? (device = HasArg("-phone") ? DeviceClass.Phone
                                                             : HasArg("-tablet") ? DeviceClass.Tablet
                                                             : IsWeb ? (!Application.isMobilePlatform && !WebDevice.Touch ? DeviceClass.Desktop
                                                                        : WebDevice.CssShortSide > 0f && WebDevice.CssShortSide < 600f ? DeviceClass.Phone : DeviceClass.Tablet)
                                                             : !Application.isMobilePlatform ? DeviceClass.Desktop
                                                             : Mathf.Min(Screen.width, Screen.height) / (Screen.dpi > 0 ? Screen.dpi : 326f) < 3.9f ? DeviceClass.Phone : DeviceClass.Tablet).Value;
        /// <summary>
        /// Reference canvas height for each device class. Awake builds a 16:9 reference from it
        /// with integer math: Phone 480 gives 853×480.
        /// </summary>
        public static int CanvasHeight => Device == DeviceClass.Phone ? 480 : Device == DeviceClass.Tablet ? 760 : 900;
        public static float WorldViewHeight => Device == DeviceClass.Phone ? 720f : Device == DeviceClass.Tablet ? 860f : 900f;
        static DeviceClass? device;
        public const string DesktopDownloadPath = "/download";
        /// <summary>
        /// On the web the insets come from WebDevice, elsewhere from Screen.safeArea.
        /// </summary>
        public static Rect SafeArea => IsWeb ? WebDevice.SafeArea : Screen.safeArea;

        public static bool IsWeb => Application.platform == RuntimePlatform.WebGLPlayer;

        public static string WebOrigin()
        {
            try { return new System.Uri(Application.absoluteURL).GetLeftPart(System.UriPartial.Authority); }
            catch (System.Exception) { return DefaultServer; }
        }

        static string defaultServer;
        /// Where the game server lives. The native client builds connect here; the web build connects to
        /// whichever origin served it. Baked into the build in Resources/server.txt.
        public static string DefaultServer => defaultServer ?? (defaultServer =
            ((System.Func<string>)(() => {
                TextAsset asset = Resources.Load<TextAsset>("server");
                var baked = asset != null ? asset.text.Trim().TrimEnd('/') : "";
                return baked.StartsWith("http") ? baked : "https://play.example";
            }))());


        /// <summary>
        /// Returns the token after the first exact match. The loop stops one short of the end, so a
        /// flag given last with no value returns null, the same as an absent flag.
        /// </summary>
        public static string Arg(string name)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match anywhere on the command line.
        /// </summary>
        public static bool HasArg(string name) =>
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), name) >= 0;

        void Awake()
        {
            // Set first so that anything created below can already reach the app through Instance.
            Instance = this;
            // WantsToQuit can cancel a quit while the player is alive in play.
            Application.wantsToQuit += WantsToQuit;
            Application.runInBackground = true;
            Gfx.Unthrottled = HasArg("-autopilot") || HasArg("-probe");
            Gfx.Load();
            // Window mode is applied only for a standalone desktop player with no explicit
            // -screen-width and no phone, tablet or autopilot run. LogWindow then runs 4 seconds
            // later.
            if (!IsWeb && !Application.isMobilePlatform && !Application.isEditor
                && Arg("-screen-width") == null && !HasArg("-phone") && !HasArg("-tablet") && !HasArg("-autopilot"))
            {
                Gfx.ApplyWindowMode();
                Invoke(nameof(LogWindow), 4f);
            }
            // Autopilot runs store their remembered login under a separate suffix.
            if (HasArg("-autopilot")) RememberedLogin.Suffix = ".autopilot";
            I18n.Init();
            // A -locale argument overrides whatever locale I18n.Init chose.
            var cliLocale = Arg("-locale");
            if (cliLocale != null) I18n.SetLocale(cliLocale);
            // The web build has no server to connect to but the one it was served from.
            string server = IsWeb ? WebOrigin() : (Arg("-server") ?? PlayerPrefs.GetString("server", DefaultServer));
            Api = new ApiClient(server);

            // Reuses the scene's main camera if there is one. Otherwise it creates one tagged
            // MainCamera so that Camera.main finds it later.
            Camera cam = Camera.main;
            if (cam == null)
            {
                GameObject camObj = new GameObject("Main Camera");
                camObj.tag = "MainCamera";
                cam = camObj.AddComponent<Camera>();
            }
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Theme.SurfaceVoid;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 100f;
            cam.transform.position = new Vector3(0, 0, -10);

            document = gameObject.AddComponent<UIDocument>();
            PanelSettings panelSettings = Resources.Load<PanelSettings>("UI/PanelSettings");
            if (Touch)
            {
                // Phones and tablets: one logical canvas scaled to the screen, so every dp size means the
                // same thing whatever the pixel density.
                panelSettings = Object.Instantiate(panelSettings);
                panelSettings.referenceResolution = new Vector2Int(CanvasHeight * 16 / 9, CanvasHeight);
                if (Application.isMobilePlatform)
                {
                    // Native mobile builds lock to either landscape orientation and keep the
                    // screen awake.
                    Screen.autorotateToLandscapeLeft = Screen.autorotateToLandscapeRight = true;
                    Screen.autorotateToPortrait = Screen.autorotateToPortraitUpsideDown = false;
                    Screen.orientation = ScreenOrientation.AutoRotation;
                    Screen.sleepTimeout = SleepTimeout.NeverSleep;
                }
            }
            document.panelSettings = panelSettings;
            // SetLocale repeats this call with the new language's text.
            if (IsWeb) WebDevice.Landscape(I18n.T("ui.rotate.landscape"));
            Debug.Log($"[device] {Device}, touch {Touch}, web {IsWeb}, installed {WebDevice.Installed}, css short side {WebDevice.CssShortSide}, screen {Screen.width}x{Screen.height}, canvas {CanvasHeight}");
            root = document.rootVisualElement;
            // Empty root space is not pickable, so IsPointerOverUi reports only real elements, and
            // clicks on bare screen reach the world.
            root.pickingMode = PickingMode.Ignore;
            // Three fixed sheets first, then every sheet found under UI/parts.
            foreach (string path in new[] { "UI/kit", "UI/hud", "UI/deck" })
                root.styleSheets.Add(Resources.Load<StyleSheet>(path));
            foreach (StyleSheet sheet in Resources.LoadAll<StyleSheet>("UI/parts"))
                root.styleSheets.Add(sheet);
            root.AddToClassList("root");
            if (Touch)
            {
                root.AddToClassList("touch");
                root.AddToClassList(Device == DeviceClass.Phone ? "phone" : "tablet");
            }

            // Added to root before any screen, so each screen added later draws above the world
            // layer.
            worldLayer = Ui.In(Ui.Layer("layer"), root);
            // Must exist before TryResume awaits Awaiters.MainThread.
            gameObject.AddComponent<Awaiters>();

            Session = gameObject.AddComponent<GameSession>();
            Session.Configure(Api);
            World = gameObject.AddComponent<WorldView>();
            World.Init(Session, cam, worldLayer);

            // Creates Hud, Deck, Auth and the other screens. OnPhaseChanged, Update and Probe all
            // dereference them.
            BuildScreens();

            var input = gameObject.AddComponent<InputController>();
            input.Init(this, cam);

            // Subscribes, then calls the handler once so the initial phase already sets which
            // screens are visible.
            Session.PhaseChanged += OnPhaseChanged;
            OnPhaseChanged();

            // Launched by the autopilot or a probe, the client is not a person: no animated entrance.
            if (!HasArg("-autopilot") && !HasArg("-probe") && !HasArg("-nosplash"))
            {
                splash = new Splash();
                root.Add(splash.Root);
            }
            // Added after the splash, so the privacy prompt and updater draw above it.
            Privacy = new PrivacyPrompt();
            root.Add(Privacy.Root);
            Updates = gameObject.AddComponent<Updater>();
            Updates.Init(this, root);

            // Probe and autopilot runs return here, so TryResume runs only for interactive starts.
            if (HasArg("-probe"))
            {
                StartCoroutine(Probe());
                return;
            }
            if (HasArg("-autopilot"))
            {
                gameObject.AddComponent<AutoPilot>();
                return;
            }

            TryResume();
        }

        /// Connects to the server and exits: 0 only when it answers.
        IEnumerator Probe()
        {
            float deadline = Time.realtimeSinceStartup + 15f;
            while (Auth.ServerStatus.Length == 0 && Time.realtimeSinceStartup < deadline) yield return null;
            string verdict = Api.BaseUrl + " -> " + (Auth.ServerStatus.Length == 0 ? "no answer" : Auth.ServerStatus);
            Debug.Log("[probe] " + verdict);
            string report = Arg("-report");
            if (report != null) File.WriteAllText(report, verdict + "\n");
            Application.Quit(Auth.ServerStatus.StartsWith("✓") ? 0 : 1);
        }

        /// <summary>
        /// Each screen is added to root in this order, and later ones draw above earlier ones. Deck
        /// pages are registered in the order given. One MapStore is shared by the map page, the
        /// faction page and the HUD waypoint display; a null waypoint clears the HUD target.
        /// </summary>
        void BuildScreens()
        {
            Social = new SocialActions(Session);
            Hud = new Hud(Session, this);
            root.Add(Hud.Root);
            onboarding = new Onboarding(Session, this);
            root.Add(onboarding.Root);
            death = new DeathOverlay(Session);
            root.Add(death.Root);

            Deck = new Deck(Session);
            Deck.Add(new ShopPage(Session, this));
            Deck.Add(new ShipPage(Session, this));
            Deck.Add(new BasePage(Session, this));
            var maps = new MapStore(Session);
            Deck.Add(new MapPage(Session, this, maps));
            Hud.SetWaypointSectors(maps);
            maps.WaypointChanged += () =>
            {
                var waypoint = maps.Waypoint;
                if (waypoint != null) Hud.SetWaypointTarget(waypoint.X, waypoint.Y, waypoint.Name, true);
                else Hud.ClearWaypointTarget();
            };
            Deck.Add(new QuestsPage(Session, this));
            Deck.Add(new TalentsPage(Session, this));
            Deck.Add(new StructuresPage(Session, this));
            Deck.Add(new FactionPage(Session, this, maps));
            Deck.Add(new AchievementsPage(Session, this));
            Deck.Add(new ClanPage(Session, this, Social));
            Deck.Add(new FriendsPage(Session, this, Social));
            Deck.Add(new GroupPage(Session, this, Social));
            Deck.Add(new LeaderboardPage(Session, this));
            Deck.Add(new SeasonPage(Session, this));
            Deck.Add(new OptionsPage(Session, this));
            root.Add(Deck.Root);

            Launcher = new Launcher(Session, this);
            root.Add(Launcher.Root);
            Trade = new TradeDialog(Session, this);
            root.Add(Trade.Root);
            InstanceResult = new InstanceResult(Session, this);
            root.Add(InstanceResult.Root);
            Pause = new SystemMenu(Session, this);
            root.Add(Pause.Root);
            Feedback = new FeedbackDialog(Session, this);
            root.Add(Feedback.Root);
            Demo = new DemoBanner(this);
            root.Add(Demo.Root);
            Admin = new AdminConsole(Session, this);
            root.Add(Admin.Root);
            factionPicker = new FactionPicker(Session);
            root.Add(factionPicker.Root);

            // The three actions are: plain logout; logout, return to the start view and play the
            // demo; logout and show registration.
            connectionOverlay = new ConnectionOverlay(Session,
                () => Session.Logout(),
                () =>
                {
                    Session.Logout();
                    Auth.ShowStart();
                    Auth.PlayDemo();
                },
                () =>
                {
                    Session.Logout();
                    Auth.ShowRegister();
                });
            root.Add(connectionOverlay.Root);

            // On sign-in, the account is remembered before the session begins. Later player-state
            // changes re-remember it, so a ship or level change is saved.
            Auth = new AuthScreen(this, account =>
            {
                Remember(account);
                Session.Begin(account);
            });
            Session.PlayerStateChanged += () => Remember(Session.Account);
            root.Add(Auth.Root);

            // LoadLegalPaths runs without being awaited. ApplyQuality comes last because it
            // touches Hud.Root.
            LoadLegalPaths();
            ApplyQuality();
        }

        /// Keeps the last real login on this device, written only when something about it changed.
        void Remember(AccountInfo account)
        {
            // Demo accounts and demo sessions are never saved. Ship and level carry over from the
            // saved entry only for the same username; live player values replace them when this
            // account is the session's own. The signature covers server, user, faction, ship,
            // level and token, so a level change from 4 to 5 writes again and an identical call
            // does nothing. With no token, the web saves a "browser" marker, and native builds
            // keep the earlier session value. A faction colour is written only when the catalogue
            // is loaded.
            if (account == null || account.is_demo || Session.IsDemo) return;
            var player = Session.Player;
            RememberedLogin login = RememberedLogin.Load() ?? new RememberedLogin();
            string token = Api.SessionToken;
            bool sameUser = login.username == account.username;
            string ship = sameUser ? login.shipSprite : "";
            int level = sameUser ? login.level : 0;
            if (player != null && Session.Account == account)
            {
                ship = WorldView.ShipSpriteName(player.ActiveShipId, "");
                level = player.Level;
            }
            string signature = $"{Api.BaseUrl}|{account.username}|{account.faction_id}|{ship}|{level}|{token}";
            if (signature == rememberedSignature) return;
            rememberedSignature = signature;

            login.server = Api.BaseUrl;
            login.username = account.username;
            login.displayName = string.IsNullOrEmpty(account.display_name) ? account.username : account.display_name;
            login.factionId = account.faction_id ?? "";
            var faction = Session.Catalogue != null ? Session.Faction(login.factionId) : null;
            if (faction != null)
                login.factionColor = "#" + ColorUtility.ToHtmlStringRGB(Theme.Token(faction.ColorToken));
            login.shipSprite = ship;
            login.level = level;
            if (token.Length > 0) login.session = token;
            else if (IsWeb) login.session = "browser";
            login.Save();
        }

        /// <summary>
        /// Both are recomputed by Update at the end of each half-second window.
        /// </summary>
        public int Fps { get; private set; }
        public float FrameMs { get; private set; }

        /// <summary>
        /// Glass level 0 puts fx-noglass on the whole root, and levels 0 or 1 put it on the HUD.
        /// The stats label is created on the first call only and is shown while Gfx.Stats is above
        /// 0.
        /// </summary>
        public void ApplyQuality()
        {
            Gfx.Apply();
            root.EnableInClassList("fx-noglass", Gfx.EffectiveGlass == 0);
            Hud.Root.EnableInClassList("fx-noglass", Gfx.EffectiveGlass <= 1);
            if (fpsLabel == null)
            {
                fpsLabel = K.Text("", "t-mono", "t-11", "c-muted");
                fpsLabel.pickingMode = PickingMode.Ignore;
                fpsLabel.style.position = Position.Absolute; fpsLabel.style.left = 8; fpsLabel.style.top = 4;
                root.Add(fpsLabel);
            }
            Ui.Show(fpsLabel, Gfx.Stats > 0);
        }

        void OnApplicationFocus(bool focused) { Gfx.SetFocused(focused); }

        void LogWindow() { Gfx.LogWindow(); }

        /// <summary>
        /// Returning true lets the quit go ahead. That happens when quitting is already allowed,
        /// there is no live play, the player is dead or in the demo, or an orderly quit is already
        /// underway. Otherwise it closes overlays, starts leaving with the Quit goal, and cancels
        /// this quit.
        /// </summary>
        bool WantsToQuit()
        {
            if (GameSession.QuitAllowed || Session == null || Session.Phase != SessionPhase.Playing
                || !Session.SelfAlive || Session.IsDemo) return true;
            if (Session.Leaving == GameSession.LeaveGoal.Quit) return true;
            CloseOverlays();
            Session.LeaveOrderly(GameSession.LeaveGoal.Quit);
            return false;
        }

        /// <summary>
        /// Rebuilds the API client and reconfigures the session. The normalized base URL is saved,
        /// and native builds read it back on the next Awake.
        /// </summary>
        public void SetServer(string url)
        {
            Api = new ApiClient(url);
            Session.Configure(Api);
            PlayerPrefs.SetString("server", Api.BaseUrl);
        }

        /// <summary>
        /// Does nothing when the locale is unchanged. Otherwise it rebuilds the HUD and auth
        /// screens and reopens the current deck page so its text is redrawn.
        /// </summary>
        public void SetLocale(string locale)
        {
            if (I18n.Locale == locale) return;
            I18n.SetLocale(locale);
            Api.SetLocale(I18n.Locale);
            if (IsWeb) WebDevice.Landscape(I18n.T("ui.rotate.landscape"));
            Hud.Rebuild();
            Auth.Rebuild();
            if (Deck.IsOpen) Deck.Open(Deck.CurrentId);
        }

        /// <summary>
        /// Asks the server for the current account, then continues on the main thread. The session
        /// starts only if the phase is still LoggedOut, so a sign-in made meanwhile is not
        /// replaced. An ApiException leaves the auth screen as it is.
        /// </summary>
        async void TryResume()
        {
            try
            {
                AccountInfo account = await Api.Me();
                await Awaiters.MainThread;
                if (account != null && Session.Phase == SessionPhase.LoggedOut) Session.Begin(account);
            }
            catch (ApiException) { }
        }

        /// <summary>
        /// Auth shows only while LoggedOut, and the HUD only while Playing or Reconnecting.
        /// Entering LoggedOut also closes overlays and resets the auth screen to its start view.
        /// </summary>
        void OnPhaseChanged()
        {
            bool auth = Session.Phase == SessionPhase.LoggedOut;
            Ui.Show(Auth.Root, auth);
            Ui.Show(Hud.Root, Session.Phase == SessionPhase.Playing || Session.Phase == SessionPhase.Reconnecting);
            if (auth)
            {
                CloseOverlays();
                Auth.ShowStart();
            }
        }

        public bool OverlayOpen => Demo.IsOpen || Privacy.IsOpen || Pause.IsOpen || Deck.IsOpen || Launcher.IsOpen || Trade.IsOpen || InstanceResult.IsOpen || Feedback.IsOpen || Admin.IsOpen;

        /// <summary>Shut the pages and dialogs — what "close this place" means for whoever is inside.</summary>
        public void CloseOverlays()
        {
            Deck.Close();
            Launcher.Close();
            Pause.Close();
            Feedback.Close();
            Admin.Close();
            InstanceResult.Close();
        }

        /// <summary>Is a text box holding the keyboard — so single keys must not become commands.</summary>
        public bool TextFocused
        {
            get
            {
                // Walks up the parents, so focus on an element nested inside a TextField also
                // counts.
                var el = root.focusController?.focusedElement as VisualElement;
                while (el != null) { if (el is TextField) return true; el = el.parent; }
                return false;
            }
        }

        /// <summary>Is this screen position over an interface element? A game click there belongs to the
        /// interface, not to the world behind it.</summary>
        public bool IsPointerOverUi(Vector2 screen)
        {
            // Screen y grows upward and panel y downward, so y is flipped before conversion. With
            // no panel yet, the answer is false.
            if (root.panel == null) return false;
            var panelPos = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));
            return root.panel.Pick(panelPos) != null;
        }

        /// <summary>
        /// Web builds also call WebDevice.BlurInput after the panel-level blur.
        /// </summary>
        public void BlurText()
        {
            (root.focusController?.focusedElement as VisualElement)?.Blur();
            if (IsWeb) WebDevice.BlurInput();
        }

        /// <summary>
        /// The real (not preview) area last applied. An unchanged area skips the work.
        /// </summary>
        Rect appliedSafeArea;
        void ApplySafeArea()
        {
            // Returns early while layout height is unresolved (NaN or 0), without recording the
            // area, so the next frame tries again. For example, a 480-point layout on a 1080 px
            // screen gives a scale of 0.444, so a 90 px inset becomes 40 points.
            Rect safe = SafeArea;
            float logicalHeight = root.resolvedStyle.height;
            if (safe == appliedSafeArea || root.panel == null || Screen.width == 0 || Screen.height == 0
                || float.IsNaN(logicalHeight) || logicalHeight <= 0f) return;
            appliedSafeArea = safe;
            // Safe area is in pixels, panel coordinates in reference-width points; the panel scales
            // 1:1 vertically against the CanvasHeight reference.
            float scale = logicalHeight / Screen.height;
            // Desktop preview: the phone's safe area in a window the same proportions as a phone's screen.
            if (HasArg("-phone") && !Application.isMobilePlatform)
                safe = new Rect(Screen.width * 0.065f, Screen.height * 0.048f,
                                Screen.width * 0.87f, Screen.height * 0.952f);
            // The phone preview insets 6.5% on each side and 4.8% at the bottom. The tablet
            // preview insets only 2.4% at the bottom.
            if (HasArg("-tablet") && !Application.isMobilePlatform)
                safe = new Rect(0f, Screen.height * 0.024f, Screen.width, Screen.height * 0.976f);
            // Only the HUD is inset. Bottom comes from yMin and top from height minus yMax,
            // because screen y grows upward.
            foreach (var panel in new[] { Hud.Root })
            {
                panel.style.left = safe.xMin * scale;
                panel.style.right = (Screen.width - safe.xMax) * scale;
                panel.style.bottom = safe.yMin * scale;
                panel.style.top = (Screen.height - safe.yMax) * scale;
            }
        }

        /// <summary>
        /// The auth screen updates only while logged out, and text is blurred once when play
        /// begins. Frame stats cover each half-second window: 31 frames in 0.52 s give 60 fps (59.6
        /// rounded) and 16.8 ms. Memory figures are in whole MB (bytes divided by 1048576).
        /// </summary>
        void Update()
        {
            splash?.Update();
            if (Session.Phase == SessionPhase.LoggedOut) Auth.Update();
            if (wasLoggedOut && Session.Phase != SessionPhase.LoggedOut) BlurText();
            wasLoggedOut = Session.Phase == SessionPhase.LoggedOut;
            ApplySafeArea();
            fpsFrames++;
            if (Time.unscaledTime - fpsWindowStart >= 0.5f)
            {
                float elapsed = Time.unscaledTime - fpsWindowStart;
                Fps = Mathf.RoundToInt(fpsFrames / elapsed);
                FrameMs = elapsed * 1000f / Mathf.Max(1, fpsFrames);
                if (Gfx.Stats > 0 && fpsLabel != null)
                    fpsLabel.text = Gfx.Stats == 1
                        ? Fps + " fps"
                        // The resolution actually rendered.
                        : $"{Fps} fps  ·  {FrameMs:0.0} ms  ·  {Mathf.RoundToInt(Screen.width * Gfx.EffectiveScale)}×{Mathf.RoundToInt(Screen.height * Gfx.EffectiveScale)}  ·  VRAM {(Gfx.VramMeasured > 0 ? Gfx.VramMeasured : Gfx.VramEstimate()) / 1048576} / {Gfx.VramAvailable / 1048576} MB  ·  RAM {Gfx.RamProcess / 1048576} / {Gfx.RamInstalled / 1048576} MB";
                fpsFrames = 0;
                fpsWindowStart = Time.unscaledTime;
            }
            Hud.Update();
            Deck.Update();
            // The HUD and the world layer are hidden while the deck is open.
            Hud.Root.style.visibility = Deck.IsOpen ? Visibility.Hidden : Visibility.Visible;
            worldLayer.style.visibility = Deck.IsOpen ? Visibility.Hidden : Visibility.Visible;
            // Gfx treats a menu as open whenever a listed dialog is open, play is not running, or
            // the player is dead.
            Gfx.SetMenuOpen(Pause.IsOpen || Deck.IsOpen || Launcher.IsOpen || Trade.IsOpen || InstanceResult.IsOpen || Feedback.IsOpen || Admin.IsOpen || Session.Phase != SessionPhase.Playing || !Session.SelfAlive);
            Trade.Update();
            InstanceResult.Update();
            Pause.Update();
            Demo.Update();
            onboarding.Update();
            death.Update();
            connectionOverlay.Update();
        }
    }

    public static class Bootstrap
    {
        /// <summary>
        /// Runs after the first scene loads and creates a host that survives scene changes, unless
        /// a SelbevanApp already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start()
        {
            if (SelbevanApp.Instance != null) return;
            var host = new GameObject("Selbevan");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<SelbevanApp>();
        }
    }
}
