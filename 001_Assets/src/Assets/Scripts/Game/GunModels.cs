/*
 * Builds sight, scope and laser geometry for a gun model from cube primitives under a given
 * parent, and records the resulting sight data and anchors on the GunModel. Each public builder
 * first overwrites the gun's sight fields, then places parts through Box, BoxRot or BoxColor,
 * which all go through BoxCore, and finally adds empty anchor objects (lens, red dot, scope
 * eyepiece, laser emitter). Parts that must vanish in first-person view, or only while aiming, are
 * put in the gun's two hide lists. The IsHidden queries match a part against those roots and their
 * descendants, so registering one root covers its whole subtree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public static partial class GunModels
    {
        /// <summary>Reflex or tube optic with its mount, shared by built-in loadouts and attachment passes.</summary>
        public static void BuildReflexOptic(
            Transform parent, GunModel gun, in OpticSpec spec, float railTopY, float z,
            Material material, int layer)
        {
            // Half extents of the open window; BuildOpticWalls puts every lip outside them, so a
            // WindowWidth of 0.02 gives innerW 0.01 and the side lips start at x = ±0.01.
            float innerW = spec.WindowWidth * 0.5f;
            float innerH = spec.WindowHeight * 0.5f;
            float sightY = spec.SightHeightOn(railTopY);
            float lensZ = spec.LensZ(z);
            bool tube = spec.Style == OpticStyle.Tube;

            // The gun's sight fields are written before any geometry and are the same for both
            // styles; Sight is RedDot for tube and open optics alike.
            gun.SightHeight = sightY;
            gun.OpticWindow = new Vector2(spec.WindowWidth, spec.WindowHeight);
            gun.Optic = spec;
            gun.Sight = SightKind.RedDot;

            if (tube)
            {
                // Front ring stays visible; the rear tube section is hidden in own view.
                float frontLength = Mathf.Min(spec.FrameDepth, spec.TubeLength);
                // Example: TubeLength 0.05 and FrameDepth 0.02 give a front ring of 0.02 and a
                // rear of 0.03. When FrameDepth is at least TubeLength, rearLength is 0 and no
                // rear section is built.
                float rearLength = spec.TubeLength - frontLength;
                // This is the tube's front end, because the tube is centred on z. With z = 0 and
                // the numbers above, ringCentre is 0.025, the ring is centred at 0.015 and the
                // rear is centred at -0.01, so the tube spans -0.025 to 0.025.
                float ringCentre = z + spec.TubeLength * 0.5f;

                // One wall thickness is used for the sides, bottom and top, so the tube's outer
                // size is the window plus 2 * TubeWall on each axis.
                BuildOpticWalls(parent, "SightRing", sightY, ringCentre - frontLength * 0.5f,
                    innerW, innerH, spec.TubeWall, spec.TubeWall, spec.TubeWall, frontLength,
                    material, layer);

                if (rearLength > 0f)
                {
                    // The rear walls go under their own anchor, so one Transform can be stored and
                    // hidden. HideInOwnView and IsUnderTubeRear both match that anchor and
                    // everything below it.
                    Transform rear = NewAnchor(parent, "OpticTubeRear", Vector3.zero, layer);
                    BuildOpticWalls(rear, "SightTubeRear", sightY,
                        ringCentre - frontLength - rearLength * 0.5f,
                        innerW, innerH, spec.TubeWall, spec.TubeWall, spec.TubeWall, rearLength,
                        material, layer);
                    gun.OpticTubeRear = rear;
                    HideInOwnView(gun, rear);
                }
                else gun.OpticTubeRear = null;

                // Optional low carrier under the tube.
                if (spec.MountHeight > 0f)
                {
                    // The carrier is centred at half the mount height, so it spans from railTopY
                    // up to railTopY + MountHeight.
                    float mountCentre = railTopY + spec.MountHeight * 0.5f;
                    if (spec.BaseWidth > 0f && spec.BaseLength > 0f)
                    {
                        // The base's front end lines up with the tube's front end and runs
                        // BaseLength backwards from there.
                        MountBox(parent, "SightMount", new Vector3(0f, mountCentre,
                                ringCentre - spec.BaseLength * 0.5f),
                            new Vector3(spec.BaseWidth, spec.MountHeight, spec.BaseLength),
                            spec, material, layer);
                    }
                    else
                    {
                        // No base given: only a short foot under the front ring.
                        float foot = Mathf.Min(0.02f, spec.WindowWidth + 2f * spec.TubeWall);
                        // The foot is capped at 0.02 wide. With a 0.015 window and a 0.002 wall,
                        // the tube is 0.019 wide and so is the foot. It has the front ring's z
                        // centre and length.
                        MountBox(parent, "SightTubeFoot", new Vector3(0f, mountCentre,
                                ringCentre - frontLength * 0.5f),
                            new Vector3(foot, spec.MountHeight, frontLength),
                            spec, material, layer);
                    }
                }
            }
            else
            {
                // Open-style housings use separate side, bottom and top thicknesses, and the
                // housing is centred on z.
                BuildOpticWalls(parent, "SightFrame", sightY, z, innerW, innerH,
                    spec.FrameSide, spec.FrameBottom, spec.FrameTop, spec.FrameDepth,
                    material, layer);
                // Clears any tube rear set by an earlier build, so IsUnderTubeRear reports false
                // for this optic.
                gun.OpticTubeRear = null;

                // Mount runs back from the housing's front face; the rear part hides while aimed.
                float frontCentre = z + spec.FrameDepth * 0.5f;
                // A mount needs all three of height, width and length to be positive; otherwise no
                // mount or risers are built at all.
                if (spec.MountHeight > 0f && spec.BaseWidth > 0f && spec.BaseLength > 0f)
                {
                    // The front part is at most FrameDepth + SuppressorMuzzleAhead long, and
                    // whatever is left of BaseLength becomes the rear part, which hides while
                    // aimed.
                    float frontLength = Mathf.Min(
                        spec.BaseLength, spec.FrameDepth + SuppressorMuzzleAhead);
                    float rearLength = spec.BaseLength - frontLength;
                    float mountCentre = railTopY + spec.MountHeight * 0.5f;
                    // The front mount's front face lines up with the housing's front face at
                    // frontCentre.
                    Transform frontMount = Box(parent, "SightMount",
                        new Vector3(0f, mountCentre, frontCentre - frontLength * 0.5f),
                        new Vector3(spec.BaseWidth, spec.MountHeight, frontLength),
                        9, material, layer);
                    // If the risers are built, the solid front mount is registered to hide while
                    // aimed, so only the risers and the optional plate remain under the housing in
                    // that view. If BuildOpenRiser returns false, the front mount stays visible.
                    if (BuildOpenRiser(parent, spec, railTopY, z, material, layer))
                        HideInOwnViewWhileAimed(gun, frontMount);
                    if (rearLength > 0f)
                    {
                        Transform rearMount = Box(parent, "SightMountRear",
                            new Vector3(0f, mountCentre,
                                frontCentre - frontLength - rearLength * 0.5f),
                            new Vector3(spec.BaseWidth, spec.MountHeight, rearLength),
                            9, material, layer);
                        HideInOwnViewWhileAimed(gun, rearMount);
                    }
                }

                // The emitter nub sits NubBehind behind the housing centre, resting on top of the
                // mount (or on the rail when MountHeight is 0). It hides in own view whether or
                // not the gun is aimed.
                if (spec.NubBehind > 0f)
                {
                    Vector3 nub = OpticSpec.NubSize;
                    Transform nubPart = BoxColor(parent, "SightEmitterNub",
                        new Vector3(0f, railTopY + spec.MountHeight + nub.y * 0.5f,
                            z - spec.NubBehind), nub, OpticSpec.NubColor,
                        material, layer);
                    HideInOwnView(gun, nubPart);
                }
            }

            // Both anchors share one point on the sight axis at the spec's lens depth; the lens
            // and the red dot are read from there.
            Vector3 feed = new Vector3(0f, sightY, lensZ);
            gun.OpticLens = NewAnchor(parent, "OpticLens", feed, layer);
            gun.RedDot = NewAnchor(parent, "RedDot", feed, layer);
        }

        /// <summary>Holographic sight: window frame, optional rear hood, body with buttons and lever, and a base on the rail.</summary>
        public static void BuildHoloSight(
            Transform parent, GunModel gun, in HoloSpec spec, float railTopY, float z,
            Material material, int layer)
        {
            float innerW = spec.WindowWidth * 0.5f;
            float innerH = spec.WindowHeight * 0.5f;
            // Front and rear faces of the frame; the body, base and hood are all measured from
            // these faces rather than from z.
            float frontZ = z + spec.FrameDepth * 0.5f;
            float rearFrameZ = z - spec.FrameDepth * 0.5f;
            float sightY = spec.SightHeightOn(railTopY);
            // The underside of the frame's bottom lip; the body hangs directly below it.
            float bottomY = sightY - innerH - spec.FrameBottom;

            gun.SightHeight = sightY;
            gun.OpticWindow = new Vector2(spec.WindowWidth, spec.WindowHeight);
            // The holo spec is stored as an OpticSpec, so readers of gun.Optic deal with one type
            // for both sight kinds.
            gun.Optic = spec.ToOpticSpec();
            gun.OpticTubeRear = null;
            gun.Sight = SightKind.Holo;

            BuildOpticWalls(parent, "HoloFrame", sightY, z, innerW, innerH,
                spec.FrameSide, spec.FrameBottom, spec.FrameTop, spec.FrameDepth,
                material, layer);

            // Top hood extends aft of the frame.
            if (spec.HoodRearDepth > 0f)
            {
                // The hood extends the top lip aft: it has the same height and thickness as the
                // lip, is OuterWidth wide, and starts at the frame's rear face.
                var hood = Box(parent, "HoloHoodRear",
                    new Vector3(0f, sightY + innerH + spec.FrameTop * 0.5f,
                        rearFrameZ - spec.HoodRearDepth * 0.5f),
                    new Vector3(spec.OuterWidth, spec.FrameTop, spec.HoodRearDepth), 9,
                    material, layer);
                HideInOwnViewWhileAimed(gun, hood);
            }

            // The body, buttons and lever are only built when all three body sizes are positive.
            if (spec.BodyWidth > 0f && spec.BodyHeight > 0f && spec.BodyLength > 0f)
            {
                float bodyCentreY = bottomY - spec.BodyHeight * 0.5f;
                // The body is split like the tube. Example: FrameDepth 0.02 and BodyLength 0.05
                // give a 0.02 front centred at frontZ - 0.01 and a 0.03 rear centred at frontZ -
                // 0.035; only the rear hides while aimed.
                float bodyFrontLength = Mathf.Min(spec.FrameDepth, spec.BodyLength);
                float bodyRearLength = spec.BodyLength - bodyFrontLength;
                Box(parent, "HoloBody",
                    new Vector3(0f, bodyCentreY, frontZ - bodyFrontLength * 0.5f),
                    new Vector3(spec.BodyWidth, spec.BodyHeight, bodyFrontLength), 9,
                    material, layer);
                if (bodyRearLength > 0f)
                {
                    float bodyRearCentre = frontZ - bodyFrontLength - bodyRearLength * 0.5f;
                    var bodyRear = Box(parent, "HoloBodyRear",
                        new Vector3(0f, bodyCentreY, bodyRearCentre),
                        new Vector3(spec.BodyWidth, spec.BodyHeight, bodyRearLength), 9,
                        material, layer);
                    HideInOwnViewWhileAimed(gun, bodyRear);

                    // The buttons and lever exist only when there is a rear body section, and
                    // every one of them hides while aimed.
                    Vector3 t = HoloSpec.ButtonSize;
                    // Starts half a button depth behind the body's rear end, then moves forward by
                    // ArOwnViewRingBehindLens.
                    float buttonZ = frontZ - spec.BodyLength
                        - t.z * 0.5f + ArOwnViewRingBehindLens;
                    // The two buttons sit a quarter of the body width either side of the
                    // centreline, at body centre height.
                    float buttonX = spec.BodyWidth * 0.25f;
                    HideInOwnViewWhileAimed(gun,
                        Box(parent, "HoloButtonLeft", new Vector3(-buttonX, bodyCentreY, buttonZ),
                            t, Gunmetal, material, layer));
                    HideInOwnViewWhileAimed(gun,
                        Box(parent, "HoloButtonRight", new Vector3(buttonX, bodyCentreY, buttonZ),
                            t, Gunmetal, material, layer));

                    Vector3 q = HoloSpec.QdLeverSize;
                    // The lever sits just outside the right side of the body, moved inward by
                    // ArOwnViewRingBehindLens, and is centred on the rear body section along z.
                    var rearPill = Box(parent, "HoloQdLever",
                        new Vector3(spec.BodyWidth * 0.5f + q.x * 0.5f - ArOwnViewRingBehindLens,
                            bodyCentreY, bodyRearCentre),
                        q, Gunmetal, material, layer);
                    HideInOwnViewWhileAimed(gun, rearPill);
                }
            }

            // The base runs BaseLength back from the frame's front face. Unlike the reflex mount,
            // it is neither split nor hidden.
            if (spec.MountHeight > 0f && spec.BaseWidth > 0f && spec.BaseLength > 0f)
            {
                Vector3 baseCentre = new Vector3(0f, railTopY + spec.MountHeight * 0.5f,
                    frontZ - spec.BaseLength * 0.5f);
                Vector3 baseSize = new Vector3(spec.BaseWidth, spec.MountHeight, spec.BaseLength);
                if (spec.HasAimedMountColor)
                    BoxColor(parent, "HoloBase", baseCentre, baseSize, spec.AimedMountColor,
                        material, layer);
                else
                    Box(parent, "HoloBase", baseCentre, baseSize, 9, material, layer);
            }

            // Holo anchors sit at the frame centre z, whereas reflex anchors use the spec's LensZ.
            Vector3 feed = new Vector3(0f, sightY, z);
            gun.OpticLens = NewAnchor(parent, "OpticLens", feed, layer);
            gun.RedDot = NewAnchor(parent, "RedDot", feed, layer);
        }

        /// <summary>Scope on a cradle: body, objective, eyepiece, fibre strip on top and eyepiece lens, plus an eyepiece anchor.</summary>
        public static void BuildMidScope(
            Transform parent, GunModel gun, float railTopY, float z, float axisY,
            Material material, int layer)
        {
            float halfH = MidScopeBodySize.y * 0.5f;
            float objectiveZ = z + MidScopeBodySize.z * 0.5f;
            float eyepieceZ = z - MidScopeBodySize.z * 0.5f;

            // Every optic field is reset, so no lens, red dot, window, tube rear or spec is left
            // over from an earlier reflex or holo build on this gun.
            gun.SightHeight = axisY;
            gun.Sight = SightKind.Scope2_5;
            gun.OpticLens = null;
            gun.RedDot = null;
            gun.OpticWindow = Vector2.zero;
            gun.OpticTubeRear = null;
            gun.Optic = default(OpticSpec);

            // The cradle fills the gap from the rail top to the body's underside. If the body's
            // bottom is at or below the rail, cradleH is not positive and no cradle is built.
            float cradleH = axisY - halfH - railTopY;
            if (cradleH > 0f)
                Box(parent, "ScopeMount", new Vector3(0f, railTopY + cradleH * 0.5f, z),
                    new Vector3(MidScopeMountWidth, cradleH, 0.04f), 9, material, layer);

            Box(parent, "ScopeBody", new Vector3(0f, axisY, z), new Vector3(
                    MidScopeBodySize.x, MidScopeBodySize.y, MidScopeBodySize.z - 0.0002f),
                Gunmetal, material, layer);
            // The objective and eyepiece each sit inside the body length, flush with its front and
            // rear ends.
            Box(parent, "ScopeObjective", new Vector3(0f, axisY, objectiveZ - MidScopeObjectiveSize.z * 0.5f),
                MidScopeObjectiveSize, 9, material, layer);
            Box(parent, "ScopeEyepiece", new Vector3(0f, axisY, eyepieceZ + MidScopeEyepieceSize.z * 0.5f),
                MidScopeEyepieceSize, 9, material, layer);

            // The fibre housing sits on top of the body, and the strip (palette 30) sits on top of
            // the housing; both are centred on z.
            float fibreCentreY = axisY + halfH + MidScopeFibreHousingSize.y * 0.5f;
            Box(parent, "ScopeFibreHousing", new Vector3(0f, fibreCentreY, z), MidScopeFibreHousingSize,
                9, material, layer);
            Box(parent, "ScopeFibreStrip", new Vector3(0f, fibreCentreY
                    + (MidScopeFibreHousingSize.y + MidScopeFibreStripSize.y) * 0.5f, z),
                MidScopeFibreStripSize, 30, material, layer);

            // The eyepiece lens starts 0.0008 behind the body's rear end and extends forward by
            // its own depth.
            float eyepieceRearZ = eyepieceZ - 0.0008f;
            float lensCentreZ = eyepieceRearZ + MidScopeEyepieceLensSize.z * 0.5f;
            Box(parent, "ScopeEyepieceLens", new Vector3(0f, axisY, lensCentreZ),
                MidScopeEyepieceLensSize, MidScopeEyepieceLensPalette, material, layer);

            // The eyepiece anchor sits on the scope axis at the body's rear end.
            gun.ScopeEyepiece = NewAnchor(parent, "ScopeEyepieceAnchor",
                new Vector3(0f, axisY, eyepieceZ), layer);
        }

        /// <summary>True if <paramref name="part"/> is the optic tube's rear section or one of its children.</summary>
        public static bool IsUnderTubeRear(GunModel gun, UnityEngine.Component part)
        {
            // Returns false when no tube rear exists, which is the case for open reflex, holo and
            // scope builds.
            if (gun == null || gun.OpticTubeRear == null || part == null) return false;
            Transform t = part.transform;
            return t == gun.OpticTubeRear || t.IsChildOf(gun.OpticTubeRear);
        }

        /// <summary>Register a tree to hide in first-person view.</summary>
        public static void HideInOwnView(GunModel gun, Transform part)
        {
            // Null parts and repeat registrations are ignored, so each root appears in the list at
            // most once.
            if (gun == null || part == null || gun.HiddenInOwnView.Contains(part)) return;
            gun.HiddenInOwnView.Add(part);
        }

        /// <summary>
        /// Registers a tree to hide in first-person view only while aiming, in a list kept apart
        /// from HideInOwnView. Nulls and duplicates are ignored.
        /// </summary>
        public static void HideInOwnViewWhileAimed(GunModel gun, Transform part)
        {
            if (gun == null || part == null
                || gun.HiddenInOwnViewWhileAimed.Contains(part)) return;
            gun.HiddenInOwnViewWhileAimed.Add(part);
        }

        /// <summary>True if <paramref name="part"/> is one of the registered trees (or their children).</summary>
        public static bool IsHiddenInOwnView(GunModel gun, UnityEngine.Component part)
        {
            return gun != null && IsUnderAny(gun.HiddenInOwnView, part);
        }

        /// <summary>True if <paramref name="part"/> is under a tree registered to hide while aimed.</summary>
        public static bool IsHiddenWhileAimed(GunModel gun, UnityEngine.Component part)
        {
            return gun != null && IsUnderAny(gun.HiddenInOwnViewWhileAimed, part);
        }

        /// <summary>
        /// Linear scan over the roots; a match is either the root itself or any descendant of it,
        /// and null entries are skipped.
        /// </summary>
        private static bool IsUnderAny(List<Transform> roots, UnityEngine.Component part)
        {
            if (part == null || roots.Count == 0) return false;
            Transform t = part.transform;
            for (int i = 0; i < roots.Count; i++)
            {
                Transform r = roots[i];
                if (r != null && (t == r || t.IsChildOf(r))) return true;
            }
            return false;
        }

        /// <summary>
        /// Open riser: two thin side rails under the frame and, for low mounts, a thin floor plate.
        /// Returns false when the base is too small to hold it.
        /// </summary>
        private static bool BuildOpenRiser(Transform parent, in OpticSpec spec, float railTopY,
            float z, Material material, int layer)
        {
            // mountMargin keeps the risers inside the base edges and the frame ends, and
            // walkoffMargin is each riser's width.
            const float mountMargin = 0.0002f;
            const float walkoffMargin = 0.0015f;
            float mountHalfWidth = spec.BaseWidth * 0.5f;
            // Example: BaseWidth 0.02 gives half 0.01 and usable 0.0083. The risers are centred at
            // ±0.00905 and are 0.0015 wide, so their outer faces sit 0.0002 inside the base edge.
            float usableHalfSpace = mountHalfWidth - mountMargin - walkoffMargin;
            float riserDepth = spec.FrameDepth - 2f * mountMargin;
            float mountLength = Mathf.Min(
                spec.BaseLength, spec.FrameDepth + SuppressorMuzzleAhead);
            // No risers are built when the base is too narrow, the frame is too shallow, the base
            // is shorter than the frame, or the mount is 0.001 high or less.
            if (usableHalfSpace <= 0f || riserDepth <= 0f
                || mountLength < spec.FrameDepth || spec.MountHeight <= 0.001f) return false;

            float centreX = usableHalfSpace + walkoffMargin * 0.5f;
            float plateCentreY = railTopY + spec.MountHeight * 0.5f;
            MountBox(parent, "SightRiserLeft", new Vector3(-centreX, plateCentreY, z),
                new Vector3(walkoffMargin, spec.MountHeight, riserDepth), spec,
                material, layer);
            MountBox(parent, "SightRiserRight", new Vector3(centreX, plateCentreY, z),
                new Vector3(walkoffMargin, spec.MountHeight, riserDepth), spec,
                material, layer);
            // The floor plate is added only for mount heights up to ArIronsTowerBelowSight. It is
            // 0.001 thick, sits ArOwnViewRingBehindLens above the rail, and fills the gap between
            // the risers.
            if (spec.MountHeight <= ArIronsTowerBelowSight)
            {
                // Thin floor plate between the risers for low mounts.
                MountBox(parent, "SightRiserPlate", new Vector3(
                        0f, railTopY + ArOwnViewRingBehindLens, z),
                    new Vector3(usableHalfSpace * 2f, 0.001f, riserDepth), spec,
                    material, layer);
            }
            return true;
        }

        /// <summary>One sight-mount box; uses the spec's aimed mount colour when set, else palette colour 9.</summary>
        private static Transform MountBox(Transform parent, string name, Vector3 center, Vector3 size,
            in OpticSpec spec, Material material, int layer)
        {
            // Falls back to palette index 9, the colour every other mount box uses.
            if (!spec.HasAimedMountColor) return Box(parent, name, center, size, 9, material, layer);
            return BoxColor(parent, name, center, size, spec.AimedMountColor, material, layer);
        }

        /// <summary>
        /// Hollow frame of four boxes (top, bottom, left, right) around an open window.
        /// <paramref name="centreY"/> is the window centre.
        /// </summary>
        private static void BuildOpticWalls(Transform parent, string prefix,
            float centreY, float centreZ, float halfW, float halfH,
            float side, float bottom, float top, float depth,
            Material material, int layer)
        {
            // The top and bottom lips span the window plus both side lips and so cover the
            // corners; the side lips are only as tall as the window.
            float outerW = halfW * 2f + side * 2f;
            int col = 9;

            // Open on both ends: no front/rear face slabs across the window.

            // Top lip
            Box(parent, prefix + "Top", new Vector3(0f, centreY + halfH + top * 0.5f, centreZ),
                new Vector3(outerW, top, depth), col, material, layer);
            // Bottom lip
            Box(parent, prefix + "Bottom", new Vector3(0f, centreY - halfH - bottom * 0.5f, centreZ),
                new Vector3(outerW, bottom, depth), col, material, layer);
            // Side lips
            Box(parent, prefix + "Left", new Vector3(-halfW - side * 0.5f, centreY, centreZ),
                new Vector3(side, halfH * 2f, depth), col, material, layer);
            Box(parent, prefix + "Right", new Vector3(halfW + side * 0.5f, centreY, centreZ),
                new Vector3(side, halfH * 2f, depth), col, material, layer);
        }

        /// <summary>
        /// Laser module at <paramref name="centre"/>: housing, lens face and an emitter anchor just ahead of it.
        /// </summary>
        public static void BuildLaserModule(Transform parent, GunModel gun, Vector3 centre, bool pistol,
            Material material, int layer)
        {
            // The pistol flag picks both the module size and whether the housing gets its own
            // colour or palette 9.
            Vector3 size = pistol ? PistolLaserModuleSize : LaserModuleSize;
            if (pistol) BoxColor(parent, "LaserModule", centre, size, PistolLaserHousingColor, material, layer);
            else Box(parent, "LaserModule", centre, size, 9, material, layer);
            // The lens face sits flush against the housing's front face.
            float faceZ = centre.z + size.z * 0.5f + LaserLensFaceSize.z * 0.5f;
            BoxColor(parent, "LaserLens", new Vector3(centre.x, centre.y, faceZ),
                LaserLensFaceSize, LaserLensColor, material, layer);
            // The emitter anchor is 0.001 ahead of the lens face centre, on the module's x and y.
            gun.LaserEmitter = NewAnchor(parent, "LaserEmitter", new Vector3(centre.x, centre.y, faceZ + 0.001f), layer);
        }

        /// <summary>
        /// Reads gun.SightHeight, so it must run after a builder has set it. The front post's top
        /// is at sight height, and the rear blades are centred on it, rearHalfGap either side of
        /// centre.
        /// </summary>
        private static void BuildIronSights(Transform parent, GunModel gun,
            float frontZ, Vector3 frontSize, float rearZ, Vector3 rearSize, float rearHalfGap,
            int paletteIndex, Material material, int layer)
        {
            float frontY = gun.SightHeight - frontSize.y * 0.5f;
            Box(parent, "FrontSightPost", new Vector3(0f, frontY, frontZ), frontSize, paletteIndex, material, layer);
            Box(parent, "RearSightLeft", new Vector3(-rearHalfGap, gun.SightHeight, rearZ), rearSize, paletteIndex, material, layer);
            Box(parent, "RearSightRight", new Vector3(rearHalfGap, gun.SightHeight, rearZ), rearSize, paletteIndex, material, layer);
        }

        /// <summary>
        /// SetParent with false keeps the new object's local transform at identity, so it sits at
        /// the parent's origin.
        /// </summary>
        private static Transform NewRoot(string name, Transform parent, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        private static Transform NewAnchor(Transform parent, string name, Vector3 localPosition, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        /// <summary>
        /// Looks up a palette colour and builds an unrotated box.
        /// </summary>
        private static Transform Box(Transform parent, string name, Vector3 center, Vector3 size,
            int paletteIndex, Material material, int layer)
        {
            return BoxCore(parent, name, center, size, Vector3.zero, Palette.Get(paletteIndex),
                material, layer);
        }

        /// <summary>
        /// Like Box, but with a local Euler rotation applied around the box centre.
        /// </summary>
        private static Transform BoxRot(Transform parent, string name, Vector3 center, Vector3 size,
            Vector3 euler, int paletteIndex, Material material, int layer)
        {
            return BoxCore(parent, name, center, size, euler, Palette.Get(paletteIndex),
                material, layer);
        }

        private static Transform BoxColor(Transform parent, string name, Vector3 center, Vector3 size,
            Color color, Material material, int layer)
        {
            return BoxCore(parent, name, center, size, Vector3.zero, color, material, layer);
        }

        private static Transform BoxCore(Transform parent, string name, Vector3 center, Vector3 size,
            Vector3 euler, Color color, Material material, int layer)
        {
            // The primitive's collider is removed so the model takes no part in physics. Destroy
            // is deferred and only allowed while playing, so DestroyImmediate is used in edit
            // mode.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Collider col = go.GetComponent<Collider>();
            if (col != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(col);
                else
                    UnityEngine.Object.DestroyImmediate(col);
            }
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.Euler(euler);
            // The cube primitive is one unit on each side, so a local scale equal to size gives a
            // box with exactly those dimensions.
            go.transform.localScale = size;

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            // Takes a material from TintedMaterial for the base material and colour, and turns
            // shadow casting and receiving off on every part.
            renderer.sharedMaterial = TintedMaterial(material, color);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }
    }
}
