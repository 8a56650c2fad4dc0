using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Where the trailer's menu cursor goes: a shot's <see cref="FilmShot.Hover"/> places become legs,
    /// each a move of <see cref="FilmShot.CursorMoveSeconds"/> from the last place to the next and a hold
    /// of <see cref="FilmShot.HoverSeconds"/> over it, starting at <see cref="FilmShot.CursorInSeconds"/>
    /// from the rest point.
    /// </summary>
    public static class FilmMenuPlan
    {
        /// <summary>The rest point, as fractions of the canvas from its bottom-left corner.</summary>
        public const float RestX = 0.5f;
        public const float RestY = 0.3f;

        public const string Rest = "rest";

        /// <summary>The shot's places reduced to legs; none for a shot with nothing to hover.</summary>
        public static FilmCursorLeg[] Legs(FilmShot shot)
        {
            if (shot == null || shot.Hover == null || shot.Hover.Length == 0) return new FilmCursorLeg[0];
            var legs = new FilmCursorLeg[shot.Hover.Length];
            string from = Rest;
            float t = shot.CursorInSeconds;
            float move = Mathf.Max(0f, shot.CursorMoveSeconds);
            float hold = Mathf.Max(0f, shot.HoverSeconds);
            for (int i = 0; i < legs.Length; i++)
            {
                legs[i] = new FilmCursorLeg { From = from, To = shot.Hover[i], MoveFrom = t, MoveTo = t + move, HoldTo = t + move + hold };
                from = shot.Hover[i];
                t += move + hold;
            }
            return legs;
        }

        /// <summary>
        /// The two places the cursor is between at shot-time <paramref name="t"/>, and how far along
        /// (0..1): at the first leg's start before it, on a place while it holds, at the last place after.
        /// </summary>
        public static void Sample(FilmCursorLeg[] legs, float t, out string a, out string b, out float u)
        {
            if (legs == null || legs.Length == 0) { a = b = Rest; u = 0f; return; }
            if (t <= legs[0].MoveFrom) { a = b = legs[0].From; u = 0f; return; }
            for (int i = 0; i < legs.Length; i++)
            {
                FilmCursorLeg leg = legs[i];
                if (t < leg.MoveTo)
                {
                    a = leg.From; b = leg.To;
                    u = leg.MoveTo > leg.MoveFrom ? Mathf.Clamp01((t - leg.MoveFrom) / (leg.MoveTo - leg.MoveFrom)) : 1f;
                    return;
                }
                if (t < leg.HoldTo || i == legs.Length - 1 || t < legs[i + 1].MoveFrom) { a = b = leg.To; u = 1f; return; }
            }
            a = b = legs[legs.Length - 1].To;
            u = 1f;
        }

        /// <summary>The point <paramref name="u"/> of the way from a to b, eased in and out as a hand moves.</summary>
        public static Vector2 Along(Vector2 a, Vector2 b, float u)
        {
            return Vector2.Lerp(a, b, Mathf.SmoothStep(0f, 1f, u));
        }
    }
}
