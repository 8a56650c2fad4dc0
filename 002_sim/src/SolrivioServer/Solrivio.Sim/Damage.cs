using System;

namespace Solrivio.Sim;

/// <summary>
/// Health, armor, death and regeneration. Every hit — bullet, blade, blast, strike or the out-of-map
/// plane — lands through <see cref="Apply"/>, which also keeps the kill/death counts and the assist window.
/// </summary>
public static class Damage
{
    /// <summary>
    /// Deal <paramref name="damage"/> to <paramref name="victim"/>. A teammate without friendly fire and a
    /// spawn-protected victim take nothing. Armor soaks <see cref="GameConfig.ArmorAbsorb"/> of the hit while
    /// it lasts. A fatal hit counts the death, the attacker's kill (never for a teammate or oneself),
    /// ends the life's streak count and sets the respawn time. <paramref name="attacker"/> may be null
    /// (the world).
    /// </summary>
    public static HitResult Apply(GameConfig cfg, CombatantState attacker, CombatantState victim, float damage, float time)
    {
        var result = default(HitResult);
        if (victim == null || !victim.Alive || !victim.Present || !(damage > 0f)) return result;
        bool other = attacker != null && attacker != victim;
        if (other && IsFriendly(cfg, attacker, victim)) return result;
        if (IsSpawnProtected(cfg, attacker, victim, time)) return result;

        float toHealth = damage;
        if (victim.Armor > 0f)
        {
            float absorbed = MathF.Min(victim.Armor, damage * cfg.ArmorAbsorb);
            victim.Armor -= absorbed;
            toHealth -= absorbed;
        }
        victim.Health -= toHealth;
        victim.LastDamageTime = time;
        result.RawDamage = damage;

        bool teammate = AreTeammates(attacker, victim);
        if (other && !teammate) NoteAttacker(cfg, attacker, victim, time);

        if (victim.Health > 0f) return result;
        result.Killed = true;
        victim.Health = 0f;
        victim.Alive = false;
        victim.Deaths++;
        victim.RespawnAt = time + RespawnDelayOf(cfg);
        victim.CookStart = -1f;
        victim.Sprinting = false;
        victim.LifeKills = 0;
        if (!cfg.StreaksSurviveDeath) victim.StreaksHeld = 0;
        if (other && !teammate) attacker.Kills++;
        return result;
    }

    /// <summary>Remember the attacker for the assist window: the last enemy to land a hit, plus a small
    /// ring of distinct recent attackers stamped with the hit tick.</summary>
    private static void NoteAttacker(GameConfig cfg, CombatantState attacker, CombatantState victim, float time)
    {
        victim.LastAttackerId = attacker.Id;
        int tick = TickOf(cfg, time);
        for (int k = 0; k < CombatantState.RecentAttackerSlots; k++)
        {
            if (victim.RecentAttackerId[k] != attacker.Id) continue;
            victim.RecentAttackerTick[k] = tick;
            return;
        }
        int slot = victim.RecentAttackerNext % CombatantState.RecentAttackerSlots;
        victim.RecentAttackerId[slot] = attacker.Id;
        victim.RecentAttackerTick[slot] = tick;
        victim.RecentAttackerNext = (slot + 1) % CombatantState.RecentAttackerSlots;
    }

    /// <summary>Health comes back after <see cref="GameConfig.RegenDelay"/> without damage, filling from
    /// empty to full over <see cref="GameConfig.RegenTime"/>.</summary>
    public static void Regen(GameConfig cfg, CombatantState s, float time, float dt)
    {
        if (!cfg.RegenEnabled || s == null || !s.Alive) return;
        if (s.Health >= cfg.MaxHealth) return;
        if (time - s.LastDamageTime < cfg.RegenDelay) return;
        float rate = cfg.RegenTime > 0f ? cfg.MaxHealth / cfg.RegenTime : cfg.MaxHealth / dt;
        s.Health = MathF.Min(cfg.MaxHealth, s.Health + rate * dt);
    }

    /// <summary>Two different seats on the same team (no team in free-for-all).</summary>
    public static bool AreTeammates(CombatantState a, CombatantState b)
        => a != null && b != null && a != b && a.Team >= 0 && a.Team == b.Team;

    /// <summary>A teammate while friendly fire is off: shots pass, blasts and blades spare them.</summary>
    public static bool IsFriendly(GameConfig cfg, CombatantState a, CombatantState b)
        => AreTeammates(a, b) && (cfg == null || !cfg.FriendlyFire);

    /// <summary>Fresh from a spawn and not yet fired: for <see cref="GameConfig.SpawnProtection"/> seconds.</summary>
    public static bool HasSpawnProtection(GameConfig cfg, CombatantState s, float time)
        => SpawnProtectionLeft(cfg, s, time) > 0f;

    /// <summary>Seconds of spawn protection left, 0 when none.</summary>
    public static float SpawnProtectionLeft(GameConfig cfg, CombatantState s, float time)
    {
        if (cfg == null || s == null || !s.Alive || s.FiredSinceSpawn || s.LastSpawnTime <= 0f) return 0f;
        float left = cfg.SpawnProtection - (time - s.LastSpawnTime);
        return left > 0f ? left : 0f;
    }

    /// <summary>Whether the hit from <paramref name="attacker"/> is blocked by the victim's spawn protection.
    /// The world (null attacker) and one's own blast are never blocked.</summary>
    public static bool IsSpawnProtected(GameConfig cfg, CombatantState attacker, CombatantState victim, float time)
        => attacker != null && attacker != victim && HasSpawnProtection(cfg, victim, time);

    /// <summary>Seconds from a death to the automatic respawn.</summary>
    public static float RespawnDelayOf(GameConfig cfg) => cfg.RespawnDelay;

    /// <summary>The tick a sim time falls on.</summary>
    public static int TickOf(GameConfig cfg, float time) => (int)MathF.Round(time * cfg.TickRate);
}
