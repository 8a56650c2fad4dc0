/*
 * serializes the join, welcome and client input messages, with helpers for an attachment table and
 * for stored weapon kits. The three message Write methods emit a MessageKind byte and then the
 * fields, while each Read starts after that byte, so the kind must already be consumed before Read
 * is called. Write and Read must keep the same field order. Strings are cut to fixed lengths
 * before writing, and the attach table always takes eight bytes so the layout does not depend on
 * flags. ClientInput sends up to three commands, the first tick in full and later ticks as byte
 * gaps.
 */
using System;

namespace Solrivio.Sim.Net
{
    public struct JoinRequest
    {
        public byte ProtocolVersion;
        public byte ClassIndex;
        public sbyte Team;
        public string Name;
        public byte Flags;
        public const byte FlagWeb = 1;
        public const byte FlagMobile = 2;
        public const byte FlagAttachTable = 4;
        public bool IsWeb { get { return (Flags & FlagWeb) != 0; } }
        public bool IsMobile { get { return (Flags & FlagMobile) != 0; } }
        public string JoinKey;
        public const string WrongKeyReason = "wrong key: this server needs the right join key";
        /// <summary>
        /// an empty or null host key accepts any join. Otherwise both keys are cut to 32 characters
        /// and compared ordinally, so a 40-character host key matches any join key that shares its
        /// first 32 characters.
        /// </summary>
        public static bool KeyAccepted(string hostKey, string joinKey)
        {
            if (string.IsNullOrEmpty(hostKey)) return true;
            return string.Equals(ClampKey(hostKey), ClampKey(joinKey), StringComparison.Ordinal);
        }
        public static string ClampKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            return key.Length <= MaxKeyLength ? key : key.Substring(0, MaxKeyLength);
        }
        public const int MaxKeyLength = 32;
        public ulong AttachTable;
        public bool HasAttachTable;
        public const int FixedBytes = 15;
        /// <summary>
        /// counts the kind, version, class, team and flags bytes that Write puts before the name.
        /// </summary>
        public const int NameOffset = 5;
        public void Write(NetWriter w)
        {
            w.WriteByte((byte)MessageKind.Join);
            w.WriteByte(ProtocolVersion);
            w.WriteByte(ClassIndex);
            w.WriteSByte(Team);
            // the attach-table bit in the sent flags always follows HasAttachTable, whatever Flags
            // holds.
            w.WriteByte(HasAttachTable ? (byte)(Flags | FlagAttachTable) : (byte)(Flags & ~FlagAttachTable));
            w.WriteString(Name);
            w.WriteString(ClampKey(JoinKey));
            // the table is written as zero even when absent, so the bytes after the key keep a
            // fixed size.
            KitWire.WriteTable(w, HasAttachTable ? AttachTable : 0);
        }
        public static JoinRequest Read(NetReader r)
        {
            JoinRequest request = new JoinRequest();
            request.ProtocolVersion = r.ReadByte();
            // on a version mismatch only ProtocolVersion is filled and the rest is left unread, so
            // Name and JoinKey stay null.
            if (request.ProtocolVersion != NetHostCore.ProtocolVersion) return request;
            request.ClassIndex = r.ReadByte();
            request.Team = r.ReadSByte();
            request.Flags = r.ReadByte();
            request.Name = r.ReadString();
            request.JoinKey = r.ReadString();
            ulong table = KitWire.ReadTable(r);
            // a table sent without the flag is read and discarded, so AttachTable is zero unless
            // the flag is set.
            request.HasAttachTable = (request.Flags & FlagAttachTable) != 0;
            request.AttachTable = request.HasAttachTable ? table : 0UL;
            return request;
        }
    }

    public static class KitWire
    {
        public const int TableBytes = 8;
        /// <summary>
        /// the table goes out as two 32-bit halves, low half first, and ReadTable rebuilds it in
        /// the same order.
        /// </summary>
        public static void WriteTable(NetWriter w, ulong table)
        {
            w.WriteUInt32((uint)(table & 0xFFFFFFFFUL));
            w.WriteUInt32((uint)(table >> 32));
        }
        public static ulong ReadTable(NetReader r)
        {
            ulong low = r.ReadUInt32();
            ulong high = r.ReadUInt32();
            return low | (high << 32);
        }
        /// <summary>
        /// returns the mask limited to AllBits, or -1 when that equals the weapon's default mask,
        /// so a default kit is stored as -1 rather than as its bits.
        /// </summary>
        public static int StoredKit(GameConfig cfg, int weaponIndex, int mask)
        {
            WeaponId kind = AttachmentDefs.IdAt(cfg, weaponIndex);
            int clamped = mask & AttachmentDefs.AllBits;
            return clamped == AttachmentDefs.DefaultMask(kind) ? -1 : clamped;
        }
    }

    public struct Welcome
    {
        public byte AssignedId;
        public byte Epoch;
        public string Map;
        public uint Seed;
        public byte Mode;
        public int ServerTick;
        public float ServerTime;
        public byte BotCount;
        public RosterEntry[] Roster;
        public byte ServerFlags;
        public string ConfigJson;
        public const byte ServerDedicated = 1;
        public string ServerName;
        public const int MaxServerNameLength = 32;
        public string NextMap;
        public byte NextMode;
        public ushort IntermissionSeconds;
        public byte HumanCap;
        private const byte FlagBot = 1;
        private const byte FlagPresent = 2;
        public static string ClampServerName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Length <= MaxServerNameLength ? name : name.Substring(0, MaxServerNameLength);
        }
        /// <summary>
        /// the roster count is one byte, so entries past 255 are not sent. Read mirrors this field
        /// order exactly.
        /// </summary>
        public void Write(NetWriter w)
        {
            w.WriteByte((byte)MessageKind.Welcome);
            w.WriteByte(AssignedId);
            w.WriteByte(Epoch);
            w.WriteString(Map);
            w.WriteUInt32(Seed);
            w.WriteByte(Mode);
            w.WriteInt32(ServerTick);
            w.WriteFloat(ServerTime);
            w.WriteByte(BotCount);
            w.WriteByte(ServerFlags);
            // the server name goes out cut to 32 characters, and a null next map is sent as empty.
            w.WriteString(ClampServerName(ServerName));
            w.WriteString(NextMap ?? "");
            w.WriteByte(NextMode);
            w.WriteUInt16(IntermissionSeconds);
            w.WriteByte(HumanCap);
            int count = Roster == null ? 0 : Roster.Length;
            if (count > 255) count = 255;
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                RosterEntry entry = Roster[i];
                w.WriteByte(entry.Id);
                w.WriteString(entry.Name);
                w.WriteSByte(entry.Team);
                w.WriteByte(entry.ClassIndex);
                // IsBot and Present pack into bits 1 and 2 of one flag byte per entry.
                byte rosterFlags = 0;
                if (entry.IsBot) rosterFlags |= FlagBot;
                if (entry.Present) rosterFlags |= FlagPresent;
                w.WriteByte(rosterFlags);
            }
            w.WriteText(ConfigJson);
        }
        public bool IsDedicated { get { return (ServerFlags & ServerDedicated) != 0; } }
        public static Welcome Read(NetReader r)
        {
            Welcome welcome = new Welcome();
            welcome.AssignedId = r.ReadByte();
            welcome.Epoch = r.ReadByte();
            welcome.Map = r.ReadString();
            welcome.Seed = r.ReadUInt32();
            welcome.Mode = r.ReadByte();
            welcome.ServerTick = r.ReadInt32();
            welcome.ServerTime = r.ReadFloat();
            welcome.BotCount = r.ReadByte();
            welcome.ServerFlags = r.ReadByte();
            welcome.ServerName = r.ReadString();
            welcome.NextMap = r.ReadString();
            welcome.NextMode = r.ReadByte();
            welcome.IntermissionSeconds = r.ReadUInt16();
            welcome.HumanCap = r.ReadByte();
            int count = r.ReadByte();
            // a zero count yields an empty array, so Roster is never null after Read.
            welcome.Roster = count == 0 ? System.Array.Empty<RosterEntry>() : new RosterEntry[count];
            for (int i = 0; i < count; i++)
            {
                RosterEntry entry = new RosterEntry();
                entry.Id = r.ReadByte();
                entry.Name = r.ReadString();
                entry.Team = r.ReadSByte();
                entry.ClassIndex = r.ReadByte();
                byte rosterFlags = r.ReadByte();
                entry.IsBot = (rosterFlags & FlagBot) != 0;
                entry.Present = (rosterFlags & FlagPresent) != 0;
                welcome.Roster[i] = entry;
            }
            welcome.ConfigJson = r.ReadText();
            return welcome;
        }
    }

    public struct WireCommand
    {
        public int Tick;
        public sbyte MoveX;
        public sbyte MoveZ;
        public ushort Yaw;
        public short Pitch;
        public ushort Held;
        public ushort Pressed;
        public byte FireSubTick;
        public byte SlotAndScroll;
        public byte ViewLag;
        public static WireCommand From(in InputCommand c)
        {
            // scroll is reduced to its sign, 1 for positive and 2 for negative, and stored in the
            // top two bits with the weapon slot in the low four: slot 3 with negative scroll gives
            // 3 | 2 << 6 = 131. Held and Pressed keep only the low 16 bits of Buttons.
            byte scroll = c.Scroll > 0 ? (byte)1 : c.Scroll < 0 ? (byte)2 : (byte)0;
            return new WireCommand
            {
                Tick = c.Tick,
                MoveX = Quantize.Axis(c.MoveX),
                MoveZ = Quantize.Axis(c.MoveZ),
                Yaw = Quantize.Yaw(c.Yaw),
                Pitch = Quantize.Pitch(c.Pitch),
                Held = (ushort)c.Held,
                Pressed = (ushort)c.Pressed,
                FireSubTick = c.FireSubTick,
                SlotAndScroll = (byte)((c.WeaponSlot & 0x0F) | (scroll << 6)),
                ViewLag = c.ViewLag
            };
        }
        /// <summary>
        /// reverses From: for 131, the shift 131 &gt;&gt; 6 = 2 gives scroll -1 and 131 &amp; 0x0F
        /// gives slot 3. Axes, yaw and pitch come back only at their quantized precision.
        /// </summary>
        public InputCommand ToCommand()
        {
            int scroll = SlotAndScroll >> 6;
            return new InputCommand
            {
                Tick = Tick,
                MoveX = Quantize.Axis(MoveX),
                MoveZ = Quantize.Axis(MoveZ),
                Yaw = Quantize.Yaw(Yaw),
                Pitch = Quantize.Pitch(Pitch),
                Held = (Buttons)Held,
                Pressed = (Buttons)Pressed,
                FireSubTick = FireSubTick,
                WeaponSlot = (byte)(SlotAndScroll & 0x0F),
                Scroll = scroll == 2 ? (sbyte)-1 : (scroll == 1 ? (sbyte)1 : (sbyte)0),
                ViewLag = ViewLag
            };
        }
        /// <summary>
        /// 1 + 1 + 2 + 2 + 2 + 2 + 1 + 1 + 1 = 13 bytes. The tick is not part of the body;
        /// ClientInput writes it separately.
        /// </summary>
        public const int BodyBytes = 13;
        public void WriteBody(NetWriter w)
        {
            w.WriteSByte(MoveX);
            w.WriteSByte(MoveZ);
            w.WriteUInt16(Yaw);
            w.WriteInt16(Pitch);
            w.WriteUInt16(Held);
            w.WriteUInt16(Pressed);
            w.WriteByte(FireSubTick);
            w.WriteByte(SlotAndScroll);
            w.WriteByte(ViewLag);
        }
        /// <summary>
        /// the tick comes from the caller because the body carries none.
        /// </summary>
        public static WireCommand ReadBody(NetReader r, int tick)
        {
            return new WireCommand
            {
                Tick = tick,
                MoveX = r.ReadSByte(),
                MoveZ = r.ReadSByte(),
                Yaw = r.ReadUInt16(),
                Pitch = r.ReadInt16(),
                Held = r.ReadUInt16(),
                Pressed = r.ReadUInt16(),
                FireSubTick = r.ReadByte(),
                SlotAndScroll = r.ReadByte(),
                ViewLag = r.ReadByte()
            };
        }
    }

    /// <summary>
    /// holds up to three commands in fixed fields C0 to C2, with Count saying how many of them are
    /// valid.
    /// </summary>
    public struct ClientInput
    {
        public byte Epoch;
        public int LastSnapshotTick;
        public byte RttMs4;
        public int Count;
        public WireCommand C0;
        public WireCommand C1;
        public WireCommand C2;
        public void Write(NetWriter w)
        {
            // Write clamps the count to 0..3, while Read throws on anything above 3.
            int count = Count;
            if (count < 0) count = 0;
            if (count > 3) count = 3;
            w.WriteByte((byte)MessageKind.ClientInput);
            w.WriteByte(Epoch);
            w.WriteInt32(LastSnapshotTick);
            w.WriteByte(RttMs4);
            w.WriteByte((byte)count);
            if (count == 0)
            {
                return;
            }
            // the first tick goes out as a full int32 and later ones as one-byte gaps from the
            // tick before, so ticks 1000, 1001, 1003 are sent as 1000, 1, 2.
            w.WriteInt32(C0.Tick);
            C0.WriteBody(w);
            if (count > 1)
            {
                w.WriteByte(Gap(C0.Tick, C1.Tick));
                C1.WriteBody(w);
            }
            if (count > 2)
            {
                w.WriteByte(Gap(C1.Tick, C2.Tick));
                C2.WriteBody(w);
            }
        }
        public static ClientInput Read(NetReader r)
        {
            ClientInput input = new ClientInput();
            input.Epoch = r.ReadByte();
            input.LastSnapshotTick = r.ReadInt32();
            input.RttMs4 = r.ReadByte();
            int count = r.ReadByte();
            if (count > 3)
            {
                throw new InvalidOperationException("ClientInput count " + count + " over the history limit");
            }
            input.Count = count;
            if (count == 0)
            {
                return input;
            }
            int tick = r.ReadInt32();
            input.C0 = WireCommand.ReadBody(r, tick);
            if (count > 1)
            {
                // each gap is added to the running tick, so a gap clamped at 255 on write comes
                // back as previous plus 255.
                tick += r.ReadByte();
                input.C1 = WireCommand.ReadBody(r, tick);
            }
            if (count > 2)
            {
                tick += r.ReadByte();
                input.C2 = WireCommand.ReadBody(r, tick);
            }
            return input;
        }
        /// <summary>
        /// indices at or below 0 map to C0 and anything above 1 maps to C2, so no index throws.
        /// </summary>
        public WireCommand At(int i)
        {
            if (i <= 0) return C0;
            if (i == 1) return C1;
            return C2;
        }
        public void Set(int i, in WireCommand c)
        {
            if (i <= 0) C0 = c;
            else if (i == 1) C1 = c;
            else C2 = c;
        }
        //the gap between consecutive ticks clamps at zero and at the byte range.
        private static byte Gap(int previous, int next)
        {
            int delta = next - previous;
            if (delta < 0) delta = 0;
            if (delta > 255) delta = 255;
            return (byte)delta;
        }
    }
}
