/*
 * Builds one object that carries a listener, the probe and a looping ambient source, then advances
 * the audio clock by one second twice. At volume 0.1 the probe is expected to pass and to have
 * measured about one second; at volume 4 it is expected to fail and to count clipped samples.
 */
using Solrivio.Game;
using UnityEngine;
using Xunit;

namespace Solrivio.Tests.Audio
{
    /// <summary>--audio-probe's gate, read from the mix the listener hands its probe.</summary>
    [Collection("Unity objects")]
    public class AudioProbeTests
    {
        [Fact]
        public void TheProbePassesAMixInsideTheGateAndFailsOneThatClips()
        {
            var ears = new GameObject("Ears");
            ears.AddComponent<AudioListener>();
            ears.AddComponent<AudioProbe>();
            var bed = ears.AddComponent<AudioSource>();
            bed.clip = SoundBank.Shared.At(SoundId.AmbWind, 0);
            bed.loop = true;
            bed.volume = 0.1f;
            bed.Play();
            string reason;
            // Each check starts with ResetWindow, so the second check reads only the loud second
            // and not both seconds together.
            AudioProbe.ResetWindow();
            AudioSettings.Advance(1f);
            Assert.True(AudioProbe.Passes(out reason), reason);
            Assert.InRange(AudioProbe.MeasuredSeconds, 0.9f, 1.1f);

            bed.volume = 4f;
            AudioProbe.ResetWindow();
            AudioSettings.Advance(1f);
            Assert.False(AudioProbe.Passes(out reason));
            Assert.True(AudioProbe.ClippedSamples > 0);
            Object.DestroyImmediate(ears);
        }
    }
}
