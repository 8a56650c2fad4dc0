// Stand-in for Unity's job system handle and native-collection allocator: no job runs in the
// background here, so every handle is already complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
