using System;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One player's history, played out: two dozen fixed match rows, folded into a profile
    /// through the ordinary replay.
    ///
    /// <para><b>Installed, not shipped.</b> The fixture is only ever written under a QA prefs
    /// namespace, and <see cref="Restore"/> puts back whatever was there before.</para>
    /// </summary>
    public static partial class ProfileFixture
    {
        public const string ShownName = "PLAYER";

        public const int MatchCount = 24;

        public const int HoursApart = 14;

        public const float LongestAwpKill = 71.4f;

        /// <summary>Outcome codes in the log's own vocabulary.</summary>
        private const int W = 1, L = 0, D = 2;
        /// <summary>Mode codes in the log's own vocabulary.</summary>
        private const int Ffa = 0, Tdm = 1, Kc = 2;

        private const string Ship = "Shipment", Rust = "Rust", Nuke = "Nuketown";

        private const int LongestRow = 16;

        private const float PrimaryShare = 0.85f;

        private const float HitsAwayFactor = 1.25f;

        // ------------------------------------------------------------ unit tables

        /// <summary>
        /// The class's primary or secondary gun. A missing class or an out-of-range gun
        /// falls back to the rifle for a primary and the pistol for a secondary.
        /// </summary>
        private static WeaponId Gun(ClassDef[] classes, int cls, bool primary)
        {
            var c = classes != null && cls >= 0 && cls < classes.Length ? classes[cls] : null;
            var gun = c == null ? -1 : primary ? c.PrimaryGun : c.SecondaryGun;
            if (gun < 0 || gun >= 11) return primary ? WeaponId.Ak47 : WeaponId.Glock;
            return (WeaponId)gun;
        }

        /// <summary>
        /// Hits per kill and accuracy for one gun: hits per kill read exactly, shots fired
        /// follow from the accuracy.
        /// </summary>
        private static void GunHabits(WeaponId w, out float hitsPerKill, out float accuracy)
        {
            switch (w)
            {
                case WeaponId.Ak47:        hitsPerKill = 4;  accuracy = 0.235f; break;
                case WeaponId.Ar15:        hitsPerKill = 4;  accuracy = 0.25f;  break;
                case WeaponId.Glock:       hitsPerKill = 6;  accuracy = 0.20f;  break;
                case WeaponId.Shotgun:     hitsPerKill = 4;  accuracy = 0.24f;  break;
                case WeaponId.Awp:         hitsPerKill = 2;  accuracy = 0.30f;  break;
                case WeaponId.DesertEagle: hitsPerKill = 1.25f; accuracy = 0.50f; break;
                case WeaponId.Knife:       hitsPerKill = 9;  accuracy = 0.40f;  break;
                case WeaponId.Mp5:         hitsPerKill = 5;  accuracy = 0.22f;  break;
                case WeaponId.Mp9:         hitsPerKill = 6;  accuracy = 0.19f;  break;
                case WeaponId.Mac10:       hitsPerKill = 5;  accuracy = 0.21f;  break;
                default:                   hitsPerKill = 4;  accuracy = 0.22f;  break;
            }
        }

        /// <summary>
        /// The gun's longest kill on this map, metres: a per-map distance for each group of
        /// guns, with a small jitter by row. Pure of row order, so the same row always
        /// gives the same distance.
        /// </summary>
        private static float Longest(string map, WeaponId w, int row)
        {
            float clear, smg, far, close, other;
            if (map == Rust) { clear = 44f; smg = 31f; far = 64f; close = 12f; other = 22f; }
            else if (map == Nuke) { clear = 41f; smg = 28f; far = 57f; close = 11f; other = 19f; }
            else { clear = 29f; smg = 22f; far = 32f; close = 10f; other = 16f; }
            float longest;
            switch (w)
            {
                case WeaponId.Ak47:
                case WeaponId.Ar15:
                    longest = clear;
                    break;
                case WeaponId.Mp5:
                case WeaponId.Mp9:
                case WeaponId.Mac10:
                    longest = smg;
                    break;
                case WeaponId.DesertEagle:
                    longest = far;
                    break;
                case WeaponId.Knife:
                    longest = close;
                    break;
                default:
                    longest = other;
                    break;
            }
            var jitter = row * 37 % 30 / 10f - 1.5f; // ±1.5 m, the same on every game
            return (float)Math.Round(longest + jitter, 1);
        }

        private static string ModeCode(int mode)
        {
            if (mode == Ffa) return "FFA";
            var modes = ModeRules.All;
            for (var m = 0; m < modes.Count; m++)
            {
                if (mode == Tdm ? modes[m].HasTeams && !modes[m].UsesTags : modes[m].UsesTags) return modes[m].Code;
            }
            return "KC";
        }

        /// <summary>
        /// Twenty-four match summaries, one per row.
        /// Deterministic: the same list on every run.
        /// </summary>
        public static MatchSummary[] Matches()
        {
            var cfg = GameConfig.Default();
            var classes = ClassDefs.Default();
            var result = new MatchSummary[Rows.Length];
            for (var i = 0; i < Rows.Length; i++) result[i] = Summary(Rows[i], i, cfg, classes);
            return result;
        }

        /// <summary>
        /// One gun's bullets in a match, fired and landed, with its kills, headshots and
        /// longest kill added to the match's per-weapon tally.
        /// </summary>
        private static void Tally(MatchStats st, WeaponId w, int kills, int headshots, string map, int row)
        {
            if (kills <= 0) return;
            GunHabits(w, out var hitsPerKill, out var accuracy);
            var hits = (int)MathF.Floor(kills * hitsPerKill * HitsAwayFactor + 0.5f);
            var fired = (int)MathF.Floor(hits / accuracy + 0.5f);
            var tally = st.ByWeapon[(int)w];
            tally.Kills += kills;
            tally.Headshots += Math.Max(0, headshots);
            tally.BulletsHit += hits;
            tally.BulletsFired += fired;
            tally.LongestKill = Math.Max(tally.LongestKill, Longest(map, w, row));
            st.ByWeapon[(int)w] = tally;
        }

        /// <summary>Folds `Matches()` through the ordinary replay — one record, in one place.</summary>
        public static ProfileData Build()
        {
            var p = new ProfileData();
            var list = Matches();
            for (var i = 0; i < list.Length; i++) ProfileBook.Fold(p, list[i]);
            return p;
        }

        /// <summary>When the first match of the fixture was played, UTC.</summary>
        public static readonly System.DateTime FirstMatchUtc =
            new System.DateTime(2026, 9, 21, 18, 0, 0, DateTimeKind.Utc);

        private static readonly Row[] Rows =
        {
            new Row(Ship, Ffa, W, 18, 10, 2, 5, 0, 0, 6, 0, 540f, 0, 0),
            new Row(Rust, Tdm, L, 14, 12, 3, 4, 1, 0, 4, 1, 600f, 0, 0),
            new Row(Ship, Ffa, W, 20, 11, 1, 6, 0, 0, 7, 0, 510f, 0, 0),
            new Row(Nuke, Ffa, L, 12, 13, 2, 3, 0, 0, 3, 2, 600f, 0, 0),
            new Row(Rust, Ffa, W, 19, 11, 3, 5, 1, 0, 6, 5, 585f, 0, 0),
            new Row(Ship, Tdm, W, 16, 9, 4, 4, 0, 1, 5, 0, 600f, 0, 0),
            new Row(Rust, Tdm, L, 13, 11, 3, 4, 0, 0, 4, 4, 600f, 0, 0),
            new Row(Ship, Ffa, W, 21, 13, 2, 6, 1, 0, 8, 0, 495f, 0, 0),
            new Row(Nuke, Tdm, W, 15, 10, 3, 4, 0, 0, 5, 1, 600f, 0, 0),
            new Row(Rust, Kc, L, 12, 11, 4, 3, 1, 0, 3, 3, 600f, 7, 3),
            new Row(Ship, Ffa, W, 22, 12, 1, 7, 0, 0, 9, 0, 470f, 0, 0),
            new Row(Rust, Ffa, D, 16, 12, 2, 5, 0, 0, 5, 5, 600f, 0, 0),
            new Row(Ship, Ffa, L, 17, 13, 2, 5, 1, 0, 5, 2, 600f, 0, 0),
            new Row(Nuke, Tdm, W, 14, 9, 3, 4, 0, 0, 6, 0, 600f, 0, 0),
            new Row(Rust, Tdm, W, 18, 10, 4, 5, 0, 0, 7, 1, 600f, 0, 0),
            new Row(Ship, Ffa, W, 30, 12, 1, 9, 1, 0, 12, 0, 455f, 0, 0),
            new Row(Rust, Ffa, L, 15, 12, 2, 4, 0, 0, 4, 5, 600f, 0, 0),
            new Row(Ship, Kc, W, 17, 10, 4, 5, 1, 0, 6, 4, 600f, 6, 2),
            new Row(Nuke, Ffa, W, 20, 11, 2, 6, 0, 1, 7, 0, 560f, 0, 0),
            new Row(Rust, Tdm, L, 11, 12, 3, 3, 0, 0, 3, 3, 600f, 0, 0),
            new Row(Ship, Ffa, W, 21, 11, 2, 7, 1, 0, 8, 0, 500f, 0, 0),
            new Row(Ship, Tdm, W, 17, 9, 3, 5, 0, 0, 6, 1, 600f, 0, 0),
            new Row(Rust, Ffa, L, 14, 12, 2, 4, 1, 0, 4, 6, 600f, 0, 0),
            new Row(Ship, Ffa, W, 20, 11, 3, 6, 0, 0, 7, 2, 535f, 0, 0),
        };

        /// <summary>One match as the fixture records it.</summary>
        private struct Row
        {
            public string Map;
            public int Mode;
            public int Result;       // W / L / D

            public int Kills, Deaths, Assists, Headshots, Frags, Knife, Streak, Class;
            public float Seconds;
            public int Confirms, Denies;

            public Row(string map, int mode, int result, int kills, int deaths, int assists,
                        int headshots, int frags, int knife, int streak, int cls, float seconds,
                        int confirms = 0, int denies = 0)
            {
                Map = map; Mode = mode; Result = result;
                Kills = kills; Deaths = deaths; Assists = assists; Headshots = headshots;
                Frags = frags; Knife = knife; Streak = streak; Class = cls; Seconds = seconds;
                Confirms = confirms; Denies = denies;
            }
        }

        // -------------------------------------------------------------- page demo

        /// <summary>What `Install` replaced: the stored profile blob and the displayed name.</summary>
        public struct Saved
        {
            public bool Installed, HadProfile;
            public string Profile, Name;
        }

        /// <summary>True when `ns` is a QA namespace — the only place this ever writes.</summary>
        public static bool CanInstallIn(string ns) => FirstLaunchCheck.IsQaNamespace(ns);

        /// <summary>
        /// Installs `Build()` as the local profile and names them `PLAYER`, keeping what
        /// was there. REFUSED unless the prefs namespace is a QA namespace: a player must
        /// never find their own profile overwritten.
        /// </summary>
        public static bool Install(out Saved saved)
        {
            saved = default;
            var ns = Prefs.Namespace;
            if (!CanInstallIn(ns))
            {
                Debug.LogWarning($"[Solrivio] ProfileFixture: refused in prefs namespace '{ns}': the demo profile is only ever installed under a qa namespace");
                return false;
            }
            saved.HadProfile = Prefs.HasKey("solrivio.profile.v2");
            saved.Profile = Prefs.GetString("solrivio.profile.v2", "");
            saved.Name = MatchSettings.PlayerName;

            Prefs.SetString("solrivio.profile.v2", UnityEngine.JsonUtility.ToJson(Build()));
            PlayerStats.LoadProfile();
            MatchSettings.PlayerName = ShownName;
            ProfilePage.ForgetLastSeen();
            saved.Installed = true;
            return true;
        }

        /// <summary>Puts back what `Install` took. Only under a QA namespace, whatever the flag says.</summary>
        public static void Restore(Saved saved)
        {
            if (!saved.Installed || !CanInstallIn(Prefs.Namespace)) return;
            if (saved.HadProfile) Prefs.SetString("solrivio.profile.v2", saved.Profile ?? "");
            else Prefs.DeleteKey("solrivio.profile.v2");
            PlayerStats.LoadProfile();
            MatchSettings.PlayerName = saved.Name;
            ProfilePage.ForgetLastSeen();
        }
    }
}
