/*
 * Named constants: identifier strings under a shared solrivio prefix for range statistics and
 * settings, one streak sound integer, and ordered integer layers for UI. Being const, each value
 * is copied into every piece of code that uses it when that code is compiled. A changed value
 * therefore only reaches code that is rebuilt.
 */
namespace Solrivio.Game
{
    public static class RangeStatKeys
    {
        /// <summary>
        /// The three range keys share the solrivio.stats.range. prefix, which keeps them apart from
        /// the settings keys below, whose strings start with plain solrivio.
        /// </summary>
        public const string RangeCourseBestSeconds = "solrivio.stats.range.course.best";
        public const string RangeWelcomeSeen = "solrivio.stats.range.welcome.seen";
        public const string RangeRoundsWon = "solrivio.stats.range.rounds.won";
    }

    public static class SettingKeys
    {
        /// <summary>
        /// Each key is an exact string. Changing one, even in case or punctuation, makes it a
        /// different key, and anything written under the old string is no longer found under the
        /// new one.
        /// </summary>
        public const string Fov = "solrivio.fov";
        public const string Sensitivity = "solrivio.sens";
        public const string AdsMultiplier = "solrivio.adsmult";
        public const string InvertY = "solrivio.inverty";
        public const string HudFps = "solrivio.hud.fps";
        public const string HudPing = "solrivio.hud.ping";
        public const string SprintZoom = "solrivio.sprintzoom";
        public const string CameraShake = "solrivio.camerashake";
        public const string CrosshairStyle = "solrivio.crosshair.style";
        public const string CrosshairColour = "solrivio.crosshair.colour";
        public const string AdsToggle = "solrivio.ads.toggle";
        public const string AdsSensMatch = "solrivio.ads.match";
        public const string ReticleColour = "solrivio.reticle.v1";
        public const string Laser = "solrivio.laser";
        public const string DisplayMode = "solrivio.display.mode";
        public const string DisplayWidth = "solrivio.display.width";
        public const string DisplayHeight = "solrivio.display.height";
        public const string Vsync = "solrivio.vsync";
        public const string FpsCap = "solrivio.fpscap";
        public const string LegacyFullscreen = "solrivio.fullscreen";
        public const string Quality = "solrivio.quality";
        public const string Shadows = "solrivio.shadows";
        public const string Msaa = "solrivio.msaa";
        public const string RenderScale = "solrivio.renderscale";
        /// <summary>
        /// RenderScaleWeb is RenderScale's string with .web appended, so the two are distinct keys
        /// that can hold separate values.
        /// </summary>
        public const string RenderScaleWeb = "solrivio.renderscale.web";
        public const string AmbientOcclusion = "solrivio.ao";
        public const string PostProcessing = "solrivio.post";
        public const string Textures = "solrivio.textures";
        public const string Master = "solrivio.volume";
        public const string VolumeOwnGun = "solrivio.vol.owngun";
        public const string VolumeRemoteGun = "solrivio.vol.remotegun";
        public const string VolumeImpact = "solrivio.vol.impact";
        public const string VolumeFootstep = "solrivio.vol.footstep";
        public const string VolumeUi = "solrivio.vol.ui";
        public const string VolumeAmbience = "solrivio.vol.ambience";
        public const string MuteWhenUnfocused = "solrivio.audio.mutebg";
        public const string JoinRecent = "solrivio.join.recent";
        public const string ProfileV2 = "solrivio.profile.v2";
        /// <summary>
        /// The backup key is the ProfileV2 string with .bak appended, so the two names differ only
        /// in that suffix.
        /// </summary>
        public const string ProfileV2Backup = "solrivio.profile.v2.bak";
    }

    public static class StreakSoundBits
    {
        public const int Jet = 31;
    }

    public static class UiLayers
    {
        /// <summary>
        /// Values rise in declaration order from Menu at 0 to Overlay at 400, with gaps between
        /// them. For example, nine values, 151 to 159, are free between TouchHud and DeathRow.
        /// </summary>
        public const int Menu = 0;
        public const int Hud = 100;
        public const int TouchHud = 150;
        public const int DeathRow = 160;
        public const int EndScreen = 200;
        public const int Pause = 300;
        public const int Loading = 390;
        public const int Overlay = 400;
    }
}
