/*
 * Builds the range map as one MapLayout: its bounds, a ground slab with four perimeter walls and a
 * spawn, then each station's solids, decor, markers and route, added by one builder method per
 * station. Solid and Decor take two opposite corners and turn them into the centre and size that
 * AddSolid and AddDecor expect. Where a station has a position field in RangeLayout (lane spots,
 * moving stall, optics dummy, grenade stance, dummies, course points), its markers read that
 * field, so the map and those coordinates agree. Stairs returns the z where its flight ends, and
 * the course uses that value to place its deck.
 */
using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// The firing range: the compound's ground, its hub with the firing counter and the spawn, and every station
    /// the range code finds by marker or box name — the six lanes, the moving targets, the optics bay, the armoury's
    /// gun rack and class consoles, the grenade field, the kill house, the sparring arena and the movement course.
    /// </summary>
    public static partial class RangeLayout
    {
        public const string SceneName = "Range";

        /// <summary>
        /// Height of wall and console signs above the floor they stand on; raised signs add it to
        /// that floor's y, as the kill house reset sign and the tower sign do.
        /// </summary>
        const float SignY = 2.2f;
        /// <summary>
        /// Highest rise one step may have; Stairs and the kill house steps round the step count up,
        /// so the real rise is never more than this.
        /// </summary>
        const float StepRise = 0.45f;
        const float StepRun = 0.6f;

        public static MapLayout Build()
        {
            var m = new MapLayout
            {
                Name = SceneName,
                BoundsMin = new Vector3(CompoundMinX, -1f, CompoundMinZ),
                BoundsMax = new Vector3(CompoundMaxX, CompoundTopY, CompoundMaxZ),
            };
            // The ground is 1 m thick with its top at y 0 (centre -0.5, height 1) and overhangs
            // the compound by 1 m on every side, so it runs under the perimeter walls.
            float sx = CompoundMaxX - CompoundMinX, sz = CompoundMaxZ - CompoundMinZ;
            m.AddSolid("ground", new Vector3((CompoundMinX + CompoundMaxX) * 0.5f, -0.5f, (CompoundMinZ + CompoundMaxZ) * 0.5f),
                new Vector3(sx + 2f, 1f, sz + 2f));
            // Each perimeter wall is 1 m thick and 4 m tall, centred 0.5 m outside the compound
            // edge, and spans 2 m more than the compound so neighbouring walls overlap at the
            // corners.
            m.AddSolid("wall.north", new Vector3(0f, 2f, CompoundMaxZ + 0.5f), new Vector3(sx + 2f, 4f, 1f));
            m.AddSolid("wall.south", new Vector3(0f, 2f, CompoundMinZ - 0.5f), new Vector3(sx + 2f, 4f, 1f));
            m.AddSolid("wall.east", new Vector3(CompoundMaxX + 0.5f, 2f, (CompoundMinZ + CompoundMaxZ) * 0.5f), new Vector3(1f, 4f, sz + 2f));
            m.AddSolid("wall.west", new Vector3(CompoundMinX - 0.5f, 2f, (CompoundMinZ + CompoundMaxZ) * 0.5f), new Vector3(1f, 4f, sz + 2f));
            m.AddSpawn(0f, SpawnZ, 0f);

            // The builders only append to m and read static layout values, never what another
            // builder added, so this sequence sets only the order items are appended.
            BuildHub(m);
            BuildLanes(m);
            BuildMoving(m);
            BuildOptics(m);
            BuildArmoury(m);
            BuildGrenades(m);
            BuildKillHouse(m);
            BuildArena(m);
            BuildCourse(m);
            return m;
        }

        /// <summary>
        /// Centre and Size assume each second corner is not below the first; for example corners x
        /// -7 and -5 give centre x -6 and width 2.
        /// </summary>
        static Vector3 Centre(float x0, float y0, float z0, float x1, float y1, float z1)
            => new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f);

        static Vector3 Size(float x0, float y0, float z0, float x1, float y1, float z1)
            => new Vector3(x1 - x0, y1 - y0, z1 - z0);

        static void Solid(MapLayout m, string name, float x0, float y0, float z0, float x1, float y1, float z1)
            => m.AddSolid(name, Centre(x0, y0, z0, x1, y1, z1), Size(x0, y0, z0, x1, y1, z1));

        static void Decor(MapLayout m, string name, float x0, float y0, float z0, float x1, float y1, float z1)
            => m.AddDecor(name, Centre(x0, y0, z0, x1, y1, z1), Size(x0, y0, z0, x1, y1, z1));

        /// <summary>A flight of steps from (x0..x1, floor y0) rising along +Z (dir 1) or -Z (dir -1) from z0 to the top y1.</summary>
        static float Stairs(MapLayout m, string name, float x0, float x1, float z0, float y0, float y1, int dir)
        {
            // The step count rounds up so no step rises more than StepRise; a 1 m climb gives
            // ceil(2.22) = 3 steps of about 0.333 m each. With no height, no steps are laid and z0
            // is returned.
            int steps = (int)MathF.Ceiling((y1 - y0) / StepRise);
            float rise = (y1 - y0) / steps;
            for (int i = 0; i < steps; i++)
            {
                // Step i covers one StepRun along dir; Min and Max hand Solid ascending corners
                // when dir is -1. Each step is a solid block from the floor y0 up to its own top,
                // not a slab resting on the step before.
                float za = z0 + dir * i * StepRun, zb = z0 + dir * (i + 1) * StepRun;
                Solid(m, name + " " + (i + 1), x0, y0, MathF.Min(za, zb), x1, y0 + rise * (i + 1), MathF.Max(za, zb));
            }
            // The far face of the last step, where a deck or platform can begin.
            return z0 + dir * steps * StepRun;
        }

        static void BuildHub(MapLayout m)
        {
            // Stations, in RangeStations' order, with the spot each one is entered from.
            m.AddMarker("station.lanes", 0f, 0f, -2f, 0f, "FIRING LANES");
            m.AddMarker("station.optics", -13f, 0f, 3f, 0f, "OPTICS LANE");
            m.AddMarker("station.moving", MovingFiringPosition.X, 0f, -2f, 0f, "MOVING TARGETS");
            // The armoury entry spot is 1 m inside the pavilion's open north edge.
            m.AddMarker("station.armoury", 0f, 0f, PavilionMaxZ - 1f, 180f, "ARMOURY");
            m.AddMarker("station.grenades", GrenadeStance.X, 0f, GrenadeStance.Z + 2f, 90f, "GRENADE FIELD");
            m.AddMarker("station.kh", -21f, 0f, -29f, 270f, "KILL HOUSE");
            m.AddMarker("station.arena", -21f, 0f, 6.5f, 270f, "SPARRING ARENA");
            m.AddMarker("station.course", CourseStart.X, 0f, CourseStart.Z - 2f, 0f, "MOVEMENT COURSE");

            // The desk occupies the band from 0.4 m to 1 m north of HubMinZ. Its sign is set at 1
            // m, and the spot where a player uses it is at 2 m, in front of the desk.
            m.AddMarker("hub.tuning", -6f, 0f, HubMinZ + 2f);
            m.AddMarker("hub.siteplan", 6f, 0f, HubMinZ + 2f);
            m.AddMarker("sign.tuning", -6f, SignY, HubMinZ + 1f, 180f, "TUNING DESK\nF  RESET THE READOUT");
            m.AddMarker("sign.siteplan", 6f, SignY, HubMinZ + 1f, 180f, "SITE PLAN\nF  SHOW THE WELCOME CARD");
            Solid(m, "hub desk tuning", -7f, 0f, HubMinZ + 0.4f, -5f, CounterTop, HubMinZ + 1f);
            Solid(m, "hub desk siteplan", 5f, 0f, HubMinZ + 0.4f, 7f, CounterTop, HubMinZ + 1f);

            // The canopy over the firing line, on four posts.
            Solid(m, "lanes canopy roof", -CanopyPostX, CanopyTrussBottomY, CanopyMinZ, CanopyPostX, CanopyRoofTopY, CanopyMaxZ);
            // i % 2 picks the west or east side and i < 2 picks the south or north edge, so i =
            // 0..3 give (-X,min), (+X,min), (-X,max), (+X,max). Each post is 0.2 m square and
            // reaches the underside of the truss.
            for (int i = 0; i < 4; i++)
            {
                float x = i % 2 == 0 ? -CanopyPostX : CanopyPostX, z = i < 2 ? CanopyMinZ : CanopyMaxZ;
                Solid(m, "lanes canopy post " + i, x - 0.1f, 0f, z - 0.1f, x + 0.1f, CanopyTrussBottomY, z + 0.1f);
            }
        }

        static void BuildLanes(MapLayout m)
        {
            // Both arrays come from LaneCentreX, so index i names the same lane in each and in
            // LaneCentreX.
            var fire = LaneFiringPositions();
            var target = LaneTargetPositions();
            for (int i = 0; i < fire.Length; i++)
            {
                float cx = LaneCentreX[i];
                // Each lane's counter segment is inset 0.05 m on both sides, leaving a 0.1 m gap
                // between neighbouring segments.
                Solid(m, "lanes counter L" + (i + 1), cx - LaneWidth * 0.5f + 0.05f, 0f, CounterMinZ,
                    cx + LaneWidth * 0.5f - 0.05f, CounterTop, CounterMaxZ);
                m.AddMarker("lane.fire." + i, fire[i].X, 0f, fire[i].Z, 0f);
                m.AddMarker("lane.target." + i, target[i].X, 0f, target[i].Z, 180f);
                // The board is sized from the target's z, which is the lane distance from z 0. Its
                // centre is ReadoutBoardBottomY plus half its height, and it stands
                // ReadoutPostBehind beyond the target.
                Vector2 board = ReadoutBoardSize(target[i].Z);
                float by = ReadoutBoardBottomY + board.Y * 0.5f, bz = target[i].Z + ReadoutPostBehind;
                // The label is the target z truncated to an int and written with the invariant
                // culture, so a lane at 30 m reads "30 M" whatever the machine's locale.
                m.AddMarker("lane.board." + i, cx, by, bz, 180f,
                    ((int)target[i].Z).ToString(System.Globalization.CultureInfo.InvariantCulture) + " M");
                // The post is a 2·ReadoutPostHalf square behind the board's depth and reaches up
                // to the board's bottom edge.
                Solid(m, "lanes board post " + (i + 1), cx - ReadoutPostHalf, 0f, bz + ReadoutBoardDepth,
                    cx + ReadoutPostHalf, ReadoutBoardBottomY, bz + ReadoutBoardDepth + 2f * ReadoutPostHalf);
            }
            Solid(m, "lanes barrier west", BarrierWestX - 0.15f, 0f, CounterMaxZ, BarrierWestX + 0.15f, BarrierHeight, BarrierMaxZ);
            Solid(m, "lanes barrier east", BarrierEastX - 0.15f, 0f, CounterMaxZ, BarrierEastX + 0.15f, BarrierHeight, BarrierMaxZ);

            // The berm behind the targets: a lower front step and the full-height back, in ten-metre faces.
            int faces = (int)((CompoundMaxX - CompoundMinX) / 10f);
            // The berm depth is split at mid: the front half rises to half of BermHeight and the
            // back half to the full height.
            float mid = (BermMinZ + CompoundMaxZ) * 0.5f;
            // faces is the compound width divided by ten and truncated, so faces are laid from
            // CompoundMinX in whole ten-metre widths only.
            for (int f = 0; f < faces; f++)
            {
                float x0 = CompoundMinX + f * 10f, x1 = x0 + 10f;
                Solid(m, "lanes berm face " + (f + 1) + " step 1", x0, 0f, BermMinZ, x1, BermHeight * 0.5f, mid);
                Solid(m, "lanes berm face " + (f + 1) + " step 2", x0, 0f, mid, x1, BermHeight, CompoundMaxZ);
            }
        }

        static void BuildMoving(MapLayout m)
        {
            m.AddMarker("moving.fire", MovingFiringPosition.X, 0f, MovingFiringPosition.Z, 0f);
            m.AddMarker("moving.console", MovingConsole.X, 0f, MovingConsole.Z, 0f);
            m.AddMarker("sign.moving.console", MovingConsole.X, SignY, MovingConsole.Z + 0.6f, 180f, "F  TARGET SPEED");
            // tags and zs pair up by index: track "a" lies at MovingTrackAZ and track "b" at
            // MovingTrackBZ.
            string[] tags = { "a", "b" };
            float[] zs = { MovingTrackAZ, MovingTrackBZ };
            float mx = (MovingTrackMinX + MovingTrackMaxX) * 0.5f;
            for (int t = 0; t < 2; t++)
            {
                m.AddMarker("moving.track." + tags[t] + ".0", MovingTrackMinX, 0f, zs[t], 180f);
                m.AddMarker("moving.track." + tags[t] + ".1", MovingTrackMaxX, 0f, zs[t], 180f);
                // The rail is decor, only 5 cm tall and 1 m longer than the track at each end. The
                // stops are solid blocks from 0.8 m to 1.2 m past each end.
                Decor(m, "lanes moving track " + tags[t] + " rail", MovingTrackMinX - 1f, 0f, zs[t] - 0.1f,
                    MovingTrackMaxX + 1f, 0.05f, zs[t] + 0.1f);
                Solid(m, "lanes moving track " + tags[t] + " stop 0", MovingTrackMinX - 1.2f, 0f, zs[t] - 0.3f,
                    MovingTrackMinX - 0.8f, 1f, zs[t] + 0.3f);
                Solid(m, "lanes moving track " + tags[t] + " stop 1", MovingTrackMaxX + 0.8f, 0f, zs[t] - 0.3f,
                    MovingTrackMaxX + 1.2f, 1f, zs[t] + 0.3f);
                // The board is sized from the track's absolute z but labelled with the distance
                // from the stall; a track at z 25 with the stall at z -3 would read "28 M". Each
                // board is centred on the track's mid x and sits 1 m further back than the lane
                // boards.
                Vector2 board = ReadoutBoardSize(zs[t]);
                m.AddMarker("moving.board." + tags[t], mx, ReadoutBoardBottomY + board.Y * 0.5f, zs[t] + ReadoutPostBehind + 1f, 180f,
                    ((int)(zs[t] - MovingFiringPosition.Z)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " M");
            }
        }

        static void BuildOptics(MapLayout m)
        {
            // The pattern board is 0.1 m thick and starts at PatternBoardZ. The lamp strip above
            // it sits 0.1 m to 0.3 m toward -Z, on the side facing the firing spot.
            Solid(m, "lanes optics pattern board", PatternBoardMinX, PatternBoardMinY, PatternBoardZ,
                PatternBoardMaxX, PatternBoardMaxY, PatternBoardZ + 0.1f);
            Decor(m, "lanes optics lamp 0", PatternBoardMinX, PatternBoardMaxY + 0.3f, PatternBoardZ - 0.3f,
                PatternBoardMaxX, PatternBoardMaxY + 0.4f, PatternBoardZ - 0.1f);
            Solid(m, "lanes optics wall west", OpticsMinX - 0.2f, 0f, OpticsMinZ, OpticsMinX, 3f, OpticsMaxZ);
            m.AddMarker("optics.dummy", OpticsDummy.X, 0f, OpticsDummy.Z, 180f);
            // The laser console stands 0.5 m in from the bay's east and south edges, and its sign
            // stands 0.7 m further north at sign height.
            m.AddMarker("optics.console.laser", OpticsMaxX - 0.5f, 0f, OpticsMinZ + 0.5f, 0f);
            m.AddMarker("sign.optics.laser", OpticsMaxX - 0.5f, SignY, OpticsMinZ + 1.2f, 180f, "F  LASER");
            m.AddMarker("sign.optics", OpticsFiringPosition.X, 3f, OpticsMinZ - 0.5f, 180f, "OPTICS LANE\nSPREAD WALL");
        }

        static void BuildArmoury(MapLayout m)
        {
            Solid(m, "armoury back wall", PavilionMinX, 0f, WeaponWallZ - 0.3f, PavilionMaxX, 4f, WeaponWallZ - 0.1f);
            // The side walls stop 2 m short of PavilionMaxZ, leaving the north end open, while the
            // roof covers the full depth.
            Solid(m, "armoury wall west", PavilionMinX - 0.2f, 0f, PavilionMinZ, PavilionMinX, 4f, PavilionMaxZ - 2f);
            Solid(m, "armoury wall east", PavilionMaxX, 0f, PavilionMinZ, PavilionMaxX + 0.2f, 4f, PavilionMaxZ - 2f);
            Solid(m, "armoury roof", PavilionMinX - 0.2f, 4f, PavilionMinZ, PavilionMaxX + 0.2f, 4.3f, PavilionMaxZ);
            // The header and the display light span RackGunPitch × RackGunCount centred on x 0,
            // the same width as the row of rack panels below.
            Solid(m, "armoury display header", -RackGunPitch * RackGunCount * 0.5f, RackCardMaxY + 0.3f, WeaponWallZ - 0.1f,
                RackGunPitch * RackGunCount * 0.5f, RackCardMaxY + 0.9f, WeaponWallZ);
            Decor(m, "armoury display light", -RackGunPitch * RackGunCount * 0.5f, 3.5f, WeaponWallZ,
                RackGunPitch * RackGunCount * 0.5f, 3.6f, WeaponWallZ + 0.3f);
            Decor(m, "armoury ceiling light 0", -2f, 3.9f, (PavilionMinZ + PavilionMaxZ) * 0.5f - 0.3f,
                2f, 4f, (PavilionMinZ + PavilionMaxZ) * 0.5f + 0.3f);
            for (int n = 0; n < RackGunCount; n++)
            {
                // Gun slots are centred on x 0; with 5 guns at a 1.2 m pitch, n = 0..4 gives x
                // -2.4, -1.2, 0, 1.2 and 2.4.
                float x = (n - (RackGunCount - 1) * 0.5f) * RackGunPitch;
                // Each panel is 90% of the pitch wide, leaving a gap between panels, and reaches
                // from the wall to 0.15 m short of the gun's z.
                Solid(m, "armoury rack panel " + n, x - RackGunPitch * 0.45f, 0f, WeaponWallZ - 0.1f,
                    x + RackGunPitch * 0.45f, RackShelfTop, RackGunZ - 0.15f);
                m.AddMarker("rack.gun." + n, x, RackGunY, RackGunZ, 0f);
                m.AddMarker("rack.stand." + n, x, 0f, RackGunZ + RackStandOffset, 180f);
                // The card marker sits 1 cm off the wall face; card numbers count from 1 while
                // marker indices count from 0.
                m.AddMarker("sign.gun." + n, x, (RackCardMinY + RackCardMaxY) * 0.5f, WeaponWallZ + 0.01f, 180f, "GUN " + (n + 1));
            }
            for (int c = 0; c < ClassDefs.Count; c++)
            {
                // One console per class, stepping 1.4 m south from 3 m inside the open end; class
                // 2 stands at PavilionMaxZ - 5.8, 1 m in from the east wall, with its sign on the
                // wall face.
                float z = PavilionMaxZ - 3f - c * 1.4f;
                m.AddMarker("armoury.class." + c, PavilionMaxX - 1f, 0f, z);
                m.AddMarker("sign.class." + c, PavilionMaxX - 0.05f, SignY, z, 270f, "CLASS " + (c + 1));
            }
        }

        static void BuildGrenades(MapLayout m)
        {
            m.AddMarker("grenade.stance", GrenadeStance.X, 0f, GrenadeStance.Z, GrenadeStanceYaw);
            m.AddMarker("sign.grenade.stance", GrenadeStance.X - 1f, SignY, GrenadeStance.Z, 90f, "STANCE\nTHROW FROM HERE");
            Solid(m, "grenade bunker wall", BunkerWallMinX, 0f, BunkerWallMinZ, BunkerWallMaxX, BunkerWallHeight, BunkerWallMaxZ);
            m.AddMarker("sign.grenade.bunker", BunkerWallMinX - 0.05f, SignY, (BunkerWallMinZ + BunkerWallMaxZ) * 0.5f, 270f, "BUNKER");
            for (int i = 0; i < BunkerDummies.Length; i++)
                m.AddMarker("grenade.bunker.dummy." + i, BunkerDummies[i].X, 0f, BunkerDummies[i].Z, 270f);
            // The booth: four walls, the west one with a window at head height.
            Solid(m, "grenade booth wall north", BoothMinX, 0f, BoothMaxZ - 0.2f, BoothMaxX, 3f, BoothMaxZ);
            Solid(m, "grenade booth wall south", BoothMinX, 0f, BoothMinZ, BoothMaxX, 3f, BoothMinZ + 0.2f);
            Solid(m, "grenade booth wall east", BoothMaxX - 0.2f, 0f, BoothMinZ, BoothMaxX, 3f, BoothMaxZ);
            // Below 1.6 m the west wall is whole. Above that, two pieces leave a 2 m gap centred
            // on BoothWindowZ, and the lintel closes it from 2.6 m, so the window is 2 m wide and
            // 1 m tall. The booth dummies stand 1.5 m either side of its centre, just beyond the
            // opening.
            Solid(m, "grenade booth wall west low", BoothMinX, 0f, BoothMinZ, BoothMinX + 0.2f, 1.6f, BoothMaxZ);
            Solid(m, "grenade booth wall west south", BoothMinX, 1.6f, BoothMinZ, BoothMinX + 0.2f, 3f, BoothWindowZ - 1f);
            Solid(m, "grenade booth wall west north", BoothMinX, 1.6f, BoothWindowZ + 1f, BoothMinX + 0.2f, 3f, BoothMaxZ);
            Solid(m, "grenade booth lintel", BoothMinX, 2.6f, BoothWindowZ - 1f, BoothMinX + 0.2f, 3f, BoothWindowZ + 1f);
            m.AddMarker("sign.grenade.booth", BoothMinX - 0.05f, 3.3f, BoothWindowZ, 270f, "FLASH BOOTH");
            for (int i = 0; i < BoothDummies.Length; i++)
                m.AddMarker("grenade.booth.dummy." + i, BoothDummies[i].X, 0f, BoothDummies[i].Z, 270f);
        }

        static void BuildKillHouse(MapLayout m)
        {
            // A house on a plinth, entered by steps on its east side; twelve pop-up targets inside.
            float x0 = -44f + KillHouseShiftX, x1 = -30f + KillHouseShiftX, z0 = -38f + KillHouseShiftZ, z1 = -24f + KillHouseShiftZ;
            // y is the top of the plinth, so the walls, partitions and markers stand on it rather
            // than on the ground.
            float y = KillHouseFloorY, roof = KillHouseRoofY, zm = (z0 + z1) * 0.5f;
            Solid(m, "kh plinth", x0, 0f, z0, x1, y, z1);
            Solid(m, "kh wall south", x0, y, z0, x1, roof, z0 + 0.2f);
            Solid(m, "kh wall north", x0, y, z1 - 0.2f, x1, roof, z1);
            Solid(m, "kh wall west", x0, y, z0, x0 + 0.2f, roof, z1);
            // The east wall is split at zm ± 1, leaving a 2 m doorway that lines up with the 2 m
            // wide steps below.
            Solid(m, "kh wall east south", x1 - 0.2f, y, z0, x1, roof, zm - 1f);
            Solid(m, "kh wall east north", x1 - 0.2f, y, zm + 1f, x1, roof, z1);
            Solid(m, "kh roof", x0, roof, z0, x1, roof + 0.2f, z1);
            // The partitions sit 5 m and 9.5 m in from the west wall, starting from opposite
            // walls, one reaching zm + 2 and the other starting at zm - 2, so the rooms join in a
            // zigzag.
            Solid(m, "kh partition 1", x0 + 5f, y, z0, x0 + 5.2f, roof, zm + 2f);
            Solid(m, "kh partition 2", x0 + 9.5f, y, zm - 2f, x0 + 9.7f, roof, z1);
            // Steps down eastward from the door.
            for (int i = 0; i < (int)MathF.Ceiling(y / StepRise); i++)
            {
                // Steps go east from the door, each StepRise lower than the last, with the first
                // level with the floor; a 1.2 m floor gives 3 steps with tops at 1.2, 0.75 and
                // 0.3.
                float top = y - i * StepRise;
                Solid(m, "kh steps " + (i + 1), x1 + i * StepRun, 0f, zm - 1f, x1 + (i + 1) * StepRun, top, zm + 1f);
            }
            m.AddMarker("kh.start", x1 - 1.2f, y, zm);
            m.AddMarker("kh.finish", x1 - 1.2f, y, z1 - 1.5f);
            m.AddMarker("kh.reset", x1 - 1.2f, y, zm - 2f);
            m.AddMarker("sign.kh.reset", x1 - 1.2f, y + SignY, z0 + 0.25f, 0f, "F  RESET THE KILL HOUSE");
            m.AddMarker("kh.board", x1 + 3f, SignY + 1f, zm - 1.5f, 90f, "KILL HOUSE");
            for (int t = 0; t < KillHouseTargetCount; t++)
            {
                // Targets fill rows of four: t % 4 picks an x offset from KillHouseTargetXs and t
                // / 4 picks a row 4.5 m further north. Target 5 lands at x0 + 3.5, z0 + 6.5, and
                // names are zero-padded to two digits.
                float tx = x0 + KillHouseTargetXs[t % 4], tz = z0 + 2f + (t / 4) * 4.5f;
                m.AddMarker("kh.target." + t.ToString("00"), tx, y, tz, 90f);
            }
        }

        /// <summary>
        /// Offsets from the house's west wall (x0), reused for every row.
        /// </summary>
        static readonly float[] KillHouseTargetXs = { 1.5f, 3.5f, 7f, 11.5f };

        static void BuildArena(MapLayout m)
        {
            float h = ArenaWallHeight;
            Solid(m, "arena wall west", ArenaMinX - 0.2f, 0f, ArenaMinZ, ArenaMinX, h, ArenaMaxZ);
            Solid(m, "arena wall south", ArenaMinX, 0f, ArenaMinZ - 0.2f, ArenaMaxX, h, ArenaMinZ);
            Solid(m, "arena wall north", ArenaMinX, 0f, ArenaMaxZ, ArenaMaxX, h, ArenaMaxZ + 0.2f);
            // The east wall is split around ArenaEastDoorMinZ..ArenaEastDoorMaxZ to form the
            // entrance.
            Solid(m, "arena wall east south", ArenaMaxX, 0f, ArenaMinZ, ArenaMaxX + 0.2f, h, ArenaEastDoorMinZ);
            Solid(m, "arena wall east north", ArenaMaxX, 0f, ArenaEastDoorMaxZ, ArenaMaxX + 0.2f, h, ArenaMaxZ);
            Solid(m, "arena vestibule wall", ArenaVestibuleMinX - 0.2f, 0f, ArenaVestibuleMinZ, ArenaVestibuleMinX, h, ArenaVestibuleMaxZ - 2f);
            Solid(m, "arena south baffle", ArenaSouthBaffleMinX, 0f, ArenaSouthBaffleMinZ, ArenaSouthBaffleMaxX,
                ArenaSouthBaffleHeight, ArenaSouthBaffleMaxZ);
            Solid(m, "arena scaffold", -40f, ArenaScaffoldTop - 0.2f, 16f, -34f, ArenaScaffoldTop, 20f);
            // Stairs uses the same step count, ceil(ArenaScaffoldTop / StepRise), so starting this
            // many runs south of z 16 makes the flight end exactly where the platform begins.
            Stairs(m, "arena scaffold steps", -38f, -36f, 16f - StepRun * MathF.Ceiling(ArenaScaffoldTop / StepRise), 0f, ArenaScaffoldTop, 1);
            Solid(m, "arena cover 1", -44f, 0f, 8f, -42f, 1.2f, 9f);
            Solid(m, "arena cover 2", -30f, 0f, 26f, -28f, 1.2f, 27f);
            m.AddMarker("arena.leash.min", ArenaMinX + 0.5f, 0f, ArenaMinZ + 0.5f);
            // The leash box is inset 0.5 m from the arena walls, and its top corner is at scaffold
            // height so the platform lies inside it.
            m.AddMarker("arena.leash.max", ArenaMaxX - 0.5f, ArenaScaffoldTop, ArenaMaxZ - 0.5f);
            for (int i = 0; i < ArenaBotCount; i++)
                m.AddMarker("arena.bot." + i, -45f + (i % 2) * 6f, 0f, 30f - (i / 2) * 6f, 135f);
            for (int i = 0; i < 3; i++)
                m.AddMarker("arena.respawn." + i, -28f, 0f, 12f + i * 6f, 270f);
            // The three consoles stand 1.5 m east of the arena wall and 1.5 m apart northward from
            // the vestibule. Their signs stand 0.25 m off the wall.
            float cx = ArenaMaxX + 1.5f;
            m.AddMarker("arena.console.bots", cx, 0f, ArenaVestibuleMaxZ + 1f);
            m.AddMarker("arena.console.difficulty", cx, 0f, ArenaVestibuleMaxZ + 2.5f);
            m.AddMarker("arena.console.round", cx, 0f, ArenaVestibuleMaxZ + 4f);
            m.AddMarker("sign.arena.bots", ArenaMaxX + 0.25f, SignY, ArenaVestibuleMaxZ + 1f, 90f, "F  BOTS");
            m.AddMarker("sign.arena.difficulty", ArenaMaxX + 0.25f, SignY, ArenaVestibuleMaxZ + 2.5f, 90f, "F  DIFFICULTY");
            m.AddMarker("sign.arena.round", ArenaMaxX + 0.25f, SignY, ArenaVestibuleMaxZ + 4f, 90f, "F  FIRST TO 10");
            m.AddMarker("arch.arena", ArenaMaxX + 0.3f, h - 0.5f, (ArenaEastDoorMinZ + ArenaEastDoorMaxZ) * 0.5f, 90f, "SPARRING ARENA");
        }

        static void BuildCourse(MapLayout m)
        {
            // Start pad, steps up onto the tower deck (the checkpoint), steps down north, west to the finish.
            float sx0 = CourseCheckpoint.X - 2f, sx1 = CourseCheckpoint.X + 2f;
            float top = CourseCheckpoint.Y;
            // The upward flight climbs along +Z from 2 m north of the start pad, and deckStart is
            // where its last step ends.
            float deckStart = Stairs(m, "course steps up", sx0, sx1, CourseStart.Z + 2f, 0f, top, 1);
            // deckEnd mirrors deckStart about the checkpoint, putting the checkpoint at the deck's
            // middle; deckStart 18 with the checkpoint at z 24 gives deckEnd 30.
            float deckEnd = CourseCheckpoint.Z + (CourseCheckpoint.Z - deckStart);
            Solid(m, "course tower deck", sx0 - 1f, 0f, deckStart, sx1 + 1f, top, deckEnd);
            // The downward flight starts as many runs north of deckEnd as it has steps and rises
            // toward -Z, so its tallest step meets the deck's north edge.
            Stairs(m, "course steps down", sx0, sx1, deckEnd + StepRun * MathF.Ceiling(top / StepRise), 0f, top, -1);
            Solid(m, "course wall too high", CourseZoneMinX + 2f, 0f, 20f, CourseZoneMinX + 2.2f, CourseTooHighWall, 28f);
            Solid(m, "course tunnel roof", CourseStart.X - 1f, CourseTunnelClearance, 30f, CourseStart.X + 1f, CourseTunnelClearance + 0.3f, 33f);
            m.AddMarker("course.start", CourseStart.X, CourseStart.Y, CourseStart.Z);
            m.AddMarker("course.checkpoint", CourseCheckpoint.X, CourseCheckpoint.Y, CourseCheckpoint.Z);
            m.AddMarker("course.finish", CourseFinish.X, CourseFinish.Y, CourseFinish.Z);
            m.AddMarker("course.board", CourseStart.X - 2f, SignY + 1f, CourseStart.Z, 90f, "MOVEMENT COURSE");
            m.AddMarker("course.legend", CourseStart.X + 2f, SignY, CourseStart.Z - 1f, 180f, "START PAD  TOWER  FINISH");
            m.AddMarker("course.sign.11", sx0 - 0.5f, SignY, CourseStart.Z + 2f, 270f, "UP THE STEPS");
            m.AddMarker("course.sign.12", sx1 + 1.5f, top + SignY, CourseCheckpoint.Z, 270f, "TOWER");
            m.AddMarker("course.sign.13", CourseZoneMinX + 1.9f, SignY + 0.5f, 24f, 90f, "TOO HIGH");
            m.AddMarker("course.sign.14", CourseFinish.X, SignY, CourseFinish.Z + 1f, 180f, "FINISH");
            // Waypoints follow the course on the ground to the foot of the steps, up onto the deck
            // at its start, across the checkpoint to the deck's end, then down to the finish
            // line's z and along it to the finish pad.
            m.AddRoute(CourseLoopRoute, new[]
            {
                RouteWaypoint.At(CourseStart.X, 0f, CourseStart.Z),
                RouteWaypoint.At(CourseCheckpoint.X, 0f, CourseStart.Z + 1f),
                RouteWaypoint.At(CourseCheckpoint.X, top, deckStart + 0.5f),
                RouteWaypoint.At(CourseCheckpoint.X, top, CourseCheckpoint.Z),
                RouteWaypoint.At(CourseCheckpoint.X, top, deckEnd - 0.5f),
                RouteWaypoint.At(CourseCheckpoint.X, 0f, CourseFinish.Z),
                RouteWaypoint.At(CourseFinish.X, 0f, CourseFinish.Z),
            }, 60f);
        }
    }
}
