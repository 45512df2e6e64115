// Part of the stand-in for the Unity engine: the host that plays the Unity player's part (start, frame loop, quit).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>Starts a client assembly as the Unity player would and runs its frames.</summary>
    public static class Host
    {
        internal sealed class Timer
        {
            public float time;
            public Action action;
            public object owner;
            public string name;
        }

        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<Timer> timers = new List<Timer>();
        static FrameContext context;

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        /// <summary>Raised once a frame after LateUpdate; the UI Toolkit stand-in runs its scheduled items here.</summary>
        public static event Action FrameTicked;

        /// <summary>Destroys the objects of a previous start and resets the engine, sets the command line and the
        /// frame loop's SynchronizationContext, then runs the [RuntimeInitializeOnLoadMethod] methods of
        /// <paramref name="assembly"/>.</summary>
        public static void Start(Assembly assembly, string[] args, string prefsPath = null)
        {
            foreach (var go in objects.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
            objects = new List<GameObject>();
            behaviours = new List<MonoBehaviour>();
            coroutines = new List<Coroutine>();
            timers = new List<Timer>();
            QuitRequested = false;
            ExitCode = 0;
            Time.Reset();
            Application.Reset();
            Screen.Reset();
            Resources.Reset();
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Touchscreen.current = new Touchscreen();
            PlayerPrefs.Load(prefsPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Selbevan", "prefs.json"));

            var line = new[] { "Selbevan" }.Concat(args ?? Array.Empty<string>()).ToArray();
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, line);

            context = new FrameContext(Thread.CurrentThread);
            SynchronizationContext.SetSynchronizationContext(context);

            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null)
                .OrderBy(x => Order(x.a.loadType))
                .ToList();
            foreach (var (m, _) in methods) m.Invoke(null, null);
        }

        static int Order(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4,
        };

        /// <summary>Runs one frame: posted callbacks, Start, Update, coroutines, Invokes, LateUpdate, the UI,
        /// end-of-frame coroutines; then this frame's key and pointer presses are cleared.</summary>
        public static void Frame()
        {
            Application.mainThread = Thread.CurrentThread;
            if (context != null)
            {
                context.thread = Thread.CurrentThread;
                if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            }
            Time.Tick();
            Keyboard.current?.Apply();
            Mouse.current?.Apply();
            Touchscreen.current?.Apply();
            context?.RunPosted();

            if (Time.frameCount == 1) Broadcast("OnApplicationFocus", true);
            foreach (var b in behaviours.ToArray())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                b.SendMessage("Start");
            }
            Each("Update");
            Resume(false);
            foreach (var t in timers.Where(t => t.time <= Time.time).ToList())
            {
                if (!timers.Remove(t)) continue;
                try { t.action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Each("LateUpdate");
            FrameTicked?.Invoke();
            Resume(true);
            coroutines.RemoveAll(c => c.done);
            Keyboard.current?.EndFrame();
            Mouse.current?.EndFrame();
            Touchscreen.current?.EndFrame();
        }

        static void Each(string message)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled) b.SendMessage(message);
            }
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray()) if (c.Ready(endOfFrame)) c.Step();
        }

        /// <summary>Runs frames (about 60 a second) until Application.Quit or the timeout; returns the exit code.</summary>
        public static int Run(double timeoutSeconds = double.PositiveInfinity)
        {
            var clock = Stopwatch.StartNew();
            while (!QuitRequested && clock.Elapsed.TotalSeconds < timeoutSeconds)
            {
                long begin = clock.ElapsedMilliseconds;
                Frame();
                int rest = 16 - (int)(clock.ElapsedMilliseconds - begin);
                if (rest > 0 && !QuitRequested) Thread.Sleep(rest);
            }
            return ExitCode;
        }

        /// <summary>Sends a message to every live behaviour that has it (e.g. OnApplicationFocus).</summary>
        internal static void Broadcast(string message, params object[] args)
        {
            foreach (var b in behaviours.ToArray()) if (b) b.SendMessage(message, args);
        }

        internal static void After(float seconds, Action action, object owner = null, string name = null) =>
            timers.Add(new Timer { time = Time.time + seconds, action = action, owner = owner, name = name });

        /// <summary>The SynchronizationContext of the frame loop: posted callbacks run at the next frame.</summary>
        sealed class FrameContext : SynchronizationContext
        {
            internal Thread thread;
            readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();

            public FrameContext(Thread thread) { this.thread = thread; }

            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == thread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            /// <summary>Runs the callbacks posted before this call; later ones wait for the next frame.</summary>
            public void RunPosted()
            {
                for (int n = queue.Count; n > 0 && queue.TryTake(out var item); n--)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
