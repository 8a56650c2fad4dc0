using System;
using System.Numerics;
using static Solrivio.Sim.Net.Quantize;

namespace Solrivio.Sim.Net;

/// <summary>
/// <see cref="EventBlock"/> — one discrete event, 26 bytes.
/// The tick goes on the wire as its age relative to the snapshot tick,
/// saturating at 255.
///
/// Origin/Point are the damage ray; the point is clipped with
/// `Quantize.ClipRay` before it is quantised.
/// </summary>
public struct EventBlock
{
    public int Tick;
    public byte Index;
    public byte Kind;
    public byte Actor, Target, Part;
    public byte Flags;
    public ushort Damage;

    // damage ray
    public short OX, OY, OZ, PX, PY, PZ;

    public sbyte Slot;
    public byte Pellets;
    public byte Strength;         // GrenadeBounced: speed × BounceSpeedScale; otherwise Quantize.Unit
    public byte Projectile;       // projectile id, low byte
    public byte Weapon;

    public const int Bytes = 26;

    /// <summary>Wire value of `Weapon` meaning no weapon.</summary>
    public const byte NoWeapon = 0xFF;

    /// <summary>`Strength` units per m/s for `GrenadeBounced`; higher speeds
    /// saturate at 255.</summary>
    public const float BounceSpeedScale = 4f;

    public const byte FlagKilled = 0x01;
    public const byte FlagHeadshot = 0x02;
    public const byte FlagHitWorld = 0x04;
    public const byte FlagProtected = 0x08;
    public const byte FlagSuppressed = 0x10;

    public void Write(NetWriter w, int snapshotTick)
    {
        int age = snapshotTick - Tick;
        if (age < 0) age = 0;
        if (age > 255) age = 255;
        w.WriteByte((byte)age);
        w.WriteByte(Index);
        w.WriteByte(Kind);
        w.WriteByte(Actor);
        w.WriteByte(Target);
        w.WriteByte(Part);
        w.WriteUInt16(Damage);
        w.WriteByte(Flags);
        w.WriteInt16(OX); w.WriteInt16(OY); w.WriteInt16(OZ);
        w.WriteInt16(PX); w.WriteInt16(PY); w.WriteInt16(PZ);
        w.WriteSByte(Slot);
        w.WriteByte(Pellets);
        w.WriteByte(Strength);
        w.WriteByte(Projectile);
        w.WriteByte(Weapon);
    }

    public static EventBlock Read(NetReader r, int snapshotTick) => new()
    {
        Tick = snapshotTick - r.ReadByte(),
        Index = r.ReadByte(),
        Kind = r.ReadByte(),
        Actor = r.ReadByte(),
        Target = r.ReadByte(),
        Part = r.ReadByte(),
        Damage = r.ReadUInt16(),
        Flags = r.ReadByte(),
        OX = r.ReadInt16(), OY = r.ReadInt16(), OZ = r.ReadInt16(),
        PX = r.ReadInt16(), PY = r.ReadInt16(), PZ = r.ReadInt16(),
        Slot = r.ReadSByte(),
        Pellets = r.ReadByte(),
        Strength = r.ReadByte(),
        Projectile = r.ReadByte(),
        Weapon = r.ReadByte(),
    };

    public static EventBlock Of(in SimEvent e, int tick, int index)
    {
        byte flags = 0;
        if (e.Killed) flags |= FlagKilled;
        if (e.Headshot) flags |= FlagHeadshot;
        if (e.HitWorld) flags |= FlagHitWorld;
        if (e.Protected) flags |= FlagProtected;
        if (e.Suppressed) flags |= FlagSuppressed;

        var point = Quantize.ClipRay(e.Origin, e.Point);
        var block = new EventBlock
        {
            Tick = tick, Index = (byte)(index & 0xFF),
            Kind = (byte)e.Kind,
            Actor = Id(e.Actor), Target = Id(e.Target), Part = (byte)e.Part,
            Damage = Damage65535(e.Damage),
            Flags = flags,
            OX = Quantize.Position(e.Origin.X), OY = Quantize.Position(e.Origin.Y), OZ = Quantize.Position(e.Origin.Z),
            PX = Quantize.Position(point.X),  PY = Quantize.Position(point.Y),  PZ = Quantize.Position(point.Z),
            Slot = (sbyte)Math.Clamp(e.Slot, -128, 127),
            Pellets = (byte)Math.Clamp(e.Pellets, 0, 255),
            // GrenadeBounced carries its speed in BounceSpeedScale units, saturating
            // rather than wrapping; every other kind goes through Quantize.Unit.
            Strength = e.Kind == SimEventKind.GrenadeBounced ? BounceSpeed(e.Strength) : Quantize.Unit(e.Strength),
            Projectile = (byte)(e.Projectile & 0xFF),
            Weapon = (byte)(e.Weapon is >= 0 and < NoWeapon ? e.Weapon : NoWeapon),
        };

        return block;
    }

    /// <summary>Unpack back to a `SimEvent`. A `Weapon` byte of
    /// <see cref="NoWeapon"/> unpacks as -1.</summary>
    public SimEvent ToEvent() => new()
    {
        Kind = (SimEventKind)Kind,
        Actor = Actor == 255 ? -1 : Actor, Target = Target == 255 ? -1 : Target,
        Part = (BodyPart)Part,
        // A WeaponPickedUp event uses Damage for the reserve count
        // (see PickedUpReserve), so it unpacks as no damage.
        Damage = Kind == (byte)SimEventKind.WeaponPickedUp ? 0f : Damage,
        Killed = (Flags & FlagKilled) != 0, Headshot = (Flags & FlagHeadshot) != 0,
        HitWorld = (Flags & FlagHitWorld) != 0, Protected = (Flags & FlagProtected) != 0,
        Suppressed = (Flags & FlagSuppressed) != 0,
        Origin = new Vector3(Quantize.Position(OX), Quantize.Position(OY), Quantize.Position(OZ)),
        Point = new Vector3(Quantize.Position(PX), Quantize.Position(PY), Quantize.Position(PZ)),
        Slot = Slot,
        Pellets = Pellets,
        Strength = Kind == (byte)SimEventKind.GrenadeBounced ? Strength / BounceSpeedScale : Quantize.Unit(Strength),
        Projectile = Projectile,
        Weapon = Weapon == NoWeapon ? -1 : Weapon,
    };

    /// <summary>For a `WeaponPickedUp` event with no `Strength`, the reserve
    /// rounds picked up (carried as count + 1 in `Damage`); -1 otherwise.</summary>
    public int PickedUpReserve =>
        Kind == (byte)SimEventKind.WeaponPickedUp && Strength == 0 && Damage != 0 ? Damage - 1 : -1;
    static byte BounceSpeed(float metresPerSecond)
    {
        int q = (int)Math.Round(metresPerSecond * BounceSpeedScale);
        return (byte)(q < 0 ? 0 : q > 255 ? 255 : q);
    }

    static byte Id(int id) => id < 0 ? (byte)255 : id > 254 ? (byte)254 : (byte)id;

    static ushort Damage65535(float d)
    {
        int x = (int)Math.Round(d);
        return (ushort)(x < 0 ? 0 : x > 65535 ? 65535 : x);
    }
}
