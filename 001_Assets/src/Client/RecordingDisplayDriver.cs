using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The headless driver: a desktop and an offered list the caller writes down,
    /// and every request recorded instead of forwarded, so a test can prove a
    /// request was made and with what.
    /// </summary>
    public sealed class RecordingDisplayDriver : IDisplayDriver
    {
        public int DesktopWidth { get; set; }
        public int DesktopHeight { get; set; }
        public RefreshRate DesktopRefresh { get; set; }
        public Resolution[] Resolutions { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public FullScreenMode WindowMode { get; set; }
        public readonly List<Request> Requests = new List<Request>();

        public RecordingDisplayDriver(int desktopWidth, int desktopHeight,
            uint desktopHz)
        {
            DesktopWidth = desktopWidth;
            DesktopHeight = desktopHeight;
            DesktopRefresh = Hz(desktopHz);
            Resolutions = new Resolution[0];
            WindowWidth = desktopWidth;
            WindowHeight = desktopHeight;
            WindowMode = FullScreenMode.FullScreenWindow;
        }

        /// <summary>Another width/height/rate the screen offers.</summary>
        public RecordingDisplayDriver Offer(int width, int height, uint hz)
        {
            Resolution extra = default;
            extra.width = width;
            extra.height = height;
            extra.refreshRateRatio = Hz(hz);
            Resolution[] grown = new Resolution[Resolutions.Length + 1];
            Array.Copy(Resolutions, grown, Resolutions.Length);
            grown[Resolutions.Length] = extra;
            Resolutions = grown;
            return this;
        }

        /// <summary>A whole-number refresh rate as an exact rational.</summary>
        public static RefreshRate Hz(uint hz)
        {
            return new RefreshRate { numerator = hz, denominator = 1u };
        }

        /// <summary>The last request made, null if none.</summary>
        public Request? Last
        {
            get
            {
                return Requests.Count > 0 ? Requests[Requests.Count - 1] : (Request?)null;
            }
        }

        public void SetResolution(int width, int height, FullScreenMode mode,
            RefreshRate refresh)
        {
            Request request = new Request();
            request.Width = width;
            request.Height = height;
            request.Mode = mode;
            request.Refresh = refresh;
            Requests.Add(request);
            WindowWidth = width;
            WindowHeight = height;
            WindowMode = mode;
        }

        /// <summary>One recorded <c>Screen.SetResolution</c>.</summary>
        public struct Request
        {
            public int Width;
            public int Height;
            public FullScreenMode Mode;
            public RefreshRate Refresh;

            /// <summary>For assertion messages: what the call asked for, as it reads.</summary>
            public override string ToString()
            {
                return Mode + " " + Width + "x" + Height + " @"
                    + Refresh.value.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }
    }
}
