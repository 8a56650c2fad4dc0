namespace Solrivio.Game
{
    /// <summary>The palette slots the range's floor paint is drawn from.</summary>
    public static class Level1MapPaint
    {
        /// <summary>The white of the painted shooter boxes behind each lane's counter.</summary>
        public const int ShooterBox = 13;
    }
}
