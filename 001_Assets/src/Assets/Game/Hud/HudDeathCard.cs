/*
 * Shows the local player's death card. On each sim tick, Take scans that tick's events. A Death
 * event aimed at the local player stores the killer's id, name, team, weapon, ground distance,
 * headshot flag and health in _facts. A later event the facts recognise as the killer's fall marks
 * the text dirty. Each frame, Update decides whether the card shows, tests sight from the dead
 * player's eye to the killer's eye in a collision world cached per map, and feeds the result to
 * _sight. The text is rebuilt only while _dirty is set. Attach builds the widgets before Bind
 * hooks OnTick. Preview poses the same widgets from a HUD pose instead of the sim.
 */
using System.Collections.Generic;
using System.Text;
using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The local player's death card: while dead, who killed them, with what, from how far,
    /// and the killer's health left; a second line says when the killer is out of sight.
    /// The facts are taken from the sim's Death event on the tick it lands.
    /// </summary>
    public sealed class HudDeathCard : MonoBehaviour, IHudPreview
    {
        public const string Heading = "KILLED BY";
        public const string SelfHeading = "YOU DIED";
        public const string CoverWords = "OUT OF SIGHT";
        public const float CardY = -150f;
        public const float CardWidth = 720f;
        public const float HeadingSize = 20f;
        public const float LineSize = 28f;
        public const float CoverSize = 18f;

        GameRunner _runner;
        RectTransform _card;
        TextMeshProUGUI _heading;
        TextMeshProUGUI _line;
        TextMeshProUGUI _cover;
        KillerLineFacts _facts;
        KillerCoverState _sight;
        bool _died;
        bool _dirty;
        readonly StringBuilder _sb = new StringBuilder(96);

        public string PreviewKey => HudPreviewKeys.DeathCard;
        public bool Shown => _card != null && _card.gameObject.activeSelf;
        public string HeadingText => _heading != null ? _heading.text : "";
        public string LineText => _line != null ? _line.text : "";
        public bool CoverShown => _cover != null && _cover.gameObject.activeSelf;
        public int KillerId => _facts.KillerId;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing before adding keeps exactly one Attach subscription even if this
            // registration runs more than once.
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            // The card lives on the runner's own GameObject and reuses one already there; Build
            // and Bind both return early when repeated.
            var card = runner.GetComponent<HudDeathCard>();
            if (card == null) card = runner.gameObject.AddComponent<HudDeathCard>();
            card.Build(hud);
            card.Bind(runner);
        }

        // One collision world per drawn map, for the sight lines the HUD asks.
        static MapLayout _drawnMap;
        /// <summary>
        /// Static, so every card shares the one cached world.
        /// </summary>
        static CollisionWorld _drawnWorld;

        /// <summary>The collision world of the map as drawn, built once per map.</summary>
        public static CollisionWorld DrawnWorld(MapLayout map)
        {
            if (map == null) return null;
            // The cache is keyed by reference: a different MapLayout object, even with the same
            // content, builds a fresh world, while the same object reuses the old one.
            if (!ReferenceEquals(map, _drawnMap))
            {
                _drawnMap = map;
                _drawnWorld = new CollisionWorld(map);
            }
            return _drawnWorld;
        }

        /// <summary>
        /// The killer's line: the name (in the team's colour), the weapon, the distance,
        /// HEADSHOT, and the health the killer had left. A grenade kill names the grenade
        /// and no health.
        /// </summary>
        public static void AppendLine(StringBuilder sb, string name, int team, bool frag, string gun,
            int distance, bool headshot, int hp)
        {
            if (sb == null) return;
            string shown = PlayerNameText.Clean(name);
            // A negative team leaves the name uncoloured; otherwise the team's text colour wraps
            // it as a rich-text colour tag.
            if (team >= 0)
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(HudContrast.TeamText(team))).Append('>')
                  .Append(shown).Append("</color>");
            else
                sb.Append(shown);
            string sep = MedalRules.CaptionSeparator;
            // For example, a rifle kill from 23 m through the head, with the killer on 40 health,
            // reads name, RIFLE, 23 M, HEADSHOT, 40 HP LEFT, joined by the caption separator; an
            // empty gun name falls back to GUN.
            sb.Append(sep).Append(frag ? "FRAG GRENADE" : (string.IsNullOrEmpty(gun) ? "GUN" : gun));
            // A negative distance drops the distance part; Preview passes -1, so its line has
            // none.
            if (distance >= 0) sb.Append(sep).Append(distance).Append(" M");
            if (headshot && !frag) sb.Append(sep).Append("HEADSHOT");
            // Health of zero or below is left out, so a killer already dead shows no health part.
            if (!frag && hp > 0) sb.Append(sep).Append(hp).Append(" HP LEFT");
        }

        public void Build(HudRoot hud)
        {
            // A second call finds _card set and does nothing, so the widgets are made once.
            if (_card != null || hud == null) return;
            _card = hud.CreateGroup(hud.Layer(HudLayer.Center), "Death Card");
            var mid = new Vector2(0.5f, 0.5f);
            HudRoot.Anchor(_card, mid, mid, new Vector2(0f, CardY), new Vector2(CardWidth, 110f));
            _heading = hud.CreateText(_card, "Heading", HeadingSize, TextAlignmentOptions.Center, hud.ColorDim, Heading);
            HudRoot.Anchor(_heading.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(CardWidth, 28f));
            _line = hud.CreateText(_card, "Killer Line", LineSize, TextAlignmentOptions.Center, hud.ColorText);
            HudRoot.Anchor(_line.rectTransform, mid, mid, Vector2.zero, new Vector2(CardWidth, 40f));
            _cover = hud.CreateText(_card, "Cover", CoverSize, TextAlignmentOptions.Center, hud.ColorDim, CoverWords);
            HudRoot.Anchor(_cover.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                Vector2.zero, new Vector2(CardWidth, 26f));
            // Both start hidden: Update shows the card only after a death, and Write shows the
            // cover only when a killer is out of sight.
            _cover.gameObject.SetActive(false);
            _card.gameObject.SetActive(false);
        }

        public void Bind(GameRunner runner)
        {
            if (runner == null || ReferenceEquals(runner, _runner)) return;
            // Rebinding to a different runner unhooks the old one first, so only one runner's
            // ticks reach Take.
            if (_runner != null) _runner.OnTick -= OnTick;
            _runner = runner;
            _runner.OnTick += OnTick;
        }

        void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
            _runner = null;
            // The widgets sit under the HUD's centre layer, not on this component's GameObject, so
            // they are destroyed explicitly, and only in play mode.
            if (_card != null && Application.isPlaying) Destroy(_card.gameObject);
        }

        void OnTick(Sim.Sim sim)
        {
            if (sim == null || _runner == null) return;
            Take(sim.Events.Items, sim.Events.Count, sim.Combatants, sim.Config, _runner.LocalPlayer);
        }

        /// <summary>Reads one tick's events: the local player's death sets the facts, the
        /// killer's own death drops their health to zero.</summary>
        public void Take(IReadOnlyList<SimEvent> events, int count, IReadOnlyList<CombatantState> roster,
            GameConfig cfg, CombatantState me)
        {
            if (events == null || me == null) return;
            // Only the first count entries belong to this tick; the smaller of count and the list
            // length bounds the loop.
            int n = count < events.Count ? count : events.Count;
            for (int i = 0; i < n; i++)
            {
                SimEvent e = events[i];
                if (e.Kind == SimEventKind.Death && e.Target == me.Id)
                {
                    _died = true;
                    _dirty = true;
                    // Each new death starts sight tracking afresh rather than carrying over the
                    // previous life's state.
                    _sight.Reset();
                    int id = e.Actor;
                    // A killer is looked up only for an actor id that is inside the roster and is
                    // not the local player; a self-kill, a negative id or an out-of-range id
                    // leaves none.
                    CombatantState killer = id >= 0 && id != me.Id && roster != null && id < roster.Count ? roster[id] : null;
                    if (killer == null)
                    {
                        // Clearing the facts, rather than keeping them, stops an earlier killer's
                        // line from showing for this death.
                        _facts.Clear();
                        continue;
                    }
                    // Distance is measured on the ground plane only, from X and Z, and rounded to
                    // whole metres: offsets of 3 and 4 give 5.
                    float dx = killer.Position.X - me.Position.X, dz = killer.Position.Z - me.Position.Z;
                    // A slot of -2 marks a grenade kill, which AppendLine names as FRAG GRENADE
                    // without headshot or health.
                    bool frag = e.Slot == -2;
                    // Health is rounded up, so 0.4 left shows as 1. A killer not alive at this
                    // point gets 0, which AppendLine omits.
                    _facts.Set(id, killer.Name, killer.Team, frag, HudKillFeed.WeaponName(cfg, e.Weapon),
                        Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dz * dz)), e.Headshot,
                        killer.Alive ? Mathf.CeilToInt(killer.Health) : 0);
                }
                else if (_facts.KillerFell(in e))
                {
                    _dirty = true;
                }
            }
        }

        void Update()
        {
            if (_card == null || HudPreviews.Holding) return;
            var runner = _runner;
            var sim = runner != null ? runner.Sim : null;
            var me = runner != null ? runner.LocalPlayer : null;
            // The card needs a recorded death and a local player still dead. HudHardcore must
            // allow this piece, and neither a killcam replay nor photo mode may be running.
            bool show = sim != null && me != null && !me.Alive && _died
                && HudHardcore.Shows(HudPiece.DeathCard, runner.Config)
                && !KillcamDirector.IsReplaying && !BenchRunner.PhotoMode;
            // Respawning clears _died, so the card stays hidden until another Death event for the
            // local player sets it again.
            if (me != null && me.Alive) _died = false;
            HudWrite.Active(_card.gameObject, show);
            if (!show) return;

            int killerId = _facts.KillerId;
            // The range check skips the sight test when there is no killer, leaving the YOU DIED
            // heading.
            if (killerId >= 0 && killerId < sim.Combatants.Count)
            {
                var killer = sim.Combatants[killerId];
                // Sight runs from eye height to eye height. A dead killer or a map with no world
                // counts as not seen.
                System.Numerics.Vector3 eye = me.Position + new System.Numerics.Vector3(0f, me.EyeHeight(sim.Config), 0f);
                System.Numerics.Vector3 head = killer.Position + new System.Numerics.Vector3(0f, killer.EyeHeight(sim.Config), 0f);
                var world = DrawnWorld(sim.Map);
                bool seen = killer.Alive && world != null && world.HasLineOfSight(eye, head);
                // When Step returns true, the text is marked for a rewrite.
                if (_sight.Step(seen, FrameClock.Delta)) _dirty = true;
            }
            // Write runs only after a death, a killer's fall or a sight change, so steady frames
            // build no strings.
            if (_dirty) Write(killerId >= 0, killerId >= 0 && _sight.Covered);
        }

        void Write(bool killer, bool covered)
        {
            _dirty = false;
            _heading.SetText(killer ? Heading : SelfHeading);
            _sb.Clear();
            // With no killer the line stays empty under YOU DIED.
            if (killer) _facts.Append(_sb);
            _line.SetText(_sb.ToString());
            HudWrite.Active(_cover.gameObject, covered);
        }

        public void Preview(in HudPose pose, float tSeconds)
        {
            if (_card == null) return;
            // Preview reads only the pose. An empty killer name gives the YOU DIED heading with an
            // empty line, and the cover is always hidden.
            var d = pose.DeathCard;
            HudWrite.Active(_card.gameObject, d.Shown);
            if (!d.Shown) return;
            _heading.SetText(string.IsNullOrEmpty(d.Killer) ? SelfHeading : Heading);
            _sb.Clear();
            if (!string.IsNullOrEmpty(d.Killer))
                AppendLine(_sb, d.Killer, d.KillerTeam, false, ClassCatalog.WeaponTitle((int)d.Weapon), -1, false,
                    Mathf.CeilToInt(d.KillerHealth));
            _line.SetText(_sb.ToString());
            HudWrite.Active(_cover.gameObject, false);
        }
    }
}
