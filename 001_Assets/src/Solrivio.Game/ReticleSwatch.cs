using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // The one place that says what a sight's reticle looks like and how big it is on screen. Two owners share
    // it: the Gunsmith's per-row sight cell and the player preview's reticle. It is show-only.
    public sealed class ReticleSwatch
    {
        // The two preview squares, one constant per consumer.
        public const float GunsmithSide = 96f;
        public const float PreviewSide = 120f;
        // A locked sight shows the same reticle dimmed. One spelling for both consumers.
        public const float DisabledAlpha = 0.38f;
        public const float HoloMinScale = 1f;
        private const float HoloScaleStep = 0.05f;
        // Per-sight display scales.
        public static float HoloScale = 2f;
        public static float DotScale = 3.0f;
        public static float ChevronScale = 1.5f;
        // The Holo render scale a square of `side` px uses: never below 1, stepped down while the painted
        // texture would overflow the square. One definition, so the size and the painted texture agree.
        public static float HoloScaleFor(float side)
        {
            float scale = Mathf.Max(HoloMinScale, HoloScale);
            while (scale > HoloMinScale && ReflexSight.HoloShapeFor(1080f * scale).TextureSize > side + 0.001f)
            {
                scale = Mathf.Max(HoloMinScale, scale - HoloScaleStep);
            }
            return scale;
        }
        // A square that seats inside its owner's side, never larger.
        public static Vector2 SizeFor(SightKind sight, float side)
        {
            float s;
            if (sight == SightKind.Holo)
            {
                s = ReflexSight.HoloShapeFor(1080f * HoloScaleFor(side)).TextureSize;
            }
            else if (sight == SightKind.Scope2_5)
            {
                s = 64f * Mathf.Max(0.1f, ChevronScale);
            }
            else
            {
                s = ReflexSight.DotCorePixels(1080f) * Mathf.Max(0.1f, DotScale) * ReflexSight.DotImageScale;
            }
            if (s > side) s = side;
            return new Vector2(s, s);
        }

        public static Color Ground = new Color(0.42f, 0.42f, 0.42f, 1f);

        public static Color Tint(int colourIndex, bool live)
        {
            Color c = SightDefs.ReticleColour(colourIndex);
            if (!live) c.a *= DisabledAlpha;
            return c;
        }

        public static Color GroundTint(bool live)
        {
            Color c = Ground;
            if (!live) c.a *= DisabledAlpha;
            return c;
        }

        private readonly float _side;
        private Texture2D _dot;
        private Texture2D _holo;
        private Texture2D _chevron;
        private float _holoBuiltAt;

        public ReticleSwatch(float side)
        {
            _side = side > 0f ? side : GunsmithSide;
        }

        public float Side { get { return _side; } }

        // The sights the picker offers.
        public static SightKind[] Sights()
        {
            return new SightKind[] { SightKind.RedDot, SightKind.Holo, SightKind.Scope2_5 };
        }

        public Texture2D TextureFor(SightKind sight)
        {
            if (sight == SightKind.Holo)
            {
                // Render at the on-screen scale; rebuilt when the scale changes.
                float s = HoloScaleFor(_side);
                if (_holo != null && _holoBuiltAt != s) DestroyTexture(ref _holo);
                if (_holo == null)
                {
                    _holo = ReflexSight.BuildHoloTexture(1080f * s);
                    _holoBuiltAt = s;
                    _holo.filterMode = FilterMode.Bilinear;
                }
                return _holo;
            }
            if (sight == SightKind.Scope2_5)
            {
                if (_chevron == null) _chevron = HudPanels.BuildChevronTexture();
                return _chevron;
            }
            if (_dot == null) _dot = ReflexSight.BuildDotTexture();
            return _dot;
        }

        // The update step. `ground` is an optional anchor graphic, tinted while the sight is live and dimmed
        // while it is not. Null where no ground exists (the gunsmith cell).
        public void Apply(RawImage image, SightKind sight, int colourIndex, bool live, Graphic ground = null)
        {
            if (ground != null) ground.color = GroundTint(live);
            if (image == null) return;
            image.texture = TextureFor(sight);
            image.rectTransform.sizeDelta = SizeFor(sight, _side);
            image.color = Tint(colourIndex, live);
            image.enabled = image.texture != null;
        }

        // Whether any painter texture is still held — lets tests witness that Release frees them.
        public bool HoldsTextures { get { return _dot != null || _holo != null || _chevron != null; } }

        // A swatch discarded at a boundary must not leave its painter textures behind.
        public void Release()
        {
            DestroyTexture(ref _dot);
            DestroyTexture(ref _holo);
            DestroyTexture(ref _chevron);
        }

        // Destroy in play mode, DestroyImmediate in the editor.
        private static void DestroyTexture(ref Texture2D t)
        {
            if (t == null) return;
            if (Application.isPlaying) Object.Destroy(t);
            else Object.DestroyImmediate(t);
            t = null;
        }
    }
}
