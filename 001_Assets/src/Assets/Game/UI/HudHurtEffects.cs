using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// Both effects are a full-screen overlay on the hud's underlay layer, drawn before every
    /// readout. Refreshed every frame, so a flash with nothing moving after it still fades out.
    [DefaultExecutionOrder(50)]
    public sealed class HudHurtEffects : MonoBehaviour, IHudPreview
    {
        /// The direction, relative to facing, the preview raises its flash from.
        public const float PreviewRelativeDegrees = -90f;

        RectTransform _root;
        RectTransform _bloodRoot;
        CanvasGroup _bloodGroup;
        BloodBlockGraphic _bloodSolid;
        BloodBlockGraphic _bloodBand;
        CanvasGroup _bandGroup;
        RectTransform _flashRoot;
        HurtFlashGraphic _rim;
        CanvasGroup _rimGroup;
        GameRunner _runner;
        CombatantState _body;
        DamageEffectsMode _mode;
        bool _prefsSubscribed;
        int _rimVersion = -1;
        float _beatPhase;
        HudRoot _hud;
        /// Whether the effects may draw; while false they are cleared.
        bool _shown = true;

        public RectTransform Root => _root;
        public HurtFlash Flash => _flash;
        public BloodBlockGrid Grid => _grid;
        public int BloodStep => _fade.Target;
        public DamageEffectsMode Mode => _mode;
        public bool Shown => _shown;
        public string PreviewKey => "hurt";

        public void SetShown(bool shown) { _shown = shown; }

        /// The rects the HUD's plates occupy, which the blood keeps clear of.
        readonly List<HudLanes.Placed> _lanes = new List<HudLanes.Placed>(24);
        readonly List<Rect> _masks = new List<Rect>(8);
        readonly HurtFlash _flash = new HurtFlash();
        readonly BloodBlockGrid _grid = new BloodBlockGrid();
        readonly BloodFade _fade = new BloodFade();
        Vector2 _maskCanvas = new Vector2(-1f, -1f);
        float _maskScale = -1f, _maskInset = -1f;
        public IReadOnlyList<Rect> PlateMasks => _masks;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null)
            {
                return;
            }
            HudHurtEffects fx = runner.GetComponent<HudHurtEffects>();
            if (fx == null)
            {
                fx = runner.gameObject.AddComponent<HudHurtEffects>();
            }
            // Before Build: the first bake reads the plate masks.
            fx.KeepOffPlatesOf(hud);
            fx.Build(hud.Layer(HudLayer.Underlay));
            fx.SetShown(true);
            fx.Bind(runner);
        }

        public static bool ShouldShow(bool photo, bool replaying) => !photo && !replaying;

        public void KeepOffPlatesOf(HudRoot hud) => _hud = hud;

        public void Build(RectTransform underlay)
        {
            if (_root != null || underlay == null)
            {
                return;
            }
            _root = NewRect("Hurt Effects", underlay);
            // Blood under the flash, so the flash's edge stays on top.
            _bloodRoot = NewRect("Block Blood", _root);
            _bloodGroup = Group(_bloodRoot.gameObject);
            // Two layers: the solid level, and the band that fades over it.
            _bloodSolid = NewBlood("Blood Solid", _bloodRoot);
            _bloodBand = NewBlood("Blood Fade", _bloodRoot);
            _bandGroup = Group(_bloodBand.gameObject);

            _flashRoot = NewRect("Hit Flash", _root);
            var rim = new GameObject("Hit Flash Rim", typeof(RectTransform)).transform;
            rim.SetParent(_flashRoot, false);
            RectTransform rt = (RectTransform)rim;
            HudRoot.Stretch(rt);
            _rim = rim.gameObject.AddComponent<HurtFlashGraphic>();
            _rim.raycastTarget = false;
            _rimGroup = Group(rim.gameObject);
            rim.gameObject.SetActive(false);
            _rimVersion = -1;
            // Hidden until the first render turns them on.
            _bloodSolid.gameObject.SetActive(false);
            _bloodBand.gameObject.SetActive(false);
            _mode = PlayerUiPrefs.DamageEffects;
            if (!_prefsSubscribed)
            {
                PlayerUiPrefs.Changed += OnPrefsChanged;
                _prefsSubscribed = true;
            }
            BakeIfNeeded();
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            HudRoot.Stretch(rt);
            return rt;
        }

        static BloodBlockGraphic NewBlood(string name, Transform parent)
        {
            var g = NewRect(name, parent).gameObject.AddComponent<BloodBlockGraphic>();
            g.raycastTarget = false;
            return g;
        }

        static CanvasGroup Group(GameObject go)
        {
            CanvasGroup g = go.AddComponent<CanvasGroup>();
            g.alpha = 0f;
            g.interactable = false;
            g.blocksRaycasts = false;
            return g;
        }

        void OnPrefsChanged(string key)
        {
            if (this == null)
            {
                PlayerUiPrefs.Changed -= OnPrefsChanged;
                return;
            }
            if (key != null && key != "solrivio.ui.damageEffects") { return; }
            _mode = PlayerUiPrefs.DamageEffects;
        }

        public void Bind(GameRunner runner)
        {
            if (runner == null || ReferenceEquals(runner, _runner))
            {
                return;
            }
            Unbind();
            _runner = runner;
            _runner.OnTick += OnTick;
        }

        void Unbind()
        {
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }
            _runner = null;
        }

        void OnDestroy()
        {
            Unbind();
            if (_prefsSubscribed)
            {
                PlayerUiPrefs.Changed -= OnPrefsChanged;
                _prefsSubscribed = false;
            }
            if (_root != null)
            {
                if (Application.isPlaying) { Destroy(_root.gameObject); }
                else { DestroyImmediate(_root.gameObject); }
            }
            _root = null;
        }

        /// Feeds each tick's hits on the local player to the flash.
        void OnTick(Sim.Sim sim)
        {
            // While a preview holds the effects, hits must start neither the flash nor the fade.
            if (HudPreviews.Holding)
            {
                return;
            }
            GameRunner r = _runner;
            if (r == null || sim == null)
            {
                return;
            }
            CombatantState me = r.LocalPlayer;
            // The live input's yaw, so a turn this same tick counts.
            float yaw = me == null ? 0 : (r.Input != null ? r.Input.Yaw : me.Yaw);
            TakeHits(sim.Events.Items, sim.Events.Count, sim.Combatants, me, HudAnim.Now, yaw);
        }

        /// The entry point tests drive the same way OnTick does.
        public int TakeHits(IReadOnlyList<SimEvent> events, int count,
            IReadOnlyList<CombatantState> roster, CombatantState me, float now, float yaw)
        {
            if (KillcamDirector.IsReplaying) { return 0; }
            // Before the show gate, so a change of body resets even while hidden.
            Follow(me);
            if (me == null) { return 0; }
            _flash.TrackLife(me.Alive);
            if (!_shown || !ShouldShow(BenchRunner.PhotoMode, false)) { return 0; }
            return _flash.Take(events, count, roster, me.Id, now, me.Position.X, me.Position.Z, yaw, _mode);
        }

        /// A new body starts with a clear flash and its own blood step.
        void Follow(CombatantState me)
        {
            if (ReferenceEquals(me, _body)) { return; }
            _body = me;
            _flash.Clear();
            _flash.ForgetLife();
            _beatPhase = 0f;
            float max = _runner != null && _runner.Config != null ? _runner.Config.MaxHealth : 100f;
            _fade.Snap(me != null && BloodBlockRules.Shows(_mode)
                ? BloodBlockRules.StepFor(me.Health, max, me.Alive) : 0);
        }

        void Update()
        {
            // The preview owns the effects while it holds them.
            if (_root == null || HudPreviews.Holding)
            {
                return;
            }
            GameRunner r = _runner;
            CombatantState me = r != null ? r.LocalPlayer : null;
            float max = r != null && r.Config != null ? r.Config.MaxHealth : 100f;
            Step(me, max, HudAnim.Now, FrameClock.Delta);
        }

        public void Step(CombatantState me, float maxHealth, float now, float dt)
        {
            if (_root == null) { return; }
            BakeIfNeeded();
            if (!_shown || me == null || !ShouldShow(BenchRunner.PhotoMode, KillcamDirector.IsReplaying))
            {
                // Hidden: clear the live state rather than leave it to fade.
                _flash.Clear();
                _fade.Snap(0);
                _beatPhase = 0f;
                Render(now, 1f);
                return;
            }
            Follow(me);
            int step = BloodBlockRules.Shows(_mode) ? BloodBlockRules.StepFor(me.Health, maxHealth, me.Alive) : 0;
            _fade.SetTarget(step, now);
            Render(now, Beat(me.Health, me.Alive, maxHealth, dt));
        }

        /// The beat rides on the blood, and every frame recomputes from the health it is handed,
        /// so a pulse never outlives the low health that drove it.
        float Beat(float health, bool alive, float maxHealth, float dt)
        {
            float s = LowHealthRules.Severity(health, alive, HeartbeatLine(maxHealth));
            if (!(s > 0f))
            {
                _beatPhase = 0f;
                return 1f;
            }
            _beatPhase += Mathf.Max(0f, dt) * LowHealthRules.BeatsPerMinute(s) / 60f;
            _beatPhase -= Mathf.Floor(_beatPhase);
            return UiMotion.Reduced ? 1f : LowHealthRules.PulseMultiplier(s, _beatPhase);
        }

        /// The same health line the heartbeat audio uses, so the pulse ends when the heartbeat does.
        static float HeartbeatLine(float maxHealth)
        {
            return GameAudio.HeartbeatLine(GameAudio.Instance != null
                ? GameAudio.Instance.HeartbeatBelowHealth : 30f, maxHealth);
        }

        /// Draws one still frame of the given pose for the preview card, with no bound body.
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (_root == null) { return; }
            BakeIfNeeded();
            _flash.Clear();
            // A chip raises the flash tSeconds before "now".
            float now = 0f;
            bool live = pose.Health > 0f && !pose.DeathCard.Shown;
            if (live && pose.ChipFrom >= 0f && pose.ChipFrom > pose.Health)
            {
                _flash.RaiseFrom(PreviewRelativeDegrees,
                    HurtFlashRules.Peak(true, _mode), now - Mathf.Max(0f, tSeconds));
            }
            // The card goes straight to the step the health means.
            int blood = live && BloodBlockRules.Shows(_mode)
                ? BloodBlockRules.StepFor(pose.Health, pose.MaxHealth, true) : 0;
            _fade.Snap(blood);
            float pulse = 1f;
            float sev = LowHealthRules.Severity(pose.Health, live, HeartbeatLine(pose.MaxHealth));
            if (sev > 0f && !UiMotion.Reduced)
            {
                pulse = LowHealthRules.PulseMultiplier(sev, pose.HeartbeatPhase);
            }
            bool was = _shown;
            _shown = true;
            Render(now, pulse);
            _shown = was;
        }

        void BakeIfNeeded()
        {
            if (_root == null) { return; }
            Vector2 size = _root.rect.size;
            if (size.x > 0f && size.y > 0f)
            {
                float scale = _hud != null ? _hud.AppliedScale : 1f;
                float inset = _hud != null ? Mathf.Max(_hud.Insets.Left, _hud.Insets.Right) : 0f;
                if (size != _maskCanvas || scale != _maskScale || inset != _maskInset)
                {
                    _maskCanvas = size; _maskScale = scale; _maskInset = inset;
                    BloodBlockRules.PlateMasks(size, scale, inset, _masks, _lanes);
                }
            }
            if (size.x > 0f && size.y > 0f && _grid.NeedsBake(size.x, size.y, _masks))
            {
                _grid.Bake(size.x, size.y, _masks);
                _bloodSolid.SetBand(_grid, _bloodSolid.Lo, _bloodSolid.Hi);
                _bloodBand.SetBand(_grid, _bloodBand.Lo, _bloodBand.Hi);
            }
            // The rim bakes on its own tuning, so a tuning change dirties it directly.
            if (_rim != null && _rim.Stale) { _rim.SetVerticesDirty(); }
        }

        /// Draws the flash and the blood at time now; the pulse scales the blood's alpha.
        public void Render(float now, float pulse)
        {
            if (_root == null) { return; }
            float level = _shown ? _flash.CapLevel(now) : 0f;
            GameObject rim = _rim.gameObject;
            if (level <= 0f)
            {
                // Cleared, not dimmed: a group at 0 is still drawn.
                if (HudWrite.Active(rim, false)) { _rimGroup.alpha = 0f; }
            }
            else
            {
                if (_flash.Version != _rimVersion)
                {
                    _rim.SetShape(_flash);
                    _rimVersion = _flash.Version;
                }
                HudWrite.Active(rim, true);
                HudWrite.Alpha(_rimGroup, level);
            }
            _fade.Sample(now, out int solid, out int lo, out int hi, out float bAlpha);
            // Gated like the flash: hidden effects draw no blood.
            if (!_shown) { solid = lo = hi = 0; }
            _bloodSolid.SetBand(_grid, 0, solid);
            HudWrite.Active(_bloodSolid.gameObject, solid > 0);
            bool band = hi > lo && bAlpha > 0f;
            if (band)
            {
                _bloodBand.SetBand(_grid, lo, hi);
            }
            if (HudWrite.Active(_bloodBand.gameObject, band) && !band) { _bandGroup.alpha = 0f; }
            if (band) { HudWrite.Alpha(_bandGroup, bAlpha); }
            HudWrite.Alpha(_bloodGroup, (solid > 0 || band) ? BloodAlphaFor(pulse) : 0f);
        }

        /// Kept within 0.85–0.95 whatever the pulse.
        public static float BloodAlphaFor(float pulse)
        {
            float p = pulse > 0f && !float.IsInfinity(pulse) ? pulse : 1f;
            float baseA = HurtEffectsTuning.BloodAlpha;
            if (float.IsNaN(baseA)) { baseA = 0.85f; }
            return Mathf.Clamp(baseA * p, 0.85f, 0.95f);
        }

        public HurtFlashGraphic FlashGraphic => _rim;

        /// Whether an edge draws at all.
        public bool EdgeVisible(HurtEdge edge) => EdgeAlpha(edge) > 0f;

        /// The rim's alpha times the shape at the edge's midpoint.
        public float EdgeAlpha(HurtEdge edge)
        {
            if (_rim == null || _rimGroup == null || !_rim.gameObject.activeSelf)
            {
                return 0f;
            }
            return _rimGroup.alpha * _rim.ShapeAt(HurtFlashMesh.Midpoint(edge));
        }
        public BloodBlockGraphic BloodSolid => _bloodSolid;
        public BloodBlockGraphic BloodBand => _bloodBand;

        /// The blood's alpha is the group's, which is never baked into the triangles.
        public bool BloodVisible =>
            _bloodGroup != null && _bloodGroup.alpha > 0f
            && ((_bloodSolid != null && _bloodSolid.gameObject.activeSelf)
             || (_bloodBand != null && _bloodBand.gameObject.activeSelf));

        public float BloodAlpha => _bloodGroup != null ? _bloodGroup.alpha : 0f;
    }
}
