using System;
using System.Numerics;

namespace Solrivio.Sim;

/// <summary>
/// Server hitscan and melee:
///   1. World first — the wall distance bounds the combatant trace.
///   2. Every other alive body whose sphere the segment reaches is tested against its 7-box set,
///      at its rewound pose; the nearest crossing point wins.
///   3. Melee — the attacker is never rewound; the weapon's cone and range, visibility still required.
/// </summary>
public static class Hitscan
{
    /// <summary>Largest vertical gap between the attacker's and the victim's bodies that melee still allows.</summary>
    public const float MeleeVerticalReach = 0f;

    private const int MuzzleBit = 2;
    private const int GrenadeSlot = -2;
    private const int RecentAttackerSlots = 4;

    /// <summary>See <see cref="FireSpread"/> — a single deterministic pellet.</summary>
    public static void Fire(Sim sim, CombatantState shooter, Vector3 origin, Vector3 dir,
                            WeaponDef weapon, int rewindTick)
        => FireSpread(sim, shooter, origin, dir, weapon, rewindTick);

    /// <summary>
    /// Fires a shot. Emits the Shot line FIRST so the muzzle flash precedes any hit.
    /// <para><paramref name="origin"/> is the shooter's eye (the trace ray) and
    /// <paramref name="dirCentre"/> the aim direction. <paramref name="weapon"/> supplies
    /// damage/spread/pellets. A multi-pellet def fires that many separately-deviated rays sharing
    /// the same rewound poses; each pellet resolves and deals its damage independently. Headshots
    /// ignore falloff when the weapon says so.</para>
    /// </summary>
    public static void FireSpread(Sim sim, CombatantState shooter, Vector3 origin, Vector3 dirCentre,
                                  WeaponDef weapon, int rewindTick)
    {
        int n = weapon.Pellets < 1 ? 1 : weapon.Pellets;
        bool spread = n > 1;
        int gun = WeaponDefs.IndexOf(weapon.Id);
        bool hasMuzzle = ShooterHasMuzzle(sim.Config, shooter, gun);
        for (int i = 0; i < n; i++)
        {
            Vector3 dir = spread ? PelletDirection(dirCentre, weapon.PelletSpread, shooter.Rng) : dirCentre;
            bool hitC = TracePellet(sim, shooter, origin, dir, weapon, rewindTick,
                out CombatantHit hit, out Vector3 end, out bool hitWorld);
            if (i == 0) sim.Events.Add(SimEvent.Shot(shooter.Id, origin, end, hitWorld && !hitC, n, gun, hasMuzzle));
            if (hitC && !sim.ResultFinal)
            {
                float damage = (hit.Part == BodyPart.Head && weapon.HeadIgnoresFalloff ? weapon.DamageNear : weapon.DamageAt(hit.Distance))
                    * sim.Config.BodyPartMultiplier(hit.Part, weapon);
                var result = Damage.Apply(sim.Config, shooter, hit.Victim, damage, sim.Time);
                EmitHit(sim, shooter, hit.Victim, hit.Part, result, end, origin, gun);
            }
        }
    }

    /// <summary>Whether the kit of the shooter's slot holding <paramref name="gun"/> (the current
    /// slot first) carries the muzzle attachment; false when no loadout is wired.</summary>
    private static bool ShooterHasMuzzle(GameConfig cfg, CombatantState shooter, int gun)
    {
        if (shooter == null || shooter.Loadout == null) return false;
        int slot = shooter.CurrentSlot;
        if (slot >= 0 && slot < shooter.Loadout.Length && shooter.Loadout[slot] == gun)
            return (shooter.Kit(cfg, slot) & MuzzleBit) != 0;
        for (int i = 0; i < shooter.Loadout.Length; i++)
            if (shooter.Loadout[i] == gun) return (shooter.Kit(cfg, i) & MuzzleBit) != 0;
        return false;
    }

