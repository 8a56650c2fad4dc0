using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Card icons rebuilt as a downsampled silhouette with a one-texel ink outline, cached
    /// per source sprite and box size.
    /// </summary>
    public static class CardIconSilhouette
    {
        public const float Threshold = 0.5f;
        /// <summary>Width of the ink ring around every lit texel.</summary>
        public const int OutlinePixels = 1;
        public static Color32 OutlineColour { get { Color c = BlockStyle.Ink; c.a = 1f; return c; } }

        /// <summary>The theme's text colour, fully opaque.</summary>
        public static Color Colour { get { Color c = BlockStyle.Text; c.a = 1f; return c; } }

        /// <summary>The card's box in texels, at least three in each axis.</summary>
        public static Vector2Int TexelBox(float maxWidth, float maxHeight, float pixelsPerUnit)
        {
            float ppu = PixelSnap.SaneScale(pixelsPerUnit);
            int w = PixelSnap.Round(maxWidth * ppu);
            int h = PixelSnap.Round(maxHeight * ppu);
            return new Vector2Int(w < 3 ? 3 : w, h < 3 ? 3 : h);
        }

        /// <summary>The body padded by the outline on each side, with every clear texel that
        /// touches a body texel (diagonals included) painted in ink. The output height is
        /// kept even. An empty or invalid body returns a fully clear box.</summary>
        public static Color32[] Outlined(Color32[] body, int w, int h, Color32 ink,
                                        out int outW, out int outH)
        {
            int pad = OutlinePixels;   // one texel each side
            outW = w + 2 * pad;
            outH = h + 2 * pad;
            if ((outH & 1) != 0) outH++;   // even height
            Color32 clear = Color.white;
            clear.a = 0;
            var outPx = new Color32[outW * outH];
            for (int i = 0; i < outPx.Length; i++) outPx[i] = clear;
            if (body == null || w <= 0 || h <= 0 || body.Length < w * h) return outPx;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (body[y * w + x].a == 0) continue;
                    outPx[(y + pad) * outW + x + pad] = body[y * w + x];
                }
            }
            for (int y = 0; y < outH; y++)
            {
                for (int x = 0; x < outW; x++)
                {
                    if (outPx[y * outW + x].a != 0) continue;
                    bool ring = false;
                    for (int dy = -pad; dy <= pad && !ring; dy++)
                    {
                        int bodyY = y + dy - pad;   // body row under this ring row
                        if (bodyY < 0 || bodyY >= h) continue;
                        for (int dx = -pad; dx <= pad; dx++)
                        {
                            int bodyX = x + dx - pad;
                            if (bodyX < 0 || bodyX >= w || body[bodyY * w + bodyX].a == 0) continue;
                            ring = true;
                            break;
                        }
                    }
                    if (ring) outPx[y * outW + x] = ink;
                }
            }
            return outPx;
        }

        private struct Entry { public int Key; public Sprite Sprite; }
        private static readonly Dictionary<Sprite, Entry> _built = new Dictionary<Sprite, Entry>();

        /// <summary>The outlined sprite for a source at the given box, or the source itself when
        /// its texture is unreadable or the sprite does not cover the whole texture.</summary>
        public static Sprite For(Sprite source, float maxWidth, float maxHeight, float pixelsPerUnit)
        {
            if (source == null) return null;
            Vector2Int box = TexelBox(maxWidth, maxHeight, pixelsPerUnit);
            int key = box.x * 10000 + box.y;
            if (_built.TryGetValue(source, out Entry cached) && cached.Sprite != null && cached.Key == key)
                return cached.Sprite;
            Texture2D tex = source.texture;
            if (tex == null || !tex.isReadable) return source;
            Rect r = source.rect;
            if ((int)r.x != 0 || (int)r.y != 0 || (int)r.width != tex.width || (int)r.height != tex.height)
                return source;   // packed or offset sprite rects stay as they are
            int innerH = box.y & ~1;   // even height
            Color32[] downsampled = FeedSilhouettes.Downsample(tex.GetPixels32(), tex.width, tex.height, box.x - 2 * OutlinePixels, innerH - 2 * OutlinePixels, Threshold, out int w, out int h);
            if (w <= 0 || h <= 0) return source;
            Color32[] px = Outlined(downsampled, w, h, OutlineColour, out int outW, out int outH);
            if (cached.Sprite != null) Release(cached.Sprite);
            var dst = new Texture2D(outW, outH, TextureFormat.RGBA32, false) { name = "Card Icon " + source.name };
            dst.wrapMode = TextureWrapMode.Clamp;
            dst.filterMode = FilterMode.Point;
            dst.hideFlags = HideFlags.DontUnloadUnusedAsset;
            dst.SetPixels32(px);
            dst.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            var sprite = Sprite.Create(dst, new Rect(0, 0, outW, outH), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = dst.name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cached.Key = key;
            cached.Sprite = sprite;
            _built[source] = cached;
            return sprite;
        }

        /// <summary>The sprite's size in units at the given pixels per unit.</summary>
        public static Vector2 SizeOf(Sprite s, float pixelsPerUnit)
        {
            if (s == null) return Vector2.zero;
            return new Vector2(s.rect.width, s.rect.height) / PixelSnap.SaneScale(pixelsPerUnit);
        }

        private static void Release(Sprite s)
        {
            Texture2D tex = s.texture;
            if (Application.isPlaying)
            {
                Object.Destroy(s);
                if (tex != null) Object.Destroy(tex);
            }
            else
            {
                Object.DestroyImmediate(s);
                if (tex != null) Object.DestroyImmediate(tex);
            }
        }

    }
}
