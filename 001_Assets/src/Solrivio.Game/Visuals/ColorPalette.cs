/*
 * Holds the game's shared colour tables and picks colours by index, by body id or by team. Get
 * guards indices into the main set. Body wraps any id into a twelve-entry list drawn from the main
 * set, the body-only set and one extra colour. Team either falls back to Body for free-for-all or
 * picks between two shades per team, deferring to ColourVision for team order and red-green mode.
 */
using UnityEngine;

namespace Solrivio.Game;

public static class Palette
{
    // One set the game draws from.
    public static readonly Color[] Colors = {
        new(0.62f, 0.6f, 0.56f), new(0.45f, 0.47f, 0.5f), new(0.8f, 0.14f, 0.12f), new(0.12f, 0.32f, 0.7f),
        new(0.16f, 0.56f, 0.24f), new(0.92f, 0.44f, 0.05f), new(0.58f, 0.44f, 0.26f), new(0.62f, 0.32f, 0.16f),
        new(0.94f, 0.87f, 0.72f), new(0.12f, 0.12f, 0.14f), new(0.9f, 0.85f, 0.3f), new(0.35f, 0.75f, 0.85f),
        new(0.75f, 0.35f, 0.75f), new(0.95f, 0.95f, 0.95f), new(0.3f, 0.3f, 0.32f), new(0.55f, 0.8f, 0.4f),
        new(0.38f, 0.41f, 0.39f), new(0.95f, 0.82f, 0.3f), new(0.6f, 0.84f, 0.76f), new(0.36f, 0.34f, 0.32f),
        new(0.4f, 0.56f, 0.24f), new(0.27f, 0.27f, 0.29f), new(0.9f, 0.9f, 0.86f), new(0.97f, 0.78f, 0.1f),
        new(0.76f, 0.14f, 0.1f), new(0.5f, 0.34f, 0.22f), new(0.62f, 0.78f, 0.88f), new(0.86f, 0.82f, 0.72f),
        new(0.4f, 0.42f, 0.38f), new(0.55f, 0.57f, 0.58f), new(0.72f, 0.74f, 0.76f), new(0.95f, 0.75f, 0.1f),
        new(0.93f, 0.93f, 0.9f), new(0.3f, 0.45f, 0.3f), new(0.55f, 0.55f, 0.52f), new(0.18f, 0.28f, 0.34f),
        new(0.33f, 0.31f, 0.29f), new(0.72f, 0.6f, 0.4f), new(0.55f, 0.3f, 0.22f), new(0.55f, 0.6f, 0.3f),
        new(0.7f, 0.68f, 0.64f), new(0.74f, 0.36f, 0.33f), new(0.46f, 0.52f, 0.45f), new(0.88f, 0.84f, 0.71f),
        new(0.31f, 0.32f, 0.33f), new(0.9f, 0.9f, 0.86f), new(0.92f, 0.74f, 0.16f), new(0.4f, 0.68f, 0.75f),
        new(0.54f, 0.38f, 0.27f), new(0.6f, 0.3f, 0.2f), new(0.4f, 0.5f, 0.7f), new(0.82f, 0.16f, 0.13f),
        new(0.93f, 0.46f, 0.08f), new(0.18f, 0.58f, 0.28f), new(0.14f, 0.36f, 0.72f), new(0.86f, 0.82f, 0.72f),
        new(0.55f, 0.55f, 0.52f), new(0.92f, 0.74f, 0.16f), new(0.94f, 0.72f, 0.16f), new(0.88f, 0.86f, 0.79f),
        new(0.74f, 0.14f, 0.11f), new(0.25f, 0.4f, 0.17f), new(0.8f, 0.7f, 0.53f), new(0.88f, 0.66f, 0.63f),
        new(0.88f, 0.83f, 0.7f), new(0.64f, 0.42f, 0.24f), new(0.5f, 0.11f, 0.12f), new(0.95f, 0.93f, 0.86f),
        new(0.44f, 0.62f, 0.48f), new(0.9f, 0.78f, 0.66f), new(0.84f, 0.82f, 0.78f), new(0.84f, 0.93f, 0.98f),
        new(0.8f, 0.81f, 0.82f), new(0.62f, 0.5f, 0.38f),
    };

    // Scene and UI canvas.
    public static readonly Color Sky = new(0.62f, 0.78f, 0.92f);
    public static readonly Color Fog = new(0.70f, 0.78f, 0.86f);
    public static readonly Color Ambient = new(0.44f, 0.47f, 0.54f);

    // Colours used only for bodies.
    public static readonly Color[] BodyOnly = {
        new(0.1f, 0.95f, 0.8f),
        new(0.5f, 0.1f, 0.85f),
        new(1f, 0.4f, 0.62f),
        new(0.75f, 0.55f, 0f),
        new(0.62f, 0.04f, 0.36f),
    };

    public static readonly Color TeamRed = new(1f, 0.12f, 0.52f);
    public static readonly Color BodyLilac = new(1f, 0.68f, 1f);
    /// <summary>
    /// This list is built from Colors and BodyOnly, so it must stay below them: static field
    /// initialisers run in textual order, and moving it above them would read arrays that are still
    /// null.
    /// </summary>
    private static readonly Color[] BodyColors = { Colors[10], Colors[11], Colors[12], Colors[15],
        Colors[5], BodyOnly[4], Colors[3], BodyLilac, BodyOnly[0], BodyOnly[1], BodyOnly[2], BodyOnly[3] };

    /// <summary>
    /// This is the wrap length Body uses, so ids 0 to count minus one each get a separate entry
    /// before the list repeats.
    /// </summary>
    public static int BodyColorCount => BodyColors.Length;

    public static Color Get(int index)
    {
        // Out-of-range indices, negative ones included, fall back to the first entry instead of
        // throwing; Get(-1) and Get(Colors.Length) both return Colors[0].
        if (index < 0 || index >= Colors.Length) return Colors[0];
        return Colors[index];
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, hence the second modulo: id -1 gives -1 % 12 = -1, then
    /// 11 % 12 = 11; id 13 gives 1.
    /// </summary>
    public static Color Body(int combatantId) => BodyColors[((combatantId % BodyColors.Length) + BodyColors.Length) % BodyColors.Length];

    /// <summary>Shade roots: the id whose team tint is the team's plain hue.</summary>
    public static class Roots
    {
        /// <summary>
        /// With bit 1 clear, Team(team) always yields the plain shade.
        /// </summary>
        public const int Base = 0;
    }

    /// <summary>The team's plain hue.</summary>
    public static Color Team(int team) => Team(team, Roots.Base);

    /// <summary>Team tint: the team's hue, shaded by the body's id so team members stay distinct.
    /// Team&lt;0 is free-for-all: plain body color.</summary>
    public static Color Team(int team, int combatantId)
    {
        if (team < 0) return Body(combatantId);
        // Bit 1 of the id picks the shade, so ids alternate in pairs: 0 and 1 get the plain shade,
        // 2 and 3 the other, 4 and 5 the plain one again.
        var plain = ((combatantId >> 1) & 1) == 0;
        // Only the team that ColourVision.ViewTeam maps to 0 wears Colors[3] or Colors[11]; every
        // other team falls through.
        if (ColourVision.ViewTeam(team) == 0) return plain ? Colors[3] : Colors[11];
        // Under a red-green vision form the opponent wears the separated warm colour instead.
        if (ColourVision.RedGreen) return ColourVision.RedGreenWarm;
        // The remaining teams take Colors[5] or TeamRed by the same pair rule.
        return plain ? Colors[5] : TeamRed;
    }
}
