/*
 * Shows a map preview card: a framed, masked picture that cycles through up to three screenshots
 * of one map, with a name line below it or a block-style label over it. Show picks the map and
 * title, loads the map's shots once into a shared cache, and either cuts straight to the first
 * shot or starts a short cross-fade from whatever is on screen. Tick must then be called every
 * frame; it advances the fade or hold clock, ages each layer for the slow push-in zoom, and swaps
 * to the next shot after each hold. Two image layers take turns as front and incoming, and the dot
 * row marks which shot is showing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    public sealed class MapCard
    {
        public const int ShotCount = 3;

        private const float FrameThickness = 2f;
        public const float FrameDepth = 3f;
        public const float NameHeight = 40f;
        public const float DotSize = 6f;
        public const float DotGap = 8f;
        public const float DotInset = 12f;
        public const float DotPlatePad = 6f;
        public const float LabelPad = 8f;
        public const float LabelInset = 12f;

        public const TextAlignmentOptions DefaultNameAlignment =
            TextAlignmentOptions.Left;

        /// <summary>
        /// With the defaults, each shot is held 3 s between 0.75 s cross-fades, and a map change
        /// uses a shorter 0.22 s fade.
        /// </summary>
        public static float HoldSeconds = 3f;
        public static float FadeSeconds = 0.75f;
        public static float MapChangeFadeSeconds = 0.22f;

        public static float PushInFrom = 1f;
        public static float PushInTo = 1.03f;
        public static float PushInSeconds = 0f;

        /// <summary>
        /// With PushInSeconds at zero or below, the zoom spans one full shot cycle: 0.75 + 3 + 0.75
        /// = 4.5 s with the defaults.
        /// </summary>
        public static float PushInSpan
        {
            get
            {
                return PushInSeconds > 0f
                    ? PushInSeconds
                    : FadeSeconds + HoldSeconds + FadeSeconds;
            }
        }

        public static float LabelHeight
        {
            get { return BlockStyle.Num.GlyphHeight + 16f; }
        }

        public RectTransform Rect { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }

        /// <summary>
        /// Height covers the picture only, so the full footprint adds the name line below it.
        /// </summary>
        public Vector2 Size
        {
            get { return new Vector2(Width, Height + NameHeight); }
        }

        public TextMeshProUGUI Name { get { return _name; } }
        public BlockText Label { get { return _label; } }
        public bool NameOnPicture { get { return _label != null; } }

        /// <summary>
        /// During a fade the incoming shot counts as shown, so the dots move to the new shot as
        /// soon as the fade starts.
        /// </summary>
        public int ShownShot
        {
            get { return _fading && _incoming >= 0 ? _incoming : _shown; }
        }

        public bool Fading { get { return _fading; } }
        public int DotsShown { get { return _dotsShown; } }

        /// <summary>
        /// Shared by all cards and keyed by map name; a map with no shots is stored as null, so it
        /// isn't looked up again.
        /// </summary>
        private static readonly Dictionary<string, Sprite[]> Cache =
            new Dictionary<string, Sprite[]>();

        private readonly TextMeshProUGUI _fallback;
        private readonly TextMeshProUGUI _name;
        private readonly BlockText _label;
        private readonly RectTransform _dots;
        private readonly Image _dotPlate;
        /// <summary>
        /// The two cross-faded picture layers; which one is on top is tracked by _front.
        /// </summary>
        private readonly Image[] _layers = new Image[2];
        private readonly Image[] _dot = new Image[3];
        /// <summary>
        /// Seconds each layer has shown a sprite, which drives its push-in scale; it is reset when
        /// the layer gets a new shot.
        /// </summary>
        private readonly float[] _age = new float[2];

        private Sprite[] _shots;
        private string _map;
        /// <summary>
        /// _clock counts fade progress while _fading and hold time otherwise; _incoming is the shot
        /// fading in, or -1 when the picture fades out to nothing.
        /// </summary>
        private int _front;
        private int _shown;
        private float _clock;
        private bool _fading;
        /// <summary>
        /// Set for map-change fades, which use MapChangeFadeSeconds with OutQuad easing instead of
        /// the linear shot-cycle fade.
        /// </summary>
        private bool _mapFade;
        private int _incoming;
        private int _dotsShown;

        /// <summary>
        /// The children are created in a set order: frame, picture plate, fallback text, both shot
        /// layers, then label and dots. Later siblings draw on top, so the label and dots always
        /// sit over the shots.
        /// </summary>
        public MapCard(
            MenuUi ui, RectTransform parent, string name,
            float width, float height)
        {
            Width = width;
            Height = height;
            Rect = ui.MakeGroup(parent, name);
            var inBlock = UiTheme.Kit == KitStyle.Block;

            RectTransform framePart;
            if (inBlock)
            {
                framePart = ui.MakeGroup(Rect, "Frame");
                var plate = framePart.gameObject.AddComponent<BlockPlate>();
                plate.Set(BlockStyle.Slate, 3f, FrameDepth);
            }
            else
            {
                framePart = ui.MakeImage(
                    Rect, "Frame", MenuUi.ColorTrack, false).rectTransform;
            }
            // The frame is FrameThickness larger on every side than the picture and offset up and
            // left by that amount, so it shows as a border.
            MenuUi.At(
                framePart,
                new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(-FrameThickness, FrameThickness),
                new Vector2(Width + FrameThickness * 2f,
                    Height + FrameThickness * 2f));

            var inner = ui.MakeGroup(Rect, "Picture");
            MenuUi.At(
                inner, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(Width, Height));
            // Clips the shot layers to the picture, so the push-in zoom never spills past the
            // frame.
            inner.gameObject.AddComponent<RectMask2D>();

            MenuUi.Stretch(
                ui.MakeImage(inner, "Plate", MenuUi.ColorPanel, false).rectTransform);

            _fallback = ui.MakeText(
                inner, "Fallback", 44f, TextAlignmentOptions.Center,
                MenuUi.ColorDim, "");
            MenuUi.Stretch(_fallback.rectTransform);

            for (var i = 0; i < _layers.Length; i++)
            {
                // Layers start fully transparent; SetLayer makes one visible once it has a sprite.
                _layers[i] = ui.MakeImage(
                    inner, "Shot" + i, new Color(1f, 1f, 1f, 0f), false);
                _layers[i].preserveAspect = true;
                MenuUi.Stretch(_layers[i].rectTransform);
            }

            if (inBlock)
            {
                _label = MakeLabel(ui, inner);
            }

            _dots = ui.MakeGroup(inner, "Dots");
            MenuUi.At(
                _dots,
                new Vector2(1f, 0f), new Vector2(1f, 0f),
                Vector2.zero, Vector2.zero);
            // Only the non-block kit gets a backing plate behind the dots; in the block kit they
            // sit on the label bar.
            if (!inBlock)
            {
                _dotPlate = ui.MakeImage(
                    _dots, "Dots Plate", BlockStyle.Slate.Face, false);
            }
            for (var i = 0; i < _dot.Length; i++)
            {
                _dot[i] = ui.MakeImage(_dots, "Dot" + i, UiTheme.TextMute, false);
                _dot[i].gameObject.AddComponent<UiStrokeFloor>().Kind = UiStrokeKind.Dot;
            }
            // Stays hidden until RefreshDots finds at least two shots.
            _dots.gameObject.SetActive(false);

            _name = ui.MakeText(
                Rect, "Name", 28f, TextAlignmentOptions.Left,
                MenuUi.ColorText, "");
            MenuUi.At(
                _name.rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -(Height + 6f)),
                new Vector2(Width, NameHeight - 8f));
            // In the block kit the title is drawn by the label on the picture, so the name line
            // below is hidden.
            if (inBlock)
            {
                _name.enabled = false;
            }
        }

        /// <summary>
        /// Builds a bar along the bottom edge of the picture, LabelHeight tall, with text inset by
        /// LabelInset on both sides.
        /// </summary>
        private BlockText MakeLabel(MenuUi ui, RectTransform inner)
        {
            var bar = ui.MakeGroup(inner, "Label");
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(1f, 0f);
            bar.pivot = new Vector2(0.5f, 0f);
            bar.anchoredPosition = Vector2.zero;
            bar.sizeDelta = new Vector2(0f, LabelHeight);
            bar.gameObject.AddComponent<BlockPlate>()
                .Set(BlockStyle.Slate, 0f, 3f);

            var content = ui.MakeGroup(bar, "Label Text");
            MenuUi.Stretch(content);
            content.offsetMin = new Vector2(LabelInset, 0f);
            content.offsetMax = new Vector2(-LabelInset, 0f);
            var label = content.gameObject.AddComponent<BlockText>();
            label.Cell = BlockStyle.Num;
            label.Alignment = TextAnchor.MiddleLeft;
            label.Swatch = BlockSwatch.From(BlockStyle.Text);
            return label;
        }

        public void SetNameAlignment(TextAlignmentOptions alignment)
        {
            _name.alignment = alignment;
        }

        /// <summary>
        /// The title is updated on every call, but the same map again returns before anything is
        /// reloaded or faded. A null map is treated as an empty one.
        /// </summary>
        public void Show(string map, string title)
        {
            _name.SetText(title ?? "");
            SetLabel(title);
            if (_map == (map ?? ""))
            {
                return;
            }
            _map = map ?? "";
            _shots = LoadShots(_map);

            var count = _shots == null ? 0 : _shots.Length;
            // Fallback text shows the title only when there is no picture and no label to carry
            // it.
            _fallback.SetText(count <= 0 && _label == null ? (title ?? "") : "");

            var first = count > 0 ? _shots[0] : null;
            // With nothing visible there is nothing to fade from, so the card cuts straight to the
            // first shot. It also cuts when motion is off.
            if (!PictureOnShow() || UiMotion.Instant || UiMotion.Reduced)
            {
                Cut(first);
                return;
            }

            // A fade in progress is settled first, so the new fade starts from a single front
            // layer.
            if (_fading) SettleForNewFade();

            // When the new map opens on the sprite already in front, that picture is kept. Its
            // hold clock resumes from its age: at age 1.5 s the hold has run 0.75 s.
            if (first != null && first == _layers[_front].sprite)
            {
                ClearLayer(1 - _front);
                _shown = 0;
                _clock = HoldClockForAge(_age[_front]);
                _fading = false;
                ApplyPushIn();
                RefreshDots();
                return;
            }

            _fading = true;
            _mapFade = true;
            _clock = 0f;
            // -1 marks a fade out to an empty picture when the new map has no shots.
            _incoming = first != null ? 0 : -1;

            var disp = 1 - _front;
            SetLayer(disp, first, 0f);
            _age[disp] = 0f;
            SetScale(disp, PushInAt(0f));
            if (first != null)
            {
                // The fade-out case leaves the empty layer below, so the front can fade away over
                // it.
                RaiseAbove(disp, _front);
            }
            RefreshDots();
        }

        public void Tick(float dt)
        {
            // Zero, negative and NaN steps all become 0, since NaN fails the comparison.
            if (!(dt > 0f)) dt = 0f;
            var instant = UiMotion.Instant || UiMotion.Reduced;

            if (_fading)
            {
                _clock += dt;
                var dur = _mapFade ? MapChangeFadeSeconds : FadeSeconds;
                // A fade length of zero or below gives f = 1, so the fade finishes on this tick.
                var f = dur > 0f ? _clock / dur : 1f;
                if (f < 1f && !instant)
                {
                    var eased = _mapFade ? UiMotion.OutQuad(f) : UiMotion.Linear(f);
                    if (_incoming >= 0)
                    {
                        SetAlpha(1 - _front, eased);
                    }
                    else
                    {
                        SetAlpha(_front, 1f - eased);
                    }
                    Age(dt);
                    ApplyPushIn();
                    return;
                }
                Age(dt);
                FinishFade();
                return;
            }

            var count = _shots == null ? 0 : _shots.Length;
            if (count == 0) return;

            _clock += dt;
            Age(dt);
            ApplyPushIn();
            // A single shot never cycles; it only keeps aging for the push-in.
            if (count < 2 || _clock < HoldSeconds) return;

            _clock = 0f;
            // Wraps around; with three shots the order is 0, 1, 2, 0.
            var next = (_shown + 1) % count;
            var disp = 1 - _front;
            // When the next sprite is the same asset, or motion is off, the layers swap at full
            // opacity with no fade. Keeping the old age keeps the zoom from jumping back.
            if (instant || _shots[next] == _shots[_shown])
            {
                SetLayer(disp, _shots[next], 1f);
                _age[disp] = instant ? 0f : _age[_front];
                RaiseAbove(disp, _front);
                FinishSwap(next);
                return;
            }

            _fading = true;
            _mapFade = false;
            _incoming = next;
            SetLayer(disp, _shots[next], 0f);
            _age[disp] = 0f;
            SetScale(disp, PushInAt(0f));
            RaiseAbove(disp, _front);
            RefreshDots();
        }

        /// <summary>
        /// Scale grows linearly from PushInFrom to the larger of PushInFrom and PushInTo over
        /// PushInSpan, then holds there. For example, age 2.25 s of 4.5 s gives 1 + 0.03 × 0.5 =
        /// 1.015.
        /// </summary>
        public static float PushInAt(float age)
        {
            var to = PushInTo < PushInFrom ? PushInFrom : PushInTo;
            var span = PushInSpan;
            if (!(span > 0f)) return to;
            var p = Mathf.Clamp01(age / span);
            return PushInFrom + (to - PushInFrom) * p;
        }

        /// <summary>
        /// The hold clock is the age minus the fade-in time, kept within 0 to HoldSeconds. For
        /// example, age 3.75 s gives 3.0 s.
        /// </summary>
        public static float HoldClockForAge(float age)
        {
            var hold = HoldSeconds > 0f ? HoldSeconds : 0f;
            return Mathf.Clamp(age - FadeSeconds, 0f, hold);
        }

        /// <summary>
        /// Zero or one shot shows no dots; otherwise one dot per shot, up to ShotCount.
        /// </summary>
        public static int DotsFor(int shots)
        {
            if (shots <= 1) return 0;
            return shots <= ShotCount ? shots : ShotCount;
        }

        /// <summary>
        /// Resets to layer 0 showing the first shot at full opacity, with no fade and no zoom
        /// history.
        /// </summary>
        private void Cut(Sprite first)
        {
            _front = 0;
            _shown = 0;
            _incoming = 0;
            _clock = 0f;
            _fading = false;
            _mapFade = false;
            ClearLayer(1);
            SetLayer(0, first, 1f);
            _age[0] = 0f;
            ApplyPushIn();
            RefreshDots();
        }

        /// <summary>
        /// An interrupted fade-in is promoted to front if it is at least half visible, and dropped
        /// otherwise. An interrupted fade-out is restored to full opacity.
        /// </summary>
        private void SettleForNewFade()
        {
            var disp = 1 - _front;
            if (_incoming >= 0)
            {
                if (_layers[disp].color.a >= 0.5f)
                {
                    SetAlpha(disp, 1f);
                    ClearLayer(_front);
                    _front = disp;
                    _shown = _incoming;
                }
                else
                {
                    ClearLayer(disp);
                }
            }
            else
            {
                SetAlpha(_front, 1f);
                ClearLayer(disp);
            }
            _fading = false;
            _clock = 0f;
        }

        /// <summary>
        /// The fade-in case hands over to FinishSwap. The fade-out case leaves both layers empty.
        /// </summary>
        private void FinishFade()
        {
            var disp = 1 - _front;
            if (_incoming >= 0)
            {
                SetAlpha(disp, 1f);
                FinishSwap(_incoming);
            }
            else
            {
                ClearLayer(_front);
                ClearLayer(disp);
                _shown = 0;
                _clock = 0f;
                _fading = false;
                _mapFade = false;
                RefreshDots();
            }
        }

        /// <summary>
        /// The old front is cleared and the layers change roles, so the finished incoming layer
        /// becomes the front.
        /// </summary>
        private void FinishSwap(int shown)
        {
            ClearLayer(_front);
            _front = 1 - _front;
            _shown = shown;
            _incoming = shown;
            _clock = 0f;
            _fading = false;
            _mapFade = false;
            ApplyPushIn();
            RefreshDots();
        }

        private void ApplyPushIn()
        {
            var instant = UiMotion.Instant || UiMotion.Reduced;
            for (var i = 0; i < _layers.Length; i++)
            {
                // Layers that are empty, or shown while motion is off, stay at scale 1.
                SetScale(i,
                    instant || _layers[i].sprite == null
                        ? 1f
                        : PushInAt(_age[i]));
            }
        }

        private void Age(float dt)
        {
            var instant = UiMotion.Instant || UiMotion.Reduced;
            for (var i = 0; i < _age.Length; i++)
            {
                _age[i] = instant || _layers[i].sprite == null
                    ? 0f : _age[i] + dt;
            }
        }

        private void ClearLayer(int layer)
        {
            SetLayer(layer, null, 0f);
            _age[layer] = 0f;
            SetScale(layer, 1f);
        }

        private bool PictureOnShow()
        {
            for (var i = 0; i < _layers.Length; i++)
            {
                if (_layers[i].sprite != null && _layers[i].color.a > 0.001f) return true;
            }
            return false;
        }

        /// <summary>
        /// The shot layers are adjacent siblings, so this only reorders the two of them and never
        /// lifts a shot above the label or dots.
        /// </summary>
        private void RaiseAbove(int layer, int other)
        {
            var mine = _layers[layer].transform;
            var theirs = _layers[other].transform.GetSiblingIndex();
            if (mine.GetSiblingIndex() < theirs)
            {
                mine.SetSiblingIndex(theirs);
            }
        }

        private void SetLayer(int layer, Sprite sprite, float alpha)
        {
            _layers[layer].sprite = sprite;
            // An empty layer is always transparent, whatever alpha was asked for.
            _layers[layer].color = new Color(1f, 1f, 1f, sprite == null ? 0f : alpha);
        }

        private void SetAlpha(int layer, float alpha)
        {
            _layers[layer].color = new Color(1f, 1f, 1f, alpha);
        }

        private void SetScale(int layer, float scale)
        {
            var tr = _layers[layer].transform;
            // Skips the write when nothing changed, to avoid touching the transform every frame.
            if (tr.localScale.x == scale && tr.localScale.y == scale) return;
            tr.localScale = new Vector3(scale, scale, 1f);
        }

        private void RefreshDots()
        {
            var count = DotsFor(_shots == null ? 0 : _shots.Length);
            // Dots are laid out again only when their count changes. _dotsShown starts at 0, so a
            // card with no dots never lays them out.
            if (count != _dotsShown)
            {
                _dotsShown = count;
                LayOutDots(count);
            }
            _dots.gameObject.SetActive(count > 0);
            if (count == 0) return;

            var showing = ShownShot;
            for (var i = 0; i < count; i++)
            {
                _dot[i].color = i == showing ? UiTheme.Text : UiTheme.TextMute;
            }
        }

        /// <summary>
        /// Dots are anchored bottom-right, with the last dot nearest the corner. With three dots
        /// the pitch is 14, so the offsets are 40, 26 and 12 for dots 0, 1 and 2. With a label the
        /// row is centred in the label bar.
        /// </summary>
        private void LayOutDots(int count)
        {
            var top = _label != null ? (LabelHeight - DotSize) * 0.5f : DotInset;
            var pitch = DotSize + DotGap;
            for (var i = 0; i < _dot.Length; i++)
            {
                var on = i < count;
                _dot[i].gameObject.SetActive(on);
                if (!on) continue;
                var offset = DotInset + (count - 1 - i) * pitch;
                MenuUi.At(
                    _dot[i].rectTransform,
                    new Vector2(1f, 0f), new Vector2(1f, 0f),
                    new Vector2(-offset, top),
                    new Vector2(DotSize, DotSize));
            }
            if (_dotPlate != null && count > 0)
            {
                // For three dots the plate is 3×6 + 2×8 + 2×6 = 46 wide.
                var width = count * DotSize + (count - 1) * DotGap + DotPlatePad * 2f;
                MenuUi.At(
                    _dotPlate.rectTransform,
                    new Vector2(1f, 0f), new Vector2(1f, 0f),
                    new Vector2(-DotPlatePad, top - DotPlatePad),
                    new Vector2(width, DotSize + DotPlatePad * 2f));
            }
        }

        private void SetLabel(string title)
        {
            if (_label == null) return;
            var text = (title ?? "").ToUpperInvariant();
            // Room is always reserved for a full three-dot row: 12 + 6 + 2×14 = 46. A title that
            // won't fit in the rest of the bar switches to the smaller Micro cells.
            var dots = DotInset + DotSize + (ShotCount - 1) * (DotSize + DotGap);
            var room = Width - LabelInset * 2f - dots;
            _label.Cell = BlockGlyphs.Width(text, BlockStyle.Num.Cell) <= room
                ? BlockStyle.Num
                : BlockStyle.Micro;
            _label.SetText(text);
        }

        /// <summary>
        /// Loads "MapCards/&lt;map&gt;_0" upward and stops at the first missing index, so a gap
        /// hides any later shots.
        /// </summary>
        private static Sprite[] LoadShots(string map)
        {
            if (string.IsNullOrEmpty(map)) return null;
            Sprite[] cached;
            if (Cache.TryGetValue(map, out cached)) return cached;

            var found = new List<Sprite>(ShotCount);
            for (var i = 0; i < ShotCount; i++)
            {
                var shot = Resources.Load<Sprite>("MapCards/" + map + "_" + i);
                if (shot == null) break;
                found.Add(shot);
            }
            var result = found.Count == 0 ? null : found.ToArray();
            Cache[map] = result;
            return result;
        }
    }
}
