using System;

namespace Solrivio.Game
{
    // The argument grammar of `--animshots`, kept apart from the runner so it
    // can be tested on its own:
    //   --animshots POSES            which poses to shoot, a comma list, or
    //                                "all"; numbers and names mix: 1,3-5,
    //                                ak-raise,glock-stroke-peak
    //   --animshots-out DIR          REQUIRED, the folder the PNGs are written
    //                                into
    //   --res WIDTHxHEIGHT           the size, default from AnimShotTuning
    //   --quality LOW|MEDIUM|HIGH|ULTRA   the quality tier
    // -1 for the tier when the flag is not there, an Error when a flag is
    // there and wrong, a default otherwise.
    public sealed class AnimShotArgs
    {
        public int Width = AnimShotTuning.DefaultWidth;
        public int Height = AnimShotTuning.DefaultHeight;
        public int QualityTier = -1;
        public string PoseList;
        public string Dir;
        public string Error;

        // The grammar itself, without a player around it. Null when `args` has
        // no `--animshots` at all.
        public static AnimShotArgs Parse(string[] args)
        {
            if (args == null) return null;
            int flag = Array.IndexOf(args, "--animshots");
            if (flag < 0) return null;

            var parsed = new AnimShotArgs();
            if (!HasValue(args, flag))
            {
                parsed.Error = "--animshots needs a pose: a name, a list like 1,3-5 or "
                    + "ak-raise,glock-stroke-peak, or all";
                return parsed;
            }
            parsed.PoseList = args[flag + 1];

            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--animshots-out")
                {
                    if (!HasValue(args, i)) { parsed.Error = "--animshots-out needs a folder"; continue; }
                    parsed.Dir = value;
                }
                else if (args[i] == "--res")
                {
                    if (!SightShotArgs.ParseRes(value, out parsed.Width, out parsed.Height))
                        parsed.Error = "--res '" + value + "' is not WIDTHxHEIGHT, 1080p, 1440p or 4k";
                }
                else if (args[i] == "--quality")
                {
                    parsed.QualityTier = SightShotArgs.TierIndex(value);
                    if (parsed.QualityTier < 0) parsed.Error = "--quality '" + value + "' is not LOW, MEDIUM, HIGH or ULTRA";
                }
            }
            if (parsed.Error == null && string.IsNullOrEmpty(parsed.Dir))
                parsed.Error = "--animshots needs --animshots-out DIR (where the PNGs go)";
            return parsed;
        }

        static bool HasValue(string[] args, int at)
        {
            return at + 1 < args.Length
                   && !string.IsNullOrEmpty(args[at + 1]) && !args[at + 1].StartsWith("--", StringComparison.Ordinal);
        }
    }
}
