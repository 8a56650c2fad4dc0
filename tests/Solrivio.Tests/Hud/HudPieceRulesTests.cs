/*
 * Checks the rules that HUD pieces draw by as plain xUnit facts, with inputs built by hand and
 * outputs read straight back: which pieces the hardcore table keeps, how a hit's side sets the
 * flash, which blood step a health share reaches and which grid cells that step fills, where
 * keycaps land, how the countdown fills pips, how the death card's line reads, and the order
 * medals come back in. Only the hardcore fact touches shared static state, and it clears that
 * state before it returns.
 */
using Solrivio.Game;
using Solrivio.Sim;
using System.Numerics;
using System.Text;
using Xunit;

namespace Solrivio.Tests.Hud
{
    /// <summary>The rules behind the HUD pieces: the hardcore piece table, the hit flash, the blood
    /// dress, the tile row's keycaps and countdown, the death card's line and a kill's medals.</summary>
    public class HudPieceRulesTests
    {
        [Fact]
        public void HardcoreHidesTheReadoutsButKeepsTheMatchsWords()
        {
            // The second argument is whether hardcore is on: with it on, health, ammo and the
            // crosshair hide while the kill feed and score stay, and with it off the crosshair
            // shows again.
            Assert.False(HudHardcore.Shows(HudPiece.Health, true));
            Assert.False(HudHardcore.Shows(HudPiece.Ammo, true));
            Assert.False(HudHardcore.Shows(HudPiece.Crosshair, true));
            Assert.True(HudHardcore.Shows(HudPiece.KillFeed, true));
            Assert.True(HudHardcore.Shows(HudPiece.Score, true));
            Assert.True(HudHardcore.Shows(HudPiece.Crosshair, false));
            var cfg = GameConfig.Default();
            cfg.HardcoreHud = true;
            // Apply reports true for a config that asks for the hardcore HUD and turns the enemy
            // name off. Clear puts both back, and it has to run here because otherwise the static
            // state would carry into other tests.
            Assert.True(HudHardcore.Apply(cfg));
            Assert.False(HudEnemyName.Enabled);
            HudHardcore.Clear();
            Assert.True(HudEnemyName.Enabled && !HudHardcore.Active);
        }

        [Fact]
        public void AHitFromTheRightGlowsOnTheRightAndFades()
        {
            var me = new CombatantState { Id = 0, Team = 0 };
            // The enemy stands 10 units along +X from the local body at the origin, so its hit
            // comes from that side.
            var enemy = new CombatantState { Id = 1, Team = 1, Position = new Vector3(10f, 0f, 0f) };
            var hit = new SimEvent { Kind = SimEventKind.Hit, Actor = 1, Target = 0, Damage = 20f };
            var flash = new HurtFlash();
            // Take counts the one hit event aimed at id 0, taken at time 5.
            Assert.Equal(1, flash.Take(new[] { hit }, 1, new[] { me, enemy }, 0, 5f, 0f, 0f, 0f, DamageEffectsMode.Full));
            // The weight peaks at 90 degrees and is exactly zero at -90, the side away from the
            // enemy.
            Assert.True(flash.WeightAt(90f) > 0.99f && flash.WeightAt(-90f) == 0f);
            Assert.True(flash.LastHit(out bool sourced, out float x, out _) && sourced && x == 10f);
            Assert.True(flash.CapLevel(5f) > 0f);
            // The cap glow lasts FlashSeconds from the hit at 5 and is back at zero exactly when
            // that span ends.
            Assert.Equal(0f, flash.CapLevel(5f + HurtEffectsTuning.FlashSeconds));
            // The same hit marked protected is not taken, so Take counts zero.
            hit.Protected = true;
            Assert.Equal(0, flash.Take(new[] { hit }, 1, new[] { me, enemy }, 0, 6f, 0f, 0f, 0f, DamageEffectsMode.Full));
        }

