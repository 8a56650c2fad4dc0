using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The hardcore HUD's piece table: which HUD pieces a hardcore match still draws.
    /// Hardcore takes away the readouts that tell the player more than their eyes do
    /// (minimap, health, ammo, crosshair, the enemy's name); what the match itself says
    /// (score, kill feed, hitmarkers, damage direction, death card, scoreboard) stays.
    /// </summary>
    public static class HudHardcore
    {
        /// <summary>Whether the running match plays with the hardcore HUD (set by Apply).</summary>
        public static bool Active { get; private set; }

        public static bool IsHardcore(GameConfig cfg) => cfg != null && cfg.HardcoreHud;

        public static bool Shows(HudPiece piece, GameConfig cfg) => Shows(piece, IsHardcore(cfg));

        public static bool Shows(HudPiece piece, bool hardcore)
        {
            if (!hardcore) return true;
            switch (piece)
            {
                case HudPiece.Minimap:
                case HudPiece.Health:
                case HudPiece.Ammo:
                case HudPiece.Crosshair:
                case HudPiece.EnemyName:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>Takes the match's rules for the HUD: sets Active and the pieces' own gates.</summary>
        public static bool Apply(GameConfig cfg)
        {
            Active = IsHardcore(cfg);
            HudEnemyName.Enabled = Shows(HudPiece.EnemyName, Active);
            return Active;
        }

        /// <summary>Back to the full HUD once the match's HUD is gone.</summary>
        public static void Clear()
        {
            Active = false;
            HudEnemyName.Enabled = true;
        }
    }
}
