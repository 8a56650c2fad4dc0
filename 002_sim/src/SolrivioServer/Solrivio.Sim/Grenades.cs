namespace Solrivio.Sim;

/// <summary>A blast's damage profile: centre/edge damage, radius, falloff shape, partial cover and
/// whether it hurts its owner.</summary>
public struct BlastProfile
{
    public float DamageCentre;
    public float DamageEdge;
    public float Radius;
    public float FalloffPower;
    public float PartialCover;
    public bool HurtsOwner;

    /// <summary>The Frag profile: all authored via <see cref="GameConfig"/> FragDamageCentre/Edge ·
    /// FragRadius · FragFalloffPower · FragPartialCover; HurtsOwner.</summary>
    public static BlastProfile Frag(GameConfig cfg) => new()
    {
        DamageCentre = cfg.FragDamageCentre,
        DamageEdge = cfg.FragDamageEdge,
        Radius = cfg.FragRadius,
        FalloffPower = cfg.FragFalloffPower,
        PartialCover = cfg.FragPartialCover,
        HurtsOwner = true,
    };

    /// <summary>No-wall blast damage at distance <paramref name="d"/> — the pure equation:
    /// edge-floored, edge=centre → flat; d > Radius → 0.</summary>
    public float DamageAt(float d)
    {
        float radius = System.MathF.Max(Radius, 0.001f);
        if (d > radius) return 0f;
        float linear = 1f - System.MathF.Max(d, 0f) / radius;
        float power = FalloffPower;
        float shaped = (power == 1f || power <= 0f) ? linear : System.MathF.Pow(linear, power);
        return DamageEdge + (DamageCentre - DamageEdge) * shaped;
    }
}
