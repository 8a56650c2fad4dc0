using System.Numerics;

namespace Solrivio.Sim
{
    /// What a map box is to the sim: Solid collides, Ladder is climbable, Decor is only drawn.
    public enum BoxKind : byte
    {
        Solid,
        Ladder,
        Decor,
    }

    /// How a bot crosses a navigation link.
    public enum NavLinkKind : byte
    {
        Jump,
        Drop,
    }

    /// What a point of interest marks for a roaming bot.
    public enum PoiKind : byte
    {
        Cover,
        Lane,
        Room,
    }

    /// A named point of a map (a sign, a firing position, a stand).
    public struct Marker
    {
        public string Name;
        public Vector3 Position;
        public float YawDeg;
        public string Text;
    }

    /// A place worth visiting.
    public struct PointOfInterest
    {
        public PoiKind Kind;
        public Vector3 Position;
    }
}