    /// <summary>A deterministic cone deviation from the shot centre: a uniform point in the circle
    /// scaled by tan(half-angle), added then re-normalised. half-angle 0 → the centre. Always draws
    /// one <see cref="DeterministicRng.InsideUnitCircle"/> sample so the sim stream stays
    /// replay-deterministic. Pure, no <see cref="Sim"/> dependency.</summary>
    public static Vector3 PelletDirection(Vector3 centre, float halfAngleDeg, DeterministicRng rng)
    {
        rng.InsideUnitCircle(out float u, out float v);
        Vector3 c = SimMath.SafeNormalize(centre);
        if (halfAngleDeg <= 0f) return c;
        Vector3 up = System.MathF.Abs(c.Y) > 0.99f ? new Vector3(0f, 0f, 1f) : new Vector3(0f, 1f, 0f);
        Vector3 t1 = Vector3.Normalize(Vector3.Cross(up, c));
        Vector3 t2 = Vector3.Cross(c, t1);
        float tan = System.MathF.Tan(halfAngleDeg * SimMath.Deg2Rad);
        return Vector3.Normalize(c + (t1 * (u * tan)) + (t2 * (v * tan)));
    }

    /// <summary>One pellet's trace: walls bound the combatant trace (wall-first), then locational
    /// bodies. Returns whether a hitbox was crossed.</summary>
    private static bool TracePellet(Sim sim, CombatantState shooter, Vector3 origin, Vector3 dir,
                                    WeaponDef weapon, int rewindTick, out CombatantHit hit, out Vector3 endPoint,
                                    out bool hitWorld)
    {
        float combatantMax = weapon.Range;
        hitWorld = sim.World.Raycast(origin, dir, weapon.Range, out float wallT, out _);
        if (hitWorld) combatantMax = wallT;

        bool hitC = TraceCombatants(sim, shooter, origin, dir, combatantMax, rewindTick, out hit);
        endPoint = origin + dir * (hitC ? hit.Distance : combatantMax);
        return hitC;
    }

    /// <summary>
    /// Combatant pass. Every other alive body whose sphere the segment reaches is tested against
    /// its full 7-box set at the pose at the rewound tick; the nearest box crossing wins.
    /// </summary>
    public static bool TraceCombatants(Sim sim, CombatantState shooter, Vector3 origin, Vector3 dir,
                                       float maxDist, int rewindTick, out CombatantHit best)
    {
        best = default;
        best.Distance = maxDist;
        bool found = false;

        for (int i = 0; i < sim.Combatants.Count; i++)
        {
            CombatantState other = sim.Combatants[i];
            if (other == shooter) continue;          // you cannot hit yourself
            if (!other.Present) continue;            // not in play
            if (Damage.IsFriendly(sim.Config, shooter, other)) continue;
            if (!RewoundPose(sim, other, rewindTick, out Pose pose)) continue;

            Vector3 sphereCenter = pose.Feet + new Vector3(0f, 0.9f * pose.HeightScale, 0f);
            if (!RaySphere(origin, dir, sphereCenter, 1.3f /* capsule reach */, best.Distance)) continue;

            Hitboxes.Fill(in pose, Scratch);
            for (int h = 0; h < Hitboxes.Count; h++)
            {
                if (!CollisionWorld.RayBox(in Scratch[h].Box, origin, dir, best.Distance, out float t, out _)) continue;
                if (t >= best.Distance) continue;
                best.Distance = t;
                best.Victim = other;
                best.Part = Scratch[h].Part;
                found = true;
            }
        }
        return found;
    }

    private static readonly Hitbox[] Scratch = Hitboxes.Create();

    public struct CombatantHit
    {
        public CombatantState Victim;
        public BodyPart Part;
        public float Distance;
    }

    /// <summary>
    /// A combatant's pose at the rewound tick; the live pose if the rewound tick is not in the past
    /// or history has none for it. Untargetable combatants have no pose. Returns whether the pose is alive.
    /// </summary>
    private static bool RewoundPose(Sim sim, CombatantState other, int rewindTick, out Pose pose)
    {
        if (!other.Targetable)                                        // no boxes
        {
            pose = default;
            return false;
        }
        if (rewindTick >= sim.Tick || !sim.History.TryGet(other.Id, rewindTick, out pose))
            pose = Hitboxes.PoseOf(other, sim.Config, sim.Tick);
        return pose.Alive;
    }

