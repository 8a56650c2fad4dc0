using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim;

/// <summary>
/// Carried rounds, the hold-to-cook fuse, frag and flash flight and detonation.
/// A frag and a flash share the trajectory, the bounce and the fuse; only the
/// counter a throw spends and the effect Detonate picks tell them apart.
/// </summary>
public static class ProjectileSim
{
    public const int Capacity = 16;
    /// <summary>Capped so a round wedged between surfaces cannot turn one tick of
    /// flight into unbounded work.</summary>
    private const int MaxSubSteps = 4;
    /// <summary>Pushed off the surface a round struck, along its normal. Generous
    /// next to a float's own error: a grenade against a floor must come to rest
    /// ON top of it, not a hair inside, where the next tick would strike it again.</summary>
    private const float SurfaceSkin = 0.002f;
    /// <summary>How upright a surface must be for a round to be allowed to stop on
    /// it. cos of about 45 degrees: a steeper surface never holds a round at rest.</summary>
    private const float RestNormalY = 0.7f;

    // ------------------- per tick ---------------------------------------

    /// <summary>One tick: every combatant's throw intent, then the flight of every
    /// round not yet at rest, then the fuses counted down.
    /// `commands` is indexed by combatant Id, exactly as in Sim.Step.</summary>
    public static void Update(Sim sim, IReadOnlyList<InputCommand> commands)
    {
        Intent(sim, commands, -1);
        Flight(sim);
        Fuses(sim);
    }

    /// <summary>Only the one predicted combatant's own hand. No-op when this Sim
    /// predicts nobody, so a headless or server-side Step is unchanged.</summary>
    public static void PredictIntent(Sim sim, IReadOnlyList<InputCommand> commands)
    {
        if (sim.PredictOnlyId >= 0) Intent(sim, commands, sim.PredictOnlyId);
    }

    /// <summary>Rounds currently in the air. HUD and tests.</summary>
    public static int ActiveCount(Sim sim)
    {
        var n = 0;
        for (var i = 0; i < sim.Projectiles.Length; i++)
            if (sim.Projectiles[i].Active) n++;
        return n;
    }

    // ------------------- throwing and cooking ---------------------------

    private static void Intent(Sim sim, IReadOnlyList<InputCommand> commands, int only)
    {
        var cfg = sim.Config;
        var now = sim.Time;
        var limited = only >= 0;

        for (var i = 0; i < sim.Combatants.Count; i++)
        {
            var s = sim.Combatants[i];
            if (limited && s.Id != only) continue;
            if (!s.Targetable) continue;
            var cmd = Sim.CommandFor(commands, s);

            // ---- the fuse: pulled on the first frame the button is down ----
            if (s.CookStart < 0f)
            {
                if (PinComesOut(s, cmd)) s.CookStart = now;
            }
            else
            {
                // counted in ticks, so the server and the predicted mirror can
                // never disagree about whether it was still waiting.
                var left = FuseTicks(cfg, cfg.FragFuse - (now - s.CookStart));

                if (left <= 0)
                    CookedOff(sim, s, limited);
                else if (!cmd.IsHeld(Buttons.Lethal) &&
                         TryThrow(sim, s, ProjectileKind.Frag, left, limited))
                    // released: thrown with whatever is left, which can be very
                    // little. That is the risk against holding a frag too long.
                    s.CookStart = -1f;
            }

            // ---- the tactical, and its buffer -------------------------------
            // It throws the instant it can. With a frag cooking it cannot take
            // effect, so it queues, to throw the moment that frag lets go.
            if (s.Alive)
            {
                if (cmd.WasPressed(Buttons.Tactical) && s.Tacticals > 0 && !s.TacticalQueued)
                {
                    s.TacticalQueued = true;
                    s.TacticalQueuedTime = now;
                }

                // while a frag is still being held, the buffer does not run down:
                // it is measured from when the tactical can act, not from the press.
                if (s.TacticalQueued && s.CookStart >= 0f)
                    s.TacticalQueuedTime = now;

                if (s.TacticalQueued)
                {
                    if (s.Tacticals <= 0 || now - s.TacticalQueuedTime > cfg.TacticalBufferSeconds)
                        s.TacticalQueued = false;
                    else if (s.CookStart < 0f &&
                             TryThrow(sim, s, ProjectileKind.Flash, FuseTicks(cfg, cfg.FlashFuse), limited))
                        s.TacticalQueued = false;
                }
            }
        }
    }

