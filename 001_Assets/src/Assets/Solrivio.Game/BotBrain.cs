/*
 * Builds one bot's input for each simulation tick, the same InputCommand a human client would
 * send. Take runs a fixed pipeline. It detects a respawn, perceives enemies, and settles the
 * Engage, Hunt or Roam state. It then computes where to aim and picks one movement source, which
 * can be a link, a ladder, a pursuit, a strafe, a nav path or a scan. Danger, cover, grenade and
 * streak layers may take over after that, and finally turn rate, firing bursts and button presses
 * are applied. Perceive and NoteUnseenAttacker write the per-combatant sighting memory
 * (_seenPos/_seenTime, indexed by combatant id) that hunting reads later. EnsureMemory must size
 * that memory before either of them runs. HandleAmmo decides reloads and weapon swaps by writing
 * into the same command before aiming and firing are added.
 */
using System;
using System.Numerics;
using Solrivio.Sim;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// A bot player: fills a seat it didn't choose. Its decisions come in as <see cref="InputCommand"/>s through the exact same
    /// door people use – the server can't tell them apart.
    /// </summary>
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        public InputCommand Take(int tick, CombatantState self, Sim.Sim sim)
        {
            GameConfig cfg = sim.Config;
            float now = sim.Time;
            float dt = sim.Dt;
            // With no combatant there are no angles to keep, so an idle command facing zero is
            // returned.
            if (self == null) return InputCommand.Idle(tick, 0f, 0f);

            // The idle command starts from the current facing, so the early return for a dead bot
            // and any tick that changes nothing leave the view where it is.
            InputCommand c = InputCommand.Idle(tick, self.Yaw, self.Pitch);
            if (!self.Alive) return c;

            // A changed spawn timestamp is the only respawn signal here; the per-life state is
            // reset once per new value.
            if (self.LastSpawnTime != _lastSpawnSeen)
            {
                _lastSpawnSeen = self.LastSpawnTime;
                ResetForSpawn(now, self.Position);
            }

            RecordRecoil(self, tick);
            // Perceive and NoteUnseenAttacker index the sighting arrays by combatant id, so they
            // must be grown to the roster size before either runs.
            EnsureMemory(sim.Combatants.Count);
            if (!_laddersChecked) CacheLadders(sim);
            if (!_linksChecked) CacheLinks(sim);

            float nearestDist;
            // Returns the nearest enemy seen this tick, or -1, and sets nearestDist to
            // float.MaxValue when nobody is seen.
            int targetId = Perceive(self, sim, cfg, now, out nearestDist);

            // Optional perception strategy hook.
            if (BotFeatures.Has(BotFeature.Perception))
                OnPerceive(self, sim, cfg, now, ref targetId, ref nearestDist);

            if (self.LastDamageTime > _lastHurtSeen)
            {
                _lastHurtSeen = self.LastDamageTime;
                // The attacker only becomes the stored target here; the state branch below turns
                // it into a Hunt on this tick, since targetId is still negative.
                if (targetId < 0) NoteUnseenAttacker(self, sim, now);   // hit from dark: look there first
            }

            // Keeps the current lock when it is still visible and not clearly farther than the
            // nearest enemy. With the nearest at 10 m and a margin M, the lock holds up to 10·M +
            // 2 m.
            if (_targetSeenNow && targetId >= 0 && targetId != _targetId
                && _targetDistNow <= nearestDist * TargetSwapMargin + 2f)
            {
                targetId = _targetId;
                nearestDist = _targetDistNow;   // the lock wins near-ties
            }

            // Optional target choice/switching hook.
            if (BotFeatures.Has(BotFeature.Targeting))
                OnChooseTarget(self, sim, cfg, now, ref targetId, ref nearestDist);

            // Scorestreaks prepare their target/call state before the movement and aim decisions below consume it.
            if (StreakHooksOn)
                OnStreakIntel(self, sim, cfg, now, targetId);

            if (targetId >= 0)
            {
                // A fresh target restarts the reaction timer, rolls head or chest aim once for
                // this engagement, and drops any burst aimed at the old target.
                if (targetId != _targetId)
                {
                    _targetId = targetId;
                    _visibleFor = 0f;
                    _aimHead = _rng.NextDouble() < _tune.HeadshotChance;
                    EndBurst(now, false);
                }
                else _visibleFor += dt;
                _state = BotState.Engage;
            }
            else
            {
                _visibleFor = 0f;
                // Hunting lasts only while the last sighting is within the hunt window and the
                // target is not under a give-up block from a failed path search.
                if (_targetId >= 0 && now - _seenTime[_targetId] <= HuntSecondsNow &&
                    !(_targetId == _huntBlockedId && now < _huntBlockedUntil))
                {
                    _state = BotState.Hunt;                 // the last seen spot IS the chase
                }
                else
                {
                    _targetId = -1;
                    _state = BotState.Roam;
                }
                EndBurst(now, false);
            }

            // Flash restarts the reaction time without changing who the bot locks.
            float blind = self.FlashLevel(sim.Tick);
            // Zeroing _visibleFor restarts both the aim-sharpening ramp and the ReactionTime gate
            // on firing.
            if (blind > 0f) _visibleFor = 0f;

            // Once nothing has been seen for a while on low ground, start heading for high ground.
            if (targetId >= 0) _quietSince = float.PositiveInfinity;
            else if (float.IsPositiveInfinity(_quietSince)) _quietSince = now;
            // Tower bias needs low ground and a quiet stretch of TowerBiasIdleNow. _quietSince is
            // reset so the next check starts a new interval.
            if (!_towerWanted && HighGroundAllowed && self.Position.Y < GroundY
                && now - _quietSince >= TowerBiasIdleNow)
            {
                _towerWanted = true;
                _quietSince = now;
            }

            WeaponDef def = self.Def(cfg, self.CurrentSlot);
            WeaponState mag = self.CurrentWeapon;
            _style = BotWeaponStyle.For(def.Kind);
            _styleSpeed = def.MoveSpeed;
            // A negative AdsBeyond in the weapon style means "use the tuning value".
            float ads = _style.AdsBeyond >= 0f ? _style.AdsBeyond : _tune.AdsBeyond;

            // Ammo and knife handling are skipped while a throw is planned, so they cannot request
            // a slot change in the middle of a throw.
            if (_throwKind == ThrowKind.None) HandleAmmo(self, sim, cfg, def, mag, targetId, nearestDist, now, blind, ref c);
            if (_throwKind == ThrowKind.None) UpdateKnife(self, sim, def, mag, targetId, nearestDist, ref c);

            // -------- aim desire --------
            float wantedYaw = self.Yaw, wantedPitch = self.Pitch;
            float desiredDist = 0f, desiredYaw = self.Yaw, desiredPitch = self.Pitch;
            bool haveDesired = false;
            Vector3 trackPoint = default;
            if (_state == BotState.Engage && _targetId >= 0)
            {
                CombatantState enemy = sim.Combatants[_targetId];
                Vector3 myEye = self.EyePosition(cfg);
                Vector3 point = enemy.Position;
                point.Y += (_aimHead ? HeadLocalY : ChestLocalY) * enemy.HeightScale(cfg);
                // Aim where the enemy was a moment ago, so target motion is always found late.
                if (_trackTargetId != _targetId)
                {
                    _trackTargetId = _targetId;
                    // Marking every slot with tick -1 invalidates the history of the previous
                    // target, so the lag lookup can never return another enemy's position.
                    for (int i = 0; i < TrackHistoryTicks; i++) _trackTicks[i] = -1;
                }
                // The aim point goes into a ring buffer keyed by tick. Later reads check the
                // stored tick, so stale slots are never used.
                int slot = tick % TrackHistoryTicks;
                _trackPoints[slot] = point;
                _trackTicks[slot] = tick;
                // Lag is turned from seconds into ticks. For example, 0.1 s at 60 ticks per second
                // gives 6, and the result is held between 0 and 63 ticks.
                int lag = Mathf.Clamp(
                    Mathf.RoundToInt(_tune.TrackingLag * cfg.TickRate), 0, 63);
                int lagTick = tick - lag;
                // The double modulo keeps the slot non-negative when lagTick is negative early in
                // a match, for example tick 3 with a lag of 6.
                int lagSlot = ((lagTick % TrackHistoryTicks) + TrackHistoryTicks) % TrackHistoryTicks;
                // If the lagged tick was never recorded, such as right after a target change, the
                // current point is used.
                if (lag > 0 && _trackTicks[lagSlot] == lagTick) point = _trackPoints[lagSlot];
                trackPoint = point;

                Vector3 to = point - myEye;
                desiredDist = to.Length();
                SimMath.AnglesFromDirection(to, out desiredYaw, out desiredPitch);
                haveDesired = true;

                // The error direction is rerolled only every AimRerollInterval, which gives steady
                // misses instead of jitter on every tick.
                if (now >= _nextAimRoll) { _aimErrYaw = NextSigned(); _aimErrPitch = NextSigned(); _nextAimRoll = now + AimRerollInterval; }
                // sharpen grows with continuous visibility, moving the cone from AimErrorStart
                // toward AimErrorFloor over AimSharpenTime. The 0.01 guard prevents a division by
                // zero.
                float sharpen = _visibleFor / Mathf.Max(_tune.AimSharpenTime, 0.01f);
                float cone = SimMath.Lerp(_tune.AimErrorStart, _tune.AimErrorFloor, sharpen);
                // Converts a fixed miss distance into degrees at the target's range. For example,
                // a 0.1 m floor at 10 m gives atan(0.01), which is about 0.57°. Distances under 1
                // m are treated as 1 m.
                float floorDeg = Mathf.Atan(_tune.AimErrorFloorMetres / Mathf.Max(desiredDist, 1f)) * Mathf.Rad2Deg;
                if (cone < floorDeg) cone = floorDeg;                // mechanical floor: never tighter than a fixed miss distance
                // Flash widens the error in proportion to the blind level, scaled by
                // BlindAimErrorScale.
                if (blind > 0f) cone *= 1f + _tune.BlindAimErrorScale * blind;

                // The slow sine and cosine wander on top of the random offset keeps the aim
                // drifting inside the cone.
                _wanderPhase += dt * 1.7f;
                float slowX = Mathf.Sin(_wanderPhase) * cone * 0.25f;
                float slowY = Mathf.Cos(_wanderPhase * 0.73f) * cone * 0.15f;

                wantedYaw = desiredYaw + _aimErrYaw * cone + slowX;
                wantedPitch = desiredPitch + _aimErrPitch * cone + slowY;

                // The bot cancels only part of the recoil (RecoilControl), and uses a lagged
                // reading of it.
                LaggedRecoil(self, tick, cfg, out float recoilYaw, out float recoilPitch);
                wantedYaw -= recoilYaw * _tune.RecoilControl;
                wantedPitch -= recoilPitch * _tune.RecoilControl;
            }

            // -------- movement & steering --------
            float moveX = 0f, moveZ = 0f;
            bool sprint = false;
            _hasStepDir = false;
            // These per-tick flags are cleared here and set again by the movement branches below.
            // Later helpers read them on this same tick.
            _bodyOnFloor = self.Grounded && !self.OnLadder;
            _dropping = false;
            // Ladder-exit state is cleared once the body is off the ladder or a climb has begun.
            // The step-on grace is armed first if the bot left at the top already facing the exit
            // direction.
            if (!self.OnLadder || _climbing)
            {
                // Stepped off at the top while already facing the step-off direction: keep walking on briefly.
                if (_leavingLadder && _leavingAtLip && !self.OnLadder && Mathf.Abs(SimMath.WrapAngle(self.Yaw - _stepOnYaw)) <= LadderLipFacing)
                    _stepOnUntil = now + LadderStepOnSeconds;
                _leavingLadder = false; _leavingAtLip = false; _ladderSideUntil = 0f;
            }
            // Without a ready navigation mesh, every path-based branch below is skipped.
            IBotNavigation nav = _runner != null ? _runner.Navigation : null;
            bool navReady = nav != null && nav.IsReady;
            UpdatePickup(self, sim, now, nav, navReady);
            UpdateTags(self, sim, now, nav, navReady);
            // A tower goal is only picked when no other traversal, tag or tower trip is running,
            // and at most once per _nextTowerTime.
            if (_towerWanted && HighGroundAllowed && navReady && !_climbing && !_onLink && !_goalIsTower
                && now >= _nextTowerTime && !_tagActive)
                TryPickTowerGoal(nav, self.Position.ToUnity(), now);
            UpdatePursuit(self, sim, now, desiredDist, navReady);
            // Only one movement source runs each tick, in this order: link, climb, pursuit, engage
            // strafe, ladder exit, step-on, nav goal, plain ladder exit, scan.
            if (_onLink && UpdateLink(self, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint))
            {
                // the link traversal drives this tick
            }
            else if (_climbing)
                UpdateClimb(self, now, nav, navReady, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint);
            else if (_pursuing)
            {
                UnityEngine.Vector3 bodyU = self.Position.ToUnity();
                // During a live tower trip, pursuit walks to the roam goal instead of the target's
                // position.
                UnityEngine.Vector3 goalU = TowerTripLive(self, now) ? _roamGoal : sim.Combatants[_targetId].Position.ToUnity();
                EnsurePath(nav, bodyU, goalU, now, false);
                if (TryStepDirection(bodyU))
                {
                    if (CheckPathForLink(self, cfg, bodyU, now) == LinkPath.None)
                    {
                        // a path corner above the bot: climb; below: go over the edge
                        float dy = _corners[_cornerIndex].y - bodyU.y;
                        // A corner higher than ClimbCornerRise starts a climb only if a ladder
                        // serves it and the climb cooldown has passed. A corner lower than
                        // ClimbCornerFall marks a drop.
                        if (dy > ClimbCornerRise && now >= _nextClimbTime && LadderServes(_corners[_cornerIndex])) BeginClimb(_corners[_cornerIndex], now);
                        else if (dy < -ClimbCornerFall) _dropping = true;       // the step-off skips the landing jump
                    }
                }
                else { _pursuing = false; _nextPursueTime = now + PursueRetryDelay; }
            }
            else if (_state == BotState.Engage)
            {
                // constant, slowly drifting strafe phase – not a traceable square wave
                float oldSin = Mathf.Sin(_strafePhase);
                // The phase speed is scaled by _strafeRate. At each zero crossing of the sine (one
                // per swing) that rate is rerolled to a value from 0.75 up to, but not including,
                // 1.35.
                _strafePhase += dt * 5.2359877f * _strafeRate;
                // Wrapping the phase keeps it small so float precision does not drift over long
                // fights.
                if (_strafePhase > Mathf.PI * 2f) _strafePhase -= Mathf.PI * 2f;
                float newSin = Mathf.Sin(_strafePhase);
                if ((oldSin <= 0f && newSin > 0f) || (oldSin >= 0f && newSin < 0f))
                    _strafeRate = 0.75f + (float)_rng.NextDouble() * 0.6f;   // new gait per swing
                // Beyond the ADS distance the strafe runs at half width. This matches the ADS
                // check later, which only holds aim while |moveX| stays below 0.7.
                float ws = desiredDist > ads ? 0.5f : 1f;         // slower strafe while aiming down sights
                moveX = newSin * ws;
                _bobPhase += dt * 2.1666157f;
                if (_bobPhase > Mathf.PI * 2f) _bobPhase -= Mathf.PI * 2f;

                // Back up inside the band, advance beyond it, bob within it.
                float backUp = BackUpInsideNow(_style);
                float advance = AdvanceBeyondNow(_style, _styleSpeed);
                if (Pushing(now)) { backUp = 0f; advance = FlashPushAdvance; }
                if (desiredDist < backUp) moveZ = -1f;
                else if (desiredDist > advance) moveZ = 1f;
                else moveZ = Mathf.Sin(_bobPhase) * 0.35f;
                sprint = true;
            }
            else if (_leavingLadder)
                LeaveLadder(self, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint);
            else if (now < _stepOnUntil)
            {
                // Just stepped off: keep walking forward on the step-off facing before any nav run re-aims it.
                wantedYaw = _stepOnYaw;
                wantedPitch = 0f;
                moveX = 0f;
                moveZ = 1f;
                sprint = true;
            }
            else if (navReady)
            {
                UnityEngine.Vector3 bodyU = self.Position.ToUnity();
                // unified goal: Hunt/Tag/Pickup/Roam
                UnityEngine.Vector3 goalU = bodyU;
                bool haveGoal = false;
                // The no-path timer belongs to hunting only, so it is reset whenever the state is
                // anything else.
                if (_state != BotState.Hunt) _huntNoPathSince = float.NaN;
                // Goals are assigned in turn and the last one wins. A pickup overrides a tag, and
                // a tag overrides the hunt spot.
                if (_state == BotState.Hunt)
                {
                    goalU = _seenPos[_targetId].ToUnity();   // chase the last seen spot
                    haveGoal = true;
                    // Reaching the last-seen spot with nobody there erases the memory, so the hunt
                    // condition above cannot bring the bot back to it.
                    if (Reached(bodyU, goalU, 1.5f))                // reached, nothing there: stop remembering it
                    { _seenTime[_targetId] = float.NegativeInfinity; _targetId = -1; _state = BotState.Roam; haveGoal = false; }
                }
                if (_tagActive)
                {
                    goalU = _tagGoal;
                    haveGoal = true;
                }
                if (_pickupActive)
                {
                    goalU = _pickupGoal;
                    haveGoal = true;
                }
                if (!haveGoal)
                {
                    // re-pick a roam goal when there is none, the trip took too long, or it was reached
                    float tripGiveUp = _goalIsTower ? TowerGoalTimeout : RoamTimeout;
                    // The roam goal is re-picked when there is none, when it has been reached, or
                    // when the trip has run past its timeout. The timeout is longer for tower
                    // goals, and _nextRoamPickTime limits how often this happens.
                    if ((!_hasRoamGoal || now - _roamPickedTime > tripGiveUp || Reached(bodyU, _roamGoal, GoalReached)) && now >= _nextRoamPickTime)
                    {
                        PickRoamGoal(nav, bodyU, now);
                    }
                    goalU = _roamGoal;
                    haveGoal = _hasRoamGoal;
                }
                if (haveGoal)
                {
                    // Only a plain hunt counts as a hunt step. Tag and pickup trips never trigger
                    // the hunt give-up below.
                    bool huntStep = _state == BotState.Hunt && !_tagActive && !_pickupActive;
                    EnsurePath(nav, bodyU, goalU, now, huntStep);
                    if (TryStepDirection(bodyU))
                    {
                        _huntNoPathSince = float.NaN;
                        // On a nav path the bot faces along the step direction at level pitch. The
                        // actual movement is converted to local axes later.
                        SimMath.AnglesFromDirection(_stepDir.ToSim(), out wantedYaw, out _); wantedPitch = 0f;
                        if (CheckPathForLink(self, cfg, bodyU, now) == LinkPath.None)
                        {
                            float dy = _corners[_cornerIndex].y - bodyU.y;
                            if (dy > ClimbCornerRise && now >= _nextClimbTime && LadderServes(_corners[_cornerIndex])) BeginClimb(_corners[_cornerIndex], now);
                            else if (dy < -ClimbCornerFall) _dropping = true;
                        }
                    }
                    else if (TagFinalStep(bodyU))
                    {
                        // last step onto the tag goal
                        SimMath.AnglesFromDirection(_stepDir.ToSim(), out wantedYaw, out _); wantedPitch = 0f;
                    }
                    else
                    {
                        // a hunt goal without a path is given up after a while and blocked for a few seconds
                        if (huntStep && !self.OnLadder && !_hasLeash)
                        {
                            // The first tick without a path starts the timer. Once
                            // HuntNoPathSeconds have passed, the target is blocked for
                            // HuntBlockSeconds and the bot goes back to roaming.
                            if (float.IsNaN(_huntNoPathSince)) _huntNoPathSince = now;
                            else if (now - _huntNoPathSince >= HuntNoPathSeconds)
                            {
                                HuntGiveUps++; _huntBlockedId = _targetId; _huntBlockedUntil = now + HuntBlockSeconds;
                                _huntNoPathSince = float.NaN; _targetId = -1; _state = BotState.Roam;
                            }
                        }
                        // A new roam goal is picked only after the state has left Hunt, and not
                        // before _nextRoamPickTime.
                        if (_state != BotState.Hunt && now >= _nextRoamPickTime) PickRoamGoal(nav, bodyU, now);
                        if (self.OnLadder) LeaveLadder(self, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint);
                        else { wantedYaw = self.Yaw + ScanRateDegPerSec * dt; wantedPitch = 0f; }
                    }
                }
                else if (self.OnLadder)
                    LeaveLadder(self, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint);
                else
                {
                    // With no goal the bot turns at the scan rate to sweep the area.
                    wantedYaw = self.Yaw + ScanRateDegPerSec * dt;
                    wantedPitch = 0f;
                }
            }
            else if (self.OnLadder)
                LeaveLadder(self, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint);
            else
            {
                wantedYaw = self.Yaw + ScanRateDegPerSec * dt;       // no mesh on an odd build: at least look around
                wantedPitch = 0f;
            }

            // A hunt knows where the enemy was: while a hit is still fresh, keep facing the spot.
            // The movement underneath still rides the real path.
            if (!LadderSteers(now) && _state == BotState.Hunt && _targetId >= 0 && now < _hurtLookUntil)
            {
                // While the hurt-look window is open, facing points at the last-seen spot even
                // though the path may lead elsewhere. Ladder steering still takes priority.
                Vector3 toward = _seenPos[_targetId] - self.Position;
                if (SimMath.FlatLength(toward) > 0.01f)
                {
                    SimMath.AnglesFromDirection(toward, out float huntYaw, out _);
                    wantedYaw = huntYaw;
                    wantedPitch = 0f;
                }
            }

            // One owned movement writer per frame. While ladder/link traversal is live, later danger/combat
            // layers cannot overwrite facing/movement.
            BotMoveOwner moveOwner;
            // Records which layer owns movement on this tick. Link and Ladder ownership shut out
            // the danger layers below.
            if (_onLink) moveOwner = BotMoveOwner.Link;
            else if (_climbing || _leavingLadder || now < _stepOnUntil || self.OnLadder) moveOwner = BotMoveOwner.Ladder;
            else if (_state == BotState.Engage) moveOwner = BotMoveOwner.Engage;
            else if (navReady) moveOwner = BotMoveOwner.Roam;
            else moveOwner = BotMoveOwner.Idle;
            bool independentTraversal = moveOwner == BotMoveOwner.Link || moveOwner == BotMoveOwner.Ladder;

            // Optional danger layer; Link/Ladder keep priority.
            if (!independentTraversal && BotFeatures.Has(BotFeature.Grenades))
            {
                // The pre-dodge values are saved so a grenade dodge can be undone entirely until
                // the reaction delay has passed.
                float preYaw = wantedYaw, prePitch = wantedPitch, preMoveX = moveX, preMoveZ = moveZ;
                bool preSprint = sprint;
                OnGrenadeDanger(self, sim, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint, ref independentTraversal);
                if (independentTraversal)
                {
                    // A newly noticed grenade is only dodged after a reaction delay.
                    if (_dangerProjId != _fragNoticedId) { _fragNoticedId = _dangerProjId; _fragNoticedAt = now; }
                    // The delay is timed from when this particular projectile was first noticed,
                    // so a new grenade restarts it.
                    bool reacted = now - _fragNoticedAt >= _tune.FragDodgeDelay;
                    if (!reacted)
                    {
                        wantedYaw = preYaw;
                        wantedPitch = prePitch;
                        moveX = preMoveX;
                        moveZ = preMoveZ;
                        sprint = preSprint;
                        independentTraversal = false;
                        // Clearing _dodgedAt marks that no dodge was actually carried out on this
                        // tick.
                        _dodgedAt = float.NegativeInfinity;
                    }
                    else
                        moveOwner = BotMoveOwner.FragDanger;
                }
            }
            // A strike dodge only runs when no earlier layer has claimed movement, and then it
            // takes ownership.
            if (!independentTraversal && StreakHooksOn && UpdateStrikeDanger(self, sim, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint))
            {
                independentTraversal = true;
                moveOwner = BotMoveOwner.StrikeDanger;
            }
            if (BotFeatures.Has(BotFeature.Cover))
            {
                // Cover runs even when something else already owns movement, but it only takes
                // ownership if it is the one that claims it.
                bool wasIndependent = independentTraversal;
                OnCoverMove(self, sim, cfg, now, ref wantedYaw, ref wantedPitch, ref moveX, ref moveZ, ref sprint, ref independentTraversal);
                if (!wasIndependent && independentTraversal) moveOwner = BotMoveOwner.Cover;
            }
            _moveOwner = moveOwner;

            // During a visible dodge the bot skips crouching, ADS and streak aiming, and may
            // sprint while hunting or engaging.
            bool visibleCombat = moveOwner == BotMoveOwner.FragDanger || moveOwner == BotMoveOwner.StrikeDanger;

            // -------- grenades override --------
            UpdateGrenades(self, sim, cfg, now, blind, c.WeaponSlot != 0, ref wantedYaw, ref wantedPitch);
            if (!LadderSteers(now) && _throwKind == ThrowKind.None && !_pressTactical && now < _lookAwayUntil)
            {
                // Look away unless a ladder steers or a throw is planned.
                wantedYaw = _lookAwayYaw;
                wantedPitch = 0f;
            }
            if (StreakHooksOn && !LadderSteers(now) && _throwKind == ThrowKind.None && !visibleCombat)
                OnStreakAim(self, sim, cfg, now, ref wantedYaw, ref wantedPitch);

            // -------- aim smoothing --------
            float maxTurn = _tune.MaxTurnRate * dt;
            // Turning is capped at MaxTurnRate·dt. For example, 360°/s at 60 ticks per second
            // gives 6° per tick. Wrapping the difference takes the short way, so going from 170°
            // to -170° is a turn of +20°, not -340°.
            float yaw = SimMath.WrapAngle(self.Yaw + SimMath.Clamp(SimMath.WrapAngle(wantedYaw - self.Yaw), -maxTurn, maxTurn));
            float pitch = SimMath.Clamp(self.Pitch + SimMath.Clamp(wantedPitch - self.Pitch, -maxTurn, maxTurn), -cfg.MaxPitch, cfg.MaxPitch);

            // When walking a path without sprinting, the world-space step is re-expressed relative
            // to the new yaw. The bot then follows the path even while facing elsewhere.
            if (!sprint && _hasStepDir)
            {
                Vector3 local = SimMath.InverseRotateY((_stepDir).ToSim(), yaw);
                moveX = local.X;
                moveZ = local.Z;
            }

            bool blindLockout = blind > _tune.BlindNoMoveLevel;
            // Heavy blindness forces a slow backward drift. A climb stalls instead, and its start
            // time is pushed forward so the blind time does not count toward the climb. A link may
            // also hold still.
            if (blindLockout) { moveX = 0f; moveZ = -_tune.BlindMoveScale; if (_climbing) { moveZ = 0f; _climbStartTime += dt; } else if (HoldLinkWhileBlind(dt)) { moveZ = 0f; } }
            Buttons held = c.Held, pressed = c.Pressed;
            byte fireSubTick = 0;

            // Without an aim point, aimErr stays at float.MaxValue, which fails the cone test
            // below.
            float aimErr = float.MaxValue;
            if (haveDesired)
            {
                float dyaw = SimMath.WrapAngle(desiredYaw - yaw);
                float dpitch = desiredPitch - pitch;
                aimErr = Mathf.Sqrt(dyaw * dyaw + dpitch * dpitch);
            }

            if (_holdLethal)     held |= Buttons.Lethal;
            if (_pressTactical)  pressed |= Buttons.Tactical;
            if (HoldsLaser) held |= Buttons.Laser;

            bool fire = false;
            // Firing requires an engaged target, a ready weapon that is not melee with rounds
            // loaded, a bot that is not climbing, on a link or throwing, a flash below
            // BlindNoFireLevel, and the reaction time to have passed.
            if (_state == BotState.Engage && haveDesired && !_climbing && !_onLink && _throwKind == ThrowKind.None
                && blind <= _tune.BlindNoFireLevel
                && self.Phase == WeaponPhase.Ready && def.Mode != FireMode.Melee && mag.Rounds > 0
                && _visibleFor >= _tune.ReactionTime)
            {
                float cone = ScopeCorrectedCone(cfg, self, def);
                // The bot shoots when its real aim is inside the scope-corrected cone times the
                // style's slack, or when the target is at point-blank range whatever the aim.
                fire = aimErr <= cone * _style.FireConeSlack || desiredDist <= _style.PointBlank;
                // With friendly fire on, don't shoot while a visible teammate is in the lane.
                if (fire && cfg.FriendlyFire && self.Team >= 0 && TeammateInLane(self, sim, cfg, def, self.EyePosition(cfg), trackPoint)) fire = false;
            }

            // Optional combat-action policy sees the finished target+fire geometry.
            if (BotFeatures.Has(BotFeature.FireGate))
                OnFireGate(self, sim, cfg, now, targetId, desiredDist, aimErr, ref fire);

            if (fire)
            {
                if (!_bursting)
                {
                    if (now >= _pauseUntil)
                    {
                        _bursting = true;
                        _burstStartShots = self.ShotCount;
                        // If an automatic weapon's tuned maximum burst covers the whole magazine,
                        // the tuning bounds are used instead of the style's. For example, 2.4 and
                        // 5.6 round to 2 and 6, and Next(2, 7) picks from 2 to 6.
                        bool sweepy = def.Mode == FireMode.Auto && def.MagSize > 0 && _tune.BurstMaxShots >= def.MagSize;
                        float burstMin = sweepy ? _tune.BurstMinShots : _style.BurstMin;
                        float burstMax = sweepy ? _tune.BurstMaxShots : _style.BurstMax;
                        int min = Mathf.Max(1, Mathf.RoundToInt(burstMin));
                        int max = Mathf.Max(min, Mathf.RoundToInt(burstMax));
                        _burstTarget = _rng.Next(min, max + 1);
                        // The crouch is rolled once per burst and only beyond CrouchBeyond.
                        _burstCrouch = desiredDist > CrouchBeyond && _rng.NextDouble() < CrouchBurstChance;
                        pressed |= Buttons.Fire;
                        held |= Buttons.Fire;
                    }
                }
                else
                {
                    // Shots are counted from the combatant's own ShotCount, so dropped or blocked
                    // shots do not count toward the burst.
                    int fired = self.ShotCount - _burstStartShots;
                    if (fired >= _burstTarget)
                    {
                        EndBurst(now, true);
                    }
                    else
                    {
                        held |= Buttons.Fire;
                        // Semi-automatic weapons need a fresh press on every shot, so Fire is
                        // pressed again each tick while the burst lasts.
                        if (def.Mode == FireMode.Semi) pressed |= Buttons.Fire;
                    }
                }
            }
            else if (_bursting) EndBurst(now, false);

            // A knife in reach swings.
            if (haveDesired && targetId >= 0 && KnifeSwingWanted(self, def, nearestDist, SimMath.WrapAngle(desiredYaw - yaw), blind)) { pressed |= Buttons.Fire; }

            // The pickup tap: interact, no reload on the same tick, no weapon switch.
            if (_pickupPressNow)
            {
                pressed |= Buttons.Interact;
                pressed &= ~Buttons.Reload;
                c.WeaponSlot = 0;
            }

            if (StreakHooksOn && _throwKind == ThrowKind.None && !_pickupPressNow)
            {
                int slotCall = c.WeaponSlot;
                OnStreakCall(self, sim, cfg, now, yaw, pitch, ref slotCall);
                // Only values that fit in a byte are applied. A negative result leaves the slot
                // unchanged.
                if (slotCall >= 0 && slotCall <= byte.MaxValue) c.WeaponSlot = (byte)slotCall;
            }

            // The crouch rolled for the burst is held only while the bot is standing its ground,
            // not while pursuing, on a link, or dodging.
            if (_burstCrouch && !_pursuing && !_onLink && !visibleCombat) held |= Buttons.Crouch;
            if (_state == BotState.Engage && !_climbing && !_onLink && !_pursuing && def.CanAds && _throwKind == ThrowKind.None
                && !visibleCombat
                && desiredDist > ads && Mathf.Abs(moveX) < 0.7f)
                held |= Buttons.Ads;

            if (!_climbing && !_leavingLadder && !_onLink && _throwKind == ThrowKind.None && !blindLockout
                && (_state == BotState.Roam || _state == BotState.Reload))
            {
                // While roaming or reloading, the bot sprints forward except during a crouch peek.
                // Peeks last CrouchPeekSeconds and recur every 5 to 12 s; jumps recur every 6 to
                // 12 s and are skipped while dropping.
                if (moveZ > 0.5f && (now >= _peekUntil || visibleCombat)) held |= Buttons.Sprint;
                if (now >= _nextPeekTime) { _peekUntil = now + CrouchPeekSeconds; _nextPeekTime = now + 5f + (float)_rng.NextDouble() * 7f; }
                if (now < _peekUntil && !visibleCombat) held |= Buttons.Crouch;
                if (now >= _nextJumpTime && !_dropping) { pressed |= Buttons.Jump; _nextJumpTime = now + 6f + (float)_rng.NextDouble() * 6f; }
            }
            else if (visibleCombat && (_state == BotState.Hunt || _state == BotState.Engage)
                     && !_climbing && !_leavingLadder && !_onLink && _throwKind == ThrowKind.None && !blindLockout && moveZ > 0.5f && !fire)
                held |= Buttons.Sprint;

            // Jump and crouch requests queued by the link traversal are consumed here. They apply
            // even when other layers own movement.
            if (TakeLinkJump()) pressed |= Buttons.Jump;
            if (TakeLinkCrouch()) held |= Buttons.Crouch;

            c.MoveX = SimMath.Clamp(moveX, -1f, 1f);
            c.MoveZ = SimMath.Clamp(moveZ, -1f, 1f);
            c.Yaw = yaw;
            c.Pitch = pitch;
            c.Held = held;
            c.Pressed = pressed;
            c.FireSubTick = fireSubTick;

            // Records whether the bot intended to move, which UpdateStuck reads alongside the
            // final command.
            _wantedToMove = Mathf.Abs(c.MoveX) + Mathf.Abs(c.MoveZ) > 0.1f;
            UpdateStuck(self, now, nav, ref c);
            return c;
        }

        // -------------------- perception --------------------

        private int Perceive(CombatantState self, Sim.Sim sim, GameConfig cfg, float now, out float nearestDist)
        {
            // The view direction is taken at zero pitch, so the sight cone is tested in the flat
            // plane only.
            Vector3 eye = self.EyePosition(cfg);
            Vector3 look = SimMath.DirectionFromAngles(self.Yaw, 0f);
            int best = -1;
            float bestDist = float.MaxValue;
            // The laser glimpse is collected separately and is only used when no enemy is actually
            // seen.
            int glimpsed = -1;                       // laser glimpse (LOS rejected the rest)
            float bestGlimpse = float.MaxValue;
            _targetSeenNow = false;
            _targetDistNow = float.MaxValue;
            foreach (CombatantState other in sim.Combatants)
            {
                if (other.Id == _id) continue;
                // A dead combatant's sighting time is erased, so nobody hunts a corpse.
                if (!other.Alive) { _seenTime[other.Id] = float.NegativeInfinity; continue; }
                // A negative team skips this check, so every other combatant counts as an enemy.
                if (self.Team >= 0 && other.Team == self.Team) continue;
                // Leashed bots only see inside their sight area.
                if (_hasLeash && !InsideSight(other.Position.X, other.Position.Z)) continue;
                if (Damage.HasSpawnProtection(cfg, other, now)) continue;                      // spawn protection

                Vector3 delta = other.Position - self.Position;
                float dist = SimMath.FlatLength(delta);
                // Range and cone use flat distance, so height differences never hide a target.
                if (dist > SightRange) continue;
                bool spot = true;
                // Flat dot product over distance gives the cosine of the angle off the view
                // direction. A target almost exactly at the bot's position counts as inside the
                // cone.
                if (dist > 0.001f) spot = (delta.X * look.X + delta.Z * look.Z) / dist >= SightConeCos;
                Vector3 chest = other.Position; chest.Y += ChestLocalY * other.HeightScale(cfg);

                // Seeing needs both facing the target and a clear line of sight.
                if (!(spot && sim.World.HasLineOfSight(eye, chest)))
                {
                    // Not seen: a laser may still give a glimpse.
                    if (NoteLaserGlimpse(sim, cfg, other, self.Position, eye, look, now) && dist < bestGlimpse)
                    {
                        bestGlimpse = dist;
                        glimpsed = other.Id;
                    }
                    continue;
                }

                // Every enemy in view is recorded, not just the nearest, so later hunts can use
                // any of them.
                _seenPos[other.Id] = other.Position;
                _seenTime[other.Id] = now;
                if (other.Id == _targetId) { _targetSeenNow = true; _targetDistNow = dist; }
                if (dist < bestDist) { bestDist = dist; best = other.Id; }
            }

            // A real sighting wins; the glimpse is only used without one.
            if (best < 0) AdoptLaserGlimpse(glimpsed, now);

            // A sighting-less tick still returns -1 even if a glimpse was adopted. The glimpse
            // acts only through the state it sets.
            nearestDist = best >= 0 ? bestDist : float.MaxValue;
            return best;
        }

        /// <summary>
        /// The bot was hit while <see cref="Perceive"/> saw nobody: remember the attacker's position as its
        /// last-seen spot, target it and face that spot for a moment.
        /// </summary>
        private void NoteUnseenAttacker(CombatantState self, Sim.Sim sim, float now)
        {
            int attacker = self.LastAttackerId;
            // Rejects any attacker id that is out of range for either the roster or the sighting
            // memory, and hits the bot dealt to itself.
            if (attacker < 0 || attacker == _id || attacker >= sim.Combatants.Count || attacker >= _seenPos.Length) return;
            CombatantState a = sim.Combatants[attacker];
            if (a == null || !a.Targetable) return;                          // not targetable
            if (self.Team >= 0 && a.Team == self.Team) return;
            if (_hasLeash && !InsideSight(a.Position.X, a.Position.Z)) return;

            _seenPos[attacker] = a.Position;
            _seenTime[attacker] = now;
            // Setting only _targetId lets Take's state step turn it into a Hunt on this same tick,
            // because the fresh _seenTime keeps it inside the hunt window.
            _targetId = attacker;                                            // the loop arms the hunt next tick
            _hurtLookUntil = now + HurtLookSeconds;
        }

        /// <summary>
        /// Grows the sighting memory when the roster has more combatants than it holds, keeping what is known.
        /// </summary>
        private void EnsureMemory(int count)
        {
            // Memory only grows. A smaller roster keeps the larger arrays.
            if (_seenPos.Length >= count) return;
            Vector3[] pos = new Vector3[count];
            float[] t = new float[count];
            // New entries start at negative infinity, so they never fall inside a hunt window.
            for (int i = 0; i < t.Length; i++) t[i] = float.NegativeInfinity;
            for (int i = 0; i < _seenPos.Length; i++) { pos[i] = _seenPos[i]; t[i] = _seenTime[i]; }
            _seenPos = pos;
            _seenTime = t;
        }

        // -------------------- ammo, reloads, weapon swaps --------------------

        private void HandleAmmo(CombatantState self, Sim.Sim sim, GameConfig cfg, WeaponDef weapon, WeaponState mag,
                                int targetId, float targetDist, float now, float blind, ref InputCommand c)
        {
            // Weapon slot requests in the command start at 1 (1 primary, 2 sidearm), while the
            // Weapons array and CurrentSlot start at 0.
            bool hasTarget = targetId >= 0;

            // A shell reload in progress with rounds loaded and a target in reach: fire once to stop it.
            if (weapon.ShellReload && self.Phase == WeaponPhase.Reloading)
            {
                // One Fire press, sent once per reload, interrupts a shell-by-shell reload when
                // rounds are loaded and a target is in the engage band. The same aim, blindness
                // and friendly-lane checks as normal firing apply.
                if (!_shellStopSent && mag.Rounds > 0 && hasTarget && !_climbing && !_onLink && blind <= _tune.BlindNoFireLevel && targetDist <= EngageBand(_style) && (!cfg.FriendlyFire || self.Team < 0 || !TeammateInLane(self, sim, cfg, weapon, self.EyePosition(cfg), ChestPoint(sim.Combatants[targetId], cfg))))
                { _shellStopSent = true; c.Pressed |= Buttons.Fire; return; }
            }
            else _shellStopSent = false;

            // During an ordinary reload, the only possible action is drawing the sidearm against a
            // target.
            if (self.Phase == WeaponPhase.Reloading)
            {
                // mid-reload with a target: the sidearm may be drawn instead
                if (hasTarget) DrawSidearmMidReload(self, cfg, weapon, mag, targetDist, now, ref c);
                return;
            }
            if (self.Phase != WeaponPhase.Ready) return;
            if (weapon.Mode == FireMode.Melee) return;

            bool mustReload = NeedsTopUp(weapon, mag);
            BotWeaponStyle equippedStyle = BotWeaponStyle.For(self.Def(cfg, 0).Kind);
            // CurrentSlot 1 is index 1, meaning the sidearm is out.
            bool drawnSidearm = self.CurrentSlot == 1;
            bool idle = _state == BotState.Roam || _state == BotState.Reload;

            if (drawnSidearm)
            {
                // no target: reload the pistol while idle, otherwise go back to the primary if it has ammo
                if (!hasTarget)
                {
                    // With no target, the pistol is reloaded only while idle. Otherwise the bot
                    // swaps back to the primary if the primary holds any ammo.
                    if (idle && mustReload && mag.Reserve > 0) { PressReload(now, ref c); if (_state == BotState.Roam) _state = BotState.Reload; }
                    else if (!PrimaryDry(self)) c.WeaponSlot = 1;
                    return;
                }
                // primary loaded and the pistol dry or out of its range: back to the primary
                if (self.Weapons[0].Rounds > 0 && (mag.Rounds == 0 || !SidearmSuits(equippedStyle, targetDist, SidearmHysteresis)))
                { c.WeaponSlot = 1; return; }
                // the pistol is dry: reload it
                if (mag.Rounds == 0 && mag.Reserve > 0) PressReload(now, ref c);
                return;
            }

            // --- carrying the primary: when to load OR ready the pistol ---

            if (PrimaryDry(self))                                                 // no ammo left at all: ready the pistol (even into a fight)
            {
                WeaponState pistol = self.Weapons[1];
                if (pistol.Rounds > 0 || pistol.Reserve > 0) c.WeaponSlot = 2;
                return;
            }
            if (hasTarget)
            {
                bool pistolReady = self.Weapons[1].Rounds > 0;
                // A loaded pistol is preferred whenever the target is within the pistol's range
                // for this primary's style, with no hysteresis on the way in.
                if (pistolReady && SidearmSuits(equippedStyle, targetDist, 0f)) { c.WeaponSlot = 2; return; }
                // empty magazine: the loaded pistol at close range, otherwise reload
                if (mag.Rounds == 0)
                {
                    // With an empty magazine, the bot swaps only if the target is within
                    // PistolSwapRange; otherwise it reloads in the middle of the fight.
                    if (pistolReady && targetDist <= equippedStyle.PistolSwapRange) c.WeaponSlot = 2;
                    else PressReload(now, ref c);
                }
                return;
            }
            if (mustReload && mag.Reserve > 0)                            // nothing to shoot: load the primary
            {
                PressReload(now, ref c);
                // Switching to Reload keeps the bot in the idle behaviour (sprinting, peeking)
                // while it loads.
                if (_state == BotState.Roam) _state = BotState.Reload;
                return;
            }
            WeaponState sidearm = self.Weapons[1];
            // While idle, the bot also draws the sidearm when it needs topping up and has reserve.
            // That branch then reloads it on a later tick.
            if (idle && sidearm.Reserve > 0 && NeedsTopUp(self.Def(cfg, 1), sidearm)) c.WeaponSlot = 2;   // top it up while strolling
        }

        /// <summary>
        /// Shell weapons top up whenever any shell is missing. Others reload when empty or under a
        /// quarter full. With a magazine of 30, 7 rounds reloads (7·4 = 28 &lt; 30) and 8 does not.
        /// </summary>
        private static bool NeedsTopUp(WeaponDef weapon, WeaponState mag)
            => weapon.ShellReload ? mag.Rounds < weapon.MagSize : mag.Rounds == 0 || mag.Rounds * 4 < weapon.MagSize;

        /// <summary>
        /// The primary counts as dry only when both the magazine and the reserve are empty.
        /// </summary>
        private static bool PrimaryDry(CombatantState self) { WeaponState p = self.Weapons[0]; return p.Rounds == 0 && p.Reserve == 0; }
    }
}
