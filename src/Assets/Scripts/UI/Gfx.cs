using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Selbevan.Client
{
    /// The graphics and sound settings: presets and the single values, kept in PlayerPrefs and
    /// applied to the engine; the frame-rate throttling in the background and behind menus; the
    /// window mode; and the memory figures the options and the stats line show.
    public static class Gfx
    {
        /// A preset sets every value below that has "preset" in its note; Custom is what changing
        /// one of those by hand gives. The numbers are the options' tab ids.
        public enum Preset { Low = 0, Balanced = 1, High = 2, Ultra = 3, Custom = 4 }

        /// <summary>
        /// Bytes per megabyte; SystemInfo reports its sizes in MB.
        /// </summary>
        const long MB = 1048576;

        /// The preset the values stand for.
        public static Preset Current { get; private set; } = Preset.Balanced;

        /// Share of the screen resolution the world renders at, 0.3..1 (preset).
        public static float RenderScale { get; set; } = 1f;
        /// Upscaling of the world: 0 soft, 1 sharp (preset).
        public static int Upscale { get; set; }
        /// Anti-aliasing: 0 off, 1 FXAA, 2 SMAA (preset).
        public static int AntiAliasing { get; set; }
        /// High dynamic range (preset).
        public static bool Hdr { get; set; }
        /// Bloom: 0 off, 1 fast, 2 high (preset).
        public static int Bloom { get; set; }
        /// Bloom strength, 0..2.
        public static float BloomIntensity { get; set; } = 1f;
        /// Nebula backdrop quality: 0 off .. 4 ultra (preset).
        public static int Nebula { get; set; }
        /// Nebula brightness, 0.4..1.6.
        public static float NebulaBrightness { get; set; } = 1f;
        /// The nebula's full-resolution path of old, for comparison runs; not kept.
        public static bool LegacyNebula { get; set; }
        /// Height in pixels of the nebula's cloud texture for quality 1..4 (index 0 unused).
        public static readonly int[] NebulaHeights = { 0, 180, 270, 360, 540 };
        /// Drifting dust layers (preset).
        public static bool Dust { get; set; }
        /// Particles: 0 off, 1 reduced, 2 full (preset).
        public static int Particles { get; set; }
        /// Engine trails (preset).
        public static bool Trails { get; set; }
        /// Glass behind panels: 0 off, 1 menus only, 2 everywhere (preset).
        public static int Glass { get; set; }

        /// Frame-rate cap; 0 is unlimited.
        public static int FpsLimit { get; set; } = 60;
        /// Wait for the display's refresh.
        public static bool VSync { get; set; }
        /// Run slowly while the window is in the background.
        public static bool SaveInBackground { get; set; } = true;
        /// The HUD animates.
        public static bool Motion { get; set; } = true;
        /// Floating damage numbers.
        public static bool DamageNumbers { get; set; } = true;
        /// Camera shake, 0..1.5.
        public static float Shake { get; set; } = 1f;
        /// Statistics line: 0 off, 1 frame rate, 2 full.
        public static int Stats { get; set; }
        /// Master volume, 0..1.
        public static float Volume { get; set; } = 1f;
        /// Window: 0 fullscreen, 1 borderless, 2 windowed. Changed with SetWindowMode.
        public static int WindowMode { get; private set; } = 1;

        /// No frame-rate cap or throttling at all (the autopilot and the probe measure the ceiling).
        public static bool Unthrottled { get; set; }

        /// The bloom of the world's post-processing volume, when there is one.
        public static Bloom BloomComponent { get; set; }

        /// <summary>
        /// Starts focused, so the first FrameTarget applies no background throttle.
        /// </summary>
        static bool focused = true;
        static bool menuOpen;

        /// Glass as it applies here: the web build has none.
        public static int EffectiveGlass => SelbevanApp.IsWeb ? 0 : Glass;

        /// The render scale as it applies.
        public static float EffectiveScale => Mathf.Clamp(RenderScale, 0.3f, 1f);

        /// The preset recommended for this device: Low on phones, Balanced elsewhere.
        public static Preset DefaultPreset()
        {
            return SelbevanApp.Device == DeviceClass.Phone ? Preset.Low : Preset.Balanced;
        }

        /// Sets every preset value to the preset's.
        public static void Use(Preset preset)
        {
            // Custom has no case: the values stay as they are and only Current changes.
            switch (preset)
            {
                case Preset.Low:
                    // Argument order: scale, upscale, aa, hdr, bloom, nebula, dust, particles,
                    // trails, glass.
                    Set(0.7f, 0, 0, false, 0, 1, false, 1, false, 0);
                    break;
                case Preset.Balanced:
                    Set(0.85f, 0, 1, true, 1, 2, true, 2, true, 1);
                    break;
                case Preset.High:
                    Set(1f, 0, 1, true, 2, 3, true, 2, true, 2);
                    break;
                case Preset.Ultra:
                    Set(1f, 0, 2, true, 2, 4, true, 2, true, 2);
                    break;
            }
            Current = preset;
        }

        static void Set(float scale, int upscale, int aa, bool hdr, int bloom, int nebula, bool dust,
                        int particles, bool trails, int glass)
        {
            RenderScale = scale;
            Upscale = upscale;
            AntiAliasing = aa;
            Hdr = hdr;
            Bloom = bloom;
            Nebula = nebula;
            Dust = dust;
            Particles = particles;
            Trails = trails;
            Glass = glass;
        }

        /// A preset value was changed by hand.
        public static void MarkCustom()
        {
            Current = Preset.Custom;
        }

        /// Reads the stored settings; what was never stored comes from the recommended preset
        /// and the defaults.
        public static void Load()
        {
            // Applying the recommended preset first makes it the fallback for every key never
            // stored.
            Use(DefaultPreset());
            // The stored preset is only a label here. The values below come from their own keys
            // and are not overwritten by that preset. It is clamped to the enum's 0..4, so the
            // enum numbers must stay stable.
            Current = (Preset)Mathf.Clamp(PlayerPrefs.GetInt("gfx.preset", (int)Current), 0, 4);
            RenderScale = PlayerPrefs.GetFloat("gfx.scale", RenderScale);
            Upscale = PlayerPrefs.GetInt("gfx.upscale", Upscale);
            AntiAliasing = PlayerPrefs.GetInt("gfx.aa", AntiAliasing);
            // Booleans are stored as 0/1; any other stored number reads as false.
            Hdr = PlayerPrefs.GetInt("gfx.hdr", Hdr ? 1 : 0) == 1;
            Bloom = PlayerPrefs.GetInt("gfx.bloom", Bloom);
            BloomIntensity = PlayerPrefs.GetFloat("gfx.bloomIntensity", BloomIntensity);
            Nebula = PlayerPrefs.GetInt("gfx.nebula", Nebula);
            NebulaBrightness = PlayerPrefs.GetFloat("gfx.nebulaBrightness", NebulaBrightness);
            Dust = PlayerPrefs.GetInt("gfx.dust", Dust ? 1 : 0) == 1;
            Particles = PlayerPrefs.GetInt("gfx.particles", Particles);
            Trails = PlayerPrefs.GetInt("gfx.trails", Trails ? 1 : 0) == 1;
            Glass = PlayerPrefs.GetInt("gfx.glass", Glass);
            FpsLimit = PlayerPrefs.GetInt("gfx.fps", FpsLimit);
            VSync = PlayerPrefs.GetInt("gfx.vsync", VSync ? 1 : 0) == 1;
            SaveInBackground = PlayerPrefs.GetInt("gfx.background", SaveInBackground ? 1 : 0) == 1;
            Motion = PlayerPrefs.GetInt("gfx.motion", Motion ? 1 : 0) == 1;
            DamageNumbers = PlayerPrefs.GetInt("gfx.damageNumbers", DamageNumbers ? 1 : 0) == 1;
            Shake = PlayerPrefs.GetFloat("gfx.shake", Shake);
            Stats = PlayerPrefs.GetInt("gfx.stats", Stats);
            Volume = PlayerPrefs.GetFloat("audio.volume", Volume);
            // Only the preset and window mode are clamped on load. Anti-aliasing is clamped in
            // Apply, nebula in VramBreakdown, and render scale through EffectiveScale.
            WindowMode = Mathf.Clamp(PlayerPrefs.GetInt("gfx.window", WindowMode), 0, 2);
        }

        /// Stores every setting.
        public static void Save()
        {
            PlayerPrefs.SetInt("gfx.preset", (int)Current);
            PlayerPrefs.SetFloat("gfx.scale", RenderScale);
            PlayerPrefs.SetInt("gfx.upscale", Upscale);
            PlayerPrefs.SetInt("gfx.aa", AntiAliasing);
            PlayerPrefs.SetInt("gfx.hdr", Hdr ? 1 : 0);
            PlayerPrefs.SetInt("gfx.bloom", Bloom);
            PlayerPrefs.SetFloat("gfx.bloomIntensity", BloomIntensity);
            PlayerPrefs.SetInt("gfx.nebula", Nebula);
            PlayerPrefs.SetFloat("gfx.nebulaBrightness", NebulaBrightness);
            PlayerPrefs.SetInt("gfx.dust", Dust ? 1 : 0);
            PlayerPrefs.SetInt("gfx.particles", Particles);
            PlayerPrefs.SetInt("gfx.trails", Trails ? 1 : 0);
            PlayerPrefs.SetInt("gfx.glass", Glass);
            PlayerPrefs.SetInt("gfx.fps", FpsLimit);
            PlayerPrefs.SetInt("gfx.vsync", VSync ? 1 : 0);
            PlayerPrefs.SetInt("gfx.background", SaveInBackground ? 1 : 0);
            PlayerPrefs.SetInt("gfx.motion", Motion ? 1 : 0);
            PlayerPrefs.SetInt("gfx.damageNumbers", DamageNumbers ? 1 : 0);
            PlayerPrefs.SetFloat("gfx.shake", Shake);
            PlayerPrefs.SetInt("gfx.stats", Stats);
            PlayerPrefs.SetFloat("audio.volume", Volume);
            PlayerPrefs.SetInt("gfx.window", WindowMode);
            PlayerPrefs.Save();
        }

        /// Applies the settings: frame rate, vsync, render scale, HDR, anti-aliasing, bloom, volume.
        public static void Apply()
        {
            // Unthrottled also drops vsync, so neither the display nor the cap limits the rate.
            QualitySettings.vSyncCount = VSync && !Unthrottled ? 1 : 0;
            // -1 is Unity's platform default for the target frame rate.
            Application.targetFrameRate = FrameTarget();
            // Render scale and the upscale filter apply only under a URP pipeline asset.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
            {
                pipeline.renderScale = EffectiveScale;
                // Only 1 picks Point; every other value uses Linear.
                pipeline.upscalingFilter = Upscale == 1 ? UpscalingFilterSelection.Point : UpscalingFilterSelection.Linear;
            }
            Camera camera = Camera.main;
            if (camera != null)
            {
                camera.allowHDR = Hdr;
                UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
                if (data != null)
                {
                    // The 0..2 setting is cast by value onto AntialiasingMode.
                    data.antialiasing = (AntialiasingMode)Mathf.Clamp(AntiAliasing, 0, 2);
                }
            }
            if (BloomComponent != null)
            {
                // Bloom levels 1 and 2 differ in nothing here; both just enable the component.
                BloomComponent.active = Bloom > 0;
                BloomComponent.intensity.value = BloomIntensity;
            }
            AudioListener.volume = Mathf.Clamp01(Volume);
        }

        /// The frame rate asked of the engine: the cap, 60 at most behind menus, 10 in the background.
        static int FrameTarget()
        {
            // Order matters: unthrottled beats background, and background beats the cap and menus.
            // FpsLimit 5 while unfocused still gives 10.
            if (Unthrottled)
            {
                return -1;
            }
            if (!focused && SaveInBackground)
            {
                return 10;
            }
            int limit = FpsLimit > 0 ? FpsLimit : -1;
            // Behind a menu, an uncapped or 144 limit becomes 60, while a 30 limit stays 30.
            return menuOpen && (limit < 0 || limit > 60) ? 60 : limit;
        }

        /// The window gained or lost the focus.
        public static void SetFocused(bool value)
        {
            // Repeated focus or menu events with no change skip resetting the frame target.
            if (focused == value)
            {
                return;
            }
            focused = value;
            Application.targetFrameRate = FrameTarget();
        }

        /// A menu or screen covers the world (the world needs fewer frames then).
        public static void SetMenuOpen(bool value)
        {
            if (menuOpen == value)
            {
                return;
            }
            menuOpen = value;
            Application.targetFrameRate = FrameTarget();
        }

        /// Switches the window mode and keeps it.
        public static void SetWindowMode(int mode)
        {
            // Unlike the other settings, the window mode is stored at once and does not wait for
            // Save.
            WindowMode = Mathf.Clamp(mode, 0, 2);
            PlayerPrefs.SetInt("gfx.window", WindowMode);
            PlayerPrefs.Save();
            ApplyWindowMode();
        }

        /// Puts the window in the kept mode: fullscreen and borderless at the display's size,
        /// windowed at three quarters of it. A window already in that mode keeps its size.
        public static void ApplyWindowMode()
        {
            FullScreenMode mode = WindowMode == 0 ? FullScreenMode.ExclusiveFullScreen
                : WindowMode == 2 ? FullScreenMode.Windowed
                : FullScreenMode.FullScreenWindow;
            // A window already in the mode keeps whatever size it has.
            if (Screen.fullScreenMode == mode)
            {
                return;
            }
            int width = Display.main.systemWidth;
            int height = Display.main.systemHeight;
            if (mode == FullScreenMode.Windowed)
            {
                // Integer maths: a 1920x1080 display gives a 1440x810 window.
                width = width * 3 / 4;
                height = height * 3 / 4;
            }
            Screen.SetResolution(width, height, mode);
        }

        /// Logs the window's state.
        public static void LogWindow()
        {
            Debug.Log($"[window] {Screen.fullScreenMode}, {Screen.width}x{Screen.height}, display {Display.main.systemWidth}x{Display.main.systemHeight}");
        }

        /// Graphics memory the driver reports in use, in bytes; 0 when it doesn't say.
        public static long VramMeasured => Profiler.GetAllocatedMemoryForGraphicsDriver();

        /// Graphics memory the driver has set aside beyond what is in use; 0 when unknown
        /// (this player has no way to ask).
        public static long VramReserved => 0;

        /// The graphics card's memory, in bytes.
        public static long VramAvailable => SystemInfo.graphicsMemorySize * MB;

        /// The memory of the process, in bytes.
        public static long RamProcess { get { using (var process = System.Diagnostics.Process.GetCurrentProcess()) return process.WorkingSet64; } }

        /// The machine's memory, in bytes.
        public static long RamInstalled => SystemInfo.systemMemorySize * MB;

        /// The engine's own allocations, in bytes.
        public static long RamEngine => Profiler.GetTotalAllocatedMemoryLong();

        /// The scripts' managed heap, in bytes.
        public static long RamScripts => GC.GetTotalMemory(false);

        /// The estimated graphics memory, in bytes.
        public static long VramEstimate()
        {
            long sum = 0;
            foreach ((string key, long bytes) part in VramBreakdown())
            {
                sum += part.bytes;
            }
            return sum;
        }

        /// The estimate by part: I18n key and bytes.
        public static List<(string key, long bytes)> VramBreakdown()
        {
            // Computed as long so the byte products below cannot overflow int.
            long screen = (long)Screen.width * Screen.height;
            // Scale applies to both axes: 0.85 gives 0.7225 of the pixels, about 1,498,176 of
            // 2,073,600 at 1920x1080.
            long world = (long)(screen * EffectiveScale * EffectiveScale);
            int pixel = Hdr ? 8 : 4;
            // Out-of-range nebula settings are clamped to the table instead of indexing past it.
            int nebula = Mathf.Clamp(Nebula, 0, NebulaHeights.Length - 1);
            // A 16:9 cloud: height 270 gives 270 * 270 * 16 / 9 = 129,600 texels.
            long cloud = (long)NebulaHeights[nebula] * NebulaHeights[nebula] * 16 / 9;
            return new List<(string key, long bytes)>
            {
                ("ui.vram.screen", screen * 4 * 3),
                ("ui.vram.world", world * (pixel + 4)),
                ("ui.vram.effects", (Bloom > 0 ? world * pixel / 3 : 0) + (EffectiveGlass > 0 ? screen : 0)),
                ("ui.vram.nebula", LegacyNebula ? world * pixel : cloud * 8),
                ("ui.vram.textures", (long)Texture.currentTextureMemory)
            };
        }
    }
}
