// Stand-in for Unity: UnityEngine.Collider, the base of the physics shapes. The stand-in has no
// physics and CreatePrimitive adds none, so the code only ever finds none and removes none.
namespace UnityEngine
{
    public class Collider : Component
    {
    }
}
