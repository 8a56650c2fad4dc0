/*
 * Gathers the bots' skill settings as public fields and builds them from four named presets,
 * chosen by name through For. Each preset method returns a new object, so a caller can change its
 * copy without affecting the others. The field initialisers form a fifth set, used by new
 * BotDifficulty(), which matches no preset; for example, ReactionTime is 0.32 here but 0.38 in
 * Normal. From Easy to Veteran most settings move one way, such as ReactionTime 0.50, 0.38, 0.24,
 * 0.18, while GrenadeCooldown and the four Blind settings stay the same.
 */
using System;

namespace Solrivio.Game
{
    /// <summary>Every knob of the bots' skill in one place, so a new feel is a preset rather than a rewrite.</summary>
    [Serializable]
    public sealed class BotDifficulty
    {
        #region Difficulty — the four tunings bots advertise

        /// <summary>
        /// These defaults matter only for new BotDifficulty(); every preset sets each field itself
        /// except TowerOnSpawnChance.
        /// </summary>
        public float ReactionTime = 0.32f;
        public float AimErrorStart = 3.5f;
        public float AimErrorFloor = 1f;
        public float AimSharpenTime = 1.2f;
        public float AimErrorFloorMetres = 0.65f;
        public float TrackingLag = 0.2f;
        public float MaxTurnRate = 360f;
        public float BurstMinShots = 4f;
        public float BurstMaxShots = 8f;
        public float BurstPause = 0.25f;
        public float HeadshotChance = 0.15f;
        public float AdsBeyond = 10f;
        public float RecoilControl = 0.7f;
        public float CookTime = 0.8f;
        public float GrenadeCooldown = 12f;
        public float FragChance = 0.55f;
        public float FlashChance = 0.45f;
        public float BlindNoFireLevel = 0.35f;
        public float BlindNoMoveLevel = 0.6f;
        public float BlindMoveScale = 0.35f;
        public float BlindAimErrorScale = 5f;
        /// <summary>
        /// No preset sets this, so all four presets and the default keep DefaultTowerOnSpawnChance.
        /// </summary>
        public float TowerOnSpawnChance = DefaultTowerOnSpawnChance;
        public float StrikeReaction = 0.5f;
        /// <summary>
        /// With no initialiser this starts at 0, and only Easy sets a nonzero value (0.6).
        /// </summary>
        public float FragDodgeDelay;
        public float HearingScale = 1f;

        /// <summary>
        /// Easy and Normal keep 0, while Hard and Veteran both set 0.35.
        /// </summary>
        public float StopToShootChance = 0f;
        public float AngleHoldPatience = 1.375f;
        #endregion

        #region Difficulty — presets and whole-team tuning

        /// <summary>
        /// Only Easy sets a nonzero value (0.25).
        /// </summary>
        public float RecoilCompLag = 0f;

        /// <summary>The easiest: slow to react, loose aim, short bursts, never stops to shoot, poor hearing.</summary>
        public static BotDifficulty Easy() => new BotDifficulty
        {
            ReactionTime = 0.50f,
            AimErrorStart = 10.5f, AimErrorFloor = 3.2f, AimErrorFloorMetres = 1.3f,
            TrackingLag = 0.32f, AimSharpenTime = 2.6f, MaxTurnRate = 240f,
            BurstMinShots = 3f, BurstMaxShots = 4f, BurstPause = 0.45f,
            HeadshotChance = 0f, AdsBeyond = 14f, RecoilControl = 0.35f,
            CookTime = 0.50f, GrenadeCooldown = 12f, FragChance = 0.30f, FlashChance = 0.20f,
            BlindNoFireLevel = 0.35f, BlindNoMoveLevel = 0.60f, BlindMoveScale = 0.35f, BlindAimErrorScale = 5f,
            FragDodgeDelay = 0.6f, StrikeReaction = 0.8f, HearingScale = 0.6f, StopToShootChance = 0f,
            AngleHoldPatience = 1f, RecoilCompLag = 0.25f,
        };

