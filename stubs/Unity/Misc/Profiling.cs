// Stand-in for Unity's profiler counters (Unity.Profiling): the memory counters are measured from
// the .NET runtime, the render counters read 0 as nothing is drawn, and the per-frame allocation
// counter is not available (not Valid).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string _name;

        ProfilerCategory(string name) { _name = name; }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    public struct ProfilerRecorder : IDisposable
    {
        const string PerFrameAllocations = "GC Allocated In Frame";

        string _stat;
        bool _running;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) =>
            new ProfilerRecorder { _stat = statName ?? "", _running = true };

        public bool Valid => _running && _stat != PerFrameAllocations;

        /// <summary>Bytes for the memory counters; 0 for the render ones.</summary>
        public long LastValue
        {
            get
            {
                if (!Valid) return 0L;
                switch (_stat)
                {
                    case "GC Used Memory":
                        return GC.GetTotalMemory(false);
                    case "Total Used Memory":
                        return Environment.WorkingSet;
                    default:
                        return 0L;
                }
            }
        }

        public void Dispose() => _running = false;
    }
}
