using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>One killcard line: its points, why it was awarded, the victim and
    /// when it landed. The defaults are each consumer's empty state.</summary>
    public struct KillCardAward
    {
        /// <summary>Points this card contributes to the running total.</summary>
        public int Points;

        /// <summary>Kill / assist / headshot / grenade / streak.</summary>
        public KillCardReason Reason;

        /// <summary>The victim's identifier.</summary>
        public int Victim;

        /// <summary>The round clock this landed at, for the ticker's chain timer.</summary>
        public float Time;

        /// <summary>True for anything but an assist.</summary>
        public bool IsKill { get { return Reason != KillCardReason.Assist; } }

        /// <summary>True for a kill that landed in the head.</summary>
        public bool IsHeadshot { get { return Reason == KillCardReason.Headshot; } }
    }

    /// <summary>
    /// The numbers the score ticker's animation is tuned by. Each has a
    /// documented default; <see cref="Reset"/> restores every one, for the
    /// Tuning panel and for tests.
    /// </summary>
    public static class KillCardTuning
    {
        /// <summary>Default gap, in seconds, two awards may sit apart and still form one chain.</summary>
        public const float DefaultChainWindowSeconds = 2f;

        /// <summary>Default entry swipe distance.</summary>
        public const float DefaultSwipeDistance = 24f;

        /// <summary>Default entry swipe duration.</summary>
        public const float DefaultSwipeSeconds = 0.14f;

        /// <summary>Default alpha fade-in duration.</summary>
        public const float DefaultAlphaInSeconds = 0.06f;

        /// <summary>Default peak alpha of the flash.</summary>
        public const float DefaultFlashPeak = 0.6f;

        /// <summary>Default flash decay duration.</summary>
        public const float DefaultFlashSeconds = 0.1f;

        /// <summary>Default scale peak of the total's slam.</summary>
        public const float DefaultTotalSlamPeak = 1.3f;

        /// <summary>Default duration of the total's slam.</summary>
        public const float DefaultTotalSlamSeconds = 0.12f;

        /// <summary>Default duration of the number's count-up.</summary>
        public const float DefaultCountUpSeconds = 0.18f;

        /// <summary>Default roll distance.</summary>
        public const float DefaultRollDistance = 12f;

        /// <summary>Default roll duration.</summary>
        public const float DefaultRollSeconds = 0.09f;

        /// <summary>Default exit duration.</summary>
        public const float DefaultExitSeconds = 0.18f;

        /// <summary>Default exit drift distance.</summary>
        public const float DefaultExitDrift = 16f;

        /// <summary>Put every field back on its documented default.</summary>
        public static void Reset()
        {
            ChainWindowSeconds = DefaultChainWindowSeconds;
            SwipeDistance = DefaultSwipeDistance;
            SwipeSeconds = DefaultSwipeSeconds;
            AlphaInSeconds = DefaultAlphaInSeconds;
            FlashPeak = DefaultFlashPeak;
            FlashSeconds = DefaultFlashSeconds;
            TotalSlamPeak = DefaultTotalSlamPeak;
            TotalSlamSeconds = DefaultTotalSlamSeconds;
            CountUpSeconds = DefaultCountUpSeconds;
            RollDistance = DefaultRollDistance;
            RollSeconds = DefaultRollSeconds;
            ExitSeconds = DefaultExitSeconds;
            ExitDrift = DefaultExitDrift;
        }

        /// <summary>Seconds of gap a new award tolerates before the ticker starts over. Never negative.</summary>
        public static float Window
        {
            get { return ChainWindowSeconds > 0f ? ChainWindowSeconds : 0f; }
        }

        /// <summary>How long two awards may sit apart and still read as one chain.</summary>
        public static float ChainWindowSeconds = DefaultChainWindowSeconds;

        /// <summary>Entry swipe distance.</summary>
        public static float SwipeDistance = DefaultSwipeDistance;

        /// <summary>Entry swipe duration.</summary>
        public static float SwipeSeconds = DefaultSwipeSeconds;

        /// <summary>Alpha fade-in duration.</summary>
        public static float AlphaInSeconds = DefaultAlphaInSeconds;

        /// <summary>Peak alpha of the flash.</summary>
        public static float FlashPeak = DefaultFlashPeak;

        /// <summary>Flash decay duration.</summary>
        public static float FlashSeconds = DefaultFlashSeconds;

        /// <summary>Scale peak of the total's slam.</summary>
        public static float TotalSlamPeak = DefaultTotalSlamPeak;

        /// <summary>Duration of the total's slam.</summary>
        public static float TotalSlamSeconds = DefaultTotalSlamSeconds;

        /// <summary>Duration of the number's count-up.</summary>
        public static float CountUpSeconds = DefaultCountUpSeconds;

        /// <summary>Roll distance.</summary>
        public static float RollDistance = DefaultRollDistance;

        /// <summary>Roll duration.</summary>
        public static float RollSeconds = DefaultRollSeconds;

        /// <summary>Exit duration.</summary>
        public static float ExitSeconds = DefaultExitSeconds;

        /// <summary>Exit drift distance.</summary>
        public static float ExitDrift = DefaultExitDrift;
    }

    /// <summary>
    /// The chain rules behind the score ticker, as one plain object that can be
    /// verified from a plain test. Awards that land within
    /// <see cref="KillCardTuning.Window"/> of the previous one add to a single
    /// running total; a longer gap starts a new chain.
    /// </summary>
    public sealed class ScoreTickerRules
    {
        bool _has; int _total, _previous, _kills, _awards;
        KillCardAward _last, _lastKill;
        float _startedAt = float.NegativeInfinity, _lastAt = float.NegativeInfinity, _lastKillAt = float.NegativeInfinity;

        /// <summary>Whether a chain has been started since construction or the last <see cref="Clear"/>.</summary>
        public bool HasTotal { get { return _has; } }

        /// <summary>Points in the current chain. Zero when nothing is shown.</summary>
        public int Total { get { return _has ? _total : 0; } }

        /// <summary>The total before the award that last moved it, or zero.</summary>
        public int PreviousTotal { get { return _has ? _previous : 0; } }

        /// <summary>Kills in this chain.</summary>
        public int Kills { get { return _has ? _kills : 0; } }

        /// <summary>Awards in this chain, kills and assists alike.</summary>
        public int Awards { get { return _has ? _awards : 0; } }

        /// <summary>Round time of the chain's first award.</summary>
        public float StartedAt { get { return _startedAt; } }

        /// <summary>Round time of the newest award.</summary>
        public float LastAt { get { return _lastAt; } }

        /// <summary>Round time of the newest kill in the chain, or negative infinity.</summary>
        public float LastKillAt { get { return _lastKillAt; } }

        /// <summary>The newest award, whole.</summary>
        public KillCardAward Last { get { return _last; } }

        /// <summary>The newest kill in the current chain.</summary>
        public KillCardAward LastKill { get { return _lastKill; } }

        /// <summary>How many chains this object has started.</summary>
        public int Chains { get; private set; }

        /// <summary>True when <paramref name="now"/> is still inside the chain's window.</summary>
        public bool IsOpen(float now)
        {
            return _has && now >= _startedAt && now - _lastAt <= KillCardTuning.Window;
        }

        /// <summary>Report one award. Returns whether it started a new chain,
        /// continued the current one, or was ignored during a replay.</summary>
        public ScoreTickerResult Report(in KillCardAward award, bool replaying)
        {
            // A replay must not score the same kills a second time.
            if (replaying) return ScoreTickerResult.Ignored;

            float now = award.Time;

            // A NaN stamp always starts a fresh chain.
            bool fresh = !IsOpen(now) || float.IsNaN(now);
            if (fresh)
            {
                _has = true; _total = 0; _kills = 0; _awards = 0;
                _startedAt = now;
                _lastKillAt = float.NegativeInfinity;
                _lastKill = default(KillCardAward);
                Chains++;
            }

            // A non-positive award adds nothing but still counts and updates the stamps.
            int add = award.Points > 0 ? award.Points : 0;

            _previous = _total;
            _total += add;
            _awards++;
            _lastAt = now;
            _last = award;
            if (award.IsKill) { _kills++; _lastKill = award; _lastKillAt = now; }

            return fresh ? ScoreTickerResult.Started : ScoreTickerResult.Continued;
        }

        /// <summary>Forget the chain entirely.</summary>
        public void Clear()
        {
            _has = false; _total = 0; _previous = 0; _kills = 0; _awards = 0;
            _startedAt = float.NegativeInfinity; _lastAt = float.NegativeInfinity;
            _lastKillAt = float.NegativeInfinity;
            _last = default(KillCardAward);
            _lastKill = default(KillCardAward);
        }

        /// <summary>Classify a kill from its sim inputs. <c>slot = -2</c> is the grenade marker, a streak tag is a killstreak, and otherwise the headshot flag decides.</summary>
        public static KillCardReason ReasonOf(int slot, bool headshot)
        {
            if (slot == WeaponDefs.LethalTag) return KillCardReason.Grenade;
            if (Killstreaks.IsStreakTag(slot)) return KillCardReason.Streak;
            return headshot ? KillCardReason.Headshot : KillCardReason.Kill;
        }

        /// <summary>Points for an award of the given reason, from the sim's score sheet.</summary>
        public static int PointsFor(GameConfig cfg, KillCardReason reason)
        {
            switch (reason)
            {
                case KillCardReason.Headshot: return ScoreSheet.PointsForKill(cfg, true, false);
                case KillCardReason.Grenade: return ScoreSheet.PointsForKill(cfg, false, true);
                case KillCardReason.Assist: return ScoreSheet.PointsForAssist(cfg);
                default: return ScoreSheet.PointsForKill(cfg, false, false);
            }
        }
    }
}
