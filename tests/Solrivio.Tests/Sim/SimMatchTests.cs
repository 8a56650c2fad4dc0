/*
 * Tests movement, respawning, match-end rules and determinism on a SimRunner. Bodies are placed,
 * driven by per-seat commands (Look adds forward movement through moveZ), and checked through
 * their state and the event log. The match tests switch mode and limits through GameConfig and use
 * KillForTest to stage kills. The last two tests replay identical inputs, from the same seed or
 * from a restored snapshot, and compare text summaries of the state.
 */
using System.Numerics;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests
{
    public class SimMatchTests
    {
        static InputCommand Look(CombatantState s, Buttons held = Buttons.None, float moveZ = 0f)
            => new InputCommand { Yaw = s.Yaw, Pitch = s.Pitch, Held = held, MoveZ = moveZ };

        [Fact]
        public void BodiesWalkIntoWallsAndJumpBackToTheFloor()
        {
            var r = new SimRunner();
            var a = r.Add("a", new Vector3(-16f, 0f, 0f), -90f);      // facing the west wall
            r.Run(r.Seconds(2f), s => Look(s, moveZ: 1f));
            // The west wall lies at x = -20, so the body stops at the wall plus its radius. With a
            // radius of 0.4, x must fall between -19.65 and -19.59.
            Assert.InRange(a.Position.X, -20f + r.Sim.Config.Radius - 0.05f, -20f + r.Sim.Config.Radius + 0.01f);
            Assert.True(a.Grounded);
            Assert.InRange(a.Position.Y, -0.01f, 0.01f);

            float peak = 0f;
            // Presses and holds Jump for a single tick.
            r.Run(1, s => new InputCommand { Yaw = s.Yaw, Pressed = Buttons.Jump, Held = Buttons.Jump });
            // Uses until as a per-tick probe that records the highest Y reached and never stops
            // the run early.
            r.Run(r.Seconds(1f), until: () => { peak = System.MathF.Max(peak, a.Position.Y); return false; });
            // The peak must reach 90% to 105% of JumpHeight.
            Assert.InRange(peak, r.Sim.Config.JumpHeight * 0.9f, r.Sim.Config.JumpHeight * 1.05f);
            Assert.True(a.Grounded);
            Assert.InRange(a.Position.Y, -0.01f, 0.01f);
        }

        [Fact]
        public void ALadderClimbsOntoTheRustTower()
        {
            var r = new SimRunner(map: RustLayout.Build());
            var a = r.Add("a", new Vector3(0f, 0f, -3f), 0f);          // at the ladder foot, facing the tower
            // Four seconds of walking forward carry the body up the ladder and onto the tower.
            r.Run(r.Seconds(4f), s => Look(s, moveZ: 1f));
            Assert.InRange(a.Position.Y, RustLayout.TowerTop - 0.01f, RustLayout.TowerTop + 0.01f);
            Assert.True(a.Grounded);
            Assert.False(a.OnLadder);
        }

        [Fact]
        public void TheRustTowerDropReachesTheGroundAndItsCoverIsClear()
        {
            var r = new SimRunner(map: RustLayout.Build());
            var drop = r.Sim.Map.NavLinks.Find(l => l.Name == "tower.drop");
            var d = drop.End - drop.Start;
            // Converts the link direction to a yaw in degrees, with 0 facing +Z and 90 facing +X.
            // For example, a direction of (1, 0, 1) gives 45.
            float yaw = System.MathF.Atan2(d.X, d.Z) * 180f / System.MathF.PI;
            var a = r.Add("a", drop.Start, yaw);
            // Walks along the drop and stops as soon as the body is grounded at floor height.
            r.Run(r.Seconds(2f), s => new InputCommand { Yaw = yaw, MoveZ = 1f }, () => a.Grounded && a.Position.Y < 0.01f);
            Assert.InRange(a.Position.Y, -0.01f, 0.01f);
            // Every point of interest must leave room for a standing body's capsule without
            // touching geometry.
            foreach (var p in r.Sim.Map.Pois)
                Assert.False(r.Sim.World.OverlapsAny(p.Position, r.Sim.Config.Radius, r.Sim.Config.StandHeight), p.Position.ToString());
        }

        [Fact]
        public void GunfireKillsAndTheVictimRespawnsAfterTheDelay()
        {
            var r = new SimRunner();
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
            var b = r.Add("b", new Vector3(-16f, 0f, 4f), 180f);
            // Holds Fire until b dies or 3 s pass.
            r.Run(r.Seconds(3f), s => s == a ? Look(s, Buttons.Fire) : Look(s), () => !b.Alive);

            Assert.False(b.Alive);
            Assert.True(r.Count(SimEventKind.Hit) >= 1);
            Assert.Equal(1, r.Count(SimEventKind.Death));
            Assert.Equal(1, a.Kills);
            Assert.Equal(1, b.Deaths);
            // The score kept on a must agree with ScoreSheet's total for the same body.
            Assert.Equal(ScoreSheet.Total(r.Sim.Config, a), a.Score);
            Assert.True(a.CurrentWeapon.Rounds < r.Sim.Config.Weapons[a.Loadout[0]].MagSize);

            // Clears the log so the single Respawn event can be counted on its own.
            r.Log.Clear();
            r.Run(r.Seconds(r.Sim.Config.RespawnDelay) + 2);
            Assert.True(b.Alive);
            Assert.Equal(r.Sim.Config.MaxHealth, b.Health);
            Assert.Equal(1, r.Count(SimEventKind.Respawn));
        }

        [Fact]
        public void ARespawnPicksASpawnFarFromAndHiddenFromTheEnemy()
        {
            var cfg = new GameConfig { SpawnReuseCooldown = 1f };
            var r = new SimRunner(cfg);
            var a = r.Add("a", new Vector3(16f, 0f, -16f), -45f);       // the nearest spawns in reach are in its view
            var b = r.Add("b", new Vector3(16f, 0f, -12f), 180f);
            r.Sim.KillForTest(b.Id, a.Id);
            r.Run(r.Seconds(cfg.RespawnDelay) + 2);

            Assert.True(b.Alive);
            // The respawned body is at least SpawnDistanceCap away from a and out of a's eye line.
            Assert.True(Vector3.Distance(a.Position, b.Position) >= cfg.SpawnDistanceCap);
            Assert.False(r.Sim.HasLineOfSight(a.EyePosition(cfg), b.EyePosition(cfg)));
        }

        [Fact]
        public void FreeForAllEndsAtTheKillLimitAndStopsRespawns()
        {
            var cfg = new GameConfig { KillLimit = 2 };
            var r = new SimRunner(cfg);
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
            var b = r.Add("b", new Vector3(16f, 0f, 4f), 180f);
            r.Sim.KillForTest(b.Id, a.Id);
            r.Run(r.Seconds(cfg.RespawnDelay + cfg.SpawnProtection) + 2);    // back, and past spawn protection
            // One kill is under the limit of 2, so the match goes on.
            Assert.False(r.Sim.Match.Ended);
            r.Sim.KillForTest(b.Id, a.Id);
            // After the second kill the respawn delay passes, yet b must stay dead because the
            // match has ended.
            r.Run(r.Seconds(cfg.RespawnDelay) + 2);

            Assert.True(r.Sim.Match.Ended);
            Assert.Equal(a.Id, r.Sim.Match.WinnerId);
            Assert.Equal(1, r.Count(SimEventKind.MatchEnded));
            Assert.False(b.Alive);
            // The total is exactly two kills' worth, with nothing added for ending the match.
            Assert.Equal(2 * cfg.ScoreKill, ScoreSheet.Total(cfg, a));
        }

        [Fact]
        public void TeamDeathmatchGoesToTheTeamThatReachesTheLimit()
        {
            var cfg = new GameConfig { TeamKillLimit = 2 };
            var r = new SimRunner(cfg, mode: MatchMode.TeamDeathmatch);
            // a alone on team 1 kills both team 0 bodies, reaching TeamKillLimit 2.
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f, team: 1);
            var b = r.Add("b", new Vector3(16f, 0f, 4f), 180f, team: 0);
            var c = r.Add("c", new Vector3(16f, 0f, -4f), 180f, team: 0);
            r.Sim.KillForTest(b.Id, a.Id);
            r.Run(2);
            r.Sim.KillForTest(c.Id, a.Id);
            r.Run(2);

            Assert.True(r.Sim.Match.Ended);
            Assert.Equal(1, r.Sim.Match.WinnerTeam);
            Assert.Equal(2, r.Sim.Match.TeamKills[1]);
        }

        [Fact]
        public void KillConfirmedScoresWhenTheTagIsPickedUp()
        {
            var cfg = new GameConfig { ConfirmLimit = 1 };
            var r = new SimRunner(cfg, mode: MatchMode.KillConfirmed);
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f, team: 0);
            var b = r.Add("b", new Vector3(-16f, 0f, 4f), 180f, team: 1);
            r.Sim.KillForTest(b.Id, a.Id);
            r.Run(2);
            Assert.Equal(1, r.Count(SimEventKind.TagDropped));
            // The kill drops a tag but adds no confirm, so the limit of 1 is not reached.
            Assert.False(r.Sim.Match.Ended);           // a kill alone scores nothing

            // a walks forward toward b's tag, which lies ahead on +Z, until the pickup ends the
            // match.
            r.Run(r.Seconds(2f), s => s == a ? Look(s, moveZ: 1f) : Look(s), () => r.Sim.Match.Ended);
            Assert.Equal(1, a.Confirms);
            Assert.True(r.Sim.Match.Ended);
            Assert.Equal(0, r.Sim.Match.WinnerTeam);
        }

        [Fact]
        public void SameSeedAndInputsGiveTheSameMatch()
        {
            // Plays six seconds from a fresh runner with the given seed. The summary covers each
            // body's position, health, score counts, rounds and RNG state, plus the event count.
            string Play(uint seed)
            {
                var r = new SimRunner(seed: seed);
                r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
                r.Add("b", new Vector3(-16f, 0f, 6f), 180f);
                r.Add("c", new Vector3(-6f, 0f, 16f), 200f);
                r.Run(r.Seconds(6f), s => new InputCommand
                {
                    Yaw = s.Yaw + (s.Id == 2 ? 0.2f : 0f), Pitch = 0f, MoveX = s.Id == 1 ? 0.5f : 0f,
                    Held = Buttons.Fire, Pressed = r.Sim.Tick % 64 == 0 ? Buttons.Fire | Buttons.Jump : Buttons.None,
                });
                var text = "";
                foreach (var s in r.Sim.Combatants)
                    text += $"{s.Position} {s.Health} {s.Kills} {s.Deaths} {s.CurrentWeapon.Rounds} {s.Rng.State};";
                return text + r.Log.Count;
            }
            Assert.Equal(Play(7), Play(7));
            // A different seed must change the summary, so the seed actually reaches the sim.
            Assert.NotEqual(Play(7), Play(8));
        }

        [Fact]
        public void ARestoredSnapshotReplaysTheSameTicks()
        {
            var r = new SimRunner();
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
            var b = r.Add("b", new Vector3(-16f, 0f, 6f), 180f);
            // Cmd reads only the body and the sim tick, so replaying after Restore feeds exactly
            // the same commands.
            InputCommand Cmd(CombatantState s) => new InputCommand
            {
                Yaw = s.Yaw + 0.3f, Pitch = -1f, MoveX = s == b ? 1f : 0f, Held = Buttons.Fire,
                Pressed = r.Sim.Tick % 40 == 0 ? Buttons.Fire | Buttons.Lethal : Buttons.None,
            };
            r.Run(32, Cmd);
            var snap = r.Sim.NewSnapshot();
            // NewSnapshot allocates the buffer; Capture fills it with the state at tick 32.
            r.Sim.Capture(snap);
            string State() => $"{r.Sim.Tick} {a.Position} {b.Position} {b.Health} {a.CurrentWeapon.Rounds} {a.Rng.State} {a.Lethals}";
            r.Run(200, Cmd);
            string first = State();
            // Rewinds to tick 32, so the next 200 ticks must end with the same tick, positions,
            // health, rounds, RNG state and lethals.
            r.Sim.Restore(snap);
            r.Run(200, Cmd);
            Assert.Equal(first, State());
        }
    }
}
