namespace Solrivio.Game
{
    /// <summary>
    /// Marker component for interface tests.
    /// </summary>
    public sealed class UiTestSkip : UnityEngine.MonoBehaviour
    {
    }
}
