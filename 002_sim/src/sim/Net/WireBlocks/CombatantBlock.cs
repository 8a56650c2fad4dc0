using System;
using System.Numerics;

namespace Solrivio.Sim.Net;

/// <summary>
/// <see cref="CombatantBlock"/> — one combatant, 36 bytes.
///
/// Position is packed with `Quantize.Position`, yaw with `Quantize.Yaw`
/// (unsigned) and pitch with `Quantize.Pitch` (signed). Health rounds up, so
/// only a dead player reads 0. Armor is rounded. Ammo and the per-player
/// counters saturate at the width of their field.
///
/// Loadout0..2 hold one owned-weapon slot each. The weapon's catalogue index
/// sits in the low nibble and its attachment kit (`AttachmentDefs.KitOf`) in
/// the high nibble; see <see cref="PackLoadout"/>.
///
/// `PhaseBits` and `PhaseTicks2` carry the current weapon phase and the time
/// left in it. `Equipment` carries the lethal and tactical counts.
/// </summary>
public struct CombatantBlock
{
    public byte Id;
    public byte Flags; // FlagAlive | FlagPresent | ...

    public short X, Y, Z;              // position, Quantize.Position
    public ushort Yaw;                 // Quantize.Yaw
    public short Pitch;                // Quantize.Pitch

    public byte Health;                // rounded up: only the dead read 0
    public byte Armor;
    public byte Slot;                  // currentSlot
    public byte Rounds;                // current weapon's rounds, saturating
    public byte Reserve;               // current weapon's reserve, saturating

    public ushort Kills;               // killCount
    public ushort Deaths;              // deathCount
    public ushort Score;               // score
    public byte Assists;               // assistCount
    public byte PingMs4;               // ms/4

    // loadout — three u8; see nibble packing below.
    public byte Loadout0;
    public byte Loadout1;
    public byte Loadout2;
    public byte ClassIndex;            // class catalogue index, saturating
    public byte HeadshotKills;         // saturating
    public byte GrenadeKills;          // saturating
    public byte PhaseBits;             // WeaponPhase | reloadWasEmpty | stage<<4 | stopRequested<<7
    public byte PhaseTicks2;           // remaining phase time in ticks of two, saturating
    public byte Equipment;             // lethals | tacticals << 4
    public byte Confirms;              // saturating
    public byte Denies;                // saturating

    public const byte PhaseMask = 0x07;
    public const byte PhaseReloadWasEmpty = 0x08;
    public const int PhaseStageShift = 4;
    public const byte PhaseStageMask = 0x07;
    public const byte PhaseStopRequested = 0x80;

    public static byte PhaseBitsOf(CombatantState s)
    {
        int v = (int)s.Phase & PhaseMask;
        if (s.ReloadWasEmpty) v |= PhaseReloadWasEmpty;
        v |= ((int)s.ReloadStage & PhaseStageMask) << PhaseStageShift;
        if (s.ReloadStopRequested) v |= PhaseStopRequested;
        return (byte)v;
    }
    public static byte PhaseTicks2Of(CombatantState s, float now, float tickDt)
    {
        if (s.Phase == WeaponPhase.Ready || tickDt <= 0f) return 0;
        float remaining = s.PhaseEndTime - now;
        if (remaining <= 0f) return 0;
        // Ceiling with a small dead band, so float noise just above a whole tick
        // doesn't round up; then halved into ticks of two.
        int q = (int)System.Math.Ceiling(remaining / tickDt - 0.01f) + 1;
        q /= 2;
        return (byte)(q < 0 ? 0 : q > 255 ? 255 : q);
    }
    public static byte EquipmentOf(CombatantState s)
    {
        int l = s.Lethals < 0 ? 0 : s.Lethals > 15 ? 15 : s.Lethals;
        int t = s.Tacticals < 0 ? 0 : s.Tacticals > 15 ? 15 : s.Tacticals;
        return (byte)(l | (t << 4));
    }
    public WeaponPhase Phase => (WeaponPhase)(PhaseBits & PhaseMask);
    public bool ReloadWasEmpty => (PhaseBits & PhaseReloadWasEmpty) != 0;
    public ReloadStage ReloadStage => (ReloadStage)((PhaseBits >> PhaseStageShift) & PhaseStageMask);
    public bool ReloadStopRequested => (PhaseBits & PhaseStopRequested) != 0;
    public int Lethals => Equipment & 0x0F;
    public int Tacticals => Equipment >> 4;

