/*
 * Checks the Range without the player loop. It checks the layout's markers and boxes, a sim-driven
 * lane kill, and the rules RangeReadoutBook uses for kills fed with hand-made events. It also
 * checks RangeScore's paper figures, the CourseRun timer and a body climbing the course. The book
 * is used in a fixed order: Observe a target's health, Book the tick's events, then Observe again.
 * Whether a kill is clean depends on the book having seen the target at full health before the
 * killer's hits.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests
{
    public class RangeSimTests
    {
        [Fact]
        public void TheRangeCarriesEveryMarkerAndBoxItsStationsLookUp()
        {
            var map = RangeLayout.Build();
            // Every name a station looks up must exist. The loops below add the numbered ones: six
            // lanes, one entry per class, two-digit kill house targets, and the rack, arena,
            // respawn and grenade dummy points.
            var names = new List<string> { "hub.tuning", "hub.siteplan", "optics.dummy", "optics.console.laser", "moving.fire",
                "moving.console", "moving.board.a", "moving.board.b", "moving.track.a.0", "moving.track.b.1", "kh.start",
                "kh.finish", "kh.reset", "kh.board", "course.start", "course.checkpoint", "course.finish", "grenade.stance",
                "arena.console.bots", "arena.console.difficulty", "arena.console.round", "arena.leash.min", "arena.leash.max" };
            foreach (var key in new[] { "lanes", "optics", "moving", "armoury", "grenades", "kh", "arena", "course" }) names.Add("station." + key);
            for (int i = 0; i < ClassDefs.Count; i++) names.Add("armoury.class." + i);
            for (int i = 0; i < 6; i++) { names.Add("lane.board." + i); names.Add("lane.fire." + i); names.Add("lane.target." + i); }
            for (int i = 0; i < RangeLayout.KillHouseTargetCount; i++) names.Add("kh.target." + i.ToString("00"));
            for (int i = 0; i < RangeLayout.RackGunCount; i++) { names.Add("rack.gun." + i); names.Add("rack.stand." + i); }
            for (int i = 0; i < RangeLayout.ArenaBotCount; i++) names.Add("arena.bot." + i);
            for (int i = 0; i < 3; i++) { names.Add("arena.respawn." + i); names.Add("grenade.bunker.dummy." + i); }
            for (int i = 0; i < 2; i++) names.Add("grenade.booth.dummy." + i);
            // The marker name is the assertion message, so a failure names the missing marker.
            foreach (var n in names) Assert.True(map.TryGetMarker(n, out _), n);

            var boxes = new HashSet<string>();
            foreach (var b in map.Boxes) boxes.Add(b.Name);
            for (int i = 1; i <= 6; i++) Assert.Contains("lanes counter L" + i, boxes);
            for (int i = 0; i < RangeLayout.RackGunCount; i++) Assert.Contains("armoury rack panel " + i, boxes);
            Assert.Contains("lanes berm face 1 step 1", boxes);
            Assert.Contains("armoury display header", boxes);

            map.TryGetMarker("arena.bot.0", out var bot);
            Assert.True(RangeLayout.InArenaFireMask(bot.Position));
            // The first arena bot's marker lies inside the arena fire mask, and the point at x 0
            // on the spawn line lies outside it.
            Assert.False(RangeLayout.InArenaFireMask(new Vector3(0f, 0f, RangeLayout.SpawnZ)));
        }

        static InputCommand Aim(CombatantState s, Vector3 at, GameConfig cfg, bool fire)
        {
            var d = at - s.EyePosition(cfg);
            float yaw = MathF.Atan2(d.X, d.Z) * 180f / MathF.PI;
            // Uses the same yaw and pitch rule as the range job steps: yaw 0 faces +Z, and pitch
            // is the angle above the horizontal, in degrees.
            float pitch = MathF.Atan2(d.Y, MathF.Sqrt(d.X * d.X + d.Z * d.Z)) * 180f / MathF.PI;
            // A firing command sets Fire as both held and pressed, so every firing tick is a new
            // pull.
            return new InputCommand { Yaw = yaw, Pitch = pitch, Held = fire ? Buttons.Fire : Buttons.None,
                Pressed = fire ? Buttons.Fire : Buttons.None };
        }

        [Fact]
        public void ALaneKillIsBookedCleanAndAgreesWithPaper()
        {
            var r = new SimRunner(map: RangeLayout.Build());
            var cfg = r.Sim.Config;
            var shooter = r.Add("you", RangeLayout.LaneFiringPositions()[0], 0f);
            var dummy = r.Add("dummy", RangeLayout.LaneTargetPositions()[0], 180f);
            // The book belongs to the shooter and measures against the config's maximum health.
            var book = new RangeReadoutBook(shooter.Id, cfg.MaxHealth);
            var chest = dummy.Position + new Vector3(0f, 1.35f, 0f);
            // The dummy is observed before the first shot so that the book sees it at full health,
            // which a clean kill requires.
            book.Observe(dummy.Id, dummy.Health);
            // Runs for at most four seconds of ticks and stops on the tick the kill is booked.
            for (int t = 0; t < r.Seconds(4f) && !book.HasKill; t++)
            {
                // Semi-paced pulls at the chest: one pull every few ticks, the aim reset each time.
                r.Run(1, s => s == shooter ? Aim(s, chest, cfg, t % 8 == 0) : InputCommand.Idle(0, s.Yaw, s.Pitch));
                // Books the tick's events with the sim time and the shooter's eye. Only the
                // dummy's id counts as a target, and the last argument is -1.
                book.Book(r.Sim.Events.Items, r.Sim.Time, shooter.EyePosition(cfg), id => id == dummy.Id, -1);
                // Reads the dummy's health after every tick so the book follows it between hits.
                book.Observe(dummy.Id, dummy.Health);
            }

            Assert.True(book.HasKill);
            var kill = book.LastKill;
            Assert.True(kill.Clean);
            // Every recorded hit of the kill must also be counted as a pellet hit in the accuracy
            // figures.
            Assert.Equal(kill.Hits, book.Accuracy.PelletsHit);
            // Rebuilds the weapon from the kill and checks the booked hits against the paper count
            // for it.
            var check = RangeScore.Check(RangeScore.KillDef(cfg, kill, null), cfg, kill);
            Assert.True(check.Agrees);
            Assert.True(book.LogFor(dummy.Id).HasKill);
        }

        /// <summary>
        /// A hit from actor on target with a fixed point and weapon 0. The body part defaults to
        /// the upper torso.
        /// </summary>
        static SimEvent Hit(int actor, int target, float damage, bool killed, BodyPart part = BodyPart.UpperTorso)
            => new SimEvent { Kind = SimEventKind.Hit, Actor = actor, Target = target, Damage = damage, Killed = killed,
                Part = part, Point = new Vector3(0f, 1f, 10f), Weapon = 0 };

        [Fact]
        public void AKillNotMeasuredFromFullHealthReadsPartial()
        {
            var book = new RangeReadoutBook(0, 100f);
            Func<int, bool> dummy = id => id == 5;
            book.Observe(5, 60f);                       // already hurt before the first booked hit
            // The 60-damage kill lands on a target first seen at 60 of 100, so it was not measured
            // from full health and is not clean.
            book.Book(new[] { SimEvent.Shot(0, Vector3.Zero, Vector3.Zero, false), Hit(0, 5, 60f, true) }, 1f, Vector3.Zero, dummy);
            Assert.True(book.HasKill);
            Assert.False(book.LastKill.Clean);

            book.Observe(5, 100f);                      // back up: a fresh measure, but someone else lands a hit
            // Actor 3 is not the book's owner. Its 20 damage comes after the full-health reading,
            // so the owner's later 80-damage kill is not clean either.
            book.Book(new[] { Hit(3, 5, 20f, false) }, 2f, Vector3.Zero, dummy);
            book.Book(new[] { SimEvent.Shot(0, Vector3.Zero, Vector3.Zero, false), Hit(0, 5, 80f, true) }, 3f, Vector3.Zero, dummy);
            Assert.False(book.LastKill.Clean);
            // Only the owner's Shot events count as pulls: one in each killing Book call, giving
            // 2. Both pulls hit, so ByPulls is 2 / 2 = 1.
            Assert.Equal(2, book.Accuracy.PullsFired);
            Assert.Equal(1f, book.Accuracy.ByPulls);
        }

        [Fact]
        public void AKillFromFullHealthAfterSomeoneElsesHitHealedReadsClean()
        {
            var book = new RangeReadoutBook(0, 100f);
            Func<int, bool> dummy = id => id == 5;
            book.Observe(5, 100f);
            book.Book(new[] { Hit(3, 5, 20f, false) }, 1f, Vector3.Zero, dummy);
            // The target is seen hurt after the other actor's hit and then seen again at 100. That
            // fresh full reading is what makes the following kill clean.
            book.Observe(5, 80f);
            book.Observe(5, 100f);                      // healed: the next measure starts fresh
            book.Book(new[] { SimEvent.Shot(0, Vector3.Zero, Vector3.Zero, false), Hit(0, 5, 100f, true) }, 2f, Vector3.Zero, dummy);
            Assert.True(book.LastKill.Clean);
        }

        [Fact]
        public void PaperCountsHitsPullsAndRangeAndFlagsAMixedKill()
        {
            var cfg = new GameConfig();
            var awp = cfg.Weapons[WeaponDefs.IndexOf(WeaponId.Awp)];
            var shotgun = cfg.Weapons[WeaponDefs.IndexOf(WeaponId.Shotgun)];
            // One metre past the AWP's range, the paper count reads out of range.
            Assert.True(RangeScore.Paper(awp, cfg, awp.Range + 1f, BodyPart.UpperTorso).OutOfRange);
            var sg = RangeScore.Paper(shotgun, cfg, 5f, BodyPart.UpperTorso);
            Assert.True(sg.BestCase);
            // Pulls is the ceiling of hits over pellets. For example, 12 hits from 9 pellets a
            // pull gives (12 + 8) / 9 = 2 pulls.
            Assert.Equal((sg.Hits + shotgun.Pellets - 1) / shotgun.Pellets, sg.Pulls);

            var ak = cfg.Weapons[WeaponDefs.IndexOf(WeaponId.Ak47)];
            var head = RangeScore.DamagePerHit(ak, cfg, 10f, BodyPart.Head);
            var chestPaper = RangeScore.Paper(ak, cfg, 10f, BodyPart.UpperTorso);
            // A kill with the chest-only hit count but its first hit on the head. Check must flag
            // it as mixed, and the label must count one head hit.
            var mixed = new RangeKill { Clean = true, Hits = chestPaper.Hits, Distance = 10f, Part = BodyPart.UpperTorso,
                HitParts = new BodyPart[chestPaper.Hits], HitDistances = new float[chestPaper.Hits] };
            for (int i = 0; i < mixed.Hits; i++) { mixed.HitParts[i] = i == 0 ? BodyPart.Head : BodyPart.UpperTorso; mixed.HitDistances[i] = 10f; }
            var check = RangeScore.Check(ak, cfg, mixed);
            Assert.True(check.Mixed);
            Assert.True(head > RangeScore.DamagePerHit(ak, cfg, 10f, BodyPart.UpperTorso));
            Assert.Contains("1 HEAD", RangeScore.MixLabel(mixed));
            // A head hit does more damage than a chest hit, so replaying the recorded parts can
            // need fewer hits than were recorded, but never more.
            Assert.True(check.ReplayHits <= mixed.Hits);
        }

        [Fact]
        public void TheCourseRunArmsOnThePadTimesOffItAndCloses()
        {
            var run = new CourseRun();
            // The second argument marks the start pad and the third the finish. A finish while
            // idle returns false and changes nothing.
            Assert.False(run.Update(1f, false, true));              // the finish before any start means nothing
            Assert.Equal(CourseRunState.Idle, run.State);
            run.Update(2f, true, false);
            Assert.Equal(CourseRunState.Armed, run.State);
            // Timing starts when the body leaves the pad at 3, not when it arms at 2. A finish at
            // 36.5 therefore books 36.5 - 3 = 33.5 seconds.
            run.Update(3f, false, false);
            Assert.Equal(CourseRunState.Timing, run.State);
            Assert.True(run.Update(36.5f, false, true));
            Assert.Equal(33.5f, run.FinalSeconds, 3);
            // Abort sets the booked time back to 0.
            run.Abort();
            Assert.Equal(0f, run.FinalSeconds);
        }

        [Fact]
        public void ABodyClimbsTheCourseStepsOntoTheCheckpointDeck()
        {
            var r = new SimRunner(map: RangeLayout.Build());
            var cfg = r.Sim.Config;
            var cp = RangeLayout.CourseCheckpoint;
            // Starts at the checkpoint's x on the course start line and walks toward +Z for up to
            // 12 seconds, stopping early once z reaches the checkpoint.
            var body = r.Add("runner", new Vector3(cp.X, 0f, RangeLayout.CourseStart.Z), 0f);
            r.Run(r.Seconds(12f), s => new InputCommand { Yaw = 0f, MoveZ = 1f }, () => body.Position.Z >= cp.Z);
            Assert.True(body.Position.Z >= cp.Z, "stopped at z " + body.Position.Z);
            // Feet at or above the deck's minimum height show that the body climbed the steps onto
            // the deck.
            Assert.True(body.Position.Y >= RangeLayout.CourseCheckpointMinFeetY, "feet at y " + body.Position.Y);
        }
    }
}
