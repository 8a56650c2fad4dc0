using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>Hands each foley event to GameAudio, when there is one.</summary>
    public sealed class GameAudioFoleySink : FootstepEmitter.IFoleySink
    {
        public GameAudio Audio;

        public void PlayFoley(SoundId id, bool mine, Vector3 at, float extraDb, float pitch, bool step)
        {
            if (Audio != null) Audio.PlayFoley(id, mine, at, extraDb, pitch, step);
        }
    }
}
