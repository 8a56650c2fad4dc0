/*
 * Runs the cover part of a bot's brain, and declares the tuning constants and per-bot state that
 * the partial class's other behaviours also draw on. TryStartRetreat and TryStartAngle choose a
 * spot from a cover map shared by all bots, plan a route to it with PlanCoverRoute, and set
 * _cvMode, _cvGoal and _cvThreat. Each tick after that, DriveRetreat (for Retreat and Hold) or
 * DriveAngle steers the bot with CoverStep and StandStill until EndCover is called. The cover map
 * is cached in static fields keyed by the world and navigation instances, so every bot reuses one
 * build until the world or navigation object changes or ForgetCoverMap clears it.
 */
using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        private string _tierWord;

        public const float CoverRetreatRadius = 8f;
        public const float CoverLowHealthShare = 0.45f;
        public const float CoverLowMagShare = 0.2f;
        public const float CoverRepeekHealthShare = 0.9f;
        /// <summary>
        /// Distance in metres inside which a target seen on this tick never triggers a retreat
        /// (checked in CoverLosing), so a bot at close range keeps fighting instead of turning
        /// away.
        /// </summary>
        public const float CoverCommitInside = 2.5f;
        public const float CoverMinThreatDist = 3f;
        public const float AngleHoldChance = 0.4f;
        public const float AngleHoldMinSeconds = 1f;
        public const float AngleHoldMaxSeconds = 2f;
        public const float AngleSpotRadius = 3f;
        public const float StopToShootChance = 0.35f;

        private const float CoverDecideInterval = 0.25f;
        private const float CoverRetryDelay = 1f;
        private const float CoverRepeekDelay = 1.5f;
        private const float CoverRecheckInterval = 0.5f;
        private const float CoverReachTimeout = 3f;
        private const float CoverHoldMax = 12f;
        private const float CoverArrive = 0.5f;
        private const float CoverPathMax = 12f;
        private const float AngleReachSeconds = 1f;
        private const float CoverSweepHeight = 0.5f;
        private const float CoverSweepRadius = 0.3f;
        /// <summary>
        /// CoverNavSnap and CoverNavRise filter cover points in CoverMapFor: a point counts only if
        /// the navigation mesh can be sampled within 0.6 m of it and the sample lies within 0.5 m
        /// of its height.
        /// </summary>
        private const float CoverNavSnap = 0.6f;
        private const float CoverNavRise = 0.5f;

        public int CoverRetreats;
        public int AngleHolds;
        public int StopToShootBursts;

        /// <summary>
        /// Current cover mode; CoverMode.None means no cover goal is active, which is what
        /// TryGetCoverGoal reports.
        /// </summary>
        private CoverMode _cvMode;
        private bool _cvInit;
        private float _cvSpawnSeen;
        private BotState _cvPrevState;
        private System.Numerics.Vector3 _cvGoal;
        /// <summary>
        /// Point the cover spot must hide from: the threat's eye for retreats, or its remembered
        /// chest position for angle holds.
        /// </summary>
        private System.Numerics.Vector3 _cvThreat;
        private float _cvSince;
        /// <summary>
        /// Time the bot reached a retreat spot and switched to Hold; holding ends once CoverHoldMax
        /// (12 s) has passed since then.
        /// </summary>
        private float _cvArrivedAt;
        private bool _cvArrived;
        /// <summary>
        /// End of an angle hold, set on arrival from the difficulty's AngleHoldPatience.
        /// </summary>
        private float _cvHoldUntil;
        /// <summary>
        /// Earliest time for the next retreat decision. TryStartRetreat sets it to now + 0.25 s
        /// before anything else, and to now + 1 s after a failed search.
        /// </summary>
        private float _cvNextDecide;
        /// <summary>
        /// Next time DriveRetreat re-tests whether the spot still hides the bot from the threat,
        /// every 0.5 s.
        /// </summary>
        private float _cvNextCheck;
        /// <summary>
        /// True when CoverStep should follow the navigation corners in _cvCorners; false means it
        /// walks straight at _cvGoal.
        /// </summary>
        private bool _cvUseCorners;
        private int _cvCornerIndex;
        private System.Random _cvRng;
        /// <summary>
        /// Stop-to-shoot flag for the current burst; StopToShootThisBurst reports it only while a
        /// burst is running.
        /// </summary>
        private bool _stsBurst;

        /// <summary>
        /// Cache shared by every bot. CoverMapFor returns it only when both the world and the
        /// navigation object match the ones it was built for, compared by reference.
        /// </summary>
        private static BotCoverMap s_coverMap;
        private static Solrivio.Sim.CollisionWorld s_coverWorld;
        private static IBotNavigation s_coverNav;

        private const float FragUnseenMin = 1f;
        private const float FragUnseenMax = 3f;
        private const float FragMinRange = 8f;
        private const float FragMaxRange = 25f;
        private const float FragLineHighY = 2f;
        private const float FragLineLowY = 1f;
        private const float FlashMaxRange = 12f;
        private const float FlashPointBlank = 3f;
        private const float FriendlyLaneMargin = 0.25f;
        private const float FlashPopLift = 0.5f;
        private const float FlashCornerAimY = 1f;
        private const float ThrowAimHold = 0.2f;
        private const float ThrowFacingTolerance = 10f;
        private const float ThrowFacingCap = 0.6f;
        private const float FlashPushDelay = 1.8f;
        private const float FlashPushWindow = 2f;
        private const float FlashLookAwayMargin = 0.15f;
        private const float FlashPushAdvance = 2f;
        private const float GrenadeLookInterval = 0.25f;
        private const float GrenadeDeclineSeconds = 3.5f;
        private const float DangerFuseLeft = 1.6f;
        private const float DangerMargin = 1f;
        private const float DangerHearRadius = 6f;
        private const float DangerSightLift = 0.2f;
        private const float DodgeProbe = 1.5f;
        private const float DodgeProbeHeight = 0.5f;
        private const float FragUnseenArcMax = 4f;
        private const float LobLandRadius = 2.5f;
        private const float LobLandRise = 1.5f;
        private const int ArcSampleTicks = 4;
        private const float CookLandSlack = 0.3f;
        private const float FragVetoMargin = 1f;
        private const float FragFacingTolerance = 2f;
        private const float PreFightChanceScale = 0.5f;
        private const float PreFightNoiseSeconds = 2f;
        private const float PreFightSightY = 1.2f;

        private ThrowKind _throwKind;
        private float _throwYaw;
        private float _throwPitch;
        private float _throwAimUntil;
        private float _throwReleaseAt;
        private bool _pinPulled;
        private bool _holdLethal;
        private bool _pressTactical;
        private float _nextGrenadeTime;
        private float _nextGrenadeLook;
        private float _pushFrom;
        private float _pushUntil;
        private float _lookAwayUntil;
        private float _lookAwayYaw;
        private bool _throwSmart;
        private float _throwCook;
        private System.Numerics.Vector3 _dodgeDir;
        private System.Numerics.Vector3 _fragNoiseSpot;

        public const float TagSeekRadius = 20f;
        public const float TagDenyRadius = 10f;
        public const float KillTagPathMax = 30f;
        public const float TagGoalReached = 0.4f;
        public const float TagGiveUpSeconds = 10f;      // hunt a few seconds, or give up
        public const float TagSeekChance = 0.75f;   // kept the tag, runs it this often
        const float TagLookInterval = 0.5f;
        const int TagQueriesPerLook = 3;
        const int TagDeclinedMemory = 24;
        public int TagTrips;

        bool _tagActive;
        Vector3 _tagGoal;
        float _tagSince;
        float _nextTagLook;
        bool _tagKillWanted;
        float _tagWantedSince;
        System.Random _tagRng;
        int[] _tagDeclined;
        int _tagDeclinedHead;

        public const string LinkStateName = "link";
        const float LinkCornerFlatSlack = 0.3f;
        const float LinkCornerHeight = 0.6f;
        const float LinkStepFlat = 0.6f;
        const float LinkStepVertical = 0.75f;
        const float LinkJumpRetrySeconds = 0.5f;
        const float LinkFacing = 30f;
        const float LinkRisenBy = 0.05f;
        const float LinkSkipSeconds = 20f;
        const float LinkTimeoutTurn = 1f;
        const float LinkTimeoutPerJump = 1f;
        const float LinkTimeoutPace = 2f;
        const float LinkTimeoutMinSpeed = 1f;
        const float LinkRefuseRepick = 1f;
        public const string LinkCrouchWord = "crouch";
        const float LinkCrouchSampleFlat = 0.1f;
        const float LinkCrouchSampleRise = 0.05f;
        const float LinkCrouchSkin = 0.02f;
        public int LinkJumps;
        public int LinkDrops;
        public int LinkFails;
        public int LinkStarts;
        bool _linksChecked;
        bool _mapHasLinks;
        List<NavLinkDef> _links;
        float[] _linkSkipUntil;
        bool _onLink;
        int _linkIndex;
        int _linkStep;
        bool _linkStepFresh;
        float _linkStepStartY;
        float _linkNextRetry;
        float _linkSince;
        float _linkTimeout;
        bool _linkJumpNow;
        CollisionWorld _linkWorld;
        GameConfig _linkCfg;
        sbyte[][] _linkStepCrouch;
        bool _linkStepCrouches;
        bool _linkCrouchNow;

        public const float SightHeadLocalY = 1.62f;
        public const float SightFeetLocalY = 0.3f;
        public const float PeripheralReactionScale = 0.6f;
        public const float PeripheralConeDegrees = 60f;
        public const float HeardGunfireErrorMetres = 3f;
        public const float HeardStepsErrorMetres = 2f;
        public const float HurtRevealErrorMetres = 3f;
        public const float HeardHuntSeconds = 1.5f;
        public const float StepsMinSpeed = 1f;
        public const float NoiseBucketSeconds = 0.5f;

        private const int SeenNone = 0;
        private const int SeenFull = 1;
        private const int SeenHead = 2;
        private const int SeenFeet = 3;

        private bool _headForced;
        private bool _headSaved;
        public static bool ForceLaserAll;

        public const float LaserGlimpseRadius = 2f;
        public const float LaserGlimpseMaxLength = 20f;
        public const float LaserGlimpseBodyRadius = 0.35f;
        public const float LaserGlimpseCrown = 0.1f;

        public const float KnifeDrawRange = 2f;
        public const float KnifeKeepRange = 3f;
        public const float KnifeHeightGap = 1f;
        public const float KnifeConeShare = 0.4f;

        public const float PickupSeekRadius = 8f;
        public const float PickupSeekRise = 1.5f;
        public const float PickupPathMax = 12f;
        private const float PickupLookInterval = 0.5f;
        private const float PickupTimeout = 6f;
        public int PickupTrips;
        private bool _pickupActive;
        private Vector3 _pickupGoal;
        private float _pickupSince;
        private float _nextPickupLook;
        private bool _pickupPressNow;

        public const float PoiGoalChance = 0.6f;
        public const float FlankChance = 0.3f;
        public const float SideBias = 2f;
        public const float EnemyMemorySeconds = 20f;
        public const float FlankSnap = 10f;
        const float PoiSnap = 1.5f;
        const int PoiPickTries = 2;
        public int PoiGoals;
        public int FlankGoals;
        public int PoiFallbacks;
        System.Random _roamRng;
        Solrivio.Sim.Sim _roamSimOverride;

        public const float StreakContactSeconds = 3f;
        public const float RadarLeadSeconds = 2.5f;
        public const float EasyRadarRange = 25f;
        public const float StreakTargetRange = 70f;
        public const float MortarClusterRadius = 6f;
        public const float AirstrikeClusterHalfWidth = 4f;
        public const float StreakRoofTolerance = 1f;
        public const float StreakAimTolerance = 2f;
        public const float StreakLookInterval = 0.25f;
        public const float StreakAimGiveUpSeconds = 2.5f;
        public const float StreakFallbackSeconds = 20f;
        public const float UavMaxHoldSeconds = 8f;
        public const float StreakRetrySeconds = 0.5f;

        public int StreakPresses;
        public int RadarLeads;
        public int RadarContacts;
        public int StrikePlans;
        public int StrikeFallbackPlans;
        public int StrikeAimGiveUps;

        System.Numerics.Vector3 _ksPlanPoint;
        float _ksPlanSince;
        float _ksNextLook;
        float _ksRetryAt;
        bool _ksHaveDeathSpot;
        System.Numerics.Vector3 _ksDeathSpot;

        public const float ThreatStickiness = 1.3f;
        public const float ThreatHurtWindowSeconds = 2f;
        public const float ThreatAimConeDegrees = 10f;
        public const float ThreatLowHealthFraction = 0.5f;
        public const float ThreatScreenWidth = 0.8f;
        public const float ThreatWeightHurtMe = 2f;
        public const float ThreatWeightAimingAtMe = 1.5f;
        public const float ThreatWeightLowHealth = 0.5f;
        public const float ThreatWeightScreened = 1f;
        private int _threatCandCount;

        private const float SightRange = 40f;
        private const float SightConeCos = 0.5f;
        private const float ChestLocalY = 1.27f;
        private const float HeadLocalY = 1.62f;
        private const float MemorySeconds = 3f;
        private const float HurtLookSeconds = 1f;
        private const float TargetSwapMargin = 1.3f;

        private const float RoamRadius = 18f;
        private const float RoamTimeout = 8f;
        private const float CornerReached = 0.6f;
        private const float GoalReached = 1f;
        private const float GoalHeightSlack = 1.5f;
        private const float RepathInterval = 0.5f;
        private const float RoamPickInterval = 0.25f;
        private const float StrafeFlipSeconds = 0.6f;
        private const float AimRerollInterval = 0.4f;
        private const float SidearmHysteresis = 2f;
        private const float CrouchBeyond = 15f;
        private const float CrouchBurstChance = 0.3f;
        private const float CrouchPeekSeconds = 0.4f;
        private const float ScanRateDegPerSec = 35f;
        private const float ReloadRetrySeconds = 0.5f;

        private const float StuckWindowSeconds = 2f;
        private const float StuckDistance = 0.5f;
        private const int StuckSamples = 8;

        const float OffMeshSnap = 1.5f;
        const float OffMeshMin = 0.1f;
        const float OffMeshRise = 0.6f;
        const float RejoinReached = 0.2f;
        const float HuntNoPathSeconds = 1f;
        const float HuntBlockSeconds = 4f;
        const float PursueHeightGap = 1.5f;
        const float PursueFarSeconds = 4f;
        const float PursueRetryDelay = 1.5f;
        const float PursueHeightGapExit = 1f;
        const float HighRoamChance = 0.4f;
        const float HighRoamRise = 2f;
        const int HighRoamTries = 3;
        const float TowerBiasIdleSeconds = 6f;

        const float GroundY = 1f;
        const float TowerGoalInset = 0.9f;
        const float TowerGoalSnap = 2f;
        const float TowerRetryDelay = 4f;
        const float TowerGoalTimeout = 30f;
        const float ClimbCornerRise = 0.8f;
        const float LadderCornerReach = 1.5f;
        const float LadderCornerHeight = 0.75f;
        const float ClimbCornerFall = 1.5f;
        const float ClimbDoneMargin = 0.3f;
        const float ClimbTimeout = 5f;
        const float ClimbRetryDelay = 2f;
        const float LadderLeaveTimeout = 5f;
        const float LadderSideStepSeconds = 1f;
        const float LadderLipSlack = 0.1f;
        const float LadderLipFacing = 20f;
        const float LadderLipHold = 0.1f;
        const float LadderStepOnSeconds = 0.25f;
        const int LeashPickTries = 3;
        const float LeashCentreSnap = 4f;

        public const string ClimbStateName = "climb";
        public const string LadderLeaveStateName = "ladder";

        private readonly GameRunner _runner;
        private readonly int _id;
        private readonly System.Random _rng;
        private readonly System.Random _towerRng;
        private readonly BotDifficulty _tune;

        public int Kills;
        public int Deaths;
        public int ShotsFired;
        public int Hits;
        public int StuckEvents;
        public int OffMeshRepaths;
        public int HuntGiveUps;
        public int Climbs;
        public int Pursuits;
        public int RoamPicks;
        public int TowerGoals;
        public int ClimbStarts;

        private BotState _state;
        private float _styleSpeed;
        private bool _targetSeenNow;
        private float _targetDistNow;
        private float _visibleFor;
        private bool _aimHead;
        private const int TrackHistoryTicks = 64;
        private float _aimErrYaw;
        private float _aimErrPitch;
        private float _nextAimRoll;
        private float _wanderPhase;
        private bool _bursting;
        private int _burstStartShots;
        private int _burstTarget;
        private float _pauseUntil;
        private bool _burstCrouch;
        private int _cornerIndex;
        private float _nextRepathTime;
        private Vector3 _roamGoal;
        private bool _hasRoamGoal;
        private float _roamPickedTime;
        private float _nextRoamPickTime;
        private Vector3 _stepDir;
        private bool _hasStepDir;
        private bool _pursuing;
        private float _nextPursueTime;
        private bool _towerWanted;
        private float _nextTowerTime;
        private bool _laddersChecked;
        private bool _mapHasLadders;
        private IReadOnlyList<Solrivio.Sim.Box> _ladders;
        private bool _haveTowerGoal;
        private Vector3 _towerGoal;
        private bool _goalIsTower;
        private bool _climbing;
        private Vector3 _climbCorner;
        private float _climbStartTime;
        private float _nextClimbTime;
        private bool _dropping;
        private bool _leavingLadder;
        private float _leaveLadderSince;
        private float _ladderSideUntil;
        private bool _leavingAtLip;
        private float _stepOnYaw;
        private float _stepOnUntil;
        private float _strafePhase;
        private float _bobPhase;
        private float _nextJumpTime;
        private float _peekUntil;
        private float _nextPeekTime;
        private float _nextReloadPress;
        private bool _shellStopSent;
        private bool _hasLeash;
        private float _leashMinX;
        private float _leashMaxX;
        private float _leashMinZ;
        private float _leashMaxZ;
        private float _seeMinX;
        private float _seeMaxX;
        private float _seeMinZ;
        private float _seeMaxZ;
        private int _trailCount;
        private int _trailHead;
        private float _nextTrailTime;
        private bool _wantedToMove;
        private bool _bodyOnFloor;
        private bool _rejoinCorner;
        private Vector3 _rejoinAt;

        public int StrikeFlees;
        public int StrikeFleeTicks;
        public const float MortarDangerRadius = 7.5f;
        public const float AirstrikeDangerHalfWidth = 4.5f;
        public const float StrikeEscapeDistance = 9f;
        private const float StrikeProbe = 1.5f;
        private const float StrikeProbeHeight = 0.5f;
        private const float StrikeRoofReach = 60f;
        private const int RecoilHistoryTicks = 64;
        private BotMoveOwner _moveOwner;
        private System.Numerics.Vector3 _strikeDir;

        public string TierWord => _tierWord;
        /// <summary>
        /// Empty and null tiers are stored the same way, so TierWord is either null or a non-empty
        /// string.
        /// </summary>
        public void SetTier(string tier) => _tierWord = string.IsNullOrEmpty(tier) ? null : tier;

        public BotBehaviour Behaviour => _behaviour;
        public void SetBehaviour(BotBehaviour behaviour) => _behaviour = behaviour;
        /// <summary>
        /// Difficulty chance times the behaviour's grenade scale, with no clamp: for example 0.2 ×
        /// 1.5 gives 0.3, and a large scale can push the result above 1.
        /// </summary>
        public float FragChanceNow => _tune.FragChance * _behaviour.GrenadeScale;
        public float FlashChanceNow => _tune.FlashChance * _behaviour.GrenadeScale;

        public float AdvanceBeyondNow(BotWeaponStyle style) => AdvanceBeyondNow(style, 0f);
        /// <summary>
        /// Knife styles return the personal distance unchanged. Other styles are first scaled by
        /// the behaviour's range factor, then adjusted for the current move speed by
        /// AdvanceForSpeed; the one-argument overload passes speed 0.
        /// </summary>
        public float AdvanceBeyondNow(BotWeaponStyle style, float moveSpeed)
        {
            float @base = PersonalAdvanceBeyond(style);
            if (IsKnifeStyle(style)) return @base;
            return BotWeaponStyle.AdvanceForSpeed(_behaviour.ScaleRange(@base), moveSpeed);
        }
        /// <summary>
        /// Same split as AdvanceBeyondNow: knife styles skip behaviour scaling, and there is no
        /// speed adjustment here.
        /// </summary>
        public float BackUpInsideNow(BotWeaponStyle style)
        {
            float @base = PersonalBackUpInside(style);
            if (IsKnifeStyle(style)) return @base;
            return _behaviour.ScaleRange(@base);
        }

        public float HuntSecondsNow => _behaviour.ScaleChase(HuntMemorySeconds);
        /// <summary>
        /// Both camping chances are clamped to 0..1 after behaviour scaling, so a scaled value such
        /// as 1.2 is used as a certain 1.
        /// </summary>
        public float HighRoamChanceWithBehaviour => Mathf.Clamp01(_behaviour.ScaleCamping(HighRoamChanceNow));
        public float TowerOnSpawnChanceWithBehaviour => Mathf.Clamp01(_behaviour.ScaleCamping(TowerOnSpawnChanceNow));
        public float TagSeekRadiusWithBehaviour => _behaviour.ScaleChase(TagSeekRadiusNow);

        /// <summary>
        /// Indexes the name table by the enum's integer value, so CoverModeNames must list the
        /// names in the same order as CoverMode.
        /// </summary>
        public string CoverModeName => CoverModeNames[(int)_cvMode];

        /// <summary>
        /// The goal is copied out even when no mode is active; only the return value tells whether
        /// it means anything.
        /// </summary>
        public bool TryGetCoverGoal(out System.Numerics.Vector3 goal)
        {
            goal = _cvGoal;
            return _cvMode != CoverMode.None;
        }

        public bool StopToShootThisBurst => _stsBurst && _bursting;

        /// <summary>
        /// Returns null when the simulation has no world or map, or when navigation is given but
        /// not ready. Otherwise it reuses the cached map or builds a new one over the map bounds.
        /// With no navigation, the point filter is null and no navigation check is applied to cover
        /// points.
        /// </summary>
        public static BotCoverMap CoverMapFor(Solrivio.Sim.Sim sim, IBotNavigation nav)
        {
            if (sim == null || sim.World == null || sim.Map == null) return null;
            if (nav != null && !nav.IsReady) return null;
            if (s_coverMap != null && ReferenceEquals(s_coverWorld, sim.World) && ReferenceEquals(s_coverNav, nav))
                return s_coverMap;

            Func<System.Numerics.Vector3, bool> onNav = null;
            if (nav != null)
            {
                onNav = p => nav.TrySample(SimConv.ToUnity(p), CoverNavSnap, out Vector3 hit)
                             && Mathf.Abs(hit.y - p.Y) < CoverNavRise;
            }
            s_coverMap = BotCoverMap.Build(sim.World, sim.Map.BoundsMin, sim.Map.BoundsMax, sim.Config, onNav);
            s_coverWorld = sim.World;
            s_coverNav = nav;
            return s_coverMap;
        }

        /// <summary>
        /// Drops the shared cache, so the next CoverMapFor call builds a new map even for the same
        /// world and navigation.
        /// </summary>
        public static void ForgetCoverMap()
        {
            s_coverMap = null;
            s_coverWorld = null;
            s_coverNav = null;
        }

        private System.Random CoverRng
        {
            get
            {
                // Created on first use with a seed mixed from a fixed base and this bot's id, so
                // cover rolls come from their own stream and do not consume _rng.
                if (_cvRng == null) _cvRng = new System.Random(BotManager.MixSeed(20261003 + _id * 6007));
                return _cvRng;
            }
        }

        /// <summary>
        /// Decides whether the bot is losing the fight and should seek cover. The threat must be
        /// known, and a target seen this tick closer than 2.5 m rules a retreat out. It returns
        /// true for health under 45% of max while regen is still waiting after the last hit, for a
        /// reload in progress, or for a magazine under 20% of its size with reserve left. Example:
        /// with MagSize 30 the limit is 6, so 5 rounds plus reserve gives true. Melee weapons and
        /// weapons without a magazine return false before the reload check.
        /// </summary>
        private bool CoverLosing(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now)
        {
            if (!ThreatKnown(sim)) return false;
            // Exact equality with now means the target was seen on this very tick, not just
            // remembered.
            if (_seenTime[_targetId] == now && _targetDistNow < CoverCommitInside) return false;
            if (cfg.RegenEnabled && self.Health < CoverLowHealthShare * cfg.MaxHealth
                && now - self.LastDamageTime < cfg.RegenDelay)
                return true;

            WeaponDef weapon = self.Def(cfg, self.CurrentSlot);
            if (weapon.Mode == FireMode.Melee || weapon.MagSize <= 0) return false;
            WeaponState mag = self.CurrentWeapon;
            if (self.Phase == WeaponPhase.Reloading) return true;
            return mag.Reserve > 0 && mag.Rounds < CoverLowMagShare * weapon.MagSize;
        }

        /// <summary>
        /// Rejects a target id outside both the combatant list and the sighting arrays. A last-seen
        /// time of negative infinity marks a combatant this bot has never seen, so it does not
        /// count as a known threat.
        /// </summary>
        private bool ThreatKnown(Solrivio.Sim.Sim sim)
        {
            if (_targetId < 0 || _targetId >= sim.Combatants.Count || _targetId >= _seenTime.Length) return false;
            CombatantState threat = sim.Combatants[_targetId];
            return threat != null && threat.Alive && !float.IsNegativeInfinity(_seenTime[_targetId]);
        }

        /// <summary>
        /// Expects a known threat. On the tick of sighting it uses the live eye position. Otherwise
        /// it raises the remembered position by the standing eye height, which treats the stored
        /// position as feet level.
        /// </summary>
        private System.Numerics.Vector3 ThreatEye(Solrivio.Sim.Sim sim, GameConfig cfg)
        {
            if (_seenTime[_targetId] == sim.Time) return sim.Combatants[_targetId].EyePosition(cfg);
            System.Numerics.Vector3 eye = _seenPos[_targetId];
            eye.Y += cfg.StandEye;
            return eye;
        }

        /// <summary>
        /// The decision throttle is set first, so even an early return for a missing map waits 0.25
        /// s before retrying. If the best spot has no usable route, one alternative is tried with
        /// the first spot excluded; if that fails too, the search gives up. A spot outside the
        /// leash is rejected after routing, and any failure pushes the next attempt 1 s out.
        /// </summary>
        private void TryStartRetreat(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, IBotNavigation nav)
        {
            _cvNextDecide = now + CoverDecideInterval;
            BotCoverMap map = CoverMapFor(sim, nav);
            if (map == null) return;

            System.Numerics.Vector3 threat = ThreatEye(sim, cfg);
            int spot = map.FindRetreat(self.Position, threat, CoverRetreatRadius, CoverMinThreatDist, -1);
            // The last argument excludes an index: -1 allows every spot, and passing the first
            // spot's index asks for a different one.
            if (spot >= 0 && !PlanCoverRoute(self, sim, nav, map.Point(spot)))
            {
                int other = map.FindRetreat(self.Position, threat, CoverRetreatRadius, CoverMinThreatDist, spot);
                spot = other >= 0 && PlanCoverRoute(self, sim, nav, map.Point(other)) ? other : -1;
            }
            if (spot >= 0 && _hasLeash)
            {
                System.Numerics.Vector3 point = map.Point(spot);
                if (!InsideLeash(point.X, point.Z)) spot = -1;
            }
            if (spot < 0)
            {
                _cvNextDecide = now + CoverRetryDelay;
                return;
            }

            // The spot index is kept alongside the point, because DriveRetreat needs it for the
            // map's Hides test.
            _cvMode = CoverMode.Retreat;
            _cvGoal = map.Point(spot);
            _cvGoalIdx = spot;
            _cvThreat = threat;
            _cvSince = now;
            _cvArrived = false;
            _cvNextCheck = now + CoverRecheckInterval;
            CoverRetreats++;
        }

        /// <summary>
        /// The chance is 0.4 times the personality's camping trait, scaled by the behaviour and
        /// clamped. With camping 1 and neutral scaling, 40% of calls start a hold. The threat point
        /// is the last seen position raised to chest height. The goal stays at the bot's own
        /// position unless a nearby angle spot is inside the leash and has a route short enough.
        /// </summary>
        private void TryStartAngle(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, IBotNavigation nav)
        {
            if (_targetId < 0 || _targetId >= _seenPos.Length) return;
            float chance = Mathf.Clamp01(_behaviour.ScaleCamping(AngleHoldChance * _personality.Camping));
            if (CoverRng.NextDouble() >= chance) return;

            System.Numerics.Vector3 threat = _seenPos[_targetId];
            threat.Y += ChestLocalY;
            System.Numerics.Vector3 goal = self.Position;

            BotCoverMap map = CoverMapFor(sim, nav);
            if (map != null)
            {
                int spot = map.FindAngleSpot(self.Position, threat, AngleSpotRadius, cfg.StandEye);
                if (spot >= 0)
                {
                    System.Numerics.Vector3 point = map.Point(spot);
                    if ((!_hasLeash || InsideLeash(point.X, point.Z)) && PlanCoverRoute(self, sim, nav, point))
                        goal = point;
                }
            }
            // A rejected spot can leave PlanCoverRoute's corner mode switched on for a path that
            // was too long. Clearing it keeps CoverStep from following stale corners, and with the
            // goal at the bot's own feet CoverStep simply stands still.
            if (goal == self.Position) _cvUseCorners = false;

            _cvMode = CoverMode.Angle;
            _cvGoal = goal;
            _cvGoalIdx = -1;
            _cvThreat = threat;
            _cvSince = now;
            _cvArrived = false;
            AngleHolds++;
        }

        /// <summary>
        /// Resets the corner index, then tests whether the goal can be reached cheaply. With ready
        /// navigation it asks for a path and sums the flat distance from the bot through each
        /// corner, accepting a total of at most 12 m. For example, corners 5 m and then 8 m further
        /// give 13 m, which is rejected. _cvUseCorners is set to true even when the length check
        /// fails.
        /// </summary>
        private bool PlanCoverRoute(CombatantState self, Solrivio.Sim.Sim sim, IBotNavigation nav, System.Numerics.Vector3 goal)
        {
            _cvCornerIndex = 0;
            if (nav != null && nav.IsReady)
            {
                Vector3 from = SimConv.ToUnity(self.Position);
                if (!nav.TryPath(from, SimConv.ToUnity(goal), _cvCorners)) return false;

                float length = 0f;
                Vector3 previous = from;
                for (int i = 0; i < _cvCorners.Count; i++)
                {
                    length += FlatDistance(previous, _cvCorners[i]);
                    previous = _cvCorners[i];
                }
                _cvUseCorners = true;
                return length <= CoverPathMax;
            }

            // Without navigation, it sweeps a 0.3 m sphere 0.5 m above the feet straight to the
            // goal; the route counts only if nothing is hit, and the bot will walk straight.
            _cvUseCorners = false;
            _cvCorners.Clear();
            System.Numerics.Vector3 start = self.Position;
            start.Y += CoverSweepHeight;
            System.Numerics.Vector3 end = goal;
            end.Y += CoverSweepHeight;
            float hitT = 0f;
            System.Numerics.Vector3 hitNormal = default;
            return !sim.World.SweepPoint(start, end, CoverSweepRadius, out hitT, out hitNormal);
        }

        /// <summary>
        /// Drives both the Retreat and Hold modes. An invalid map or spot index ends cover with a 1
        /// s retry delay. Every 0.5 s the threat eye is refreshed, and a spot that no longer hides
        /// the bot ends cover with no delay. While retreating, cover ends if the bot is no longer
        /// losing and needs no recovery, or if the spot is not reached within 3 s. On arrival
        /// within 0.5 m the mode becomes Hold and the hold checks run on the same tick.
        /// </summary>
        private void DriveRetreat(CombatantState self, Solrivio.Sim.Sim sim, GameConfig cfg, float now, IBotNavigation nav,
            ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ,
            ref bool localFrameMove, ref bool moveOverridden)
        {
            BotCoverMap map = CoverMapFor(sim, nav);
            if (map == null || _cvGoalIdx < 0 || _cvGoalIdx >= map.Count)
            {
                EndCover(now, CoverRetryDelay);
                return;
            }

            if (now >= _cvNextCheck)
            {
                _cvNextCheck = now + CoverRecheckInterval;
                if (ThreatKnown(sim))
                {
                    _cvThreat = ThreatEye(sim, cfg);
                    if (!map.Hides(_cvGoalIdx, _cvThreat))
                    {
                        EndCover(now, 0f);
                        return;
                    }
                }
            }

            WeaponDef weapon = self.Def(cfg, self.CurrentSlot);
            WeaponState mag = self.CurrentWeapon;

            if (_cvMode == CoverMode.Retreat)
            {
                if (!CoverLosing(self, sim, cfg, now) && !NeedsRecovery(self, cfg, weapon, mag))
                {
                    EndCover(now, CoverRepeekDelay);
                    return;
                }
                if (now - _cvSince > CoverReachTimeout)
                {
                    EndCover(now, CoverRetryDelay);
                    return;
                }
                if (FlatDistance(SimConv.ToUnity(self.Position), SimConv.ToUnity(_cvGoal)) <= CoverArrive)
                {
                    _cvMode = CoverMode.Hold;
                    _cvArrivedAt = now;
                }
                else
                {
                    CoverStep(self, ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);
                    // While the bot is in Engage, aiming is left to the combat code; otherwise the
                    // bot watches the threat as it moves.
                    if (_state != BotState.Engage) FaceCoverThreat(self, cfg, ref desiredYaw, ref desiredPitch);
                    return;
                }
            }

            // The hold ends when recovery is done or after 12 s. It also ends early when the bot
            // is engaging with rounds loaded, is not reloading, and is not below 45% health under
            // regen.
            if (!NeedsRecovery(self, cfg, weapon, mag) || now - _cvArrivedAt > CoverHoldMax)
            {
                EndCover(now, CoverRepeekDelay);
                return;
            }
            if (_state == BotState.Engage && self.Phase != WeaponPhase.Reloading && mag.Rounds > 0
                && !(cfg.RegenEnabled && self.Health < CoverLowHealthShare * cfg.MaxHealth))
            {
                EndCover(now, CoverRepeekDelay);
                return;
            }

            StandStill(ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);
            if (_state != BotState.Engage) FaceCoverThreat(self, cfg, ref desiredYaw, ref desiredPitch);
        }

        /// <summary>
        /// Recovery means the bot is reloading, the magazine needs a top-up and reserve remains
        /// (magazine weapons only), or regen is on and health is below 90% of max. With max 100,
        /// that means health below 90.
        /// </summary>
        private static bool NeedsRecovery(CombatantState self, GameConfig cfg, WeaponDef weapon, WeaponState mag)
        {
            if (self.Phase == WeaponPhase.Reloading) return true;
            if (weapon.Mode != FireMode.Melee && weapon.MagSize > 0 && mag.Reserve > 0 && NeedsTopUp(weapon, mag))
                return true;
            return cfg.RegenEnabled && self.Health < CoverRepeekHealthShare * cfg.MaxHealth;
        }

        /// <summary>
        /// Angle holds apply only while hunting; any other state ends them at once. Reaching the
        /// spot counts as arrival within 0.5 m, or after 1 s of trying, so a blocked bot still
        /// holds where it is. The hold then lasts the difficulty's patience, facing the threat the
        /// whole time.
        /// </summary>
        private void DriveAngle(CombatantState self, GameConfig cfg, float now,
            ref float desiredYaw, ref float desiredPitch, ref float moveX, ref float moveZ,
            ref bool localFrameMove, ref bool moveOverridden)
        {
            if (_state != BotState.Hunt)
            {
                EndCover(now, 0f);
                return;
            }

            if (!_cvArrived)
            {
                if (FlatDistance(SimConv.ToUnity(self.Position), SimConv.ToUnity(_cvGoal)) <= CoverArrive
                    || now - _cvSince > AngleReachSeconds)
                {
                    _cvArrived = true;
                    _cvHoldUntil = now + _tune.AngleHoldPatience;
                }
                else
                {
                    CoverStep(self, ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);
                    FaceCoverThreat(self, cfg, ref desiredYaw, ref desiredPitch);
                    return;
                }
            }

            if (now >= _cvHoldUntil)
            {
                EndCover(now, 0f);
                return;
            }
            StandStill(ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);
            FaceCoverThreat(self, cfg, ref desiredYaw, ref desiredPitch);
        }

        /// <summary>
        /// Skips every navigation corner already within 0.6 m flat and steers at the first one
        /// still ahead, or at _cvGoal once all are passed or corners are off. Movement is expressed
        /// as a unit flat direction in _stepDir, with moveX and moveZ zeroed in the world frame. A
        /// target closer than 1 mm makes the bot stand still instead of producing a zero-length
        /// direction.
        /// </summary>
        private void CoverStep(CombatantState self, ref float moveX, ref float moveZ, ref bool localFrameMove, ref bool moveOverridden)
        {
            Vector3 position = SimConv.ToUnity(self.Position);
            Vector3 target = SimConv.ToUnity(_cvGoal);
            if (_cvUseCorners)
            {
                while (_cvCornerIndex < _cvCorners.Count)
                {
                    Vector3 corner = _cvCorners[_cvCornerIndex];
                    float cx = corner.x - position.x;
                    float cz = corner.z - position.z;
                    if (cx * cx + cz * cz <= CornerReached * CornerReached)
                    {
                        _cvCornerIndex++;
                    }
                    else
                    {
                        target = corner;
                        break;
                    }
                }
            }

            float dx = target.x - position.x;
            float dz = target.z - position.z;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            // Set before either branch, so the cover step replaces any other movement this tick
            // even when the bot ends up standing still.
            moveOverridden = true;
            if (distance < 0.001f)
            {
                StandStill(ref moveX, ref moveZ, ref localFrameMove, ref moveOverridden);
                return;
            }
            _stepDir = new Vector3(dx / distance, 0f, dz / distance);
            _hasStepDir = true;
            localFrameMove = false;
            moveX = 0f;
            moveZ = 0f;
        }

        /// <summary>
        /// Zero local-frame input with the step direction cleared, marked as overridden so other
        /// movement code leaves the bot standing.
        /// </summary>
        private void StandStill(ref float moveX, ref float moveZ, ref bool localFrameMove, ref bool moveOverridden)
        {
            moveX = 0f;
            moveZ = 0f;
            localFrameMove = true;
            _hasStepDir = false;
            moveOverridden = true;
        }
    }
}
