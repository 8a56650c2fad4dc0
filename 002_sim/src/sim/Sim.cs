using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim.Net;

namespace Solrivio.Sim
{
    /// <summary>
    /// Discrete event emitted by the simulation during a tick. Presentation reads these
    /// to drive audio, hit feedback, score popups and kill cams; nothing in sim reads
    /// them back.
    /// </summary>
    public struct SimEvent
    {
        public SimEventKind Kind;
        public int Actor;
        public int Target;
        public BodyPart Part;
        public float Damage;
        public bool Killed;
        public bool Headshot;
        public bool HitWorld;
        /// <summary>Victim had spawn protection (the hit did no damage).</summary>
        public bool Protected;
        /// <summary>Fired with a suppressor attached.</summary>
        public bool Suppressed;
        /// <summary>Hit landed on a teammate; no score or progression credit was granted.</summary>
        public bool Teammate;
        public Vector3 Origin;
        public Vector3 Point;
        public int Slot;
        public int Pellets;
        /// <summary>Projectile id for projectile events.</summary>
        public int Projectile;
        public float Strength;

        private int _weaponPlusOne;

        /// <summary>Weapon id for <see cref="SimEventKind.ShotFired"/> (and other per-weapon
        /// events); -1 = unknown. Presentation keys its per-weapon audio off this.</summary>
        public int Weapon
        {
            get => _weaponPlusOne - 1;
            set => _weaponPlusOne = value + 1;
        }

        public static SimEvent Shot(int actor, Vector3 origin, Vector3 point, bool hitWorld, int pellets = 1,
                                    int weapon = -1, bool suppressed = false)
            => new SimEvent { Kind = SimEventKind.ShotFired, Actor = actor, Target = -1, Origin = origin, Point = point,
                              HitWorld = hitWorld, Pellets = pellets, Weapon = weapon, Suppressed = suppressed };
    }

    /// <summary>Per-tick event buffer. The sim owns one; consumers (presentation adapter,
    /// tests) read the list after each <see cref="Sim.Step"/> and must not retain it.</summary>
    public sealed class SimEventList
    {
        private readonly List<SimEvent> _events = new List<SimEvent>();
        public IReadOnlyList<SimEvent> Items => _events;
        public int Count => _events.Count;
        public void Add(in SimEvent e) => _events.Add(e);
        public void Clear() => _events.Clear();
        public int CountOf(SimEventKind kind)
        {
            int n = 0;
            for (int i = 0; i < _events.Count; i++) if (_events[i].Kind == kind) n++;
            return n;
        }
    }

    /// <summary>
    /// Deterministic movement/combat core. A fixed-tick simulation: same config + seed +
    /// input stream -> identical results. No real-time clock, no unseeded randomness.
    /// </summary>
    public sealed class Sim
    {
        public readonly GameConfig Config;
        public readonly MapLayout Map;
        public readonly CollisionWorld World;
        public readonly HitboxHistory History;

        /// <summary>When set, the tick's events are dropped at the end of <see cref="Step"/>.</summary>
        public bool SuppressEvents;
        /// <summary>Snap spawn positions onto the network quantization grid.</summary>
        public bool SpawnOnWireGrid;
        /// <summary>Spawns left off the grid because they lay outside the wire range.</summary>
        public int SpawnsOutsideWireRange;
        /// <summary>Upper bound on the lag-compensation rewind, in ticks.</summary>
        public const int MaxRewindTicks = 53;

        public int Tick { get; private set; }
        public float Time { get; private set; }   // advanced by Dt each tick
        public float Dt => Config.TickDt;

        public readonly SimEventList Events = new SimEventList();
        public readonly MatchState Match = new MatchState();
        public readonly List<CombatantState> Combatants = new List<CombatantState>();

        /// <summary>Live projectiles (fixed pool). Walked each tick after the per-player
        /// update, in slot order.</summary>
        public readonly Projectile[] Projectiles = new Projectile[ProjectileSim.Capacity];
        public int NextProjectileId = 1;

