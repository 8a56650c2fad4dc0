/*
 * Checks the final killcam's pure rules at 128 ticks a second: when the dip to black starts and
 * ends, how fast replay time runs near the kill, when input skips, how the show schedule moves
 * from dip to close, and which event the killcam replays in free-for-all and in Kill Confirmed.
 * The schedule fact walks one KillcamSchedule through its stages in order, checking each frame it
 * evaluates.
 */
using System.Collections.Generic;
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Killcam
{
    /// <summary>The final killcam's clocks, its show schedule and which kill it replays.</summary>
    public class KillcamRulesTests
    {
        /// <summary>
        /// 128 ticks a second, so 64 ticks are half a second and 256 ticks are two seconds.
        /// </summary>
        const float Dt = 1f / 128f;

        [Fact]
        public void TheDipIsClearBeforeItsTimeAndBlackAtTheCut()
        {
            // For a cut at tick 1000 the dip is still clear at 1000 minus DipTicks, starts one
            // tick later and is fully black at the cut.
            int ticks = KillcamTiming.DipTicks(Dt);
            Assert.Equal(0f, KillcamTiming.DipAt(1000 - ticks, 1000, Dt));
            Assert.True(KillcamTiming.DipAt(1000 - ticks + 1, 1000, Dt) > 0f);
            Assert.Equal(1f, KillcamTiming.DipAt(1000, 1000, Dt));
            // Halfway through the dip the black is between 0.1 and 0.9, so it eases rather than
            // jumping.
            float mid = KillcamTiming.DipAt(1000 - ticks / 2, 1000, Dt);
            Assert.InRange(mid, 0.1f, 0.9f);
        }

        [Fact]
        public void TheReplaySlowsIntoTheKillAndComesBackAfterIt()
        {
            // Far from the kill at tick 640 the rate is 1. At the kill it slows to between 0.1 and
            // 0.9, holds that value 16 ticks later, and is back to 1 by 256 ticks, two seconds
            // after.
            Assert.Equal(1f, KillcamTiming.RateAtTick(0, 640, Dt));
            float slow = KillcamTiming.RateAtTick(640, 640, Dt);
            Assert.InRange(slow, 0.1f, 0.9f);
            Assert.Equal(slow, KillcamTiming.RateAtTick(640 + 16, 640, Dt));
            Assert.Equal(1f, KillcamTiming.RateAtTick(640 + 256, 640, Dt));
            // A freeze asked for stops the clock once the progress reaches it, and not before.
            Assert.Equal(0f, KillcamTiming.ClockRate(-3f, 0.5f, 0.5f));
            // A progress of 0.4, short of the 0.5 freeze point, still runs at rate 1.
            Assert.Equal(1f, KillcamTiming.ClockRate(-3f, 0.4f, 0.5f));
            // Slowed ticks cost more real time than the sim time they cover.
            Assert.True(KillcamTiming.RealSecondsLeftAtMost(0, 64, 10000, Dt, 0.5f));
            // The 64 ticks (half a second of sim time) up to the kill at 640 need more than 0.5
            // real seconds because they are slowed, while ticks 0 to 64, far from a kill at 10000,
            // fit within it.
            Assert.False(KillcamTiming.RealSecondsLeftAtMost(576, 640, 640, Dt, 0.5f));
        }

        [Fact]
        public void EscapeAlwaysSkipsAndOtherInputOnlyOnceTheCutIsLive()
        {
            // The first flag (Escape) skips on its own. The second flag (other input) skips only
            // when the third flag says the cut is live, and the cut goes live once
            // SkipGraceSeconds have passed, not at 0.1.
            Assert.True(KillcamTiming.Skips(true, false, false));
            Assert.False(KillcamTiming.Skips(false, true, false));
            Assert.True(KillcamTiming.Skips(false, true, true));
            Assert.False(KillcamTiming.SkipLive(0.1f));
            Assert.True(KillcamTiming.SkipLive(KillcamDirector.SkipGraceSeconds));
        }

        [Fact]
        public void TheShowRunsFromDipToBlackAndClosesOnceTheBarsAreOut()
        {
            var show = new KillcamSchedule();
            show.BeginDip();
            // A NaN dip leaves the screen clear, with black at 0.
            show.SetDip(float.NaN);
            Assert.Equal(0f, show.Evaluate().Black);
            show.BeginReplay();
            show.Advance(1f);   // the first frame of a stage is skipped
            show.Advance(1f);
            KillcamFrame f = show.Evaluate();
            // After the skipped first frame and one more second, the bars are at full height, the
            // screen is clear and skipping is live.
            Assert.Equal(KillcamTiming.BarHeight, f.BarReach);
            Assert.Equal(0f, f.Black);
            Assert.True(show.SkipLive);
            // Beat reports true once only. A second call with the same input reports false.
            Assert.True(show.Beat(true));
            Assert.False(show.Beat(true));
            // The ending fade is not done at its start and reaches full black after
            // EndFadeSeconds.
            show.BeginEnding(true);
            Assert.False(show.EndFadeDone);
            show.Advance(KillcamTiming.EndFadeSeconds);
            Assert.True(show.EndFadeDone);
            Assert.Equal(1f, show.Evaluate().Black);
            // As with the replay, the closing stage's first Advance is skipped, so Closed and
            // HudMayReturn turn true only on the second.
            show.BeginClosing(true);
            show.Advance(1f);
            Assert.False(show.Closed);
            show.Advance(1f);
            Assert.True(show.Closed && show.HudMayReturn);
        }

        [Fact]
        public void TheFinalKillIsTheWinnersLastKillAndNeverAStreaks()
        {
            var roster = new List<CombatantState>
            {
                new CombatantState { Id = 0 }, new CombatantState { Id = 1 }, new CombatantState { Id = 2 },
            };
            // An ended free-for-all won by id 0, with roster ids 0 to 2.
            var match = new MatchState { Mode = MatchMode.FreeForAll, Ended = true, WinnerId = 0 };
            var events = new List<SimEvent>
            {
                new SimEvent { Kind = SimEventKind.Death, Actor = 0, Target = 1, Slot = 0, Weapon = 3 },
                new SimEvent { Kind = SimEventKind.Death, Actor = 2, Target = 1, Slot = 0 },
                new SimEvent { Kind = SimEventKind.Death, Actor = 0, Target = 2, Slot = 1, Weapon = 5, Headshot = true },
                new SimEvent { Kind = SimEventKind.MatchEnded, Actor = 0, Target = -1 },
            };
            // The replayed kill is the winner's last death event before MatchEnded: victim 2 with
            // weapon 5 and a headshot, at the given tick 900. The kill by id 2 in between is not
            // the winner's.
            Assert.True(KillcamRules.TryFindFinalKill(events, events.Count, 900, match, roster, out FinalKill kill));
            Assert.Equal(2, kill.Victim);
            Assert.Equal(5, kill.Weapon);
            Assert.True(kill.Headshot);
            Assert.Equal(900, kill.Tick);

            // A negative slot marks a streak kill. With the winner's last kill made by an
            // airstrike, no final kill is found, and the earlier rifle kill at index 0 is not used
            // instead.
            events[2] = new SimEvent { Kind = SimEventKind.Death, Actor = 0, Target = 2, Slot = -Killstreaks.CallSlotAirstrike };
            Assert.False(KillcamRules.TryFindFinalKill(events, events.Count, 900, match, roster, out kill));
            // No end in these events: nothing to replay.
            Assert.False(KillcamRules.TryFindFinalKill(events, 2, 900, match, roster, out kill));
        }

        [Fact]
        public void KillConfirmedReplaysTheWinningTeamsLastConfirmNotADeny()
        {
            var roster = new List<CombatantState>
            {
                new CombatantState { Id = 0, Team = 0 }, new CombatantState { Id = 1, Team = 1 },
                new CombatantState { Id = 2, Team = 0 },
            };
            // An ended Kill Confirmed match won by team 0, with ids 0 and 2 on team 0 and id 1 on
            // team 1.
            var match = new MatchState { Mode = MatchMode.KillConfirmed, Ended = true, WinnerTeam = 0 };
            var events = new List<SimEvent>
            {
                new SimEvent { Kind = SimEventKind.TagCollected, Actor = 2, Target = 1, Slot = 1 },
                new SimEvent { Kind = SimEventKind.TagCollected, Actor = 0, Target = 2, Slot = 0 },
                new SimEvent { Kind = SimEventKind.MatchEnded, Actor = 0, Target = -1 },
            };
            // The last pickup is id 0 taking teammate 2's tag, a deny, so it is passed over. The
            // replay is the earlier confirm: collector 2 on the enemy victim 1, reported as the
            // killer.
            Assert.True(KillcamRules.TryFindFinalKill(events, events.Count, 50, match, roster, out FinalKill kill));
            Assert.True(kill.Confirm);
            Assert.Equal(2, kill.Killer);
            Assert.Equal(1, kill.Victim);
        }
    }
}
