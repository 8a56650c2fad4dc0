using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>The end-of-match screen on the runner: what the pause menu reads of it.</summary>
    public sealed partial class EndScreen : MonoBehaviour
    {
        /// <summary>True while the end screen is up; the pause menu then treats the match as over.</summary>
        public bool IsShown { get; private set; }
    }
}
