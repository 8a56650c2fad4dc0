using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The randomly generated callsign a player gets when they never picked one,
    /// such as "IronBadger" or "SwiftOtter".
    ///
    /// Two word lists and their cross product — 32 by 32 is 1024 reachable
    /// names, so two players can still draw the same callsign.
    /// </summary>
    public static class Callsigns
    {
        /// <summary>The name's seed, kept so a relaunch hands back the SAME
        /// callsign rather than a fresh roll each time the game opens.</summary>
        public const string SeedPref = "solrivio.callsign.seed";

        public static readonly string[] Adjectives =
        {
            "Iron", "Swift", "Silent", "Rapid", "Brave",
            "Steel", "Lucky", "Rogue", "Bold", "Frosty",
            "Dusty", "Amber", "Cobalt", "Crimson", "Golden",
            "Silver", "Shadow", "Stormy", "Quiet", "Sharp",
            "Blazing", "Atomic", "Turbo", "Nimble", "Wild",
            "Grim", "Neon", "Hyper", "Jade", "Rusty",
            "Sly", "Arctic",
        };

        public static readonly string[] Animals =
        {
            "Otter", "Falcon", "Wolf", "Badger", "Viper",
            "Raven", "Hawk", "Fox", "Lynx", "Cobra",
            "Bison", "Moose", "Panda", "Tiger", "Shark",
            "Eagle", "Mantis", "Hornet", "Gecko", "Jackal",
            "Puma", "Rhino", "Walrus", "Heron", "Marten",
            "Osprey", "Bobcat", "Coyote", "Ferret", "Mamba",
            "Yak", "Orca",
        };

        /// <summary>How many names <see cref="At"/> can return.</summary>
        public static int Count { get { return Adjectives.Length * Animals.Length; } }

        /// <summary>The first name of the band.</summary>
        public static string Preview { get { return At(0, 0); } }

        /// <summary>The name at a pair of word indices; both wrap into their list.</summary>
        /// <returns>the displayed callsign</returns>
        public static string At(int adjective, int animal)
        {
            int a = Wrap(adjective, Adjectives.Length);
            int b = Wrap(animal, Animals.Length);
            return Adjectives[a] + Animals[b];
        }

        /// <summary>The name a seed names.</summary>
        public static string Make(int seed)
        {
            uint mixed = Mix(seed);
            return At(
                (int)(mixed % (uint)Adjectives.Length),
                (int)((mixed / (uint)Adjectives.Length) % (uint)Animals.Length));
        }

        /// <summary>Scrambles a seed so that any value, 0 included, spreads across the band.</summary>
        public static uint Mix(int seed)
        {
            int m = (seed ^ (int)((uint)seed >> 16)) * unchecked((int)0x7FEB352D);
            m = (m ^ (int)((uint)m >> 15)) * unchecked((int)0x846CA68B);
            return (uint)(m ^ (int)((uint)m >> 16));
        }

        /// <summary>A new seed from the clock; every call draws afresh.</summary>
        public static int NewSeed()
        {
            long ticks = System.DateTime.UtcNow.Ticks;
            return (int)ticks ^ (int)(ticks >> 32);
        }

        /// <summary>
        /// This install's callsign, given its Prefs seed — drawing one when none
        /// is stored, and storing it when <paramref name="save"/> is set.
        /// </summary>
        public static string ForInstall(bool save)
        {
            int seed;
            if (Prefs.HasKey(SeedPref))
            {
                seed = Prefs.GetInt(SeedPref, 0);
            }
            else
            {
                seed = NewSeed();
                if (save)
                {
                    Prefs.SetInt(SeedPref, seed);
                    Prefs.Save();
                }
            }
            return Make(seed);
        }

        static int Wrap(int i, int n)
        {
            int r = i % n;
            return r < 0 ? r + n : r;
        }
    }
}
