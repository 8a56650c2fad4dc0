using UnityEngine;

namespace Solrivio.Game
{
	/// <summary>
	/// Everything a button's state paints: the plate, its edge, the words, the focus ring, the accent bar's
	/// reach and, on a block cap, the lip, the depth and the word walk. A transition blends two of them.
	/// </summary>
	public struct UiButtonLook
	{
		public Color Fill;
		public Color Border;
		public Color Label;
		public Color Description;
		public Color Ring;
		/// <summary>The accent bar, 0 (gone) to 1 (full).</summary>
		public float Bar;
		/// <summary>The block cap's lip colour.</summary>
		public Color Lip;
		/// <summary>The block cap's depth in canvas units.</summary>
		public float Depth;
		/// <summary>The words' sideways nudge on a block cap.</summary>
		public float LabelX;

		/// <summary>The look a fraction t of the way from a to b.</summary>
		public static UiButtonLook Lerp(UiButtonLook a, UiButtonLook b, float t)
		{
			return new UiButtonLook
			{
				Fill = Color.Lerp(a.Fill, b.Fill, t),
				Border = Color.Lerp(a.Border, b.Border, t),
				Label = Color.Lerp(a.Label, b.Label, t),
				Description = Color.Lerp(a.Description, b.Description, t),
				Ring = Color.Lerp(a.Ring, b.Ring, t),
				Bar = Mathf.Lerp(a.Bar, b.Bar, t),
				Lip = Color.Lerp(a.Lip, b.Lip, t),
				Depth = Mathf.Lerp(a.Depth, b.Depth, t),
				LabelX = Mathf.Lerp(a.LabelX, b.LabelX, t),
			};
		}
	}
}
