using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>Tunable values for the pickup prompt and the ammo flash.</summary>
    public static class PickupPromptTuning
    {
        public static float PadX              = 12f;
        public static float KeyGap            = 10f;
        public static float WordsTracking     = 1f;
        public static float FadeInSeconds     = 0.1f;
        public static float FadeOutSeconds    = 0.15f;
        public static float AmmoHoldSeconds   = 1.1f;
        public static float AmmoFadeSeconds   = 0.35f;
        /// <summary>How long after a sweep a late reserve rise is still folded into the running total
        /// rather than starting a second flash.</summary>
        public static float AmmoLateRiseSeconds = 0.25f;
        /// <summary>The smallest factor the words may shrink to when they outgrow the plate.</summary>
        public static float MinFitScale       = 0.75f;
    }

    /// <summary>The local player's PICK UP prompt and the AMMO flash, driven by the sim.</summary>
    public sealed class HudPickupPrompt : MonoBehaviour, IHudPreview
    {
        public const float FontSize     = 22f;
        /// <summary>The plate's width budget: the plate grows to its content up to this.</summary>
        public const float PromptWidth  = 640f;

        /// <summary>The pad between the binding label and the words inside an external prompt string.</summary>
        public const string KeySeparator = "  ";

        public const string AmmoWord = "AMMO";

        public const string AmmoFullWords = "AMMO FULL";

        /// <summary>The plate height, shared by the prompt and the ammo flash rows.</summary>
        public static float PlateHeight => HudLanes.PickupBand.Height;

        /// <summary>Adds the prompt to the runner whenever a HudRoot is built.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        private static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (runner == null) return;
            if (runner.GetComponent<HudPickupPrompt>() == null) runner.gameObject.AddComponent<HudPickupPrompt>();
        }

        /// <summary>The interact key's bound label, F when there is none.</summary>
        public static string PickupKey()
        {
            string k = ControlsCatalog.KeyText("interact");
            return string.IsNullOrEmpty(k) ? "F" : k;
        }

        /// <summary>The full prompt, "PRESS F TO PICK UP KATANA".</summary>
        public static string PromptFor(string key, string weaponName)
        {
            string k = string.IsNullOrEmpty(key) ? "F" : key.ToUpperInvariant();
            return "PRESS " + k + " TO " + WordsFor(weaponName);
        }

        /// <summary>Every gun's prompt by weapon index.</summary>
        public static string[] BuildPrompts(GameConfig cfg, string key)
        {
            int n = cfg != null && cfg.Weapons != null ? cfg.Weapons.Length : 0;
            var p = new string[n];
            for (int i = 0; i < n; i++)
                p[i] = PromptFor(key, cfg.Weapons[i] != null ? cfg.Weapons[i].Name : null);
            return p;
        }

        /// <summary>The gun's words with the key left out.</summary>
        public static string WordsFor(string weaponName)
        {
            string noun = string.IsNullOrEmpty(weaponName) ? "WEAPON" : weaponName.ToUpperInvariant();
            return "PICK UP " + noun;
        }

        /// <summary>Every gun's words by weapon index, built once so LayOut measures without a
        /// string build.</summary>
        public static string[] BuildWords(GameConfig cfg)
        {
            int n = cfg != null && cfg.Weapons != null ? cfg.Weapons.Length : 0;
            var w = new string[n];
            for (int i = 0; i < n; i++)
                w[i] = WordsFor(cfg.Weapons[i] != null ? cfg.Weapons[i].Name : null);
            return w;
        }

        /// <summary>Splits one external string: when it opens with the key label followed by the
        /// two-space pad, the rest is the words; anything else returns whole with the bool false.</summary>
        public static bool SplitExternal(string external, string key, out string words)
        {
            words = external ?? "";
            if (string.IsNullOrEmpty(external) || string.IsNullOrEmpty(key)) return false;
            int n = key.Length;
            if (external.Length <= n + KeySeparator.Length) return false;
            // Two steps: the label, then the pad right after it, since the words may contain
            // double spaces of their own.
            if (string.Compare(external, 0, key, 0, n, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (string.CompareOrdinal(external, n, KeySeparator, 0, KeySeparator.Length) != 0) return false;
            words = external.Substring(n + KeySeparator.Length).TrimStart(' ');
            return words.Length > 0;
        }

        /// <summary>The words' estimated width at a size: the label measure plus the tracking, which
        /// TMPro's characterSpacing gives in 1/100 of the font's size per character.</summary>
        public static float MeasureWords(string words, float size)
        {
            return words == null || words.Length == 0 || !(size > 0f)
                ? 0f
                : BlockKeycapLook.MeasureLabel(words, size)
                    + words.Length * PickupPromptTuning.WordsTracking * 0.01f * size;
        }

        /// <summary>The plate width the prompt wants: the two pads, the keycap and its gap, then the
        /// words.</summary>
        public static float PlateWidthFor(float capWidth, float wordsWidth)
        {
            float pad = Mathf.Max(0f, PickupPromptTuning.PadX);
            float gap = capWidth > 0f ? capWidth + Mathf.Max(0f, PickupPromptTuning.KeyGap) : 0f;
            return pad + gap + Mathf.Max(0f, wordsWidth) + pad;
        }

        /// <summary>Shrinks the size until the preferred width fits the room, never below `floor` nor
        /// past MinFitScale.</summary>
        public static float FitSize(float size, float preferred, float room, float floor)
        {
            if (!(size > 0f)) return size;
            float least = Mathf.Max(floor, size * Mathf.Clamp01(PickupPromptTuning.MinFitScale));
            return preferred > room && preferred > 0f && room > 0f
                ? Mathf.Max(least, size * room / preferred)
                : Mathf.Max(size, floor);
        }

        /// <summary>The ammo word: "+N AMMO" after a gain, AMMO FULL when nothing grew on a full
        /// reserve, AMMO otherwise.</summary>
        public static string AmmoWords(int amount, bool full) { return AmmoWords(amount, full, false); }

        /// <summary>The ammo word under the hardcore HUD, which may hide the amount and leave the bare
        /// word.</summary>
        public static string AmmoWords(int amount, bool full, bool hardcore)
        {
            return !HudHardcore.Shows(HudPiece.Ammo, hardcore) ? AmmoWord
                : amount > 0 ? "+" + amount.ToString() + " AMMO"
                : full ? AmmoFullWords : AmmoWord;
        }

        /// <summary>The accent-painted "+{0} AMMO" template, cached.</summary>
        public static string AmmoAmountFormat
        {
            get
            {
                return _ammoAmountFormat
                    ?? (_ammoAmountFormat = "<color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.Accent)
                        + ">+{0:0}</color> AMMO");
            }
        }
        private static string _ammoAmountFormat;

        /// <summary>One slot's reserve ceiling: the drop ammo cap times the weapon's starting reserve,
        /// at most 255.</summary>
        public static int ReserveCap(GameConfig cfg, CombatantState s, int slot)
        {
            if (cfg == null || s == null || slot < 0 || s.Loadout == null || slot >= s.Loadout.Length) return int.MaxValue;
            var w = s.Def(cfg, slot);
            return w == null ? int.MaxValue : Math.Min((int)(cfg.DropAmmoCap * w.ReserveStart), 255);
        }

        public RectTransform PromptRoot { get { return _promptRoot; } }
        public BlockPlate PromptPlate { get { return _promptPlate; } }
        public BlockKeycap Keycap { get { return _cap; } }
        public TextMeshProUGUI Words { get { return _words; } }
        public RectTransform AmmoRoot { get { return _ammoRoot; } }
        public TextMeshProUGUI AmmoText { get { return _ammoWords; } }
        public bool PromptWanted { get { return _promptWanted; } }
        public bool PromptShown { get { return _promptRoot != null && _promptRoot.gameObject.activeSelf; } }
        public string DrawnWords { get { return _drawnWords; } }
        public int AmmoAmount { get { return _ammoAmount; } }
        public bool AmmoFull { get { return _ammoFull && _ammoAmount <= 0; } }
        public bool AmmoShown { get { return _ammoRoot != null && _ammoRoot.gameObject.activeSelf; } }
        public string PreviewKey { get { return "pickup"; } }

        private HudRoot _hud;
        private RectTransform _promptRoot;
        private CanvasGroup _promptGroup;
        private BlockPlate _promptPlate;
        private BlockKeycap _cap;
        private TextMeshProUGUI _words;
        // The per-gun words by weapon index, built from the sim's Weapons.
        private string[] _gunWords;
        private readonly int[] _reserveSeen = new int[8];
        private RectTransform _ammoRoot;
        private CanvasGroup _ammoGroup;
        private BlockPlate _ammoPlate;
        private TextMeshProUGUI _ammoWords;

        private GameRunner _runner;
        private bool _subscribed;

        /// <summary>What SetPrompt last drew: the weapon index, ExternalKey or -1; the start value -2
        /// always takes the branch that draws.</summary>
        private int _shownIndex = -2;
        private string _shownText;

        private string _drawnWords;
        private bool _drawnWithKey;

        // Prompt fade state.
        private bool _promptWanted;
        private float _promptAlpha;
        private float _promptFrom;
        private bool _promptRising;
        private float _promptPhase = 1f;
        private float _lastDraw = -1f;

        // The ammo flash: the per-slot reserve diff against this tick's pickup events.
        private bool _primed;
        private int _primedId = -1;
        private int _ammoAmount;
        private bool _ammoFull;
        private int _ammoLateMask;
        private float _ammoStart = -1000f;
        private float _ammoLateUntil = -1000f;
        private int _ammoDrawnAmount = -1;
        private bool _ammoDrawnFull;
        private bool _ammoDrawnHardcore;

        /// <summary>A prompt set from outside the sim, shown when no drop is in reach.</summary>
        public static string ExternalPrompt = "";

        private const int ExternalKey = -3;

        /// <summary>Builds the prompt row and the ammo flash row under the centre layer.</summary>
        public void Build(RectTransform centreLayer, HudRoot hud)
        {
            if (_promptRoot != null || centreLayer == null) return;
            _hud = hud;

            _promptRoot = NewRoot(centreLayer, "Pickup Prompt", out _promptGroup);
            _promptPlate = NewPlate(_promptRoot, "Pickup Prompt Plate");
            _cap = BlockKeycap.ForAction(_promptRoot, "Pickup", "interact", BlockKeycapSize.Hud);
            _cap.Resized += OnCapResized;
            _words = MakeText(_promptRoot, "Pickup Prompt Words", FontSize, TextAlignmentOptions.Left, UiTheme.Text);
            Line(_words);
            _words.richText = false; // the words are game data; the accent is the ammo row's alone

            _ammoRoot = NewRoot(centreLayer, "Ammo Flash", out _ammoGroup);
            _ammoPlate = NewPlate(_ammoRoot, "Ammo Flash Plate");
            _ammoWords = MakeText(_ammoRoot, "Ammo Flash Words", FontSize, TextAlignmentOptions.Center, UiTheme.Text);
            Line(_ammoWords);
            _ammoWords.richText = true;

            HudRoot.Anchor(
                _ammoWords.rectTransform,
                Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f),
                new Vector2(0f, -1.5f),
                new Vector2(0f, -3f));

            _promptRoot.gameObject.SetActive(false);
            _ammoRoot.gameObject.SetActive(false);
        }

        /// <summary>A row root in the pickup lane's slot, alpha 0 and non-interactive until the fades
        /// drive it.</summary>
        private static RectTransform NewRoot(RectTransform parent, string name, out CanvasGroup group)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            HudLanes.Slot(HudLanes.Lane.Pickup).ApplyTo(rt);
            group = go.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            return rt;
        }

        /// <summary>The row's plate, stretched to its root.</summary>
        private static BlockPlate NewPlate(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var plate = go.AddComponent<BlockPlate>();
            plate.raycastTarget = false;
            plate.Set(BlockStyle.Slate, 3f, 3f);
            HudRoot.Stretch(plate.rectTransform);
            return plate;
        }

        private TextMeshProUGUI MakeText(RectTransform parent, string name, float size, TextAlignmentOptions align, Color colour)
        {
            if (_hud != null) return _hud.CreateText(parent, name, size, align, colour, "");
            // Standalone fallback without a HudRoot.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (TMPro.TMP_Settings.defaultFontAsset != null) t.font = TMPro.TMP_Settings.defaultFontAsset;
            t.fontSize = size;
            t.alignment = align;
            t.color = colour;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        /// <summary>Bold upper-case with the words tracking.</summary>
        private static void Line(TextMeshProUGUI t)
        {
            t.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            t.characterSpacing = PickupPromptTuning.WordsTracking;
            t.raycastTarget = false;
        }

        private void OnCapResized(BlockKeycap cap)
        {
            if (_drawnWords != null) LayOut();
        }

        /// <summary>The minimum font size at the prompt root's height; 0 without a HudRoot.</summary>
        private float Floor()
        {
            return _hud != null && _promptRoot != null ? _hud.AutoSizeMinFor(0f, _promptRoot) : 0f;
        }

        public void LayOut() { LayOut(Floor()); }

        /// <summary>Fits the words into the plate budget, sizes the plate to its content and places the
        /// keycap and the words on it.</summary>
        public void LayOut(float floor)
        {
            if (_promptRoot == null) return;
            bool withKey = _cap != null && _cap.gameObject.activeSelf;
            float capW = withKey ? _cap.Width : 0f;
            float pad = Mathf.Max(0f, PickupPromptTuning.PadX);

            float size = Mathf.Max(FontSize, floor);
            _words.fontSize = size;
            if (_words.characterSpacing != PickupPromptTuning.WordsTracking)
                _words.characterSpacing = PickupPromptTuning.WordsTracking;
            float wordsW = WordsWidth(_words, _drawnWords, size);
            float avail = PromptWidth - PlateWidthFor(capW, 0f);
            float fitted = FitSize(size, wordsW, avail, floor);
            if (fitted != size)
            {
                _words.fontSize = fitted;
                wordsW = wordsW * fitted / size;
            }

            float w = Mathf.Min(PromptWidth, PlateWidthFor(capW, wordsW));
            var slot = HudLanes.Slot(HudLanes.Lane.Pickup);
            slot = slot.WithWidth(w);
            slot.ApplyTo(_promptRoot);

            float y = -1.5f;
            float capX = pad;
            if (withKey)
                HudRoot.Anchor(_cap.Rect, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(capX, y), _cap.Rect.sizeDelta);
            float wordsX = withKey ? capX + capW + Mathf.Max(0f, PickupPromptTuning.KeyGap) : capX;
            HudRoot.Anchor(
                _words.rectTransform,
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(wordsX, y),
                new Vector2(Mathf.Max(0f, w - wordsX - pad) + 1f, PlateHeight - 3f));

            if (_promptPlate != null) _promptPlate.Resnap();
        }

        // The larger of the estimate and TMPro's preferred width when a font is there, the estimate
        // otherwise.
        private static float WordsWidth(TextMeshProUGUI t, string words, float size)
        {
            float rules = MeasureWords(words, size);
            return t == null || t.font == null || string.IsNullOrEmpty(words)
                ? rules : Mathf.Max(rules, t.GetPreferredValues(words).x);
        }

        private void Start()
        {
            var runner = GetComponent<GameRunner>();
            if (runner == null) runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null || runner.Config == null) { enabled = false; return; }
            if (IsBenchSoak()) { enabled = false; return; }
            _gunWords = BuildWords(runner.Config);
            _runner = runner;
            _runner.OnTick += OnTick;
            _subscribed = true;
        }

        private void OnDestroy()
        {
            if (_subscribed && _runner != null) _runner.OnTick -= OnTick;
            _subscribed = false;
            if (_cap != null) _cap.Resized -= OnCapResized;
        }

        /// <summary>A bench run ("--bench") disables the prompt; photo mode ("--photo") keeps it.</summary>
        private static bool IsBenchSoak()
        {
            if (BenchRunner.PhotoMode) return false;
            string[] args = System.Environment.GetCommandLineArgs();
            bool bench = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--photo") return false;
                if (args[i] == "--bench") bench = true;
            }
            return bench;
        }

        /// <summary>The sim tick. During a killcam replay the walk stands down, and the first tick after
        /// it primes on current state instead of firing a sweep.</summary>
        private void OnTick(Solrivio.Sim.Sim sim)
        {
            if (_runner == null) return;
            if (_runner.KillcamReplaying) { _primed = false; return; }
            Observe(sim, _runner.LocalPlayer, FrameClock.Now);
        }

        /// <summary>Diffs the local player's reserves against this tick's pickup events and starts or
        /// extends the ammo flash.</summary>
        public void Observe(Solrivio.Sim.Sim sim, CombatantState local, float now)
        {
            if (sim == null || local == null || local.Weapons == null || !local.Alive)
            {
                _primed = false;
                _ammoStart = _ammoLateUntil = -1000f;
                return;
            }
            int slots = Math.Min(local.Weapons.Length, _reserveSeen.Length);
            if (!_primed || _primedId != local.Id)
            {
                Remember(local, slots);
                _primed = true;
                _primedId = local.Id;
                return;
            }
            int lit = 0;
            var ev = sim.Events.Items;
            for (int i = 0; i < sim.Events.Count; i++)
            {
                // A result with strength above 0.5 is not a pickup.
                var e = ev[i];
                SoundId _;
                if (e.Kind != SimEventKind.WeaponPickedUp || e.Actor != local.Id || e.Strength > 0.5f
                    || !GunshotRules.PickupCueFor(in e, sim.Drops, out _)) continue;
                int carried = DroppedWeapons.SlotCarrying(local, e.Slot);
                if (carried >= 0 && carried < slots) lit |= 1 << carried;
            }
            if (lit != 0)
            {
                // The sweep: every lit slot's grown reserve; when all lit slots sit at their cap the
                // word is AMMO FULL.
                int amount = 0;
                bool full = true;
                for (int s = 0; s < slots; s++)
                {
                    if ((lit & (1 << s)) == 0) continue;
                    int reserve = local.Weapons[s] != null ? local.Weapons[s].Reserve : 0;
                    if (reserve > _reserveSeen[s]) amount += reserve - _reserveSeen[s];
                    if (reserve < ReserveCap(sim.Config, local, s)) full = false;
                }
                if (!AmmoLive(now)) { _ammoAmount = 0; _ammoFull = false; } // a settled flash starts fresh; a live one folds in
                _ammoAmount += amount;
                _ammoFull = full;
                _ammoStart = now;
                _ammoLateMask = lit;
                _ammoLateUntil = now + Mathf.Max(0f, PickupPromptTuning.AmmoLateRiseSeconds);
            }
            else if (now <= _ammoLateUntil && AmmoLive(now))
            {
                // A reserve that lands after its sweep's tick is folded into the live flash.
                for (int s = 0; s < slots; s++)
                {
                    if ((_ammoLateMask & (1 << s)) == 0) continue;
                    int reserve = local.Weapons[s] != null ? local.Weapons[s].Reserve : 0;
                    if (reserve > _reserveSeen[s]) _ammoAmount += reserve - _reserveSeen[s];
                }
            }
            Remember(local, slots);
        }

        private void Remember(CombatantState local, int slots)
        {
            for (int s = 0; s < slots; s++)
                _reserveSeen[s] = local.Weapons[s] != null ? local.Weapons[s].Reserve : 0;
        }

        /// <summary>The ammo flash's hold plus fade seconds.</summary>
        private static float AmmoSeconds()
        {
            return Mathf.Max(0f, PickupPromptTuning.AmmoHoldSeconds) + UiMotion.FadeSeconds(PickupPromptTuning.AmmoFadeSeconds);
        }

        /// <summary>Whether the ammo flash is still holding or fading.</summary>
        public bool AmmoLive(float now) { return now - _ammoStart < AmmoSeconds(); }

        /// <summary>The ammo flash's alpha at an age since the pickup: 1 through the hold, then a linear
        /// ramp to 0 over the fade.</summary>
        public static float AmmoAlphaAt(float age)
        {
            if (float.IsNaN(age) || age < 0)
                return 0f;
            float hold = Mathf.Max(0f, PickupPromptTuning.AmmoHoldSeconds);
            float fade = UiMotion.FadeSeconds(PickupPromptTuning.AmmoFadeSeconds);
            if (age < hold)
                return 1f;
            if (!(fade > 0f))
                return 0f;
            return Mathf.Clamp01(1f - (age - hold) / fade);
        }

        private void Update()
        {
            // While the bench holds its previews, the row keeps its last draw.
            if (HudPreviews.Holding) return;
            if (_runner == null || _runner.Sim == null) return;
            if (_promptRoot == null)
            {
                var hud = GetComponent<HudRoot>();
                if (hud == null) hud = HudRoot.Instance;
                if (hud == null) return;
                Build(hud.Layer(HudLayer.Center), hud);
            }
            SetPrompt(FindPrompt(), ExternalPrompt);
            Draw(FrameClock.Now);
        }

        /// <summary>Whether the player's hand is free to take a gun up: idle and not cooking.</summary>
        public static bool HandIsFree(CombatantState s)
        {
            return s != null && s.Phase == WeaponPhase.Ready && s.CookStart < 0f;
        }

        private int FindPrompt()
        {
            var local = _runner.LocalPlayer;
            if (local == null || !local.Alive || !local.Present) return -1;
            if (!HandIsFree(local)) return -1;
            var sim = _runner.Sim;
            var cfg = sim.Config;
            var drops = sim.Drops;
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < drops.Length; i++)
            {
                if (!drops[i].Active) continue;
                if (!DroppedWeapons.InRange(cfg, local, ref drops[i])) continue;
                if (DroppedWeapons.SlotCarrying(local, drops[i].WeaponIndex) >= 0) continue;
                if (cfg.Weapons == null || drops[i].WeaponIndex < 0 || drops[i].WeaponIndex >= cfg.Weapons.Length)
                    continue;
                // Nearest drop wins a contested prompt.
                float dx = drops[i].Position.X - local.Position.X;
                float dz = drops[i].Position.Z - local.Position.Z;
                float d = dx * dx + dz * dz;
                if (d >= bestD) continue;
                bestD = d; best = drops[i].WeaponIndex;
            }
            return best;
        }

        private void SetPrompt(int weaponIndex, string external)
        {
            bool gun = weaponIndex >= 0 && _gunWords != null && weaponIndex < _gunWords.Length;
            // -1 is "no prompt"; ExternalKey covers the external word; the gun indices beneath.
            string text = gun ? _gunWords[weaponIndex] : string.IsNullOrEmpty(external) ? null : external;
            int key = gun ? weaponIndex : text != null ? ExternalKey : -1;
            if (key == _shownIndex && string.Equals(text, _shownText)) return;
            _shownIndex = key;
            _shownText = text;
            if (text == null) { HidePrompt(); return; }
            if (gun) { ShowPrompt(text, withKey: true); return; }
            // An external prompt led by the interact key's label shows its words beside the keycap;
            // anything else shows whole, without a key.
            if (SplitExternal(text, KeyBindings.Label("interact"), out string words)
                || SplitExternal(text, PickupKey(), out words))
                ShowPrompt(words, withKey: true);
            else
                ShowPrompt(text, withKey: false);
        }

        /// <summary>Shows the words; lays out again only when the words or the keycap change.</summary>
        public void ShowPrompt(string words, bool withKey)
        {
            if (_promptRoot == null) return;
            words = words ?? "";
            _promptWanted = true;
            if (!string.Equals(words, _drawnWords) || withKey != _drawnWithKey)
            {
                _drawnWords = words;
                _drawnWithKey = withKey;
                _words.SetText(words);
                HudWrite.Active(_cap.gameObject, withKey);
                LayOut();
            }
            HudWrite.Active(_promptRoot.gameObject, true);
        }

        public void HidePrompt()
        {
            // Leave the root live: the fade-out still shows its last words and key.
            _promptWanted = false;
        }

        /// <summary>Whether the hardcore HUD is on, by the active flag or the runner's config.</summary>
        private bool HardcoreHud()
        {
            if (HudHardcore.Active) return true;
            return _runner != null && _runner.Config != null && HudHardcore.IsHardcore(_runner.Config);
        }

        /// <summary>Fades the prompt toward its wanted state and draws the ammo flash, which stays
        /// hidden while the prompt shows.</summary>
        public void Draw(float now)
        {
            float frame = _lastDraw < 0f ? 0f : Mathf.Max(0f, now - _lastDraw);
            _lastDraw = now;
            if (_promptRoot == null) return;

            // A changed direction starts a new leg from the current alpha.
            if (_promptWanted != _promptRising)
            {
                _promptRising = _promptWanted;
                _promptFrom = _promptAlpha;
                _promptPhase = 0f;
            }
            float seconds = UiMotion.FadeSeconds(_promptWanted ? PickupPromptTuning.FadeInSeconds : PickupPromptTuning.FadeOutSeconds);
            _promptPhase = StepPhase(_promptPhase, frame, LegSeconds(seconds, _promptFrom, _promptWanted));
            _promptAlpha = FadeAlpha(_promptFrom, _promptWanted, _promptPhase);
            HudWrite.Alpha(_promptGroup, _promptAlpha);
            if (!_promptWanted && _promptAlpha <= 0f) HudWrite.Active(_promptRoot.gameObject, false);

            if (_promptWanted || PromptShown || !AmmoLive(now))
            {
                HudWrite.Active(_ammoRoot.gameObject, false);
                return;
            }
            bool hardcore = HardcoreHud();
            if (_ammoAmount != _ammoDrawnAmount || _ammoFull != _ammoDrawnFull || hardcore != _ammoDrawnHardcore)
            {
                _ammoDrawnAmount = _ammoAmount;
                _ammoDrawnFull = _ammoFull;
                _ammoDrawnHardcore = hardcore;
                if (!HudHardcore.Shows(HudPiece.Ammo, hardcore)) _ammoWords.SetText(AmmoWord);
                else if (_ammoAmount > 0)
                    // TMP formats the number into the template without a string build.
                    _ammoWords.SetText(AmmoAmountFormat, (float)_ammoAmount);
                else _ammoWords.SetText(_ammoFull ? AmmoFullWords : AmmoWord);
                LayOutAmmo();
            }
            HudWrite.Active(_ammoRoot.gameObject, true);
            HudWrite.Alpha(_ammoGroup, AmmoAlphaAt(now - _ammoStart));
        }

        /// <summary>Alpha along a leg from `from` toward shown or hidden, on an out-cubic curve.</summary>
        public static float FadeAlpha(float from, bool want, float phase)
        {
            from = Mathf.Clamp01(from);
            float p = UiMotion.OutCubic(phase);
            return want ? from + (1f - from) * p : from * (1f - p);
        }

        /// <summary>A leg's duration: the full fade times how far alpha has to travel.</summary>
        public static float LegSeconds(float seconds, float from, bool want)
        {
            return !(seconds > 0f) ? 0f : seconds * Mathf.Abs((want ? 1f : 0f) - Mathf.Clamp01(from));
        }

        /// <summary>Advances phase by dt over seconds, clamped; a zero-second leg is complete on its
        /// first step.</summary>
        public static float StepPhase(float phase, float dt, float seconds)
        {
            return !(seconds > 0f) ? 1f : Mathf.Min(1f, Mathf.Max(0f, phase) + Mathf.Max(0f, dt) / seconds);
        }

        /// <summary>Sizes the ammo flash and fits its plate to the text, within the prompt's width
        /// budget.</summary>
        private void LayOutAmmo()
        {
            if (_ammoRoot == null) return;
            float floor = _hud != null ? _hud.AutoSizeMinFor(0f, _ammoRoot) : 0f;
            float size = Mathf.Max(FontSize, floor);
            if (_ammoWords.fontSize != size) _ammoWords.fontSize = size;
            if (_ammoWords.characterSpacing != PickupPromptTuning.WordsTracking)
                _ammoWords.characterSpacing = PickupPromptTuning.WordsTracking;
            float w = _ammoWords.font != null
                ? _ammoWords.GetPreferredValues().x
                : MeasureWords(AmmoWords(_ammoAmount, _ammoFull, _ammoDrawnHardcore), size);
            w = Mathf.Min(PromptWidth, PlateWidthFor(0f, w)); // the prompt's own plate, no key
            var slot = HudLanes.Slot(HudLanes.Lane.Pickup);
            slot = slot.WithWidth(w);
            slot.ApplyTo(_ammoRoot);
            if (_ammoPlate != null) _ammoPlate.Resnap();
        }

        /// <summary>The bench preview: the pose's pickup label fading in, or no prompt when the pose has
        /// none.</summary>
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (_promptRoot == null)
            {
                var hud = GetComponent<HudRoot>();
                if (hud == null) hud = HudRoot.Instance;
                if (hud == null) return;
                Build(hud.Layer(HudLayer.Center), hud);
            }
            HudWrite.Active(_ammoRoot.gameObject, false);
            if (string.IsNullOrEmpty(pose.PickupLabel))
            {
                _promptWanted = false;
                _promptRising = false;
                _promptAlpha = 0f;
                _promptFrom = 0f;
                _promptPhase = 1f;
                HudWrite.Alpha(_promptGroup, 0f);
                HudWrite.Active(_promptRoot.gameObject, false);
                return;
            }
            ShowPrompt(WordsFor(pose.PickupLabel), withKey: true);
            float seconds = UiMotion.FadeSeconds(PickupPromptTuning.FadeInSeconds);
            _promptRising = true;
            _promptFrom = 0f;
            _promptPhase = StepPhase(0f, tSeconds, seconds);
            _promptAlpha = FadeAlpha(0f, true, _promptPhase);
            HudWrite.Alpha(_promptGroup, _promptAlpha);
            _shownIndex = -2; // forces SetPrompt to draw again
            _shownText = null;
        }

        void IHudPreview.Preview(in HudPose pose, float tSeconds)
        {
            Preview(in pose, tSeconds);
        }
    }
}
