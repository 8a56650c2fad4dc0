/*
 * Schedules and resolves called-in mortar and airstrike strikes. Call aims along the caller's view
 * with FindTarget, then Launch stores a Strike in a free entry of sim.Strikes with the call tick
 * and the caller's yaw. Each tick Update lands every impact whose scheduled tick has arrived:
 * ImpactColumn places it by rotating the kind's pattern offset by that yaw, LandingPoint drops a
 * ray from above the highest geometry to find the ground, and Land emits a StrikeImpact event and
 * a blast through ProjectileSim.BlastAt. Strikes whose owner is out of range or not present are
 * switched off with no further impacts. Launch and Update both do nothing when sim.PredictOnlyId
 * is zero or more.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    public static class StrikeSim
    {
        /// <summary>
        /// Extra height added above the highest geometry so the landing ray starts clear of every
        /// solid.
        /// </summary>
        public const float DropHeightAbove = 5f;
        /// <summary>
        /// A target surface must face up with normal Y above this value, rejecting surfaces tilted
        /// more than about 45 degrees from level.
        /// </summary>
        public const float TargetNormalY = 0.7f;
        public const int MortarShells = 3;

        /// <summary>
        /// A negative configured bomb count becomes zero impacts.
        /// </summary>
        public static int ImpactCount(GameConfig cfg, StrikeKind kind)
        {
            return kind == StrikeKind.Mortar
                ? MortarShells
                : Math.Max(0, cfg.AirstrikeBombs);
        }

        /// <summary>
        /// For example at TickRate 60 with 2 seconds warning and a 0.25 second gap, impact 0 lands
        /// 120 ticks after the call and impact 2 at 150.
        /// </summary>
        public static int ImpactTick(GameConfig cfg, StrikeKind kind, int index)
        {
            float warn = kind == StrikeKind.Mortar ? cfg.MortarWarnSeconds : cfg.AirstrikeWarnSeconds;
            float gap = kind == StrikeKind.Mortar ? cfg.MortarShellGapSeconds : cfg.AirstrikeBombGapSeconds;
            return Math.Max(0, Ticks(cfg, warn)) + index * Math.Max(0, Ticks(cfg, gap));
        }

        /// <summary>
        /// Mortar shells use a fixed three-point pattern with index 0 and any other index at the
        /// centre; airstrike bombs sit evenly along the forward axis, centred on the target.
        /// </summary>
        public static void PatternOffset(GameConfig cfg, StrikeKind kind, int index,
                                         out float right, out float forward)
        {
            if (kind == StrikeKind.Mortar)
            {
                switch (index)
                {
                    case 1:
                        right = 3f;
                        forward = -1.5f;
                        break;
                    case 2:
                        right = -2f;
                        forward = 2.5f;
                        break;
                    default:
                        right = 0f;
                        forward = 0f;
                        break;
                }

                return;
            }

            // At least one so the step never divides by zero; with 5 bombs over length 40 the step
            // is 8 and indices 0 to 4 sit at -16, -8, 0, 8 and 16.
            int count = Math.Max(1, cfg.AirstrikeBombs);
            float step = cfg.AirstrikeLength / count;
            right = 0f;
            forward = (index - (count - 1) * 0.5f) * step;
        }

        public static Vector3 ImpactColumn(GameConfig cfg, in Strike strike, int index)
        {
            PatternOffset(cfg, strike.Kind, index, out float right, out float forward);
            // Yaw is in degrees; at yaw 0 forward runs along +Z and right along +X, and at yaw 90
            // forward runs along +X.
            float radians = strike.Yaw * (MathF.PI / 180f);
            float sin = MathF.Sin(radians);
            float cos = MathF.Cos(radians);
            return new Vector3(
                strike.Target.X + right * cos + forward * sin,
                strike.Target.Y,
                strike.Target.Z - right * sin + forward * cos);
        }

        public static bool LandingPoint(Sim sim, Vector3 column, out Vector3 point)
        {
            float top = TopOfWorld(sim);
            var above = new Vector3(column.X, top, column.Z);
            // The ray reaches down to the kill plane and is at least 1 long even if the kill plane
            // lies above the top.
            float distance = MathF.Max(top - sim.KillPlaneY, 1f);
            if (sim.World.Raycast(above, new Vector3(0f, -1f, 0f), distance,
                out float hit, out _))
            {
                // The hit value is a distance along the downward ray, so the ground height is top
                // minus that distance.
                point = new Vector3(column.X, top - hit, column.Z);
                return true;
            }

            // On a miss the column is returned unchanged and the caller gets false.
            point = column;
            return false;
        }

        public static BlastProfile ProfileOf(GameConfig cfg, StrikeKind kind)
        {
            // Damage falls linearly to zero at the radius and never hurts the caller; partial
            // cover reuses the frag grenade setting.
            return new BlastProfile
            {
                DamageCentre = kind == StrikeKind.Mortar ? cfg.MortarDamageCentre : cfg.AirstrikeDamageCentre,
                DamageEdge = 0f,
                Radius = kind == StrikeKind.Mortar ? cfg.MortarRadius : cfg.AirstrikeRadius,
                FalloffPower = 1f,
                PartialCover = cfg.FragPartialCover,
                HurtsOwner = false
            };
        }

        public static int TagOf(StrikeKind kind) => kind == StrikeKind.Mortar ? WeaponDefs.MortarTag : WeaponDefs.AirstrikeTag;
        public static bool IsStrikeTag(int slot) => slot == WeaponDefs.MortarTag || slot == WeaponDefs.AirstrikeTag;

        public static StreakRefusal FindTarget(Sim sim, CombatantState caller, out Vector3 target)
        {
            GameConfig cfg = sim.Config;
            Vector3 eye = caller.EyePosition(cfg);
            Vector3 direction = SimMath.DirectionFromAngles(caller.Yaw, caller.Pitch);
            // On refusal the target stays at the eye position.
            target = eye;
            // The very long ray lets a far hit be reported as out of range rather than as no
            // target.
            if (!sim.World.Raycast(eye, direction, 1e6f, out float distance, out Vector3 normal))
            {
                return StreakRefusal.NoTarget;
            }

            if (normal.Y <= TargetNormalY)
            {
                return StreakRefusal.NoTarget;
            }

            if (distance > cfg.StreakCallRange)
            {
                return StreakRefusal.OutOfRange;
            }

            target = eye + direction * distance;
            return StreakRefusal.None;
        }

        public static StreakRefusal Launch(Sim sim, CombatantState caller, StrikeKind kind,
                                           Vector3 target, out int strikeId)
        {
            strikeId = 0;
            if (sim.PredictOnlyId >= 0)
            {
                // Prediction-only simulations report success with strike id 0 but store no strike.
                return StreakRefusal.None;
            }

            int slot = FreeSlot(sim);
            if (slot < 0)
            {
                return StreakRefusal.AirspaceFull;
            }

            // The id is taken only after a free entry is found, so a full airspace consumes no id.
            strikeId = sim.NextStrikeId++;
            // The target's height is snapped to the ground found by a vertical drop when it
            // differs by more than 0.01; X and Z are kept.
            if (LandingPoint(sim, target, out Vector3 landed)
                && MathF.Abs(landed.Y - target.Y) > 0.01f)
            {
                target.Y = landed.Y;
            }

            sim.Strikes[slot] = new Strike
            {
                Active = true,
                Id = strikeId,
                Owner = caller.Id,
                Kind = kind,
                Yaw = caller.Yaw,
                Target = target,
                CallTick = sim.Tick,
                Impacts = 0
            };
            return StreakRefusal.None;
        }

        public static StreakRefusal Call(Sim sim, CombatantState caller, StrikeKind kind,
                                         out Vector3 target, out int strikeId)
        {
            strikeId = 0;
            StreakRefusal refusal = FindTarget(sim, caller, out target);
            if (refusal != StreakRefusal.None)
            {
                return refusal;
            }

            return Launch(sim, caller, kind, target, out strikeId);
        }

        /// <summary>
        /// Returns the first inactive entry, or -1 when every entry is active.
        /// </summary>
        public static int FreeSlot(Sim sim)
        {
            Strike[] strikes = sim.Strikes;
            for (int i = 0; i < strikes.Length; i++)
            {
                if (!strikes[i].Active)
                {
                    return i;
                }
            }

            return -1;
        }

        public static void Update(Sim sim)
        {
            if (sim.PredictOnlyId >= 0)
            {
                return;
            }

            GameConfig cfg = sim.Config;
            Strike[] strikes = sim.Strikes;
            for (int i = 0; i < strikes.Length; i++)
            {
                if (!strikes[i].Active)
                {
                    continue;
                }

                int owner = strikes[i].Owner;
                // The owner is used as an index into Combatants; an out-of-range or absent owner
                // ends the strike immediately.
                if (owner < 0 || owner >= sim.Combatants.Count || !sim.Combatants[owner].Present)
                {
                    strikes[i].Active = false;
                    continue;
                }

                int count = ImpactCount(cfg, strikes[i].Kind);
                // A while loop so several impacts can land in one tick, for example all of them
                // when the gap rounds to zero ticks.
                while (strikes[i].Impacts < count
                    && sim.Tick >= strikes[i].CallTick + ImpactTick(cfg, strikes[i].Kind, strikes[i].Impacts))
                {
                    int index = strikes[i].Impacts;
                    strikes[i].Impacts = index + 1;
                    Land(sim, strikes[i], index);
                }

                // This also switches off a strike whose impact count is zero on its first update.
                if (strikes[i].Impacts >= count)
                {
                    strikes[i].Active = false;
                }
            }
        }

        private static void Land(Sim sim, in Strike strike, int index)
        {
            GameConfig cfg = sim.Config;
            int tag = TagOf(strike.Kind);
            bool landed = LandingPoint(sim, ImpactColumn(cfg, strike, index), out Vector3 point);
            // The event is emitted even when no ground was found, with HitWorld false and the
            // point left at the column.
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.StrikeImpact,
                Actor = strike.Owner,
                Target = -1,
                Point = point,
                Projectile = strike.Id,
                Slot = tag,
                HitWorld = landed,
                Weapon = -1
            });
            if (!landed)
            {
                return;
            }

            // The blast goes off FragBlastLift above the ground point.
            Vector3 detonation = point + new Vector3(0f, cfg.FragBlastLift, 0f);
            ProjectileSim.BlastAt(sim, strike.Owner, detonation, ProfileOf(cfg, strike.Kind), tag);
        }

        private static int Ticks(GameConfig cfg, float seconds)
        {
            // Seconds convert to the nearest whole tick.
            return (int)MathF.Round(seconds * cfg.TickRate);
        }

        /// <summary>
        /// Takes the higher of the map's upper bound and every solid's top, then adds
        /// DropHeightAbove.
        /// </summary>
        private static float TopOfWorld(Sim sim)
        {
            float top = sim.Map.BoundsMax.Y;
            IReadOnlyList<Box> solids = sim.World.Solids;
            for (int i = 0; i < solids.Count; i++)
            {
                top = MathF.Max(top, solids[i].Top);
            }

            return top + DropHeightAbove;
        }
    }
}
