/*
 * Builds first-person submachine-gun view models out of colored boxes under one root transform.
 * Each returns a GunModel holding the root, the resolved attachment mask, movable anchors with
 * their home positions, and the hip, aim and sprint poses. Each builder resolves the mask once
 * with SmgKit and tests attachment flags with SmgHas. It then adds body parts, takes an iron or an
 * optic path that also sets the aim distance, and adds the laser, suppressor and grip. The muzzle
 * anchors and the aim pose come last because they read the suppressor's returned muzzle distance
 * and the model's SightHeight. The public overloads pass a mask of -1, every bit set, and request
 * a red-dot sight.
 */
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The submachine-gun view models: the MP5 and the Mac-10, built as boxes under one
    /// root, with the optic, suppressor, grip and laser added from the attachment mask.
    /// </summary>
    public static partial class GunModels
    {
        /// <summary>
        /// The raw mask is used only once, by SmgKit; gm.Mask and every attachment test read the
        /// resolved value m. FittedSight picks the sight kind. Holo and the 2.5 scope each get a
        /// dedicated builder, and any other fitted kind with the optic bit falls to the generic
        /// reflex optic. mounted is true for holo or reflex but false for the scope, so only those
        /// two register the iron parts with HideInOwnViewWhileAimed.
        /// </summary>
        static GunModel BuildMp5Sighted(Transform parent, Material material, int layer, int mask, SightKind sight)
        {
            int m = SmgKit(WeaponId.Mp5, mask);
            bool hasOptic = SmgHas(m, AttachmentBits.Optic);
            SightKind fitted = FittedSight(WeaponId.Mp5, m, sight);
            bool hasHolo = fitted == SightKind.Holo;
            bool hasScope = fitted == SightKind.Scope2_5;
            bool mounted = hasOptic && !hasScope;
            bool supp = SmgHas(m, AttachmentBits.Suppressor);
            bool grip = SmgHas(m, AttachmentBits.Grip);
            bool laser = SmgHas(m, AttachmentBits.Laser);

            var gm = new GunModel();
            gm.Root = NewRoot("Viewmodel MP5", parent, layer);
            gm.Mask = m;
            gm.Kind = WeaponKind.Smg;
            gm.CanAds = true;
            // Lower than the Mac-10's 1.35, the only other value set in this file.
            gm.RecoilScale = 1.15f;
            Transform r = gm.Root;

            BoxColor(r, "Receiver", new Vector3(0f, 0.0229f, 0.0591f), new Vector3(0.0338f, 0.0388f, 0.232f), Mp5Steel, material, layer);
            // Each bevel is 0.001 wide with its outer edge at x ±0.01685, just inside the
            // receiver's half-width of 0.0169. It is 0.0006 tall, straddling the receiver top at
            // 0.0229 + 0.0194 = 0.0423.
            BoxColor(r, "ReceiverTopBevelLeft", new Vector3(-0.01635f, 0.04215f, 0.0591f), new Vector3(0.001f, 0.0006f, 0.2319f), Mp5EdgeLight, material, layer);
            BoxColor(r, "ReceiverTopBevelRight", new Vector3(0.01635f, 0.04215f, 0.0591f), new Vector3(0.001f, 0.0006f, 0.2319f), Mp5EdgeLight, material, layer);
            // Each lip sits directly behind its groove. The rear groove at z 0.001, 0.0015 deep,
            // ends at 0.00025, which is exactly the front edge of the lip at -0.00025, 0.001 deep.
            // The mid pair (0.0165) and front pair (0.0385) meet the same way.
            BoxColor(r, "ReceiverTopGrooveRear", new Vector3(0f, 0.0422f, 0.001f),
                new Vector3(0.03f, 0.0005f, 0.0015f), Mp5GrooveShadow, material, layer);
            BoxColor(r, "ReceiverTopGrooveRearLip", new Vector3(0f, 0.0422f, -0.00025f),
                new Vector3(0.03f, 0.0005f, 0.001f), Mp5EdgeLight, material, layer);
            BoxColor(r, "ReceiverTopGrooveMid", new Vector3(0f, 0.0422f, 0.018f),
                new Vector3(0.03f, 0.0005f, 0.003f), Mp5GrooveShadow, material, layer);
            BoxColor(r, "ReceiverTopGrooveMidLip", new Vector3(0f, 0.0422f, 0.016f),
                new Vector3(0.03f, 0.0005f, 0.001f), Mp5EdgeLight, material, layer);
            BoxColor(r, "ReceiverTopGrooveFront", new Vector3(0f, 0.0422f, 0.041f),
                new Vector3(0.03f, 0.0005f, 0.005f), Mp5GrooveShadow, material, layer);
            BoxColor(r, "ReceiverTopGrooveFrontLip", new Vector3(0f, 0.0422f, 0.038f),
                new Vector3(0.03f, 0.0005f, 0.001f), Mp5EdgeLight, material, layer);
            BoxColor(r, "CockingTube", new Vector3(-0.0118f, 0.0347f, 0.2003f),
                new Vector3(0.0186f, 0.0186f, 0.1727f), Mp5Steel, material, layer);
            // The cocking tube spans z 0.1140 to 0.2867. The lever's home is at 0.2658, and a move
            // of CycleTravel 0.0759 from there ends at 0.1899, still over the tube.
            gm.CyclePartHome = new Vector3(-0.0118f, 0.0347f, 0.2658f);
            gm.CycleTravel = 0.0759f;
            gm.CyclePart = NewAnchor(r, "CockingLever", gm.CyclePartHome, layer);
            BoxRot(gm.CyclePart, "CockingHandle", new Vector3(-0.01845f, 0.01065f, 0f),
                new Vector3(0.0118f, 0.032f, 0.0203f), new Vector3(0f, 0f, 60f), 30, material, layer);
            // With the 2.5 scope this lever stays registered for nothing and remains visible while
            // aimed.
            if (mounted) HideInOwnViewWhileAimed(gm, gm.CyclePart);
            BoxColor(r, "Handguard", new Vector3(0f, 0.0077f, 0.2253f), new Vector3(0.0388f, 0.0422f, 0.1021f), Mp5Polymer, material, layer);
            BoxColor(r, "Barrel", new Vector3(0f, 0.006f, 0.2568f), new Vector3(0.0186f, 0.0186f, 0.1656f), Mp5Steel, material, layer);
            // Fixed-rear elevation drum: left and right prongs at the receiver's rear notch.
            Transform mp5DrumLeft = BoxColor(r, "RearDrumSightLeft",
                new Vector3(-0.0126f, 0.0472f, 0.0228f), new Vector3(0.0052f, 0.0287f, 0.0245f),
                Mp5Steel, material, layer);
            Transform mp5DrumRight = BoxColor(r, "RearDrumSightRight",
                new Vector3(0.0126f, 0.0472f, 0.0228f), new Vector3(0.0052f, 0.0287f, 0.0245f),
                Mp5Steel, material, layer);
            if (mounted)
            {
                HideInOwnViewWhileAimed(gm, mp5DrumLeft);
                HideInOwnViewWhileAimed(gm, mp5DrumRight);
            }
            // The front sight pedestal.
            BoxColor(r, "FrontSightBase", new Vector3(0f, 0.0271f, 0.297f), new Vector3(0.0219f, 0.0304f, 0.0219f), Mp5Steel, material, layer);
            // Left at default when no optic is fitted; it is read only inside optic branches,
            // including the conditional hoodDrop expression.
            OpticSpec mp5Holo = default(OpticSpec);
            float mp5AdsZ = Mp5IronsAdsZ;
            if (hasOptic)
            {
                mp5Holo = OpticSpec.OpenReflex(0.0136f, 0.41f, Mp5IronsAdsZ);
                mp5Holo.SetAimedMountColor(Mp5Steel);
                // The reflex distance is the baseline, then holo or scope replace it. A plain
                // reflex keeps the SmgOpticAdsZ value.
                mp5AdsZ = SmgOpticAdsZ(in mp5Holo, Mp5ScopeZ);
                if (hasHolo)
                {
                    mp5AdsZ = Mp5HoloSpec(in mp5Holo).AdsZ(Mp5HoloZ);
                }
                else if (hasScope) mp5AdsZ = MidScopeAdsZ(Mp5ScopeZ);
            }
            else
            {
                // SightHeight is assigned in this method only on the iron path. With an optic,
                // MuzzleTip and the aim pose read whatever value the model holds after the optic
                // builders have run.
                gm.SightHeight = Mp5IronsSightHeight;
            }
            // With an optic the front sight hood and post drop below the optic's line.
            float hoodDrop = hasOptic ? 0.07f - SmgLowerThirdY(in mp5Holo, Mp5OpticRailTopY, SmgOpticAdsZ(in mp5Holo, Mp5ScopeZ), Mp5ScopeZ,
                0.30795f) : 0f;
            // hoodDrop is 0 on irons, so the hood sides sit at y 0.055, the top at 0.0678 and the
            // post at 0.05. With an optic, all of them drop by 0.07 minus SmgLowerThirdY. That
            // call always uses SmgOpticAdsZ at Mp5ScopeZ, not mp5AdsZ, so holo, scope and reflex
            // get the same drop.
            Transform mp5HoodLeft = BoxColor(r, "FrontSightHoodLeft",
                new Vector3(-0.0107f, 0.055f - hoodDrop, 0.297f),
                new Vector3(0.0044f, 0.03f, 0.0219f), Mp5Steel, material, layer);
            Transform mp5HoodRight = BoxColor(r, "FrontSightHoodRight",
                new Vector3(0.0107f, 0.055f - hoodDrop, 0.297f),
                new Vector3(0.0044f, 0.03f, 0.0219f), Mp5Steel, material, layer);
            Transform mp5HoodTop = BoxColor(r, "FrontSightHoodTop",
                new Vector3(0f, 0.0678f - hoodDrop, 0.297f),
                new Vector3(0.0258f, 0.0044f, 0.0219f), Mp5Steel, material, layer);
            if (mounted)
            {
                HideInOwnViewWhileAimed(gm, mp5HoodLeft);
                HideInOwnViewWhileAimed(gm, mp5HoodRight);
                HideInOwnViewWhileAimed(gm, mp5HoodTop);
            }
            // The post's name depends on the optic flag, so any lookup by child name must handle
            // both names.
            BoxColor(r, hasOptic ? "FrontPost" : "FrontSightPost",
                new Vector3(0f, 0.05f - hoodDrop, 0.297f),
                new Vector3(0.0032f, 0.025f, 0.011f), Mp5Steel, material, layer);
            // At most one optic builder runs. With no optic bit, the final else adds the iron rear
            // sight instead.
            if (hasHolo)
            {
                BuildMp5HoloSight(r, gm, in mp5Holo, material, layer);
            }
            else if (hasScope)
            {
                BuildMp5MidScope(r, gm, in mp5Holo, material, layer);
            }
            else if (hasOptic)
            {
                BuildReflexOptic(r, gm, in mp5Holo, Mp5OpticRailTopY, Mp5ScopeZ, material, layer);
                // The skirt is slightly narrower and shallower than the optic's base and frame. It
                // is centered half a MountHeight above the rail top, so it fills the gap from the
                // rail up to the mount height.
                float mp5SkirtLength = mp5Holo.BaseWidth - 0.0034f;
                float mp5SkirtDepth = mp5Holo.FrameDepth - 0.0004f;
                BoxColor(r, "SightSkirt", new Vector3(0f, Mp5OpticRailTopY + mp5Holo.MountHeight * 0.5f,
                        Mp5ScopeZ), new Vector3(mp5SkirtLength, mp5Holo.MountHeight, mp5SkirtDepth),
                    Mp5SkirtShade, material, layer);
                // The 0.001-tall strip is centered 0.0005 below the skirt top, making its top
                // flush. Its z is half the skirt depth plus 0.0001 behind Mp5ScopeZ, just behind
                // the skirt's rear face.
                BoxColor(r, "SightSkirtTopLight",
                    new Vector3(0f, Mp5OpticRailTopY + mp5Holo.MountHeight - 0.0005f,
                        Mp5ScopeZ - mp5SkirtDepth * 0.5f - 0.0001f),
                    new Vector3(mp5SkirtLength, 0.001f, 0.0002f),
                    Mp5EdgeLight, material, layer);
            }
            else
            {
                // Open iron rear sight: two prongs over the drum.
                float rearWidth = 0.0117f;
                // The prongs are 0.0117 wide, centered at ±0.00935. Their inner edges are at
                // ±0.0035, leaving a 0.007 notch, and their outer edges are at ±0.0152. Their
                // centers sit at Mp5IronsSightHeight, the same height stored in gm.SightHeight.
                float rearSide = 0.00935f;
                BoxColor(r, "RearSightLeft", new Vector3(-rearSide, Mp5IronsSightHeight, 0.0228f),
                    new Vector3(rearWidth, 0.012f, 0.0245f), Mp5Steel, material, layer);
                BoxColor(r, "RearSightRight", new Vector3(rearSide, Mp5IronsSightHeight, 0.0228f),
                    new Vector3(rearWidth, 0.012f, 0.0245f), Mp5Steel, material, layer);
            }
            BoxColor(r, "TriggerGroup", new Vector3(0f, -0.02267f, 0.03839f),
                new Vector3(0.0304f, 0.05234f, 0.17466f), Mp5Polymer, material, layer);
            BoxColor(r, "TriggerGuardRear", new Vector3(0f, -0.0632f, 0.0182f),
                new Vector3(0.0219f, 0.03206f, 0.0084f), Mp5Polymer, material, layer);
            BoxColor(r, "TriggerGuardFront", new Vector3(0f, -0.0632f, 0.0704f),
                new Vector3(0.0219f, 0.03206f, 0.0084f), Mp5Polymer, material, layer);
            BoxColor(r, "TriggerGuardBow", new Vector3(0f, -0.075f, 0.0443f),
                new Vector3(0.0219f, 0.0084f, 0.0606f), Mp5Polymer, material, layer);
            BoxColor(r, "Trigger", new Vector3(0f, -0.0565f, 0.035f), new Vector3(0.011f, 0.019f, 0.00675f), Mp5Steel, material, layer);
            // Tilted 30 degrees about x, the same angle used for the GripHand block on the
            // right-hand anchor.
            SmgBoxColorRot(r, "PistolGrip", new Vector3(0f, -0.0868f, 0.0042f),
                new Vector3(0.0287f, 0.0844f, 0.0354f), new Vector3(30f, 0f, 0f), Mp5Polymer, material, layer);
            // The paddle release and selector are mirrored at x ±0.0169 so they read from either
            // side.
            BoxColor(r, "MagazinePaddleRelease", new Vector3(0.0169f, -0.0404f, 0.097f),
                new Vector3(0.0068f, 0.0253f, 0.0211f), Mp5Steel, material, layer);
            BoxColor(r, "MagazinePaddleReleaseLeft", new Vector3(-0.0169f, -0.0404f, 0.097f),
                new Vector3(0.0068f, 0.0253f, 0.0211f), Mp5Steel, material, layer);
            BoxColor(r, "Selector", new Vector3(-0.0169f, -0.0345f, 0.0338f),
                new Vector3(0.0068f, 0.0135f, 0.027f), Mp5Polymer, material, layer);
            BoxColor(r, "SelectorRight", new Vector3(0.0169f, -0.0345f, 0.0338f),
                new Vector3(0.0068f, 0.0135f, 0.027f), Mp5Polymer, material, layer);
            // Selector markings on both sides.
            BoxColor(r, "SelectorMarkingLeft", new Vector3(-0.0173f, -0.025f, 0.025f),
                new Vector3(0.0068f, 0.0101f, 0.0101f), Mp5Markings, material, layer);
            BoxColor(r, "SelectorMarkingRight", new Vector3(0.0173f, -0.025f, 0.025f),
                new Vector3(0.0068f, 0.0101f, 0.0101f), Mp5Markings, material, layer);
            BoxColor(r, "MagazineWellCollar", new Vector3(0f, -0.0252f, 0.119f),
                new Vector3(0.0287f, 0.0574f, 0.0338f), Mp5Steel, material, layer);
            // The magazine parts are children of this anchor, so moving gm.Magazine away from
            // MagazineHome carries all three together.
            gm.MagazineHome = new Vector3(0f, -0.0758f, 0.1223f);
            gm.Magazine = NewAnchor(r, "Magazine", gm.MagazineHome, layer);
            // Two stacked magazine sections: the upper raked 6 degrees, the lower 22 degrees.
            SmgBoxColorRot(gm.Magazine, "MagazineUpper", Vector3.zero,
                new Vector3(0.0270f, 0.0633f, 0.0321f), new Vector3(-6f, 0f, 0f), Mp5MagSteel, material, layer);
            // The lower section and the floorplate share the 22 degree rake, and the floorplate
            // sits below the lower section's center.
            SmgBoxColorRot(gm.Magazine, "MagazineLower", new Vector3(0f, -0.0608f, 0.0152f),
                new Vector3(0.0270f, 0.0633f, 0.0321f), new Vector3(-22f, 0f, 0f), Mp5MagSteel, material, layer);
            SmgBoxColorRot(gm.Magazine, "MagazineFloorplate", new Vector3(0f, -0.0915f, 0.0276f),
                new Vector3(0.03f, 0.005f, 0.036f), new Vector3(-22f, 0f, 0f), SmgMagFloorplate, material, layer);
            BoxColor(r, "StockRail", new Vector3(0f, 0.0102f, -0.14f),
                new Vector3(0.0287f, 0.0236f, 0.169f), Mp5Steel, material, layer);
            BoxColor(r, "ButtPlate", new Vector3(0f, -0.0193f, -0.2278f),
                new Vector3(0.0287f, 0.1038f, 0.0135f), Mp5Polymer, material, layer);
            // The laser is placed on the left side of the handguard, near its forward end.
            if (laser) BuildLaserModule(r, gm, new Vector3(-0.0269f, 0.014f, 0.2489f), false, material, layer);
            // 0.3392 is 0.0004 behind the barrel's front face (0.2568 + 0.1656 / 2 = 0.3396). With
            // a suppressor, the distance returned by SmgBuildSuppressor replaces it.
            float muzzleMp5 = 0.3392f;
            if (supp) muzzleMp5 = SmgBuildSuppressor(r, gm, 0.3392f, material, layer);
            Vector3 mp5LeftHand = new Vector3(0f, -0.04f, 0.2253f);
            Vector3 mp5LeftBlock = new Vector3(0.052f, 0.075f, 0.065f);
            // The grip is built at the handguard's center z of 0.2253. The support hand then moves
            // back to 0.2113 and uses a smaller block (0.046 × 0.058 × 0.036 instead of 0.052 ×
            // 0.075 × 0.065) to sit on the grip.
            if (grip)
            {
                SmgBuildGrip(r, gm, 0.2253f, -0.0134f, material, layer);
                mp5LeftHand = new Vector3(0f, -0.041f, 0.2113f);
                mp5LeftBlock = new Vector3(0.046f, 0.058f, 0.036f);
            }
            // The hand boxes are children of their anchors. Offsetting an anchor from its home
            // moves the hand without rebuilding it.
            gm.RightHandHome = new Vector3(0f, -0.072f, 0.0127f);
            gm.RightHand = NewAnchor(r, "RightHand", gm.RightHandHome, layer);
            BoxRot(gm.RightHand, "GripHand", Vector3.zero,
                new Vector3(0.052f, 0.072f, 0.07f), new Vector3(30f, 0f, 0f), 8, material, layer);
            gm.LeftHandHome = mp5LeftHand;
            gm.LeftHand = NewAnchor(r, "LeftHand", gm.LeftHandHome, layer);
            BoxRot(gm.LeftHand, "SupportHand", Vector3.zero,
                mp5LeftBlock, new Vector3(-10f, 0f, 0f), 8, material, layer);
            // Muzzle sits on the bore at the barrel's y of 0.006. MuzzleTip sits at the same z but
            // at SightHeight, so the two differ only in height.
            gm.Muzzle = NewAnchor(r, "Muzzle", new Vector3(0f, 0.006f, muzzleMp5), layer);
            gm.MuzzleTip = NewAnchor(r, "MuzzleTip", new Vector3(0f, gm.SightHeight, muzzleMp5), layer);
            gm.Ejection = NewAnchor(r, "EjectionPort", new Vector3(0.02f, 0.02f, 0.085f), layer);
            // Hip and sprint are fixed offsets. The aim pose drops the model by SightHeight with
            // no rotation and pushes it forward by the chosen aim distance.
            gm.Hip = new GunPose(new Vector3(0.125f, -0.13f, 0.36f), new Vector3(1.5f, -3f, -5f));
            gm.Ads = new GunPose(new Vector3(0f, -gm.SightHeight, mp5AdsZ), Vector3.zero);
            gm.Sprint = new GunPose(new Vector3(0.165f, -0.1f, 0.29f), new Vector3(-16f, 26f, -24f));
            // Called after every other part exists, and only for the holo sight.
            if (hasHolo) Mp5HoloStandIns(r, gm, material, layer);
            return gm;
        }

        /// <summary>
        /// -1 has every bit set. The resolved mask still comes from SmgKit, and the requested sight
        /// is RedDot.
        /// </summary>
        public static GunModel BuildMac10(Transform parent, Material material, int layer) => BuildMac10(parent, material, layer, -1);
        public static GunModel BuildMac10(Transform parent, Material material, int layer, int mask)
            => BuildMac10Sighted(parent, material, layer, mask, SightKind.RedDot);

        /// <summary>
        /// Unlike the MP5, mounted here means only a fitted holo, and it selects the holo builder.
        /// Every optic-dependent hide keys on hasOptic, so holo and reflex hide the same iron
        /// parts. No grip bit is read for this weapon.
        /// </summary>
        static GunModel BuildMac10Sighted(Transform parent, Material material, int layer, int mask, SightKind sight)
        {
            int m = SmgKit(WeaponId.Mac10, mask);
            bool hasOptic = SmgHas(m, AttachmentBits.Optic);
            bool mounted = FittedSight(WeaponId.Mac10, m, sight) == SightKind.Holo;
            bool supp = SmgHas(m, AttachmentBits.Suppressor);
            bool laser = SmgHas(m, AttachmentBits.Laser);

            var gm = new GunModel();
            gm.Root = NewRoot("Viewmodel MAC10", parent, layer);
            gm.Mask = m;
            gm.Kind = WeaponKind.Smg;
            gm.CanAds = true;
            // The highest recoil scale in this file, versus 1.15 for the MP5.
            gm.RecoilScale = 1.35f;
            Transform r = gm.Root;

            // Receiver top is at 0.022 + 0.01605 = 0.03815. The bevels (y 0.0376 to 0.0382) and
            // grooves (0.0377 to 0.0382) straddle that surface.
            BoxColor(r, "Receiver", new Vector3(0f, 0.022f, 0.0034f), new Vector3(0.0321f, 0.0321f, 0.1941f), Mac10Steel, material, layer);
            BoxColor(r, "LowerReceiver", new Vector3(0f, -0.0092f, 0.0055f), new Vector3(0.0371f, 0.0338f, 0.19f), Mac10Polymer, material, layer);
            // The cocking knob and its slot on top of the receiver.
            gm.CyclePartHome = Vector3.zero;
            // The cocking anchor's home is the root origin, so the handle's offset (0, 0.0414,
            // 0.0165) is effectively in root space. CycleTravel is 0.0675.
            gm.CycleTravel = 0.0675f;
            gm.CyclePart = NewAnchor(r, "CockingKnob", gm.CyclePartHome, layer);
            Box(gm.CyclePart, "ChargingHandle", new Vector3(0f, 0.0414f, 0.0165f),
                new Vector3(0.0135f, 0.0118f, 0.027f), 30, material, layer);
            // The slot and ejection edge are thin dark strips on the receiver top. With an optic
            // they are hidden along with the knob.
            Transform mac10CockingSlot = BoxColor(r, "CockingSlot", new Vector3(0f, 0.037975f, -0.01725f),
                new Vector3(0.001f, 0.00075f, 0.0945f), Mac10SlotShadow, material, layer);
            Transform mac10EjectionEdge = BoxColor(r, "EjectionPortEdge", new Vector3(0.013875f, 0.038025f, -0.015f),
                new Vector3(0.00415f, 0.00085f, 0.003f), Mac10SlotShadow, material, layer);
            if (hasOptic)
            {
                HideInOwnViewWhileAimed(gm, gm.CyclePart);
                HideInOwnViewWhileAimed(gm, mac10CockingSlot);
                HideInOwnViewWhileAimed(gm, mac10EjectionEdge);
            }
            BoxColor(r, "ReceiverTopBevelLeft", new Vector3(-0.0155f, 0.0379f, 0.0034f), new Vector3(0.001f, 0.0006f, 0.194f), Mac10EdgeLight, material, layer);
            BoxColor(r, "ReceiverTopBevelRight", new Vector3(0.0155f, 0.0379f, 0.0034f), new Vector3(0.001f, 0.0006f, 0.194f), Mac10EdgeLight, material, layer);
            // As on the MP5, each light lip abuts the rear edge of its dark groove. For example,
            // the rear groove at -0.03, 0.0015 deep, ends at -0.03075, where the lip spanning
            // -0.03175 to -0.03075 begins.
            BoxColor(r, "ReceiverTopGrooveRear", new Vector3(0f, 0.03795f, -0.03f),
                new Vector3(0.029f, 0.0005f, 0.0015f), Mac10GrooveShadow, material, layer);
            BoxColor(r, "ReceiverTopGrooveRearLip", new Vector3(0f, 0.03795f, -0.03125f),
                new Vector3(0.029f, 0.0005f, 0.001f), Mac10EdgeLight, material, layer);
            BoxColor(r, "ReceiverTopGrooveMid", new Vector3(0f, 0.03795f, -0.019f),
                new Vector3(0.029f, 0.0005f, 0.003f), Mac10GrooveShadow, material, layer);
            BoxColor(r, "ReceiverTopGrooveMidLip", new Vector3(0f, 0.03795f, -0.021f),
                new Vector3(0.029f, 0.0005f, 0.001f), Mac10EdgeLight, material, layer);
            BoxColor(r, "ReceiverTopGrooveFront", new Vector3(0f, 0.03795f, 0.01f),
                new Vector3(0.029f, 0.0005f, 0.005f), Mac10GrooveShadow, material, layer);
            BoxColor(r, "ReceiverTopGrooveFrontLip", new Vector3(0f, 0.03795f, 0.007f),
                new Vector3(0.029f, 0.0005f, 0.001f), Mac10EdgeLight, material, layer);
            BoxColor(r, "EjectionPortPanel", new Vector3(0.0165f, 0.0245f, 0.0034f), new Vector3(0.004f, 0.0186f, 0.0413f), Mac10Polymer, material, layer);
            BoxColor(r, "SelectorDisc", new Vector3(-0.0165f, 0.014f, -0.011f), new Vector3(0.0034f, 0.0102f, 0.0102f), Mac10Polymer, material, layer);
            // The barrel ends at 0.1143 + 0.038 / 2 = 0.1333, exactly the unsuppressed muzzle
            // distance used below.
            BoxColor(r, "Barrel", new Vector3(0f, 0.006f, 0.1143f), new Vector3(0.0169f, 0.0169f, 0.038f), Mac10Steel, material, layer);
            Transform mac10FrontSight = BoxColor(r, "FrontSightBase", new Vector3(0f, 0.0407f, 0.093f),
                new Vector3(0.0169f, 0.0085f, 0.015f), Mac10Steel, material, layer);
            if (hasOptic) HideInOwnViewWhileAimed(gm, mac10FrontSight);
            // The front strap loop under the barrel.
            BoxColor(r, "FrontStrapLoop", new Vector3(0f, -0.0167f, 0.1173f),
                new Vector3(0.0203f, 0.0305f, 0.0084f), Mac10Polymer, material, layer);
            // The irons distance stays in force unless an optic branch replaces it.
            float mac10AdsZ = Mac10IronsAdsZ;
            if (hasOptic)
            {
                // The spec's aim fallback is Mac10IronsAdsZ. The reflex path builds at z 0.075 and
                // computes its aim distance at that same z, so the two stay aligned.
                OpticSpec opticMac10 = OpticSpec.OpenReflex(AkDotMountHeight, 0.36f, Mac10IronsAdsZ);
                opticMac10.SetAimedMountColor(Mac10Steel);
                if (mounted)
                {
                    mac10AdsZ = BuildMac10HoloSight(r, gm, in opticMac10, material, layer);
                }
                else
                {
                    BuildReflexOptic(r, gm, in opticMac10, Mac10OpticRailTopY, 0.075f, material, layer);
                    mac10AdsZ = SmgOpticAdsZ(in opticMac10, 0.075f);
                }
            }
            else
            {
                // The post is centered half its 0.0065 length below Mac10IronsSightHeight, so its
                // top sits exactly on the sight line.
                gm.SightHeight = Mac10IronsSightHeight;
                const float postLen = 0.0065f;
                BoxColor(r, "FrontSightPost", new Vector3(0f, Mac10IronsSightHeight - postLen * 0.5f, 0.093f),
                    new Vector3(0.003f, postLen, 0.008f), Mac10Steel, material, layer);
                BoxColor(r, "RearSightBase", new Vector3(0f, 0.0428f, -0.08f), new Vector3(0.016f, 0.0104f, 0.01f), Mac10Steel, material, layer);
                // The rear prongs are 0.005 wide at ±0.0055, leaving a 0.006 notch between inner
                // edges at ±0.003. The 0.003-wide front post fits inside it.
                BoxColor(r, "RearSightLeft", new Vector3(-0.0055f, Mac10IronsSightHeight, -0.08f), new Vector3(0.005f, 0.007f, 0.01f), Mac10Steel, material, layer);
                BoxColor(r, "RearSightRight", new Vector3(0.0055f, Mac10IronsSightHeight, -0.08f), new Vector3(0.005f, 0.007f, 0.01f), Mac10Steel, material, layer);
            }
            // Pistol grip with the magazine well.
            BoxColor(r, "GripMagwell", new Vector3(0f, -0.0615f, -0.0198f), new Vector3(0.0338f, 0.0759f, 0.0549f), Mac10Polymer, material, layer);
            // The body is centered 0.0328 above the anchor and is 0.146 tall, so its top lands at
            // root y -0.03. That is inside the grip magwell, which spans -0.09945 to -0.02355.
            gm.MagazineHome = new Vector3(0f, -0.1358f, -0.0198f);
            gm.Magazine = NewAnchor(r, "Magazine", gm.MagazineHome, layer);
            BoxColor(gm.Magazine, "MagazineBody", new Vector3(0f, 0.0328f, 0f), new Vector3(0.0219f, 0.146f, 0.049f), Mac10Steel, material, layer);
            // The floorplate spans -0.0447 to -0.0387 relative to the anchor, overlapping the
            // body's bottom at -0.0402.
            BoxColor(gm.Magazine, "MagazineFloorplate", new Vector3(0f, -0.0417f, 0f),
                new Vector3(0.0253f, 0.006f, 0.054f), SmgMagFloorplate, material, layer);
            // Separate stamped trigger-frame panels, including the lower bow.
            BoxColor(r, "TriggerGuardRear", new Vector3(0f, -0.0382f, 0.0106f), new Vector3(0.0219f, 0.0264f, 0.0136f), Mac10Polymer, material, layer);
            // The front panel is half the rear panel's depth. The bow's 0.0532 length spans z
            // 0.0038 to 0.057, joining both panels.
            BoxColor(r, "TriggerGuardFront", new Vector3(0f, -0.0382f, 0.0536f), new Vector3(0.0219f, 0.0264f, 0.0068f), Mac10Polymer, material, layer);
            BoxColor(r, "TriggerGuardBow", new Vector3(0f, -0.048f, 0.0304f), new Vector3(0.0219f, 0.0068f, 0.0532f), Mac10Polymer, material, layer);
            BoxColor(r, "Trigger", new Vector3(0f, -0.03275f, 0.027f), new Vector3(0.011f, 0.0165f, 0.0068f), Mac10Steel, material, layer);
            BoxColor(r, "StockRailTop", new Vector3(0f, 0.0271f, -0.1004f), new Vector3(0.0371f, 0.0102f, 0.0203f), Mac10Steel, material, layer);
            BoxColor(r, "StockLug", new Vector3(0f, -0.0177f, -0.09805f), new Vector3(0.0371f, 0.0169f, 0.025f), Mac10Steel, material, layer);
            // These struts run along the receiver top near the rear, so with an optic they are
            // registered to hide while aimed.
            Transform leftWire = BoxColor(r, "WireStrutLeft", new Vector3(-0.0175f, 0.0407f, -0.0599f),
                new Vector3(0.0068f, 0.0068f, 0.0675f), Mac10WireSteel, material, layer);
            Transform rightWire = BoxColor(r, "WireStrutRight", new Vector3(0.0175f, 0.0407f, -0.0599f),
                new Vector3(0.0068f, 0.0068f, 0.0675f), Mac10WireSteel, material, layer);
            if (hasOptic)
            {
                HideInOwnViewWhileAimed(gm, leftWire);
                HideInOwnViewWhileAimed(gm, rightWire);
            }
            BoxColor(r, "ButtPlate", new Vector3(0f, -0.018f, -0.1122f), new Vector3(0.0371f, 0.0506f, 0.0068f), Mac10Steel, material, layer);
            // The laser is on the left side, near the front sight base's z.
            if (laser) BuildLaserModule(r, gm, new Vector3(-0.02355f, 0.016f, 0.08f), false, material, layer);
            // The suppressor builder receives the barrel's end, 0.1333, and its return value
            // replaces it as the muzzle distance.
            float muzzleMac10 = 0.1333f;
            if (supp) muzzleMac10 = SmgBuildSuppressor(r, gm, 0.1333f, material, layer);
            // The right hand sits at the grip magwell's z of -0.0198. The support hand is forward,
            // near the barrel and strap loop.
            gm.RightHandHome = new Vector3(0f, -0.064f, -0.0198f);
            gm.RightHand = NewAnchor(r, "RightHand", gm.RightHandHome, layer);
            Box(gm.RightHand, "GripHand", Vector3.zero, new Vector3(0.05f, 0.052f, 0.064f), 8, material, layer);
            gm.LeftHandHome = new Vector3(0f, -0.032f, 0.096f);
            gm.LeftHand = NewAnchor(r, "LeftHand", gm.LeftHandHome, layer);
            BoxRot(gm.LeftHand, "SupportHand", Vector3.zero,
                new Vector3(0.05f, 0.07f, 0.062f), new Vector3(-6f, 0f, 0f), 8, material, layer);
            gm.Muzzle = NewAnchor(r, "Muzzle", new Vector3(0f, 0.006f, muzzleMac10), layer);
            // When aimed with irons, this tip lies on the same height as the post top and rear
            // prongs.
            gm.MuzzleTip = NewAnchor(r, "MuzzleTip", new Vector3(0f, gm.SightHeight, muzzleMac10), layer);
            gm.Ejection = NewAnchor(r, "EjectionPort", new Vector3(0.02f, 0.02f, 0.04f), layer);
            gm.Hip = new GunPose(new Vector3(0.115f, -0.15f, 0.33f), new Vector3(1.5f, -3f, -5f));
            // The aim distance here is the irons value, the holo builder's return, or the reflex
            // value at z 0.075.
            gm.Ads = new GunPose(new Vector3(0f, -gm.SightHeight, mac10AdsZ), Vector3.zero);
            gm.Sprint = new GunPose(new Vector3(0.15f, -0.1f, 0.27f), new Vector3(-16f, 26f, -24f));
            return gm;
        }

        /// <summary>
        /// Same pattern as the Mac-10 overloads: mask -1 and a RedDot request passed to
        /// BuildMp9Sighted.
        /// </summary>
        public static GunModel BuildMp9(Transform parent, Material material, int layer) => BuildMp9(parent, material, layer, -1);
        public static GunModel BuildMp9(Transform parent, Material material, int layer, int mask)
            => BuildMp9Sighted(parent, material, layer, mask, SightKind.RedDot);
    }
}
