/*
 * Buffers the sim's events across ticks and packs them, with the rest of the world state, into a
 * snapshot that fits a 1350-byte budget. Collect does its work at most once per sim tick: it ages
 * out old held events, sheds the oldest ones to make room, then appends this tick's carried
 * events, so the buffer stays in tick order. Fill then copies combatants, projectiles, drops, tags
 * and strikes into the snapshot and sizes the event section from the bytes left. When the held
 * events don't fit, Fill chooses which to drop. DroppedEvents and OverflowedEvents accumulate
 * across calls, and LastSizeBytes records the latest Fill's predicted size.
 */
using System;
using System.Collections.Generic;

namespace Solrivio.Sim.Net
{
    // Holds recent events for two ticks and fits them into the snapshot's byte budget.
    public sealed class SnapshotEncoder
    {
        // Past this an event is counted as overflowed and not held.
        public const int HeldCapacity = 96;

        /// <summary>
        /// Starts at int.MinValue so that the first Collect call is not skipped.
        /// </summary>
        int _lastCollectedTick = int.MinValue;

        readonly EventBlock[] _held = new EventBlock[HeldCapacity];
        /// <summary>
        /// Per-slot drop marks for Fill, parallel to _held and read only when events overflow the
        /// budget.
        /// </summary>
        readonly bool[] _drop = new bool[HeldCapacity];
        int _heldCount;

        /// <summary>
        /// Running totals that nothing here resets: events left out of a snapshot for lack of room,
        /// and events not held because the buffer was full.
        /// </summary>
        public int DroppedEvents;
        public int OverflowedEvents;
        public int LastSizeBytes;

        /// <summary>
        /// Event kinds that go on the wire; any kind not listed here is never held.
        /// </summary>
        public static bool Carried(SimEventKind kind)
            => kind == SimEventKind.ShotFired || kind == SimEventKind.Hit || kind == SimEventKind.Death
            || kind == SimEventKind.GrenadeExploded || kind == SimEventKind.Flashed
            || kind == SimEventKind.TagCollected || kind == SimEventKind.StreakCalled
            || kind == SimEventKind.StrikeImpact || Cosmetic(kind);

        /// <summary>
        /// Cosmetic kinds are the first to be dropped when a snapshot lacks room.
        /// </summary>
        public static bool Cosmetic(SimEventKind kind)
            => kind == SimEventKind.MeleeSwing || kind == SimEventKind.WeaponSwapped
            || kind == SimEventKind.DryFire || kind == SimEventKind.GrenadeThrown
            || kind == SimEventKind.GrenadeBounced || kind == SimEventKind.WeaponPickedUp
            || kind == SimEventKind.MatchEnded || kind == SimEventKind.TagDropped
            || kind == SimEventKind.StreakEarned || kind == SimEventKind.StreakRefused;

        // Idempotent within a tick.
        public void Collect(Sim sim)
        {
            if (sim == null || sim.Tick == _lastCollectedTick) return;
            _lastCollectedTick = sim.Tick;
            // Keeps events from the two previous ticks: at tick 10, held events from ticks 8 and 9
            // survive, and those from tick 7 or earlier are discarded.
            int horizon = sim.Tick - 2;
            int kept = 0;
            for (int i = 0; i < _heldCount; i++)
                if (_held[i].Tick >= horizon) _held[kept++] = _held[i];
            _heldCount = kept;
            IReadOnlyList<SimEvent> list = sim.Events.Items;
            int carriedHere = 0;
            for (int i = 0; i < list.Count; i++)
                if (Carried(list[i].Kind)) carriedHere++;
            // Sheds just enough of the oldest held events for this tick's carried ones to fit: 90
            // held and 10 new sheds 4. It never sheds more than is held, so with more than 96 new
            // events some still overflow below.
            int shed = _heldCount + carriedHere - HeldCapacity;
            if (shed > _heldCount) shed = _heldCount;
            if (shed > 0)
            {
                // Held events are in tick order, so removing from the front discards the oldest.
                Array.Copy(_held, shed, _held, 0, _heldCount - shed);
                _heldCount -= shed;
            }
            for (int i = 0; i < list.Count; i++)
            {
                SimEvent e = list[i];
                if (!Carried(e.Kind)) continue;
                if (_heldCount >= HeldCapacity) { OverflowedEvents++; continue; }
                EventBlock block = EventBlock.Of(in e, sim.Tick, i);
                // A pickup carries the reserve of the slot it takes over.
                if (e.Kind == SimEventKind.WeaponPickedUp && block.Strength == 0)
                    block.Damage = PickupReserveField(sim, in e);
                _held[_heldCount++] = block;
            }
        }

