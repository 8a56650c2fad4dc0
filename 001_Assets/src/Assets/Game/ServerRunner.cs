using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// The dedicated server's launch: `--server` makes this process serve
    /// matches rather than play them.
    public sealed class ServerRunner : MonoBehaviour
    {
        public const string ServerFlag = "--server";

        /// True when the command line asks this process to serve.
        public static bool ServerRequested()
        {
            string[] args = Environment.GetCommandLineArgs();
            return args != null && Array.IndexOf(args, ServerFlag) >= 0;
        }

        /// When this machine booted, to the second the uptime clock allows;
        /// null where there is no uptime to read.
        public static DateTime? SystemBootUtc()
        {
            long up = Environment.TickCount64;
            if (up <= 0) return null;
            return DateTime.UtcNow - TimeSpan.FromMilliseconds(up);
        }
    }
}
