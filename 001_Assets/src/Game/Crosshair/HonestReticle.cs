using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Puts the reticle where the shot goes. The camera turns with shake, landing tilt and
    /// bob the sim never sees; the shot leaves along the aim (look plus recoil). The point
    /// far along the aim is projected through the camera, and its offset from the screen's
    /// centre is given in canvas units of a ScaleWithScreenSize canvas.
    /// </summary>
    public static class HonestReticle
    {
        /// <summary>The canvas scaler's reference resolution, as HudRoot sets it.</summary>
        public static readonly Vector2 Reference = new Vector2(1920f, 1080f);

        /// <summary>How far along the aim the projected point lies, in metres.</summary>
        public const float AimDistance = 1000f;

        public static Vector2 ScreenSize()
        {
            return new Vector2(Screen.width, Screen.height);
        }

        /// <summary>Screen pixels per canvas unit for a screen, blended by the scaler's match.</summary>
        public static float PixelsPerUnit(float width, float height, float match)
        {
            if (width <= 0f || height <= 0f) return 1f;
            float logW = Mathf.Log(width / Reference.x, 2f);
            float logH = Mathf.Log(height / Reference.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(logW, logH, Mathf.Clamp01(match)));
        }

        /// <summary>Where the aim meets the screen, from the centre, in canvas units; zero
        /// without a camera or when the aim points behind it.</summary>
        public static Vector2 CanvasOffset(GameRunner runner, float match)
        {
            var pc = runner != null ? runner.PlayerCamera : null;
            var cam = pc != null ? pc.Cam : null;
            if (cam == null) return Vector2.zero;
            Vector3 eye = cam.transform.position;
            Vector3 far = eye + pc.AimRotation * Vector3.forward * AimDistance;
            Vector3 at = cam.WorldToScreenPoint(far);
            if (at.z <= 0f) return Vector2.zero;
            Rect r = cam.pixelRect;
            float ppu = PixelsPerUnit(r.width, r.height, match);
            return new Vector2((at.x - r.center.x) / ppu, (at.y - r.center.y) / ppu);
        }
    }
}
