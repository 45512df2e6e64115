// Part of the stand-in for the Unity engine: Application (a desktop Linux player) and Debug.
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }

    public enum SystemLanguage { English = 10, French = 14, German = 15, Unknown = 42 }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        internal static Thread mainThread;

        /// <summary>
        /// Fixed to LinuxPlayer in this stub; Unity reports the platform the player actually runs
        /// on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static bool isEditor => false;
        public static string absoluteURL => "";
        /// <summary>
        /// Always "1.0.0" here, whereas Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0.0";
        /// <summary>Unity's folder for files the player may lose: "Selbevan" in the system's temp folder.</summary>
        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Selbevan")).FullName;
        public static SystemLanguage systemLanguage =>
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "en" => SystemLanguage.English,
                "fr" => SystemLanguage.French,
                "de" => SystemLanguage.German,
                _ => SystemLanguage.Unknown,
            };
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Asked before quitting; the player quits only when every handler answers true.</summary>
        public static event Func<bool> wantsToQuit;
        public static event Action<string, string, LogType> logMessageReceived;

        internal static void Reset()
        {
            mainThread = Thread.CurrentThread;
            wantsToQuit = null;
            logMessageReceived = null;
            runInBackground = false;
            targetFrameRate = -1;
        }

        public static void Quit(int exitCode = 0)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                {
                    if (!ask()) return;
                }
            }
            PlayerPrefs.Save();
            Host.ExitCode = exitCode;
            Host.QuitRequested = true;
        }

        /// <summary>The stand-in has no browser: it logs the address.</summary>
        public static void OpenURL(string url) => Debug.Log($"[OpenURL] {url}");

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(condition);
            if (Thread.CurrentThread != mainThread) return;
            try { logMessageReceived?.Invoke(condition, stackTrace, type); }
            catch (Exception e) { Console.WriteLine(e); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception e) => Application.Log($"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "", LogType.Exception);
    }
}
