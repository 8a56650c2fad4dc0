/*
 * Keeps TextMeshPro labels under a HUD root from drawing below a minimum on-screen pixel height
 * when the canvas is scaled down, meaning pixels-per-unit is between 0 and 1. Tick decides when to
 * work. Apply first rechecks the texts it already holds against their remembered original sizes,
 * then scans the root's children for new texts whose size times scale falls under the floor.
 * Fixed-size texts are resized through Evaluate and SizeFor, which measure how far the text can
 * grow and still fit its rect; auto-sized texts only have their min/max range raised. Each change
 * is recorded in a Held entry, so Restore or ReleaseAll can put the original sizes and overflow
 * mode back.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    public sealed class HudTextFloor
    {
        /// <summary>
        /// Per-text record that pairs the owner's own values (Base, BaseMax, Mode) with the values
        /// this class last wrote (Applied, AppliedMax). When a live value differs from its Applied
        /// value, other code changed it, and it becomes the new base. Spilling marks a text this
        /// class switched to Overflow. Words and RectSize hold the text reference and rect size
        /// from the last measurement.
        /// </summary>
        sealed class Held
        {
            public bool Auto;
            public float Base;
            public float Applied;
            public float BaseMax;
            public float AppliedMax;
            public float Ppu;
            public float FloorPx;
            public TextOverflowModes Mode;
            public bool Spilling;
            public string Words;
            public Vector2 RectSize;
        }

        readonly Dictionary<TMP_Text, Held> _held = new Dictionary<TMP_Text, Held>();
        readonly List<TMP_Text> _buffer = new List<TMP_Text>(256);
        readonly List<TMP_Text> _keys = new List<TMP_Text>(64);

        /// <summary>
        /// Number of Tick calls between periodic rescans while the scale stays the same and a floor
        /// is active.
        /// </summary>
        public const int WalkFrames = 10;

        /// <summary>
        /// Tolerance, in layout units, used when comparing measured text against the available
        /// width or height.
        /// </summary>
        public const float FitSlack = 0.5f;

        float _rootPpu = -1f;
        float _framePpu = -1f;
        int _clock;
        /// <summary>
        /// Pixel floor for cap-scoped texts, set by Apply: 12 normally, CapFloorPx on a small
        /// screen.
        /// </summary>
        float _floorPx = 12f;

        public int LiftedCount => _held.Count;

        public float FloorPx => _floorPx;

        public float FloorPxOf(TMP_Text text)
        {
            if (text == null) return 0f;
            return _held.TryGetValue(text, out var h) ? h.FloorPx : 0f;
        }

        public bool IsLifted(TMP_Text text)
        {
            return text != null && _held.ContainsKey(text);
        }

        /// <summary>
        /// True when the last applied size still lands under its pixel target; for example, Applied
        /// 10 at Ppu 0.75 is 7.5 px, short of 12. Auto-sized texts are checked against 12 px
        /// because HoldRange raises their minimum only to the 12 px floor.
        /// </summary>
        public bool IsShort(TMP_Text text)
        {
            if (text == null || !_held.TryGetValue(text, out var h)) return false;
            float target = h.Auto ? 12f : h.FloorPx;
            return h.Applied * h.Ppu < target - 0.01f;
        }

        public float RootPixelsPerUnit => _rootPpu;

        public float FramePixelsPerUnit => _framePpu;

        public float PixelsPerUnitOf(TMP_Text text)
        {
            if (text == null) return 0f;
            return _held.TryGetValue(text, out var h) ? h.Ppu : 0f;
        }

        /// <summary>
        /// A scale change runs Apply at once. With the scale steady, Apply runs only while a floor
        /// is active, and then only on every WalkFrames-th call, so texts that appear or change are
        /// picked up within that many calls. With no change and no floor, nothing runs.
        /// </summary>
        public void Tick(RectTransform root, RectTransform frameA, RectTransform frameB,
                         float rootPpu, float framePpu)
        {
            bool scaleChanged = Mathf.Abs(rootPpu - _rootPpu) > 0.0001f
                             || Mathf.Abs(framePpu - _framePpu) > 0.0001f;
            bool floorActive = HudTextStyle.FloorActive(rootPpu)
                            || HudTextStyle.FloorActive(framePpu);
            if (!scaleChanged && !floorActive) return;

            // _clock advances only on the steady-scale path and is reset by every run.
            if (!scaleChanged && ++_clock < WalkFrames) return;
            _clock = 0;
            Apply(root, frameA, frameB, rootPpu, framePpu);
        }

        public void Apply(RectTransform root, RectTransform frameA, RectTransform frameB,
                          float rootPpu, float framePpu)
        {
            // Scales and floor are recorded even when root is null, so the next Tick compares
            // against the new values.
            _rootPpu = rootPpu;
            _framePpu = framePpu;
            _floorPx = HudTextStyle.FloorPxFor(rootPpu);
            if (root == null) return;

            // When neither scale shrinks the canvas, no text needs lifting, so every held text is
            // restored and forgotten.
            if (!HudTextStyle.FloorActive(rootPpu) && !HudTextStyle.FloorActive(framePpu))
            {
                ReleaseAll();
                return;
            }

            // Keys are copied first because entries are removed during the loop.
            _keys.Clear();
            foreach (var kv in _held) _keys.Add(kv.Key);
            for (int i = 0; i < _keys.Count; i++)
            {
                var t = _keys[i];
                var h = _held[t];
                // A destroyed text compares equal to null under Unity's equality, so its entry is
                // dropped without touching the object.
                if (t == null) { _held.Remove(t); continue; }

                // Toggling auto-sizing changes which fields this class owns, so the old values are
                // restored and the entry is removed; the second pass below can then pick the text
                // up again as new.
                if (t.enableAutoSizing != h.Auto)
                {
                    Restore(t, h);
                    _held.Remove(t);
                    continue;
                }

                // Texts under either frame use the frame scale; all others use the root scale.
                float ppu = InFrame(t, frameA, frameB) ? framePpu : rootPpu;
                float floor = FloorPxAt(t);

                if (h.Auto)
                {
                    // A min or max that no longer matches what was last written was set elsewhere,
                    // so it becomes the new base.
                    if (Mathf.Abs(t.fontSizeMin - h.Applied) > 0.01f) h.Base = t.fontSizeMin;
                    if (Mathf.Abs(t.fontSizeMax - h.AppliedMax) > 0.01f) h.BaseMax = t.fontSizeMax;
                    if (!HudTextStyle.NeedsLift(h.Base, ppu, floor))
                    {
                        Restore(t, h);
                        _held.Remove(t);
                        continue;
                    }
                    HoldRange(t, h, ppu, floor);
                    continue;
                }

                // A scale or floor that differs from the ones used last time forces
                // re-measurement.
                bool scaleDirty = Mathf.Abs(ppu - h.Ppu) > 0.0001f
                               || Mathf.Abs(floor - h.FloorPx) > 0.001f;

                if (Mathf.Abs(t.fontSize - h.Applied) > 0.01f)
                {
                    h.Base = t.fontSize;
                    scaleDirty = true;
                }
                // While spilling, the text should be in Overflow; any other mode was set elsewhere
                // and is adopted as the new original mode, which also clears Spilling.
                var wantMode = h.Spilling ? TextOverflowModes.Overflow : h.Mode;
                if (t.overflowMode != wantMode)
                {
                    h.Mode = t.overflowMode;
                    h.Spilling = false;
                    scaleDirty = true;
                }

                if (!HudTextStyle.NeedsLift(h.Base, ppu, floor))
                {
                    Restore(t, h);
                    _held.Remove(t);
                    continue;
                }

                // Layout depends on rect size and content, so a change to either forces a new
                // measurement.
                if (t.rectTransform.rect.size != h.RectSize) scaleDirty = true;
                // Compares by reference: any newly assigned string counts as a change, even with
                // equal contents, and no per-pass string comparison is needed.
                if (h.Words != null && (object)h.Words != t.text) scaleDirty = true;
                if (!scaleDirty) continue;

                Evaluate(t, h, ppu, floor);
            }
            _keys.Clear();

            // The second pass includes inactive children, so texts on inactive objects are handled
            // as well.
            root.GetComponentsInChildren(true, _buffer);
            for (int i = 0; i < _buffer.Count; i++)
            {
                var t = _buffer[i];
                if (t == null) continue;
                if (_held.ContainsKey(t)) continue;
                float ppu = InFrame(t, frameA, frameB) ? framePpu : rootPpu;
                float floor = FloorPxAt(t);
                bool auto = t.enableAutoSizing;
                // Auto-sized texts are judged by their minimum size, fixed ones by their font
                // size.
                if (!HudTextStyle.NeedsLift(auto ? t.fontSizeMin : t.fontSize, ppu, floor)) continue;
                // A BlockKeycap's own text is never lifted.
                if (IsKeycapLegend(t)) continue;

                if (auto)
                {
                    var held = new Held { Auto = true, Base = t.fontSizeMin, BaseMax = t.fontSizeMax,
                                          Mode = t.overflowMode };
                    _held[t] = held;
                    HoldRange(t, held, ppu, floor);
                    continue;
                }
                var h = new Held { Base = t.fontSize, Applied = t.fontSize, Mode = t.overflowMode };
                _held[t] = h;
                Evaluate(t, h, ppu, floor);
            }
            _buffer.Clear();
        }

        float FloorPxAt(TMP_Text t)
        {
            return FloorPxAt(t.transform);
        }

        /// <summary>
        /// Only transforms inside a cap root and outside every base root get the raised floor.
        /// Everything else, and every transform while _floorPx is at most 12, uses 12 px.
        /// </summary>
        public float FloorPxAt(Transform t)
        {
            if (_floorPx <= 12f || t == null) return 12f;
            return InCapScope(t) ? _floorPx : 12f;
        }

        /// <summary>
        /// Base roots take precedence over cap roots.
        /// </summary>
        public bool InCapScope(Transform t)
        {
            if (t == null) return false;
            if (KeepsBaseFloor(t)) return false;
            for (int i = 0; i < _capRoots.Count; i++)
            {
                var r = _capRoots[i];
                if (r != null && t.IsChildOf(r)) return true;
            }
            return false;
        }

        readonly List<Transform> _capRoots = new List<Transform>(4);

        readonly HashSet<TMP_Text> _capLegends = new HashSet<TMP_Text>();

        /// <summary>
        /// Registers a subtree whose texts may use the raised small-screen floor; a repeated
        /// subtree is ignored.
        /// </summary>
        public void UseCapFloor(Transform subtree)
        {
            if (subtree == null) return;
            if (!_capRoots.Contains(subtree)) _capRoots.Add(subtree);
        }

        /// <summary>
        /// A text counts as a legend only if it is the Text of the nearest BlockKeycap on itself or
        /// a parent, inactive ones included. Positive results are cached until ReleaseAll.
        /// </summary>
        bool IsKeycapLegend(TMP_Text t)
        {
            if (_capLegends.Contains(t)) return true;
            var cap = t.GetComponentInParent<BlockKeycap>(true);
            if (cap == null || (object)cap.Text != t) return false;
            _capLegends.Add(t);
            return true;
        }

        readonly List<Transform> _baseRoots = new List<Transform>(4);

        /// <summary>
        /// Registers a subtree that stays at 12 px even on a small screen, overriding any cap root
        /// above it.
        /// </summary>
        public void KeepBaseFloor(Transform subtree)
        {
            if (subtree == null) return;
            if (!_baseRoots.Contains(subtree)) _baseRoots.Add(subtree);
        }

        public bool KeepsBaseFloor(Transform t)
        {
            if (t == null) return false;
            for (int i = 0; i < _baseRoots.Count; i++)
            {
                var r = _baseRoots[i];
                if (r != null && t.IsChildOf(r)) return true;
            }
            return false;
        }

        /// <summary>
        /// Raises the auto-size minimum to at least 12 px on screen. The maximum is kept no smaller
        /// than that minimum, or than the raised floor when the floor exceeds 12 px. Example: base
        /// min 8, max 14, ppu 0.75, floor 14 px gives min 16 and max 18.67.
        /// </summary>
        static void HoldRange(TMP_Text t, Held h, float ppu, float floorPx)
        {
            h.Ppu = ppu;
            h.FloorPx = floorPx;
            float min = HudTextStyle.AutoSizeMinFor(h.Base, ppu);
            float max = Mathf.Max(h.BaseMax, min);
            if (floorPx > 12f) max = Mathf.Max(max, HudTextStyle.FloorFor(ppu, floorPx));
            if (Mathf.Abs(t.fontSizeMin - min) > 0.001f) t.fontSizeMin = min;
            if (Mathf.Abs(t.fontSizeMax - max) > 0.001f) t.fontSizeMax = max;
            h.Applied = min;
            h.AppliedMax = max;
        }

        /// <summary>
        /// Restores every held text that still exists and clears the keycap cache, so the next
        /// Apply starts fresh.
        /// </summary>
        public void ReleaseAll()
        {
            foreach (var kv in _held)
                if (kv.Key != null) Restore(kv.Key, kv.Value);
            _held.Clear();
            _capLegends.Clear();
        }

        static bool InFrame(TMP_Text t, RectTransform frameA, RectTransform frameB)
        {
            var x = t.transform;
            return (frameA != null && x.IsChildOf(frameA)) || (frameB != null && x.IsChildOf(frameB));
        }

        /// <summary>
        /// Resets only the fields this class changes for each kind of text; the overflow mode is
        /// reset only if it was switched to Overflow.
        /// </summary>
        static void Restore(TMP_Text t, Held h)
        {
            if (h.Auto)
            {
                if (Mathf.Abs(t.fontSizeMin - h.Base) > 0.001f) t.fontSizeMin = h.Base;
                if (Mathf.Abs(t.fontSizeMax - h.BaseMax) > 0.001f) t.fontSizeMax = h.BaseMax;
                return;
            }
            if (Mathf.Abs(t.fontSize - h.Base) > 0.001f) t.fontSize = h.Base;
            if (h.Spilling) t.overflowMode = h.Mode;
        }

        static bool IsNoWrap(TMP_Text t)
        {
            return t.textWrappingMode == TextWrappingModes.NoWrap
                || t.textWrappingMode == TextWrappingModes.PreserveWhitespaceNoWrap;
        }

        static bool Cuts(TextOverflowModes mode)
        {
            return mode == TextOverflowModes.Truncate
                || mode == TextOverflowModes.Ellipsis;
        }

        static void Evaluate(TMP_Text t, Held h, float ppu, float floorPx)
        {
            // Any earlier spill is undone first, so the text is back in its original mode before
            // it is measured.
            if (h.Spilling) t.overflowMode = h.Mode;
            h.Spilling = false;
            // The scale, floor and rect used here are stored so Apply can tell when they change.
            h.Ppu = ppu;
            h.FloorPx = floorPx;
            h.RectSize = t.rectTransform.rect.size;

            // Floor in layout units: 12 px at ppu 0.75 is 16.
            float floor = HudTextStyle.FloorFor(ppu, floorPx);
            float size = SizeFor(t, h.Base, floor, h.Mode, out bool spill, out string words);
            h.Words = words;
            if (Mathf.Abs(t.fontSize - size) > 0.001f) t.fontSize = size;
            h.Applied = size;
            // A clipping text grown past its base switches to Overflow so the lifted text is not
            // cut off; Restore switches it back.
            if (spill)
            {
                t.overflowMode = TextOverflowModes.Overflow;
                h.Spilling = true;
            }
        }

        /// <summary>
        /// Returns the largest size, from the base size up to the floor, that keeps the text within
        /// its layout, and reports whether a clipping text has to spill. If the floor is not above
        /// the base, the base size is returned unchanged.
        /// </summary>
        static float SizeFor(TMP_Text t, float baseSize, float floor,
                             TextOverflowModes mode, out bool spill, out string words)
        {
            spill = false;
            words = null;
            if (floor <= baseSize + 0.01f) return baseSize;
            // Single-line text that may overflow needs no measuring and takes the full floor.
            if (IsNoWrap(t) && mode == TextOverflowModes.Overflow) return floor;

            var r = t.rectTransform.rect;
            var m = t.margin;
            // Usable area excludes the margins on each side of the text.
            float width = r.width - m.x - m.z;
            float height = r.height - m.y - m.w;
            string text = t.text;
            words = text;

            // Current font size, which may already be lifted. No-wrap measurements are scaled back
            // to base from it, and the wrapped path restores it at the end.
            float liftedSize = t.fontSize;
            bool clip = Cuts(mode);

            if (IsNoWrap(t))
            {
                Vector2 unit = string.IsNullOrEmpty(text) ? Vector2.zero : t.GetPreferredValues(text);
                // Preferred size is treated as proportional to font size, so the ratio
                // base/current rescales the measurement to the base size.
                float toBase = liftedSize > 0.01f ? baseSize / liftedSize : 1f;
                float needsW = unit.x * toBase;
                float needsH = unit.y * toBase;
                // Text already wider than the rect at base size: width gives no limit, and only
                // the height fit caps the lift.
                if (needsW > width + FitSlack)
                {
                    if (needsH <= 0.01f) return baseSize;
                    float toFitH = baseSize * height / needsH;
                    return Mathf.Max(baseSize, Mathf.Min(floor, toFitH));
                }
                float lifted = floor;
                // Example: base 10, floor 16, width 200, needsW 100: width allows 20, so the floor
                // of 16 wins. Height limits only non-clipping modes.
                if (needsW > 0.01f) lifted = Mathf.Min(lifted, baseSize * width / needsW);
                if (!clip && needsH > 0.01f) lifted = Mathf.Min(lifted, baseSize * height / needsH);
                lifted = Mathf.Max(lifted, baseSize);
                spill = clip && lifted > baseSize + 0.001f;
                return lifted;
            }

            if (string.IsNullOrEmpty(text) || width <= 1f) return baseSize;
            // In Overflow mode, the height the text already needs at base size is allowed even if
            // it exceeds the rect, so a lift may grow up to that height.
            bool contain = mode == TextOverflowModes.Overflow;
            float baseHeight = WrappedHeight(t, text, baseSize, width);
            float target = contain ? Mathf.Max(height, baseHeight) : height;
            float result = baseSize;
            // Text that does not fit at base size keeps its base size.
            if (baseHeight <= target + FitSlack)
            {
                if (WrappedHeight(t, text, floor, width) <= target + FitSlack)
                {
                    result = floor;
                }
                else
                {
                    float lo = baseSize, hi = floor;
                    // Seven halvings narrow the range to 1/128 of floor minus base, keeping the
                    // largest size known to fit in lo.
                    for (int i = 0; i < 7; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (WrappedHeight(t, text, mid, width) <= target + FitSlack) lo = mid;
                        else hi = mid;
                    }
                    result = lo;
                }
            }

            // WrappedHeight changed fontSize while measuring, so the earlier size is put back;
            // Evaluate then writes the chosen size.
            if (Mathf.Abs(t.fontSize - liftedSize) > 0.001f) t.fontSize = liftedSize;
            return result;
        }

        /// <summary>
        /// Measures by setting fontSize to the given size, with width fixed and height unbounded;
        /// the caller must restore fontSize afterwards.
        /// </summary>
        static float WrappedHeight(TMP_Text t, string text, float size, float width)
        {
            if (Mathf.Abs(t.fontSize - size) > 0.001f) t.fontSize = size;
            return t.GetPreferredValues(text, width, 100000f).y;
        }
    }
}