        /// <summary>Loose weapons (fixed pool), walked each tick in slot order.</summary>
        public readonly DroppedWeapon[] Drops = new DroppedWeapon[20];
        public int NextDropId = 1;

        /// <summary>Kill-tag pool, walked each tick in slot order and captured in every
        /// snapshot.</summary>
        public readonly KillTag[] Tags = new KillTag[KillTags.Capacity];
        public int NextTagId = 1;

        /// <summary>Match rules are in force: an ended match is final and a class change
        /// waits for the next spawn.</summary>
        public bool MatchEnabled = true;

        /// <summary>Local prediction narrows the per-player loops to ONE combatant id and
        /// skips the world-wide updates. -1 (default) = the whole tick runs.</summary>
        public int PredictOnlyId = -1;

        /// <summary>The match's barrage strikes (2 fixed slots).</summary>
        public readonly Strike[] Strikes = new Strike[Killstreaks.Capacity];

        /// <summary>Monotonic barrage-strike ids; first = 1. Snapshotted together with the
        /// slot table.</summary>
        public int NextStrikeId = 1;

        // Test-only: a single fatal hit applied on the next tick (damage through
        // Damage.Apply so the match kill credit lands). A victim that is no longer
        // present or alive is ignored.
        private int _testKillVictim = -1;
        private int _testKillKiller = -1;

        /// <summary>True iff the last tick applied a <see cref="KillForTest"/> (caller
        /// reads right after the tick; a stale victim token leaves it false).</summary>
        public bool LastTestKillLanded { get; private set; }

        public Sim(GameConfig config, MapLayout map, uint seed)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            Map = map ?? throw new ArgumentNullException(nameof(map));
            World = new CollisionWorld(map);
            History = new HitboxHistory(config.HistoryTicks);
            _seed = seed;
            _spawnLastUsed = new float[Math.Max(1, map.Spawns.Count)];
            for (int i = 0; i < _spawnLastUsed.Length; i++) _spawnLastUsed[i] = -1000f;
            _los = World.HasLineOfSight;
            float playMin = map.BoundsMin.Y;
            for (int i = 0; i < map.Spawns.Count; i++) playMin = MathF.Min(playMin, map.Spawns[i].Position.Y);
            var solids = World.Solids;
            for (int i = 0; i < solids.Count; i++) playMin = MathF.Min(playMin, solids[i].Bottom);
            KillPlaneY = playMin - KillPlaneDepth;
        }

        /// <summary>Depth a player's origin may fall below the lowest play-space floor
        /// (spawn point or solid bottom) before the out-of-map kill fires.</summary>
        public const float KillPlaneDepth = 10f;

        /// <summary>Y of the out-of-map kill plane (see <see cref="KillPlaneDepth"/>).</summary>
        public float KillPlaneY { get; }

        /// <summary>Match is over and match rules are in force.</summary>
        public bool ResultFinal => MatchEnabled && Match.Ended;

        /// <summary>Set the tick counter and clock directly.</summary>
        public void SetClock(int tick, float time)
        {
            Tick = tick;
            Time = time;
        }

        /// <summary>Tick to rewind hitboxes to for a shooter with <paramref name="viewLag"/>
        /// ticks of view lag, clamped to <see cref="MaxRewindTicks"/> and to the oldest
        /// recorded tick.</summary>
        public int RewindTickFor(int viewLag)
        {
            if (viewLag <= 0) return Tick;
            int lag = viewLag > MaxRewindTicks ? MaxRewindTicks : viewLag;
            int oldest = Tick - History.Capacity + 1;
            int target = Tick - lag;
            return target >= oldest ? target : oldest;
        }

        /// <summary>Mark a seat present (spawns it) or absent (it stops being alive).</summary>
        public void SetPresent(int id, bool present)
        {
            if (id < 0 || id >= Combatants.Count) return;
            var s = Combatants[id];
            if (s.Present == present) return;
            s.Present = present;
            if (!present)
            {
                s.Alive = false;
                s.CookStart = -1f;
                return;
            }
            Spawn(s);
        }

