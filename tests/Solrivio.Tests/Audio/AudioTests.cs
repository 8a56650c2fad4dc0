/*
 * Checks the sound bank and the hit-audio rules as direct calls, with no match running. Every
 * catalogue row must have an audible synthesised take, and a mechanical part must report a short
 * click lead. HitAudioRules is checked for how it plans kill confirms and spray ticks, when ticks
 * and callouts start on the audio clock, how far apart damage cues fall and how loud they are, and
 * which hits make a flesh thump.
 */
using Solrivio.Game;
using Solrivio.Sim;
using UnityEngine;
using Xunit;

namespace Solrivio.Tests.Audio
{
    /// <summary>The sound bank's synthesised takes, a mechanical clip's lead, and the own-hit rules
    /// the hit ticks, callouts and damage cue are played by.</summary>
    [Collection("Unity objects")]
    public class AudioTests
    {
        /// <summary>
        /// Every test in this class shares one bank, and the xUnit collection keeps these
        /// Unity-object tests from running in parallel with the others in it.
        /// </summary>
        static readonly SoundBank Bank = new SoundBank();

        [Fact]
        public void EveryRowOfTheCatalogHasATakeThatIsNotSilent()
        {
            // The catalogue needs exactly one row per SoundId value, so a new enum member without
            // a row fails here.
            Assert.Equal(System.Enum.GetValues(typeof(SoundId)).Length, SoundDefs.Count);
            for (int i = 0; i < SoundDefs.Count; i++)
            {
                SoundDef def = SoundDefs.All[i];
                // The message reads as the failure case: a row whose take is not the fallback
                // counts as having a recording.
                Assert.True(Bank.IsFallback(def.Id), def.Id + " has a recording");
                // A looping row expects a single take; any other row expects ProceduralAudio.Takes
                // variations.
                Assert.Equal(def.Loop ? 1 : ProceduralAudio.Takes, Bank.VariationCount(def.Id));
                AudioClip clip = Bank.At(def.Id, 0);
                Assert.NotNull(clip);
                Assert.True(clip.length > 0.01f, def.Id + " is empty");
                // A peak above 0.1 on the envelope rules out a clip that exists and has length but
                // is near silent.
                Assert.True(SoundBank.EnvelopeOf(clip).Peak > 0.1f, def.Id + " is silent");
            }
        }

        [Fact]
        public void AMechanicalPartLeadsToItsClickAndAReportStartsOnIt()
        {
            float lead = ProceduralAudio.MechCycleLeadSeconds(SoundId.MechAk47MagIn, Bank);
            Assert.InRange(lead, 0.025f, 0.1f);
            // A gun report is not a mechanical part, so its lead is exactly 0 and it plays from
            // its first sample.
            Assert.Equal(0f, ProceduralAudio.MechCycleLeadSeconds(SoundId.GunRifleClose, Bank));
        }

        [Fact]
        public void AKillConfirmsWithTheHeadLayerAndEndsTheSpray()
        {
            var spray = new HitSprayState();
            // A body hit (1) at 1.0 s opens a spray. The head hit (2) that kills at 1.05 s is
            // expected to play the kill and head layer instead of a tick, and to close the spray.
            HitAudioRules.Plan(1, false, ref spray, 1.0);
            HitPlan kill = HitAudioRules.Plan(2, true, ref spray, 1.05);
            Assert.True(kill.PlayKill && kill.PlayHeadLayer && !kill.PlayTick);
            Assert.False(spray.Started);
            // A hit of kind 0 with no kill at 1.1 s plans nothing at all.
            Assert.False(HitAudioRules.Plan(0, false, ref spray, 1.1).Any);
        }

        [Fact]
        public void BodyTicksInsideTheWindowStepDownToTheFloorAndAGapResetsThem()
        {
            var spray = new HitSprayState();
            double t = 0.0;
            float last = 0f;
            // Ten body hits 0.1 s apart stay inside the spray window, so each tick steps quieter
            // until the last one sits at SprayFloorDb.
            for (int i = 0; i < 10; i++, t += 0.1)
                last = HitAudioRules.Plan(1, false, ref spray, t).TickDb;
            Assert.Equal(HitAudioTuning.SprayFloorDb, last);
            // One second of quiet resets the spray, so the next body tick is back at 0 dB. A head
            // hit after it plays the headshot tick, also at 0 dB.
            Assert.Equal(0f, HitAudioRules.Plan(1, false, ref spray, t + 1.0).TickDb);
            HitPlan head = HitAudioRules.Plan(2, false, ref spray, t + 1.05);
            Assert.Equal(SoundId.UiHeadshot, head.Tick);
            Assert.Equal(0f, head.TickDb);
        }

        [Fact]
        public void TicksAndCalloutsWaitTheirTurnOnTheAudioClock()
        {
            // Measured from audio time 10.0, a scheduled tick starts HitTickDelaySeconds later.
            // Passing false gives no scheduled start, returned as 0.
            Assert.Equal(10.0 + HitAudioTuning.HitTickDelaySeconds, HitAudioRules.TickStartDsp(10.0, true), 6);
            Assert.Equal(0.0, HitAudioRules.TickStartDsp(10.0, false));
            // With no kill (-1), or with a kill one second earlier (11.0 against 10.0), a callout
            // gets 0. A callout at the moment of the kill waits CalloutAfterKillSeconds.
            Assert.Equal(0.0, HitAudioRules.CalloutStartDsp(10.0, -1.0));
            Assert.Equal(10.0 + HitAudioTuning.CalloutAfterKillSeconds, HitAudioRules.CalloutStartDsp(10.0, 10.0), 6);
            Assert.Equal(0.0, HitAudioRules.CalloutStartDsp(11.0, 10.0));
        }

        [Fact]
        public void TheDamageCueKeepsItsGapAndGrowsWithTheHit()
        {
            var state = new DamageCueState();
            // The first cue at 5.0 s is due. Half the minimum gap later it is held back, and a
            // full gap after the first cue it is due again.
            Assert.True(HitAudioRules.DamageCueDue(ref state, 5.0));
            Assert.False(HitAudioRules.DamageCueDue(ref state, 5.0 + HitAudioTuning.DamageCueMinGapSeconds * 0.5));
            Assert.True(HitAudioRules.DamageCueDue(ref state, 5.0 + HitAudioTuning.DamageCueMinGapSeconds));
            // Out of 100 health, 5 damage gives the quiet level, 60 reaches 0 dB, and 25 falls
            // strictly between the two.
            Assert.Equal(HitAudioTuning.DamageCueQuietDb, HitAudioRules.DamageCueDb(5f, 100f));
            Assert.Equal(0f, HitAudioRules.DamageCueDb(60f, 100f));
            float mid = HitAudioRules.DamageCueDb(25f, 100f);
            Assert.True(mid > HitAudioTuning.DamageCueQuietDb && mid < 0f);
        }

        [Fact]
        public void OnlyADamagingHitOnAnotherBodyThumps()
        {
            // When seat 0 hits seat 1, seat 0 hears a thump. Seat 1, the one hit, does not hear
            // it. Once the hit is marked protected, seat 0 no longer hears it either.
            var hit = new SimEvent { Kind = SimEventKind.Hit, Actor = 0, Target = 1 };
            Assert.True(HitAudioRules.MakesFleshThump(in hit, 0));
            Assert.False(HitAudioRules.MakesFleshThump(in hit, 1));
            hit.Protected = true;
            Assert.False(HitAudioRules.MakesFleshThump(in hit, 0));
        }
    }
}
