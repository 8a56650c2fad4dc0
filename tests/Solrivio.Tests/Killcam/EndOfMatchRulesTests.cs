/*
 * Checks the end-of-match rules against a fixed four-player field: when a free-for-all counts as a
 * draw, each player's place on the final board even after leaving, the podium's top three and its
 * rise order and heights, and the level curve from XP to level, progress and rank. Each fact takes
 * a fresh field from Field, so changes made in one fact do not carry into another.
 */
using System.Collections.Generic;
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Killcam
{
    /// <summary>The end of a match: the draw, the placings, the podium and the level curve the XP climbs.</summary>
    public class EndOfMatchRulesTests
    {
        /// <summary>
        /// By score and kills the board reads B (900, 9), D (700, 7), A (500, 5), C (300, 3), with
        /// all four present.
        /// </summary>
        static List<CombatantState> Field()
        {
            return new List<CombatantState>
            {
                new CombatantState { Id = 0, Name = "A", Score = 500, Kills = 5, Present = true },
                new CombatantState { Id = 1, Name = "B", Score = 900, Kills = 9, Present = true },
                new CombatantState { Id = 2, Name = "C", Score = 300, Kills = 3, Present = true },
                new CombatantState { Id = 3, Name = "D", Score = 700, Kills = 7, Present = true },
            };
        }

        [Fact]
        public void AFreeForAllIsADrawOnlyWhenNobodyWonOrTheTopIsLevel()
        {
            var all = Field();
            // With winner id 1 and a single top score there is no draw. A winner of -1 counts as a
            // draw on its own.
            Assert.False(EndScreen.IsFreeForAllDraw(all, 1));
            Assert.True(EndScreen.IsFreeForAllDraw(all, -1));
            // Raising D to B's 900 score and 9 kills levels the top, which is a draw even though a
            // winner is set.
            all[3].Score = 900;
            all[3].Kills = 9;
            Assert.True(EndScreen.IsFreeForAllDraw(all, 1));
            // One who left before the end does not level the top.
            all[3].Present = false;
            Assert.False(EndScreen.IsFreeForAllDraw(all, 1));
        }

        [Fact]
        public void PlacingsFollowTheFinalBoardAndALeaverIsStillPlaced()
        {
            var all = Field();
            // A sits third of four on the board and is not gone. After leaving, A is still third
            // in a field of four, with gone now true.
            Assert.Equal(3, EndScreen.PlaceIn(all, all[0], false, out int field, out bool gone));
            Assert.Equal(4, field);
            Assert.False(gone);
            all[0].Present = false;
            Assert.Equal(3, EndScreen.PlaceIn(all, all[0], false, out field, out gone));
            Assert.Equal(4, field);
            Assert.True(gone);
        }

        [Fact]
        public void ThePodiumHoldsTheTopThreeAndTheFirstRisesLast()
        {
            var all = Field();
            var top = new CombatantState[PodiumRules.Places];
            // TopThree fills the array in board order B, D, A (ids 1, 3, 0) and returns how many
            // places it filled.
            Assert.Equal(3, PodiumRules.TopThree(all, top));
            Assert.Equal(new[] { 1, 3, 0 }, new[] { top[0].Id, top[1].Id, top[2].Id });
            // First place starts rising later than third, and the blocks are taller the higher the
            // place.
            Assert.True(PodiumRules.StartOf(1, 3) > PodiumRules.StartOf(3, 3));
            Assert.True(PodiumRules.HeightOf(1) > PodiumRules.HeightOf(2) && PodiumRules.HeightOf(2) > PodiumRules.HeightOf(3));
            // A one-player list fills one place and leaves the second slot null.
            Assert.Equal(1, PodiumRules.TopThree(new List<CombatantState> { all[2] }, top));
            Assert.Null(top[1]);
        }

        [Fact]
        public void TheLevelCurveIsTheExactInverseOfItsThresholds()
        {
            // Level 2 starts at exactly 1000 XP, 999 XP is still level 1, and the total XP to
            // reach the top level is 411750.
            Assert.Equal(1, LevelCurve.LevelFor(0));
            Assert.Equal(2, LevelCurve.LevelFor(1000));
            Assert.Equal(1, LevelCurve.LevelFor(999));
            Assert.Equal(411750, LevelCurve.CumulativeXp(LevelCurve.MaxLevel));
            // Every threshold maps to its own level, and one XP less maps to the level below, with
            // no gaps or overlaps.
            for (int level = 2; level <= LevelCurve.MaxLevel; level++)
            {
                Assert.Equal(level, LevelCurve.LevelFor(LevelCurve.CumulativeXp(level)));
                Assert.Equal(level - 1, LevelCurve.LevelFor(LevelCurve.CumulativeXp(level) - 1));
            }
            // XP far past the top marks the progress as maxed, with no span left to fill.
            LevelProgress top = LevelCurve.Progress(int.MaxValue);
            Assert.True(top.IsMax && top.LevelSpan == 0);
            Assert.Equal("LEGEND", LevelCurve.RankTitle(LevelCurve.MaxLevel));
            // Level 6 falls in rank index 1, and the top level's title is LEGEND.
            Assert.Equal(1, LevelCurve.RankIndex(6));
        }
    }
}
