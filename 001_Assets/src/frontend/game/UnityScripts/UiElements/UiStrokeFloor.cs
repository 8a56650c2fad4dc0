using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
	// Counter-scale for thin edge strokes, so a 1-design-pixel ring, rule and
	// hairline keeps at least one device pixel at the canvas's downscale
	// instead of compressing under a sub-pixel width. Scales >= 1 are untouched.
	//
	// Kinds: Line counter-scales its stroke dimension; Dot enforces its size
	// floor on both axes. Anything the component cannot classify passes
	// through unscaled.
	[DisallowMultipleComponent]
	public sealed class UiStrokeFloor : BaseMeshEffect
	{
		public UiStrokeKind Kind;
		float _scale = 1f;

		public float Scale => _scale;

		// One setter for every writer: a change always invalidates the
		// graphic's vertices so ModifyMesh receives the live value.
		const float ScaleEpsilon = 1e-4f;

		public void SetScale(float scale)
		{
			if (Mathf.Abs(scale - _scale) < ScaleEpsilon) return;
			_scale = scale;
			if (graphic != null) graphic.SetVerticesDirty();
		}

		public Vector2 Growth
		{
			get
			{
				var rt = transform as RectTransform;
				return rt == null ? Vector2.one : GrowthFor(Kind, rt.rect.size, _scale);
			}
		}

		// Shared mesh math. The floor is expressed in device pixels; at a
		// sub-pixel scale, strokes are widened to whole device pixels.
		public const float WholePixelSlack = 0.01f;

		public static bool IsSmall(float scale) => scale > ScaleEpsilon && scale < 0.9999f;

		/// <summary>
		/// Stroke width in DEVICE pixels: designPx x scale when the scale is not
		/// small, else rounded up to whole device pixels, at least 1.
		/// </summary>
		public static float StrokeDevicePx(float designPx, float scale)
		{
			var s = designPx * scale;
			if (designPx <= 0f || !IsSmall(scale)) return s;
			return Mathf.Max(1f, Mathf.Ceil(s - WholePixelSlack));
		}

		/// <summary>Same width in LAYOUT units: what a layer's sizeDelta takes.</summary>
		public static float StrokeReferencePx(float designPx, float scale) =>
			designPx <= 0f || !IsSmall(scale)
				? designPx
				: StrokeDevicePx(designPx, scale) / scale;

		/// <summary>Dot diameter in DEVICE pixels; same two regimes as StrokeDevicePx.</summary>
		public static float DotDevicePx(float designPx, float scale)
		{
			var s = designPx * scale;
			if (designPx <= 0f || !IsSmall(scale)) return s;
			return Mathf.Max(s, 6f);
		}

		public static float DotReferencePx(float designPx, float scale) =>
			!IsSmall(scale) ? designPx : Mathf.Max(designPx, DotDevicePx(designPx, scale) / scale);

		/// <summary>
		/// Outline multiplier (UiSprites.Scale baseline = authored) whose
		/// rendered width equals the floored width.
		/// </summary>
		public static float OutlineMultiplier(float ringPx, float scale) =>
			ringPx <= 0f || !IsSmall(scale)
				? UiSprites.Scale
				: UiSprites.Scale * ringPx / StrokeReferencePx(ringPx, scale);

		public static bool LooksLikeLine(Vector2 size)
		{
			var thin = Mathf.Min(size.x, size.y);
			var long_ = Mathf.Max(size.x, size.y);
			return thin > 0.05f && thin <= 2.001f && long_ >= 4f * thin;
		}

		public static bool LooksLikeDot(Vector2 size)
		{
			var long_ = Mathf.Max(size.x, size.y);
			return Mathf.Min(size.x, size.y) > 0.5f
				&& Mathf.Abs(size.x - size.y) <= 0.1f * long_ + 0.5f;
		}

		public static Vector2 GrowthFor(UiStrokeKind kind, Vector2 size, float scale)
		{
			if (!IsSmall(scale)) return Vector2.one;
			if (kind == UiStrokeKind.Dot)
			{
				if (!LooksLikeDot(size)) return Vector2.one;
				var d = Mathf.Min(size.x, size.y);
				var g = DotReferencePx(d, scale) / d;
				return g > 1.0001f ? new Vector2(g, g) : Vector2.one;
			}
			if (!LooksLikeLine(size)) return Vector2.one;
			var thin = Mathf.Min(size.x, size.y);
			var growth = StrokeReferencePx(thin, scale) / thin;
			if (growth <= 1.0001f) return Vector2.one;
			return size.y <= size.x ? new Vector2(1f, growth) : new Vector2(growth, 1f);
		}

		// Scales the vertices about the rect center by the growth.
		public override void ModifyMesh(VertexHelper vh)
		{
			if (vh == null || !enabled || !gameObject.activeInHierarchy) return;
			var rt = transform as RectTransform;
			if (rt == null) return;
			var rect = rt.rect;
			var growth = GrowthFor(Kind, rect.size, _scale);
			if (Mathf.Approximately(growth.x, 1f) && Mathf.Approximately(growth.y, 1f)) return;
			var center = rect.center;
			var v = new UIVertex();
			for (var i = 0; i < vh.currentVertCount; i++)
			{
				vh.PopulateUIVertex(ref v, i);
				v.position.x = center.x + (v.position.x - center.x) * growth.x;
				v.position.y = center.y + (v.position.y - center.y) * growth.y;
				vh.SetUIVertex(v, i);
			}
		}
	}
}
