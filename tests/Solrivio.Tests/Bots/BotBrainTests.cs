/*
 * Runs BotBrain decisions inside a SimRunner on a bare floor. One test has a brain drive a single
 * bot for half a second beside a resting frag with its fuse still running. Others call the strike
 * helpers directly, checking how the footprint test shifts with health and how a roof lowers the
 * damage estimate. The last asks one brain twice within a single tick, expecting one reload press
 * for an empty magazine, not two.
 */
using System;
using System.Numerics;
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Bots
{
    /// <summary>Bots over the real sim: each seat driven by its BotBrain, as the runner drives them.</summary>
    public class BotBrainTests
    {
        /// <summary>
        /// Makes one brain per combatant, indexed by seat id the way Take looks it up, with every
        /// brain using the difficulty named by the string.
        /// </summary>
        static BotBrain[] Brains(SimRunner run, string difficulty)
        {
            var brains = new BotBrain[run.Sim.Combatants.Count];
            for (int i = 0; i < brains.Length; i++) brains[i] = new BotBrain(null, i, BotDifficulty.For(difficulty));
            return brains;
        }

        /// <summary>A floor and nothing else.</summary>
        static MapLayout Flat()
        {
            // The floor is an 80 m square slab 1 m thick, centred at y -0.5, so its top face is at
            // y 0, where the combatants are placed.
            var m = new MapLayout { BoundsMin = new Vector3(-40f, -5f, -40f), BoundsMax = new Vector3(40f, 20f, 40f) };
            m.AddSolid("floor", new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f));
            return m;
        }

        static InputCommand Take(BotBrain[] brains, SimRunner run, CombatantState s)
            => brains[s.Id].Take(run.Sim.Tick + 1, s, run.Sim);

        [Fact]
        public void ABotRunsFromAFragAboutToBlow()
        {
            var run = new SimRunner(map: Flat());
            var bot = run.Add("Bot", new Vector3(0f, 0f, 0f), 0f);
            var thrower = run.Add("Thrower", new Vector3(30f, 0f, 30f), 0f);
            // The frag rests 2 m from the bot with a one-second fuse. The thrower stands about 42
            // m away, so the frag is the only thing near the bot.
            run.Sim.Projectiles[0] = new Projectile { Active = true, Id = 1, Owner = thrower.Id, Kind = ProjectileKind.Frag,
                Position = new Vector3(0f, 0.1f, 2f), Resting = true, FuseTicks = run.Seconds(1f) };
            var brains = Brains(run, "Normal");
            float before = Vector3.Distance(bot.Position, run.Sim.Projectiles[0].Position);
            // Only the bot is driven by its brain, for half a second, which ends before the fuse
            // runs out. The thrower idles and keeps its yaw and pitch.
            run.Run(run.Seconds(0.5f), s => s == bot ? Take(brains, run, s) : InputCommand.Idle(0, s.Yaw, s.Pitch));
            // The bot passes only if it ends more than 1 m farther from the frag than where it
            // started.
            Assert.True(Vector3.Distance(bot.Position, new Vector3(0f, 0.1f, 2f)) > before + 1f);
        }

        [Fact]
        public void AStrikeFootprintGrowsAsHealthFalls()
        {
            var cfg = new GameConfig();
            var strike = new Strike { Active = true, Kind = StrikeKind.Mortar, Target = Vector3.Zero };
            var edge = new Vector3(0f, 0f, -6f);        // 5.4 m from the nearest shell
            // Standing on the target holds with the default health. At the edge, a full-health bot
            // is outside the footprint and a bot on 10 health is inside it. At 20 m the bot is
            // outside even on 1 health.
            Assert.True(BotBrain.StrikeFootprintHolds(cfg, strike, Vector3.Zero));
            Assert.False(BotBrain.StrikeFootprintHolds(cfg, strike, edge, cfg.MaxHealth));
            Assert.True(BotBrain.StrikeFootprintHolds(cfg, strike, edge, 10f));
            Assert.False(BotBrain.StrikeFootprintHolds(cfg, strike, new Vector3(20f, 0f, 0f), 1f));
        }

        [Fact]
        public void AStrikeLandingOnARoofDoesLessDamageThanInTheOpen()
        {
            var run = new SimRunner(map: Flat());
            var bot = run.Add("Bot", new Vector3(0f, 0f, 0f), 0f);
            // A mortar strike with no owner (-1) lands on the bot's own position. In the open, the
            // estimate is expected to be at least the bot's whole health.
            run.Sim.Strikes[0] = new Strike { Active = true, Id = 1, Owner = -1, Kind = StrikeKind.Mortar, Target = bot.Position };
            float open = BotBrain.StrikeDamageHere(bot, run.Sim, run.Sim.Config);
            Assert.True(open >= bot.Health);
            // A 20 m roof slab with its centre 4 m overhead must lower the estimate below the
            // value in the open.
            run.Sim.World.Add(Box.Solid("roof", new Vector3(0f, 4f, 0f), new Vector3(20f, 0.5f, 20f)));
            Assert.True(BotBrain.StrikeDamageHere(bot, run.Sim, run.Sim.Config) < open);
        }

        [Fact]
        public void AnEmptyMagazineWithNoTargetIsReloadedAndThePressIsNotRepeatedEveryTick()
        {
            var run = new SimRunner(map: Flat());
            var bot = run.Add("Bot", new Vector3(0f, 0f, 0f), 0f);
            bot.Weapons[0].Rounds = 0;
            var brain = new BotBrain(null, bot.Id, BotDifficulty.Normal());
            // Both calls are for the same tick and the magazine stays empty, yet only the first
            // may press Reload.
            var first = brain.Take(run.Sim.Tick + 1, bot, run.Sim);
            var second = brain.Take(run.Sim.Tick + 1, bot, run.Sim);
            Assert.True(first.WasPressed(Buttons.Reload));
            Assert.False(second.WasPressed(Buttons.Reload));
        }
    }
}
