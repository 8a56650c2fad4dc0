namespace Solrivio.Sim
{
    /// Buttons of one input command (held or pressed this tick); 16 bits on the wire.
    [System.Flags]
    public enum Buttons : ushort
    {
        None = 0,
        Fire = 1 << 0,
        Ads = 1 << 1,
        Jump = 1 << 2,
        Crouch = 1 << 3,
        Sprint = 1 << 4,
        Reload = 1 << 5,
        Interact = 1 << 6,
        Lethal = 1 << 7,
        Tactical = 1 << 8,
        Melee = 1 << 9,
        Laser = 1 << 10,
    }
}
