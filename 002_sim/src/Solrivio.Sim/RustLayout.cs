namespace Solrivio.Sim;

/// <summary>
/// Shared layout constants that must stay in sync with the Rust sim host.
/// </summary>
public static partial class RustLayout
{
    /// <summary>
    /// NavMesh agent radius in metres.
    /// </summary>
    public const float NavAgentRadius = 0.4f;
}
