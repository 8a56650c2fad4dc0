using System;
using System.Collections.Generic;
using Solrivio.Game.Net;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Gives every bot of the runner its <see cref="BotBrain"/>: the runner
    /// adds bot combatants with no command source, and this component, on the
    /// runner's own GameObject, joins through <see cref="GameRunner.OnRunnerCreated"/>
    /// (a headless runner keeps it too) and hands each a brain with the match's
    /// difficulty, behaviour and a personality of its own. In a Mixed match each
    /// bot plays a tier of its own. It tells the brains of their shots, hits,
    /// kills and deaths after every tick; a batch run logs each bot's kill and
    /// the scores at the match's end.
    /// </summary>
    public sealed class BotManager : MonoBehaviour
    {
        /// <summary>The tiers a Mixed match deals out.</summary>
        static readonly string[] MixedTiers = { "Easy", "Normal", "Hard", "Veteran" };
        const int MixedTierSalt = 20261009;

        readonly List<BotBrain> _brains = new List<BotBrain>();
        GameRunner _runner;
        Action<Solrivio.Sim.Sim> _onTick;

        /// <summary>The brains in play, in the order they were seated.</summary>
        public IReadOnlyList<BotBrain> Brains => _brains;

        /// <summary>The match tuning: the profile of the runner's difficulty.</summary>
        public BotDifficulty Tuning { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                var manager = r.GetComponent<BotManager>();
                if (manager == null) manager = r.gameObject.AddComponent<BotManager>();
                manager.Attach(r);
            };
        }

        /// <summary>A seed of this session: <paramref name="salt"/> mixed with the
        /// session seed, so bots differ from match to match but a session replays.</summary>
        public static int MixSeed(int salt)
        {
            unchecked
            {
                uint h = NetSession.Seed ^ ((uint)salt * 0x9E3779B1u);
                h ^= h >> 16; h *= 0x85EBCA6Bu;
                h ^= h >> 13; h *= 0xC2B2AE35u;
                h ^= h >> 16;
                return (int)(h & int.MaxValue);
            }
        }

        /// <summary>The name of the bot in seat <paramref name="slot"/>, as the runner names its bots.</summary>
        public static string DisplayName(int slot)
        {
            return "Bot " + (slot + 1);
        }

        /// <summary>The tier a bot plays in a Mixed match: the tiers dealt in turn
        /// over the seats from a place the session picks, so every tier plays.</summary>
        public static string MixedTierFor(int combatantId)
        {
            int start = MixSeed(MixedTierSalt) % MixedTiers.Length;
            return MixedTiers[(start + Math.Max(combatantId, 0)) % MixedTiers.Length];
        }

        /// <summary>Takes up the runner: a brain for every bot it holds that has none.</summary>
        void Attach(GameRunner runner)
        {
            if (runner == null || runner.Sim == null) return;
            if (_runner != runner)
            {
                Detach();
                _runner = runner;
                _brains.Clear();
                _onTick = ReadEvents;
                runner.OnTick += _onTick;
            }
            Tuning = BotDifficulty.For(runner.Difficulty);
            if (runner.IsNetClient) return;   // the host drives the bots
            var unknown = BotFeatures.Unknown;
            if (unknown.Length > 0)
                Debug.LogWarning("[Solrivio] " + BotFeatures.FlagName + ": unknown groups " + string.Join(",", unknown));

            var all = runner.Sim.Combatants;
            for (int i = 0, bot = 0; i < all.Count; i++)
            {
                var s = all[i];
                if (s == null || !s.IsBot) continue;
                string soakTier = BotSoak.TierFor(bot++);   // the bench soak hands each bot its tier
                if (!s.Present || s == runner.LocalPlayer || BrainOf(s.Id) != null) continue;
                Seat(s.Id, soakTier ?? runner.Difficulty);
            }
            if (Application.isBatchMode && _brains.Count > 0)
                Debug.Log("[Solrivio] bots: " + _brains.Count + " brains difficulty=" + runner.Difficulty
                          + " aggression=" + runner.BotAggression + " grenades=" + (runner.BotGrenades ? "on" : "off") + " tiers=" + Tiers());
        }

        /// <summary>The tier each brain plays, in seat order, for the batch log.</summary>
        string Tiers()
        {
            var words = new string[_brains.Count];
            for (int i = 0; i < words.Length; i++) words[i] = _brains[i].TierWord;
            return string.Join(",", words);
        }

        void OnDestroy()
        {
            Detach();
        }

        void Detach()
        {
            if (_runner != null && _onTick != null) _runner.OnTick -= _onTick;
            _runner = null;
        }

        /// <summary>Seats a new bot on the lowest free seat and gives it a brain;
        /// null without a running match.</summary>
        public BotBrain AddBot(string name, int team, int profile, string difficulty)
        {
            var runner = _runner != null ? _runner : GameRunner.Instance;
            if (runner == null || runner.Sim == null) return null;
            if (_runner == null) Attach(runner);
            int id = runner.Sim.LowestFreeId();
            var s = runner.AddCombatant(name, isBot: true, source: null, team: team, classIndex: profile, id: id);
            return Seat(s.Id, difficulty);
        }

        /// <summary>Takes a bot out: its brain stops and its seat empties.</summary>
        public void RemoveBot(int id)
        {
            for (int i = _brains.Count - 1; i >= 0; i--)
                if (_brains[i].Id == id) _brains.RemoveAt(i);
            if (_runner == null || _runner.Sim == null) return;
            _runner.SetCommandSource(id, null);
            _runner.Sim.RemoveCombatant(id);
        }

        BotBrain BrainOf(int id)
        {
            for (int i = 0; i < _brains.Count; i++)
                if (_brains[i].Id == id) return _brains[i];
            return null;
        }

        /// <summary>A brain for combatant <paramref name="id"/>: the tier's tuning (its
        /// own tier in a Mixed match), the match's bot behaviour and a rolled personality.</summary>
        BotBrain Seat(int id, string difficulty)
        {
            string inPlay = GameRunner.NormalizeDifficulty(difficulty) ?? "Normal";
            string own = inPlay == "Mixed" ? MixedTierFor(id) : inPlay;
            var brain = new BotBrain(_runner, id, BotDifficulty.For(BotRoster.ProfileTierFor(inPlay, own)));
            brain.SetTier(own);
            brain.SetBehaviour(BotBehaviour.From(_runner.BotGrenades, _runner.BotAggression));
            brain.SetPersonality(BotPersonality.Roll(BotPersonality.SeedFor(NetSession.Seed, id)));
            _brains.Add(brain);
            _runner.SetCommandSource(id, brain);
            return brain;
        }

        /// <summary>After each tick: the bots' shots, hits, kills and deaths.</summary>
        void ReadEvents(Solrivio.Sim.Sim sim)
        {
            if (_brains.Count == 0 || sim == null) return;
            var items = sim.Events.Items;
            int count = sim.Events.Count;
            for (int i = 0; i < count; i++)
            {
                var ev = items[i];
                switch (ev.Kind)
                {
                    case SimEventKind.ShotFired:
                        BrainOf(ev.Actor)?.NoteShot();
                        break;
                    case SimEventKind.Hit:
                        if (ev.Actor != ev.Target) BrainOf(ev.Actor)?.NoteHit();
                        break;
                    case SimEventKind.Death:
                        var killer = ev.Actor >= 0 && ev.Actor != ev.Target ? BrainOf(ev.Actor) : null;
                        killer?.NoteKill();
                        BrainOf(ev.Target)?.NoteDeath();
                        if (killer != null && Application.isBatchMode)
                            Debug.Log("[Solrivio] bots: " + sim.Combatants[ev.Actor].Name + " killed " + sim.Combatants[ev.Target].Name);
                        break;
                    case SimEventKind.MatchEnded:
                        if (Application.isBatchMode) LogScores(sim);
                        break;
                }
            }
        }

        /// <summary>The batch log's closing line: every seat's kills and deaths.</summary>
        static void LogScores(Solrivio.Sim.Sim sim)
        {
            var line = new System.Text.StringBuilder("[Solrivio] bots: match over");
            foreach (var s in sim.Combatants)
                if (s.Present) line.Append(' ').Append(s.Name).Append('=').Append(s.Kills).Append('/').Append(s.Deaths);
            Debug.Log(line.ToString());
        }
    }
}
