/*
 * Shows the local player's kill chain as a card. On each sim tick, KillCardFeed.Read fills the
 * reused _awards buffer and each award is reported to the ScoreTickerRules chain. Kill awards the
 * ticker does not ignore put their victim's name on the card. Every frame, Update renders from the
 * ticker's start, last and last-kill times through KillCardRules, which supplies visibility,
 * slide, flash, name roll and total scale. The total counts up from the chain's previous total to
 * its current one. Preview clears the chain, rebuilds it from one award carrying the pose's total,
 * then renders held at the given time.
 */
using System.Text;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The kill card: while the local body's kill chain is open, the newest victim's
    /// name and the chain's total as "+N" in the kill card lane. The awards are
    /// <see cref="KillCardFeed"/>'s, chained by <see cref="ScoreTickerRules"/> and
    /// posed by <see cref="KillCardRules"/>; it never writes to the sim.
    /// </summary>
    public sealed class HudKillCard : MonoBehaviour, IHudPreview
    {
        public const float NameSize = 24f;
        public const float TotalSize = 30f;
        public const float TotalWidth = 100f;
        /// <summary>Awards one OnTick can take at once.</summary>
        public const int MaxAwardsPerTick = 8;

        readonly KillCardFeed _feed = new KillCardFeed();
        readonly ScoreTickerRules _ticker = new ScoreTickerRules();
        /// <summary>
        /// Reused every tick, so reading awards allocates no array.
        /// </summary>
        readonly KillCardAward[] _awards = new KillCardAward[MaxAwardsPerTick];
        readonly StringBuilder _sb = new StringBuilder(8);
        GameRunner _runner;
        RectTransform _root;
        CanvasGroup _group;
        Image _flash;
        TextMeshProUGUI _name, _was, _total;
        Color _ink;
        Vector2 _home;
        /// <summary>
        /// The last total written, so the text is set only when the count changes; it starts at -1.
        /// </summary>
        int _shown = -1;

        public string PreviewKey => HudPreviewKeys.KillCard;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Register()
        {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            var card = runner.GetComponent<HudKillCard>();
            if (card == null) card = runner.gameObject.AddComponent<HudKillCard>();
            card.Build(hud);
            card.Bind(runner);
        }

        public void Build(HudRoot hud)
        {
            if (_root != null || hud == null) return;
            _root = hud.CreateGroup(hud.Layer(HudLayer.Center), "Kill Card");
            // The lane decides where the card sits; _home keeps that position so Render offsets
            // from it instead of accumulating slides.
            HudLanes.Slot(HudLanes.Lane.KillCard).ApplyTo(_root);
            _home = _root.anchoredPosition;
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The card takes no input and does not block clicks on what lies beneath it.
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _flash = hud.CreateImage(_root, "Kill Card Flash", Color.clear);
            HudRoot.Stretch(_flash.rectTransform);
            _ink = hud.ColorText;
            // Children draw in creation order, so the outgoing name lies under the incoming one
            // and the total sits on top of both.
            _was = Line(hud, "Kill Victim Out", NameSize, TextAlignmentOptions.Left);
            _name = Line(hud, "Kill Victim", NameSize, TextAlignmentOptions.Left);
            _total = Line(hud, "Kill Total", TotalSize, TextAlignmentOptions.Right);
            var right = new Vector2(1f, 0.5f);
            HudRoot.Anchor(_total.rectTransform, right, right, Vector2.zero, new Vector2(TotalWidth, HudLanes.KillCardHeight));
            _root.gameObject.SetActive(false);
        }

        TextMeshProUGUI Line(HudRoot hud, string name, float size, TextAlignmentOptions align)
        {
            TextMeshProUGUI text = hud.CreateText(_root, name, size, align, _ink);
            // Each line gets its own CanvasGroup, so Render can fade the incoming and outgoing
            // names separately from the card.
            text.gameObject.AddComponent<CanvasGroup>();
            HudRoot.Stretch(text.rectTransform);
            return text;
        }

        public void Bind(GameRunner runner)
        {
            if (runner == null || ReferenceEquals(runner, _runner)) return;
            if (_runner != null) _runner.OnTick -= OnTick;
            _runner = runner;
            _runner.OnTick += OnTick;
        }

        void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
            _runner = null;
            if (_root != null && Application.isPlaying) Destroy(_root.gameObject);
        }

        void OnTick(Sim.Sim sim)
        {
            // While a preview holds the HUD, sim ticks are not read, so the posed preview stays
            // put.
            if (HudPreviews.Holding || sim == null || _runner == null) return;
            int n = _feed.Read(sim.Combatants, sim.Events.Items, sim.Events.Count, _runner.LocalPlayer,
                _runner.Config, HudAnim.Now, _awards);
            for (int i = 0; i < n; i++)
            {
                // An award the ticker reports as Ignored, given whether a replay runs, is skipped
                // and never renames the card.
                if (_ticker.Report(in _awards[i], KillcamDirector.IsReplaying) == ScoreTickerResult.Ignored) continue;
                int victim = _awards[i].Victim;
                // Only kill awards whose victim index is below the roster count rename the card.
                if (_awards[i].IsKill && victim < sim.Combatants.Count)
                    Name(sim.Combatants[victim].Name, sim.Combatants[victim].Team);
            }
        }

        // The new victim's name, coloured by team as the kill feed colours one; the
        // last one stays behind to roll out.
        void Name(string name, int team)
        {
            _was.SetText(_name.text);
            _was.color = _name.color;
            _name.SetText(PlayerNameText.Clean(name));
            // Teams 0 and 1 use their team text colour; any other team uses the plain ink.
            _name.color = team == 0 || team == 1 ? HudContrast.TeamText(team) : _ink;
        }

        void Update()
        {
            if (_root == null || HudPreviews.Holding) return;
            // A chain standing through a replay or photo mode is closed, not shown.
            if (!KillCardRules.ShouldShow(KillcamDirector.IsReplaying, BenchRunner.PhotoMode)) _ticker.Clear();
            Render(HudAnim.Now, false);
        }

        public void Preview(in HudPose pose, float tSeconds)
        {
            if (_root == null) return;
            _ticker.Clear();
            if (pose.KillChainCount > 0)
            {
                Name(pose.KillVictim, pose.KillVictimTeam);
                // The pose's whole chain total goes in as a single kill award with no victim,
                // outside a replay.
                _ticker.Report(new KillCardAward { Points = pose.KillChainTotal, Reason = KillCardReason.Kill, Victim = -1 }, false);
            }
            Render(tSeconds, true);
        }

        void Render(float now, bool hold)
        {
            // hold is true only from Preview, which passes its own time in place of the HUD clock.
            KillCardPose pose = KillCardRules.PoseAt(now, _ticker.StartedAt, _ticker.LastAt, _ticker.LastKillAt, hold);
            HudWrite.Active(_root.gameObject, pose.Visible);
            if (!pose.Visible) return;
            HudWrite.Alpha(_group, pose.Alpha);
            HudWrite.Offset(_root, _home, new Vector2(pose.OffsetX, 0f));
            _flash.color = new Color(1f, 1f, 1f, pose.Flash);
            HudWrite.Offset(_name.rectTransform, Vector2.zero, new Vector2(0f, pose.NameInY));
            HudWrite.Alpha(_name.GetComponent<CanvasGroup>(), pose.NameInAlpha);
            HudWrite.Offset(_was.rectTransform, Vector2.zero, new Vector2(0f, pose.NameOutY));
            HudWrite.Alpha(_was.GetComponent<CanvasGroup>(), pose.NameOutAlpha);
            float age = now - _ticker.LastAt;
            // The shown total moves from the previous total toward the current one over
            // CountUpSeconds after the last award.
            int total = KillCardRules.CountUpValue(_ticker.PreviousTotal, _ticker.Total, age, KillCardTuning.CountUpSeconds);
            // Setting text only on change keeps the reused StringBuilder from reshaping the total
            // every frame.
            if (total != _shown)
            {
                _shown = total;
                _total.SetText(_sb.Clear().Append('+').Append(total));
            }
            // The slam scale also runs on the age since the last award, so each new award restarts
            // its curve.
            HudWrite.Scale(_total.rectTransform, KillCardRules.SlamScale(age));
        }
    }
}
