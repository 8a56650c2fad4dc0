/*
 * Watches per-frame match state and turns changes into CalloutKind cues. That state covers kill
 * and death counters, held killstreaks, radar, strikes, scores and clocks. Each watcher seeds
 * itself on its first observation and only reports changes after that, so starting to watch
 * mid-match or after Reset does not replay past events. Where cues compete, comparisons such as
 * kind > current treat later CalloutKind values as higher priority. CalloutQueue uses the same
 * rule to pick the shown cue and hold one lower cue for later. MatchIntro runs the opening
 * countdown, LeadCalloutGate delays lead cues around it, and MatchIntroGoal builds the goal text.
 */
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public sealed class KillMoments
    {
        /// <summary>
        /// Seconds allowed between consecutive kills for them to extend the chain.
        /// </summary>
        public const float MultiKillWindow = 3f;

        private int _kills;
        private int _deaths;
        private bool _seeded;
        private float _lastKillAt;

        public int Streak { get; private set; }
        public int Chain { get; private set; }

        public void Reset()
        {
            _kills = 0;
            _deaths = 0;
            _seeded = false;
            _lastKillAt = 0f;
            Streak = 0;
            Chain = 0;
        }

        /// <summary>
        /// Compares cumulative counters with those from the previous call. Kills arriving in one
        /// call share the same now, so they always chain with each other. Example: a kill at 10s
        /// sets Chain to 1; a call at 12s with two new kills raises Chain to 3 and gives
        /// TripleKill, unless a streak cue ranks higher.
        /// </summary>
        public CalloutKind Observe(int kills, int deaths, float now, out bool died)
        {
            died = false;
            // The first call only records the counters, so totals earned before watching began
            // give no callouts.
            if (!_seeded)
            {
                _kills = kills;
                _deaths = deaths;
                _seeded = true;
                return CalloutKind.None;
            }

            var kind = CalloutKind.None;
            if (kills > _kills)
            {
                int n = kills - _kills;
                // Walks the new kills one at a time, so a jump past a streak mark (4 to 6) still
                // passes through 5 and reports it.
                for (int i = 0; i < n; i++)
                {
                    if (Chain > 0 && now - _lastKillAt <= MultiKillWindow) Chain++;
                    else Chain = 1;
                    _lastKillAt = now;
                    Streak++;

                    CalloutKind streak = StreakKind(Streak);
                    if (streak > kind) kind = streak;
                }

                CalloutKind multi = MultiKind(Chain);
                // The multi-kill rank comes from the chain length after all new kills; the
                // higher-ranked of it and any streak cue is returned.
                if (multi > kind) kind = multi;
            }

            // Deaths are checked after kills, so kills in the same call are still announced before
            // the streak and chain reset.
            if (deaths > _deaths)
            {
                Streak = 0;
                Chain = 0;
                died = true;
            }
            // Counters are stored even if they went down, so a lowered counter becomes the new
            // baseline without callouts.
            _kills = kills;
            _deaths = deaths;
            return kind;
        }

        /// <summary>
        /// Chains of 4 or more all map to MultiKill; a chain of 1 or less gives None.
        /// </summary>
        public static CalloutKind MultiKind(int chain)
        {
            if (chain >= 4) return CalloutKind.MultiKill;
            if (chain == 3) return CalloutKind.TripleKill;
            if (chain == 2) return CalloutKind.DoubleKill;
            return CalloutKind.None;
        }

        /// <summary>
        /// Only the exact counts 5, 10 and 15 fire, so each mark is announced once as it is
        /// reached.
        /// </summary>
        public static CalloutKind StreakKind(int streak)
        {
            if (streak == 15) return CalloutKind.Streak15;
            if (streak == 10) return CalloutKind.Streak10;
            if (streak == 5) return CalloutKind.Streak5;
            return CalloutKind.None;
        }
    }

    public sealed class KillMomentsCore
    {
        public readonly KillMoments Kills = new KillMoments();

        public void Reset()
        {
            Kills.Reset();
        }

        /// <summary>
        /// alive is ignored and the died flag is discarded; only the callout from KillMoments is
        /// returned.
        /// </summary>
        public CalloutKind Observe(int kills, int deaths, bool alive, float now)
        {
            _ = alive;
            return Kills.Observe(kills, deaths, now, out _);
        }
    }

    public sealed class StreakWatch
    {
        /// <summary>
        /// Upper bound on cues per Look; Add drops any beyond it.
        /// </summary>
        public const int MaxCues = 8;

        public readonly StreakCallout[] Cues = new StreakCallout[MaxCues];
        public int Count { get; private set; }

        private bool _seeded;
        private byte _held;
        private bool _myRadar;
        private bool _enemyRadar;
        /// <summary>
        /// Ids of up to two active strikes from the last Look. _next is filled during each Look,
        /// and the two arrays are swapped afterwards.
        /// </summary>
        private int[] _seen = new int[2];
        private int[] _next = new int[2];

        public void Reset()
        {
            _seeded = false;
            _held = 0;
            _myRadar = false;
            _enemyRadar = false;
            for (int i = 0; i < _seen.Length; i++) _seen[i] = 0;
            Count = 0;
        }

        /// <summary>
        /// Any kind other than Mortar or Airstrike maps to the UAV cue; CalledKind and EnemyKind
        /// use the same fallback.
        /// </summary>
        public static CalloutKind ReadyKind(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar: return CalloutKind.StreakReadyMortar;
                case StreakKind.Airstrike: return CalloutKind.StreakReadyAirstrike;
                default: return CalloutKind.StreakReadyUav;
            }
        }

        public static CalloutKind CalledKind(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar: return CalloutKind.StreakCalledMortar;
                case StreakKind.Airstrike: return CalloutKind.StreakCalledAirstrike;
                default: return CalloutKind.StreakCalledUav;
            }
        }

        public static CalloutKind EnemyKind(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar: return CalloutKind.EnemyMortar;
                case StreakKind.Airstrike: return CalloutKind.EnemyAirstrike;
                default: return CalloutKind.EnemyUav;
            }
        }

        /// <summary>
        /// Fills Cues with what changed since the previous call. Count is reset on every call, so
        /// Cues must be read after each Look. Ready cues fire even while dead, but radar and strike
        /// cues need me alive. Enemy cues are flagged audio-only in hardcore.
        /// </summary>
        public void Look(Solrivio.Sim.Sim sim, CombatantState me, bool enemyRadarOn, bool hardcore)
        {
            Count = 0;
            // Unseeding means the next valid frame re-records the baseline instead of announcing
            // everything already active.
            if (sim == null || me == null || !Solrivio.Sim.Killstreaks.On(sim))
            {
                _seeded = false;
                return;
            }

            byte held = me.StreaksHeld;
            bool myRadar = Solrivio.Sim.Killstreaks.RadarOn(sim, me);
            Solrivio.Sim.Strike[] strikes = sim.Strikes;

            if (!_seeded)
            {
                _seeded = true;
                _held = held;
                _myRadar = myRadar;
                _enemyRadar = enemyRadarOn;
                // Seeding reads the first two strike slots by index.
                for (int s = 0; s < _seen.Length; s++)
                    _seen[s] = s < strikes.Length && strikes[s].Active ? strikes[s].Id : 0;
                return;
            }

            // Loops StreakKind values 0..2 and cues Ready only for bits that were clear last time
            // and are set now.
            for (int k = 0; k < 3; k++)
            {
                byte bit = Solrivio.Sim.Killstreaks.BitOf((StreakKind)k);
                if ((held & bit) != 0 && (_held & bit) == 0)
                    Add(ReadyKind((StreakKind)k), false);
            }

            if (me.Alive && myRadar && !_myRadar)
                Add(CalledKind(StreakKind.Uav), false);
            if (me.Alive && enemyRadarOn && !_enemyRadar)
                Add(EnemyKind(StreakKind.Uav), hardcore);

            for (int s = 0; s < _next.Length; s++) _next[s] = 0;
            int nCount = 0;
            // Collects up to two active strike ids in slot order; later active strikes are not
            // tracked.
            for (int s = 0; s < strikes.Length && nCount < _next.Length; s++)
            {
                if (!strikes[s].Active) continue;
                int id = strikes[s].Id;
                _next[nCount++] = id;
                if (Contains(_seen, id)) continue;
                // New strikes seen while dead are still recorded in _next, so they are not
                // announced after respawn.
                if (!me.Alive) continue;
                StreakKind kind = strikes[s].Kind == Solrivio.Sim.StrikeKind.Mortar
                    ? StreakKind.Mortar
                    : StreakKind.Airstrike;
                if (StreakView.IsFriendlyOwner(sim, me, strikes[s].Owner))
                    Add(CalledKind(kind), false);
                else
                    Add(EnemyKind(kind), hardcore);
            }

            // The swap reuses both arrays; _next is cleared at the start of the next Look.
            int[] swap = _seen;
            _seen = _next;
            _next = swap;
            _held = held;
            _myRadar = myRadar;
            _enemyRadar = enemyRadarOn;
        }

        private static bool Contains(int[] ids, int id)
        {
            for (int i = 0; i < ids.Length; i++) if (ids[i] == id) return true;
            return false;
        }

        private void Add(CalloutKind kind, bool audioOnly)
        {
            if (Count >= Cues.Length) return;
            Cues[Count].Kind = kind;
            Cues[Count].AudioOnly = audioOnly;
            Count++;
        }
    }

    public sealed class LeadWatch
    {
        private bool _seeded;
        private bool _ahead;

        public bool Ahead => _ahead;

        public void Reset()
        {
            _seeded = false;
            _ahead = false;
        }

        public CalloutKind Observe(int mine, int bestOther)
        {
            // Ties count as not ahead, so dropping from a lead to a tie reports LeadLost.
            bool ahead = mine > bestOther;
            // The first call only records the state, so an existing lead is not announced.
            if (!_seeded)
            {
                _seeded = true;
                _ahead = ahead;
                return CalloutKind.None;
            }
            if (ahead == _ahead) return CalloutKind.None;
            _ahead = ahead;
            return ahead ? CalloutKind.TookLead : CalloutKind.LeadLost;
        }
    }

    public sealed class MatchAlerts
    {
        public const float MinuteMark = 60f;

        private bool _oneLeftSaid;
        private bool _minuteSaid;
        private float _lastRemaining = -1f;

        public void Reset()
        {
            _oneLeftSaid = false;
            _minuteSaid = false;
            _lastRemaining = -1f;
        }

        public CalloutKind ObserveScore(int mine, int limit)
        {
            // Fires once until Reset, and only when the score is exactly one below a limit of at
            // least 2.
            if (_oneLeftSaid || limit < 2) return CalloutKind.None;
            if (mine != limit - 1) return CalloutKind.None;
            _oneLeftSaid = true;
            return CalloutKind.OneKillLeft;
        }

        /// <summary>
        /// Needs a previous sample above 60 seconds and a current one in (0, 60]; for example, 60.2
        /// then 59.9 fires. If the first sample is already at or below 60 it never fires, and time
        /// limits of 60 seconds or less are skipped.
        /// </summary>
        public CalloutKind ObserveClock(float remaining, float timeLimit)
        {
            float prev = _lastRemaining;
            _lastRemaining = remaining;
            if (_minuteSaid || timeLimit <= MinuteMark || prev < 0f) return CalloutKind.None;
            if (prev > MinuteMark && remaining <= MinuteMark && remaining > 0f)
            {
                _minuteSaid = true;
                return CalloutKind.OneMinuteLeft;
            }
            return CalloutKind.None;
        }
    }

    public static class MomentScores
    {
        /// <summary>
        /// Returns false with both scores 0 on null input or, in team modes, when me is not on team
        /// 0 or 1.
        /// </summary>
        public static bool Of(IReadOnlyList<CombatantState> all, ModeRules rules, CombatantState me,
            out int mine, out int bestOther)
        {
            mine = 0;
            bestOther = 0;
            if (all == null || rules == null || me == null) return false;

            if (rules.HasTeams)
            {
                if (me.Team != 0 && me.Team != 1) return false;
                int a = 0, b = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    CombatantState c = all[i];
                    if (c == null) continue;
                    // Team totals sum TeamScoreOf over every non-null combatant on that team, with
                    // no Present check.
                    if (c.Team == 0) a += rules.TeamScoreOf(c);
                    else if (c.Team == 1) b += rules.TeamScoreOf(c);
                }
                mine = me.Team == 0 ? a : b;
                bestOther = me.Team == 0 ? b : a;
                return true;
            }

            // Free-for-all compares own kills with the best kill count among other present
            // combatants. me is excluded by reference or by Id, and bestOther stays 0 if there are
            // no others.
            mine = me.Kills;
            for (int i = 0; i < all.Count; i++)
            {
                CombatantState c = all[i];
                if (c == null || !c.Present || c == me || c.Id == me.Id) continue;
                if (c.Kills > bestOther) bestOther = c.Kills;
            }
            return true;
        }
    }

    public sealed class CalloutQueue
    {
        public const float ShowSeconds = 1.8f;
        public const float HeldSeconds = 2f;
        public const float MaxWaitSeconds = 2f;

        public CalloutKind Current { get; private set; }
        public CalloutKind Held { get; private set; }
        public float Age { get; private set; }
        public float Waited { get; private set; }

        private float _heldAge;

        /// <summary>
        /// Returns true only when kind becomes Current. A kind at least as high as Current replaces
        /// it and restarts its timers. A lower kind replaces Held if it ranks at least as high as
        /// Held, and is otherwise dropped. A promoted kind equal to Held also clears Held, so it is
        /// not shown twice.
        /// </summary>
        public bool Push(CalloutKind kind)
        {
            if (kind == CalloutKind.None) return false;
            if (Current == CalloutKind.None || kind >= Current)
            {
                Current = kind;
                Age = 0f;
                Waited = 0f;
                if (Held == kind) Held = CalloutKind.None;
                return true;
            }
            if (Held == CalloutKind.None || kind >= Held)
            {
                Held = kind;
                _heldAge = 0f;
            }
            return false;
        }

        /// <summary>
        /// Returns true when a held cue takes over after Current's ShowSeconds. Held cues expire on
        /// their own clock. Example: a cue held at 0.1s, then a push at 1.0s restarts Current.
        /// Current ends at 2.8s, but the held cue expired just after 2.1s, so nothing follows.
        /// </summary>
        public bool Tick(float dt)
        {
            if (Held != CalloutKind.None)
            {
                _heldAge += dt;
                if (_heldAge > HeldSeconds) Held = CalloutKind.None;
            }
            if (Current == CalloutKind.None) return false;
            Age += dt;
            if (Age < ShowSeconds) return false;
            Current = Held;
            Held = CalloutKind.None;
            Age = 0f;
            Waited = 0f;
            return Current != CalloutKind.None;
        }

        /// <summary>
        /// Alternative to Tick for while a cue cannot be shown: Age does not advance. After more
        /// than MaxWaitSeconds of waiting, Current is replaced by the held cue, or cleared if none
        /// is held.
        /// </summary>
        public void TickWaiting(float dt)
        {
            if (Held != CalloutKind.None)
            {
                _heldAge += dt;
                if (_heldAge > HeldSeconds) Held = CalloutKind.None;
            }
            if (Current == CalloutKind.None) return;
            Waited += dt;
            if (Waited <= MaxWaitSeconds) return;
            Current = Held;
            Held = CalloutKind.None;
            Age = 0f;
            Waited = 0f;
        }

        public void Clear()
        {
            Current = CalloutKind.None;
            Held = CalloutKind.None;
            Age = 0f;
            Waited = 0f;
            _heldAge = 0f;
        }
    }

    public sealed class MatchIntro
    {
        /// <summary>
        /// Steps * StepSeconds equals StartWindow: four 0.8s steps fill 3.2s.
        /// </summary>
        public const float StepSeconds = 0.8f;
        public const int Steps = 4;
        public const float StartWindow = 3.2f;
        public const float ResetDrop = 1f;

        public static readonly string[] Words = { "3", "2", "1", "FIGHT" };

        public static float Length => StartWindow;

        private float _last = -1f;
        private bool _decided;
        private bool _showing;

        public void Reset()
        {
            _decided = false;
            _showing = false;
            _last = -1f;
        }

        /// <summary>
        /// Returns an index into Words, or -1. Example: elapsed 0.5 gives 0 and 2.5 gives 3, while
        /// 3.2 gives step 4, which ends the countdown.
        /// </summary>
        public int Observe(float elapsed)
        {
            // A drop of more than ResetDrop seconds is treated as a restarted clock, so the show
            // decision is made again.
            if (_last >= 0f && elapsed < _last - ResetDrop)
            {
                _decided = false;
                _showing = false;
            }
            _last = elapsed;

            if (elapsed <= 0f) return -1;

            // Decided once per run: the countdown only shows if the first positive sample falls
            // inside StartWindow, so joining late skips it.
            if (!_decided)
            {
                _decided = true;
                _showing = elapsed <= StartWindow;
            }
            if (!_showing) return -1;

            int step = (int)(elapsed / StepSeconds);
            if (step >= Steps)
            {
                _showing = false;
                return -1;
            }
            return step;
        }
    }

    public sealed class LeadCalloutGate
    {
        /// <summary>
        /// Mutable static tuning, shared by every gate.
        /// </summary>
        public static float HoldAfterIntroSeconds = 1.5f;
        public static int FirstLeadMargin = 2;
        public static float FirstLeadWindowSeconds = 30f;

        /// <summary>
        /// With the defaults this is 3.2 + 1.5 = 4.7s, and OpeningEnds adds 30 to make 34.7s.
        /// Negative tuning counts as zero.
        /// </summary>
        public static float HoldUntil => MatchIntro.Length + (HoldAfterIntroSeconds > 0f ? HoldAfterIntroSeconds : 0f);

        public static float OpeningEnds => HoldUntil + (FirstLeadWindowSeconds > 0f ? FirstLeadWindowSeconds : 0f);

        public bool FirstSaid => _firstSaid;
        public LeadWatch Watch => _watch;
        public bool Owed => _owed;

        private readonly LeadWatch _watch = new LeadWatch();
        private bool _seeded;
        private bool _firstSaid;
        private bool _owed;
        private int _lastMine;

        public void Reset()
        {
            _watch.Reset();
            _seeded = false;
            _firstSaid = false;
            _owed = false;
            _lastMine = 0;
        }

        /// <summary>
        /// The LeadWatch is updated on every call, so its Ahead state stays current even while
        /// output is suppressed. During the opening window, the first TookLead needs a margin of
        /// FirstLeadMargin. At the window's end, an existing lead is announced on a score or kept
        /// owed until the next one, and dropped if it is lost first. After that, raw lead changes
        /// pass through.
        /// </summary>
        public CalloutKind Observe(int mine, int bestOther, float elapsed)
        {
            CalloutKind raw = _watch.Observe(mine, bestOther);
            bool scored = _seeded && mine > _lastMine;
            _lastMine = mine;

            if (!_seeded)
            {
                _seeded = true;
                // Starting to observe after the hold skips the first-lead logic entirely.
                if (elapsed >= HoldUntil) _firstSaid = true;
                return CalloutKind.None;
            }

            if (elapsed < HoldUntil) return CalloutKind.None;

            if (!_firstSaid && elapsed >= OpeningEnds)
            {
                _firstSaid = true;
                _owed = _watch.Ahead;
                if (!_owed) return CalloutKind.None;
                // Announced at the window's end only if this sample also scored; otherwise it
                // stays owed for the _owed branch below. With a zero window it is announced at
                // once.
                if (!scored && FirstLeadWindowSeconds > 0f) return CalloutKind.None;
                _owed = false;
                return CalloutKind.TookLead;
            }

            if (!_firstSaid)
            {
                int margin = FirstLeadMargin > 1 ? FirstLeadMargin : 1;
                // Example with margin 2: leading 3 to 2 gives nothing, while 4 to 2 gives
                // TookLead.
                if (mine - bestOther < margin) return CalloutKind.None;
                _firstSaid = true;
                return CalloutKind.TookLead;
            }

            if (_owed)
            {
                if (!_watch.Ahead)
                {
                    _owed = false;
                    return CalloutKind.None;
                }
                if (!scored) return CalloutKind.None;
                _owed = false;
                return CalloutKind.TookLead;
            }

            // Raw transitions during the hold or opening window were absorbed by the watch and are
            // not replayed.
            return raw;
        }
    }

    public static class MatchIntroGoal
    {
        public const string HardcoreWord = "HARDCORE";

        public static string Separator => "  ·  ";

        public static string Goal(ModeRules rules, int scoreLimit)
        {
            // Empty for null rules or a non-positive limit; team modes use their score label,
            // falling back to KILLS.
            if (rules == null || scoreLimit <= 0) return string.Empty;
            string label = rules.HasTeams && !string.IsNullOrEmpty(rules.TeamScoreLabel)
                ? rules.TeamScoreLabel
                : "KILLS";
            // Invariant culture keeps the digits the same in every locale, giving for example
            // FIRST TO 30 KILLS.
            return (rules.HasTeams ? "FIRST TEAM TO " : "FIRST TO ")
                + scoreLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " " + label;
        }

        public static string TimeWords(float timeLimitSeconds)
        {
            if (!(timeLimitSeconds > 0f)) return string.Empty;
            // Subtracting 0.001 before rounding up stops a tiny float overshoot from adding a
            // second. For example, 600.0004 gives 600 and 10 MIN, and 90 gives 1:30.
            int secs = UnityEngine.Mathf.CeilToInt(timeLimitSeconds - 0.001f);
            if (secs % 60 == 0)
                return (secs / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MIN";
            return (secs / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   (secs % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Line(ModeRules rules, int scoreLimit, float timeLimitSeconds, bool hardcore)
        {
            return Compose(rules, scoreLimit, timeLimitSeconds, hardcore ? HardcoreWord : null);
        }

        public static string Line(ModeRules rules, GameConfig cfg, bool hardcore)
        {
            // A null cfg passes a zero time limit, which TimeWords turns into no time text.
            if (rules == null) return string.Empty;
            return Line(rules, rules.ScoreLimit(cfg), cfg != null ? cfg.TimeLimit : 0f, hardcore);
        }

        public static string LineRich(ModeRules rules, int scoreLimit, float timeLimitSeconds, bool hardcore)
        {
            // Wraps HARDCORE in a rich-text colour tag built from the RGB hex of
            // BlockStyle.DangerText.
            string hardcoreRich = hardcore
                ? "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(BlockStyle.DangerText) + ">HARDCORE</color>"
                : null;
            return Compose(rules, scoreLimit, timeLimitSeconds, hardcoreRich);
        }

        public static string LineRich(ModeRules rules, GameConfig cfg, bool hardcore)
        {
            if (rules == null) return string.Empty;
            return LineRich(rules, rules.ScoreLimit(cfg), cfg != null ? cfg.TimeLimit : 0f, hardcore);
        }

        /// <summary>
        /// Goal and time are joined by Separator. If both are empty, the rules' Title is used
        /// instead, and the hardcore text is appended last.
        /// </summary>
        private static string Compose(ModeRules rules, int scoreLimit, float timeLimitSeconds, string hardcoreWords)
        {
            if (rules == null) return string.Empty;

            string goal = Goal(rules, scoreLimit);
            string time = TimeWords(timeLimitSeconds);
            if (time.Length > 0) goal = goal.Length > 0 ? goal + Separator + time : time;
            if (goal.Length == 0) goal = rules.Title ?? string.Empty;
            if (!string.IsNullOrEmpty(hardcoreWords)) goal = goal + Separator + hardcoreWords;
            return goal;
        }
    }
}
