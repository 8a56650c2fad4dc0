using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game {
    // The floating damage numbers: a small pool of TextMeshProUGUI labels that rise and fade
    // above whatever a local shot just hurt, driven from the sim's event stream.
    //
    // How the event stream is read:
    //   - A Damaged event with Actor == the local player and Target != Actor is a shot that
    //     landed; its Target is whoever it hurt.
    //   - Damage is SUMMED per (target, tick), so every pellet one tick hurt the same target
    //     with becomes ONE label, anchored at the average of the hit points.
    //   - A head shot labels in the accent colour; damage that killed labels in the kill
    //     colour with the word KILL appended. Ordinary body hits label in the HUD text colour.
    //   - Sums on the same target within a small window stack upward instead of piling up
    //     on one pixel.
    //
    // The anchor is projected through the player's camera every frame, so the number stays
    // put in the world. The label rises and fades out as its age approaches its life.
    //
    // Nothing shows outside the Range, while unattended, or during a killcam replay.
    /// <summary>
    /// The floating damage numbers: one label per target per tick, summed damage, head and kill
    /// colours, stacking for quick follow-ups, drawn on the HUD's centre layer.
    /// </summary>
    public sealed class RangeDamageNumbers : MonoBehaviour {
        public const float DefaultBodyFontSize = 24f;
        public const float DefaultKillFontSize = 30f;
        public const float DefaultRisePixels = 48f;
        public const float DefaultLifeSeconds = 0.7f;
        public const float DefaultFadeFromSeconds = 0.4f;
        public const float DefaultJitterPixels = 12f;
        public const float DefaultStackStepPixels = 22f;
        public const float DefaultStackWindowSeconds = 0.25f;
        public const int DefaultStackLevels = 3;
        public const float DefaultStartLiftPixels = 28f;

        public static float BodyFontSize = DefaultBodyFontSize;
        public static float KillFontSize = DefaultKillFontSize;
        public static float RisePixels = DefaultRisePixels;
        public static float LifeSeconds = DefaultLifeSeconds;
        public static float FadeFromSeconds = DefaultFadeFromSeconds;
        public static float JitterPixels = DefaultJitterPixels;
        public static float StackStepPixels = DefaultStackStepPixels;
        public static float StackWindowSeconds = DefaultStackWindowSeconds;
        public static int StackLevels = DefaultStackLevels;
        public static float StartLiftPixels = DefaultStartLiftPixels;
        public const string KillWord = "KILL";
        private const float LabelWidth = 200f;
        private const float LabelHeight = 40f;

        // Puts every knob back to its default.
        public static void ResetKnobs() {
            BodyFontSize = DefaultBodyFontSize;
            KillFontSize = DefaultKillFontSize;
            RisePixels = DefaultRisePixels;
            LifeSeconds = DefaultLifeSeconds;
            FadeFromSeconds = DefaultFadeFromSeconds;
            JitterPixels = DefaultJitterPixels;
            StackStepPixels = DefaultStackStepPixels;
            StackWindowSeconds = DefaultStackWindowSeconds;
            StackLevels = DefaultStackLevels;
            StartLiftPixels = DefaultStartLiftPixels;
        }

        private static RangeDamageNumbers _instance;
        private GameRunner _runner;
        private RectTransform _group;
        private readonly DamageNumberPool _pool = new DamageNumberPool();
        private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[DamageNumberPool.Capacity];
        private readonly bool[] _shown = new bool[DamageNumberPool.Capacity]; // Label visible last frame, so hiding it is done once.
        private bool _built;
        private string _headKillSuffix;

        /// <summary>The label widgets, in pool-slot order.</summary>
        public IReadOnlyList<TextMeshProUGUI> Labels => _labels;

        /// <summary>The bundle bound to the latest runner that reported a hit.</summary>
        public static RangeDamageNumbers Instance => _instance;

        /// <summary>The label pool.</summary>
        public DamageNumberPool Pool => _pool;

        /// <summary>
        /// Reports one sim tick's events: when the numbers show and the local shooter hurt someone, the hits go into the current
        /// runner's pool.
        /// </summary>
        public static void Report(IReadOnlyList<SimEvent> events, int shooterId, int tick) {
            if (events == null || events.Count == 0) return;
            GameRunner runner = GameRunner.Instance;
            if (!Shows(runner != null && runner.IsRange, RangeReadout.Unattended(), KillcamDirector.IsReplaying)) return;
            if (!HasHit(events, shooterId)) return;
            For(runner)._pool.AddTick(events, shooterId, tick, Time.time);
        }

        /// <summary>
        /// Whether numbers show: in the Range, attended, and not during a replay.
        /// </summary>
        public static bool Shows(bool isRange, bool unattended, bool replaying) => isRange && !unattended && !replaying;

        private static bool HasHit(IReadOnlyList<SimEvent> events, int shooterId) {
            for (int i = 0; i < events.Count; i++) {
                if (events[i].Kind == SimEventKind.Hit && events[i].Actor == shooterId && events[i].Target != shooterId) return true;
            }
            return false;
        }

        private static RangeDamageNumbers For(GameRunner runner) {
            if (_instance != null && _instance._runner == runner) return _instance;
            var bundle = runner.GetComponent<RangeDamageNumbers>();
            if (bundle == null) bundle = runner.gameObject.AddComponent<RangeDamageNumbers>();
            bundle._runner = runner;
            _instance = bundle;
            return bundle;
        }

        private void OnDestroy() { if (_instance == this) _instance = null; }

        /// <summary>The label string: the summed whole-number damage, the kill word appended on a kill, coloured on a head kill.</summary>
        public static string LabelText(float damage, bool head, bool killed, string headKillSuffix = null) {
            string number = Mathf.RoundToInt(damage).ToString(CultureInfo.InvariantCulture);
            if (!killed) return number;
            return head
                ? number + (headKillSuffix ?? HeadKillSuffix())
                : number + " " + KillWord;
        }

        /// <summary>" KILL" in the kill colour, as rich text.</summary>
        public static string HeadKillSuffix() => " <color=#" + ColorUtility.ToHtmlStringRGB(KillColour) + ">" + KillWord + "</color>";

        /// <summary>The label colour: accent on a head hit, kill colour on a kill, else the HUD text colour.</summary>
        public static Color ColourFor(bool head, bool killed) {
            if (head) return HeadColour;
            return killed ? KillColour : UiTheme.Text;
        }

        public static Color HeadColour => UiTheme.Accent;
        public static Color KillColour => HudFeedback.KilledWordColor;
        public static float SizeFor(bool killed) => killed ? KillFontSize : BodyFontSize;

        /// <summary>How far up the label has risen after "age" seconds: quick off the ground,
        /// easing to a stop at RisePixels by LifeSeconds.</summary>
        public static float RiseAt(float age) {
            // Guards against a life knob set to zero.
            float life = Mathf.Max(0.01f, LifeSeconds);
            float t = Mathf.Clamp01(age / life);
            float u = 1f - t;
            return RisePixels * (1f - u * u * u);
        }

        /// <summary>Fully opaque until FadeFromSeconds, then linear to 0 at LifeSeconds.</summary>
        public static float AlphaAt(float age) {
            if (age < FadeFromSeconds) return 1f;
            float span = LifeSeconds - FadeFromSeconds;
            if (span <= 0f) return 0f;
            return Mathf.Clamp01(1f - (age - FadeFromSeconds) / span);
        }

        /// <summary>World point through a camera: false behind the lens or outside its pixel rect.</summary>
        public static bool Project(Camera cam, Vector3 world, out Vector3 screen) {
            screen = Vector3.zero;
            if (cam == null) return false;
            screen = cam.WorldToScreenPoint(world);
            return OnScreen(screen, cam.pixelRect);
        }

        public static bool OnScreen(Vector3 screen, Rect pixels) => screen.z > 0f && pixels.Contains(new Vector2(screen.x, screen.y));

        private void LateUpdate() {
            if (_runner == null) return;
            bool any = _pool.ActiveCount > 0;
            if (!any && !AnyShown()) return; // Nothing live and nothing showing.
            if (!_built) {
                if (HudRoot.Instance == null) return;
                Build(HudRoot.Instance);
            }
            if (any && RangeReadout.Unattended()) _pool.Clear();
            Camera cam = _runner.PlayerCamera != null ? _runner.PlayerCamera.Cam : null;
            Draw(cam, Time.time);
        }

        private bool AnyShown() {
            for (int i = 0; i < _shown.Length; i++) if (_shown[i]) return true;
            return false;
        }

        /// <summary>One frame's layout: expire, then position every live slot from its world anchor, hiding the ones that leave the screen.</summary>
        public void Draw(Camera cam, float now) {
            if (!_built) return;
            _pool.Expire(now);
            for (int i = 0; i < DamageNumberPool.Capacity; i++) {
                var label = _labels[i];
                DamageNumber n = _pool[i];
                Vector3 screen = Vector3.zero;
                if (!n.Active || !Project(cam, n.World, out screen)) {
                    if (_shown[i]) { label.enabled = false; _shown[i] = false; }
                    continue;
                }
                if (n.Dirty) { // Text and size change only when the sum does: set them once per change, not once per frame.
                    label.text = LabelText(n.Damage, n.Head, n.Killed, _headKillSuffix);
                    label.fontSize = SizeFor(n.Killed);
                    _pool.MarkDrawn(i);
                }
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_group, screen, null, out Vector2 local)) {
                    if (_shown[i]) { label.enabled = false; _shown[i] = false; }
                    continue;
                }
                float age = now - n.Born;
                local.x += n.JitterX;
                local.y += StartLiftPixels + n.Level * StackStepPixels + RiseAt(age);
                label.rectTransform.anchoredPosition = local;
                Color colour = ColourFor(n.Head, n.Killed);
                colour.a = AlphaAt(age);
                if (label.color != colour) label.color = colour; // Writing the same colour would re-mark the mesh dirty every frame.
                if (!_shown[i]) { label.enabled = true; _shown[i] = true; }
            }
        }

        /// <summary>Builds the group on the HUD's centre layer and one hidden label per pool slot, all sharing one outlined material.</summary>
        private void Build(HudRoot hud) {
            _built = true;
            _headKillSuffix = HeadKillSuffix();
            _group = hud.CreateGroup(hud.Layer(HudLayer.Center), "Range Damage Numbers");
            HudRoot.Stretch(_group);
            _group.gameObject.AddComponent<Canvas>().overrideSorting = false;
            var pivot = new Vector2(0.5f, 0.5f);
            Material sharedMaterial = null;
            for (int i = 0; i < DamageNumberPool.Capacity; i++) {
                TextMeshProUGUI label = hud.CreateText(_group, "Damage Number " + i, BodyFontSize, TextAlignmentOptions.Bottom, UiTheme.Text, "");
                label.richText = true;
                if (sharedMaterial == null) { HudContrast.Outline(label, 0.22f); sharedMaterial = label.fontSharedMaterial; } // The first label is styled; every later one reuses its material instead of making its own.
                else label.fontSharedMaterial = sharedMaterial;
                HudRoot.Anchor(label.rectTransform, pivot, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(LabelWidth, LabelHeight));
                label.enabled = false;
                _labels[i] = label;
                _shown[i] = false;
            }
        }
    }

    /// <summary>
    /// The floating-number pool: a fixed batch of live numbers with summed damage per
    /// (target, tick), stack levels for nearby sums, jitter and oldest-slot recycling.
    /// No Unity objects.
    /// </summary>
    public sealed class DamageNumberPool {
        public const int Capacity = 6; // When all slots are live, a new number recycles the oldest.
        private readonly DamageNumber[] _items = new DamageNumber[Capacity];
        private int _serial;

        public int Count => Capacity;
        public DamageNumber this[int slot] => _items[slot];
        public int ActiveCount { get { int n = 0; for (int i = 0; i < Capacity; i++) if (_items[i].Active) n++; return n; } }

        /// <summary>Drops every number.</summary>
        public void Clear() { for (int i = 0; i < Capacity; i++) _items[i] = default(DamageNumber); _serial = 0; }

        /// <summary>
        /// Adds one tick's events for the local shooter: only Damaged events on another, unprotected target that carry damage or
        /// a kill count. Returns how many were added.
        /// </summary>
        public int AddTick(IReadOnlyList<SimEvent> events, int shooterId, int tick, float now) {
            if (events == null || shooterId < 0) return 0;
            int added = 0;
            for (int i = 0; i < events.Count; i++) {
                SimEvent e = events[i];
                if (e.Kind != SimEventKind.Hit || e.Actor != shooterId || e.Target < 0 || e.Target == shooterId || e.Protected) continue;
                if (e.Damage <= 0f && !e.Killed) continue; // A zero-damage hit adds nothing unless it killed.
                Add(e.Target, tick, now, SimConv.ToUnity(e.Point), e.Damage, e.Part == BodyPart.Head, e.Killed);
                added++;
            }
            return added;
        }

        public void Add(int target, int tick, float now, Vector3 world, float damage, bool head, bool killed) {
            Expire(now);
            for (int i = 0; i < Capacity; i++) {
                if (_items[i].Active && _items[i].Target == target && _items[i].Tick == tick) {
                    DamageNumber n = _items[i];
                    n.Damage += damage;
                    n.Head |= head;
                    n.Killed |= killed;
                    n.PointSum += world;
                    n.PointCount++;
                    n.World = n.PointSum / n.PointCount;
                    n.Dirty = true; // The label redraws its text and size.
                    _items[i] = n;
                    return;
                }
            }
            int level = 0;
            int stack = -1; // The newest live sum on the same target.
            for (int i = 0; i < Capacity; i++) {
                if (_items[i].Active && _items[i].Target == target && (stack < 0 || _items[i].Serial > _items[stack].Serial)) stack = i;
            }
            int levelCount = Mathf.Max(1, RangeDamageNumbers.StackLevels); // A knob set to zero still leaves one level.
            if (stack >= 0 && now - _items[stack].Born < RangeDamageNumbers.StackWindowSeconds) {
                level = (_items[stack].Level + 1) % levelCount;
            }
            int slot = FreeOrOldest();
            int founded = _serial++;
            _items[slot] = new DamageNumber {
                Active = true, Target = target, Tick = tick, Born = now,
                Damage = damage, Head = head, Killed = killed, World = world,
                PointSum = world, PointCount = 1, JitterX = Jitter(founded), Level = level, Serial = founded,
                Dirty = true,
            };
        }

        public void Expire(float now) {
            for (int i = 0; i < Capacity; i++) if (_items[i].Active && now - _items[i].Born >= RangeDamageNumbers.LifeSeconds) _items[i].Active = false;
        }

        public void MarkDrawn(int slot) { DamageNumber n = _items[slot]; n.Dirty = false; _items[slot] = n; }

        /// <summary>A free slot if any (slot order), else the oldest founded.</summary>
        private int FreeOrOldest() {
            int oldest = 0;
            for (int i = 0; i < Capacity; i++) {
                if (!_items[i].Active) return i;
                if (_items[i].Serial < _items[oldest].Serial) oldest = i;
            }
            return oldest;
        }

        /// <summary>A deterministic offset in ±JitterPixels per founded number (golden-ratio sequence): stacked numbers fan out instead of overlapping exactly.</summary>
        public static float Jitter(int serial) {
            float u = 0.5f + serial * 0.618034f;
            return ((u - Mathf.Floor(u)) * 2f - 1f) * RangeDamageNumbers.JitterPixels;
        }
    }
}
