using UnityEngine;
using Solrivio.Sim;
using static Solrivio.Game.Pal;
using static Solrivio.Game.Dim;

namespace Solrivio.Game
{
    public static partial class GunModels
    {
        /// <summary>
        /// Builds the MP9 from the resolved kit and an optional holo sight. Parts are boxes placed
        /// in root-local metres. Z points toward the muzzle and Y points up, as the muzzle and ADS
        /// anchors show.
        /// </summary>
        private static GunModel BuildMp9Sighted(Transform parent, Material material, int layer, int mask, SightKind sight)
        {
            int kit = SmgKit(WeaponId.Mp9, mask);
            bool optic = SmgHas(kit, AttachmentBits.Optic);
            // Only Holo counts here. An optic that FittedSight reports as RedDot takes the reflex
            // path further down.
            bool holo = FittedSight(WeaponId.Mp9, kit, sight) == SightKind.Holo;
            bool silenced = SmgHas(kit, AttachmentBits.Suppressor);
            bool grip = SmgHas(kit, AttachmentBits.Grip);
            bool laser = SmgHas(kit, AttachmentBits.Laser);

            // The GunModel keeps the resolved kit as its Mask, so later Build callers see the same
            // attachment bits that shaped the geometry.
            var gun = new GunModel
            {
                Root = NewRoot("Viewmodel MP9", parent, layer),
                Mask = kit, Kind = WeaponKind.Smg, CanAds = true, RecoilScale = 1.30f,
            };
            var root = gun.Root;

            BoxColor(root, "Receiver",
                new Vector3(0f, 0.0161f, -0.008400f), new Vector3(0.042200f, 0.063300f, SmgSuppressorLength), Mp9Polymer, material, layer);
            BoxColor(root, "HousingWedge",
                new Vector3(0f, 0.0195f, 0.101300f), new Vector3(0.038800f, 0.050600f, 0.109700f), Mp9Polymer, material, layer);
            BoxColor(root, "MuzzleShroud",
                new Vector3(0f, 0.0319f, 0.161500f), new Vector3(0.033000f, 0.025800f, 0.023000f), Mp9Polymer, material, layer);

            BoxColor(root, "TopRail",
                new Vector3(0f, 0.048200f, 0.035825f), new Vector3(0.017700f, 0.006800f, 0.198350f), Mp9RailSteel, material, layer);
            // The centre Z is the midpoint of 0.15165 and 0.1563, which is 0.153975, and the box
            // is 0.03795 deep around it.
            var frontRail = BoxColor(root, "TopRailFront",
                new Vector3(0f, 0.048200f, (0.156300f + 0.151650f) * 0.5f), new Vector3(0.017700f, 0.006800f, 0.037950f), Mp9RailSteel, material, layer);
            // With any optic fitted, the front rail stub is registered with
            // HideInOwnViewWhileAimed. The front post and charging handle below get the same
            // treatment.
            if (optic)
            {
                HideInOwnViewWhileAimed(gun, frontRail);
            }
            // Each slot sits at Mp9RailSlotFirstZ + i * Mp9RailSlotPitch, so slot 2 lies two
            // pitches ahead of the first. Every slot is named "RailSlot" as a direct child of
            // root, which is exactly what the holo loop in Mp9HoloStandIns matches on.
            for (int i = 0; i < Mp9RailSlotCount; i++)
            {
                float z = Mp9RailSlotFirstZ + i * Mp9RailSlotPitch;
                BoxColor(root, "RailSlot", new Vector3(0f, Mp9OpticRailTopY, z),
                    new Vector3(0.015700f, ArOwnViewRingWall, 0.002500f), Mp9RailShadow, material, layer);
            }

            BoxColor(root, "EjectionPortSteel",
                new Vector3(0.021500f, 0.019500f, 0.010000f), new Vector3(0.004000f, 0.019000f, 0.060000f), Mp9PortSteel, material, layer);
            BoxColor(root, "SwissMadeMarking",
                new Vector3(-0.021500f, 0.019500f, -0.005000f), new Vector3(ArAimedStandInEyeRise, 0.005900f, 0.038800f), Mp9Polymer, material, layer);

            // The cycle anchor sits at the root origin, so its children use root coordinates.
            // ApplyReloadParts moves it back from this home by CycleTravel times the sample's
            // Action value.
            gun.CyclePartHome = Vector3.zero;
            gun.CycleTravel = Mac10OpticRailTopY;
            gun.CyclePart = NewAnchor(root, "RearChargingHandle", gun.CyclePartHome, layer);
            Box(gun.CyclePart, "ChargingHandle",
                new Vector3(0f, 0.049750f, -0.067450f), new Vector3(0.052000f, 0.018500f, 0.008500f), 30, material, layer);
            Box(gun.CyclePart, "ChargingHandleStem",
                new Vector3(0f, 0.045500f, -0.034200f), new Vector3(0.010200f, ArIronsTowerBelowSight, 0.075000f), 30, material, layer);
            if (optic)
            {
                HideInOwnViewWhileAimed(gun, gun.CyclePart);
            }

            BoxColor(root, "BarrelNutCollar",
                new Vector3(0f, 0.006000f, 0.165000f), new Vector3(0.028700f, 0.028700f, 0.027000f), Mp9RailSteel, material, layer);
            BoxColor(root, "Barrel",
                new Vector3(0f, 0.006000f, 0.174700f), new Vector3(0.015200f, 0.015200f, SmgGripSide), Mp9RailSteel, material, layer);

            BoxColor(root, "RearSightFolded",
                new Vector3(0f, 0.055000f, -0.054000f), new Vector3(SmgGripSide, 0.006800f, SmgGripSide), Mp9RailSteel, material, layer);
            BoxColor(root, "RearSightFoldLine",
                new Vector3(0f, 0.058400f, -0.049700f), new Vector3(0.016600f, ArOwnViewRingWall, 0.002500f), Mp9RailShadow, material, layer);
            BoxColor(root, "ChargingHandleSeam",
                new Vector3(0f, 0.054000f, -0.063300f), new Vector3(0.016600f, ArOwnViewRibProud, ArOwnViewRingWall), Mp9RailShadow, material, layer);
            BoxColor(root, "RearSightTopBevelLeft",
                new Vector3(-0.008750f, 0.058250f, -0.054000f), new Vector3(0.001000f, ArOwnViewRingWall, 0.018500f), Mp9EdgeLight, material, layer);
            BoxColor(root, "RearSightTopBevelRight",
                new Vector3(0.008750f, 0.058250f, -0.054000f), new Vector3(0.001000f, ArOwnViewRingWall, 0.018500f), Mp9EdgeLight, material, layer);

            var frontHardware = BoxColor(root, "FrontPost",
                new Vector3(0f, 0.055000f, 0.156100f), new Vector3(0.010100f, 0.006800f, 0.010100f), Mp9RailSteel, material, layer);
            if (optic)
            {
                HideInOwnViewWhileAimed(gun, frontHardware);
            }
            // This starts from the irons ADS depth, and each optic branch replaces it with the
            // depth its own sight builder reports.
            float adsZ = Mp9IronsAdsZ;
            if (optic)
            {
                OpticSpec micro = OpticSpec.OpenReflex(AkDotMountHeight, 0.33f, Mp9IronsAdsZ);
                micro.SetAimedMountColor(Mp9RailSteel);
                if (holo)
                {
                    // The holo builder mounts at z 0.04 and returns the ADS depth for that same
                    // mount point.
                    adsZ = BuildMp9HoloSight(root, gun, in micro, material, layer);
                }
                else
                {
                    // The reflex mount Z (0.0400) must match the value passed to SmgOpticAdsZ on
                    // the next line, or the aimed eye point will not line up with the optic.
                    BuildReflexOptic(root, gun, in micro, Mp9OpticRailTopY, 0.0400f, material, layer);
                    adsZ = SmgOpticAdsZ(in micro, 0.0400f);
                }
            }
            else
            {
                // Only the irons branch sets SightHeight in this method. The MuzzleTip anchor and
                // the Ads pose below read whatever value SightHeight holds at that point.
                gun.SightHeight = Mp9IronsSightHeight;
                float postBottom = 0.0578f;
                // The post spans from postBottom (0.0578) up to the sight height: it is centred on
                // their midpoint and its height is their difference, so its top lies exactly on
                // the sight line.
                BoxColor(root, "FrontSightPost",
                    new Vector3(0f, (postBottom + Mp9IronsSightHeight) * 0.5f, 0.156100f),
                    new Vector3(ArAimedStandInEyeRise, Mp9IronsSightHeight - postBottom, ArIronsTowerBelowSight),
                    Mp9RailSteel, material, layer);
                BoxColor(root, "RearSightLeft",
                    new Vector3(-0.005500f, Mp9IronsSightHeight, -0.054000f), new Vector3(0.005000f, RifleGripHandForward, 0.010000f), Mp9RailSteel, material, layer);
                BoxColor(root, "RearSightRight",
                    new Vector3(0.005500f, Mp9IronsSightHeight, -0.054000f), new Vector3(0.005000f, RifleGripHandForward, 0.010000f), Mp9RailSteel, material, layer);
            }

            SmgBoxColorRot(root, "RearGrip",
                new Vector3(0f, -0.061500f, -0.012700f), new Vector3(0.030400f, 0.088600f, SmgGripHeight),
                new Vector3(18f, 0f, 0f), Mp9Polymer, material, layer);

            // Magazine parts are children of this anchor, so ApplyReloadParts can move and rotate
            // the whole magazine as one piece from MagazineHome.
            gun.MagazineHome = new Vector3(0f, -0.133500f, -0.036100f);
            gun.Magazine = NewAnchor(root, "Magazine", gun.MagazineHome, layer);
            SmgBoxColorRot(gun.Magazine, "MagazineBody",
                new Vector3(0f, 0.023730f, 0.007710f), new Vector3(0.021900f, 0.130100f, 0.037100f),
                new Vector3(18f, 0f, 0f), Mp9MagGrey, material, layer);
            SmgBoxColorRot(gun.Magazine, "MagazineFloorplate",
                new Vector3(0f, -0.039560f, -0.012850f), new Vector3(SmgSuppressorSide, 0.006000f, 0.043000f),
                new Vector3(18f, 0f, 0f), SmgMagFloorplate, material, layer);

            BoxColor(root, "TriggerGuardBow",
                new Vector3(0f, -0.032500f, 0.036300f), new Vector3(0.021900f, 0.006800f, 0.048900f), Mp9Polymer, material, layer);
            BoxColor(root, "TriggerGuardRear",
                new Vector3(0f, -0.025000f, 0.014400f), new Vector3(0.021900f, 0.021900f, 0.006800f), Mp9Polymer, material, layer);
            BoxColor(root, "TriggerGuardFront",
                new Vector3(0f, -0.025000f, 0.057800f), new Vector3(0.021900f, 0.021900f, 0.006800f), Mp9Polymer, material, layer);
            BoxColor(root, "Trigger",
                new Vector3(0f, -0.020250f, 0.029000f), new Vector3(0.005900f, 0.011500f, 0.005100f), Mp9RailSteel, material, layer);

            SmgBoxColorRot(root, "FrontGrip",
                new Vector3(0f, -0.050200f, 0.109700f), new Vector3(0.033800f, 0.094400f, 0.053200f),
                new Vector3(-5f, 0f, 0f), Mp9Polymer, material, layer);
            BoxColor(root, "FoldedStockBar",
                new Vector3(0.027800f, 0.001800f, 0.021100f), new Vector3(0.013500f, SmgSuppressorSide, 0.168800f), Mp9Polymer, material, layer);
            BoxColor(root, "SelectorPaddle",
                new Vector3(-0.022800f, 0.007700f, 0.019400f), new Vector3(0.005100f, 0.011800f, SmgGripSide), Mp9RailSteel, material, layer);

            if (laser)
            {
                BuildLaserModule(root, gun, new Vector3(-0.026900f, RifleGripHandForward, AkHoloZ), false, material, layer);
            }

            // The bare muzzle face sits at z 0.184. A suppressor moves it to whatever front Z
            // SmgBuildSuppressor returns, and the Muzzle and MuzzleTip anchors follow.
            float muzzleBase = 0.184f;
            if (silenced)
            {
                muzzleBase = SmgBuildSuppressor(root, gun, muzzleBase, material, layer);
            }

            // forehand is the support-hand anchor position and offHand is the size of the
            // support-hand box. Fitting a grip changes both so the hand sits on the grip.
            var forehand = new Vector3(0f, -0.050000f, 0.109100f);
            var offHand = new Vector3(0.05f, ArScopeZ, 0.058f);
            if (grip)
            {
                SmgBuildGrip(root, gun, 0.140000f, -0.005800f, material, layer);
                forehand = new Vector3(0f, -0.041f, 0.126f);
                offHand = new Vector3(0.046f, 0.058f, 0.036f);
            }
            gun.RightHandHome = new Vector3(0f, -0.049300f, -0.008700f);
            gun.RightHand = NewAnchor(root, "RightHand", gun.RightHandHome, layer);
            // The hand box is tilted 18 degrees, matching the rear grip and magazine rotation.
            BoxRot(gun.RightHand, "GripHand", Vector3.zero, new Vector3(0.05f, 0.058f, 0.054f),
                new Vector3(18f, 0f, 0f), 8, material, layer);
            gun.LeftHandHome = forehand;
            gun.LeftHand = NewAnchor(root, "LeftHand", gun.LeftHandHome, layer);
            BoxRot(gun.LeftHand, "SupportHand", Vector3.zero, offHand,
                new Vector3(-5f, 0f, 0f), 8, material, layer);

            // The Muzzle anchor sits at bore height (0.006, the barrel's Y). MuzzleTip sits at
            // sight height at the same Z.
            gun.Muzzle = NewAnchor(root, "Muzzle", new Vector3(0f, 0.006f, muzzleBase), layer);
            gun.MuzzleTip = NewAnchor(root, "MuzzleTip", new Vector3(0f, gun.SightHeight, muzzleBase), layer);
            gun.Ejection = NewAnchor(root, "EjectionPort", new Vector3(0.024f, 0.02f, 0.01f), layer);

            gun.Hip = new GunPose(new Vector3(0.115f, -0.140f, 0.32f), new Vector3(1.5f, -3f, -5f));
            // The ADS pose lowers the gun by SightHeight so the sight line reaches the view
            // origin, and pushes it out to adsZ with no rotation.
            gun.Ads = new GunPose(new Vector3(0f, -gun.SightHeight, adsZ), Vector3.zero);
            gun.Sprint = new GunPose(new Vector3(SuppressorLength, -0.100f, 0.265f), new Vector3(-16f, 26f, -24f));

            // This must run after gun.Ads is assigned, because SmgHoloCutY reads
            // gun.Ads.Position.z.
            if (holo)
            {
                Mp9HoloStandIns(root, gun, material, layer);
            }

            return gun;
        }

