/*
 * Holds the bot's lookup tables, its per-life reset and a signed random helper, as one part of a
 * partial class whose other parts read these fields. ResetForSpawn puts each per-life field back
 * to a starting value, using the current time for the timers and the spawn position for the trail.
 * NextSigned and the peek and jump timers all draw from _rng, so adding or removing a draw shifts
 * every later roll.
 */
using System;
using Vec3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    public sealed partial class BotBrain : GameRunner.ICommandSource
    {
        #region Names and offset tables

        /// <summary>
        /// Read by position: entries 0 to 3 line up with the CoverMode values None, Retreat, Hold
        /// and Angle, so a new mode needs its name in the matching slot.
        /// </summary>
        private static readonly string[] CoverModeNames = { "none", "retreat", "hold", "angle" };

        /// <summary>Yaw offsets, in degrees, tried in turn when dodging.</summary>
        private static readonly float[] DodgeOffsets = { 0f, 45f, -45f, 90f, -90f };

        /// <summary>
        /// Four entries shrinking from 1.5 to 0.2; an index past 3 throws, so any index into it
        /// must stay within 0 to 3.
        /// </summary>
        private static readonly float[] StreakCallDelays = { 1.5f, 0.8f, 0.4f, 0.2f };

        /// <summary>
        /// Same four values, in the same order, as StrikeReaction in the Easy, Normal, Hard and
        /// Veteran presets of BotDifficulty.
        /// </summary>
        private static readonly float[] StrikeReactionByTier = { 0.8f, 0.5f, 0.3f, 0.2f };

        /// <summary>Cosine of a 10° cone.</summary>
        private static readonly float ThreatAimConeCos = (float)Math.Cos(10.0 * Math.PI / 180.0);

        /// <summary>
        /// Four lower-case labels found by position, so reordering them changes which label is
        /// shown for an index.
        /// </summary>
        public static readonly string[] StateNames = { "roam", "engage", "hunt", "reload" };

        /// <summary>Yaw offsets, in degrees, tried in turn after a strike.</summary>
        private static readonly float[] StrikeOffsets = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };
        #endregion

        #region Spawn reset

        /// <summary>
        /// Sentinels differ by use: -1 means no id, NegativeInfinity means long ago,
        /// PositiveInfinity means not yet, and NaN means unset.
        /// </summary>
        private void ResetForSpawn(float now, Vec3 position)
        {
            _state = BotState.Roam;
            _moveOwner = BotMoveOwner.Idle;
            _fragNoticedId = -1;
            _fragNoticedAt = float.NegativeInfinity;
            _strikeFleeId = -1;
            for (int a = 0; a < _recoilTickHist.Length; a++)
            {
                // int.MinValue sits far below any real tick, so no old entry looks recent after a
                // respawn.
                _recoilTickHist[a] = int.MinValue;
            }
            _targetId = -1;
            _visibleFor = 0f;
            _aimHead = false;
            _bursting = false;
            _burstCrouch = false;
            _pauseUntil = 0f;
            _burstStartShots = 0;
            _burstTarget = 0;
            _corners.Clear();
            _cornerIndex = 0;
            _rejoinCorner = false;
            // NaN compares false with every number, so any time test on it fails until a real time
            // is stored.
            _huntNoPathSince = float.NaN;
            _huntBlockedId = -1;
            _huntBlockedUntil = float.NegativeInfinity;
            _hasRoamGoal = false;
            _hasStepDir = false;
            _climbing = false;
            _dropping = false;
            _leavingLadder = false;
            _leavingAtLip = false;
            _stepOnUntil = 0f;
            _ladderSideUntil = 0f;
            _nextClimbTime = 0f;
            ResetLinkForSpawn();
            _nextRepathTime = 0f;
            _roamPickedTime = now;
            _nextRoamPickTime = 0f;
            _goalIsTower = false;
            _pursuing = false;
            // With PositiveInfinity stored, now minus this value is negative infinity, so no
            // elapsed-time check on it passes.
            _farSince = float.PositiveInfinity;
            _nextPursueTime = 0f;
            _quietSince = now;
            _nextTowerTime = 0f;
            // Rolled again each life, drawing from _towerRng rather than _rng.
            _towerWanted = RollTowerOnSpawn(_towerRng, TowerOnSpawnChanceWithBehaviour);
            _goalIsTower = false;
            _throwKind = ThrowKind.None;
            _pinPulled = false;
            _holdLethal = false;
            _pressTactical = false;
            _nextGrenadeTime = 0f;
            _nextGrenadeLook = 0f;
            _pushFrom = 0f;
            _pushUntil = 0f;
            _lookAwayUntil = 0f;
            _hurtLookUntil = float.NegativeInfinity;
            _peekUntil = 0f;
            // NextDouble is in [0,1), so the first peek falls in [now + 3, now + 9); a draw of 0.5
            // gives now + 6.
            _nextPeekTime = now + 3f + (float)_rng.NextDouble() * 6f;
            // Likewise the first jump falls in [now + 6, now + 12).
            _nextJumpTime = now + 6f + (float)_rng.NextDouble() * 6f;
            _nextReloadPress = 0f;
            _nextAimRoll = 0f;
            _shellStopSent = false;
            _trailCount = 0;
            _trailHead = 0;
            _nextTrailTime = now;
            _wantedToMove = false;
            for (int b = 0; b < _trail.Length; b++)
            {
                // Every slot starts at the spawn point, so trail reads before it refills see the
                // spawn and not the last life's path.
                _trail[b] = position;
            }
            for (int i = 0; i < _seenTime.Length; i++)
            {
                // Negative infinity means nothing counts as seen recently.
                _seenTime[i] = float.NegativeInfinity;
            }
        }
        #endregion

        #region Random helpers

        /// <summary>Uniform value in [-1, 1).</summary>
        private float NextSigned()
        {
            double unit = _rng.NextDouble();
            // Maps [0,1) onto [-1,1); for example 0.25 gives -0.5 and 0.75 gives 0.5.
            return (float)(unit * 2.0 - 1.0);
        }
        #endregion

        #region Nested enums

        /// <summary>
        /// The explicit values are the indices into CoverModeNames.
        /// </summary>
        private enum CoverMode
        {
            None = 0,
            Retreat = 1,
            Hold = 2,
            Angle = 3,
        }

        private enum LinkPath
        {
            None = 0,
            Began = 1,
            Refused = 2,
        }

        private enum ThrowKind
        {
            None = 0,
            Frag = 1,
            Flash = 2,
        }
        #endregion
    }
}
