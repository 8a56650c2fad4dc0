using System.Numerics;

namespace Solrivio.Sim;

/// <summary>
/// Reload timing: the length of the current reload or shell stage, and the
/// progress and bar fill the HUD draws from it.
///
/// <para>Nothing is cached: every call re-resolves from the weapon def and
/// the phase end time.</para>
/// </summary>
public static class ReloadTimeline
{
    /// <summary>Clamps the bar denominator away from zero; a zeroed
    /// stage timer would otherwise write NaN progress.</summary>
    public const float MinDuration = 0.01f;

    /// <summary>
    /// The base seconds of one shell-reload stage; zero for no weapon or no stage.
    /// </summary>
    public static float StageSeconds(WeaponDef w, ReloadStage stage) => w == null ? 0f : stage switch
    {
        ReloadStage.Open => w.ShellOpen,
        ReloadStage.Insert => w.ShellInsert,
        ReloadStage.Close => w.ShellClose,
        ReloadStage.Pump => w.ShellPump,
        _ => 0f,
    };

    /// <summary>The length of the current reload step, re-resolved from the weapon
    /// def every call: the shell stage under way for a shell reload, otherwise the
    /// empty or the tactical reload. Never below <see cref="MinDuration"/>.
    /// </summary>
    public static float Duration(WeaponDef w, CombatantState s)
    {
        if (w == null || s == null)
            return MinDuration;
        float configured = w.ShellReload && s.ReloadStage != ReloadStage.None
        ? StageSeconds(w, s.ReloadStage)
        : s.ReloadWasEmpty ? w.ReloadEmpty : w.ReloadTactical;
        return configured > MinDuration ? configured : MinDuration;
    }

    /// <summary>0..1 progress through the current step (the shell stage, or the
    /// whole reload); 0 outside a reload.</summary>
    public static float StageProgress(WeaponDef w, CombatantState s, float now)
    {
        if (w == null || s == null || s.Phase != WeaponPhase.Reloading)
            return 0f;
        float t = 1f - (s.PhaseEndTime - now) / Duration(w, s);
        return t < 0f ? 0f : t > 1f ? 1f : t;
    }

    /// <summary>1 at the start of a reload, falling to 0 as it completes; 0 outside
    /// a reload.
    ///
    /// <para>A shell reload falls round by round against a basis of capacity plus
    /// one: each round counts as its insert stage runs, and the close (plus the pump
    /// after an empty reload) covers the last part.</para>
    /// </summary>
    public static float BarFill(WeaponDef w, CombatantState s, float now)
    {
        if (w == null || s == null || s.Phase != WeaponPhase.Reloading)
            return 0f;
        if (!w.ShellReload || s.ReloadStage == ReloadStage.None)
            return 1f - StageProgress(w, s, now);
        float cap = w.Capacity(!s.ReloadWasEmpty);
        if (cap < 1f) cap = 1f;
        float basis = cap + 1f, banked;
        if (s.ReloadStage == ReloadStage.Insert)
            banked = s.CurrentWeapon.Rounds + StageProgress(w, s, now);
        else if (s.ReloadStage == ReloadStage.Open)
            banked = s.CurrentWeapon.Rounds;
        else // close (+ pump)
        {
            float tail = w.ShellClose + (s.ReloadWasEmpty ? w.ShellPump : 0f);
            float left = s.PhaseEndTime - now;
            if (s.ReloadStage == ReloadStage.Close && s.ReloadWasEmpty) left += w.ShellPump;
            if (left < 0f) left = 0f;
            float part = tail > MinDuration ? 1f - left / tail : 1f;
            banked = cap + (part < 0f ? 0f : part > 1f ? 1f : part);
        }
        float f = 1f - banked / basis;
        return f < 0f ? 0f : f > 1f ? 1f : f;
    }
}