        /// <summary>Base of the terrain column under <paramref name="feet"/>: where a
        /// body comes to rest after an out-of-map kill.
        /// Returns <paramref name="feet"/> unchanged when nothing lies
        /// below (callers then fall back to their own clamp).</summary>
        public Vector3 FloorBelow(Vector3 feet)
        {
            Vector3 probe = feet;
            float depth = feet.Y - KillPlaneY;      // sweep above the kill plane only
            if (depth > 0f && World.SnapToGround(ref probe, Config.Radius, Config.StandHeight, depth))
                return probe;
            return feet;
        }

        public CombatantState AddCombatant(string name, bool isBot, int team = -1, int classIndex = 0,
                                           int id = -1)
        {
            if (id < 0) id = Combatants.Count;
            // An id above the roster end fills the gap with empty placeholder seats.
            while (Combatants.Count < id)
            {
                int gapId = Combatants.Count;
                Combatants.Add(new CombatantState
                {
                    Id = gapId, Name = "", Present = false, Alive = false,
                    Rng = new DeterministicRng(_seed ^ (uint)(gapId * 7919 + 17))
                });
            }
            CombatantState s;
            if (id < Combatants.Count)
            {
                s = Combatants[id];
                if (s.Present) throw new InvalidOperationException(
                    $"combatant id {id} is already taken");
                // The seat's previous life banks FIRST: its score must not vanish with
                // the in-place overwrite.
                MatchRules.BankSeat(Match, s);
            }
            else
            {
                s = new CombatantState { Id = id };
                Combatants.Add(s);
            }
            s.Name = name;
            s.IsBot = isBot;
            s.Team = team;
            s.ClassIndex = classIndex;
            s.PendingClassIndex = -1;
            s.Present = true;
            s.NoAutoRespawn = false;
            s.NoDrop = false;
            // A fresh seat owns nothing the previous occupant had: their in-flight
            // projectiles, loose weapons and kill-assist window must not credit the
            // newcomer. Not under predict-only.
            if (PredictOnlyId < 0)
            {
                for (int p = 0; p < Projectiles.Length; p++)
                    if (Projectiles[p].Active && Projectiles[p].Owner == id) Projectiles[p].Active = false;
                // a fresh seat owns no strike.
                for (int k = 0; k < Strikes.Length; k++)
                    if (Strikes[k].Active && Strikes[k].Owner == id) Strikes[k].Active = false;
                DroppedWeapons.ClearOwnedBy(this, id);
            }
            ForgetAttacker(id);
            s.Kills = 0; s.Deaths = 0; s.Score = 0; s.Assists = 0;
            s.HeadshotKills = 0; s.GrenadeKills = 0; s.Confirms = 0; s.Denies = 0;
            s.LifeKills = 0; s.StreaksHeld = 0;
            s.RadarUntilTick = 0;
            for (int i = 0; i < s.AttachTable.Length; i++)
            {
                s.AttachTable[i] = -1;
                s.PendingAttachTable[i] = -1;
            }
            s.HasPendingAttach = false;
            s.Rng = new DeterministicRng(_seed ^ (uint)(id * 7919 + 17));
            Spawn(s);
            return s;
        }

        /// <summary>Clear any seat's last-enemy-attacker token naming <paramref name="id"/>
        /// (an assist must not outlive its seat). Full scan; join/leave only.</summary>
        private void ForgetAttacker(int id)
        {
            for (int i = 0; i < Combatants.Count; i++)
            {
                var c = Combatants[i];
                if (c == null || c.Id == id) continue;
                if (c.LastAttackerId == id) c.LastAttackerId = -1;
                for (int k = 0; k < CombatantState.RecentAttackerSlots; k++)
                    if (c.RecentAttackerId[k] == id) { c.RecentAttackerId[k] = -1; c.RecentAttackerTick[k] = -1; }
            }
        }

        public CombatantState Get(int id) => Combatants[id];

