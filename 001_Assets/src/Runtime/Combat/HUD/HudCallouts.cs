/*
 * Turns the local player's kills, streaks, lead changes and match alerts into banner callouts with
 * audio stings, and plays a four-beat match intro. A static hook adds this component to the game
 * runner whenever the HUD is built. Update builds the banner nodes once and clears round-scoped
 * trackers when the local body object changes or a rematch rebases the clock. It then feeds each
 * tracker's result into one callout queue. ServeQueue decides whether the current callout may
 * stamp, given the banner lane shared through HudLanes, and DrawCallout paints it while holding
 * that lane. Preview paints the same banner and intro from a supplied pose without touching match
 * state.
 */
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // Builds its nodes once and re-finds nothing.
    public sealed class HudCallouts : MonoBehaviour, IHudPreview
    {
        public const float CalloutFontSize = 34f;
        public const float CalloutWidth = 620f;
        public const float CalloutHeight = 44f;
        public const float CalloutRightX = -40f;

        public const float SubFontSize = 20f;
        public const float SubHeight = 26f;
        public const float PopScale = 1.2f;
        // Registered from code so a scene built before this script still gets its callouts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Multicast delegates are identity-keyed: unsubscribe first so back-to-back play sessions
            // (Home -> play -> Home -> play with no domain reload) cannot stack two handlers.
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        private static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (runner == null) return;
            // At most one HudCallouts is added per runner: a later Built event for the same runner
            // finds the existing component and does nothing.
            if (runner.GetComponent<HudCallouts>() == null) runner.gameObject.AddComponent<HudCallouts>();
        }
        /// <summary>
        /// The kill, lead, alert and streak trackers are polled in Update, and their results reach
        /// _queue through Raise. _intro instead drives the separate intro beats.
        /// </summary>
        private readonly KillMomentsCore _kills = new KillMomentsCore();
        private readonly LeadCalloutGate _lead = new LeadCalloutGate();
        private readonly MatchAlerts _alerts = new MatchAlerts();
        private readonly MatchIntro _intro = new MatchIntro();
        private readonly CalloutQueue _queue = new CalloutQueue();
        private readonly StreakWatch _watch = new StreakWatch();
        /// <summary>
        /// -1 means no match clock has been seen yet, so the rematch check in Update cannot fire on
        /// the first running frame.
        /// </summary>
        private float _lastElapsed = -1f;
        private readonly RangeCalloutGate _rangeGate = new RangeCalloutGate();
        private readonly HudBlockWords _blockWords = new HudBlockWords();
        // Last frame's banner-lane decision.
        private bool _bannersHere = true;

        /// <summary>
        /// Negative infinity makes clock minus this infinite, so the first celebrating stamp passes
        /// the spacing checks in StartStamp, and ShowBanner is handed an infinite age.
        /// </summary>
        private float _burstAt = float.NegativeInfinity;
        private float _glowAt = float.NegativeInfinity;

        // Shown-state, so each callout's flashes play once when it lands, not every frame it holds.
        private int _shownStep = -1;
        /// <summary>
        /// The sub-line is captured at stamp time, so held-streak bits that change later do not
        /// rewrite it while it is on screen.
        /// </summary>
        private string _shownSub;

        // The prompts name bindings, so a remap rebuilds them.
        private static string _pressUav, _pressUavKey;
        /// <summary>
        /// Each cached prompt is paired with the key label it was built from; PressLine compares
        /// the two to decide whether to rebuild.
        /// </summary>
        private static string _pressMortar, _pressMortarKey;
        private static string _pressAirstrike, _pressAirstrikeKey;
        // Round-scoped state; a new body clears it.
        private byte _heldBits;
        /// <summary>
        /// Compared by reference in Update; any different object, null included, resets the
        /// trackers, the queue and the stamp flags.
        /// </summary>
        private CombatantState _body;
        /// <summary>
        /// Set from the mode rules on running match frames; it selects the tag wording for
        /// OneKillLeft.
        /// </summary>
        private bool _oneLeftIsTags;

        // One stamp on screen at a time; the rest wait their turn, so four kills inside a second are
        // four beats and four punch-ins rather than one smear.
        private bool _built, _stamped;
        private bool _stung;
        /// <summary>
        /// Counts every audible sting, both from stamps and from audio-only cues, and is exposed
        /// only through StingCount.
        /// </summary>
        private int _stings;
        /// <summary>
        /// Refreshed on each active frame from the runner config, then passed to StreakWatch and to
        /// Celebrates in StartStamp.
        /// </summary>
        private bool _hardcore;
        // Whether this holds the banner lane.
        private bool _holdingLane;

        public HudBlockWords BlockWords => _blockWords;
        public CalloutQueue Queue => _queue;
        public bool Stamped => _stamped;
        public bool Stung => _stung;
        public int StingCount => _stings;
        public string PreviewKey => "banner";

        private void OnDestroy()
        {
            // Releases without checking _holdingLane, so the lane is freed whatever the flag says.
            HudLanes.Release(HudLanes.Lane.Banner, this);
        }

        private void OnDisable()
        {
            // Update does not run while this is disabled, so nothing reclaims the lane until it is
            // enabled again.
            ReleaseLane();
        }

        private void Update()
        {
            // While a preview holds the HUD, nothing here runs.
            if (HudPreviews.Holding) return;
            var runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null) return;
            // Building waits for HudRoot.Instance. Until it exists, Update returns here every
            // frame, so no tracker observes anything before the nodes exist.
            if (!_built)
            {
                var hud = HudRoot.Instance;
                if (hud == null) return;
                Build(hud);
            }

            var sim = runner.Sim;
            float now = sim.Time;
            var body = runner.LocalPlayer;
            // A new local body object starts a fresh round for these trackers. Kill, lead, alert
            // and streak state, the queue, the stamp flags and the intro goal line are cleared, so
            // nothing from the previous body carries over.
            if (!ReferenceEquals(body, _body))
            {
                _body = body;
                _kills.Reset();
                _lead.Reset();
                _alerts.Reset();
                _watch.Reset();
                _queue.Clear();
                _stamped = false;
                _stung = false;
                _goalRich = null;
            }

            // The body-change reset above has already run, so a null body still clears state
            // before everything is hidden and the lane released.
            if (BenchRunner.PhotoMode || body == null)
            {
                HideAll();
                return;
            }

            bool replaying = KillcamDirector.IsReplaying;
            // Range callouts arm with the round.
            _rangeGate.Look(runner.IsRange, runner.IsRange && RangeRound.AnyLive);
            // On the rising edge of a live range round, kill tracking and any queued callout
            // restart, so kills from before the round cannot fire.
            if (_rangeGate.JustStarted) { _kills.Reset(); _queue.Clear(); _stamped = false; _stung = false; }
            // ObserveKills is evaluated before the range gate, so outside a replay the kill
            // tracker is fed every frame even when GateForRange discards its result.
            CalloutKind kill = GateForRange(ObserveKills(_kills, body, now, replaying),
                runner.IsRange, _rangeGate.Open);

            if (replaying)
            {
                // A replay's kills are the film's, not the match's: nothing stamps over the film.
                _queue.Clear();
                // Clearing the flags along with the queue means the first callout after the replay
                // stamps and stings fresh.
                _stamped = false;
                _stung = false;
                HideAll();
                return;
            }

            Raise(kill);

            // Read before ServeQueue runs, so SubText in StartStamp sees this frame's streak
            // holdings.
            _heldBits = body.StreaksHeld;
            _hardcore = HudHardcore.IsHardcore(runner.Config);

            _watch.Look(sim, body, StreakView.EnemyRadarOn(sim, body), _hardcore);
            // Each cue StreakWatch produced this frame goes through RaiseCue; audio-only cues
            // sting at once and never enter the queue.
            for (int i = 0; i < _watch.Count; i++) RaiseCue(_watch.Cues[i]);

            // Lead, alert and intro logic run only in a live non-range match. Otherwise introStep
            // stays -1 and DrawIntro hides any intro on screen.
            bool matchRunning = !runner.IsRange && sim.MatchEnabled && !sim.Match.Ended;
            int introStep = -1;
            if (matchRunning)
            {
                float elapsed = sim.Match.Elapsed;
                // Match rematch rebases Elapsed near zero without live Body identity (or this panel) dropping.
                if (_lastElapsed >= 0f && elapsed < _lastElapsed - 1f)
                {
                    // Example: Elapsed goes from 300 to 0.2, and 0.2 < 299, so lead, alert state
                    // and the goal line reset. A drop of one second or less is ignored.
                    _lead.Reset();
                    _alerts.Reset();
                    _goalRich = null;
                }

                _lastElapsed = elapsed;
                introStep = _intro.Observe(elapsed);

                var rules = ModeRules.For(sim.Match.Mode);
                _oneLeftIsTags = rules.UsesTags;
                // Lead and score alerts need both sides' scores. When MomentScores cannot produce
                // them, only the clock alert is checked this frame.
                if (MomentScores.Of(sim.Combatants, rules, body, out int ours, out int theirs))
                {
                    Raise(_lead.Observe(ours, theirs, elapsed));
                    Raise(_alerts.ObserveScore(ours, rules.ScoreLimit(sim.Config)));
                }
                Raise(_alerts.ObserveClock(MatchRules.TimeRemaining(sim), sim.Config.TimeLimit));

                if (introStep >= 0 && _goalRich == null)
                {
                    // Built on the first intro frame and kept until a body change or a rematch
                    // clears it, so later frames reuse the same line.
                    _goalRich = MatchIntroGoal.LineRich(rules, sim.Config, _hardcore);
                }
            }

            float clock = FrameClock.Now;
            // The queue runs on FrameClock rather than sim.Time; bannersHere reflects whether
            // banners are allowed on this map type.
            ServeQueue(FrameClock.Delta, clock, bannersHere: HudLanes.BannersAllowedOn(runner.IsRange));
            DrawCallout(clock);

            // The intro hides while the local player is dead. Outside a running match it gets
            // elapsed 0, and its step is already -1 there.
            DrawIntro(IntroStepShown(introStep, body.Alive), elapsed: matchRunning ? sim.Match.Elapsed : 0f);
        }

        // Pure half of ServeQueue's banner gate.
        public static bool StampAllowed(bool isRange, bool laneClaimedByOther)
        {
            // True only when banners are allowed on this map type and no other source has claimed
            // the lane.
            return HudLanes.BannersAllowedOn(isRange) && !laneClaimedByOther;
        }

        // The callout queue's serve step: tick, sting, lane check and stamp.
        private void ServeQueue(float dt, float clock, bool bannersHere)
        {
            // Stored for DrawCallout, which hides the banner on frames where this is false even
            // when a callout is stamped.
            _bannersHere = bannersHere;
            // The queue clock advances only while nothing is current or the current callout is
            // already stamped; a waiting unstamped callout ages through TickWaiting instead. When
            // Tick returns true, both flags clear so the next current callout gets its own stamp
            // and sting.
            if (_queue.Current == CalloutKind.None || _stamped)
            {
                if (_queue.Tick(dt))
                {
                    _stamped = false;
                    _stung = false;
                }
            }
            if (_queue.Current == CalloutKind.None || _stamped) return;
            // With no banners on this map type, the callout is marked stamped after its sting. It
            // then counts down through Tick while DrawCallout keeps it hidden.
            if (!bannersHere)
            {
                // On-field reads keep their sting even when this screen yields the eye.
                StingOnce(_queue.Current);
                _stamped = true;
                return;
            }
            if (!HudLanes.BannerMayShow(this, clock, !bannersHere))
            {
                // No free lane: age the waiting callout in place and let the next clean frame stamp it.
                // A fresh push in the queue re-arms its sting.
                StingOnce(_queue.Current);
                var held = _queue.Current;
                float before = _queue.Waited;
                _queue.TickWaiting(dt);
                // If the current item changed or its wait time went down during TickWaiting, a
                // different or re-pushed callout is now waiting, so _stung clears and it gets its
                // own sting.
                if (_queue.Current != held || _queue.Waited < before) _stung = false;
                return;
            }
            StartStamp(_queue.Current, clock);
        }

        private void StartStamp(CalloutKind kind, float clock)
        {
            BannerTier tier = HudBlockWords.TierFor(kind);
            _stamped = true;
            _shownSub = SubText(kind, _heldBits);
            StingOnce(kind);
            HudBlockWords.EmitStampCues(tier);
            if (HudBlockWords.Celebrates(tier, _hardcore))
            {
                // A celebrating stamp restarts burst or glow only once the previous one has run
                // its full length. Back-to-back stamps therefore do not retrigger the flash, and a
                // non-celebrating stamp cancels the burst but leaves the glow time alone.
                if (clock - _burstAt >= CalloutBannerTuning.BurstSeconds) _burstAt = clock;
                if (clock - _glowAt >= CalloutBannerTuning.GlowSeconds) _glowAt = clock;
            }
            else _burstAt = float.NegativeInfinity;
            _blockWords.Restamp();
        }

        // The intro draws only for a local player who is alive.
        public static int IntroStepShown(int step, bool localAlive) => localAlive ? step : -1;

        private void Raise(CalloutKind kind)
        {
            // When Push returns true, both flags clear so ServeQueue stamps and stings the current
            // callout afresh.
            if (_queue.Push(kind)) { _stamped = false; _stung = false; }
        }

        private void RaiseCue(StreakCallout cue)
        {
            if (cue.AudioOnly)
            {
                // Audio-only cues sting without a banner.
                SoundSting(cue.Kind);
                return;
            }
            Raise(cue.Kind);
        }

        // The replay gate sits in one place.
        public static CalloutKind ObserveKills(KillMomentsCore core, CombatantState me, float now,
            bool replaying) =>
            core == null || me == null || replaying ? CalloutKind.None : core.Observe(me.Kills, me.Deaths, me.Alive, now);

        // A range with no live round never fires a moment.
        public static CalloutKind GateForRange(CalloutKind raised, bool isRange, bool rangeRoundLive) =>
            isRange && !rangeRoundLive ? CalloutKind.None : raised;

        // Rising edge of a live range round.
        public static bool RangeRoundJustStarted(bool isRange, bool wasLive, bool isLive) =>
            isRange && isLive && !wasLive;

        // The sting fires once per stamp, never again while the stamp holds.
        private void StingOnce(CalloutKind kind)
        {
            if (_stung) return;
            _stung = true;
            SoundSting(kind);
        }

        /// <summary>
        /// Every audible sting passes through here and is counted, whether it comes from StingOnce
        /// or an audio-only cue.
        /// </summary>
        private void SoundSting(CalloutKind kind) { _stings++; Sting(kind); }

        private static void Sting(CalloutKind kind)
        {
            GameAudio audio = GameAudio.Instance;
            if (audio == null) return;
            // Multi-kill and streak stings rise in pitch with the tier (1.00, 1.12, 1.26). The
            // streak-ready kinds and any unlisted kind play nothing.
            switch (kind)
            {
                case CalloutKind.DoubleKill: audio.PlayCallout(SoundId.UiMultiKill, 1.00f); break;
                case CalloutKind.TripleKill: audio.PlayCallout(SoundId.UiMultiKill, 1.12f); break;
                case CalloutKind.MultiKill: audio.PlayCallout(SoundId.UiMultiKill, 1.26f); break;
                case CalloutKind.Streak5: audio.PlayCallout(SoundId.UiStreak, 1.00f); break;
                case CalloutKind.Streak10: audio.PlayCallout(SoundId.UiStreak, 1.12f); break;
                case CalloutKind.Streak15: audio.PlayCallout(SoundId.UiStreak, 1.26f); break;
                case CalloutKind.TookLead: audio.PlayCallout(SoundId.UiLeadTaken, 1.00f); break;
                case CalloutKind.LeadLost: audio.PlayCallout(SoundId.UiLeadLost, 1.00f); break;
                case CalloutKind.OneKillLeft:
                case CalloutKind.OneMinuteLeft:
                    audio.PlayCallout(SoundId.UiAlert, 1.00f);
                    break;
                case CalloutKind.StreakReadyUav:
                case CalloutKind.StreakReadyMortar:
                case CalloutKind.StreakReadyAirstrike:
                    break;
            }
        }

        private void Build(HudRoot hud)
        {
            _blockWords.Build(hud);
            _built = true;
        }

        private void HideAll()
        {
            // The lane is released before the _built check, so even an unbuilt panel gives up a
            // claim.
            ReleaseLane();
            if (!_built) return;
            _blockWords.HideAll();
            // Resetting to -1 makes the next intro beat count as new, so its sound and stamp cue
            // play again.
            _shownStep = -1;
        }

        private void ReleaseLane()
        {
            // The flag limits Release to one call per claim.
            if (!_holdingLane) return;
            HudLanes.Release(HudLanes.Lane.Banner, this);
            _holdingLane = false;
        }

        // Words, then a held pause, while this holds the banner lane.
        private void DrawCallout(float clock)
        {
            var kind = _queue.Current;
            // The banner shows only when a callout is current, stamped, and banners are allowed
            // here. On any other frame it hides and frees the lane for other sources.
            if (kind == CalloutKind.None || !_stamped || !_bannersHere)
            {
                if (_built) _blockWords.HideBanner();
                ReleaseLane();
                return;
            }
            float age = _queue.Age;
            float remain = CalloutQueue.ShowSeconds - age;
            // The claim runs to the callout's remaining show time, with a floor of 0.05 s. With
            // 0.5 s left it lasts until clock + 0.5; past the end it still covers the next 0.05 s.
            HudLanes.Claim(HudLanes.Lane.Banner, this, clock + (remain > 0.05f ? remain : 0.05f), clock);
            _holdingLane = true;

            // Burst and glow are passed as time since they started.
            _blockWords.ShowBanner(kind, HudBlockWords.TierFor(kind), _oneLeftIsTags, _shownSub, age,
                clock - _burstAt, clock - _glowAt);
        }

        // The match intro: four centered beats, each a fresh stamp, 0.8s apart.
        private string _goalRich;
        /// <summary>
        /// Match elapsed time when the current intro run first showed; the goal line animates from
        /// that moment.
        /// </summary>
        private float _goalAt;

        private void DrawIntro(int step, float elapsed)
        {
            if (step < 0)
            {
                // A negative step hides the intro only on the transition, not on every later
                // frame.
                if (_shownStep >= 0) { _blockWords.HideIntro(); _shownStep = -1; }
                return;
            }
            if (step != _shownStep)
            {
                // Only the first beat of a run sets _goalAt, so the goal line's elapsed keeps
                // running across the later beats.
                if (_shownStep < 0) _goalAt = elapsed;
                _shownStep = step;
                // Beat 3 is the last and plays the match-start sound; earlier beats tick.
                if (GameAudio.Instance != null) GameAudio.Instance.PlayCallout(step == 3 ? SoundId.UiMatchStart : SoundId.UiCountTick);
                UiFeedback.Emit(UiCue.Stamp);
            }
            // Time into the current beat. If StepSeconds is 0.8, elapsed 1.0 on step 1 gives 0.2.
            float age = elapsed - step * MatchIntro.StepSeconds;
            _blockWords.ShowIntro(step, age, _goalRich, elapsed: elapsed - _goalAt);
        }

        // Paints from the pose only, never this match's own callout state.
        public void Preview(in HudPose pose, float tSeconds)
        {
            // Preview can run before Update has built anything, so it builds against a HudRoot on
            // this object or, failing that, the global one.
            if (!_built)
            {
                var hud = GetComponent<HudRoot>();
                if (hud == null) hud = HudRoot.Instance;
                if (hud == null) return;
                Build(hud);
            }
            // Hiding first means a pose with no callout or intro leaves a clear HUD; range poses
            // stop here.
            _blockWords.HideAll();
            if (pose.IsRange) return;
            // NaN or negative preview times clamp to 0.
            float t = float.IsNaN(tSeconds) || tSeconds < 0f ? 0f : tSeconds;
            var rules = ModeRules.For(pose.Mode);
            var kind = pose.Callout;
            if (kind != CalloutKind.None && !(pose.Hardcore && IsEnemyWarning(kind)))
            {
                BannerTier tier = HudBlockWords.TierOf(kind, pose.CalloutTier);
                // Celebrating tiers start burst and glow at t; -1 marks no celebration.
                float celebrationAt = HudBlockWords.Celebrates(tier, pose.Hardcore) ? t : -1f;
                _blockWords.Restamp();
                _blockWords.ShowBanner(kind, tier, rules.UsesTags, SubText(kind, HeldBitsOf(pose)),
                    age: t, burstAt: celebrationAt, glowAt: celebrationAt);
            }

            int introStep = PoseIntroStep(pose.IntroStep);
            // The goal line uses a time limit recovered from the pose clock. Its elapsed value is
            // the start of this beat plus t.
            if (introStep >= 0) _blockWords.ShowIntro(introStep, t,
                    MatchIntroGoal.LineRich(rules, pose.Limit, PoseTimeLimit(pose.ClockSeconds), pose.Hardcore), introStep * MatchIntro.StepSeconds + t);
        }

        void IHudPreview.Preview(in HudPose pose, float tSeconds) => Preview(in pose, tSeconds);

        // The time limit behind this clock: within the intro's length of a whole minute, that minute;
        // otherwise the clock itself. No clock, no limit.
        public static float PoseTimeLimit(float clockSeconds)
        {
            // The negated comparison also returns 0 for NaN.
            if (!(clockSeconds > 0f)) return 0f;
            // Rounds the clock up to a whole minute; the small offset keeps exact minutes in
            // place. For example, 120 gives 120 and 125 gives 180.
            float stepCeil = Mathf.Ceil(clockSeconds / 60f - 0.0001f) * 60f;
            // If the gap to that minute exceeds the intro length, the clock itself is kept. If
            // Length were 3.2, 178 would give 180 (gap 2) while 125 would stay 125 (gap 55).
            return stepCeil - clockSeconds > MatchIntro.Length + 0.001f ? clockSeconds : stepCeil;
        }

        // Coach pose intro codes: 3,2,1 the beats in order, GO (-1) the fourth, anything else off.
        public static int PoseIntroStep(int introStep)
        {
            // Pose codes count down 3, 2, 1, then -1 for GO, and map to beat indices 0 to 3. A 0
            // or any other code means no intro.
            switch (introStep)
            {
                case 3: return 0;
                case 2: return 1;
                case 1: return 2;
                case -1: return 3;
                default: return -1;
            }
        }

        // The held bits back out of the pose.
        private static byte HeldBitsOf(in HudPose pose)
        {
            // Ready and Held tiles both count as holding, so the pose's sub-line follows the same
            // mortar-bit rule SubText applies in play.
            byte bits = 0;
            if (Holds(pose.Uav)) bits |= Killstreaks.BitOf(StreakKind.Uav);
            if (Holds(pose.Mortar)) bits |= Killstreaks.BitOf(StreakKind.Mortar);
            if (Holds(pose.Airstrike)) bits |= Killstreaks.BitOf(StreakKind.Airstrike);
            return bits;
        }

        private static bool Holds(HudPoseStreak tile) =>
            tile.State == StreakTileState.Ready || tile.State == StreakTileState.Held;

        // The call words.
        public static string Words(CalloutKind kind, bool tags) => kind switch
        {
            CalloutKind.DoubleKill => TextDouble,
            CalloutKind.TripleKill => TextTriple,
            CalloutKind.MultiKill => TextMulti,
            CalloutKind.Streak5 => TextStreak5,
            CalloutKind.Streak10 => TextStreak10,
            CalloutKind.Streak15 => TextStreak15,
            CalloutKind.TookLead => TextTookLead,
            CalloutKind.LeadLost => TextLeadLost,
            CalloutKind.StreakReadyUav => TextReadyUav,
            CalloutKind.StreakReadyMortar => TextReadyMortar,
            CalloutKind.StreakReadyAirstrike => TextReadyAirstrike,
            CalloutKind.StreakCalledUav => TextCalledUav,
            CalloutKind.StreakCalledMortar => TextCalledMortar,
            CalloutKind.StreakCalledAirstrike => TextCalledAirstrike,
            CalloutKind.EnemyUav => TextEnemyUav,
            CalloutKind.EnemyMortar => TextEnemyMortar,
            CalloutKind.EnemyAirstrike => TextEnemyAirstrike,
            CalloutKind.OneKillLeft => tags ? TextOneTag : TextOneKill,
            CalloutKind.OneMinuteLeft => TextMinute,
            _ => string.Empty,
        };

        // The shorter form, where one exists.
        public static string ShortWords(CalloutKind kind) => kind switch
        {
            CalloutKind.TookLead => TextTookLeadShort,
            _ => null,
        };

        // The sub is the teaching: which key, and what it does. Only for the streak callouts and the
        // enemy warnings.
        private const string TextDouble = "DOUBLE KILL";
        private const string TextTriple = "TRIPLE KILL";
        private const string TextMulti = "MULTI KILL";
        private const string TextStreak5 = "5 KILL STREAK";
        private const string TextStreak10 = "10 KILL STREAK";
        private const string TextStreak15 = "15 KILL STREAK";
        private const string TextTookLead = "YOU'VE TAKEN THE LEAD";
        private const string TextTookLeadShort = "TAKEN THE LEAD";
        private const string TextLeadLost = "LEAD LOST";
        private const string TextOneKill = "1 KILL LEFT";
        private const string TextOneTag = "1 TAG LEFT";
        private const string TextMinute = "ONE MINUTE LEFT";
        private const string TextReadyUav = "UAV READY";
        private const string TextReadyMortar = "MORTAR READY";
        private const string TextReadyAirstrike = "AIRSTRIKE READY";
        private const string TextCalledUav = "UAV ONLINE";
        private const string TextCalledMortar = "MORTAR CALLED";
        private const string TextCalledAirstrike = "AIRSTRIKE CALLED";
        private const string TextEnemyUav = "ENEMY UAV ONLINE";
        private const string TextEnemyMortar = "MORTAR INBOUND";
        private const string TextEnemyAirstrike = "AIRSTRIKE INBOUND";
        private const string SubEnemyUav = "YOU SHOW ON THEIR MAP";
        private const string SubEnemyMortar = "ENEMY STRIKE: TAKE COVER";
        private const string SubEnemyAirstrike = "ENEMY STRIKE: TAKE COVER";

        public static string SubText(CalloutKind kind, byte heldBits)
        {
            // Streak5 gets the mortar prompt only while the mortar bit is held. The ready kinds
            // get their press prompt, enemy warnings get a fixed line, and every other kind has no
            // sub-line (null).
            switch (kind)
            {
                case CalloutKind.Streak5:
                    return (heldBits & Killstreaks.BitOf(StreakKind.Mortar)) != 0 ? PressMortar() : null;
                case CalloutKind.StreakReadyUav:
                    return PressLine("streak.uav", "UAV", ref _pressUav, ref _pressUavKey);
                case CalloutKind.StreakReadyMortar:
                    return PressMortar();
                case CalloutKind.StreakReadyAirstrike:
                    return PressLine("streak.airstrike", "AIRSTRIKE", ref _pressAirstrike, ref _pressAirstrikeKey);
                case CalloutKind.EnemyUav:
                    return SubEnemyUav;
                case CalloutKind.EnemyMortar:
                    return SubEnemyMortar;
                case CalloutKind.EnemyAirstrike:
                    return SubEnemyAirstrike;
                default:
                    return null;
            }
        }

        private static string PressMortar() => PressLine("streak.mortar", "MORTAR", ref _pressMortar, ref _pressMortarKey);

        private static string PressLine(string action, string what, ref string line, ref string lineKey)
        {
            string word = KeyBindings.Label(action);
            // An empty label for the bound action falls back to the label of the action's default
            // binding.
            if (string.IsNullOrEmpty(word)) word = KeyBindings.LabelFor(KeyBindings.Default(action));
            // The line is rebuilt only on first use or when the label differs from the cached one.
            // A remap therefore changes the text, while steady frames reuse the same string.
            if (line == null || !string.Equals(word, lineKey))
            {
                lineKey = word;
                line = "PRESS " + word + ": " + what;
            }
            return line;
        }

        public static bool IsEnemyWarning(CalloutKind kind) =>
            kind == CalloutKind.EnemyUav || kind == CalloutKind.EnemyMortar || kind == CalloutKind.EnemyAirstrike;

        // Opens range callouts while a range round is live.
        public sealed class RangeCalloutGate
        {
            /// <summary>
            /// Last frame's live state; Look reads it before overwriting it so the rising edge can
            /// be seen.
            /// </summary>
            private bool _wasLive;

            public bool Open { get; private set; }       // Push/draw allowed this frame.
            public bool JustStarted { get; private set; } // Rising edge: a range round went live.

            public void Look(bool isRange, bool roundLiveNow)
            {
                bool live = isRange && roundLiveNow;
                JustStarted = RangeRoundJustStarted(isRange, _wasLive, live);
                // Open is always true off the range, and it stays true for the one frame after a
                // round ends because _wasLive still holds the previous value.
                Open = !isRange || live || _wasLive; // Staying open through the write avoids a half-drawn frame at round end.
                _wasLive = live;
            }
        }
    }
}
