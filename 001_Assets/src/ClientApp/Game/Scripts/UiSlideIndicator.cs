using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// An indicator that <b>travels between its two states instead of switching</b>
    /// (datum 9): the nav pill, tab underlines, the per-index skin line and the
    /// shared selected stroke. One component does the motion so the shapes share
    /// one owner and one recipe, <see cref="Travel"/>.
    ///
    /// The geometry IS the rect: a horizontal anchor/offset travel.
    ///
    /// The retarget LATCHES, the UiCaret precedent: re-targeting mid-flight
    /// continues from the rect's CURRENT value, never the last goal - a second
    /// retarget while the first is still moving starts from where the rect is
    /// rather than letting the departing travel write back over the arriving
    /// one (datum 12).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiSlideIndicator : MonoBehaviour
    {
        private RectTransform _rt;
        private Vector4 _from;
        private Vector4 _to;
        private float _age;
        private bool _running;
        private bool _placed;

        /// <summary>The indicator's own recipe (datum 2): 0.18 s, out-cubic.</summary>
        public static readonly UiRecipe Travel = Shipped();

        public static UiRecipe Shipped()
        {
            return new UiRecipe("Indicator") { Seconds = 0.18f, Ease = UiEase.OutCubic };
        }

        /// <summary>The indicator on a rect, added (disabled) when missing, or null
        /// without a rect (datum 3): the retarget and park calls stay at each call
        /// site.</summary>
        public static UiSlideIndicator On(RectTransform rt)
        {
            if (rt == null) return null;
            UiSlideIndicator indicator = rt.GetComponent<UiSlideIndicator>();
            if (indicator == null)
            {
                indicator = rt.gameObject.AddComponent<UiSlideIndicator>();
                indicator.enabled = false;
            }
            indicator._rt = rt;
            return indicator;
        }

        /// <summary>Whether a retarget is still travelling.</summary>
        public bool Moving { get { return _running; } }

        /// <summary>The resting rect the indicator is travelling to
        /// (x anchorMin, y anchorMax, z offsetMin, w offsetMax). A retarget to the
        /// pose already resting here starts no travel, so this may read the last
        /// GOAL while the rect still shows the one before it (datum 12) - a caller
        /// may compare this value across frames but must never look for a position
        /// change in the rect itself.</summary>
        public Vector4 Target { get { return _to; } }

        /// <summary>The rect as written now (x anchorMin, y anchorMax, z offsetMin,
        /// w offsetMax), exposed for conformance tests.</summary>
        public Vector4 Current { get { return Rect != null ? Read(Rect) : Vector4.zero; } }

        /// <summary>The rect's centre line as an anchor fraction (datum 9).</summary>
        public float CentreFraction { get { Vector4 v = Current; return (v.x + v.y) * 0.5f; } }

        /// <summary>Its horizontal span in offset pixels (datum 12).</summary>
        public float Width { get { Vector4 v = Current; return v.w - v.z; } }

        private RectTransform Rect
        {
            get
            {
                if (_rt == null) _rt = transform as RectTransform;
                return _rt;
            }
        }

        /// <summary>Retargets the rect to a centre and pixel width, sweeping from
        /// where the rect is mid-flight - the centring the three call sites each
        /// repeated inline.</summary>
        public void MoveToCentre(float centre, float width, bool instant)
        {
            float half = Mathf.Max(0f, width) * 0.5f;
            MoveTo(centre, centre, -half, half, instant);
        }

        /// <summary>
        /// Retargets the indicator's anchors and offsets (datum 9) and sweeps to
        /// them over <c>Travel</c>, unless instant is set, this is the first
        /// placement, or motion is snapped or reduced - then it snaps.
        /// A retarget to the pose the indicator already rests at starts nothing
        /// (datum 3): a second paint of the same place must not relaunch a finished
        /// travel from its own target.
        /// </summary>
        public void MoveTo(float anchorMin, float anchorMax, float offsetMin, float offsetMax, bool instant)
        {
            RectTransform rt = Rect;
            if (rt == null) return;
            Vector4 to = new Vector4(anchorMin, anchorMax, offsetMin, offsetMax);
            // The very first placement has no "before" to travel from, so it snaps.
            bool snap = instant || !_placed || UiButton.SnapMotion || UiMotion.Reduced;
            _placed = true;
            if (snap)
            {
                _to = to;
                _running = false;
                Write(rt, to);
                enabled = false;
                return;
            }
            if (!_running && Read(rt) == to)
            {
                _to = to;
                return;
            }
            _from = Read(rt);
            _to = to;
            _age = 0f;
            _running = true;
            enabled = true;
        }

        /// <summary>
        /// Advances <paramref name="dt"/> seconds; returns whether a travel is underway.
        /// </summary>
        public bool Step(float dt)
        {
            RectTransform rt = Rect;
            if (!_running || rt == null) return false;
            _age += dt;
            if (UiMotion.Done(Travel, _age))
            {
                _running = false;
                Write(rt, _to);
                return false;
            }
            float k = UiMotion.Progress(Travel, _age);
            Write(rt, Vector4.LerpUnclamped(_from, _to, k));
            return true;
        }

        private void Update()
        {
            if (!Step(Time.unscaledDeltaTime)) enabled = false;
        }

        private static Vector4 Read(RectTransform rt)
        {
            return new Vector4(rt.anchorMin.x, rt.anchorMax.x, rt.offsetMin.x, rt.offsetMax.x);
        }

        private static void Write(RectTransform rt, Vector4 v)
        {
            rt.anchorMin = new Vector2(v.x, rt.anchorMin.y);
            rt.anchorMax = new Vector2(v.y, rt.anchorMax.y);
            rt.offsetMin = new Vector2(v.z, rt.offsetMin.y);
            rt.offsetMax = new Vector2(v.w, rt.offsetMax.y);
        }
    }
}
