using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// The blood dress's rules: which step of blood the health means, which cells a step shows,
    /// the two reds, and the rects the HUD's plates hold clear of blood.
    public static class BloodBlockRules
    {
        /// Steps from no blood to the most blood.
        public const int Steps = 8;

        public static readonly Color32 Red = new Color32(150, 14, 14, 255);
        public static readonly Color32 DarkRed = new Color32(96, 8, 8, 255);

        /// The blocks are their own renderer, off unless switched on, and never in reduced effects.
        public static bool Shows(DamageEffectsMode mode)
        {
            return HudBloodBlocks.Enabled && mode == DamageEffectsMode.Full;
        }

        /// No blood while alive with less than BloodStartMissing of the health gone; from there
        /// one step more for each equal share of the rest, up to Steps. The dead show none.
        public static int StepFor(float health, float maxHealth, bool alive)
        {
            if (!alive || !(maxHealth > 0f) || float.IsNaN(health)) return 0;
            float missing = 1f - Mathf.Clamp01(health / maxHealth);
            float start = Mathf.Clamp01(HurtEffectsTuning.BloodStartMissing);
            if (missing <= start) return 0;
            float share = start < 1f ? (missing - start) / (1f - start) : 1f;
            return Mathf.Clamp(Mathf.CeilToInt(share * Steps), 1, Steps);
        }

        /// A cell with this threshold shows at this step.
        public static bool ShownAt(float threshold, int step)
        {
            return step > 0 && threshold < step;
        }

        /// The plates' rects on a canvas of this size, one per cluster at the screen's edge,
        /// padded by BloodPlatePad. The centre's pieces sit inside the clear ellipse already.
        public static void PlateMasks(Vector2 canvas, float scale, float sideInset, List<Rect> masks,
            List<HudLanes.Placed> lanes)
        {
            masks.Clear();
            if (lanes == null) return;
            HudLanes.Layout(canvas, scale, lanes, sideInset);
            for (int cluster = HudLanes.ClusterBottomLeft; cluster <= HudLanes.ClusterTopCentre; cluster++)
            {
                bool any = false;
                Rect r = default(Rect);
                for (int i = 0; i < lanes.Count; i++)
                {
                    if (lanes[i].Cluster != cluster) continue;
                    Rect p = lanes[i].Rect;
                    r = any ? Rect.MinMaxRect(Mathf.Min(r.xMin, p.xMin), Mathf.Min(r.yMin, p.yMin),
                                              Mathf.Max(r.xMax, p.xMax), Mathf.Max(r.yMax, p.yMax)) : p;
                    any = true;
                }
                if (!any) continue;
                float pad = HurtEffectsTuning.BloodPlatePad;
                masks.Add(Rect.MinMaxRect(r.xMin - pad, r.yMin - pad, r.xMax + pad, r.yMax + pad));
            }
        }
    }
}
