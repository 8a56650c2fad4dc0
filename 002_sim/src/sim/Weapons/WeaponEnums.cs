namespace Solrivio.Sim
{
    /// The built-in guns, in catalogue order (`WeaponDefs.Catalogue`): the
    /// value is the weapon's index in `GameConfig.Weapons`.
    public enum WeaponId
    {
        Ak47,
        Ar15,
        Glock,
        Usp,
        DesertEagle,
        Awp,
        Shotgun,
        Mp5,
        Mac10,
        Mp9,
        Knife,
    }

    /// A weapon's category: which slot it fits and which stock gun a class falls back to.
    public enum WeaponKind
    {
        Rifle,
        Smg,
        Sniper,
        Shotgun,
        Pistol,
        Knife,
    }

    /// How the trigger works.
    public enum FireMode
    {
        Semi,
        Auto,
        Melee,
    }

    /// The weapon state machine's phase. Carried in three bits on the wire.
    public enum WeaponPhase : byte
    {
        Ready,
        Reloading,
        SwappingOut,
        SwappingIn,
        MeleeSwing,
        MeleeRecover,
        Throwing,
    }

    /// The attachment mask bits (`AttachmentDefs`): 1 optic, 2 suppressor, 4 grip, 8 laser.
    [System.Flags]
    public enum AttachmentBits : byte
    {
        None = 0,
        Optic = 1,
        Suppressor = 2,
        Grip = 4,
        Laser = 8,
    }
}
