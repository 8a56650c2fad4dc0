using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A marker for text that is allowed to truncate rather than overflow its neighbours.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiAllowTruncate : MonoBehaviour
    {
        public static T On<T>(T text) where T : Component
        {
            if (text != null && text.GetComponent<UiAllowTruncate>() == null)
                text.gameObject.AddComponent<UiAllowTruncate>();
            return text;
        }
    }
}
