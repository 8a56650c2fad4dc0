using UnityEngine;
using Solrivio.Sim;
using static Solrivio.Game.Palette;

namespace Solrivio.Game
{
    /// <summary>
    /// Procedural first-person gun meshes, built from scaled boxes that share one material.
    ///
    /// Geometry convention: the barrel runs along +Z away from the camera, +Y is up. Each attachment is a
    /// separate module, so the kit changes the silhouette: optic, vertical grip, flash hider, suppressor
    /// and laser block each toggle independently. A fitted suppressor replaces the drawn flash hider.
    /// </summary>
    public static partial class GunModels
    {
        /// <summary>
        /// Builds the rifle for the given attachment mask and requested sight. Exactly one sight
        /// module is built: holo, 2.5x scope, reflex, or the rail iron sights when none of those
        /// applies.
        /// </summary>
        private static GunModel BuildAr15Sighted(Transform parent, Material material, int layer, int mask, SightKind sight)
        {
            // Top face of the receiver rail below: centre 0.0236 plus half of its 0.0059 height
            // gives 0.02655. Every sight mount and the sight height are measured from it.
            const float railTopY = 0.02655f;

            // The mask is resolved before any bit is tested, so every flag below and gun.Mask
            // describe the same final kit.
            mask = ResolveKit(WeaponId.Ar15, mask);
            bool hasOptic = Has(mask, AttachmentBits.Optic);
            SightKind fitted = FittedSight(WeaponId.Ar15, mask, sight);
            bool holo = fitted == SightKind.Holo;
            bool midScope = fitted == SightKind.Scope2_5;
            bool reflex = hasOptic && !holo && !midScope;
            bool aimedThroughGlass = reflex | holo;
            bool suppressed = Has(mask, AttachmentBits.Suppressor);
            bool gripped = Has(mask, AttachmentBits.Grip);

            var gun = new GunModel();
            gun.Root = NewRoot("Viewmodel AR15", parent, layer);
            gun.Kind = WeaponKind.Rifle;
            gun.CanAds = true;
            gun.RecoilScale = 1f;
            gun.Mask = mask;
            Transform root = gun.Root;

            // Upper receiver, walled around the ejection port.
            BoxColor(root, "Receiver", new Vector3(-0.001675f, 0.0042f, 0.0798f),
                new Vector3(0.02875f, 0.0388f, 0.1962f), ArAnodised, material, layer);
            // The side wall is split around the port. The rear wall spans about z -0.018 to 0.075,
            // the sills 0.073 to 0.126 and the front wall 0.125 to 0.178. The pieces overlap by
            // about a millimetre so no seam shows, and the sills close the opening above and
            // below.
            BoxColor(root, "ReceiverWallRear", new Vector3(0.014375f, 0.0042f, 0.02811f),
                new Vector3(0.00335f, 0.0388f, 0.09281f), ArAnodised, material, layer);
            BoxColor(root, "ReceiverWallFront", new Vector3(0.014375f, 0.0042f, 0.15152f),
                new Vector3(0.00335f, 0.0388f, 0.05276f), ArAnodised, material, layer);
            BoxColor(root, "PortSillTop", new Vector3(0.014375f, 0.0173f, 0.09983f),
                new Vector3(0.00335f, 0.0126f, 0.05263f), ArAnodised, material, layer);
            BoxColor(root, "PortSillBottom", new Vector3(0.014375f, -0.0106f, 0.09983f),
                new Vector3(0.00335f, 0.0092f, 0.05263f), ArAnodised, material, layer);
            // Dark interior face set just inside the wall plane, so the opening between the sills
            // reads as a hole.
            Box(root, "EjectionPortInterior", new Vector3(0.0129f, 0.0025f, 0.09983f),
                new Vector3(0.0008f, 0.019f, 0.05263f), 9, material, layer);
            BoxColor(root, "PicatinnyRail", new Vector3(0f, 0.0236f, 0.09123f),
                new Vector3(0.0177f, 0.0059f, 0.18615f), ArAnodised, material, layer);
            BoxColor(root, "LowerReceiver", new Vector3(0f, -0.0226f, 0.0261f),
                new Vector3(0.0253f, 0.0515f, 0.0887f), ArAnodised, material, layer);
            BoxColor(root, "Magwell", new Vector3(0f, -0.0295f, 0.1253f),
                new Vector3(0.0253f, 0.0633f, 0.1098f), ArAnodised, material, layer);

            // Bolt carrier, seen through the ejection port and cycled on each shot.
            gun.CyclePartHome = new Vector3(0.0146f, 0.0025f, 0.16564f);
            gun.CycleTravel = 0.0759f;
            gun.CyclePart = NewAnchor(root, "BoltCarrierGroup", gun.CyclePartHome, layer);
            Box(gun.CyclePart, "BoltFace", new Vector3(0f, 0f, -0.00759f),
                new Vector3(0.0022f, 0.018f, 0.01519f), RifleActionSteel, material, layer);
            BoxColor(gun.CyclePart, "BoltCarrier", new Vector3(0f, 0f, -0.05527f),
                new Vector3(0.0022f, 0.018f, 0.08016f), ArPhosphate, material, layer);

            BoxColor(root, "ChargingHandleLatch", new Vector3(0f, 0.0194f, -0.0116f),
                new Vector3(0.0253f, 0.0101f, 0.0211f), ArAnodised, material, layer);
            BoxColor(root, "BrassDeflector", new Vector3(0.0185f, 0.0034f, 0.0619f),
                new Vector3(0.0059f, 0.0186f, 0.0253f), ArAnodised, material, layer);
            BoxColor(root, "BoltCatch", new Vector3(-0.0138f, -0.025f, 0.096f),
                new Vector3(0.0042f, 0.0186f, 0.0118f), ArPhosphate, material, layer);
            // The delta ring closes the gap between the receiver front and the handguard, which
            // starts at z 0.184.
            BoxColor(root, "DeltaRing", new Vector3(0f, 0f, 0.1884f),
                new Vector3(0.054f, 0.054f, 0.0228f), ArPhosphate, material, layer);

            // Handguard with its top rail and three rail ribs underneath.
            Transform handguard = BoxColor(root, "Handguard", new Vector3(0f, 0f, 0.2644f),
                new Vector3(0.0506f, 0.0506f, 0.1603f), ArPolymer, material, layer);
            Transform handguardRail = BoxColor(root, "HandguardRail", new Vector3(0f, 0.0241f, 0.2644f),
                new Vector3(0.0177f, 0.0051f, 0.1603f), ArAnodised, material, layer);
            BoxColor(root, "HandguardRib1", new Vector3(0f, -0.027f, 0.1967f),
                new Vector3(0.0523f, 0.0051f, 0.0169f), ArAnodised, material, layer);
            BoxColor(root, "HandguardRib2", new Vector3(0f, -0.027f, 0.2644f),
                new Vector3(0.0523f, 0.0051f, 0.0169f), ArAnodised, material, layer);
            BoxColor(root, "HandguardRib3", new Vector3(0f, -0.027f, 0.3318f),
                new Vector3(0.0523f, 0.0051f, 0.0169f), ArAnodised, material, layer);

            // The laser block is looked up by name afterwards so it can be hidden while aiming
            // through glass, where it would otherwise show inside the window.
            BuildLaserModuleIfFitted(root, gun, mask, new Vector3(-0.0333f, -0.005f, 0.336f), false, material, layer);
            if (aimedThroughGlass)
            {
                HideInOwnViewWhileAimed(gun, root.Find("LaserModule"));
                HideInOwnViewWhileAimed(gun, root.Find("LaserLens"));
            }

            // The optic spec is built even for iron sights. Sight height, lens depth and the
            // legacy eye distance all come from it and are used in every branch.
            OpticSpec optic = OpticSpec.Tube(0.0074999984f, 0.41f, 0.35f);
            optic.WindowWidth = 0.041f;
            optic.WindowHeight = 0.041f;
            optic.TubeLength = 0.0759f;
            optic.BaseWidth = 0.024f;
            optic.BaseLength = 0.0632f;
            optic.SetAimedMountColor(ArPhosphate);

            float sightHeight = optic.SightHeightOn(railTopY);
            float lensZ = optic.ClearApertureZ(ArScopeZ);
            // Eye distance at which half the window height is framed for the optic's glass target,
            // measured at the clear-aperture depth.
            float opticAdsZ = OpticAds.Z(optic.WindowHeight * 0.5f, lensZ, optic.GlassTarget);
            // With an optic the front tower tops out in the lower third of the window, as seen from the eye.
            float lowerThirdY = sightHeight - optic.WindowHeight * 0.5f / 3f
                * OpticAds.EyeToLens(opticAdsZ, 0.3614f) / OpticAds.EyeToLens(opticAdsZ, lensZ);
            float towerTopY = hasOptic ? lowerThirdY : sightHeight - ArIronsTowerBelowSight;

            // Front sight: base, two legs and the tower the post rises from.
            Transform frontBase = BoxColor(root, "FrontSightBase", new Vector3(0f, 0.011f, 0.3614f),
                new Vector3(0.0211f, 0.0211f, 0.0464f), ArPhosphate, material, layer);
            // The tower is 0.01 tall, centred 0.005 under its top, so its bottom is top minus
            // 0.01. The legs stop 2 mm above that to sink into the tower. They start at 0.01985,
            // below the base top at 0.02165, so they sink into the base too.
            float towerBaseY = towerTopY - 0.01f + 0.002f;
            float legHeight = towerBaseY - 0.01985f;
            float legCentreY = (towerBaseY + 0.01985f) * 0.5f;
            Transform legRear = BoxColor(root, "FrontSightLegRear", new Vector3(0f, legCentreY, 0.3427f),
                new Vector3(0.0186f, legHeight, 0.0101f), ArPhosphate, material, layer);
            Transform legFront = BoxColor(root, "FrontSightLegFront", new Vector3(0f, legCentreY, 0.379f),
                new Vector3(0.0186f, legHeight, 0.0101f), ArPhosphate, material, layer);
            Transform tower = BoxColor(root, "FrontSightTower", new Vector3(0f, towerTopY - 0.005f, 0.3614f),
                new Vector3(0.0152f, 0.01f, 0.0464f), ArPhosphate, material, layer);
            // Through glass, the full-height tower and legs would show in the window, so they are
            // hidden while aimed.
            if (aimedThroughGlass)
            {
                HideInOwnViewWhileAimed(gun, tower);
                HideInOwnViewWhileAimed(gun, legRear);
                HideInOwnViewWhileAimed(gun, legFront);
            }

            float halfWindow = optic.WindowHeight * 0.5f;
            // The base's front face is 0.3614 + 0.0232 - 0.0001 ≈ 0.3845. The cut height is taken
            // there, then lowered another 0.8 mm so the cut edge stays under the sight line.
            float baseFrontZ = frontBase.localPosition.z + frontBase.localScale.z * 0.5f - 0.0001f;
            float baseCutY = ArStandInCutY(sightHeight, halfWindow, opticAdsZ, lensZ, baseFrontZ) - 0.0008f;
            float postFootY = baseCutY - 0.0015f;
            // The tip is evaluated at z 0.3815, the front face of the 5 mm post centred at 0.379.
            // It is scaled by the same eye-distance ratio as the tower top.
            float postTipY = sightHeight - halfWindow * ArPostTipBelowCentre
                * OpticAds.EyeToLens(opticAdsZ, 0.3815f) / OpticAds.EyeToLens(opticAdsZ, lensZ);

            // The holo spec follows the same sight height and legacy eye values, so swapping
            // optics keeps the bore-to-sight offset. Its frame sits half its depth behind the lens
            // depth.
            HoloSpec holoSpec = HoloSpec.ForSightHeight(sightHeight, railTopY, optic.EyeToLensLegacy, optic.AdsZLegacy);
            holoSpec.SetAimedMountColor(ArPhosphate);
            float holoZ = lensZ - holoSpec.FrameDepth * 0.5f;
            float holoAdsZ = holoSpec.AdsZ(holoZ);

            // The aimed stand-ins are cut against whichever window the eye looks through.
            float cutHalfWindow = holo ? holoSpec.WindowHeight * 0.5f : halfWindow;
            float cutAdsZ = holo ? holoAdsZ : opticAdsZ;
            float baseAimedCutY = holo
                ? ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, baseFrontZ) - 0.0008f
                : baseCutY;

