using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Solrivio.Game
{
	/// <summary>
	/// The one button every UI surface uses. Its look comes from UiTheme and its
	/// UiButtonStyle. On Block panels the face is drawn by keycap plates and moved
	/// through UiMotion instead.
	///
	/// Classic uses Unity's Button because it is keyboard and gamepad navigable already.
	/// </summary>
	public sealed class UiButton : Button
	{
		public const float AccentBarWidth = 3f;
		public const float FocusRingWidth = 2f;

		public UiButtonStyle Style;
		public Image Border;                 // null on panels that do not ask for the extra sprite
		public Image Bar;
		public Image Ring;
		public TextMeshProUGUI Label;
		public TextMeshProUGUI Description;
		public UiButtonTween Tween;

		public Image Glyph;

		// Colour of the accent bar, and of the accent marker on Block panels.
		public Color BarColor = UiTheme.Accent;

		// How a disabled button looks: an end stop stays visible but muted, the
		// other hides.
		public bool EndStop;
		public bool HideWhenDisabled;

		// ---- Block panels ------------------------------------------------------
		// Everything below reads Block first and falls through to the classic look otherwise.
		[NonSerialized] public MenuButton Owner;                // back-reference
		[NonSerialized] public bool Block;
		[NonSerialized] public BlockPlate Keycap;              // the cap
		[NonSerialized] public RectTransform Face;              // face art + label drift together
		[NonSerialized] public RectTransform Words;             // label nudge, relative to Face
		[NonSerialized] public BlockPlate Cube;                 // accent marker
		[NonSerialized] public BlockText GlyphBlock;

		// Raised around edit-mode refreshes that should still animate; see SnapMotion.
		public static bool MotionInEditMode;

		enum KeyPhase { Lift, Press, Spring }

		KeyPhase _phase = KeyPhase.Lift;
		float _phaseAge;
		float _liftAge;

		// Negative while no denied shake is playing.
		float _shakeAge = -1f;

		// Tracked from pointer enter and exit.
		bool _pointerInside;

		// Whether this is Unity's current selection; Selectable does not expose the flag.
		bool _selected;

		// True when the current selection came from a pointer (mouse/touch),
		// false when a keyboard or controller selection has moved onto this button.
		// Keyboard selection is drawn as Focus.
		bool _selectedByPointer;

		// Tab pages, radio rows and chosen items: drawn as on.
		bool _on;

		// The target/current/from triple lives on the instance rather than as locals
		// captured by a closure, so each tweening button owns its own endpoints.
		bool _hasLook;
		UiButtonLook _current;
		UiButtonLook _from;
		UiButtonLook _target;
		float _clock;
		float _seconds;

		// Looks snap instead of tweening when motion is off, and in edit mode
		// unless MotionInEditMode is raised.
		public static bool SnapMotion => UiMotion.Instant || (!Application.isPlaying && !MotionInEditMode);

		// What the cap drew this frame, in panel units.
		// Visual only: never read back by hit testing, layout, focus or emitters.
		public Vector2 FaceOffset { get; private set; }
		public float DrawnDepth { get; private set; }

		// The denied shake's sideways offset this frame.
		public float ShakeOffset { get; private set; }

		// True while the denied shake is playing.
		public bool Shaking => _shakeAge >= 0f;

		public UiButtonVisual Visual { get; private set; }
		public UiButtonLook CurrentLook => _current;
		public UiButtonLook TargetLook => _target;
		public bool SelectedByKeyboard => _selected && !_selectedByPointer;
		public bool IsPointerOver => _pointerInside;

		public static float DeniedShakePx = 4f;
		public static float DeniedShakeSeconds = 0.16f;
		public static float DeniedShakeHz = 12.5f;
		public static float DeniedShakeDecay = 8f;

		// How far a row's words walk to the right on hover, in the grid's own pixels.
		public static float BlockHoverNudge = 4f;

		// The accent marker, in the grid's own units.
		public static float AccentCubeSize = 9f;
		public static float AccentCubeInset = 8f;
		public static float AccentCubeDrop = 6f;
		public static float AccentCubeDepth = 3f;
		public static float AccentCubeLip = 2f;

		// A list row's resting depth.
		public static float ListRowDepth = 3f;

		// Alpha of a disabled cap's face and lip.
		public static float DisabledFaceAlpha = 0.5f;
		static readonly Color ClearWhite = new Color(1f, 1f, 1f, 0f);

		public static readonly UiButtonLook EndStopLook = new UiButtonLook
		{
			Fill = new Color(1f, 1f, 1f, 0.03f),
			Border = UiTheme.Stroke,
			Label = UiTheme.TextMute,
			Description = UiTheme.TextMute,
			Ring = new Color(1f, 1f, 1f, 0f),
			Bar = 0f,
		};
		public static readonly UiButtonLook Hidden = new UiButtonLook
		{
			Fill = new Color(1f, 1f, 1f, 0f), Border = new Color(1f, 1f, 1f, 0f),
			Label = new Color(1f, 1f, 1f, 0f), Description = new Color(1f, 1f, 1f, 0f),
			Ring = new Color(1f, 1f, 1f, 0f), Bar = 0f,
		};

		// Primary's own pressed face. Authored rather than derived.
		public static readonly Color AccentPressed = new Color(0.80f, 0.62f, 0.20f, 1f);
		public static readonly Color DangerText = new Color(1f, 0.62f, 0.60f, 1f);
		static readonly Color TileHover = new Color(0.125f, 0.145f, 0.18f, 1f);
		public static readonly Color SegmentChosenFill = new Color(0.17f, 0.195f, 0.24f, 1f);
		public static readonly Color SegmentChosenHover = new Color(0.21f, 0.235f, 0.29f, 1f);

		// ---- Block panel cube colours (UiButtonStyles holds the rest) ------------------
		public static readonly Color KeycapFace = BlockStyle.SlateMenu.Face; // the keycap: sits above panelRaised
		public static readonly Color KeycapLip = BlockStyle.SlateMenu.Lip;
		public static readonly Color KeycapHoverFace = new Color(0.13333334f, 0.15686275f, 0.20392157f, 1f);
		public static readonly Color KeycapHoverLip = new Color(0.18039216f, 0.20392157f, 0.25882354f, 1f);
		public static readonly Color KeycapPressedFace = new Color(0.078431375f, 0.09019608f, 0.11372549f, 1f);

		public static readonly Color PrimaryHoverLip = BlockStyle.LightFace.Face;
		public static readonly UiButtonLook BlockEndStopLook = new UiButtonLook
		{
			Fill = new Color(KeycapFace.r, KeycapFace.g, KeycapFace.b, 0.5f),
			Border = new Color(1f, 1f, 1f, 0f), Label = UiTheme.TextMute, Description = UiTheme.TextMute,
			Ring = new Color(1f, 1f, 1f, 0f), Bar = 0f,
			Lip = new Color(1f, 1f, 1f, 0f), Depth = 0f, LabelX = 0f,
		};

		/// <summary>Drawn as on (current tab, chosen segment); changing it re-runs the transition.</summary>
		public bool On
		{
			get => _on;
			set
			{
				if (_on == value) return;
				_on = value;
				Refresh(instant: false);
			}
		}

		public void Refresh(bool instant) => DoStateTransition(currentSelectionState, instant);

		public override void OnPointerEnter(PointerEventData eventData)
		{
			_pointerInside = true;
			base.OnPointerEnter(eventData);
		}

		public override void OnPointerExit(PointerEventData eventData)
		{
			_pointerInside = false;
			base.OnPointerExit(eventData);
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			// A left press on the already-selected button hands its selection to the
			// pointer: OnSelect does not fire again for it.
			if (_selected && eventData.button == PointerEventData.InputButton.Left)
				_selectedByPointer = true;
			base.OnPointerDown(eventData);
		}

		public override void OnSelect(BaseEventData eventData)
		{
			_selected = true;
			// Only a pointer selection counts as pointer-driven; navigation plays the focus cue.
			_selectedByPointer = eventData is PointerEventData;
			base.OnSelect(eventData);
			if (eventData is AxisEventData)
				UiFeedback.Emit(UiCue.FocusMove);
		}

		public override void OnPointerClick(PointerEventData eventData)
		{
			// A press on a disabled button is refused here: a disabled
			// Selectable never fires.
			if (eventData != null && eventData.button == PointerEventData.InputButton.Left && IsActive() && !IsInteractable())
			{
				PressDenied();
				return;
			}
			base.OnPointerClick(eventData);
		}

		public int SubmitFrame { get; private set; } = -1;

		public override void OnSubmit(BaseEventData eventData)
		{
			// Remember that this frame's submit was spent on this exact button
			// (see SubmittedThisFrame).
			if (IsActive() && IsInteractable())
				SubmitFrame = Time.frameCount;
			base.OnSubmit(eventData);
		}

		/// <summary>
		/// True when <paramref name="selected"/> is a UiButton that already consumed this frame's submit
		/// through Selectable.OnSubmit.
		/// </summary>
		public static bool SubmittedThisFrame(GameObject selected)
		{
			if (selected == null) return false;
			var button = selected.GetComponent<UiButton>();
			return button != null && button.SubmitFrame == Time.frameCount;
		}

		/// <summary>Telegraphs a refused press: the denied cue, and on Block panels with motion a shake of the face. End stops and hidden buttons stay silent.</summary>
		public void PressDenied()
		{
			if (EndStop || HideWhenDisabled)
				return;

			UiFeedback.Emit(UiCue.Denied);
			if (!Block || UiMotion.Still || SnapMotion)
				return;
			_shakeAge = 0f;
			if (Tween != null)
			{
				Tween.Target = this;
				Tween.enabled = true;
			}
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			_selected = false;
			_selectedByPointer = false;
			base.OnDeselect(eventData);
		}

		// Forget pointer and selection state, then snap to the current look.
		protected override void InstantClearState()
		{
			_pointerInside = false;
			_selected = false;
			_selectedByPointer = false;
			base.InstantClearState();
			DoStateTransition(currentSelectionState, instant: true);
		}

		protected override void DoStateTransition(Selectable.SelectionState state, bool instant)
		{
			Visual = VisualFor(state);

			// Block panels have their own look table and keycap motion.
			if (Block)
			{
				BlockTransition(instant);
				return;
			}

			// Disabled end stops and hidden buttons override the table.
			_target = LookFor(Style, Visual, _on);
			if (Visual == UiButtonVisual.Disabled)
			{
				if (EndStop) _target = EndStopLook;
				else if (HideWhenDisabled) _target = Hidden;
			}

			if (instant || !_hasLook || UiTheme.InstantTransitions || !Application.isPlaying)
			{
				_current = _target;
				_hasLook = true;
				_clock = 0f;
				_seconds = 0f;
				ApplyLook(_current);
				if (Tween != null) Tween.enabled = false;
				return;
			}

			_from = _current;
			_clock = 0f;
			_seconds = Visual == UiButtonVisual.Pressed ? 0.05f : 0.08f;
			if (Tween != null)
			{
				Tween.Target = this;
				Tween.enabled = true;
			}
			else
			{
				// A button with no tween still settles, it just cuts.
				_current = _target;
				ApplyLook(_current);
			}
		}

		/// <summary>Advanced by UiButtonTween. Returns false once both the fill and the press have landed.</summary>
		public bool StepTween(float dt)
		{
			_clock += dt;
			float t = _seconds <= 0f ? 1f : Mathf.Clamp01(_clock / _seconds);
			float eased = 1f - (1f - t) * (1f - t);
			_current = UiButtonLook.Lerp(_from, _target, eased);
			ApplyLook(_current);

			if (!Block)
				return t < 1f; // classic rows keep no offset state

			bool pressRunning = StepKeycap(dt);
			ApplyPose();
			return t < 1f || pressRunning;
		}

		bool Hot => Visual == UiButtonVisual.Hover || Visual == UiButtonVisual.Focus;

		/// <summary>
		/// Primary, Secondary and Danger are keycaps: they press down, spring back and lift on hover.
		/// </summary>
		public static bool IsKeycap(UiButtonStyle style) =>
			style == UiButtonStyle.Primary || style == UiButtonStyle.Secondary || style == UiButtonStyle.Danger;

		static float LiftSeconds => UiMotion.Seconds(UiMotion.Lift);

		void BlockTransition(bool instant)
		{
			_target = BlockLookFor(Style, Visual, _on);
			if (Visual == UiButtonVisual.Disabled)
			{
				if (EndStop) _target = BlockEndStopLook;
				else if (HideWhenDisabled) _target = Hidden;
			}

			if (instant || !_hasLook || SnapMotion)
			{
				_current = _target;
				_hasLook = true;
				_clock = 0f;
				_seconds = 0f;
				SettleKeycap();
				ApplyLook(_current);
				ApplyPose();
				if (Tween != null) Tween.enabled = false;
				return;
			}

			// A press that arrives mid-lift or mid-spring starts from the pose the
			// cap is already in; a repeat Pressed keeps the running press.
			if (Visual == UiButtonVisual.Pressed && IsKeycap(Style) && _phase != KeyPhase.Press)
			{
				_phaseAge = PressStartAge();
				_phase = KeyPhase.Press;
				_liftAge = LiftSeconds;
			}

			_from = _current;
			_clock = 0f;
			_seconds = Visual == UiButtonVisual.Pressed ? 0.05f : 0.08f;
			if (Tween != null)
			{
				Tween.Target = this;
				Tween.enabled = true;
			}
			else
			{
				_current = _target;
				SettleKeycap();
				ApplyLook(_current);
				ApplyPose();
			}
		}

		/// <summary>The press age whose offset matches where the cap sits now, so a press that interrupts a lift or a spring does not jump.</summary>
		float PressStartAge()
		{
			UiRecipe r = UiMotion.Press;
			Vector2 offset = r.Offset;
			float o2 = offset.sqrMagnitude;
			if (o2 < 1e-6f) return UiMotion.HoldSeconds(r);

			Vector2 now = _phase == KeyPhase.Spring
				? UiMotion.Spring.Offset * (1f - Mathf.Clamp01(UiMotion.Progress(UiMotion.Spring, _phaseAge)))
				: UiMotion.Lift.Offset * (Mathf.Clamp01(UiMotion.Progress(UiMotion.Lift, _liftAge)) - 1f);
			float progress = Mathf.Clamp01(Vector2.Dot(now, offset) / o2);
			return AgeAtProgress(r, progress);
		}

		/// <summary>Inverts the recipe's ease by bisection: the age, hold included, at which it reaches <paramref name="progress"/>.</summary>
		static float AgeAtProgress(UiRecipe r, float progress)
		{
			float hold = UiMotion.HoldSeconds(r), span = UiMotion.Seconds(r);
			if (span <= 0f || progress <= 0f) return hold;
			if (progress >= 1f) return hold + span;
			UiEase ease = UiMotion.EaseOf(r);
			float lo = 0f, hi = 1f;
			for (int i = 0; i < 20; i++)
			{
				float mid = 0.5f * (lo + hi);
				if (UiMotion.Ease(ease, mid, r.BackS) < progress) lo = mid; else hi = mid;
			}
			return hold + 0.5f * (lo + hi) * span;
		}

		void SettleKeycap()
		{
			// Snap straight to the pose the current visual rests in.
			_shakeAge = -1f;
			if (Visual == UiButtonVisual.Pressed && IsKeycap(Style))
			{
				_phase = KeyPhase.Press;
				_phaseAge = UiMotion.HoldSeconds(UiMotion.Press) + UiMotion.Seconds(UiMotion.Press);
				_liftAge = LiftSeconds;
			}
			else
			{
				_phase = KeyPhase.Lift;
				_phaseAge = 0f;
				_liftAge = Hot ? LiftSeconds : 0f;
			}
		}

		bool StepKeycap(float dt)
		{
			bool playing = false;

			if (_shakeAge >= 0f)
			{
				_shakeAge += dt;
				if (_shakeAge >= DeniedShakeSeconds) _shakeAge = -1f;
				else playing = true;
			}

			if (!IsKeycap(Style)) return playing;

			if (_phase == KeyPhase.Press)
			{
				bool released = UiMotion.Done(UiMotion.Press, _phaseAge);
				if (Visual == UiButtonVisual.Pressed || !released)
				{
					_phaseAge += dt;
					return playing || !UiMotion.Done(UiMotion.Press, _phaseAge) || Visual != UiButtonVisual.Pressed;
				}
				_phase = KeyPhase.Spring;
				_phaseAge = 0f;
			}

			if (_phase == KeyPhase.Spring)
			{
				_phaseAge += dt;
				if (!UiMotion.Done(UiMotion.Spring, _phaseAge)) return true;
				_phase = KeyPhase.Lift;
				_phaseAge = 0f;
				_liftAge = LiftSeconds;
			}

			float r = LiftSeconds;
			bool hot = Hot;
			_liftAge = Mathf.Clamp(_liftAge + (hot ? dt : -dt), 0f, r);

			return playing || (hot ? _liftAge < r : _liftAge > 0f);
		}

		void ApplyPose()
		{
			if (!Block) return;

			Vector2 off = Vector2.zero;
			float depth = _current.Depth;
			bool reduced = UiMotion.Reduced;

			if (IsKeycap(Style) && Visual != UiButtonVisual.Disabled)
			{
				if (_phase == KeyPhase.Press)
				{
					off = UiMotion.KeycapHoverOffset + UiMotion.OffsetAt(UiMotion.Press, _phaseAge);
					if (!reduced) depth = UiMotion.DepthAt(UiMotion.Press, _phaseAge);
				}
				else if (_phase == KeyPhase.Spring)
				{
					off = UiMotion.KeycapHoverOffset + UiMotion.OffsetAt(UiMotion.Spring, _phaseAge);
					if (!reduced) depth = UiMotion.DepthAt(UiMotion.Spring, _phaseAge);
				}
				else if (_liftAge > 0f || (Hot && LiftSeconds <= 0f))
				{
					off = UiMotion.OffsetAt(UiMotion.Lift, _liftAge);
					if (!reduced) depth = UiMotion.DepthAt(UiMotion.Lift, _liftAge);
				}
			}

			// The denied shake runs sideways over whatever pose the cap is in.
			float shake = _shakeAge >= 0f
				? DeniedShakePx * UiMotion.ShakeLive(_shakeAge, DeniedShakeHz, DeniedShakeDecay)
				: 0f;

			ShakeOffset = shake;
			FaceOffset = off;
			DrawnDepth = depth;
			var shakeV = new Vector2(shake, 0f);

			if (Keycap != null)
			{
				// Depth and press are one move of the keycap, so they share one settle.
				Keycap.SetPose(off, depth);
				if (MoveTo(Keycap.GetComponent<RectTransform>(), shakeV)) Keycap.Resnap();
			}
			// The face takes the shake too, so it stays on the cap.
			bool snapped = Face != null && MoveTo(Face, off + shakeV);
			// Reduced motion drops the word nudge.
			if (Words != null) MoveTo(Words, new Vector2(reduced ? 0f : _current.LabelX, 0f));
			// The marker drops as the bar fades, and resnaps whenever the face moved.
			if (Cube != null)
			{
				float drop = reduced ? 0f : AccentCubeDrop * (1f - Mathf.Clamp01(_current.Bar));
				if (MoveTo(Cube.GetComponent<RectTransform>(), new Vector2(AccentCubeInset, drop)) | snapped)
					Cube.Resnap();
			}
			// The glyph follows a face move with its own settle.
			if (snapped && GlyphBlock != null) GlyphBlock.Resnap();
		}

		static bool MoveTo(RectTransform rt, Vector2 position)
		{
			if (rt == null || rt.anchoredPosition == position) return false;
			rt.anchoredPosition = position;
			return true;
		}

		UiButtonVisual VisualFor(Selectable.SelectionState state)
		{
			switch (state)
			{
				case Selectable.SelectionState.Disabled: return UiButtonVisual.Disabled;
				case Selectable.SelectionState.Pressed: return UiButtonVisual.Pressed;
				case Selectable.SelectionState.Highlighted: return UiButtonVisual.Hover;
				case Selectable.SelectionState.Selected:
					// Keyboard selection alone supplies Focus. A pointer selection
					// reads as hover only while the cursor remains on the button.
					if (!_selectedByPointer) return UiButtonVisual.Focus;
					return _pointerInside ? UiButtonVisual.Hover : UiButtonVisual.Normal;
				default: return UiButtonVisual.Normal;
			}
		}

		void ApplyLook(UiButtonLook k)
		{
			if (Block)
			{
				ApplyBlockLook(k);
				return;
			}

			Graphic target = targetGraphic;
			if (target != null) target.color = k.Fill;

			if (Border != null) Border.color = k.Border;

			if (Bar != null)
			{
				Color c = BarColor;
				Bar.color = new Color(c.r, c.g, c.b, c.a * k.Bar);
				Bar.enabled = k.Bar > 0.001f;
				Bar.rectTransform.localScale = new Vector3(Mathf.Clamp01(k.Bar), 1f, 1f);
			}

			if (Ring != null)
			{
				Ring.color = k.Ring;
				Ring.enabled = k.Ring.a > 0.001f;
			}

			if (Label != null) Label.color = k.Label;
			if (Description != null) Description.color = k.Description;
			if (Glyph != null) Glyph.color = k.Label;
		}

		void ApplyBlockLook(UiButtonLook k)
		{
			// The plates draw the cap, so the classic graphics stay off; each is
			// only written when it would actually change.
			Graphic target = targetGraphic;
			if (target != null && target.color != ClearWhite) target.color = ClearWhite;
			if (Border != null && Border.enabled) Border.enabled = false;
			if (Ring != null && Ring.enabled) Ring.enabled = false;
			if (Bar != null && Bar.enabled) Bar.enabled = false;

			if (Keycap != null) Keycap.Swatch = KeycapSwatch(k);

			if (Cube != null)
			{
				float bar = Mathf.Clamp01(k.Bar);
				BlockSwatch swatch = BarColor == UiTheme.Accent ? BlockStyle.Accent : BlockSwatch.From(BarColor);
				Cube.Swatch = swatch.WithAlpha(swatch.Face.a * bar);
				bool show = bar > 0.001f;
				if (Cube.enabled != show) Cube.enabled = show;
			}

			if (Label != null) Label.color = k.Label;
			if (Description != null) Description.color = k.Description;
			if (Glyph != null) Glyph.color = k.Label;
			if (GlyphBlock != null) GlyphBlock.SetFace(k.Label);
		}

		/// <summary>The one mapping from a look onto a keycap swatch: a clear lip falls back to the face.</summary>
		public static BlockSwatch KeycapSwatch(UiButtonLook k) => BlockSwatch.From(k.Fill, k.Lip.a > 0.001f ? k.Lip : k.Fill);

		static Color W(float a) => new Color(1f, 1f, 1f, a);
		static Color A(float a) => new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, a);
		static Color D(float a) => new Color(UiTheme.Danger.r, UiTheme.Danger.g, UiTheme.Danger.b, a);
		static Color Alpha(Color c, float a) { c.a = a; return c; }

		/// <summary>The classic look table: colours for each style, visual state and on flag.</summary>
		public static UiButtonLook LookFor(UiButtonStyle style, UiButtonVisual visual, bool on)
		{
			var k = new UiButtonLook { Ring = W(0f), Bar = 0f };
			// Focus is keyboard selection; it draws the ring.
			bool focus = visual == UiButtonVisual.Focus;
			// Hover and Focus share the hover colours.
			bool hot = visual == UiButtonVisual.Hover || focus;

			switch (style)
			{
				case UiButtonStyle.Primary:
					k.Border = W(0f);
					k.Label = UiTheme.AccentInk;
					k.Description = Alpha(UiTheme.AccentInk, 0.72f);
					k.Fill = UiTheme.Accent;
					if (hot) k.Fill = UiTheme.AccentHot;
					if (visual == UiButtonVisual.Pressed) k.Fill = AccentPressed;
					if (visual == UiButtonVisual.Disabled) { k.Fill = W(0.06f); k.Border = UiTheme.Stroke; k.Label = UiTheme.TextMute; k.Description = UiTheme.TextMute; }
					if (focus) k.Ring = UiTheme.Text;
					break;

				case UiButtonStyle.Ghost:
					k.Fill = W(0f);
					k.Border = W(0f);
					// `on` marks the current choice; the others recede until hovered.
					k.Label = on ? UiTheme.Text : UiTheme.GhostText;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = W(0.06f); k.Label = UiTheme.Text; }
					if (visual == UiButtonVisual.Pressed) { k.Fill = A(0.22f); k.Label = UiTheme.AccentHot; }
					if (visual == UiButtonVisual.Disabled) { k.Label = Alpha(UiTheme.TextMute, 0.26f); k.Description = Alpha(UiTheme.TextMute, 0.26f); }
					if (focus) k.Ring = UiTheme.Accent;
					break;

				case UiButtonStyle.Danger:
					k.Fill = D(0.16f);
					k.Border = D(0.55f);
					k.Label = DangerText;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = D(0.30f); k.Border = D(0.90f); k.Label = UiTheme.Text; }
					if (visual == UiButtonVisual.Pressed) { k.Fill = D(0.50f); k.Border = UiTheme.Danger; k.Label = UiTheme.Text; }
					if (visual == UiButtonVisual.Disabled) { k.Fill = W(0.03f); k.Border = W(0.04f); k.Label = UiTheme.TextMute; k.Description = UiTheme.TextMute; }
					if (focus) k.Ring = UiTheme.Text;
					break;

				case UiButtonStyle.Tab:
					k.Fill = W(0f);
					k.Border = W(0f);
					k.Label = on ? UiTheme.Text : UiTheme.TextDim;
					k.Description = UiTheme.TextDim;
					k.Bar = on ? 1f : 0f;
					if (hot) { k.Fill = W(0.05f); k.Label = UiTheme.Text; }
					if (visual == UiButtonVisual.Pressed) { k.Fill = A(0.14f); k.Label = UiTheme.AccentHot; }
					if (visual == UiButtonVisual.Disabled) { k.Label = UiTheme.TextMute; k.Bar = on ? 0.4f : 0f; }
					if (focus) k.Ring = UiTheme.Accent;
					break;

				case UiButtonStyle.Tile:
					k.Fill = UiTheme.PanelRaised;
					k.Border = UiTheme.Stroke;
					k.Label = UiTheme.Text;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = TileHover; k.Border = UiTheme.StrokeStrong; k.Bar = 1f; }
					if (visual == UiButtonVisual.Pressed) { k.Fill = Color.Lerp(UiTheme.PanelRaised, UiTheme.Accent, 0.22f); k.Border = A(0.6f); k.Label = UiTheme.AccentHot; k.Bar = 1f; }
					if (on && visual != UiButtonVisual.Disabled && visual != UiButtonVisual.Pressed) { k.Border = UiTheme.Accent; k.Bar = 1f; }
					if (visual == UiButtonVisual.Disabled) { k.Fill = Alpha(UiTheme.PanelRaised, 0.5f); k.Border = W(0.04f); k.Label = UiTheme.TextMute; k.Description = UiTheme.TextMute; }
					if (focus) k.Ring = UiTheme.Accent;
					break;

				case UiButtonStyle.Segment:
					if (on)
					{
						k.Fill = hot ? SegmentChosenHover : SegmentChosenFill;
						k.Border = hot ? new Color(1f, 1f, 1f, 0.28f) : UiTheme.StrokeStrong;
						k.Label = UiTheme.Text;
						k.Description = UiTheme.TextDim;
						k.Bar = 1f;
						if (visual == UiButtonVisual.Pressed) { k.Fill = Color.Lerp(UiTheme.PanelRaised, UiTheme.Accent, 0.22f); k.Border = A(0.6f); k.Label = UiTheme.AccentHot; }
						if (visual == UiButtonVisual.Disabled) { k.Fill = Alpha(SegmentChosenFill, 0.5f); k.Border = W(0.04f); k.Label = UiTheme.TextMute; k.Description = UiTheme.TextMute; k.Bar = 0.4f; }
						if (focus) k.Ring = UiTheme.Accent;
					}
					else
					{
						k.Fill = W(0f);
						k.Border = W(0f);
						k.Label = UiTheme.TextDim;
						k.Description = UiTheme.TextDim;
						if (hot) { k.Fill = W(0.08f); k.Label = UiTheme.Text; }
						if (visual == UiButtonVisual.Pressed) { k.Fill = A(0.40f); k.Label = UiTheme.Text; }
						if (visual == UiButtonVisual.Disabled) k.Label = UiTheme.TextMute;
						if (focus) k.Ring = UiTheme.Accent;
					}
					break;

				default: // UiButtonStyle.Secondary
					k.Fill = W(0.06f);
					k.Border = UiTheme.Stroke;
					k.Label = UiTheme.Text;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = W(0.12f); k.Border = UiTheme.StrokeStrong; k.Bar = 1f; }
					if (visual == UiButtonVisual.Pressed) { k.Fill = A(0.22f); k.Border = A(0.55f); k.Label = UiTheme.AccentHot; k.Bar = 1f; }
					if (on && visual != UiButtonVisual.Disabled && visual != UiButtonVisual.Pressed) { k.Fill = hot ? W(0.15f) : W(0.09f); k.Border = A(0.8f); k.Bar = 1f; }
					if (visual == UiButtonVisual.Disabled) { k.Fill = W(0.03f); k.Border = UiTheme.Stroke; k.Label = UiTheme.TextMute; k.Description = UiTheme.TextMute; }
					if (focus) k.Ring = UiTheme.Accent;
					break;
			}
			return k;
		}

		// ---- Block panel colours ------------------------------------------------
		// The cap's look is Fill + Lip + Depth plus the label colours; Bar drives
		// the accent marker and LabelX the word walk.
		public static UiButtonLook BlockLookFor(UiButtonStyle style, UiButtonVisual visual, bool on)
		{
			var k = new UiButtonLook
			{
				Border = W(0f),
				Ring = W(0f),
				Bar = 0f,
				LabelX = 0f,
			};

			// Hover and Focus collapse into one pose.
			bool hot = visual == UiButtonVisual.Hover || visual == UiButtonVisual.Focus;
			bool pressed = visual == UiButtonVisual.Pressed;
			bool disabled = visual == UiButtonVisual.Disabled;
			// The hover word walk.
			float walk = BlockHoverNudge;

			switch (style)
			{
				case UiButtonStyle.Primary:
					k.Fill = UiTheme.Accent;
					k.Lip = UiTheme.AccentHot;
					k.Depth = 6f;
					k.Label = UiTheme.AccentInk;
					k.Description = Alpha(UiTheme.AccentInk, 0.72f);
					if (hot) { k.Fill = UiTheme.AccentHot; k.Lip = PrimaryHoverLip; }
					// Pressed Primary goes darker and keeps its accent lip.
					if (pressed) { k.Fill = AccentPressed; k.Lip = UiTheme.Accent; }
					if (disabled) BlockDisabled(ref k);
					break;

				case UiButtonStyle.Ghost:
					// Plain text, no cap at all. The words still walk right on
					// hover and on press.
					k.Fill = W(0f);
					k.Lip = W(0f);
					k.Depth = 0f;
					k.Label = on ? UiTheme.Text : UiTheme.GhostText;
					k.Description = UiTheme.TextDim;
					if (hot || pressed) { k.Fill = W(pressed ? 0.10f : 0.06f); k.Label = UiTheme.Text; k.LabelX = walk; }
					if (disabled) { k.Fill = W(0f); k.Label = Alpha(UiTheme.TextMute, 0.26f); k.Description = Alpha(UiTheme.TextMute, 0.26f); k.LabelX = 0f; }
					break;

				case UiButtonStyle.Danger:
					k.Fill = KeycapFace;
					k.Lip = UiTheme.Danger;
					k.Depth = 6f;
					k.Label = DangerText;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = Color.Lerp(KeycapHoverFace, UiTheme.Danger, 0.25f); k.Lip = DangerText; k.Label = UiTheme.Text; }
					if (pressed) { k.Fill = UiTheme.Danger; k.Lip = UiTheme.Danger; k.Label = BlockStyle.NumeralOn(UiTheme.Danger); }
					if (disabled) BlockDisabled(ref k);
					break;

				case UiButtonStyle.Tab:
				case UiButtonStyle.Segment:
					// A flat chip; on raises it with an accent lip.
					k.Fill = KeycapFace;
					k.Lip = W(0f);
					k.Depth = 0f;
					k.Label = UiTheme.TextDim;
					k.Description = UiTheme.TextDim;
					if (on) { k.Lip = UiTheme.Accent; k.Depth = 6f; k.Label = UiTheme.Text; }
					if (hot) { k.Fill = KeycapHoverFace; k.Label = UiTheme.Text; }
					if (pressed) { k.Fill = KeycapPressedFace; k.Depth = 0f; k.Label = UiTheme.Text; }
					if (disabled) { k.Fill = Alpha(KeycapFace, DisabledFaceAlpha); k.Lip = on ? Alpha(UiTheme.Accent, 0.4f) : W(0f); k.Depth = 0f; k.Label = UiTheme.TextMute; k.Description = UiTheme.TextMute; }
					break;

				case UiButtonStyle.Tile:
					// A list row, shallower than a keycap.
					k.Fill = KeycapFace;
					k.Lip = KeycapLip;
					k.Depth = ListRowDepth;
					k.Label = UiTheme.Text;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = KeycapHoverFace; k.Lip = KeycapHoverLip; k.Bar = 1f; k.LabelX = walk; }
					// An on row keeps the accent lip and rises to keycap depth.
					if (on && !disabled && !pressed) { k.Lip = UiTheme.Accent; k.Depth = 6f; k.Bar = 1f; }
					if (pressed) { k.Fill = KeycapPressedFace; k.Depth = 0f; k.Bar = 1f; k.LabelX = walk; }
					if (disabled) BlockDisabled(ref k);
					break;

				default: // Secondary
					k.Fill = KeycapFace;
					k.Lip = KeycapLip;
					k.Depth = 6f;
					k.Label = UiTheme.Text;
					k.Description = UiTheme.TextDim;
					if (hot) { k.Fill = KeycapHoverFace; k.Lip = KeycapHoverLip; k.Bar = 1f; k.LabelX = walk; }
					// Pressed darkens the face and keeps the word walk.
					if (pressed) { k.Fill = KeycapPressedFace; k.Lip = KeycapLip; k.Bar = 1f; k.LabelX = walk; }
					if (on && !disabled && !pressed) { k.Lip = UiTheme.Accent; k.Bar = 1f; }
					if (disabled) BlockDisabled(ref k);
					break;
			}

			return k;
		}

		static void BlockDisabled(ref UiButtonLook k)
		{
			k.Fill = Alpha(KeycapFace, DisabledFaceAlpha);
			k.Lip = Alpha(KeycapLip, DisabledFaceAlpha);
			k.Depth = 0f;
			k.Label = UiTheme.TextDim;
			k.Description = UiTheme.TextMute;
			k.Bar = 0f;
			k.LabelX = 0f;
		}
	}
}