        /// <summary>First seat id not currently Present (placeholder or empty), or the
        /// roster end when every seat is taken.</summary>
        public int LowestFreeId()
        {
            for (int i = 0; i < Combatants.Count; i++)
                if (!Combatants[i].Present && string.IsNullOrEmpty(Combatants[i].Name)) return i;
            return Combatants.Count;
        }

        /// <summary>Empty a seat without recycling it: loose weapons, projectiles, the
        /// kill-assist window and any barrage they own go; identity clears. The seat
        /// keeps its id, RNG stream and score.</summary>
        public void RemoveCombatant(int id)
        {
            if (id < 0 || id >= Combatants.Count) return;
            var s = Combatants[id];
            SetPresent(id, false);
            if (PredictOnlyId < 0)
            {
                DroppedWeapons.ClearOwnedBy(this, id);
                for (int p = 0; p < Projectiles.Length; p++)
                    if (Projectiles[p].Active && Projectiles[p].Owner == id) Projectiles[p].Active = false;
                // a clean disconnect releases the seat's strikes.
                for (int k = 0; k < Strikes.Length; k++)
                    if (Strikes[k].Active && Strikes[k].Owner == id) Strikes[k].Active = false;
            }
            ForgetAttacker(id);
            s.Name = "";
            s.IsBot = false;
            s.NoAutoRespawn = false;
            s.NoDrop = false;
            s.PendingClassIndex = -1;
        }

        /// <summary>Place a seat at <paramref name="feet"/> facing <paramref name="yawDeg"/>
        /// and emit a Respawn event. Ignored under predict-only.</summary>
        public CombatantState PlaceAt(int id, Vector3 feet, float yawDeg, bool spawnProtected = false)
        {
            if (PredictOnlyId >= 0) return null;
            if (id < 0 || id >= Combatants.Count) return null;
            var s = Combatants[id];
            s.Present = true;
            s.ResetForSpawn(Config, feet, yawDeg, spawnProtected ? Time : 0f);
            LookStartsHere(s);
            Events.Add(new SimEvent { Kind = SimEventKind.Respawn, Actor = s.Id, Target = -1, Point = s.Position });
            return s;
        }

        /// <summary>Test-only: kill <paramref name="victimId"/> at the next
        /// tick, credited to <paramref name="killerId"/> via the normal damage path and
        /// match rules. Stale victim token ignored (no hit lands on the new occupant).</summary>
        public void KillForTest(int victimId, int killerId)
        {
            _testKillVictim = victimId;
            _testKillKiller = killerId;
            LastTestKillLanded = false;
        }

        private void ApplyTestKill()
        {
            int victimId = _testKillVictim, killerId = _testKillKiller;
            _testKillVictim = _testKillKiller = -1;
            LastTestKillLanded = false;
            if (victimId < 0 || victimId >= Combatants.Count
                || killerId < 0 || killerId >= Combatants.Count) return;
            if (victimId == killerId) return;
            var victim = Combatants[victimId];
            var killer = Combatants[killerId];
            // stale victim token: damage no dead/disconnected occupant
            if (!victim.Present || !victim.Alive || !killer.Present) return;
            var result = Damage.Apply(Config, killer, victim, victim.Health + victim.Armor + 1f, Time);
            if (!result.Killed) return;
            int slot = (killer.CurrentSlot >= 0 && killer.CurrentSlot < CombatantState.SlotCount) ? killer.CurrentSlot : 0;
            Vector3 eye = killer.EyePosition(Config);
            Vector3 aim = victim.EyePosition(Config);
            Hitscan.EmitDamageEvents(this, killer, victim, BodyPart.UpperTorso, result, aim, 0, slot, eye,
                                     killer.Loadout[slot]);
            LastTestKillLanded = true;          // the tick's events carry the kill (callers count)
        }

