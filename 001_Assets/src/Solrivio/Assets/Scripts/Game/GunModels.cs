/*
 * Builds first-person viewmodels for two pistols and a knife out of boxes under a root transform,
 * and swaps an AR optic's tube walls for its own-view ring. Each builder fills a GunModel: parts
 * that move as a unit (slide, magazine, hand pieces) are parented under anchors whose rest
 * positions are kept in matching Home fields, and fixed parts hang directly off the root. The
 * attachment mask decides whether the laser module is added and, for the USP, whether a suppressor
 * pushes the muzzle anchors forward. Poses are set last, with ADS lowering the root by
 * SightHeight.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// First-person weapon viewmodels, built from plain primitives so the project needs no asset
    /// files. Siting is explicit per weapon: <see cref="GunModel.SightHeight"/> is the sight line
    /// above the origin, so ADS moves the root down by it.
    /// </summary>
    public static partial class GunModels
    {
        /// <summary>
        /// Builds the USP under parent. The mask is stored on the model and also read here for the
        /// laser and suppressor, and every part gets the same material and layer.
        /// </summary>
        public static GunModel BuildUsp(Transform parent, Material material, int layer, int mask)
        {
            var gun = new GunModel();
            gun.Mask = mask;
            gun.Root = NewRoot("Viewmodel USP", parent, layer);
            gun.Kind = WeaponKind.Pistol;
            // The ADS pose below negates this height, and MuzzleTip is raised by it, so both
            // depend on this one value.
            gun.SightHeight = 0.01561f;
            gun.CanAds = true;
            gun.RecoilScale = 1.2f;
            Transform t = gun.Root;

            // The frame stays still while the slide assembly travels aft.
            gun.CyclePartHome = Vector3.zero;
            gun.CycleTravel = 0.027f;
            // The slide anchor sits at CyclePartHome, which is zero, so its children keep exactly
            // the local positions given here; CycleTravel stores how far that anchor travels,
            // 0.027 for this pistol.
            gun.CyclePart = NewAnchor(t, "SlideAssembly", gun.CyclePartHome, layer);
            Transform cp = gun.CyclePart;

            // Slide pieces are children of cp, so they move with the slide assembly. The four ribs
            // step forward by 0.00844 each: -0.02363, -0.01519, -0.00675, 0.00169.
            BoxColor(cp, "Slide", new Vector3(0f, 0.00046f, 0.04683f), new Vector3(0.02278f, 0.02084f, 0.14597f), UspSlideColor, material, layer);
            BoxColor(cp, "SlideTopRib", new Vector3(0f, 0.01088f, 0.04683f), new Vector3(0.01434f, 0.00253f, 0.14597f), UspSlideRibColor, material, layer);
            BoxColor(cp, "SlideSerrations", new Vector3(0f, 0.00046f, -0.0097f), new Vector3(0.02363f, 0.02084f, 0.03291f), UspSlideColor, material, layer);
            BoxColor(cp, "SlideRib1", new Vector3(0f, 0.00046f, -0.02363f), new Vector3(0.02447f, 0.01688f, 0.00169f), UspSlideRibColor, material, layer);
            BoxColor(cp, "SlideRib2", new Vector3(0f, 0.00046f, -0.01519f), new Vector3(0.02447f, 0.01688f, 0.00169f), UspSlideRibColor, material, layer);
            BoxColor(cp, "SlideRib3", new Vector3(0f, 0.00046f, -0.00675f), new Vector3(0.02447f, 0.01688f, 0.00169f), UspSlideRibColor, material, layer);
            BoxColor(cp, "SlideRib4", new Vector3(0f, 0.00046f, 0.00169f), new Vector3(0.02447f, 0.01688f, 0.00169f), UspSlideRibColor, material, layer);
            // PistolBoxRot adds an Euler tilt in degrees; the hammer leans 18 degrees about X.
            PistolBoxRot(t, "Hammer", new Vector3(0f, -0.00844f, -0.03586f), new Vector3(0.00675f, 0.00844f, 0.01012f), new Vector3(-18f, 0f, 0f), UspSlideColor, material, layer);
            // Frame parts hang off the root, so they stay put when the slide anchor moves.
            BoxColor(t, "Beavertail", new Vector3(0f, -0.01181f, -0.0232f), new Vector3(0.02194f, 0.0135f, 0.02616f), UspFrameColor, material, layer);
            BoxColor(t, "FrameBody", new Vector3(0f, -0.02278f, 0.00759f), new Vector3(0.02531f, 0.027f, 0.03713f), UspFrameColor, material, layer);
            BoxColor(t, "FrameRail", new Vector3(0f, -0.01603f, 0.03544f), new Vector3(0.02363f, 0.0135f, 0.03375f), UspFrameColor, material, layer);
            BoxColor(t, "DustCover", new Vector3(0f, -0.01519f, 0.08269f), new Vector3(0.02194f, 0.01097f, 0.06581f), UspFrameColor, material, layer);
            BoxColor(t, "DustCoverGroove", new Vector3(0f, -0.01434f, 0.08184f), new Vector3(0.02278f, 0.00338f, 0.05906f), UspFrameGrooveColor, material, layer);
            // The helper gets the mask and builds nothing unless the laser is fitted. Its centre y
            // is -0.020175 minus half the module height: a module 0.01 high would be centred at
            // -0.025175.
            BuildLaserModuleIfFitted(t, gun, mask, new Vector3(PistolLaserOffsetX, -0.020175f - PistolLaserModuleSize.y * 0.5f, 0.1006f), true, material, layer);

            BoxColor(t, "TriggerGuardRear", new Vector3(0f, -0.03459f, 0.02025f), new Vector3(0.01856f, 0.02531f, 0.01181f), UspFrameColor, material, layer);
            BoxColor(t, "TriggerGuardBow", new Vector3(0f, -0.04303f, 0.04641f), new Vector3(0.01856f, 0.00422f, 0.05063f), UspFrameColor, material, layer);
            PistolBoxRot(t, "TriggerGuardFront", new Vector3(0f, -0.02911f, 0.07256f), new Vector3(0.01856f, 0.02784f, 0.00844f), new Vector3(14f, 0f, 0f), UspFrameColor, material, layer);
            BoxColor(t, "Trigger", new Vector3(0f, -0.03038f, 0.03628f), new Vector3(0.00591f, 0.01688f, 0.00844f), PistolTriggerColor, material, layer);
            BoxColor(t, "MagCatchLeft", new Vector3(-0.01308f, -0.02953f, 0.02025f), new Vector3(0.00253f, 0.01012f, 0.00844f), PistolTriggerColor, material, layer);
            BoxColor(t, "MagCatchRight", new Vector3(0.01308f, -0.02953f, 0.02025f), new Vector3(0.00253f, 0.01012f, 0.00844f), PistolTriggerColor, material, layer);
            BoxColor(t, "SafetyLever", new Vector3(-0.01434f, -0.01384f, -0.02109f), new Vector3(0.00591f, 0.00928f, 0.01856f), UspFrameColor, material, layer);
            BoxColor(t, "SafetyMark", new Vector3(-0.01814f, -0.01097f, -0.02447f), new Vector3(0.00169f, 0.00337f, 0.00337f), UspSafetyRedColor, material, layer);
            // The grip tilts 11 degrees about X; the magazine body, palm, fingers and support hand
            // use the same 11 degrees so they line up with it.
            PistolBoxRot(t, "Grip", new Vector3(0f, -0.05231f, -0.00506f), new Vector3(0.02616f, 0.07762f, 0.04387f), new Vector3(11f, 0f, 0f), UspFrameColor, material, layer);

            // Iron sights are built under cp, so both posts ride on the slide, as do the shelf and
            // dot added next.
            BuildIronSights(cp, gun,
                0.11138f, new Vector3(0.00506f, 0.00844f, 0.00591f), -0.00928f,
                new Vector3(0.00506f, 0.00253f, 0.00675f), 0.00548f, 9, material, layer);
            Box(cp, "RearSightShelf", new Vector3(0f, 0.01308f, -0.00928f), new Vector3(0.01688f, 0.00338f, 0.00844f), 9, material, layer);
            BoxColor(cp, "FrontSightDot", new Vector3(0f, 0.01381f, 0.10818f), new Vector3(0.00422f, 0.00337f, ArOwnViewRingWall), PistolSightDotColor, material, layer);

            // Grip-well magazine on its own anchor.
            gun.MagazineHome = new Vector3(0f, -0.05063f, -0.00506f);
            gun.Magazine = NewAnchor(t, "Magazine", gun.MagazineHome, layer);
            PistolBoxRot(gun.Magazine, "MagazineBody", Vector3.zero, new Vector3(0.02109f, 0.07088f, 0.03712f), new Vector3(11f, 0f, 0f), UspMagazineColor, material, layer);
            BoxColor(gun.Magazine, "MagazineBase", new Vector3(0f, -0.03966f, -0.00675f), new Vector3(0.027f, 0.00928f, 0.04725f), UspFrameGrooveColor, material, layer);

            // This anchor at the root origin groups palm, fingers and thumb. Only its index-finger
            // child is exposed as gun.RightHand, with RightHandHome as that child's rest position.
            var rightHand = NewAnchor(t, "RightHand", Vector3.zero, layer);
            BoxRot(rightHand, "PalmOfRightHand", new Vector3(0f, -0.03435f, -0.01039f), new Vector3(0.05231f, 0.06244f, 0.04472f), new Vector3(11f, 0f, 0f), 8, material, layer);
            BoxRot(rightHand, "FingersOfRightHand", new Vector3(0f, -0.05553f, 0.01902f), new Vector3(0.05231f, 0.03206f, 0.02109f), new Vector3(11f, 0f, 0f), 8, material, layer);
            Box(rightHand, "ThumbOfRightHand", new Vector3(-0.01772f, -0.01856f, 0.01097f), new Vector3(0.00928f, 0.00928f, 0.03881f), 8, material, layer);
            gun.RightHandHome = new Vector3(0.00759f, -0.03206f, 0.02489f);
            gun.RightHand = NewAnchor(rightHand, "IndexOfRightHand", gun.RightHandHome, layer);
            Box(gun.RightHand, "IndexPadOfRightHand", Vector3.zero, new Vector3(0.01181f, 0.00844f, 0.03628f), 8, material, layer);

            // The support hand adds a -12 degree roll about Z on top of the grip's 11-degree tilt.
            gun.LeftHandHome = new Vector3(-0.027f, -0.05231f, 0.00506f);
            gun.LeftHand = NewAnchor(t, "LeftHand", gun.LeftHandHome, layer);
            BoxRot(gun.LeftHand, "SupportHand", Vector3.zero, new Vector3(0.054f, 0.06413f, 0.06075f), new Vector3(11f, 0f, -12f), 8, material, layer);
            BoxRot(gun.LeftHand, "ThumbOfSupportHand", new Vector3(0.00844f, 0.027f, 0.03713f), new Vector3(0.01013f, 0.00844f, 0.03713f), new Vector3(-8f, 0f, 0f), 8, material, layer);

            BoxColor(t, "SlideStopLever", new Vector3(-0.01266f, -0.01181f, 0.01941f), new Vector3(0.00253f, 0.00338f, 0.02869f), PistolTriggerColor, material, layer);

            Box(t, "BarrelTube", new Vector3(0f, 0f, 0.07214f), new Vector3(0.01266f, 0.01266f, 0.09366f), PistolBareSteel, material, layer);
            // tip starts as the bare barrel's front z. With the suppressor bit set,
            // BuildSuppressor builds from that z and returns a new front z, which then places
            // Muzzle and MuzzleTip; without it both stay at 0.11981.
            float tip = 0.11981f;
            if (Has(mask, AttachmentBits.Suppressor)) tip = BuildSuppressor(t, gun, new Vector3(0f, 0f, tip), true, material, layer);
            gun.Muzzle = NewAnchor(t, "Muzzle", new Vector3(0f, 0f, tip), layer);
            // MuzzleTip sits SightHeight above Muzzle at the same z, on the sight line at the
            // muzzle.
            gun.MuzzleTip = NewAnchor(t, "MuzzleTip", new Vector3(0f, gun.SightHeight, tip), layer);
            gun.Ejection = NewAnchor(t, "EjectionPort", new Vector3(0.01181f, 0.00253f, 0.08269f), layer);

            // The hip depth reuses Mp5IronsAdsZ; rotations here are Euler degrees.
            gun.Hip = new GunPose(new Vector3(0.115f, -0.120f, Mp5IronsAdsZ), new Vector3(2f, -4f, -4f));
            // ADS drops the root by SightHeight so the sight line meets the parent's origin
            // height: y is -0.01561 for the USP and -0.02025 for the Desert Eagle.
            gun.Ads = new GunPose(new Vector3(0f, -gun.SightHeight, 0.390f), Vector3.zero);
            gun.Sprint = new GunPose(new Vector3(0.15f, -0.09f, 0.28f), new Vector3(-18f, 28f, -22f));
            return gun;
        }

        /// <summary>A Desert Eagle with its default attachments.</summary>
        public static GunModel BuildDesertEagle(Transform parent, Material material, int layer)
        {
            // Fills in the Desert Eagle's default attachment mask from AttachmentDefs and defers
            // to the full overload.
            return BuildDesertEagle(parent, material, layer,
                AttachmentDefs.DefaultMask(WeaponId.DesertEagle));
        }

        /// <summary>
        /// Follows the USP layout with these differences: no suppressor check, a fixed muzzle,
        /// barrel and front sight on the root rather than the slide, and the right thumb rather
        /// than the index finger exposed as RightHand.
        /// </summary>
        public static GunModel BuildDesertEagle(Transform parent, Material material, int layer, int mask)
        {
            var gun = new GunModel();
            gun.Mask = mask;
            gun.Root = NewRoot("Viewmodel DesertEagle", parent, layer);
            gun.Kind = WeaponKind.Pistol;
            gun.SightHeight = 0.02025f;
            gun.CanAds = true;
            gun.RecoilScale = 1.6f;
            Transform t = gun.Root;

            gun.CyclePartHome = Vector3.zero;
            // Longer slide travel than the USP (0.03206 against 0.027), with RecoilScale 1.6
            // against 1.2.
            gun.CycleTravel = 0.03206f;
            gun.CyclePart = NewAnchor(t, "SlideAssembly", gun.CyclePartHome, layer);
            Transform cp = gun.CyclePart;

            BoxColor(cp, "Slide", new Vector3(0f, -0.02869f, 0.05738f), new Vector3(0.027f, 0.03712f, 0.2025f), DeagleSlideColor, material, layer);
            BoxColor(cp, "SlideTopBevel", new Vector3(0f, -0.00675f, 0.05738f), new Vector3(0.01772f, 0.00675f, 0.2025f), DeagleSlideColor, material, layer);
            BoxColor(cp, "SlideRearDeck", new Vector3(0f, 0.0038f, 0.00591f), new Vector3(0.02363f, 0.01603f, 0.09956f), DeagleSlideColor, material, layer);
            BoxColor(cp, "SlideSerrations", new Vector3(0f, -0.02869f, -0.0135f), new Vector3(0.02784f, 0.03712f, 0.054f), DeagleSerrationColor, material, layer);
            // Eight grooves spaced 0.00675 apart, from z -0.038812 to 0.008438.
            BoxColor(cp, "SlideGroove1", new Vector3(0f, -0.022781f, -0.038812f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove2", new Vector3(0f, -0.022781f, -0.032062f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove3", new Vector3(0f, -0.022781f, -0.025312f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove4", new Vector3(0f, -0.022781f, -0.018562f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove5", new Vector3(0f, -0.022781f, -0.011812f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove6", new Vector3(0f, -0.022781f, -0.005062f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove7", new Vector3(0f, -0.022781f, 0.001688f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "SlideGroove8", new Vector3(0f, -0.022781f, 0.008438f), new Vector3(0.02869f, 0.023625f, 0.00253f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "EjectionPortCut", new Vector3(0.013922f, -0.02025f, 0.042188f), new Vector3(0.00253f, 0.018563f, 0.052313f), DeagleRailColor, material, layer);

            // Barrel, rail, muzzle block and front sight ramp are children of t, so they stay
            // fixed while the slide moves; only the rear sight base rides on cp.
            BoxColor(t, "Barrel", new Vector3(0f, 0f, 0.11559f), new Vector3(0.02025f, 0.02025f, 0.14175f), DeagleBarrelColor, material, layer);
            BoxColor(t, "BarrelRail", new Vector3(0f, 0.01266f, 0.11812f), new Vector3(0.01688f, 0.00506f, 0.12656f), DeagleRailColor, material, layer);
            BoxColor(t, "MuzzleBlock", new Vector3(0f, 0f, 0.17888f), new Vector3(0.02278f, 0.02531f, 0.01519f), DeagleBarrelColor, material, layer);
            BoxColor(cp, "RearSightBase", new Vector3(0f, 0.01477f, -0.03544f), new Vector3(0.02194f, 0.00928f, 0.02531f), DeagleSlideColor, material, layer);
            BoxColor(t, "FrontSightRamp", new Vector3(0f, 0.0135f, 0.16706f), new Vector3(0.00844f, 0.00675f, 0.01688f), DeagleBarrelColor, material, layer);
            BoxColor(t, "Hammer", new Vector3(0f, 0f, -0.04894f), new Vector3(0.010125f, 0.023625f, 0.0135f), DeagleFrameColor, material, layer);
            BoxColor(t, "Beavertail", new Vector3(0f, -0.02616f, -0.04725f), new Vector3(0.02194f, 0.032063f, 0.01856f), DeagleFrameColor, material, layer);
            BoxColor(t, "Backstrap", new Vector3(0f, -0.068766f, -0.035859f), new Vector3(0.021938f, 0.061594f, 0.022781f), DeagleFrameColor, material, layer);
            BoxColor(t, "SafetyLeverLeft", new Vector3(-0.01392f, -0.01603f, -0.01688f), new Vector3(0.00253f, 0.00844f, 0.02869f), DeagleGripPanelColor, material, layer);
            BoxColor(t, "SafetyLeverRight", new Vector3(0.01392f, -0.01603f, -0.01688f), new Vector3(0.00253f, 0.00844f, 0.02869f), DeagleGripPanelColor, material, layer);
            BoxColor(t, "SafetyDotLeft", new Vector3(-0.01392f, -0.01603f, -0.03544f), new Vector3(0.00253f, 0.00338f, 0.00338f), DeagleFrameColor, material, layer);
            BoxColor(t, "SafetyDotRight", new Vector3(0.01392f, -0.01603f, -0.03544f), new Vector3(0.00253f, 0.00338f, 0.00338f), DeagleFrameColor, material, layer);
            BoxColor(t, "FrameDustCover", new Vector3(0f, -0.04725f, 0.0405f), new Vector3(0.02742f, 0.027f, 0.16538f), DeagleFrameColor, material, layer);
            BuildLaserModuleIfFitted(t, gun, mask, new Vector3(PistolLaserOffsetX, -0.06025f - PistolLaserModuleSize.y * 0.5f, 0.1082f), true, material, layer);
            BoxColor(t, "TriggerGuardFront", new Vector3(0f, -0.07594f, 0.05738f), new Vector3(0.02025f, 0.03713f, 0.01013f), DeagleFrameColor, material, layer);
            BoxColor(t, "TriggerGuardBow", new Vector3(0f, -0.09197f, 0.02953f), new Vector3(0.02025f, 0.00844f, 0.05906f), DeagleFrameColor, material, layer);
            BoxColor(t, "Trigger", new Vector3(0f, -0.06919f, 0.03713f), new Vector3(0.00675f, 0.01856f, 0.00675f), PistolTriggerColor, material, layer);
            PistolBoxRot(t, "Grip", new Vector3(0f, -0.07425f, -0.01181f), new Vector3(0.026156f, 0.07088f, 0.04894f), new Vector3(20f, 0f, 0f), DeagleFrameColor, material, layer);
            PistolBoxRot(t, "GripPanelLeft", new Vector3(-0.01392f, -0.07931f, -0.01181f), new Vector3(0.00253f, 0.05231f, 0.03713f), new Vector3(20f, 0f, 0f), DeagleGripPanelColor, material, layer);
            PistolBoxRot(t, "GripPanelRight", new Vector3(0.01392f, -0.07931f, -0.01181f), new Vector3(0.00253f, 0.05231f, 0.03713f), new Vector3(20f, 0f, 0f), DeagleGripPanelColor, material, layer);

            BuildIronSights(cp, gun,
                0.16706f, new Vector3(0.00506f, 0.00759f, 0.00675f), -0.03544f,
                new Vector3(0.00591f, 0.00338f, 0.00844f), 0.00591f, 9, material, layer);
            // BuildIronSights puts both posts under cp; this moves the front post to the root so
            // it stays with the barrel. SetParent with false keeps the local position values, and
            // cp sits at zero, so the post keeps its place. Find returns null when no child has
            // that name, so this depends on the name BuildIronSights gives the post.
            Transform frontPost = cp.Find("FrontSightPost");
            frontPost.SetParent(t, false);

            // Grip-well magazine on its own anchor, like the USP's.
            gun.MagazineHome = new Vector3(0f, -0.07425f, -0.01181f);
            gun.Magazine = NewAnchor(t, "Magazine", gun.MagazineHome, layer);
            // Body and base both tilt 20 degrees to match the grip.
            PistolBoxRot(gun.Magazine, "MagazineBody", Vector3.zero, new Vector3(0.02363f, 0.07088f, 0.03544f), new Vector3(20f, 0f, 0f), DeagleMagazineColor, material, layer);
            PistolBoxRot(gun.Magazine, "MagazineBase", new Vector3(0f, -0.034635f, -0.012606f), new Vector3(0.031901f, 0.007088f, 0.038984f), new Vector3(20f, 0f, 0f), DeagleMagazineColor, material, layer);

            // The index finger here is a fixed box; the thumb is the anchored, exposed part.
            var rightHand = NewAnchor(t, "RightHand", Vector3.zero, layer);
            BoxRot(rightHand, "PalmOfRightHand", new Vector3(0f, -0.0674f, -0.01551f), new Vector3(0.05569f, 0.05738f, 0.04725f), new Vector3(20f, 0f, 0f), 8, material, layer);
            BoxRot(rightHand, "FingersOfRightHand", new Vector3(0f, -0.09894f, 0.01071f), new Vector3(0.05569f, 0.01603f, 0.02362f), new Vector3(20f, 0f, 0f), 8, material, layer);
            Box(rightHand, "IndexOfRightHand", new Vector3(0.00802f, -0.07045f, 0.0232f), new Vector3(0.01266f, 0.00928f, 0.03966f), 8, material, layer);
            gun.RightHandHome = new Vector3(-0.01898f, -0.04219f, -0.00127f);
            gun.RightHand = NewAnchor(rightHand, "ThumbOfRightHand", gun.RightHandHome, layer);
            Box(gun.RightHand, "ThumbPadOfRightHand", Vector3.zero, new Vector3(0.01013f, 0.01013f, 0.03966f), 8, material, layer);

            gun.LeftHandHome = new Vector3(-0.02869f, -0.09197f, 0.00422f);
            gun.LeftHand = NewAnchor(t, "LeftHand", gun.LeftHandHome, layer);
            BoxRot(gun.LeftHand, "SupportHand", Vector3.zero, new Vector3(0.05569f, 0.0675f, 0.06413f), new Vector3(20f, 0f, -12f), 8, material, layer);
            BoxRot(gun.LeftHand, "ThumbOfSupportHand", new Vector3(0.00928f, 0.02038f, 0.0354f), new Vector3(0.01013f, 0.01013f, 0.0285f), new Vector3(-8f, 0f, 0f), 8, material, layer);

            BoxColor(t, "MagCatch", new Vector3(-0.01434f, -0.054f, 0.02363f), new Vector3(0.00253f, 0.00675f, 0.00675f), PistolTriggerColor, material, layer);
            BoxColor(t, "BarrelChamber", new Vector3(0f, 0.00042f, 0.03206f), new Vector3(0.01688f, 0.01941f, 0.027f), DeagleBarrelColor, material, layer);
            // Muzzle z 0.18647 is the muzzle block's front face: its centre 0.17888 plus half its
            // 0.01519 depth gives 0.186475.
            gun.Muzzle = NewAnchor(t, "Muzzle", new Vector3(0f, 0f, 0.18647f), layer);
            gun.MuzzleTip = NewAnchor(t, "MuzzleTip", new Vector3(0f, gun.SightHeight, 0.18647f), layer);
            gun.Ejection = NewAnchor(t, "EjectionPort", new Vector3(0.01434f, -0.01013f, 0.05738f), layer);

            gun.Hip = new GunPose(new Vector3(0.118f, -0.122f, Mp5IronsAdsZ), new Vector3(2f, -4f, -4f));
            gun.Ads = new GunPose(new Vector3(0f, -gun.SightHeight, 0.380f), Vector3.zero);
            gun.Sprint = new GunPose(new Vector3(0.155f, -0.09f, 0.28f), new Vector3(-18f, 28f, -22f));
            return gun;
        }

        /// <summary>
        /// A combat knife: a dark steel blade in the right hand, no sights and no barrel, so it
        /// never ADSs and has no sight height. The carve anchors are absent — the knife has no
        /// moving parts.
        /// </summary>
        public static GunModel BuildKnife(Transform parent, Material material, int layer)
        {
            // Builds the knife. Mask is not set and no CyclePart, Magazine or RightHand anchor is
            // created, so those fields keep their defaults.
            var gun = new GunModel();
            gun.Root = NewRoot("Viewmodel Knife", parent, layer);
            gun.Kind = WeaponKind.Knife;
            gun.SightHeight = 0f;
            gun.CanAds = false;
            gun.RecoilScale = 0f;            // nothing to recoil against
            Transform t = gun.Root;

            // The blade spans z 0.02 to 0.18; the 45-degree tip box centred at 0.192 overlaps its
            // front end.
            Box(t, "Blade", new Vector3(0f, 0.005f, 0.1f), new Vector3(0.012f, 0.032f, 0.16f), Gunmetal, material, layer);
            BoxRot(t, "BladeTip", new Vector3(0f, 0.005f, 0.192f), new Vector3(0.012f, 0.023f, 0.023f), new Vector3(45f, 0f, 0f), Gunmetal, material, layer); // tapers the point
            Box(t, "Guard", new Vector3(0f, 0f, 0.012f), new Vector3(0.055f, 0.014f, 0.016f), 9, material, layer);
            Box(t, "Handle", new Vector3(0f, -0.006f, -0.055f), new Vector3(0.026f, 0.03f, 0.12f), 6, material, layer);
            Box(t, "Pommel", new Vector3(0f, -0.008f, -0.122f), new Vector3(0.03f, 0.034f, 0.018f), 9, material, layer);
            // The right hand is a plain box rather than an anchor, so gun.RightHand is left unset.
            Box(t, "RightHand", new Vector3(0f, -0.008f, -0.055f), new Vector3(0.055f, 0.07f, 0.08f), 8, material, layer);

            gun.LeftHandHome = new Vector3(-0.1f, -0.07f, 0.02f);
            gun.LeftHand = NewAnchor(t, "LeftHand", gun.LeftHandHome, layer);
            BoxRot(gun.LeftHand, "SupportHand", Vector3.zero, new Vector3(0.055f, 0.065f, 0.075f), new Vector3(0f, 18f, -14f), 8, material, layer);

            // With no muzzle, tip or ejection anchors, code reading these fields must handle null
            // for the knife.
            gun.Muzzle = null;
            gun.MuzzleTip = null;
            gun.Ejection = null;
            // Ready pose: blade held beside the right shoulder, point forward.
            gun.Hip = new GunPose(new Vector3(0.15f, -0.15f, 0.32f), new Vector3(-8f, -20f, 18f));
            // Because Ads copies Hip, blending toward ADS leaves the knife where it is.
            gun.Ads = gun.Hip;                                      // knives never ADS
            gun.Sprint = new GunPose(new Vector3(0.18f, -0.09f, 0.26f), new Vector3(-24f, 32f, -18f));
            return gun;
        }

        /// <summary>
        /// Hides the AR optic's tube walls and shows the own-view detail. Returns false when the
        /// gun has no own-view ring.
        /// </summary>
        public static bool ShowArOwnViewRing(GunModel gun)
        {
            // Transform.Find with a plain name searches only Root's direct children, so the ring
            // marker, walls and detail must sit directly under Root. A null gun, null root or
            // missing marker returns false before anything changes.
            if (gun == null || gun.Root == null
                || gun.Root.Find("SightRingOwnTop") == null) return false;
            // Each listed wall that exists is hidden; names absent on this gun are skipped. The
            // activeSelf checks make repeat calls change nothing after the first, while still
            // returning true.
            for (int i = 0; i < ArTubeRingWalls.Length; i++)
            {
                Transform wall = gun.Root.Find(ArTubeRingWalls[i]);
                if (wall != null && wall.gameObject.activeSelf) wall.gameObject.SetActive(false);
            }
            // The detail is shown only if present and hidden; a missing detail does not change the
            // return value.
            Transform detail = gun.Root.Find(ArOwnViewDetailName);
            if (detail != null && !detail.gameObject.activeSelf) detail.gameObject.SetActive(true);
            return true;
        }

        /// <summary>
        /// Builds ring walls inside the optic tube around its window, centred at sight height, plus
        /// an optional foot down toward the mount base. Whenever a computed size is not positive it
        /// returns early, leaving whatever was already built.
        /// </summary>
        static void BuildArOwnViewRing(Transform t, GunModel gun, in OpticSpec optic, float railTopY,
            float opticZ, Material material, int layer)
        {
            // A 0.0001 clearance applied on each side keeps ring faces off the optic's own faces.
            float gap = 0.0001f;
            // The wall is capped so that it plus a gap on each side fits inside TubeWall: a
            // TubeWall of 0.002 allows at most 0.0018. A TubeWall of 0.0002 or less leaves no wall
            // and nothing is built.
            float wall = Mathf.Min(ArOwnViewRingWall, optic.TubeWall - 2f * gap);
            if (wall <= 0f) return;
            float sightHeight = gun.SightHeight;
            // Half sizes are half the window plus the gap, so inner faces sit just outside the
            // opening: a 0.02-wide window gives halfWidth 0.0101.
            float halfWidth = optic.WindowWidth * 0.5f + gap;
            float halfHeight = optic.WindowHeight * 0.5f + gap;
            // The front sits a gap behind the clear aperture; frameFaceZ lies back from the
            // aperture by the shorter of frame depth and tube length, less a gap.
            float frontZ = optic.ClearApertureZ(opticZ) - gap;
            float frameFaceZ = optic.ClearApertureZ(opticZ) - Mathf.Min(optic.FrameDepth, optic.TubeLength) + gap;
            // The back end is whichever is further forward: the frame face, or
            // ArOwnViewRingBehindLens behind the lens. So the ring never runs behind the frame
            // face.
            float backZ = Mathf.Max(frameFaceZ, optic.LensZ(opticZ) - ArOwnViewRingBehindLens);
            // For example, frontZ 0.20 and backZ 0.17 give an extent of 0.03 centred at z 0.185.
            float extent = frontZ - backZ;
            if (extent <= 0f) return;
            // wall is passed three times, so every side uses the same thickness.
            BuildOpticWalls(t, ArOwnViewRingPrefix, sightHeight, (frontZ + backZ) * 0.5f,
                halfWidth, halfHeight, wall, wall, wall, extent, material, layer);
            // The foot is only built when mount height, base width and base length are all
            // positive.
            if (optic.MountHeight <= 0f || optic.BaseWidth <= 0f || optic.BaseLength <= 0f) return;
            // The base top sits MountHeight above the rail; the bottom is at most 0.001 below that
            // top but never lower than a gap above the rail. Rail 0.05 and mount 0.0005 give top
            // 0.0505 and bottom max(0.0501, 0.0495) = 0.0501.
            var baseTopY = railTopY + optic.MountHeight;
            var baseBottomY = Mathf.Max(railTopY + gap, baseTopY - 0.001f);
            // belowTubeY is half a wall below the ring's lower inner edge.
            var belowTubeY = sightHeight - halfHeight - wall * 0.5f;
            var baseHalfWidth = optic.BaseWidth * 0.5f - gap;
            // The foot is one gap shorter at each end than the ring, and one gap narrower on each
            // side than the base.
            var baseLength = extent - 2f * gap;
            if (baseLength <= 0f) return;
            // The foot is centred between baseBottomY and belowTubeY, spans that height, and
            // shares the ring's z centre.
            MountBox(t, ArOwnViewRingPrefix + "Foot", new Vector3(0f, (baseBottomY + belowTubeY) * 0.5f, (frontZ + backZ) * 0.5f),
                new Vector3(2f * baseHalfWidth, belowTubeY - baseBottomY, baseLength), optic, material, layer);
        }
    }
}
