using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The own-hit rules as pure functions: which hit feedback a tick plays and how loud, when
    /// the tick and a callout start on the audio clock, and the damage cue's gate and level. The
    /// numbers live in HitAudioTuning.
    /// </summary>
    public static class HitAudioRules
    {
        /// <summary>
        /// A hit thumps in the world unless it did no damage or landed on the ears' own body (that
        /// body hears the damage cue instead).
        /// </summary>
        public static bool MakesFleshThump(in SimEvent e, int earsId)
        {
            return e.Kind == SimEventKind.Hit && !e.Protected && e.Target >= 0 && e.Target != earsId;
        }

        /// <summary>
        /// The tick's plan from its best own hit (0 none, 1 body, 2 head) and whether it killed. A
        /// kill plays the confirm (with the head layer under a headshot) and ends the spray; a body
        /// tick inside the spray window steps down from the one before, no lower than the floor.
        /// </summary>
        public static HitPlan Plan(int selfImpact, bool kill, ref HitSprayState spray, double now)
        {
            var plan = new HitPlan();
            if (kill)
            {
                plan.PlayKill = true;
                plan.PlayHeadLayer = selfImpact >= 2;
                plan.HeadLayerDb = HitAudioTuning.KillHeadLayerDb;
                spray = default(HitSprayState);
                return plan;
            }
            if (selfImpact <= 0)
                return plan;
            plan.PlayTick = true;
            if (selfImpact >= 2)
            {
                plan.Tick = SoundId.UiHeadshot;
                return plan;
            }
            plan.Tick = SoundId.UiHit;
            bool chained = spray.Started && now - spray.LastBodyTick <= HitAudioTuning.SprayWindowSeconds;
            spray.Consecutive = chained ? spray.Consecutive + 1 : 0;
            spray.Started = true;
            spray.LastBodyTick = now;
            plan.TickDb = Mathf.Max(HitAudioTuning.SprayFloorDb, -HitAudioTuning.SprayStepDb * spray.Consecutive);
            return plan;
        }

        /// <summary>
        /// A tick with the ears' own shot in it waits out the impact render delay; any other hit
        /// plays at once (0).
        /// </summary>
        public static double TickStartDsp(double now, bool shotThisTick)
        {
            return shotThisTick ? now + HitAudioTuning.HitTickDelaySeconds : 0d;
        }

        /// <summary>A callout starts the callout gap after the last kill confirm, or at once (0).</summary>
        public static double CalloutStartDsp(double now, double lastKillConfirmDsp)
        {
            if (lastKillConfirmDsp < 0d)
                return 0d;
            double at = lastKillConfirmDsp + HitAudioTuning.CalloutAfterKillSeconds;
            return at > now ? at : 0d;
        }

        /// <summary>True when the damage cue may play now (past the minimum gap), noting it.</summary>
        public static bool DamageCueDue(ref DamageCueState state, double now)
        {
            if (state.Started && now - state.LastCue < HitAudioTuning.DamageCueMinGapSeconds)
                return false;
            state.Started = true;
            state.LastCue = now;
            return true;
        }

        /// <summary>
        /// The damage cue's level: the quiet level at or under the quiet share of full health, full
        /// at or over the full share, a straight line between.
        /// </summary>
        public static float DamageCueDb(float damage, float maxHealth)
        {
            float share = damage / (maxHealth > 0f ? maxHealth : 100f);
            float t = Mathf.InverseLerp(HitAudioTuning.DamageCueQuietShare, HitAudioTuning.DamageCueFullShare, share);
            return Mathf.Lerp(HitAudioTuning.DamageCueQuietDb, 0f, t);
        }
    }
}
