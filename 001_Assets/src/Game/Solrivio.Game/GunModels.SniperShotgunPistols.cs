using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The viewmodel is BUILT, not instantiated: Unity primitives joined at
    /// construction into a gun with nameable anchors (muzzle, sights, hands,
    /// bolt, magazine, slide, rail). Everything above this layer speaks in
    /// those anchors; nothing above this layer enumerates models or kinds.
    ///
    /// Joint rule, inherited from <see cref="Box"/>: boxes are abutted and sunk
    /// one pixel only, so every joint closes and every silhouette stays
    /// rectangular.
    /// </summary>
    public static partial class GunModels
    {
        public static GunModel BuildAwp(Transform parent, Material material, int layer, int mask)
        {
            var model = new GunModel { Mask = mask }; model.Root = NewRoot("Viewmodel AWP", parent, layer);
            model.Kind = WeaponKind.Sniper; model.CanAds = true; model.RecoilScale = 2.2f;
            const float sightH = 0.05663f;
            model.SightHeight = sightH;
            Transform r = model.Root;

            BoxColor(r, "Receiver", new Vector3(0, 0.01022f, 0.14723f), new Vector3(0.03038f, 0.04641f, 0.19406f), AwpChassis, material, layer);
            BoxColor(r, "ScopeBase", new Vector3(0, 0.03216f, 0.14723f), new Vector3(0.01772f, 0.00506f, 0.16031f), AwpChassis, material, layer);
            // Rings, rear then front of the tube.
            BoxColor(r, "ScopeRingRear", new Vector3(0, 0.03848f, 0.08817f), new Vector3(0.03375f, 0.01266f, 0.02194f), AwpChassis, material, layer);
            BoxColor(r, "ScopeRingFront", new Vector3(0, 0.03848f, 0.2063f), new Vector3(0.03375f, 0.01266f, 0.02194f), AwpChassis, material, layer);
            // The tube rides the sight axis: ADS puts the AXLE at screen centre,
            // and everything hanging below that line shades the bottom of the image.
            BoxColor(r, "ScopeTube", new Vector3(0, sightH, 0.14723f), new Vector3(0.02869f, 0.02869f, 0.21094f), AwpScope, material, layer);
            BoxColor(r, "ScopeBell", new Vector3(0, sightH, 0.26114f), new Vector3(0.04725f, 0.04725f, 0.05906f), AwpScope, material, layer);
            BoxColor(r, "ScopeLens", new Vector3(0, sightH, 0.28899f), new Vector3(0.03881f, 0.03881f, 0.00506f), AwpLensCoat, material, layer);
            BoxColor(r, "ScopeEyepiece", new Vector3(0, sightH, 0.04177f), new Vector3(0.03713f, 0.03713f, 0.04641f), AwpScope, material, layer);
            BoxColor(r, "ScopeTurret", new Vector3(0, 0.07772f, 0.15145f), new Vector3(0.03375f, 0.02363f, 0.03375f), AwpScope, material, layer);

            BoxColor(r, "Barrel", new Vector3(0, 0.006f, 0.44255f), new Vector3(0.02194f, 0.02194f, 0.41344f), AwpBlued, material, layer);
            BoxColor(r, "MuzzleCrown", new Vector3(0, 0.006f, 0.6577f), new Vector3(0.02784f, 0.02784f, 0.05063f), AwpBlued, material, layer);
            BoxColor(r, "Forend", new Vector3(0, -0.01805f, 0.30333f), new Vector3(0.0405f, 0.07847f, 0.21094f), AwpPolymer, material, layer);
            BuildLaserModuleIfFitted(r, model, mask, new Vector3(-0.028250001f, 0.0010000002f, 0.37f), false, material, layer);
            // Bipod mount + legs: the unmistakable bolt-sniper silhouette
            // under the forend.
            BoxColor(r, "BipodMount", new Vector3(0, -0.05475f, 0.39783f), new Vector3(0.01856f, 0.02194f, 0.02025f), AwpChassis, material, layer);
            LongGunBoxRot(r, "BipodLegLeft", new Vector3(-0.01097f, -0.05981f, 0.32442f), new Vector3(0.01013f, 0.01181f, 0.14766f), new Vector3(0, 0, 6), AwpChassis, material, layer);
            LongGunBoxRot(r, "BipodLegRight", new Vector3(0.01097f, -0.05981f, 0.32442f), new Vector3(0.01013f, 0.01181f, 0.14766f), new Vector3(0, 0, -6), AwpChassis, material, layer);

            model.MagazineHome = new Vector3(0f, -0.05306f, 0.10294f);
            model.Magazine = BoxColor(r, "Magazine", model.MagazineHome, new Vector3(0.02363f, 0.04219f, 0.06328f), AwpScope, material, layer);
            Box(model.Magazine, "MagazinePlate", new Vector3(0, -0.45994f, 0), new Vector3(1.14262f, 0.11993f, 1.05341f), Gunmetal, material, layer);
            BoxColor(r, "ChassisUnderAction", new Vector3(0, -0.02986f, 0.06075f), new Vector3(0.02869f, 0.03797f, 0.14766f), AwpChassis, material, layer);

            // Trigger guard, polymer pistol grip, and the stock:
            // comb / rear block / web / lower bar, capped by a near-black butt pad
            // so the distance from the eye reads through dark pixels.
            BoxColor(r, "TriggerGuardFront", new Vector3(0, -0.05813f, 0.06539f), new Vector3(0.02025f, 0.027f, 0.00844f), AwpScope, material, layer);
            BoxColor(r, "TriggerGuardStrap", new Vector3(0, -0.06825f, 0.04598f), new Vector3(0.02025f, 0.00675f, 0.04641f), AwpScope, material, layer);
            BoxColor(r, "Trigger", new Vector3(0, -0.05475f, 0.0502f), new Vector3(0.00844f, 0.01688f, 0.00675f), AwpScope, material, layer);
            LongGunBoxRot(r, "PistolGrip", new Vector3(0, -0.07163f, 0.01223f), new Vector3(0.02869f, 0.08438f, 0.03797f), new Vector3(15, 0, 0), AwpPolymer, material, layer);
            BoxColor(r, "StockComb", new Vector3(0, -0.01172f, -0.09745f), new Vector3(0.03713f, 0.03544f, 0.29531f), AwpPolymer, material, layer);
            BoxColor(r, "StockRearBlock", new Vector3(0, -0.05011f, -0.16495f), new Vector3(0.03713f, 0.04134f, 0.16031f), AwpPolymer, material, layer);
            BoxColor(r, "StockWeb", new Vector3(0, -0.05011f, -0.01941f), new Vector3(0.03713f, 0.04134f, 0.02953f), AwpPolymer, material, layer);
            BoxColor(r, "StockLowerBar", new Vector3(0, -0.08766f, -0.12698f), new Vector3(0.03713f, 0.03375f, 0.23625f), AwpPolymer, material, layer);
            BoxColor(r, "ButtPad", new Vector3(0, -0.04927f, -0.25355f), new Vector3(0.03881f, 0.11053f, 0.01688f), AwpScope, material, layer);

            // Bolt handle: the side detail is the read. Shroud, stem, sweep and
            // knob hang off the cycle anchor, so they slide rearward as one unit.
            model.CyclePartHome = new Vector3(0f, 0.01778f, 0.08395f);
            model.CycleTravel = 0.075940f;
            model.CyclePart = NewAnchor(r, "BoltHandle", model.CyclePartHome, layer);
            Box(model.CyclePart, "BoltShroud", new Vector3(0, 0, -0.02953f), new Vector3(0.01856f, 0.02531f, 0.04641f), 30, material, layer);
            Box(model.CyclePart, "BoltStem", new Vector3(0.02531f, 0, -0.01285f), new Vector3(0.04641f, 0.01013f, 0.01013f), 30, material, layer);
            BoxRot(model.CyclePart, "BoltSweep", new Vector3(0.04852f, -0.01306f, -0.03680f), new Vector3(0.01266f, 0.01266f, 0.05456f), new Vector3(-28.6f, 0, 0), 30, material, layer);
            Box(model.CyclePart, "BoltKnob", new Vector3(0.05231f, -0.02612f, -0.06075f), new Vector3(0.02194f, 0.02194f, 0.02194f), 30, material, layer);
            model.RightHandHome = new Vector3(0f, -0.06825f, 0.00802f);
            model.RightHand = NewAnchor(r, "RightHand", model.RightHandHome, layer);
            // Trigger hand: over the pistol grip, index down on the trigger.
            BoxRot(model.RightHand, "GripHand", Vector3.zero, new Vector3(0.054f, 0.07594f, 0.070030f), new Vector3(15, 0, 0), 8, material, layer);
            // Support hand grips the forend.
            model.LeftHandHome = new Vector3(0f, -0.0615f, 0.26114f);
            model.LeftHand = NewAnchor(r, "LeftHand", model.LeftHandHome, layer);
            BoxRot(model.LeftHand, "SupportHand", Vector3.zero, new Vector3(0.054f, 0.07594f, 0.070030f), new Vector3(-8, 0, 0), 8, material, layer);

            model.Muzzle = NewAnchor(r, "Muzzle", new Vector3(0, 0.006f, 0.68302f), layer);
            model.MuzzleTip = NewAnchor(r, "MuzzleTip", new Vector3(0, sightH, 0.68302f), layer);
            model.Ejection = NewAnchor(r, "EjectionPort", new Vector3(0.020250f, 0.014440f, 0.10083f), layer);

            model.Hip = new GunPose(new Vector3(0.145f, -0.15f, 0.36f), new Vector3(2, -4, -6));
            model.Ads = new GunPose(new Vector3(0, -sightH, 0.27f), Vector3.zero);
            // The sprint sweep, not just a tilt.
            model.Sprint = new GunPose(new Vector3(0.185f, -0.11f, 0.3f), new Vector3(-18, 28, -22));
            return model;
        }

        // --- M870 ----------------------------------------------------------- //
        // Parkerized phosphate metal, walnut wood, and the shell head's
        // red-over-brass hull.
        public static GunModel BuildM870(Transform parent, Material material, int layer)
        {
            return BuildM870(
                parent,
                material,
                layer,
                AttachmentDefs.DefaultMask(WeaponId.Shotgun)
            );
        }

        public static GunModel BuildM870(Transform parent, Material material, int layer, int mask)
        {
            var model = new GunModel { Mask = mask }; model.Root = NewRoot("Viewmodel M870", parent, layer);
            model.Kind = WeaponKind.Shotgun;
            model.CanAds = true;
            model.RecoilScale = 2.0f;
            const float sightH = 0.02592f;
            model.SightHeight = sightH;
            Transform r = model.Root;

            BoxColor(r, "Receiver", new Vector3(0f, -0.00319f, 0.14766f), new Vector3(0.03544f, 0.04978f, 0.19913f), M870Parkerized, material, layer);
            // Ejection-port cover: a dark bar flush over the port on the
            // right of the receiver.
            Box(r, "EjectionPortCover", new Vector3(0.01856f, 0.0044f, 0.19997f), new Vector3(0.00253f, 0.02363f, 0.07594f), 9, material, layer);

            // The barrel, the magazine tube under it with its cap, and the bead
            // ramp on top so the bead reads as attached to the steel.
            BoxColor(r, "Barrel", new Vector3(0f, 0.012f, 0.41091f), new Vector3(0.020250f, 0.020250f, 0.337500f), M870Parkerized, material, layer);
            BoxColor(r, "TubeMagazine", new Vector3(0f, -0.01838f, 0.37294f), new Vector3(0.02109f, 0.02109f, 0.25313f), M870Parkerized, material, layer);
            BoxColor(r, "MagazineCap", new Vector3(0f, -0.01838f, 0.50794f), new Vector3(0.02447f, 0.02447f, 0.02194f), M870Parkerized, material, layer);
            BuildLaserModuleIfFitted(r, model, mask, new Vector3(-0.018125001f, 0.0039999997f, 0.5360f), false, material, layer);
            BoxColor(r, "FrontBeadRamp", new Vector3(0f, 0.01959f, 0.57291f), new Vector3(0.00591f, 0.00506f, 0.01181f), M870Parkerized, material, layer);
            Box(r, "FrontBead", new Vector3(0f, sightH - 0.00211f, 0.57628f), new Vector3(0.00422f, 0.00422f, 0.00422f), 5, material, layer);
            // Trigger guard under the pistol grip (its gap is part of the read
            // against the flared butt block).
            BoxColor(r, "TriggerGuard", new Vector3(0, -0.04369f, 0.0945f), new Vector3(0.02531f, 0.03206f, 0.08016f), M870Parkerized, material, layer);
            // The stock: a walnut wrist behind the trigger, then a grip block
            // that opens out down and back, then the comb and the toe.
            BoxColor(r, "StockWrist", new Vector3(0f, -0.02597f, 0.02489f), new Vector3(0.03375f, 0.06581f, 0.04641f), M870Walnut, material, layer);
            BoxColor(r, "StockGrip", new Vector3(0f, -0.05086f, -0.02025f), new Vector3(0.03544f, 0.09197f, 0.05231f), M870Walnut, material, layer);
            LongGunBoxRot(r, "StockComb", new Vector3(0f, -0.0555f, -0.12319f), new Vector3(0.03713f, 0.06919f, 0.20756f), new Vector3(-7f, 0, 0), M870Walnut, material, layer);
            LongGunBoxRot(r, "StockToe", new Vector3(0f, -0.07767f, -0.12615f), new Vector3(0.03713f, 0.07594f, 0.22444f), new Vector3(-16f, 0, 0), M870Walnut, material, layer);
            // Dark butt cap: a broad flat rubber plate on the butt's BACK face.
            Box(r, "ButtPad", new Vector3(0f, -0.08693f, -0.23203f), new Vector3(0.03881f, 0.11011f, 0.027f), 9, material, layer);
            // Pump forend: the cycle hand's anchor, so the rear/front travel
            // moves it and every part CARRIED with it — the two long action
            // bars (box pair, not cylinders) travel with it.
            model.CyclePartHome = new Vector3(0f, -0.02344f, 0.41091f);
            model.CycleTravel = 0.07594f;
            model.CyclePart = NewAnchor(r, "PumpForend", model.CyclePartHome, layer);
            BoxColor(model.CyclePart, "PumpWood", new Vector3(0, 0, 0), new Vector3(0.0405f, 0.04809f, 0.17128f), M870Walnut, material, layer);
            Box(model.CyclePart, "ActionBarLeft", new Vector3(-0.01266f, 0.0135f, -0.15188f), new Vector3(0.00338f, 0.00506f, 0.16875f), 30, material, layer);
            Box(model.CyclePart, "ActionBarRight", new Vector3(0.01266f, 0.0135f, -0.15188f), new Vector3(0.00338f, 0.00506f, 0.16875f), 30, material, layer);
            // The support hand hangs under the pump, so it travels with it.
            model.LeftHandHome = new Vector3(0f, -0.02025f, 0f);
            model.LeftHand = NewAnchor(model.CyclePart, "LeftHand", model.LeftHandHome, layer);
            BoxRot(model.LeftHand, "SupportHand", Vector3.zero, new Vector3(0.054f, 0.07594f, 0.07003f), new Vector3(-6, 0, 0), 8, material, layer);

            // Shell in the support hand: a red-over-brass hull, hidden until shown.
            model.Shell = NewAnchor(model.LeftHand, "ShellHand", new Vector3(0f, 0.042f, 0.020f), layer);
            BoxColor(model.Shell, "ShellHullHand", new Vector3(0f, 0, 0.00506f), new Vector3(0.01856f, 0.01856f, 0.05063f), M870ShellRed, material, layer);
            BoxColor(model.Shell, "ShellBrassHand", new Vector3(0f, 0, -0.02531f), new Vector3(0.02025f, 0.02025f, 0.01013f), M870ShellBrass, material, layer);
            model.Shell.gameObject.SetActive(false);

            // Right hand: a PALM-DOWN claw over the walnut behind the trigger.
            model.RightHandHome = new Vector3(0f, -0.0538f, 0.01013f);
            model.RightHand = NewAnchor(r, "RightHand", model.RightHandHome, layer);
            BoxRot(model.RightHand, "GripHand", Vector3.zero, new Vector3(0.056f, 0.07594f, 0.07594f), new Vector3(12, 0, 0), 8, material, layer);

            model.Muzzle = NewAnchor(r, "Muzzle", new Vector3(0f, 0.012f, 0.57966f), layer);
            model.MuzzleTip = NewAnchor(r, "MuzzleTip", new Vector3(0f, sightH, 0.57966f), layer);
            model.Ejection = NewAnchor(r, "EjectionPort", new Vector3(0.02363f, 0.0044f, 0.19997f), layer);

            model.Hip = new GunPose(new Vector3(0.14f, -0.14f, 0.37f), new Vector3(1.5f, -3f, -5f));
            model.Ads = new GunPose(new Vector3(0, -sightH, 0.25f), Vector3.zero);
            model.Sprint = new GunPose(new Vector3(0.175f, -0.10f, 0.3f), new Vector3(-16, 26, -24));
            return model;
        }
        // --- Glock ----------------------------------------------------------- //

        static Transform PistolBoxRot(Transform parent, string name, Vector3 center, Vector3 size, Vector3 euler, Color color, Material material, int layer) =>
            BoxCore(parent, name, center, size, euler, color, material, layer);

        public static GunModel BuildGlock(Transform parent, Material material, int layer)
        {
            return BuildGlock(
                parent,
                material,
                layer,
                AttachmentDefs.DefaultMask(WeaponId.Glock)
            );
        }

        public static GunModel BuildGlock(Transform parent, Material material, int layer, int mask)
        {
            var model = new GunModel { Mask = mask }; model.Root = NewRoot("Viewmodel Glock", parent, layer);
            model.Kind = WeaponKind.Pistol; model.SightHeight = 0.01434f; model.CanAds = true; model.RecoilScale = 1.25f;
            Transform r = model.Root;

            // The SLIDE is the cycle piece: its boxes hang as children of the
            // cycle anchor so travel drags the slide and its sights with it.
            model.CyclePartHome = Vector3.zero;
            model.CycleTravel = 0.027f;
            model.CyclePart = NewAnchor(r, "SlideAssembly", model.CyclePartHome, layer);
            var slide = model.CyclePart;
            BoxColor(slide, "Slide", new Vector3(0, -0.00084f, 0.05147f), new Vector3(0.02152f, 0.02109f, 0.15694f), GlockSlideColor, material, layer);
            BoxColor(slide, "SlideTopBevel", new Vector3(0, 0.00802f, 0.05147f), new Vector3(0.01603f, 0.00337f, 0.15694f), GlockSlideColor, material, layer);
            BoxColor(slide, "SlideGroove1", new Vector3(0, -0.00084f, -0.02025f), new Vector3(0.02236f, 0.01772f, 0.00337f), GlockSlideGrooveColor, material, layer);
            BoxColor(slide, "SlideGroove2", new Vector3(0, -0.00084f, -0.0135f), new Vector3(0.02236f, 0.01772f, 0.00337f), GlockSlideGrooveColor, material, layer);
            BoxColor(slide, "SlideGroove3", new Vector3(0, -0.00084f, -0.00675f), new Vector3(0.02236f, 0.01772f, 0.00337f), GlockSlideGrooveColor, material, layer);
            BoxColor(slide, "SlideGroove4", new Vector3(0, -0.00084f, 0), new Vector3(0.02236f, 0.01772f, 0.00337f), GlockSlideGrooveColor, material, layer);
            BoxColor(slide, "EjectionPortCut", new Vector3(0.01055f, -0.00169f, 0.06413f), new Vector3(0.00253f, 0.01181f, 0.03713f), GlockPortColor, material, layer);

            BoxColor(r, "FrameTang", new Vector3(0, -0.01688f, -0.03291f), new Vector3(0.02194f, 0.0135f, 0.01856f), GlockFrameColor, material, layer);
            BoxColor(r, "FrameBody", new Vector3(0, -0.02363f, -0.00338f), new Vector3(0.02531f, 0.02531f, 0.04219f), GlockFrameColor, material, layer);
            BoxColor(r, "FrameBridge", new Vector3(0, -0.01751f, 0.03206f), new Vector3(0.02531f, 0.01266f, 0.02869f), GlockFrameColor, material, layer);
            BoxColor(r, "FrameThroat", new Vector3(0, -0.02595f, 0.02278f), new Vector3(0.02531f, 0.00633f, 0.0135f), GlockFrameColor, material, layer);
            // Dust cover and accessory rail.
            BoxColor(r, "DustCover", new Vector3(0, -0.01688f, 0.08438f), new Vector3(0.02531f, 0.01181f, 0.07762f), GlockFrameColor, material, layer);
            BoxColor(r, "AccessoryRail", new Vector3(0, -0.02447f, 0.098645f), new Vector3(0.01856f, 0.00506f, 0.04711f), GlockFrameColor, material, layer);
            BuildLaserModuleIfFitted(r, model, mask, new Vector3(PistolLaserOffsetX, -0.026500f - PistolLaserModuleSize.y * 0.5f, 0.1082f), true, material, layer);
            BoxColor(r, "SlideStopLever", new Vector3(-0.01308f, -0.01392f, 0.02447f), new Vector3(0.00253f, 0.00338f, 0.02869f), PistolTriggerColor, material, layer);
            BoxColor(r, "TakedownLeverLeft", new Vector3(-0.01308f, -0.01772f, 0.05231f), new Vector3(0.00253f, 0.00422f, 0.00844f), PistolTriggerColor, material, layer);
            BoxColor(r, "TakedownLeverRight", new Vector3(0.01308f, -0.01772f, 0.05231f), new Vector3(0.00253f, 0.00422f, 0.00844f), PistolTriggerColor, material, layer);
            BoxColor(r, "MagCatch", new Vector3(-0.01308f, -0.027f, 0.02531f), new Vector3(0.00253f, 0.00591f, 0.00591f), PistolTriggerColor, material, layer);
            BoxColor(r, "TriggerGuardFront", new Vector3(0, -0.03502f, 0.0578f), new Vector3(0.01856f, 0.02953f, 0.00759f), GlockFrameColor, material, layer);
            BoxColor(r, "TriggerGuardBow", new Vector3(0, -0.04641f, 0.02447f), new Vector3(0.01856f, 0.00591f, 0.0675f), GlockFrameColor, material, layer);
            BoxColor(r, "Trigger", new Vector3(0, -0.03038f, 0.03544f), new Vector3(0.00591f, 0.01519f, 0.00506f), PistolTriggerColor, material, layer);
            BoxColor(r, "TriggerSafety", new Vector3(0, -0.03038f, 0.03544f), new Vector3(0.00759f, 0.01266f, 0.00169f), PistolTriggerSafetyColor, material, layer);

            PistolBoxRot(r, "Grip", new Vector3(0, -0.05822f, -0.00675f), new Vector3(0.02531f, 0.07931f, 0.04219f), new Vector3(22, 0, 0), GlockFrameColor, material, layer);
            BuildIronSights(slide, model, 0.12319f, new Vector3(0.00506f, 0.00903f, 0.00591f), -0.01772f, new Vector3(0.00422f, 0.00253f, 0.00591f), 0.00506f, 9, material, layer);
            // Rear sight stands on a thin shelf behind the grooves.
            Box(slide, "RearSightShelf", new Vector3(0, 0.01139f, -0.01772f), new Vector3(0.0135f, 0.00422f, 0.00928f), 9, material, layer);
            // One dot forward, on a riser.
            Box(slide, "FrontSightRiser", new Vector3(0, 0.01477f, 0.12319f), new Vector3(0.00422f, 0.00169f, 0.00506f), 9, material, layer);
            BoxColor(slide, "FrontSightDot", new Vector3(0, 0.01214f, 0.11999f), new Vector3(0.00422f, 0.00337f, 0.0006f), PistolSightDotColor, material, layer);

            // Magazine hangs from its own anchor, so a reload can withdraw it.
            model.MagazineHome = new Vector3(0f, -0.06075f, -0.00675f);
            model.Magazine = NewAnchor(r, "Magazine", model.MagazineHome, layer);
            PistolBoxRot(model.Magazine, "MagazineBody", Vector3.zero, new Vector3(0.02025f, 0.07425f, 0.03544f), new Vector3(22, 0, 0), GlockMagazineColor, material, layer);
            PistolBoxRot(model.Magazine, "MagazineBase", new Vector3(0, -0.035799f, -0.014464f), new Vector3(0.027338f, 0.0074250f, 0.0443f), new Vector3(22, 0, 0), GlockFrameColor, material, layer);

            // Right hand: pistol grip home, thumb & finger stacked already (the
            // side detail is the read).
            var rh = NewAnchor(r, "RightHand", Vector3.zero, layer);
            BoxRot(rh, "PalmOfRightHand", new Vector3(0, -0.04199f, -0.01126f), new Vector3(0.05231f, 0.06075f, 0.04472f), new Vector3(22, 0, 0), 8, material, layer);
            BoxRot(rh, "FingersOfRightHand", new Vector3(0, -0.06448f, 0.01514f), new Vector3(0.05231f, 0.03881f, 0.02109f), new Vector3(22, 0, 0), 8, material, layer);
            // Index hook splayed off to the gun's right (+X).
            Box(rh, "IndexOfRightHand", new Vector3(0.00759f, -0.03206f, 0.02573f), new Vector3(0.01181f, 0.00844f, 0.02784f), 8, material, layer);
            model.RightHandHome = new Vector3(-0.01772f, -0.02025f, 0.00759f);
            model.RightHand = NewAnchor(rh, "ThumbOfRightHand", model.RightHandHome, layer);
            Box(model.RightHand, "ThumbPadOfRightHand", Vector3.zero, new Vector3(0.00928f, 0.00928f, 0.03544f), 8, material, layer);

            // Support hand cups the grip from the left, thumb forward.
            model.LeftHandHome = new Vector3(-0.02869f, -0.05569f, 0.00338f);
            model.LeftHand = NewAnchor(r, "LeftHand", model.LeftHandHome, layer);
            BoxRot(model.LeftHand, "SupportHand", Vector3.zero, new Vector3(0.054f, 0.06413f, 0.06075f), new Vector3(22, 0, -12), 8, material, layer);
            BoxRot(model.LeftHand, "ThumbOfSupportHand", new Vector3(0.01013f, 0.02742f, 0.03078f), new Vector3(0.01013f, 0.00844f, 0.03281f), new Vector3(-8, 0, 0), 8, material, layer);

            // The barrel: a tube concentric with the bore, running forward
            // under the dust cover and slide.
            Box(r, "BarrelTube", new Vector3(0f, 0f, 0.0772f), new Vector3(0.01266f, 0.01266f, 0.10378f), 30, material, layer);

            // Muzzle anchor/MuzzleTip = the METAL's end: the barrel's, or the
            // suppressor's when one is fitted.
            float tipZ = 0.12994f;
            if (Has(mask, AttachmentBits.Suppressor))
            {
                tipZ = BuildSuppressor(r, model, new Vector3(0f, 0f, 0.12994f), true, material, layer);
            }
            model.Muzzle = NewAnchor(r, "Muzzle", new Vector3(0, 0f, tipZ), layer);
            model.MuzzleTip = NewAnchor(r, "MuzzleTip", new Vector3(0, model.SightHeight, tipZ), layer);
            model.Ejection = NewAnchor(r, "EjectionPort", new Vector3(0.01097f, 0.00169f, 0.08859f), layer);

            model.Hip = new GunPose(new Vector3(0.115f, -0.12f, 0.34f), new Vector3(2, -4, -4));
            model.Ads = new GunPose(new Vector3(0, -model.SightHeight, 0.39f), Vector3.zero);
            // SideArm sprint: carry LOW and TUCKED, muzzle up — the two hands ride WITH
            // it, so the gun never floats off a running player's arm.
            model.Sprint = new GunPose(new Vector3(0.15f, -0.09f, 0.28f), new Vector3(-18, 28, -22));
            return model;
        }
        // --- USP ------------------------------------------------------------- //

        public static GunModel BuildUsp(Transform parent, Material material, int layer)
        {
            return BuildUsp(
                parent,
                material,
                layer,
                AttachmentDefs.DefaultMask(WeaponId.Usp)
            );
        }
    }
}