            // The optic post runs from just under the base cut to the derived tip at z 0.379. The
            // iron post is centred at the midpoint of its foot and sightHeight with a height equal
            // to their difference, so its top sits exactly at the sight height.
            if (hasOptic)
            {
                BoxColor(root, "FrontSightPost", new Vector3(0f, (postTipY + postFootY) * 0.5f, 0.379f),
                    new Vector3(0.005f, postTipY - postFootY, 0.005f), ArPhosphate, material, layer);
            }
            else
            {
                float ironsPostFootY = towerTopY - ArAimedStandInEyeRise;
                BoxColor(root, "FrontSightPost", new Vector3(0f, (sightHeight + ironsPostFootY) * 0.5f, 0.3614f),
                    new Vector3(0.004f, sightHeight - ironsPostFootY, 0.004f), ArPhosphate, material, layer);
            }

            Transform barrel = BoxColor(root, "Barrel", new Vector3(0f, 0f, 0.431f),
                new Vector3(0.0152f, 0.0152f, 0.173f), ArPhosphate, material, layer);
            Transform flashHider = suppressed ? null : BoxColor(root, "FlashHider", new Vector3(0f, 0f, 0.4964f),
                new Vector3(0.0186f, 0.0186f, 0.0464f), ArPhosphate, material, layer);

