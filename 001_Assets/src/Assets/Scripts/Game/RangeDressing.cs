using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The cosmetic props for the lanes range: a sandbag wall along the berm, the
    /// berm earth strips, the shooter-box paint and the kit on each lane counter.
    /// Every box here is derived from the layout's marker/box data, and none of the
    /// props gets a collider.
    ///
    /// Colour always rides a per-renderer property block over the shared lit
    /// material, so none of this adds material variants.
    /// </summary>
    public static partial class RangeDressing
    {
        public const string RootName = "Range Dressing";

        // ---- sandbag wall ------------------------------------------------------
        //
        // The wall runs along the inside faces of the berm, clipped to the
        // WallX0..WallX1 strip and kept clear of the trap sill. Its job is cosmetic.

        /// <summary>
        /// One bag is 0.6 x 0.26 x 0.34; <see cref="BagPitch"/> adds the joint
        /// between neighbouring bags along a course.
        /// </summary>
        public static readonly Vector3 BagSize = new Vector3(0.6f, 0.26f, 0.34f);
        public const float BagPitch = 0.63f;
        public const int BagCourses = 7;
        public const float BagGapToToe = 0.02f;
        /// <summary>The wall is clipped to this X range.</summary>
        public const float WallX0 = -33f;
        public const float WallX1 = 48f;
        /// <summary>Clearance kept free of sandbags on either side of the trap sill.</summary>
        public const float TrapClear = 0.4f;
        /// <summary>
        /// A leftover at a course's end shorter than this is not laid as its own bag;
        /// the last bag is stretched to the end instead.
        /// </summary>
        public const float MinPartBag = 0.18f;
        public const float FillUnderTop = 0.04f;

        public static readonly Color[] BagTones =
        {
            new Color(0.47f, 0.41f, 0.29f),
            new Color(0.42f, 0.37f, 0.26f),
            new Color(0.52f, 0.46f, 0.33f),
        };

        public static readonly Color[] EarthTones =
        {
            new Color(0.50f, 0.42f, 0.32f),
            new Color(0.43f, 0.36f, 0.27f),
            new Color(0.54f, 0.46f, 0.35f),
        };

        public static readonly Color[] TuftTones =
        {
            new Color(0.50f, 0.55f, 0.27f),
            new Color(0.41f, 0.46f, 0.22f),
        };

        public static readonly Color StoneColour = new Color(0.66f, 0.64f, 0.60f);

        // ---- earth strips --------------------------------------------------------

        public const float EarthThickness = 0.05f;
        public const float EarthOffFace = 0.015f;
        public const float StripMinWidth = 0.9f;
        public const float StripMaxWidth = 1.7f;
        public const float StripMinReach = 0.48f;
        public const float StripMaxReach = 0.8f;
        public const float ClodArea = 3.5f;
        public const float FloorTop = 0.02f;

        // ---- kit spots -----------------------------------------------------------
        //
        // Anchored to the lane counters, not hard-coded: an ammo-can stack and a set
        // of ear defenders for each counter found, mirrored on alternate lanes.

        public const float EarAlong = 0.36f;
        public const float EarInFromNearEdge = 0.07f;

        // ---- shooter-box paint -----------------------------------------------------

        public const float ShooterBoxLine = 0.07f;
        public const float ShooterBoxPaint = 0.004f;
        public static Color ShooterBoxColour => Palette.Get(Level1MapPaint.ShooterBox);

        public static readonly Vector3 CanSize = new Vector3(0.28f, 0.17f, 0.15f);
        public static readonly Color CanColour = new Color(0.30f, 0.34f, 0.20f);
        public static readonly Color CanLidColour = new Color(0.20f, 0.23f, 0.14f);
        public static readonly Color CanLabelColour = new Color(0.86f, 0.78f, 0.42f);

        /// <summary>
        /// Can positions on one counter, in metres: x off the counter's centre across
        /// the lane, y along +Z, z the yaw in degrees so the cans aren't a perfect
        /// grid (x and yaw are mirrored on alternate lanes), w = 1 for the can
        /// stacked on top of the others.
        /// </summary>
        public static readonly Vector4[] CanPlaces =
        {
            new Vector4(0.17f, 0.02f, 4f, 0f),
            new Vector4(-0.15f, 0.05f, -9f, 0f),
            new Vector4(0.15f, 0.03f, -6f, 1f),
        };

        public static readonly Vector3 EarCupSize = new Vector3(0.05f, 0.09f, 0.08f);
        public static readonly Vector3 EarBandSize = new Vector3(0.17f, 0.025f, 0.03f);
        public static readonly Color EarCupColour = new Color(0.93f, 0.72f, 0.12f);
        public static readonly Color EarBandColour = new Color(0.10f, 0.10f, 0.11f);
        public static readonly Vector2 ShooterBoxSize = new Vector2(1f, 0.8f);

        static Mesh _cube;

        /// <summary>
        /// Rebuild the range dressing under <paramref name="parent"/> for
        /// <paramref name="layout"/>. No prop gets a collider. Returns null when
        /// there is nothing to dress.
        /// </summary>
        public static Transform Build(Transform parent, MapLayout layout, Material lit)
        {
            if (layout == null) return null;
            GameObject root = new GameObject(RootName);
            if (parent != null) root.transform.SetParent(parent, false);

            var bagByTone = NewLists(BagTones.Length);
            var fill = new List<Matrix4x4>();
            int bags = SandbagWall(layout, bagByTone, fill);
            for (int i = 0; i < bagByTone.Length; i++)
                if (bagByTone[i].Count > 0) Combined(root.transform, "Sandbags " + i, bagByTone[i], lit, BagTones[i]);
            if (fill.Count > 0) Combined(root.transform, "Sandbag fill", fill, lit, EarthTones[1]);

            var earthByTone = NewLists(EarthTones.Length);
            var tuftByTone = NewLists(TuftTones.Length);
            var stones = new List<Matrix4x4>();
            int earthStrips = BermEarth(layout, earthByTone, tuftByTone, stones);
            for (int i = 0; i < earthByTone.Length; i++)
                if (earthByTone[i].Count > 0) Combined(root.transform, "Berm earth " + i, earthByTone[i], lit, EarthTones[i]);
            for (int i = 0; i < tuftByTone.Length; i++)
                if (tuftByTone[i].Count > 0) Combined(root.transform, "Berm tufts " + i, tuftByTone[i], lit, TuftTones[i]);
            if (stones.Count > 0) Combined(root.transform, "Berm stones", stones, lit, StoneColour);

            int kitSpots = 0;
            var paint = new List<Matrix4x4>();
            Marker fire = default;
            for (int lane = 1; lane <= 6; lane++)
            {
                if (TryBox(layout, $"lanes counter L{lane}", out Box counter))
                {
                    Vector3 front = SimConv.ToUnity(counter.Center);
                    float topY = counter.Top;
                    float side = lane % 2 == 0 ? 1f : -1f;
                    for (int i = 0; i < CanPlaces.Length; i++)
                    {
                        Vector4 p = CanPlaces[i];
                        float yaw = side * p.z;
                        float y = topY + p.w * (CanSize.y + 0.024f);
                        Vector3 centre = new Vector3(front.x + side * p.x, y, front.z + p.y);
                        string key = lane + "." + i;
                        Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                        Part(root.transform, "Ammo can " + key, centre + new Vector3(0f, CanSize.y / 2, 0f),
                            CanSize, yaw, lit, CanColour);
                        Part(root.transform, "Ammo can lid " + key, centre + new Vector3(0f, CanSize.y + 0.012f, 0f),
                            new Vector3(CanSize.x + 0.01f, 0.024f, CanSize.z + 0.01f), yaw, lit, CanLidColour);
                        Part(root.transform, "Ammo can label " + key,
                            centre + new Vector3(0f, CanSize.y * 0.55f, 0f)
                                + rot * new Vector3(0f, 0f, -(CanSize.z / 2 + 0.002f)),
                            new Vector3(CanSize.x * 0.62f, CanSize.y * 0.30f, ShooterBoxPaint), yaw, lit, CanLabelColour);
                        if (p.w > 0f)
                            Part(root.transform, "Ammo can handle " + key, centre + new Vector3(0f, CanSize.y + 0.034f, 0f),
                                new Vector3(0.12f, 0.02f, 0.025f), yaw, lit, CanLidColour);
                    }
                    Vector3 pairFeet = new Vector3(front.x + side * EarAlong, topY,
                        front.z - counter.Half.Z + EarInFromNearEdge);
                    float pairYaw = side * 12f;
                    Quaternion r = Quaternion.Euler(0f, pairYaw, 0f);
                    float off = 0.5f * (EarBandSize.x - EarCupSize.x);
                    Part(root.transform, "Ear defender cup a " + lane,
                        pairFeet + r * new Vector3(-off, EarCupSize.y / 2, 0f), EarCupSize, pairYaw, lit, EarCupColour);
                    Part(root.transform, "Ear defender cup b " + lane,
                        pairFeet + r * new Vector3(off, EarCupSize.y / 2, 0f), EarCupSize, pairYaw, lit, EarCupColour);
                    Part(root.transform, "Ear defender band " + lane,
                        pairFeet + new Vector3(0f, EarCupSize.y + EarBandSize.y / 2 - ShooterBoxPaint, 0f),
                        EarBandSize, pairYaw, lit, EarBandColour);
                    kitSpots++;
                }

                if (layout.TryGetMarker($"lane.fire.{lane - 1}", out fire))
                    ShooterBox(SimConv.ToUnity(fire.Position), paint);
            }
            if (paint.Count > 0) Combined(root.transform, "Shooter boxes", paint, lit,
                ShooterBoxColour, shadows: false);

            if (bags == 0 && kitSpots == 0 && earthStrips == 0)
            {
                // Nothing to dress — leave no empty holder in the hierarchy, so a
                // degenerate layout builds the same as one with no range at all.
                if (Application.isPlaying) UnityEngine.Object.Destroy(root);
                else UnityEngine.Object.DestroyImmediate(root);
                return null;
            }
            return root.transform;
        }

        // ---- sandbag wall -----------------------------------------------------------

        /// <summary>
        /// Lay the bag courses into <paramref name="byTone"/> (the tone picked by a
        /// per-bag hash) and, when <paramref name="fill"/> is given, the fill strips
        /// behind the wall; returns how many bags were laid.
        /// </summary>
        public static int SandbagWall(MapLayout layout, List<Matrix4x4>[] byTone, List<Matrix4x4> fill = null)
        {
            var berm = new List<Box>();
            for (int face = 1; face <= 32; face++)
                if (TryBox(layout, $"lanes berm face {face} step 1", out Box box)) berm.Add(box);
            if (berm.Count == 0) return 0;

            // The wall's along-axis extent is the berm faces' span; its toe sits
            // BagGapToToe in front of the innermost face.
            float inside = float.PositiveInfinity;
            float lo = float.PositiveInfinity;
            float xLo = float.PositiveInfinity, xHi = float.NegativeInfinity;
            foreach (var box in berm)
            {
                inside = Mathf.Min(inside, box.Center.Z - box.Half.Z);
                lo = Mathf.Min(lo, box.Bottom);
                xLo = Mathf.Min(xLo, box.Center.X - box.Half.X);
                xHi = Mathf.Max(xHi, box.Center.X + box.Half.X);
            }
            float x0 = Mathf.Max(xLo, WallX0), x1 = Mathf.Min(xHi, WallX1);
            if (x1 - x0 < BagPitch) return 0;
            float toe = inside - BagGapToToe;
            float zCentre = toe - BagSize.z / 2;

            // Split the wall around the trap sill, keeping TrapClear free on either
            // side; a side too short for one bag is dropped.
            var runs = new List<Vector2>();
            if (TryBox(layout, "lanes trap sill", out Box sill))
            {
                float west = sill.Center.X - sill.Half.X - TrapClear;
                float east = sill.Center.X + sill.Half.X + TrapClear;
                if (west - x0 >= BagPitch) runs.Add(new Vector2(x0, Mathf.Min(west, x1)));
                if (x1 - east >= BagPitch) runs.Add(new Vector2(Mathf.Max(east, x0), x1));
            }
            else runs.Add(new Vector2(x0, x1));

            int bags = 0;
            foreach (var run in runs)
            {
                for (int course = 0; course < BagCourses; course++)
                {
                    float y = lo + BagSize.y * (course + 0.5f);
                    foreach (var run2 in CourseRuns(run.x, run.y, course % 2 == 1))
                    {
                        float cx = (run2.x + run2.y) / 2f;
                        float len = run2.y - run2.x;
                        int hash = Mathf.Abs(Mathf.RoundToInt(cx * 100f) * 31 + course * 7 + 13);
                        bool cut = run2.x <= run.x + 1e-4f || run2.y >= run.y - 1e-4f;
                        float dz = -(hash % 5) * 0.01f;
                        float yaw = cut ? 0f : ((hash % 7) - 3) * 1.2f;
                        var m = Matrix4x4.TRS(new Vector3(cx, y, zCentre + dz),
                            Quaternion.Euler(0f, yaw, 0f), new Vector3(len, BagSize.y, BagSize.z));
                        byTone[hash % byTone.Length].Add(m);
                        bags++;
                    }
                }

                // Fill the gap between the wall's toe and each berm face standing
                // back from it, up to just under the top course.
                if (fill != null)
                {
                    float top = lo + 7 * BagSize.y - FillUnderTop;
                    foreach (var fb in berm)
                    {
                        float zToe = fb.Center.Z - fb.Half.Z - 0.01f - toe;
                        if (zToe < 0.03f) continue;
                        float sxLo = Mathf.Max(fb.Center.X - fb.Half.X, run.x);
                        float sxHi = Mathf.Min(fb.Center.X + fb.Half.X, run.y);
                        if (sxHi - sxLo < 0.01f) continue;
                        fill.Add(Matrix4x4.TRS(
                            new Vector3((sxLo + sxHi) / 2, (lo + top) / 2,
                                toe + zToe / 2),
                            Quaternion.identity,
                            new Vector3(sxHi - sxLo, top - lo, zToe)));
                    }
                }
            }
            return bags;
        }

        /// <summary>
        /// Split one course's [a,b] into bags with a joint between them;
        /// <paramref name="startHalf"/> begins with a half bag so the courses are
        /// staggered, and a leftover shorter than <see cref="MinPartBag"/> is merged
        /// into the last bag.
        /// </summary>
        public static List<Vector2> CourseRuns(float a, float b, bool startHalf)
        {
            var list = new List<Vector2>();
            float gap = BagPitch - BagSize.x;
            float x = a;
            bool first = true;
            while (b - x > 1e-4f)
            {
                float w = (first && startHalf) ? BagSize.x / 2 : BagSize.x;
                first = false;
                float next = x + w;
                float left = b - (next + gap);
                if (next >= b - 1e-4f || left < MinPartBag)
                {
                    list.Add(new Vector2(x, b));
                    break;
                }
                list.Add(new Vector2(x, next));
                x = next + gap;
            }
            return list;
        }

        // ---- shooter-box paint -------------------------------------------------------

        /// <summary>
        /// The four thin strips of the painted box around <paramref name="feet"/>,
        /// just above the floor. Viz only.
        /// </summary>
        public static void ShooterBox(Vector3 feet, List<Matrix4x4> paint)
        {
            float depth = ShooterBoxSize.x;
            float wide = ShooterBoxSize.y;
            float line = ShooterBoxLine;
            float y = ShooterBoxPaint / 2 + 0.02f; // floor top + half the paint
            var along = new Vector3(depth, ShooterBoxPaint, line);
            var across = new Vector3(line, ShooterBoxPaint, wide - 2 * line);
            // The along bars run the full depth and the across bars fit between
            // them, so no corner is painted twice.
            paint.Add(Matrix4x4.TRS(new Vector3(feet.x, y, feet.z - wide / 2 + line / 2), Quaternion.identity, along));
            paint.Add(Matrix4x4.TRS(new Vector3(feet.x, y, feet.z + wide / 2 - line / 2), Quaternion.identity, along));
            paint.Add(Matrix4x4.TRS(new Vector3(feet.x - depth / 2 + line / 2, y, feet.z), Quaternion.identity, across));
            paint.Add(Matrix4x4.TRS(new Vector3(feet.x + depth / 2 - line / 2, y, feet.z), Quaternion.identity, across));
        }

        // ---- kit spot geometry --------------------------------------------------------

        /// <summary>
        /// True when a prop this far below the eye and this far ahead of it lies
        /// below the vertical frustum of a camera with this horizontal field of view
        /// and aspect, or is not ahead of it at all.
        /// </summary>
        public static bool KitOutOfStallFrame(float dropBelowEye, float ahead, float hfovDeg, float aspect)
        {
            if (ahead <= 0f) return true;
            float vfovHalfTan = Mathf.Tan(0.5f * hfovDeg * Mathf.Deg2Rad) / aspect;
            return dropBelowEye / ahead > vfovHalfTan;
        }

        public static float Hash01(int a, int b, int c)
        {
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791;
            int u = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return ((u ^ (int)((uint)u >> 15)) & 0x00FFFFFF) / (float)0x01000000;
        }

        // ---- helpers -------------------------------------------------------------------

        static List<Matrix4x4>[] NewLists(int n)
        {
            var a = new List<Matrix4x4>[n];
            for (int i = 0; i < n; i++) a[i] = new List<Matrix4x4>();
            return a;
        }

        static bool TryBox(MapLayout layout, string name, out Box box)
        {
            for (int i = 0; i < layout.Boxes.Count; i++)
                if (layout.Boxes[i].Name == name) { box = layout.Boxes[i]; return true; }
            box = default;
            return false;
        }

        static Mesh Cube()
        {
            if (_cube != null) return _cube;
            var prim = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = prim.GetComponent<MeshFilter>().sharedMesh;
            if (Application.isPlaying) UnityEngine.Object.Destroy(prim); else UnityEngine.Object.DestroyImmediate(prim);
            return _cube;
        }

        static void Combined(Transform parent, string name, List<Matrix4x4> parts, Material lit, Color colour,
            bool shadows = true)
        {
            var cube = Cube();
            var combine = new CombineInstance[parts.Count];
            for (int i = 0; i < parts.Count; i++) { combine[i].mesh = cube; combine[i].transform = parts[i]; }
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(combine, true, true);
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            Paint(mr, lit, colour);
            if (!shadows) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        static void Part(Transform parent, string name, Vector3 centre, Vector3 size, float yawDeg,
            Material lit, Color colour)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // No collider: the props are cosmetic.
            var col = go.GetComponent<Collider>();
            if (col != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(col); else UnityEngine.Object.DestroyImmediate(col); }
            go.transform.SetParent(parent, false);
            go.transform.position = centre;
            go.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            go.transform.localScale = size;
            Paint(go.GetComponent<MeshRenderer>(), lit, colour);
        }

        /// <summary>
        /// Share the lit material and tint per renderer with a property block.
        /// A null material leaves the renderer's own.
        /// </summary>
        static void Paint(MeshRenderer mr, Material lit, Color colour)
        {
            if (mr == null) return;
            if (lit != null) mr.sharedMaterial = lit;
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", colour);
            mr.SetPropertyBlock(block);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }
    }
}