        // `reserve + 1` for the slot the pickup will overwrite, else 0.
        static ushort PickupReserveField(Sim sim, in SimEvent e)
        {
            // An actor outside the combatant list gives 0, which means no reserve is carried.
            if (e.Actor < 0 || e.Actor >= sim.Combatants.Count) return 0;
            CombatantState actor = sim.Combatants[e.Actor];
            int carried = DroppedWeapons.SlotCarrying(actor, e.Slot);
            if (carried < 0) return 0;
            int reserve = actor.Weapons[carried].Reserve;
            if (reserve < 0) reserve = 0;
            // Capped at 65534 so that the +1 still fits a u16; the offset lets 0 mean no slot.
            if (reserve > ushort.MaxValue - 1) reserve = ushort.MaxValue - 1;
            return (ushort)(reserve + 1);
        }

        public void Fill(Sim sim, ref Snapshot snap, byte epoch)
        {
            snap.Epoch = epoch;
            snap.Tick = sim.Tick;
            snap.Time = sim.Time;
            byte flags = 0;
            if (sim.Match.Ended) flags |= Snapshot.FlagMatchEnded;
            if (sim.MatchEnabled) flags |= Snapshot.FlagMatchEnabled;
            snap.MatchFlags = flags;
            snap.Mode = (byte)sim.Match.Mode;
            snap.MatchElapsed = sim.Match.Elapsed;
            // Clamped to the sbyte range, so -1 passes through unchanged and 300 is sent as 127.
            snap.WinnerId = Small(sim.Match.WinnerId);
            snap.WinnerTeam = Small(sim.Match.WinnerTeam);
            snap.TeamKills0 = Team(sim.Match.TeamKills[0]);
            snap.TeamKills1 = Team(sim.Match.TeamKills[1]);

            int cCount = sim.Combatants.Count;
            // The count must fit one byte, so combatants past the 255th are left out.
            if (cCount > 255) cCount = 255;
            if (snap.Combatants == null || snap.Combatants.Length < cCount)
                snap.Combatants = new CombatantBlock[cCount < 16 ? 16 : cCount];
            for (int i = 0; i < cCount; i++)
            {
                CombatantBlock block = CombatantBlock.Of(sim.Combatants[i], sim.Time, sim.Dt, sim.Config);
                // Spawn protection and laser visibility are worked out here and ORed into the
                // block's flags.
                if (Damage.HasSpawnProtection(sim.Config, sim.Combatants[i], sim.Time))
                    block.Flags |= CombatantBlock.FlagProtected;
                if (LaserRule.Visible(sim.Config, sim.Combatants[i]))
                    block.Flags |= CombatantBlock.FlagLaser;
                snap.Combatants[i] = block;
            }
            snap.CombatantCount = (byte)cCount;

            if (snap.Projectiles == null || snap.Projectiles.Length < 16)
                snap.Projectiles = new ProjectileBlock[16];
            int pCount = 0;
            for (int i = 0; i < sim.Projectiles.Length; i++)
                if (sim.Projectiles[i].Active) snap.Projectiles[pCount++] = ProjectileBlock.Of(in sim.Projectiles[i]);
            snap.ProjectileCount = (byte)pCount;

            if (snap.Drops == null || snap.Drops.Length < 20)
                snap.Drops = new DroppedWeaponBlock[20];
            int dCount = 0;
            for (int i = 0; i < sim.Drops.Length; i++)
                if (sim.Drops[i].Active) snap.Drops[dCount++] = DroppedWeaponBlock.Of(in sim.Drops[i], sim.Config);
            snap.DropCount = (byte)dCount;

            if (snap.Tags == null || snap.Tags.Length < 12)
                snap.Tags = new TagBlock[12];
            int tCount = 0;
            // Stops once snap.Tags is full, so active tags beyond its length are not sent.
            for (int i = 0; i < sim.Tags.Length && tCount < snap.Tags.Length; i++)
                if (sim.Tags[i].Active) snap.Tags[tCount++] = TagBlock.Of(in sim.Tags[i]);
            snap.TagCount = (byte)tCount;

            if (snap.Strikes == null || snap.Strikes.Length < 2)
                snap.Strikes = new StrikeBlock[2];
            int sCount = 0;
            // With the two-slot array allocated here, at most two strikes go out, which is the
            // most Snapshot.Read accepts.
            for (int i = 0; i < sim.Strikes.Length && sCount < snap.Strikes.Length; i++)
                if (sim.Strikes[i].Active) snap.Strikes[sCount++] = StrikeBlock.Of(in sim.Strikes[i], sim.Tick);
            snap.StrikeCount = (byte)sCount;

            // Left zero in the shared fill; SetRecipient sets them for each recipient.
            snap.YourLifeKills = 0;
            snap.YourStreaks = 0;

            // 1350 bytes minus what the sections above take.
            int room = (1350
                - Snapshot.SizeOf(cCount, pCount, dCount, tCount, sCount, 0)) / EventBlock.Bytes;
            // Negative when the other sections already exceed 1350 bytes; in that case no events
            // are sent.
            if (room < 0) room = 0;
            // More than 255 events can't be expressed by the one-byte event count.
            if (room > byte.MaxValue) room = byte.MaxValue;
            int held = _heldCount < room ? _heldCount : room;
            // This many events must be marked for dropping: with 40 held and room for 30, ten are
            // left out.
            int over = _heldCount - held;
            DroppedEvents += over;
            if (over > 0)
            {
                // Cosmetics go first; then, oldest tick first, other events
                // before explosion-class ones.
                Array.Clear(_drop, 0, _heldCount);
                // The first pass marks cosmetic events, oldest first, until enough have been
                // dropped.
                int left = over;
                for (int i = 0; i < _heldCount && left > 0; i++)
                    if (Cosmetic((SimEventKind)_held[i].Kind)) { _drop[i] = true; left--; }
                int start = 0;
                while (start < _heldCount && left > 0)
                {
                    int end = start;
                    while (end < _heldCount && _held[end].Tick == _held[start].Tick) end++;
                    // Each tick group is used up before the next one, so the blasts of an older
                    // tick are dropped before any event of a newer tick.
                    for (int pass = 0; pass < 2; pass++)
                        for (int i = start; i < end && left > 0; i++)
                        {
                            SimEventKind kind = (SimEventKind)_held[i].Kind;
                            if (!Cosmetic(kind) && Blast(kind) == (pass == 1))
                            { _drop[i] = true; left--; }
                        }
                    start = end;
                }
            }
            if (snap.Events == null || snap.Events.Length < held)
                snap.Events = new EventBlock[held < 32 ? 32 : held];
            int eCount = 0;
            for (int i = 0; i < _heldCount && eCount < held; i++)
                if (over <= 0 || !_drop[i]) snap.Events[eCount++] = _held[i];
            snap.EventCount = (byte)eCount;
            // The predicted wire size of this snapshot, counted with the events actually kept.
            LastSizeBytes = Snapshot.SizeOf(cCount, pCount, dCount, tCount, sCount, eCount);
        }

        /// <summary>
        /// Explosion-class kinds, which are kept longest among the non-cosmetic events.
        /// </summary>
        static bool Blast(SimEventKind kind)
            => kind == SimEventKind.StrikeImpact || kind == SimEventKind.GrenadeExploded;

        static sbyte Small(int v) => v < sbyte.MinValue ? sbyte.MinValue : v > sbyte.MaxValue ? sbyte.MaxValue : (sbyte)v;
        static ushort Team(int v) => v < 0 ? (ushort)0 : v > ushort.MaxValue ? ushort.MaxValue : (ushort)v;
    }
}