            if (aimedThroughGlass)
            {
                // The top faces are backed off 0.1 mm. Each split depth is where a point 0.8 mm
                // above that face meets the window edge, so only the part in front of it needs
                // lowering.
                float railTop = handguardRail.localPosition.y + handguardRail.localScale.y * 0.5f - 0.0001f;
                float handguardTop = handguard.localPosition.y + handguard.localScale.y * 0.5f - 0.0001f;
                float handguardSplitZ = ArStandInCutZ(sightHeight, cutHalfWindow, cutAdsZ, lensZ, handguardTop + 0.0008f);
                float railSplitZ = ArStandInCutZ(sightHeight, cutHalfWindow, cutAdsZ, lensZ, railTop + 0.0008f);
                float handguardFrontZ = handguard.localPosition.z + handguard.localScale.z * 0.5f - 0.0002f;
                float barrelFrontZ = barrel.localPosition.z + barrel.localScale.z * 0.5f - 0.0001f;

                // The rear handguard piece stops at the split with no height cut. The front piece
                // starts ArOwnViewRingBehindLens earlier so the two overlap, and it is cut at the
                // handguard front face. The front piece gets the larger inset so the coincident
                // faces do not flicker.
                ArAimedStandIn(root, gun, handguard, "HandguardAimedRear",
                    float.NegativeInfinity, handguardSplitZ, float.PositiveInfinity, 0.0001f, ArPolymer, material, layer);
                ArAimedStandIn(root, gun, handguard, "HandguardAimedFront",
                    handguardSplitZ - ArOwnViewRingBehindLens, float.PositiveInfinity,
                    ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, handguardFrontZ) - 0.0008f,
                    0.0002f, ArPolymer, material, layer);
                ArAimedStandIn(root, gun, handguardRail, "HandguardRailAimed",
                    float.NegativeInfinity, railSplitZ, float.PositiveInfinity, 0.0001f, ArAnodised, material, layer);
                ArAimedStandIn(root, gun, frontBase, "FrontSightBaseAimed",
                    float.NegativeInfinity, float.PositiveInfinity, baseAimedCutY, 0.0001f, ArPhosphate, material, layer);
                if (flashHider != null)
                {
                    float hiderFrontZ = flashHider.localPosition.z + flashHider.localScale.z * 0.5f - 0.0001f;
                    ArAimedStandIn(root, gun, flashHider, "FlashHiderAimed",
                        float.NegativeInfinity, float.PositiveInfinity,
                        ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, hiderFrontZ) - 0.0008f,
                        0.0001f, ArPhosphate, material, layer);
                }
                ArAimedStandIn(root, gun, barrel, "BarrelAimed",
                    float.NegativeInfinity, float.PositiveInfinity,
                    ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, barrelFrontZ) - 0.0008f,
                    0.0001f, ArPhosphate, material, layer);
            }

            if (holo)
            {
                BuildHoloSight(root, gun, in holoSpec, railTopY, holoZ, material, layer);
                RifleHoloAimedBase(root, gun, in holoSpec, railTopY, holoZ, material, layer);
            }
            else if (midScope)
            {
                BuildMidScope(root, gun, railTopY, ArScopeZ, sightHeight, material, layer);
            }
            else if (reflex)
            {
                BuildReflexOptic(root, gun, in optic, railTopY, ArScopeZ, material, layer);
                BuildArOwnViewRing(root, gun, in optic, railTopY, ArScopeZ, material, layer);
            }
            else
            {
                // gun.SightHeight is assigned here only for the iron branch. The other branches
                // pass gun to their builders, and both the muzzle tip and the aim pose read this
                // value later.
                gun.SightHeight = sightHeight;
                BuildArBuis(root, railTopY, sightHeight, material, layer);
            }

            // The magazine is its own anchor so it can move as one. The lower box is tilted -12
            // degrees against the upper box's -2 to give the curved profile.
            gun.MagazineHome = new Vector3(0f, -0.0872f, 0.1294f);
            gun.Magazine = NewAnchor(root, "Magazine", gun.MagazineHome, layer);
            RifleBoxRot(gun.Magazine, "MagazineUpper", Vector3.zero,
                new Vector3(0.0203f, 0.0844f, 0.0591f), new Vector3(-2f, 0f, 0f), ArMagAluminium, material, layer);
            RifleBoxRot(gun.Magazine, "MagazineLower", new Vector3(0f, -0.0576f, 0.005f),
                new Vector3(0.0203f, 0.0439f, 0.0578f), new Vector3(-12f, 0f, 0f), ArMagAluminium, material, layer);

            BoxColor(root, "TriggerGuard", new Vector3(0f, -0.0726f, 0.0652f),
                new Vector3(0.0203f, 0.0068f, 0.0523f), ArAnodised, material, layer);
            BoxColor(root, "TriggerGuardFront", new Vector3(0f, -0.0678f, 0.0914f),
                new Vector3(0.0203f, 0.0165f, 0.0068f), ArAnodised, material, layer);
            Box(root, "Trigger", new Vector3(0f, -0.0552f, 0.0593f),
                new Vector3(0.0068f, 0.0149f, 0.0059f), 9, material, layer);
            // The grip's 30 degree rake matches the right-hand box below, which sits on the same
            // tilt.
            RifleBoxRot(root, "PistolGrip", new Vector3(0f, -0.0844f, 0.0108f),
                new Vector3(0.027f, 0.1013f, 0.0439f), new Vector3(30f, 0f, 0f), ArPolymer, material, layer);
            BoxColor(root, "Selector", new Vector3(-0.0155f, -0.011f, 0.0133f),
                new Vector3(0.0051f, 0.0135f, 0.0211f), ArPhosphate, material, layer);

            // Buffer tube and collapsing stock.
            BoxColor(root, "BufferTube", new Vector3(0f, 0.0051f, -0.1027f),
                new Vector3(0.0253f, 0.0253f, 0.1688f), ArAnodised, material, layer);
            BoxColor(root, "StockDetentRail", new Vector3(0f, -0.0076f, -0.0301f),
                new Vector3(0.0135f, 0.0068f, 0.0253f), ArAnodised, material, layer);
            BoxColor(root, "StockBody", new Vector3(0f, -0.0312f, -0.147f),
                new Vector3(0.038f, 0.0802f, 0.0843f), ArPolymer, material, layer);
            BoxColor(root, "StockBodyFront", new Vector3(0f, -0.0186f, -0.0741f),
                new Vector3(0.0355f, 0.0574f, 0.0655f), ArPolymer, material, layer);
            BoxColor(root, "Buttplate", new Vector3(0f, -0.0422f, -0.1828f),
                new Vector3(0.038f, 0.1181f, 0.0127f), ArPolymer, material, layer);

            // Hands: the right on the pistol grip, the left under the handguard (further forward with a grip).
            gun.RightHandHome = new Vector3(0f, -0.074f, 0.0108f);
            gun.RightHand = NewAnchor(root, "GripHand", gun.RightHandHome, layer);
            BoxRot(gun.RightHand, "RightHand", Vector3.zero,
                new Vector3(0.055f, 0.075f, 0.075f), new Vector3(30f, 0f, 0f), 8, material, layer);
            // The support hand moves forward by RifleGripHandForward when a vertical grip is
            // fitted, so it lands on the grip rather than the handguard.
            gun.LeftHandHome = new Vector3(0f, 0f, 0.2294f + (gripped ? RifleGripHandForward : 0f));
            gun.LeftHand = NewAnchor(root, "SupportHand", gun.LeftHandHome, layer);
            gun.SupportHandBox = BoxRot(gun.LeftHand, "LeftHand", new Vector3(0f, -0.045f, 0.035f),
                new Vector3(0.055f, 0.08f, 0.07f), new Vector3(-12f, 0f, 0f), 8, material, layer);
            // Records the hand box's starting local offset alongside the aimed tuck.
            gun.SupportHandBoxHome = gun.SupportHandBox.localPosition;
            if (aimedThroughGlass)
            {
                // The support hand drops while aiming through glass, so it stays out of the lower
                // window. Otherwise the tuck is not assigned here.
                gun.SupportHandAimedTuck = new Vector3(0f, -ArSupportHandAimedDrop, 0f);
            }

            if (gripped)
            {
                BuildGrip(root, gun, new Vector3(0f, ArHandguardBellyY, ArGripZ), material, layer);
            }

            // The default muzzle is the flash hider's front face: 0.4964 + 0.0464 / 2 = 0.5196. A
            // suppressor replaces it with the can's returned front depth.
            float muzzleZ = 0.5196f;
            if (suppressed)
            {
                muzzleZ = BuildSuppressor(root, gun, new Vector3(0f, 0f, 0.5175f), false, material, layer);
                if (holo)
                {
                    Transform band = root.Find("SuppressorBand");
                    float bandFrontZ = band.localPosition.z + band.localScale.z * 0.5f - 0.0001f;
                    for (int i = 0; i < ArCanParts.Length; i++)
                    {
                        Transform part = root.Find(ArCanParts[i]);
                        float partFrontZ = part.localPosition.z + part.localScale.z * 0.5f - 0.0001f;
                        Color partColor = ArCanParts[i] == "SuppressorBody" ? Palette.Get(Gunmetal) : Palette.Get(9);
                        if (ArCanParts[i] == "SuppressorBody")
                        {
                            ArAimedStandIn(root, gun, part, "SuppressorBodyAimedRear",
                                float.NegativeInfinity, bandFrontZ,
                                ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, bandFrontZ) - 0.0008f,
                                0.0001f, partColor, material, layer);
                            ArAimedStandIn(root, gun, part, "SuppressorBodyAimedFront",
                                bandFrontZ - ArOwnViewRingBehindLens, float.PositiveInfinity,
                                ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, partFrontZ) - 0.0008f,
                                0.0002f, partColor, material, layer);
                        }
                        else
                        {
                            ArAimedStandIn(root, gun, part, ArCanParts[i] + "Aimed",
                                float.NegativeInfinity, float.PositiveInfinity,
                                ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, partFrontZ) - 0.0008f,
                                0.0001f, partColor, material, layer);
                        }
                    }
                }
                else if (reflex)
                {
                    for (int i = 0; i < ArCanParts.Length; i++)
                    {
                        Transform part = root.Find(ArCanParts[i]);
                        float partFrontZ = part.localPosition.z + part.localScale.z * 0.5f - 0.0001f;
                        Color partColor = ArCanParts[i] == "SuppressorBody" ? Palette.Get(Gunmetal) : Palette.Get(9);
                        ArAimedStandIn(root, gun, part, ArCanParts[i] + "Aimed",
                            float.NegativeInfinity, float.PositiveInfinity,
                            ArStandInCutY(sightHeight, cutHalfWindow, cutAdsZ, lensZ, partFrontZ) - 0.0008f,
                            0.0001f, partColor, material, layer);
                    }
                }
            }

            // Muzzle is at bore height. MuzzleTip is raised by the sight height, so it lies on the
            // sight line above the muzzle.
            gun.Muzzle = NewAnchor(root, "Muzzle", new Vector3(0f, 0f, muzzleZ), layer);
            gun.MuzzleTip = NewAnchor(root, "MuzzleTip", new Vector3(0f, gun.SightHeight, muzzleZ), layer);
            gun.Ejection = NewAnchor(root, "EjectionPort", new Vector3(0.0185f, 0.008f, 0.085f), layer);

            gun.Hip = new GunPose(new Vector3(0.135f, -0.135f, 0.38f), new Vector3(1.5f, -3f, -5f));
            // The eye distance follows the sight: optic framing for reflex, the holo's own value,
            // the mid-scope formula, or the legacy optic value for irons. The aim pose lowers the
            // gun by SightHeight so the sight line meets the camera.
            float adsZ = reflex ? opticAdsZ : optic.AdsZLegacy;
            if (holo)
            {
                adsZ = holoAdsZ;
            }
            else if (midScope)
            {
                adsZ = MidScopeAdsZ(ArScopeZ);
            }
            gun.Ads = new GunPose(new Vector3(0f, -gun.SightHeight, adsZ), Vector3.zero);
            gun.Sprint = new GunPose(new Vector3(0.17f, -0.1f, 0.3f), new Vector3(-16f, 26f, -24f));

            if (reflex)
            {
                BuildArOwnViewDetail(root, railTopY, material, layer);
            }
            return gun;
        }

        /// <summary>
        /// Adds no behaviour of its own: it forwards to BoxCore with an explicit colour and
        /// rotation.
        /// </summary>
        private static Transform SmgBoxColorRot(Transform parent, string name, Vector3 center, Vector3 size,
            Vector3 euler, Color color, Material material, int layer)
        {
            return BoxCore(parent, name, center, size, euler, color, material, layer);
        }

        /// <summary>Eye distance at which the optic's window is framed, for an optic whose loop sits at <paramref name="loopZ"/>.</summary>
        private static float SmgOpticAdsZ(in OpticSpec spec, float loopZ)
        {
            // Uses a local copy, so the ClearApertureZ call cannot alter the caller's spec passed
            // by in. The returned eye distance frames half the window at the clear-aperture depth.
            float halfWindow = spec.WindowHeight * 0.5f;
            OpticSpec copy = spec;
            return OpticAds.Z(halfWindow, copy.ClearApertureZ(loopZ), spec.GlassTarget);
        }

        /// <summary>Height at depth <paramref name="z"/> that appears at the lower third of the optic's window.</summary>
        private static float SmgLowerThirdY(in OpticSpec spec, float railTopY, float adsZ, float lensZ, float z)
        {
            // Both depths are scaled by 0.85 before being added to the eye distance. For example,
            // adsZ 0.1, lensZ 0.2 and z 0.3 give 0.27 and 0.355, a ratio of about 1.315. With a
            // 0.041 window, the point is then 0.0068 × 1.315 ≈ 0.009 below the sight height.
            float depthScale = 0.85f;
            float lensDistance = adsZ + lensZ * depthScale;
            float pointDistance = adsZ + z * depthScale;
            OpticSpec copy = spec;
            return copy.SightHeightOn(railTopY) - spec.WindowHeight / 6f * (pointDistance / lensDistance);
        }

        /// <summary>
        /// A negative mask selects the weapon's default kit. Any other mask keeps only the bits the
        /// weapon allows, so disallowed attachments are dropped rather than rejected.
        /// </summary>
        private static int SmgKit(WeaponId id, int mask) =>
            mask < 0 ? AttachmentDefs.DefaultMask(id) : mask & AttachmentDefs.AllowMask(id);
        /// <summary>
        /// True when the bit's value shares any set bit with the kit.
        /// </summary>
        private static bool SmgHas(int kit, AttachmentBits bit) => (kit & (byte)bit) != 0;

        /// <summary>
        /// The can spans from SmgSuppressorOverlap behind the muzzle to SmgSuppressorLength ahead
        /// of it. A 15 mm adapter and cap close the ends, the body fills between them with 1 mm of
        /// overlap at each end, and the band sits 62% of the way along. Every part shares the 0.006
        /// height offset. It returns the can's front depth as the new muzzle depth.
        /// </summary>
        private static float SmgBuildSuppressor(
            Transform parent, GunModel gun, float muzzleZ, Material material, int layer)
        {
            gun.Suppressed = true;
            float bodyBack = muzzleZ - SmgSuppressorOverlap;
            float bodyFront = muzzleZ + SmgSuppressorLength;
            float bodyIn = bodyBack + 0.015f - 0.001f;
            float bodyOut = bodyFront - 0.015f + 0.001f;
            Box(parent, "SuppressorAdapter", new Vector3(0f, 0.006f, bodyBack + 0.0075f),
                new Vector3(0.018f, 0.018f, 0.015f),
                9, material, layer);
            Box(parent, "SuppressorBody", new Vector3(0f, 0.006f, (bodyIn + bodyOut) * 0.5f),
                new Vector3(SmgSuppressorSide, SmgSuppressorSide, bodyOut - bodyIn),
                Gunmetal, material, layer);
            Box(parent, "SuppressorBand", new Vector3(0f, 0.006f, bodyBack + (bodyFront - bodyBack) * 0.62f),
                new Vector3(0.0293f, 0.0293f, 0.007f),
                9, material, layer);
            Box(parent, "SuppressorCap", new Vector3(0f, 0.006f, bodyFront - 0.0075f),
                new Vector3(0.0233f, 0.0233f, 0.015f),
                9, material, layer);
            return bodyFront;
        }

        private static float SmgBuildGrip(
            Transform parent, GunModel gun, float z, float mountBottomY, Material material, int layer)
        {
            // The 9 mm mount is centred half its height below mountBottomY, then shifted by
            // SuppressorMuzzleAhead. The grip top is set 1 mm above the mount's bottom face so the
            // two overlap.
            float mountY = mountBottomY - 0.0045f + SuppressorMuzzleAhead;
            Box(parent, "GripMount", new Vector3(0f, mountY, z),
                new Vector3(0.024f, 0.009f, SuppressorWidth),
                Gunmetal, material, layer);
            float gripTopY = mountY - 0.0045f + 0.001f;
            gun.Grip = Box(parent, "VerticalGrip",
                new Vector3(0f, gripTopY - 0.0232f, z),
                new Vector3(SmgGripSide, SmgGripHeight, SmgGripSide),
                9, material, layer);
            // The returned height is one SmgGripHeight below the grip top.
            return gripTopY - SmgGripHeight;
        }

        /// <summary>Builds the MP5 with its default kit.</summary>
        public static GunModel BuildMp5(Transform parent, Material material, int layer)
        {
            // -1 asks for the weapon's default attachment kit.
            return BuildMp5(parent, material, layer, -1);
        }

        /// <summary>Builds the MP5 with the given attachment mask (negative for the default kit) and a red-dot sight.</summary>
        public static GunModel BuildMp5(Transform parent, Material material, int layer, int mask)
        {
            // Only the mask varies here. The sight is always the red dot, so other sights need a
            // direct call to BuildMp5Sighted.
            return BuildMp5Sighted(parent, material, layer, mask, SightKind.RedDot);
        }

    }
}
