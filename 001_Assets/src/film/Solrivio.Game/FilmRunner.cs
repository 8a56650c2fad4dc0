using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The storefront film tool started by `--film`: a PNG sequence from a camera. While it runs,
    /// the HUD and the range hold still for the camera.
    /// </summary>
    public sealed partial class FilmRunner : MonoBehaviour
    {
        /// <summary>True while a film is being shot.</summary>
        public static bool Filming { get; private set; }
    }
}