        /// <summary>
        /// Derives the MP5 holo spec from the dot spec's sight height on the MP5 rail plus its
        /// legacy eye-to-lens and ADS values, then tints the aimed mount MP5 steel.
        /// </summary>
        private static HoloSpec Mp5HoloSpec(in OpticSpec dotSpec)
        {
            var holo = HoloSpec.ForSightHeight(dotSpec.SightHeightOn(Mp5OpticRailTopY), Mp5OpticRailTopY,
                dotSpec.EyeToLensLegacy, dotSpec.AdsZLegacy);
            holo.SetAimedMountColor(Mp5Steel);
            return holo;
        }

        /// <summary>
        /// Builds the sight and its aimed base at the same rail height and Z, so the two line up.
        /// </summary>
        private static void BuildMp5HoloSight(Transform t, GunModel gun, in OpticSpec dotSpec,
            Material material, int layer)
        {
            HoloSpec holo = Mp5HoloSpec(in dotSpec);
            BuildHoloSight(t, gun, in holo, Mp5OpticRailTopY, Mp5HoloZ, material, layer);
            RifleHoloAimedBase(t, gun, in holo, Mp5OpticRailTopY, Mp5HoloZ, material, layer);
        }

        /// <summary>
        /// Uses the sight height the dot spec would give on the MP5 rail, so the scope's line of
        /// sight matches the red-dot build.
        /// </summary>
        private static void BuildMp5MidScope(Transform t, GunModel gun, in OpticSpec dotSpec,
            Material material, int layer)
        {
            BuildMidScope(t, gun, Mp5OpticRailTopY, Mp5ScopeZ, dotSpec.SightHeightOn(Mp5OpticRailTopY),
                material, layer);
        }

