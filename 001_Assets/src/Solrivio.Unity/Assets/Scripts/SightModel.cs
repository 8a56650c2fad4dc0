using System;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Sight settings that may be tuned at run time: the 2.5x scope's magnification, and whether the stroke crosshairs show a centre dot.
    /// </summary>
    public static class SightTuning
    {
        public static float MidScopeMagnification = 2.5f;
        public static bool IronsHudDotOnStrokeStyles = false;
    }

    /// <summary>
    /// The four sight kinds a player can wear (irons, red dot, holo, the 2.5x scope): which gun may mount which,
    /// their words and help lines, the reticle colours, and what each does to the aimed field of view.
    /// </summary>
    public static class SightDefs
    {
        public const int Count = 4;

        /// <summary>
        /// The number of reticle colours: red, green, amber, cyan.
        /// </summary>
        public const int ReticleColourCount = 0x0004;

        /// <summary>Read once: the default config the sight numbers fall back to.</summary>
        private static GameConfig _defaults;

        /// <summary>
        /// The reticle colour at <paramref name="index"/>; red for an index out of range.
        /// </summary>
        public static Color ReticleColour(int index)
        {
            if (index < 0 || index >= ReticleColourCount) return ReticleColours[0];
            return ReticleColours[index];
        }

        /// <summary>
        /// Can this gun mount this sight: irons on every gun, red dot and holo where the gun allows the optic bit, the 2.5x scope on three guns.
        /// </summary>
        public static bool Allowed(WeaponId id, SightKind kind)
        {
            switch (kind)
            {
                case SightKind.Irons: return true;
                case SightKind.RedDot:
                case SightKind.Holo: return (AttachmentDefs.AllowMask(id) & (byte)AttachmentBits.Optic) != 0;
                case SightKind.Scope2_5: return id == WeaponId.Ak47 || id == WeaponId.Ar15 || id == WeaponId.Mp5;
                default: return false;
            }
        }

        /// <summary>The sights this gun may wear, in kind order.</summary>
        public static SightKind[] Options(WeaponId id)
        {
            int count = 0;
            for (int i = 0; i < Count; i++)
                if (Allowed(id, (SightKind)i)) count++;
            var options = new SightKind[count];
            int at = 0;
            for (int i = 0; i < Count; i++)
                if (Allowed(id, (SightKind)i)) options[at++] = (SightKind)i;
            return options;
        }

        /// <summary>The words of the sights this gun may wear.</summary>
        public static string[] Words(WeaponId id)
        {
            SightKind[] options = Options(id);
            var words = new string[options.Length];
            for (int i = 0; i < options.Length; i++) words[i] = Word(options[i]);
            return words;
        }

        /// <summary>The sight's word; a kind out of range reads as the red dot.</summary>
        public static string Word(SightKind kind)
        {
            int i = (int)kind;
            if (i < 0 || i >= Count) return WordsByKind[1];
            return WordsByKind[i];
        }

        /// <summary>The sight's short tag; empty for irons, the red dot's for a kind out of range.</summary>
        public static string Tag(SightKind kind)
        {
            int i = (int)kind;
            if (i < 0 || i >= Count) return TagsByKind[1];
            return TagsByKind[i];
        }

        /// <summary>
        /// One help line for the sight, naming the time the optic adds to aiming and, when given, the magnification.
        /// </summary>
        public static string Help(GameConfig cfg, SightKind kind, float magnification = 0f)
        {
            float body = (cfg ?? Defaults).AttachOpticAdsTimeAdd;
            string timeBump = "+" + body.ToString("0.00", CultureInfo.InvariantCulture) + " S TO AIM";
            string mag = magnification > 0f && !float.IsInfinity(magnification) && !float.IsNaN(magnification)
                ? magnification.ToString("0.00", CultureInfo.InvariantCulture) + "X, " : "";
            switch (kind)
            {
                case SightKind.Irons: return "IRONS: NO OPTIC, " + mag + "THE GUN'S OWN SIGHTS AND THE FASTEST AIM";
                case SightKind.Holo: return "HOLO: " + timeBump + ", " + mag + "WIDE GLASS, A RING FOR CLOSE TARGETS";
                case SightKind.Scope2_5: return "2.5X: " + timeBump + ", " + ScopeMagnification.ToString("0.00", CultureInfo.InvariantCulture)
                    + "X ZOOM, THE SCOPE HIDES THE EDGES OF THE SCREEN";
                default: return "RED DOT: " + timeBump + ", " + mag + "MORE ZOOM, A SMALL PRECISE DOT";
            }
        }

        /// <summary>
        /// The aimed field-of-view scale with <paramref name="kit"/> on <paramref name="held"/>: the gun's own scale (or the config's),
        /// divided by the config's optic multiplier for the holo, and derived from <paramref name="horizontalFov"/> for the 2.5x scope.
        /// </summary>
        public static float AdsFovScale(WeaponDef held, int kit, SightKind sight, float horizontalFov, GameConfig cfg = null)
        {
            GameConfig c = cfg ?? Defaults;
            if (held == null) return c.AdsFovScale;
            float gun = held.AdsFovScale > 0f ? held.AdsFovScale : c.AdsFovScale;
            // A gun with its own scope overlay keeps its own scale.
            if (held.ScopeOverlay) return gun;
            int mask = kit < 0 ? AttachmentDefs.DefaultMask(held.Id) : kit & AttachmentDefs.AllowMask(held.Id);
            if ((mask & (byte)AttachmentBits.Optic) == 0) return gun;
            switch (sight)
            {
                case SightKind.Holo:
                    if (!Allowed(held.Id, SightKind.Holo) || c.AttachOpticAdsFovMult <= 0f) return gun;
                    return gun / c.AttachOpticAdsFovMult;
                case SightKind.Scope2_5:
                    if (!Allowed(held.Id, SightKind.Scope2_5)) return gun;
                    float derived = ScopeFovScale(horizontalFov);
                    if (!(derived > 0f)) return gun;
                    return derived;
                default: return gun;
            }
        }

        /// <summary>
        /// The field-of-view scale the 2.5x scope derives against the given lens FOV, so the aimed view is the hipped view
        /// magnified by <see cref="ScopeMagnification"/>: tan(half aimed) = tan(half hipped) / magnification. 0 when the FOV is not between 0 and 180 degrees.
        /// </summary>
        public static float ScopeFovScale(float horizontalFov)
        {
            if (!(horizontalFov > 0f) || !(horizontalFov < 180f)) return 0f;
            double m = ScopeMagnification;
            double hip = horizontalFov * 0.5 * Math.PI / 180d;
            double ads = 2.0 * Math.Atan(Math.Tan(hip) / m);
            return (float)(ads * 180d / Math.PI / horizontalFov);
        }

        /// <summary>The magnification a field-of-view scale delivers on a <paramref name="horizontalFov"/> lens: the tangent ratio hip/aimed, 1 when it cannot be worked out.</summary>
        public static float TrueMagnification(float adsFovScale, float horizontalFov)
        {
            if (!(adsFovScale > 0f) || !(horizontalFov > 0f) || !(horizontalFov < 180f)) return 1f;
            double hip = horizontalFov * 0.5 * Math.PI / 180d;
            double ads = Math.Tan(hip * adsFovScale);
            if (!(ads > 0d)) return 1f;
            return (float)(Math.Tan(hip) / ads);
        }

        /// <summary>
        /// Does this aim wear a scope picture: a gun with its own scope overlay, or the 2.5x scope where the gun allows it.
        /// </summary>
        public static bool Scoped(WeaponDef held, SightKind kind)
        {
            if (held == null) return false;
            return held.ScopeOverlay || (kind == SightKind.Scope2_5 && Allowed(held.Id, SightKind.Scope2_5));
        }

        /// <summary>Does this sight kind carry its reticle on the glass (red dot, holo).</summary>
        public static bool HasGlassReticle(SightKind kind)
        {
            return kind == SightKind.RedDot || kind == SightKind.Holo;
        }

        /// <summary>
        /// Does the aimed reticle of this style show the HUD's centre dot: always for the dot style, for the two stroke styles only when tuned so.
        /// </summary>
        public static bool AimedReticleHasHudDot(CrosshairStyle style)
        {
            switch (style)
            {
                case CrosshairStyle.Dynamic:
                case CrosshairStyle.Static: return SightTuning.IronsHudDotOnStrokeStyles;
                case CrosshairStyle.Dot: return true;
            }
            return false;
        }

        /// <summary>SightTuning.MidScopeMagnification when it is a finite magnification above 1; otherwise 1.</summary>
        private static float ScopeMagnification
        {
            get
            {
                float m = SightTuning.MidScopeMagnification;
                return m > 1f && !float.IsInfinity(m) ? m : 1f;
            }
        }

        private static GameConfig Defaults { get { return _defaults ?? (_defaults = GameConfig.Default()); } }

        private static readonly string[] WordsByKind = { "IRONS", "RED DOT", "HOLO", "2.5X" };
        private static readonly string[] TagsByKind = { "", "DOT", "HOLO", "2.5X" };

        public static readonly Color[] ReticleColours =
        {
            ReflexSight.DotColor,
            new Color(0.25f, 1f, 0.3f, 1f),
            new Color(1f, 0.7f, 0.1f, 1f),
            new Color(0.2f, 0.9f, 1f, 1f)
        };
        public static readonly string[] ReticleColourWords = { "RED", "GREEN", "AMBER", "CYAN" };
    }
}
