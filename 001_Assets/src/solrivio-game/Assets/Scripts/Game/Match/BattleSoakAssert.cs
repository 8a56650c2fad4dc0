using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Solrivio.Sim;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// The stuck verdict's window machinery (§4.2). The caller samples bot positions on
    /// its own cadence and feeds them in here, so the judgement lives in one place:
    /// <list type="bullet">
    /// <item>displacement = the maximum flat distance between the anchor — the first alive
    /// sample after arming, and after each window reset — and any later sample; the window
    /// passes a bot that moved ≥<see cref="MinDistance"/> anywhere in it, however it ends;</item>
    /// <item>a failing bot that spent at least <see cref="HoldShare"/> of its observed
    /// ticks holding cover is a cover hold, not stuck;</item>
    /// <item>a bot that died inside the window, or was never seen alive in it, is not judged.</item>
    /// </list>
    /// <para>
    /// Call <see cref="Observe"/> once per bot per sample, <see cref="Judge"/> at the end of
    /// each window, and <see cref="Reset"/> the bot with the current sample to open the next.
    /// </para>
    /// </summary>
    public sealed class StuckWindowTally
    {
        /// <summary>Displacement the stuck verdict passes on, m (§4.2).</summary>
        public const float MinDistance = 1f;
        /// <summary>Share of a failing bot's observed window ticks it must spend
        /// holding cover to count as a cover hold (§6.2).</summary>
        public const float HoldShare = 0.5f;

        /// <summary>The judged outcome of a window.</summary>
        public enum Verdict
        {
            /// <summary>The bot died inside the window, or was never observed alive in
            /// it — the window is not judged.</summary>
            NotJudged,
            /// <summary>Reached ≥ 1 m from the window's anchor: the window passes.</summary>
            Moved,
            /// <summary>Neither moved nor held: a failure.</summary>
            Stuck,
            /// <summary>Failed as hold-cover: at least half of its observed ticks in the
            /// window sat holding cover, so it is not counted as wedged.</summary>
            CoverHold,
        }

        private readonly Vector3[] _anchor;
        private readonly bool[] _anchored;
        private readonly float[] _maxDisplacement;
        private readonly bool[] _aliveWholeWindow;
        private readonly int[] _aliveTicks;
        private readonly int[] _holdTicks;

        public StuckWindowTally(int bots)
        {
            _anchor = new Vector3[bots];
            _anchored = new bool[bots];
            _maxDisplacement = new float[bots];
            _aliveWholeWindow = new bool[bots];
            _aliveTicks = new int[bots];
            _holdTicks = new int[bots];
            for (int b = 0; b < bots; b++) _aliveWholeWindow[b] = true;
        }

        /// <summary>
        /// Fold one observation into a bot's open window. Displacement is flat-only.
        /// </summary>
        /// <param name="inCoverHold">This sample's combatant is holding cover. A bot
        /// passes on displacement regardless; one that fails is recounted as a cover
        /// hold when at least half of its observed window ticks sat holding.</param>
        public void Observe(int bot, bool alive, Vector3 position, bool inCoverHold)
        {
            if (!alive)
            {
                // Dead through any part of the window: the window is not judged.
                _aliveWholeWindow[bot] = false;
                return;
            }
            if (!_anchored[bot]) { _anchor[bot] = position; _anchored[bot] = true; }
            float d = SimMath.FlatLength(position - _anchor[bot]);
            if (d > _maxDisplacement[bot]) _maxDisplacement[bot] = d;
            _aliveTicks[bot]++;
            if (inCoverHold) _holdTicks[bot]++;
        }

        /// <summary>Judge a bot's open window.</summary>
        public Verdict Judge(int bot)
        {
            if (!_aliveWholeWindow[bot] || !_anchored[bot]) return Verdict.NotJudged;
            if (_maxDisplacement[bot] >= MinDistance) return Verdict.Moved;
            // At least half of the observed ticks held cover.
            return _aliveTicks[bot] > 0 && _holdTicks[bot] >= HoldShare * _aliveTicks[bot]
                ? Verdict.CoverHold
                : Verdict.Stuck;
        }

        /// <summary>
        /// Restart a bot's window at this sample.
        /// </summary>
        public void Reset(int bot, bool alive, Vector3 position)
        {
            _anchor[bot] = position;
            _anchored[bot] = alive;
            _maxDisplacement[bot] = 0f;
            _aliveWholeWindow[bot] = alive;
            _aliveTicks[bot] = 0;
            _holdTicks[bot] = 0;
        }
    }

    /// <summary>
    /// The soak receipt's accounting (§4.2): time-to-engage and TTK percentiles per
    /// difficulty tier, flank/frag danger, coverage and kill spread, clumping, and
    /// NavLink traversal credit — fed from <see cref="SimEvent"/>s (ShotFired, Damaged,
    /// Killed, BlastApplied) and from per-tick observations. The per-id tables are
    /// plain arrays indexed by combatant id.
    /// </summary>
    public sealed class SoakTally
    {
        public const int Tiers = 4;
        /// <summary>Per-tier percentile-sample cap — 4096 floats per tier and family;
        /// samples past the cap are dropped and counted.</summary>
        public const int SampleCap = 4096;
        /// <summary>Flank cone: a hit whose off-forward angle is more than 60° (§4.2;
        /// cos 60° = 0.5).</summary>
        public const float FlankConeCos = 0.5f;
        /// <summary>A remembered last hit stays credited this many seconds (§4.2).</summary>
        public const float FlankWindowSeconds = 5f;
        /// <summary>No shot for this long ends a fight clock (§4.2).</summary>
        public const float FightGapSeconds = 3f;
        /// <summary>Clump radius: two same-team alive bots this close apart (§4.2).</summary>
        public const float ClumpMetres = 4f;
        /// <summary>A Frag younger than this is still being thrown and flags nobody (§4.2).</summary>
        public const float FragThrowGraceSeconds = 0.3f;
        /// <summary>Chest line for the radius test — feet plus one (§4.2).</summary>
        public const float ChestHeight = 1f;
        /// <summary>Coverage grid pitch (§4.2).</summary>
        public const float CoverageCellMetres = 2f;
        /// <summary>Kill-spread grid pitch (§4.2).</summary>
        public const float KillCellMetres = 4f;
        /// <summary>NavLink end matching radius (§4.2).</summary>
        public const float LinkMatchMetres = 3f;

        private readonly int[] _tier;             // per bot id: compact tier, -1 for non-bot
        private readonly int _ids;
        // --- time-to-engage ---
        private readonly bool[] _engaging;
        private readonly bool[] _armed;           // a shotless engagement awaits its first shot
        private readonly float[] _engageSince;
        private readonly float[][] _tte = new float[Tiers][];
        private readonly int[] _tteN = new int[Tiers];
        // --- fights / TTK ---
        private readonly float[] _fightStart;
        private readonly float[] _lastShot;
        private readonly float[][] _ttk = new float[Tiers][];
        private readonly int[] _ttkN = new int[Tiers];
        private int _samplesDropped;
        // --- flank danger ---
        private readonly bool[] _hitSeen;         // [victim*_ids + attacker]
        private readonly bool[] _hitFlank;
        private readonly float[] _hitAt;
        public int FlankDeaths { get; private set; }
        public int FlankSamples { get; private set; }
        // --- frag danger ---
        private readonly int[] _blastId = new int[BlastCap];
        private readonly float[] _blastX = new float[BlastCap];
        private readonly float[] _blastY = new float[BlastCap];
        private readonly float[] _blastZ = new float[BlastCap];
        private readonly int[] _fragId;           // [slot]: live projectile id, int.MinValue when free
        private readonly bool[] _fragFlag;        // [slot*_ids + bot]: bot stood inside the frag's radius
        private readonly bool[] _fragKilled;      // a bot Killed by this tick's blast
        private int _blasts;
        public int FragThreats { get; private set; }
        public int FragEscapes { get; private set; }
        public int FragDeaths { get; private set; }
        // --- coverage / kill spread ---
        private CellGrid _coverage;
        private CellGrid _kills;
        // --- NavLink carry ---
        private int[] _linkOk;
        private int[] _linkFail;
        private readonly bool[] _linkOn;
        private readonly bool[] _hasStart;
        private readonly float[] _startX;
        private readonly float[] _startZ;
        private readonly int[] _lastJumps;
        private readonly int[] _lastDrops;
        private readonly int[] _lastFails;
        public int LinksUnmatched { get; private set; }
        // --- clump ---
        public long ClumpBotTicks { get; private set; }
        public long ClumpedBotTicks { get; private set; }

        public static readonly string[] TierLetters = { "E", "N", "H", "V" };

        public SoakTally(int[] tierOfId, int botSlots)
        {
            _tier = tierOfId ?? new int[0];
            _ids = _tier.Length;
            _engaging = new bool[_ids];
            _armed = new bool[_ids];
            _engageSince = new float[_ids];
            _fightStart = new float[_ids];
            for (int i = 0; i < _ids; i++) _fightStart[i] = float.NaN;
            for (int t = 0; t < Tiers; t++) { _tte[t] = new float[SampleCap]; _ttk[t] = new float[SampleCap]; }
            _lastShot = new float[_ids];
            _hitSeen = new bool[_ids * _ids];
            _hitFlank = new bool[_ids * _ids];
            _hitAt = new float[_ids * _ids];
            _fragId = new int[BlastCap];
            for (int s = 0; s < BlastCap; s++) _fragId[s] = int.MinValue;
            _fragFlag = new bool[BlastCap * _ids];
            _fragKilled = new bool[_ids];
            int slots = botSlots < 0 ? 0 : botSlots;
            _linkOn = new bool[slots];
            _hasStart = new bool[slots];
            _startX = new float[slots];
            _startZ = new float[slots];
            _lastJumps = new int[slots];
            _lastDrops = new int[slots];
            _lastFails = new int[slots];
        }

        /// <summary>Compact tier of a `--tiers` name, case-insensitively, in
        /// Easy/Normal/Hard/Veteran order; anything unrecognised falls back to Normal.</summary>
        public static int TierIndex(string word)
        {
            if (string.Equals(word, "Easy", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(word, "Hard", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(word, "Veteran", StringComparison.OrdinalIgnoreCase)) return 3;
            return 1;   // "Normal" and every unrecognised word
        }

        /// <summary>Whether an id is one of this soak's bots.</summary>
        public bool Ours(int id) => id >= 0 && id < _ids && _tier[id] >= 0;

        public int TierOf(int id) => Ours(id) ? _tier[id] : -1;

        /// <summary>
        /// Nearest-rank percentile over the first <paramref name="count"/> samples
        /// (clamped to the array's length): the sample at rank ⌈percent% × count⌉ in
        /// ascending order, NaN for count 0. Reports exact samples.
        /// </summary>
        public static float Percentile(float[] samples, int count, int percent)
        {
            if (samples == null || count <= 0) return float.NaN;
            if (count > samples.Length) count = samples.Length;
            var sorted = new float[count];
            Array.Copy(samples, sorted, count);
            Array.Sort(sorted);
            int rank = (int)(((long)count * percent + 99) / 100);   // ⌈percent·count/100⌉
            if (rank < 1) rank = 1;
            if (rank > count) rank = count;
            return sorted[rank - 1];
        }

        /// <summary>
        /// Whether a hit from attacker is outside the victim's forward cone: off-forward
        /// more than 60° (§4.2). Yaw is in degrees, forward (sin yaw, cos yaw); a
        /// coincident attacker (no direction) is not outside.
        /// </summary>
        public static bool IsOutsideCone(float yawDegrees, float victimX, float victimZ, float attackerX, float attackerZ)
        {
            float dx = attackerX - victimX;
            float dz = attackerZ - victimZ;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.0001f) return false;
            double yawRad = yawDegrees * Math.PI / 180.0;
            float fx = (float)Math.Sin(yawRad);
            float fz = (float)Math.Cos(yawRad);
            return (fx * dx + fz * dz) / len < FlankConeCos;
        }

        /// <summary>
        /// Index of the nearest link of the kind (any kind when anyKind) within the match
        /// radius of (x,z) at the named end, -1 when none (§4.2).
        /// </summary>
        public static int NearestLink(IReadOnlyList<NavLinkDef> links, float x, float z, bool useEnd, bool anyKind, NavLinkKind kind)
        {
            if (links == null) return -1;
            int best = -1;
            float bestDist = LinkMatchMetres * LinkMatchMetres;   // <= 3 m, a later equal distance wins
            for (int i = 0; i < links.Count; i++)
            {
                NavLinkDef d = links[i];
                if (!anyKind && d.Kind != kind) continue;
                float lx = useEnd ? d.End.X : d.Start.X;
                float lz = useEnd ? d.End.Z : d.Start.Z;
                float dx = lx - x, dz = lz - z;
                float dist = dx * dx + dz * dz;
                if (dist <= bestDist) { bestDist = dist; best = i; }
            }
            return best;
        }

        /// <summary>A metric value in the given format, "na" for NaN and the
        /// infinities; invariant culture throughout.</summary>
        public static string Num(float v, string format)
            => float.IsNaN(v) || float.IsInfinity(v) ? "na" : v.ToString(format, CultureInfo.InvariantCulture);

        private void AddSample(float[][] store, int[] counts, int tier, float value)
        {
            if (tier < 0 || tier >= Tiers) return;
            if (counts[tier] >= SampleCap) { _samplesDropped++; return; }
            store[tier][counts[tier]++] = value;
        }

        // --- time-to-engage ---
        /// <summary>
        /// Episode tracking (§4.2): a bot that starts engaging arms a clock; its first
        /// ShotFired disarms the episode into the tier's sample set. Stopping engaging,
        /// or not being alive, ends the episode without a sample; engaging again arms a
        /// fresh clock.
        /// </summary>
        public void NoteEngage(int id, bool engaging, bool alive, float now)
        {
            if (!Ours(id)) return;
            if (!alive || !engaging) { _engaging[id] = false; _armed[id] = false; return; }
            if (!_engaging[id])
            {
                _engaging[id] = true;
                _engageSince[id] = now;
                _armed[id] = true;
            }
            // Already engaging: the clock keeps its arming time.
        }

        public void NoteShot(int id, float now)
        {
            if (!Ours(id)) return;
            int tier = _tier[id];
            if (_armed[id])
            {
                AddSample(_tte, _tteN, tier, (now - _engageSince[id]) * 1000f);
                _armed[id] = false;
            }
            // Fights: start a clock on the first shot of a gap; every shot restamps last.
            if (float.IsNaN(_fightStart[id]) || now - _lastShot[id] > FightGapSeconds) _fightStart[id] = now;
            _lastShot[id] = now;
        }

        public void NoteKill(int killer, int victim, float now)
        {
            if (!Ours(killer) || killer == victim) return;
            if (float.IsNaN(_fightStart[killer])) return;
            AddSample(_ttk, _ttkN, _tier[killer], (now - _fightStart[killer]) * 1000f);
            _fightStart[killer] = float.NaN;
        }

        /// <summary>A killed bot's fight clock ends without a sample (§4.2).</summary>
        public void NoteBotDeath(int id)
        {
            if (!Ours(id)) return;
            _fightStart[id] = float.NaN;
            _armed[id] = false;
            _engaging[id] = false;
        }

        public int TteSamples(int tier) => _tteN[tier];
        public int TtkSamples(int tier) => _ttkN[tier];
        public float TtePercentile(int tier, int percent) => Percentile(_tte[tier], _tteN[tier], percent);
        public float TtkPercentile(int tier, int percent) => Percentile(_ttk[tier], _ttkN[tier], percent);

        // --- flank danger ---
        public void NoteHit(int victim, int attacker, float now, float victimYaw, float vx, float vz, float ax, float az)
        {
            if (!Ours(victim) || attacker < 0 || attacker >= _ids || attacker == victim) return;
            int p = victim * _ids + attacker;
            // A repeated hit inside the window keeps the first hit's flankness.
            if (_hitSeen[p] && now - _hitAt[p] <= FlankWindowSeconds) return;
            _hitSeen[p] = true;
            _hitAt[p] = now;
            _hitFlank[p] = IsOutsideCone(victimYaw, vx, vz, ax, az);
        }

        /// <summary>
        /// A death: a non-self non-grenade killer credits the last hit's stored
        /// classification (or, with no recent hit, the killing-blow cone); a grenade
        /// death is outside the sample. Either way the victim's own hit pairs reset
        /// (§4.2).
        /// </summary>
        public void NoteDeath(int victim, int killer, bool byGrenade, float now, float victimYaw, float vx, float vz, float ax, float az)
        {
            // Only our bots are credited as victims.
            if (!Ours(victim)) return;
            if (!byGrenade && killer >= 0 && killer < _ids && killer != victim)
            {
                int p = victim * _ids + killer;
                bool flank = _hitSeen[p] && now - _hitAt[p] <= FlankWindowSeconds
                    ? _hitFlank[p]
                    : IsOutsideCone(victimYaw, vx, vz, ax, az);
                FlankSamples++;
                if (flank) FlankDeaths++;
            }
            for (int a = 0; a < _ids; a++) _hitSeen[victim * _ids + a] = false;
        }

        // --- frag exposure ---
        /// <summary>
        /// Per tick, after the sim stepped (§4.2): once a Frag has lived
        /// FragThrowGraceSeconds, flag every alive bot standing inside its radius; the
        /// flags stand until its blast is resolved.
        /// </summary>
        public void ObserveFrags(Sim.Sim sim)
        {
            var projectiles = sim.Projectiles;
            var combatants = sim.Combatants;
            float radius = sim.Config.FragRadius;
            float lethal2 = radius * radius;
            int grace = (int)(FragThrowGraceSeconds * sim.Config.TickRate);
            int slots = projectiles.Length < _fragId.Length ? projectiles.Length : _fragId.Length;
            for (int s = 0; s < slots; s++)
            {
                Projectile p = projectiles[s];
                if (!p.Active || p.Kind != ProjectileKind.Frag) continue;
                if (_fragId[s] != p.Id)
                {
                    _fragId[s] = p.Id;
                    for (int b = 0; b < _ids; b++) _fragFlag[s * _ids + b] = false;
                }
                if (sim.Tick - p.SpawnTick < grace) continue;
                for (int id = 0; id < _ids && id < combatants.Count; id++)
                {
                    if (_tier[id] < 0) continue;
                    if (_fragFlag[s * _ids + id]) continue;
                    CombatantState c = combatants[id];
                    if (!c.Alive) continue;
                    float dx = c.Position.X - p.Position.X;
                    float dy = c.Position.Y + ChestHeight - p.Position.Y;
                    float dz = c.Position.Z - p.Position.Z;
                    if (dx * dx + dy * dy + dz * dz > lethal2) continue;
                    _fragFlag[s * _ids + id] = true;
                    FragThreats++;
                }
            }
        }

        /// <summary>BlastApplied (slot -2): remember the blast until the end of this
        /// tick's drain resolves it. Blasts past <see cref="BlastCap"/> in one tick are
        /// dropped.</summary>
        public void NoteBlast(int projectileId, float x, float y, float z)
        {
            if (_blasts >= BlastCap) return;
            _blastId[_blasts] = projectileId;
            _blastX[_blasts] = x;
            _blastY[_blasts] = y;
            _blastZ[_blasts] = z;
            _blasts++;
        }

        /// <summary>Killed by a grenade (slot -2): a dead flagged bot is "killed", not
        /// "escaped" (§4.2).</summary>
        public void NoteFragDeath(int victim)
        {
            if (!Ours(victim)) return;
            FragDeaths++;
            _fragKilled[victim] = true;
        }

        /// <summary>At drain end: resolve each noticed blast, count an escape for every
        /// flagged surviving bot past the lethal radius, and clear the flags.</summary>
        public void ResolveBlasts(Sim.Sim sim)
        {
            var combatants = sim.Combatants;
            float applied = Sim.ProjectileSim.FragLethalRadius(sim.Config, sim.Config.MaxHealth);
            float applied2 = applied * applied;
            for (int b = 0; b < _blasts; b++)
            {
                int s = -1;
                for (int k = 0; k < _fragId.Length; k++) if (_fragId[k] == _blastId[b]) { s = k; break; }
                if (s >= 0)
                {
                    float by = _blastY[b] + sim.Config.FragBlastLift;
                    for (int id = 0; id < _ids && id < combatants.Count; id++)
                    {
                        if (!_fragFlag[s * _ids + id]) continue;
                        _fragFlag[s * _ids + id] = false;
                        if (_fragKilled[id]) continue;
                        CombatantState c = combatants[id];
                        float dx = c.Position.X - _blastX[b];
                        float dy = c.Position.Y + ChestHeight - by;
                        float dz = c.Position.Z - _blastZ[b];
                        if (dx * dx + dy * dy + dz * dz > applied2) FragEscapes++;
                    }
                    _fragId[s] = int.MinValue;
                }
            }
            _blasts = 0;
            for (int id = 0; id < _ids; id++) _fragKilled[id] = false;
        }

        // --- coverage / kill spread ---
        public void InitGrids(float minX, float minZ, float maxX, float maxZ, Func<float, float, bool> walkable)
        {
            _coverage = new CellGrid(minX, minZ, maxX, maxZ, CoverageCellMetres, walkable);
            _kills = new CellGrid(minX, minZ, maxX, maxZ, KillCellMetres, null);
        }

        public bool HasGrids => _coverage != null;
        public void MarkFeet(float x, float z) { if (_coverage != null) _coverage.Mark(x, z); }
        public void MarkKill(float x, float z) { if (_kills != null) _kills.Mark(x, z); }
        public float CoveragePercent => _coverage != null ? _coverage.MarkedOpenPercent : float.NaN;
        public int CoverageCells => _coverage != null ? _coverage.OpenCount : 0;
        public int KillSpread => _kills != null ? _kills.MarkedCount : 0;

        // --- clump ---
        /// <summary>
        /// Per sampled tick (§4.2): every alive, teamed bot among the first
        /// <paramref name="count"/> ids adds a bot tick, and a clumped tick when any other
        /// alive teammate among them stands within <see cref="ClumpMetres"/>.
        /// </summary>
        public void NoteClump(IReadOnlyList<CombatantState> all, int[] botIds, int count)
        {
            float radius2 = ClumpMetres * ClumpMetres;
            for (int k = 0; k < count; k++)
            {
                int id = botIds[k];
                if (id < 0 || id >= all.Count) continue;
                CombatantState s = all[id];
                if (!s.Alive || s.Team < 0) continue;
                ClumpBotTicks++;
                for (int j = 0; j < count; j++)
                {
                    if (j == k) continue;
                    int oid = botIds[j];
                    if (oid < 0 || oid >= all.Count) continue;
                    CombatantState o = all[oid];
                    if (!o.Alive || o.Team != s.Team) continue;
                    float dx = o.Position.X - s.Position.X, dz = o.Position.Z - s.Position.Z;
                    if (dx * dx + dz * dz > radius2) continue;
                    ClumpedBotTicks++;
                    break;
                }
            }
        }

        public float ClumpPercent => ClumpBotTicks > 0 ? ClumpedBotTicks * 100f / ClumpBotTicks : float.NaN;

        // --- NavLink carry ---
        /// <summary>
        /// Per sampled tick, for each bot slot: the jump/drop/failure counters' deltas
        /// since the last call are credited to the nearest matching link — the start
        /// recorded when the bot got onto a link, else the current position — within
        /// the match radius; unmatched credit is counted apart.
        /// </summary>
        public void ObserveLink(int slot, bool onLink, float x, float z, int jumps, int drops, int fails,
            IReadOnlyList<NavLinkDef> links)
        {
            if (links == null || links.Count == 0 || slot < 0 || slot >= _linkOn.Length) return;
            if (_linkOk == null) { _linkOk = new int[links.Count]; _linkFail = new int[links.Count]; }
            int dJump = jumps - _lastJumps[slot], dDrop = drops - _lastDrops[slot], dFail = fails - _lastFails[slot];
            _lastJumps[slot] = jumps; _lastDrops[slot] = drops; _lastFails[slot] = fails;
            if (dJump > 0) Credit(slot, links, NavLinkKind.Jump, dJump, x, z, _linkOk);
            if (dDrop > 0) Credit(slot, links, NavLinkKind.Drop, dDrop, x, z, _linkOk);
            // Failures credit the nearest link start of any kind — the recorded start
            // when there is one, else the current position.
            if (dFail > 0)
            {
                int near = _hasStart[slot] ? NearestLink(links, _startX[slot], _startZ[slot], false, true, NavLinkKind.Jump)
                    : NearestLink(links, x, z, false, true, NavLinkKind.Jump);
                if (near >= 0) _linkFail[near] += dFail; else LinksUnmatched += dFail;
            }
            // Open/close are on-link state transitions.
            if (onLink && !_linkOn[slot])
            {
                _hasStart[slot] = true; _startX[slot] = x; _startZ[slot] = z;
            }
            else if (!onLink) _hasStart[slot] = false;
            _linkOn[slot] = onLink;
        }

        private void Credit(int slot, IReadOnlyList<NavLinkDef> links, NavLinkKind kind, int times,
            float x, float z, int[] into)
        {
            int near = _hasStart[slot] ? NearestLink(links, _startX[slot], _startZ[slot], false, false, kind) : -1;
            if (near < 0) near = NearestLink(links, x, z, true, false, kind);
            if (near >= 0) into[near] += times; else LinksUnmatched += times;
        }

        public int LinkSuccesses(int link) => _linkOk != null && link >= 0 && link < _linkOk.Length ? _linkOk[link] : 0;
        public int LinkFailures(int link) => _linkFail != null && link >= 0 && link < _linkFail.Length ? _linkFail[link] : 0;

        // --- event feed ---
        /// <summary>
        /// The §4.2 event feed for one drained tick: ShotFired draws time-to-engage and
        /// fight samples; a Damaged that is not blast blame stamps the victim's last hit;
        /// a BlastApplied (slot -2) is noted for resolution; a Killed marks the kill
        /// cell, feeds frag and flank accounting for our bots, and a non-grenade kill
        /// feeds the killer's TTK. The noticed blasts are resolved at the end.
        /// </summary>
        public void ScanEvents(Sim.Sim sim)
        {
            var events = sim.Events.Items;
            int count = sim.Events.Count;
            var combatants = sim.Combatants;
            float now = sim.Time;
            for (int e = 0; e < count; e++)
            {
                SimEvent ev = events[e];
                switch (ev.Kind)
                {
                    case SimEventKind.ShotFired:
                        NoteShot(ev.Actor, now);
                        break;
                    case SimEventKind.Hit:
                        if (ev.Slot == -2 || ev.Slot == -3) break;   // blast blame / frag death, never a hit
                        if (!Ours(ev.Target) || ev.Actor < 0 || ev.Actor >= combatants.Count || ev.Target >= combatants.Count) break;
                        CombatantState vh = combatants[ev.Target];
                        CombatantState ah = combatants[ev.Actor];
                        NoteHit(ev.Target, ev.Actor, now,
                            vh.Yaw, vh.Position.X, vh.Position.Z, ah.Position.X, ah.Position.Z);
                        break;
                    case SimEventKind.GrenadeExploded:
                        if (ev.Slot == -2) NoteBlast(ev.Projectile, ev.Point.X, ev.Point.Y, ev.Point.Z);
                        break;
                    case SimEventKind.Death:
                    {
                        bool byFrag = ev.Slot == -2;
                        if (ev.Target >= 0 && ev.Target < combatants.Count)
                        {
                            if (ev.Actor != ev.Target) MarkKill(ev.Point.X, ev.Point.Z);
                            if (byFrag) NoteFragDeath(ev.Target);
                            if (Ours(ev.Target))
                            {
                                CombatantState v = combatants[ev.Target];
                                float ax = v.Position.X, az = v.Position.Z;
                                if (ev.Actor >= 0 && ev.Actor < combatants.Count)
                                {
                                    ax = combatants[ev.Actor].Position.X;
                                    az = combatants[ev.Actor].Position.Z;
                                }
                                NoteDeath(ev.Target, ev.Actor, byFrag, now,
                                    v.Yaw, v.Position.X, v.Position.Z, ax, az);
                                NoteBotDeath(ev.Target);
                            }
                        }
                        if (!byFrag) NoteKill(ev.Actor, ev.Target, now);
                        break;
                    }
                }
            }
            // Every Killed of this drain is read by now; resolve the noticed blasts (§4.2).
            ResolveBlasts(sim);
        }

        /// <summary>One leading token per metric (§4.3): " tier_bots E:n N:.. H:.. V:..", tiers in array order.</summary>
        public void AppendTierTokens(StringBuilder sb, int[] bots, int[] kills, int[] deaths, int[] shots, int[] hits)
        {
            sb.Append(" tier_bots");
            for (int t = 0; t < Tiers; t++)
                sb.Append(' ').Append(TierLetters[t]).Append(':').Append(bots[t]);
            sb.Append(" tier_kd");
            for (int t = 0; t < Tiers; t++)
                sb.Append(' ').Append(TierLetters[t]).Append(':')
                    .Append(bots[t] > 0 ? Num((float)kills[t] / Math.Max(1, deaths[t]), "F2") : "na");
            sb.Append(" tier_hit_pct");
            for (int t = 0; t < Tiers; t++)
                sb.Append(' ').Append(TierLetters[t]).Append(':')
                    .Append(bots[t] > 0 && shots[t] > 0 ? Num(hits[t] * 100f / shots[t], "F1") : "na");
        }

        /// <summary>NaN percentiles (a tier with no samples) are "na", so an
        /// empty-sample run yields a parseable result, never a crash.</summary>
        public void AppendFightTokens(StringBuilder sb)
        {
            AppendPerTier(sb, "tte_ms_p50", (t) => Num(TtePercentile(t, 50), "F0"));
            AppendPerTier(sb, "tte_ms_p90", (t) => Num(TtePercentile(t, 90), "F0"));
            AppendPerTier(sb, "tte_n", (t) => _tteN[t].ToString(CultureInfo.InvariantCulture));
            AppendPerTier(sb, "ttk_ms_p50", (t) => Num(TtkPercentile(t, 50), "F0"));
            AppendPerTier(sb, "ttk_n", (t) => _ttkN[t].ToString(CultureInfo.InvariantCulture));
            if (_samplesDropped > 0) sb.Append(" fight_samples_dropped ").Append(_samplesDropped);
        }

        private static void AppendPerTier(StringBuilder sb, string key, Func<int, string> value)
        {
            sb.Append(' ').Append(key);
            for (int t = 0; t < Tiers; t++) { sb.Append(' ').Append(TierLetters[t]).Append(':'); sb.Append(value(t)); }
        }

        /// <summary>Flank and frag danger counts; flank_deaths_pct is "na" when no
        /// flank sample was taken, frags_per_life "na" with no lives.</summary>
        public void AppendDangerTokens(StringBuilder sb, int fragsThrown, int botDeaths, int botCount)
        {
            sb.Append(" flank_deaths_pct ").Append(FlankSamples > 0 ? Num(FlankDeaths * 100f / FlankSamples, "F1") : "na");
            sb.Append(" flank_deaths ").Append(FlankDeaths);
            sb.Append(" flank_samples ").Append(FlankSamples);
            sb.Append(" frag_threats ").Append(FragThreats);
            sb.Append(" frag_escapes ").Append(FragEscapes);
            sb.Append(" frag_deaths ").Append(FragDeaths);
            int lives = botDeaths + botCount;
            sb.Append(" frags_per_life ").Append(lives > 0 ? Num((float)fragsThrown / lives, "F2") : "na");
        }

        public void AppendSpreadTokens(StringBuilder sb)
        {
            sb.Append(" coverage_pct ").Append(Num(CoveragePercent, "F1"));
            sb.Append(" coverage_cells ").Append(CoverageCells);
            sb.Append(" kill_spread ").Append(KillSpread);
        }

        public void AppendClumpToken(StringBuilder sb)
        {
            sb.Append(" clump_pct ").Append(Num(ClumpPercent, "F1"));
        }

        public void AppendLinkTokens(StringBuilder sb, IReadOnlyList<NavLinkDef> links)
        {
            int total = links != null ? links.Count : 0;
            int used = 0;
            for (int i = 0; i < total; i++) if (LinkSuccesses(i) > 0) used++;
            sb.Append(" links_total ").Append(total);
            if (total == 0) return;
            sb.Append(" links_used ").Append(used);
            sb.Append(" links_unmatched ").Append(LinksUnmatched);
            sb.Append(" link_uses");
            for (int i = 0; i < total; i++)
            {
                string name = links[i].Name;
                name = string.IsNullOrEmpty(name) ? "link" + i : name.Replace(' ', '_').Replace(':', '_');
                sb.Append(' ').Append(name).Append(':').Append(LinkSuccesses(i)).Append('/').Append(LinkFailures(i));
            }
        }

        /// <summary>
        /// A marking grid over a fixed world-X/Z rectangle: the pitch doubles while the
        /// cell count exceeds the grid ceiling. Marking off the rectangle is a miss, not
        /// a crash; an optional walkability predicate — sampled at cell centres — splits
        /// cells into open (the denominator) and not.
        /// </summary>
        public sealed class CellGrid
        {
            private readonly float _minX, _minZ, _cell;
            private readonly int _nx, _nz;
            private readonly bool[] _marked;
            private readonly bool[] _open;
            private int _markedOpen;
            public int MarkedCount { get; private set; }
            public int OpenCount { get; private set; }

            public CellGrid(float minX, float minZ, float maxX, float maxZ, float cell, Func<float, float, bool> open)
            {
                _minX = minX; _minZ = minZ; _cell = cell;
                _nx = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cell));
                _nz = Math.Max(1, (int)Math.Ceiling((maxZ - minZ) / cell));
                while ((long)_nx * _nz > MaxGridCells) { _nx = (_nx + 1) / 2; _nz = (_nz + 1) / 2; _cell *= 2f; }
                _marked = new bool[_nx * _nz];
                _open = new bool[_nx * _nz];
                for (int j = 0; j < _nz; j++)
                    for (int i = 0; i < _nx; i++)
                    {
                        bool o = open == null || open(minX + (i + 0.5f) * _cell, minZ + (j + 0.5f) * _cell);
                        _open[j * _nx + i] = o;
                        if (o) OpenCount++;
                    }
            }

            /// <summary>Mark the cell holding (x,z): counts a cell once; off-rectangle is a miss.</summary>
            public bool Mark(float x, float z)
            {
                int i = (int)Math.Floor((x - _minX) / _cell);
                int j = (int)Math.Floor((z - _minZ) / _cell);
                if (i < 0 || j < 0 || i >= _nx || j >= _nz) return false;
                int k = j * _nx + i;
                if (_marked[k]) return false;
                _marked[k] = true;
                MarkedCount++;
                if (_open[k]) _markedOpen++;
                return true;
            }

            /// <summary>Marked open cells over open cells, NaN when the grid has none.</summary>
            public float MarkedOpenPercent => OpenCount > 0 ? _markedOpen * 100f / OpenCount : float.NaN;
        }

        // Hard ceiling on any grid's cell count (the coarsening loop's bound).
        private const int MaxGridCells = 250000;
        // Most blasts noted per tick, and the number of tracked frag slots.
        private const int BlastCap = 16;
    }
}