    /// <summary>Ray/sphere: nearest entry distance into the sphere, clipped to maxDist.</summary>
    private static bool RaySphere(Vector3 origin, Vector3 dir, Vector3 center, float radius, float maxDist)
    {
        Vector3 m = origin - center;
        float b = Vector3.Dot(m, dir);
        float c = Vector3.Dot(m, m) - radius * radius;
        if (c > 0f && b > 0f) return false;                       // behind and diverging
        float disc = b * b - c;
        if (disc < 0f) return false;
        float t = -b - MathF.Sqrt(disc);
        if (t < 0f) t = 0f;                                       // origin inside the sphere
        return t <= maxDist;
    }

    /// <summary>
    /// The melee vertical reach test, isolated so it is testable: the gap between the two bodies'
    /// vertical extents, allowed up to <see cref="MeleeVerticalReach"/>.
    /// </summary>
    public static bool MeleeVerticalInReach(float attackerFeetY, float attackerHeight,
                                            float victimFeetY, float victimHeight)
    {
        // gap between the vertical extents (0 or less while they overlap); allowed up to the reach.
        float gap = MathF.Max(victimFeetY - (attackerFeetY + attackerHeight),
                              attackerFeetY - (victimFeetY + victimHeight));
        return gap <= MeleeVerticalReach;
    }

    /// <summary>
    /// Melee: the weapon's horizontal cone from the yaw-forward and its range, nearest
    /// non-friendly alive victim with line of sight. Consumes no RNG.
    /// </summary>
    public static bool Melee(Sim sim, CombatantState attacker, WeaponDef weapon)
    {
        GameConfig cfg = sim.Config;
        int rewindTick = sim.RewindTickFor(attacker.ViewLag);         // attacker is never rewound
        Vector3 eye = attacker.EyePosition(cfg);
        Vector3 forward = SimMath.Flat(SimMath.DirectionFromAngles(attacker.Yaw, 0f));
        float cosHalf = MathF.Cos(weapon.MeleeAngle * 0.5f * SimMath.Deg2Rad);

        CombatantState victim = null;
        Vector3 victimFeet = Vector3.Zero;
        float bestDist = float.MaxValue;

        for (int i = 0; i < sim.Combatants.Count; i++)
        {
            CombatantState other = sim.Combatants[i];
            if (other == attacker) continue;
            if (!other.Present) continue;            // not in play
            if (Damage.IsFriendly(cfg, attacker, other)) continue;
            if (!RewoundPose(sim, other, rewindTick, out Pose pose)) continue;

            Vector3 c = pose.Feet + new Vector3(0f, cfg.StandHeight * pose.HeightScale * 0.5f, 0f);
            Vector3 to = SimMath.Flat(c - attacker.Position);
            float dist = to.Length();
            float reach = weapon.MeleeRange + cfg.Radius;               // generous by the victim's radius
            if (dist > reach) continue;
            if (dist > 0.0001f && Vector3.Dot(to / dist, forward) < cosHalf) continue;
            // Vertical reach: attacker's body extent [feet, feet+height] vs the victim's
            // [feet, feet+scaled stand height].
            if (!MeleeVerticalInReach(attacker.Position.Y, attacker.Height(cfg), pose.Feet.Y,
                                      cfg.StandHeight * pose.HeightScale)) continue;
            if (!sim.World.HasLineOfSight(eye, c)) continue;
            if (dist < bestDist) { bestDist = dist; victim = other; victimFeet = pose.Feet; }
        }

        if (victim == null) return false;
        if (sim.ResultFinal) return false;
        var result = Damage.Apply(cfg, attacker, victim, weapon.MeleeDamage, sim.Time);
        EmitHit(sim, attacker, victim, BodyPart.UpperTorso, result, victimFeet, eye, WeaponDefs.IndexOf(weapon.Id));
        return true;
    }

    /// <summary>Hit/death fan-out for shots and melee: the hit slot is 0, the death slot the
    /// attacker's active slot (-1 without an attacker).</summary>
    private static void EmitHit(Sim sim, CombatantState attacker, CombatantState victim, BodyPart part,
                                HitResult result, Vector3 point, Vector3 eye, int gun)
        => EmitDamageEvents(sim, attacker, victim, part, result, point,
            hitSlot: 0, deathSlot: attacker != null ? attacker.CurrentSlot : -1, origin: eye, gun);

