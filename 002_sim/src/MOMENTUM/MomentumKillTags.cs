using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// Kill tags: a tag drops where a player dies; a player who reaches it collects it. Picking up a tag of
    /// your own team is a DENY, any other a CONFIRM, each scored. A tag lasts KillTagLifetime (0 = forever).
    /// Gated by ModeRules.UsesTags. Pickups are a pure function of sim state, run on the server only.
    /// </summary>
    public static class KillTags
    {
        /// <summary>Largest vertical gap between a body and a tag it can collect.</summary>
        public const float PickupHeight = 1.2f;

        /// <summary>The pool's fixed capacity. A drop into a full pool OVERWRITES the oldest active tag.</summary>
        public const int Capacity = 12;

        /// <summary>Height above the tag's floor point that reach rays aim at, so a ray does not graze the floor.</summary>
        public const float ReachAimHeight = 0.2f;

        /// <summary>Active tags in the pool.</summary>
        public static int ActiveCount(KillTag[] pool)
        {
            if (pool == null) return 0;
            int n = 0;
            for (int i = 0; i < pool.Length; i++) if (pool[i].Active) n++;
            return n;
        }

        /// <summary>True when this kill should drop a tag: tag modes only, never self, never a teamkill.</summary>
        public static bool Drops(Sim sim, CombatantState attacker, CombatantState victim)
        {
            if (sim == null || attacker == null || victim == null) return false;
            if (!ModeRules.For(sim.Match.Mode).UsesTags) return false;
            if (attacker.Id == victim.Id || Damage.AreTeammates(attacker, victim)) return false;
            // A death below the kill plane drops NOTHING.
            return victim.Position.Y >= sim.KillPlaneY;
        }

        /// <summary>
        /// Drop a tag at the victim's floor point. Reuses the oldest slot once the pool is full, so the cap
        /// can never strand a death without its tag.
        /// </summary>
        public static void Drop(Sim sim, CombatantState attacker, CombatantState victim)
        {
            if (sim == null || sim.PredictOnlyId >= 0) return;
            if (!Drops(sim, attacker, victim)) return;
            KillTag[] pool = sim.Tags;
            // Prefer an empty slot; otherwise reuse the OLDEST active tag.
            int free = -1, oldest = -1;
            for (int i = 0; i < pool.Length; i++)
            {
                if (!pool[i].Active)
                {
                    if (free < 0) free = i;
                }
                else if (oldest < 0 || pool[i].Id < pool[oldest].Id)
                {
                    oldest = i;
                }
            }
            if (free < 0) free = oldest;
            if (free < 0) return;
            pool[free] = new KillTag
            {
                Active = true, Id = sim.NextTagId++, VictimTeam = (sbyte)victim.Team,
                Killer = attacker.Id, Victim = victim.Id,
                Position = sim.FloorBelow(victim.Position), DropTick = sim.Tick
            };
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.TagDropped, Actor = attacker.Id, Target = victim.Id,
                Projectile = pool[free].Id, Point = pool[free].Position
            });
        }

        /// <summary>
        /// Expire old tags, then collect tags for any targetable player within the pickup radius and
        /// <see cref="PickupHeight"/> of one, with a clear way to it.
        /// </summary>
        public static void Update(Sim sim)
        {
            if (sim == null || sim.PredictOnlyId >= 0) return;
            if (!ModeRules.For(sim.Match.Mode).UsesTags) return;
            KillTag[] pool = sim.Tags;
            GameConfig cfg = sim.Config;
            // A bounded lifetime frees slots in drop order.
            if (cfg.KillTagLifetime > 0f)
            {
                int lifetimeTicks = System.Math.Max(
                    1, (int)MathF.Round(cfg.KillTagLifetime * cfg.TickRate));
                for (int i = 0; i < pool.Length; i++)
                {
                    if (pool[i].Active && sim.Tick - pool[i].DropTick >= lifetimeTicks)
                        pool[i].Active = false;
                }
            }
            // A final result still expires old tags, but no pickup can change the frozen scoreboard.
            if (sim.ResultFinal) return;
            if (ActiveCount(sim.Tags) == 0) return;
            float radius = cfg.KillTagPickupRadius;
            float radiusSq = radius * radius;
            for (int s = 0; s < sim.Combatants.Count; s++)
            {
                CombatantState body = sim.Combatants[s];
                if (!body.Targetable) continue;
                for (int i = 0; i < pool.Length; i++)
                {
                    if (!pool[i].Active) continue;
                    Vector3 to = pool[i].Position - body.Position;
                    if (MathF.Abs(to.Y) > PickupHeight) continue;
                    if (to.X * to.X + to.Z * to.Z > radiusSq) continue;
                    // The taker must have a clear path to the tag.
                    if (CanReach(sim, body, pool[i].Position)) Collect(sim, body, ref pool[i]);
                }
            }
        }

        static bool CanReach(Sim sim, CombatantState s, Vector3 tag)
        {
            GameConfig cfg = sim.Config;
            Vector3 point = new Vector3(tag.X, tag.Y + ReachAimHeight, tag.Z);
            // Eye OR centre: clear through either is a real way to it.
            if (sim.World.HasLineOfSight(s.EyePosition(cfg), point)) return true;
            Vector3 centre = new Vector3(s.Position.X, s.Position.Y + 0.5f * s.Height(cfg), s.Position.Z);
            return sim.World.HasLineOfSight(centre, point);
        }

        /// <summary>A tag collected by the victim's own team is a deny.</summary>
        public static bool IsDeny(in KillTag tag, CombatantState collector) =>
            collector != null && tag.VictimTeam >= 0 && collector.Team == tag.VictimTeam;

        /// <summary>Score a collected tag as a deny or a confirm and retire it.</summary>
        static void Collect(Sim sim, CombatantState s, ref KillTag tag)
        {
            GameConfig cfg = sim.Config;
            bool deny = IsDeny(in tag, s);
            if (deny) { s.Denies++; s.Score += cfg.ScoreDeny; }
            else      { s.Confirms++; s.Score += cfg.ScoreConfirm; }
            tag.Active = false;
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.TagCollected, Actor = s.Id, Target = tag.Victim,
                Projectile = tag.Id, Slot = deny ? (byte)0 : (byte)1, Point = tag.Position
            });
        }
    }
}