    public static ushort Clamp65535(int v) => v < 0 ? (ushort)0 : v > 65535 ? (ushort)65535 : (ushort)v;

    public const int Bytes = 36;

    // Nibble packing for Loadout0/1/2. The weapon index occupies the LOW nibble
    // (bits 0..3) and the attachment kit the HIGH nibble (bits 4..7). A negative
    // index packs as 0; an index at or past MaxCatalogue packs as WeaponNibble.
    public const byte WeaponNibble = 0x0F;
    public const int KitShift = 4;
    public const int MaxCatalogue = 16;

    public static byte PackLoadout(int weaponIndex, int kitMask) =>
        (byte)((weaponIndex < 0 ? 0 : weaponIndex >= MaxCatalogue ? WeaponNibble : weaponIndex)
             | ((kitMask & 0x0F) << KitShift));

    /// <summary>Weapon index for slot 0..2, or -1 for any other slot.</summary>
    public int WeaponOf(int slot) => slot switch
    {
        0 => Loadout0 & WeaponNibble,
        1 => Loadout1 & WeaponNibble,
        2 => Loadout2 & WeaponNibble,
        _ => -1,
    };

    /// <summary>The slot's attachment kit bits.</summary>
    public int AttachOf(int slot) => slot switch
    {
        0 => Loadout0 >> KitShift,
        1 => Loadout1 >> KitShift,
        2 => Loadout2 >> KitShift,
        _ => 0,
    };

    // Nibble packing for Equipment: lethals is the LOW nibble, tacticals the HIGH,
    // each saturating at 15 on pack.

    public bool Alive => (Flags & FlagAlive) != 0;
    public bool Present => (Flags & FlagPresent) != 0;
    public bool Grounded => (Flags & FlagGrounded) != 0;
    public bool Sprinting => (Flags & FlagSprinting) != 0;
    public bool OnLadder => (Flags & FlagOnLadder) != 0;
    public bool Crouched => (Flags & FlagCrouched) != 0;
    public bool Protected => (Flags & FlagProtected) != 0;
    public bool Laser => (Flags & FlagLaser) != 0;

    public const byte FlagAlive = 0x01;
    public const byte FlagPresent = 0x02;
    public const byte FlagGrounded = 0x04;
    public const byte FlagSprinting = 0x08;
    public const byte FlagOnLadder = 0x10;
    public const byte FlagCrouched = 0x20;
    /// <summary>Bit 6.</summary>
    public const byte FlagProtected = 0x40;
    /// <summary>Bit 7.</summary>
    public const byte FlagLaser = 0x80;

    public void Write(NetWriter w)
    {
        w.WriteByte(Id);
        w.WriteByte(Flags);
        w.WriteInt16(X); w.WriteInt16(Y); w.WriteInt16(Z);
        w.WriteUInt16(Yaw);
        w.WriteInt16(Pitch);
        w.WriteByte(Health);
        w.WriteByte(Armor);
        w.WriteByte(Slot);
        w.WriteByte(Rounds);
        w.WriteByte(Reserve);
        w.WriteUInt16(Kills);
        w.WriteUInt16(Deaths);
        w.WriteUInt16(Score);
        w.WriteByte(Assists);
        w.WriteByte(PingMs4);
        // loadout
        w.WriteByte(Loadout0);
        w.WriteByte(Loadout1);
        w.WriteByte(Loadout2);
        // class: ClassIndex, HeadshotKills, GrenadeKills — three u8.
        w.WriteByte(ClassIndex);
        w.WriteByte(HeadshotKills);
        w.WriteByte(GrenadeKills);
        // phase + equipment + counters
        w.WriteByte(PhaseBits);
        w.WriteByte(PhaseTicks2);
        w.WriteByte(Equipment);
        w.WriteByte(Confirms);
        w.WriteByte(Denies);
    }

