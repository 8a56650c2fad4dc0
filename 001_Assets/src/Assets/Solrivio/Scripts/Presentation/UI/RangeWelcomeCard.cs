using UnityEngine;
using TMPro;

namespace Solrivio.Game
{
    /// <summary>
    /// One-line how-to card shown when a player enters The Range: once per profile
    /// on arrival, and on every confirm at the board. Closes after a timeout
    /// or on a key press.
    /// </summary>
    public sealed class RangeWelcomeCard
    {
        public const float ShowSeconds = 12f;
        public const float KeyGraceSeconds = 0.35f;

        public bool Showing { get; private set; }
        public float ShownAt { get; private set; }
        public int TimesShown { get; private set; }

        public static bool SeenOnThisProfile()
        {
            return Prefs.GetInt("solrivio.stats.range.welcome.seen", 0) != 0;
        }

        public bool Arrive(bool unattended, float now)
        {
            if (unattended || SeenOnThisProfile())
            {
                return false;
            }

            Show(now);
            return true;
        }

        public bool AtBoard(bool unattended, float now)
        {
            if (unattended)
            {
                return false;
            }

            Show(now);
            return true;
        }

        public void Tick(float now, bool anyKeyPressed, bool unattended)
        {
            if (!Showing)
            {
                return;
            }

            float age = now - ShownAt;
            if (unattended || age >= ShowSeconds || age < 0f)
            {
                Showing = false;
                return;
            }

            if (anyKeyPressed && age >= KeyGraceSeconds)
            {
                Showing = false;   // dismissed by any key press after the grace period
            }
        }

        void Show(float now)
        {
            Showing = true;
            ShownAt = now;
            TimesShown++;
            MarkSeen();
        }

        static void MarkSeen()
        {
            if (SeenOnThisProfile())
            {
                return;
            }

            // Only test stores and sessions that allow stat writes record the flag.
            if (!Prefs.IsTestStore && !PlayerStats.WritesAllowed(false, Application.isEditor, Application.isPlaying))
            {
                return;
            }

            Prefs.SetInt("solrivio.stats.range.welcome.seen", 1);
            Prefs.Save();
        }

        public static string KeyLine(string tuningKey)
        {
            return (string.IsNullOrEmpty(tuningKey) ? "F1" : tuningKey) + " opens the tuning panel.";
        }

        public static string Text(string tuningKey)
        {
            return "<size=125%>THE RANGE</size>\n"
                + "Lanes ahead: every hit shows its damage and time to kill.\n"
                + "Weapon wall behind you. Signs lead to every station.\n"
                + KeyLine(tuningKey);
        }
    }
}
