/*
 * Packs one kill tag into a 9-byte record (three bytes plus three shorts) and rebuilds it on
 * receipt. Of and ToTag are the two directions, and Write and Read share one field order.
 */
using System.Numerics;

namespace Solrivio.Sim.Net;

/// <summary>
/// <see cref="TagBlock"/> — one kill tag, 9 bytes.
/// </summary>
public struct TagBlock
{
    public byte Id;
    public sbyte VictimTeam;
    public byte Killer;
    public short X, Y, Z;

    public const int Bytes = 9;

    public void Write(NetWriter w)
    {
        w.WriteByte(Id);
        w.WriteSByte(VictimTeam);
        w.WriteByte(Killer);
        w.WriteInt16(X); w.WriteInt16(Y); w.WriteInt16(Z);
    }

    public static TagBlock Read(NetReader r) => new()
    {
        Id = r.ReadByte(),
        VictimTeam = r.ReadSByte(),
        Killer = r.ReadByte(),
        X = r.ReadInt16(), Y = r.ReadInt16(), Z = r.ReadInt16(),
    };

    /// <summary>
    /// The killer maps a negative value to 0xFF and saturates above 254 at 254, which keeps 0xFF
    /// free to mean none; ToTag turns it back into -1.
    /// </summary>
    public static TagBlock Of(in KillTag t) => new()
    {
        Id = (byte)(t.Id & 0xFF),
        VictimTeam = t.VictimTeam,
        Killer = (byte)(t.Killer < 0 ? 0xFF : t.Killer > 254 ? 254 : t.Killer),
        X = Quantize.Position(t.Position.X), Y = Quantize.Position(t.Position.Y), Z = Quantize.Position(t.Position.Z),
    };

    /// <summary>
    /// DropTick comes from the caller's tick, because the block carries no time.
    /// </summary>
    public KillTag ToTag(int tick) => new()
    {
        Active = true,
        Id = Id,
        VictimTeam = VictimTeam,
        Killer = Killer == 0xFF ? -1 : Killer,
        Position = new Vector3(Quantize.Position(X), Quantize.Position(Y), Quantize.Position(Z)),
        DropTick = tick,
    };
}
