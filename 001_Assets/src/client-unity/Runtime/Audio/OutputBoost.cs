using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    /// <summary>
    /// The volume above 100 %: the finished mix on the listener is multiplied by the boost, its peaks
    /// bent under full scale so a boost never clips. Sits on every AudioListener, put there as each scene loads.
    /// </summary>
    public sealed class OutputBoost : MonoBehaviour
    {
        static float _gain = 1f;
        static bool _registered;

        /// <summary>The gain the mix is multiplied by, 1 = none.</summary>
        public static float Gain => _gain;

        /// <summary>Sets the boost (SoundMixer.MasterBoost: 1 up to the platform's MasterMax) and
        /// makes sure every listener carries it.</summary>
        public static void SetGain(float gain)
        {
            _gain = float.IsNaN(gain) ? 1f : Mathf.Clamp(gain, 0f, SoundMixer.MasterMax);
            if (!_registered)
            {
                _registered = true;
                SceneManager.sceneLoaded += (scene, mode) => Attach();
            }
            Attach();
        }

        static void Attach()
        {
            AudioListener[] listeners = Object.FindObjectsByType<AudioListener>();
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != null && listeners[i].GetComponent<OutputBoost>() == null)
                    listeners[i].gameObject.AddComponent<OutputBoost>();
            }
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            float gain = _gain;
            if (gain == 1f || data == null)
                return;
            for (int i = 0; i < data.Length; i++)
            {
                float v = data[i] * gain;
                float a = v < 0f ? -v : v;
                // above the knee the boosted peaks bend towards the ceiling rather than clip
                if (a > Knee)
                    a = Knee + (Ceiling - Knee) * (float)System.Math.Tanh((a - Knee) / (Ceiling - Knee));
                data[i] = v < 0f ? -a : a;
            }
        }

        const float Knee = 0.5f;
        const float Ceiling = 0.95f;
    }
}
