using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Steps the tween of one <see cref="UiButton"/> every frame on unscaled time, and switches itself
    /// off once the tween reports it has come to rest.
    /// </summary>
    public sealed class UiButtonTween : MonoBehaviour
    {
        public UiButton Target;

        private void Update()
        {
            Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// One frame of the tween. When there is no target, or the target has nothing left to move,
        /// the component disables itself. Returns whether it is still enabled.
        /// </summary>
        public bool Tick(float dt)
        {
            if (Target == null || !Target.StepTween(dt)) enabled = false;
            return enabled;
        }
    }
}
