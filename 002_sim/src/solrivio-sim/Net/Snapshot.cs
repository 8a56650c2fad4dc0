/*
 * Defines the per-tick world snapshot the host serialises for clients: a fixed header, then
 * counted sections of combatants, projectiles, drops, tags and events, then the recipient's own
 * streak data and any strikes. SizeOf predicts the byte length from the section counts, so an
 * encoder can budget space before writing. Write and Read walk the sections in the same order, and
 * event blocks are encoded against the snapshot's Tick, so Tick must be read before them. Read
 * fills a caller-supplied snapshot and reuses its arrays when they are large enough. SetRecipient
 * sets the per-recipient fields separately.
 */
using System;

namespace Solrivio.Sim.Net
{
    public struct Snapshot
    {
        /// <summary>
        /// Covers everything Write emits up to and including the combatant count: kind, Epoch,
        /// Tick, Time, AckInputTick, InputBufferDepth, MatchFlags, Mode, MatchElapsed, the two
        /// winner bytes and the two team-kill u16s.
        /// </summary>
        public const int HeaderBytes = 28;
        /// <summary>
        /// The YourLifeKills byte, the YourStreaks u16 and the strike count byte.
        /// </summary>
        public const int StreakSectionBytes = 4;
        public const byte FlagMatchEnded = 1 << 0;
        public const byte FlagMatchEnabled = 1 << 1;
        /// <summary>
        /// Layout of YourStreaks: the low three bits, then bit 3, then the remaining 12 bits
        /// shifted up by 4.
        /// </summary>
        public const int StreaksHeldMask = 7;
        public const int EnemyRadarBit = 1 << 3;
        public const int RadarTicksShift = 4;
        public const int MaxRadarTicks = 4095;

        public byte Epoch; public int Tick; public float Time;
        public int AckInputTick; public byte InputBufferDepth; public byte MatchFlags;
        public byte Mode; public float MatchElapsed; public sbyte WinnerId, WinnerTeam;
        public ushort TeamKills0, TeamKills1;
        public byte CombatantCount; public CombatantBlock[] Combatants;
        public byte ProjectileCount; public ProjectileBlock[] Projectiles;
        public byte DropCount; public DroppedWeaponBlock[] Drops;
        public byte TagCount; public TagBlock[] Tags;
        public byte EventCount; public EventBlock[] Events;

        public byte YourLifeKills;
        // One u16: streaks held (low three bits), enemy radar (bit 3) and the
        // remaining radar ticks (upper 12 bits, 0..4095).
        public ushort YourStreaks;

        public byte StrikeCount; public StrikeBlock[] Strikes;

        public int YourStreaksHeld => YourStreaks & StreaksHeldMask;
        public bool YourEnemyRadarOn => (YourStreaks & EnemyRadarBit) != 0;
        public int YourRadarTicksLeft => YourStreaks >> RadarTicksShift;

        // Clamped so a window past the rail's width can't bleed into the other bits.
        public static ushort StreakWord(int streaksHeld, bool enemyRadarOn, int radarTicksLeft)
        {
            if (radarTicksLeft < 0) radarTicksLeft = 0;
            if (radarTicksLeft > MaxRadarTicks) radarTicksLeft = MaxRadarTicks;
            // Example: 2 streaks, radar on and 100 ticks give 2 + 8 + 1600 = 1610, which the three
            // getters decode back to 2, true and 100; a streak count of 9 is masked down to 1.
            return (ushort)((streaksHeld & StreaksHeldMask)
                + (enemyRadarOn ? EnemyRadarBit : 0) + (radarTicksLeft << RadarTicksShift));
        }

        // Cleared first, so a recipient without a combatant never carries the previous values.
        public void SetRecipient(Sim sim, int recipientId)
        {
            YourLifeKills = 0;
            YourStreaks = 0;
            // An out-of-range id or a missing combatant leaves both fields zero.
            if (sim == null || recipientId < 0 || recipientId >= sim.Combatants.Count) return;
            CombatantState me = sim.Combatants[recipientId];
            if (me == null) return;
            // Saturated to one byte, so 300 kills in one life are sent as 255.
            YourLifeKills = (byte)(me.LifeKills < 0 ? 0 : me.LifeKills > 255 ? 255 : me.LifeKills);
            // Remaining radar ticks are the gap to RadarUntilTick; once that tick has passed, the
            // negative gap clamps to 0.
            YourStreaks = StreakWord(
                me.StreaksHeld, Killstreaks.EnemyRadarOn(sim, me), me.RadarUntilTick - sim.Tick);
        }

        public bool MatchEnded   => (MatchFlags & FlagMatchEnded) != 0;
        public bool MatchEnabled => (MatchFlags & FlagMatchEnabled) != 0;

        /// <summary>
        /// The shorter overloads pass zero for the sections they omit; note that the six-argument
        /// form takes strikes before events.
        /// </summary>
        public static int SizeOf(int combatants, int projectiles, int events)
            => SizeOf(combatants, projectiles, 0, 0, 0, events);

        public static int SizeOf(int combatants, int projectiles, int drops, int events)
            => SizeOf(combatants, projectiles, drops, 0, 0, events);

        public static int SizeOf(int combatants, int projectiles, int drops, int tags, int events)
            => SizeOf(combatants, projectiles, drops, tags, 0, events);

