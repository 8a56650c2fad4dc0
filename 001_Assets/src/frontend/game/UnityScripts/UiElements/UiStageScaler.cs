using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
	/// <summary>
	/// Canvas scaler that derives its Scale With Screen Size factor from
	/// MenuUi.ScaleFor with the Expand rule instead of the stock width-height
	/// log-average. Falls back to the stock scale math when no Canvas is found.
	/// </summary>
	public sealed class UiStageScaler : CanvasScaler
	{
		Canvas _canvas;

		protected override void HandleScaleWithScreenSize()
		{
			if (_canvas == null) _canvas = GetComponent<Canvas>();
			if (_canvas == null)
			{
				base.HandleScaleWithScreenSize();
				return;
			}
			var size = _canvas.renderingDisplaySize;
			var display = _canvas.targetDisplay;
			if (display > 0 && display < Display.displays.Length)
			{
				// A secondary target display reports its own rendering size.
				var d = Display.displays[display];
				size = new Vector2(d.renderingWidth, d.renderingHeight);
			}
			SetScaleFactor(MenuUi.ScaleFor(size.x, size.y, UiScaleRule.Expand));
			SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
		}
	}
}
