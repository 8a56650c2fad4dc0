/*
 * Checks the lane boards of the range readout over one update cycle. Each UpdateBoards call
 * rewrites every board for a weapon at the given time, showing one of: a pull count, the too-far
 * word, a hits-to-kill count, or the last hit that NoteBoardHit recorded. A killing hit shows the
 * kill text until KilledHoldSeconds have passed, then the last hit shows again.
 */
using Solrivio.Game;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using Xunit;

namespace Solrivio.Tests.Range
{
    public class RangeBoardTests
    {
        static ReadoutBoard Board(float distance)
            => new ReadoutBoard { Distance = distance, StaticLine1 = "X M",
                Text = new GameObject("board").AddComponent<TextMeshPro>() };

        [Fact]
        public void TheLaneBoardsReadHitsToKillTooFarTheHitAndTheKill()
        {
            var cfg = new GameConfig();
            var shotgun = cfg.Weapons[WeaponDefs.IndexOf(WeaponId.Shotgun)];
            var ak = cfg.Weapons[WeaponDefs.IndexOf(WeaponId.Ak47)];
            var near = Board(15f);
            // Ten past the shotgun's range, so this board must read too far while the near one at
            // 15 reads pulls.
            var far = Board(shotgun.Range + 10f);
            var boards = new[] { near, far };

            RangeReadout.UpdateBoards(boards, shotgun, cfg, 0f);
            Assert.EndsWith(" PULLS", near.ShownText);
            Assert.EndsWith(RangeReadout.TooFarWord, far.ShownText);

            RangeReadout.UpdateBoards(boards, ak, cfg, 0f);
            Assert.EndsWith(RangeScore.Paper(ak, cfg, 15f, BodyPart.UpperTorso).Hits + RangeReadout.ToKillWords, near.ShownText);

            RangeReadout.NoteBoardHit(near, 31.4f, BodyPart.UpperTorso, false, null, 1f);
            RangeReadout.UpdateBoards(boards, ak, cfg, 1f);
            Assert.EndsWith("31 CHEST", near.ShownText);

            RangeReadout.NoteBoardHit(near, 31.4f, BodyPart.UpperTorso, true, "0.40 S", 2f);
            RangeReadout.UpdateBoards(boards, ak, cfg, 2f);
            Assert.Equal(RangeReadout.BoardKillText("0.40 S"), near.ShownText);
            // A tenth of a second past the kill hold, the board drops the kill text and shows the
            // last hit again: 31.4 reads as 31 and UpperTorso as CHEST.
            RangeReadout.UpdateBoards(boards, ak, cfg, 2f + RangeReadout.KilledHoldSeconds + 0.1f);
            Assert.EndsWith("31 CHEST", near.ShownText);
        }
    }
}
