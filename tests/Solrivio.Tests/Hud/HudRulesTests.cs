/*
 * Checks further HUD rules as plain xUnit facts: the award a kill earns and the lack of one for a
 * team kill, how the crosshair gap eases across a gun change, how long the killer must stay unseen
 * before the death card calls him covered, the size of a kill-feed icon cut from a sprite on a
 * larger sheet, and which flags hide teammate names and tag pips. Only the sprite fact builds
 * engine objects, a texture and a sprite.
 */
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Hud
{
    /// <summary>The rules the HUD pieces draw by: the score tag a kill earns, the crosshair's
    /// gap across a gun change, the death card's out-of-sight verdict and what hardcore hides.</summary>
    public class HudRulesTests
    {
        [Fact]
        public void AKillOfAnEnemyEarnsTheScoreTagAndATeamKillNone()
        {
            var cfg = GameConfig.Default();
            var me = new CombatantState { Id = 0, Team = 0 };
            // The local body is on team 0, so id 1 is an enemy and id 2 a teammate.
            var all = new[] { me, new CombatantState { Id = 1, Team = 1 }, new CombatantState { Id = 2, Team = 0 } };
            var kill = new SimEvent { Kind = SimEventKind.Death, Actor = 0, Target = 1, Headshot = true };
            // A headshot kill of the enemy gives the Headshot reason, worth PointsForKill with its
            // headshot flag true.
            Assert.True(KillCardFeed.TryKill(in kill, me, all, cfg, 5f, out var award));
            Assert.Equal(KillCardReason.Headshot, award.Reason);
            Assert.Equal(ScoreSheet.PointsForKill(cfg, true, false), award.Points);
            var teamKill = new SimEvent { Kind = SimEventKind.Death, Actor = 0, Target = 2 };
            // Killing teammate id 2 earns nothing, so TryKill returns false.
            Assert.False(KillCardFeed.TryKill(in teamKill, me, all, cfg, 5f, out _));
        }

        [Fact]
        public void TheGapFollowsOneGunAndEasesAcrossAGunChange()
        {
            var ease = new CrosshairGapEase();
            int rifle = CrosshairGapEase.GunKey(0, 1), pistol = CrosshairGapEase.GunKey(1, 4);
            // The first step for a gun takes its target at once. A new target on the same gun is
            // also taken at once, 30 after 0.01 seconds, with no easing.
            Assert.Equal(20f, ease.Step(rifle, 20f, 0f));
            Assert.Equal(30f, ease.Step(rifle, 30f, 0.01f));
            Assert.Equal(30f, ease.Step(pistol, 10f, 1f));   // the change starts from the drawn gap
            // Halfway through EaseSeconds the gap lies strictly between the old 30 and the new 10,
            // and it reaches 10 when EaseSeconds is up.
            float half = ease.Step(pistol, 10f, 1f + CrosshairGapEase.EaseSeconds * 0.5f);
            Assert.True(half < 30f && half > 10f);
            Assert.Equal(10f, ease.Step(pistol, 10f, 1f + CrosshairGapEase.EaseSeconds));
            // Forget drops the drawn gap, so the next step snaps to its target as it would on a
            // first draw.
            ease.Forget();
            Assert.Equal(40f, ease.Step(rifle, 40f, 2f));  // hidden and back: no ease
        }

        [Fact]
        public void TheKillersCoverIsWordedAtOnceThenOnlyAfterItHolds()
        {
            var cover = new KillerCoverState();
            // The first step words the killer as seen at once, so it reports a change while
            // Covered stays false.
            Assert.True(cover.Step(seen: true, 0f));
            Assert.False(cover.Covered);
            Assert.False(cover.Step(seen: false, KillerCoverState.HoldSeconds * 0.5f));
            // A sighting between two unseen spells restarts the hold, so two half-hold spells do
            // not add up to covered.
            Assert.False(cover.Step(seen: true, 0.01f));
            Assert.False(cover.Step(seen: false, KillerCoverState.HoldSeconds * 0.5f));
            // Only the unseen stretch that runs on to HoldSeconds turns Covered true, and the step
            // that does so reports the change.
            Assert.True(cover.Step(seen: false, KillerCoverState.HoldSeconds));
            Assert.True(cover.Covered);
        }

        [Fact]
        public void TheFeedGunIsCutFromItsOwnSpriteNotTheWholeSheet()
        {
            // A 4x2 sheet of two square glyphs; the sprite is the right-hand one.
            var sheet = new UnityEngine.Texture2D(4, 2, UnityEngine.TextureFormat.RGBA32, false);
            var px = new UnityEngine.Color32[8];
            // All eight pixels are opaque white. Apply pushes them into the texture before the
            // sprite is cut from it.
            for (int i = 0; i < px.Length; i++) px[i] = new UnityEngine.Color32(255, 255, 255, 255);
            sheet.SetPixels32(px);
            sheet.Apply();
            // The sprite rect covers only the right-hand 2 by 2 half of the 4 by 2 sheet.
            var glyph = UnityEngine.Sprite.Create(sheet, new UnityEngine.Rect(2f, 0f, 2f, 2f), new UnityEngine.Vector2(0.5f, 0.5f));
            UnityEngine.Sprite icon = FeedSilhouettes.For(glyph, 8, 8);
            // The icon comes out at the asked 8 by 8, whatever the sheet's size.
            Assert.Equal((8f, 8f), (icon.rect.width, icon.rect.height));
        }

        [Fact]
        public void HardcoreHidesTeammateNamesAndKillTagPips()
        {
            // Turning on the third flag, the one this fact ties to hardcore, drops the name target
            // from above zero to zero.
            Assert.True(TeammateMarkerRules.NameTarget(5f, true, false, false) > 0f);
            Assert.Equal(0f, TeammateMarkerRules.NameTarget(5f, true, true, false));
            // The same holds for the kill-tag pips: they show with only the first flag set and
            // hide once the second is also set.
            Assert.True(KillTagHudRules.PipsOn(true, false, false, false, false, false, false));
            Assert.False(KillTagHudRules.PipsOn(true, true, false, false, false, false, false));
        }
    }
}