        /// <summary>
        /// Capture the rollback-relevant state into a reusable snapshot. Allocation-free:
        /// <paramref name="snap"/> must come from <see cref="NewSnapshot"/>.
        /// </summary>
        public void Capture(SimSnapshot snap)
        {
            snap.Tick = Tick;
            snap.Time = Time;
            snap.Mode = Match.Mode;
            snap.MatchElapsed = Match.Elapsed;
            snap.MatchEnded = Match.Ended;
            snap.WinnerId = Match.WinnerId;
            snap.WinnerTeam = Match.WinnerTeam;
            snap.TeamKills[0] = Match.TeamKills[0];
            snap.TeamKills[1] = Match.TeamKills[1];
            snap.TeamBanked[0] = Match.TeamBanked[0];
            snap.TeamBanked[1] = Match.TeamBanked[1];
            snap.NextProjectileId = NextProjectileId;
            for (int i = 0; i < Projectiles.Length; i++) snap.Projectiles[i] = Projectiles[i];
            snap.NextDropId = NextDropId;
            for (int i = 0; i < Drops.Length; i++) snap.Drops[i] = Drops[i];
            snap.NextTagId = NextTagId;
            for (int i = 0; i < Tags.Length; i++) snap.Tags[i] = Tags[i];
            // barrage strikes: strike slots + id counter ride the snapshot (a
            // rewind restores both together, like projectiles/drops/tags).
            snap.NextStrikeId = NextStrikeId;
            for (int i = 0; i < Strikes.Length; i++) snap.Strikes[i] = Strikes[i];
            // `snap` may have been sized for a roster of a DIFFERENT SIZE.
            // Clamp to the snapshot capacity rather than hard-require roster = capacity.
            snap.CombatantCount = Combatants.Count < snap.Combatants.Length ? Combatants.Count : snap.Combatants.Length;
            for (int i = 0; i < snap.CombatantCount; i++) Combatants[i].CopyTo(snap.Combatants[i]);
            {
                int n = _spawnLastUsed.Length < snap.SpawnLastUsed.Length ? _spawnLastUsed.Length : snap.SpawnLastUsed.Length;
                for (int i = 0; i < n; i++) snap.SpawnLastUsed[i] = _spawnLastUsed[i];     // spawn history affects pick
            }
        }

        /// <summary>
        /// Restore state from a snapshot, then clear the pending event buffer and
        /// truncate future rewind history.
        /// </summary>
        public void Restore(SimSnapshot snap)
        {
            Tick = snap.Tick;
            Time = snap.Time;
            Match.Mode = snap.Mode;
            Match.Elapsed = snap.MatchElapsed;
            Match.Ended = snap.MatchEnded;
            Match.WinnerId = snap.WinnerId;
            Match.WinnerTeam = snap.WinnerTeam;
            Match.TeamKills[0] = snap.TeamKills[0];
            Match.TeamKills[1] = snap.TeamKills[1];
            Match.TeamBanked[0] = snap.TeamBanked[0];
            Match.TeamBanked[1] = snap.TeamBanked[1];
            NextProjectileId = snap.NextProjectileId;
            for (int i = 0; i < Projectiles.Length; i++) Projectiles[i] = snap.Projectiles[i];
            NextDropId = snap.NextDropId;
            for (int i = 0; i < Drops.Length; i++) Drops[i] = snap.Drops[i];
            NextTagId = snap.NextTagId;
            for (int i = 0; i < Tags.Length; i++) Tags[i] = snap.Tags[i];
            NextStrikeId = snap.NextStrikeId;            // barrage strikes restore
            for (int i = 0; i < Strikes.Length; i++) Strikes[i] = snap.Strikes[i];
            {
                int n = snap.CombatantCount < Combatants.Count ? snap.CombatantCount : Combatants.Count;
                for (int i = 0; i < n; i++) snap.Combatants[i].CopyTo(Combatants[i]);
            }
            {
                int n = _spawnLastUsed.Length < snap.SpawnLastUsed.Length ? _spawnLastUsed.Length : snap.SpawnLastUsed.Length;
                for (int i = 0; i < n; i++) _spawnLastUsed[i] = snap.SpawnLastUsed[i];
            }
            History.Truncate(Tick);
            Events.Clear();
        }

