using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>Chosen optic per firearm, for the local player's rig only.</summary>
    // Change notification is an in-process Epoch bump: the weapon asks for its optic
    // when a slot is (re)equipped or the rig respawns, and compares the epoch to notice
    // a change made from a settings screen.
    public static class SightPrefs
    {
        /// <summary>
        /// Per-weapon key prefix. Renaming it drops every stored preference.
        /// </summary>
        public const string KeyPrefix = "solrivio.sight.v1.";

        /// <summary>
        /// The reticle tint's own key.
        /// </summary>
        public const string ReticleKey = "solrivio.reticle.v1";

        /// <summary>
        /// Bumped by every write made here, so a weapon that has already asked once
        /// notices the change without a global event. Starts at 0.
        /// </summary>
        public static int Epoch { get; private set; }

        public static string KeyFor(WeaponId id)
        {
            return KeyPrefix + id.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// A stored preference the weapon does not allow falls back to the red dot.
        /// Pure, so the fallback is testable without Prefs.
        /// </summary>
        public static SightKind Sanitise(WeaponId id, int stored)
        {
            if (stored == (int)SightKind.Holo && SightDefs.Allowed(id, SightKind.Holo))
            {
                return SightKind.Holo;
            }

            if (stored == (int)SightKind.Scope2_5 && SightDefs.Allowed(id, SightKind.Scope2_5))
            {
                return SightKind.Scope2_5;
            }

            return SightKind.RedDot;
        }

        /// <summary>What the local player would get if nothing overruled the rules.</summary>
        public static SightKind Get(WeaponId id)
        {
            string key = KeyFor(id);
            if (!Prefs.HasKey(key))
            {
                return SightKind.RedDot;
            }

            return Sanitise(id, Prefs.GetInt(key, (int)SightKind.RedDot));
        }

        /// <summary>
        /// Store a preference, sanitised. Returns the sanitised choice, which is what
        /// Get(id) answers from now on, so callers get the final answer in one call.
        /// </summary>
        public static SightKind Set(WeaponId id, SightKind kind)
        {
            if (kind == SightKind.Irons)
            {
                // The irons are the weapon's own sight, never a stored preference, so
                // "switch to irons" advances the epoch and stores nothing.
                Epoch++;
                return Get(id);
            }

            SightKind resolved = Sanitise(id, (int)kind);
            string key = KeyFor(id);
            if (resolved == SightKind.RedDot)
            {
                // The default is the ABSENCE of a key, so a fresh install never stores
                // a value.
                Prefs.DeleteKey(key);
            }
            else
            {
                Prefs.SetInt(key, (int)resolved);
            }

            Prefs.Save();
            Epoch++;
            return resolved;
        }

        public static void Reset(WeaponId id)
        {
            Prefs.DeleteKey(KeyFor(id));
            Prefs.Save();
            Epoch++;
        }

        /// <summary>
        /// Back to the red dot for every firearm (the first 11 weapon ids).
        /// </summary>
        public static void ResetAll()
        {
            for (int i = 0; i < WeaponDefs.CatalogueCount; i++)
            {
                Prefs.DeleteKey(KeyFor((WeaponId)i));
            }

            Prefs.Save();
            Epoch++;
        }

        /// <summary>
        /// Something this wrote is about to be discarded, so readers should re-ask.
        /// </summary>
        public static void Touch()
        {
            Epoch++;
        }

        /// <summary>
        /// The chosen reticle, as an index into the four reticle tints. 0, the default
        /// tint, is stored as the ABSENCE of <see cref="ReticleKey"/>, like
        /// <see cref="Set"/>'s red-dot default. Bumps <see cref="Epoch"/>, so readers
        /// notice without an event wire of their own.
        /// </summary>
        public static int ReticleIndex
        {
            get
            {
                int stored = Prefs.GetInt(ReticleKey, 0);
                return stored >= 0 && stored < SightDefs.ReticleColourCount ? stored : 0;
            }

            set
            {
                int clamped = value >= 0 && value < SightDefs.ReticleColourCount ? value : 0;
                if (clamped == 0)
                {
                    Prefs.DeleteKey(ReticleKey);
                }
                else
                {
                    Prefs.SetInt(ReticleKey, clamped);
                }

                Prefs.Save();
                Epoch++;
            }
        }

        /// <summary>The tint the reticle draws in right now.</summary>
        public static UnityEngine.Color ReticleColour
        {
            get
            {
                return SightDefs.ReticleColour(ReticleIndex);
            }
        }
    }
}
