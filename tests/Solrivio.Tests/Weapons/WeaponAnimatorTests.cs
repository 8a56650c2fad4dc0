/*
 * Tests the animation output rules one at a time: Settle per weapon phase and aim, RaiseAction's
 * maximum, the hit-jolt envelope and the death sequence of a body pose.
 */
using Solrivio.Game;
using Solrivio.Sim;
using UnityEngine;
using Xunit;

namespace Solrivio.Tests.Weapons
{
    public class WeaponAnimatorTests
    {
        /// <summary>
        /// While swapping out, Settle zeroes the root position and the hand weight but keeps the
        /// 0.4 action passed in.
        /// </summary>
        [Fact]
        public void LoweringClearsRootMotionAndKeepsTheOwedStroke()
        {
            var o = default(AnimOutput);
            o.AddRoot(new Vector3(0f, 0.1f, 0f), new Vector3(5f, 0f, 0f));
            o.SetHands(Vector3.one, Vector3.one, Vector3.one, 1f);
            WeaponAnimator.Settle(WeaponPhase.SwappingOut, 0f, 1f, 0.4f, ref o);
            Assert.Equal(Vector3.zero, o.RootPos);
            Assert.Equal(0.4f, o.Action);
            Assert.Equal(0f, o.HandWeight);
        }

        /// <summary>
        /// At full aim the root motion is silenced. AimedRootWeight is 1 at AimedSilenceFrom and
        /// strictly between 0 and 1 at 0.94.
        /// </summary>
        [Fact]
        public void AimingFadesRootMotionOutBetweenTheSilenceMarks()
        {
            var o = default(AnimOutput);
            o.AddRoot(new Vector3(0f, 0.1f, 0f), Vector3.zero);
            WeaponAnimator.Settle(WeaponPhase.Ready, 1f, 1f, 0f, ref o);
            Assert.Equal(Vector3.zero, o.RootPos);
            Assert.Equal(1f, WeaponAnimator.AimedRootWeight(WeaponAnimator.AimedSilenceFrom));
            float mid = WeaponAnimator.AimedRootWeight(0.94f);
            Assert.True(mid > 0f && mid < 1f);
        }

        /// <summary>
        /// A default output is neutral. Raising 0.6 then 0.2 leaves 0.6, since the larger request
        /// wins.
        /// </summary>
        [Fact]
        public void TheLargestActionRequestWinsAndAnEmptyOutputIsNeutral()
        {
            var o = default(AnimOutput);
            Assert.True(o.IsNeutral);
            o.RaiseAction(0.6f);
            o.RaiseAction(0.2f);
            Assert.Equal(0.6f, o.Action);
            Assert.False(o.IsNeutral);
        }

        /// <summary>
        /// The envelope is 0 before the start, peaks at 1 at RiseSeconds and is back to 0 at
        /// RiseSeconds plus FallSeconds.
        /// </summary>
        [Fact]
        public void AHitJoltRisesThenDiesAway()
        {
            var jolt = HitJoltSettings.Default();
            Assert.Equal(0f, jolt.Envelope(-0.1f));
            Assert.Equal(1f, jolt.Envelope(jolt.RiseSeconds), 4);
            Assert.Equal(0f, jolt.Envelope(jolt.RiseSeconds + jolt.FallSeconds));
        }

        /// <summary>
        /// A living rest pose shows the body and its gun.
        /// </summary>
        [Fact]
        public void ADeadBodyCollapsesBurstsAndIsHidden()
        {
            var pose = BodyPose.Create();
            var input = BodyAnimInput.Rest();
            BodyAnimator.Evaluate(input, ref pose);
            Assert.False(pose.Hidden);
            Assert.True(pose.GunVisible);
            input.Alive = false;
            // Halfway through the burst after the collapse, the body bursts but is still shown. At
            // the burst's end it is hidden.
            input.TimeSinceDeath = BodyAnimator.CollapseTime + BodyAnimator.BurstTime * 0.5f;
            BodyAnimator.Evaluate(input, ref pose);
            Assert.True(pose.Bursting && !pose.Hidden);
            input.TimeSinceDeath = BodyAnimator.CollapseTime + BodyAnimator.BurstTime;
            BodyAnimator.Evaluate(input, ref pose);
            Assert.True(pose.Hidden);
        }
    }
}
