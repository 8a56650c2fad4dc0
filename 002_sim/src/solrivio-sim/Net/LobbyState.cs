/*
 * Defines the lobby's wire messages: the host's rule set, the lobby roster it sends out, and a
 * client's ready toggle. Each message's Write emits a message-kind byte first, while its Read
 * starts after that byte, so a caller must consume the kind before calling Read. LobbyRules writes
 * no kind byte because it is only embedded inside LobbyState. Every Read mirrors its Write field
 * for field in the same order, so a field added to one must go in at the same position in the
 * other. LobbyRules.From turns a GameConfig into a new lobby's starting rules, clamping each value
 * into its byte or u16 range.
 */
using System;

namespace Solrivio.Sim.Net
{
    // The host-editable settings a lobby holds before kickoff.
    public struct LobbyRules
    {
        /// <summary>
        /// Matches Write: one difficulty byte, four u16 limits (8 bytes) and seven single-byte
        /// fields, so 1 + 8 + 7 = 16.
        /// </summary>
        public const int Bytes = 16;

        /// <summary>
        /// Bits of Flags, each read and set through its own bool property below; the values 64 and
        /// 128 are still unused.
        /// </summary>
        public const byte FlagFriendlyFire = 1;
        public const byte FlagRegenOff = 2;
        public const byte FlagHardcoreHud = 4;
        public const byte FlagBotGrenadesOff = 8;
        public const byte FlagAttachmentsLocked = 16;
        public const byte FlagStreaksOff = 32;

        /// <summary>
        /// Values for Difficulty; From copies its difficulty argument as given.
        /// </summary>
        public const byte DifficultyEasy = 0;
        public const byte DifficultyNormal = 1;
        public const byte DifficultyHard = 2;
        public const byte DifficultyVeteran = 3;
        public const byte DifficultyMixed = 4;

        public const byte AggressionStock = 0;
        /// <summary>
        /// 127 sets the low seven bits of BotClassMask.
        /// </summary>
        public const byte AllClasses = 127;
        public const byte PresetNone = 0;

        public byte Difficulty;
        /// <summary>
        /// Each is a u16 on the wire, and From clamps config values into 0..65535.
        /// </summary>
        public ushort TimeLimitSeconds, KillLimit, TeamKillLimit, ConfirmLimit;
        public byte Flags;
        // Deciseconds, clamped to 0..25.5 s.
        public byte RespawnDelayTenths;
        /// <summary>
        /// Whole health points, clamped to 0..255 by From.
        /// </summary>
        public byte MaxHealth;
        /// <summary>
        /// Deciseconds, like RespawnDelayTenths, so 1.5 s of protection is stored as 15.
        /// </summary>
        public byte SpawnProtectionTenths;
        public byte BotAggression;
        public byte BotClassMask;
        public byte Preset;

        public bool FriendlyFire
        {
            get => (Flags & FlagFriendlyFire) != 0;
            // Setting true ORs the bit in and false masks it out, leaving the other flags
            // untouched: Flags 0b101 with FriendlyFire set false becomes 0b100.
            set => Flags = (byte)(value ? Flags | FlagFriendlyFire : Flags & ~FlagFriendlyFire);
        }
        public bool RegenOff
        {
            get => (Flags & FlagRegenOff) != 0;
            set => Flags = (byte)(value ? Flags | FlagRegenOff : Flags & ~FlagRegenOff);
        }
        public bool HardcoreHud
        {
            get => (Flags & FlagHardcoreHud) != 0;
            set => Flags = (byte)(value ? Flags | FlagHardcoreHud : Flags & ~FlagHardcoreHud);
        }
        public bool BotGrenadesOff
        {
            get => (Flags & FlagBotGrenadesOff) != 0;
            set => Flags = (byte)(value ? Flags | FlagBotGrenadesOff : Flags & ~FlagBotGrenadesOff);
        }
        public bool AttachmentsLocked
        {
            get => (Flags & FlagAttachmentsLocked) != 0;
            set => Flags = (byte)(value ? Flags | FlagAttachmentsLocked : Flags & ~FlagAttachmentsLocked);
        }
        public bool StreaksOff
        {
            get => (Flags & FlagStreaksOff) != 0;
            set => Flags = (byte)(value ? Flags | FlagStreaksOff : Flags & ~FlagStreaksOff);
        }

