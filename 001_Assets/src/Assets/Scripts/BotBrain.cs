/*
 * Drives one bot's choices for a tick from the sim state, covering weapon-pickup walks, roam
 * goals, killstreak calls, threat scoring and the leash box. Pickup walks and roam goals both fill
 * the shared route list _corners from a path built in _scratchCorners, so whichever starts last
 * replaces the other's route and resets the corner index and repath time. Killstreak planning
 * reads the per-combatant sighting memory (_seenPos and _seenTime, indexed by combatant id), which
 * radar sweeps also update, and the held-since stamps kept by NoteStreaksHeld. It then writes one
 * plan (_ksPlanKind and _ksPlanPoint) that the StreakPlanKind and StreakPlanPoint properties
 * expose. SetLeash and ClearLeash reset the navigation state, so any goal chosen before the box
 * changed is dropped.
 */
using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.AI;
using SimVec3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// One bot's brain: reads the sim and drives its combatant —
    /// pickup walks, roam goals, called strikes, threat choice and
    /// the leash it must stay inside.
    /// </summary>
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        // ---- In-map weapon pickup ----------------------------------
        /// <summary>Walk to a dropped gun while idle with a dry
        /// primary. Stands down when engaged, leashed, climbing, on a
        /// link, or after 6 s without reaching it.</summary>
        private void UpdatePickup(CombatantState self, Solrivio.Sim.Sim sim, float now, IBotNavigation nav, bool navReady)
        {
            // Cleared at the start of every call, so a press lasts only for the tick in which the
            // bot stands in reach of its swap target.
            _pickupPressNow = false;
            // Chasing a target counts as engaged even when the state machine is not in Engage.
            bool engaged = _state == BotState.Engage || _pursuing;
            DroppedWeapon[] drops = sim.Drops;
            // A walk is under way: each tick decides whether to keep going, stop, or press.
            if (_pickupActive)
            {
                // The drop is looked up by its Id, so the walk stays on the same drop; the result
                // is -1 once that drop is no longer active.
                int idx = FindDrop(drops, _pickupDropId);
                // Measured from _pickupSince, which is set when the walk starts.
                bool timedOut = now - _pickupSince > PickupTimeout;
                bool stand = engaged || idx < 0 || !PrimaryDry(self) ||
                             !navReady || _hasLeash || _climbing ||
                             _onLink;
                if (stand || timedOut)
                {
                    // Only a timeout on a drop that still exists marks it refused. A stand-down
                    // for any other reason leaves the drop open to be chosen again.
                    if (timedOut && idx >= 0) _pickupRefusedId = _pickupDropId;
                    EndPickup();
                    return;
                }
                // The bot already carries this weapon, so there is nothing to press; the walk
                // keeps running until a stand-down or the timeout ends it.
                if (DroppedWeapons.SlotCarrying(self, drops[idx].WeaponIndex) >= 0) return;
                // Not yet in pickup range: keep following _corners.
                if (!DroppedWeapons.InRange(sim.Config, self, ref drops[idx])) return;
                // Press only when the automatic walk-over would take this same drop; otherwise
                // pressing would swap for a different, nearer drop.
                if (SwapWouldTake(sim.Config, self, drops) == idx)
                {
                    // The press happens only while the weapon phase is Ready; in any other phase
                    // the bot waits in place for a later tick.
                    _pickupPressNow = self.Phase == WeaponPhase.Ready;
                    return;
                }
                // In reach but not the swap target: the pickup is
                // met — don't keep circling.
                float px = drops[idx].Position.X - self.Position.X;
                float pz = drops[idx].Position.Z - self.Position.Z;
                // 0.36 is 0.6 squared, so this tests a flat distance of 0.6 m or less. For
                // example, px=0.5 and pz=0.3 give 0.34, so the walk ends and the drop is refused
                // instead of circling.
                if (px * px + pz * pz <= 0.36f)
                {
                    _pickupRefusedId = _pickupDropId;
                    EndPickup();
                }
                return;
            }
            // Starting a new walk is blocked by engagement, a missing nav, the leash, any ladder
            // or link movement, a throw in progress, or the look throttle.
            if (engaged || !navReady || _hasLeash || _climbing ||
                _leavingLadder || self.OnLadder || _onLink ||
                _throwKind != ThrowKind.None ||
                now < _nextPickupLook) return;
            // The next look is scheduled before choosing, so a failed choice or path also waits a
            // full interval.
            _nextPickupLook = now + PickupLookInterval;
            // The refused id is passed in, so a drop that timed out or was met without a swap is
            // not chosen again.
            int want = ChoosePickup(
                sim.Config, self, drops, false, _pickupRefusedId);
            if (want < 0) return;
            var from = SimConv.ToUnity(self.Position);
            var at = SimConv.ToUnity(drops[want].Position);
            // The path goes into the scratch list, so a failed or too-long path leaves the current
            // route in _corners untouched.
            if (!nav.TryPath(from, at, _scratchCorners)) return;
            // The length is summed along the path corners rather than taken as a straight line, so
            // a drop behind a wall with a long detour is rejected.
            if (PathLength(from, _scratchCorners) >
                PickupPathMax) return;
            // Commit the walk: copy the scratch path into _corners, start at corner 0 and delay
            // the next repath by one interval.
            _pickupActive = true;
            _pickupDropId = drops[want].Id;
            _pickupGoal = at;
            _pickupSince = now;
            PickupTrips++;
            _corners.Clear();
            for (int c = 0; c < _scratchCorners.Count; c++)
                _corners.Add(_scratchCorners[c]);
            _cornerIndex = 0;
            _nextRepathTime = now + RepathInterval;
        }

        /// <summary>
        /// Drop slot the brain's automatic walk-over would take, or
        /// -1: the nearest active, in-range drop of a valid weapon the
        /// bot does not already carry.
        /// </summary>
        public static int SwapWouldTake(GameConfig cfg, CombatantState self, DroppedWeapon[] drops)
        {
            // Any null input, or a config without a weapon table, returns -1, which means no swap.
            if (cfg == null || self == null || drops == null ||
                cfg.Weapons == null) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < drops.Length; i++)
            {
                // The return value is a slot index into drops, not a drop Id.
                if (!drops[i].Active) continue;
                if (!DroppedWeapons.InRange(cfg, self, ref drops[i])) continue;
                if (DroppedWeapons.SlotCarrying(self, drops[i].WeaponIndex) >= 0)
                    continue;
                // A drop whose weapon index falls outside cfg.Weapons is skipped rather than
                // indexed.
                if (drops[i].WeaponIndex < 0 ||
                    drops[i].WeaponIndex >= cfg.Weapons.Length) continue;
                float dx = drops[i].Position.X - self.Position.X;
                float dz = drops[i].Position.Z - self.Position.Z;
                // Squared flat distance is enough for ordering. Because the comparison below is
                // strict, the first of two equally near drops wins.
                float d = dx * dx + dz * dz;
                if (d >= bestDist) continue;
                bestDist = d;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Clears only the walk itself; _pickupRefusedId is kept, so a refused drop stays refused
        /// after the walk ends.
        /// </summary>
        private void EndPickup()
        {
            _pickupActive = false;
            _pickupDropId = -1;
            _pickupPressNow = false;
            _nextRepathTime = 0f; // fresh NavAgent plan next tick
        }

        /// <summary>
        /// Linear search over active drops only; a negative id, or no match, gives -1.
        /// </summary>
        private static int FindDrop(DroppedWeapon[] drops, int dropId)
        {
            if (dropId < 0) return -1;
            for (int i = 0; i < drops.Length; i++)
                if (drops[i].Active && drops[i].Id == dropId) return i;
            return -1;
        }

        /// <summary>
        /// Sums the segment lengths from the start through each corner in turn. For example, from
        /// (0,0,0) with corners (3,0,4) and (3,0,10) the total is 5+6=11. An empty list gives 0.
        /// </summary>
        private static float PathLength(Vector3 from, List<Vector3> corners)
        {
            float total = 0f;
            Vector3 prev = from;
            for (int i = 0; i < corners.Count; i++)
            {
                total += Vector3.Distance(prev, corners[i]);
                prev = corners[i];
            }
            return total;
        }

        // ---- Roaming ----------------------------------------------

        /// <summary>Seed of a combatant's roam rolls.</summary>
        public static int RoamRollSeed(int combatantId)
        {
            // The seed is linear in the combatant id, so each id gets its own repeatable seed.
            return 20261003 + combatantId * 155921;
        }

        /// <summary>Sim the roam logic reads instead of the live one.</summary>
        public void UseSimForRoam(Solrivio.Sim.Sim sim)
        {
            _roamSimOverride = sim;
        }

        /// <summary>
        /// Snaps the POI onto the navmesh within PoiSnap and then paths to it. Either failure
        /// records a failure on that POI in k. On success the POI is noted as reached and claimed
        /// for this bot and team as soon as the goal is taken, before the bot walks there.
        /// </summary>
        private bool TryTakePoi(IBotNavigation nav, Vector3 from, float now, RoamKnowledge k, int i, int team)
        {
            if (!nav.TrySample(SimConv.ToUnity(k.Position(i)), PoiSnap, out Vector3 spot) ||
                !TryTakeGoal(nav, from, now, spot))
            {
                k.NoteFailed(i);
                return false;
            }
            k.NoteReached(i);
            k.TryClaim(i, _id, team, now);
            return true;
        }

        /// <summary>
        /// On a successful path this replaces the current route and schedules the next roam pick;
        /// on failure every field is left as it was. _goalIsTower is cleared because this is a
        /// plain roam goal.
        /// </summary>
        private bool TryTakeGoal(IBotNavigation nav, Vector3 from, float now, Vector3 goal)
        {
            if (!nav.TryPath(from, goal, _scratchCorners)) return false;
            RoamPicks++;
            _roamPickedTime = now;
            _nextRoamPickTime = now + RoamPickInterval;
            _goalIsTower = false;
            _roamGoal = goal;
            _hasRoamGoal = true;
            _corners.Clear();
            for (int c = 0; c < _scratchCorners.Count; c++)
                _corners.Add(_scratchCorners[c]);
            _cornerIndex = 0;
            _nextRepathTime = now + RepathInterval;
            return true;
        }

        /// <summary>Mean last-seen position of the enemies seen within
        /// the last 20 s, if there are any.</summary>
        private bool TryEnemyCentroid(Solrivio.Sim.Sim sim, int team, float now, out SimVec3 centroid)
        {
            centroid = default;
            int count = 0;
            // Bounded by both counts, so a sighting memory shorter than the roster is never
            // indexed past its end.
            int n = Math.Min(sim.Combatants.Count, _seenTime.Length);
            for (int i = 0; i < n; i++)
            {
                if (i == _id) continue;
                CombatantState o = sim.Combatants[i];
                // Combatants with a negative team are skipped along with the bot's own team, so
                // only members of other teams contribute.
                if (o == null || !o.Present || o.Team == team || o.Team < 0) continue;
                if (now - _seenTime[i] > EnemyMemorySeconds) continue;
                // Sums the remembered positions, not the live ones. For example, sightings at
                // (0,0,0) and (10,0,4) average to (5,0,2).
                centroid += _seenPos[i];
                count++;
            }
            if (count == 0) return false;
            centroid = centroid / count;
            return true;
        }

        // ---- Killstreaks ------------------------------------------
        // The bot calls its own streaks: it does not hoard them, does
        // not put its own team in the blast, and only aims at a point
        // the strike can actually reach.

        /// <summary>Current strike intent: StreakKind, or -1.</summary>
        public int StreakPlanKind => _ksPlanKind;
        /// <summary>Where the intent strikes.</summary>
        public SimVec3 StreakPlanPoint => _ksPlanPoint;

        /// <summary>Index of the StrikeReactionByTier entry nearest to
        /// the given reaction (1 when the table is empty).</summary>
        public static int StreakTierOf(float strikeReaction)
        {
            // Starting at 1 means an empty table yields tier 1. Because the comparison is strict,
            // a reaction exactly halfway between two entries picks the lower index.
            int tier = 1;
            float bestD = float.MaxValue;
            for (int i = 0; i < StrikeReactionByTier.Length; i++)
            {
                float d = Math.Abs(
                    strikeReaction - StrikeReactionByTier[i]);
                if (d < bestD) { bestD = d; tier = i; }
            }
            return tier;
        }

        /// <summary>Seconds a held streak sits before the bot calls it,
        /// read from the tuning's tier.</summary>
        public float StreakCallDelay =>
            StreakCallDelays[StreakTierOf(_tune.StrikeReaction)];

        /// <summary>How close a radar contact must be for the bot to
        /// act on it: 25 m at tier 0, unlimited otherwise.</summary>
        public float RadarContactRange =>
            StreakTierOf(_tune.StrikeReaction) == 0
                ? EasyRadarRange : float.MaxValue;

        /// <summary>Does the strike's footprint cover p, judged at full
        /// health?</summary>
        public static bool StrikeFootprintHolds(
            GameConfig cfg, Strike s, SimVec3 p) =>
            StrikeFootprintHolds(cfg, s, p, cfg.MaxHealth);

        /// <summary>Does the strike's footprint cover p, judged at the
        /// given health?</summary>
        public static bool StrikeFootprintHolds(
            GameConfig cfg, Strike s, SimVec3 p, float health) =>
            InStrikeFootprint(cfg, s, p, health, out _);

        /// <summary>
        /// Takes the largest flat offset among pattern shells 0, 1 and 2. For example, offsets
        /// (3,4), (0,2) and (1,1) give a reach of 5.
        /// </summary>
        private static float MortarPatternReach(GameConfig cfg)
        {
            float reach = 0f;
            for (int sI = 0; sI < 3; sI++)
            {
                StrikeSim.PatternOffset(cfg, StrikeKind.Mortar, sI,
                    out float sOx, out float sOz);
                reach = Math.Max(reach, Mathf.Sqrt(
                    sOx * sOx + sOz * sOz));
            }
            return reach;
        }

        /// <summary>Flat distance from p to the airstrike line flown
        /// from <paramref name="from"/> over <paramref name="target"/>,
        /// the line clamped to the spread of its bombs.</summary>
        public static float AirstrikeLineDistance(
            GameConfig cfg, SimVec3 from, SimVec3 target, SimVec3 p)
        {
            // The offset runs from the caller's position to the target and sets the flight
            // direction.
            float ox = target.X - from.X, oz = target.Z - from.Z;
            float olen = Mathf.Sqrt(ox * ox + oz * oz);
            float halfLen = cfg.AirstrikeLength * 0.5f;
            int n = Math.Max(1, cfg.AirstrikeBombs);
            // Bombs are spaced AirstrikeLength/n apart, so the outermost one sits (n-1)/2 spacings
            // from the target, capped at half the length. For example, length 20 with 5 bombs
            // gives a spacing of 4 and legMax 8.
            float spacing = cfg.AirstrikeLength / n;
            float legMax = (n - 1) * 0.5f * spacing;
            if (legMax > halfLen) legMax = halfLen;
            // When from and target coincide in the flat plane, the direction falls back to +Z.
            float ux = olen > 0.0001f ? ox / olen : 0f;
            float uz = olen > 0.0001f ? oz / olen : 1f;
            float dx = p.X - target.X, dz = p.Z - target.Z;
            // s is the projection of p onto the flight line, clamped to ±legMax. The result is the
            // flat distance to the nearest point on that bombed segment, so points past either end
            // measure to the end bomb.
            float s = dx * ux + dz * uz;
            if (s > legMax) s = legMax;
            if (s < -legMax) s = -legMax;
            float cx = dx - s * ux, cz = dz - s * uz;
            return Mathf.Sqrt(cx * cx + cz * cz);
        }

        /// <summary>Does a ray from the eye along dir hit upward-facing
        /// ground within call range, no more than 2 m from the
        /// point?</summary>
        public static bool AimRayFinds(
            Solrivio.Sim.Sim sim, SimVec3 eye, SimVec3 dir, SimVec3 point)
        {
            GameConfig cfg = sim.Config;
            float d = 0f;
            SimVec3 n = default;
            // The ray reaches 2 m past call range, but any hit beyond call range is rejected
            // below.
            if (!sim.World.Raycast(eye, dir,
                    cfg.StreakCallRange + 2f, out d,
                    out n)) return false;
            // A normal with Y of 0.7 or less is a wall or steep slope, not ground a strike can be
            // called on.
            if (n.Y <= 0.7f || d > cfg.StreakCallRange) return false;
            // 4 is 2 squared: the hit point must lie within 2 m of the intended point.
            return (eye + dir * d - point).LengthSquared() <= 4f;
        }

        private bool IsRunningFromDanger =>
            _moveOwner == BotMoveOwner.FragDanger ||
            _moveOwner == BotMoveOwner.StrikeDanger;

        /// <summary>Tracks since when each streak has been held and
        /// drops a plan whose streak is gone.</summary>
        private void NoteStreaksHeld(CombatantState self, float now)
        {
            // NegativeInfinity marks a streak that is not held. The stamp is written only on the
            // first tick it is held, so it records when holding began.
            for (int k = 0; k < _ksHeldSince.Length; k++)
            {
                if (!Killstreaks.Holds(self, (StreakKind)k))
                    _ksHeldSince[k] = float.NegativeInfinity;
                else if (float.IsNegativeInfinity(_ksHeldSince[k]))
                    _ksHeldSince[k] = now;
            }
            // A plan for a streak that has been spent or lost is dropped here.
            if (_ksPlanKind >= 0 &&
                !Killstreaks.Holds(self, (StreakKind)_ksPlanKind))
                DropStreakPlan();
        }

        /// <summary>
        /// A streak that is not held is never ready; a held one becomes ready once it has been held
        /// for StreakCallDelay seconds.
        /// </summary>
        private bool StreakReady(StreakKind kind, float now)
        {
            float since = _ksHeldSince[(int)kind];
            return !float.IsNegativeInfinity(since) &&
                   now - since >= StreakCallDelay;
        }

        /// <summary>Reads this tick's events: remembers where the last
        /// counted death happened and notes the bot's own radar
        /// sweep.</summary>
        private void ReadStreakEvents(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, int nearest)
        {
            IReadOnlyList<SimEvent> items = sim.Events.Items;
            // Only the first Count entries are read; items may hold more.
            int count = sim.Events.Count;
            bool swept = false;
            bool teams = ModeRules.For(sim.Match.Mode).HasTeams;
            IReadOnlyList<CombatantState> all = sim.Combatants;
            for (int i = 0; i < count; i++)
            {
                SimEvent ev = items[i];
                if (ev.Kind == SimEventKind.UavSweep)
                {
                    if (ev.Actor == _id) swept = true;
                }
                else if (ev.Kind == SimEventKind.Death &&
                         ev.Target >= 0 && ev.Target < all.Count)
                {
                    // A death needs an actor. In team modes it counts when the victim was on the
                    // bot's own team; without teams it counts for any death that is not a suicide.
                    // When several qualify, the last one in the list wins.
                    bool counts = ev.Actor >= 0 &&
                        (teams
                            ? all[ev.Target].Team == self.Team
                            : ev.Actor != ev.Target);
                    if (counts)
                    {
                        _ksDeathSpot = ev.Point;
                        _ksHaveDeathSpot = true;
                    }
                }
            }
            // The sweep is handled once after the scan, however many sweep events this bot
            // produced this tick.
            if (swept) NoteRadarSweep(self, sim, cfg, now, nearest);
        }

        /// <summary>The radar reveals every enemy in range; with no
        /// target of its own the bot takes the nearest one.</summary>
        private void NoteRadarSweep(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, int nearest)
        {
            // Radar sightings are backdated. For example, with HuntSecondsNow at 10 and
            // RadarLeadSeconds at 2, each contact is stamped as seen 8 s ago. The floor of half a
            // tick keeps the stamp strictly before now.
            float age = HuntSecondsNow - RadarLeadSeconds;
            if (age < cfg.TickDt * 0.5f) age = cfg.TickDt * 0.5f;
            float stamp = now - age;
            float range = RadarContactRange;
            IReadOnlyList<CombatantState> all = sim.Combatants;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < all.Count && i < _seenTime.Length; i++)
            {
                CombatantState o = all[i];
                if (o == null || o.Id == _id || !o.Present || !o.Alive) continue;
                if (self.Team >= 0 && o.Team == self.Team) continue;
                if (Damage.HasSpawnProtection(cfg, o, now)) continue;
                float dist = SimMath.FlatLength(o.Position - self.Position);
                // Contacts out of range, or already seen at or after the stamp, are skipped, so
                // radar never overwrites a fresher real sighting.
                if (dist > range || _seenTime[o.Id] >= stamp) continue;
                _seenPos[o.Id] = o.Position;
                _seenTime[o.Id] = stamp;
                RadarContacts++;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = o.Id;
                }
            }
            // The nearest radar contact becomes the target only when the caller passed no nearest
            // visible enemy (nearest < 0).
            if (nearest >= 0 || best < 0) return;
            int before = _targetId;
            AdoptLaserGlimpse(best, now);
            // The lead is counted only when adopting it actually changed the target.
            if (_targetId != before) RadarLeads++;
        }

        /// <summary>Picks the mortar or airstrike call that catches the
        /// most contacts; failing that, after 20 s of waiting, aims at
        /// the last counted death spot.</summary>
        private void ChooseStrikePlan(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now)
        {
            // With no free strike slot nothing can be called, so planning stops early.
            if (StrikeSim.FreeSlot(sim) < 0) return;
            bool mortarOk = StreakReady(StreakKind.Mortar, now) &&
                Killstreaks.CommonRefusal(sim, self, StreakKind.Mortar) == StreakRefusal.None;
            bool airOk = StreakReady(StreakKind.Airstrike, now) &&
                Killstreaks.CommonRefusal(sim, self, StreakKind.Airstrike) == StreakRefusal.None;
            // At least one of the two kinds is ready and allowed past this point, which the
            // fallback relies on when it picks a kind.
            if (!mortarOk && !airOk) return;
            SimVec3 eye = self.EyePosition(cfg);
            IReadOnlyList<CombatantState> all = sim.Combatants;
            int mortarPick = -1, airPick = -1;
            int mortarHits = 0, airHits = 0;
            float mortarDist = float.MaxValue, airDist = float.MaxValue;
            for (int i = 0; i < all.Count && i < _seenTime.Length; i++)
            {
                // Candidate aim points are the remembered positions of contacts within
                // StreakTargetRange that the bot can actually aim at.
                if (!IsContact(self, sim, cfg, all[i], now)) continue;
                SimVec3 at = _seenPos[i];
                float dist = SimMath.FlatLength(at - self.Position);
                if (dist > StreakTargetRange || !StrikePointUsable(sim, cfg, eye, at)) continue;
                // Each kind is scored separately. A candidate whose footprint would catch a
                // teammate is skipped for that kind. More contacts caught wins, and ties go to the
                // nearer point (&& binds tighter than ||).
                if (mortarOk && !TeammateInFootprint(self, sim, cfg, StreakKind.Mortar, at))
                {
                    int hits = CountContacts(self, sim, cfg, now, StreakKind.Mortar, at);
                    if (hits > mortarHits || hits == mortarHits && dist < mortarDist)
                    {
                        mortarHits = hits;
                        mortarDist = dist;
                        mortarPick = i;
                    }
                }
                if (airOk && !TeammateInFootprint(self, sim, cfg, StreakKind.Airstrike, at))
                {
                    int hits = CountContacts(self, sim, cfg, now, StreakKind.Airstrike, at);
                    if (hits > airHits || hits == airHits && dist < airDist)
                    {
                        airHits = hits;
                        airDist = dist;
                        airPick = i;
                    }
                }
            }
            int pick = -1;
            StreakKind kind = StreakKind.Mortar;
            // An airstrike wins only with strictly more hits, so equal counts go to the mortar.
            if (airPick >= 0 && (mortarPick < 0 || airHits > mortarHits))
            {
                pick = airPick;
                kind = StreakKind.Airstrike;
            }
            else if (mortarPick >= 0)
            {
                pick = mortarPick;
                kind = StreakKind.Mortar;
            }
            if (pick >= 0)
            {
                StartStreakPlan(kind, _seenPos[pick], now);
                return;
            }
            // A NaN wait stamp means no wait is running. The fallback needs a remembered death
            // spot and at least StreakFallbackSeconds of waiting.
            if (!_ksHaveDeathSpot || float.IsNaN(_ksWaitSince) ||
                now - _ksWaitSince < StreakFallbackSeconds) return;
            if (SimMath.FlatLength(_ksDeathSpot - self.Position) > StreakTargetRange) return;
            if (!StrikePointUsable(sim, cfg, eye, _ksDeathSpot)) return;
            // Mortar is preferred when ready. Otherwise airOk must be true, since the method
            // returned earlier when both were false.
            kind = mortarOk ? StreakKind.Mortar : StreakKind.Airstrike;
            if (TeammateInFootprint(self, sim, cfg, kind, _ksDeathSpot)) return;
            StartStreakPlan(kind, _ksDeathSpot, now);
            StrikeFallbackPlans++;
        }

        /// <summary>
        /// Clearing the wait stamp to NaN means the fallback timer has to be started again before
        /// the next fallback plan.
        /// </summary>
        private void StartStreakPlan(StreakKind kind, SimVec3 point, float now)
        {
            _ksPlanKind = (int)kind;
            _ksPlanPoint = point;
            _ksPlanSince = now;
            _ksWaitSince = float.NaN;
            StrikePlans++;
        }

        private void DropStreakPlan()
        {
            // Only the kind is reset; the plan point and start time keep their old values.
            _ksPlanKind = -1;
        }

        /// <summary>A live, unprotected enemy seen recently enough to
        /// act on.</summary>
        private bool IsContact(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, CombatantState o, float now)
        {
            if (o == null || o.Id == _id || !o.Present || !o.Alive) return false;
            if (self.Team >= 0 && o.Team == self.Team) return false;
            if (Damage.HasSpawnProtection(cfg, o, now)) return false;
            // A contact stays usable for the longer of StreakContactSeconds and HuntSecondsNow
            // after it was last seen.
            return now - _seenTime[o.Id] <= Math.Max(StreakContactSeconds, HuntSecondsNow);
        }

        /// <summary>Can the bot aim a call at this point: it lands on
        /// the ground there, lies within pitch range and the aim ray
        /// finds it?</summary>
        private static bool StrikePointUsable(Solrivio.Sim.Sim sim, GameConfig cfg, SimVec3 eye, SimVec3 point)
        {
            SimVec3 landing = default;
            // The strike must have a landing point near the aimed height; a large vertical gap
            // means it would land on a roof or ledge instead.
            if (!StrikeSim.LandingPoint(sim, point, out landing)) return false;
            if (Math.Abs(landing.Y - point.Y) > StreakRoofTolerance) return false;
            SimVec3 toPoint = point - eye;
            float dist = toPoint.Length();
            // A point within 0.5 m of the eye gives no usable aim direction.
            if (dist < 0.5f) return false;
            SimMath.AnglesFromDirection(toPoint, out _, out float pitch);
            // The pitch must stay below the player's maximum pitch, because the call is aimed like
            // a look.
            if (Math.Abs(pitch) >= cfg.MaxPitch) return false;
            // The direction is normalised before the ray check, which relies on d being a
            // distance.
            return AimRayFinds(sim, eye, toPoint / dist, point);
        }

        private int CountContacts(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, StreakKind kind, SimVec3 p)
        {
            IReadOnlyList<CombatantState> all = sim.Combatants;
            int count = 0;
            for (int i = 0; i < all.Count && i < _seenTime.Length; i++)
            {
                if (!IsContact(self, sim, cfg, all[i], now)) continue;
                SimVec3 at = _seenPos[i];
                // For a mortar, a miss is the flat distance to the aim point; for an airstrike, it
                // is the distance to the bomb line flown from the bot's position. The aimed
                // contact itself has a miss of 0, so it always counts.
                float miss = kind == StreakKind.Mortar
                    ? SimMath.FlatLength(at - p)
                    : AirstrikeLineDistance(cfg, self.Position, p, at);
                float reach = kind == StreakKind.Mortar ? MortarClusterRadius : AirstrikeClusterHalfWidth;
                if (miss <= reach) count++;
            }
            return count;
        }

        private bool TeammateInFootprint(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, StreakKind kind, SimVec3 p)
        {
            // The airstrike line starts at the bot's own position, the same origin CountContacts
            // uses.
            return TeammateInFootprint(self, sim, cfg, kind, p, self.Position);
        }

        /// <summary>Would the strike hurt a teammate (only with
        /// friendly fire on)?</summary>
        private bool TeammateInFootprint(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, StreakKind kind, SimVec3 p, SimVec3 lineFrom)
        {
            // Without friendly fire, or for a teamless bot, a strike never blocks on teammates.
            if (!cfg.FriendlyFire || self.Team < 0) return false;
            IReadOnlyList<CombatantState> all = sim.Combatants;
            // The mortar footprint is its farthest shell offset plus its blast radius. For
            // example, a farthest offset of 5 and a radius of 3 give 8 m.
            float reach = kind == StreakKind.Mortar
                ? MortarPatternReach(cfg) + cfg.MortarRadius
                : cfg.AirstrikeRadius;
            for (int i = 0; i < all.Count; i++)
            {
                CombatantState mate = all[i];
                if (mate == null || mate.Id == _id || !mate.Present ||
                    !mate.Alive || mate.Team != self.Team) continue;
                float miss = kind == StreakKind.Mortar
                    ? SimMath.FlatLength(mate.Position - p)
                    : AirstrikeLineDistance(cfg, lineFrom, p, mate.Position);
                // The comparison is strict, so a teammate exactly at the edge of the footprint
                // does not block.
                if (miss < reach) return true;
            }
            return false;
        }

        private bool HasFreshContact(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now)
        {
            IReadOnlyList<CombatantState> all = sim.Combatants;
            // Returns on the first live, recent contact found.
            for (int i = 0; i < all.Count && i < _seenTime.Length; i++)
                if (IsContact(self, sim, cfg, all[i], now)) return true;
            return false;
        }

        /// <summary>
        /// Selects the slot through the ref and schedules a retry in case the call does not go
        /// through.
        /// </summary>
        private void Press(int slot, float now, ref int weaponSlot)
        {
            weaponSlot = slot;
            StreakPresses++;
            _ksRetryAt = now + StreakRetrySeconds;
        }

        // ---- Threat choice ----------------------------------------

        /// <summary>How much a rival demands attention: closer is
        /// worse, plus bonuses for hurting or aiming at the bot and for
        /// being low on health; a rival screened by its teammate counts
        /// less.</summary>
        public static float ThreatScore(float distance, bool hurtMeRecently, bool aimingAtMe, bool lowHealth, bool screened)
        {
            // Distance is floored at 0.5, so the distance term is at most 2. For example, 10 m
            // gives 0.1 before bonuses. A screened rival can score below zero.
            float d = distance < 0.5f ? 0.5f : distance;
            float score = 1f / d;
            if (hurtMeRecently) score += ThreatWeightHurtMe;
            if (aimingAtMe) score += ThreatWeightAimingAtMe;
            if (lowHealth) score += ThreatWeightLowHealth;
            if (screened) score -= ThreatWeightScreened;
            return score;
        }

        /// <summary>A rival takes over only when it scores about 30%
        /// above the current target.</summary>
        public static bool ThreatBeatsCurrent(float rivalScore, float currentScore)
        {
            // The margin scales with the current score's magnitude; the absolute value keeps it
            // positive when that score is negative. For example, with a stickiness of 1.3 and a
            // current score of 0.5, a rival needs more than 0.65.
            return rivalScore > currentScore + (ThreatStickiness - 1f) * Math.Abs(currentScore);
        }

        /// <summary>Does another member of the enemy's team stand in
        /// the flat corridor between the bot and the enemy?</summary>
        private static bool IsScreenedByTeammate(Solrivio.Sim.Sim sim, CombatantState self, CombatantState enemy, int enemyId)
        {
            // A teamless enemy has no teammates to screen it.
            if (enemy.Team < 0) return false;
            float dx = enemy.Position.X - self.Position.X;
            float dz = enemy.Position.Z - self.Position.Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // When the bot stands on the enemy's spot there is no direction, so the enemy is not
            // screened.
            if (dist < 0.001f) return false;
            float ux = dx / dist;
            float uz = dz / dist;
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                if (i == enemyId || i == self.Id) continue;
                CombatantState mate = sim.Combatants[i];
                if (mate == null || !mate.Alive || mate.Team != enemy.Team) continue;
                float mx = mate.Position.X - self.Position.X;
                float mz = mate.Position.Z - self.Position.Z;
                // along is the distance ahead toward the enemy and the cross term is the sideways
                // offset. A mate counts only strictly between the two and within ThreatScreenWidth
                // of the line.
                float along = mx * ux + mz * uz;
                if (along > 0f && along < dist &&
                    Math.Abs(mx * uz - mz * ux) < ThreatScreenWidth) return true;
            }
            return false;
        }

        public int Id => _id;

        public BotState State => _state;

        public bool IsClimbing => _climbing;

        /// <summary>
        /// True while climbing, stepping off a ladder, inside the step-on window, or crossing a
        /// link.
        /// </summary>
        private bool LadderSteers(float now) =>
            _climbing || _leavingLadder || now < _stepOnUntil || _onLink;

        /// <summary>
        /// Ladder and link movement names take precedence over the state-machine name.
        /// </summary>
        public string StateName
        {
            get
            {
                if (_climbing) return ClimbStateName;
                if (_leavingLadder) return LadderLeaveStateName;
                if (_onLink) return LinkStateName;
                return StateNames[(int)_state];
            }
        }

        private BotBehaviour _behaviour = BotBehaviour.Default;
        private int _dangerProjId = -1;
        private float _dodgedAt = float.NegativeInfinity;
        private float _fragNoiseAt = float.NegativeInfinity;
        private int _tagId = -1;
        private int _tagSlot = -1;
        private int _tagWantedId = -1;
        private float _tagLifeSpawn = float.NaN;
        private float _tagChanceOverride = -1f;
        /// <summary>
        /// These fixed arrays hold at most 12 entries.
        /// </summary>
        private readonly int[] _tagOrder = new int[12];
        private readonly float[] _tagFlat = new float[12];
        private readonly List<Vector3> _tagBestCorners =
            new List<Vector3>(24);
        private float[] _offAxisDeg = Array.Empty<float>();

        private int[] _seenHow = Array.Empty<int>();

        private int[] _seenHowTick = Array.Empty<int>();

        private int _periphTarget = -1;
        /// <summary>Target id the head is forced onto this tick, or
        /// -1.</summary>
        private int _headForcedFor = -1;

        /// <summary>Playstyle this brain plays.</summary>
        private BotPersonality _personality = BotPersonality.Neutral;

        private int _cvGoalIdx = -1;
        private readonly List<Vector3> _cvCorners =
            new List<Vector3>(24);

        /// <summary>Drop id the pickup walk is heading for, or
        /// -1.</summary>
        private int _pickupDropId = -1;
        /// <summary>Drop id whose pickup walk timed out or was met
        /// without a swap; not chosen again.</summary>
        private int _pickupRefusedId = -1;

        private float _ksLife = float.NaN;
        /// <summary>
        /// One entry per streak kind, indexed by StreakKind; NegativeInfinity means the streak is
        /// not held.
        /// </summary>
        private readonly float[] _ksHeldSince =
        {
            float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity
        };
        /// <summary>
        /// -1 means no strike plan.
        /// </summary>
        private int _ksPlanKind = -1;
        /// <summary>
        /// NaN means no fallback wait is running.
        /// </summary>
        private float _ksWaitSince = float.NaN;
        private int[] _threatCand = new int[8];
        private BotWeaponStyle _style = BotWeaponStyle.For(WeaponKind.Rifle);
        /// <summary>
        /// Sighting memory indexed by combatant id. It starts empty, so loops bound their index by
        /// _seenTime.Length.
        /// </summary>
        private SimVec3[] _seenPos = Array.Empty<SimVec3>();
        private float[] _seenTime = Array.Empty<float>();
        private int _targetId = -1;
        private float _lastSpawnSeen = float.NegativeInfinity;
        private float _lastHurtSeen = float.NegativeInfinity;
        private float _hurtLookUntil = float.NegativeInfinity;
        private readonly SimVec3[] _trackPoints = new SimVec3[TrackHistoryTicks];
        private readonly int[] _trackTicks = new int[TrackHistoryTicks];
        private int _trackTargetId = -1;
        /// <summary>
        /// _corners is the route being followed; paths are built in _scratchCorners first so a
        /// failure leaves the route intact.
        /// </summary>
        private readonly List<Vector3> _corners = new List<Vector3>(24);
        private readonly List<Vector3> _scratchCorners = new List<Vector3>(24);
        private float _farSince = float.PositiveInfinity;
        private float _quietSince = float.PositiveInfinity;
        private float _ladderSide = -1f;
        private float _strafeRate = 1f;
        private readonly SimVec3[] _trail = new SimVec3[StuckSamples];
        private float _huntNoPathSince = float.NaN;
        private int _huntBlockedId = -1;
        private float _huntBlockedUntil = float.NegativeInfinity;
        private int _fragNoticedId = -1;
        private float _fragNoticedAt = float.NegativeInfinity;
        private int _strikeFleeId = -1;
        private readonly float[] _recoilYawHist = new float[RecoilHistoryTicks];
        private readonly float[] _recoilPitchHist = new float[RecoilHistoryTicks];
        private readonly int[] _recoilTickHist = NewTickHistory();

        public BotBrain(GameRunner runner, int combatantId, BotDifficulty tuning)
        {
            _runner = runner;
            _id = combatantId;
            // A null tuning falls back to the Normal difficulty.
            _tune = tuning ?? BotDifficulty.Normal();
            // Seeded from the combatant id, so a given bot draws the same aim error and phases
            // every run.
            _rng = new System.Random(BotManager.MixSeed(20260906 + combatantId * 7919));
            _aimErrYaw = NextSigned();
            _aimErrPitch = NextSigned();
            _strafePhase = (float)_rng.NextDouble() * Mathf.PI * 2f;
            _wanderPhase = (float)_rng.NextDouble() * Mathf.PI * 2f;
            // Tower rolls use their own generator, so rolling them never shifts the main sequence.
            _towerRng = new System.Random(BotManager.MixSeed(TowerRollSeed(combatantId)));
        }

        /// <summary>Seed of a combatant's tower rolls.</summary>
        public static int TowerRollSeed(int combatantId)
        {
            return 20260924 + combatantId * 104729;
        }

        public static bool RollTowerOnSpawn(System.Random rng, float chance)
        {
            // NextDouble returns a value in [0,1), so a chance of 0 never rolls and a chance of 1
            // or more always does.
            return rng.NextDouble() < chance;
        }

        public void NoteShot()
        {
            ShotsFired++;
        }

        public void NoteHit()
        {
            Hits++;
        }

        public void NoteKill()
        {
            // A kill also raises the tower and tag wishes.
            Kills++;
            _towerWanted = true;
            _tagKillWanted = true;
        }

        public void NoteDeath()
        {
            Deaths++;
        }

        // ---- Leash -------------------------------------------------

        public bool IsLeashed => _hasLeash;

        /// <summary>Keeps the bot inside a box; it also sees only
        /// inside it.</summary>
        public void SetLeash(Vector3 min, Vector3 max)
        {
            SetLeash(min, max, min, max);
        }

        /// <summary>Keeps the bot inside one box while it sees inside
        /// another.</summary>
        public void SetLeash(Vector3 min, Vector3 max, Vector3 seeMin, Vector3 seeMax)
        {
            // Each axis is sorted, so the corners may be passed in any order. Only X and Z are
            // used; height is ignored.
            _leashMinX = Mathf.Min(min.x, max.x);
            _leashMaxX = Mathf.Max(min.x, max.x);
            _leashMinZ = Mathf.Min(min.z, max.z);
            _leashMaxZ = Mathf.Max(min.z, max.z);
            _seeMinX = Mathf.Min(seeMin.x, seeMax.x);
            _seeMaxX = Mathf.Max(seeMin.x, seeMax.x);
            _seeMinZ = Mathf.Min(seeMin.z, seeMax.z);
            _seeMaxZ = Mathf.Max(seeMin.z, seeMax.z);
            _hasLeash = true;
            // The old route and goal may lie outside the new box, so they are forgotten.
            ForgetWhereItWasGoing();
        }

        public void ClearLeash()
        {
            // Clearing when no leash is set changes nothing, so the current route survives.
            if (!_hasLeash) return;
            _hasLeash = false;
            ForgetWhereItWasGoing();
        }

        private void ForgetWhereItWasGoing()
        {
            _hasRoamGoal = false;
            _goalIsTower = false;
            _towerWanted = false;
            _corners.Clear();
            _cornerIndex = 0;
            _hasStepDir = false;
            // Zero times make a new roam pick and a repath due on the next tick. A pending tower
            // wish is also cleared.
            _nextRoamPickTime = 0f;
            _nextRepathTime = 0f;
        }

        private bool HighGroundAllowed => _mapHasLadders && !_hasLeash;

        /// <summary>
        /// Bounds are inclusive; both boxes use the values from the last SetLeash.
        /// </summary>
        private bool InsideLeash(float x, float z) =>
            x >= _leashMinX && x <= _leashMaxX &&
            z >= _leashMinZ && z <= _leashMaxZ;

        private bool InsideSight(float x, float z) =>
            x >= _seeMinX && x <= _seeMaxX &&
            z >= _seeMinZ && z <= _seeMaxZ;

        public bool TryGetRoamGoal(out Vector3 goal)
        {
            // The last goal is written out even when the result is false.
            goal = _roamGoal;
            return _hasRoamGoal;
        }

        public void PickRoamGoalNow(IBotNavigation nav, Vector3 from, float now)
        {
            // Without a nav nothing happens and the current goal is kept.
            if (nav == null) return;
            PickRoamGoal(nav, from, now);
        }
    }
}
