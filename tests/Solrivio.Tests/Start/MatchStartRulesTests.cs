/*
 * Checks the rules a match start relies on. Bots are dealt classes from a bit mask in turn. The
 * start gate owes no time until started and caps each frame. Join addresses are normalised to a
 * dial string or refused with a reason. Config JSON of any version other than the current one is
 * rejected.
 */
using System;
using Solrivio.Game;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Start
{
    /// <summary>The rules the start of a match rests on: which class each bot plays, when the host's
    /// clock owes the sim time, which addresses can be joined and which config files are read.</summary>
    public class MatchStartRulesTests
    {
        [Fact]
        public void BotsAreDealtOnlyTheAllowedClassesInTurn()
        {
            // Bits 5 and 6 give a mask of 96, which names classes 5 and 6.
            const byte recon = 1 << 5, cqb = 1 << 6;
            // Bot indexes 0, 1 and 2 take the allowed classes in turn: 5, 6, then 5 again.
            Assert.Equal(new[] { 5, 6, 5 }, new[]
            {
                BotRoster.ClassFor(0, recon | cqb, 7), BotRoster.ClassFor(1, recon | cqb, 7), BotRoster.ClassFor(2, recon | cqb, 7),
            });
            Assert.Equal(3, BotRoster.ClassFor(3, 0, 7));           // no mask: every class
            // With only three classes, bit 5 names none of them, so all three are used and index 4
            // gets 1.
            Assert.Equal(1, BotRoster.ClassFor(4, recon, 3));       // the mask names no class here: every class
            Assert.Equal("Hard", BotRoster.ProfileTierFor("Mixed", "Hard"));
            // A fixed tier is kept; "Mixed" defers to the second argument.
            Assert.Equal("Easy", BotRoster.ProfileTierFor("Easy", "Hard"));
        }

        [Fact]
        public void TheClockOwesNothingUntilItStartsThenCapsTheFrame()
        {
            var gate = new MatchStartGate();
            Assert.Equal(0f, gate.Owed(0.016f, 0.25f));
            gate.Start();
            Assert.Equal(0.016f, gate.Owed(0.016f, 0.25f));
            // After Start, a 3 s frame is capped at the 0.25 passed in.
            Assert.Equal(0.25f, gate.Owed(3f, 0.25f));
        }

        [Fact]
        public void JoinAddressesParseToTheirDialString()
        {
            Assert.True(JoinAddress.TryParse(" Example.org ", out var a, out _));
            // The host is trimmed and lowercased, and port 7777 is added when none is given.
            Assert.Equal("example.org:7777", a.ToString());
            Assert.True(JoinAddress.TryParse("wss://[::1]:9000/", out var b, out _));
            Assert.True(b.WebSocket && b.Secure);
            // The trailing slash is dropped, while the scheme and the bracketed IPv6 host are
            // kept.
            Assert.Equal("wss://[::1]:9000", b.ToString());
            // 70000 exceeds the highest TCP port, 65535, and the reason names the port.
            Assert.False(JoinAddress.TryParse("host:70000", out _, out string why));
            Assert.Contains("port", why);
            Assert.False(JoinAddress.TryParse("http://host", out _, out _));
            // A bare IPv6 literal without brackets is refused.
            Assert.False(JoinAddress.TryParse("fe80::1", out _, out _));
        }

        [Fact]
        public void ConfigFilesOfAnotherVersionAreRefused()
        {
            Assert.Null(ConfigStore.Parse("{\"Version\": 1, \"KillLimit\": 5}", "old.json"));
            Assert.Null(ConfigStore.Parse("not json", "bad.json"));
            var cfg = ConfigStore.Parse("{\"Version\": " + GameConfig.CurrentVersion + ", \"KillLimit\": 5}", "new.json");
            Assert.Equal(5, cfg.KillLimit);
            // Fields the file leaves out, such as Weapons, still come back filled.
            Assert.NotEmpty(cfg.Weapons);
        }
    }
}
