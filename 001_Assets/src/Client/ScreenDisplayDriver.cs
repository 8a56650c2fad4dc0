using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The real driver: the desktop's size from the main window's display info,
    /// falling back to a saved size, <c>Display.main</c> or the largest offered
    /// resolution; the offered resolutions from <c>Screen.resolutions</c>; and the
    /// mode through <c>Screen.SetResolution</c>.
    /// </summary>
    public sealed class ScreenDisplayDriver : IDisplayDriver
    {
        public int DesktopWidth
        {
            get
            {
                Measure();
                return _knownWidth;
            }
        }

        public int DesktopHeight
        {
            get
            {
                Measure();
                return _knownHeight;
            }
        }

        /// <summary>
        /// Takes the display's size while the window is not in exclusive full
        /// screen and the display reports one; otherwise keeps what is known, or
        /// works it out once with <see cref="BootDesktop"/>.
        /// </summary>
        private void Measure()
        {
            if (Screen.fullScreenMode != FullScreenMode.ExclusiveFullScreen)
            {
                DisplayInfo info = Screen.mainWindowDisplayInfo;
                if (info.width > 0 && info.height > 0)
                {
                    // Only a real measurement is worth writing down.
                    if (info.width != _knownWidth || info.height != _knownHeight)
                    {
                        Remember(info.width, info.height);
                    }
                    _knownWidth = info.width;
                    _knownHeight = info.height;
                    return;
                }
            }
            if (_knownWidth > 0)
            {
                return;
            }
            Vector2Int desk = BootDesktop(
                Screen.resolutions,
                Display.main.systemWidth, Display.main.systemHeight,
                Prefs.GetInt(LastDesktopWidthKey, 0),
                Prefs.GetInt(LastDesktopHeightKey, 0));
            _knownWidth = desk.x;
            _knownHeight = desk.y;
        }

        /// <summary>The desktop size last measured.</summary>
        public const string LastDesktopWidthKey = "solrivio.display.lastdesktop.width";
        public const string LastDesktopHeightKey = "solrivio.display.lastdesktop.height";
        private int _knownWidth;
        private int _knownHeight;

        /// <summary>
        /// The main window's display refresh rate, or the current resolution's when
        /// the display reports none.
        /// </summary>
        public RefreshRate DesktopRefresh
        {
            get
            {
                RefreshRate measured = Screen.mainWindowDisplayInfo.refreshRate;
                if (measured.denominator == 0 || measured.numerator == 0)
                {
                    return Screen.currentResolution.refreshRateRatio;
                }
                return measured;
            }
        }

        public Resolution[] Resolutions
        {
            get
            {
                return Screen.resolutions;
            }
        }

        public int WindowWidth
        {
            get
            {
                return Screen.width;
            }
        }

        public int WindowHeight
        {
            get
            {
                return Screen.height;
            }
        }

        public FullScreenMode WindowMode
        {
            get
            {
                return Screen.fullScreenMode;
            }
        }

        public void SetResolution(int width, int height, FullScreenMode mode,
            RefreshRate refresh)
        {
            if (!Application.isPlaying)
            {
                return;
            }
            Screen.SetResolution(width, height, mode, refresh);
        }

        /// <summary>
        /// The desktop's size when nothing has measured it: the saved size if the
        /// screen still offers it, else the system size, and the largest listed
        /// option only if neither answer exists.
        /// </summary>
        public static Vector2Int BootDesktop(Resolution[] listed,
            int systemW, int systemH, int savedW, int savedH)
        {
            if (savedW > 0 && savedH > 0 && listed != null)
            {
                for (int i = 0; i < listed.Length; i++)
                {
                    if (listed[i].width == savedW && listed[i].height == savedH)
                    {
                        return new Vector2Int(savedW, savedH);
                    }
                }
            }
            if (systemW > 0 && systemH > 0)
            {
                return new Vector2Int(systemW, systemH);
            }
            int bestW = 0;
            int bestH = 0;
            if (listed != null)
            {
                for (int i = 0; i < listed.Length; i++)
                {
                    if ((long)listed[i].width * listed[i].height > (long)bestW * bestH)
                    {
                        bestW = listed[i].width;
                        bestH = listed[i].height;
                    }
                }
            }
            return new Vector2Int(bestW, bestH);
        }

        /// <summary>
        /// Saves a measured desktop size when it differs from the saved one.
        /// </summary>
        private static void Remember(int w, int h)
        {
            if (!Application.isPlaying)
            {
                return;
            }
            if (Prefs.GetInt(LastDesktopWidthKey, 0) == w
                && Prefs.GetInt(LastDesktopHeightKey, 0) == h)
            {
                return;
            }
            Prefs.SetInt(LastDesktopWidthKey, w);
            Prefs.SetInt(LastDesktopHeightKey, h);
        }
    }
}
