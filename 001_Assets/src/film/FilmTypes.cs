using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One take of the trailer: what drives it, where, for how long, and how the camera and
    /// the menu cursor behave in it.
    /// </summary>
    [Serializable]
    public sealed class FilmShot
    {
        /// <summary>What drives the take, and so what it may assume exists.</summary>
        public const string KindFly = "fly";
        public const string KindPlayer = "player";
        public const string KindFollow = "follow";

        /// <summary>Moves the trailer cursor over the title menu. See <see cref="FilmMenuCursor"/>.</summary>
        public const string KindMenu = "menu";
        /// <summary>A match-end take: the killcam.</summary>
        public const string KindKillcam = "killcam";
        /// <summary>A match-end take: the end screen.</summary>
        public const string KindEndscreen = "endscreen";

        /// <summary>The take's name.</summary>
        public string Name;
        /// <summary>What happens in the take.</summary>
        public string Kind = "fly";
        /// <summary>The map to take it on.</summary>
        public string Map = "shipment";
        /// <summary>Free-for-all or team.</summary>
        public string Mode = "ffa";
        /// <summary>And how many bots to put in it, beside the host.</summary>
        public int Bots = 9;
        /// <summary>Whose loadout the host plays.</summary>
        public string Class = "assault";

        /// <summary>
        /// How long the take plays. Kept separate from <see cref="Seconds"/>: on a cut the movie
        /// keeps only <see cref="KeepLength"/> of them, but the playback still runs to here.
        ///
        /// Fly takes, and takes where this is not longer than <see cref="Seconds"/>, play <see cref="Seconds"/>.
        /// </summary>
        public float TakeSeconds = 0f;
        /// <summary>How long the kept movie is.</summary>
        public float Seconds = 6f;
        /// <summary>Seconds of warmup before the take.</summary>
        public float Warmup = 4f;
        /// <summary>Whether the HUD is in the frame at all.</summary>
        public bool Hud = false;
        /// <summary>The camera's field of view.</summary>
        public float Fov = 80f;
        /// <summary>Whether the take loops.</summary>
        public bool Loop = false;

        public int TrailerOrder;
        public FilmWaypoint[] Path;
        public bool Ads;
        public bool Flash;
        public int KillLimit;
        public float MatchSeconds;
        public int BotSeed;
        public bool RequireWin;
        public float HoldAfterReveal;
        public int CareerXp;
        /// <summary>The places the menu cursor goes over.</summary>
        public string[] Hover;
        public float HoverSeconds;
        public float CursorMoveSeconds;
        /// <summary>When the menu cursor appears, in shot seconds.</summary>
        public float CursorInSeconds;

        /// <summary>The bot the camera follows, in a <see cref="KindFollow"/> take.</summary>
        public int FollowBot = 1;
        /// <summary>Where to stand, behind the target and up.</summary>
        public Vector3 FollowOffset = new Vector3(0.8f, 1.9f, -3.2f);
        /// <summary>How far ahead of them the view aims.</summary>
        public float FollowLookAhead = 8f;
        /// <summary>Height of the point looked at.</summary>
        public float FollowLookHeight = 1.4f;
        public float AimRange = 55f;
        /// <summary>A difficulty keyword for the bots; empty for none.</summary>
        public string Difficulty = "";

        /// <summary>Whether the take films interface: the menu or a match end.</summary>
        public bool IsUiTake()
        {
            return Kind == KindMenu || Kind == KindKillcam || Kind == KindEndscreen;
        }

        /// <summary>Whether the take films the end of a match.</summary>
        public bool IsMatchEndTake()
        {
            return Kind == KindKillcam || Kind == KindEndscreen;
        }

        /// <summary>Whether the take drives the player.</summary>
        public bool DrivesPlayer()
        {
            return Kind == KindPlayer || IsMatchEndTake();
        }

        /// <summary>How long the take plays.</summary>
        public float TakeLength()
        {
            if (Kind == KindFly) return Seconds;
            return TakeSeconds > Seconds ? TakeSeconds : Seconds;
        }

        /// <summary>How long the kept movie is.</summary>
        public float KeepLength()
        {
            return Seconds;
        }

        /// <summary>Whether the take plays longer than it keeps.</summary>
        public bool IsCut()
        {
            return TakeLength() > KeepLength();
        }
    }
}