    /// <summary>Whether this command would throw a grenade: a cooking frag let go
    /// with its fuse still running, or, with no frag in hand, a tactical pressed now
    /// or still waiting in its buffer. Pure: it judges the state it is handed and
    /// changes nothing.</summary>
    public static bool ThrowWaiting(GameConfig cfg, CombatantState s, in InputCommand cmd, float now)
    {
        var cooking = s.CookStart >= 0f && FuseTicks(cfg, cfg.FragFuse - (now - s.CookStart)) > 0;
        if (cooking && s.Lethals > 0 && !cmd.IsHeld(Buttons.Lethal)) return true;
        if (cooking || PinComesOut(s, cmd)) return false;
        if (s.Tacticals <= 0) return false;
        if (cmd.WasPressed(Buttons.Tactical)) return true;
        return s.TacticalQueued && now - s.TacticalQueuedTime <= cfg.TacticalBufferSeconds;
    }

    /// <summary>Whether the pin comes out on this command: no frag already cooking,
    /// lethals in hand, and the lethal button held or pressed.</summary>
    public static bool PinComesOut(CombatantState s, in InputCommand cmd)
        => s.CookStart < 0f && s.Lethals > 0 && (cmd.IsHeld(Buttons.Lethal) || cmd.WasPressed(Buttons.Lethal));

    /// <summary>The fuse converted into ticks, to the nearest tick.
    /// Floor would drop the final tick whenever the float product lands a hair
    /// under a whole number.</summary>
    private static int FuseTicks(GameConfig cfg, float seconds)
        => (int)MathF.Round(seconds * cfg.TickRate);

    /// <summary>Spends one round of the kind and puts it in the air. A predicted
    /// throw spends the round and plays the throw but spawns nothing; the server's
    /// copy of the round arrives on its own. When every slot is taken, the round
    /// evicted from its slot goes off where it is.</summary>
    private static bool TryThrow(Sim sim, CombatantState s, ProjectileKind kind, int fuseTicks, bool predicted)
    {
        var cfg = sim.Config;
        if (s.Phase != WeaponPhase.Ready && s.Phase != WeaponPhase.Reloading) return false;
        if (kind == ProjectileKind.Frag ? s.Lethals <= 0 : s.Tacticals <= 0) return false;

        WeaponSim.CancelReload(s);
        if (kind == ProjectileKind.Frag) s.Lethals--;
        else s.Tacticals--;
        s.FiredSinceSpawn = true;

        var origin = ReleasePoint(cfg, s);
        var velocity = ThrowVelocity(cfg, s);
        var projectileId = 0;
        if (!predicted)
        {
            var slot = AllocateSlot(sim);
            if (sim.Projectiles[slot].Active)
            {
                var evicted = sim.Projectiles[slot];
                sim.Projectiles[slot].Active = false;
                Detonate(sim, in evicted);
                if (!s.Alive) return true;
            }

            ref var p = ref sim.Projectiles[slot];
            p = default;
            p.Active = true;
            p.Owner = s.Id;
            p.Kind = kind;
            p.Position = origin;
            p.Velocity = velocity;
            p.FuseTicks = fuseTicks < 1 ? 1 : fuseTicks;
            p.SpawnTick = sim.Tick;
            p.Id = sim.NextProjectileId++;
            NudgeOutOfSolids(sim.World, ref p.Position, cfg.GrenadeRadius);
            origin = p.Position;
            projectileId = p.Id;
        }

        s.Phase = WeaponPhase.Throwing;
        s.PhaseEndTime = sim.Time + cfg.ThrowTime;
        sim.Events.Add(new SimEvent
        {
            Kind = SimEventKind.GrenadeThrown,
            Actor = s.Id,
            Target = -1,
            Origin = origin,
            Point = velocity,
            Projectile = projectileId,
            Slot = TagOf(kind),
        });
        return true;
    }

    /// <summary>Held past the end of its fuse: the frag goes off in the hand.
    /// The predicted copy only spends the round.</summary>
    private static void CookedOff(Sim sim, CombatantState s, bool predicted)
    {
        s.FiredSinceSpawn = true;
        if (predicted)
        {
            if (s.Lethals > 0) s.Lethals--;
            s.CookStart = -1f;
            return;
        }

        var p = new Projectile
        {
            Owner = s.Id,
            Kind = ProjectileKind.Frag,
            Position = ReleasePoint(sim.Config, s),
        };
        NudgeOutOfSolids(sim.World, ref p.Position, sim.Config.GrenadeRadius);
        p.SpawnTick = sim.Tick;
        p.Id = sim.NextProjectileId++;
        if (s.Lethals > 0) s.Lethals--;
        s.CookStart = -1f;
        Detonate(sim, in p);
    }

