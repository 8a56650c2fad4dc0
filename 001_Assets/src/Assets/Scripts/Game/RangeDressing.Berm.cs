using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public static partial class RangeDressing
    {
        // ---- berm earth ------------------------------------------------------------

        /// <summary>
        /// Lay loose earth strips down the inside face of each berm step, a tuft on
        /// alternate strips and a stone for every <see cref="ClodArea"/> square metres
        /// of earth. The widths, reaches and tones come from <see cref="Hash01"/> so the
        /// same layout always dresses the same. Returns how many strips were laid.
        /// </summary>
        public static int BermEarth(MapLayout layout, List<Matrix4x4>[] earthByTone, List<Matrix4x4>[] tuftByTone,
            List<Matrix4x4> stones)
        {
            int strips = 0;
            float area = 0f;
            for (int face = 1; face <= 32; face++)
            {
                if (!TryBox(layout, $"lanes berm face {face} step 1", out Box box)) continue;
                float x0 = box.Center.X - box.Half.X, x1 = box.Center.X + box.Half.X;
                float front = box.Center.Z - box.Half.Z - EarthOffFace - EarthThickness / 2;
                float top = box.Center.Y + box.Half.Y;
                int n = 0;
                float x = x0;
                while (x1 - x >= StripMinWidth * 0.5f)
                {
                    float w = Mathf.Lerp(StripMinWidth, StripMaxWidth, Hash01(face, n, 1));
                    if (x + w > x1) w = x1 - x;
                    float reach = Mathf.Lerp(StripMinReach, StripMaxReach, Hash01(face, n, 2));
                    float cx = x + w / 2;
                    earthByTone[n % earthByTone.Length].Add(Matrix4x4.TRS(
                        new Vector3(cx, top - reach / 2, front), Quaternion.identity,
                        new Vector3(w, reach, EarthThickness)));
                    if (n % 2 == 0)
                        tuftByTone[(n / 2) % tuftByTone.Length].Add(Matrix4x4.TRS(
                            new Vector3(cx, top + 0.06f, front), Quaternion.Euler(0f, Hash01(face, n, 3) * 90f, 0f),
                            new Vector3(0.22f, 0.12f, 0.22f)));
                    area += w * reach;
                    if (area >= ClodArea)
                    {
                        area -= ClodArea;
                        stones.Add(Matrix4x4.TRS(new Vector3(cx, FloorTop + 0.05f, front - 0.2f),
                            Quaternion.Euler(0f, Hash01(face, n, 4) * 180f, 0f), new Vector3(0.18f, 0.1f, 0.14f)));
                    }
                    strips++;
                    n++;
                    x += w;
                }
            }
            return strips;
        }
    }
}
