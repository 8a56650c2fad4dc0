/*
 * Extends Unity's Slider so arrow or D-pad moves snap to detents on a grid anchored at the lower
 * bound instead of adding a delta to the current value. OnMove turns a move into +1 or -1 when the
 * slider owns that axis and no neighbour takes focus. Step then picks the key or fine size, asks
 * NextDetent for the target, and sets it while KeyStepping is raised. It reports the result
 * through UiFeedback and KeyStepped. Per-instance steps override the shared static tuning when
 * they are above 0.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
	/// <summary>
	/// Settings sliders: stock <see cref="Slider"/> behaviour with detent stepping:
	/// a bare arrow rests on the next step-aligned detent and Shift takes one
	/// <see cref="FineStep"/>.
	/// </summary>
	[ExecuteAlways]
	public sealed class UiStepSlider : Slider
	{
		public const float DefaultStockStepFraction = 0.1f;
		public const float DefaultFineDivisor = 5f;
		/// <summary>
		/// These statics are shared by all instances; the Effective getters ignore out-of-range
		/// values rather than reject them here.
		/// </summary>
		public static float StockStepFraction = DefaultStockStepFraction;
		public static float FineDivisor = DefaultFineDivisor;
		public static void ResetTuning()
		{
			StockStepFraction = DefaultStockStepFraction;
			FineDivisor = DefaultFineDivisor;
		}

		float _keyStep;
		float _fineStep;

		public float KeyStep
		{
			get => _keyStep;
			// Zero, negative, infinite and NaN values all store 0, which means the step is
			// derived.
			set => _keyStep = value > 0f && !float.IsInfinity(value) ? value : 0f;
		}

		public float FineStep
		{
			get => _fineStep;
			set => _fineStep = value > 0f && !float.IsInfinity(value) ? value : 0f;
		}

		public event Action<float> KeyStepped;

		/// <summary>True while the value change is an arrow/D-pad detent.</summary>
		public bool KeyStepping { get; private set; }

		public static bool IsKeyStep(Slider slider) =>
			slider is UiStepSlider kit && kit.KeyStepping;

		public static bool ShiftHeld(Keyboard kb) =>
			kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);

		public float EffectiveKeyStep
		{
			get
			{
				var span = Mathf.Abs(maxValue - minValue);
				var fraction = StockStepFraction > 0f && StockStepFraction <= 1f
					? StockStepFraction
					: DefaultStockStepFraction;
				// Example: a 0..100 range with no KeyStep gives 10, and the fine step is 10/5 = 2.
				// With wholeNumbers, Whole rounds and keeps at least 1, so a 0..3 range yields 1.
				var s = _keyStep > 0f ? _keyStep : span * fraction;
				return Whole(s);
			}
		}

		public float EffectiveFineStep
		{
			get
			{
				if (_fineStep > 0f) return Whole(_fineStep);
				var divisor = FineDivisor > 1f && !float.IsInfinity(FineDivisor)
					? FineDivisor
					: DefaultFineDivisor;
				return Whole(EffectiveKeyStep / divisor);
			}
		}

		float Whole(float s) => wholeNumbers ? Mathf.Max(1f, Mathf.Round(s)) : s;

		public override void OnMove(AxisEventData eventData)
		{
			var direction = eventData != null && IsActive() && IsInteractable()
				? StepDirection(eventData.moveDir)
				: 0;
			if (direction == 0)
			{
				// Cross-axis moves, moves that have a neighbour, and inactive sliders go to the
				// stock navigation.
				base.OnMove(eventData);
				return;
			}
			Step(direction, FineIsHeld());
		}

		/// <summary>
		/// Rests the slider one detent away in <paramref name="direction"/>,
		/// optionally one <see cref="EffectiveFineStep"/>.
		/// </summary>
		public bool Step(int direction, bool fine)
		{
			if (direction == 0) return false;
			var before = value;
			var step = fine ? EffectiveFineStep : EffectiveKeyStep;
			var next = NextDetent(before, minValue, maxValue, step, direction);
			// A move below a thousandth of a step, such as one clamped at a bound, counts as none,
			// so nothing fires at the ends.
			if (next == before || Mathf.Abs(next - before) <= step * 1e-3f) return false;
			// KeyStepping is true only during Set, so onValueChanged listeners can detect detents
			// through IsKeyStep; finally clears it even if a listener throws.
			KeyStepping = true;
			try
			{
				Set(next);
			}
			finally
			{
				KeyStepping = false;
			}
			var after = value;
			// Set can leave the value unchanged, so feedback and the event fire only on a real
			// change.
			if (after == before) return false;
			UiFeedback.Emit(UiCue.SliderDetent, normalizedValue);
			KeyStepped?.Invoke(after);
			return true;
		}

		public static float NextDetent(float value, float min, float max, float step, int direction)
		{
			if (direction == 0 || !(step > 0f) || float.IsInfinity(step)) return value;
			var lo = Mathf.Min(min, max);
			var hi = Mathf.Max(min, max);
			if (float.IsNaN(value)) value = lo;
			// Detents sit at lo + k*step. Example: value 23, step 10 gives 2.3; up → 3 → 30, down
			// → 2 → 20. From exactly 30, the 1e-3 slack moves up to 40 and down to 20.
			var detents = ((double)value - lo) / step;
			var target = direction > 0
				? Math.Floor(detents + 1e-3) + 1.0
				: Math.Ceiling(detents - 1e-3) - 1.0;
			return Mathf.Clamp((float)(lo + target * step), lo, hi);
		}

		/// <summary>
		/// A caller can supply the fine modifier through FineHeld; when it is null, either Shift
		/// key counts.
		/// </summary>
		bool FineIsHeld() => FineHeld?.Invoke() ?? ShiftHeld(Keyboard.current);
		public Func<bool> FineHeld;

		int StepDirection(MoveDirection move)
		{
			var horizontal = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
			// Reversed layouts flip the sign so the handle moves the way the arrow points.
			var reversed = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
			switch (move)
			{
				case MoveDirection.Left:
					if (!horizontal || FindSelectableOnLeft() != null) return 0;
					return reversed ? 1 : -1;
				case MoveDirection.Right:
					if (!horizontal || FindSelectableOnRight() != null) return 0;
					return reversed ? -1 : 1;
				case MoveDirection.Up:
					if (horizontal || FindSelectableOnUp() != null) return 0;
					return reversed ? -1 : 1;
				case MoveDirection.Down:
					if (horizontal || FindSelectableOnDown() != null) return 0;
					return reversed ? 1 : -1;
				default:
					return 0;
			}
		}
	}
}
