/*
 * Runs the sparring arena on the Range. A component attached to each Range game runner reads arena
 * markers from the layout and seats up to four bots at their home marks. From three consoles, the
 * local player can change the bot count, change the bot difficulty, and start or end a round by
 * pressing Interact within reach. Each simulation tick it re-homes respawned bots, opens the arena
 * once, feeds deaths into the shared RangeRound and advances it, places a respawned player, then
 * handles console presses; Update only offers the nearest console's prompt. Every seated bot's
 * commands pass through FireMaskSource, which strips attacks while the local player is outside the
 * arena fire mask. A won round adds one to a stored rounds-won counter.
 */
using System.Collections.Generic;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public sealed class RangeBots : MonoBehaviour
    {
        // --- console geometry (Sim units == Unity metres) ------------------

        public const float ConsoleReach = 1.5f; // the one reach rule

        /// <summary>
        /// The counts the bots console steps through in order, wrapping from the last back to 0;
        /// _countIndex indexes this array. It must stay declared before BotsPrompts, because static
        /// initializers run in textual order and BuildBotsPrompts reads its length.
        /// </summary>
        public static readonly int[] BotCounts = { 0, 1, 2, 4 };
        /// <summary>
        /// Tier names in cycle order; the selected name is passed to BotManager.AddBot for each new
        /// bot, upper-cased on signs and matched case-insensitively by DifficultyIndexOf. Declared
        /// before DifficultyPrompts for the same initialization-order reason.
        /// </summary>
        public static readonly string[] Difficulties = { "Easy", "Normal", "Hard", "Veteran" };

        /// <summary>
        /// Built once: BotsPrompts holds one entry per count 0 through BotCounts.Length, so with
        /// four counts it covers 0..4, enough for the largest arena roster of 4.
        /// </summary>
        private static readonly string[] BotsPrompts = BuildBotsPrompts();
        private static readonly string[] DifficultyPrompts = BuildDifficultyPrompts();

        /// <summary>
        /// The index in this array is the console number used by ConsolePrompt and SignText: 0
        /// bots, 1 difficulty, 2 round.
        /// </summary>
        public static readonly string[] SignMarkers = { "sign.arena.bots", "sign.arena.difficulty", "sign.arena.round" };

        /// <summary>
        /// Mutable and static; read only when the arena first opens, where StartCountIndex turns it
        /// into a BotCounts index.
        /// </summary>
        public static int StartBotCount = DefaultStartBotCount;

        /// <summary>
        /// Sight box handed to every bot brain alongside the leash in LeashToArena; only X and Z
        /// are nonzero.
        /// </summary>
        public static readonly Vector3 ArenaSightMin = new Vector3(-48f, 0f, 2f);
        public static readonly Vector3 ArenaSightMax = new Vector3(-23f, 0f, 34f);

        /// <summary>
        /// Bot home markers arena.bot.0 to arena.bot.3 are looked up, and SetArenaBotCount never
        /// seats more bots than homes that were found.
        /// </summary>
        public const int MaxArenaBots = 4;
        /// <summary>
        /// Respawn markers arena.respawn.0 to arena.respawn.2 are looked up; any that are absent
        /// are simply not offered.
        /// </summary>
        public const int MaxArenaRespawns = 3;

        public const string RoundStartPrompt = "F  START A ROUND";
        public const string RoundEndPrompt = "F  END THE ROUND";

        /// <summary>
        /// How long a respawning player is held apart from the bots after landing.
        /// </summary>
        public const float RespawnSettle = 1f;

        /// <summary>
        /// Index into Difficulties, so 1 is Normal.
        /// </summary>
        public const int StartDifficultyIndex = 1;
        public const int DefaultStartBotCount = 2;

        private GameRunner _runner;
        private BotManager _manager;
        /// <summary>
        /// True only after Start subscribed OnTick, so OnDestroy unsubscribes only what it
        /// subscribed.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Set when both bot and difficulty consoles, both leash markers and at least one bot home
        /// were found; without it Start disables the component and no console is in reach.
        /// </summary>
        private bool _haveArena;
        private System.Numerics.Vector3 _botsConsole;
        private System.Numerics.Vector3 _diffConsole;
        /// <summary>
        /// Leash corners converted to Unity space once in ReadMarkers and reused for every seated
        /// bot.
        /// </summary>
        private Vector3 _arenaLeashMin;
        private Vector3 _arenaLeashMax;
        private bool _haveRound;
        private System.Numerics.Vector3 _roundConsole;
        private RangeRound _round;
        /// <summary>
        /// Kept in a field so OnDestroy removes the same delegate instance that Start added.
        /// </summary>
        private System.Action<RangeRoundEnd> _onRoundEnded;
        /// <summary>
        /// The hub is the layout's first spawn point; _settleHub asks PlaceRespawnedPlayer to
        /// recheck a hub placement one tick later.
        /// </summary>
        private bool _haveHub;
        private System.Numerics.Vector3 _hub;
        private float _hubYaw;
        private bool _settleHub;
        /// <summary>
        /// Indexes BotCounts rather than holding a count; the seated count can be lower when fewer
        /// homes exist.
        /// </summary>
        private int _countIndex;
        /// <summary>
        /// Set by the first non-replay tick's call to OpenArena.
        /// </summary>
        private bool _opened;
        /// <summary>
        /// Cached delegate to FireAllowedNow, shared by every bot's FireMaskSource.
        /// </summary>
        private System.Func<bool> _fireAllowed;

        /// <summary>
        /// Parallel lists: _arenaHomes[i] pairs with _arenaYaws[i], and arena slot i is the i-th
        /// home marker found, so a missing marker shifts later slots down.
        /// </summary>
        private readonly List<System.Numerics.Vector3> _arenaHomes = new List<System.Numerics.Vector3>();
        private readonly List<float> _arenaYaws = new List<float>();
        /// <summary>
        /// Parallel respawn lists; the index returned by RangeRound.RespawnMarkerFor refers into
        /// these.
        /// </summary>
        private readonly List<System.Numerics.Vector3> _respawns = new List<System.Numerics.Vector3>();
        private readonly List<float> _respawnYaws = new List<float>();
        /// <summary>
        /// The respawn mark the player was placed on last tick, or -1 when no recheck is pending.
        /// </summary>
        private int _settleRespawn = -1;
        /// <summary>
        /// Reused buffer of live bot positions, cleared before each fill in PlaceRespawnedPlayer.
        /// </summary>
        private readonly List<System.Numerics.Vector3> _liveBotFeet = new List<System.Numerics.Vector3>(4);
        /// <summary>
        /// One entry per seated bot in seating order; removals come off the end.
        /// </summary>
        private readonly List<Sparring> _bots = new List<Sparring>();
        private int _difficultyIndex = StartDifficultyIndex;

        /// <summary>
        /// The prompt shown near a console: 0 = bot count, 1 = difficulty, otherwise the round console.
        /// </summary>
        public static string ConsolePrompt(int which, int botCount, int difficultyIndex, bool roundLive = false)
        {
            if (which == 0)
            {
                // Out-of-range counts build the text on the fly, so any count still gets a prompt,
                // e.g. -1 gives "F  SPARRING BOTS: -1".
                if (botCount < 0 || botCount >= BotsPrompts.Length)
                {
                    return "F  SPARRING BOTS: " + botCount;
                }

                return BotsPrompts[botCount];
            }

            if (which == 1)
            {
                if (difficultyIndex < 0 || difficultyIndex >= DifficultyPrompts.Length)
                {
                    return "F  DIFFICULTY";
                }

                return DifficultyPrompts[difficultyIndex];
            }

            // Any other value, including 2, is the round console; roundLive chooses between the
            // end and start prompts.
            return roundLive ? RoundEndPrompt : RoundStartPrompt;
        }

        private static string[] BuildBotsPrompts()
        {
            // The +1 makes room for counts up to BotCounts.Length; entry i is the prompt for i
            // bots, e.g. 4 seated bots read BotsPrompts[4].
            var prompts = new string[BotCounts.Length + 1];
            for (var i = 0; i < prompts.Length; i++)
            {
                prompts[i] = "F  SPARRING BOTS: " + i;
            }

            return prompts;
        }

        private static string[] BuildDifficultyPrompts()
        {
            var prompts = new string[Difficulties.Length];
            for (var i = 0; i < prompts.Length; i++)
            {
                prompts[i] = "F  DIFFICULTY: " + Difficulties[i];
            }

            return prompts;
        }

        /// <summary>The largest bot count not above the requested start count; none when unattended.</summary>
        public static int StartCountIndex(int startCount, bool unattended)
        {
            // Unattended runs and zero or negative requests open with index 0, which is zero bots.
            if (unattended || startCount <= 0)
            {
                return 0;
            }

            // Keeps the largest count not above startCount. For 3, index 1 (1 bot) then index 2 (2
            // bots) improve on 0, while 4 is too many, so 2 is returned; for 10 the result is
            // index 3 (4 bots).
            var best = 0;
            for (var i = 0; i < BotCounts.Length; i++)
            {
                if (BotCounts[i] <= startCount && BotCounts[i] > BotCounts[best])
                {
                    best = i;
                }
            }

            return best;
        }

        public static int SignConsoleOf(string markerName)
        {
            // Maps a sign marker name to its console number with an exact, case-sensitive match;
            // null, empty or unknown names give -1.
            if (string.IsNullOrEmpty(markerName))
            {
                return -1;
            }

            for (var i = 0; i < SignMarkers.Length; i++)
            {
                if (markerName == SignMarkers[i])
                {
                    return i;
                }
            }

            return -1;
        }

        public static string SignText(int which, int botCount, int difficultyIndex, bool roundLive, string key)
        {
            // Null or empty key text falls back to F; otherwise it is upper-cased, so "e" shows as
            // E.
            var keyText = string.IsNullOrEmpty(key) ? "F" : key.ToUpperInvariant();
            if (which == 0)
            {
                return "BOTS: " + botCount + "\n" + keyText + " TO CHANGE";
            }

            if (which == 1)
            {
                // Out-of-range tiers show "?" instead of throwing.
                var tier = difficultyIndex >= 0 && difficultyIndex < Difficulties.Length
                    ? Difficulties[difficultyIndex].ToUpperInvariant()
                    : "?";
                return "DIFFICULTY:\n" + tier + "\n" + keyText + " TO CHANGE";
            }

            if (!roundLive)
            {
                return "ROUND: OFF\n" + keyText + " TO START";
            }

            return "ROUND: LIVE\n" + keyText + " TO END";
        }

        public static List<string> SignTexts(int which, string key)
        {
            // Lists every text a console's sign can show: four for bots (0, 1, 2, 4), four for
            // difficulty, and two for the round (off, then live). Arguments that a console's
            // branch of SignText ignores are passed as fixed filler.
            var texts = new List<string>();
            if (which == 0)
            {
                for (var i = 0; i < BotCounts.Length; i++)
                {
                    texts.Add(SignText(0, BotCounts[i], 1, false, key));
                }
            }
            else if (which == 1)
            {
                for (var i = 0; i < Difficulties.Length; i++)
                {
                    texts.Add(SignText(1, 0, i, false, key));
                }
            }
            else
            {
                texts.Add(SignText(2, 0, 1, false, key));
                texts.Add(SignText(2, 0, 1, true, key));
            }

            return texts;
        }

        public int DifficultyIndex => _difficultyIndex;
        /// <summary>
        /// False when no round exists, so callers need no null check.
        /// </summary>
        public bool RoundLive => _round != null && _round.State == RangeRoundState.Live;

        public int ArenaBotCount => _bots.Count;
        /// <summary>
        /// The console's selected count, which can exceed ArenaBotCount when SetArenaBotCount
        /// clamped it to the number of homes.
        /// </summary>
        public int ConsoleBotCount => BotCounts[_countIndex];
        /// <summary>
        /// _difficultyIndex stays inside Difficulties because SetDifficultyIndex rejects
        /// out-of-range values.
        /// </summary>
        public string Difficulty => Difficulties[_difficultyIndex];
        public RangeRound Round => _round;

        /// <summary>
        /// Subscribes before any scene loads so every GameRunner created afterwards is seen; only
        /// Range runners get the component, and a runner that already has one does not get a
        /// second.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange)
                {
                    return;
                }

                if (r.GetComponent<RangeBots>() == null)
                {
                    r.gameObject.AddComponent<RangeBots>();
                }
            };
        }

        private void Start()
        {
            _runner = GameRunner.Instance;
            // A missing runner, sim, Range flag or layout disables the component before anything
            // is subscribed.
            if (_runner == null || _runner.Sim == null || !_runner.IsRange || _runner.Layout == null)
            {
                enabled = false;
                return;
            }

            _manager = GetComponent<BotManager>();
            ReadMarkers();
            // Without the core arena markers there is nothing to drive, so the component turns
            // itself off.
            if (!_haveArena)
            {
                enabled = false;
                return;
            }

            // The round is created, subscribed and published as RangeRound.Current before OnTick
            // is hooked, so the first tick already has a round to feed.
            _round = new RangeRound();
            _onRoundEnded = OnRoundEnded;
            _round.Ended += _onRoundEnded;
            RangeRound.SetCurrent(_round);
            _active = true;
            _runner.OnTick += OnTick;
        }

        private void OnDestroy()
        {
            // Unsubscribes only if Start subscribed, and only while the runner still exists.
            if (_active && GameRunner.Instance != null)
            {
                GameRunner.Instance.OnTick -= OnTick;
            }

            _active = false;
            if (_round != null)
            {
                if (_onRoundEnded != null)
                {
                    _round.Ended -= _onRoundEnded;
                }

                // Clears the shared current round only if it is still this component's round.
                if (RangeRound.Current == _round)
                {
                    RangeRound.SetCurrent(null);
                }
            }
        }

        private void ReadMarkers()
        {
            var map = _runner.Layout;
            // Names of markers that are not found are appended here and reported in a single
            // warning at the end.
            var missing = "";
            float yaw;
            // Console yaws go into a throwaway variable; only positions matter for reach.
            var haveBots = TryMarker(map, "arena.console.bots", out _botsConsole, out yaw);
            var haveDiff = TryMarker(map, "arena.console.difficulty", out _diffConsole, out yaw);
            var haveMin = TryMarker(map, "arena.leash.min", out var leashMin, out yaw);
            var haveMax = TryMarker(map, "arena.leash.max", out var leashMax, out yaw);
            _arenaLeashMin = SimConv.ToUnity(leashMin);
            _arenaLeashMax = SimConv.ToUnity(leashMax);

            for (var i = 0; i < MaxArenaBots; i++)
            {
                if (!TryMarker(map, "arena.bot." + i, out var home, out var homeYaw))
                {
                    missing = missing + " arena.bot." + i;
                }
                else
                {
                    _arenaHomes.Add(home);
                    _arenaYaws.Add(homeYaw);
                }
            }

            // The round console and respawn marks are optional: the arena works without them, but
            // then there is no round console and respawn placement has no marks to choose from.
            _haveArena = haveBots && haveDiff && haveMin && haveMax && _arenaHomes.Count > 0;
            if (!haveBots)
            {
                missing += " arena.console.bots";
            }

            if (!haveDiff)
            {
                missing += " arena.console.difficulty";
            }

            if (!haveMin)
            {
                missing += " arena.leash.min";
            }

            if (!haveMax)
            {
                missing += " arena.leash.max";
            }

            _haveRound = TryMarker(map, "arena.console.round", out _roundConsole, out yaw);
            if (!_haveRound)
            {
                missing += " arena.console.round";
            }

            for (var i = 0; i < MaxArenaRespawns; i++)
            {
                if (!TryMarker(map, "arena.respawn." + i, out var spot, out var spotYaw))
                {
                    missing = missing + " arena.respawn." + i;
                }
                else
                {
                    _respawns.Add(spot);
                    _respawnYaws.Add(spotYaw);
                }
            }

            // With no spawns in the layout, hub placement is skipped in PlaceRespawnedPlayer.
            _haveHub = map.Spawns.Count > 0;
            if (_haveHub)
            {
                _hub = map.Spawns[0].Position;
                _hubYaw = map.Spawns[0].YawDeg;
            }

            if (missing.Length > 0)
            {
                Debug.LogWarning("RangeBots: the Range spec has no marker called" + missing + "; those consoles or marks are inert.");
            }
        }

        private static bool TryMarker(MapLayout map, string name, out System.Numerics.Vector3 position, out float yaw)
        {
            // Yields the marker's position and yaw, or zero values and false when the marker is
            // absent.
            if (map.TryGetMarker(name, out Marker marker))
            {
                position = marker.Position;
                yaw = marker.YawDeg;
                return true;
            }

            position = default(System.Numerics.Vector3);
            yaw = 0f;
            return false;
        }

        private void OnTick(Solrivio.Sim.Sim sim)
        {
            // Bots are re-homed even during a killcam replay; everything else waits until the
            // replay ends.
            ReHomeRespawned(sim);
            if (KillcamDirector.IsReplaying)
            {
                return;
            }

            // The arena opens lazily on the first non-replay tick, with RangeReadout.Unattended
            // deciding whether it starts with bots.
            if (!_opened)
            {
                OpenArena(RangeReadout.Unattended());
            }

            // Deaths are fed to the round before respawn placement and console presses, so a press
            // on the same tick as a finishing kill sees the round's updated state.
            FeedRound(sim);
            PlaceRespawnedPlayer(sim);
            HandleConsoles(sim);
        }

        private void HandleConsoles(Solrivio.Sim.Sim sim)
        {
            var player = _runner.LocalPlayer;
            // Dead or missing players cannot use consoles.
            if (player == null || !player.Alive)
            {
                return;
            }

            // Interact, read from the runner's last local command, is only checked when a console
            // is in reach, and it acts on the nearest one.
            var which = NearestConsole(player, out _);
            if (which < 0)
            {
                return;
            }

            if (!_runner.LastLocalCommand.WasPressed(Buttons.Interact))
            {
                return;
            }

            if (which == 0)
            {
                CycleBotCount();
                return;
            }

            if (which == 1)
            {
                CycleDifficulty();
                return;
            }

            if (which == 2)
            {
                PressRound(sim, player);
            }
        }

        /// <summary>
        /// Runs every frame and only offers a prompt; the change itself happens in HandleConsoles
        /// on the tick.
        /// </summary>
        private void Update()
        {
            if (_runner == null)
            {
                return;
            }

            var player = _runner.LocalPlayer;
            if (player == null || !player.Alive)
            {
                return;
            }

            var which = NearestConsole(player, out var at);
            if (which < 0)
            {
                return;
            }

            // Prompt priority uses the flat XZ squared distance, while reach was already tested in
            // NearestConsole with the full 3D distance.
            var dx = player.Position.X - at.X;
            var dz = player.Position.Z - at.Z;
            var live = _round != null && _round.State == RangeRoundState.Live;
            // The bot prompt shows the seated count, not the console's selected count.
            RangePrompt.Offer(ConsolePrompt(which, ArenaBotCount, _difficultyIndex, live), dx * dx + dz * dz);
        }

        private int NearestConsole(CombatantState player, out System.Numerics.Vector3 at)
        {
            var which = -1;
            // Starts at the squared reach (2.25), so only consoles within 1.5 m qualify; comparing
            // squares needs no square root. A player 1.0 m from the bots console and 0.8 m from
            // the difficulty console gets 1, because 0.64 < 1.0. With <=, a later console also
            // wins exact ties.
            var best = ConsoleReach * ConsoleReach;
            at = default(System.Numerics.Vector3);
            if (_haveArena)
            {
                var d = SqrTo(player.Position, _botsConsole);
                if (d <= best)
                {
                    best = d;
                    which = 0;
                    at = _botsConsole;
                }

                d = SqrTo(player.Position, _diffConsole);
                if (d <= best)
                {
                    best = d;
                    which = 1;
                    at = _diffConsole;
                }

                // The round console only counts when its marker was found.
                if (_haveRound)
                {
                    d = SqrTo(player.Position, _roundConsole);
                    if (d <= best)
                    {
                        best = d;
                        which = 2;
                        at = _roundConsole;
                    }
                }
            }

            return which;
        }

        /// <summary>
        /// Squared 3D distance, so a console 2 m below the feet is out of reach even when directly
        /// underneath.
        /// </summary>
        private static float SqrTo(System.Numerics.Vector3 feet, System.Numerics.Vector3 marker)
        {
            var dx = feet.X - marker.X;
            var dy = feet.Y - marker.Y;
            var dz = feet.Z - marker.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Squared distance that ignores height, used for the respawn drift check.
        /// </summary>
        private static float FlatSq(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
        {
            var dx = a.X - b.X;
            var dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        public void OpenArena(bool unattended)
        {
            // The arena is marked opened even when bots already exist; in that case the roster and
            // _countIndex are kept.
            _opened = true;
            if (ArenaBotCount > 0)
            {
                return;
            }

            // For example, StartBotCount 2 seats 2 bots when attended; unattended leaves
            // _countIndex at 0 and seats none.
            _countIndex = StartCountIndex(StartBotCount, unattended);
            var count = BotCounts[_countIndex];
            if (count > 0)
            {
                SetArenaBotCount(count);
            }
        }

        /// <summary>
        /// Change the sparring opponent count, then cancel any live round.
        /// </summary>
        public void CycleBotCount()
        {
            // Steps through 0, 1, 2, 4 and back to 0; with only three home markers, the 4 step
            // seats three bots.
            _countIndex = (_countIndex + 1) % BotCounts.Length;
            SetArenaBotCount(BotCounts[_countIndex]);
            CancelLiveRound();
        }

        /// <summary>Abort a live round, if any.</summary>
        private void CancelLiveRound()
        {
            if (_round != null && _round.State == RangeRoundState.Live)
            {
                _round.Cancel();
            }
        }

        /// <summary>Change the bot tier. Rebuilding the roster resets each bot's brain, so this
        /// cancels any live round.</summary>
        public void CycleDifficulty()
        {
            // Wraps from Veteran back to Easy.
            SetDifficultyIndex((_difficultyIndex + 1) % Difficulties.Length);
        }

        public void SetDifficultyIndex(int index)
        {
            // Out-of-range or unchanged indexes do nothing, so re-selecting the current tier keeps
            // the roster and any live round.
            if (index < 0 || index >= Difficulties.Length || index == _difficultyIndex)
            {
                return;
            }

            _difficultyIndex = index;
            CancelLiveRound();
            // Removing every bot and re-adding the same count makes each new bot take the new tier
            // in Seat, which is why the index is stored first.
            var want = ArenaBotCount;
            SetArenaBotCount(0);
            SetArenaBotCount(want);
        }

        public static int DifficultyIndexOf(string tier)
        {
            // Matches case-insensitively, so "hard" gives 2; null, empty or unknown names give -1.
            if (string.IsNullOrEmpty(tier))
            {
                return -1;
            }

            for (var i = 0; i < Difficulties.Length; i++)
            {
                if (string.Equals(Difficulties[i], tier, System.StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private void PressRound(Solrivio.Sim.Sim sim, CombatantState player)
        {
            if (_round == null || sim == null)
            {
                return;
            }

            // The round console toggles: a press during a live round cancels it.
            if (_round.State == RangeRoundState.Live)
            {
                _round.Cancel();
                return;
            }

            // Starting a round with no bots first seats the first nonzero count, which is 1 bot
            // with the current table.
            if (ArenaBotCount == 0)
            {
                for (var i = 0; i < BotCounts.Length; i++)
                {
                    if (BotCounts[i] > 0)
                    {
                        _countIndex = i;
                        break;
                    }
                }

                SetArenaBotCount(BotCounts[_countIndex]);
            }

            // Still zero means seating failed (no arena, no BotManager, or AddBot returned null),
            // so no round begins.
            if (ArenaBotCount == 0)
            {
                return;
            }

            // Every living, present bot is pulled back to its home so the round starts from the
            // marked positions; dead bots are homed by ReHomeRespawned when they respawn.
            foreach (var bot in _bots)
            {
                var s = sim.Combatants[bot.Id];
                if (s != null && s.Alive && s.Present)
                {
                    PlaceHome(s, bot.Home, bot.Yaw);
                }
            }

            _round.Begin(sim.Tick, player.Id);
        }

        public void SetArenaBotCount(int want)
        {
            // Requests are clamped to the range from 0 to the homes found, e.g. 4 with three homes
            // becomes 3.
            if (!_haveArena || _manager == null)
            {
                return;
            }

            if (want < 0)
            {
                want = 0;
            }

            if (want > _arenaHomes.Count)
            {
                want = _arenaHomes.Count;
            }

            // Removes the newest bots first, from the end of _bots, until the count fits.
            for (var i = _bots.Count - 1; i >= 0 && ArenaBotCount > want; i--)
            {
                _manager.RemoveBot(_bots[i].Id);
                _bots.RemoveAt(i);
            }

            // Each pass fills the lowest free slot; it stops early if no slot is free or AddBot
            // fails, leaving fewer bots than asked.
            while (ArenaBotCount < want)
            {
                var slot = NextFreeArenaSlot();
                if (slot < 0)
                {
                    return;
                }

                if (!Seat(slot, _arenaHomes[slot], _arenaYaws[slot], _arenaLeashMin, _arenaLeashMax))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Installs the arena leash and sight box on a bot brain.
        /// </summary>
        public static void LeashToArena(BotBrain brain, Vector3 leashMin, Vector3 leashMax)
        {
            if (brain == null)
            {
                return;
            }

            brain.SetLeash(leashMin, leashMax, ArenaSightMin, ArenaSightMax);
        }

        private int NextFreeArenaSlot()
        {
            // A slot is taken when some bot's recorded Home equals that slot's home marker
            // exactly; returns the first free index, or -1.
            for (var i = 0; i < _arenaHomes.Count; i++)
            {
                var taken = false;
                for (var j = 0; j < _bots.Count; j++)
                {
                    if (_bots[j].Home == _arenaHomes[i])
                    {
                        taken = true;
                        break;
                    }
                }

                if (!taken)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <param name="leashMin">The spec leash marker arena.leash.min.</param>
        /// <param name="leashMax">The spec leash marker arena.leash.max.</param>
        private bool Seat(int slot, System.Numerics.Vector3 home, float yaw, Vector3 leashMin, Vector3 leashMax)
        {
            // Slots map to profiles by modulo, so with 4 profiles slot i gets profile i, while
            // with 2 profiles slots 0 and 2 share profile 0.
            var profile = slot % ClassDefs.Count; // one spread across every profile
            // Each bot takes the current Difficulty name at creation, so a tier change needs
            // reseating, as SetDifficultyIndex does.
            var brain = _manager.AddBot(BotManager.DisplayName(slot), 1, profile, Difficulty);
            if (brain == null)
            {
                return false;
            }

            LeashToArena(brain, leashMin, leashMax);

            // Replaces the bot's command source with a wrapper around its brain, so its attacks go
            // through MaskCommand.
            InstallFireMask(brain.Id, brain);

            // Recorded before placement, so the bot counts as seated even if its combatant state
            // is null and PlaceHome does nothing.
            _bots.Add(new Sparring { Id = brain.Id, Home = home, Yaw = yaw });
            var s = _runner.Sim.Combatants[brain.Id];
            PlaceHome(s, home, yaw);
            return true;
        }

        private void InstallFireMask(int botId, GameRunner.ICommandSource brain)
        {
            // Created on first use and then reused for every bot.
            if (_fireAllowed == null)
            {
                _fireAllowed = FireAllowedNow;
            }

            _runner.SetCommandSource(botId, new FireMaskSource(brain, _fireAllowed));
        }

        private void PlaceHome(CombatantState s, System.Numerics.Vector3 home, float yaw)
        {
            if (s == null)
            {
                return;
            }

            var config = _runner.Config;
            var feet = home;
            // The home is snapped to the ground using the combatant radius and stand height;
            // velocity and pitch are cleared and the bot is marked grounded, so it lands standing
            // still.
            _runner.Sim.World.SnapToGround(ref feet, config.Radius, config.StandHeight, 0.5f);
            s.Position = feet;
            s.Velocity = System.Numerics.Vector3.Zero;
            s.Yaw = yaw;
            s.Pitch = 0f;
            s.Grounded = true;
            // The visual is snapped to the new state only when a view exists for this id.
            if (s.Id >= 0 && s.Id < _runner.Views.Count)
            {
                _runner.Views[s.Id].Snap(s, config);
            }

            // Every teleport is reported to RangeRound with tick, id, feet and yaw.
            RangeRound.ReportMove(_runner.Sim.Tick, s.Id, feet, yaw);
        }

        private bool IsSparringBot(int id)
        {
            for (var i = 0; i < _bots.Count; i++)
            {
                if (_bots[i].Id == id)
                {
                    return true;
                }
            }

            return false;
        }

        private void FeedRound(Solrivio.Sim.Sim sim)
        {
            if (_round == null || _round.State != RangeRoundState.Live)
            {
                return;
            }

            var player = _runner.LocalPlayer;
            var playerId = player != null ? player.Id : -1;
            // The loop re-checks State, so it stops as soon as a noted kill ends the round; later
            // deaths in the same tick are not recorded.
            for (var i = 0; i < sim.Events.Count && _round.State == RangeRoundState.Live; i++)
            {
                var evt = sim.Events.Items[i];
                if (evt.Kind != SimEventKind.Death)
                {
                    continue;
                }

                // Only deaths of the local player or a sparring bot are noted; deaths of any other
                // combatant are ignored.
                if (evt.Target == playerId || IsSparringBot(evt.Target))
                {
                    _round.NoteKill(new RangeRoundKill(sim.Tick, evt.Actor, evt.Target, (WeaponId)evt.Weapon, evt.Slot));
                }
            }

            // Advanced on every live tick after the kills are noted, using the configured tick
            // rate.
            _round.Tick(sim.Tick, _runner.Config.TickRate);
        }

        private void OnRoundEnded(RangeRoundEnd end)
        {
            // The end payload is unused; BookWin decides from the round itself.
            BookWin(_round);
        }

        public static bool BookWin(RangeRound round)
        {
            // TryBookWin must accept first, then writes need the test store or PlayerStats
            // permission; only then is the counter raised by one and saved, e.g. 3 becomes 4.
            if (round == null || !round.TryBookWin())
            {
                return false;
            }

            if (!Prefs.IsTestStore && !PlayerStats.WritesAllowed(false, Application.isEditor, Application.isPlaying))
            {
                return false;
            }

            Prefs.SetInt("solrivio.stats.range.rounds.won", Prefs.GetInt("solrivio.stats.range.rounds.won", 0) + 1);
            Prefs.Save();
            return true;
        }

        public static int RoundsWon => Prefs.GetInt("solrivio.stats.range.rounds.won", 0);

        /// <summary>
        /// Any bot respawned this tick is moved back to its own home mark; the inner loop stops at
        /// the first match.
        /// </summary>
        private void ReHomeRespawned(Solrivio.Sim.Sim sim)
        {
            if (_bots.Count == 0)
            {
                return;
            }

            for (var i = 0; i < sim.Events.Count; i++)
            {
                var evt = sim.Events.Items[i];
                if (evt.Kind != SimEventKind.Respawn)
                {
                    continue;
                }

                for (var b = 0; b < _bots.Count; b++)
                {
                    if (_bots[b].Id == evt.Actor)
                    {
                        PlaceHome(sim.Combatants[evt.Actor], _bots[b].Home, _bots[b].Yaw);
                        break;
                    }
                }
            }
        }

        private void PlaceRespawnedPlayer(Solrivio.Sim.Sim sim)
        {
            var player = _runner.LocalPlayer;
            if (player == null)
            {
                _settleRespawn = -1;
                _settleHub = false;
                return;
            }

            // Second pass for a mark chosen last tick: if the round is still live and the player
            // has drifted more than 1 m flat from it, they are placed there again. A drift of 0.8
            // m (0.64 squared) is left alone.
            if (_settleRespawn >= 0)
            {
                var mark = _settleRespawn;
                _settleRespawn = -1;
                if (_round != null && _round.State == RangeRoundState.Live && mark < _respawns.Count
                    && player.Alive && player.Present && FlatSq(player.Position, _respawns[mark]) > 1f)
                {
                    PlacePlayer(sim, player, _respawns[mark], _respawnYaws[mark]);
                }
            }

            // Second pass for the hub: RespawnAtHub is asked again with the current position, and
            // the player is moved back to the hub if it agrees.
            if (_settleHub)
            {
                _settleHub = false;
                if (_haveHub && player.Alive && player.Present && RangeRound.RespawnAtHub(_round, player.Position))
                {
                    PlacePlayer(sim, player, _hub, _hubYaw);
                }
            }

            // Only the first respawn event for the local player in this tick is handled; the
            // method returns after it.
            for (var i = 0; i < sim.Events.Count; i++)
            {
                var evt = sim.Events.Items[i];
                if (evt.Kind != SimEventKind.Respawn || evt.Actor != player.Id)
                {
                    continue;
                }

                // Positions of live, present bots are passed so RespawnMarkerFor can choose a mark
                // with them in view.
                _liveBotFeet.Clear();
                for (var b = 0; b < _bots.Count; b++)
                {
                    var bot = sim.Combatants[_bots[b].Id];
                    if (bot != null && bot.Alive && bot.Present)
                    {
                        _liveBotFeet.Add(bot.Position);
                    }
                }

                var spot = RangeRound.RespawnMarkerFor(_round, _respawns, _liveBotFeet);
                // A chosen mark is remembered for one recheck on the next tick.
                if (spot >= 0)
                {
                    PlacePlayer(sim, player, _respawns[spot], _respawnYaws[spot]);
                    _settleRespawn = spot;
                    return;
                }

                // With no mark, the hub is used if RespawnAtHub agrees, and a hub recheck is
                // scheduled for the next tick either way.
                if (_haveHub)
                {
                    if (RangeRound.RespawnAtHub(_round, player.Position))
                    {
                        PlacePlayer(sim, player, _hub, _hubYaw);
                    }

                    _settleHub = true;
                }

                return;
            }
        }

        private void PlacePlayer(Solrivio.Sim.Sim sim, CombatantState me, System.Numerics.Vector3 at, float yaw)
        {
            var config = _runner.Config;
            var feet = at;
            sim.World.SnapToGround(ref feet, config.Radius, config.StandHeight, 0.5f);
            me.Position = feet;
            me.Velocity = System.Numerics.Vector3.Zero;
            me.Yaw = yaw;
            me.Pitch = 0f;
            me.Grounded = true;
            // Input and touch look angles are set to the placed yaw and zero pitch so they match
            // the new facing; the camera is snapped as well as the view.
            if (_runner.Input != null)
            {
                _runner.Input.Yaw = yaw;
                _runner.Input.Pitch = 0f;
            }

            if (_runner.Touch != null)
            {
                _runner.Touch.Yaw = yaw;
                _runner.Touch.Pitch = 0f;
            }

            if (me.Id >= 0 && me.Id < _runner.Views.Count)
            {
                _runner.Views[me.Id].Snap(me, config);
            }

            if (_runner.PlayerCamera != null)
            {
                _runner.PlayerCamera.Snap(me, config);
            }

            RangeRound.ReportMove(sim.Tick, me.Id, feet, yaw);
        }

        /// <summary>
        /// Fire is gated by the local player's position, not the bot's, so every masked bot stops
        /// attacking while the local player is outside the arena fire mask.
        /// </summary>
        public bool FireAllowedNow()
        {
            return FireAllowedFor(_runner != null ? _runner.LocalPlayer : null);
        }

        public static bool FireAllowedFor(CombatantState player)
        {
            // A null player never allows fire.
            return player != null && RangeLayout.InArenaFireMask(player.Position);
        }

        public static InputCommand MaskCommand(InputCommand c, bool fireAllowed, bool cooking)
        {
            // Allowed commands pass through unchanged.
            if (fireAllowed)
            {
                return c;
            }

            // Held loses Fire and Melee; Pressed also loses Tactical.
            c.Held = (Buttons)((ushort)c.Held & ~((ushort)Buttons.Fire | (ushort)Buttons.Melee));
            c.Pressed = (Buttons)((ushort)c.Pressed & ~((ushort)Buttons.Fire | (ushort)Buttons.Tactical | (ushort)Buttons.Melee));
            // While a throw is cooking, Tactical is forced held, because CarriesFireOrThrow treats
            // a release during a cook as a throw; otherwise held Tactical is cleared.
            if (cooking)
            {
                c.Held = (Buttons)((ushort)c.Held | (ushort)Buttons.Tactical);
            }
            else
            {
                c.Held = (Buttons)((ushort)c.Held & ~(ushort)Buttons.Tactical);
            }

            // FireSubTick is cleared along with the fire bits.
            c.FireSubTick = 0;
            return c;
        }

        /// <summary>
        /// True when the command would attack: fire or melee held or pressed, or, for Tactical, a
        /// release while cooking or a hold or press otherwise.
        /// </summary>
        public static bool CarriesFireOrThrow(InputCommand c, bool cooking)
        {
            if (c.IsHeld(Buttons.Fire) || c.WasPressed(Buttons.Fire))
            {
                return true;
            }

            if (c.IsHeld(Buttons.Melee) || c.WasPressed(Buttons.Melee))
            {
                return true;
            }

            if (cooking)
            {
                return !c.IsHeld(Buttons.Tactical);
            }

            return c.IsHeld(Buttons.Tactical) || c.WasPressed(Buttons.Tactical);
        }

        public static bool DropBufferedAttacks(CombatantState s)
        {
            // Returns true only when something was queued and has now been cleared; a null state
            // returns false.
            if (s == null || (!s.FireQueued && !s.TacticalQueued))
            {
                return false;
            }

            s.FireQueued = false;
            s.TacticalQueued = false;
            return true;
        }

        /// <summary>
        /// Command source wrapper that takes a command from its inner source, then masks it with
        /// MaskCommand according to the shared allowed delegate.
        /// </summary>
        public sealed class FireMaskSource : GameRunner.ICommandSource
        {
            private readonly GameRunner.ICommandSource _inner;
            private readonly System.Func<bool> _fireAllowed;

            public FireMaskSource(GameRunner.ICommandSource inner, System.Func<bool> fireAllowed)
            {
                _inner = inner;
                _fireAllowed = fireAllowed;
            }

            public GameRunner.ICommandSource Inner => _inner;

            public InputCommand Take(int tick, CombatantState self, Solrivio.Sim.Sim sim)
            {
                InputCommand c;
                if (_inner == null)
                {
                    // Without an inner source, an idle command keeps the combatant's yaw.
                    c = InputCommand.Idle(tick, self != null ? self.Yaw : 0f, 0f);
                }
                else
                {
                    c = _inner.Take(tick, self, sim);
                }

                // A null delegate means fire is never allowed.
                var fireAllowed = _fireAllowed != null && _fireAllowed();
                // A CookStart of zero or more is read as a throw being cooked.
                var cooking = self != null && self.CookStart >= 0f;

                // When fire is blocked, queued attacks are dropped, and only if any were is the
                // position reported; self is non-null here because DropBufferedAttacks returns
                // false for null.
                if (!fireAllowed && RangeBots.DropBufferedAttacks(self))
                {
                    RangeRound.ReportMove(tick, self.Id, self.Position, self.Yaw);
                }

                return RangeBots.MaskCommand(c, fireAllowed, cooking);
            }
        }

        /// <summary>
        /// Per-bot record; Home also identifies the arena slot the bot occupies through
        /// NextFreeArenaSlot.
        /// </summary>
        private struct Sparring
        {
            public int Id;
            public System.Numerics.Vector3 Home;
            public float Yaw;
        }
    }
}
