using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Solrivio.Game
{
    /// How the game window runs: the stored display mode and size, the
    /// resolution rows the settings screen offers for each mode, and
    /// applying the stored choice to the display.
    ///
    /// The stored mode values are the game's own (borderless,
    /// exclusive, windowed), not Unity's FullScreenMode numbers.
    public static class DisplaySettings
    {
        /// Stored mode values, as written to Prefs.
        public const int Borderless = 0;
        public const int Exclusive = 1;
        public const int Windowed = 2;
        /// A size request the driver has not reported back yet. The
        /// engine may apply a SetResolution some frames later, so the
        /// request is held until the window agrees with it or
        /// PendingFrames have passed. Cleared the moment the window
        /// agrees.
        private static Target? _pending;
        private static IDisplayDriver _pendingDriver;
        private static int _pendingFrame;
        /// Frames to hold a size before accepting the driver's answer.
        private const int PendingFrames = 30;

        public static IDisplayDriver Driver
        {
            get
            {
                if (_testDrivers.Count > 0)
                    return _testDrivers[_testDrivers.Count - 1];
                return Real;
            }
        }

        /// The driver the game uses while `driver` is alive. The window
        /// is one global nobody owns, and a test rides it — it must hand
        /// it back the way it found it. Nestable.
        public static IDisposable UseDriverForTests(IDisplayDriver driver)
        {
            if (driver == null)
                throw new ArgumentNullException("driver");
            _testDrivers.Add(driver);
            return new DriverScope(driver);
        }

        /// The real screen; tests push their own drivers on top of it.
        private static readonly ScreenDisplayDriver Real = new ScreenDisplayDriver();
        private static readonly List<IDisplayDriver> _testDrivers = new List<IDisplayDriver>();

        private sealed class DriverScope : IDisposable
        {
            public DriverScope(IDisplayDriver driver) { _driver = driver; }

            public void Dispose()
            {
                if (_driver == null)
                    return;
                _testDrivers.Remove(_driver);
                _driver = null;
            }

            private IDisplayDriver _driver;
        }

        public static int StoredMode()
        {
            // Clamped to a known mode, so a hand-edited Prefs value
            // cannot reach the display.
            return Mathf.Clamp(Prefs.GetInt("solrivio.display.mode", Borderless), Borderless, Windowed);
        }

        /// The player's chosen pixel size. 0 means AUTO — the game
        /// derives the size from the desktop.
        public static int StoredWidth()
        {
            return Mathf.Max(0, Prefs.GetInt("solrivio.display.width", 0));
        }

        public static int StoredHeight()
        {
            return Mathf.Max(0, Prefs.GetInt("solrivio.display.height", 0));
        }

        public struct Snapshot
        {
            public int Mode;
            public int Width;
            public int Height;
        }

        /// The stored display choice, as it stands: what restart keeps
        /// and what a test carries across an in-session re-apply.
        public static Snapshot Capture()
        {
            return new Snapshot { Mode = StoredMode(), Width = StoredWidth(), Height = StoredHeight() };
        }

        public static void Restore(Snapshot s)
        {
            Prefs.SetInt("solrivio.display.mode", Mathf.Clamp(s.Mode, Borderless, Windowed));
            Prefs.SetInt("solrivio.display.width", Mathf.Max(0, s.Width));
            Prefs.SetInt("solrivio.display.height", Mathf.Max(0, s.Height));
            VideoSettings.Apply("solrivio.display.mode", s.Mode);
        }

        /// The resolution rows the settings screen draws, in the order
        /// Options lists them, so the screen and the writer read the
        /// same list.
        public static string[] ResolutionLabels()
        {
            List<Option> list = Options(StoredMode(), Driver, StoredWidth(), StoredHeight());
            string[] labels = new string[list.Count];
            for (int i = 0; i < labels.Length; i++)
                labels[i] = list[i].Label;
            return labels;
        }

        /// Where the resolution slider sits: the row the stored size
        /// resolves to under the stored mode (see IndexOf).
        public static float ReadResolutionIndex()
        {
            return IndexOf(StoredMode(), Driver, StoredWidth(), StoredHeight());
        }

        /// The resolution slider's drop. Stores the size of the row the
        /// current list puts at that index; AUTO rows store 0.
        public static void WriteResolutionIndex(float index)
        {
            List<Option> options = Options(StoredMode(), Driver, StoredWidth(), StoredHeight());
            if (options.Count == 0)
                return;
            Option picked = options[Mathf.Clamp(Mathf.RoundToInt(index), 0, options.Count - 1)];
            Prefs.SetInt("solrivio.display.width", picked.Auto ? 0 : picked.Width);
            Prefs.SetInt("solrivio.display.height", picked.Auto ? 0 : picked.Height);
            VideoSettings.Apply("solrivio.display.width", index);
        }

        /// Apply the stored choice to the window. False if no screen
        /// is reporting.
        public static bool ApplySaved()
        {
            return ApplyMode(StoredMode());
        }

        /// Apply the stored size under `mode`. If the window does not
        /// report the requested size at once, the request is held as
        /// pending (see IsPending).
        public static bool ApplyMode(int mode)
        {
            IDisplayDriver d = Driver;
            Target t = TargetFor(mode, StoredWidth(), StoredHeight(), d);
            if (t.Width <= 0 || t.Height <= 0)
                return false; // no live surface yet; nothing to size against

            d.SetResolution(t.Width, t.Height, t.Mode, t.Refresh);
            // What the display reports right now. The change may land
            // on a later frame, so a mismatch arms the settle hold.
            bool immediate = d.WindowWidth == t.Width && d.WindowHeight == t.Height
                && d.WindowMode == t.Mode;
            _pending = immediate ? (Target?)null : t;
            _pendingDriver = immediate ? null : d;
            _pendingFrame = UnityEngine.Time.frameCount;
            return true;
        }

        /// The fullscreen toggle: a windowed display goes to
        /// borderless, anything else to windowed.
        public static int ToggledMode(FullScreenMode live)
        {
            return live == FullScreenMode.Windowed
                ? Borderless
                : Windowed;
        }

        /// The monitor's resolutions with the refresh-rate variants of
        /// one pixel size merged to ONE entry per size, keeping the
        /// fastest rate. The largest size comes first.
        public static List<Resolution> Distinct(Resolution[] raw)
        {
            List<Resolution> list = new List<Resolution>();
            if (raw == null)
                return list;
            for (int i = 0; i < raw.Length; i++)
            {
                Resolution r = raw[i];
                if (r.width <= 0 || r.height <= 0)
                    continue;
                int found = -1;
                for (int j = 0; j < list.Count; j++)
                {
                    if (list[j].width == r.width && list[j].height == r.height)
                    {
                        found = j;
                        break;
                    }
                }
                if (found < 0)
                    list.Add(r);
                else if (r.refreshRateRatio.value > list[found].refreshRateRatio.value)
                    list[found] = r;
            }
            list.Sort(delegate(Resolution a, Resolution b)
            {
                long pa = (long)a.width * a.height;
                long pb = (long)b.width * b.height;
                return pa != pb ? pb.CompareTo(pa) : b.width.CompareTo(a.width);
            });
            return list;
        }

        /// The windowed default from the desktop: 75% of each axis,
        /// rounded down to an even number, at least 2.
        public static Vector2Int WindowedDefault(int desktopWidth, int desktopHeight)
        {
            int w = Mathf.FloorToInt(desktopWidth * 0.75f) & ~1;
            int h = Mathf.FloorToInt(desktopHeight * 0.75f) & ~1;
            return new Vector2Int(Mathf.Max(2, w), Mathf.Max(2, h));
        }

        public static string SizeText(int w, int h)
        {
            return w.ToString(CultureInfo.InvariantCulture) + " x " + h.ToString(CultureInfo.InvariantCulture);
        }

        public struct Option
        {
            public string Label;
            public int Width;
            public int Height;
            public bool Auto;
            public bool Custom;
        }

        /// The settings screen's resolution rows for one mode — the
        /// SAME list IndexOf reads, so the slider and the stored size
        /// never disagree about what index N means.
        ///  - borderless: the native size only.
        ///  - exclusive: NATIVE, then the monitor's other sizes.
        ///  - windowed: AUTO (the 75% default), then the monitor's
        ///    sizes that fit the desktop, then a CUSTOM row when the
        ///    window or the stored size matches none of them.
        public static List<Option> Options(int mode, IDisplayDriver d, int storedW, int storedH)
        {
            List<Option> list = new List<Option>();
            int desktopW = d.DesktopWidth, desktopH = d.DesktopHeight;

            if (mode == Borderless)
            {
                list.Add(new Option { Label = "NATIVE (" + SizeText(desktopW, desktopH) + ")",
                    Width = desktopW, Height = desktopH, Auto = true });
                return list;
            }

            List<Resolution> live = Distinct(d.Resolutions);

            if (mode == Exclusive)
            {
                // NATIVE first, then the monitor's own list minus the
                // duplicate native row.
                list.Add(new Option { Label = "NATIVE (" + SizeText(desktopW, desktopH) + ")",
                    Width = desktopW, Height = desktopH, Auto = true });
                for (int i = 0; i < live.Count; i++)
                {
                    if (live[i].width == desktopW && live[i].height == desktopH)
                        continue;
                    list.Add(new Option { Label = SizeText(live[i].width, live[i].height),
                        Width = live[i].width, Height = live[i].height });
                }
                return list;
            }

            // Windowed: AUTO first, then the live sizes that fit the
            // desktop, without the native and AUTO sizes.
            Vector2Int win = WindowedDefault(desktopW, desktopH);
            list.Add(new Option { Label = "AUTO (" + SizeText(win.x, win.y) + ")",
                Width = win.x, Height = win.y, Auto = true });
            for (int i = 0; i < live.Count; i++)
            {
                int w = live[i].width, h = live[i].height;
                if (w > desktopW || h > desktopH)
                    continue;
                if ((w == desktopW && h == desktopH) || (w == win.x && h == win.y))
                    continue;
                list.Add(new Option { Label = SizeText(w, h), Width = w, Height = h });
            }
            // CUSTOM: a settled window sitting at a size other than
            // the one the stored choice resolves to names that size;
            // otherwise a stored size that fits the desktop but is not
            // one of the rows above does.
            int drawn = 0, drawnH = 0;
            bool hasDrawn = false;
            DisplaySettings.Target headTarget = TargetFor(Windowed, storedW, storedH, d);
            if (d.WindowMode == FullScreenMode.Windowed && !IsPending(d)
                && (d.WindowWidth != headTarget.Width || d.WindowHeight != headTarget.Height)
                && d.WindowWidth > 0 && d.WindowHeight > 0)
            {
                drawn = d.WindowWidth;
                drawnH = d.WindowHeight;
                hasDrawn = true;
            }
            else if (storedW > 0 && storedH > 0
                && Find(list, storedW, storedH) < 0
                && storedW <= desktopW && storedH <= desktopH)
            {
                drawn = storedW;
                drawnH = storedH;
                hasDrawn = true;
            }
            if (hasDrawn && Find(list, drawn, drawnH) < 0)
                list.Add(new Option { Label = "CUSTOM (" + SizeText(drawn, drawnH) + ")",
                    Width = drawn, Height = drawnH, Custom = true });

            return list;
        }

        /// Which row the stored size sits on under `mode`. Under
        /// windowed, a settled window on a CUSTOM row selects that
        /// row. A stored size no longer offered falls back to the
        /// head row.
        public static int IndexOf(int mode, IDisplayDriver d, int storedW, int storedH)
        {
            List<Option> list = Options(mode, d, storedW, storedH);
            if (mode == Windowed && d.WindowMode == FullScreenMode.Windowed && !IsPending(d))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Custom
                        && list[i].Width == d.WindowWidth && list[i].Height == d.WindowHeight)
                        return i;
                }
            }
            if (storedW <= 0 || storedH <= 0)
                return 0; // AUTO rows: NATIVE or the windowed default

            for (int i = 1; i < list.Count; i++)
            {
                if (list[i].Width == storedW && list[i].Height == storedH)
                    return i;
            }

            // Unavailable under this mode — shown as the head row it
            // falls back to.
            return 0;
        }

        public struct Target
        {
            public int Width;
            public int Height;
            public FullScreenMode Mode;
            public RefreshRate Refresh;
        }

        /// The (mode, size, refresh) a stored choice resolves to.
        /// Exclusive takes the stored size if the monitor offers it,
        /// else native, at the fastest refresh listed for that size.
        /// Windowed takes the stored size if it fits the desktop, else
        /// the windowed default. Borderless takes the native size at
        /// the desktop's refresh.
        public static Target TargetFor(int mode, int storedW, int storedH, IDisplayDriver d)
        {
            int desktopW = d.DesktopWidth, desktopH = d.DesktopHeight;
            Target t = new Target();
            t.Refresh = d.DesktopRefresh;

            if (mode == Exclusive)
            {
                bool known = false;
                if (storedW > 0 && storedH > 0)
                {
                    List<Resolution> mine = Distinct(d.Resolutions);
                    for (int i = 0; i < mine.Count; i++)
                    {
                        if (mine[i].width == storedW && mine[i].height == storedH) { known = true; break; }
                    }
                }
                t.Width = known ? storedW : desktopW;
                t.Height = known ? storedH : desktopH;
                t.Mode = FullScreenMode.ExclusiveFullScreen;
                List<Resolution> candidates = Distinct(d.Resolutions);
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].width == t.Width && candidates[i].height == t.Height)
                    {
                        t.Refresh = candidates[i].refreshRateRatio;
                        break;
                    }
                }
                return t;
            }

            if (mode == Windowed)
            {
                bool fits = storedW > 0 && storedH > 0 && storedW <= desktopW && storedH <= desktopH;
                Vector2Int win = WindowedDefault(desktopW, desktopH);
                t.Width = fits ? storedW : win.x;
                t.Height = fits ? storedH : win.y;
                t.Mode = FullScreenMode.Windowed;
                return t;
            }

            t.Width = desktopW;
            t.Height = desktopH;
            t.Mode = FullScreenMode.FullScreenWindow;
            return t;
        }

        private static int Find(List<Option> list, int w, int h)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Width == w && list[i].Height == h)
                    return i;
            }
            return -1;
        }

        /// Whether a size request on `d` is still waiting on the
        /// driver. Cleared once the window agrees with it or
        /// PendingFrames have passed.
        private static bool IsPending(IDisplayDriver d)
        {
            if (!_pending.HasValue || !ReferenceEquals(d, _pendingDriver))
                return false;
            Target want = _pending.Value;
            if (d.WindowWidth == want.Width && d.WindowHeight == want.Height
                && d.WindowMode == want.Mode)
            {
                _pending = null; // the window agrees: the hold is over
                return false;
            }
            if (Time.frameCount - _pendingFrame > PendingFrames)
            {
                _pending = null; // held long enough: the driver's answer is the size
                return false;
            }
            return true;
        }
    }
}
