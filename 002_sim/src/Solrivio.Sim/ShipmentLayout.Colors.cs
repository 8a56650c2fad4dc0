/*
 * Defines shared constants for the shipment layout: a navigation agent radius and integer color
 * indices.
 */
namespace Solrivio.Sim;

public static partial class ShipmentLayout
{
    public const float NavAgentRadius = 0.4f;

    /// <summary>
    /// Color indices are plain ints with no enum to enforce uniqueness, so each name needs its own
    /// value; values 11 to 13 and 15 are unassigned here.
    /// </summary>
    public const int ColorGround = 0;
    public const int ColorWall = 1;
    public const int ColorRed = 2;
    public const int ColorBlue = 3;
    public const int ColorGreen = 4;
    public const int ColorOrange = 5;
    public const int ColorCrate = 6;
    public const int ColorRust = 7;
    public const int ColorBone = 8;
    public const int ColorNearBlack = 9;
    public const int ColorYellow = 10;
    public const int ColorGunmetal = 14;
    public const int ColorContainerSlate = 16;
}
