using System;
using System.Numerics;

namespace Solrivio.Sim;

/// <summary>
/// How a shooter's kick goes back: the remaining pitch and yaw offset is pulled
/// back to rest every step, either axis by axis or, when the config asks for it,
/// along the path the kick climbed.
/// </summary>
public static class RecoilRecovery
{
    /// <summary>The shooter's recovery rate at this moment and offset: reduced while
    /// the weapon is still firing, and, for a weapon with a return rate, at least
    /// proportional to the remaining offset.</summary>
    public static float Rate(CombatantState s, WeaponDef w, float now, float offset)
    {
        float rate = w.RecoilRecoveryPerSec;
        if (now - s.LastShotTime < w.RecoilRecoveryDelay)
            return rate * w.RecoilRecoveryWhileFiring;
        if (w.RecoilReturnPerSec > 0f)
            return MathF.Max(rate, offset * w.RecoilReturnPerSec);
        return rate;
    }

    /// <summary>
    /// Decays the remaining kick for a step of <paramref name="dt"/> seconds.
    /// See <see cref="Rate"/> for the adaptive rate.
    ///
    /// With RecoilRecoverAlongPath and a kick on both axes, the remainder is
    /// scaled down along its own direction, so the camera backs out along the
    /// line the gun climbed; otherwise each axis moves toward zero on its own.</summary>
    public static void Step(GameConfig cfg, CombatantState s, WeaponDef w, float now, float dt)
    {
        float pitch = s.RecoilPitch;
        float yaw = s.RecoilYaw;
        // A kick on one axis only has no path to follow; it moves straight back.
        bool single = pitch == 0f || yaw == 0f;
        float magnitude = single
            ? MathF.Abs(pitch) + MathF.Abs(yaw)
            : MathF.Sqrt(pitch * pitch + yaw * yaw);
        float distance = Rate(s, w, now, magnitude) * dt;
        if (!cfg.RecoilRecoverAlongPath || single)
        {
            s.RecoilPitch = SimMath.MoveTowards(pitch, 0f, distance);
            s.RecoilYaw = SimMath.MoveTowards(yaw, 0f, distance);
            return;
        }
        // The remaining kick shrinks by the same distance every tick, so the
        // camera returns at a roughly constant angular speed.
        float left = magnitude - distance;
        if (left <= 0f)
        {
            s.RecoilPitch = 0f;
            s.RecoilYaw = 0f;
            return;
        }
        float keep = left / magnitude;
        s.RecoilPitch = pitch * keep;
        s.RecoilYaw = yaw * keep;
    }

    /// <summary>The kick multiplier: ADS blends toward WeaponDef.AdsRecoilMult by
    /// AdsBlend, and crouching multiplies by GameConfig.CrouchRecoilMult on top.</summary>
    public static float KickMult(GameConfig cfg, CombatantState s, WeaponDef w)
    {
        float mult = SimMath.Lerp(1f, w.AdsRecoilMult, s.AdsBlend);
        if (s.IsCrouched)
            mult *= cfg.CrouchRecoilMult;
        return mult;
    }
}