        [Fact]
        public void BloodStartsPastTheStartShareAndFillsFromTheCorners()
        {
            // With max health 100, health 60 is still above the start share (step 0), 35 reaches
            // step 4, and 1 reaches the full Steps. With the third flag false the step is 0 even
            // at 1 health.
            Assert.Equal(0, BloodBlockRules.StepFor(60f, 100f, true));
            Assert.Equal(4, BloodBlockRules.StepFor(35f, 100f, true));
            Assert.Equal(BloodBlockRules.Steps, BloodBlockRules.StepFor(1f, 100f, true));
            Assert.Equal(0, BloodBlockRules.StepFor(1f, 100f, false));
            var grid = new BloodBlockGrid();
            // Baked for a 1920 by 1080 screen with no rects, the corner cell shows from step 1
            // while the centre cell stays hidden even at the last step, so the fill grows inward
            // from the corners.
            grid.Bake(1920f, 1080f, new UnityEngine.Rect[0]);
            Assert.True(BloodBlockRules.ShownAt(grid.ThresholdOf(0, 0), 1));
            Assert.False(BloodBlockRules.ShownAt(grid.ThresholdOf(grid.Columns / 2, grid.Rows / 2), BloodBlockRules.Steps));
            // A rect over the corner region (x 0, y 1000, 200 by 80) keeps the corner cell hidden
            // even at the last step.
            grid.Bake(1920f, 1080f, new[] { new UnityEngine.Rect(0f, 1000f, 200f, 80f) });
            Assert.False(BloodBlockRules.ShownAt(grid.ThresholdOf(0, 0), BloodBlockRules.Steps));
        }

        [Fact]
        public void AWideKeycapPushesTheNextAlongAndTheCountdownCountsTenths()
        {
            float[] widths = { 60f, 18f, 18f, 18f, 18f }, lefts = new float[5];
            // The first keycap is 60 wide, so the second is pushed past its right edge. The third
            // still sits at its own tile's left plus the inset, because the push does not carry
            // on.
            TileLayout.PlaceKeycaps(widths, new float[5], 1f, lefts);
            Assert.True(lefts[1] >= lefts[0] + widths[0]);
            Assert.Equal(TileLayout.TileLeft(2) + TileLayout.KeycapInset, lefts[2]);
            // Half a second fills 5 of the 10 pips, one per tenth, and zero seconds fills none.
            Assert.Equal(5, TileRules.FillCountdown(0.5f, new AmmoPipDraw[10]));
            Assert.Equal(0, TileRules.FillCountdown(0f, new AmmoPipDraw[10]));
        }

        [Fact]
        public void TheDeathCardNamesTheKillerTheGunAndWhatHeHasLeft()
        {
            var sb = new StringBuilder();
            // With the grenade flag false, the line joins the killer, the gun, the metres, the
            // headshot word and the killer's health left with middle dots.
            HudDeathCard.AppendLine(sb, "Viper", -1, false, "AK-47", 23, true, 45);
            Assert.Equal("Viper · AK-47 · 23 M · HEADSHOT · 45 HP LEFT", sb.ToString());
            sb.Clear();
            // With the grenade flag true, the gun becomes FRAG GRENADE and the line ends at the
            // metres, even though a health of 45 is passed.
            HudDeathCard.AppendLine(sb, "Viper", -1, true, "AK-47", 8, false, 45);
            Assert.Equal("Viper · FRAG GRENADE · 8 M", sb.ToString());
        }

        [Fact]
        public void AKillsMedalsComeInShowOrder()
        {
            // The bits are set for show-order entries 2 and 0. Nth reads them back in show order,
            // so index 1 is entry 2 and index 2 is past the two set bits.
            var award = new MedalAward { Bits = MedalRules.Bit(MedalRules.ShowOrder[2]) | MedalRules.Bit(MedalRules.ShowOrder[0]) };
            Assert.True(award.Any);
            Assert.Equal(2, award.Count);
            Assert.True(award.Nth(1, out MedalId second) && second == MedalRules.ShowOrder[2]);
            Assert.False(award.Nth(2, out _));
        }
    }
}