        /// <summary>
        /// Allocate a snapshot sized for the given roster capacity and this sim's spawn
        /// history. Reuse it via <see cref="Capture"/> every rollback tick so the loop
        /// stays allocation-free.
        /// </summary>
        public SimSnapshot NewSnapshot(int combatantCapacity = 16)
        {
            return new SimSnapshot(combatantCapacity, _spawnLastUsed.Length);
        }

        /// <summary>
        /// Advance one tick. <paramref name="commands"/> is indexed by combatant id;
        /// missing or absent entries default to an idle command.
        /// </summary>
        public void Step(IReadOnlyList<InputCommand> commands)
        {
            Tick++;
            Time += Dt;
            Events.Clear();

            // first in the tick body (before gunfire/movement) so the kill's own
            // attribution lands on the same tick.
            if (_testKillVictim >= 0) ApplyTestKill();

            bool predictOnly = PredictOnlyId >= 0;
            for (int i = 0; i < Combatants.Count; i++)
            {
                var s = Combatants[i];
                if (s.Alive && s.Present && (!predictOnly || s.Id == PredictOnlyId))
                {
                    var cmd = CommandFor(commands, s);
                    s.ViewLag = cmd.ViewLag;
                    Movement.Update(this, s, in cmd);
                }
            }
            // Out-of-map kill: any targetable body still below the kill plane after this
            // tick's movement dies, with the usual damage events.
            // Never under prediction, and not once the match result is final.
            if (!predictOnly && !ResultFinal)
                for (int i = 0; i < Combatants.Count; i++)
                {
                    var s = Combatants[i];
                    if (!s.Targetable || s.Position.Y >= KillPlaneY) continue;
                    var vres = Damage.Apply(Config, null, s, s.Health + s.Armor + 1f, Time);
                    if (vres.Killed)
                        Hitscan.EmitDamageEvents(this, null, s, BodyPart.UpperTorso, vres, s.Position,
                                                 -1, -1, s.Position, -1);
                }
            for (int i = 0; i < Combatants.Count; i++)
            {
                var s = Combatants[i];
                if (s.Alive && s.Present && (!predictOnly || s.Id == PredictOnlyId))
                {
                    var cmd = CommandFor(commands, s);
                    WeaponSim.Update(this, s, in cmd);
                }
            }
            if (!predictOnly)
                ProjectileSim.Update(this, commands);   // projectiles advance
            else
                ProjectileSim.PredictIntent(this, commands);   // own throw only
            if (!predictOnly)
                DroppedWeapons.Update(this, commands);  // pickups after everything moved (after projectiles:
                                                        // order decides the pickup race)
            if (!predictOnly)
                KillTags.Update(this);                  // tag age-out

            // timer-driven call-ins before respawns; order is chosen, not accidental.
            if (!predictOnly)
                Killstreaks.Update(this, commands);

            for (int i = 0; i < Combatants.Count; i++)
            {
                var s = Combatants[i];
                if (!s.Present) continue;
                // predict-only: only the local seat regenerates/respawns here.
                if (predictOnly && s.Id != PredictOnlyId) continue;
                if (s.Alive)
                {
                    if (!predictOnly) Damage.Regen(Config, s, Time, Dt);
                }
                else if (!predictOnly && !s.NoAutoRespawn && Time >= s.RespawnAt && !Match.Ended)
                {
                    Spawn(s);
                }
            }

            // clock-to-zero ends the match (never from a predict run)
            if (!predictOnly)
                MatchRules.Update(this);

            for (int i = 0; i < Combatants.Count; i++)
            {
                var s = Combatants[i];
                History.Record(s.Id, Hitboxes.PoseOf(s, Config, Tick));
            }

            if (SuppressEvents) Events.Clear();
        }

        /// <summary>Command for <paramref name="s"/>, sanitised like the JSON decode
        /// (non-finite aim holds current, non-finite/out-of-range move zeroes or clamps): the
        /// single fallback for direct Step callers with raw commands.</summary>
        public static InputCommand CommandFor(IReadOnlyList<InputCommand> commands, CombatantState s)
            => commands != null && s.Id < commands.Count
                ? Sanitised(commands[s.Id], s)
                : InputCommand.Idle(0, s.Yaw, s.Pitch);