        // Seeded from the running config, so its values are the defaults every fresh lobby offers.
        public static LobbyRules From(GameConfig cfg, byte difficulty)
        {
            var rules = new LobbyRules
            {
                Difficulty = difficulty, BotAggression = AggressionStock,
                BotClassMask = AllClasses, Preset = PresetNone,
            };
            // With no config, only the four fields set above carry values; limits, flags and
            // timings stay zero.
            if (cfg == null) return rules;
            // Rounded, then clamped: a 600.4 s limit becomes 600, and anything over 65535 s is
            // sent as 65535.
            rules.TimeLimitSeconds = UShort((int)Math.Round(cfg.TimeLimit));
            rules.KillLimit = UShort(cfg.KillLimit);
            rules.TeamKillLimit = UShort(cfg.TeamKillLimit);
            rules.ConfirmLimit = UShort(cfg.ConfirmLimit);
            rules.FriendlyFire = cfg.FriendlyFire;
            // The config stores regen and killstreaks as enabled, but the flags mean off, hence
            // the negations.
            rules.RegenOff = !cfg.RegenEnabled;
            rules.HardcoreHud = cfg.HardcoreHud;
            rules.AttachmentsLocked = cfg.AttachmentsLocked;
            rules.StreaksOff = !cfg.KillstreaksEnabled;
            // Seconds are scaled to tenths: 1.5 s gives 15, while 30 s gives 300 and is clamped to
            // 255.
            rules.RespawnDelayTenths = Clamp255((int)Math.Round(cfg.RespawnDelay * 10f));
            rules.MaxHealth = Clamp255((int)Math.Round(cfg.MaxHealth));
            rules.SpawnProtectionTenths = Clamp255((int)Math.Round(cfg.SpawnProtection * 10f));
            return rules;
        }

        public void Write(NetWriter w)
        {
            // This field order is the wire format, and Read consumes exactly the same sequence.
            w.WriteByte(Difficulty); w.WriteUInt16(TimeLimitSeconds); w.WriteUInt16(KillLimit);
            w.WriteUInt16(TeamKillLimit); w.WriteUInt16(ConfirmLimit); w.WriteByte(Flags);
            w.WriteByte(RespawnDelayTenths); w.WriteByte(MaxHealth); w.WriteByte(SpawnProtectionTenths);
            w.WriteByte(BotAggression); w.WriteByte(BotClassMask); w.WriteByte(Preset);
        }

        public static LobbyRules Read(NetReader r) => new LobbyRules
        {
            Difficulty = r.ReadByte(), TimeLimitSeconds = r.ReadUInt16(), KillLimit = r.ReadUInt16(),
            TeamKillLimit = r.ReadUInt16(), ConfirmLimit = r.ReadUInt16(), Flags = r.ReadByte(),
            RespawnDelayTenths = r.ReadByte(), MaxHealth = r.ReadByte(), SpawnProtectionTenths = r.ReadByte(),
            BotAggression = r.ReadByte(), BotClassMask = r.ReadByte(), Preset = r.ReadByte(),
        };

        /// <summary>
        /// Saturating conversions, so out-of-range config values pin to the nearest bound instead
        /// of wrapping: 70000 becomes 65535 and -3 becomes 0.
        /// </summary>
        private static ushort UShort(int v) => v < 0 ? (ushort)0 : v > 65535 ? (ushort)65535 : (ushort)v;
        private static byte Clamp255(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;
    }

    // The pre-game lobby's public face, sent by the host to every client.
    public struct LobbyState
    {
        public byte Epoch;
        public string Map;
        public byte Mode;
        public byte BotCount;
        public LobbyRules Rules;
        public bool Started;
        public LobbyEntry[] Entries;
        // Which entry is the reader's own, stored offset by one.
        byte _yourIdPlusOne;
        /// <summary>
        /// A default LobbyState holds 0 here, so YourId reads as 255, the UnknownSeat value,
        /// without any explicit setup; setting YourId to 255 stores 0 again.
        /// </summary>
        public byte YourId { get => (byte)(_yourIdPlusOne - 1); set => _yourIdPlusOne = (byte)(value + 1); }

