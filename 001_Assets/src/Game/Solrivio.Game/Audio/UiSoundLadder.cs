/*
 * Table of target levels for UI sounds. Each step ties a SoundId to a dB value relative to either
 * the Click reference or the OwnRifle reference, plus a tolerance. TryGet finds a sound's step by
 * linear search.
 */
namespace Solrivio.Game
{
    public static class UiSoundLadder
    {

        /// <summary>
        /// Tolerance for every step except hover, which gets the wider 2 dB.
        /// </summary>
        public const float ToleranceDb = 1.5f;

        public const float HoverToleranceDb = 2f;

        /// <summary>
        /// Limit values in dB, relative to the own-rifle reference and the click reference.
        /// </summary>
        public const float CeilingUnderOwnRifleDb = 8f;

        public const float MaxOverClickDb = 4f;

        /// <summary>
        /// Most steps are measured against Click; UiSlam, UiMedal and UiMedalRare are measured
        /// against OwnRifle. TryGet returns the first match, so the order of entries does not
        /// change results as long as each SoundId appears once.
        /// </summary>
        public static readonly UiLadderStep[] Steps = new UiLadderStep[27]
        {
            new UiLadderStep(SoundId.UiClick, 0f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiHover, -10f, UiLadderReference.Click, HoverToleranceDb),
            new UiLadderStep(SoundId.UiBack, -1f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiNotch, -9f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiTab, -2f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiPageIn, -12f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiToggleOn, -6f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiToggleOff, -6f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiConfirmTail, -6f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiDenied, -3f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiReady, 0f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiLobbyJoin, -4f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiLobbyLeave, -6f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiMatchStart, 3f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiXpTick, -11f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiLevelUp, 4f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiRankUp, 4f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiClack, -6f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiSlam, -11f, UiLadderReference.OwnRifle, ToleranceDb),
            new UiLadderStep(SoundId.UiMedal, -16f, UiLadderReference.OwnRifle, ToleranceDb),
            new UiLadderStep(SoundId.UiMedalRare, -13f, UiLadderReference.OwnRifle, ToleranceDb),
            new UiLadderStep(SoundId.UiMatchWin, 2f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiMatchLose, -1f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiMatchDraw, -1f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiKillcamIn, -6f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiKillcamKill, -3f, UiLadderReference.Click, ToleranceDb),
            new UiLadderStep(SoundId.UiAccolade, -6f, UiLadderReference.Click, ToleranceDb)
        };

        /// <summary>
        /// Scans Steps in order and returns the first entry with a matching id. On a miss it
        /// returns false and sets step to default.
        /// </summary>
        public static bool TryGet(SoundId id, out UiLadderStep step)
        {
            for (int i = 0; i < Steps.Length; i++)
            {
                if (Steps[i].Id == id)
                {
                    step = Steps[i];
                    return true;
                }
            }
            step = default(UiLadderStep);
            return false;
        }

    }
}
