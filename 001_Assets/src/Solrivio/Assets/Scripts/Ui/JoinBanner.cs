using System;
using System.Globalization;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// The late-joiner's match reminder: one spotlight, not a shelf of chrome. In a range
    /// build every line is already on screen, so a client that reaches play while the range
    /// is up stays bare.
    ///
    /// It says the match is running and where the clock stands, once, then steps aside.
    public sealed class JoinBanner : MonoBehaviour, IHudPreview
    {
        public enum Phase { Idle, Waiting, Showing, Done }

        /// The team words, one per side; a team index is valid when it falls inside this list.
        public static readonly string[] TeamWords = { "BLUE", "ORANGE" };

        /// The leader line: size, top edge, height, and the detail line's size and height,
        /// in the plate's own points.
        public const float HeadlineSize = 26f;
        public const float DetailSize = 18f;
        public const float HeadlineTop = 5f;
        public const float HeadlineHeight = 30f;
        public const float DetailHeight = 24f;

        /// The narrowest the plate may be. Clamped to the lane at any larger viewport, and at a
        /// tiny one the words put the floor under what the lane would allow. Height follows the
        /// lines, so it never needs a sibling of its own.
        public const float MinPlateWidth = 420f;

        /// The match-reminder length, and the late-join thresholds that introduce it.
        public const float ShowSeconds = 5f;
        public const float LateJoinSeconds = 5f;

        /// The separator between the phrases of a line.
        static string Dot => " · ";
        public const string JoinedWords = "JOINED IN PROGRESS";

        GameRunner _runner;
        HudRoot _hud;
        bool _decided;
        Phase _phase;
        float _waitSince;
        float _shownAt;
        bool _resnapped;
        Vector2 _base;

        RectTransform _root;
        CanvasGroup _group;
        BlockPlate _plate;
        TextMeshProUGUI _headline;
        TextMeshProUGUI _detail;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (runner == null || Application.isBatchMode) return;
            if (runner.GetComponent<JoinBanner>() == null) runner.gameObject.AddComponent<JoinBanner>();
        }

        /// True when the labelled match started, or the client joined it, at least five seconds
        /// ago, and the match carries a score rule, a clock, or both, and is still in progress,
        /// and no photo frame is being taken.
        ///
        /// Range never announces: its HUD already shows the match clock and the mode title.
        public static bool ShouldShow(bool isClient, bool isRange, bool matchEnabled, bool photoMode,
                                      float welcomeServerTime, float matchElapsed, bool matchEnded)
        {
            if (!isClient || isRange || !matchEnabled || photoMode || matchEnded) return false;
            return welcomeServerTime >= LateJoinSeconds && matchElapsed >= LateJoinSeconds;
        }

        /// "0:30" for a match reminder, minutes and seconds, never an hour readout.
        public static string Clock(float secondsLeft)
        {
            int t = secondsLeft > 0f ? Mathf.CeilToInt(secondsLeft) : 0;
            return ((t / 60).ToString(CultureInfo.InvariantCulture))
                 + ":" + (t % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// The whole plate in one string: the mode and its score cap if the rule has one, the
        /// clock and its time left if the match has a limit. If a combatant server runs neither rule,
        /// the panel teaches neither clock nor score cap; it still names the mode and
        /// reminds them they joined late (a client derives both readouts from
        /// the rule flags, never from the team count). `ScoreUnit(rules)` decides whether a
        /// "FIRST TO N" line carries a unit word: a tag score has one, a kill count does not.
        ///
        /// On a team mode the line ends with "YOU ARE <side colour>". A caller that colours
        /// the side itself (the headline) passes `hasTeams` false and colours its own word.
        public static string Text(string modeTitle, int scoreLimit, bool timed, float secondsLeft,
                                  bool hasTeams, int team, string scoreUnit = null)
        {
            string sep = Dot;
            string s = string.IsNullOrEmpty(modeTitle) ? "MATCH IN PROGRESS" : modeTitle.ToUpperInvariant();
            if (scoreLimit > 0)
            {
                s += sep + "FIRST TO " + scoreLimit.ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(scoreUnit)) s += " " + scoreUnit;
            }
            if (timed) s += sep + Clock(secondsLeft) + " LEFT";
            if (hasTeams && team >= 0 && team < TeamWords.Length) s += sep + "YOU ARE " + ColourVision.SideColourName(team);
            return s;
        }

        /// The join banner's `FIRST TO N <token>` unit: a mode whose score rule uses
        /// tags and names its team score label; a plain kill count has none. No rules object
        /// (harness): nothing to read.
        public static string ScoreUnit(ModeRules rules)
        {
            if (rules == null || !rules.UsesTags || string.IsNullOrEmpty(rules.TeamScoreLabel)) return null;
            return rules.TeamScoreLabel;
        }

        public static string TextFor(Sim.Sim sim, int localId)
        {
            if (sim == null) return "";
            var rules = ModeRules.For(sim.Match.Mode);
            int team = TeamOf(sim, localId);
            // The clock exists only when the match carries one; a timeless match
            // teaches no clock.
            bool timed = sim.Config != null && sim.Config.TimeLimit > 0f;
            return Text(rules.Title, rules.ScoreLimit(sim.Config), timed, timed ? MatchRules.TimeRemaining(sim) : 0f,
                        rules.HasTeams, team, ScoreUnit(rules));
        }

        /// True when the local combatant's team names a side herself sits on.
        public static bool IsSide(bool hasTeams, int team)
            => hasTeams && team >= 0 && team < TeamWords.Length;

        /// The side word alone beside the joining line: "TEAM BLUE" on a team mode. Empty when
        /// the mode has no teams or the team is not a valid side.
        public static string SideWords(bool hasTeams, int team)
            => IsSide(hasTeams, team) ? "TEAM " + ColourVision.SideColourName(team) : "";

        /// The plain headline: the joining words, followed by the side words on a team mode.
        public static string Headline(bool hasTeams, int team)
            => IsSide(hasTeams, team) ? JoinedWords + Dot + SideWords(hasTeams, team) : JoinedWords;

        /// The rich-text headline. The caller hands the side colour in; we pass it
        /// through `ColorUtility.ToHtmlStringRGB` and build the `<color=#XXXXXX>` wrapper around
        /// the side words. On a non-team mode, returns the plain headline verbatim so the FFA
        /// case stays clean of angle brackets.
        public static string HeadlineRich(bool hasTeams, int team, Color sideColour)
        {
            if (!IsSide(hasTeams, team)) return JoinedWords;
            string hex = ColorUtility.ToHtmlStringRGB(sideColour);
            return JoinedWords + Dot + "<color=#" + hex + ">" + SideWords(hasTeams, team) + "</color>";
        }

        /// The detail line alone: mode and qualifiers, no join. The headline carries the late-join
        /// message now, so the detail says only what the round is.
        /// `scoreUnit` passes through to `Text`: the detail line on a tag-score mode
        /// names the tag, the same way the join line does.
        public static string Detail(string modeTitle, int scoreLimit, bool timed, float secondsLeft,
                                    string scoreUnit = null)
            => Text(modeTitle, scoreLimit, timed, secondsLeft, false, -1, scoreUnit);

        public static string DetailFor(Sim.Sim sim)
        {
            if (sim == null) return "";
            var rules = ModeRules.For(sim.Match.Mode);
            // Time and score are independent qualifiers; the detail line carries whichever exist.
            bool timed = sim.Config != null && sim.Config.TimeLimit > 0f;
            return Detail(rules.Title, rules.ScoreLimit(sim.Config), timed, timed ? MatchRules.TimeRemaining(sim) : 0f,
                          ScoreUnit(rules));
        }

        static int TeamOf(Sim.Sim sim, int localId)
        {
            if (sim == null || localId < 0 || localId >= sim.Combatants.Count) return -1;
            return sim.Combatants[localId].Team;
        }

        /// Where the plate's width comes from, as a pure function of the two lines (Testable):
        /// the wider text, padded on both sides, never below the floor, never wider than the
        /// lane on a big viewport, and on a tiny one clamped to what fits at all. A negative
        /// floor is meaningless and treated as nil.
        public static float PlateWidth(float widestText, float laneWidth)
        {
            // The pad is the banner's tuning value.
            float pad = Mathf.Max(0f, JoinBannerTuning.PadX);
            float wanted = Mathf.Max(0f, widestText) + 2f * pad;
            if (!(laneWidth > 0f)) return Mathf.Max(MinPlateWidth, wanted);
            return Mathf.Min(laneWidth, Mathf.Max(Mathf.Min(MinPlateWidth, laneWidth), wanted));
        }

        /// A banner line's size after the plate fit (Testable). `size` is the line's authored
        /// size, `preferred` its natural width at that size, `room` the plate's text room. A
        /// line that fits stays whole; past that it scales down with the room, never below the
        /// floor or the tuning's smallest fit scale.
        public static float FitSize(float size, float preferred, float room, float floor)
        {
            if (!(size > 0f)) return size;
            float floored = Mathf.Max(floor, size * Mathf.Clamp01(JoinBannerTuning.MinFitScale));
            if (!(preferred > room) || !(preferred > 0f) || !(room > 0f))
                return Mathf.Max(size, floor);
            return Mathf.Max(floored, size * room / preferred);
        }

        /// Show's pose (Testable): eased drop-in at the front, held, then the fast fade-out over
        /// the last bit.
        public static void PoseAt(float age, out float alpha, out float offsetY)
        {
            if (float.IsNaN(age) || age < 0f) age = 0f;

            alpha = UiMotion.AlphaAt(UiMotion.Drop, age);
            offsetY = UiMotion.OffsetAt(UiMotion.Drop, age).y;
            float fade = UiMotion.FadeSeconds(JoinBannerTuning.FadeOutSeconds);
            float remaining = ShowSeconds - age;
            if (remaining <= 0f) { alpha = 0f; return; }
            if (fade > 0f && remaining < fade) alpha *= remaining / fade;
        }

        public Phase State => _phase;
        public RectTransform Root => _root;
        public BlockPlate Plate => _plate;
        public TextMeshProUGUI HeadlineText => _headline;
        public TextMeshProUGUI DetailText => _detail;

        /// The key the HUD preview addresses this banner by.
        public string PreviewKey => "joinbanner";

        void Start()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null || _runner.IsRange) { enabled = false; return; }
        }

        void Update()
        {
            if (HudPreviews.Holding) return;
            if (_runner == null || _runner.Sim == null) return;

            if (!_decided) { Decide(); return; }
            Step(FrameClock.Now, _runner.Sim.Match.Ended);
        }

        void OnDestroy() => HudLanes.Release(HudLanes.Lane.Banner, this);

        void Decide()
        {
            if (NetSession.Role != NetRole.Client)
            {
                _decided = true; // A local match announces nothing; this observer is finished.
                enabled = false;
                return;
            }
            var core = NetSession.ClientCore;
            int localId = NetSession.LocalCombatantId;
            if (core == null || core.SnapshotsReceived <= 0 || localId < 0) return;

            var hud = GetComponent<HudRoot>();
            if (hud == null) hud = HudRoot.Instance;
            if (hud == null) return;

            _decided = true;
            var sim = _runner.Sim;
            if (!ShouldShow(true, _runner.IsRange, sim.MatchEnabled, BenchRunner.PhotoMode,
                            NetSession.LoadedWelcomeServerTime, sim.Match.Elapsed, sim.Match.Ended))
            {
                enabled = false;
                return;
            }

            var modeRules = ModeRules.For(sim.Match.Mode);
            int team = TeamOf(sim, localId);
            Queue(hud, HeadlineRich(modeRules.HasTeams, team, HudContrast.TeamText(team)), DetailFor(sim),
                  FrameClock.Now);
            // One log line per join: the plain text the banner stands for.
            Debug.Log("[Solrivio] hud: join banner \"" + TextFor(sim, localId) + "\"");
        }

        /// Hand the already-formatted lines over and let the plate appear when the banner lane
        /// is free (one live banner). While another plate shows this one waits aside, and after
        /// the bounded wait it puts itself away rather than appearing late.
        public void Queue(HudRoot hud, string headlineRich, string detail, float nowUnscaled)
        {
            if (hud == null) return;
            _hud = hud;
            if (_root == null) Build(hud);

            _headline.SetText(headlineRich ?? "");
            _detail.SetText(detail ?? "");
            _root.gameObject.SetActive(false); // The lane holds the show; no first-frame flash.

            _waitSince = nowUnscaled;
            _phase = Phase.Waiting;
        }

        /// One frame of the lifecycle, pure-enough to exercise without a hud: claim the lane,
        /// hold the plate's show, step aside when it is done.
        public void Step(float nowUnscaled, bool matchEnded)
        {
            if (_phase == Phase.Waiting)
            {
                if (matchEnded || nowUnscaled - _waitSince > Mathf.Max(0f, JoinBannerTuning.MaxWaitSeconds))
                { PutAway(); return; }

                if (!HudLanes.Claim(HudLanes.Lane.Banner, this, nowUnscaled + ShowSeconds, nowUnscaled))
                    return;
                _shownAt = nowUnscaled;
                _phase = Phase.Showing;
                _resnapped = false;
                _root.gameObject.SetActive(true);
                LayOut();
            }

            if (_phase != Phase.Showing) return;

            float age = nowUnscaled - _shownAt;
            if (matchEnded || age >= ShowSeconds) { PutAway(); return; }
            ApplyPose(age);
        }

        void PutAway()
        {
            if (_root != null) HudWrite.Active(_root.gameObject, false);
            HudLanes.Release(HudLanes.Lane.Banner, this);
            _phase = Phase.Done;
            enabled = false;
        }

        void ApplyPose(float age)
        {
            float alpha, offsetY;
            PoseAt(age, out alpha, out offsetY);
            HudWrite.Alpha(_group, alpha);
            HudWrite.Offset(_root, _base, new Vector2(0f, offsetY));

            // When the entry has settled, let the plate make the shadow: a drawn drop shadow
            // under a transform that is still easing shimmers once per pixel it travels, so the
            // drop goes only in the frame the offset is exactly zero, and from then on the one
            // Shapes layer carries the whole depth of the mark.
            if (!_resnapped && offsetY == 0f && _plate != null) { _plate.Resnap(); _resnapped = true; }
        }

        /// The plate's width from the lane and the words, then both lines settled onto it.
        /// The plate hugs them.
        void LayOut()
        {
            if (_hud == null || _root == null) return;

            float scale = _hud.AppliedScale > 0f ? _hud.AppliedScale : 1f;
            float safeW = _hud.SafeSize.x * scale;
            float laneWidth = safeW > 1f ? HudLanes.BannerWidth(safeW, scale) : 0f;
            LayOut(laneWidth, _hud.AutoSizeMinFor(0f, _root));
        }

        /// The layout at explicit room and floor (Testable): every surface shot drives this
        /// with a real panel width so the plate's own measurement proves what it put there.
        public void LayOut(float laneWidth, float floor)
        {
            if (_root == null) return;

            // Sizes as authored, never below the floor.
            float headSize = Mathf.Max(HeadlineSize, floor);
            float detailSize = Mathf.Max(DetailSize, floor);
            _headline.fontSize = headSize;
            _detail.fontSize = detailSize;

            float headlineWidth = _headline.GetPreferredValues(_headline.text).x;
            float detailWidth = _detail.GetPreferredValues(_detail.text).x;
            float width = PlateWidth(Mathf.Max(headlineWidth, detailWidth), laneWidth);
            float textWidth = width - 2f * Mathf.Max(0f, JoinBannerTuning.PadX);

            // Lines wider than the text room shrink to fit it.
            _headline.fontSize = FitSize(headSize, headlineWidth, textWidth, floor);
            _detail.fontSize = FitSize(detailSize, detailWidth, textWidth, floor);

            // The banner lane's slot, at the plate's width.
            var slot = HudLanes.Slot(HudLanes.Lane.Banner);
            slot = slot.WithWidth(width);
            slot.ApplyTo(_root);
            _base = _root.anchoredPosition;
            if (_plate != null) _plate.Resnap();
        }

        void Build(HudRoot hud)
        {
            _root = hud.CreateGroup(hud.SafeLayer(HudLayer.Top), "Join Banner");
            HudLanes.Slot(HudLanes.Lane.Banner).ApplyTo(_root);
            _base = _root.anchoredPosition;

            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;

            // The seamed plate: one neutral BLOCK sheet, sized to the panel by
            // LayOut's Resnap. No border: the seams are the mark.
            var platebg = new GameObject("Join Banner Plate", typeof(RectTransform));
            platebg.transform.SetParent(_root, false);
            _plate = platebg.AddComponent<BlockPlate>();
            _plate.Set(BlockStyle.Slate, 3f, 3f);
            _plate.raycastTarget = false;
            HudRoot.Stretch(_plate.rectTransform);

            // The leader word stands above the quieter sentence.
            _headline = hud.CreateText(_root, "Join Banner Headline", HeadlineSize, TextAlignmentOptions.Center,
                                       hud.ColorText, "");
            Line(_headline, HeadlineTop, HeadlineHeight, JoinBannerTuning.HeadlineTracking);
            _headline.richText = true;

            Color sub = hud.ColorText; sub.a = Mathf.Clamp01(JoinBannerTuning.DetailAlpha);
            _detail = hud.CreateText(_root, "Join Banner Detail", DetailSize, TextAlignmentOptions.Center, sub, "");
            Line(_detail, HeadlineTop + HeadlineHeight, DetailHeight, JoinBannerTuning.DetailTracking);
            _detail.richText = false;

            // Hidden until the lane is claimed.
            _root.gameObject.SetActive(false);
        }

        /// The pad is the banner's tuning value.
        static void Line(TextMeshProUGUI t, float top, float height, float tracking)
        {
            float pad = Mathf.Max(0f, JoinBannerTuning.PadX);
            HudRoot.Anchor(t.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                           new Vector2(0f, -top), new Vector2(-2f * pad, height));
            t.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
            t.characterSpacing = tracking;
            t.raycastTarget = false;
        }

        /// One synthesized frame.
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (pose.JoinedLate) Stage(in pose, tSeconds);
            else if (_root != null) HudWrite.Active(_root.gameObject, false);
        }

        /// The banner's own body: the headline and detail this mode and scoring would
        /// read, showing through the ShowSeconds window.
        public void Stage(in HudPose pose, float tSeconds)
        {
            var hudBuilt = _hud;
            if (hudBuilt == null) hudBuilt = GetComponent<HudRoot>();
            if (hudBuilt == null) hudBuilt = HudRoot.Instance;
            if (hudBuilt == null) return;
            _hud = hudBuilt;
            if (_root == null) Build(hudBuilt);

            if (pose.IsRange || tSeconds >= ShowSeconds)
            {
                HudWrite.Active(_root.gameObject, false);
                return;
            }

            var rules = ModeRules.For(pose.Mode);
            int team = rules.HasTeams ? pose.LocalTeam : -1;
            _headline.SetText(HeadlineRich(rules.HasTeams, team, HudContrast.TeamText(team)));
            _detail.SetText(Detail(rules.Title, pose.Limit, true, pose.ClockSeconds, ScoreUnit(rules)));
            HudWrite.Active(_root.gameObject, true);

            LayOut();
            _resnapped = false;
            ApplyPose(tSeconds);
        }
    }
}
