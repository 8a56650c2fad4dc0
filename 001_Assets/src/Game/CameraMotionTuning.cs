namespace Solrivio.Game
{
    /// <summary>
    /// Live camera-motion knobs with their defaults; <see cref="ResetToDefaults"/> restores them.
    /// </summary>
    public static class CameraMotionTuning
    {
        public const float DefaultStepDownSmoothSeconds = 0.07f;
        public const bool DefaultCrouchEase = true;
        public const bool DefaultHeadBob = true;
        public const float DefaultBobWalkMetres = 0.007f;
        public const float DefaultBobSprintMetres = 0.012f;
        public const float DefaultBobCrouchMetres = 0.004f;
        public const float DefaultBobLateralMetres = 0.004f;
        public const float DefaultBobSprintRollDegrees = 0.35f;
        public const float DefaultBobReferenceSpeed = 4.6f;
        public const float DefaultBobMaxSpeedScale = 1.3f;
        public const float DefaultBobFadeSeconds = 0.15f;
        public const float DefaultBobPhaseLock = 0.5f;

        public static void ResetToDefaults()
        {
            StepDownSmoothSeconds = DefaultStepDownSmoothSeconds;
            CrouchEase = DefaultCrouchEase;
            HeadBob = DefaultHeadBob;
            BobWalkMetres = DefaultBobWalkMetres;
            BobSprintMetres = DefaultBobSprintMetres;
            BobCrouchMetres = DefaultBobCrouchMetres;
            BobLateralMetres = DefaultBobLateralMetres;
            BobSprintRollDegrees = DefaultBobSprintRollDegrees;
            BobReferenceSpeed = DefaultBobReferenceSpeed;
            BobMaxSpeedScale = DefaultBobMaxSpeedScale;
            BobFadeSeconds = DefaultBobFadeSeconds;
            BobPhaseLock = DefaultBobPhaseLock;
        }

        /// <summary>
        /// Downward camera motion after stepping down is blended over this many seconds.
        /// </summary>
        public static float StepDownSmoothSeconds = DefaultStepDownSmoothSeconds;

        /// <summary>False disables the eased crouch eye offset.</summary>
        public static bool CrouchEase = DefaultCrouchEase;

        /// <summary>False disables head bob entirely.</summary>
        public static bool HeadBob = DefaultHeadBob;

        /// <summary>
        /// Vertical bob amplitudes per gait, sideways sway, and sprint roll.
        /// </summary>
        public static float BobWalkMetres = DefaultBobWalkMetres;
        public static float BobSprintMetres = DefaultBobSprintMetres;
        public static float BobCrouchMetres = DefaultBobCrouchMetres;
        public static float BobLateralMetres = DefaultBobLateralMetres;
        public static float BobSprintRollDegrees = DefaultBobSprintRollDegrees;

        /// <summary>Full-strength speed for the bob. Faster movement scales it up, capped below.</summary>
        public static float BobReferenceSpeed = DefaultBobReferenceSpeed;
        public static float BobMaxSpeedScale = DefaultBobMaxSpeedScale;
        public static float BobFadeSeconds = DefaultBobFadeSeconds;

        /// <summary>How strongly the bob phase is pulled towards the foot phase. 0 = never, 1 = exactly.</summary>
        public static float BobPhaseLock = DefaultBobPhaseLock;
    }
}
