// Part of the stand-in for the Unity engine: a 1600x900 screen, the display and the device.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static FullScreenMode fullScreenMode { get; set; }
        public static ScreenOrientation orientation { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static int sleepTimeout { get; set; }
        /// <summary>
        /// currentResolution and resolutions are fixed here (1920x1080, and three 16:9 sizes, all
        /// at 60 Hz); Unity reports the modes of the real display.
        /// </summary>
        public static Resolution currentResolution => Res(Display.main.systemWidth, Display.main.systemHeight);
        public static Resolution[] resolutions => new[] { Res(1280, 720), Res(1600, 900), Res(1920, 1080) };

        static Resolution Res(int w, int h) =>
            new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        internal static void Reset()
        {
            width = 1600;
            height = 900;
            fullScreenMode = FullScreenMode.Windowed;
            orientation = ScreenOrientation.LandscapeLeft;
            sleepTimeout = SleepTimeout.SystemSetting;
        }

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
            fullScreenMode = mode;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in graphics";
        public static int graphicsMemorySize => 4096;
        public static int systemMemorySize => 16384;
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Linux;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>The clipboard, kept in memory.</summary>
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank 1x1 PNG at <paramref name="filename"/> (the stand-in draws nothing).</summary>
        public static void CaptureScreenshot(string filename)
        {
            // The file is written at once, during the call; Unity takes the screenshot at the end
            // of the frame, so there its file is not there right after the call.
            System.IO.File.WriteAllBytes(filename, System.Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        }
    }
}