    /// <summary>Where a round leaves the hand: ahead of, right of and below the eye.</summary>
    private static Vector3 ReleasePoint(GameConfig cfg, CombatantState s)
    {
        var forward = SimMath.DirectionFromAngles(s.Yaw, s.Pitch);
        var right = SimMath.DirectionFromAngles(s.Yaw + 90f, 0f);
        return s.EyePosition(cfg) + forward * cfg.ThrowOffsetForward + right * cfg.ThrowOffsetRight
            - new Vector3(0f, cfg.ThrowOffsetDown, 0f);
    }

    /// <summary>The aim lofted a little, plus part of the thrower's flat velocity.</summary>
    private static Vector3 ThrowVelocity(GameConfig cfg, CombatantState s)
    {
        var pitch = SimMath.Clamp(s.Pitch + cfg.ThrowLoftDeg, -cfg.MaxPitch, cfg.MaxPitch);
        return SimMath.DirectionFromAngles(s.Yaw, pitch) * cfg.ThrowSpeed
            + SimMath.Flat(s.Velocity) * cfg.ThrowInheritVelocity;
    }

    // ------------------- flight -----------------------------------------

    private static void Flight(Sim sim)
    {
        var cfg = sim.Config;
        var dt = sim.Dt;
        var gravity = new Vector3(0f, -cfg.Gravity * dt, 0f);

        for (var i = 0; i < sim.Projectiles.Length; i++)
        {
            ref var p = ref sim.Projectiles[i];
            if (!p.Active || p.Resting) continue;

            p.Velocity += gravity;
            var remaining = dt;
            for (var step = 0; step < MaxSubSteps && remaining > 1e-6f; step++)
            {
                NudgeOutOfSolids(sim.World, ref p.Position, cfg.GrenadeRadius);
                var target = p.Position + p.Velocity * remaining;
                if (!sim.World.SweepPoint(p.Position, target, cfg.GrenadeRadius, out var fraction, out var normal))
                {
                    p.Position = target;
                    break;
                }

                var into = Vector3.Dot(p.Velocity, normal);
                if (into >= 0f)
                {
                    // already moving away from the surface: nothing to bounce off
                    p.Position = target;
                    break;
                }

                var travelled = remaining * fraction;
                p.Position += p.Velocity * travelled + normal * SurfaceSkin;
                remaining -= travelled;

                var normalPart = normal * into;
                var tangentPart = p.Velocity - normalPart;
                p.Velocity = tangentPart * (1f - cfg.GrenadeFriction) - normalPart * cfg.GrenadeRestitution;
                p.Bounces++;

                var impact = -into;
                if (impact > cfg.GrenadeBounceEventSpeed)
                {
                    sim.Events.Add(new SimEvent
                    {
                        Kind = SimEventKind.GrenadeBounced,
                        Actor = p.Owner,
                        Target = -1,
                        Point = p.Position,
                        Projectile = p.Id,
                        Strength = impact,
                        Slot = TagOf(p.Kind),
                    });
                }

                if (p.Bounces >= 2 && normal.Y > RestNormalY && p.Velocity.Length() < cfg.GrenadeRestSpeed)
                {
                    p.Resting = true;
                    p.Velocity = Vector3.Zero;
                    break;
                }
            }
        }
    }

    /// <summary>Pushes a point out of every solid it sits inside (grown by the
    /// radius), along the axis of shallowest depth.</summary>
    private static void NudgeOutOfSolids(CollisionWorld world, ref Vector3 point, float radius)
    {
        var solids = world.Solids;
        for (var i = 0; i < solids.Count; i++)
        {
            var box = solids[i];
            var local = box.ToLocal(point);
            var extentX = box.Half.X + radius;
            var extentY = box.Half.Y + radius;
            var extentZ = box.Half.Z + radius;
            var absX = MathF.Abs(local.X);
            var absY = MathF.Abs(local.Y);
            var absZ = MathF.Abs(local.Z);
            if (absX >= extentX || absY >= extentY || absZ >= extentZ) continue;

            var depthX = extentX - absX;
            var depthY = extentY - absY;
            var depthZ = extentZ - absZ;
            Vector3 push;
            if (depthY <= depthX && depthY <= depthZ)
                push = new Vector3(0f, Sign(local.Y) * (depthY + SurfaceSkin), 0f);
            else if (depthX <= depthZ)
                push = new Vector3(Sign(local.X) * (depthX + SurfaceSkin), 0f, 0f);
            else
                push = new Vector3(0f, 0f, Sign(local.Z) * (depthZ + SurfaceSkin));
            point += box.ToWorldDir(push);
        }
    }

