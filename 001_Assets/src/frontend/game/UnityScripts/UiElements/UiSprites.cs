/*
 * Generates UI sprites in code at runtime: filled and outlined rounded rects, a soft shadow, a
 * vertical gradient, a vignette, a circle, chevrons, a check and a hatch tile. Each one is
 * rasterized into an RGBA32 texture through Make. Rounded and outline sprites are cached under a
 * packed kind/radius/thickness key, while the fixed shapes are built on first property read and
 * held in static fields. Shapes come from a signed distance (RoundedDistance or SegmentDistance)
 * that Coverage and White turn into alpha, which gives edges about one texel of anti-aliasing.
 * Apply and ApplyTiled assign a sprite to an Image with pixelsPerUnitMultiplier set to Scale.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
	// Code-drawn UI sprite catalogue: rounded corners, soft shadows, vignettes,
	// and glyph strokes are generated once and cached as Sprites (Unity sprite UI).
	public static class UiSprites
	{
		// Authored pixel counts (corner radii, shadow extents, stroke
		// thicknesses) are rasterized at Scale x those counts; Apply sets the
		// matching pixelsPerUnitMultiplier on the Image.
		public const float Scale = 4f;
		/// <summary>
		/// Passed to Sprite.Create for every generated sprite; Apply's multiplier of Scale then
		/// acts on top of it.
		/// </summary>
		public const float PixelsPerUnit = 100f;
		// Shadow extent past the panel edge, in authored pixels.
		public const float ShadowExtent = 16f;

		/// <summary>
		/// Kind tags sit in the top byte of the cache key, so a fill and an outline of the same
		/// radius never share an entry.
		/// </summary>
		const int KindRounded = 1;
		const int KindOutline = 2;

		static Sprite _shadow, _gradient, _vignette, _circle, _chevronL, _chevronR,
			_check, _hatch;
		/// <summary>
		/// Entries whose Sprite was destroyed compare equal to null under Unity's overloaded ==, so
		/// Rounded and RoundedOutline rebuild them.
		/// </summary>
		static readonly Dictionary<int, Sprite> Cache = new Dictionary<int, Sprite>();
		/// <summary>
		/// Only outline sprites get an entry, so OutlineWidthOf returns 0 for fills and every other
		/// sprite.
		/// </summary>
		static readonly Dictionary<Sprite, float> OutlineWidths = new Dictionary<Sprite, float>();

		// Filled rounded rect with analytic 1px AA; border = radius, so
		// Image.Type.Sliced spans any Rect size.
		public static Sprite Rounded(float radius)
		{
			int key = Key(KindRounded, radius, 0);
			if (Cache.TryGetValue(key, out Sprite s) && s != null) return s;
			s = BuildRounded(radius, 0);
			Cache[key] = s;
			return s;
		}

		// Stroke (ring outline); its authored stroke width is kept for
		// OutlineWidthOf(sprite).
		public static Sprite RoundedOutline(float radius, float thickness)
		{
			int key = Key(KindOutline, radius, thickness);
			if (Cache.TryGetValue(key, out Sprite s) && s != null) return s;
			// The floor of 0.25 authored pixels (one texel at Scale 4) keeps an outline from
			// turning into a fill, because BuildRounded treats thickness 0 as filled.
			s = BuildRounded(radius, Mathf.Max(0.25f, thickness));
			Cache[key] = s;
			OutlineWidths[s] = Mathf.Max(0.25f, thickness);
			return s;
		}

		public static float OutlineWidthOf(Sprite sprite) =>
			sprite != null && OutlineWidths.TryGetValue(sprite, out var w) ? w : 0f;

		// True for the exact Circle sprite instance.
		public static bool IsCircle(Sprite sprite) =>
			sprite != null && _circle != null && sprite == _circle;

		// Soft shadow under a panel radius, grows ShadowExtent past the edge.
		public static Sprite SoftShadow => _shadow ??= BuildShadow(UiTheme.RadiusPanel, ShadowExtent);

		public static Sprite GradientV => _gradient ??= BuildGradient();

		public static Sprite Vignette => _vignette ??= BuildVignette();

		public static Sprite Circle => _circle ??= BuildCircle();

		public static Sprite ChevronL => _chevronL ??= BuildChevron(false);

		public static Sprite ChevronR => _chevronR ??= BuildChevron(true);

		public static Sprite Check => _check ??= BuildCheck();

		public static Sprite Hatch => _hatch ??= BuildHatch();

		/// <summary>
		/// BuildHatch rasterizes the tile at HatchTile * Scale = 32 texels per side.
		/// </summary>
		public const float HatchTile = 8f;

		/// <summary>
		/// With multiplier Scale, sprites rasterized at Scale texels per authored pixel render
		/// corners at authored size. Sprites with a border (rounded, outline, shadow, circle) are
		/// nine-sliced; borderless ones stretch as Simple.
		/// </summary>
		public static void Apply(Image image, Sprite sprite)
		{
			if (image == null) return;
			image.sprite = sprite;
			image.pixelsPerUnitMultiplier = Scale;
			image.fillCenter = true;
			image.type = sprite != null && sprite.border.sqrMagnitude > 0
				? Image.Type.Sliced
				: Image.Type.Simple;
		}

		/// <summary>
		/// A null sprite falls back to Simple; the hatch is the only sprite whose texture
		/// BuildHatch sets to Repeat.
		/// </summary>
		public static void ApplyTiled(Image image, Sprite sprite)
		{
			if (image == null) return;
			image.sprite = sprite;
			image.pixelsPerUnitMultiplier = Scale;
			image.fillCenter = true;
			image.type = sprite != null ? Image.Type.Tiled : Image.Type.Simple;
		}

		/// <summary>
		/// Packs kind from bit 24 up, with radius and thickness in texels in 12 bits each, both
		/// clamped to 0..4095. Example: Rounded(6) gives r = 24, t = 0, key = 16777216 + 98304 =
		/// 16875520.
		/// </summary>
		static int Key(int kind, float radius, float thickness)
		{
			var r = Mathf.Clamp(Mathf.RoundToInt(radius * Scale), 0, 4095);
			var t = Mathf.Clamp(Mathf.RoundToInt(thickness * Scale), 0, 4095);
			return (kind << 24) | (r << 12) | t;
		}

		/// <summary>
		/// Signed distance from (px, py) to a w x h box with corner radius r centred at (w/2, h/2):
		/// negative inside, positive outside. x and y measure how far past the radius-shrunk inner
		/// box the point lies; past a corner the Euclidean length counts, and inside the largest
		/// axis depth does.
		/// </summary>
		static float RoundedDistance(float px, float py, float w, float h, float r)
		{
			var x = Mathf.Abs(px - w * 0.5f) - (w * 0.5f - r);
			var y = Mathf.Abs(py - h * 0.5f) - (h * 0.5f - r);
			var ox = Mathf.Max(x, 0f);
			var oy = Mathf.Max(y, 0f);
			return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(x, y), 0f) - r;
		}

		// 1px analytic coverage across the boundary.
		static float Coverage(float distance) => Mathf.Clamp01(0.5f - distance);

		/// <summary>
		/// Each quadrant must hold the whole corner, so half = ceil(max(r, t)) + 1 and size =
		/// 2*half + 2. Example: radius 6 gives r = 24, half = 25, size = 52 and borders of 25,
		/// leaving a 2-texel centre that slicing stretches.
		/// </summary>
		static Sprite BuildRounded(float radius, float thickness)
		{
			var r = Mathf.Max(0f, radius) * Scale;
			var t = thickness * Scale;
			var half = Mathf.CeilToInt(Mathf.Max(r, t)) + 1;
			var size = half * 2 + 2;
			var pixels = new Color32[size * size];
			for (var y = 0; y < size; y++)
			{
				for (var x = 0; x < size; x++)
				{
					var d = RoundedDistance(x + 0.5f, y + 0.5f, size, size, r);
					var c = Coverage(d);
					// For outlines this factor fades texels deeper than t inside the edge, so only
					// a band t wide along the boundary stays, anti-aliased on both sides.
					if (t > 0f) c *= Mathf.Clamp01(0.5f + d + t);
					pixels[y * size + x] = White(c);
				}
			}
			return Make(t > 0f ? $"UiSprite Outline r{radius} t{thickness}"
					: $"UiSprite Rounded r{radius}",
				pixels, size, size,
				new Vector4(half, half, half, half));
		}

		static Sprite BuildShadow(float radius, float extent)
		{
			var r = radius * Scale;
			var e = extent * Scale;
			var half = Mathf.CeilToInt(r + e) + 1;
			var size = half * 2 + 2;
			var pixels = new Color32[size * size];
			for (var y = 0; y < size; y++)
			{
				for (var x = 0; x < size; x++)
				{
					// The box is inset by e on each side, so alpha is 1 over the panel shape and
					// falls off across e texels outside it.
					var d = RoundedDistance(x + 0.5f - e, y + 0.5f - e,
						size - 2f * e, size - 2f * e, r);
					var a = d <= 0f ? 1f : Mathf.Clamp01(1f - d / e);
					// Squaring softens the tail. Example: halfway out, d = e/2 gives a = 0.5, then
					// 0.25, which is alpha 64.
					a *= a;
					pixels[y * size + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(a * 255f));
				}
			}
			return Make("UiSprite SoftShadow", pixels, size, size,
				new Vector4(half, half, half, half));
		}

		static Sprite BuildGradient()
		{
			const int n = 128;
			var pixels = new Color32[4 * n];
			for (var y = 0; y < n; y++)
			{
				var t = (y + 0.5f) / n;
				var a = t * t * (3f - 2f * t); // smoothstep, 0 at the bottom edge
				// Four identical columns and no border, so the strip stretches as Simple over any
				// rect.
				for (var x = 0; x < 4; x++) pixels[y * 4 + x] = White(a);
			}
			return Make("UiSprite GradientV", pixels, 4, n, Vector4.zero);
		}

		static Sprite BuildVignette()
		{
			const int n = 128;
			var pixels = new Color32[n * n];
			for (var y = 0; y < n; y++)
			{
				for (var x = 0; x < n; x++)
				{
					var nx = (x + 0.5f) / n - 0.5f;
					var ny = (y + 0.5f) / n - 0.5f;
					var r = Mathf.Sqrt(nx * nx + ny * ny) * 2f; // 0 center, 1 edge
					// Alpha is 0 up to r = 0.45 and reaches 1 only near the corners (r about 1.4);
					// Pow 1.6 bends the ramp. Example: at an edge midpoint r = 1, vig ≈ 0.579 and
					// alpha ≈ 0.417.
					var vig = Mathf.Clamp01((r - 0.45f) / 0.95f);
					pixels[y * n + x] = White(Mathf.Pow(vig, 1.6f));
				}
			}
			return Make("UiSprite Vignette", pixels, n, n, Vector4.zero);
		}

		static Sprite BuildCircle()
		{
			// half = 32 texels (8 authored pixels at Scale 4) and size = 66; radius 32 leaves only
			// a 2-texel straight centre, so when sliced with border 32 a wider rect becomes a
			// pill.
			var half = Mathf.RoundToInt(8f * Scale);
			var size = half * 2 + 2;
			var pixels = new Color32[size * size];
			for (var y = 0; y < size; y++)
			{
				for (var x = 0; x < size; x++)
				{
					var d = RoundedDistance(x + 0.5f, y + 0.5f, size, size,
						size * 0.5f - 1f);
					pixels[y * size + x] = White(Coverage(d));
				}
			}
			return Make("UiSprite Circle", pixels, size, size,
				new Vector4(half, half, half, half));
		}

		// Stroke sprites are authored on a 64px grid: points in 0..1 grid
		// coordinates, width01 the line width as a fraction of the grid.
		static Sprite BuildStroke(string name, Vector2[] points, float width01)
		{
			const int n = 64;
			// Alpha comes from the distance to the nearest polyline segment minus half the width.
			// Example: width01 0.12 gives halfWidth 3.84, so a texel centre 3.84 from the line
			// gets alpha 0.5.
			var halfWidth = width01 * n * 0.5f;
			var pixels = new Color32[n * n];
			for (var y = 0; y < n; y++)
			{
				for (var x = 0; x < n; x++)
				{
					var p = new Vector2(x + 0.5f, y + 0.5f);
					var d = float.MaxValue;
					for (var i = 0; i + 1 < points.Length; i++)
						d = Mathf.Min(d, SegmentDistance(p, points[i] * n, points[i + 1] * n));
					pixels[y * n + x] = White(Coverage(d - halfWidth));
				}
			}
			return Make(name, pixels, n, n, Vector4.zero);
		}

		static Sprite BuildChevron(bool right)
		{
			// The left chevron mirrors the right one about 0.5 (tip 0.64 vs 0.36, arms 0.38 vs
			// 0.62).
			var tip = right ? 0.64f : 0.36f;
			var arm = right ? 0.38f : 0.62f;
			var points = new[]
			{
				new Vector2(arm, 0.80f), new Vector2(tip, 0.50f), new Vector2(arm, 0.20f),
			};
			return BuildStroke(right ? "UiSprite ChevronR" : "UiSprite ChevronL", points, 0.12f);
		}

		static Sprite BuildCheck()
		{
			var points = new[]
			{
				new Vector2(0.20f, 0.52f), new Vector2(0.42f, 0.30f), new Vector2(0.80f, 0.72f),
			};
			return BuildStroke("UiSprite Check", points, 0.13f);
		}

		// Repeating diagonal hatch tile.
		static Sprite BuildHatch()
		{
			var n = Mathf.RoundToInt(HatchTile * Scale);
			var diag = 12f; // diagonal bar length in tile pixels
			var pixels = new Color32[n * n];
			for (var y = 0; y < n; y++)
			{
				for (var x = 0; x < n; x++)
				{
					// distance to the diagonal  x + y == k (mod n)
					var v = Mathf.Repeat(x + y + 1f, n);
					// v is the texel's diagonal index; d is its distance to the bar centre at 6,
					// or to the next repeat at 38 when v > 22. Dividing by √2 turns an index gap
					// into a perpendicular distance. Example: v = 6 gives alpha 1, and v = 22
					// gives 0.
					var d = Mathf.Min(Mathf.Abs(v - diag * 0.5f), Mathf.Abs(v - n - diag * 0.5f));
					pixels[y * n + x] = White(Coverage((d - diag * 0.5f) / 1.41421356f));
				}
			}
			var hatch = Make("UiSprite Hatch", pixels, n, n, Vector4.zero);
			// Make creates every texture with Clamp, so Repeat has to be set after it.
			hatch.texture.wrapMode = TextureWrapMode.Repeat;
			return hatch;
		}

		static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
		{
			var ab = b - a;
			// Clamping t to 0..1 measures beyond the segment's ends to its endpoints; the 1e-6
			// floor keeps a zero-length segment from dividing by zero, so it returns the distance
			// to a.
			var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
			return (p - (a + ab * t)).magnitude;
		}

		/// <summary>
		/// The colour stays white so Image.color tints the shape and only alpha carries it.
		/// Example: 0.5 gives 128.
		/// </summary>
		static Color32 White(float alpha) =>
			new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));

		static Sprite Make(string name, Color32[] pixels, int w, int h, Vector4 border)
		{
			// No mipmaps and bilinear filtering. HideAndDontSave keeps textures and sprites out of
			// saved scenes and out of UnloadUnusedAssets, so cached references persist across
			// loads.
			var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
			{
				name = name,
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.HideAndDontSave,
			};
			tex.SetPixels32(pixels);
			tex.Apply(false);
			var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
				PixelsPerUnit, 0, SpriteMeshType.FullRect, border);
			sprite.name = name;
			sprite.hideFlags = HideFlags.HideAndDontSave;
			return sprite;
		}
	}
}
