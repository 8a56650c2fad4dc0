// Stand-in for Unity's CanvasScaler (UnityEngine.UI): it sets its canvas's scale factor from the
// screen size each frame with Unity's rules.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        protected float m_ReferencePixelsPerUnit = 100f;
        private Canvas _canvas;

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        protected override void OnEnable()
        {
            base.OnEnable();
            _canvas = GetComponent<Canvas>();
            Handle();
        }

        protected override void OnDisable()
        {
            SetScaleFactor(1f);
            SetReferencePixelsPerUnit(100f);
            base.OnDisable();
        }

        protected virtual void Update() { Handle(); }

        protected virtual void Handle()
        {
            // A world-space canvas is left as it is here, unlike Unity, which sets its scale
            // factor from dynamicPixelsPerUnit and also sets its reference pixels per unit.
            if (_canvas == null || !_canvas.isRootCanvas || _canvas.renderMode == RenderMode.WorldSpace) return;
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize: HandleScaleWithScreenSize(); break;
                // ConstantPhysicalSize is handled here as ConstantPixelSize, unlike Unity, which
                // derives the factor from the screen's dpi.
                default:
                    SetScaleFactor(scaleFactor);
                    SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
                    break;
            }
        }

        protected virtual void HandleScaleWithScreenSize()
        {
            Vector2 screen = _canvas != null ? _canvas.renderingDisplaySize : new Vector2(Screen.width, Screen.height);
            float w = screen.x / referenceResolution.x, h = screen.y / referenceResolution.y;
            float scale;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: scale = Mathf.Min(w, h); break;
                case ScreenMatchMode.Shrink: scale = Mathf.Max(w, h); break;
                default:
                    float log = Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight);
                    scale = Mathf.Pow(2f, log);
                    break;
            }
            SetScaleFactor(scale);
            SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
        }

        protected void SetScaleFactor(float factor)
        {
            if (_canvas == null) return;
            if (_canvas.scaleFactor != factor) _canvas.scaleFactor = factor;
        }

        protected void SetReferencePixelsPerUnit(float ppu)
        {
            if (_canvas == null) return;
            _canvas.referencePixelsPerUnit = ppu;
        }
    }
}
