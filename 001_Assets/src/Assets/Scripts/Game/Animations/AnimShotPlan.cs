using System.Collections.Generic;

namespace Solrivio.Game
{
    // What a run wants done, computed before the scene has anything to do with
    // it, so the arguments can be tested without rendering: which poses, named
    // how, and whether the run is allowed to shoot at all.
    public sealed class AnimShotPlan
    {
        public AnimShotArgs Args;
        public List<AnimShotDef> Poses = new List<AnimShotDef>();

        // The poses the argument asked for by name, number or range.
        public HashSet<AnimShotDef> Explicit = new HashSet<AnimShotDef>();

        public string Error;
        public int ExitCode { get { return Error != null ? 2 : 0; } }

        // Read the arguments off `args`; null when there is no --animshots.
        public static AnimShotPlan Prepare(string[] args)
        {
            AnimShotArgs parsed = AnimShotArgs.Parse(args);
            if (parsed == null) return null;
            var plan = new AnimShotPlan { Args = parsed };
            if (parsed.Error != null)
            {
                plan.Error = parsed.Error;
                return plan;
            }
            string error;
            List<AnimShotDef> poses = AnimShotPoses.Resolve(parsed.PoseList, plan.Explicit, out error);
            if (error != null)
            {
                plan.Error = error;
                plan.Explicit.Clear();
                return plan;
            }
            plan.Poses = poses;
            return plan;
        }
    }
}
