using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>Screen-space pips that mark the kill tags lying in the world.</summary>
    /// <remarks>
    /// A panel of its own on the centre layer. Born hidden; a slot that empties frees its pip,
    /// and the pips are dropped while the local player aims down sights.
    /// </remarks>
    [DefaultExecutionOrder(100)]
    public sealed class KillTagHud : MonoBehaviour
    {
        private const int Max = 12;

        private bool _built;
        private HudRoot _hud;
        private RectTransform _group;
        private Pip[] _pips = new Pip[Max];
        private float[] _presence = new float[Max];
        private readonly SightInHand _sightInHand = new SightInHand();
        private Sim.Sim _sim;
        private KillTagView _view;
        private bool _viewLooked;

        private static readonly UiRecipe BurstRecipe = new UiRecipe("KillTagBurst")
        {
            Seconds = 0.22f, Ease = UiEase.OutCubic, Exit = true, Fades = true,
            ScaleFrom = 1f, ScaleTo = 1.8f,
        };
        private readonly Pip[] _bursts = new Pip[Max];
        private readonly float[] _burstAge = new float[Max];
        private readonly float[] _burstAlpha = new float[Max];

        // A tag's ground is settled once, when its slot is first seen (KillTagView.Settle).
        private readonly Vector3[] _base = new Vector3[Max];
        private readonly KillTagPipTracker _tracker = new KillTagPipTracker();

        // Fallbacks when no KillTagView sits on the runner.
        public const float DefaultPlateLift = 0.45f;
        public const float DefaultPlateBob = 0.06f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;

            var h = runner.GetComponent<KillTagHud>();
            if (h == null) h = runner.gameObject.AddComponent<KillTagHud>();
            h.Build(hud);
        }

        // --- Test reads (no Unity types) ---

        public bool IsBuilt => _built;
        public int ShownCount { get; private set; }
        /// <summary>Projections the last frame paid for, whether or not they stayed in view.</summary>
        public int LastProjections { get; private set; }
        /// <summary>Bursts started so far.</summary>
        public int BurstsStarted { get; private set; }

        /// <summary>Whether the pip of a slot is currently shown.</summary>
        public bool PipShown(int slot) => slot >= 0 && slot < Max && _built && _pips[slot].Shown;

        public KillTagPipShape PipShape(int slot)
            => PipShown(slot) ? KillTagHudRules.ShapeFor(_pips[slot].Look == KillTagView.TagLook.Deny)
                              : KillTagPipShape.None;

        /// <summary>The pip's fade alpha.</summary>
        public float PipAlpha(int slot) => PipShown(slot) ? _pips[slot].Fade.alpha : 0f;

        /// <summary>The pip's last canvas position.</summary>
        public Vector2 PipPosition(int slot)
            => slot < 0 || slot >= Max || !_built ? Vector2.zero : _pips[slot].Root.anchoredPosition;

        /// <summary>The colour the pip is actually painted: the diamond's fill, or the square's face.</summary>
        public Color PipFace(int slot)
        {
            if (!PipShown(slot)) return Color.clear;
            var p = _pips[slot];
            return p.Look == KillTagView.TagLook.Deny ? p.SquareFaces[0].color : p.DiamondFill.color;
        }

        public Color PipBar(int slot) => slot < 0 || slot >= Max || !_built
            ? Color.clear : _pips[slot].SquareBar.color;
        /// <summary>The pip's own rectangle.</summary>
        public RectTransform PipRoot(int slot) => slot < 0 || slot >= Max || !_built ? null : _pips[slot].Root;

        /// <summary>The pip group's own rectangle.</summary>
        public RectTransform Group => _group;

        /// <summary>How far a slot's pip has faded in (test read).</summary>
        public float PipPresence(int slot) => slot >= 0 && slot < Max ? _presence[slot] : 0f;

        // --- Bursts ---

        public bool BurstShown(int slot) => slot >= 0 && slot < Max && _built && _bursts[slot].Shown;
        public float BurstScaleOf(int slot) => BurstShown(slot) ? _bursts[slot].Scale : 0f;
        public float BurstAlphaOf(int slot) => BurstShown(slot) ? _burstAlpha[slot] : 0f;
        public Vector2 BurstPosition(int slot)
            => slot < 0 || slot >= Max || !_built ? Vector2.zero : _bursts[slot].Root.anchoredPosition;

        /// <summary>The client's own read of the pool (test read).</summary>
        public KillTagPipTracker Tracker => _tracker;

        // --- The per-frame projection ---

        private void LateUpdate()
        {
            if (!_built)
            {
                if (HudRoot.Instance == null) return;
                Build(HudRoot.Instance);
                if (!_built) return;
            }

            var runner = GameRunner.Instance;
            var sim = runner != null ? runner.Sim : null;

            // A different sim is a new match: no slot of the old one is promised any more, so
            // its pips must not survive to be matched against fresh ids.
            if (sim != _sim)
            {
                _sim = sim;
                _tracker.Reset();
                HideAll();
            }

            if (sim == null) { HideAll(); return; }

            var cfg = runner.Config != null ? runner.Config : sim.Config;
            var mode = ModeRules.For(sim.Match.Mode);

            // A killcam owns the same space and already names the killer.
            if (HudEnemyName.KillcamShowing()) { HideAll(); return; }

            // Once the match is over the pips are suppressed.
            bool ended = sim.MatchEnabled && sim.Match.Ended;

            var cam = runner.PlayerCamera != null ? runner.PlayerCamera.Cam : null;
            bool aiming = false;
            var local = runner.LocalPlayer;
            if (mode.UsesTags && local != null && local.Alive)
            {
                aiming = HudEnemyName.Scoped(local.Def(sim.Config, local.CurrentSlot),
                    _sightInHand.For(runner, local), local.AdsBlend, local.Phase);
            }

            bool on = KillTagHudRules.PipsOn(mode.UsesTags, HudHardcore.IsHardcore(cfg),
                  false, BenchRunner.PhotoMode, HudPreviews.Holding, ended, aiming)
                && cam != null;

            if (!_viewLooked)
            {
                _view = runner.GetComponent<KillTagView>();
                _viewLooked = true;
            }
            float lift = _view != null ? _view.Lift : DefaultPlateLift;
            float bob = _view != null ? _view.BobAmplitude : DefaultPlateBob;

            var subject = ViewTarget.Resolve(runner);
            int viewed = subject != null && (subject.Team == 0 || subject.Team == 1) ? subject.Team : -1;
            float rate = cfg != null && cfg.TickRate > 1f ? cfg.TickRate : 128f;
            float life = cfg != null ? cfg.KillTagLifetime : 0f;

            Frame(sim.Tags, viewed, sim.Tick, rate, life, on, cam, sim.World,
                lift, bob, FrameClock.Delta);
        }

        /// <summary>Place every pip for this frame.</summary>
        /// <param name="pool">The sim's pool. An inactive slot is skipped.</param>
        /// <param name="viewedTeam">The viewed body's team, or -1.</param>
        /// <param name="tick">The CLIENT's tick, for the age.</param>
        /// <param name="plateLift">Headroom above settled ground.</param>
        /// <param name="plateBob">Bob amplitude of the plate.</param>
        public void Frame(KillTag[] pool, int viewedTeam, int tick, float tickRate,
            float lifetime, bool on, Camera cam, CollisionWorld world,
            float plateLift, float plateBob, float dt)
        {
            if (!_built) return;
            if (cam == null) on = false;

            int n = pool != null ? Mathf.Min(pool.Length, Max) : 0;
            float scale = _hud != null && _hud.Canvas != null ? _hud.Canvas.scaleFactor : 1f;
            var canvas = on ? CanvasExtent(cam) : Vector2.zero;
            var eye = on ? cam.transform.position : Vector3.zero;

            // The headroom differs by shape, so it is named once here.
            float liftD = KillTagHudRules.PlateTop(KillTagPipShape.Diamond, plateLift, plateBob,
                KillTagView.PlateSize, KillTagView.BackingRim);
            float liftS = KillTagHudRules.PlateTop(KillTagPipShape.Square, plateLift, plateBob,
                KillTagView.PlateSize, KillTagView.BackingRim);

            bool still = UiMotion.Still;
            bool placeInstantly = UiMotion.Instant;
            int shown = 0, projected = 0;

            for (int slot = 0; slot < Max; slot++)
            {
                bool alive = slot < n && pool[slot].Active;
                int id = alive ? pool[slot].Id : 0;

                bool tailedOff;
                var change = _tracker.Observe(slot, alive, id, tick, tickRate, lifetime, out tailedOff);
                if (tailedOff && on) StartBurst(slot);

                // New ground, whether or not it is on screen.
                if (change == KillTagSlotChange.New || change == KillTagSlotChange.Replaced)
                {
                    _base[slot] = SimConv.ToUnity(KillTagView.Settle(pool[slot].Position, world));
                    _presence[slot] = 0f;
                }

                if (!alive || !on) { _tracker.Unplace(slot); _presence[slot] = 0f; ShowPip(_pips[slot], false); continue; }

                var look = KillTagView.LookFor(in pool[slot], viewedTeam);
                // A parked pip re-enters already the colour and shape it left in.
                Paint(_pips[slot], look, viewedTeam);

                var shape = KillTagHudRules.ShapeFor(look == KillTagView.TagLook.Deny);
                float lift = shape == KillTagPipShape.Square ? liftS : liftD;

                // Above the settled ground, by the shape's headroom.
                var p = _base[slot] + new Vector3(0f, lift, 0f);
                var screen = cam.WorldToViewportPoint(p);
                projected++;

                // Measured from the camera.
                float dist = Vector3.Distance(eye, p);
                var raw = new Vector2(
                    KillTagHudRules.ViewportToLocal(screen.x, canvas.x),
                    KillTagHudRules.ViewportToLocal(screen.y, canvas.y) + KillTagHudRules.Raise(shape));

                // Snapped to whole device pixels; the same target goes to the tracker and the pip.
                float x = KillTagHudRules.Snap(raw.x, scale);
                float y = KillTagHudRules.Snap(raw.y, scale);
                bool within = KillTagHudRules.PipInPicture(x, y, screen.z, canvas.x, canvas.y);
                _tracker.Place(slot, dist, within, x, y);

                var pip = _pips[slot];
                // Behind the camera: nothing to place.
                if (!(screen.z > 0f)) { _presence[slot] = 0f; ShowPip(pip, false); continue; }

                // Inside the picture AND inside range.
                float target = KillTagHudRules.InRange(dist) & within ? 1f : 0f;

                _presence[slot] = placeInstantly ? target
                    : KillTagHudRules.Approach(_presence[slot], target, dt);
                if (!(_presence[slot] > 0f)) { ShowPip(pip, false); continue; }

                ShowPip(pip, true);
                shown++;

                var at = new Vector2(x, y);
                if (at != pip.At) { pip.At = at; pip.Root.anchoredPosition = at; }

                float alpha = KillTagHudRules.DistanceAlpha(dist) * _presence[slot];
                if (!still)
                    // Blink out near the end of the tag's lifetime.
                    alpha *= KillTagHudRules.BlinkAlpha(_tracker.AgeSeconds(slot, tick, tickRate), lifetime);
                SetAlpha(pip, alpha);
            }

            if (on) RunBursts(dt);
            else StopBursts();

            ShownCount = shown;
            LastProjections = projected;
        }

        /// <summary>The canvas's own size, read back -- never a hard-coded constant.</summary>
        private Vector2 CanvasExtent(Camera cam)
        {
            var r = _hud != null ? _hud.CanvasSize : Vector2.zero;
            if (r.x > 0f && r.y > 0f) return r;
            return HudLanes.CanvasSize(cam.pixelWidth, cam.pixelHeight, 1f);
        }

        // --- Bursts ---

        private void StartBurst(int slot)
        {
            var mark = _pips[slot];
            if (mark.Look == KillTagView.TagLook.None) return;

            var b = _bursts[slot];
            Paint(b, mark.Look, mark.Team);

            // Tuned timing and scale.
            BurstRecipe.Seconds = KillTagHudTuning.BurstSeconds;
            BurstRecipe.ScaleTo = KillTagHudTuning.BurstScale;

            // Raised where the player last saw the mark.
            var p = new Vector2(_tracker.LastX(slot), _tracker.LastY(slot));
            b.At = p; b.Root.anchoredPosition = p;
            _burstAge[slot] = 0f;
            BurstsStarted++;

            ShowPip(b, true);
            PoseBurst(slot);
        }

        private void RunBursts(float dt)
        {
            if (!(dt >= 0f)) dt = 0f;
            for (int slot = 0; slot < Max; slot++)
            {
                if (!_bursts[slot].Shown) continue;
                _burstAge[slot] += dt;
                PoseBurst(slot);
            }
        }

        private void PoseBurst(int slot)
        {
            var b = _bursts[slot];
            float age = _burstAge[slot];

            if (UiMotion.Done(BurstRecipe, age)) { ShowPip(b, false); return; }

            float scale = UiMotion.ScaleAt(BurstRecipe, age);
            if (scale != b.Scale)
            {
                b.Scale = scale;
                b.Root.localScale = new Vector3(scale, scale, 1f);
            }

            _burstAlpha[slot] = UiMotion.AlphaAt(BurstRecipe, age);
            SetAlpha(b, _burstAlpha[slot]);
        }

        private void StopBursts()
        {
            for (int slot = 0; slot < Max; slot++) ShowPip(_bursts[slot], false);
        }

        // --- Appearance ---

        private static void Paint(Pip p, KillTagView.TagLook look, int team)
        {
            if (look == p.Look && team == p.Team) return;
            p.Look = look; p.Team = team;

            bool deny = look == KillTagView.TagLook.Deny;
            if (p.Diamond.activeSelf == deny) p.Diamond.SetActive(!deny);
            if (p.Square.activeSelf != deny) p.Square.SetActive(deny);

            var face = KillTagView.ColorFor(look, team);
            if (deny)
            {
                for (int i = 0; i < p.SquareFaces.Length; i++) p.SquareFaces[i].color = face;
                p.SquareBar.color = KillTagView.BarColorFor(team);
            }
            else p.DiamondFill.color = face;
        }

        private static void SetAlpha(Pip p, float alpha)
        {
            if (alpha == p.Alpha) return;
            p.Alpha = alpha;
            p.Fade.alpha = alpha;
        }

        private static void ShowPip(Pip p, bool on)
        {
            if (on == p.Shown) return;
            p.Shown = on;
            p.Root.gameObject.SetActive(on);
            if (!on)
            {
                p.Alpha = 0f; p.Fade.alpha = 0f;
                if (p.Scale != 1f) { p.Scale = 1f; p.Root.localScale = Vector3.one; }
            }
        }

        public void HideAll()
        {
            if (!_built) return;
            for (int i = 0; i < Max; i++)
            {
                ShowPip(_pips[i], false);
                ShowPip(_bursts[i], false);
                _tracker.Unplace(i);
                _presence[i] = 0f;
            }
            ShownCount = 0;
            LastProjections = 0;
        }

        /// <summary>Builds the group with a pip and a burst for each of the twelve slots, all hidden.</summary>
        public void Build(HudRoot hud)
        {
            if (_built || hud == null || hud.Layer(HudLayer.Center) == null) return;
            _hud = hud;
            var anchor = new Vector2(0.5f, 0.5f);

            _group = hud.CreateGroup(hud.Layer(HudLayer.Center), "Kill Tag Pips");
            HudRoot.Anchor(_group, anchor, anchor, Vector2.zero, Vector2.zero);
            _group.SetAsFirstSibling();

            for (int i = 0; i < Max; i++)
                _pips[i] = MakePip(hud, _group, "Kill Tag Pip " + i);
            for (int i = 0; i < Max; i++)
                _bursts[i] = MakePip(hud, _group, "Kill Tag Burst " + i);

            _built = true;
        }

        private static readonly KillTagPipPart[] PartScratch = new KillTagPipPart[KillTagHudRules.MaxParts];

        private static Pip MakePip(HudRoot hud, RectTransform parent, string name)
        {
            var anchor = new Vector2(0.5f, 0.5f);

            var root = hud.CreateGroup(parent, name);
            HudRoot.Anchor(root, anchor, anchor, Vector2.zero, Vector2.zero);

            var diamond = hud.CreateGroup(root, "Diamond");
            HudRoot.Anchor(diamond, anchor, anchor, Vector2.zero, Vector2.zero);
            diamond.localEulerAngles = new Vector3(0f, 0f, 45f);

            Image diamondFill = null;
            int n = KillTagHudRules.Parts(KillTagPipShape.Diamond, PartScratch);
            for (int i = 0; i < n; i++)
            {
                var img = Part(hud, diamond, PartScratch[i], KillTagView.ConfirmColor, KillTagView.ConfirmColor);
                if (PartScratch[i].Ink == KillTagPipInk.Face) diamondFill = img;
            }

            var square = hud.CreateGroup(root, "Square");
            HudRoot.Anchor(square, anchor, anchor, Vector2.zero, Vector2.zero);

            var faces = new Image[2];
            int fi = 0;
            Image squareBar = null;
            n = KillTagHudRules.Parts(KillTagPipShape.Square, PartScratch);
            for (int i = 0; i < n; i++)
            {
                var img = Part(hud, square, PartScratch[i],
                               KillTagView.ColorFor(KillTagView.TagLook.Deny, 0),
                              KillTagView.BarColorFor(0));
                if (PartScratch[i].Ink == KillTagPipInk.Face && fi < faces.Length) faces[fi++] = img;
                else if (PartScratch[i].Ink == KillTagPipInk.Bar) squareBar = img;
            }

            // The fade is on the root, so every part of the pip shares one alpha.
            var fade = root.gameObject.AddComponent<CanvasGroup>();
            fade.alpha = 0f;
            fade.interactable = false;
            fade.blocksRaycasts = false;

            diamond.gameObject.SetActive(false);
            square.gameObject.SetActive(false);
            root.gameObject.SetActive(false);

            return new Pip
            {
                Root = root, Fade = fade,
                Diamond = diamond.gameObject, Square = square.gameObject,
                DiamondFill = diamondFill, SquareFaces = faces, SquareBar = squareBar,
                Alpha = 0f,
            };
        }

        private static Image Part(HudRoot hud, RectTransform parent, KillTagPipPart part,
            Color face, Color bar)
        {
            var anchor = new Vector2(0.5f, 0.5f);
            var c = part.Ink == KillTagPipInk.Drop ? BlockStyle.InkDrop
                  : part.Ink == KillTagPipInk.Rim ? KillTagView.BackingColor
                  : part.Ink == KillTagPipInk.Bar ? bar : face;

            var img = hud.CreateImage(parent, part.Name, c);
            HudRoot.Anchor(img.rectTransform, anchor, anchor,
                new Vector2(part.CentreX, part.CentreY),
                new Vector2(part.Width, part.Height));
            return img;
        }

        private sealed class Pip
        {
            public RectTransform Root;
            public CanvasGroup Fade;
            public GameObject Diamond, Square;
            public Image DiamondFill;
            public Image[] SquareFaces;
            public Image SquareBar;

            public KillTagView.TagLook Look;
            public bool Shown;
            public int Team = int.MinValue;
            public float Alpha = -1f;
            public float Scale = 1f;
            public Vector2 At = new Vector2(float.NaN, float.NaN);
        }
    }
}
