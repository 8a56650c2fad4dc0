using System.Globalization;
using UnityEngine;

namespace Solrivio.Game
{
    // Frame bookkeeping and the shot log, kept free of Unity runtime objects so the arithmetic
    // can be tested without a capture or a player.
    //
    // A frame is exactly 1/fps after the one before it, so frame i is sampled at t = i / fps
    // with no fractions carried between frames, which is what makes a frame a thing that can be
    // regenerated alone. The frame count is computed from the duration once, up front.
    public static class FilmMath
    {
        public const int MinFps = 20;
        public const int MaxFps = 120;
        public const int DefaultFps = 30;

        public static int ClampFps(int fps)
        {
            if (fps <= 0) return DefaultFps;
            if (fps < MinFps) return MinFps;
            return fps > MaxFps ? MaxFps : fps;
        }

        // round(fps * seconds), the frame count for a span, so a 10 second shot at 30 fps is
        // 300 frames (0..299) and nothing inclusive of its end.
        public static int FrameCount(int fps, float seconds)
        {
            if (fps <= 0 || seconds <= 0f) return 0;
            return (int)System.Math.Floor(fps * (double)seconds + 0.5);
        }

        // frame_00000.png, the name the tool stitches and the name the log records, so the two
        // cannot drift apart.
        public static string FrameName(int index)
        {
            return "frame_" + index.ToString("00000", CultureInfo.InvariantCulture) + ".png";
        }

        // The shot-local time a frame samples, i / fps.
        public static float FrameTime(int frame, int fps)
        {
            return fps <= 0 ? 0f : frame / (float)fps;
        }

        // Where a follow camera sits for a bot's body and yaw: the supplied fixed offset in the
        // bot's own heading frame, its look a supplied number of units ahead of the body along
        // that heading and up a supplied number of units off the ground, both pure arithmetic.
        // Forward is (sin, 0, cos) of the yaw and right is (cos, 0, -sin), so an offset of
        // (5, 0, 0) is five units out the bot's right side.
        public static void FollowPose(Vector3 body, float yawDeg, Vector3 offset, float lookAhead, float lookHeight, out Vector3 pos, out Vector3 look)
        {
            float y = yawDeg * Mathf.Deg2Rad;
            var fwd = new Vector3(Mathf.Sin(y), 0f, Mathf.Cos(y));
            var right = new Vector3(Mathf.Cos(y), 0f, -Mathf.Sin(y));
            pos = body + right * offset.x + Vector3.up * offset.y + fwd * offset.z;
            look = body + Vector3.up * lookHeight + fwd * lookAhead;
        }

        // The meta file: one `key value` line per fact. Line one names the shot and the
        // requested inputs follow (`seconds` is the requested duration, `take_seconds` the
        // recorded length and `keep_seconds` the retained result), then the camera setup.
        public static string LogText(
            FilmShot shot, int fps, int framesExpected, int framesWritten,
            string version, string loadedMap, int simTicks, int tickRate, bool hud)
        {
            var c = CultureInfo.InvariantCulture;
            var text = new System.Text.StringBuilder();
            text.Append("shot ").Append(shot != null ? shot.Name : "?").Append('\n');
            text.Append("kind ").Append(shot != null ? shot.Kind : "?").Append('\n');
            text.Append("map ").Append(shot != null ? shot.Map : "?").Append('\n');
            text.Append("loaded_map ").Append(loadedMap ?? "?").Append('\n');
            text.Append("mode ").Append(shot != null ? shot.Mode : "?").Append('\n');
            text.Append("bots ").Append(shot != null ? shot.Bots.ToString(c) : "?").Append('\n');
            text.Append("class ").Append(shot != null ? shot.Class : "?").Append('\n');
            text.Append("seconds ").Append(shot != null ? shot.Seconds.ToString("0.###", c) : "?")
                .Append('\n');
            text.Append("take_seconds ").Append(shot != null ? shot.TakeLength().ToString("0.###", c) : "?")
                .Append('\n');
            text.Append("keep_seconds ").Append(shot != null ? shot.KeepLength().ToString("0.###", c) : "?")
                .Append('\n');
            text.Append("fps ").Append(fps.ToString(c)).Append('\n');
            text.Append("hud ").Append(hud ? "on" : "off").Append('\n');
            text.Append("loop ").Append(shot != null && shot.Loop ? "yes" : "no").Append('\n');
            text.Append("frames_expected ").Append(framesExpected.ToString(c)).Append('\n');
            text.Append("frames_written ").Append(framesWritten.ToString(c)).Append('\n');
            // The ticks the sim advanced against those the written frames account for, so a
            // stall can be told apart from a slow machine.
            int expectedTicks = fps > 0 ? (int)System.Math.Round(framesWritten * (double)tickRate / fps) : 0;
            text.Append("sim_ticks ").Append(simTicks.ToString(c))
                .Append(" expected ").Append(expectedTicks.ToString(c)).Append('\n');
            text.Append("version ").Append(version ?? "?").Append('\n');
            if (shot == null) return text.ToString();
            if (shot.Kind == "fly")
            {
                text.Append("camera path, ")
                    .Append(shot.Path != null ? shot.Path.Length : 0)
                    .Append(" waypoints, Catmull-Rom in time")
                    .Append(shot.Loop ? ", looped, period " + shot.Seconds.ToString("0.###", c) : "")
                    .Append('\n');
                if (shot.Path != null)
                    for (int i = 0; i < shot.Path.Length; i++)
                    {
                        var w = shot.Path[i];
                        text.Append("  t ").Append(w.T.ToString("0.###", c))
                            .Append(" pos ").Append(V(w.Pos))
                            .Append(" look ").Append(V(w.Look)).Append('\n');
                    }
                text.Append("hfov ").Append(shot.Fov.ToString("0.#", c)).Append('\n');
            }
            else if (shot.Kind == "follow")
            {
                text.Append("camera follow bot ").Append(shot.FollowBot.ToString(c))
                    .Append(" offset ").Append(V(shot.FollowOffset))
                    .Append(" look_ahead ").Append(shot.FollowLookAhead.ToString("0.###", c))
                    .Append('\n');
                text.Append("hfov ").Append(shot.Fov.ToString("0.#", c)).Append('\n');
            }
            else
            {
                text.Append("camera player first person (the --adshots driver: aim range ")
                    .Append(shot.AimRange.ToString("0.#", c))
                    .Append(shot.Ads ? ", ads" : "")
                    .Append(")\n");
            }
            return text.ToString();
        }

        static string V(Vector3 v)
        {
            var c = CultureInfo.InvariantCulture;
            return v.x.ToString("0.###", c) + "," + v.y.ToString("0.###", c) + "," + v.z.ToString("0.###", c);
        }

        // A Unity vector as the sim's vector type.
        internal static System.Numerics.Vector3 ToSim(Vector3 v)
        {
            return new System.Numerics.Vector3(v.x, v.y, v.z);
        }
    }
}
