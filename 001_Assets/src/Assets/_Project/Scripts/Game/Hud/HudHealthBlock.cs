/*
 * Builds and drives the HUD's health panel: a plate, the block bar, a numeral that pulses when
 * health is low, and a status tag. The component attaches itself to the game runner when the HUD
 * is built. Each frame Update reads a readout, and Apply feeds it to the shared HealthBlockModel
 * before Draw copies the model's state onto the UI objects. Preview stages the model from a pose
 * instead, and the next live frame resets it first. Draw caches the low tone, the number shown and
 * the tag, so UI objects are only rewritten when those values change.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
	[DisallowMultipleComponent]
	public sealed class HudHealthBlock : MonoBehaviour, IHudPreview
	{
		public const string PanelName  = "Health Panel";
		public const string NumeralName = "Health";
		public const string TagName    = "Status Tag";

		public const float PreviewEpoch = 1000f;

		/// <summary>
		/// Removing the handler before adding it keeps repeated registration from attaching a
		/// second handler.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Register()
		{
			HudRoot.Built -= OnHudBuilt;
			HudRoot.Built += OnHudBuilt;
		}

		/// <summary>
		/// Adds the component at most once per runner; the hardcore flag hides the health panel
		/// during live play when the config hides health.
		/// </summary>
		private static void OnHudBuilt(HudRoot hud, GameRunner runner)
		{
			if (hud == null || runner == null) return;
			if (runner.GetComponent<HudHealthBlock>() != null) return;

			runner.gameObject.AddComponent<HudHealthBlock>().Build(hud, !ShowsFor(runner.Config));
		}

		public static bool ShowsFor(Solrivio.Sim.GameConfig cfg)
		{
			return HudHardcore.Shows(HudPiece.Health, cfg);
		}

		private           bool            _built;
		private           bool            _showHealth = true;
		private readonly  HealthBlockModel _model = new HealthBlockModel();

		private RectTransform _panel;
		private CanvasGroup   _healthGroup;
		private BlockPlate    _plate;
		private RectTransform _bar;
		private AmmoStripGraphic _blocks;
		private AmmoStripGraphic _blocksLive;
		private RectTransform _numeral;
		private BlockText     _digits;
		/// <summary>
		/// Sentinels that no real value matches, so the first Draw always writes the text and the
		/// tone.
		/// </summary>
		private int           _healthShown = int.MinValue;
		private int           _lowShown    = -1;

		private RectTransform _tag;
		private CanvasGroup   _tagGroup;
		private BlockPlate    _tagPlate;
		private TextMeshProUGUI _tagText;
		private HealthTag     _tagShown;
		private float         _tagMeasuredAt = -1f;

		/// <summary>
		/// Reused every frame as FillBar's output; the sizes come from the model's capacities.
		/// </summary>
		private readonly AmmoPipDraw[] _baseBuf = new AmmoPipDraw[HealthBlockModel.BaseCapacity];
		private readonly AmmoPipDraw[] _liveBuf = new AmmoPipDraw[HealthBlockModel.LiveCapacity];

		/// <summary>
		/// Set by Preview so the first live Apply afterwards resets the model.
		/// </summary>
		private bool _afterPreview;

		public HealthBlockModel    Model      { get { return _model; } }
		public bool                Built      { get { return _built; } }
		public bool                ShowsHealth { get { return _showHealth; } }
		
		public RectTransform Panel        { get { return _panel; } }
		public CanvasGroup   PanelGroup   { get { return _healthGroup; } }
		public BlockPlate    Plate        { get { return _plate; } }
		public RectTransform Bar          { get { return _bar; } }
		public AmmoStripGraphic Blocks      { get { return _blocks; } }
		public AmmoStripGraphic BlocksLive  { get { return _blocksLive; } }
		public RectTransform Numeral      { get { return _numeral; } }
		public BlockText     Digits       { get { return _digits; } }
		public RectTransform Tag          { get { return _tag; } }
		public CanvasGroup   TagGroup     { get { return _tagGroup; } }
		public BlockPlate    TagPlate     { get { return _tagPlate; } }
		public TextMeshProUGUI TagText    { get { return _tagText; } }
		public HealthTag     TagShown     { get { return _tagShown; } }

		public string PreviewKey { get { return "health"; } }

		public void Build(HudRoot hud)
		{
			Build(hud, false);
		}

		/// <summary>
		/// Returns early if already built or if the HUD has no bottom safe layer. It builds the
		/// hierarchy as panel, then plate, bar with two rows, numeral with digits, and tag with
		/// plate and text, and leaves the panel hidden until a frame shows it.
		/// </summary>
		public void Build(HudRoot hud, bool hardcore)
		{
			if (_built || hud == null) return;

			RectTransform root = hud.SafeLayer(HudLayer.Bottom);
			if (root == null) return;

			_showHealth = !hardcore;

			_panel = hud.CreateGroup(root, PanelName);
			HudLanes.Slot(HudLanes.Lane.HealthPlate).ApplyTo(_panel);

			_healthGroup = _panel.gameObject.AddComponent<CanvasGroup>();
			_healthGroup.interactable  = false;
			_healthGroup.blocksRaycasts = false;

			RectTransform plateRt = hud.CreateGroup(_panel, "Plate");
			HudRoot.Stretch(plateRt);
			_plate = plateRt.gameObject.AddComponent<BlockPlate>();
			_plate.Set(HealthBlockRules.PlateSwatch(false), 3f, 3f);

			_bar = hud.CreateGroup(_panel, "Bar");
			HudRoot.Anchor(_bar, Vector2.zero, Vector2.zero,
				new Vector2(129f, HealthBlockLayout.BlockBottom),
				new Vector2(177f, HealthBlockTuning.BlockHeight));

			_blocks      = NewRow(hud, "Blocks");
			// The overlay row is created after the base row, so with Unity UI sibling order it
			// draws over the base row.
			_blocksLive  = NewRow(hud, "Blocks Live");

			_numeral = hud.CreateGroup(_panel, NumeralName);
			HudRoot.Anchor(_numeral, Vector2.zero, new Vector2(1f, 0.5f),
				new Vector2(114f, 36f),
				new Vector2(102f, HealthBlockLayout.NumeralHeight));

			// The pulse runs on its own canvas: a transform animation on the owning canvas
			// dirties that canvas' geometry every frame.
			Canvas pulse = _numeral.gameObject.AddComponent<Canvas>();
			// The nested canvas keeps the parent's sort order, so the digits layer as before.
			pulse.overrideSorting = false;

			Canvas owner = hud.LayerCanvas(HudLayer.Bottom);
			// The nested canvas copies the layer canvas's extra shader channels, so the digits get
			// the same vertex data as on the layer canvas.
			if (owner != null) pulse.additionalShaderChannels = owner.additionalShaderChannels;

			RectTransform digitsRt = hud.CreateGroup(_numeral, "Health Digits");
			HudRoot.Stretch(digitsRt);
			_digits = digitsRt.gameObject.AddComponent<BlockText>();
			_digits.Cell      = BlockStyle.Num;
			_digits.Alignment = TextAnchor.MiddleRight;
			_digits.Swatch    = BlockSwatch.From(HealthBlockRules.NumeralColour(false));

			_tag = hud.CreateGroup(_panel, TagName);
			HudRoot.Anchor(_tag, Vector2.zero, new Vector2(1f, 0f),
				new Vector2(318f, 78f),
				new Vector2(2f * HealthBlockTuning.TagPadX, 22f));

			_tagGroup = _tag.gameObject.AddComponent<CanvasGroup>();
			_tagGroup.interactable  = false;
			_tagGroup.blocksRaycasts = false;

			RectTransform tagPlateRt = hud.CreateGroup(_tag, "Tag Plate");
			HudRoot.Stretch(tagPlateRt);
			_tagPlate = tagPlateRt.gameObject.AddComponent<BlockPlate>();
			_tagPlate.Set(BlockStyle.Slate, 3f, 3f);

			_tagText = hud.CreateText(_tag, "Tag Text", HealthBlockTuning.TagSize,
				TextAlignmentOptions.Center, HealthBlockRules.TagColour(HealthTag.Protected), "");
			_tagText.fontStyle        = FontStyles.Bold | FontStyles.UpperCase;
			_tagText.characterSpacing = HealthBlockTuning.TagTracking;
			HudRoot.Stretch(_tagText.rectTransform);

			// The tag starts inactive and the panel starts hidden and inactive; Draw turns them on
			// when there is something to show.
			_tag.gameObject.SetActive(false);

			_healthGroup.alpha = 0f;
			_panel.gameObject.SetActive(false);
			_built = true;
		}

		private AmmoStripGraphic NewRow(HudRoot hud, string name)
		{
			RectTransform rt = hud.CreateGroup(_bar, name);
			HudRoot.Stretch(rt);
			return rt.gameObject.AddComponent<AmmoStripGraphic>();
		}

		/// <summary>
		/// The panel is built under the HUD layer rather than on this object, so it is destroyed
		/// here along with the component.
		/// </summary>
		private void OnDestroy()
		{
			if (_panel != null && Application.isPlaying) Destroy(_panel.gameObject);
		}

		private void Update()
		{
			// While a preview holds the HUD, live readouts are not applied, so the staged frame
			// stays on screen.
			if (!_built || HudPreviews.Holding) return;

			HudReadout r;
			HudReader.Frame(out r);
			Apply(in r);
		}

		public void Apply(in HudReadout r)
		{
			if (!_built) return;

			if (_afterPreview)
			{
				// The first live frame after a held preview must start a fresh life.
				_afterPreview = false;
				_model.Reset();
			}

			_model.Observe(r);
			Draw(r, _showHealth);
		}

		public void Preview(in HudPose pose, float tSeconds)
		{
			if (!_built) return;

			// The preview readout is built from the pose alone, and Stage seeds the model from it.
			HudReadout r = HudReadout.FromPose(pose, PreviewEpoch, PreviewEpoch);

			_model.Stage(r, pose, tSeconds);
			_afterPreview = true;

			// Previews draw regardless of the hardcore setting.
			Draw(r, true);
		}

		private void Draw(in HudReadout r, bool shows)
		{
			// An invalid readout, or health hidden in hardcore, gives zero visibility whatever the
			// model holds.
			float visibility = r.Valid && shows ? _model.Visibility : 0f;

			HudWrite.Alpha(_healthGroup, visibility);
			// The panel stays active only while its alpha is above half of one 8-bit step;
			// anything lower would render as nothing.
			HudWrite.Active(_panel.gameObject, visibility > 0.5f / 255f);

			// When hidden, none of the cached tone, text or tag state is touched, so it updates on
			// the next visible frame.
			if (visibility <= 0f) return;

			// Tone: plate and numeral swap together, and only on a change.
			bool low = HealthBlockRules.Low(r);
			// The bool is compared as 0 or 1 against an int that starts at -1, so the first
			// visible frame always writes both swatches.
			if ((low ? 1 : 0) != _lowShown)
			{
				_lowShown = low ? 1 : 0;
				_plate.Swatch = HealthBlockRules.PlateSwatch(low);
				_digits.Swatch = BlockSwatch.From(HealthBlockRules.NumeralColour(low));
			}

			if (r.HealthShown != _healthShown)
			{
				_healthShown = r.HealthShown;
				_digits.SetText(HudAmmoBlock.NumberText(r.HealthShown));
			}

			// The pulse lives on its own canvas (Build), so its per-frame transform
			// writes never touch the bar's geometry rebuild.
			HudWrite.Scale(_numeral, low ? HealthBlockRules.PulseScaleLive(_model.BeatPhase) : 1f);

			int baseCount;
			int liveCount;
			// The model writes into the reused buffers, and only the returned counts are passed on
			// to the rows.
			_model.FillBar(r, _baseBuf, out baseCount, _liveBuf, out liveCount);

			_blocks.SetPips(_baseBuf, baseCount);
			_blocksLive.SetPips(_liveBuf, liveCount);

			HealthTag tag = HealthBlockRules.TagFor(r);

			// Text and colour are rewritten only when the tag changes; resetting the measured size
			// forces a refit.
			if (tag != _tagShown)
			{
				_tagShown = tag;
				HudWrite.Active(_tag.gameObject, tag != HealthTag.None);

				if (tag != HealthTag.None)
				{
					_tagText.text  = HealthBlockRules.TagText(tag);
					_tagText.color = HealthBlockRules.TagColour(tag);
					_tagMeasuredAt = -1f;
				}
			}

			if (tag != HealthTag.None)
			{
				float fit = _tagText.fontSize;
				// The tag is refit whenever the font size differs from the last one measured, as
				// well as after a text change.
				if (fit != _tagMeasuredAt) FitTag();

				HudWrite.Alpha(_tagGroup, HealthBlockRules.TagAlpha(r, tag));
			}
		}

		/// <summary>Sizes the tag around its own text: preferred width plus padding for the
		/// width, the tag height for the font size for the height.</summary>
		private void FitTag()
		{
			// The font size is recorded first, so Draw skips refitting until it changes.
			_tagMeasuredAt = _tagText.fontSize;

			// Measuring against a very wide box keeps the current tag width from wrapping or
			// limiting the text.
			float width = _tagText.GetPreferredValues(_tagText.text, 10000f, 100f).x;

			_tag.sizeDelta = new Vector2(
				Mathf.Ceil(width) + 2f * HealthBlockTuning.TagPadX,
				HealthBlockLayout.TagHeightFor(_tagText.fontSize));
		}
	}
}
