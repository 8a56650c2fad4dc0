using System.Numerics;

namespace Solrivio.Sim.Net;

/// <summary>
/// <see cref="DroppedWeaponBlock"/> — one dropped weapon, 11 bytes.
/// Rounds and reserve saturate at 255.
/// </summary>
public struct DroppedWeaponBlock
{
    public byte Id;
    public byte WeaponIndex;
    public short X, Y, Z;
    public byte Rounds;
    public byte Reserve;
    public byte Owner;

    /// <summary>Low nibble: weapon index; high nibble: attachment kit bits
    /// (`AttachmentDefs.cs`) — same codes as the loadout bytes.</summary>
    public int WeaponOf() => WeaponIndex & CombatantBlock.WeaponNibble;
    public int AttachOf() => WeaponIndex >> CombatantBlock.KitShift;

    public const int Bytes = 11;

    public void Write(NetWriter w)
    {
        w.WriteByte(Id);
        w.WriteByte(WeaponIndex);
        w.WriteInt16(X); w.WriteInt16(Y); w.WriteInt16(Z);
        w.WriteByte(Rounds);
        w.WriteByte(Reserve);
        w.WriteByte(Owner);
    }

    public static DroppedWeaponBlock Read(NetReader r) => new()
    {
        Id = r.ReadByte(),
        WeaponIndex = r.ReadByte(),
        X = r.ReadInt16(), Y = r.ReadInt16(), Z = r.ReadInt16(),
        Rounds = r.ReadByte(),
        Reserve = r.ReadByte(),
        Owner = r.ReadByte(),
    };

    public static DroppedWeaponBlock Of(in DroppedWeapon d) => Of(in d, null);

    /// <summary>The weapon's attachment kit rides the weapon index's high nibble
    /// — same codes as the loadout bytes (`AttachmentDefs.cs`).</summary>
    public static DroppedWeaponBlock Of(in DroppedWeapon d, GameConfig cfg) => new()
    {
        Id = (byte)(d.Id & 0xFF),
        WeaponIndex = CombatantBlock.PackLoadout(d.WeaponIndex, AttachmentDefs.KitOf(cfg, d.WeaponIndex, d.Attach)),
        X = Quantize.Position(d.Position.X),
        Y = Quantize.Position(d.Position.Y),
        Z = Quantize.Position(d.Position.Z),
        Rounds = (byte)(d.Rounds < 0 ? 0 : d.Rounds > 255 ? 255 : d.Rounds),
        Reserve = (byte)(d.Reserve < 0 ? 0 : d.Reserve > 255 ? 255 : d.Reserve),
        Owner = (byte)(d.OwnerId < 0 ? 0xFF : d.OwnerId & 0xFF),
    };

    public DroppedWeapon ToDrop(int tick) => ToDrop(tick, null);

    /// <summary>The kit the block carried rides the dropped weapon home
    /// (`KitWire.StoredKit`).</summary>
    public DroppedWeapon ToDrop(int tick, GameConfig cfg) => new()
    {
        Active = true,
        Id = Id,
        WeaponIndex = WeaponOf(),
        Position = new Vector3(Quantize.Position(X), Quantize.Position(Y), Quantize.Position(Z)),
        Rounds = Rounds,
        Reserve = Reserve,
        OwnerId = Owner == 0xFF ? -1 : Owner,
        DropTick = tick,
        Attach = KitWire.StoredKit(cfg, WeaponOf(), AttachOf()),
    };
}
