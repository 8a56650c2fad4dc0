using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One named motion: how long, which ease, what it moves (offset, scale, depth, fade) and how a
    /// group of them staggers. UiMotion samples it; the catalog's entries are tunable at run time and
    /// restored with <see cref="CopyFrom"/>.
    /// </summary>
    public sealed class UiRecipe
    {
        public readonly string Name;

        public float Seconds;
        public UiEase Ease = UiEase.Linear;
        /// <summary>Overshoot of the OutBack ease.</summary>
        public float BackS = UiMotion.BackOvershoot;
        /// <summary>Seconds held before the motion starts.</summary>
        public float Hold;
        /// <summary>The ceiling a scaled length may reach (0 = none).</summary>
        public float MaxSeconds;
        /// <summary>Seconds of the way out, where it differs from the way in (0 = the same).</summary>
        public float OutSeconds;

        /// <summary>Where the motion starts from, relative to rest (or where it goes to on an exit).</summary>
        public Vector2 Offset;
        public float ScaleFrom = 1f;
        public float ScaleTo = 1f;
        public float DepthFrom;
        public float DepthTo;
        /// <summary>Runs alpha along with the motion.</summary>
        public bool Fades;
        /// <summary>True for a motion that leaves rest rather than arriving at it.</summary>
        public bool Exit;
        /// <summary>Cycles a second, for a looping motion (0 = one-shot).</summary>
        public float Hz;

        /// <summary>Seconds between one member of a group and the next.</summary>
        public float Stagger;
        /// <summary>The member index past which the stagger stops growing (0 = no cap).</summary>
        public int StaggerCap;

        public UiRecipe(string name)
        {
            Name = name;
        }

        /// <summary>Take every value of another recipe; the name stays.</summary>
        public void CopyFrom(UiRecipe o)
        {
            if (o == null) return;
            Seconds = o.Seconds;
            Ease = o.Ease;
            BackS = o.BackS;
            Hold = o.Hold;
            MaxSeconds = o.MaxSeconds;
            OutSeconds = o.OutSeconds;
            Offset = o.Offset;
            ScaleFrom = o.ScaleFrom;
            ScaleTo = o.ScaleTo;
            DepthFrom = o.DepthFrom;
            DepthTo = o.DepthTo;
            Fades = o.Fades;
            Exit = o.Exit;
            Hz = o.Hz;
            Stagger = o.Stagger;
            StaggerCap = o.StaggerCap;
        }
    }
}
