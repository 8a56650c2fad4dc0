using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;
using Unity.Netcode;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        // =====================================================================
        //  Kill tags
        // =====================================================================

        /// <summary>
        /// Close to the tag but not on it: step straight at it for the last stretch instead of
        /// following the path corners.
        /// </summary>
        bool TagFinalStep(UnityEngine.Vector3 myPos)
        {
            if (!_tagActive) return false;
            float dx = _tagGoal.x - myPos.x, dz = _tagGoal.z - myPos.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            if (dist <= TagGoalReached || dist > 0.85f) return false;
            if (Mathf.Abs(_tagGoal.y - myPos.y) >= 1.5f) return false;
            _stepDir = new UnityEngine.Vector3(dx / dist, 0f, dz / dist);
            _hasStepDir = true;
            return true;
        }

        void StartTagTrip(KillTag[] tags, int slot, List<UnityEngine.Vector3> corners, float now)
        {
            _tagActive = true;
            _tagId = tags[slot].Id;
            _tagSlot = slot;
            _tagGoal = SimConv.ToUnity(tags[slot].Position);
            _tagSince = now;
            TagTrips++;
            _corners.Clear();
            for (int i = 0; i < corners.Count; i++) _corners.Add(corners[i]);
            _cornerIndex = 0;
            _nextRepathTime = now + RepathInterval;
        }

        void EndTagTrip()
        {
            _tagActive = false;
            _tagId = -1;
            _tagSlot = -1;
            _nextRepathTime = 0f;
        }

        void EnsureTagBuffers()
        {
            if (_tagRng != null) return;
            _tagRng = new System.Random(BotManager.MixSeed(TagRollSeed(_id)));
            _tagDeclined = new int[TagDeclinedMemory];
            for (int i = 0; i < _tagDeclined.Length; i++) _tagDeclined[i] = -1;
        }

        /// <summary>Remember a tag the bot chose not to go for, in a small ring buffer.</summary>
        void DeclineTag(int tagId)
        {
            if (_tagDeclined == null || tagId < 0) return;
            _tagDeclined[_tagDeclinedHead] = tagId;
            _tagDeclinedHead = (_tagDeclinedHead + 1) % _tagDeclined.Length;
        }

        bool IsDeclined(int tagId)
        {
            if (_tagDeclined == null) return false;
            for (int i = 0; i < _tagDeclined.Length; i++)
                if (_tagDeclined[i] == tagId) return true;
            return false;
        }

        /// <summary>The slot of the active tag with this id (-1 if gone). The slot last used is tried first.</summary>
        int FindTag(KillTag[] tags, int tagId)
        {
            if (tagId < 0) return -1;
            if (tagId == _tagId && _tagSlot >= 0 && _tagSlot < tags.Length && tags[_tagSlot].Active && tags[_tagSlot].Id == tagId)
                return _tagSlot;
            for (int i = 0; i < tags.Length; i++)
                if (tags[i].Active && tags[i].Id == tagId) return i;
            return -1;
        }

        /// <summary>The slot of the newest active tag left by this killer (-1 if none).</summary>
        static int NewestTagBy(KillTag[] tags, int killerId)
        {
            int best = -1;
            for (int i = 0; i < tags.Length; i++)
            {
                if (!tags[i].Active || tags[i].Killer != killerId) continue;
                if (best < 0 || tags[i].Id > tags[best].Id) best = i;
            }
            return best;
        }

        // =====================================================================
        //  Nav links (jumps and drops)
        // =====================================================================

        public bool IsOnLink { get { return _onLink; } }

        void CacheLinks(Sim.Sim sim)
        {
            _linksChecked = true;
            MapLayout map = sim.Map;
            _links = map != null ? map.NavLinks : null;
            _mapHasLinks = _links != null && _links.Count > 0;
            if (!_mapHasLinks) return;
            _linkSkipUntil = new float[_links.Count];
            for (int i = 0; i < _linkSkipUntil.Length; i++) _linkSkipUntil[i] = float.NegativeInfinity;
            _linkWorld = sim.World;
            _linkCfg = sim.Config;
            _linkStepCrouch = new sbyte[_links.Count][];
            for (int i = 0; i < _links.Count; i++) _linkStepCrouch[i] = new sbyte[_links[i].Via.Length + 1];
        }

        /// <summary>
        /// Whether the next leg of the path is a link: start it if it is usable, or drop the path
        /// if it or a later leg uses a link that recently failed.
        /// </summary>
        LinkPath CheckPathForLink(CombatantState self, GameConfig cfg, UnityEngine.Vector3 myPos, float now)
        {
            if (!_mapHasLinks || _onLink) return LinkPath.None;
            UnityEngine.Vector3 from = _cornerIndex > 0 ? _corners[_cornerIndex - 1] : myPos;
            int link = FindLink(from, _corners[_cornerIndex]);
            if (link >= 0 && now >= _linkSkipUntil[link])
            {
                BeginLink(self, cfg, link, now);
                return LinkPath.Began;
            }
            bool skipped = link >= 0;
            for (int i = _cornerIndex; !skipped && i + 1 < _corners.Count; i++)
            {
                int later = FindLink(_corners[i], _corners[i + 1]);
                if (later >= 0 && now < _linkSkipUntil[later]) skipped = true;
            }
            if (!skipped) return LinkPath.None;
            RefuseLinkPath(now);
            return LinkPath.Refused;
        }

        /// <summary>Whether the next leg starts a link; <paramref name="across"/> is its flat direction.</summary>
        bool HoldsLinkEnd(UnityEngine.Vector3 myPos, out UnityEngine.Vector3 across)
        {
            across = UnityEngine.Vector3.forward;
            if (!_mapHasLinks || _onLink) return false;
            UnityEngine.Vector3 from = _cornerIndex > 0 ? _corners[_cornerIndex - 1] : myPos;
            int link = FindLink(from, _corners[_cornerIndex]);
            if (link < 0) return false;
            NavLinkDef l = _links[link];
            float dx = l.End.X - l.Start.X, dz = l.End.Z - l.Start.Z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len > 0.001f) across = new UnityEngine.Vector3(dx / len, 0f, dz / len);
            return true;
        }

        /// <summary>
        /// Steer along the link's footholds one at a time. Returns false once the link is finished
        /// or has timed out.
        /// </summary>
        bool UpdateLink(CombatantState self, GameConfig cfg, float now, ref float desiredYaw, ref float desiredPitch,
            ref float moveX, ref float moveZ, ref bool localFrameMove)
        {
            NavLinkDef link = _links[_linkIndex];
            _linkJumpNow = false;
            _linkCrouchNow = false;
            if (now - _linkSince > _linkTimeout)
            {
                FailLink(now);
                return false;
            }
            Vector3 foot = LinkFoothold(link, _linkStep);
            bool last = _linkStep >= link.Via.Length;
            if (AtFoothold(self, foot, last && link.Kind == NavLinkKind.Drop))
            {
                if (last)
                {
                    FinishLink(link);
                    return false;
                }
                _linkStep++;
                StartLinkStep(self, now);
                foot = LinkFoothold(link, _linkStep);
            }
            float dx = foot.X - self.Position.X, dz = foot.Z - self.Position.Z;
            bool facing = true;
            if (dx * dx + dz * dz > 0.0025f)
            {
                float yaw, pitch;
                SimMath.AnglesFromDirection(new Vector3(dx, 0f, dz), out yaw, out pitch);
                desiredYaw = yaw;
                facing = Mathf.Abs(SimMath.WrapAngle(yaw - self.Yaw)) <= LinkFacing;
            }
            desiredPitch = 0f;
            moveX = 0f;
            moveZ = facing ? 1f : 0f;
            localFrameMove = true;
            if (link.Kind == NavLinkKind.Jump && facing)
            {
                if (_linkStepFresh)
                {
                    _linkJumpNow = true;
                    _linkStepFresh = false;
                    _linkNextRetry = now + LinkJumpRetrySeconds;
                }
                else if (now >= _linkNextRetry)
                {
                    _linkNextRetry = now + LinkJumpRetrySeconds;
                    if (self.Position.Y <= _linkStepStartY + LinkRisenBy) _linkJumpNow = true;   // still at the start height: jump again
                }
            }
            if (link.Kind == NavLinkKind.Jump && _linkStepCrouches)
                _linkCrouchNow = _linkJumpNow || !self.Grounded || self.Position.Y > _linkStepStartY + LinkRisenBy;
            else if (link.Kind == NavLinkKind.Drop)
                _dropping = true;
            return true;
        }

        /// <summary>While blinded on a link, freeze its timers instead of letting it time out.</summary>
        bool HoldLinkWhileBlind(float dt)
        {
            if (!_onLink) return false;
            _linkSince += dt;
            _linkNextRetry += dt;
            _linkJumpNow = false;
            return true;
        }

        bool TakeLinkJump()
        {
            bool jump = _linkJumpNow;
            _linkJumpNow = false;
            return jump;
        }

        bool TakeLinkCrouch() { return _onLink && _linkCrouchNow; }

        void ResetLinkForSpawn()
        {
            _onLink = false;
            _linkJumpNow = false;
            _linkStepFresh = false;
            _linkCrouchNow = false;
        }

        void BeginLink(CombatantState self, GameConfig cfg, int index, float now)
        {
            _onLink = true;
            _linkIndex = index;
            _linkStep = 0;
            _linkSince = now;
            _linkCrouchNow = false;
            LinkStarts++;
            NavLinkDef link = _links[index];
            _linkTimeout = LinkTimeoutFor(link, self.Def(cfg, self.CurrentSlot).MoveSpeed, cfg.Gravity);
            _dropping = link.Kind == NavLinkKind.Drop;
            EndBurst(now, false);
            StartLinkStep(self, now);
        }

        void StartLinkStep(CombatantState self, float now)
        {
            _linkStepFresh = true;
            _linkStepStartY = self.Position.Y;
            _linkNextRetry = now + LinkJumpRetrySeconds;
            _linkStepCrouches = StepCrouches(_linkIndex, _linkStep);
        }

        /// <summary>Whether this step of a crouch link needs a crouch jump; worked out once per step and cached.</summary>
        bool StepCrouches(int index, int step)
        {
            NavLinkDef link = _links[index];
            if (!IsCrouchLink(link) || _linkWorld == null || _linkCfg == null) return false;
            sbyte[] cache = _linkStepCrouch[index];
            if (cache[step] == 0)
            {
                Vector3 from = step == 0 ? link.Start : link.Via[step - 1];
                cache[step] = LinkStepNeedsCrouch(_linkWorld, _linkCfg, from, LinkFoothold(link, step)) ? (sbyte)1 : (sbyte)-1;
            }
            return cache[step] > 0;
        }

        /// <summary>A jump link whose notes carry the crouch word.</summary>
        public static bool IsCrouchLink(NavLinkDef l)
        {
            return l != null && l.Kind == NavLinkKind.Jump && !string.IsNullOrEmpty(l.Notes)
                && l.Notes.IndexOf(LinkCrouchWord, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Whether some point along the way from <paramref name="a"/> to <paramref name="b"/>, at a
        /// height the jump can reach, lets a crouched body through but not a standing one.
        /// </summary>
        public static bool LinkStepNeedsCrouch(CollisionWorld world, GameConfig cfg, Vector3 a, Vector3 b)
        {
            float radius = cfg.Radius - LinkCrouchSkin;
            float low = Mathf.Max(a.Y, b.Y) + LinkCrouchSkin;
            float high = Mathf.Max(low, a.Y + cfg.JumpHeight + cfg.StepOffset);
            float dx = b.X - a.X, dz = b.Z - a.Z;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(dx * dx + dz * dz) / LinkCrouchSampleFlat));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float x = a.X + dx * t, z = a.Z + dz * t;
                for (float y = low; y <= high; y += LinkCrouchSampleRise)
                {
                    Vector3 p = new Vector3(x, y, z);
                    if (world.OverlapsAny(p, radius, cfg.CrouchHeight)) continue;
                    if (!world.OverlapsAny(p, radius, cfg.StandHeight)) break;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// How long a link may take before it counts as failed: twice the walking time along its
        /// legs plus a second, and a second per jump or the fall time for a drop.
        /// </summary>
        public static float LinkTimeoutFor(NavLinkDef l, float runSpeed, float gravity)
        {
            float length = 0f;
            Vector3 prev = l.Start;
            int legs = l.Via.Length + 1;
            for (int i = 0; i < legs; i++)
            {
                Vector3 next = i < l.Via.Length ? l.Via[i] : l.End;
                length += Vector3.Distance(prev, next);
                prev = next;
            }
            float speed = Mathf.Max(runSpeed, LinkTimeoutMinSpeed);
            float timeout = LinkTimeoutTurn + LinkTimeoutPace * length / speed;
            if (l.Kind == NavLinkKind.Jump)
            {
                timeout += LinkTimeoutPerJump * legs;
            }
            else
            {
                float fall = l.Start.Y - l.End.Y;
                if (fall > 0f && gravity > 0f) timeout += Mathf.Sqrt(2f * fall / gravity);
            }
            return timeout;
        }

        static Vector3 LinkFoothold(NavLinkDef l, int step)
        {
            return step >= l.Via.Length ? l.End : l.Via[step];
        }

        static bool AtFoothold(CombatantState self, Vector3 target, bool mustLand)
        {
            if (mustLand && !self.Grounded) return false;
            float dx = self.Position.X - target.X, dz = self.Position.Z - target.Z;
            if (dx * dx + dz * dz > 0.36f) return false;
            return Mathf.Abs(self.Position.Y - target.Y) <= LinkStepVertical;
        }

        void FinishLink(NavLinkDef l)
        {
            _onLink = false;
            _linkJumpNow = false;
            if (l.Kind == NavLinkKind.Jump) LinkJumps++;
            else LinkDrops++;
            for (int i = _cornerIndex; i < _corners.Count; i++)
            {
                if (LinkCornerMatches(_corners[i], l.End, l.Width))
                {
                    _cornerIndex = i + 1;
                    break;
                }
            }
            _nextRepathTime = 0f;
        }

        void FailLink(float now)
        {
            _onLink = false;
            _linkJumpNow = false;
            LinkFails++;
            StuckEvents++;
            _linkSkipUntil[_linkIndex] = now + LinkSkipSeconds;
            RefuseLinkPath(now);
        }

        /// <summary>Give up the current path and whatever trip it was for.</summary>
        void RefuseLinkPath(float now)
        {
            _corners.Clear();
            _cornerIndex = 0;
            _hasStepDir = false;
            _hasRoamGoal = false;
            _goalIsTower = false;
            if (_nextRoamPickTime < now + LinkRefuseRepick) _nextRoamPickTime = now + LinkRefuseRepick;
            _nextRepathTime = now + RepathInterval;
            if (_tagActive) EndTagTrip();
            if (_pickupActive)
            {
                _pickupRefusedId = _pickupDropId;
                EndPickup();
            }
            if (_state == BotState.Hunt && _targetId >= 0)
            {
                _seenTime[_targetId] = float.NegativeInfinity;
                _targetId = -1;
                _state = BotState.Roam;
            }
            if (_pursuing)
            {
                _pursuing = false;
                _nextPursueTime = now + PursueRetryDelay;
            }
        }

        int FindLink(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            for (int i = 0; i < _links.Count; i++)
            {
                NavLinkDef l = _links[i];
                if (LinkCornerMatches(from, l.Start, l.Width) && LinkCornerMatches(to, l.End, l.Width)) return i;
            }
            return -1;
        }

        /// <summary>Whether a path corner lies on a link end, within half its width plus a margin.</summary>
        public static bool LinkCornerMatches(UnityEngine.Vector3 corner, Vector3 point, float width)
        {
            if (Mathf.Abs(corner.y - point.Y) > LinkCornerHeight) return false;
            float reach = Mathf.Max(width, 0f) * 0.5f + LinkCornerFlatSlack;
            float dx = corner.x - point.X, dz = corner.z - point.Z;
            return dx * dx + dz * dz <= reach * reach;
        }

        // =====================================================================
        //  Headshots, its own head, and sound
        // =====================================================================

        /// <summary>Whether it is aiming at the head.</summary>
        public bool AimsAtHead { get { return _aimHead; } }

        /// <summary>Where it last knew this combatant to be.</summary>
        public Vector3 RememberedPosition(int combatantId)
        {
            if (combatantId < 0 || combatantId >= _seenPos.Length) return Vector3.Zero;
            return _seenPos[combatantId];
        }

        /// <summary>How the combatant was seen on the given tick (0 when not seen that tick).</summary>
        public int SeenHowLastTick(int combatantId, int tick)
        {
            if (combatantId < 0 || combatantId >= _seenHow.Length || _seenHowTick[combatantId] != tick) return 0;
            return _seenHow[combatantId];
        }

        /// <summary>
        /// Extra delay before a target <paramref name="offAxisDeg"/> off the bot's facing is
        /// noticed: none straight ahead, rising linearly to <paramref name="reactionTime"/> * 0.6
        /// at 60 degrees and beyond. A reaction time of 0 means no delay.
        /// </summary>
        public static float PeripheralDelay(float reactionTime, float offAxisDeg)
        {
            if (reactionTime <= 0f || offAxisDeg <= 0f) return 0f;
            float behind = offAxisDeg >= PeripheralConeDegrees ? 1f : offAxisDeg / PeripheralConeDegrees;
            return reactionTime * PeripheralReactionScale * behind;
        }

        bool IsSeenThisTick(int id, int tick)
        {
            return id >= 0 && id < _seenHow.Length && _seenHowTick[id] == tick && _seenHow[id] != 0;
        }

        static bool SightTo(Sim.Sim sim, Vector3 eye, CombatantState other, float localY)
        {
            Vector3 p = other.Position; p.Y += localY;
            return sim.World.HasLineOfSight(eye, p);
        }

        /// <summary>Whether the bot may only have caught this combatant's laser rather than the body.</summary>
        static bool PerceiveMayHaveOnlyGlimpsed(GameConfig cfg, CombatantState other, Vector3 feet, Vector3 eye, Vector3 forward)
        {
            return LaserGlimpse(cfg, other, feet, eye, forward);
        }

        /// <summary>
        /// Remember a heard noise as a sighting off by a flat error of up to
        /// <paramref name="errorMetres"/>, fixed for this bot, combatant and half-second bucket.
        /// The sighting is dated back so it expires sooner than a real one. Returns whether it
        /// was taken up.
        /// </summary>
        bool NoteNoise(CombatantState who, float errorMetres, int salt, float now)
        {
            int id = who.Id;
            if (id < 0 || id >= _seenTime.Length) return false;
            float screen = HuntSecondsNow - HeardHuntSeconds;
            if (screen < 0f) screen = 0f;
            float since = now - screen;
            if (_seenTime[id] >= since) return false;                       // a settled sighting outranks it
            int bucket = (int)Math.Floor(now / NoiseBucketSeconds);
            _seenPos[id] = who.Position + FlatError(errorMetres, _id, id, bucket, salt);
            _seenTime[id] = since;
            NoteHeardSpot(_seenPos[id], now);
            return true;
        }

        /// <summary>
        /// Take up the last attacker as the target even though it was not seen: its exact spot if
        /// the bot has a line to its head, chest or shins, otherwise a spot up to 3 m off.
        /// Team-mates are never taken up.
        /// </summary>
        void NoteUnseenAttackerFuzzy(CombatantState self, Sim.Sim sim, GameConfig cfg, Vector3 eye, float now)
        {
            int id = self.LastAttackerId;
            if (id < 0 || id == _id || id >= sim.Combatants.Count || id >= _seenPos.Length) return;
            CombatantState who = sim.Combatants[id];
            if (who == null || !who.Targetable) return;
            if (self.Team >= 0 && who.Team == self.Team) return;            // team-mate, never fuzzed
            if (_hasLeash && !InsideSight(who.Position.X, who.Position.Z)) return;   // outside its leash

            float heightScale = who.HeightScale(cfg);
            // In sight, the bot knows exactly where the attacker is.
            bool seen = SightTo(sim, eye, who, SightHeadLocalY * heightScale)
                     || SightTo(sim, eye, who, ChestLocalY * heightScale)
                     || SightTo(sim, eye, who, SightFeetLocalY * heightScale);
            Vector3 spot = who.Position;
            if (!seen)
            {
                int bucket = (int)Math.Floor(now / NoiseBucketSeconds);
                spot = spot + FlatError(HurtRevealErrorMetres, _id, id, bucket, 3);
            }

            _seenPos[id] = spot;
            _seenTime[id] = now;                 // goes older on its own, the way any other sighting does
            _targetId = id;
            _hurtLookUntil = now + HurtLookSeconds;
        }

        /// <summary>
        /// A flat offset (no height) within <paramref name="radius"/>, uniform over the disc and
        /// fixed for a given bot, other combatant, time bucket and salt.
        /// </summary>
        public static Vector3 FlatError(float radius, int botId, int otherId, int bucket, int salt)
        {
            if (radius <= 0f) return Vector3.Zero;
            uint h = Hash((uint)(botId * unchecked((int)0x9E3779B1) ^ otherId * unchecked((int)0x85EBCA77)
                               ^ bucket * unchecked((int)0xC2B2AE3D) ^ salt * unchecked((int)0x27D4EB2F)));
            uint h2 = Hash(h ^ 0x165667B1u);
            double r = (h >> 8) * (1.0 / (1 << 24));
            double angle = (h2 >> 8) * (1.0 / (1 << 24)) * (2.0 * Math.PI);
            double dist = radius * Math.Sqrt(r);       // sqrt: a uniform disc, not a bullseye
            return new Vector3((float)(dist * Math.Cos(angle)), 0f, (float)(dist * Math.Sin(angle)));
        }

        static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x85EBCA6Bu;
            x ^= x >> 13; x *= 0xC2B2AE35u;
            x ^= x >> 16;
            return x;
        }

        void EnsurePerceptionMemory(int count)
        {
            if (_offAxisDeg.Length >= count) return;
            var off = new float[count];
            var how = new int[count];
            var tick = new int[count];
            for (int i = 0; i < count; i++) tick[i] = int.MinValue;      // nothing seen this tick
            for (int i = 0; i < _offAxisDeg.Length; i++) { off[i] = _offAxisDeg[i]; how[i] = _seenHow[i]; tick[i] = _seenHowTick[i]; }
            _offAxisDeg = off; _seenHow = how; _seenHowTick = tick;
        }

        /// <summary>The bot's personality.</summary>
        public BotPersonality Personality { get { return _personality; } }

        /// <summary>Replace the personality, clamped to its valid range.</summary>
        public void SetPersonality(BotPersonality personality) { _personality = personality.Clamped(); }

        static bool IsKnifeStyle(BotWeaponStyle style) { return style == BotWeaponStyle.For(WeaponKind.Knife); }

        float PersonalAdvanceBeyond(BotWeaponStyle style)
        {
            return IsKnifeStyle(style) ? style.AdvanceBeyond : _personality.ScaleRange(style.AdvanceBeyond);
        }

        float PersonalBackUpInside(BotWeaponStyle style)
        {
            return IsKnifeStyle(style) ? style.BackUpInside : _personality.ScaleRange(style.BackUpInside);
        }

        float HuntMemorySeconds { get { return MemorySeconds * _personality.Aggression; } }

        float HighRoamChanceNow { get { return Mathf.Clamp01(HighRoamChance * _personality.Camping); } }

        float TowerOnSpawnChanceNow { get { return Mathf.Clamp01(_tune.TowerOnSpawnChance * _personality.Camping); } }

        float TowerBiasIdleNow { get { return TowerBiasIdleSeconds / _personality.Camping; } }

        /// <summary>Whether it carries the laser sight: always when <c>ForceLaserAll</c> is set, otherwise by its personality.</summary>
        public bool HoldsLaser { get { return ForceLaserAll || _personality.Laser; } }

        /// <summary>The combatant id this bot is pursuing (-1 if none).</summary>
        public int TargetId { get { return _targetId; } }

        /// <summary>The last time this bot saw a given combatant (-inf if never).</summary>
        public float LastSeenTime(int combatantId)
        {
            if (combatantId < 0 || combatantId >= _seenTime.Length) return float.NegativeInfinity;
            return _seenTime[combatantId];
        }

        // =====================================================================
        //  Laser glimpse
        // =====================================================================

        /// <summary>
        /// Whether the bot would see the other combatant's laser dot: the laser is visible, it
        /// points toward the bot, and where the beam (capped at 20 m and cut at the bot's own
        /// body) comes closest lies within 2 m of the bot's eye and within 60 degrees of its
        /// facing. Takes the bot's feet, eye and facing rather than its state, so a planned
        /// position can be asked about too.
        /// </summary>
        public static bool LaserGlimpse(GameConfig cfg, CombatantState other, Vector3 botFeet, Vector3 botEye, Vector3 botForward)
        {
            if (!LaserRule.Visible(cfg, other)) return false;
            Vector3 origin = other.EyePosition(cfg);
            Vector3 dir = SimMath.DirectionFromAngles(other.Yaw, other.Pitch);
            Vector3 toBot = botEye - origin;
            float along = toBot.X * dir.X + toBot.Y * dir.Y + toBot.Z * dir.Z;
            if (along <= 0f) return false;                                   // pointing away
            float end = along < LaserGlimpseMaxLength ? along : LaserGlimpseMaxLength;
            end = BeamEntersBody(origin, dir, botEye.X, botEye.Z, botFeet.Y, botEye.Y + LaserGlimpseCrown, end);
            Vector3 dot = origin + dir * end - botEye;
            if (dot.LengthSquared() > 4f) return false;
            float flat = SimMath.FlatLength(dot);
            if (flat <= 0.001f)
            {
                dot = origin - botEye;
                flat = SimMath.FlatLength(dot);
                if (flat <= 0.001f) return false;
            }
            return (dot.X * botForward.X + dot.Z * botForward.Z) / flat >= 0.5f;
        }

        /// <summary>
        /// Crop <paramref name="end"/> to the beam's first entry into a vertical column of radius
        /// 0.35 m around (<paramref name="axisX"/>, <paramref name="axisZ"/>) between
        /// <paramref name="lowY"/> and <paramref name="highY"/>. Returns <paramref name="end"/>
        /// when the beam misses the column.
        /// </summary>
        static float BeamEntersBody(Vector3 origin, Vector3 dir, float axisX, float axisZ,
            float lowY, float highY, float end)
        {
            float dx = axisX - origin.X, dz = axisZ - origin.Z;
            float a = dir.X * dir.X + dir.Z * dir.Z;
            float cc = dx * dx + dz * dz - LaserGlimpseBodyRadius * LaserGlimpseBodyRadius;
            float t0, t1;
            if (a < 1e-6f) // the beam runs straight down or up the column: inside it the whole way or none of it
            {
                if (cc > 0f) return end;
                t0 = 0f; t1 = end;
            }
            else
            {
                float b = dx * dir.X + dz * dir.Z;
                float disc = b * b - a * cc;
                if (disc <= 0f) return end;
                float sq = (float)Math.Sqrt(disc);
                t0 = (b - sq) / a; t1 = (b + sq) / a;
            }
            if (t0 < 0f) t0 = 0f;
            if (t1 > end) t1 = end;
            if (t0 >= t1) return end;
            float yAt = origin.Y + dir.Y * t0;
            if (yAt >= lowY && yAt <= highY) return t0;
            float tH;
            if (yAt < lowY) { if (dir.Y <= 0f) return end; tH = (lowY - origin.Y) / dir.Y; }
            else { if (dir.Y >= 0f) return end; tH = (highY - origin.Y) / dir.Y; }
            return (tH >= t1) ? end : tH;
        }

        bool NoteLaserGlimpse(Sim.Sim sim, GameConfig cfg, CombatantState other, Vector3 feet, Vector3 eye, Vector3 forward, float now)
        {
            if (!LaserGlimpse(cfg, other, feet, eye, forward)) return false;
            // A wall between them hides the dot.
            if (!sim.World.HasLineOfSight(eye, other.EyePosition(cfg))) return false;
            _seenPos[other.Id] = other.Position;
            _seenTime[other.Id] = now;
            return true;
        }

        /// <summary>Take up a glimpsed laser's owner as the target unless the current one is still fresh.</summary>
        void AdoptLaserGlimpse(int glimpsed, float now)
        {
            if (glimpsed < 0) return;
            if (_targetId >= 0 && _targetId < _seenTime.Length && now - _seenTime[_targetId] <= HuntSecondsNow) return;
            _targetId = glimpsed;
            _hurtLookUntil = now + HurtLookSeconds;
        }

        // =====================================================================
        //  The knife
        // =====================================================================

        /// <summary>
        /// Whether to switch to the knife: a target within 2 m flat and 1 m of height, a gun in
        /// hand, and that gun either empty or in a magazine (not shell-by-shell) reload.
        /// </summary>
        public static bool WantsKnife(bool targetVisible, float flatDist, float heightGap, WeaponDef held, WeaponState mag, WeaponPhase phase)
        {
            if (!targetVisible || held == null || mag == null) return false;
            if (held.Mode == FireMode.Melee) return false;
            if (flatDist > KnifeDrawRange || Math.Abs(heightGap) > KnifeHeightGap) return false;
            if (mag.Rounds <= 0) return true;
            return phase == WeaponPhase.Reloading && !held.ShellReload;
        }

        /// <summary>
        /// Whether a knife swing would land: within the knife's range, within 40% of its angle,
        /// and no more than 1 m above or below.
        /// </summary>
        public static bool KnifeSwingInReach(WeaponDef knife, float flatDist, float yawError, float heightGap = 0f)
        {
            if (knife == null || knife.Mode != FireMode.Melee) return false;
            // A target on another floor is out of reach however close it is on the plane.
            if (System.Math.Abs(heightGap) > KnifeHeightGap) return false;
            return flatDist <= knife.MeleeRange && System.Math.Abs(yawError) <= knife.MeleeAngle * KnifeConeShare;
        }

        /// <summary>
        /// A gun to put away for the Knife: one in the hand if there is, else one of her own left
        /// at hand (-1 if neither, so she carries on as she is).
        /// </summary>
        public static int KnifePutAwaySlot(CombatantState self)
        {
            WeaponState primary = self.Weapons[0], secondary = self.Weapons[1];
            if (primary.Rounds > 0) return 0;
            if (secondary.Rounds > 0) return 1;
            if (primary.Reserve > 0) return 0;
            if (secondary.Reserve > 0) return 1;
            return -1;
        }

        /// <summary>
        /// Switch to the knife when <see cref="WantsKnife"/> says so, and back to a loaded gun once
        /// no target is within 3 m and 1 m of height.
        /// </summary>
        void UpdateKnife(CombatantState self, Sim.Sim sim, WeaponDef weapon, WeaponState mag, int targetId, float targetDist, ref InputCommand c)
        {
            if (_climbing || _leavingLadder || self.OnLadder) return;
            if (_onLink) return;
            bool knowsWhere = targetId >= 0;
            float heightGap = knowsWhere
                ? sim.Combatants[targetId].Position.Y - self.Position.Y : 0f;
            if (weapon.Mode == FireMode.Melee)
            {
                if (self.Phase != WeaponPhase.Ready) return;
                // Keep the knife while the target is still close, so the grip does not flicker.
                if (knowsWhere && targetDist <= KnifeKeepRange && System.Math.Abs(heightGap) <= KnifeHeightGap) return;
                int back = KnifePutAwaySlot(self);
                if (back >= 0) c.WeaponSlot = (byte)(back + 1);
                return;
            }
            if (self.PendingSlot == 2) return;   // already switching to the knife
            if (!WantsKnife(knowsWhere, targetDist, heightGap, weapon, mag, self.Phase)) return;
            c.WeaponSlot = 3;
            c.Pressed = (Buttons)((ushort)c.Pressed & ~(ushort)Buttons.Fire);
        }

        /// <summary>
        /// Whether to swing the knife now: engaging a target, not climbing, on a link or
        /// throwing, not too blinded, weapon ready, target seen for at least the reaction time,
        /// and the target in reach.
        /// </summary>
        bool KnifeSwingWanted(CombatantState self, WeaponDef weapon, float flatDist, float yawError, float blind)
        {
            if (weapon.Mode != FireMode.Melee) return false;
            if (_state != BotState.Engage || _targetId < 0) return false;
            if (_climbing || _onLink || _throwKind != ThrowKind.None) return false;
            if (blind > _tune.BlindNoFireLevel) return false;
            if (self.Phase != WeaponPhase.Ready) return false;
            if (_visibleFor < _tune.ReactionTime) return false;
            float heightGap = _targetId < _seenPos.Length ? _seenPos[_targetId].Y - self.Position.Y : 0f;
            return KnifeSwingInReach(weapon, flatDist, yawError, heightGap);
        }

        // =====================================================================
        //  Weapon pickups
        // =====================================================================

        /// <summary>Whether the bot is on its way to a dropped weapon.</summary>
        public bool IsFetchingWeapon { get { return _pickupActive; } }

        /// <summary>
        /// The dropped weapon to head for (-1 for none): only while not engaging and with a dry
        /// primary, an owned, active drop of a primary gun (never a knife) with rounds left,
        /// within 1.5 m of height and 8 m flat, not <paramref name="skipDropId"/>. The nearest wins.
        /// </summary>
        public static int ChoosePickup(GameConfig cfg, CombatantState self, DroppedWeapon[] drops, bool engaging, int skipDropId = -1)
        {
            if (engaging || cfg == null || self == null || drops == null || cfg.Weapons == null) return -1;
            // Only a bot whose primary has run dry goes looking.
            if (!PrimaryDry(self)) return -1;
            int best = -1; float bestD = 64f;
            for (int k = 0; k < drops.Length; k++)
            {
                if (!drops[k].Active || drops[k].OwnerId < 0) continue;          // owner-less drops are skipped
                if (drops[k].Id == skipDropId) continue;                         // the one it was told to leave
                int wi = drops[k].WeaponIndex;
                if (wi < 0 || wi >= cfg.Weapons.Length) continue;
                WeaponDef wp = cfg.Weapons[wi];
                if (wp.Kind == WeaponKind.Knife || !WeaponDefs.IsPrimaryKind(wp.Kind)) continue;
                if (drops[k].Rounds + drops[k].Reserve <= 0) continue;           // nothing in it
                Vector3 dp = drops[k].Position - self.Position;
                if (Math.Abs(dp.Y) > PickupSeekRise) continue;                   // not up or down
                float d2 = dp.X * dp.X + dp.Z * dp.Z;
                if (d2 > bestD) continue;
                bestD = d2; best = k;
            }
            return best;
        }
    }
}