        public const byte UnknownSeat = byte.MaxValue;
        /// <summary>
        /// Byte position of YourId in the written message: the kind byte is at 0, Epoch at 1 and
        /// YourId at 2.
        /// </summary>
        public const int YourIdOffset = 2;

        /// <summary>
        /// Per-entry bits that pack IsBot, Ready and IsHost into one byte.
        /// </summary>
        const byte FlagBot = 1 << 0, FlagReady = 1 << 1, FlagHost = 1 << 2;

        public void Write(NetWriter w)
        {
            w.WriteByte((byte)MessageKind.LobbyState);
            w.WriteByte(Epoch);
            w.WriteByte(YourId);
            // A null map or a null entry name is written as an empty string.
            w.WriteString(Map ?? "");
            w.WriteByte(Mode);
            w.WriteByte(BotCount);
            Rules.Write(w);
            w.WriteByte((byte)(Started ? 1 : 0));
            // The count must fit one byte: a null Entries sends zero entries, and entries past the
            // 255th are not written.
            int n = Entries == null ? 0 : Entries.Length;
            if (n > 255) n = 255;
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                LobbyEntry e = Entries[i];
                w.WriteByte(e.Id);
                w.WriteString(e.Name ?? "");
                w.WriteSByte(e.Team);
                w.WriteByte(e.ClassIndex);
                // Example: a bot that is ready packs as 1 | 2 = 3.
                w.WriteByte((byte)((e.IsBot ? FlagBot : 0) | (e.Ready ? FlagReady : 0) | (e.IsHost ? FlagHost : 0)));
                w.WriteByte(e.PingMs4);
            }
        }

        public static LobbyState Read(NetReader r)
        {
            LobbyState s = default;
            // YourId goes through its setter, so the received byte is stored offset by one, the
            // same as a locally set value.
            s.Epoch = r.ReadByte(); s.YourId = r.ReadByte(); s.Map = r.ReadString(); s.Mode = r.ReadByte();
            s.BotCount = r.ReadByte(); s.Rules = LobbyRules.Read(r); s.Started = r.ReadByte() != 0;
            int n = r.ReadByte();
            // A zero count shares Array.Empty rather than allocating a new array.
            s.Entries = n == 0 ? Array.Empty<LobbyEntry>() : new LobbyEntry[n];
            for (int i = 0; i < n; i++)
            {
                var e = default(LobbyEntry);
                e.Id = r.ReadByte(); e.Name = r.ReadString(); e.Team = r.ReadSByte();
                e.ClassIndex = r.ReadByte(); byte flags = r.ReadByte();
                e.IsBot = (flags & FlagBot) != 0; e.Ready = (flags & FlagReady) != 0; e.IsHost = (flags & FlagHost) != 0;
                e.PingMs4 = r.ReadByte();
                s.Entries[i] = e;
            }
            return s;
        }
    }

    // The client's ready message. A fixed 11 octets, kept tiny on purpose.
    public struct Ready
    {
        /// <summary>
        /// Kind byte, flag byte, class byte and a ulong-sized attachment table.
        /// </summary>
        public const int Bytes = 1 + 1 + 1 + sizeof(ulong);

        public const byte FlagReady = 1 << 0;
        public const byte FlagAttachTable = 1 << 1;

        public bool IsReady;
        public byte ClassIndex;
        public ulong AttachTable;
        public bool HasAttachTable;

        public void Write(NetWriter w)
        {
            w.WriteByte((byte)MessageKind.Ready);
            w.WriteByte((byte)((IsReady ? FlagReady : 0) | (HasAttachTable ? FlagAttachTable : 0)));
            w.WriteByte(ClassIndex);
            // Without an attachment table, a zero table is still written, so the message layout
            // does not depend on HasAttachTable.
            KitWire.WriteTable(w, HasAttachTable ? AttachTable : 0UL);
        }

        public static Ready Read(NetReader r)
        {
            byte flags = r.ReadByte();
            var v = new Ready { IsReady = (flags & FlagReady) != 0, ClassIndex = r.ReadByte() };
            // The table is read whatever the flag says, which keeps the reader aligned; it is
            // replaced with zero when FlagAttachTable is clear.
            ulong table = KitWire.ReadTable(r);
            v.HasAttachTable = (flags & FlagAttachTable) != 0;
            v.AttachTable = v.HasAttachTable ? table : 0UL;
            return v;
        }
    }
}