    public static CombatantBlock Read(NetReader r) => new()
    {
        Id = r.ReadByte(),
        Flags = r.ReadByte(),
        X = r.ReadInt16(), Y = r.ReadInt16(), Z = r.ReadInt16(),
        Yaw = r.ReadUInt16(),
        Pitch = r.ReadInt16(),
        Health = r.ReadByte(),
        Armor = r.ReadByte(),
        Slot = r.ReadByte(),
        Rounds = r.ReadByte(),
        Reserve = r.ReadByte(),
        Kills = r.ReadUInt16(),
        Deaths = r.ReadUInt16(),
        Score = r.ReadUInt16(),
        Assists = r.ReadByte(),
        PingMs4 = r.ReadByte(),
        // loadout
        Loadout0 = r.ReadByte(),
        Loadout1 = r.ReadByte(),
        Loadout2 = r.ReadByte(),
        // class: ClassIndex, HeadshotKills, GrenadeKills.
        ClassIndex = r.ReadByte(),
        HeadshotKills = r.ReadByte(),
        GrenadeKills = r.ReadByte(),
        // phase + equipment + counters
        PhaseBits = r.ReadByte(),
        PhaseTicks2 = r.ReadByte(),
        Equipment = r.ReadByte(),
        Confirms = r.ReadByte(),
        Denies = r.ReadByte(),
    };

    /// <summary>
    /// Packs one combatant. <paramref name="now"/> and <paramref name="tickDt"/>
    /// are the sim clock and tick length, spent on `PhaseTicks2` — nothing
    /// else reads them.
    /// </summary>
    public static CombatantBlock Of(CombatantState s, float now, float tickDt)
        => Of(s, now, tickDt, null);

    /// <summary>As above, plus the loadout's attachment kit —
    /// `AttachmentDefs.KitOf(cfg, weaponIndex, s.Attach[slot])`.</summary>
    public static CombatantBlock Of(CombatantState s, float now, float tickDt, GameConfig cfg)
    {
        byte flags = 0;
        if (s.Alive) flags |= FlagAlive;
        if (s.Present) flags |= FlagPresent;
        if (s.Grounded) flags |= FlagGrounded;
        if (s.Sprinting) flags |= FlagSprinting;
        if (s.OnLadder) flags |= FlagOnLadder;
        if (s.IsCrouched) flags |= FlagCrouched;

        int slot = s.CurrentSlot;
        if ((uint)slot >= s.Weapons.Length) slot = 0;
        var w = s.Weapons[slot];
        return new CombatantBlock
        {
            Id = (byte)(s.Id & 0xFF),
            Flags = flags,
            X = Quantize.Position(s.Position.X),
            Y = Quantize.Position(s.Position.Y),
            Z = Quantize.Position(s.Position.Z),
            Yaw = Quantize.Yaw(s.Yaw),
            Pitch = Quantize.Pitch(s.Pitch),
            Health = HealthByte(s.Health),
            Armor = Bytes255(s.Armor),
            Slot = (byte)slot,
            Rounds = Clamp255(w.Rounds),
            Reserve = Clamp255(w.Reserve),
            Kills = Clamp65535(s.Kills),
            Deaths = Clamp65535(s.Deaths),
            Score = Clamp65535(s.Score),
            Assists = Clamp255(s.Assists),
            PingMs4 = s.PingMs4,
            Loadout0 = LoadoutByte(s, 0, cfg),
            Loadout1 = LoadoutByte(s, 1, cfg),
            Loadout2 = LoadoutByte(s, 2, cfg),
            ClassIndex = Clamp255(s.ClassIndex),
            // Clamped like Confirms/Denies.
            HeadshotKills = Clamp255(s.HeadshotKills),
            GrenadeKills = Clamp255(s.GrenadeKills),
            PhaseBits = PhaseBitsOf(s),
            PhaseTicks2 = PhaseTicks2Of(s, now, tickDt),
            Equipment = EquipmentOf(s),
            Confirms = Clamp255(s.Confirms),
            Denies = Clamp255(s.Denies),
        };
    }

    static byte LoadoutByte(CombatantState s, int slot, GameConfig cfg)
    {
        if (s.Loadout == null || (uint)slot >= s.Loadout.Length) return 0;
        int w = s.Loadout[slot];
        int a = s.Attach != null && (uint)slot < s.Attach.Length ? s.Attach[slot] : -1;
        return PackLoadout(w, AttachmentDefs.KitOf(cfg, w, a));
    }

    static byte HealthByte(float v)
    {
        // Round UP so a survivor with a sliver of health never reads as 0:
        // only an actually-dead player is ever 0.
        if (!(v > 0f)) return 0;
        return v >= 255f ? (byte)255 : (byte)System.Math.Ceiling(v);
    }

    static byte Bytes255(float v)
    {
        int x = (int)Math.Round(v);
        return (byte)(x < 0 ? 0 : x > 255 ? 255 : x);
    }

    static byte Clamp255(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;
}
