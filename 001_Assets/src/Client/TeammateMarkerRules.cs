using System;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Teammate markers: a diamond over a living teammate, and a name that fades in with
    /// distance.
    ///
    /// The pure rules, headless: distance ramps, presence fades, target alphas, the step-up
    /// geometry and its ease, and canvas pixel snapping.
    /// </summary>
    public static class TeammateMarkerRules
    {
        /// <summary>Most markers shown at once.</summary>
        public const int MaxMarkers = 8;

        /// <summary>
        /// Sight queries issued per frame.
        /// </summary>
        public const int MaxSightQueriesPerFrame = 2;

        /// <summary>Name text size.</summary>
        public const float NameFontSize = 18f;

        /// <summary>Name character spacing.</summary>
        public const float NameTracking = 1f;

        /// <summary>Name outline width.</summary>
        public const float NameOutline = 0.22f;

        /// <summary>Name box width.</summary>
        public const float NameBoxWidth = 320f;

        /// <summary>Name box height: one line of text.</summary>
        public const float NameBoxHeight = 22f;

        /// <summary>Outline-ring thickness in real screen pixels, converted to canvas units per
        /// canvas scale.</summary>
        public const float RimRealPx = 1f;

        /// <summary>Rim never thinner than 1 canvas unit after the conversion.</summary>
        public const float RimMinRef = 1f;

        /// <summary>Rim alpha, one notch below the face.</summary>
        public const float RimAlpha = 0.85f;

        /// <summary>
        /// How far up the head the sight target sits, as a share of the head height.
        /// </summary>
        public const float SightHeadShare = 0.92f;

        /// <summary>
        /// Step snap threshold, in canvas units: a gap inside it takes the target in one step
        /// instead of easing.
        /// </summary>
        public const float StepLandPx = 0.25f;

        /// <summary>
        /// True when the markers run this frame: team mode, a living viewer with a team, and
        /// no killcam, match-over, scope or hold.
        /// </summary>
        public static bool MarkersOn(bool teamMode, bool viewerHasTeam, bool viewerAlive, bool inKillcam, bool matchOver, bool scoped, bool holding)
        {
            return teamMode && viewerHasTeam && viewerAlive && !inKillcam && !matchOver && !scoped && !holding;
        }

        /// <summary>
        /// True for a teammate the viewer should see as a marker: team mode on, both present, the
        /// other alive and present, and a shared team.
        /// </summary>
        public static bool IsMarked(bool teamMode, CombatantState viewer, CombatantState other)
        {
            if (!teamMode || viewer == null || other == null)
            {
                return false;
            }

            if (!other.Alive || !other.Present)
            {
                return false;
            }

            return Damage.AreTeammates(viewer, other);
        }

        /// <summary>
        /// True while a distance is inside the marker's range. NaN and negative inputs read
        /// closed; the exact max range reads open.
        /// </summary>
        public static bool InRange(float distance)
        {
            return distance >= 0f && distance <= TeammateMarkerTuning.MaxMetres;
        }

        /// <summary>
        /// The diamond's outer tip-to-tip size (canvas units) at a range: the near size up to the
        /// shrink distance, a linear ramp to the far size at max range, zero beyond it. A shrink
        /// distance not below max reads the near size.
        /// </summary>
        public static float DiamondSize(float distance)
        {
            if (!InRange(distance))
            {
                return 0f;
            }

            float near = TeammateMarkerTuning.DiamondSize;
            float far = TeammateMarkerTuning.FarDiamondSize;
            float from = TeammateMarkerTuning.ShrinkFromMetres;
            float max = TeammateMarkerTuning.MaxMetres;
            if (distance <= from || !(max > from))
            {
                return near;
            }

            float t = (distance - from) / (max - from);
            if (t > 1f)
            {
                t = 1f;
            }

            return near + (far - near) * t;
        }

        /// <summary>
        /// Name alpha at a range: 1 at and inside the full distance, 0 at and past the gone
        /// distance (gone wins when full is not below it), a linear ramp between. NaN and
        /// negative distances read 0.
        /// </summary>
        public static float NameAlpha(float distance)
        {
            // NaN fails every comparison and reads the guard below.
            if (!(distance >= 0f))
            {
                return 0f;
            }

            float near = TeammateMarkerTuning.NameFullMetres;
            float gone = TeammateMarkerTuning.NameGoneMetres;
            if (distance <= near)
            {
                return distance < gone ? 1f : 0f;
            }

            if (distance >= gone)
            {
                return 0f;
            }

            return 1f - (distance - near) / (gone - near);
        }

        /// <summary>
        /// The name's target alpha: the distance alpha, zeroed without clear sight, in Hardcore,
        /// or for the crosshair target.
        /// </summary>
        public static float NameTarget(float distance, bool sightClear, bool hardcore, bool crosshairTarget)
        {
            if (!sightClear | hardcore | crosshairTarget)
            {
                return 0f;
            }

            return NameAlpha(distance);
        }

        /// <summary>
        /// The diamond's target alpha: zero out of range or with unknown sight, full with clear
        /// sight, and the TeammateMarkerTuning.OccludedAlpha setting (clamped 0..1) when blocked.
        /// </summary>
        public static float DiamondTarget(float distance, bool sightKnown, bool sightClear)
        {
            if (!InRange(distance) || !sightKnown)
            {
                return 0f;
            }

            if (sightClear)
            {
                return 1f;
            }

            float occluded = TeammateMarkerTuning.OccludedAlpha;
            float result;
            if (occluded < 0f)
            {
                result = 0f;
            }
            else if (occluded > 1f)
            {
                result = 1f;
            }
            else
            {
                result = occluded;
            }

            return result;
        }

        /// <summary>
        /// One frame of a linear fade: move [current] toward [target] by [dt] / [seconds], never
        /// past it. Non-positive seconds or a negative dt reads the target.
        /// </summary>
        public static float Approach(float current, float target, float dt, float seconds)
        {
            if (!(seconds > 0f) || !(dt >= 0f))
            {
                return target;
            }

            float step = dt / seconds;
            if (current < target)
            {
                return current + step >= target ? target : current + step;
            }

            if (current > target)
            {
                return current - step <= target ? target : current - step;
            }

            return target;
        }

        /// <summary>
        /// Step-up geometry: how far a box must rise so its bottom stands [gap] above the clear
        /// box's top. Zero when the two x-ranges do not overlap, when the box already stands at or
        /// above that line, or when the box lies entirely below the clear box.
        /// </summary>
        public static float StepUp(float left, float right, float bottom, float top, float clearLeft, float clearRight, float clearBottom, float clearTop, float gap)
        {
            if (!(right > clearLeft) || !(left < clearRight))
            {
                return 0f;
            }

            if (!(gap >= 0f))
            {
                gap = 0f;
            }

            float constraintTop = clearTop + gap;
            if (bottom >= constraintTop)
            {
                return 0f;
            }

            if (top <= clearBottom)
            {
                return 0f;
            }

            return constraintTop - bottom;
        }

        /// <summary>
        /// One frame of the step's ease: exponential approach toward [target]
        /// (1 - e^{-3 dt / seconds}), snapping inside StepLandPx. Non-positive seconds, a
        /// negative dt, or a NaN or infinite current reads the target.
        /// </summary>
        public static float EaseStep(float current, float target, float dt, float seconds)
        {
            if (!(seconds > 0f) || !(dt >= 0f) || float.IsNaN(current) || float.IsInfinity(current))
            {
                return target;
            }

            float next = current + (target - current) * (1f - (float)Math.Exp(-3.0 * dt / seconds));
            float remaining = target - next;
            return remaining <= StepLandPx && remaining >= -StepLandPx ? target : next;
        }

        /// <summary>
        /// The axis-aligned square side whose diagonal is the diamond's tip-to-tip size
        /// (tip / SQRT2): zero for NaN, zero, or negative sizes.
        /// </summary>
        public static float SquareSide(float tipToTip)
        {
            return tipToTip > 0f ? (float)(tipToTip / Math.Sqrt(2.0)) : 0f;
        }

        /// <summary>
        /// The outline-ring thickness for a canvas: RimRealPx of real pixels in canvas units,
        /// floored at RimMinRef. NaN, zero, negative or infinite scales read a scale of 1.
        /// </summary>
        public static float RimRef(float canvasScale)
        {
            if (!(canvasScale > 0f) || float.IsInfinity(canvasScale))
            {
                canvasScale = 1f;
            }

            float rim = RimRealPx / canvasScale;
            return rim > RimMinRef ? rim : RimMinRef;
        }

        /// <summary>
        /// A viewport fraction's canvas-local position: a 0.5 fraction is the canvas's zero and
        /// the extent maps linearly on both sides.
        /// </summary>
        public static float ViewportToLocal(float viewport, float canvasExtent)
        {
            return (viewport - 0.5f) * canvasExtent;
        }

        /// <summary>
        /// True when a viewport point is on screen: positive depth and both axes inside 0..1.
        /// </summary>
        public static bool OnScreen(float vx, float vy, float depth)
        {
            return depth > 0f && vx >= 0f && vx <= 1f && vy >= 0f && vy <= 1f;
        }

        /// <summary>
        /// A local coordinate rounded onto the canvas's pixel grid. A non-positive or infinite
        /// scale passes the value through.
        /// </summary>
        public static float Snap(float v, float canvasScale)
        {
            if (!(canvasScale > 0f) || float.IsInfinity(canvasScale))
            {
                return v;
            }

            return (float)Math.Round(v * canvasScale) / canvasScale;
        }
    }
}
