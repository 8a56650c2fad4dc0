using System;
using System.Numerics;

namespace Solrivio.Sim.Net;

/// <summary>
/// <see cref="StrikeBlock"/> — one call, 9 bytes.
///
/// KindYawAge (u16): bit 15 = kind (0 = Mortar, 1 = Airstrike), bits 11..14 =
/// the yaw code's low nibble, bits 0..10 = age in sim ticks (0..2047,
/// saturating).
///
/// YawHigh: the yaw code's top byte — the call's heading quantised to 4096
/// steps (~0.0879°).
///
/// Target.Y is NOT on the wire: the receiver supplies it when rebuilding the
/// call (<see cref="ToStrike"/>).
/// </summary>
public struct StrikeBlock
{
    public byte Id;
    public byte Owner;           // 255 = none
    public byte YawHigh;         // YawCode >> 4
    public short X, Z;           // call point, Quantize.Position
    public ushort KindYawAge;    // bit15 kind | bits11..14 yaw code low nibble | bits0..10 age ticks

    public const int Bytes = 9;

    /// <summary>4096 quantisation steps, 360/4096 ≈ 0.08789°/step.
    /// `YawHigh` carries the top byte, `KindYawAge` the four bits below it.</summary>
    public const int YawSteps = 4096;

    /// <summary>11 bits of age. Saturated, not wrapped.</summary>
    public const int MaxAgeTicks = (1 << 11) - 1;

    const int KindBit = 1 << 15;
    const int YawLowShift = 11;
    const int AgeMask = MaxAgeTicks;

    public StrikeKind Kind => (KindYawAge & KindBit) != 0 ? StrikeKind.Airstrike : StrikeKind.Mortar;

    public int AgeTicks => KindYawAge & AgeMask;

    /// <summary>Recombined from `YawHigh` and bits 11..14 of `KindYawAge`.</summary>
    public int YawCode => (YawHigh << 4) | ((KindYawAge >> YawLowShift) & 0xF);

    public float Yaw => YawCode * (360f / YawSteps);

    /// <summary>Normalises into [0, 360) first, then rounds to the nearest
    /// step; a value that rounds up to a full turn wraps to 0.</summary>
    public static int YawCodeOf(float yawDeg)
    {
        float n = yawDeg % 360f; if (n < 0f) n += 360f;
        int code = (int)MathF.Round(n * (YawSteps / 360f));
        return code >= YawSteps ? 0 : code < 0 ? 0 : code;
    }

    /// <summary>The yaw a receiver decodes — what `YawCode` yields for this
    /// input, not the original float.</summary>
    public static float QuantiseYaw(float yawDeg) => YawCodeOf(yawDeg) * (360f / YawSteps);

    public void Write(NetWriter w)
    {
        w.WriteByte(Id);
        w.WriteByte(Owner);
        w.WriteByte(YawHigh);
        w.WriteInt16(X); w.WriteInt16(Z);
        w.WriteUInt16(KindYawAge);
    }

    public static StrikeBlock Read(NetReader r) => new()
    {
        Id = r.ReadByte(),
        Owner = r.ReadByte(),
        YawHigh = r.ReadByte(),
        X = r.ReadInt16(), Z = r.ReadInt16(),
        KindYawAge = r.ReadUInt16(),
    };

    /// <summary>Packs one call; its age at <paramref name="tick"/> saturates at
    /// <see cref="MaxAgeTicks"/>.</summary>
    public static StrikeBlock Of(in Strike s, int tick)
    {
        int yawCode = YawCodeOf(s.Yaw);
        int age = tick - s.CallTick;
        if (age < 0) age = 0;
        if (age > MaxAgeTicks) age = MaxAgeTicks;
        return new StrikeBlock
        {
            Id = (byte)(s.Id & 0xFF),
            Owner = (byte)(s.Owner < 0 ? 255 : s.Owner > 254 ? 254 : s.Owner),
            YawHigh = (byte)(yawCode >> 4),
            X = Quantize.Position(s.Target.X), Z = Quantize.Position(s.Target.Z),
            KindYawAge = (ushort)(((s.Kind == StrikeKind.Airstrike ? KindBit : 0)) | ((yawCode & 0xF) << YawLowShift) | age),
        };
    }

    /// <summary>Rebuilds a `Strike` from a snapshot. `Target.Y` is supplied by
    /// the caller. `CallTick` is back-computed from `AgeTicks`, and `Impacts`
    /// counts every impact whose tick the age has already reached
    /// (`StrikeSim.ImpactTick(cfg, kind, i) <= AgeTicks`); without a config it
    /// is zero.</summary>
    public Strike ToStrike(int tick, GameConfig? cfg, float targetY)
    {
        var k = Kind;
        var s = new Strike
        {
            Active = true,
            Id = Id,
            Owner = Owner == 255 ? -1 : Owner,
            Kind = k,
            Yaw = Yaw,
            Target = new Vector3(Quantize.Position(X), targetY, Quantize.Position(Z)),
            CallTick = tick - AgeTicks,
        };
        int impacts = 0;
        if (cfg != null)
            while (impacts < StrikeSim.ImpactCount(cfg, k) && (AgeTicks) >= StrikeSim.ImpactTick(cfg, k, impacts))
                impacts++;
        s.Impacts = impacts;
        return s;
    }
}
