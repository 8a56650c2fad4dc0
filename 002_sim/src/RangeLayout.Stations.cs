using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>The firing range's registered coordinates: where each station stands when the map carries no marker for it.</summary>
    public static partial class RangeLayout
    {
        /// <summary>The six lanes' distances from the firing line, in metres (lane 0 nearest).</summary>
        static readonly float[] LaneDistances = { 10f, 15f, 20f, 30f, 40f, 50f };

        /// <summary>The centre of each lane across the firing counter, west to east.</summary>
        public static readonly float[] LaneCentreX = BuildLaneCentres();

        static float[] BuildLaneCentres()
        {
            var c = new float[LaneDistances.Length];
            for (int i = 0; i < c.Length; i++) c[i] = LaneMinX + LaneWidth * (i + 0.5f);
            return c;
        }

        public static Vector3[] LaneFiringPositions()
        {
            var p = new Vector3[LaneCentreX.Length];
            for (int i = 0; i < p.Length; i++) p[i] = new Vector3(LaneCentreX[i], 0f, FiringPositionZ);
            return p;
        }

        public static Vector3[] LaneTargetPositions()
        {
            var p = new Vector3[LaneCentreX.Length];
            for (int i = 0; i < p.Length; i++) p[i] = new Vector3(LaneCentreX[i], 0f, LaneDistances[i]);
            return p;
        }

        /// <summary>The moving targets' stall: south of the two tracks, level with the firing counter.</summary>
        public static readonly Vector3 MovingFiringPosition = new Vector3((MovingTrackMinX + MovingTrackMaxX) * 0.5f, 0f, FiringPositionZ);

        /// <summary>The speed console beside the moving stall.</summary>
        public static readonly Vector3 MovingConsole = new Vector3(MovingTrackMaxX + 1f, 0f, FiringPositionZ);

        /// <summary>The optics bay's firing spot, facing the pattern board down the bay.</summary>
        public static readonly Vector3 OpticsFiringPosition = new Vector3((PatternBoardMinX + PatternBoardMaxX) * 0.5f, 0f, OpticsMinZ + 1f);

        /// <summary>The optics dummy stands clear of the pattern board's west edge.</summary>
        public static readonly Vector3 OpticsDummy = new Vector3(PatternBoardMinX - OpticsDummyClearance, 0f, PatternBoardZ);

        /// <summary>The grenade stance: west of the bunker and the booth, facing east.</summary>
        public static readonly Vector3 GrenadeStance = new Vector3(26.5f, 0f, -27f);

        /// <summary>The three dummies behind the bunker wall.</summary>
        public static readonly Vector3[] BunkerDummies =
        {
            new Vector3(BunkerWallMaxX + 1.2f, 0f, BunkerWallMinZ + 1f),
            new Vector3(BunkerWallMaxX + 1.2f, 0f, (BunkerWallMinZ + BunkerWallMaxZ) * 0.5f),
            new Vector3(BunkerWallMaxX + 1.2f, 0f, BunkerWallMaxZ - 1f),
        };

        /// <summary>The two dummies inside the flash booth, either side of its window.</summary>
        public static readonly Vector3[] BoothDummies =
        {
            new Vector3((BoothMinX + BoothMaxX) * 0.5f, 0f, BoothWindowZ - 1.5f),
            new Vector3((BoothMinX + BoothMaxX) * 0.5f, 0f, BoothWindowZ + 1.5f),
        };

        /// <summary>The movement course: start pad, the elevated checkpoint and the finish pad.</summary>
        public static readonly Vector3 CourseStart = new Vector3(30f, 0f, 4f);
        public static readonly Vector3 CourseCheckpoint = new Vector3(40f, 9f, 24f);
        public static readonly Vector3 CourseFinish = new Vector3(30f, 0f, 40f);

        /// <summary>Whether the feet stand inside the sparring arena, the only place a round's guns are live.</summary>
        public static bool InArenaFireMask(Vector3 feet)
            => feet.X >= ArenaMinX && feet.X <= ArenaMaxX && feet.Z >= ArenaMinZ && feet.Z <= ArenaMaxZ;

        /// <summary>Whether the feet stand where the lanes readout panel is shown: the lanes, the stalls and the hub's north edge.</summary>
        public static bool InReadoutRect(Vector3 feet)
            => feet.X >= ReadoutMinX && feet.X <= ReadoutMaxX && feet.Z >= ReadoutMinZ && feet.Z <= ReadoutMaxZ;

        /// <summary>The cap height of a readout board read from this far, in metres.</summary>
        public static float ReadoutCapHeight(float distance)
            => MathF.Max(ReadoutCapMin, ReadoutBoardCapMin + ReadoutBoardCapPerMetre * MathF.Max(0f, distance));

        /// <summary>A board's face (width, height) for this reading distance: two lines of text; far boards use narrowed glyphs.</summary>
        public static Vector2 ReadoutBoardSize(float distance)
        {
            float cap = ReadoutCapHeight(distance);
            float width = distance >= ReadoutFarFromMetres
                ? cap * ReadoutFarWidthPerCap + ReadoutFarWidthPad
                : cap * ReadoutWidthPerCap;
            return new Vector2(width, cap * 3.4f + 0.12f);
        }

        /// <summary>The horizontal glyph squeeze of a board read from this far.</summary>
        public static float ReadoutGlyphWidth(float distance)
            => distance >= ReadoutFarFromMetres ? ReadoutFarGlyphWidth : 1f;
    }
}
