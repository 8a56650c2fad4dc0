/*
 * Runs the bot's per-tick hooks against shared per-enemy memory. OnPerceive writes sight results
 * into arrays indexed by combatant id (_seenHow with its tick, _seenTime, _seenPos, _offAxisDeg)
 * and offers head-visible enemies through the nearest/nearestDist refs. OnChooseTarget may then
 * swap that nearest for a bigger threat among enemies stamped at the current time. The movement
 * hooks back off when moveOverridden is already set, so an active grenade dodge keeps cover from
 * moving the bot. OnFireGate sets _stsBurst, which OnCoverMove reads to stop strafing. The streak
 * hooks plan a strike, turn the view toward it, and press a weapon slot only while no other slot
 * is pressed.
 */
using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// The bot's perception, threat choice, grenade dodge, cover movement, roam goal,
    /// fire gate and killstreak hooks.
    /// </summary>
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        /// <summary>
        /// Sight and hearing pass. Records how each enemy was seen this tick
        /// (0 none, 1 already seen, 2 head visible, 3 only feet visible), offers
        /// head-visible enemies as the nearest target, and falls back to a glimpse
        /// or a heard enemy (sprint steps, gunfire) when nothing is in full view.
        /// </summary>
        void OnPerceive(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, ref int nearest, ref float nearestDist)
        {
            IReadOnlyList<CombatantState> all = sim.Combatants;
            // The memory arrays used below are indexed by combatant Id, so they must cover the
            // combatant count before any write.
            EnsurePerceptionMemory(all.Count);
            int tick = sim.Tick;

            // Peripheral lag is computed only when the engaged target changes, from the off-axis
            // angle stored at its previous sighting. periphFor marks the target so the lag is
            // charged once, further down.
            float periphLag = 0f;
            int periphFor = -1;
            if (_state == BotState.Engage && _targetId >= 0)
            {
                if (_targetId != _periphTarget)
                {
                    _periphTarget = _targetId;
                    periphFor = _targetId;
                    periphLag = PeripheralDelay(_tune.ReactionTime, _offAxisDeg[_targetId]);
                }
            }
            else
            {
                // Clearing the remembered target outside Engage means that engaging the same enemy
                // again is treated as a new acquisition and pays the lag again.
                _periphTarget = -1;
            }

            Vector3 eye = self.EyePosition(cfg);
            // Facing is taken with zero pitch, so the cone test below uses only X and Z and
            // ignores height.
            Vector3 facing = SimMath.DirectionFromAngles(self.Yaw, 0f);
            // Hearing ranges scale with the tune, and a zero range turns that sense off (hearSteps
            // > 0f below).
            float hearShots = cfg.BotHearGunfireMeters * _tune.HearingScale;
            float hearSteps = cfg.BotHearSprintStepsMeters * _tune.HearingScale;

            int heard = -1;
            float heardDist = float.MaxValue;
            bool glimpsed = false;          // a feet-only sighting outranks anything heard

            for (int i = 0; i < all.Count; i++)
            {
                CombatantState other = all[i];
                if (other == null || other.Id == _id || !other.Alive)
                    continue;
                // A negative team means no teams, so no one is skipped as a teammate.
                if (self.Team >= 0 && other.Team == self.Team)
                    continue;
                if (_hasLeash && !InsideSight(other.Position.X, other.Position.Z))
                    continue;
                if (Damage.HasSpawnProtection(cfg, other, now))
                    continue;

                int id = other.Id;
                Vector3 to = other.Position - self.Position;
                float dist = SimMath.FlatLength(to);
                // The range cut uses flat distance, so a height difference alone never puts an
                // enemy out of sight.
                if (dist > SightRange)
                    continue;

                float offAxis = 0f;
                bool inView = true;
                // When the enemy stands on top of the bot, the divide is skipped: it counts as in
                // view at zero degrees off axis. cos is clamped before Acos so rounding just past
                // ±1 cannot give NaN. Example: to=(3,0,4) with facing (0,0,1) gives dist 5, cos
                // 0.8 and about 36.9 degrees.
                if (dist > 0.001f)
                {
                    float cos = (to.X * facing.X + to.Z * facing.Z) / dist;
                    inView = cos >= SightConeCos;
                    offAxis = (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, (double)cos))) * (180.0 / Math.PI));
                }

                int how = SeenNone;
                if (inView)
                {
                    float height = other.HeightScale(cfg);
                    // An enemy already stamped at this exact time skips the rays unless it may
                    // only have been glimpsed; in that case a chest ray is needed to confirm a
                    // full view. Head is tried before feet, so a visible head always wins.
                    if (_seenTime[id] == now && !PerceiveMayHaveOnlyGlimpsed(cfg, other, self.Position, eye, facing))
                        how = SeenFull;
                    else if (_seenTime[id] == now && SightTo(sim, eye, other, ChestLocalY * height))
                        how = SeenFull;
                    else if (SightTo(sim, eye, other, SightHeadLocalY * height))
                        how = SeenHead;
                    else if (SightTo(sim, eye, other, SightFeetLocalY * height))
                        how = SeenFeet;
                }

                // Every enemy that reaches here gets a fresh stamp, even with SeenNone, so later
                // code can tell "checked and unseen this tick" from "not checked".
                _seenHow[id] = how;
                _seenHowTick[id] = tick;
                if (how != SeenNone)
                    _offAxisDeg[id] = offAxis;
                // Only head and feet sightings move the remembered position and time, because
                // SeenFull requires that they were already set at now.
                if (how == SeenHead || how == SeenFeet)
                {
                    _seenPos[id] = other.Position;
                    _seenTime[id] = now;
                }

                // Only head sightings compete for nearest. A SeenFull enemy is neither offered as
                // nearest nor taken as heard in this pass.
                if (how == SeenHead)
                {
                    if (id == _targetId)
                    {
                        _targetSeenNow = true;
                        _targetDistNow = dist;
                    }
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        nearest = id;
                    }
                }
                else if (how == SeenFeet)
                {
                    // The first feet-only glimpse replaces any heard candidate whatever its
                    // distance; after that, only a closer glimpse replaces it. Example: a sound
                    // heard at 10 m is replaced by a glimpse at 20 m, which a glimpse at 15 m then
                    // replaces.
                    if (!glimpsed || dist < heardDist)
                    {
                        heard = id;
                        heardDist = dist;
                        glimpsed = true;
                    }
                }
                else if (how != SeenFull && hearSteps > 0f && other.Sprinting && other.Grounded
                    && SimMath.FlatLength(other.Velocity) >= StepsMinSpeed)
                {
                    // Range uses 3D length while ranking uses flat distance. NoteNoise is
                    // evaluated before the glimpse test, so the noise is recorded even when a
                    // glimpse already holds the slot.
                    if ((other.Position - self.Position).Length() <= hearSteps
                        && NoteNoise(other, HeardStepsErrorMetres, 1, now) && !glimpsed && dist < heardDist)
                    {
                        heard = id;
                        heardDist = dist;
                    }
                }
            }

            // The event scan is skipped only when both the normal and the suppressed gunfire
            // ranges are zero.
            if (hearShots > 0f || cfg.BotHearSuppressedMeters > 0f)
            {
                IReadOnlyList<SimEvent> events = sim.Events.Items;
                for (int count = sim.Events.Count, e = 0; e < count; e++)
                {
                    SimEvent ev = events[e];
                    if (ev.Kind != SimEventKind.ShotFired)
                        continue;
                    int actor = ev.Actor;
                    // The actor index is bounds-checked because it indexes both the combatant list
                    // and the memory arrays.
                    if (actor < 0 || actor == _id || actor >= all.Count)
                        continue;
                    // Suppressed shots use their own range, also scaled by the tune, and a zero
                    // range ignores them.
                    float range = ev.Suppressed ? cfg.BotHearSuppressedMeters * _tune.HearingScale : hearShots;
                    if (range <= 0f)
                        continue;
                    if ((ev.Origin - eye).Length() > range)
                        continue;
                    CombatantState shooter = all[actor];
                    if (shooter == null || !shooter.Alive)
                        continue;
                    if (self.Team >= 0 && shooter.Team == self.Team)
                        continue;
                    if (_hasLeash && !InsideSight(shooter.Position.X, shooter.Position.Z))
                        continue;
                    if (Damage.HasSpawnProtection(cfg, shooter, now))
                        continue;
                    // Shooters already checked and seen this tick, or stamped at this time, are
                    // known already and are not treated as sounds.
                    if (_seenHowTick[actor] == tick && _seenHow[actor] != SeenNone)
                        continue;
                    if (_seenTime[actor] == now)
                        continue;

                    float dist = SimMath.FlatLength(shooter.Position - self.Position);
                    // As with steps, the noise is recorded before the glimpse and distance tests
                    // decide whether it becomes the heard candidate.
                    if (NoteNoise(shooter, HeardGunfireErrorMetres, 2, now) && !glimpsed && dist < heardDist)
                    {
                        heard = actor;
                        heardDist = dist;
                    }
                }
            }

            // This runs only when no head target was found and damage has arrived since the last
            // one handled. Updating _lastHurtSeen first means each hit is handled once.
            if (nearest < 0 && self.LastDamageTime > _lastHurtSeen)
            {
                _lastHurtSeen = self.LastDamageTime;
                NoteUnseenAttackerFuzzy(self, sim, cfg, eye, now);
            }

            // A glimpse or sound becomes the target only when the current target has not been seen
            // within the hunt window. Example: with a 2 s window, a target seen 1.5 s ago keeps
            // its place.
            if (nearest < 0 && heard >= 0)
            {
                bool stillHunting = _targetId >= 0 && _targetId < _seenTime.Length
                    && now - _seenTime[_targetId] <= HuntSecondsNow;
                if (!stillHunting)
                    _targetId = heard;
            }

            // The lag is charged against _visibleFor only if the newly acquired target is actually
            // seen this tick and is still the target.
            if (periphFor >= 0 && periphLag > 0f && periphFor == _targetId && IsSeenThisTick(periphFor, tick))
                _visibleFor -= periphLag;

            // Forced head aim belongs to one target, so the flag is dropped once the target
            // changes.
            if (_headForced && _headForcedFor != _targetId)
                _headForced = false;

            // While the target is seen, a head-only view forces head aim and saves the earlier
            // preference. Any other kind of view restores that preference. When the target is
            // unseen, nothing here changes.
            if (_targetId >= 0 && IsSeenThisTick(_targetId, tick))
            {
                if (_seenHow[_targetId] == SeenHead)
                {
                    if (!_headForced)
                    {
                        _headSaved = _aimHead;
                        _headForced = true;
                        _headForcedFor = _targetId;
                    }
                    _aimHead = true;
                }
                else if (_headForced)
                {
                    _aimHead = _headSaved;
                    _headForced = false;
                }
            }
        }

        /// <summary>
        /// Ranks every enemy seen this tick by threat and swaps the nearest target
        /// for the worst one, unless the current target still holds its place.
        /// </summary>
        void OnChooseTarget(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, ref int nearest, ref float nearestDist)
        {
            // With nothing in view there is nothing to rank, so nearest stays negative.
            if (nearest < 0)
                return;

            int count = sim.Combatants.Count;
            // The candidate buffer only grows and is reused across ticks.
            if (_threatCand.Length < count)
                _threatCand = new int[count];

            int cands = 0;
            bool hasNearest = false;
            // Candidates are nearest plus every living enemy stamped at this time, taken in id
            // order and limited to the memory length.
            for (int id = 0; id < count && id < _seenTime.Length; id++)
            {
                if (id == _id)
                    continue;
                if (id == nearest)
                {
                    hasNearest = true;
                    _threatCand[cands++] = id;
                }
                else if (_seenTime[id] == now)
                {
                    CombatantState other = sim.Combatants[id];
                    if (other != null && other.Alive && (self.Team < 0 || other.Team != self.Team))
                        _threatCand[cands++] = id;
                }
            }
            // A nearest id past the memory length is still added, at the end.
            if (!hasNearest && nearest < count && nearest != _id)
                _threatCand[cands++] = nearest;

            _threatCandCount = cands;
            // With fewer than two candidates there is no choice to make.
            if (cands < 2)
                return;

            Vector3 eye = self.EyePosition(cfg);
            Vector3 facing = SimMath.DirectionFromAngles(self.Yaw, 0f);
            // The bot's own chest point is what the aim test checks other enemies against.
            Vector3 myChest = self.Position;
            myChest.Y += ChestLocalY * self.HeightScale(cfg);

            int best = -1;
            float bestScore = float.NegativeInfinity;
            float bestDist = 0f;
            int current = -1;
            float currentScore = 0f;
            float currentDist = 0f;

            for (int c = 0; c < cands; c++)
            {
                int id = _threatCand[c];
                CombatantState other = sim.Combatants[id];
                Vector3 to = other.Position - self.Position;
                float dist = SimMath.FlatLength(to);

                // Nearest was already checked by perception. Others must pass the range and cone
                // test plus a clear line to their chest, or they are dropped.
                if (id != nearest)
                {
                    if (dist > SightRange || dist > 0.001f && (to.X * facing.X + to.Z * facing.Z) / dist < SightConeCos)
                        continue;
                    Vector3 chest = other.Position;
                    chest.Y += ChestLocalY * other.HeightScale(cfg);
                    if (!sim.World.HasLineOfSight(eye, chest))
                        continue;
                }

                // The non-negative check keeps a damage time later than now from counting as
                // recent.
                bool hurtMe = self.LastAttackerId == id && now - self.LastDamageTime >= 0f && now - self.LastDamageTime <= ThreatHurtWindowSeconds;
                Vector3 aim = SimMath.DirectionFromAngles(other.AimYaw, other.AimPitch(cfg));
                Vector3 toMe = myChest - other.EyePosition(cfg);
                float toMeLen = toMe.Length();
                // An enemy counts as aiming at the bot when its aim lies within the cone around
                // the line from its eye to the bot's chest. Example: a cosine limit of 0.95 allows
                // about 18 degrees.
                bool aimingAtMe = toMeLen > 0.001f && Vector3.Dot(aim, toMe / toMeLen) >= ThreatAimConeCos;
                bool weak = other.Health < ThreatLowHealthFraction * cfg.MaxHealth;
                bool screened = self.Team >= 0 && IsScreenedByTeammate(sim, self, other, id);
                float score = ThreatScore(dist, hurtMe, aimingAtMe, weak, screened);

                // The current target's score is kept even when it is not the best, for the
                // hysteresis test below.
                if (id == _targetId)
                {
                    current = id;
                    currentScore = score;
                    currentDist = dist;
                }
                // The comparison is strict, so on equal scores the candidate seen earlier in the
                // list stays best.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = id;
                    bestDist = dist;
                }
            }

            if (best < 0)
                return;
            // The current target keeps its place unless the best score beats it by
            // ThreatBeatsCurrent's rule. A target dropped by the view tests cannot hold its place.
            if (current >= 0 && !ThreatBeatsCurrent(bestScore, currentScore))
            {
                nearest = current;
                nearestDist = currentDist;
                return;
            }
            nearest = best;
            nearestDist = bestDist;
        }

        /// <summary>
        /// Runs the bot flat away from a live frag along a clear direction, turning to
        /// face the escape unless it is engaged.
        /// </summary>
        void OnGrenadeDanger(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ, ref bool localFrameMove, ref bool moveOverridden)
        {
            // Another hook already owns movement this tick.
            if (moveOverridden)
                return;
            if (!self.Alive || _climbing || _onLink || self.OnLadder)
                return;

            Vector3 blast;
            bool urgent;
            if (!FindFragDanger(self, sim, cfg, out blast, out urgent))
                return;

            // The escape is flat. Within 5 cm of the blast there is no usable direction, so the
            // bot backs away opposite its facing. Example: self (2,0,0) and blast (0,0,0) give the
            // direction (1,0,0).
            Vector3 away = self.Position - blast;
            away.Y = 0f;
            float awayLen = SimMath.FlatLength(away);
            Vector3 dir;
            if (awayLen > 0.05f)
            {
                dir = away / awayLen;
            }
            else
            {
                Vector3 forward = SimMath.DirectionFromAngles(self.Yaw, 0f);
                dir = new Vector3(-forward.X, 0f, -forward.Z);
            }

            // The raw direction is adjusted for obstacles, and urgency is passed along.
            dir = ClearDodgeDirection(self, sim, cfg, dir, urgent);
            // The chosen direction and time are kept in fields for use outside this method.
            _dodgeDir = dir;
            _dodgedAt = now;

            // When engaged, the bot keeps its aim on the fight and backpedals or strafes away;
            // otherwise it turns to face the escape with a level view.
            if (_state != BotState.Engage)
            {
                float yaw, pitch;
                SimMath.AnglesFromDirection(dir, out yaw, out pitch);
                desiredYaw = yaw;
                desiredPitch = 0f;
            }

            // Movement is expressed in the frame of the yaw the bot will have after this tick's
            // clamped turn, so it runs along dir even while turning. Example: a rate of 360 per
            // second and a 0.02 s tick allow 7.2 degrees.
            float maxTurn = _tune.MaxTurnRate * sim.Dt;
            float nextYaw = SimMath.WrapAngle(self.Yaw + SimMath.Clamp(SimMath.WrapAngle(desiredYaw - self.Yaw), -maxTurn, maxTurn));
            Vector3 local = SimMath.InverseRotateY(dir, nextYaw);
            moveX = local.X;
            moveZ = local.Z;
            localFrameMove = true;
            moveOverridden = true;
        }

        /// <summary>
        /// Cover movement: starts a retreat when the fight is being lost or an angle
        /// when the target slips out of sight, drives whichever is active, and holds
        /// still during a stop-to-shoot burst.
        /// </summary>
        void OnCoverMove(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ, ref bool localFrameMove, ref bool moveOverridden)
        {
            // Cover state is reset on the first call and at each new life, which is detected by a
            // change in spawn time.
            if (!_cvInit || self.LastSpawnTime != _cvSpawnSeen)
            {
                _cvInit = true;
                _cvSpawnSeen = self.LastSpawnTime;
                ResetCover();
                if (_cvRng == null)
                    _cvRng = CoverRng;
            }

            // The previous state is captured before it is overwritten, so the Engage-to-Hunt
            // change can be detected below.
            BotState prevState = _cvPrevState;
            _cvPrevState = _state;

            // The stop-to-shoot flag lasts only as long as the current burst.
            if (!_bursting)
                _stsBurst = false;

            // When movement is owned elsewhere or a ladder is steering, any active cover move is
            // ended with a retry delay.
            if (moveOverridden || LadderSteers(now) || self.OnLadder)
            {
                if (_cvMode != CoverMode.None)
                    EndCover(now, CoverRetryDelay);
                return;
            }

            IBotNavigation nav = _runner != null ? _runner.Navigation : null;
            CoverMapFor(sim, nav);

            if (_cvMode == CoverMode.None)
            {
                // A retreat is considered only after the next decision time and when the fight is
                // judged lost. An angle is tried only if no retreat started and the target was
                // just lost, with Engage turning into Hunt.
                if (now >= _cvNextDecide && CoverLosing(self, sim, cfg, now))
                    TryStartRetreat(self, sim, cfg, now, nav);
                if (_cvMode == CoverMode.None && prevState == BotState.Engage && _state == BotState.Hunt)
                    TryStartAngle(self, sim, cfg, now, nav);
            }

            // Hold is driven by the same routine as Retreat.
            if (_cvMode == CoverMode.Retreat || _cvMode == CoverMode.Hold)
                DriveRetreat(self, sim, cfg, now, nav, ref desiredYaw, ref desiredPitch, ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);
            else if (_cvMode == CoverMode.Angle)
                DriveAngle(self, cfg, now, ref desiredYaw, ref desiredPitch, ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);

            // During a stop-to-shoot burst the sideways movement is cancelled and weak forward or
            // back input is zeroed, while strong input is kept. Example: moveZ 0.3 becomes 0, and
            // 0.8 stays.
            if (_cvMode == CoverMode.None && _stsBurst && _bursting && _state == BotState.Engage && !_pursuing && localFrameMove)
            {
                moveX = 0f;
                if (Mathf.Abs(moveZ) < 0.5f)
                    moveZ = 0f;
            }
        }

        /// <summary>
        /// Idle roam goal: sometimes a flank around the enemies' centroid, otherwise a
        /// point of interest; leaves the goal to the default roam when neither is taken.
        /// </summary>
        void OnRoamGoal(IBotNavigation nav, UnityEngine.Vector3 from, float now, ref bool handled)
        {
            // Leashed bots leave roaming to the default.
            if (_hasLeash)
                return;
            if (HighGroundAllowed && _towerWanted && now >= _nextTowerTime)
                return;

            Solrivio.Sim.Sim sim = _roamSimOverride != null ? _roamSimOverride : _runner != null ? _runner.Sim : null;
            if (sim == null || sim.Map == null || sim.Map.Pois.Count == 0)
                return;
            if (_id < 0 || _id >= sim.Combatants.Count)
                return;

            // The roll generator is created lazily with a seed mixed from the bot id, so each
            // bot's roll sequence repeats.
            if (_roamRng == null)
                _roamRng = new System.Random(BotManager.MixSeed(RoamRollSeed(_id)));
            // All four rolls are drawn on every call before any early return, so the sequence
            // advances the same way whichever branch is taken.
            double rollRoam = _roamRng.NextDouble();
            double rollFlank = _roamRng.NextDouble();
            double rollSide = _roamRng.NextDouble();
            double rollPick = _roamRng.NextDouble();

            // Deaths are observed and this bot's earlier claim is released on every call, even
            // when the roll then declines a goal.
            RoamKnowledge knowledge = RoamKnowledge.For(sim);
            knowledge.ObserveDeaths(sim.Combatants, now);
            CombatantState me = sim.Combatants[_id];
            // In modes without teams, team is -1, which turns off the enemy centroid and flanking.
            int team = ModeRules.For(sim.Match.Mode).HasTeams ? me.Team : -1;
            knowledge.Release(_id);

            // A goal is taken only when the roll falls below the chance. Example: with a chance of
            // 0.4, a roll of 0.55 leaves the default roam.
            if (rollRoam >= PoiGoalChance)
                return;

            Vector3 here = SimConv.ToSim(from);
            Vector3 enemies = here;
            bool haveEnemies = team >= 0 && TryEnemyCentroid(sim, team, now, out enemies);
            if (!haveEnemies)
                enemies = here;

            // The flank side comes from rollSide. A point of interest within FlankSnap of the
            // flank point is preferred; otherwise the flank point is sampled onto the nav mesh
            // within 3 m.
            if (haveEnemies && rollFlank < FlankChance)
            {
                Vector3 flank = RoamKnowledge.FlankPoint(here, enemies, rollSide < 0.5);
                int poi = knowledge.NearestCandidate(flank, FlankSnap, here, _id, team, now);
                if (poi >= 0 && TryTakePoi(nav, from, now, knowledge, poi, team))
                {
                    PoiGoals++;
                    FlankGoals++;
                    handled = true;
                    return;
                }
                UnityEngine.Vector3 onMesh;
                if (nav.TrySample(SimConv.ToUnity(flank), 3f, out onMesh) && TryTakeGoal(nav, from, now, onMesh))
                {
                    FlankGoals++;
                    handled = true;
                    return;
                }
            }

            // Up to PoiPickTries picks are made. Only the last failed point is passed as skip, so
            // an earlier failure can be picked again.
            int skip = -1;
            for (int attempt = 0; attempt < PoiPickTries; attempt++)
            {
                int poi = knowledge.Choose(here, _id, team, now, rollPick, haveEnemies, enemies, skip);
                if (poi < 0)
                    break;
                if (TryTakePoi(nav, from, now, knowledge, poi, team))
                {
                    PoiGoals++;
                    handled = true;
                    return;
                }
                skip = poi;
            }
            // No goal was taken, handled stays false, and the default roam decides.
            PoiFallbacks++;
        }

        /// <summary>
        /// At the start of an engaged burst inside the range band, rolls whether the
        /// burst is a stop-to-shoot one.
        /// </summary>
        void OnFireGate(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, int nearest, float targetDist, float aimAngleError, ref bool wantFire)
        {
            // The gate acts only at the start of a burst: fire wanted, no burst running, and no
            // pause pending.
            if (!wantFire || _bursting || now < _pauseUntil)
                return;
            // The flag is cleared before the remaining checks, so a burst that fails any of them
            // is never stop-to-shoot.
            _stsBurst = false;
            if (_state != BotState.Engage || _pursuing || nearest < 0)
                return;
            if (_tune.StopToShootChance <= 0f)
                return;
            // Stop-to-shoot applies only between the style's back-up and advance distances.
            if (targetDist < BackUpInsideNow(_style) || targetDist > AdvanceBeyondNow(_style, _styleSpeed))
                return;
            // The roll uses the same generator as cover movement. Example: with a chance of 0.3, a
            // roll of 0.2 makes the burst stop-to-shoot.
            if (CoverRng.NextDouble() < _tune.StopToShootChance)
            {
                _stsBurst = true;
                StopToShootBursts++;
            }
        }

        /// <summary>
        /// Killstreak bookkeeping: tracks held streaks and streak events, and looks for
        /// a strike plan while a strike is ready and no enemy is in sight.
        /// </summary>
        void OnStreakIntel(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, int nearest)
        {
            // A new life, detected by a change in spawn time, drops any plan and the wait timer.
            if (self.LastSpawnTime != _ksLife)
            {
                _ksLife = self.LastSpawnTime;
                DropStreakPlan();
                _ksWaitSince = float.NaN;
            }
            if (!Killstreaks.On(sim))
            {
                DropStreakPlan();
                return;
            }

            // Held streaks and streak events are tracked before the nearest check, so they stay
            // current during combat.
            NoteStreaksHeld(self, now);
            ReadStreakEvents(self, sim, cfg, now, nearest);

            // Any enemy in sight cancels strike planning.
            if (nearest >= 0)
            {
                DropStreakPlan();
                return;
            }
            if (!StreakReady(StreakKind.Airstrike, now) && !StreakReady(StreakKind.Mortar, now))
            {
                _ksWaitSince = float.NaN;
                return;
            }
            // NaN means not waiting. The first tick with a strike ready starts the wait.
            if (float.IsNaN(_ksWaitSince))
                _ksWaitSince = now;
            // No new plan is made while one exists, before the look time, or while fleeing danger.
            if (_ksPlanKind >= 0 || now < _ksNextLook || IsRunningFromDanger)
                return;

            // The next look is scheduled before choosing, so a failed choice also waits the
            // interval.
            _ksNextLook = now + StreakLookInterval;
            ChooseStrikePlan(self, sim, cfg, now);
        }

        /// <summary>Turns the view onto the planned strike point; gives up after 2.5 s.</summary>
        void OnStreakAim(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, ref float desiredYaw, ref float desiredPitch)
        {
            if (_ksPlanKind < 0)
                return;
            // A fight or running from danger cancels the plan.
            if (_state == BotState.Engage || IsRunningFromDanger)
            {
                DropStreakPlan();
                return;
            }
            if (now - _ksPlanSince > StreakAimGiveUpSeconds)
            {
                StrikeAimGiveUps++;
                DropStreakPlan();
                return;
            }

            Vector3 toPoint = _ksPlanPoint - self.EyePosition(cfg);
            // When the eye sits on the point there is no direction to turn to.
            if (toPoint.LengthSquared() < 0.0001f)
                return;

            float yaw, pitch;
            SimMath.AnglesFromDirection(toPoint, out yaw, out pitch);
            desiredYaw = yaw;
            desiredPitch = pitch;
        }

        /// <summary>
        /// Calls a ready radar, or the planned strike once the aim ray finds its point
        /// and no teammate stands in the footprint.
        /// </summary>
        void OnStreakCall(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, float newYaw, float newPitch, ref int weaponSlot)
        {
            // The call is made only when no other weapon slot is pressed this tick.
            if (weaponSlot != 0)
                return;
            if (!Killstreaks.On(sim) || now < _ksRetryAt)
                return;
            if (_state == BotState.Engage || IsRunningFromDanger)
                return;

            if (StreakReady(StreakKind.Uav, now) && !Killstreaks.RadarOn(sim, self)
                && Killstreaks.CommonRefusal(sim, self, StreakKind.Uav) == StreakRefusal.None)
            {
                // The UAV is called once it has been held longer than the call delay plus the
                // maximum hold, or at once when there is no fresh contact. It presses slot 4.
                if (now - _ksHeldSince[0] >= StreakCallDelay + UavMaxHoldSeconds || !HasFreshContact(self, sim, cfg, now))
                {
                    Press(4, now, ref weaponSlot);
                    return;
                }
            }

            if (_ksPlanKind < 0)
                return;
            StreakKind kind = (StreakKind)_ksPlanKind;
            // A ready streak is not enough: a free strike slot is also required.
            if (!StreakReady(kind, now) || StrikeSim.FreeSlot(sim) < 0)
                return;

            Vector3 eye = self.EyePosition(cfg);
            Vector3 dir = SimMath.DirectionFromAngles(newYaw, newPitch);
            // The strike is called only once the current view ray reaches the planned point, which
            // OnStreakAim turns toward.
            if (!AimRayFinds(sim, eye, dir, _ksPlanPoint))
                return;

            float hitDist = 0f;
            Vector3 hitNormal = default;
            // If the ray hits nothing within range plus 2 m, the teammate check is skipped and the
            // call goes ahead.
            if (sim.World.Raycast(eye, dir, cfg.StreakCallRange + 2f, out hitDist, out hitNormal))
            {
                Vector3 hit = eye + dir * hitDist;
                // behind lies one metre from the hit point back toward the caller, along the flat
                // view heading.
                Vector3 behind = hit - new Vector3((float)Math.Sin(newYaw * Mathf.Deg2Rad), 0f, (float)Math.Cos(newYaw * Mathf.Deg2Rad));
                if (TeammateInFootprint(self, sim, cfg, kind, hit, behind))
                    return;
            }

            // An airstrike presses slot 5 and a mortar slot 6. The plan is dropped once it is
            // called.
            Press(kind == StreakKind.Airstrike ? 5 : 6, now, ref weaponSlot);
            DropStreakPlan();
        }

        static bool StreakHooksOn => BotFeatures.Has(BotFeature.Streaks);
    }
}
