using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using SimVec3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// The brain's small steps the other parts call: bursts and reloads,
    /// paths and corners, ladders and towers, pursuit, kill tags,
    /// grenades and the dangers it runs from, recoil memory.
    /// </summary>
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        // ---- Seeds and live scales ---------------------------------

        /// <summary>Seed of a combatant's kill-tag rolls.</summary>
        public static int TagRollSeed(int combatantId)
        {
            return 20261017 + combatantId * 130363;
        }

        /// <summary>How far it looks for tags, by its aggression.</summary>
        private float TagSeekRadiusNow => TagSeekRadius * _personality.Aggression;

        private static int[] NewTickHistory()
        {
            var ticks = new int[RecoilHistoryTicks];
            for (int i = 0; i < ticks.Length; i++) ticks[i] = int.MinValue;
            return ticks;
        }

        // ---- Small geometry ----------------------------------------

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Within <paramref name="radius"/> on the plane and
        /// on the same floor.</summary>
        private static bool Reached(Vector3 body, Vector3 goal, float radius)
        {
            return FlatDistance(body, goal) <= radius &&
                   Mathf.Abs(goal.y - body.y) <= GoalHeightSlack;
        }

        private static SimVec3 ChestPoint(CombatantState who, GameConfig cfg)
        {
            SimVec3 p = who.Position;
            p.Y += ChestLocalY * who.HeightScale(cfg);
            return p;
        }

        // ---- Bursts, reloads, the sidearm ---------------------------

        /// <summary>Stops firing; a burst that ran its length pauses
        /// before the next one.</summary>
        private void EndBurst(float now, bool finished)
        {
            _bursting = false;
            _burstCrouch = false;
            if (finished) _pauseUntil = now + _tune.BurstPause;
        }

        private void PressReload(float now, ref InputCommand c)
        {
            if (now < _nextReloadPress) return;
            c.Pressed |= Buttons.Reload;
            _nextReloadPress = now + ReloadRetrySeconds;
        }

        /// <summary>Whether the holstered gun answers this range better:
        /// inside the style's sidearm range or beyond its reach, widened
        /// by <paramref name="hysteresis"/> while the sidearm is out.</summary>
        private static bool SidearmSuits(BotWeaponStyle style, float distance, float hysteresis)
        {
            if (style.SidearmInside > 0f && distance < style.SidearmInside + hysteresis) return true;
            return style.SidearmBeyond > 0f && distance > style.SidearmBeyond - hysteresis;
        }

        /// <summary>A primary reload under fire: the loaded pistol comes
        /// out when it suits the range, or when the magazine is empty
        /// and the target is within swap range.</summary>
        private void DrawSidearmMidReload(CombatantState self, GameConfig cfg, WeaponDef weapon, WeaponState mag,
            float targetDist, float now, ref InputCommand c)
        {
            if (self.CurrentSlot != 0 || self.PendingSlot >= 0) return;
            if (weapon.Mode == FireMode.Melee || self.Weapons[1].Rounds <= 0) return;
            BotWeaponStyle style = BotWeaponStyle.For(weapon.Kind);
            if (SidearmSuits(style, targetDist, 0f) ||
                mag.Rounds == 0 && targetDist <= style.PistolSwapRange && self.PhaseEndTime - now > ReloadRetrySeconds)
                c.WeaponSlot = 2;
        }

        /// <summary>The range inside which a target is worth a shot: the
        /// advance distance, never under point-blank.</summary>
        private float EngageBand(BotWeaponStyle style)
        {
            return Mathf.Max(AdvanceBeyondNow(style, _styleSpeed), style.PointBlank);
        }

        /// <summary>The gun's spread at its current aim-down-sights blend,
        /// degrees: the hip spread eased toward the aimed one, so a scope
        /// that is not up yet is not trusted as if it were.</summary>
        private static float ScopeCorrectedCone(GameConfig cfg, CombatantState self, WeaponDef weapon)
        {
            float mult = weapon.AdsSpreadMult >= 0f ? weapon.AdsSpreadMult : cfg.AdsSpreadMult;
            float blend = Mathf.Clamp01(self.AdsBlend);
            float spread = weapon.BaseSpread * (1f + (mult - 1f) * blend);
            return Mathf.Max(spread, 0.25f);
        }

        /// <summary>A live teammate in the line from the eye to the aim
        /// point, within a body's radius and a margin of it, that the bot
        /// can see.</summary>
        private bool TeammateInLane(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, WeaponDef weapon,
            SimVec3 eye, SimVec3 point)
        {
            if (self.Team < 0) return false;
            SimVec3 lane = point - eye;
            float length = lane.Length();
            if (length < 0.001f) return false;
            SimVec3 dir = lane / length;
            if (weapon != null && weapon.Range > 0f && length > weapon.Range) length = weapon.Range;
            float reach = cfg.Radius + FriendlyLaneMargin;
            IReadOnlyList<CombatantState> all = sim.Combatants;
            for (int i = 0; i < all.Count; i++)
            {
                CombatantState mate = all[i];
                if (mate == null || mate.Id == _id || !mate.Targetable || mate.Team != self.Team) continue;
                SimVec3 feet = mate.Position;
                float top = feet.Y + mate.Height(cfg);
                SimVec3 chest = ChestPoint(mate, cfg);
                float along = SimVec3.Dot(chest - eye, dir);
                if (along <= 0f || along >= length) continue;
                SimVec3 at = eye + dir * along;
                if (at.Y < feet.Y - reach || at.Y > top + reach) continue;
                float dx = at.X - feet.X, dz = at.Z - feet.Z;
                if (dx * dx + dz * dz > reach * reach) continue;
                if (sim.World.HasLineOfSight(eye, chest)) return true;
            }
            return false;
        }

        // ---- Recoil memory -----------------------------------------

        private void RecordRecoil(CombatantState self, int tick)
        {
            int slot = ((tick % RecoilHistoryTicks) + RecoilHistoryTicks) % RecoilHistoryTicks;
            _recoilYawHist[slot] = self.RecoilYaw;
            _recoilPitchHist[slot] = self.RecoilPitch;
            _recoilTickHist[slot] = tick;
        }

        /// <summary>The kick the bot has noticed: the current one with no
        /// lag, otherwise the one of <c>RecoilCompLag</c> seconds ago
        /// (none when that tick was not recorded).</summary>
        private void LaggedRecoil(CombatantState self, int tick, GameConfig cfg, out float yaw, out float pitch)
        {
            int lag = Mathf.Clamp(Mathf.RoundToInt(_tune.RecoilCompLag * cfg.TickRate), 0, RecoilHistoryTicks - 1);
            if (lag == 0)
            {
                yaw = self.RecoilYaw;
                pitch = self.RecoilPitch;
                return;
            }
            int at = tick - lag;
            int slot = ((at % RecoilHistoryTicks) + RecoilHistoryTicks) % RecoilHistoryTicks;
            if (_recoilTickHist[slot] != at)
            {
                yaw = 0f;
                pitch = 0f;
                return;
            }
            yaw = _recoilYawHist[slot];
            pitch = _recoilPitchHist[slot];
        }

        // ---- Cover -------------------------------------------------

        private void EndCover(float now, float retryDelay)
        {
            _cvMode = CoverMode.None;
            _cvGoalIdx = -1;
            _cvArrived = false;
            _cvUseCorners = false;
            _cvCorners.Clear();
            _cvCornerIndex = 0;
            _cvNextDecide = now + retryDelay;
        }

        private void ResetCover()
        {
            _cvMode = CoverMode.None;
            _cvGoalIdx = -1;
            _cvArrived = false;
            _cvUseCorners = false;
            _cvCorners.Clear();
            _cvCornerIndex = 0;
            _cvNextDecide = 0f;
            _cvNextCheck = 0f;
            _stsBurst = false;
        }

        private void FaceCoverThreat(CombatantState self, GameConfig cfg, ref float desiredYaw, ref float desiredPitch)
        {
            SimVec3 to = _cvThreat - self.EyePosition(cfg);
            if (to.LengthSquared() < 0.0001f) return;
            SimMath.AnglesFromDirection(to, out desiredYaw, out desiredPitch);
        }

        private bool Pushing(float now) => now >= _pushFrom && now < _pushUntil;

        // ---- Paths -------------------------------------------------

        /// <summary>Keeps a path to the goal: plans again each time the
        /// repath time is up. A body off the mesh first walks back to the
        /// nearest mesh point.</summary>
        private void EnsurePath(IBotNavigation nav, Vector3 body, Vector3 goal, float now, bool huntStep)
        {
            if (nav == null) return;
            // A hunt's goal is the last seen spot: a new sighting moves it, and the path follows at once.
            bool moved = huntStep && _corners.Count > 0 && FlatDistance(_corners[_corners.Count - 1], goal) > GoalReached;
            if (!moved && now < _nextRepathTime) return;
            _nextRepathTime = now + RepathInterval;

            Vector3 from = body;
            _rejoinCorner = false;
            if (nav.TrySample(body, OffMeshSnap, out Vector3 onMesh) &&
                FlatDistance(body, onMesh) > OffMeshMin && Mathf.Abs(onMesh.y - body.y) <= OffMeshRise)
            {
                _rejoinCorner = true;
                _rejoinAt = onMesh;
                from = onMesh;
                OffMeshRepaths++;
            }
            if (!nav.TryPath(from, goal, _corners))
            {
                _corners.Clear();
                _rejoinCorner = false;
            }
            _cornerIndex = 0;
        }

        /// <summary>The flat direction to the next corner not yet
        /// reached, or false when the path is done.</summary>
        private bool TryStepDirection(Vector3 body)
        {
            if (_rejoinCorner)
            {
                if (_cornerIndex < _corners.Count && FlatDistance(body, _rejoinAt) > RejoinReached &&
                    StepToward(body, _rejoinAt)) return true;
                _rejoinCorner = false;
            }
            while (_cornerIndex < _corners.Count)
            {
                Vector3 corner = _corners[_cornerIndex];
                float rise = corner.y - body.y;
                if (FlatDistance(body, corner) > CornerReached || rise > ClimbCornerRise) break;
                _cornerIndex++;
            }
            if (_cornerIndex >= _corners.Count) return false;
            Vector3 next = _corners[_cornerIndex];
            if (StepToward(body, next)) return true;
            // Straight under a corner above it (a ladder's top): keep the last facing.
            _hasStepDir = _stepDir.sqrMagnitude > 0.5f;
            return _hasStepDir;
        }

        private bool StepToward(Vector3 body, Vector3 target)
        {
            float dx = target.x - body.x, dz = target.z - body.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d < 0.001f) return false;
            _stepDir = new Vector3(dx / d, 0f, dz / d);
            _hasStepDir = true;
            return true;
        }

        /// <summary>A roam goal: the roam hook's point of interest or
        /// flank first, then a point inside the leash, some high ground,
        /// or any reachable point nearby.</summary>
        private void PickRoamGoal(IBotNavigation nav, Vector3 from, float now)
        {
            _nextRoamPickTime = now + RoamPickInterval;
            _hasRoamGoal = false;
            _goalIsTower = false;
            if (nav == null) return;
            if (BotFeatures.Has(BotFeature.Roam))
            {
                bool handled = false;
                OnRoamGoal(nav, from, now, ref handled);
                if (handled) return;
            }
            if (_hasLeash)
            {
                var centre = new Vector3((_leashMinX + _leashMaxX) * 0.5f, from.y, (_leashMinZ + _leashMaxZ) * 0.5f);
                for (int i = 0; i < LeashPickTries; i++)
                {
                    var probe = new Vector3(
                        Mathf.Lerp(_leashMinX, _leashMaxX, (float)_rng.NextDouble()), from.y,
                        Mathf.Lerp(_leashMinZ, _leashMaxZ, (float)_rng.NextDouble()));
                    if (nav.TrySample(probe, LeashCentreSnap, out Vector3 spot) && InsideLeash(spot.x, spot.z)
                        && TryTakeGoal(nav, from, now, spot)) return;
                }
                if (nav.TrySample(centre, LeashCentreSnap, out Vector3 middle) && InsideLeash(middle.x, middle.z))
                    TryTakeGoal(nav, from, now, middle);
                return;
            }
            if (HighGroundAllowed && _rng.NextDouble() < HighRoamChanceWithBehaviour)
            {
                for (int i = 0; i < HighRoamTries; i++)
                {
                    if (nav.TryGetRandomPoint(from, RoamRadius, out Vector3 high) && high.y > from.y + HighRoamRise
                        && TryTakeGoal(nav, from, now, high)) return;
                }
            }
            if (nav.TryGetRandomPoint(from, RoamRadius, out Vector3 point))
                TryTakeGoal(nav, from, now, point);
        }

        /// <summary>Counts a body that wants to move but has stayed
        /// within a small circle for the whole window as stuck: it jumps,
        /// sidesteps and drops its path and goal.</summary>
        private void UpdateStuck(CombatantState self, float now, IBotNavigation nav, ref InputCommand c)
        {
            if (!_wantedToMove || _climbing || _onLink || self.OnLadder || _state == BotState.Engage && !_pursuing)
            {
                _trailCount = 0;
                _nextTrailTime = now;
                return;
            }
            if (now < _nextTrailTime) return;
            _nextTrailTime = now + StuckWindowSeconds / StuckSamples;
            _trail[_trailHead] = self.Position;
            _trailHead = (_trailHead + 1) % _trail.Length;
            if (_trailCount < _trail.Length) _trailCount++;
            if (_trailCount < StuckSamples) return;

            SimVec3 first = _trail[_trailHead];
            for (int i = 0; i < _trail.Length; i++)
                if (SimMath.FlatLength(_trail[i] - first) > StuckDistance) return;

            StuckEvents++;
            _trailCount = 0;
            c.Pressed |= Buttons.Jump;
            c.MoveX = _rng.NextDouble() < 0.5 ? -1f : 1f;
            _corners.Clear();
            _cornerIndex = 0;
            _rejoinCorner = false;
            _nextRepathTime = 0f;
            if (_state != BotState.Hunt && !_tagActive && !_pickupActive)
            {
                _hasRoamGoal = false;
                _goalIsTower = false;
                _nextRoamPickTime = now;
            }
        }

        // ---- Pursuit -----------------------------------------------

        /// <summary>Starts running the path to an engaged target that is
        /// on another floor, or that has stayed beyond the advance range
        /// for a while; stops once it is back on the same floor and near.</summary>
        private void UpdatePursuit(CombatantState self, Solrivio.Sim.Sim sim, float now, float desiredDist, bool navReady)
        {
            if (!navReady || _state != BotState.Engage || _targetId < 0 || _climbing || _onLink || _hasLeash)
            {
                _pursuing = false;
                _farSince = float.PositiveInfinity;
                return;
            }
            CombatantState target = sim.Combatants[_targetId];
            float gap = Mathf.Abs(target.Position.Y - self.Position.Y);
            bool far = desiredDist > AdvanceBeyondNow(_style, _styleSpeed);
            if (!far) _farSince = float.PositiveInfinity;
            else if (float.IsPositiveInfinity(_farSince)) _farSince = now;

            if (_pursuing)
            {
                if (gap < PursueHeightGapExit && !far)
                {
                    _pursuing = false;
                    _nextPursueTime = now + PursueRetryDelay;
                }
                return;
            }
            if (now < _nextPursueTime) return;
            if (gap > PursueHeightGap || far && now - _farSince >= PursueFarSeconds)
            {
                _pursuing = true;
                Pursuits++;
                _corners.Clear();
                _cornerIndex = 0;
                _nextRepathTime = 0f;
            }
        }

        // ---- Ladders and towers ------------------------------------

        private void CacheLadders(Solrivio.Sim.Sim sim)
        {
            _laddersChecked = true;
            _ladders = sim.World != null ? sim.World.Ladders : null;
            _mapHasLadders = _ladders != null && _ladders.Count > 0;
        }

        /// <summary>The ladder whose top a path corner stands at, or -1.</summary>
        private int LadderAt(Vector3 corner)
        {
            if (!_mapHasLadders) return -1;
            for (int i = 0; i < _ladders.Count; i++)
            {
                Box l = _ladders[i];
                float dx = corner.x - l.Center.X, dz = corner.z - l.Center.Z;
                float reach = LadderCornerReach + Mathf.Max(l.Half.X, l.Half.Z);
                if (dx * dx + dz * dz > reach * reach) continue;
                if (corner.y < l.Bottom || corner.y > l.Top + LadderCornerHeight) continue;
                return i;
            }
            return -1;
        }

        /// <summary>Whether a ladder takes the bot up to this corner.</summary>
        private bool LadderServes(Vector3 corner) => LadderAt(corner) >= 0;

        private void BeginClimb(Vector3 corner, float now)
        {
            _climbing = true;
            _climbCorner = corner;
            _climbStartTime = now;
            ClimbStarts++;
            EndBurst(now, false);
        }

        /// <summary>Walks into the ladder and climbs to the corner at its
        /// top, then steps off toward the corner; gives up after a
        /// while.</summary>
        private void UpdateClimb(CombatantState self, float now, IBotNavigation nav, bool navReady,
            ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ, ref bool localFrameMove)
        {
            int index = LadderAt(_climbCorner);
            if (index < 0 || now - _climbStartTime > ClimbTimeout)
            {
                _climbing = false;
                _nextClimbTime = now + ClimbRetryDelay;
                _corners.Clear();
                _cornerIndex = 0;
                if (index >= 0) StuckEvents++;
                return;
            }
            Box ladder = _ladders[index];
            SimVec3 body = self.Position;
            if (body.Y >= _climbCorner.y - ClimbDoneMargin || self.Position.Y >= ladder.Top - ClimbDoneMargin)
            {
                _climbing = false;
                Climbs++;
                float dx = _climbCorner.x - ladder.Center.X, dz = _climbCorner.z - ladder.Center.Z;
                SimMath.AnglesFromDirection(new SimVec3(dx, 0f, dz), out _stepOnYaw, out _);
                _leavingLadder = self.OnLadder;
                _leavingAtLip = true;
                _leaveLadderSince = now;
                _stepOnUntil = now + LadderStepOnSeconds;
                desiredYaw = _stepOnYaw;
                desiredPitch = 0f;
                moveX = 0f;
                moveZ = 1f;
                localFrameMove = true;
                return;
            }
            SimVec3 to = ladder.Center - body;
            to.Y = 0f;
            if (SimMath.FlatLength(to) > 0.01f) SimMath.AnglesFromDirection(to, out desiredYaw, out _);
            desiredPitch = 0f;
            moveX = 0f;
            moveZ = 1f;
            localFrameMove = true;
        }

        /// <summary>Gets off a ladder it is not climbing: over the lip it
        /// reached, or back down with a step to the side.</summary>
        private void LeaveLadder(CombatantState self, GameConfig cfg, float now,
            ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ, ref bool localFrameMove)
        {
            if (!_leavingLadder)
            {
                _leavingLadder = true;
                _leavingAtLip = false;
                _leaveLadderSince = now;
                _ladderSideUntil = now + LadderSideStepSeconds;
            }
            if (now - _leaveLadderSince > LadderLeaveTimeout)
            {
                _leaveLadderSince = now;
                _leavingAtLip = false;
                _ladderSide = -_ladderSide;
                _ladderSideUntil = now + LadderSideStepSeconds;
                StuckEvents++;
            }
            localFrameMove = true;
            desiredPitch = 0f;
            if (_leavingAtLip)
            {
                desiredYaw = _stepOnYaw;
                moveX = 0f;
                bool facing = Mathf.Abs(SimMath.WrapAngle(self.Yaw - _stepOnYaw)) <= LadderLipFacing;
                moveZ = facing || now - _leaveLadderSince < LadderLipHold ? 1f : 0f;
                return;
            }
            moveX = now < _ladderSideUntil ? _ladderSide : 0f;
            moveZ = -1f;
        }

        /// <summary>A path to a standing spot at the top of a ladder, from
        /// where the bot holds high ground.</summary>
        private void TryPickTowerGoal(IBotNavigation nav, Vector3 from, float now)
        {
            _nextTowerTime = now + TowerRetryDelay;
            if (nav == null || !_mapHasLadders || _roamSimOverride == null && (_runner == null || _runner.Sim == null)) return;
            Solrivio.Sim.Sim sim = _roamSimOverride ?? _runner.Sim;
            int start = _towerRng.Next(_ladders.Count);
            for (int k = 0; k < _ladders.Count; k++)
            {
                Box ladder = _ladders[(start + k) % _ladders.Count];
                if (ladder.Top < GroundY + HighRoamRise) continue;
                if (_hasLeash && !InsideLeash(ladder.Center.X, ladder.Center.Z)) continue;
                for (int side = -1; side <= 1; side += 2)
                {
                    bool thinX = ladder.Half.X <= ladder.Half.Z;
                    SimVec3 local = thinX
                        ? new SimVec3(side * (ladder.Half.X + TowerGoalInset), 0f, 0f)
                        : new SimVec3(0f, 0f, side * (ladder.Half.Z + TowerGoalInset));
                    SimVec3 spot = ladder.ToWorld(local);
                    spot.Y = ladder.Top;
                    if (!StandsOn(sim, spot)) continue;
                    if (!nav.TrySample(spot.ToUnity(), TowerGoalSnap, out Vector3 goal)) continue;
                    if (!nav.TryPath(from, goal, _scratchCorners)) continue;
                    RoamPicks++;
                    TowerGoals++;
                    _towerWanted = false;
                    _towerGoal = goal;
                    _haveTowerGoal = true;
                    _roamGoal = goal;
                    _hasRoamGoal = true;
                    _goalIsTower = true;
                    _roamPickedTime = now;
                    _nextRoamPickTime = now + RoamPickInterval;
                    _corners.Clear();
                    for (int c = 0; c < _scratchCorners.Count; c++) _corners.Add(_scratchCorners[c]);
                    _cornerIndex = 0;
                    _nextRepathTime = now + RepathInterval;
                    return;
                }
            }
        }

        /// <summary>A floor just under the point and room to stand on it.</summary>
        private static bool StandsOn(Solrivio.Sim.Sim sim, SimVec3 spot)
        {
            GameConfig cfg = sim.Config;
            SimVec3 above = spot + new SimVec3(0f, 0.5f, 0f);
            if (!sim.World.Raycast(above, new SimVec3(0f, -1f, 0f), 1f, out float down, out _)) return false;
            SimVec3 feet = above - new SimVec3(0f, down - 0.02f, 0f);
            return !sim.World.OverlapsAny(feet, cfg.Radius, cfg.StandHeight);
        }

        /// <summary>A tower trip still under way.</summary>
        private bool TowerTripLive(CombatantState self, float now)
        {
            return _goalIsTower && _hasRoamGoal && now - _roamPickedTime <= TowerGoalTimeout &&
                   !Reached(self.Position.ToUnity(), _roamGoal, GoalReached);
        }

        // ---- Kill tags ---------------------------------------------

        /// <summary>Looks for a kill tag to collect or deny nearby (the
        /// one of its own newest kill first), walks to it, and gives up
        /// when it is gone, the fight starts, or it takes too long.</summary>
        private void UpdateTags(CombatantState self, Solrivio.Sim.Sim sim, float now, IBotNavigation nav, bool navReady)
        {
            KillTag[] tags = sim.Tags;
            if (_tagActive)
            {
                int at = FindTag(tags, _tagId);
                bool overdue = now - _tagSince > TagGiveUpSeconds;
                if (at < 0 || overdue || !navReady || _state == BotState.Engage || _pursuing || _hasLeash || _pickupActive)
                {
                    if (at >= 0 && overdue) DeclineTag(_tagId);
                    EndTagTrip();
                    return;
                }
                _tagSlot = at;
                return;
            }
            if (self.LastSpawnTime != _tagLifeSpawn)
            {
                _tagLifeSpawn = self.LastSpawnTime;
                _tagWantedId = -1;
            }
            if (_tagKillWanted)
            {
                int mine = NewestTagBy(tags, _id);
                if (mine >= 0)
                {
                    _tagKillWanted = false;
                    _tagWantedId = tags[mine].Id;
                    _tagWantedSince = now;
                }
            }
            if (!navReady || _state == BotState.Engage || _pursuing || _hasLeash || _climbing || _leavingLadder ||
                self.OnLadder || _onLink || _pickupActive || _throwKind != ThrowKind.None || now < _nextTagLook) return;
            _nextTagLook = now + TagLookInterval;
            if (KillTags.ActiveCount(tags) == 0) return;
            EnsureTagBuffers();

            SimVec3 here = self.Position;
            float radius = TagSeekRadiusWithBehaviour;
            int n = 0;
            for (int i = 0; i < tags.Length; i++)
            {
                if (!tags[i].Active || IsDeclined(tags[i].Id)) continue;
                SimVec3 d = tags[i].Position - here;
                if (Mathf.Abs(d.Y) > GoalHeightSlack + KillTags.PickupHeight) continue;
                float flat = SimMath.FlatLength(d);
                float reach = KillTags.IsDeny(in tags[i], self) ? Mathf.Min(radius, TagDenyRadius) : radius;
                if (flat > reach) continue;
                if (tags[i].Id == _tagWantedId) flat = -1f;        // its own kill's tag first
                int k = n < _tagOrder.Length ? n : _tagOrder.Length - 1;
                if (n >= _tagOrder.Length && flat >= _tagFlat[k]) continue;
                while (k > 0 && _tagFlat[k - 1] > flat)
                {
                    _tagOrder[k] = _tagOrder[k - 1];
                    _tagFlat[k] = _tagFlat[k - 1];
                    k--;
                }
                _tagOrder[k] = i;
                _tagFlat[k] = flat;
                if (n < _tagOrder.Length) n++;
            }

            Vector3 from = here.ToUnity();
            int queries = 0;
            for (int q = 0; q < n && queries < TagQueriesPerLook; q++)
            {
                int slot = _tagOrder[q];
                float chance = _tagChanceOverride >= 0f ? _tagChanceOverride : TagSeekChance;
                if (_tagRng.NextDouble() >= chance)
                {
                    DeclineTag(tags[slot].Id);
                    continue;
                }
                queries++;
                Vector3 goal = tags[slot].Position.ToUnity();
                if (!nav.TryPath(from, goal, _tagBestCorners) || PathLength(from, _tagBestCorners) > KillTagPathMax)
                {
                    DeclineTag(tags[slot].Id);
                    continue;
                }
                if (tags[slot].Id == _tagWantedId) _tagWantedId = -1;
                StartTagTrip(tags, slot, _tagBestCorners, now);
                return;
            }
        }

        /// <summary>Remembers where a noise came from, for a grenade
        /// before the fight.</summary>
        private void NoteHeardSpot(SimVec3 spot, float now)
        {
            _fragNoiseSpot = spot;
            _fragNoiseAt = now;
        }

        // ---- Grenades ----------------------------------------------

        /// <summary>
        /// Plans and throws grenades: a frag at a target that slipped out
        /// of sight a moment ago or at a noise heard before the fight, a
        /// flash at a target in flash range; then turns to the throw,
        /// cooks the frag to land on time and lets go. Looks away from a
        /// flash about to pop.
        /// </summary>
        private void UpdateGrenades(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, float blind,
            bool switching, ref float desiredYaw, ref float desiredPitch)
        {
            _pressTactical = false;
            WatchFlashes(self, sim, cfg, now);

            if (_throwKind != ThrowKind.None)
            {
                DriveThrow(self, sim, cfg, now, ref desiredYaw, ref desiredPitch);
                return;
            }
            _holdLethal = false;
            _pinPulled = false;
            if (_behaviour.GrenadeScale <= 0f) return;
            if (now < _nextGrenadeTime || now < _nextGrenadeLook) return;
            if (switching || blind > _tune.BlindNoFireLevel || _climbing || _leavingLadder || _onLink || self.OnLadder) return;
            if (self.Phase != WeaponPhase.Ready || _pickupActive) return;
            _nextGrenadeLook = now + GrenadeLookInterval;

            SimVec3 eye = self.EyePosition(cfg);
            if (_targetId >= 0 && _targetId < _seenTime.Length)
            {
                float unseen = now - _seenTime[_targetId];
                SimVec3 spot = _seenPos[_targetId];
                float dist = SimMath.FlatLength(spot - self.Position);
                if (self.Tacticals > 0 && _state == BotState.Engage && _targetSeenNow &&
                    dist >= FlashPointBlank && dist <= FlashMaxRange && _style.FlashesCorners)
                {
                    TryPlanThrow(self, sim, cfg, now, ThrowKind.Flash, spot + new SimVec3(0f, FlashCornerAimY, 0f), FlashChanceNow);
                    return;
                }
                if (_state == BotState.Hunt && unseen >= FragUnseenMin && unseen <= FragUnseenMax)
                {
                    if (self.Lethals > 0 && dist >= FragMinRange && dist <= FragMaxRange &&
                        Mathf.Abs(spot.Y - self.Position.Y) <= FragUnseenArcMax &&
                        (sim.World.HasLineOfSight(eye, spot + new SimVec3(0f, FragLineHighY, 0f)) ||
                         sim.World.HasLineOfSight(eye, spot + new SimVec3(0f, FragLineLowY, 0f))))
                    {
                        TryPlanThrow(self, sim, cfg, now, ThrowKind.Frag, spot, FragChanceNow);
                        return;
                    }
                    if (self.Tacticals > 0 && dist >= FlashPointBlank && dist <= FlashMaxRange && _style.FlashesCorners)
                    {
                        TryPlanThrow(self, sim, cfg, now, ThrowKind.Flash, spot + new SimVec3(0f, FlashCornerAimY + FlashPopLift, 0f), FlashChanceNow);
                        return;
                    }
                }
            }
            if (_targetId < 0 && self.Lethals > 0 && now - _fragNoiseAt <= PreFightNoiseSeconds)
            {
                SimVec3 spot = _fragNoiseSpot;
                float dist = SimMath.FlatLength(spot - self.Position);
                if (dist >= FragMinRange && dist <= FragMaxRange &&
                    !sim.World.HasLineOfSight(eye, spot + new SimVec3(0f, PreFightSightY, 0f)))
                {
                    _fragNoiseAt = float.NegativeInfinity;
                    TryPlanThrow(self, sim, cfg, now, ThrowKind.Frag, spot, FragChanceNow * PreFightChanceScale);
                }
            }
        }

        /// <summary>Rolls the chance and, when the arc reaches and no
        /// teammate is near the landing, plans the throw; a declined
        /// roll waits before the next.</summary>
        private void TryPlanThrow(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, ThrowKind kind,
            SimVec3 spot, float chance)
        {
            if (_rng.NextDouble() >= chance)
            {
                _nextGrenadeLook = now + GrenadeDeclineSeconds;
                return;
            }
            if (!ThrowAngles(self, cfg, spot, out float yaw, out float pitch, out float flight))
            {
                _nextGrenadeLook = now + GrenadeDeclineSeconds;
                return;
            }
            if (kind == ThrowKind.Frag && self.Team >= 0 && cfg.FriendlyFire)
            {
                IReadOnlyList<CombatantState> all = sim.Combatants;
                for (int i = 0; i < all.Count; i++)
                {
                    CombatantState mate = all[i];
                    if (mate == null || mate.Id == _id || !mate.Targetable || mate.Team != self.Team) continue;
                    if ((mate.Position - spot).Length() < cfg.FragRadius + FragVetoMargin)
                    {
                        _nextGrenadeLook = now + GrenadeDeclineSeconds;
                        return;
                    }
                }
            }
            _throwKind = kind;
            _throwYaw = yaw;
            _throwPitch = pitch;
            _throwAimUntil = now + ThrowFacingCap;
            _throwCook = kind == ThrowKind.Frag
                ? Mathf.Clamp(cfg.FragFuse - flight - CookLandSlack, 0f, _tune.CookTime)
                : 0f;
            _pinPulled = false;
            _holdLethal = false;
            EndBurst(now, false);
        }

        /// <summary>The view angles that lob a grenade onto the spot on
        /// the low arc, and the flight time; false when out of reach.</summary>
        private static bool ThrowAngles(CombatantState self, GameConfig cfg, SimVec3 spot, out float yaw, out float pitch, out float flight)
        {
            SimVec3 eye = self.EyePosition(cfg);
            SimVec3 to = spot - eye;
            float d = SimMath.FlatLength(to);
            SimMath.AnglesFromDirection(to, out yaw, out pitch);
            flight = 0f;
            float v = cfg.ThrowSpeed, g = cfg.Gravity;
            if (d < 0.5f || v <= 0f) return false;
            if (g <= 0f)
            {
                flight = to.Length() / v;
                pitch = Mathf.Clamp(pitch - cfg.ThrowLoftDeg, -cfg.MaxPitch, cfg.MaxPitch);
                return true;
            }
            float v2 = v * v;
            float root = v2 * v2 - g * (g * d * d + 2f * to.Y * v2);
            if (root < 0f) return false;
            float angle = Mathf.Atan((v2 - Mathf.Sqrt(root)) / (g * d));
            flight = d / (v * Mathf.Cos(angle));
            float aim = angle * Mathf.Rad2Deg - cfg.ThrowLoftDeg;
            if (Mathf.Abs(aim) > cfg.MaxPitch) return false;
            pitch = aim;
            return true;
        }

        /// <summary>Turns onto the planned throw; a frag's pin comes out
        /// once it faces it and the frag leaves after its cook; a flash
        /// is pressed once, then the bot pushes in after it pops.</summary>
        private void DriveThrow(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now,
            ref float desiredYaw, ref float desiredPitch)
        {
            desiredYaw = _throwYaw;
            desiredPitch = _throwPitch;
            bool facing = Mathf.Abs(SimMath.WrapAngle(self.Yaw - _throwYaw)) <= ThrowFacingTolerance &&
                          Mathf.Abs(self.Pitch - _throwPitch) <= ThrowFacingTolerance;
            bool fragTight = Mathf.Abs(SimMath.WrapAngle(self.Yaw - _throwYaw)) <= FragFacingTolerance;
            if (_throwKind == ThrowKind.Frag)
            {
                if (!_pinPulled)
                {
                    if (self.Lethals <= 0 || !facing && now > _throwAimUntil)
                    {
                        FinishThrow(now, false);
                        return;
                    }
                    if (!facing) return;
                    _pinPulled = true;
                    _holdLethal = true;
                    _throwReleaseAt = now + Mathf.Max(_throwCook, ThrowAimHold);
                    return;
                }
                if (now < _throwReleaseAt || !fragTight && now < _throwReleaseAt + ThrowAimHold)
                {
                    _holdLethal = true;
                    return;
                }
                _holdLethal = false;
                FinishThrow(now, true);
                return;
            }
            if (self.Tacticals <= 0 || !facing && now > _throwAimUntil)
            {
                FinishThrow(now, false);
                return;
            }
            if (!facing) return;
            _pressTactical = true;
            _pushFrom = now + FlashPushDelay;
            _pushUntil = _pushFrom + FlashPushWindow;
            _lookAwayYaw = SimMath.WrapAngle(_throwYaw + 180f);
            _lookAwayUntil = now + cfg.FlashFuse + FlashLookAwayMargin;
            FinishThrow(now, true);
        }

        private void FinishThrow(float now, bool thrown)
        {
            _throwKind = ThrowKind.None;
            _pinPulled = false;
            if (thrown) _nextGrenadeTime = now + _tune.GrenadeCooldown;
            else _nextGrenadeLook = now + GrenadeDeclineSeconds;
        }

        /// <summary>An enemy flash it can see about to pop within its
        /// radius: look the other way until it has.</summary>
        private void WatchFlashes(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now)
        {
            SimVec3 eye = self.EyePosition(cfg);
            Projectile[] pool = sim.Projectiles;
            float tickDt = cfg.TickDt;
            for (int i = 0; i < pool.Length; i++)
            {
                if (!pool[i].Active || pool[i].Kind != ProjectileKind.Flash || pool[i].Owner == _id) continue;
                int owner = pool[i].Owner;
                if (owner >= 0 && owner < sim.Combatants.Count && self.Team >= 0 &&
                    sim.Combatants[owner].Team == self.Team && cfg.FlashTeamImmune) continue;
                float left = pool[i].FuseTicks * tickDt;
                if (left > FlashLookAwayMargin * 2f) continue;
                SimVec3 to = pool[i].Position - eye;
                if (to.Length() > cfg.FlashRadius || !sim.World.HasLineOfSight(eye, pool[i].Position)) continue;
                SimMath.AnglesFromDirection(to, out float yaw, out _);
                _lookAwayYaw = SimMath.WrapAngle(yaw + 180f);
                _lookAwayUntil = now + left + FlashLookAwayMargin;
                return;
            }
        }

        /// <summary>The nearest live frag whose blast would reach the body
        /// and whose fuse is nearly out, seen or heard close by.
        /// <paramref name="urgent"/> when the bot stands inside its
        /// lethal radius.</summary>
        private bool FindFragDanger(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, out SimVec3 blast, out bool urgent)
        {
            blast = default;
            urgent = false;
            SimVec3 chest = ChestPoint(self, cfg);
            SimVec3 eye = self.EyePosition(cfg);
            Projectile[] pool = sim.Projectiles;
            float best = float.MaxValue;
            int bestId = -1;
            for (int i = 0; i < pool.Length; i++)
            {
                if (!pool[i].Active || pool[i].Kind != ProjectileKind.Frag) continue;
                int owner = pool[i].Owner;
                if (owner != _id && owner >= 0 && owner < sim.Combatants.Count && !cfg.FriendlyFire &&
                    self.Team >= 0 && sim.Combatants[owner].Team == self.Team) continue;
                if (pool[i].FuseTicks * cfg.TickDt > DangerFuseLeft) continue;
                float dist = (pool[i].Position - chest).Length();
                if (dist > cfg.FragRadius + DangerMargin) continue;
                SimVec3 lifted = pool[i].Position + new SimVec3(0f, DangerSightLift, 0f);
                if (dist > DangerHearRadius && !sim.World.HasLineOfSight(eye, lifted)) continue;
                if (dist >= best) continue;
                best = dist;
                bestId = pool[i].Id;
                blast = pool[i].Position;
            }
            if (bestId < 0) return false;
            _dangerProjId = bestId;
            urgent = best <= ProjectileSim.FragLethalRadius(cfg, self.Health) + DangerMargin;
            return true;
        }

        /// <summary>The first of the dodge offsets around
        /// <paramref name="dir"/> that is clear for a short probe; the
        /// straight line when none is (an urgent dodge takes the widest
        /// clear turn, a calm one only the first three).</summary>
        private SimVec3 ClearDodgeDirection(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, SimVec3 dir, bool urgent)
        {
            SimVec3 from = self.Position + new SimVec3(0f, DodgeProbeHeight, 0f);
            int tries = urgent ? DodgeOffsets.Length : 3;
            for (int i = 0; i < tries; i++)
            {
                SimVec3 turned = SimMath.RotateY(dir, DodgeOffsets[i]);
                if (!sim.World.SweepPoint(from, from + turned * DodgeProbe, cfg.Radius, out _, out _)) return turned;
            }
            return dir;
        }

        // ---- Called strikes ----------------------------------------

        /// <summary>Runs out of an enemy strike's footprint along the first
        /// clear escape; true while it runs.</summary>
        private bool UpdateStrikeDanger(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now,
            ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ, ref bool localFrameMove)
        {
            if (_climbing || _onLink || self.OnLadder) return false;
            Strike[] strikes = sim.Strikes;
            IReadOnlyList<CombatantState> all = sim.Combatants;
            int found = -1;
            SimVec3 escape = default;
            for (int i = 0; i < strikes.Length; i++)
            {
                if (!strikes[i].Active) continue;
                int owner = strikes[i].Owner;
                if (owner >= 0 && owner < all.Count && owner != _id && self.Team >= 0 &&
                    all[owner].Team == self.Team && !cfg.FriendlyFire) continue;
                if (owner == _id) continue;
                if (!InStrikeFootprint(cfg, strikes[i], self.Position, self.Health, out escape)) continue;
                found = i;
                break;
            }
            if (found < 0)
            {
                _strikeFleeId = -1;
                return false;
            }
            if (strikes[found].Id != _strikeFleeId)
            {
                _strikeFleeId = strikes[found].Id;
                StrikeFlees++;
                SimVec3 from = self.Position + new SimVec3(0f, StrikeProbeHeight, 0f);
                _strikeDir = escape;
                for (int k = 0; k < StrikeOffsets.Length; k++)
                {
                    SimVec3 turned = SimMath.RotateY(escape, StrikeOffsets[k]);
                    if (sim.World.SweepPoint(from, from + turned * StrikeProbe, cfg.Radius, out _, out _)) continue;
                    _strikeDir = turned;
                    break;
                }
            }
            StrikeFleeTicks++;
            if (_state != BotState.Engage)
            {
                SimMath.AnglesFromDirection(_strikeDir, out desiredYaw, out _);
                desiredPitch = 0f;
            }
            float maxTurn = _tune.MaxTurnRate * sim.Dt;
            float nextYaw = SimMath.WrapAngle(self.Yaw + SimMath.Clamp(SimMath.WrapAngle(desiredYaw - self.Yaw), -maxTurn, maxTurn));
            SimVec3 local = SimMath.InverseRotateY(_strikeDir, nextYaw);
            moveX = local.X;
            moveZ = local.Z;
            localFrameMove = true;
            return true;
        }

        /// <summary>
        /// Whether a point stands where the strike's shells or bombs still
        /// to land would kill a body of this health, with a margin: the
        /// lethal radius of the blast at that health plus a probe's
        /// length, never past the danger reach of its kind.
        /// <paramref name="escape"/> is the flat way out.
        /// </summary>
        private static bool InStrikeFootprint(GameConfig cfg, Strike s, SimVec3 p, float health, out SimVec3 escape)
        {
            escape = new SimVec3(0f, 0f, 1f);
            BlastProfile blast = StrikeSim.ProfileOf(cfg, s.Kind);
            float lethal = 0f;
            if (health <= 0f) lethal = blast.Radius;
            else if (blast.DamageCentre > health)
            {
                float span = blast.DamageCentre - blast.DamageEdge;
                float fraction = span > 0f ? (health - blast.DamageEdge) / span : 1f;
                lethal = blast.Radius * (1f - Mathf.Clamp01(fraction));
            }
            float cap = s.Kind == StrikeKind.Mortar ? MortarDangerRadius : AirstrikeDangerHalfWidth;
            float reach = Mathf.Min(cap, lethal + StrikeProbe);
            if (reach <= 0f) return false;

            int count = StrikeSim.ImpactCount(cfg, s.Kind);
            float nearest = float.MaxValue;
            SimVec3 away = default;
            for (int i = s.Impacts; i < count; i++)
            {
                SimVec3 column = StrikeSim.ImpactColumn(cfg, s, i);
                SimVec3 off = p - column;
                off.Y = 0f;
                float d = SimMath.FlatLength(off);
                if (d >= nearest) continue;
                nearest = d;
                away = off;
            }
            if (nearest > reach) return false;
            if (s.Kind == StrikeKind.Airstrike)
            {
                // Out of a bomb line sideways, not along it.
                SimVec3 side = SimMath.RotateY(new SimVec3(1f, 0f, 0f), s.Yaw);
                escape = SimVec3.Dot(p - s.Target, side) >= 0f ? side : -side;
                return true;
            }
            float len = SimMath.FlatLength(away);
            escape = len > 0.01f ? away / len : new SimVec3(0f, 0f, 1f);
            return true;
        }

        /// <summary>
        /// The damage the live strikes' shells and bombs still to land
        /// would do to this body where it stands: each lands on whatever
        /// it meets first (a roof, if there is one) and hurts as far as its
        /// blast sees the chest and eye.
        /// </summary>
        public static float StrikeDamageHere(CombatantState bot, Solrivio.Sim.Sim sim, GameConfig cfg)
        {
            if (bot == null || sim == null || cfg == null) return 0f;
            SimVec3 chest = ChestPoint(bot, cfg);
            SimVec3 eye = bot.EyePosition(cfg);
            float total = 0f;
            Strike[] strikes = sim.Strikes;
            for (int i = 0; i < strikes.Length; i++)
            {
                if (!strikes[i].Active) continue;
                BlastProfile blast = StrikeSim.ProfileOf(cfg, strikes[i].Kind);
                int count = StrikeSim.ImpactCount(cfg, strikes[i].Kind);
                for (int k = strikes[i].Impacts; k < count; k++)
                {
                    SimVec3 column = StrikeSim.ImpactColumn(cfg, strikes[i], k);
                    if (!StrikeSim.LandingPoint(sim, column, out SimVec3 point)) continue;
                    SimVec3 centre = point + new SimVec3(0f, cfg.FragBlastLift, 0f);
                    float distance = (chest - centre).Length();
                    if (distance > blast.Radius) continue;
                    bool chestSeen = sim.World.HasLineOfSight(centre, chest);
                    bool eyeSeen = sim.World.HasLineOfSight(centre, eye);
                    float cover = chestSeen && eyeSeen ? 1f : chestSeen || eyeSeen ? blast.PartialCover : 0f;
                    total += blast.DamageAt(distance) * cover;
                }
            }
            return total;
        }
    }
}
