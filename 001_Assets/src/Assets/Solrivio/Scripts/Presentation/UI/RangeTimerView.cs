/*
 * Holds one frame of Range timer banner state; RangeTimerLook reads it to choose chips, captions
 * and sub-line room, and its PoseView fills one, starting from None.
 */
namespace Solrivio.Game
{
    /// <summary>Everything the Range timer banner reads for one frame.</summary>
    public struct RangeTimerView
    {
        public HudRangeTimer.Board Board;
        public RangeTimerPhase Phase;
        public float Seconds;
        public int TargetsDown;
        public int TargetCount;
        public bool AwaitingFinish;
        public bool CheckpointHit;
        public float BestBefore;
        public float Best;
        public int BestWeapon;
        public bool Tuned;
        public bool NewBest;
        public float SinceFinish;
        public int PlayerKills;
        public int BotKills;
        public RangeRoundResult Result;
        public int RoundsWon;

        public static RangeTimerView None
        {
            // Every other field keeps its default; PoseView sets BestWeapon to 0 for range poses.
            get { return new RangeTimerView { Board = HudRangeTimer.Board.None, BestWeapon = -1 }; }
        }
    }
}
