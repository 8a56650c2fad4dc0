using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>The trailer cursor's pointer art: a white arrow polygon with a dark rim, drawn into a small bitmap.</summary>
    public static class FilmCursorArt
    {
        /// <summary>The texture, square.</summary>
        public const int Size = 32;

        /// <summary>The arrow's tip, in art pixels from the left.</summary>
        public const float HotspotX = 1.5f;

        /// <summary>The arrow's tip, in art pixels from the top.</summary>
        public const float HotspotY = 1.5f;

        /// <summary>The rim's width inside the outline, in art pixels.</summary>
        private const float RimInside = 1f;

        /// <summary>The rim's width outside the outline, in art pixels, fading out.</summary>
        private const float RimOutside = 1f;

        /// <summary>The pointer polygon, in art pixels with y running down from the top.</summary>
        private static readonly Vector2[] Outline =
        {
            new Vector2(1.5f, 1.5f), new Vector2(1.5f, 24), new Vector2(7, 18.5f), new Vector2(11, 27.5f),
            new Vector2(14.5f, 26), new Vector2(10.5f, 17.5f), new Vector2(18, 17.5f),
        };

        /// <summary>Fill and rim.</summary>
        private static readonly Color32 Fill = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
        private static readonly Color32 Rim = new Color32(0x11, 0x11, 0x11, 0xFF);

        /// <summary>How big the arrow is drawn, in canvas pixels wide and tall.</summary>
        public static float DisplayPixels = 32f;

        /// <summary>
        /// Whether a point in the <see cref="Size"/>-square bitmap is inside the pointer.
        /// </summary>
        private static bool Inside(Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = Outline.Length - 1; i < Outline.Length; j = i++)
            {
                var a = Outline[i]; var b = Outline[j];
                if (a.y > p.y != b.y > p.y && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        /// <summary>The nearest distance from a point to any edge of the pointer.</summary>
        private static float EdgeDistance(Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 0, j = Outline.Length - 1; i < Outline.Length; j = i++)
            {
                var a = Outline[j];
                var ab = Outline[i] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * t));
            }
            return best;
        }

        /// <summary>The whole bitmap, white within the outline and `#111` along its edge, that edge one <see cref="RimInside"/> pixel each way.</summary>
        public static Color32[] Pixels()
        {
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    bool inside = Inside(p);
                    float edge = EdgeDistance(p);
                    Color32 c = new Color32(0, 0, 0, 0);
                    if (inside) c = edge < RimInside ? Rim : Fill;
                    else if (edge < RimOutside) c = new Color32(Rim.r, Rim.g, Rim.b, (byte)Mathf.RoundToInt(255f * (1f - edge / RimOutside)));
                    // Art coordinates run down from the top; the texture's rows run up.
                    px[(Size - 1 - y) * Size + x] = c;
                }
            return px;
        }

        /// <summary>The pixel at art coordinates, for reading the art back without a texture.</summary>
        public static Color32 At(Color32[] px, int x, int y)
        {
            return px[(Size - 1 - y) * Size + x];
        }

        /// <summary>The arrow as a texture, bilinear filtered and clamped.</summary>
        public static Texture2D Texture()
        {
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Film Cursor" };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(Pixels());
            t.Apply(false, true);
            return t;
        }

        /// <summary>A raw-image child of <paramref name="parent"/>, pivoted on its hotspot and off until the take reaches it.</summary>
        public static RawImage Make(RectTransform parent)
        {
            var go = new GameObject("Film Cursor", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<RawImage>();
            image.texture = Texture();
            image.raycastTarget = false;
            var rt = image.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(HotspotX / Size, (Size - HotspotY) / Size);
            rt.sizeDelta = new Vector2(DisplayPixels, DisplayPixels);
            go.SetActive(false);
            return image;
        }
    }
}