    private static float Sign(float v) => v >= 0f ? 1f : -1f;

    /// <summary>Counts every fuse down, skipping rounds spawned on this tick.</summary>
    private static void Fuses(Sim sim)
    {
        for (var i = 0; i < sim.Projectiles.Length; i++)
        {
            ref var p = ref sim.Projectiles[i];
            if (!p.Active || p.SpawnTick == sim.Tick) continue;
            p.FuseTicks--;
            if (p.FuseTicks <= 0)
            {
                p.Active = false;
                Detonate(sim, in p);
            }
        }
    }

    // ------------------- detonation -------------------------------------

    /// <summary>The explosion event, then the blast for a frag or the blinding
    /// for a flash.</summary>
    private static void Detonate(Sim sim, in Projectile p)
    {
        sim.Events.Add(new SimEvent
        {
            Kind = SimEventKind.GrenadeExploded,
            Actor = p.Owner,
            Target = -1,
            Point = p.Position,
            Projectile = p.Id,
            Slot = TagOf(p.Kind),
        });
        if (p.Kind == ProjectileKind.Frag) Blast(sim, in p);
        else Blind(sim, in p);
    }

    public static float FragDamageAt(GameConfig cfg, float distance)
        => BlastProfile.Frag(cfg).DamageAt(distance);

    /// <summary>The distance within which a frag deals at least <paramref name="health"/>.</summary>
    public static float FragLethalRadius(GameConfig cfg, float health)
    {
        var radius = MathF.Max(cfg.FragRadius, 0.001f);
        if (health <= cfg.FragDamageEdge) return radius;
        if (health > cfg.FragDamageCentre) return 0f;
        var fraction = (health - cfg.FragDamageEdge) / (cfg.FragDamageCentre - cfg.FragDamageEdge);
        var power = cfg.FragFalloffPower;
        var inner = power == 1f || power <= 0f ? fraction : MathF.Pow(fraction, 1f / power);
        return radius * (1f - inner);
    }

    /// <summary>A frag's blast, centred a little above the round unless a ceiling
    /// sits right over it.</summary>
    private static void Blast(Sim sim, in Projectile p)
    {
        var lift = sim.Config.FragBlastLift;
        if (sim.World.Raycast(p.Position, new Vector3(0f, 1f, 0f), lift + SurfaceSkin, out var hitDistance, out _)
            && hitDistance > SurfaceSkin)
            lift = 0f;
        var centre = p.Position + new Vector3(0f, lift, 0f);

        Killstreaks.BlastFromEarlierLife = ThrownInAnEarlierLife(sim, in p);
        try
        {
            var profile = BlastProfile.Frag(sim.Config);
            BlastAt(sim, p.Owner, centre, in profile, TagOf(ProjectileKind.Frag));
        }
        finally
        {
            Killstreaks.BlastFromEarlierLife = false;
        }
    }

    /// <summary>Whether the round left its owner's hand before the owner last spawned.</summary>
    internal static bool ThrownInAnEarlierLife(Sim sim, in Projectile p)
    {
        var owner = OwnerOf(sim, in p);
        var dt = sim.Dt;
        if (owner == null || owner.LastSpawnTime <= 0f || !(dt > 0f)) return false;
        var ticksAlive = (int)MathF.Round((sim.Time - owner.LastSpawnTime) / dt);
        return p.SpawnTick <= sim.Tick - ticksAlive;
    }

