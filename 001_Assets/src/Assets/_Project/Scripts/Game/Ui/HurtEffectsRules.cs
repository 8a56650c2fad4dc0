using UnityEngine;

namespace Solrivio.Game
{
	/// <summary>
	/// Tunables for the damage feedback - the directional flash and the blood dress.
	/// Reset returns them all to their defaults.
	/// </summary>
	public static class HurtEffectsTuning
	{
		public const float DefaultFlashPeak           = 0.30f;
		public const float DefaultSourcelessPeak      = 0.18f;
		public const float DefaultReducedFlashPeak    = 0.12f;
		public const float DefaultFlashSeconds        = 0.20f;
		public const float DefaultFlashFalloffPower   = 2.0f;
		public const float DefaultClearCentre         = 0.55f;
		public const float DefaultBloodStartMissing   = 0.40f;
		public const float DefaultBloodAlpha          = 0.85f;
		public const float DefaultBloodCrossfadeSeconds = 0.15f;
		public const int   DefaultBloodRows           = 36;
		public const float DefaultBloodInnerEllipse   = 0.82f;

		public const float MaxBloodAlpha              = 0.95f;

		/// <summary>At least 85%: the dress always reads.</summary>
		public const float MinBloodAlpha              = 0.85f;
		public const float DefaultBloodDarkShare      = 0.00f;
		public const float DefaultBloodCornerBias     = 1.0f;
		public const float DefaultBloodCornerReach    = 0.5f;
		public const float DefaultBloodCornerDepth    = 0.25f;

		public const float BloodWideHoldAspect        = 16f / 9f;

		public const int   BloodMinCluster            = 6;

		public const float BloodPlatePad              = 12f;
		public const float BloodTopReach              = 0.25f;

		/// <summary>Returns every tunable to its default and switches the block
		/// renderer off.</summary>
		public static void Reset()
		{
			FlashPeak                = DefaultFlashPeak;
			SourcelessPeak           = DefaultSourcelessPeak;
			ReducedFlashPeak         = DefaultReducedFlashPeak;
			FlashSeconds             = DefaultFlashSeconds;
			FlashFalloffPower        = DefaultFlashFalloffPower;
			ClearCentre              = DefaultClearCentre;
			BloodStartMissing        = DefaultBloodStartMissing;
			BloodAlpha               = DefaultBloodAlpha;
			BloodCrossfadeSeconds    = DefaultBloodCrossfadeSeconds;
			BloodRows                = DefaultBloodRows;
			BloodInnerEllipse        = DefaultBloodInnerEllipse;
			BloodDarkShare           = DefaultBloodDarkShare;
			BloodCornerBias          = DefaultBloodCornerBias;
			BloodCornerReach         = DefaultBloodCornerReach;
			BloodCornerDepth         = DefaultBloodCornerDepth;
			HudBloodBlocks.Enabled   = false;
		}

		public static float FlashPeak             = DefaultFlashPeak;
		public static float SourcelessPeak        = DefaultSourcelessPeak;
		public static float ReducedFlashPeak      = DefaultReducedFlashPeak;
		public static float FlashSeconds          = DefaultFlashSeconds;
		public static float FlashFalloffPower     = DefaultFlashFalloffPower;
		public static float ClearCentre           = DefaultClearCentre;
		public static float BloodStartMissing     = DefaultBloodStartMissing;
		public static float BloodAlpha            = DefaultBloodAlpha;
		public static float BloodCrossfadeSeconds = DefaultBloodCrossfadeSeconds;
		public static int   BloodRows             = DefaultBloodRows;
		public static float BloodInnerEllipse     = DefaultBloodInnerEllipse;
		
		public static float BloodDarkShare        = DefaultBloodDarkShare;
		public static float BloodCornerBias       = DefaultBloodCornerBias;
		public static float BloodCornerReach      = DefaultBloodCornerReach;
		public static float BloodCornerDepth      = DefaultBloodCornerDepth;
	}