        /// <summary>
        /// Fits the holo body between Mac10HoloRearZ and the frame's front face. For example, with
        /// HoloZ 0.05, FrameDepth 0.02 and rear Z 0.0, the front face is 0.06, the body is 0.06
        /// long and the base is 0.059. The returned ADS depth is computed at Mac10HoloZ.
        /// </summary>
        private static float BuildMac10HoloSight(Transform t, GunModel gun, in OpticSpec dotSpec,
            Material material, int layer)
        {
            var holo = HoloSpec.ForSightHeight(dotSpec.SightHeightOn(Mac10OpticRailTopY), Mac10OpticRailTopY,
                dotSpec.EyeToLensLegacy, dotSpec.AdsZLegacy);
            float fitFrontFaceZ = Mac10HoloZ + holo.FrameDepth * 0.5f;
            holo.BodyLength = fitFrontFaceZ - Mac10HoloRearZ;
            holo.BaseLength = holo.BodyLength - 0.001f;
            holo.BodyWidth = Mac10HoloBodyWidth;
            holo.SetAimedMountColor(Mac10Steel);
            BuildHoloSight(t, gun, in holo, Mac10OpticRailTopY, Mac10HoloZ, material, layer);
            RifleHoloAimedBase(t, gun, in holo, Mac10OpticRailTopY, Mac10HoloZ, material, layer);
            return holo.AdsZ(Mac10HoloZ);
        }

