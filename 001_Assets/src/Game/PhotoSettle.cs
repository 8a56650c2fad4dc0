using System.Globalization;
using UnityEngine;

namespace Solrivio.Game
{
    // What a photo run waits on before it freezes the world: the first-person
    // gun with no animation layer drawing, and the crosshair done fading.
    public static class PhotoSettle
    {
        // No layer asked anything of the gun this frame.
        public static bool AnimAtRest(AnimOutput o)
        {
            return o.IsNeutral;
        }

        // The crosshair group's alpha as the HUD last faded it; 0 with no HUD.
        public static float CrosshairAlpha()
        {
            HudRoot hud = HudRoot.Instance;
            if (hud == null) return 0f;
            CanvasGroup[] groups = hud.GetComponentsInChildren<CanvasGroup>(true);
            for (int i = 0; i < groups.Length; i++)
                if (groups[i].gameObject.name == "Crosshair") return groups[i].alpha;
            return 0f;
        }
    }

    // Counts the frames in a row the picture held still: the gun at rest (or
    // not shown) and the crosshair alpha unchanged since the frame before.
    public sealed class PhotoSettleWatch
    {
        private int _still;
        private int _frames;
        private float _lastAlpha = -1f;
        private bool _shown, _atRest;

        public bool Settled { get { return _still >= HudPoseRunTuning.SettleFrames; } }
        public float Waited { get; private set; }

        public void Observe(bool viewmodelShown, bool animAtRest, float crosshairAlpha, float dt)
        {
            _frames++;
            Waited += dt;
            _shown = viewmodelShown;
            _atRest = animAtRest;
            bool still = (!viewmodelShown || animAtRest) && Mathf.Approximately(crosshairAlpha, _lastAlpha);
            _lastAlpha = crosshairAlpha;
            _still = still ? _still + 1 : 0;
        }

        public string Describe()
        {
            return "settle " + (Settled ? "still" : "moving") + " after " + _frames + " frame(s) "
                + Waited.ToString("F2", CultureInfo.InvariantCulture) + "s"
                + " viewmodel " + (_shown ? (_atRest ? "at rest" : "animating") : "hidden")
                + " crosshair_alpha " + _lastAlpha.ToString("F2", CultureInfo.InvariantCulture);
        }

        public void Reset()
        {
            _still = 0; _frames = 0; Waited = 0f; _lastAlpha = -1f; _shown = false; _atRest = false;
        }
    }
}