    /// <summary>The shared hit+death+score+drop fan-out (call sites pass their own hitSlot/deathSlot):
    ///   • pushes the Hit (part-tagged; Protected/Teammate echoed) and, on a fatal hit, scores the kill,
    ///     pushes ONE Death, counts the killstreak, clears the victim's old dropped weapons, drops the
    ///     victim's weapon and the kill tag;
    ///   • <paramref name="gun"/>: the hit/death weapon, -1 unresolved;
    ///   • <paramref name="origin"/>: the death event's origin — attacker eye or blast centre.</summary>
    internal static void EmitDamageEvents(Sim sim, CombatantState attacker, CombatantState victim,
                                          BodyPart part, HitResult result, Vector3 point,
                                          int hitSlot, int deathSlot, Vector3 origin, int gun)
    {
        int shooterId = attacker != null ? attacker.Id : -1;
        bool pro = Damage.IsSpawnProtected(sim.Config, attacker, victim, sim.Time);
        bool tm = Damage.AreTeammates(attacker, victim);
        sim.Events.Add(new SimEvent
        {
            Kind = SimEventKind.Hit, Actor = shooterId, Target = victim.Id, Part = part,
            Damage = result.RawDamage, Killed = result.Killed, Headshot = part == BodyPart.Head,
            Protected = pro, Teammate = tm, Point = point, Slot = hitSlot, Weapon = gun,
        });
        if (result.Killed)
        {
            Score(sim, attacker, victim, part, deathSlot == GrenadeSlot);
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.Death, Actor = shooterId, Target = victim.Id, Part = part,
                Headshot = part == BodyPart.Head, Teammate = tm, Origin = origin,
                Point = victim.Position, Slot = deathSlot, Weapon = gun,
            });
            Killstreaks.CountKill(sim, attacker, victim, deathSlot);
            // Clear BEFORE Drop so the victim's old pile never survives.
            DroppedWeapons.ClearOwnedBy(sim, victim.Id);
            DroppedWeapons.Drop(sim, victim);
            KillTags.Drop(sim, attacker, victim);
        }
    }

    /// <summary>Points for a kill: kill = ScoreKill; a grenade kill additionally ScoreGrenadeKill,
    /// otherwise a head kill additionally ScoreHeadshot. Each distinct non-friendly recent attacker
    /// within <see cref="GameConfig.AssistWindow"/> gets an assist (+ScoreAssist). The victim's
    /// recent-attacker list is cleared afterwards.</summary>
    private static void Score(Sim sim, CombatantState attacker, CombatantState victim, BodyPart part,
                              bool grenade)
    {
        GameConfig cfg = sim.Config;
        if (attacker != null && attacker.Id != victim.Id && !Damage.AreTeammates(attacker, victim))
        {
            int pts = cfg.ScoreKill;
            if (grenade)
            {
                pts += cfg.ScoreGrenadeKill;
                attacker.GrenadeKills++;
            }
            else if (part == BodyPart.Head) { pts += cfg.ScoreHeadshot; attacker.HeadshotKills++; }
            attacker.Score += pts;

            int tick = Damage.TickOf(cfg, sim.Time);
            for (int k = 0; k < RecentAttackerSlots; k++)
            {
                int aid = victim.RecentAttackerId[k];
                if (aid < 0 || aid == attacker.Id) continue;
                float age = (tick - victim.RecentAttackerTick[k]) * cfg.TickDt;
                if (age < 0f || age > cfg.AssistWindow) continue;
                if (aid >= sim.Combatants.Count) continue;
                CombatantState helper = sim.Combatants[aid];
                if (helper == null || !helper.Present) continue;        // departed
                if (Damage.AreTeammates(helper, victim)) continue;      // defensive
                helper.Assists++;
                helper.Score += cfg.ScoreAssist;
            }
        }
        for (int k = 0; k < RecentAttackerSlots; k++)
        {
            victim.RecentAttackerId[k] = -1;
            victim.RecentAttackerTick[k] = -1;
        }
        victim.RecentAttackerNext = 0;
    }
}
