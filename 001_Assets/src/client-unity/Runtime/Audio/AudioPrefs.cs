using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Sound volume persists across runs: runtime application of the stored audio settings
    /// through one seam, plus muting while the app is in the background.
    /// </summary>
    public static class AudioPrefs
    {
        /// <summary>
        /// One key's runtime effect, called again with the new value whenever the key changes:
        /// master volume, the background-mute switch and the per-bus volumes.
        /// </summary>
        public static void Apply(string key, float value)
        {
            if (key == "solrivio.volume")
            {
                SoundMixer.MasterLevel = value;
                OutputBoost.SetGain(SoundMixer.MasterBoost);
                return;
            }
            if (key == "solrivio.audio.mutebg")
            {
                ApplyListenerVolume();
                return;
            }
            SoundBus bus;
            if (TryBusOf(key, out bus))
                SoundMixer.SetBusVolume(bus, value);
        }

        private static bool _focused = true;
        private static float _volumeBeforeMute = 1f;
        private static bool _weMuted;
        private static bool _bootApplied;

        public static float MasterMax => SoundMixer.MasterMax;

        /// <summary>Called once at boot before any cue plays.</summary>
        public static void ApplyAtBoot()
        {
            // Before any cue: the boost is set from frame one.
            OutputBoost.SetGain(SoundMixer.MasterBoost);
            if (!_bootApplied)
            {
                _bootApplied = true;
                Application.focusChanged += OnFocusChanged; // once, never per boot: the audio test harness boots the runner repeatedly in one process
            }
            OnFocusChanged(Application.isFocused);
        }

        private static void OnFocusChanged(bool focused)
        {
            _focused = focused;
            ApplyListenerVolume();
        }

        private static void ApplyListenerVolume()
        {
            if (!_focused && Prefs.GetBool("solrivio.audio.mutebg", true))
            {
                if (!_weMuted) { _volumeBeforeMute = AudioListener.volume; _weMuted = true; }
                AudioListener.volume = 0f;
                return;
            }
            if (_weMuted) { _weMuted = false; AudioListener.volume = _volumeBeforeMute; }
        }

        private static bool TryBusOf(string key, out SoundBus bus)
        {
            if (key == "solrivio.vol.owngun") { bus = SoundBus.OwnGun; return true; }
            if (key == "solrivio.vol.remotegun") { bus = SoundBus.RemoteGun; return true; }
            if (key == "solrivio.vol.impact") { bus = SoundBus.Impact; return true; }
            if (key == "solrivio.vol.footstep") { bus = SoundBus.Footstep; return true; }
            if (key == "solrivio.vol.ui") { bus = SoundBus.Ui; return true; }
            if (key == "solrivio.vol.ambience") { bus = SoundBus.Ambience; return true; }
            bus = SoundBus.OwnGun;
            return false;
        }
    }
}
