/*
 * Tests the sim's combat rules by driving a SimRunner tick by tick. Each test places bodies by
 * feet position and yaw, then feeds every seat a command each tick, mostly through Look, which
 * keeps the current view. It then checks the accumulated event log and the combatants' state.
 * KillForTest stages a kill without gunfire, so streak, drop and timing tests start from a known
 * death. Seconds turns durations into whole tick counts, so timed checks allow for rounding up.
 */
using System.Numerics;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests
{
    public class SimCombatTests
    {
        /// <summary>
        /// Copies the body's current yaw and pitch so the view stays where it is. Held and Pressed
        /// are separate so a test can press and hold a button on one tick, then drop both to
        /// release it.
        /// </summary>
        static InputCommand Look(CombatantState s, Buttons held = Buttons.None, Buttons pressed = Buttons.None, byte slot = 0)
            => new InputCommand { Yaw = s.Yaw, Pitch = s.Pitch, Held = held, Pressed = pressed, WeaponSlot = slot };

        [Fact]
        public void AFragBouncesAndItsBlastHurtsWhoeverStandsNear()
        {
            var r = new SimRunner();
            // a and b stand 5 m apart on the same x line, facing each other (yaw 0 and 180), so b
            // is near wherever the frag lands.
            var a = r.Add("a", new Vector3(-16f, 0f, -10f), 0f);
            var b = r.Add("b", new Vector3(-16f, 0f, -5f), 180f);
            // Negative pitch tilts the view down, as the mortar test's -15 aimed at the ground
            // shows, so the throw meets the floor and can bounce.
            a.Pitch = -30f;
            r.Run(2, s => s == a ? Look(s, Buttons.Lethal, Buttons.Lethal) : Look(s));   // pin out
            // Three seconds leave time for the flight, at least one bounce and the blast.
            r.Run(r.Seconds(3f), s => Look(s));                                           // released: thrown

            Assert.Equal(1, r.Count(SimEventKind.GrenadeThrown));
            Assert.True(r.Count(SimEventKind.GrenadeBounced) >= 1);
            Assert.Equal(1, r.Count(SimEventKind.GrenadeExploded));
            Assert.True(r.Log.Exists(e => e.Kind == SimEventKind.Hit && e.Target == b.Id && e.Damage > 0f));
            // No projectile may remain once the frag has exploded.
            Assert.Equal(0, ProjectileSim.ActiveCount(r.Sim));
            // Exactly one lethal is spent from class 0's starting count.
            Assert.Equal(r.Sim.Config.Classes[0].Lethals - 1, a.Lethals);
        }

        [Fact]
        public void AKillstreakIsEarnedThenCalledAndAnUnheldOneIsRefused()
        {
            // With UavKills at 1, a single kill earns the UAV.
            var cfg = new GameConfig { UavKills = 1 };
            var r = new SimRunner(cfg);
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
            var b = r.Add("b", new Vector3(16f, 0f, 4f), 180f);
            // Stages b's death credited to a; the one-tick step after it is what puts StreakEarned
            // into the log.
            r.Sim.KillForTest(b.Id, a.Id);
            r.Run(1);
            Assert.Equal(1, r.Count(SimEventKind.StreakEarned));
            Assert.True(Killstreaks.Holds(a, StreakKind.Uav));

            // Calling the mortar slot while holding only a UAV must be refused and must not spend
            // the UAV.
            r.Run(1, s => s == a ? Look(s, slot: Killstreaks.CallSlotMortar) : Look(s));
            Assert.Equal(1, r.Count(SimEventKind.StreakRefused));
            r.Run(1, s => s == a ? Look(s, slot: Killstreaks.CallSlotUav) : Look(s));
            Assert.Equal(1, r.Count(SimEventKind.StreakCalled));
            Assert.False(Killstreaks.Holds(a, StreakKind.Uav));
            Assert.True(Killstreaks.RadarOn(r.Sim, a));
        }

        [Fact]
        public void ACalledMortarShellsTheGroundInView()
        {
            // UavKills at 9 keeps the UAV out of reach, so the one kill earns only the mortar.
            var cfg = new GameConfig { UavKills = 9, MortarKills = 1 };
            var r = new SimRunner(cfg);
            var a = r.Add("a", new Vector3(-16f, 0f, -10f), 0f);
            var b = r.Add("b", new Vector3(-16f, 0f, -4f), 180f);
            var c = r.Add("c", new Vector3(16f, 0f, 10f), 180f);
            // c is the staged victim, far off at the other corner, so b is left standing for the
            // strike.
            r.Sim.KillForTest(c.Id, a.Id);
            r.Run(1);
            a.Pitch = -15f;                                               // the ground at b's feet
            r.Run(1, s => s == a ? Look(s, slot: Killstreaks.CallSlotMortar) : Look(s));
            Assert.Equal(1, r.Count(SimEventKind.StreakCalled));
            // Waits the warning time plus three shell gaps; the next assert needs every shell in
            // ImpactCount to have landed by then.
            r.Run(r.Seconds(cfg.MortarWarnSeconds + 3f * cfg.MortarShellGapSeconds));

            Assert.Equal(StrikeSim.ImpactCount(cfg, StrikeKind.Mortar), r.Count(SimEventKind.StrikeImpact));
            Assert.False(b.Alive);
            // Two kills: c's staged death and b's death to the strike, so strike kills are
            // credited to the caller.
            Assert.Equal(2, a.Kills);
        }

        [Fact]
        public void AReloadFollowsItsTimelineAndTopsTheMagazineUp()
        {
            var r = new SimRunner();
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
            var def = a.Def(r.Sim.Config, 0);
            // Fires for 0.3 s so the magazine is part spent; fired and reserve are the baseline
            // for the reload arithmetic.
            r.Run(r.Seconds(0.3f), s => Look(s, Buttons.Fire, Buttons.Fire));
            int fired = def.MagSize - a.CurrentWeapon.Rounds, reserve = a.CurrentWeapon.Reserve;
            Assert.True(fired > 0);

            r.Run(1, s => Look(s, pressed: Buttons.Reload));
            Assert.Equal(WeaponPhase.Reloading, a.Phase);
            Assert.Equal(1, r.Count(SimEventKind.ReloadStarted));
            // Half of ReloadTactical should show about half a bar. The 0.45 to 0.55 band allows
            // for Seconds rounding up to whole ticks.
            r.Run(r.Seconds(def.ReloadTactical * 0.5f));
            Assert.InRange(ReloadTimeline.BarFill(def, a, r.Sim.Time), 0.45f, 0.55f);
            Assert.Equal(def.MagSize - fired, a.CurrentWeapon.Rounds);         // nothing in until the end

            // The second half plus one extra tick carries the clock past the reload's end.
            r.Run(r.Seconds(def.ReloadTactical * 0.5f) + 1);
            Assert.Equal(WeaponPhase.Ready, a.Phase);
            Assert.Equal(def.Capacity(true), a.CurrentWeapon.Rounds);
            // The reserve falls by exactly the rounds added. With a capacity of 30 and 6 fired, 24
            // remain, 6 go in, and the reserve drops by 6.
            Assert.Equal(reserve - (def.Capacity(true) - (def.MagSize - fired)), a.CurrentWeapon.Reserve);
        }

        [Fact]
        public void AKillHouseRunTimesFromStartToTheLastTargetDown()
        {
            var r = new SimRunner(map: RangeLayout.Build());
            var a = r.Add("a", new Vector3(0f, 0f, -4f), 0f);
            var t1 = r.Add("t1", new Vector3(-3f, 0f, 6f), 180f);
            var t2 = r.Add("t2", new Vector3(3f, 0f, 6f), 180f);
            var run = new KillHouseRun();
            // Arm takes the target count (2) before Start reads the sim clock.
            Assert.True(run.Arm(2));
            Assert.True(run.Start(r.Sim.Time));
            float start = r.Sim.Time;
            // For each target: wait 1 s, stage its kill, and clear the log. The following single
            // tick's log then holds only that kill's Death event, which is passed to TargetDown
            // with the current time.
            foreach (var t in new[] { t1, t2 })
            {
                r.Run(r.Seconds(1f));
                r.Sim.KillForTest(t.Id, a.Id);
                r.Log.Clear();
                r.Run(1);
                foreach (var e in r.Log)
                    if (e.Kind == SimEventKind.Death) run.TargetDown(r.Sim.Time, e.Target);
            }
            Assert.Equal(KillHouseState.Finished, run.State);
            // FinalSeconds must match the sim time from Start to the tick of the second death, to
            // three decimals.
            Assert.Equal(r.Sim.Time - start, run.FinalSeconds, 3);
        }

        [Fact]
        public void SpawnProtectionAndTeammatesTakeNoDamage()
        {
            var cfg = new GameConfig();
            // Team deathmatch puts a and mate on team 0 and foe on team 1, so friendly fire can be
            // told apart.
            var r = new SimRunner(cfg, mode: MatchMode.TeamDeathmatch);
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f, team: 0);
            var mate = r.Add("m", new Vector3(-12f, 0f, -4f), 0f, team: 0);
            var foe = r.Add("f", new Vector3(16f, 0f, 4f), 0f, team: 1);
            r.Run(10);
            foe.LastSpawnTime = r.Sim.Time;                      // fresh from a spawn
            // Damage to a teammate is refused outright.
            Assert.False(Damage.Apply(cfg, a, mate, 50f, r.Sim.Time).RawDamage > 0f);
            Assert.False(Damage.Apply(cfg, a, foe, 50f, r.Sim.Time).RawDamage > 0f);
            // At LastSpawnTime plus SpawnProtection the protection has ended, so the same 50
            // damage lands.
            Assert.True(Damage.Apply(cfg, a, foe, 50f, r.Sim.Time + cfg.SpawnProtection).RawDamage > 0f);
            Assert.Equal(cfg.MaxHealth, mate.Health);
            // The foe lost exactly 50, once; the refused calls changed no health.
            Assert.Equal(cfg.MaxHealth - 50f, foe.Health);
        }

        [Fact]
        public void ADeadBodysGunIsLeftForAmmoOrASwap()
        {
            var r = new SimRunner();
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f, classIndex: ClassDefs.Assault);   // AK
            var b = r.Add("b", new Vector3(-16f, 0f, 4f), 180f, classIndex: ClassDefs.Assault);
            var c = r.Add("c", new Vector3(16f, 0f, -4f), 0f, classIndex: ClassDefs.Rush);      // MP5
            // With a's reserve emptied, any ammo taken from the drop shows up as reserve above
            // zero.
            a.Weapons[0].Reserve = 0;
            r.Sim.KillForTest(b.Id, a.Id);
            r.Run(1);
            int drop = System.Array.FindIndex(r.Sim.Drops, d => d.Active && d.OwnerId == b.Id);
            Assert.True(drop >= 0);
            // b also plays Assault, so its drop holds the same weapon index as a's primary.
            Assert.Equal(a.Loadout[0], r.Sim.Drops[drop].WeaponIndex);

            r.Sim.PlaceAt(a.Id, r.Sim.Drops[drop].Position, 0f);            // same gun: its ammo is taken
            r.Run(1);
            Assert.True(a.Weapons[0].Reserve > 0);
            Assert.Equal(1, r.Count(SimEventKind.WeaponPickedUp));

            // Moves a off the first drop before staging c's kill.
            r.Sim.PlaceAt(a.Id, new Vector3(-16f, 0f, -4f), 0f);
            int mp5 = c.Loadout[0];
            r.Sim.KillForTest(c.Id, a.Id);
            r.Run(1);
            var pile = System.Array.Find(r.Sim.Drops, d => d.Active && d.OwnerId == c.Id);
            r.Sim.PlaceAt(a.Id, pile.Position, 0f);
            r.Run(1);
            Assert.NotEqual(mp5, a.Loadout[0]);                               // walking over it swaps nothing
            // Only an Interact press takes the weapon that merely standing on it left alone.
            r.Run(1, s => new InputCommand { Yaw = s.Yaw, Pressed = Buttons.Interact });
            Assert.Equal(mp5, a.Loadout[0]);
            // The swap leaves a's old gun behind as an active drop owned by a.
            Assert.True(System.Array.Exists(r.Sim.Drops, d => d.Active && d.OwnerId == a.Id));   // the AK lies there
        }

        [Fact]
        public void ShotsAreJudgedWhereTheTargetStoodOnTheShootersScreen()
        {
            // Builds a fresh runner on each call, so the two lag settings share no state.
            int HitsWithLag(byte viewLag)
            {
                var r = new SimRunner();
                var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
                var b = r.Add("b", new Vector3(-16f, 0f, 6f), 180f);
                a.Pitch = -2f;
                // b stands in a's line of fire for this half second before being moved.
                r.Run(r.Seconds(0.5f));
                r.Sim.PlaceAt(b.Id, new Vector3(-13f, 0f, 6f), 180f);       // b has moved 3 m aside
                // Clears the log so only hits from the eight firing ticks are counted.
                r.Log.Clear();
                r.Run(8, s => s == a
                    ? new InputCommand { Yaw = s.Yaw, Pitch = s.Pitch, Held = Buttons.Fire, ViewLag = viewLag }
                    : Look(s));
                return r.Log.FindAll(e => e.Kind == SimEventKind.Hit && e.Target == b.Id).Count;
            }
            // With ViewLag 24 the shots still hit b where it stood; with 0 they are judged against
            // b's new place, 3 m aside, and all miss.
            Assert.True(HitsWithLag(24) > 0);
            Assert.Equal(0, HitsWithLag(0));
        }
    }
}
