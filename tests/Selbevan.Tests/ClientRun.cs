extern alias server;
using System.Diagnostics;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using ServerHost = server::Selbevan.GameServer.ServerHost;

namespace Selbevan.Tests
{
    /// <summary>The client holds singletons: tests that start it run one after another.</summary>
    [CollectionDefinition("client", DisableParallelization = true)]
    public class ClientCollection { }

    /// <summary>The server stand-in in-process on a free loopback port and the client started through
    /// Bootstrap on the stand-in host, driven as a user would: find, click, type, press, run frames.</summary>
    public sealed class ClientRun : IDisposable
    {
        public string Url { get; set; }
        public string Prefs { get; } = Path.Combine(Path.GetTempPath(), "selbevan-test-" + Guid.NewGuid().ToString("N") + ".json");
        public readonly List<string> Log = new List<string>();

        /// <summary>The frame loop holds a test thread and the server shares the process: keep enough pool
        /// threads ready for the sockets and the server's tick, as two processes would have.</summary>
        static ClientRun() => ThreadPool.SetMinThreads(16, 16);

        public ClientRun(bool serverUp = true)
        {
            Url = serverUp ? ServerHost.Start("http://127.0.0.1:0").Urls.First() : "http://127.0.0.1:9";
        }

        public ClientRun Start(params string[] args)
        {
            // As a new process: the device class is worked out again from this command line.
            typeof(SelbevanApp).GetField("device", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Host.Start(typeof(SelbevanApp).Assembly, new[] { "-nosplash", "-server", Url }.Concat(args).ToArray(), Prefs);
            Application.logMessageReceived += OnLog;
            Frames(2);
            var privacy = Find(b => b.ClassListContains("k-btn") && Text(b) == I18n.T("ui.privacy.deny"));
            if (privacy != null) Click(privacy);
            return this;
        }

        public SelbevanApp App => SelbevanApp.Instance;
        public GameSession Session => App.Session;
        public VisualElement Root => App.GetComponent<UIDocument>().rootVisualElement;

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) { Host.Frame(); Thread.Sleep(5); }
        }

        /// <summary>Runs frames until the condition holds; fails the test after the timeout.</summary>
        public void Until(Func<bool> done, string what, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what + "\n" + string.Join("\n", Log.TakeLast(10)));
                Host.Frame();
                Thread.Sleep(10);
            }
        }

        static bool Shown(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.style.display == DisplayStyle.None || (e.style.opacity.keyword == StyleKeyword.Undefined && e.style.opacity.value == 0f)) return false;
            return true;
        }

        public static string Text(VisualElement e) => e is TextField ? "" : e is TextElement t && t.text.Trim().Length > 0 ? t.text
            : (e.Q<Label>(className: "k-btn__label") ?? e.Q<Label>(className: "k-tab__label"))?.text ?? "";

        public T Find<T>(Func<T, bool> match) where T : VisualElement => Root.Query<T>().ToList().FirstOrDefault(e => Shown(e) && match(e));
        public Button Find(Func<Button, bool> match) => Find<Button>(match);
        public Button Button(string text) => Find(b => Text(b) == text) ?? throw new Xunit.Sdk.XunitException("no button '" + text + "' on screen");
        public TextField Field(string label) => Find<TextField>(f => f.parent.Q<Label>()?.text == label)
            ?? throw new Xunit.Sdk.XunitException("no field '" + label + "' on screen");

        /// <summary>Every text on screen, one a line.</summary>
        public string Screen => string.Join("\n", Root.Query<TextElement>().ToList().Where(Shown).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

        public void Click(VisualElement target)
        {
            using var e = ClickEvent.GetPooled();
            e.target = target;
            target.SendEvent(e);
            Frames(1);
        }

        public void Click(string text) => Click(Button(text));
        public void Type(string label, string text) => Field(label).value = text;

        public void Press(Key key, bool ctrl = false)
        {
            if (ctrl) { Keyboard.current.Press(Key.LeftCtrl); Frames(1); }
            Keyboard.current.Press(key);
            Keyboard.current.Release(key);
            Frames(2);
            if (ctrl) { Keyboard.current.Release(Key.LeftCtrl); Frames(1); }
        }

        /// <summary>Registers through the start screen and waits until the session plays.</summary>
        public void RegisterAndPlay(string user = "pilot", string password = "secret-pass")
        {
            Until(() => App.Auth != null && Find(b => Text(b) == I18n.T("auth.needAccount")) != null, "the start screen");
            Until(() => SelbevanApp.Touch || App.TextFocused, "the form's focus"); // a person is slower than the form's delayed focus
            Click(I18n.T("auth.needAccount"));
            Type(I18n.T("auth.username"), user);
            Type(I18n.T("auth.password"), password);
            Click(I18n.T("auth.register"));
            Until(() => Session.Phase == SessionPhase.Playing && Session.Player != null, "the game");
        }

        void OnLog(string message, string stack, LogType type)
        {
            lock (Log) Log.Add(type + ": " + message);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            if (SelbevanApp.Instance != null) Host.Start(typeof(ClientRun).Assembly, Array.Empty<string>(), Prefs);
            ServerHost.Stop();
            File.Delete(Prefs);
        }
    }
}