        /// <summary>
        /// Because it is a compile-time constant, changing it changes the default and all four
        /// presets at once.
        /// </summary>
        public const float DefaultTowerOnSpawnChance = 0.4f;
        /// <summary>
        /// The middle preset, and also the fallback For returns for any name it does not match.
        /// </summary>
        public static BotDifficulty Normal() => new BotDifficulty
        {
            ReactionTime = 0.38f,
            AimErrorStart = 5f, AimErrorFloor = 2.2f, AimErrorFloorMetres = 0.9f,
            TrackingLag = 0.2f, AimSharpenTime = 1.8f, MaxTurnRate = 360f,
            BurstMinShots = 4f, BurstMaxShots = 6f, BurstPause = 0.35f,
            HeadshotChance = 0.08f, AdsBeyond = 10f, RecoilControl = 0.55f,
            CookTime = 0.8f, GrenadeCooldown = 12f, FragChance = 0.55f, FlashChance = 0.45f,
            BlindNoFireLevel = 0.35f, BlindNoMoveLevel = 0.60f, BlindMoveScale = 0.35f, BlindAimErrorScale = 5f,
            FragDodgeDelay = 0f, StrikeReaction = 0.5f, HearingScale = 1f, StopToShootChance = 0f,
            AngleHoldPatience = 1.375f, RecoilCompLag = 0f,
        };

        /// <summary>
        /// The whole number 60 converts to float for both burst bounds; because min equals max,
        /// there is no spread between them, the same as in Veteran.
        /// </summary>
        public static BotDifficulty Hard() => new BotDifficulty
        {
            ReactionTime = 0.24f,
            AimErrorStart = 3f, AimErrorFloor = 1.2f, AimErrorFloorMetres = 0.6f,
            TrackingLag = 0.10f, AimSharpenTime = 1.2f, MaxTurnRate = 540f,
            BurstMinShots = 60, BurstMaxShots = 60, BurstPause = 0.15f,
            HeadshotChance = 0.22f, AdsBeyond = 8f, RecoilControl = 0.8f,
            CookTime = 1.2f, GrenadeCooldown = 12f, FragChance = 0.80f, FlashChance = 0.70f,
            BlindNoFireLevel = 0.35f, BlindNoMoveLevel = 0.60f, BlindMoveScale = 0.35f, BlindAimErrorScale = 5f,
            FragDodgeDelay = 0f, StrikeReaction = 0.3f, HearingScale = 1f, StopToShootChance = 0.35f,
            AngleHoldPatience = 1.8125f, RecoilCompLag = 0f,
        };

        /// <summary>
        /// Has the lowest reaction time, aim errors and tracking lag, and the highest turn rate and
        /// headshot chance, of the four presets.
        /// </summary>
        public static BotDifficulty Veteran() => new BotDifficulty
        {
            ReactionTime = 0.18f,
            AimErrorStart = 2.2f, AimErrorFloor = 0.55f, AimErrorFloorMetres = 0.42f,
            TrackingLag = 0.06f, AimSharpenTime = 0.9f, MaxTurnRate = 720f,
            BurstMinShots = 60, BurstMaxShots = 60, BurstPause = 0.12f,
            HeadshotChance = 0.35f, AdsBeyond = 7f, RecoilControl = 0.9f,
            CookTime = 1.2f, GrenadeCooldown = 12f, FragChance = 0.85f, FlashChance = 0.75f,
            BlindNoFireLevel = 0.35f, BlindNoMoveLevel = 0.60f, BlindMoveScale = 0.35f, BlindAimErrorScale = 5f,
            FragDodgeDelay = 0f, StrikeReaction = 0.2f, HearingScale = 1f, StopToShootChance = 0.35f,
            AngleHoldPatience = 2f, RecoilCompLag = 0f,
        };

        /// <summary>
        /// Matches three names with an ordinal, case-insensitive comparison; anything else,
        /// including null, returns Normal. For example, "veteran" gives Veteran() and "Expert"
        /// gives Normal().
        /// </summary>
        public static BotDifficulty For(string difficulty)
        {
            if (string.Equals(difficulty, "Easy", StringComparison.OrdinalIgnoreCase)) return Easy();
            if (string.Equals(difficulty, "Hard", StringComparison.OrdinalIgnoreCase)) return Hard();
            if (string.Equals(difficulty, "Veteran", StringComparison.OrdinalIgnoreCase)) return Veteran();
            return Normal();
        }
        #endregion
    }
}
