using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // The pose runner's draw check: does a HUD piece put anything on the
    // screen? True when an enabled graphic under the piece shows with some
    // alpha through its canvas groups; false when the piece is inactive or
    // every graphic of it is hidden; null (unknown) when it owns none.
    // A piece's graphics are those under the nodes it holds (its panel or
    // root, its images and texts): the pieces are components on the runner's
    // object, so the piece's own object would hold the whole HUD.
    public static class HudPoseDrawProbe
    {
        public static readonly Func<IHudPreview, bool?> Draws = Probe;

        private static bool? Probe(IHudPreview piece)
        {
            Component c = piece as Component;
            if (c == null) return null;
            if (!c.gameObject.activeInHierarchy) return false;
            bool owns = false;
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!typeof(RectTransform).IsAssignableFrom(f.FieldType) && !typeof(Graphic).IsAssignableFrom(f.FieldType)) continue;
                Component node = f.GetValue(c) as Component;
                if (node == null) continue;
                Graphic[] graphics = node.GetComponentsInChildren<Graphic>(true);
                owns |= graphics.Length > 0;
                for (int i = 0; i < graphics.Length; i++)
                {
                    Graphic g = graphics[i];
                    if (g.gameObject.activeInHierarchy && g.enabled && g.color.a > 0f && GroupAlpha(g.transform) > 0f) return true;
                }
            }
            return owns ? false : (bool?)null;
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