        /// <summary>
        /// Mounts at z 0.04, the same point the MP9 reflex branch uses, and returns the ADS depth
        /// for it.
        /// </summary>
        private static float BuildMp9HoloSight(Transform t, GunModel gun, in OpticSpec dotSpec,
            Material material, int layer)
        {
            var holo = HoloSpec.ForSightHeight(dotSpec.SightHeightOn(Mp9OpticRailTopY), Mp9OpticRailTopY,
                dotSpec.EyeToLensLegacy, dotSpec.AdsZLegacy);
            holo.SetAimedMountColor(Mp9RailSteel);
            BuildHoloSight(t, gun, in holo, Mp9OpticRailTopY, 0.04f, material, layer);
            RifleHoloAimedBase(t, gun, in holo, Mp9OpticRailTopY, 0.04f, material, layer);
            return holo.AdsZ(0.04f);
        }

        /// <summary>
        /// Returns the cut height at depth z, measured against the holo window. The inputs are the
        /// sight height, half the window's Y extent, the ADS depth and the lens front face, which
        /// is lens Z plus half the frame depth. The method reads gun.OpticLens and gun.Optic, so
        /// both must already be set.
        /// </summary>
        private static float SmgHoloCutY(GunModel gun, float z)
        {
            float lensFaceZ = gun.OpticLens.localPosition.z + gun.Optic.FrameDepth * 0.5f;
            return ArStandInCutY(gun.SightHeight, gun.OpticWindow.y * 0.5f, gun.Ads.Position.z, lensFaceZ, z);
        }