        private static InputCommand Sanitised(in InputCommand c, CombatantState s)
        {
            if (IsNumber(c.Yaw) && IsNumber(c.Pitch)
                && c.MoveX >= -1f && c.MoveX <= 1f && c.MoveZ >= -1f && c.MoveZ <= 1f) return c;
            InputCommand o = c;
            if (!IsNumber(o.Yaw)) o.Yaw = s.Yaw;
            if (!IsNumber(o.Pitch)) o.Pitch = s.Pitch;
            o.MoveX = !IsNumber(o.MoveX) ? 0f : Math.Max(-1f, Math.Min(1f, o.MoveX));
            o.MoveZ = !IsNumber(o.MoveZ) ? 0f : Math.Max(-1f, Math.Min(1f, o.MoveZ));
            return o;
        }

        private static bool IsNumber(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        private readonly uint _seed;
        // Per-spawn last-use timestamps indexed by map.Spawns index (parallel to map.Spawns).
        private readonly float[] _spawnLastUsed;
        // The enemy-eye / friendly-spawn lists `Spawn` rebuilds per call are reusable scratch:
        // a steady match respawns several times a second.
        private readonly List<Vector3> _enemyEyes = new List<Vector3>();
        private readonly List<Vector3> _friendlyPositions = new List<Vector3>();
        // cached LOS delegate -- a per-Spawn method-group would allocate on every spawn.
        private readonly SpawnSelector.LineOfSight _los;

        /// <summary>Hard-reset <paramref name="s"/> to spawn state at a RecentlyUsed-avoiding (and, in team modes, opponent-avoiding) spawn; emits a Respawn event.</summary>
        public void Spawn(CombatantState s)
        {
            if (Map.Spawns.Count == 0) { s.ResetForSpawn(Config, Vector3.Zero, 0f, Time); LookStartsHere(s); return; }

            bool teamAware = ModeRules.For(Match.Mode).HasTeams && s.Team >= 0;
            _enemyEyes.Clear();
            _friendlyPositions.Clear();
            for (int i = 0; i < Combatants.Count; i++)
            {
                var c = Combatants[i]; if (c == s || !c.Targetable) continue;
                if (teamAware && c.Team == s.Team) _friendlyPositions.Add(c.Position);
                else _enemyEyes.Add(c.EyePosition(Config));
            }
            int idx = SpawnSelector.Pick(Config, Map.Spawns, _enemyEyes, _spawnLastUsed, Time, _los,
                                         Config.StandEye, teamAware ? _friendlyPositions : null);
            _spawnLastUsed[idx] = Time;
            var sp = Map.Spawns[idx];
            s.ResetForSpawn(Config, sp.Position, sp.YawDeg, Time);
            LookStartsHere(s);
            World.SnapToGround(ref s.Position, Config.Radius, Config.StandHeight, 0.5f);

            if (SpawnOnWireGrid)
            {
                // pin the spawn onto the wire grid so the network encoding carries it exactly.
                var p = s.Position;
                if (Quantize.InWireRange(p.X) && Quantize.InWireRange(p.Y) && Quantize.InWireRange(p.Z))
                    s.Position = new Vector3(Quantize.OnGrid(p.X), Quantize.OnGridUp(p.Y), Quantize.OnGrid(p.Z));
                else
                    SpawnsOutsideWireRange++;   // spawn outside the wire range stays off the grid
            }
            Events.Add(new SimEvent { Kind = SimEventKind.Respawn, Actor = s.Id, Target = -1, Point = s.Position });
        }

        /// <summary>Line of sight through the collision world.</summary>
        public bool HasLineOfSight(Vector3 a, Vector3 b) => World.HasLineOfSight(a, b);

        /// <summary>Queue a class change for the seat's next spawn.</summary>
        public void RequestClass(int id, int classIndex)
        {
            if (id < 0 || id >= Combatants.Count) return;
            if (Config.Classes == null || classIndex < 0 || classIndex >= Config.Classes.Length) return;
            Combatants[id].PendingClassIndex = classIndex;
        }

        /// <summary>Put <paramref name="weapon"/> into the primary or secondary slot with a
        /// full magazine and starting reserve. Returns the slot, or -1 when refused.</summary>
        public int GiveWeapon(int combatantId, WeaponId weapon, bool makeCurrent = true)
        {
            if (PredictOnlyId >= 0) return -1;
            if (combatantId < 0 || combatantId >= Combatants.Count) return -1;
            int weaponIndex = WeaponDefs.IndexOf(weapon);
            if (Config.Weapons == null || weaponIndex < 0 || weaponIndex >= Config.Weapons.Length) return -1;
            var def = Config.Weapons[weaponIndex];
            if (def.Kind == WeaponKind.Knife) return -1;
            var s = Combatants[combatantId];
            int slot = WeaponDefs.IsPrimaryKind(def.Kind) ? 0 : 1;
            s.Loadout[slot] = weaponIndex;
            s.Attach[slot] = CombatantState.StoredKit(Config, weaponIndex, s.WishFor(weaponIndex));
            s.Weapons[slot].Rounds = def.MagSize;
            s.Weapons[slot].Reserve = def.ReserveStart;
            if (makeCurrent) s.CurrentSlot = slot;
            s.PendingSlot = -1;
            s.Phase = WeaponPhase.Ready;
            s.PhaseEndTime = 0f;
            s.ReloadWasEmpty = false;
            s.ReloadStage = ReloadStage.None;
            s.ReloadStopRequested = false;
            s.FireQueued = false;
            s.QueuedSlot = -1;
            s.ReloadQueued = false;
            if (s.CurrentSlot == slot)
            {
                s.NextFireTime = 0f;
                s.Bloom = 0f;
                s.RecoilIndex = 0;
                LookStartsHere(s);
            }
            return slot;
        }

        /// <summary>Queue a class change and, outside match rules, apply it at once to a
        /// live seat in place. Returns true when applied now.</summary>
        public bool ApplyClassNow(int id, int classIndex)
        {
            if (id < 0 || id >= Combatants.Count) return false;
            if (Config.Classes == null || classIndex < 0 || classIndex >= Config.Classes.Length) return false;
            var s = Combatants[id];
            s.PendingClassIndex = classIndex;
            if (MatchEnabled) return false;
            if (!s.Alive || !s.Present) return false;
            s.ResetForSpawn(Config, s.Position, s.Yaw, Time);
            LookStartsHere(s);
            return true;
        }

        private static void LookStartsHere(CombatantState s)
        {
            s.PrevYaw = s.Yaw;
            s.PrevPitch = s.Pitch;
        }

        /// <summary>Queue a packed attachment table for the seat.</summary>
        public void RequestAttachments(int id, ulong table)
        {
            if (id < 0 || id >= Combatants.Count) return;
            var s = Combatants[id];
            AttachmentDefs.Unpack(table, s.PendingAttachTable);
            s.HasPendingAttach = true;
        }

        /// <summary>Change the attachments on slot 0 or 1 now. Returns true when the kit
        /// actually changed.</summary>
        public bool SetAttachments(int id, int slot, int mask)
        {
            if (PredictOnlyId >= 0) return false;
            if (id < 0 || id >= Combatants.Count) return false;
            if (slot != 0 && slot != 1) return false;
            var s = Combatants[id];
            int weaponIndex = s.Loadout[slot];
            if (Config.Weapons == null || weaponIndex < 0 || weaponIndex >= Config.Weapons.Length) return false;
            if (Config.Weapons[weaponIndex].Kind == WeaponKind.Knife) return false;
            int stored = CombatantState.StoredKit(Config, weaponIndex, mask);
            if (AttachmentDefs.KitOf(Config, weaponIndex, stored) == s.Kit(Config, slot)) return false;
            s.Attach[slot] = stored;
            if (slot == s.CurrentSlot)
            {
                WeaponSim.CancelReload(s);
                s.Bloom = 0f;
                s.RecoilIndex = 0;
                LookStartsHere(s);
            }
            return true;
        }
    }
}
