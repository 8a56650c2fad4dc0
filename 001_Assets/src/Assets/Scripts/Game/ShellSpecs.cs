/*
 * Describes ejected shell casings per weapon id: each ShellSpec turns a millimetre width and
 * length into a size in metres and adds colour, speed and an upward share, and ShellSpecs maps gun
 * ids to fixed specs. A process-wide size scale, clamped when set, enlarges or shrinks every shell
 * except the hull when DrawnSize is asked. ThrowDirection turns the upward share into a normalized
 * ejection direction.
 */
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// One ejected shell's size, colour and throw parameters.
    /// </summary>
    public readonly struct ShellSpec
    {
        public readonly Vector3 Size;
        public readonly Color Colour;
        public readonly float Speed;
        public readonly float UpShare;
        public readonly bool IsHull;

        public ShellSpec(float widthMm, float lengthMm, Color colour, float speed, float upShare, bool isHull = false)
        {
            // Width fills both cross axes and length the z axis: 12 by 24 mm becomes (0.012,
            // 0.012, 0.024).
            Size = new Vector3(widthMm / 1000f, widthMm / 1000f, lengthMm / 1000f);
            Colour = colour;
            Speed = speed;
            UpShare = upShare;
            IsHull = isHull;
        }
    }

    public static class ShellSpecs
    {
        public static readonly Color BrassColor = new Color(0.78f, 0.60f, 0.24f, 1f);
        public static readonly Color SteelColor = new Color(0.42f, 0.42f, 0.30f, 1f);
        public static readonly Color HullColor = new Color(0.62f, 0.13f, 0.11f, 1f);
        public const float ReadabilityScale = 1.25f;
        public const float BackShare = 0.15f;
        public const float DefaultUpShare = 0.55f;

        public const float SizeScaleDefault = 1f;
        public const float SizeScaleMin = 0.6f;
        public const float SizeScaleMax = 1.6f;
        /// <summary>
        /// One value shared by all callers; ResetToDefaults puts it back to 1.
        /// </summary>
        static float _sizeScale = SizeScaleDefault;
        public static float SizeScale { get { return _sizeScale; } }

        /// <summary>Clamped to the tunable range; NaN input ignored.</summary>
        public static float SetSizeScale(float scale)
        {
            if (!float.IsNaN(scale))
            {
                // For example, 2 is stored as 1.6 and 0.1 as 0.6; the stored value is returned
                // either way.
                _sizeScale = Mathf.Clamp(scale, SizeScaleMin, SizeScaleMax);
            }
            return _sizeScale;
        }

        public static void ResetToDefaults() { _sizeScale = SizeScaleDefault; }

        /// <summary>The drawn size: scaled by SizeScale, except for hulls.</summary>
        public static Vector3 DrawnSize(ShellSpec spec)
        {
            return spec.IsHull ? spec.Size : spec.Size * SizeScale;
        }

        public static readonly ShellSpec Nine = new ShellSpec(12f, 24f, BrassColor, 0.85f, 0.70f);
        public static readonly ShellSpec Acp45 = new ShellSpec(15f, 29f, BrassColor, 0.85f, 0.70f);
        public static readonly ShellSpec Ae50 = new ShellSpec(17f, 41f, BrassColor, 0.90f, 0.60f);
        public static readonly ShellSpec Steel762 = new ShellSpec(14f, 49f, SteelColor, 1.00f, 0.55f);
        public static readonly ShellSpec Nato556 = new ShellSpec(12f, 56f, BrassColor, 1.15f, 0.45f);
        public static readonly ShellSpec Lapua338 = new ShellSpec(18f, 87f, BrassColor, 0.60f, 0.90f);
        public static readonly ShellSpec Hull = new ShellSpec(20f, 58f, HullColor, 1.00f, 0.55f, isHull: true);
        public static readonly ShellSpec Fallback = new ShellSpec(13f, 40f, BrassColor, 1.00f, 0.55f);

        public static ShellSpec For(int gunId)
        {
            // Ids 0 to 9 each have a case; any other id, including negatives, gets Fallback.
            switch (gunId)
            {
                case 2:
                case 7:
                case 9:
                    return Nine;
                case 3:
                case 8:
                    return Acp45;
                case 4: return Ae50;
                case 0: return Steel762;
                case 1: return Nato556;
                case 5: return Lapua338;
                case 6: return Hull;
                default: return Fallback;
            }
        }

        public static ShellSpec For(WeaponId weapon)
        {
            return For((int)weapon);
        }

        /// <summary>True for the ten weapon ids that have a shell record.</summary>
        public static bool Has(int gunId)
        {
            // Matches the explicit cases in For; ids outside this range still get Fallback from
            // For.
            return gunId >= 0 && gunId < 10;
        }

        public static Vector3 ThrowDirection(Vector3 right, Vector3 up, Vector3 forward, float upShare)
        {
            // The result points sideways, is raised by upShare and tipped back by BackShare; with
            // unit axes and upShare 0.55, the sum (1, 0.55, -0.15) normalizes to about (0.869,
            // 0.478, -0.130).
            return (right + up * upShare - forward * BackShare).normalized;
        }
    }
}
