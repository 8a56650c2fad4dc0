// Stand-in for Unity: the screen, displays, cursor and machine of the headless player.
// The window is 1920x1080 at 60 Hz unless the game sets another resolution.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RefreshRate : IEquatable<RefreshRate>, IComparable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;

        public double value { get { return denominator == 0 ? 0.0 : (double)numerator / denominator; } }

        public bool Equals(RefreshRate other) { return value == other.value; }
        public int CompareTo(RefreshRate other) { return value.CompareTo(other.value); }
        public override string ToString() { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() { return width + " x " + height + " @ " + refreshRateRatio + "Hz"; }
    }

    public struct DisplayInfo
    {
        public ulong handle;
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    [Serializable]
    public struct RectInt
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int xMin, int yMin, int width, int height) { x = xMin; y = yMin; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        internal const int DesktopWidth = 1920;
        internal const int DesktopHeight = 1080;
        static readonly RefreshRate s_Hz = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width { get; private set; } = DesktopWidth;
        public static int height { get; private set; } = DesktopHeight;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Rect safeArea { get { return new Rect(0f, 0f, width, height); } }

        public static Resolution currentResolution
        {
            // This always reports the 1920x1080 desktop, even after SetResolution with a
            // full-screen mode. Unity reports the desktop only for a windowed player and gives the
            // screen's resolution in full screen.
            get { return new Resolution { width = DesktopWidth, height = DesktopHeight, refreshRateRatio = s_Hz }; }
        }

        public static Resolution[] resolutions
        {
            get
            {
                var list = new List<Resolution>();
                foreach (var wh in new[] { (1280, 720), (1600, 900), (DesktopWidth, DesktopHeight) })
                    list.Add(new Resolution { width = wh.Item1, height = wh.Item2, refreshRateRatio = s_Hz });
                return list.ToArray();
            }
        }

        public static DisplayInfo mainWindowDisplayInfo
        {
            get { return new DisplayInfo { width = DesktopWidth, height = DesktopHeight, refreshRate = s_Hz, name = "Headless", workArea = new RectInt(0, 0, DesktopWidth, DesktopHeight) }; }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size applies at once, so Screen.width already reads it in the same frame,
            // while Unity switches the resolution only when the current frame ends.
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            // The preferred refresh rate is ignored, and the stub keeps reporting 60 Hz whatever
            // is asked, while Unity uses the requested rate where the display supports it.
            SetResolution(width, height, fullscreenMode);
        }

    }

    public class Display
    {
        static readonly Display s_Main = new Display();

        public static Display[] displays { get; } = { s_Main };
        public static Display main { get { return s_Main; } }

        public int systemWidth { get { return Screen.DesktopWidth; } }
        public int systemHeight { get { return Screen.DesktopHeight; } }
        public int renderingWidth { get { return Screen.width; } }
        public int renderingHeight { get { return Screen.height; } }    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>The headless player has no graphics device.</summary>
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static DeviceType deviceType { get { return DeviceType.Desktop; } }
        public static BatteryStatus batteryStatus { get { return BatteryStatus.Unknown; } }
        public static float batteryLevel { get { return -1f; } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Null = 4,
        Direct3D11 = 2,
        Direct3D12 = 18,
        Metal = 16,
        OpenGLCore = 17,
        Vulkan = 21,
        WebGPU = 25
    }
}
