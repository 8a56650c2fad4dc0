using System;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // The pose runner's draw check: does a HUD piece put anything on the
    // screen? True when an enabled graphic under the piece shows with some
    // alpha through its canvas groups; false when the piece is inactive or
    // every graphic of it is hidden; null (unknown) when it owns none.
    public static class HudPoseDrawProbe
    {
        public static readonly Func<IHudPreview, bool?> Draws = Probe;

        private static bool? Probe(IHudPreview piece)
        {
            Component c = piece as Component;
            if (c == null) return null;
            if (!c.gameObject.activeInHierarchy) return false;
            Graphic[] graphics = c.GetComponentsInChildren<Graphic>(false);
            if (graphics.Length == 0) return null;
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (g.enabled && g.color.a > 0f && GroupAlpha(g.transform) > 0f) return true;
            }
            return false;
        }

        private static float GroupAlpha(Transform t)
        {
            float a = 1f;
            for (; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) a *= g.alpha;
            }
            return a;
        }
    }
}
