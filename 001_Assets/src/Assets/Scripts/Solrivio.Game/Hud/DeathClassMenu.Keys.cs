using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>The class pick shown on death: the number keys that choose a class.</summary>
    public sealed partial class DeathClassMenu
    {
        static readonly Key[] ClassKeys =
            { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };

        /// <summary>The class a number key chose this frame (1 is the first class), or -1.</summary>
        public static int ClassKeyPressed(Keyboard keyboard)
        {
            if (keyboard == null) return -1;
            for (int i = 0; i < ClassKeys.Length && i < ClassCatalog.Count; i++)
            {
                if (keyboard[ClassKeys[i]].wasPressedThisFrame) return i;
            }
            return -1;
        }
    }
}
