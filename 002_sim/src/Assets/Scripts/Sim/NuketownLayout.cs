/*
 * Adds one compile-time navigation agent radius constant to the partial layout class.
 */
namespace Solrivio.Sim
{
    public static partial class NuketownLayout
    {
        /// <summary>
        /// Being const, the value is copied into each assembly that reads it when that assembly
        /// compiles.
        /// </summary>
        public const float NavAgentRadius = 0.4f;
    }
}
