using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The storefront still capture tool started by `--adshots`: screenshots for the store page.
    /// While it captures, menus that would cover the picture stay shut.
    /// </summary>
    public sealed partial class AdShotRunner : MonoBehaviour
    {
        /// <summary>True while shots are being captured.</summary>
        public static bool Capturing { get; private set; }
    }
}
