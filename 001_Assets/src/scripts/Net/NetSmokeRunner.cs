using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The network smoke check started by `--netsmoke`: it rides on a runner, one of the
    /// OnRunnerCreated subscribers a headless runner keeps (HeadlessSubscribers.Kept).
    /// </summary>
    public sealed class NetSmokeRunner : MonoBehaviour
    {
    }
}
