namespace Solrivio.Game
{
    /// <summary>A vertical span of the HUD, from its top to its bottom.</summary>
    public readonly struct HudBand
    {
        public readonly float Top;
        public readonly float Bottom;

        public HudBand(float top, float bottom)
        {
            Top = top;
            Bottom = bottom;
        }

        public float Height { get { return Bottom - Top; } }

        /// True when the two spans share any height.
        public bool Overlaps(HudBand other)
        {
            return Top < other.Bottom && other.Top < Bottom;
        }

        public override string ToString()
        {
            return Top.ToString("0.#") + "-" + Bottom.ToString("0.#");
        }
    }
}
