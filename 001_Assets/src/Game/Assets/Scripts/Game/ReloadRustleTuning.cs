using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Tuning for the reload rustle sound: how far into a reload it may first be
    /// seen and still play, and the least gap between two reloads that each rustle.
    /// </summary>
    [Serializable]
    public struct ReloadRustleTuning
    {
        [Tooltip("Seconds into a reload's first stage past which a reload first "
            + "seen is too late for the pouch (the ears joining a body mid-reload). "
            + "0.15: about 19 ticks, far past any late first look. Range 0..0.5.")]
        public float LateSeconds;

        [Tooltip("Seconds: a reload that stops and starts again inside this (a LAN "
            + "client's corrected tick) is the same reload and does not rustle "
            + "twice. 0.3: under any real cancel-and-reload, which needs a shot "
            + "between. Range 0..1.")]
        public float MinGapSeconds;

        public const float DefaultLateSeconds = 0.15f;
        public const float DefaultMinGapSeconds = 0.3f;

        public static ReloadRustleTuning Default => new ReloadRustleTuning
        {
            LateSeconds = DefaultLateSeconds,
            MinGapSeconds = DefaultMinGapSeconds,
        };
    }
}
