using System;
using UnityEngine;
using UnityEngine.UI;
using Solrivio.Sim;

namespace Solrivio.Game {
    /// <summary>
    /// IN-MATCH MEDALS. The classification is <see cref="MedalRules"/>; the motion,
    /// lifetime and accumulate-not-overwrite behaviour are <see cref="MedalStrip"/>.
    /// This component only OBSERVES and DRAWS: it reads the sim on each tick and never
    /// writes a sim field, so it cannot change a replay or the outcome.
    ///
    /// WHERE THEY SHOW: in the medals lane of the centre layer, one tile per standing
    /// medal, each a dark slate plate with one emblem in the accent. ONE LIFETIME, OWNED
    /// BY THE STRIP: the whole strip is held
    /// <c>MedalStripTuning.HoldSeconds</c> from the NEWEST appearance, faded
    /// <c>UiMotion.FadeSeconds</c>, and cleared together.
    ///
    /// ARRIVAL: a sequence, one appearance per
    /// <c>MedalStripTuning.StaggerSeconds</c>, each with its own sound cue. Each award
    /// settles (scale pop, opacity in), evicts the oldest when a fourth would stand, and
    /// the stack repacks. Tiles reuse a fixed pool of <see cref="MedalStrip.TileCount"/>,
    /// so no instance is created per medal.
    ///
    /// RARE PLACEMENTS ARE DRESSED DISTINCTLY: a <see cref="MedalRules.IsRare"/> medal
    /// gets an accent plate instead of a slate one with the emblem set in the ink, so the
    /// differentiation never depends on hearing.
    ///
    /// NAMED COLOURS are UI chrome, not the sim <see cref="PlayerColor"/> identity palette, and stay in
    /// <see cref="BlockStyle"/>.
    /// </summary>
    public sealed class HudMedals : MonoBehaviour, IHudPreview {
        public const float EmblemSize = 36f;
        public const float RematchDropSeconds = 1f;
        /// <summary>Awards one OnTick can surface at once.</summary>
        public const int MaxAwardsPerTick = 8;

        /// <summary>
        /// The cell an emblem is drawn with: icons of size 7 use the small cell, all
        /// others the regular one.
        /// </summary>
        public static BlockCell EmblemCellFor(BlockIcon icon)
            => BlockIcons.Size(icon) == 7 ? EmblemCellSmall : EmblemCell;

        /// <summary>The cell for size-7 emblems.</summary>
        public static readonly BlockCell EmblemCellSmall = new BlockCell("Emblem7", 5, 1, 0);
        /// <summary>The cell for every other emblem size.</summary>
        public static readonly BlockCell EmblemCell = new BlockCell("Emblem", 4, 1, 0);
        /// <summary>Each tile's resting baseline, in the lane's parent space.</summary>
        public static readonly Vector2 TileBaseline = new Vector2(0f, -22f);

