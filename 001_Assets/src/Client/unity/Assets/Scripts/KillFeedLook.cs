using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    public static class KillFeedLook
    {
        //How long an entry stays in the feed. An entry you were in gets to linger a
        //touch longer so you can read the callout you triggered.
        public static float OwnHoldSeconds = 7f;
        public static float HoldSeconds = 4.6f;

        public static float HoldFor(bool own)
        {
            return own ? OwnHoldSeconds : HoldSeconds;
        }

        //One killer chip's layout.
        //  ChipWidth / ChipHeight  the plate. Every chip is the same size.
        //  ChipDepth  the chip's thickness.
        //  BarWidth   the team-coloured strip mounted down the chip's trailing edge.
        public static float ChipWidth = 6f;
        public static float ChipHeight = 18f;
        public static float ChipDepth = 2f;

        //Space between neighbouring chips.
        public static float ChipGap = 4f;

        public static float BarWidth = 3f;

        //Width of the gap between chips and the bar, the head marker and the skull.
        public static float SkullGap = 6f;

        //The gap on either side of the headshot marker.
        public static float HeadGap = 4f;

        //The icons used for the headshot marker and the death mark.
        public static BlockIcon HeadshotIcon = BlockIcon.Headshot;
        public static BlockIcon DeathIcon = BlockIcon.Skull;

        //Fraction of a feed pixel the glyph must cover for that pixel to be filled in.
        public static float SilhouetteThreshold = 0.4f;
    }

    //The weapon's own art, flattened to one colour, for the *feed icon* and for
    //nothing else.
    //
    //The art is cropped to its visible pixels, scaled to fit the feed cell without
    //stretching, and every output pixel whose coverage reaches the threshold is drawn
    //solid white; all the rest is transparent. Results are cached per source sprite
    //and cell size.
    public static class FeedSilhouettes
    {
        //(source sprite, target width, target height) - the feed cell it is built for.
        struct Key : IEquatable<Key>
        {
            public Sprite Source;
            public int Width;
            public int Height;

            public bool Equals(Key o)
            {
                return ReferenceEquals(Source, o.Source) && Width == o.Width && Height == o.Height;
            }

            public override bool Equals(object o)
            {
                return o is Key && Equals((Key)o);
            }

            public override int GetHashCode()
            {
                return (Source != null ? Source.GetHashCode() : 0) * 397 ^ (Width << 16) ^ Height;
            }
        }

        static readonly Dictionary<Key, Sprite> _built = new Dictionary<Key, Sprite>();

        //Feed sprite -> its source. Only this cache ever creates a feed sprite, so the
        //provenance is recorded here.
        static readonly Dictionary<Sprite, Sprite> _sourceOf = new Dictionary<Sprite, Sprite>();

        public static int Count
        {
            get
            {
                return _built.Count;
            }
        }

        //The sprite that built `feedSprite`, or the sprite itself when it is not one of
        //the silhouettes this built (a block's own glyph, or nothing).
        public static Sprite SourceOf(Sprite feedSprite)
        {
            if (feedSprite == null)
            {
                return null;
            }

            Sprite source;
            return _sourceOf.TryGetValue(feedSprite, out source) ? source : feedSprite;
        }

        //Destroys every silhouette this built, together with its texture, and forgets
        //their provenance.
        public static void ReleaseAll()
        {
            foreach (Sprite s in _built.Values)
            {
                if (s == null)
                {
                    continue;
                }
                Texture2D tex = s.texture;
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(s);
                    if (tex != null)
                    {
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(s);
                    if (tex != null)
                    {
                        UnityEngine.Object.DestroyImmediate(tex);
                    }
                }
            }
            _built.Clear();
            _sourceOf.Clear();
        }

        //  `maxWidth`/`maxHeight` bound the output in pixels. Letting a tall glyph
        //  and a wide one each draw at their own shape size is what scattered the
        //  killfeed chips and the bracket blocks into different sizes.
        //
        //  Returns null while the source is not readable, so a caller cannot cache
        //  a placeholder over good art.
        public static Sprite For(Sprite source, int maxWidth, int maxHeight)
        {
            if (source == null || maxWidth <= 0 || maxHeight <= 0)
            {
                return null;
            }

            Key key = new Key { Source = source, Width = maxWidth, Height = maxHeight };
            Sprite cached;
            if (_built.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            Texture2D tex = source.texture;
            if (tex == null || !tex.isReadable)
            {
                return null;
            }

            int ow, oh, rw, rh;
            Color32[] region = RegionPixels(tex, source.textureRect, out rw, out rh);
            Color32[] px = Downsample(
                region,
                rw,
                rh,
                maxWidth,
                maxHeight,
                KillFeedLook.SilhouetteThreshold,
                out ow,
                out oh);
            if (ow <= 0 || oh <= 0)
            {
                return null;
            }

            Texture2D mono = new Texture2D(ow, oh, TextureFormat.RGBA32, false);
            mono.name = source.name + " (feed " + ow + "x" + oh + ")";
            mono.wrapMode = TextureWrapMode.Clamp;
            mono.filterMode = FilterMode.Point;
            mono.hideFlags = HideFlags.DontUnloadUnusedAsset;
            mono.SetPixels32(px);
            mono.Apply(false, false);

            cached = Sprite.Create(
                mono,
                new Rect(0f, 0f, ow, oh),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect);
            cached.name = source.name;
            cached.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _built[key] = cached;
            _sourceOf[cached] = source;
            return cached;
        }

        //The pixels of `r` within `tex`, row by row, bottom row first.
        static Color32[] RegionPixels(Texture2D tex, Rect r, out int w, out int h)
        {
            int x = Mathf.RoundToInt(r.x);
            int y = Mathf.RoundToInt(r.y);
            w = Mathf.Min(Mathf.RoundToInt(r.width), tex.width - x);
            h = Mathf.Min(Mathf.RoundToInt(r.height), tex.height - y);
            Color32[] all = tex.GetPixels32();
            Color32[] px = new Color32[Mathf.Max(w, 0) * Mathf.Max(h, 0)];
            for (int j = 0; j < h; j++)
            {
                Array.Copy(all, (y + j) * tex.width + x, px, j * w, w);
            }
            return px;
        }

        //Bounding box of coloured pixels, then scaled to fit the box area-weighted.
        //The output colour is uniform; only the alpha marks the silhouette.
        public static Color32[] Downsample(Color32[] src, int srcW, int srcH, int maxW, int maxH, float threshold, out int outW, out int outH)
        {
            outW = 0;
            outH = 0;
            //Consistency is checked before anything indexes.
            if (src == null || srcW <= 0 || srcH <= 0 || src.Length < srcW * srcH || maxW <= 0 || maxH <= 0)
            {
                return new Color32[0];
            }

            int minX = srcW,
                minY = srcH,
                maxX = -1,
                maxY = -1;
            for (int y = 0; y < srcH; y++)
            {
                for (int x = 0; x < srcW; x++)
                {
                    if (src[y * srcW + x].a == 0)
                    {
                        continue;
                    }
                    if (x < minX)
                    {
                        minX = x;
                    }
                    if (x > maxX)
                    {
                        maxX = x;
                    }
                    if (y < minY)
                    {
                        minY = y;
                    }
                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }

            if (maxX < minX || maxY < minY)
            {
                return new Color32[0];
            }

            int cw = maxX - minX + 1;
            int ch = maxY - minY + 1;
            //Aspect is preserved: a sprite is never stretched, a weapon never squashed.
            float s = Mathf.Min((float)maxW / cw, (float)maxH / ch);
            outW = Mathf.Clamp(Mathf.FloorToInt(cw * s + 1e-3f), 1, maxW);
            outH = Mathf.Clamp(Mathf.FloorToInt(ch * s + 1e-3f), 1, maxH);
            float sx = (float)cw / outW;
            float sy = (float)ch / outH;
            //Four samples a side (16 total). Averaging them is what makes `threshold`
            //mean *glyph fraction over the output cell* rather than presence-or-not.
            const int K = 4;
            Color32[] px = new Color32[outW * outH];
            Color32 color = new Color32(255, 255, 255, 255);
            Color32 clear = new Color32(255, 255, 255, 0);
            for (int oy = 0; oy < outH; oy++)
            {
                for (int ox = 0; ox < outW; ox++)
                {
                    float cov = 0f;
                    for (int sj = 0; sj < K; sj++)
                    {
                        int syy = minY + Mathf.Clamp((int)((oy + (sj + 0.5f) / K) * sy), 0, ch - 1);
                        for (int si = 0; si < K; si++)
                        {
                            int sxx = minX + Mathf.Clamp((int)((ox + (si + 0.5f) / K) * sx), 0, cw - 1);
                            cov += src[syy * srcW + sxx].a;
                        }
                    }
                    px[oy * outW + ox] = (cov / (255f * K * K)) >= threshold ? color : clear;
                }
            }
            return px;
        }
    }
}