        private static int SmgHoloStandIn(Transform t, GunModel gun, string partName,
            Color color, Material material, int layer)
        {
            var part = t.Find(partName);
            if (part == null || gun.OpticLens == null)
            {
                return 0;
            }
            float lensFaceZ = gun.OpticLens.localPosition.z + gun.Optic.FrameDepth * 0.5f;
            float windowHalfZ = gun.OpticWindow.y * 0.5f;
            float adsZ = gun.Ads.Position.z;
            var p = part.localPosition;
            var h = part.localScale * 0.5f;
            // The 0.1 mm insets keep the edge samples just inside the box.
            float ownTipY = p.y + h.y - 0.0001f;
            float bottomY = p.y - h.y;
            float backZ = p.z - h.z + 0.0001f;
            float frontZ = p.z + h.z - 0.0001f;
            if (ownTipY <= SmgHoloCutY(gun, frontZ) - 0.0008f)
            {
                return 0;
            }
            // Finds the depth at which the cut height equals the part's top plus 0.8 mm, which
            // splits the part into a rear and a front piece.
            float inCutPhysZ = ArStandInCutZ(gun.SightHeight, windowHalfZ, adsZ, lensFaceZ,
                ownTipY + 0.0008f);
            float exemptPhysFrontZ = p.z + h.z - 0.0002f;
            if (inCutPhysZ <= backZ)
            {
                ArAimedStandIn(t, gun, part, partName + "Aimed", float.NegativeInfinity, float.PositiveInfinity,
                    SmgHoloCutY(gun, frontZ) - 0.0008f, 0.0001f, color, material, layer);
                return 1;
            }
            // The rear piece covers everything behind inCutPhysZ with no height limit.
            ArAimedStandIn(t, gun, part, partName + "AimedRear", float.NegativeInfinity, inCutPhysZ,
                float.PositiveInfinity, 0.0001f, color, material, layer);
            float cutY = SmgHoloCutY(gun, exemptPhysFrontZ) - 0.0008f;
            // When the gap between the cut and the part's bottom (plus 0.2 mm) is thinner than
            // ArOwnViewRingBehindLens, the front piece is skipped.
            if (cutY - (bottomY + 0.0002f) < ArOwnViewRingBehindLens)
            {
                return 1;
            }
            // The front piece starts ArOwnViewRingBehindLens behind the split, so it overlaps the
            // rear piece, and it is capped at the cut height.
            ArAimedStandIn(t, gun, part, partName + "AimedFront",
                inCutPhysZ - ArOwnViewRingBehindLens, float.PositiveInfinity, cutY, 0.0002f,
                color, material, layer);
            return 2;
        }

        private static void Mp5HoloStandIns(Transform t, GunModel gun, Material material, int layer)
        {
            SmgHoloStandIn(t, gun, "CockingTube", Mp5Steel, material, layer);
            SmgHoloStandIn(t, gun, "FrontSightBase", Mp5Steel, material, layer);
        }

        private static void Mp9HoloStandIns(Transform t, GunModel gun, Material material, int layer)
        {
            // Each lookup uses Transform.Find on direct child names, so these must match the names
            // given in BuildMp9Sighted.
            SmgHoloStandIn(t, gun, "TopRail", Mp9RailSteel, material, layer);
            SmgHoloStandIn(t, gun, "HousingWedge", Mp9Polymer, material, layer);
            SmgHoloStandIn(t, gun, "MuzzleShroud", Mp9Polymer, material, layer);
            for (int i = 0; i < t.childCount; i++)
            {
                var part = t.GetChild(i);
                if (part.name != "RailSlot")
                {
                    continue;
                }
                float top = part.localPosition.y + part.localScale.y * 0.5f;
                float front = part.localPosition.z + part.localScale.z * 0.5f;
                if (top > SmgHoloCutY(gun, front) - 0.0008f)
                {
                    HideInOwnViewWhileAimed(gun, part);
                }
            }
        }

