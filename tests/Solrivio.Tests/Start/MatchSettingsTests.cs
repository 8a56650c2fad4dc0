/*
 * Checks how menu settings and launch flags are normalised: unknown or lowercase mode codes and
 * unofferable maps fall back to defaults, bot flags override only the values they parse, and
 * GameRunner's lost-frame time counts only once the clock runs.
 */
using System;
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Start
{
    /// <summary>What the menu's settings and the launch flags resolve to before GameRunner reads them.</summary>
    public class MatchSettingsTests
    {
        [Fact]
        public void SettingsKeepWhatIsOfferedAndFallBackOtherwise()
        {
            Assert.Equal("TDM", MatchSettings.SanitiseMode("TDM"));
            // Codes are matched case-sensitively, so "tdm" falls back to FFA.
            Assert.Equal("FFA", MatchSettings.SanitiseMode("tdm"));      // a word is not a stored code
            Assert.Equal("Rust", MatchSettings.SanitiseMap("Rust"));
            Assert.Equal("Shipment", MatchSettings.SanitiseMap("Range")); // the range is no arena
            Assert.Equal(0, MatchSettings.SanitiseClass(7));
            // ToMatchMode accepts a spelled-out name, unlike SanitiseMode.
            Assert.Equal(MatchMode.KillConfirmed, MatchSettings.ToMatchMode("kill-confirmed"));
            Assert.Equal("FFA", MatchSettings.FromMatchMode(MatchMode.FreeForAll));
            Assert.Equal(new[] { "FFA", "TDM", "KC" }, MatchSettings.ModeCodes);
        }

        [Fact]
        public void BotLaunchOptionsOverrideOnlyWhatTheyName()
        {
            var args = new[] { "game", "--bot-grenades", "off", "--bot-aggression", "aggressive", "--bot-classes", "300" };
            Assert.False(BotOptions.GrenadesFromArgs(args, null));
            Assert.Equal(BotOptions.Aggression.Aggressive, BotOptions.AggressionFromArgs(args, null));
            // Only the low seven bits of the class mask are kept: 300 & 127 = 44.
            Assert.Equal((byte)(300 & 127), BotOptions.ClassMaskFromArgs(args, null));
            // An unrecognised value yields null, meaning no override.
            Assert.Null(BotOptions.GrenadesFromArgs(new[] { "--bot-grenades", "maybe" }, null));
            Assert.Equal("Normal", BotOptions.Canonical("nonsense"));
        }

        [Fact]
        public void TimeBeyondTheFrameCapIsCountedLostOnlyOnceTheClockRuns()
        {
            Assert.Equal(0f, GameRunner.FrameLost(false, false, 3f));
            Assert.Equal(2.75f, GameRunner.FrameLost(false, true, 3f), 4);
            // With the first flag set, or the second clear, nothing is counted lost; with only the
            // second set, 2.75 s of the 3 s frame is.
            Assert.Equal(0f, GameRunner.FrameLost(true, true, 3f));
        }
    }
}