    /// <summary>Damages every targetable combatant within the profile's radius,
    /// scaled by how much of them the centre can see. Everyone else is hit first,
    /// the owner last.</summary>
    public static void BlastAt(Sim sim, int owner, Vector3 centre, in BlastProfile profile, int slotTag)
    {
        var cfg = sim.Config;
        var radius = MathF.Max(profile.Radius, 0.001f);
        var attacker = owner >= 0 && owner < sim.Combatants.Count ? sim.Combatants[owner] : null;
        if (sim.ResultFinal) return;

        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 0; i < sim.Combatants.Count; i++)
            {
                var v = sim.Combatants[i];
                if (!v.Targetable) continue;
                var isOwner = attacker != null && v.Id == attacker.Id;
                if (isOwner != (pass == 1)) continue;
                if (isOwner && !profile.HurtsOwner) continue;

                var chest = ChestOf(cfg, v);
                var distance = (chest - centre).Length();
                if (distance > radius) continue;

                var chestSeen = sim.World.HasLineOfSight(centre, chest);
                var eyeSeen = sim.World.HasLineOfSight(centre, v.EyePosition(cfg));
                var cover = chestSeen && eyeSeen ? 1f : chestSeen || eyeSeen ? profile.PartialCover : 0f;
                if (cover <= 0f) continue;

                var damage = profile.DamageAt(distance) * cover;
                var hit = Damage.Apply(cfg, attacker, v, damage, sim.Time);
                if (hit.RawDamage <= 0f) continue;
                Hitscan.EmitDamageEvents(sim, attacker, v, BodyPart.UpperTorso, hit, chest, slotTag, slotTag, centre, -1);
            }
        }
    }

    /// <summary>A flash: strength falls off with distance and with how far the
    /// victim is looking away. A weaker flash never cuts short a stronger one.</summary>
    private static void Blind(Sim sim, in Projectile p)
    {
        var cfg = sim.Config;
        var radius = MathF.Max(cfg.FlashRadius, 0.001f);
        var fullInside = SimMath.Clamp(cfg.FlashFullInside, 0f, radius);
        var owner = OwnerOf(sim, in p);

        for (var i = 0; i < sim.Combatants.Count; i++)
        {
            var v = sim.Combatants[i];
            if (!v.Targetable) continue;
            if (cfg.FlashTeamImmune && Damage.IsFriendly(cfg, owner, v)) continue;

            var eye = v.EyePosition(cfg);
            var toFlash = p.Position - eye;
            var distance = toFlash.Length();
            if (distance > radius || !sim.World.HasLineOfSight(p.Position, eye)) continue;

            var falloff = distance <= fullInside
                ? 1f
                : 1f - (distance - fullInside) / MathF.Max(radius - fullInside, 0.001f);
            var facing = distance < 0.0001f
                ? 1f
                : Vector3.Dot(SimMath.DirectionFromAngles(v.Yaw, v.Pitch), toFlash / distance);
            var fullDot = SimMath.Clamp(cfg.FlashFullDot, 0.01f, 1f);
            var angle = facing >= fullDot
                ? 1f
                : facing >= 0f
                    ? SimMath.Lerp(cfg.FlashSideFactor, 1f, facing / fullDot)
                    : SimMath.Lerp(cfg.FlashSideFactor, cfg.FlashBehindFactor, -facing);
            var strength = SimMath.Clamp01(angle * falloff);
            if (strength <= 0f) continue;

            var ticks = FuseTicks(cfg, cfg.FlashDuration * strength);
            if (ticks < 1 || strength <= v.FlashLevel(sim.Tick)) continue;

            v.FlashPeak = strength;
            v.FlashStartTick = sim.Tick;
            v.FlashEndTick = sim.Tick + ticks;
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.Flashed,
                Actor = p.Owner,
                Target = v.Id,
                Point = p.Position,
                Projectile = p.Id,
                Strength = strength,
                Slot = TagOf(ProjectileKind.Flash),
            });
        }
    }

    private static Vector3 ChestOf(GameConfig cfg, CombatantState v)
        => v.Position + new Vector3(0f, v.Height(cfg) * 0.5f, 0f);

    private static CombatantState OwnerOf(Sim sim, in Projectile p)
    {
        if (p.Owner < 0 || p.Owner >= sim.Combatants.Count) return null;
        return sim.Combatants[p.Owner];
    }

    /// <summary>The weapon slot tag a grenade's events carry: -2 for a frag, -3 for a flash.</summary>
    private static int TagOf(ProjectileKind kind) => kind == ProjectileKind.Frag ? WeaponDefs.LethalTag : WeaponDefs.TacticalTag;

    /// <summary>A free slot; failing that, the oldest round at rest; failing that,
    /// the oldest round of all.</summary>
    private static int AllocateSlot(Sim sim)
    {
        var slots = sim.Projectiles;
        for (var i = 0; i < slots.Length; i++)
            if (!slots[i].Active) return i;

        var best = -1;
        var oldest = int.MaxValue;
        for (var i = 0; i < slots.Length; i++)
        {
            if (slots[i].Resting && slots[i].SpawnTick < oldest)
            {
                oldest = slots[i].SpawnTick;
                best = i;
            }
        }
        if (best >= 0) return best;

        best = 0;
        oldest = slots[0].SpawnTick;
        for (var i = 1; i < slots.Length; i++)
        {
            if (slots[i].SpawnTick < oldest)
            {
                oldest = slots[i].SpawnTick;
                best = i;
            }
        }
        return best;
    }
}