        /// <summary>
        /// Poses the reload parts for one sample as offsets from the homes stored at build time.
        /// Every part is optional, and a null model does nothing. Positions are recomputed from
        /// home each call, so nothing builds up across frames.
        /// </summary>
        public static void ApplyReloadParts(GunModel model, ReloadRecipe recipe, in ReloadSample sample)
        {
            if (model == null)
            {
                return;
            }
            if (model.Magazine != null)
            {
                // With no recipe the direction is down but travel is 0, so only sample.MagPos
                // moves the magazine. Example: MagTravel 0.1 and Mag 0.5 move it 0.05 along
                // MagOutDir before MagPos is added.
                Vector3 dir = recipe != null
                    ? new Vector3(recipe.MagOutDir.X, recipe.MagOutDir.Y, recipe.MagOutDir.Z)
                    : Vector3.down;
                float travel = recipe != null ? recipe.MagTravel : 0f;
                model.Magazine.localPosition = model.MagazineHome +
                    dir * (travel * sample.Mag) + new Vector3(sample.MagPos.X, sample.MagPos.Y, sample.MagPos.Z);
                // The rotation is set outright from MagEuler, not added to any home rotation.
                // ResetReloadParts restores it to identity.
                model.Magazine.localRotation = Quaternion.Euler(
                    sample.MagEuler.X, sample.MagEuler.Y, sample.MagEuler.Z);
            }
            if (model.CyclePart != null)
            {
                // The cycle part slides along local -Z by CycleTravel times Action. Action 1 gives
                // full travel.
                model.CyclePart.localPosition = model.CyclePartHome +
                    Vector3.back * (model.CycleTravel * sample.Action);
                model.CyclePart.localRotation = Quaternion.Euler(
                    sample.ActionEuler.X, sample.ActionEuler.Y, sample.ActionEuler.Z);
            }
            // The hands only get position offsets. Their rotations are left as built.
            if (model.RightHand != null)
            {
                model.RightHand.localPosition = model.RightHandHome +
                    new Vector3(sample.RightHandPos.X, sample.RightHandPos.Y, sample.RightHandPos.Z);
            }
            if (model.LeftHand != null)
            {
                model.LeftHand.localPosition = model.LeftHandHome +
                    new Vector3(sample.HandPos.X, sample.HandPos.Y, sample.HandPos.Z);
            }
            if (model.Shell != null)
            {
                // The shell shows whenever sample.Hand is above 0.01. SetActive is called only
                // when the state actually changes.
                bool palming = sample.Hand > 0.01f;
                if (model.Shell.gameObject.activeSelf != palming)
                {
                    model.Shell.gameObject.SetActive(palming);
                }
            }
        }

        /// <summary>
        /// Puts every reload part back at its home, with identity rotation for the magazine and
        /// cycle part, and hides the shell. Hand rotations are not touched.
        /// </summary>
        public static void ResetReloadParts(GunModel model)
        {
            if (model == null)
            {
                return;
            }
            if (model.Magazine != null)
            {
                model.Magazine.localPosition = model.MagazineHome;
                model.Magazine.localRotation = Quaternion.identity;
            }
            if (model.CyclePart != null)
            {
                model.CyclePart.localPosition = model.CyclePartHome;
                model.CyclePart.localRotation = Quaternion.identity;
            }
            if (model.LeftHand != null)
            {
                model.LeftHand.localPosition = model.LeftHandHome;
            }
            if (model.RightHand != null)
            {
                model.RightHand.localPosition = model.RightHandHome;
            }
            if (model.Shell != null && model.Shell.gameObject.activeSelf)
            {
                model.Shell.gameObject.SetActive(false);
            }
        }

        public static GunModel Build(WeaponKind kind, Transform parent, Material material, int layer)
        {
            return Build(DefaultIdFor(kind), parent, material, layer);
        }

        /// <summary>
        /// Kinds not listed, including rifle kinds, fall through to Ar15.
        /// </summary>
        public static WeaponId DefaultIdFor(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Smg:
                    return WeaponId.Mp5;
                case WeaponKind.Sniper:
                    return WeaponId.Awp;
                case WeaponKind.Shotgun:
                    return WeaponId.Shotgun;
                case WeaponKind.Pistol:
                    return WeaponId.Glock;
                case WeaponKind.Knife:
                    return WeaponId.Knife;
            }

            return WeaponId.Ar15;
        }

