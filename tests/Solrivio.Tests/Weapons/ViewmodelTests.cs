/*
 * Covers the first-person gun's pure helpers and its model building. Every gun is built with each
 * sight and its parts combined, the shown-gun and cycle rules are tested, and bob, aspect
 * anchoring, melee swing and optic aim depth are traced with fixed numbers.
 */
using Solrivio.Game;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Solrivio.Tests.Weapons
{
    [Collection("Unity objects")]
    public class ViewmodelTests
    {
        /// <summary>
        /// Each of the three sights is paired with every weapon id below GunCount, and CombineParts
        /// must report a positive count for each build.
        /// </summary>
        [Fact]
        public void EveryKitAndSightBuildsAndWeldsIntoItsMovingParts()
        {
            var holder = new GameObject("Holder").transform;
            var material = new Material(Shader.Find("Standard"));
            foreach (SightKind sight in new[] { SightKind.RedDot, SightKind.Holo, SightKind.Scope2_5 })
                for (int id = 0; id < BodyRigSpec.GunCount; id++)
                {
                    GunModel gun = GunModels.Build((WeaponId)id, 15, sight, holder, material, 10);
                    Assert.True(GunModels.CombineParts(gun, true, ShadowCastingMode.Off, false) > 0);
                }
        }

        /// <summary>
        /// GunShownFor returns the loadout entry at CurrentSlot. It returns -1 for an empty slot,
        /// for the out-of-range slot 7 and for a null state. NeedsCycle is true for the AWP and the
        /// shotgun, and false for the AK-47 and for null.
        /// </summary>
        [Fact]
        public void TheGunShownIsTheCurrentSlotsAndOnlyBoltAndPumpGunsCycle()
        {
            var s = new CombatantState();
            s.Loadout[0] = (int)WeaponId.Awp;
            s.Loadout[1] = -1;
            s.CurrentSlot = 0;
            Assert.Equal((int)WeaponId.Awp, Viewmodel.GunShownFor(s));
            s.CurrentSlot = 1;
            Assert.Equal(-1, Viewmodel.GunShownFor(s));
            s.CurrentSlot = 7;
            Assert.Equal(-1, Viewmodel.GunShownFor(s));
            Assert.Equal(-1, Viewmodel.GunShownFor(null));

            Assert.True(Viewmodel.NeedsCycle(WeaponDefs.Awp()));
            Assert.True(Viewmodel.NeedsCycle(WeaponDefs.Shotgun()));
            Assert.False(Viewmodel.NeedsCycle(WeaponDefs.Ak47()));
            Assert.False(Viewmodel.NeedsCycle(null));
        }

        /// <summary>
        /// The (false, true) gait must have the shortest stride and (true, false) the longest.
        /// </summary>
        [Fact]
        public void TheBobWrapsEveryTwoStepsAndTheStrideFollowsTheGait()
        {
            float stride = Viewmodel.BobStride(false, false);
            Assert.True(Viewmodel.BobStride(false, true) < stride && stride < Viewmodel.BobStride(true, false));
            // Half a stride from step 1 gives 1.5. A full stride from 1.5 gives 2.5, which wraps
            // to 0.5. A zero stride leaves 1.5 unchanged whatever the distance.
            Assert.Equal(1.5f, Viewmodel.AdvanceBobSteps(1f, stride * 0.5f, stride), 4);
            Assert.Equal(0.5f, Viewmodel.AdvanceBobSteps(1.5f, stride, stride), 4);
            Assert.Equal(1.5f, Viewmodel.AdvanceBobSteps(1.5f, 3f, 0f), 4);
        }

        [Fact]
        public void TheCornerAnchorOnlyMovesOffTheReferenceAspect()
        {
            // The shift is zero at 16:9, positive at the wider 21:9 and negative at the narrower
            // 4:3.
            Assert.Equal(0f, Viewmodel.CornerAnchorShift(0.4f, 0.6f, 16f / 9f), 5);
            Assert.True(Viewmodel.CornerAnchorShift(0.4f, 0.6f, 21f / 9f) > 0f);
            Assert.True(Viewmodel.CornerAnchorShift(0.4f, 0.6f, 4f / 3f) < 0f);
        }

        [Fact]
        public void TheForehandSwingRestsAtBothEndsAndThrustsMidway()
        {
            // Progress 0 and 1 both give zero offset, and progress 0 also gives zero rotation. At
            // 0.5 the forward z equals the 0.2 thrust.
            Viewmodel.MeleeSwingOffset(0f, 0.2f, 30f, out Vector3 start, out Vector3 startEuler);
            Viewmodel.MeleeSwingOffset(1f, 0.2f, 30f, out Vector3 end, out _);
            Viewmodel.MeleeSwingOffset(0.5f, 0.2f, 30f, out Vector3 mid, out _);
            Assert.True(start.magnitude < 1e-5f && startEuler.magnitude < 1e-4f && end.magnitude < 1e-5f);
            Assert.Equal(0.2f, mid.z, 4);
        }

        [Fact]
        public void TheAimedDepthShowsTheWindowAtItsGlassTarget()
        {
            // Turning the aim depth back through EyeToLens must give 0.41, the value passed to
            // OpenReflex. A holo built for the dot's sight height on 0.03 must report that same
            // height.
            OpticSpec dot = OpticSpec.OpenReflex(0.005f, 0.41f, 0.35f);
            float clear = dot.ClearApertureZ(0.1f);
            float adsZ = OpticAds.Z(dot.WindowHeight * 0.5f, clear, dot.GlassTarget);
            Assert.Equal(0.41f, OpticAds.EyeToLens(adsZ, clear), 4);
            HoloSpec holo = HoloSpec.ForSightHeight(dot.SightHeightOn(0.03f), 0.03f, 0.41f, 0.35f);
            Assert.Equal(dot.SightHeightOn(0.03f), holo.SightHeightOn(0.03f), 5);
        }
    }
}