        /// <summary>
        /// Each +1 is the count byte before projectiles, drops, tags or events; the combatant count
        /// is included in HeaderBytes and the strike count in StreakSectionBytes.
        /// </summary>
        public static int SizeOf(int combatants, int projectiles, int drops, int tags, int strikes,
            int events)
            => HeaderBytes + combatants * CombatantBlock.Bytes + 1
            + projectiles * ProjectileBlock.Bytes + 1 + drops * DroppedWeaponBlock.Bytes + 1
            + tags * TagBlock.Bytes + 1 + events * EventBlock.Bytes
            + StreakSectionBytes + strikes * StrikeBlock.Bytes;

        public void Write(NetWriter w)
        {
            w.WriteByte((byte)MessageKind.Snapshot); w.WriteByte(Epoch); w.WriteInt32(Tick); w.WriteFloat(Time);
            w.WriteInt32(AckInputTick); w.WriteByte(InputBufferDepth); w.WriteByte(MatchFlags);
            w.WriteByte(Mode); w.WriteFloat(MatchElapsed); w.WriteSByte(WinnerId); w.WriteSByte(WinnerTeam);
            w.WriteUInt16(TeamKills0); w.WriteUInt16(TeamKills1);
            w.WriteByte(CombatantCount);
            // Each loop runs to its count field, so each array must hold at least that many
            // entries.
            for (int i = 0; i < CombatantCount; i++) Combatants[i].Write(w);
            w.WriteByte(ProjectileCount);
            for (int i = 0; i < ProjectileCount; i++) Projectiles[i].Write(w);
            w.WriteByte(DropCount);
            for (int i = 0; i < DropCount; i++) Drops[i].Write(w);
            w.WriteByte(TagCount);
            for (int i = 0; i < TagCount; i++) Tags[i].Write(w);
            w.WriteByte(EventCount);
            // Events are written relative to Tick, and Read decodes them with the Tick it read
            // earlier.
            for (int i = 0; i < EventCount; i++) Events[i].Write(w, Tick);
            w.WriteByte(YourLifeKills);
            w.WriteUInt16(YourStreaks);
            w.WriteByte(StrikeCount);
            for (int i = 0; i < StrikeCount; i++) Strikes[i].Write(w);
        }

        public static Snapshot Read(NetReader r, Snapshot into)
        {
            // Copying into keeps its array references, so the returned snapshot fills those same
            // arrays and into's previous contents are overwritten.
            Snapshot s = into;
            s.Epoch = r.ReadByte(); s.Tick = r.ReadInt32(); s.Time = r.ReadFloat();
            s.AckInputTick = r.ReadInt32(); s.InputBufferDepth = r.ReadByte(); s.MatchFlags = r.ReadByte();
            s.Mode = r.ReadByte(); s.MatchElapsed = r.ReadFloat(); s.WinnerId = r.ReadSByte(); s.WinnerTeam = r.ReadSByte();
            s.TeamKills0 = r.ReadUInt16(); s.TeamKills1 = r.ReadUInt16();
            int cCount = r.ReadByte();
            // Arrays only grow, never shrink, with a floor of 16 entries so that later small
            // counts reuse them.
            if (s.Combatants == null || s.Combatants.Length < cCount) s.Combatants = new CombatantBlock[cCount < 16 ? 16 : cCount];
            for (int i = 0; i < cCount; i++) s.Combatants[i] = CombatantBlock.Read(r);
            // Entries past the count can hold stale data from an earlier read, so consumers must
            // bound their loops by the count fields.
            s.CombatantCount = (byte)cCount;

            int pCount = r.ReadByte();
            if (s.Projectiles == null || s.Projectiles.Length < pCount) s.Projectiles = new ProjectileBlock[pCount < 16 ? 16 : pCount];
            for (int i = 0; i < pCount; i++) s.Projectiles[i] = ProjectileBlock.Read(r);
            s.ProjectileCount = (byte)pCount;

            int dCount = r.ReadByte();
            if (s.Drops == null || s.Drops.Length < dCount) s.Drops = new DroppedWeaponBlock[dCount < 20 ? 20 : dCount];
            for (int i = 0; i < dCount; i++) s.Drops[i] = DroppedWeaponBlock.Read(r);
            s.DropCount = (byte)dCount;

            int tCount = r.ReadByte();
            if (s.Tags == null || s.Tags.Length < tCount) s.Tags = new TagBlock[tCount < 12 ? 12 : tCount];
            for (int i = 0; i < tCount; i++) s.Tags[i] = TagBlock.Read(r);
            s.TagCount = (byte)tCount;

            int eCount = r.ReadByte();
            if (s.Events == null || s.Events.Length < eCount) s.Events = new EventBlock[eCount < 32 ? 32 : eCount];
            for (int i = 0; i < eCount; i++) s.Events[i] = EventBlock.Read(r, s.Tick);
            s.EventCount = (byte)eCount;

            s.YourLifeKills = r.ReadByte();
            s.YourStreaks = r.ReadUInt16();

            int sCount = r.ReadByte();
            // At most two strikes; anything more is a desync.
            if (sCount > 2)
                throw new InvalidOperationException(
                    "Snapshot strike count " + sCount + " over the airspace");
            // After the check above, two slots are enough for any accepted count.
            if (s.Strikes == null || s.Strikes.Length < 2) s.Strikes = new StrikeBlock[2];
            for (int i = 0; i < sCount; i++) s.Strikes[i] = StrikeBlock.Read(r);
            s.StrikeCount = (byte)sCount;
            return s;
        }

        /// <summary>
        /// Linear scan of the live combatants for a matching Id, returning -1 when none matches.
        /// </summary>
        public int IndexOf(int id)
        {
            for (int i = 0; i < CombatantCount; i++)
                if (Combatants[i].Id == id) return i;
            return -1;
        }
    }
}