        /// <summary>Test hook (and future HUD hook): fired with the full award each
        /// reveal. Zero subscribers is the shipped state. A throw in a handler is
        /// contained to that handler and logged: the sim already advanced and no
        /// exception may unwind through Update back into the host's tick.</summary>
        public static event Action<MedalAward> Earned;
        /// <summary>The most recent award surfaced this process; default until one exists.</summary>
        public static MedalAward LastAward { get; private set; }
        /// <summary>The Time.frameCount of that reveal, so a test can assert "this exact run".</summary>
        public static int LastAwardFrame { get; private set; } = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            Earned = null;
            LastAward = default;
            LastAwardFrame = -1;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Register() {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        public static void Attach(HudRoot hud, GameRunner runner) {
            if (hud == null || runner == null) return;
            var m = runner.GetComponent<HudMedals>();
            if (m == null) m = runner.gameObject.AddComponent<HudMedals>();
            m.Build(hud.Layer(HudLayer.Center));
            m.Bind(runner);
        }

        readonly MedalWatch _watch = new MedalWatch();
        readonly MedalStrip _strip = new MedalStrip();
        readonly MedalAward[] _awards = new MedalAward[MaxAwardsPerTick];
        float _lastElapsed = -1f;
        readonly bool[] _drawn = new bool[MedalStrip.TileCount];
        GameRunner _runner;
        CombatantState _body;
        RectTransform _root;
        CanvasGroup _group;
        Tile[] _tiles;

        // ---- Build the component's own row strip ----

        public RectTransform Root => _root;
        public MedalStrip Strip => _strip;
        public MedalWatch Watch => _watch;
        public string PreviewKey => "medals";
        public void Build(RectTransform centreLayer) {
            if (_root != null || centreLayer == null) return;
            var go = new GameObject("Medal Strip", typeof(RectTransform));
            go.transform.SetParent(centreLayer, false);
            _root = (RectTransform)go.transform;
            HudLanes.Slot(HudLanes.Lane.Medals).ApplyTo(_root);
            _group = go.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _tiles = new Tile[MedalStrip.TileCount];
            for (int i = 0; i < _tiles.Length; i++) _tiles[i] = BuildTile(i);
        }

        Tile BuildTile(int i) {
            var go = new GameObject($"Medal Tile {i}", typeof(RectTransform));
            go.transform.SetParent(_root, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(MedalStrip.TileSize, MedalStrip.TileSize);
            rt.anchoredPosition = TileBaseline;
            var group = go.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            var plate = go.AddComponent<BlockPlate>();
            plate.raycastTarget = false;
            plate.Set(BlockStyle.Slate, 3f, 3f);

            var emblemGo = new GameObject("Emblem", typeof(RectTransform));
            emblemGo.transform.SetParent(rt, false);
            var er = (RectTransform)emblemGo.transform;
            er.anchorMin = new Vector2(0.5f, 0.5f);
            er.anchorMax = new Vector2(0.5f, 0.5f);
            er.pivot = new Vector2(0.5f, 0.5f);
            er.sizeDelta = new Vector2(EmblemSize, EmblemSize);
            er.anchoredPosition = Vector2.zero;
            var emblem = emblemGo.AddComponent<BlockText>();
            emblem.raycastTarget = false;
            emblem.Cell = EmblemCell;
            emblem.OnWorld = false;
            emblem.Alignment = TextAnchor.MiddleCenter;
            // A generic medal icon until the tile is dressed for a specific medal.
            emblem.SetIcon(BlockIcon.Medal);
            emblem.Swatch = BlockStyle.Accent;
            go.SetActive(false);
            return new Tile { Go = go, Rt = rt, Group = group, Plate = plate, Emblem = emblem };
        }

        // ---- Feed ----

        public void Bind(GameRunner runner) {
            if (runner == null || ReferenceEquals(runner, _runner)) return;
            Unbind();
            _runner = runner;
            _runner.OnTick += OnTick;
        }

        void Unbind() {
            if (_runner != null) _runner.OnTick -= OnTick;
            _runner = null;
        }

        void OnDestroy() {
            Unbind();
            if (_root != null) {
                if (Application.isPlaying) Destroy(_root.gameObject);
                else DestroyImmediate(_root.gameObject);
            }
            _root = null;
        }

        /// <summary>
        /// The live strip is hidden during a replay or in photo mode: neither may
        /// advance the strip's time and reveal medals no player triggered. Pure so it is
        /// reachable from a test.
        /// </summary>
        public static bool ShouldShow(bool replaying, bool photo) => !replaying && !photo;

        void OnTick(Sim.Sim sim) {
            if (HudPreviews.Holding || sim == null) return;
            if (KillcamDirector.IsReplaying) return;
            // A change of local player starts the watch and the strip fresh: scoring
            // before the body existed is out of scope.
            GameRunner runner = _runner;
            if (runner == null) return;
            CombatantState body = runner.LocalPlayer;
            if (!ReferenceEquals(body, _body)) {
                _body = body;
                _watch.Reset();
                _strip.Clear();
            }
            if (body == null) return;

            // Seek backwards (replay seek / rematch reset): the combatant object may
            // persist across a reset, so the match clock jumping back resets the watch
            // and the strip too. No match means no clock to compare.
            float mt = sim.MatchEnabled ? sim.Match.Elapsed : -1f;
            if (_lastElapsed >= 0f && mt >= 0f && mt < _lastElapsed - 1f) { _watch.Reset(); _strip.Clear(); }
            _lastElapsed = mt;

            GameConfig cfg = runner.Config;
            float max = cfg != null && cfg.MaxHealth > 0 ? cfg.MaxHealth : 100f;
            // Only a match that is still running counts as live.
            bool live = sim.MatchEnabled && !sim.Match.Ended;
            int n = _watch.Look(sim.Combatants, sim.Events.Items, sim.Events.Count,
                body, max, runner.IsRange, live, sim.Time, _awards);
            if (n == 0) return;
            float now = HudAnim.Now;
            for (int i = 0; i < n; i++) {
                Publish(in _awards[i]);
                if (_awards[i].Any) _strip.Add(in _awards[i], now);
            }
        }

        static void Publish(in MedalAward award) {
            LastAward = award;
            LastAwardFrame = Time.frameCount;
            var handler = Earned;
            if (handler == null) return;
            try {
                handler(award);
            } catch (Exception ex) {
                Debug.LogError($"[Solrivio] {nameof(HudMedals)}: an {nameof(Earned)} handler threw: {ex}");
            }
        }

        // ---- Drive from the render frame ----

        void Update() {
            if (_root == null || HudPreviews.Holding) return;
            float now = HudAnim.Now;
            if (!ShouldShow(KillcamDirector.IsReplaying, BenchRunner.PhotoMode)) {
                // A strip still standing is CLOSED, not advanced: a medal left in view
                // would feed its hold, fade and sound.
                if (_strip.Count > 0) _strip.Clear();
                Render(now, false);
                return;
            }
            _strip.Advance(now, true, false);
            Render(now, false);
        }

        // ---- IHudPreview ----

        public void Preview(in HudPose pose, float tSeconds) {
            if (_root == null) return;
            // Steady-state evaluation: the held set becomes what the pose asks for,
            // so a preview is never mid-motion.
            _strip.Clear();
            if (!pose.IsRange) {
                int slot = 0;
                for (int i = 0; i < MedalStrip.MaxVisible; i++) {
                    int raw = pose.Medal(i);
                    if (!MedalRules.IsDefined(raw)) continue;
                    _strip.Push((MedalId)raw, slot, _strip.Schedule(0f, slot));
                    slot++;
                }
            }
            _strip.Advance(tSeconds, false, true);
            Render(tSeconds, true);
        }

        public void Render(float now, bool hold) {
            if (_root == null) return;
            HudWrite.Alpha(_group, _strip.StripAlpha(now, hold));
            for (int i = 0; i < _drawn.Length; i++) _drawn[i] = false;
            for (int i = 0; i < _strip.Count; i++) {
                if (!_strip.Sample(i, now, out MedalTileState s)) continue;
                if (s.Tile < 0 || s.Tile >= _tiles.Length) continue;
                _drawn[s.Tile] = true;
                Draw(_tiles[s.Tile], s);
            }
            for (int i = 0; i < _tiles.Length; i++) {
                if (_drawn[i]) continue;
                Tile t = _tiles[i];
                if (HudWrite.Active(t.Go, false)) t.Moving = false;
            }
        }

        static void Draw(Tile t, in MedalTileState s) {
            if (t.Shown != (int)s.Medal) Dress(t, s.Medal);
            HudWrite.Active(t.Go, true);
            bool moved = HudWrite.Offset(t.Rt, TileBaseline, new Vector2(s.X, 0f));
            bool scaled = HudWrite.Scale(t.Rt, s.Scale);
            HudWrite.Alpha(t.Group, s.Alpha);
            if (moved || scaled) { t.Moving = true; return; }
            if (t.Moving && s.AtRest) {
                t.Moving = false;
                t.Plate.Resnap();
                t.Emblem.Resnap();
            }
        }

        static void Dress(Tile t, MedalId medal) {
            bool rare = MedalRules.IsRare(medal);
            t.Plate.Swatch = rare ? BlockStyle.Accent : BlockStyle.Slate;
            t.Emblem.Swatch = rare
                ? BlockSwatch.From(BlockStyle.Ink)
                : BlockStyle.Accent;
            BlockIcon icon = MedalRules.Emblem(medal);
            t.Emblem.Cell = EmblemCellFor(icon);
            t.Emblem.SetIcon(icon);
            t.Shown = (int)medal;
        }

        /// <summary>Which medal tile <paramref name="tile"/> shows, or -1 if none (test helper).</summary>
        public int ShownOnTile(int tile) {
            if (_tiles == null || tile < 0 || tile >= _tiles.Length || !_tiles[tile].Go.activeSelf) return -1;
            return _tiles[tile].Shown;
        }

        /// <summary>Test probe: the live tile rect, by tile instance.</summary>
        public RectTransform TileRect(int tile)
            => _tiles == null || tile < 0 || tile >= _tiles.Length ? null : _tiles[tile].Rt;

        sealed class Tile {
            public GameObject Go;
            public RectTransform Rt;
            public CanvasGroup Group;
            public BlockPlate Plate;
            public BlockText Emblem;
            public bool Moving;
            public int Shown = -1;
        }
    }
}
