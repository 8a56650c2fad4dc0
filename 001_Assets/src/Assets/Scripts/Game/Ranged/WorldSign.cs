using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A sign in the world: its root, the text on its front and back, its plaque,
    /// and every line it prints.
    /// </summary>
    public sealed class WorldSign
    {
        public Transform Root;
        public TextMeshPro Front;
        public TextMeshPro Back;
        public Transform Plaque;

        /// <summary>Every line this sign prints, in print order.</summary>
        public TextMeshPro[] Lines;
    }
}
