/*
 * Reads and writes the player's UI and HUD settings through Prefs as ints, and validates each
 * value both when it is stored and when it is read, so a stored value outside its allowed set
 * reads as the default. Percent settings are clamped and snapped to a step, mode settings are
 * checked against their last valid index, and booleans accept only 0 or 1. Each setter compares
 * the new value with the current validated value and writes only on a real change. A write also
 * keeps UiMotion.Reduced in step and raises Changed with the key, while Reload raises it with null
 * to cover every setting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    public static class PlayerUiPrefs
    {
        public const string ReducedMotionKey = "solrivio.ui.reducedMotion";
        public const string HudScaleKey = "solrivio.ui.hudScale";
        public const string HudOpacityKey = "solrivio.ui.hudOpacity";
        public const string HudBoundsKey = "solrivio.ui.hudBounds";
        public const string MagStripKey = "solrivio.ui.magStrip";
        public const string CrosshairSizeKey = "solrivio.ui.crosshairSize";
        public const string WeaponMotionKey = "solrivio.ui.weaponMotion";
        public const string DamageEffectsKey = "solrivio.ui.damageEffects";
        public const string FlashbangKey = "solrivio.ui.flashbang";
        public const string TeamColoursKey = "solrivio.ui.teamColours";
        public const string ColourVisionKey = "solrivio.ui.colourVision";

        public const int HudScaleMin = 80, HudScaleMax = 130, HudScaleStep = 5, HudScaleDefault = 100;
        public const int HudOpacityMin = 40, HudOpacityMax = 100, HudOpacityStep = 10, HudOpacityDefault = 100;
        public const int CrosshairSizeMin = 75, CrosshairSizeMax = 150, CrosshairSizeStep = 25, CrosshairSizeDefault = 100;

        /// <summary>
        /// These are the multipliers ScaleFor returns for the reduced and minimal weapon motion
        /// modes; any other mode gives 1.
        /// </summary>
        public static float WeaponMotionReducedScale = 0.5f;
        public static float WeaponMotionMinimalScale = 0.15f;

        /// <summary>
        /// Lists every stored key, and Keys exposes it read-only so callers cannot edit the array.
        /// </summary>
        static readonly string[] _keys =
        {
            ReducedMotionKey, HudScaleKey, HudOpacityKey, HudBoundsKey, MagStripKey, CrosshairSizeKey,
            WeaponMotionKey, DamageEffectsKey, FlashbangKey, TeamColoursKey, ColourVisionKey,
        };

        public static IList<string> Keys { get { return Array.AsReadOnly(_keys); } }

        /// <summary>
        /// The argument is the key that changed, or null after Reload.
        /// </summary>
        public static event Action<string> Changed;

        public static bool ReducedMotion
        {
            get { return Bool(ReducedMotionKey, false); }
            // The current value comes through the validating getter, so a corrupt stored value
            // counts as the default when deciding whether to write.
            set { WriteInt(ReducedMotionKey, value ? 1 : 0, ReducedMotion ? 1 : 0); }
        }

        public static int HudScale
        {
            get { return Percent(HudScaleKey, HudScaleMin, HudScaleMax, HudScaleStep, HudScaleDefault); }
            set { WriteInt(HudScaleKey, SnapPercent(value, HudScaleMin, HudScaleMax, HudScaleStep, HudScaleDefault), HudScale); }
        }

        public static float HudScaleFactor { get { return HudScale / 100f; } }

        public static int HudOpacity
        {
            get { return Percent(HudOpacityKey, HudOpacityMin, HudOpacityMax, HudOpacityStep, HudOpacityDefault); }
            set { WriteInt(HudOpacityKey, SnapPercent(value, HudOpacityMin, HudOpacityMax, HudOpacityStep, HudOpacityDefault), HudOpacity); }
        }

        public static float HudOpacityFactor { get { return HudOpacity / 100f; } }

        public static HudBoundsMode HudBounds
        {
            // Valid indices are 0 to 3, and any other stored number reads as 0.
            get { return (HudBoundsMode)Choice(HudBoundsKey, 3, 0); }
            set { WriteInt(HudBoundsKey, ValidChoice((int)value, 3, 0), (int)HudBounds); }
        }

        public static bool MagStrip
        {
            get { return Bool(MagStripKey, true); }
            set { WriteInt(MagStripKey, value ? 1 : 0, MagStrip ? 1 : 0); }
        }

        public static int CrosshairSize
        {
            get { return Percent(CrosshairSizeKey, CrosshairSizeMin, CrosshairSizeMax, CrosshairSizeStep, CrosshairSizeDefault); }
            set { WriteInt(CrosshairSizeKey, SnapPercent(value, CrosshairSizeMin, CrosshairSizeMax, CrosshairSizeStep, CrosshairSizeDefault), CrosshairSize); }
        }

        public static float CrosshairSizeFactor { get { return CrosshairSize / 100f; } }

        public static WeaponMotionMode WeaponMotion
        {
            get { return (WeaponMotionMode)Choice(WeaponMotionKey, 2, 0); }
            set { WriteInt(WeaponMotionKey, ValidChoice((int)value, 2, 0), (int)WeaponMotion); }
        }

        public static float WeaponMotionScale { get { return ScaleFor(WeaponMotion); } }

        public static float ScaleFor(WeaponMotionMode mode)
        {
            switch (mode)
            {
                case WeaponMotionMode.Reduced: return WeaponMotionReducedScale;
                case WeaponMotionMode.Minimal: return WeaponMotionMinimalScale;
                default: return 1.0f;
            }
        }

        public static DamageEffectsMode DamageEffects
        {
            get { return (DamageEffectsMode)Choice(DamageEffectsKey, 1, 0); }
            set { WriteInt(DamageEffectsKey, ValidChoice((int)value, 1, 0), (int)DamageEffects); }
        }

        public static FlashbangMode Flashbang
        {
            get { return (FlashbangMode)Choice(FlashbangKey, 1, 0); }
            set { WriteInt(FlashbangKey, ValidChoice((int)value, 1, 0), (int)Flashbang); }
        }

        public static TeamColourMode TeamColours
        {
            get { return (TeamColourMode)Choice(TeamColoursKey, 1, 0); }
            set { WriteInt(TeamColoursKey, ValidChoice((int)value, 1, 0), (int)TeamColours); }
        }

        public static ColourVisionMode ColourVision
        {
            get { return (ColourVisionMode)Choice(ColourVisionKey, 1, 0); }
            set { WriteInt(ColourVisionKey, ValidChoice((int)value, 1, 0), (int)ColourVision); }
        }

        /// <summary>
        /// Pushes the stored reduced-motion flag back into UiMotion and notifies subscribers with a
        /// null key, meaning any setting may have changed.
        /// </summary>
        public static void Reload()
        {
            UiMotion.Reduced = ReducedMotion;
            Raise(null);
        }

        /// <summary>
        /// Runs before the first scene loads, so UiMotion starts from the saved flag without
        /// waiting for a setter or Reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyAtStartup()
        {
            UiMotion.Reduced = ReducedMotion;
        }

        static void WriteInt(string key, int value, int current)
        {
            // Skipping an unchanged value avoids a redundant store write and a spurious Changed
            // event.
            if (value == current) return;
            Prefs.SetInt(key, value);
            // UiMotion is updated before Raise, so handlers already see the new motion state.
            if (key == ReducedMotionKey) UiMotion.Reduced = value != 0;
            Raise(key);
        }

        static void Raise(string key)
        {
            var handlers = Changed;
            if (handlers == null) return;
            // Each subscriber is called separately inside its own try, so a throwing handler is
            // logged and the rest still run, whereas a plain multicast call would stop at the
            // first exception.
            var subscribers = handlers.GetInvocationList();
            for (int i = 0; i < subscribers.Length; i++)
            {
                try
                {
                    ((Action<string>)subscribers[i])(key);
                }
                catch (Exception e)
                {
                    Debug.LogError("[Solrivio] PlayerUiPrefs: a Changed subscriber threw on " + (key ?? "reload") + ": " + e);
                }
            }
        }

        static int Percent(string key, int min, int max, int step, int fallback)
        {
            return SnapPercent(Prefs.GetInt(key, fallback), min, max, step, fallback);
        }

        /// <summary>
        /// Clamps to the range, then rounds to the nearest step counted from min, with halves
        /// rounding up. For example, with HudScale limits 83 gives (3+2)/5 = 1 step and so 85,
        /// while 82 gives (2+2)/5 = 0 steps and so 80.
        /// </summary>
        public static int SnapPercent(int value, int min, int max, int step, int fallback)
        {
            // An inverted range has no valid value, so the fallback is returned.
            if (max < min) return fallback;
            int clamped = value < min ? min : (value > max ? max : value);
            // A step of 1 or less only clamps, which also avoids dividing by zero.
            if (step <= 1) return clamped;
            int snapped = min + (((clamped - min) + (step >> 1)) / step) * step;
            // When max - min is not a multiple of step, rounding up can pass max, so the result is
            // cut back to max.
            return snapped <= max ? snapped : max;
        }

        static bool Bool(string key, bool fallback)
        {
            int value = Prefs.GetInt(key, fallback ? 1 : 0);
            // Any stored value other than 0 or 1 is treated as unset.
            if (value != 0 && value != 1) return fallback;
            return value == 1;
        }

        static int Choice(string key, int last, int fallback)
        {
            return ValidChoice(Prefs.GetInt(key, fallback), last, fallback);
        }

        static int ValidChoice(int value, int last, int fallback)
        {
            // Valid choices run from 0 to last inclusive.
            if (value < 0 || value > last) return fallback;
            return value;
        }
    }
}
