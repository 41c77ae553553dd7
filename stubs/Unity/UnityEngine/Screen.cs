// Stand-in for the Unity engine (UnityEngine.Screen, Resolution, RefreshRate, FullScreenMode, ScreenOrientation,
// DisplayInfo, Cursor, CursorLockMode): not the engine; no display is connected: a fixed 1920x1080 window whose
// settings are held as set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Unknown = 0, Landscape = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    [Serializable]
    public struct RefreshRate : IEquatable<RefreshRate>, IComparable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public bool Equals(RefreshRate other) => value == other.value;
        public int CompareTo(RefreshRate other) => value.CompareTo(other.value);
        public override bool Equals(object obj) => obj is RefreshRate r && Equals(r);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        [Obsolete("Resolution.refreshRate is obsolete. Use refreshRateRatio instead.")]
        public int refreshRate { get => (int)Math.Round(refreshRateRatio.value); set => refreshRateRatio = new RefreshRate { numerator = (uint)value, denominator = 1 }; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    public struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public ulong handle;
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
        public bool Equals(DisplayInfo other) => handle == other.handle && width == other.width && height == other.height && name == other.name;
    }

    public static class Screen
    {
        static int s_Width = 1920, s_Height = 1080;
        static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;
        static readonly RefreshRate s_Rate = new RefreshRate { numerator = 60, denominator = 1 };

        /// <summary>
        /// Width and height report only the values last given to SetResolution, starting at
        /// 1920x1080, while Unity reports the real window size.
        /// </summary>
        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// Always 96 here, while Unity reports the display's density, or 0 when it is unknown.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = s_Rate };
        /// <summary>
        /// Always the same three 60 Hz modes, whatever display is in use.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = s_Rate },
            new Resolution { width = 1600, height = 900, refreshRateRatio = s_Rate },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = s_Rate },
        };
        public static FullScreenMode fullScreenMode { get => s_Mode; set => s_Mode = value; }
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; } = -2;
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { handle = 1, width = s_Width, height = s_Height, refreshRate = s_Rate, workArea = new RectInt(0, 0, s_Width, s_Height), name = "Stand-in display" };

        /// <summary>
        /// The new size is seen at once and preferredRefreshRate is ignored, while Unity applies a
        /// resolution switch only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) { s_Width = width; s_Height = height; s_Mode = fullscreenMode; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => SetResolution(width, height, fullscreenMode, s_Rate);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate) => SetResolution(width, height, fullscreenMode, s_Rate);
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, s_Rate);
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, s_Rate);
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
