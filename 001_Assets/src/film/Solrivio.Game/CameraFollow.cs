using System;
using System.Collections.Generic;
using UnityEngine;
using Numerics = System.Numerics;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The follow rig's boom: picks the bend and shoulder of the arm that has room,
    /// eases towards it, and stops the arm short of whatever solid is in the way.
    /// </summary>
    public sealed class FollowBoom
    {
        /// <summary>
        /// The clearance the boom keeps from solid while it settles.
        /// </summary>
        public const float SettleClearance = 0.6f;

        /// <summary>
        /// The closest the boom gets to anything, whatever the rig is asking for.
        /// </summary>
        public const float HardClearance = 0.3f;

        /// <summary>
        /// How fast the arm comes in when the boom is coming in, as opposed to
        /// stepping back out in <c>ReleaseSeconds</c>.
        /// </summary>
        public const float PullInSpeed = 25f;

        /// <summary>
        /// How fast the arm uncoils once the desired point has moved clear, in seconds
        /// of exponential easing.
        /// </summary>
        public const float ReleaseSeconds = 0.6f;

        public const float MinLength = 1f;

        /// <summary>
        /// How fast the arm swings up towards the bend it wants, in pivot per second.
        /// </summary>
        public const float PivotSpeed = 1.5f;

        /// <summary>
        /// How fast the arm swings across towards the shoulder it wants, in side per second.
        /// </summary>
        public const float SideSpeed = 2f;

        /// <summary>
        /// How fast the bend and shoulder ease back, in seconds of exponential easing.
        /// </summary>
        public const float ReturnSeconds = 0.8f;

        /// <summary>
        /// How far the look point is pulled towards the subject with the arm at its
        /// full bend.
        /// </summary>
        public const float PivotLookPull = 0.85f;

        /// <summary>
        /// The blade of air the cast works over, in metres.
        /// </summary>
        const float Skin = 0.02f;

        static readonly float[] PivotSteps = { 0f, 0.25f, 0.5f, 0.75f, 1f };
        static readonly float[] SideSteps = { 1f, 0f, -1f };

        float _length;
        float _pivot;
        float _side = 1f;
        bool _placed;
        /// <summary>The arm's length after the last <see cref="Step"/>.</summary>
        public float Length { get { return _length; } }
        /// <summary>How far the arm was last bent up from its own direction, 0…1.</summary>
        public float Pivot { get { return _pivot; } }
        /// <summary>Which shoulder the boom last stood on, −1…1.</summary>
        public float Side { get { return _side; } }

        /// <summary>Forget the boom's position, so the next shot starts where it is meant to.</summary>
        public void Reset() { _placed = false; }

        /// <summary>
        /// The most the arm may move after <c>dt</c> seconds of a frame whose full
        /// reach is <c>full</c>.
        /// </summary>
        public static float MaxMove(float full, float dt)
        {
            return (PullInSpeed + 5f * Mathf.Max(0f, full)) * Mathf.Max(0f, dt);
        }

        /// <summary>
        /// The look point for an arm that bends (see <c>PivotLookPull</c>): pulled from
        /// the rig's aim towards the subject in proportion to the bend.
        /// </summary>
        public static Vector3 LookFor(Vector3 look, Vector3 subject, float pivot)
        {
            return Vector3.Lerp(look, subject, PivotLookPull * Mathf.Clamp01(pivot));
        }

        /// <summary>
        /// The arm turned <paramref name="s"/> of the way from <paramref name="dir"/>
        /// towards straight up.
        /// </summary>
        public static Vector3 PivotDir(Vector3 dir, float s)
        {
            Vector3 d = dir * (1f - s) + Vector3.up * s;
            float m = d.magnitude;
            return m < 0.0001f ? Vector3.up : d / m;
        }

        /// <summary>
        /// The arm turned towards one shoulder or the other: <paramref name="side"/>
        /// of 1 keeps it, −1 mirrors it across the subject, 0 drops its sideways part.
        /// </summary>
        static Vector3 Arm(Vector3 d, Vector3 right, float side)
        {
            float along = Vector3.Dot(d, right);
            return d + right * ((side - 1f) * along);
        }

        /// <summary>
        /// <see cref="Step(CollisionWorld, Vector3, Vector3, Vector3, float)"/> with no shoulder to swing to.
        /// </summary>
        public Vector3 Step(CollisionWorld world, Vector3 head, Vector3 desired, float dt)
        {
            return Step(world, head, desired, Vector3.zero, dt);
        }

        /// <summary>
        /// The camera's position this frame, with the arm stopped short of whatever
        /// <paramref name="world"/> has between <paramref name="head"/> and
        /// <paramref name="desired"/>.
        /// </summary>
        /// <param name="head">The point the arm hangs from.</param>
        /// <param name="right">The shoulder the arm may be swung across; zero keeps it
        /// on its own side.</param>
        /// <param name="dt">Seconds of frame being drawn; a <c>dt</c> of 0 leaves the
        /// boom where it last was.</param>
        public Vector3 Step(CollisionWorld world, Vector3 head, Vector3 desired,
            Vector3 right, float dt)
        {
            Vector3 arm = desired - head;
            if (arm.magnitude < 0.0001f)
            {
                _length = 0f;
                _placed = true;
                return desired;
            }

            float span = Mathf.Max(0f, dt);
            bool canSide = right.sqrMagnitude > 1e-6f && world != null;
            if (canSide) right = right.normalized;

            float wantPivot = 0f;
            float wantSide = 1f;
            float bestFar = -1f;
            float bestPivot = 0f;
            float bestSide = 1f;
            bool kept = false;
            if (world != null)
            {
                // the first bend and shoulder with room for the arm wins; otherwise
                // the one that reaches furthest
                for (int i = 0; i < PivotSteps.Length && !kept; i++)
                {
                    for (int k = 0; k < (canSide ? SideSteps.Length : 1) && !kept; k++)
                    {
                        Vector3 d = Arm(arm, right, SideSteps[k]);
                        float len = d.magnitude;
                        if (len < 0.0001f) continue;
                        float far = Reach(world, head, PivotDir(d / len, PivotSteps[i]), len, SettleClearance);
                        if (far >= Mathf.Min(MinLength, len) - 0.0001f)
                        {
                            wantPivot = PivotSteps[i];
                            wantSide = SideSteps[k];
                            kept = true;
                        }
                        else if (far > bestFar + 0.0001f)
                        {
                            bestFar = far;
                            bestPivot = PivotSteps[i];
                            bestSide = SideSteps[k];
                        }
                    }
                }
                if (!kept)
                {
                    wantPivot = bestPivot;
                    wantSide = bestSide;
                }
            }

            if (!_placed) { _pivot = wantPivot; _side = wantSide; }
            else
            {
                // rate-limited on the way out, eased on the way back
                float returned = 1f - Mathf.Exp(-span / ReturnSeconds);
                if (wantPivot > _pivot) _pivot = Mathf.Min(wantPivot, _pivot + PivotSpeed * span);
                else _pivot += (wantPivot - _pivot) * returned;
                if (wantSide < _side) _side = Mathf.Max(wantSide, _side - SideSpeed * span);
                else _side += (wantSide - _side) * returned;
            }
            Vector3 swung = canSide ? Arm(arm, right, _side) : arm;
            float swungFull = swung.magnitude;
            if (swungFull < 0.0001f)
            {
                swung = arm;
                swungFull = arm.magnitude;
            }
            Vector3 pivoted = PivotDir(swung / swungFull, _pivot);

            float full = world != null ? Reach(world, head, pivoted, swungFull, SettleClearance) : swungFull;
            float neat = world != null ? Reach(world, head, pivoted, swungFull, HardClearance) : swungFull;

            if (!_placed)
            {
                _length = full;
                _placed = true;
            }
            else if (full < _length)
            {
                _length = Mathf.Max(full, _length - PullInSpeed * Mathf.Max(0f, dt));
            }
            else
            {
                // eased out behind it
                _length += (full - _length) * (1f - Mathf.Exp(-Mathf.Max(0f, dt) / ReleaseSeconds));
            }
            // never closer to solid than the hard clearance allows
            if (_length > neat) _length = neat;
            // never more than the arm itself
            if (_length > swungFull) _length = swungFull;
            // and never negative
            if (_length < 0f) _length = 0f;
            return head + pivoted * _length;
        }

        /// <summary>
        /// The longest stop along <paramref name="dir"/> from <paramref name="head"/>,
        /// up to <paramref name="full"/>, that keeps <paramref name="clearance"/> from
        /// every solid: each box is grown by the clearance (less where the head already
        /// stands nearer) and the nearest hit along the ray decides the stop.
        /// </summary>
        public static float Reach(CollisionWorld world, Vector3 head, Vector3 dir,
            float full, float clearance)
        {
            if (world == null || full <= 0f) return Mathf.Max(0f, full);
            Numerics.Vector3 origin = FilmMath.ToSim(head);
            Numerics.Vector3 ray = FilmMath.ToSim(dir);
            float pad = clearance + Skin;
            float nearest = full + Skin;
            bool hit = false;
            IReadOnlyList<Box> boxes = world.Solids;
            float t = 0f;
            Numerics.Vector3 normal = default(Numerics.Vector3);
            for (int i = 0; i < boxes.Count; i++)
            {
                Box box = boxes[i];
                float gap = FilmClearance.DistanceToBox(box, origin);
                if (gap > full + pad) continue;
                float grow = Math.Min(pad, gap - Skin);
                if (grow <= 0f) continue;
                box.Half += new Numerics.Vector3(grow, grow, grow);
                if (CollisionWorld.RayBox(in box, origin, ray, nearest, out t, out normal))
                {
                    nearest = t;
                    hit = true;
                }
            }
            if (!hit) return full;
            return Mathf.Max(0f, Mathf.Min(full, nearest - Skin));
        }
    }
}
