/*
 * Exercises three sight-related static queries against a CombatantState built by hand: whether a
 * laser module is fitted, which sight is held, and which layers the effect lights cover.
 */
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Weapons
{
    public class SightsTests
    {
        /// <summary>
        /// LaserOn stays false throughout, so the result follows only the held slot's kit. Slot 0
        /// has the Laser bit and slot 1 doesn't, and an empty slot (-1) reports no module.
        /// </summary>
        [Fact]
        public void TheLaserModuleIsTheHeldGunsKitBitWhateverTheSwitch()
        {
            var cfg = new GameConfig();
            var s = new CombatantState();
            s.Loadout[0] = (int)WeaponId.Ar15;
            s.Attach[0] = (int)(AttachmentBits.Optic | AttachmentBits.Laser);
            s.Loadout[1] = (int)WeaponId.Ar15;
            s.Attach[1] = (int)AttachmentBits.Optic;
            s.CurrentSlot = 0;
            s.LaserOn = false;
            Assert.True(LaserSights.ModuleFitted(cfg, s));
            s.CurrentSlot = 1;
            Assert.False(LaserSights.ModuleFitted(cfg, s));
            s.Loadout[1] = -1;
            Assert.False(LaserSights.ModuleFitted(cfg, s));
        }

        /// <summary>
        /// An Optic bit gives a sight other than irons, a Grip-only kit falls back to irons, and a
        /// null state also gives irons.
        /// </summary>
        [Fact]
        public void TheSightInHandFollowsTheKitAndIronsWithoutAnOptic()
        {
            var cfg = new GameConfig();
            var s = new CombatantState();
            s.Loadout[0] = (int)WeaponId.Ar15;
            s.Attach[0] = (int)AttachmentBits.Optic;
            var sight = new SightInHand();
            Assert.NotEqual(SightKind.Irons, sight.For(null, s));
            s.Attach[0] = (int)AttachmentBits.Grip;
            Assert.Equal(SightKind.Irons, sight.For(null, s));
            Assert.Equal(SightKind.Irons, sight.For(null, null));
        }

        /// <summary>
        /// With layer 10 passed in, its bit must be clear while bit 0 stays set.
        /// </summary>
        [Fact]
        public void EffectLightsLeaveTheViewmodelLayerOut()
        {
            int mask = ShotEffects.EffectLightMask(10);
            Assert.Equal(0, mask & (1 << 10));
            Assert.NotEqual(0, mask & 1);
        }
    }
}
