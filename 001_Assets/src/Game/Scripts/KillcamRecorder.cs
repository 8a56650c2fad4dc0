/*
 * Keeps a rolling record of recent simulation input so the last few seconds can be replayed and
 * then dropped. BeforeStep stores each tick's commands in a ring indexed by tick modulo its
 * length, takes a full snapshot every few ticks, and logs class-choice changes and whole-combatant
 * copies for changes made outside the sim's own step. BeginReplay picks a snapshot whose later
 * ticks are all still in the ring, saves the live state and restores the snapshot. StepReplay
 * re-applies the logged changes and stored commands tick by tick. FinishReplay can compare a
 * checksum against the saved end state and always puts that state back. For each live tick the
 * order is BeforeStep, the sim step, then AfterStep; Frozen, Overflowed and Replaying all stop
 * recording.
 */
using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public sealed class KillcamRecorder
    {
        /// <summary>
        /// Default durations in seconds. TicksFor turns them into tick counts, so the real ring and
        /// keyframe spacing depend on the sim's Dt.
        /// </summary>
        public const float RingSeconds = 9f;
        public const float KeyframeSeconds = 2f;
        public const int KeyframeCount = 5;
        public const int ClassLogCapacity = 64;
        public const int DefaultCapacity = 16;
        /// <summary>
        /// Extra rows added on top of the needed width when the buffers grow, so one more joining
        /// combatant does not force another reallocation.
        /// </summary>
        public const int SpareRows = 8;
        public const int MaxCapacity = 64;
        public const int MoveLogCapacity = 256;

        /// <summary>
        /// Marks a ring or keyframe slot that holds nothing. BeginReplay skips keyframes with this
        /// tick.
        /// </summary>
        private const int Empty = int.MinValue;

        private readonly int _ringTicks;
        private readonly int _keyEvery;
        private readonly int _keyframes;

        private int _capacity;
        /// <summary>
        /// One row per ring slot, each _capacity wide. _cmdTick says which tick a slot currently
        /// holds and _cmdCount how many entries of its row are valid.
        /// </summary>
        private InputCommand[][] _cmds;
        private readonly int[] _cmdTick;
        private readonly int[] _cmdCount;

        private SimSnapshot[] _keys;
        private readonly int[] _keyTick;
        private int _keyNext;
        private int _keyCount;

        /// <summary>
        /// Circular class-change log held in parallel arrays. Once 64 entries exist, the oldest are
        /// overwritten.
        /// </summary>
        private readonly int[] _classTick = new int[ClassLogCapacity];
        private readonly int[] _classId = new int[ClassLogCapacity];
        private readonly int[] _classValue = new int[ClassLogCapacity];
        private int _classNext;
        private int _classCount;
        /// <summary>
        /// Last seen PendingClassIndex per combatant. Indices at or above _pendingSeenCount have no
        /// baseline yet, so their first value is stored without being logged.
        /// </summary>
        private int[] _pendingSeen;
        private int _pendingSeenCount;

        /// <summary>
        /// Circular log of full combatant copies, one per out-of-band change. StepReplay writes
        /// them back at the same tick.
        /// </summary>
        private readonly int[] _moveTick = new int[MoveLogCapacity];
        private readonly int[] _moveId = new int[MoveLogCapacity];
        private readonly CombatantState[] _moveState = new CombatantState[MoveLogCapacity];
        /// <summary>
        /// _moved holds flags set by NoteMove or by a changed kit hash. _afterHash holds body
        /// hashes taken after a step, which the next BeforeStep compares against.
        /// </summary>
        private ulong[] _kitSeen;
        private bool[] _moved;
        private ulong[] _afterHash;
        private int _afterHashCount;
        private int _moveNext;
        private int _moveCount;

        /// <summary>
        /// Set when RecordWhile refuses a tick. The next recorded tick resets every ring, because
        /// the window would otherwise contain a hole.
        /// </summary>
        private bool _gapped;

        /// <summary>
        /// _end holds the live state saved at BeginReplay and restored by FinishReplay. _scratch is
        /// only used to checksum the replayed result.
        /// </summary>
        private SimSnapshot _end;
        private SimSnapshot _scratch;
        private readonly List<InputCommand> _replay;

        /// <summary>
        /// Ticks left in the ring after lead, post-roll and one keyframe gap. At the fallback Dt,
        /// with 3 s lead and 1 s post-roll: 1152 - 384 - 128 - 256 = 384. The result goes to zero
        /// or below once lead plus post-roll reach 7 s.
        /// </summary>
        public static int LatenessToleranceTicks(Sim.Sim sim, float leadSeconds, float postRollSeconds)
        {
            return TicksFor(sim, RingSeconds) - TicksFor(sim, leadSeconds)
                - TicksFor(sim, postRollSeconds) - TicksFor(sim, KeyframeSeconds);
        }

        public int ReplayFromTick { get; private set; } = -1;
        public int ReplayEndTick { get; private set; } = -1;

        /// <summary>
        /// At Dt 1/128 this gives a 1152-tick ring with a keyframe every 256 ticks and five
        /// keyframe slots.
        /// </summary>
        public KillcamRecorder(Sim.Sim sim)
            : this(sim, TicksFor(sim, RingSeconds), TicksFor(sim, KeyframeSeconds), KeyframeCount, DefaultCapacity) { }

        public KillcamRecorder(Sim.Sim sim, int ringTicks, int keyframeEveryTicks, int keyframes, int capacity)
        {
            if (sim == null) throw new ArgumentNullException("sim");
            // Clamped so that a zero or negative argument still gives usable rings.
            _ringTicks = Math.Max(2, ringTicks);
            _keyEvery = Math.Max(1, keyframeEveryTicks);
            _keyframes = Math.Max(1, keyframes);
            _cmdTick = new int[_ringTicks];
            _cmdCount = new int[_ringTicks];
            _keyTick = new int[_keyframes];
            // Each move-log slot gets its own preallocated CombatantState with an Rng, so
            // LogOutOfBand copies into existing objects instead of allocating.
            for (int i = 0; i < MoveLogCapacity; i++) _moveState[i] = new CombatantState { Rng = new DeterministicRng(0u) };
            // The width is never smaller than the current combatant count, so the first BeforeStep
            // does not have to grow the buffers at once.
            _replay = new List<InputCommand>(Math.Max(Math.Max(1, capacity), sim.Combatants.Count));
            Allocate(sim, Math.Max(Math.Max(1, capacity), sim.Combatants.Count));
        }

        /// <summary>
        /// Rebuilds every buffer and snapshot that depends on capacity, then clears the rings.
        /// Growing therefore throws away all recorded history.
        /// </summary>
        private void Allocate(Sim.Sim sim, int capacity)
        {
            _capacity = capacity;
            _cmds = new InputCommand[_ringTicks][];
            for (int t = 0; t < _ringTicks; t++) _cmds[t] = new InputCommand[_capacity];
            _keys = new SimSnapshot[_keyframes];
            for (int i = 0; i < _keyframes; i++) _keys[i] = sim.NewSnapshot(_capacity);
            _pendingSeen = new int[_capacity];
            _kitSeen = new ulong[_capacity];
            _moved = new bool[_capacity];
            _afterHash = new ulong[_capacity];
            _end = sim.NewSnapshot(_capacity);
            _scratch = sim.NewSnapshot(_capacity);
            ResetRings();
        }

        /// <summary>
        /// Clears counts and marks slots empty; old array contents stay but are no longer
        /// reachable. With _pendingSeenCount at 0, the next BeforeStep re-baselines class and kit
        /// values without logging them. With _afterHashCount at 0, body comparison is off until the
        /// next AfterStep.
        /// </summary>
        private void ResetRings()
        {
            for (int t = 0; t < _ringTicks; t++) _cmdTick[t] = Empty;
            for (int i = 0; i < _keyframes; i++) _keyTick[i] = Empty;
            _keyNext = 0;
            _keyCount = 0;
            _classNext = 0;
            _classCount = 0;
            _pendingSeenCount = 0;
            for (int i = 0; i < _capacity; i++) _moved[i] = false;
            _afterHashCount = 0;
            _moveNext = 0;
            _moveCount = 0;
            MovesLogged = 0;
        }

        /// <summary>
        /// When set and it returns false, BeforeStep records nothing and marks a gap.
        /// </summary>
        public Func<bool> RecordWhile { get; set; }

        /// <summary>
        /// Turns on body-hash comparison between AfterStep and the next BeforeStep, so changes made
        /// between steps are caught without a NoteMove call.
        /// </summary>
        public bool WatchOutOfBand { get; set; }

        public int MovesLogged { get; private set; }
        public int MovesReplayed { get; private set; }

        /// <summary>
        /// Only marks the body. Its state is copied at the next BeforeStep, and ids outside the
        /// current capacity are ignored.
        /// </summary>
        public void NoteMove(RangeOutOfBandMove move)
        {
            if (Frozen || Overflowed || Replaying || _moved == null) return;
            if (move.BodyId >= 0 && move.BodyId < _capacity) _moved[move.BodyId] = true;
        }

        /// <summary>
        /// Unfreezes and discards history. It does nothing during replay or after overflow, and
        /// Overflowed is never cleared here.
        /// </summary>
        public void Rearm()
        {
            if (Replaying || Overflowed) return;
            Frozen = false;
            ResetRings();
        }

        /// <summary>
        /// Falls back to 1/128 s when there is no positive Dt, rounds to the nearest tick and
        /// returns at least 1. For example, 2 s at 1/128 gives 256.
        /// </summary>
        public static int TicksFor(Sim.Sim sim, float seconds)
        {
            float dt = sim != null && sim.Dt > 0f ? sim.Dt : 0.0078125f;
            return Math.Max(1, (int)Math.Round(seconds / dt));
        }

        public int RingTicks { get { return _ringTicks; } }
        public int KeyframeEveryTicks { get { return _keyEvery; } }
        public int Capacity { get { return _capacity; } }
        public bool Frozen { get; private set; }
        public bool Overflowed { get; private set; }
        public bool Replaying { get; private set; }
        public ulong EndChecksum { get; private set; }
        public int KeyframesHeld { get { return _keyCount; } }

        public void Freeze() { Frozen = true; }

        /// <summary>
        /// Non-negative modulo: with a 1152-tick ring, tick -1 maps to slot 1151.
        /// </summary>
        private int Slot(int tick)
        {
            int m = tick % _ringTicks;
            return m < 0 ? m + _ringTicks : m;
        }

        /// <summary>
        /// Called before the sim steps to sim.Tick + 1 with these commands. Change detection runs
        /// first, then the keyframe, then the command row, so a keyframe holds the state before
        /// this tick's step.
        /// </summary>
        public void BeforeStep(Sim.Sim sim, IReadOnlyList<InputCommand> commands)
        {
            if (Frozen || Overflowed || Replaying || sim == null) return;
            if (RecordWhile != null && !RecordWhile())
            {
                _gapped = true;
                return;
            }
            if (_gapped) { _gapped = false; ResetRings(); }
            int n = sim.Combatants.Count;
            int m = commands != null ? commands.Count : 0;
            // Grows to the larger of the two counts plus 8, capped at 64. For example, 20
            // combatants gives 28. More than 64 sets Overflowed, which stops recording for good.
            if (n > _capacity || m > _capacity)
            {
                int want = Math.Max(n, m) + SpareRows;
                if (Math.Max(n, m) > MaxCapacity) { Overflowed = true; return; }
                Allocate(sim, Math.Min(want, MaxCapacity));
            }

            // Commands are filed under the tick the step will produce, while keyframes are filed
            // under the current tick. Replaying from keyframe t therefore needs the commands for
            // t+1 through the end.
            int tick = sim.Tick + 1;

            for (int i = 0; i < n; i++)
            {
                ulong kit = KitHash(sim.Combatants[i]);
                // A kit change since the last AfterStep happened outside the step, so the
                // combatant is flagged for a full copy.
                if (i < _pendingSeenCount && kit != _kitSeen[i]) _moved[i] = true;
                _kitSeen[i] = kit;
            }
            LogOutOfBand(sim, tick);
            for (int i = 0; i < n; i++)
            {
                int cli = sim.Combatants[i].PendingClassIndex;
                // First sighting of this index only sets the baseline.
                if (i >= _pendingSeenCount) { _pendingSeen[i] = cli; continue; }
                if (cli != _pendingSeen[i]) { LogClass(tick, i, cli); _pendingSeen[i] = cli; }
            }
            if (n > _pendingSeenCount) _pendingSeenCount = n;

            // Always takes the first keyframe; after that, only on ticks that are a multiple of
            // the spacing.
            if (_keyCount == 0 || sim.Tick % _keyEvery == 0) Keyframe(sim);

            int s = Slot(tick);
            InputCommand[] row = _cmds[s];
            // Entries past m keep stale values, but _cmdCount limits what StepReplay reads.
            for (int i = 0; i < m; i++) row[i] = commands[i];
            _cmdCount[s] = m;
            _cmdTick[s] = tick;
        }

        /// <summary>
        /// Refreshes the baselines after the sim's own step, so changes the step itself made are
        /// not logged as out-of-band at the next BeforeStep. It is skipped while gapped.
        /// </summary>
        public void AfterStep(Sim.Sim sim)
        {
            if (Frozen || Overflowed || Replaying || sim == null || _gapped) return;
            int n = sim.Combatants.Count < _pendingSeenCount ? sim.Combatants.Count : _pendingSeenCount;
            for (int i = 0; i < n; i++)
            {
                _pendingSeen[i] = sim.Combatants[i].PendingClassIndex;
                _kitSeen[i] = KitHash(sim.Combatants[i]);
            }
            if (!WatchOutOfBand) return;
            // Hashes are taken only for the first capacity combatants.
            int w = sim.Combatants.Count < _capacity ? sim.Combatants.Count : _capacity;
            for (int i = 0; i < w; i++) _afterHash[i] = BodyHash(sim.Combatants[i]);
            _afterHashCount = w;
        }

        /// <summary>
        /// Each combatant that is flagged, or whose body hash changed since AfterStep, is copied
        /// into the move log under the coming tick. The flag is cleared as it is read. MovesLogged
        /// keeps counting after the log wraps.
        /// </summary>
        private void LogOutOfBand(Sim.Sim sim, int tick)
        {
            int n = sim.Combatants.Count < _capacity ? sim.Combatants.Count : _capacity;
            for (int i = 0; i < n; i++)
            {
                bool moved = _moved[i];
                _moved[i] = false;
                CombatantState c = sim.Combatants[i];
                // The hash comparison only applies to indices that AfterStep hashed.
                if (!moved && WatchOutOfBand && i < _afterHashCount) moved = BodyHash(c) != _afterHash[i];
                if (!moved) continue;
                int s = _moveNext;
                _moveTick[s] = tick;
                _moveId[s] = i;
                c.CopyTo(_moveState[s]);
                _moveNext = (s + 1) % MoveLogCapacity;
                if (_moveCount < MoveLogCapacity) _moveCount++;
                MovesLogged++;
            }
        }

        private static ulong BodyHash(CombatantState c)
        {
            return Mix(FnvOffset, c);
        }

        /// <summary>
        /// Covers only the pending attachment flag and table, so it reacts to kit edits alone.
        /// </summary>
        private static ulong KitHash(CombatantState c)
        {
            ulong h = Mix(FnvOffset, c.HasPendingAttach);
            for (int i = 0; i < c.PendingAttachTable.Length; i++) h = Mix(h, c.PendingAttachTable[i]);
            return h;
        }

        /// <summary>
        /// Overwrites the oldest slot once all are used.
        /// </summary>
        private void Keyframe(Sim.Sim sim)
        {
            int slot = _keyNext;
            sim.Capture(_keys[slot]);
            _keyTick[slot] = sim.Tick;
            _keyNext = (slot + 1) % _keys.Length;
            if (_keyCount < _keys.Length) _keyCount++;
        }

        private void LogClass(int tick, int id, int value)
        {
            int slot = _classNext;
            _classTick[slot] = tick;
            _classId[slot] = id;
            _classValue[slot] = value;
            _classNext = (slot + 1) % ClassLogCapacity;
            if (_classCount < ClassLogCapacity) _classCount++;
        }

        /// <summary>
        /// True only if the span fits in the ring and every tick from+1 through end still has its
        /// own commands. With a 1152-tick ring, from 100 and end 1300 fails at once because the
        /// span is 1200.
        /// </summary>
        private bool Covered(int from, int end)
        {
            if (end - from > _ringTicks) return false;
            for (int t = from + 1; t <= end; t++) if (_cmdTick[Slot(t)] != t) return false;
            return true;
        }

        /// <summary>
        /// Prefers the latest keyframe at or before the wanted tick. If none exists, it takes the
        /// earliest usable one. Keyframes at or after the current tick are never used. For example,
        /// with keyframes 256, 512 and 768, end 900 and want 600, it picks 512; with want 100 it
        /// picks 256.
        /// </summary>
        public bool BeginReplay(Sim.Sim sim, int wantFromTick)
        {
            if (sim == null || Replaying || Frozen || Overflowed || _keyCount == 0) return false;
            int end = sim.Tick;
            int exact = -1;
            int earliest = -1;
            for (int i = 0; i < _keys.Length; i++)
            {
                int t = _keyTick[i];
                if (t == Empty || t >= end || !Covered(t, end)) continue;
                if (t <= wantFromTick && (exact < 0 || t > _keyTick[exact])) exact = i;
                if (earliest < 0 || t < _keyTick[earliest]) earliest = i;
            }
            int chosen = exact >= 0 ? exact : earliest;
            if (chosen < 0) return false;
            // The live state must be captured before Restore overwrites it. Its checksum becomes
            // the target for verification.
            sim.Capture(_end);
            EndChecksum = Checksum(_end);
            ReplayEndTick = end;
            ReplayFromTick = _keyTick[chosen];
            MovesReplayed = 0;
            Frozen = true;
            Replaying = true;
            sim.Restore(_keys[chosen]);
            return true;
        }

        public bool ReplayDone(Sim.Sim sim)
        {
            return Replaying && sim != null && sim.Tick >= ReplayEndTick;
        }

        /// <summary>
        /// Returns false once the end is reached or when this tick's commands have been
        /// overwritten. Logged class values and combatant copies for the tick are written back
        /// before sim.Step, so they take effect where they did live.
        /// </summary>
        public bool StepReplay(Sim.Sim sim)
        {
            if (!Replaying || sim == null || sim.Tick >= ReplayEndTick) return false;
            int tick = sim.Tick + 1;
            int s = Slot(tick);
            if (_cmdTick[s] != tick) return false;
            // Scans the whole valid part of the log, because the wrapped order does not match tick
            // order.
            for (int i = 0; i < _classCount; i++)
            {
                if (_classTick[i] != tick) continue;
                int id = _classId[i];
                if (id >= 0 && id < sim.Combatants.Count) sim.Combatants[id].PendingClassIndex = _classValue[i];
            }
            for (int i = 0; i < _moveCount; i++)
            {
                if (_moveTick[i] != tick) continue;
                int id = _moveId[i];
                if (id >= 0 && id < sim.Combatants.Count)
                {
                    _moveState[i].CopyTo(sim.Combatants[id]);
                    MovesReplayed++;
                }
            }
            // One reused list, so each replayed tick does not allocate.
            _replay.Clear();
            InputCommand[] row = _cmds[s];
            int n = _cmdCount[s];
            for (int i = 0; i < n; i++) _replay.Add(row[i]);
            sim.Step(_replay);
            return true;
        }

        /// <summary>
        /// Reports Skipped when the replay stopped short of the end tick. Verification compares
        /// only the checksum. The live state is restored in every case, and Frozen stays set, so
        /// recording resumes only after Rearm.
        /// </summary>
        public KillcamFinish FinishReplay(Sim.Sim sim, bool verify)
        {
            if (!Replaying || sim == null) return KillcamFinish.None;
            KillcamFinish result;
            if (sim.Tick != ReplayEndTick)
            {
                result = KillcamFinish.Skipped;
            }
            else if (!verify)
            {
                result = KillcamFinish.Completed;
            }
            else
            {
                sim.Capture(_scratch);
                result = Checksum(_scratch) == EndChecksum ? KillcamFinish.Completed : KillcamFinish.Diverged;
            }
            sim.Restore(_end);
            Replaying = false;
            return result;
        }

        /// <summary>
        /// Overwrites the given scratch snapshot before hashing it.
        /// </summary>
        public static ulong Checksum(Sim.Sim sim, SimSnapshot scratch)
        {
            sim.Capture(scratch);
            return Checksum(scratch);
        }

        /// <summary>
        /// FNV-1a style hash over the snapshot in a fixed field order. Inactive pool entries add
        /// only their Active flag, so leftover data in free slots does not change the result.
        /// </summary>
        public static ulong Checksum(SimSnapshot s)
        {
            ulong h = FnvOffset;
            h = Mix(h, s.Tick);
            h = Mix(h, s.Time);
            h = Mix(h, (int)s.Mode);
            h = Mix(h, s.MatchElapsed);
            h = Mix(h, s.MatchEnded);
            h = Mix(h, s.WinnerId);
            h = Mix(h, s.WinnerTeam);
            h = Mix(h, s.TeamKills[0]);
            h = Mix(h, s.TeamKills[1]);
            h = Mix(h, s.TeamBanked[0]);
            h = Mix(h, s.TeamBanked[1]);
            h = Mix(h, s.NextProjectileId);
            for (int i = 0; i < s.Projectiles.Length; i++)
            {
                Projectile p = s.Projectiles[i];
                h = Mix(h, p.Active);
                if (!p.Active) continue;
                h = Mix(h, p.Id);
                h = Mix(h, p.Owner);
                h = Mix(h, (int)p.Kind);
                h = Mix(h, p.Position);
                h = Mix(h, p.Velocity);
                h = Mix(h, p.FuseTicks);
                h = Mix(h, p.SpawnTick);
                h = Mix(h, p.Bounces);
                h = Mix(h, p.Resting);
            }
            h = Mix(h, s.NextDropId);
            for (int i = 0; i < s.Drops.Length; i++)
            {
                DroppedWeapon d = s.Drops[i];
                h = Mix(h, d.Active);
                if (!d.Active) continue;
                h = Mix(h, d.Id);
                h = Mix(h, d.WeaponIndex);
                h = Mix(h, d.Position);
                h = Mix(h, d.Rounds);
                h = Mix(h, d.Reserve);
                h = Mix(h, d.OwnerId);
                h = Mix(h, d.DropTick);
                h = Mix(h, d.Attach);
            }
            h = Mix(h, s.NextTagId);
            for (int i = 0; i < s.Tags.Length; i++)
            {
                KillTag t = s.Tags[i];
                h = Mix(h, t.Active);
                if (!t.Active) continue;
                h = Mix(h, t.Id);
                h = Mix(h, t.VictimTeam);
                h = Mix(h, t.Killer);
                h = Mix(h, t.Position);
                h = Mix(h, t.DropTick);
                h = Mix(h, t.Victim);
            }
            h = Mix(h, s.NextStrikeId);
            for (int i = 0; i < s.Strikes.Length; i++)
            {
                Strike st = s.Strikes[i];
                h = Mix(h, st.Active);
                if (!st.Active) continue;
                h = Mix(h, st.Id);
                h = Mix(h, st.Owner);
                h = Mix(h, (int)st.Kind);
                h = Mix(h, st.Yaw);
                h = Mix(h, st.Target);
                h = Mix(h, st.CallTick);
                h = Mix(h, st.Impacts);
            }
            h = Mix(h, s.CombatantCount);
            // Only the first CombatantCount entries count, whatever the array length.
            for (int i = 0; i < s.CombatantCount; i++) h = Mix(h, s.Combatants[i]);
            for (int i = 0; i < s.SpawnLastUsed.Length; i++) h = Mix(h, s.SpawnLastUsed[i]);
            return h;
        }

        private static ulong Mix(ulong h, CombatantState c)
        {
            h = Mix(h, c.Id);
            h = Mix(h, c.IsBot);
            h = Mix(h, c.Team);
            h = Mix(h, c.Present);
            h = Mix(h, c.NoAutoRespawn);
            h = Mix(h, c.NoDrop);
            h = Mix(h, c.ViewLag);
            h = Mix(h, c.Alive);
            h = Mix(h, c.Health);
            h = Mix(h, c.Armor);
            h = Mix(h, c.LastDamageTime);
            h = Mix(h, c.RespawnAt);
            h = Mix(h, c.LastAttackerId);
            h = Mix(h, c.LastSpawnTime);
            h = Mix(h, c.Position);
            h = Mix(h, c.Velocity);
            h = Mix(h, c.Yaw);
            h = Mix(h, c.Pitch);
            h = Mix(h, c.Grounded);
            h = Mix(h, c.CrouchBlend);
            h = Mix(h, c.Sprinting);
            h = Mix(h, c.SprintEndTime);
            h = Mix(h, c.OnLadder);
            h = Mix(h, c.ClassIndex);
            h = Mix(h, c.PendingClassIndex);
            h = Mix(h, (int)c.LastHeld);
            h = Mix(h, c.SprintOverCrouch);
            h = Mix(h, c.SprintStoodUp);
            h = Mix(h, c.LaserOn);
            for (int i = 0; i < c.Loadout.Length; i++) h = Mix(h, c.Loadout[i]);
            for (int i = 0; i < c.Weapons.Length; i++)
            {
                h = Mix(h, c.Weapons[i].Rounds);
                h = Mix(h, c.Weapons[i].Reserve);
            }
            h = Mix(h, c.CurrentSlot);
            h = Mix(h, c.PendingSlot);
            h = Mix(h, (int)c.Phase);
            h = Mix(h, c.PhaseEndTime);
            h = Mix(h, c.QueuedSlot);
            h = Mix(h, c.QueuedSlotTime);
            h = Mix(h, c.ReloadQueued);
            h = Mix(h, c.ReloadQueuedTime);
            h = Mix(h, c.ReloadWasEmpty);
            h = Mix(h, (int)c.ReloadStage);
            h = Mix(h, c.ReloadStopRequested);
            h = Mix(h, c.MeleeCooldownEnd);
            h = Mix(h, c.AdsBlend);
            h = Mix(h, c.NextFireTime);
            h = Mix(h, c.FireQueued);
            h = Mix(h, c.FireQueuedTime);
            h = Mix(h, c.LastShotTime);
            h = Mix(h, c.ShotCount);
            h = Mix(h, c.Bloom);
            h = Mix(h, c.RecoilIndex);
            h = Mix(h, c.RecoilPitch);
            h = Mix(h, c.RecoilYaw);
            h = Mix(h, c.Lethals);
            h = Mix(h, c.Tacticals);
            h = Mix(h, c.CookStart);
            h = Mix(h, c.TacticalQueued);
            h = Mix(h, c.TacticalQueuedTime);
            h = Mix(h, c.FlashPeak);
            h = Mix(h, c.FlashStartTick);
            h = Mix(h, c.FlashEndTick);
            h = Mix(h, c.Kills);
            h = Mix(h, c.Deaths);
            h = Mix(h, c.Score);
            h = Mix(h, c.Assists);
            h = Mix(h, c.HeadshotKills);
            h = Mix(h, c.GrenadeKills);
            h = Mix(h, c.Confirms);
            h = Mix(h, c.Denies);
            // Exactly four recent-attacker entries are hashed.
            for (int i = 0; i < 4; i++)
            {
                h = Mix(h, c.RecentAttackerId[i]);
                h = Mix(h, c.RecentAttackerTick[i]);
            }
            h = Mix(h, c.RecentAttackerNext);
            h = Mix(h, c.FiredSinceSpawn);
            h = Mix(h, c.LadderExitTick);
            h = Mix(h, c.PrevYaw);
            h = Mix(h, c.PrevPitch);
            for (int i = 0; i < c.Attach.Length; i++) h = Mix(h, c.Attach[i]);
            for (int i = 0; i < c.AttachTable.Length; i++)
            {
                h = Mix(h, c.AttachTable[i]);
                h = Mix(h, c.PendingAttachTable[i]);
            }
            h = Mix(h, c.HasPendingAttach);
            h = Mix(h, c.LifeKills);
            h = Mix(h, c.StreaksHeld);
            h = Mix(h, c.RadarUntilTick);
            // The Rng state enters through an int cast. A missing Rng hashes as 0.
            h = Mix(h, c.Rng != null ? (int)c.Rng.State : 0);
            return h;
        }

        /// <summary>
        /// The standard 64-bit FNV offset basis and prime.
        /// </summary>
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Feeds the four bytes low to high, each XORed in and then multiplied, as FNV-1a does.
        /// </summary>
        private static ulong Mix(ulong h, int v)
        {
            for (int i = 0; i < 4; i++)
            {
                h ^= (byte)(v >> (8 * i));
                h *= FnvPrime;
            }
            return h;
        }

        /// <summary>
        /// Hashes the raw bit pattern, so 0 and -0 give different results.
        /// </summary>
        private static ulong Mix(ulong h, float v) { return Mix(h, BitConverter.SingleToInt32Bits(v)); }
        private static ulong Mix(ulong h, bool v) { return Mix(h, v ? 1 : 0); }

        /// <summary>
        /// Components are mixed in X, Y, Z order.
        /// </summary>
        private static ulong Mix(ulong h, System.Numerics.Vector3 v)
        {
            return Mix(Mix(Mix(h, v.X), v.Y), v.Z);
        }
    }
}
