/*
 * Packs one projectile into a fixed 12-byte wire record and reads it back. Of turns sim state into
 * the record: the id keeps only its low byte, a negative owner becomes 0xFF, position goes through
 * Quantize.Position, the fuse is clamped into 0..65535, and the active and resting booleans fold
 * into Flags. Write and Read must keep the same field order.
 */
using System;
using System.Numerics;

namespace Solrivio.Sim.Net;

/// <summary>
/// <see cref="ProjectileBlock"/> — one projectile, 12 bytes.
/// </summary>
public struct ProjectileBlock
{
    public byte Id, Owner, Kind, Flags;
    public short X, Y, Z;
    public ushort FuseTicks;

    public const int Bytes = 12;
    public const byte FlagActive = 0x01;
    public const byte FlagResting = 0x02;

    public bool Active => (Flags & FlagActive) != 0;
    public bool Resting => (Flags & FlagResting) != 0;

    public void Write(NetWriter w)
    {
        w.WriteByte(Id); w.WriteByte(Owner); w.WriteByte(Kind);
        w.WriteInt16(X); w.WriteInt16(Y); w.WriteInt16(Z);
        w.WriteUInt16(FuseTicks);
        // Flags goes last on the wire even though it is declared first; Read mirrors this order.
        w.WriteByte(Flags);
    }

    public static ProjectileBlock Read(NetReader r) => new()
    {
        Id = r.ReadByte(), Owner = r.ReadByte(), Kind = r.ReadByte(),
        X = r.ReadInt16(), Y = r.ReadInt16(), Z = r.ReadInt16(),
        FuseTicks = r.ReadUInt16(),
        Flags = r.ReadByte(),
    };

    /// <summary>
    /// The fuse saturates rather than wraps: for example, -3 packs as 0 and 70000 as 65535.
    /// </summary>
    public static ProjectileBlock Of(in Projectile p) => new()
    {
        Id = (byte)(p.Id & 0xFF),
        Owner = (byte)(p.Owner < 0 ? 0xFF : p.Owner & 0xFF),
        Kind = (byte)p.Kind,
        X = Quantize.Position(p.Position.X), Y = Quantize.Position(p.Position.Y), Z = Quantize.Position(p.Position.Z),
        FuseTicks = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, p.FuseTicks)),
        Flags = (byte)((p.Active ? FlagActive : 0) | (p.Resting ? FlagResting : 0)),
    };
}
