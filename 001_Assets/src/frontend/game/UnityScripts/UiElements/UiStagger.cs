using UnityEngine;

namespace Solrivio.Game
{
	// Reveal order for a surface element: its delay is derived from its rank
	// in the reveal (UiMotion.StaggerDelay) when its panel opens.
	[DisallowMultipleComponent]
	public sealed class UiStagger : MonoBehaviour
	{
		public int Order;

		public float Delay => UiMotion.StaggerDelay(UiMotion.PanelStagger, Order);

		// Authoring helper: adds (or updates) the behavior with a fixed rank.
		public static UiStagger Mark(GameObject target, int order)
		{
			if (target == null) return null;
			var stagger = target.GetComponent<UiStagger>();
			if (stagger == null) stagger = target.AddComponent<UiStagger>();
			stagger.Order = order < 0 ? 0 : order;
			return stagger;
		}
	}
}
