using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The loading page's motion: the page fading in, the map's picture pushing slowly in, the scrim that
    /// keeps the words readable over it, and the bar gliding toward the reported progress in twenty blocks.
    /// </summary>
    public static class LoadingPageMotion
    {
        public const float FadeInSeconds = 0.25f;
        /// <summary>The picture's push: how much it grows and over how long.</summary>
        public const float PushFrom = 1f;
        public const float PushTo = 1.06f;
        public const float PushSeconds = 8f;
        /// <summary>The bar's glide, in fractions of the whole bar a second.</summary>
        public const float BarSpeed = 1.5f;
        public const int Blocks = 20;
        /// <summary>The scrim's darkness at the bottom, where the words stand, and at the top.</summary>
        public const float ScrimBottomAlpha = 0.85f;
        public const float ScrimTopAlpha = 0.25f;
        public const int ScrimTextureHeight = 64;

        /// <summary>The picture pushes in toward a point a little above the middle.</summary>
        public static readonly Vector2 PushPivot = new Vector2(0.5f, 0.55f);

        static Sprite _scrim;

        /// <summary>The page's alpha at an age into its fade.</summary>
        public static float FadeInAlpha(float age, float seconds)
        {
            if (!(seconds > 0f)) return 1f;
            return Mathf.Clamp01(age / seconds);
        }

        /// <summary>The picture's scale at an age: an eased push, held at its end.</summary>
        public static float PushScaleAt(float age)
        {
            if (UiMotion.Instant) return PushFrom;
            float t = Mathf.Clamp01(age / PushSeconds);
            return Mathf.Lerp(PushFrom, PushTo, UiMotion.InOutCubic(t));
        }

        /// <summary>The shown bar one step closer to the progress, never past it.</summary>
        public static float StepBar(float shown, float progress, float dt)
        {
            if (!(dt > 0f)) return shown;
            return Mathf.MoveTowards(shown, progress, BarSpeed * dt);
        }

        /// <summary>How full block i is (0..1) when the bar shows s of the whole.</summary>
        public static float BlockFill(int index, float s)
        {
            return Mathf.Clamp01(Mathf.Clamp01(s) * Blocks - index);
        }

        /// <summary>The whole percent the bar shows.</summary>
        public static int Percent(float s)
        {
            return Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(s) * 100f + 0.0001f), 0, 100);
        }

        /// <summary>The scrim over the picture: dark at the bottom, lighter toward the top.</summary>
        public static Sprite ScrimSprite()
        {
            if (_scrim != null) return _scrim;
            var tex = new Texture2D(1, ScrimTextureHeight, TextureFormat.RGBA32, false);
            tex.name = "Loading Scrim";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[ScrimTextureHeight];
            for (int y = 0; y < ScrimTextureHeight; y++)
            {
                float a = Mathf.Lerp(ScrimBottomAlpha, ScrimTopAlpha, (y + 0.5f) / ScrimTextureHeight);
                pixels[y] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _scrim = Sprite.Create(tex, new Rect(0f, 0f, 1f, ScrimTextureHeight), new Vector2(0.5f, 0.5f));
            _scrim.hideFlags = HideFlags.HideAndDontSave;
            return _scrim;
        }

        /// <summary>Build the scrim again if a scene change took its texture.</summary>
        public static void RefreshScrim()
        {
            if (_scrim == null || _scrim.texture == null) _scrim = null;
        }
    }

    /// <summary>
    /// Fades a finished loading canvas out on unscaled time, then removes it; the scene behind it is
    /// live while it fades.
    /// </summary>
    public sealed class LoadingFadeOut : MonoBehaviour
    {
        public const float Seconds = 0.3f;

        CanvasGroup _group;
        float _age;

        public static LoadingFadeOut Begin(GameObject canvas)
        {
            if (canvas == null) return null;
            var fade = canvas.GetComponent<LoadingFadeOut>();
            if (fade != null) return fade;
            fade = canvas.AddComponent<LoadingFadeOut>();
            fade._group = canvas.GetComponent<CanvasGroup>();
            if (fade._group == null) fade._group = canvas.AddComponent<CanvasGroup>();
            fade._group.blocksRaycasts = false;
            fade._group.interactable = false;
            if (UiMotion.Instant) Destroy(canvas);
            return fade;
        }

        void Update()
        {
            _age += Time.unscaledDeltaTime;
            if (_group != null) _group.alpha = 1f - Mathf.Clamp01(_age / Seconds);
            if (_age >= Seconds) Destroy(gameObject);
        }
    }
}
