using System;
using System.Collections.Generic;
using Solrivio.Sim;
using Vec3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>Match-scoped roam priors shared by all bots of one sim: per-POI heat deposited where
    /// combatants died, decayed by world time, per-team claims on POIs, and retirement of POIs
    /// that keep failing to be reached.</summary>
    public sealed class RoamKnowledge
    {
        #region Opponent model — where the GL is worth firing, and why

        /// <summary>Heat half-life, in seconds.</summary>
        public const float HeatHalfLife = 60f;

        /// <summary>Weight of heat in a POI's pick score, on top of a flat 1.</summary>
        public const float HeatWeight = 1.5f;

        /// <summary>A death heats only a POI within this horizontal radius of it.</summary>
        public const float HeatRadius = 10f;

        public const float HeatRise = 3f;

        /// <summary>Claims per team per POI.</summary>
        public const int ClaimsPerTeam = 2;

        /// <summary>A claim must be refreshed (by a pick) within this window or it lapses.</summary>
        public const float ClaimSeconds = 20f;

        /// <summary>A candidate POI lies between these horizontal distances from the bot.</summary>
        public const float PoiMinFlat = 4f;
        public const float PoiMaxFlat = 35f;

        /// <summary>Consecutive failed walks before a POI is retired.</summary>
        public const int PoiFailLimit = 4;

        /// <summary>One per sim, shared by all bots; replaced when the sim changes.</summary>
        private static RoamKnowledge _shared;
        private readonly Solrivio.Sim.Sim _sim;

        /// <summary>POI positions, fixed per map.</summary>
        private readonly Vec3[] _pos;

        /// <summary>Heat per POI at the time in <see cref="_heatAt"/>.</summary>
        private readonly float[] _heat;

        private readonly float[] _heatAt;

        /// <summary>Consecutive failed walks per POI.</summary>
        private readonly int[] _fails;

        /// <summary>Retired POIs, never picked again.</summary>
        private readonly bool[] _retired;

        /// <summary>Pick weights, reused by every <see cref="Choose"/> call.</summary>
        private readonly float[] _weights;

        public static RoamKnowledge For(Solrivio.Sim.Sim sim)
        {
            if (_shared == null || !ReferenceEquals(_shared._sim, sim))
            {
                _shared = new RoamKnowledge(sim.Map, sim);
            }
            return _shared;
        }

        /// <summary>Per-bot claim: POI, team and expiry.</summary>
        private int[] _claimPoi = Array.Empty<int>();

        private int[] _claimTeam = Array.Empty<int>();

        private float[] _claimUntil = Array.Empty<float>();

        /// <summary>Death count last seen per combatant.</summary>
        private int[] _deathsSeen = Array.Empty<int>();

        public RoamKnowledge(MapLayout map, Solrivio.Sim.Sim sim = null)
        {
            _sim = sim;
            int n = map != null ? map.Pois.Count : 0;
            _pos = new Vec3[n];
            for (int i = 0; i < n; i++)
            {
                _pos[i] = map.Pois[i].Position;
            }
            _heat = new float[n];
            _heatAt = new float[n];
            _fails = new int[n];
            _retired = new bool[n];
            _weights = new float[n];
            if (sim != null)
            {
                Grow(sim.Combatants.Count);
                for (int i = 0; i < sim.Combatants.Count; i++)
                {
                    _deathsSeen[i] = sim.Combatants[i] != null ? sim.Combatants[i].Deaths : 0;
                }
            }
        }
        #endregion

        #region Opponent model — poll, deposit, decay

        /// <summary>Number of POIs, fixed per map.</summary>
        public int Count => _pos.Length;

        public Vec3 Position(int i)
        {
            return _pos[i];
        }

        public bool IsRetired(int i)
        {
            return _retired[i];
        }

        /// <summary>Heat at <paramref name="i"/> at <paramref name="now"/>, decayed by world time.</summary>
        public float HeatAt(int i, float now)
        {
            if (_heat[i] <= 0f)
            {
                return 0f;
            }
            return _heat[i] * (float)Math.Pow(2.0, -(now - _heatAt[i]) / HeatHalfLife);
        }

        /// <summary>Adds one unit of heat at the nearest POI within <see cref="HeatRadius"/> horizontally and 3 m
        /// vertically; returns its index, or -1 when there is none.</summary>
        public int AddHeat(Vec3 where, float now)
        {
            int best = -1;
            float bestD = HeatRadius * HeatRadius;
            for (int i = 0; i < _pos.Length; i++)
            {
                if (Math.Abs(_pos[i].Y - where.Y) > 3f)
                {
                    continue;
                }
                float dx = _pos[i].X - where.X;
                float dz = _pos[i].Z - where.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 <= bestD)
                {
                    bestD = d2;
                    best = i;
                }
            }
            if (best < 0)
            {
                return -1;
            }
            _heat[best] = HeatAt(best, now) + 1f;
            _heatAt[best] = now;
            return best;
        }

        /// <summary>Heats the spot of every present combatant that died since the last call and releases its
        /// claim; a lower death count than seen is just taken over.</summary>
        public void ObserveDeaths(IReadOnlyList<CombatantState> all, float now)
        {
            Grow(all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                CombatantState c = all[i];
                if (c == null)
                {
                    continue;
                }
                if (c.Deaths > _deathsSeen[i])
                {
                    if (!c.Alive && c.Present)
                    {
                        AddHeat(c.Position, now);
                    }
                    _deathsSeen[i] = c.Deaths;
                    Release(i);
                }
                else if (c.Deaths < _deathsSeen[i])
                {
                    _deathsSeen[i] = c.Deaths;
                }
            }
        }
        #endregion

        #region Claims and retirement

        /// <summary>Claims <paramref name="poi"/> for the bot, dropping its previous claim; fails when the
        /// team already holds <see cref="ClaimsPerTeam"/> live claims on it.</summary>
        public bool TryClaim(int poi, int botId, int team, float now)
        {
            Grow(botId + 1);
            Release(botId); // one bot may itself claim only one POI
            if (team >= 0 && ClaimsOn(poi, team, now, botId) >= ClaimsPerTeam)
            {
                return false;
            }
            _claimPoi[botId] = poi;
            _claimTeam[botId] = team;
            _claimUntil[botId] = now + ClaimSeconds;
            return true;
        }
        public void Release(int botId)
        {
            if (botId >= 0 && botId < _claimPoi.Length)
            {
                _claimPoi[botId] = -1;
            }
        }

        /// <summary>Count of live claims by <paramref name="team"/> on <paramref name="poi"/>.</summary>
        public int ClaimsOn(int poi, int team, float now, int exceptBot = -1)
        {
            int n = 0;
            for (int i = 0; i < _claimPoi.Length; i++)
            {
                if (i != exceptBot && _claimPoi[i] == poi && _claimTeam[i] == team
                    && !(_claimUntil[i] <= now))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Retires the POI at <see cref="PoiFailLimit"/> consecutive failures.</summary>
        public void NoteFailed(int i)
        {
            _fails[i]++;
            if (_fails[i] >= PoiFailLimit)
            {
                _retired[i] = true;
            }
        }

        public void NoteReached(int i)
        {
            _fails[i] = 0;
        }
        #endregion

        #region Roll layers and footprint choices
        private bool Candidate(int i, Vec3 me, int botId, int team, float now)
        {
            if (_retired[i])
            {
                return false;
            }
            float dx = _pos[i].X - me.X;
            float dz = _pos[i].Z - me.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 < PoiMinFlat * PoiMinFlat || d2 > PoiMaxFlat * PoiMaxFlat)
            {
                return false;
            }
            return team < 0 || ClaimsOn(i, team, now, botId) < ClaimsPerTeam;
        }

        /// <summary>Weighted pick with a caller roll in [0,1): heat raises a candidate's weight, and with a
        /// side given, candidates toward it weigh up to three times as much. -1 if there is none.</summary>
        public int Choose(
            Vec3 me,
            int botId,
            int team,
            float now,
            double roll,
            bool haveSide,
            Vec3 side,
            int exclude = -1)
        {
            float sideX = side.X - me.X;
            float sideZ = side.Z - me.Z;
            float sideLen = (float)Math.Sqrt(sideX * sideX + sideZ * sideZ);
            bool sense = haveSide && sideLen > 0.5f;
            if (sense)
            {
                sideX /= sideLen;
                sideZ /= sideLen;
            }
            float tot = 0f;
            for (int i = 0; i < _pos.Length; i++)
            {
                _weights[i] = 0f;
                if (i == exclude || !Candidate(i, me, botId, team, now))
                {
                    continue;
                }
                float w = 1f + HeatWeight * HeatAt(i, now);
                if (sense)
                {
                    float dx = _pos[i].X - me.X;
                    float dz = _pos[i].Z - me.Z;
                    float len = (float)Math.Sqrt(dx * dx + dz * dz);
                    float cos = len > 0f ? (dx * sideX + dz * sideZ) / len : 0f;
                    w *= 1f + 2f * Math.Max(0f, cos);
                }
                _weights[i] = w;
                tot += w;
            }
            if (tot <= 0f)
            {
                return -1;
            }
            float r = (float)(roll * tot);
            int last = -1;
            for (int i = 0; i < _pos.Length; i++)
            {
                if (_weights[i] <= 0f)
                {
                    continue;
                }
                last = i;
                if (r < _weights[i])
                {
                    return i;
                }
                r -= _weights[i];
            }
            return last;
        }
        #endregion

        #region Flanks and spawn neighbours
        /// <summary>Nearest candidate to <paramref name="spot"/> within <paramref name="radius"/> of it;
        /// -1 if there is none.</summary>
        public int NearestCandidate(Vec3 spot, float radius, Vec3 me, int botId, int team, float now)
        {
            int best = -1;
            float bestD = radius * radius;
            for (int i = 0; i < _pos.Length; i++)
            {
                if (!Candidate(i, me, botId, team, now))
                {
                    continue;
                }
                float dx = _pos[i].X - spot.X;
                float dz = _pos[i].Z - spot.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 <= bestD)
                {
                    bestD = d2;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>The point a quarter turn around <paramref name="centroid"/> from <paramref name="me"/>,
        /// to the left or right, keeping my height.</summary>
        public static Vec3 FlankPoint(Vec3 me, Vec3 centroid, bool left)
        {
            float fx = me.X - centroid.X;
            float fz = me.Z - centroid.Z;
            float sx = left ? -fz : fz;
            float sz = left ? fx : -fx;
            return new Vec3(centroid.X + sx, me.Y, centroid.Z + sz);
        }

        /// <summary>Grows the per-combatant arrays, never shrinking them.</summary>
        private void Grow(int n)
        {
            if (n <= _claimPoi.Length && n <= _deathsSeen.Length)
            {
                return;
            }
            int target = Math.Max(n, 16);
            int pre = _claimPoi.Length;
            Array.Resize(ref _claimPoi, Math.Max(target, _claimPoi.Length));
            Array.Resize(ref _claimTeam, _claimPoi.Length);
            Array.Resize(ref _claimUntil, _claimPoi.Length);
            for (int i = pre; i < _claimPoi.Length; i++)
            {
                _claimPoi[i] = -1;
            }
            Array.Resize(ref _deathsSeen, Math.Max(target, _deathsSeen.Length));
        }
        #endregion
    }
}
