using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The kill feed's picture for a cause of death, beside the attacker's name. A gun is either its card
    /// rasterised to a coverage texture or a set of flat boxes. A grenade and a flash are small pictograms drawn
    /// the same way, and the kill streaks use their own icons.
    /// </summary>
    public static class KillIcons
    {
        /// Height of every cause of death in the feed, in the feed's own text-em. Each icon is then scaled by its
        /// own proportions (<see cref="Fit"/>), so nothing is squashed.
        public const float HeightEm = 0.9f;

        /// Ceiling on a single icon's width, in the feed's text-em. A wider icon is scaled down to fit it.
        public const float MaxWidthEm = 3.2f;

        /// Texel budget of a rasterised card texture, padding included. A card is scaled to fit inside it and is
        /// never cropped.
        private const int MaxTexWidth = 384;
        private const int MaxTexHeight = 96;

        /// Texels left empty around every rasterised picture, so bilinear sampling cannot pull the colour of a
        /// neighbouring polygon into a box's edge.
        private const int TexPad = 1;

        public const string FallbackName = "Kill Icon Fallback";
        public const string FragName = "Kill Icon FRAG";
        public const string FlashName = "Kill Icon FLASH";

        static Sprite _frag, _flash, _fallback;
        /// Per catalogue slot, the icon built on first use.
        static readonly Sprite[] Guns = new Sprite[11];

        /// The pictogram of the grenade and the flash, as boxes in a 64x64 map, y growing downward, in the
        /// format (+left, +top, right, bottom). A negative sign on either of the first two numbers cuts the box
        /// OUT of what was drawn before it, so a shape is outlined without a second colour.
        private static readonly int[] FragBoxes = {
            12,  4,  46, 40,  // the body
            20, 40,  38, 48,  // cap 1
            34, 46,  54, 52,  // cap 2
            48, 22,  54, 52,  // neck
             6, 46,  18, 58,  // foot 1
            -9, 49, -15, 55,  // sole 1, cut out
        };
        private static readonly int[] FlashBoxes = {
             4,  4,  30, 50,  // the tube
            -4, 16, -30, 19, -4, 33, -30, 36,  // two bands, cut out
             9, 50,  25, 57,  // foot of the tube
            28, 22,  34, 58,  // the cast shadow
        };

        /// The weapon's name, which is also the name of its card resource. Null outside the catalogue.
        public static string CardName(int catalogueIndex)
        {
            if (catalogueIndex < 0 || catalogueIndex >= 11) return null;
            return ((WeaponId)catalogueIndex).ToString();
        }

        public static string IconName(int catalogueIndex) { return "Kill Icon " + CardName(catalogueIndex); }

        /// The icon for a cause of death. Negative slots are the pictograms; anything else is a catalogue index.
        public static Sprite For(int slot, int catalogueIndex)
        {
            Sprite preset = ForSlot(slot);
            return preset != null ? preset : ForWeapon(catalogueIndex);
        }

        /// The pictograms alone -- null for a gun slot, so a caller can tell that the art was not a gun's.
        public static Sprite ForSlot(int slot)
        {
            // The kill streaks' own icons.
            if (slot == -5) return StreakIcons.Of(StreakKind.Uav);
            if (slot == -6) return StreakIcons.Of(StreakKind.Airstrike);
            if (slot == -2)
            {
                if (_frag == null) _frag = Keep(DrawBoxes(64, 64, FragBoxes), FragName);
                return _frag;
            }
            if (slot == -3)
            {
                if (_flash == null) _flash = Keep(DrawBoxes(40, 64, FlashBoxes), FlashName);
                return _flash;
            }
            return null;
        }

        /// The icon for a catalogue weapon, or a fallback wireframe when its card resource is missing. Null for
        /// an index that is no weapon at all.
        public static Sprite ForWeapon(int catalogueIndex)
        {
            if (catalogueIndex < 0 || catalogueIndex >= Guns.Length) return null;
            if (Guns[catalogueIndex] != null) return Guns[catalogueIndex];

            // Some weapons are drawn from flat boxes rather than rasterised from their card.
            if (DrawnLayout(catalogueIndex, out int[] layout, out int layoutW, out int layoutH))
            {
                Guns[catalogueIndex] = Keep(DrawBoxes(layoutW, layoutH, layout), IconName(catalogueIndex));
                return Guns[catalogueIndex];
            }

            Sprite card = Resources.Load<Sprite>("GunCards/" + CardName(catalogueIndex));
            Texture2D tex = card != null ? Rasterize(card) : null;
            Sprite icon;
            if (tex != null) icon = Keep(tex, IconName(catalogueIndex));
            else
            {
                if (_fallback == null)
                    _fallback = Keep(DrawBoxes(96, 32, FallbackBoxes), FallbackName);
                icon = _fallback;
            }
            Guns[catalogueIndex] = icon;
            return icon;
        }

        /// Names a generated texture, wraps it in a sprite of its full size and keeps both from being unloaded.
        private static Sprite Keep(Texture2D tex, string name)
        {
            tex.name = name;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // -------------------------------------------------------------------------------------------------------
        // The drawn gun icons. These keep a card's proportions but draw each box as flat white on transparent,
        // the way the pictograms are, with details cut out by a negative sign.

        /// MAC-10 profile as boxes in a <see cref="Mac10Width"/> x <see cref="Mac10Height"/> map, written as
        /// (left, top) - (right, bottom), y growing downward as everywhere else.
        public const int Mac10Width = 82, Mac10Height = 55;
        public static readonly int[] Mac10Boxes = {
            13, 33,  73, 49,
            59, 49,  67, 54,
            15, 49,  21, 52,
            73, 38,  81, 44,
            27,  5,  39, 33,
            25,  1,  41,  5,
            39, 23,  53, 26,
            50, 26,  53, 33,
             1, 23,   5, 47,
             5, 39,  13, 43,
        };

        /// MP9 profile as boxes in a <see cref="Mp9Width"/> x <see cref="Mp9Height"/> map.
        public const int Mp9Width = 79, Mp9Height = 54;
        public static readonly int[] Mp9Boxes = {
             1, 30,  70, 46,
            24, 46,  38, 53,
            70, 36,  78, 42,
            16, 18,  28, 30,
            13,  8,  25, 18,
            11,  3,  25,  8,
            10,  1,  26,  3,
            28, 22,  46, 25,
            33, 25,  35, 30,
            46, 12,  60, 30,
        };

        /// Deagle profile as boxes in a <see cref="DeagleWidth"/> x <see cref="DeagleHeight"/> map.
        public const int DeagleWidth = 88, DeagleHeight = 54;
        public static readonly int[] DeagleBoxes = {
             1, 38,  87, 50,
             1, 50,   9, 53,
            81, 50,  86, 52,
             1, 30,  72, 38,
            24, 19,  47, 22,
            43, 22,  47, 30,
            32, 23,  34, 30,
            10, 16,  26, 30,
             7,  8,  23, 16,
             4,  3,  20,  8,
             3,  1,  21,  3,
        };

        /// AWP profile as boxes in a <see cref="AwpWidth"/> x <see cref="AwpHeight"/> map.
        public const int AwpWidth = 162, AwpHeight = 37;
        public static readonly int[] AwpBoxes = {
              1,   7,  36,  22,
             36,  13,  46,  22,
            -24, -11, -33, -17,
             40,   7,  47,  14,
             38,   1,  45,   7,
             46,  13,  79,  26,
             47,   6,  58,   8,
             56,   8,  58,  13,
             51,   9,  53,  13,
             60,   8,  69,  13,
             79,  11, 115,  25,
            114,  20, 153,  24,
            152,  19, 161,  25,
             49,  28,  95,  33,
             49,  27,  56,  34,
             84,  26,  95,  35,
             68,  33,  74,  36,
             59,  26,  62,  28,
             78,  25,  82,  28,
        };

        /// A 96x32 wireframe gun, shown when a gun card is missing.
        static readonly int[] FallbackBoxes = {
            22, 14,  70, 26,
            70, 18,  94, 23,
             2, 12,  22, 24,
            28,  2,  36, 14,
            44,  4,  52, 14,
        };

        /// The flat-box layout of the weapons drawn rather than rasterised from their card. False means use the
        /// card.
        public static bool DrawnLayout(int catalogueIndex, out int[] boxes, out int width, out int height)
        {
            if (catalogueIndex == 8) { boxes = Mac10Boxes; width = Mac10Width; height = Mac10Height; return true; }
            if (catalogueIndex == 9) { boxes = Mp9Boxes; width = Mp9Width; height = Mp9Height; return true; }
            if (catalogueIndex == 4) { boxes = DeagleBoxes; width = DeagleWidth; height = DeagleHeight; return true; }
            if (catalogueIndex == 5) { boxes = AwpBoxes; width = AwpWidth; height = AwpHeight; return true; }
            boxes = null; width = 0; height = 0; return false;
        }

        /// Flat white boxes in a map whose y grows downward. The format is (+left, +top) - (right, bottom); a
        /// negative sign on either of the first two numbers makes the box a hole, clearing what was drawn before.
        public static Texture2D DrawBoxes(int w, int h, int[] boxes)
        {
            Color32[] pixels = new Color32[w * h];
            Color32 clear = new Color32(255, 255, 255, 0);
            Color32 ink = new Color32(255, 255, 255, 255);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;

            for (int i = 0; i + 3 < boxes.Length; i += 4)
            {
                bool hole = boxes[i] < 0 || boxes[i + 1] < 0;
                int x0 = Mathf.Abs(boxes[i]), y0 = Mathf.Abs(boxes[i + 1]);
                int x1 = Mathf.Abs(boxes[i + 2]), y1 = Mathf.Abs(boxes[i + 3]);
                for (int y = Mathf.Max(0, y0); y < Mathf.Min(h, y1); y++)
                    for (int x = Mathf.Max(0, x0); x < Mathf.Min(w, x1); x++)
                        pixels[y * w + x] = hole ? clear : ink;
            }
            return MakeTexture(w, h, pixels);
        }

        static Texture2D MakeTexture(int w, int h, Color32[] pixels)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply(false, false);                // read/write left on
            return tex;
        }

        // -------------------------------------------------------------------------------------------------------
        // Rasterisation. Each triangle of the card's mesh is filled on a 2x2 sample lattice per texel, and a
        // texel's alpha is the share of its four samples that are covered.

        /// The card's triangles as a white-on-transparent texture, sized from the card's own geometry so nothing
        /// is cropped. Null when the card has no usable mesh.
        public static Texture2D Rasterize(Sprite card)
        {
            Vector2[] verts = card.vertices;
            ushort[] tris = card.triangles;
            if (verts == null || tris == null || verts.Length < 3 || tris.Length < 3) return null;

            float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
            for (int i = 0; i < verts.Length; i++)
            {
                if (verts[i].x < minx) minx = verts[i].x; if (verts[i].y < miny) miny = verts[i].y;
                if (verts[i].x > maxx) maxx = verts[i].x; if (verts[i].y > maxy) maxy = verts[i].y;
            }
            float w = maxx - minx, h = maxy - miny;
            if (w <= 0f || h <= 0f) return null;

            float scale = Mathf.Min((MaxTexWidth - 2 * TexPad) / w, (MaxTexHeight - 2 * TexPad) / h);
            int tw = Mathf.Max(4, Mathf.CeilToInt(w * scale) + 2 * TexPad);
            int th = Mathf.Max(4, Mathf.CeilToInt(h * scale) + 2 * TexPad);
            byte[] cover = new byte[tw * th];

            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector2 a = ToTex(verts[tris[t]], minx, miny, scale);
                Vector2 b = ToTex(verts[tris[t + 1]], minx, miny, scale);
                Vector2 c = ToTex(verts[tris[t + 2]], minx, miny, scale);
                FillTriangle(cover, tw, th, a, b, c);
            }

            Color32[] pixels = new Color32[tw * th];
            for (int i = 0; i < pixels.Length; i++)
            {
                int mask = cover[i];
                int count = (mask & 1) + ((mask >> 1) & 1) + ((mask >> 2) & 1) + ((mask >> 3) & 1);
                pixels[i] = new Color32(255, 255, 255, (byte)(count * 255 / 4));
            }
            return MakeTexture(tw, th, pixels);
        }

        static Vector2 ToTex(Vector2 p, float minX, float minY, float scale)
        {
            return new Vector2((p.x - minX) * scale + TexPad, (p.y - minY) * scale + TexPad);
        }

        /// Marks the samples a triangle covers. Samples sit at the quarter points of every texel, two per axis;
        /// each texel keeps one bit per sample in <paramref name="cover"/>.
        static void FillTriangle(byte[] cover, int w, int h, Vector2 a, Vector2 b, Vector2 c)
        {
            float minV = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
            float maxV = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            int v0 = Mathf.Max(0, Mathf.CeilToInt(minV * 2f - 0.5f));
            int v1 = Mathf.Min(2 * h - 1, Mathf.CeilToInt(maxV * 2f - 0.5f) - 1);
            for (int iv = v0; iv <= v1; iv++)
            {
                float v = (iv + 0.5f) * 0.5f;
                float xMin = float.MaxValue, xMax = float.MinValue;
                Cross(a, b, v, ref xMin, ref xMax);
                Cross(b, c, v, ref xMin, ref xMax);
                Cross(c, a, v, ref xMin, ref xMax);
                if (xMax <= xMin) continue;
                int u0 = Mathf.Max(0, Mathf.CeilToInt(xMin * 2f - 0.5f));
                int u1 = Mathf.Min(2 * w - 1, Mathf.CeilToInt(xMax * 2f - 0.5f) - 1);
                int bit = (iv & 1) << 1;
                int rowBase = (iv >> 1) * w;
                for (int iu = u0; iu <= u1; iu++)
                    cover[rowBase + (iu >> 1)] |= (byte)(1 << ((iu & 1) | bit));
            }
        }

        static void Cross(Vector2 p, Vector2 q, float y, ref float xMin, ref float xMax)
        {
            if (!((p.y <= y && y < q.y) || (q.y <= y && y < p.y))) return;
            float x = p.x + (y - p.y) * (q.x - p.x) / (q.y - p.y);
            if (x < xMin) xMin = x; if (x > xMax) xMax = x;
        }

        /// The size an icon should be in the feed, in text-em.
        public static Vector2 SizeEm(Sprite icon) { return Fit(icon, MaxWidthEm, HeightEm); }

        /// The shared rule: as tall as the height bound at the icon's own proportions, then shrunk to the width
        /// bound if it is wider -- always keeping its proportions.
        public static Vector2 Fit(Sprite icon, float maxWidth, float maxHeight)
        {
            if (icon == null || icon.rect.height <= 0f) return Vector2.zero;
            float ratio = icon.rect.width / icon.rect.height;
            float h = maxHeight;
            float w = h * ratio;
            if (w > maxWidth) { w = maxWidth; h = w / ratio; }
            return new Vector2(w, h);
        }
    }
}
