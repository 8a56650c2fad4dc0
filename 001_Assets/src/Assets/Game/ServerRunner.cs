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
    }
}