	/// <summary>Pure damage-feedback rules.</summary>
	public static class HurtFlashRules
	{
		public const int EdgeCount = 4;

		/// <summary>An edge's heading in degrees, clockwise with up (straight ahead) at
		/// zero: 0 ahead, 90 on the right, 180 behind, -90 on the left.</summary>
		public static float EdgeBearing(HurtEdge edge)
		{
			switch (edge)
			{
				case HurtEdge.Right:  return 90f;
				case HurtEdge.Bottom: return 180f;
				case HurtEdge.Left:   return -90f;
				default:              return 0f;
			}
		}

		/// <summary>For an edge bearing E and a signed relative angle D, weight =
		/// cos(DeltaAngle(E, D)); edges with a zero or negative dot do not glow.</summary>
		public static float EdgeWeight(HurtEdge edge, float relativeDegrees)
		{
			if (float.IsNaN(relativeDegrees) || float.IsInfinity(relativeDegrees)) return 0f;

			float dot = Mathf.Cos(Mathf.DeltaAngle(EdgeBearing(edge), relativeDegrees) * Mathf.Deg2Rad);
			if (dot <= 1e-5f) return 0f;

			return Mathf.Min(1f, dot);
		}

		/// <summary>The flash peak: the directional peak when the source is known, the
		/// sourceless peak otherwise; reduced mode scales it by ReducedFlashPeak /
		/// FlashPeak.</summary>
		public static float Peak(bool sourced, DamageEffectsMode mode)
		{
			float peak = Mathf.Clamp01(sourced ? HurtEffectsTuning.FlashPeak
			                                   : HurtEffectsTuning.SourcelessPeak);

			if (mode != DamageEffectsMode.Reduced) return peak;

			return peak * (HurtEffectsTuning.FlashPeak > 0f
				? Mathf.Clamp01(HurtEffectsTuning.ReducedFlashPeak / HurtEffectsTuning.FlashPeak)
				: 0f);
		}

		/// <summary>The flash envelope: strongest at the hit, gone after
		/// FlashSeconds.</summary>
		public static float Envelope(float age)
		{
			float duration = HurtEffectsTuning.FlashSeconds;
			if (float.IsNaN(age) || age < 0f || !(duration > 0f) || age >= duration) return 0f;

			return 1f - UiMotion.OutQuad(age / duration);
		}

		/// <summary>Radial falloff profile for a depth (0 at the screen edge, 1 at the
		/// clear centre's edge): (1 - depth)^power.</summary>
		public static float Profile(float depth)
		{
			if (float.IsNaN(depth) || depth >= 1f) return 0f;
			if (depth <= 0f) return 1f;

			return Mathf.Pow(1f - depth, Mathf.Max(0.01f, HurtEffectsTuning.FlashFalloffPower));
		}

		/// <summary>Depth at a centred square coordinate (max(|x|,|y|), reaching 1 at
		/// the screen edge): 0 at the screen edge, 1 at the clear centre's edge.</summary>
		public static float RingDepth(float u, float v, float clearCentre)
		{
			float ring = Mathf.Max(1e-4f, 1f - Mathf.Clamp01(clearCentre));

			return (1f - Mathf.Max(Mathf.Abs(u), Mathf.Abs(v))) / ring;
		}

		/// <summary>Bearing of a centred square coordinate off straight ahead (up),
		/// clockwise positive; the centre reads straight ahead.</summary>
		public static float Bearing(float u, float v)
		{
			if (u == 0f && v == 0f) return 0f;

			return Mathf.Atan2(u, v) * Mathf.Rad2Deg;
		}

		/// <summary>Ring depth through the profile times the edge's bearing
		/// weight.</summary>
		public static float MaskAt(HurtEdge edge, float u, float v)
		{
			float alpha = Profile(RingDepth(u, v, HurtEffectsTuning.ClearCentre));
			if (!(alpha > 0f)) return 0f;

			return alpha * EdgeWeight(edge, Bearing(u, v));
		}

		public static Color Colour
		{
			get { return BlockStyle.Danger.SideRight; }
		}
	}
}
