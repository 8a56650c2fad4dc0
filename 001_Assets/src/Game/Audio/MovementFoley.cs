using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Designer knobs for the movement one-shots — footsteps, landings,
    /// take-offs, ladder rungs. Carriers keep an inspector-editable copy;
    /// the emitters read it, with Default as the fallback so behaviour and
    /// unit tests are unchanged when nothing is configured.
    /// </summary>
    [Serializable]
    public struct MovementFoley
    {
        [Tooltip("Impact speed (m/s) from which a landing is the hard thump. 8.5: a flat hop (6.9) is soft, a 2 m drop (8.87) is hard. Range 6..12.")]
        public float HardLandingSpeed;
        [Tooltip("dB on the jump's push-off step. -8 per the design: lighter than a walking step. Range -20..0.")]
        public float TakeOffStepDb;
        [Tooltip("Pitch of the push-off step. 1.06 per the design. Range 0.8..1.3.")]
        public float TakeOffPitch;
        [Tooltip("Share of the sim's jump speed a body must leave the ground with for the push-off to play. 0.8 per the design. Range 0.3..1.")]
        public float TakeOffMinShare;
        [Tooltip("Metres of ladder climbed per rung sound. 0.6: five a second at the 3 m/s climb. Range 0.3..1.2.")]
        public float LadderRungSpacing;

        public static MovementFoley Default => new MovementFoley
        {
            HardLandingSpeed = 8.5f,
            TakeOffStepDb = -8f,
            TakeOffPitch = 1.06f,
            TakeOffMinShare = 0.8f,
            LadderRungSpacing = 0.6f,
        };
    }
}