        /// <summary>
        /// Builds the default variant. Ids with no case get the knife. The Mask is then overwritten
        /// with the id's default mask, whatever the builder set.
        /// </summary>
        public static GunModel Build(WeaponId id, Transform parent, Material material, int layer)
        {
            GunModel gun;
            switch (id)
            {
                case WeaponId.Ak47: gun = BuildAk47(parent, material, layer); break;
                case WeaponId.Ar15: gun = BuildAr15(parent, material, layer); break;
                case WeaponId.Glock: gun = BuildGlock(parent, material, layer); break;
                case WeaponId.Usp: gun = BuildUsp(parent, material, layer); break;
                case WeaponId.DesertEagle: gun = BuildDesertEagle(parent, material, layer); break;
                case WeaponId.Awp: gun = BuildAwp(parent, material, layer); break;
                case WeaponId.Shotgun: gun = BuildM870(parent, material, layer); break;
                case WeaponId.Mp5: gun = BuildMp5(parent, material, layer); break;
                case WeaponId.Mac10: gun = BuildMac10(parent, material, layer); break;
                case WeaponId.Mp9: gun = BuildMp9(parent, material, layer); break;
                default: gun = BuildKnife(parent, material, layer); break;
            }
            gun.Mask = AttachmentDefs.DefaultMask(id);
            return gun;
        }

        /// <summary>
        /// A negative mask reports false for every bit, even though ResolveKit treats negative as
        /// "use the default".
        /// </summary>
        public static bool Has(int mask, AttachmentBits bit)
        {
            return mask >= 0 && (mask & (int)bit) != 0;
        }

        /// <summary>
        /// A negative mask means the default kit. Otherwise disallowed bits are dropped: mask
        /// 0b1011 with allow 0b0011 gives 0b0011.
        /// </summary>
        public static int ResolveKit(WeaponId id, int mask)
        {
            if (mask < 0)
            {
                return AttachmentDefs.DefaultMask(id);
            }

            return mask & AttachmentDefs.AllowMask(id);
        }

        public static GunModel Build(WeaponId id, int mask, Transform parent, Material material, int layer)
        {
            return Build(id, mask, SightKind.RedDot, parent, material, layer);
        }

        /// <summary>
        /// Only Holo and Scope2_5 try the sighted builders, rifles first and then SMGs. Ids with no
        /// sighted builder, and the RedDot and Irons cases, fall to BuildKit. The final Mask is
        /// always the resolved kit.
        /// </summary>
        public static GunModel Build(WeaponId id, int mask, SightKind sight,
            Transform parent, Material material, int layer)
        {
            int kit = ResolveKit(id, mask);
            SightKind fitted = FittedSight(id, kit, sight);
            GunModel gun = null;
            if (fitted == SightKind.Holo || fitted == SightKind.Scope2_5)
            {
                BuildRifleSightVariant(id, kit, fitted, parent, material, layer, ref gun);
                if (gun == null)
                {
                    BuildSmgSightVariant(id, kit, fitted, parent, material, layer, ref gun);
                }
            }
            if (gun == null)
            {
                gun = BuildKit(id, kit, parent, material, layer);
            }
            gun.Mask = kit;
            return gun;
        }

        /// <summary>
        /// A kit without the Optic bit always gets irons. Holo or Scope2_5 is kept only when
        /// SightDefs allows it for the id. Any other request becomes RedDot.
        /// </summary>
        public static SightKind FittedSight(WeaponId id, int mask, SightKind sight)
        {
            if (!Has(ResolveKit(id, mask), AttachmentBits.Optic))
            {
                return SightKind.Irons;
            }
            if (sight == SightKind.Holo || sight == SightKind.Scope2_5)
            {
                if (SightDefs.Allowed(id, sight))
                {
                    return sight;
                }
            }
            return SightKind.RedDot;
        }

        /// <summary>
        /// Leaves gun untouched for non-rifle ids, so the caller can test it for null and try the
        /// next builder.
        /// </summary>
        private static void BuildRifleSightVariant(WeaponId id, int kit, SightKind sight,
            Transform parent, Material material, int layer, ref GunModel gun)
        {
            if (id == WeaponId.Ak47)
            {
                gun = BuildAk47Sighted(parent, material, layer, kit, sight);
            }
            else if (id == WeaponId.Ar15)
            {
                gun = BuildAr15Sighted(parent, material, layer, kit, sight);
            }
        }

        /// <summary>
        /// Like the rifle variant, this only assigns for MP5, MAC-10 and MP9 and leaves gun null
        /// otherwise.
        /// </summary>
        private static void BuildSmgSightVariant(WeaponId id, int kit, SightKind sight,
            Transform parent, Material material, int layer, ref GunModel gun)
        {
            if (id == WeaponId.Mp5)
            {
                gun = BuildMp5Sighted(parent, material, layer, kit, sight);
            }
            else if (id == WeaponId.Mac10)
            {
                gun = BuildMac10Sighted(parent, material, layer, kit, sight);
            }
            else if (id == WeaponId.Mp9)
            {
                gun = BuildMp9Sighted(parent, material, layer, kit, sight);
            }
        }

