using System;
using System.Collections.Generic;

namespace Solrivio.Game
{
    /// The presentation layer's tuned values (FeelTuning keys to numbers), kept
    /// beside the game config in its file. Kept as two lists so JsonUtility
    /// can write it.
    [Serializable]
    public sealed class PresentationTuning
    {
        public List<string> Keys = new List<string>();
        public List<float> Values = new List<float>();

        public int Count => Keys != null ? Keys.Count : 0;

        public bool TryGet(string key, out float value)
        {
            int i = Keys != null ? Keys.IndexOf(key) : -1;
            if (i < 0 || Values == null || i >= Values.Count)
            {
                value = 0f;
                return false;
            }
            value = Values[i];
            return true;
        }

        public void Set(string key, float value)
        {
            if (Keys == null) Keys = new List<string>();
            if (Values == null) Values = new List<float>();
            int i = Keys.IndexOf(key);
            if (i >= 0 && i < Values.Count)
            {
                Values[i] = value;
                return;
            }
            Keys.Add(key);
            Values.Add(value);
        }
    }
}
