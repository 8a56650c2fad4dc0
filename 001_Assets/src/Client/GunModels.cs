using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public static partial class GunModels
    {
        /// <summary>
        /// Places every detail box under one anchor called ArOwnViewDetailName, so the whole group
        /// can be switched on and off at once.
        /// </summary>
        private static void BuildArOwnViewDetail(Transform t, float railTopY, Material material, int layer)
        {
            var detail = NewAnchor(t, ArOwnViewDetailName, Vector3.zero, layer);
            for (var i = 0; i < 6; i++)
            {
                // Each of the six ribs is offset along z by ArOwnViewRailRibPitch, with its centre
                // 0.00235 ahead of ribZ. For i = 0 the centre is at z = -0.0014 + 0.00235 =
                // 0.00095.
                var ribZ = -0.0014f + i * ArOwnViewRailRibPitch;
                BoxColor(detail, "OwnDetailRailRib" + i, new Vector3(0f, railTopY, ribZ + 0.00235f),
                    new Vector3(0.0175f, 0.0008f, ArOwnViewRailRibLength), ArRailLit, material, layer);
            }
            var stripeWidth = 0.007f;
            // The offset puts each stripe's inner edge at 0.00895. The centre sits at 0.00895 +
            // 0.0035 = 0.01245, so each stripe spans 0.00895 to 0.01595, mirrored to the left and
            // right.
            var stripeX = 0.00895f + stripeWidth * 0.5f;
            var stripeSize = new Vector3(stripeWidth, 0.0007f, 0.0626f);
            BoxColor(detail, "OwnDetailUpperLitLeft", new Vector3(-stripeX, 0.02355f, 0.0132f), stripeSize, ArUpperLit, material, layer);
            BoxColor(detail, "OwnDetailUpperLitRight", new Vector3(stripeX, 0.02355f, 0.0132f), stripeSize, ArUpperLit, material, layer);
            BoxColor(detail, "OwnDetailChargingHandle", new Vector3(0f, 0.0244f, -0.0193f),
                new Vector3(0.0292f, 0.0028f, 0.0066f), ArChargingHandleLit, material, layer);
            BoxColor(detail, "OwnDetailChargingLatch", new Vector3(-0.0137f, 0.0251f, -0.0193f),
                new Vector3(0.0038f, 0.0034f, 0.0042f), ArChargingHandleLit, material, layer);
            BoxColor(detail, "OwnDetailEndPlate", new Vector3(0f, 0.0051f, -0.0231f),
                new Vector3(0.028f, 0.028f, 0.007f), ArEndPlateLit, material, layer);
            BoxColor(detail, "OwnDetailTubeLight", new Vector3(0f, 0.01775f, -0.1061f),
                new Vector3(0.011f, 0.0007f, 0.1598f), ArTubeLit, material, layer);
            // The anchor is deactivated after all of its children exist, so the detail is fully
            // built but hidden until something reactivates it.
            detail.gameObject.SetActive(false);
        }

        /// <summary>
        /// Starts from the glass-bottom height at depth z and subtracts ArAimedStandInEyeRise times
        /// (ratio − 1). At z == clearZ the ratio is 1, the term vanishes and the cut meets the
        /// glass bottom exactly. Away from clearZ it departs by the eye rise scaled by how far the
        /// ratio moves from 1.
        /// </summary>
        public static float ArStandInCutY(float sightHeight, float halfWindow, float adsZ, float clearZ, float z)
        {
            return ArGlassBottomY(sightHeight, halfWindow, adsZ, clearZ, z) - ArAimedStandInEyeRise * (OpticAds.EyeToLens(adsZ, z) / OpticAds.EyeToLens(adsZ, clearZ) - 1f);
        }
        /// <summary>
        /// Has the same form as ArGlassBottomZ, but both sightHeight and halfWindow are widened by
        /// ArAimedStandInEyeRise. It maps a height y to a depth, subtracts adsZ and scales the
        /// result by 1/0.85.
        /// </summary>
        public static float ArStandInCutZ(float sightHeight, float halfWindow, float adsZ, float clearZ, float y)
        {
            var morph = ArAimedStandInEyeRise;
            return ((sightHeight + morph - y) * OpticAds.EyeToLens(adsZ, clearZ) / (halfWindow + morph) - adsZ)
                / 0.85f;
        }
        /// <summary>Bottom edge of the fixed optic's window, scaled by the eye-to-lens distances.</summary>
        public static float ArGlassBottomY(float sightHeight, float halfWindow, float adsZ, float clearZ, float z)
        {
            // At z == clearZ the ratio is 1 and the result is sightHeight − halfWindow. For
            // example, a sight height of 0.06 and a half window of 0.01 give 0.05.
            return sightHeight - halfWindow * OpticAds.EyeToLens(adsZ, z) / OpticAds.EyeToLens(adsZ, clearZ);
        }
        /// <summary>
        /// Maps a height y back to a depth. For y = sightHeight − halfWindow the inner term is
        /// EyeToLens(adsZ, clearZ) − adsZ, which is then divided by 0.85.
        /// </summary>
        public static float ArGlassBottomZ(float sightHeight, float halfWindow, float adsZ, float clearZ, float y)
        {
            return ((sightHeight - y) * OpticAds.EyeToLens(adsZ, clearZ) / halfWindow - adsZ)
                / 0.85f;
        }
        private static Transform ArAimedStandIn(Transform t, GunModel gun, Transform part, string name,
            float zFrom, float zTo, float top, float inset, Color color, Material material, int layer)
        {
            // The part's local position and scale are treated as the centre and full size of its
            // box.
            var centre = part.localPosition;
            var half = part.localScale * 0.5f;
            var halfWidth = half.x - inset;
            var bottom = centre.y - half.y + inset;
            var partTop = centre.y + half.y - inset;
            // Taking the minimum keeps the cut from ever reaching above the part's own inset top.
            var clippedTop = Mathf.Min(top, partTop);
            var front = Mathf.Max(zFrom, centre.z - half.z + inset);
            var partBack = centre.z + half.z - inset;
            var back = Mathf.Min(zTo, partBack);
            HideInOwnViewWhileAimed(gun, part);
            var cutCentre = new Vector3(centre.x, (bottom + clippedTop) * 0.5f, (front + back) * 0.5f);
            var cutScale = new Vector3(2f * halfWidth, clippedTop - bottom, back - front);
            var box = BoxColor(t, name, cutCentre, cutScale, color, material, layer);
            gun.AimedStandIns.Add(new GunAimedStandIn
            {
                Box = box,
                RestPosition = new Vector3(centre.x, (bottom + partTop) * 0.5f, (front + partBack) * 0.5f),
                RestScale = new Vector3(2f * halfWidth, partTop - bottom, partBack - front),
                CutPosition = cutCentre,
                CutScale = cutScale,
                MorphFrom = ArAimedStandInMorphFrom,
            });
            return box;
        }
        /// <summary>
        /// Forwards to BoxCore unchanged, so the box gets the given Euler rotation as well as its
        /// centre and size.
        /// </summary>
        private static Transform RifleBoxRot(Transform parent, string name, Vector3 center,
            Vector3 size, Vector3 euler, Color color, Material material, int layer)
        {
            return BoxCore(parent, name, center, size, euler, color, material, layer);
        }
        /// <summary>
        /// Creates the open reflex spec shared by every AK optic variant, with its aimed mount
        /// colour set to blued steel.
        /// </summary>
        private static OpticSpec AkDotSpec()
        {
            var s = OpticSpec.OpenReflex(AkDotMountHeight, 0.431f, 0.35f);
            s.SetAimedMountColor(AkBluedSteel);
            return s;
        }

        /// <summary>Returns the ADS position.</summary>
        private static float BuildAkDotSight(Transform t, GunModel gun, in OpticSpec spec,
            Material material, int layer)
        {
            // Builds the reflex optic at AkDotLoopZ, then adds a side rail plate and an arm of
            // fixed height at AkScopeZ.
            BuildReflexOptic(t, gun, in spec, AkDotRailTopY, AkDotLoopZ, material, layer);
            BoxColor(t, "SideRailPlate", new Vector3(-16f / 1000f, 5f / 1000f, 0.06f),
                new Vector3(3f / 1000f, 0.04f, 0.09f), AkSteelDark, material, layer);
            BoxColor(t, "SideRailArm", new Vector3(-0.013f, AkSideRailArmCentreY, AkScopeZ),
                new Vector3(0.0091f, AkSideRailArmHeight, 0.04f), AkSteelDark, material, layer);
            // The ADS depth comes from half the window height, the clear-aperture depth at the
            // loop position and the spec's glass target.
            return OpticAds.Z(spec.WindowHeight * 0.5f, spec.ClearApertureZ(AkDotLoopZ), spec.GlassTarget);
        }

        /// <summary>
        /// Uses half the eyepiece lens height and the rear face of the scope body, which is tubeZ
        /// minus half the body depth.
        /// </summary>
        public static float MidScopeAdsZ(float tubeZ)
        {
            return OpticAds.Z(MidScopeEyepieceLensSize.y * 0.5f,
                tubeZ - MidScopeBodySize.z * 0.5f, MidScopeEyepieceGlassTarget);
        }

        private static void AkHoloBarrelStandIn(Transform t, GunModel gun, Material material, int layer)
        {
            var barrel = t.Find("Barrel");
            if (barrel == null || gun.OpticLens == null) return;
            // The clear-aperture depth is the lens's front face: its z plus half the frame depth.
            var clearZ = gun.OpticLens.localPosition.z + gun.Optic.FrameDepth * 0.5f;
            var barrelFrontZ = barrel.localPosition.z + barrel.localScale.z * 0.5f - 0.0001f;
            var cutY = ArStandInCutY(gun.SightHeight, gun.OpticWindow.y * 0.5f,
                gun.Ads.Position.z, clearZ, barrelFrontZ) - 0.0008f;
            ArAimedStandIn(t, gun, barrel, "BarrelAimed", float.NegativeInfinity, float.PositiveInfinity,
                cutY, 0.0001f, AkBluedSteel, material, layer);
        }

        /// <summary>
        /// The plate is fixed. The arm runs from 0.024 up to 0.0374, or to just below mountTopY if
        /// that is lower. For mountTopY = 0.035 the top is 0.0349, giving a height of 0.0109
        /// centred at 0.02945.
        /// </summary>
        private static void BuildAkSideRail(Transform t, float mountTopY, Material material, int layer)
        {
            BoxColor(t, "SideRailPlate", new Vector3(-16f / 1000f, 5f / 1000f, 0.06f),
                new Vector3(3f / 1000f, 0.04f, 0.09f), AkSteelDark, material, layer);
            var armBottom = 0.024f;
            var armTop = Mathf.Min(0.0374f, mountTopY - 0.0001f);
            BoxColor(t, "SideRailArm", new Vector3(-0.013f, (armBottom + armTop) / 2, AkScopeZ),
                new Vector3(0.0091f, armTop - armBottom, 0.0398f), AkSteelDark, material, layer);
        }

        private static float BuildAkHoloSight(Transform t, GunModel gun, in OpticSpec dotSpec,
            Material material, int layer)
        {
            // The holo spec is derived from the dot spec's sight height on the same rail, so the
            // holo keeps the same sight line as the dot optic.
            var spec = HoloSpec.ForSightHeight(dotSpec.SightHeightOn(AkDotRailTopY), AkDotRailTopY, dotSpec.EyeToLensLegacy, dotSpec.AdsZLegacy);
            spec.SetAimedMountColor(AkBluedSteel);
            BuildHoloSight(t, gun, in spec, AkDotRailTopY, AkHoloZ, material, layer);
            // RifleHoloAimedBase looks up "HoloBase" under t, so it runs after the holo build. If
            // no such child is found it does nothing.
            RifleHoloAimedBase(t, gun, in spec, AkDotRailTopY, AkHoloZ, material, layer);
            // The arm top is passed as rail top plus mount height minus 0.0001, the same value
            // RifleHoloAimedBase uses as the frame bottom.
            BuildAkSideRail(t, AkDotRailTopY + spec.MountHeight - 0.0001f, material, layer);
            return spec.AdsZ(AkHoloZ);
        }

        private static float BuildAkMidScope(Transform t, GunModel gun, in OpticSpec dotSpec,
            Material material, int layer)
        {
            // The scope also reuses the dot spec's sight height, so the ADS y offset stays the
            // same whichever optic is fitted.
            var sightHeight = dotSpec.SightHeightOn(AkDotRailTopY);
            BuildMidScope(t, gun, AkDotRailTopY, AkScopeZ, sightHeight, material, layer);
            // The side rail arm is capped at the scope body's underside, which is the sight height
            // minus half the body height.
            BuildAkSideRail(t, sightHeight - MidScopeBodySize.y * 0.5f, material, layer);
            return MidScopeAdsZ(AkScopeZ);
        }

        /// <summary>
        /// Reshapes the existing base to fill the space from the rail top to the frame bottom, and
        /// from BaseLength behind the lens face to just behind it. It then hides the base while
        /// aimed and adds a front block that shows in its place. For example, with z = 0.1 and
        /// FrameDepth = 0.02, clearLensZ is 0.11, and the front block spans z 0.0901 to 0.1098, a
        /// depth of 0.0197.
        /// </summary>
        private static void RifleHoloAimedBase(Transform t, GunModel gun, in HoloSpec spec, float railTopY, float z, Material material, int layer)
        {
            var baseRear = t.Find("HoloBase");
            if (baseRear == null) return;
            var clearLensZ = z + spec.FrameDepth * 0.5f;
            var frameBottomY = railTopY + spec.MountHeight - 0.0001f;
            var frontEdgeZ = clearLensZ - 0.0001f;
            var thickness = 0.0001f;
            var overlap = thickness;
            var rearEdgeZ = clearLensZ - spec.BaseLength;
            baseRear.localPosition = new Vector3(0f, (railTopY + frameBottomY) * 0.5f,
                (rearEdgeZ + frontEdgeZ) * 0.5f);
            baseRear.localScale = new Vector3(spec.BaseWidth, frameBottomY - railTopY, frontEdgeZ - rearEdgeZ);
            HideInOwnViewWhileAimed(gun, baseRear);
            var deckY = railTopY + thickness;
            var frontBackZ = frontEdgeZ - overlap;
            var frontFrontZ = clearLensZ - spec.FrameDepth + thickness;
            var center = new Vector3(0f, (deckY + frameBottomY) * 0.5f, (frontFrontZ + frontBackZ) * 0.5f);
            // The front block is narrowed by overlap on each side and starts one thickness above
            // the rail, so it sits just inside the reshaped base.
            var size = new Vector3(spec.BaseWidth - 2f * overlap, frameBottomY - deckY, frontBackZ - frontFrontZ);
            // Uses the aimed mount colour when the spec has one; otherwise it calls Box with the
            // int argument 9.
            if (spec.HasAimedMountColor)
            {
                BoxColor(t, "HoloBaseFront", center, size, spec.AimedMountColor, material, layer);
            }
            else
            {
                Box(t, "HoloBaseFront", center, size, 9, material, layer);
            }
        }

        /// <summary>
        /// Builds a rear sight from a base, a post, two side posts and a hood, all at backZ. For
        /// railTopY = 0.03 the base spans y 0.029 to 0.037: centre 0.033, height 0.008.
        /// </summary>
        private static void BuildArBuis(Transform t, float railTopY, float sightHeight,
            Material material, int layer)
        {
            var baseBottomY = railTopY - 0.0010f;
            var baseTopY = railTopY + 0.0070f;
            var backZ = 0.045f;
            var postProud = 0.0050f;
            var ringZ = backZ;
            var ringProud = ArOwnViewRingBehindLens;
            BoxColor(t, "BuisBase", new Vector3(0f, (baseBottomY + baseTopY) * 0.5f, backZ),
                new Vector3(2f / 100f, baseTopY - baseBottomY, SuppressorWidth), ArAnodised, material, layer);
            // The post rises from 0.001 below the base top to the ring bottom, which is the sight
            // height minus 0.005 plus ArOwnViewRingBehindLens.
            var ringBottomY = sightHeight - postProud + ringProud;
            var postBottomY = baseTopY - 0.0010f;
            BoxColor(t, "BuisPost", new Vector3(0f, (postBottomY + ringBottomY) * 0.5f, ringZ),
                new Vector3(2f / 100f, ringBottomY - postBottomY, 0.004f), ArPhosphate, material, layer);
            var outerHalfWidth = 0.0075f;
            var postWidth = 0.005f;
            var postHeight = 0.010f;
            var hoodThickness = ArAimedStandInEyeRise;
            BoxColor(t, "RearSightLeft", new Vector3(-outerHalfWidth, sightHeight, ringZ),
                new Vector3(postWidth, postHeight, 0.004f), ArPhosphate, material, layer);
            BoxColor(t, "RearSightRight", new Vector3(outerHalfWidth, sightHeight, ringZ),
                new Vector3(postWidth, postHeight, 0.004f), ArPhosphate, material, layer);
            // The hood sits 0.006 above the sight height, and its thickness equals
            // ArAimedStandInEyeRise.
            BoxColor(t, "BuisHood", new Vector3(0f, sightHeight + postProud + 0.001f, ringZ),
                new Vector3(2f / 100f, hoodThickness, 0.004f), ArPhosphate, material, layer);
        }

        public static GunModel BuildAk47(Transform parent, Material material, int layer)
        {
            // Uses the weapon's default attachment mask.
            return BuildAk47(parent, material, layer, AttachmentDefs.DefaultMask(WeaponId.Ak47));
        }

        public static GunModel BuildAk47(Transform parent, Material material, int layer, int mask)
        {
            // Builds with the given mask, using SightKind.RedDot as the sight choice.
            return BuildAk47Sighted(parent, material, layer, mask, SightKind.RedDot);
        }

        private static GunModel BuildAk47Sighted(Transform parent, Material material, int layer, int mask, SightKind sight)
        {
            // The mask is resolved before any Has test, so every later branch and the stored
            // gun.Mask see the resolved kit.
            mask = ResolveKit(WeaponId.Ak47, mask);
            var hasOptic = Has(mask, AttachmentBits.Optic);
            // The sight branch below tests Holo first, then Scope2_5, then any other optic; with
            // no optic it falls back to iron sights.
            var fitted = FittedSight(WeaponId.Ak47, mask, sight);
            var hasSuppressor = Has(mask, AttachmentBits.Suppressor);
            var hasGrip = Has(mask, AttachmentBits.Grip);
            var dotSpec = AkDotSpec();
            var gun = new GunModel();
            gun.Root = NewRoot("Viewmodel AK47", parent, layer);
            gun.Kind = WeaponKind.Rifle;
            gun.CanAds = true;
            gun.RecoilScale = 1.15f;
            gun.Mask = mask;
            // Every optic variant uses the dot spec's sight height on the rail; iron sights use a
            // fixed 0.0456.
            gun.SightHeight = hasOptic ? dotSpec.SightHeightOn(AkDotRailTopY) : 0.0456f;
            var t = gun.Root;

            BoxColor(t, "Receiver", new Vector3(0f, -0.0076f, 0.0774f),
                new Vector3(0.0295f, 0.0624f, 0.1688f), AkBluedSteel, material, layer);
            BoxColor(t, "DustCover", new Vector3(0f, 0.0278f, 0.0774f),
                new Vector3(0.027f, 0.0084f, 0.1603f), AkBluedSteel, material, layer);
            BoxColor(t, "Barrel", new Vector3(0f, 0f, 0.3126f),
                new Vector3(0.0203f, 0.0203f, 0.3851f), AkBluedSteel, material, layer);
            BoxColor(t, "GasTube", new Vector3(0f, 0.0211f, 0.29975f),
                new Vector3(0.0169f, 0.0169f, 0.2219f), AkBluedSteel, material, layer);
            BoxColor(t, "GasBlock", new Vector3(0f, 0.0118f, 0.4064f),
                new Vector3(0.0253f, 0.0464f, 0.0338f), AkBluedSteel, material, layer);
            BoxColor(t, "Handguard", new Vector3(0f, -0.0034f, 0.2483f),
                new Vector3(0.0338f, 0.0354f, 0.173f), AkWoodFurniture, material, layer);
            BoxColor(t, "UpperHandguard", new Vector3(0f, 0.0283f, 0.285f),
                new Vector3(0.0287f, 0.0194f, 0.0996f), AkWoodFurniture, material, layer);
            // The laser module is added only if fitted by the mask, at a fixed position on the
            // left of the handguard.
            BuildLaserModuleIfFitted(t, gun, mask, new Vector3(-0.01815f, -0.012f, 0.356f), false, material, layer);
            BoxColor(t, "RearSightBlock", new Vector3(0f, 0.0266f, 0.19975f),
                new Vector3(0.0287f, 0.0329f, 0.0759f), AkBluedSteel, material, layer);
            BoxColor(t, "FrontSightBlock", new Vector3(0f, 0.0101f, 0.4908f),
                new Vector3(0.0203f, 0.0338f, 0.0287f), AkBluedSteel, material, layer);
            BoxColor(t, "FrontSightEarLeft", new Vector3(-0.0095f, 0.0346f, 0.4908f),
                new Vector3(0.005f, 0.022f, 0.01f), AkSteelDark, material, layer);
            BoxColor(t, "FrontSightEarRight", new Vector3(0.0095f, 0.0346f, 0.4908f),
                new Vector3(0.005f, 0.022f, 0.01f), AkSteelDark, material, layer);

            // The default of 0.35 is used only by the iron-sight branch, because each optic
            // builder returns its own ADS depth.
            var adsZ = 0.35f;
            if (fitted == SightKind.Holo)
            {
                adsZ = BuildAkHoloSight(t, gun, in dotSpec, material, layer);
            }
            else if (fitted == SightKind.Scope2_5)
            {
                adsZ = BuildAkMidScope(t, gun, in dotSpec, material, layer);
            }
            else if (hasOptic)
            {
                adsZ = BuildAkDotSight(t, gun, in dotSpec, material, layer);
            }
            else
            {
                BuildIronSights(t, gun, 0.4908f, new Vector3(0.007f, 0.02f, 0.008f), 0.1719f,
                    new Vector3(0.011f, 0.0068f, 0.02f), 0.01f, 9, material, layer);
            }

            // The slant brake is fitted only without a suppressor, tilted 22 degrees about x.
            if (!hasSuppressor)
            {
                RifleBoxRot(t, "SlantBrake", new Vector3(0f, 0.0008f, 0.517f), new Vector3(0.0219f, 0.0219f, 0.0236f),
                    new Vector3(22f, 0f, 0f), AkSteelDark, material, layer);
            }

            gun.MagazineHome = new Vector3(0f, -0.03331f, 0.18523f);
            // Both magazine boxes are children of this anchor, so moving gun.Magazine moves the
            // whole magazine from MagazineHome.
            gun.Magazine = NewAnchor(t, "Magazine", gun.MagazineHome, layer);
            RifleBoxRot(gun.Magazine, "MagazineUpper", new Vector3(0f, -0.02709f, -0.02603f),
                new Vector3(0.0253f, 0.0464f, 0.0591f), new Vector3(-8f, 0f, 0f), AkBakelite, material, layer);
            RifleBoxRot(gun.Magazine, "MagazineLower", new Vector3(0f, -0.08329f, -0.00263f),
                new Vector3(0.0253f, 0.1075f, 0.0495f), new Vector3(-34f, 0f, 0f), AkBakelite, material, layer);

            BoxColor(t, "TriggerGuard", new Vector3(0f, -0.0624f, 0.0605f),
                new Vector3(0.0219f, 0.0068f, 0.0759f), AkBluedSteel, material, layer);
            BoxColor(t, "TriggerGuardFront", new Vector3(0f, -0.049f, 0.0951f),
                new Vector3(0.0219f, 0.0219f, 0.0068f), AkBluedSteel, material, layer);
            BoxColor(t, "TriggerGuardRear", new Vector3(0f, -0.049f, 0.0259f),
                new Vector3(0.0219f, 0.0219f, 0.0068f), AkBluedSteel, material, layer);
            RifleBoxRot(t, "PistolGrip", new Vector3(0f, -0.0802f, -0.0003f), new Vector3(0.027f, 0.0844f, 0.038f),
                new Vector3(20f, 0f, 0f), AkWoodFurniture, material, layer);
            BoxColor(t, "StockWrist", new Vector3(0f, -0.0211f, -0.045f),
                new Vector3(0.0287f, 0.0464f, 0.0759f), AkWoodStock, material, layer);
            RifleBoxRot(t, "Buttstock", new Vector3(0f, -0.0355f, -0.133f), new Vector3(0.0338f, 0.0591f, 0.17f),
                new Vector3(-5f, 0f, 0f), AkWoodStock, material, layer);
            RifleBoxRot(t, "StockToe", new Vector3(0f, -0.0572f, -0.1588f), new Vector3(0.0338f, 0.0464f, 0.1181f),
                new Vector3(-21f, 0f, 0f), AkWoodStock, material, layer);
            BoxColor(t, "Buttplate", new Vector3(0f, -0.059f, -0.2175f),
                new Vector3(0.0338f, 0.097f, 0.0101f), AkSteelDark, material, layer);
            BoxColor(t, "Selector", new Vector3(0.0175f, -0.0042f, 0.0563f),
                new Vector3(0.0051f, 0.0253f, 0.0759f), AkSteelDark, material, layer);

            // The charging handle anchor starts at CyclePartHome; CycleTravel gives its travel of
            // 0.1097.
            gun.CyclePartHome = new Vector3(0f, 0.0169f, 0.1449f);
            gun.CycleTravel = 0.1097f;
            gun.CyclePart = NewAnchor(t, "ChargingHandle", gun.CyclePartHome, layer);
            Box(gun.CyclePart, "ChargingHandleStem", new Vector3(0.0135f, 0f, 0f),
                new Vector3(0.0186f, 0.0101f, 0.0135f), 30, material, layer);
            Box(gun.CyclePart, "ChargingHandleTab", new Vector3(0.023f, 0.0015f, 0f),
                new Vector3(0.0068f, 0.0186f, 0.0219f), 30, material, layer);

            gun.RightHandHome = new Vector3(0f, -0.07f, 0.001f);
            gun.RightHand = NewAnchor(t, "GripHand", gun.RightHandHome, layer);
            BoxRot(gun.RightHand, "RightHand", Vector3.zero, new Vector3(0.055f, 0.075f, 0.075f),
                new Vector3(20f, 0f, 0f), 8, material, layer);
            // With a grip fitted, the support hand moves forward by RifleGripHandForward.
            gun.LeftHandHome = new Vector3(0f, -0.0034f, 0.2491f + (hasGrip ? RifleGripHandForward : 0f));
            gun.LeftHand = NewAnchor(t, "SupportHand", gun.LeftHandHome, layer);
            BoxRot(gun.LeftHand, "LeftHand", new Vector3(0f, -0.0396f, 0.035f), new Vector3(0.055f, 0.08f, 0.07f),
                new Vector3(-12f, 0f, 0f), 8, material, layer);
            if (hasGrip)
            {
                BuildGrip(t, gun, new Vector3(0f, AkHandguardBellyY, AkGripZ), material, layer);
            }

            var muzzleZ = 0.53f;
            if (hasSuppressor)
            {
                // BuildSuppressor returns the new muzzle depth, which replaces the default of
                // 0.53.
                muzzleZ = BuildSuppressor(t, gun, new Vector3(0f, 0f, 0.5052f), false, material, layer);
            }
            gun.Muzzle = NewAnchor(t, "Muzzle", new Vector3(0f, 0f, muzzleZ), layer);
            // MuzzleTip is raised to the sight height, level with the sight line, while Muzzle
            // stays on the bore axis.
            gun.MuzzleTip = NewAnchor(t, "MuzzleTip", new Vector3(0f, gun.SightHeight, muzzleZ), layer);
            gun.Ejection = NewAnchor(t, "EjectionPort", new Vector3(0.018f, 0.014f, 0.115f), layer);

            gun.Hip = new GunPose(new Vector3(0.135f, -0.135f, 0.38f), new Vector3(1.5f, -3f, -5f));
            // The ADS pose lowers the model by SightHeight and sets its depth from the chosen
            // sight builder.
            gun.Ads = new GunPose(new Vector3(0f, -gun.SightHeight, adsZ), Vector3.zero);
            // Named parts and the charging handle are hidden while aimed for the dot and holo
            // optics, but not for the 2.5 scope.
            if (hasOptic && fitted != SightKind.Scope2_5)
            {
                for (var i = 0; i < AkDotAimedHidden.Length; i++)
                {
                    HideInOwnViewWhileAimed(gun, t.Find(AkDotAimedHidden[i]));
                }
                HideInOwnViewWhileAimed(gun, gun.CyclePart);
                if (fitted == SightKind.Holo)
                {
                    for (var i = 0; i < AkHoloAimedHiddenExtra.Length; i++)
                    {
                        HideInOwnViewWhileAimed(gun, t.Find(AkHoloAimedHiddenExtra[i]));
                    }
                    AkHoloBarrelStandIn(t, gun, material, layer);
                }
            }
            // The sprint pose is set last and does not depend on any sight choice.
            gun.Sprint = new GunPose(new Vector3(0.17f, -0.1f, 0.3f), new Vector3(-16f, 26f, -24f));
            return gun;
        }

        public static GunModel BuildAr15(Transform parent, Material material, int layer)
        {
            // Uses the default attachment mask for WeaponId.Ar15.
            return BuildAr15(parent, material, layer, AttachmentDefs.DefaultMask(WeaponId.Ar15));
        }

        public static GunModel BuildAr15(Transform parent, Material material, int layer, int mask)
        {
            // Forwards the mask with SightKind.RedDot as the sight choice.
            return BuildAr15Sighted(parent, material, layer, mask, SightKind.RedDot);
        }
    }
}