        /// <summary>
        /// A kit equal to the default mask reuses the plain builder. Ids without a kit overload,
        /// such as the knife, also end up there.
        /// </summary>
        private static GunModel BuildKit(WeaponId id, int kit, Transform parent, Material material, int layer)
        {
            if (kit == AttachmentDefs.DefaultMask(id))
            {
                return Build(id, parent, material, layer);
            }
            switch (id)
            {
                case WeaponId.Ak47: return BuildAk47(parent, material, layer, kit);
                case WeaponId.Ar15: return BuildAr15(parent, material, layer, kit);
                case WeaponId.Glock: return BuildGlock(parent, material, layer, kit);
                case WeaponId.Usp: return BuildUsp(parent, material, layer, kit);
                case WeaponId.DesertEagle: return BuildDesertEagle(parent, material, layer, kit);
                case WeaponId.Awp: return BuildAwp(parent, material, layer, kit);
                case WeaponId.Shotgun: return BuildM870(parent, material, layer, kit);
                case WeaponId.Mp5: return BuildMp5(parent, material, layer, kit);
                case WeaponId.Mac10: return BuildMac10(parent, material, layer, kit);
                case WeaponId.Mp9: return BuildMp9(parent, material, layer, kit);
            }
            return Build(id, parent, material, layer);
        }


        /// <summary>
        /// Builds a suppressor along the bore axis and returns the new muzzle Z. The body runs from
        /// 4 mm behind bore.z to bore.z + length. Example: bore.z 0.2 and length 0.15 give 0.196 to
        /// 0.35, with the 14 mm cap ending at 0.35.
        /// </summary>
        public static float BuildSuppressor(Transform parent, GunModel gun, Vector3 bore, bool pistol,
            Material material, int layer)
        {
            float outer = pistol ? PistolSuppressorWidth : SuppressorWidth;
            float length = pistol ? PistolSuppressorLength : SuppressorLength;
            float bodyStart = bore.z - 0.004f;
            float bodyEnd = bore.z + length;
            float collarDia = outer - 0.010f;
            const float collarDepth = 0.016f;
            const float capDepth = 0.014f;
            Box(parent, "SuppressorRearMount",
                new Vector3(bore.x, bore.y, bodyStart + collarDepth / 2f),
                new Vector3(collarDia, collarDia, collarDepth), 9, material, layer);
            // The inner body is narrower by SuppressorMuzzleAhead and reaches that same distance
            // into the rear collar and the front cap, so there are no gaps between the boxes.
            float bodyCenter = bodyStart + collarDepth - SuppressorMuzzleAhead;
            float bodyTop = bodyEnd - capDepth + SuppressorMuzzleAhead;
            float bodyDia = outer - SuppressorMuzzleAhead;
            Box(parent, "SuppressorBody",
                new Vector3(bore.x, bore.y, (bodyCenter + bodyTop) / 2f),
                new Vector3(bodyDia, bodyDia, bodyTop - bodyCenter), Gunmetal, material, layer);
            // The full-diameter band sits at the middle of the whole suppressor span.
            Box(parent, "SuppressorBand",
                new Vector3(bore.x, bore.y, (bodyStart + bodyEnd) / 2f),
                new Vector3(outer, outer, 0.010f), 9, material, layer);
            Box(parent, "SuppressorFrontCap",
                new Vector3(bore.x, bore.y, bodyEnd - capDepth / 2f),
                new Vector3(outer, outer, capDepth), 9, material, layer);
            gun.Suppressed = true;
            // Marks the model suppressed and puts the muzzle SuppressorMuzzleAhead past the front
            // cap.
            return bodyEnd + SuppressorMuzzleAhead;
        }

        /// <summary>
        /// Hangs the grip below the rail so its top sits 1 mm above railUnderside.y, overlapping
        /// the rail. The returned value is the grip's centre, which callers can use to place the
        /// support hand.
        /// </summary>
        public static Vector3 BuildGrip(Transform parent, GunModel gun, Vector3 railUnderside,
            Material material, int layer)
        {
            var home = new Vector3(
                railUnderside.x,
                railUnderside.y + 0.001f - GripSize.y / 2f,
                railUnderside.z);
            gun.Grip = Box(parent, "VerticalGrip", home, GripSize, 9, material, layer);
            return home;
        }

        public static void BuildLaserModuleIfFitted(Transform parent, GunModel gun, int mask,
            Vector3 centre, bool pistol, Material material, int layer)
        {
            // A negative mask means the default kit and still builds the laser. A non-negative
            // mask builds it only when the Laser bit is set.
            if (mask >= 0 && !Has(mask, AttachmentBits.Laser))
            {
                return;
            }
            BuildLaserModule(parent, gun, centre, pistol, material, layer);
        }
    }
}
