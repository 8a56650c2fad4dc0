using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The end-screen reveal as one timeline. Page, boards, rows, podium, placement,
    /// accolade chips, the card pop and the MVP pulse are all posed off one clock.
    ///
    /// Animates only anchored-UI positions, alpha and scale.
    /// </summary>
    public sealed class EndScreenReveal
    {
        // ------------------------------------------------------------------
        // Tuning, restored by ResetTuning.
        // ------------------------------------------------------------------
        public static float HeaderAt = 0f;
        public static float TitleAt = 0.06f;
        public static float BoardAt = 0.10f;
        public static float SheetAt = 0.16f;
        public static float BarAt = 0.22f;
        public static float RowsAt = 0.16f;
        public static float RowsAfterPodium = 1.2f;
        public static float RowStagger = 0.035f;
        /// <summary>
        /// Rows that stagger individually; any row past this starts together with it.
        /// </summary>
        public static int RowCap = 10;
        public static float RowSlide = 12f;
        public static float PodiumAt = 0.10f;
        public static float PodiumOutAt = 1.15f;
        public static int PodiumMinPlayers = 2;
        public static float SheetCountAt = 0.3f;
        public static float SheetCountSeconds = 0.5f;
        public static float XpAt = XpCountUp.DelaySeconds;
        public static float PlacementAfterXp = 0.12f;
        public static float PlacementSlide = 12f;
        public static float AccoladesAfterXp = 0.2f;
        public static float AccoladeStagger = 0.09f;
        public static int MaxAccoladeCues = 4;
        public static float MvpAfterAccolades = 0.1f;
        public static float MvpPulseScale = 1.15f;
        public static float MvpPulseSeconds = 0.3f;
        public static float ButtonsLiveAt = 0.45f;
        public static float InputGraceSeconds = 0.3f;

        // ------------------------------------------------------------------
        // Recipes. Shipped() rebuilds them from their own declaration, which is what
        // "reset to shipped" rests on.
        // ------------------------------------------------------------------
        public static readonly UiRecipe PageIn = Shipped("RevealPageIn");
        public static readonly UiRecipe RowIn = Shipped("RevealRowIn");
        public static readonly UiRecipe FlipOut = Shipped("RevealFlipOut");
        public static readonly UiRecipe FlipIn = Shipped("RevealFlipIn");
        public static readonly UiRecipe CardPop = Shipped("RevealCardPop");
        public static readonly UiRecipe PodiumOut = Shipped("RevealPodiumOut");
        public static readonly UiRecipe TitleIn = Shipped("RevealTitleIn");
        static readonly UiRecipe[] Recipes = { PageIn, RowIn, FlipOut, FlipIn, CardPop, PodiumOut, TitleIn };

        /// <summary>The declared numbers for a named reveal recipe, as shipped.</summary>
        public static UiRecipe Shipped(string name)
        {
            UiRecipe r = new UiRecipe(name);
            switch (name)
            {
                case "RevealPageIn":
                    r.Seconds = 0.24f; r.Ease = UiEase.OutQuad; r.Fades = true;
                    break;
                case "RevealRowIn":
                    r.Seconds = 0.14f; r.Ease = UiEase.OutCubic; r.Fades = true;
                    break;
                case "RevealFlipOut":
                    r.Seconds = 0.09f; r.Ease = UiEase.InQuad; r.Exit = true;
                    r.ScaleFrom = 1f; r.ScaleTo = 0f;
                    break;
                case "RevealFlipIn":
                    r.Seconds = 0.11f; r.Ease = UiEase.OutBack;
                    r.ScaleFrom = 0f; r.ScaleTo = 1f;
                    break;
                case "RevealCardPop":
                    r.Seconds = 0.26f; r.Ease = UiEase.OutBack; r.BackS = 1.2f;
                    r.ScaleFrom = 0.92f; r.ScaleTo = 1f; r.Fades = true;
                    break;
                case "RevealPodiumOut":
                    // The bars leave where they stood — no slide.
                    r.Seconds = 0.16f; r.Ease = UiEase.Linear;
                    r.Exit = true; r.Fades = true;
                    break;
                case "RevealTitleIn":
                    r.Seconds = 0.28f; r.Ease = UiEase.OutCubic;
                    r.ScaleFrom = 1.08f; r.ScaleTo = 1f;
                    break;
            }
            return r;
        }

        /// <summary>Restore the shipped tuning values and recipes.</summary>
        public static void ResetTuning()
        {
            HeaderAt = 0f;
            TitleAt = 0.06f;
            BoardAt = 0.10f;
            SheetAt = 0.16f;
            BarAt = 0.22f;
            RowsAt = 0.16f;
            RowsAfterPodium = 1.2f;
            RowStagger = 0.035f;
            RowCap = 10;
            RowSlide = 12f;
            PodiumAt = 0.10f;
            PodiumOutAt = 1.15f;
            PodiumMinPlayers = 2;
            SheetCountAt = 0.3f;
            SheetCountSeconds = 0.5f;
            XpAt = XpCountUp.DelaySeconds;
            PlacementAfterXp = 0.12f;
            PlacementSlide = 12f;
            AccoladesAfterXp = 0.2f;
            AccoladeStagger = 0.09f;
            MaxAccoladeCues = 4;
            MvpAfterAccolades = 0.1f;
            MvpPulseScale = 1.15f;
            MvpPulseSeconds = 0.3f;
            ButtonsLiveAt = 0.45f;
            InputGraceSeconds = 0.3f;
            for (int i = 0; i < Recipes.Length; i++) Recipes[i].CopyFrom(Shipped(Recipes[i].Name));
        }

        public static float StartOf(RevealPart part)
        {
            switch (part)
            {
                case RevealPart.Header: return HeaderAt;
                case RevealPart.Board:  return BoardAt;
                case RevealPart.Sheet:  return SheetAt;
                case RevealPart.Bar:    return BarAt;
                default:                return 0f;
            }
        }

        public static float RowStart(int row, bool podium)
        {
            float first = podium ? RowsAfterPodium : RowsAt;
            int r = row < 0 ? 0 : (RowCap > 0 && row > RowCap ? RowCap : row);
            return first + r * RowStagger;
        }

        public static float ChipStart(int chip, float xpEnd)
        {
            return xpEnd + AccoladesAfterXp + (chip < 0 ? 0 : chip) * AccoladeStagger;
        }

        public static float ChipsEnd(int chips, float xpEnd)
        {
            if (chips <= 0) return xpEnd + AccoladesAfterXp;
            return ChipStart(chips - 1, xpEnd) + FlipOut.Seconds + FlipIn.Seconds;
        }

        public static float MvpStart(int chips, float xpEnd)
        {
            return ChipsEnd(chips, xpEnd) + MvpAfterAccolades;
        }

        /// <summary>
        /// Horizontal scale of a chip flip at <c>age</c>. Negative holds the card edge-on,
        /// then it scales down with <see cref="FlipOut"/> and up with <see cref="FlipIn"/>;
        /// <c>face</c> tells the caller whether the far face shows.
        /// </summary>
        public static float FlipScale(float age, out bool face)
        {
            face = false;
            if (age < 0f) return 0f;
            float down = UiMotion.Seconds(FlipOut);
            if (age < down) return UiMotion.ScaleAt(FlipOut, age);
            face = true;
            return UiMotion.ScaleAt(FlipIn, age - down);
        }

        /// <summary>
        /// One sine overshoot over <see cref="MvpPulseSeconds"/>; 1 at rest or under still motion.
        /// </summary>
        public static float MvpScale(float age)
        {
            if (UiMotion.Still) return 1f;
            if (age <= 0f || MvpPulseSeconds <= 0f || age >= MvpPulseSeconds) return 1f;
            return 1f + (MvpPulseScale - 1f) * Mathf.Sin(Mathf.PI * age / MvpPulseSeconds);
        }

        /// <summary>
        /// A press counts only once the input grace time has passed.
        /// </summary>
        public static bool InputSettles(float age, bool pressed) => pressed && age >= InputGraceSeconds;

        /// <summary>
        /// Live once the reveal has settled, the pointer has been seen up, and
        /// <see cref="ButtonsLiveAt"/> has passed.
        /// </summary>
        public static bool ButtonsLive(float age, bool settled, bool mouseSeenUp)
            => settled && mouseSeenUp && age >= ButtonsLiveAt;

        /// <summary>
        /// The count-up value to show at <c>age</c>: 0 before the count starts, small values
        /// land at once, and the final value is held back until the count ends.
        /// </summary>
        public static int SheetCellAt(float age, int value)
        {
            if (value == 0 || age < SheetCountAt) return 0;
            if ((value < 0 ? -value : value) <= UiTicker.InstantSteps) return value;
            float dur = HudAnim.SecondsOf(null, SheetCountSeconds);
            if (dur <= 0f) return value;
            float t = (age - SheetCountAt) / dur;
            if (t >= 1f) return value;
            int cell = (int)System.Math.Truncate(value * (double)UiMotion.Ease(UiEase.OutQuart, t));
            return cell == value ? cell - (value > 0 ? 1 : -1) : cell;
        }

        // ------------------------------------------------------------------
        // Instance.
        // ------------------------------------------------------------------
        struct Item
        {
            public RevealPart Part;
            public int Index;
            public RectTransform Rect;
            public CanvasGroup Group;
            public Vector2 Home;
            public bool HasHome;
        }

        readonly List<Item> _items = new List<Item>(64);
        bool _settled = true;
        /// <summary>Test and replay pin; NaN reads the frame clock.</summary>
        public float PinnedNow = float.NaN;

        float _start;
        bool _begun;
        float _cardAt = float.NaN;
        bool _withPodium;
        float _xpEnd;
        float _sheetEnd;
        /// <summary>Extra seconds the card pop reserves beyond <see cref="CardPop"/>.</summary>
        float _cardExtra;
        /// <summary>Whether the card waits for a pop instead of resting.</summary>
        bool _cardWaits;
        int _chips;
        int _accoladesSounded;
        bool _mvpSounded;
        bool _hasMvp;
        // Podium notches already sounded.
        int _podiumNotches;
        Podium _podium;
        bool _running;
        // True once CaptureHomes has run.
        bool _homesValid;

        public float Now => float.IsNaN(PinnedNow) ? FrameClock.Now : PinnedNow;
        public bool Running => _running;
        public bool Settled => _settled;
        /// <summary>Seconds on the whole choreography; 0 before it begins.</summary>
        public float Age => _begun ? Now - _start : 0f;
        public bool WithPodium => _withPodium;
        /// <summary>End of the XP count-up, from which placement, chips and MVP are timed.</summary>
        public float XpEnd => _xpEnd;
        public int AccoladeCues => _accoladesSounded;
        public bool MvpSounded => _mvpSounded;
        /// <summary>Podium notches sounded since the reveal began.</summary>
        public int PodiumNotches => _podiumNotches;

        public void Add(RevealPart part, RectTransform rt, int index = 0)
        {
            if (rt == null) return;
            CanvasGroup g = rt.GetComponent<CanvasGroup>();
            if (g == null) g = rt.gameObject.AddComponent<CanvasGroup>();
            _items.Add(new Item { Part = part, Index = index, Rect = rt, Group = g, Home = Vector2.zero, HasHome = false });
        }

        public void UsePodium(Podium podium) => _podium = podium;

        public int ChipCount { get => _chips; set => _chips = value < 0 ? 0 : value; }
        /// <summary>Whether an MVP pulse is part of the reveal.</summary>
        public bool HasMvp { get => _hasMvp; set => _hasMvp = value; }

        /// <summary>
        /// Start the choreography. `choreographed` false leaves everything at rest.
        /// </summary>
        public void Begin(bool choreographed, bool podium)
        {
            _start = Now;
            _begun = true;
            _accoladesSounded = 0;
            _mvpSounded = false;
            _podiumNotches = 0;
            _cardAt = float.NaN;
            _cardExtra = 0f;
            _cardWaits = false;
            _xpEnd = XpAt;
            _sheetEnd = 0f;
            _withPodium = podium && _podium != null;
            CaptureHomes();

            if (!choreographed)
            {
                _running = false;
                _settled = true;
                RestAll();
                return;
            }

            _running = true;
            _settled = false;
            if (_podium != null) _podium.SetShown(_withPodium);
            Pose(0f);
        }

        /// <summary>
        /// Everything after the XP count-up is timed from the end given here.
        /// </summary>
        public void NoteXp(float end) => _xpEnd = end;

        /// <summary>The streak sheet's end; the reveal lasts at least that long.</summary>
        public void NoteSheet(float end) => _sheetEnd = end;

        /// <summary>Keep the card hidden until it is popped.</summary>
        public void HoldCard()
        {
            _cardWaits = true;
            _cardAt = float.NaN;
        }

        /// <summary>Pop the card now.</summary>
        public void PopCard() => PopCard(0f);

        /// <summary>
        /// Pop the card now and reserve at least <c>seconds</c> for it, or
        /// <see cref="CardPop"/> whole if that is longer.
        /// </summary>
        public void PopCard(float seconds)
        {
            _cardWaits = true;
            _cardAt = Age;
            _cardExtra = seconds > 0f ? seconds : 0f;
        }

        /// <summary>Advance one frame. Safe to call while not running.</summary>
        public void Tick()
        {
            if (!_running) return;

            float age = Now - _start;
            Pose(age);
            if (age >= EndsAt) Settle();
        }

        /// <summary>
        /// The age at which every part of the reveal has come to rest.
        /// </summary>
        public float EndsAt
        {
            get
            {
                float end = BarAt + UiMotion.Seconds(UiMotion.Drop);
                end = Mathf.Max(end, UiMotion.Seconds(PageIn));
                end = Mathf.Max(end, TitleAt + UiMotion.Seconds(TitleIn));
                end = Mathf.Max(end, RowStart(RowCap, _withPodium) + UiMotion.Seconds(RowIn));
                if (_withPodium)
                {
                    end = Mathf.Max(end, PodiumOutAt + UiMotion.Seconds(PodiumOut));
                }
                end = Mathf.Max(end, _xpEnd + PlacementAfterXp + UiMotion.Seconds(RowIn));
                end = Mathf.Max(end, ChipsEnd(_chips, _xpEnd));
                if (_hasMvp) end = Mathf.Max(end, MvpStart(_chips, _xpEnd) + MvpPulseSeconds);
                if (_cardWaits && !float.IsNaN(_cardAt))
                    end = Mathf.Max(end, _cardAt + Mathf.Max(UiMotion.Seconds(CardPop), _cardExtra));
                end = Mathf.Max(end, _sheetEnd);
                return end;
            }
        }

        /// <summary>Jump to rest at once.</summary>
        public void Settle()
        {
            if (_settled) return;
            _running = false;
            _settled = true;
            RestAll();
        }

        /// <summary>
        /// Lay the captured homes back down for every part this reveal moves, while running.
        /// </summary>
        public void Restore()
        {
            if (!_homesValid || !_running) return;
            for (int i = 0; i < _items.Count; i++)
            {
                Item it = _items[i];
                if (it.Rect == null || !it.HasHome) continue;
                if (!Moves(it.Part)) continue;
                it.Rect.anchoredPosition = it.Home;
            }
        }

        /// <summary>
        /// What this reveal is allowed to move.
        /// </summary>
        static bool Moves(RevealPart part)
        {
            switch (part)
            {
                case RevealPart.Header:
                case RevealPart.Board:
                case RevealPart.Sheet:
                case RevealPart.Bar:
                case RevealPart.Row:
                case RevealPart.Placement:
                case RevealPart.Chip:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// What this reveal is allowed to scale.
        /// </summary>
        static bool Scales(RevealPart part)
        {
            switch (part)
            {
                case RevealPart.Chip:
                case RevealPart.Card:
                case RevealPart.Mvp:
                case RevealPart.Title:
                    return true;
            }
            return false;
        }

        public void CaptureHomes()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                Item it = _items[i];
                if (it.Rect == null) continue;
                it.Home = it.Rect.anchoredPosition;
                it.HasHome = true;
                _items[i] = it;
            }
            _homesValid = true;
            if (_running) Pose(Now - _start);
        }

        void RestAll()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                Item it = _items[i];
                if (it.Rect == null) continue;
                if (it.HasHome && Moves(it.Part)) HudWrite.Offset(it.Rect, it.Home, Vector2.zero);
                HudWrite.Alpha(it.Group, 1f);
                // Only what this reveal scales is reset, and only when it is off rest.
                if (!Scales(it.Part)) continue;
                Vector3 s = it.Rect.localScale;
                if (s.x != 1f || s.y != 1f) it.Rect.localScale = new Vector3(1f, 1f, s.z);
            }
            if (_podium != null) _podium.SetShown(false);
        }

        void Pose(float age)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                Item it = _items[i];
                if (it.Rect == null) continue;

                switch (it.Part)
                {
                    case RevealPart.Page:
                        HudWrite.Alpha(it.Group, UiMotion.AlphaAt(PageIn, age));
                        break;

                    case RevealPart.Header:
                    case RevealPart.Board:
                    case RevealPart.Sheet:
                    case RevealPart.Bar:
                        Move(it, UiMotion.Drop, age - StartOf(it.Part), UiMotion.Drop.Offset);
                        break;

                    case RevealPart.Row:
                        Move(it, RowIn, age - RowStart(it.Index, _withPodium), new Vector2(-RowSlide, 0f));
                        break;

                    case RevealPart.Placement:
                        Move(it, RowIn, age - (_xpEnd + PlacementAfterXp), new Vector2(PlacementSlide, 0f));
                        break;

                    case RevealPart.Chip:
                    {
                        float ct = age - ChipStart(it.Index, _xpEnd);
                        bool face;
                        float s = FlipScale(ct, out face);
                        HudWrite.Alpha(it.Group, ct < 0f ? 0f : (UiMotion.Reduced ? Mathf.Clamp01(ct / 0.12f) : 1f));
                        float w = it.Rect.rect.width;
                        if (it.HasHome) HudWrite.Offset(it.Rect, it.Home, new Vector2((1f - s) * w * 0.5f, 0f));
                        Vector3 cs = it.Rect.localScale;
                        float sx = HudWrite.QuantiseScale(s);
                        if (cs.x != sx || cs.y != 1f) it.Rect.localScale = new Vector3(sx, 1f, cs.z);

                        if (ct >= 0f && it.Index < _chips && it.Index < MaxAccoladeCues && it.Index >= _accoladesSounded)
                        {
                            _accoladesSounded = it.Index + 1;
                            UiFeedback.Emit(UiCue.Accolade, (float)it.Index / MaxAccoladeCues);
                        }
                        break;
                    }

                    case RevealPart.ChipWords:
                    {
                        bool face;
                        FlipScale(age - ChipStart(it.Index, _xpEnd), out face);
                        HudWrite.Alpha(it.Group, face ? 1f : 0f);
                        break;
                    }

                    case RevealPart.Card:
                    {
                        if (!_cardWaits) { HudWrite.Alpha(it.Group, 1f); HudWrite.Scale(it.Rect, 1f); break; }
                        float age2 = float.IsNaN(_cardAt) ? -1f : age - _cardAt;
                        HudWrite.Alpha(it.Group, age2 >= 0f ? UiMotion.AlphaAt(CardPop, age2) : 0f);
                        HudWrite.Scale(it.Rect, age2 >= 0f ? UiMotion.ScaleAt(CardPop, age2) : CardPop.ScaleFrom);
                        break;
                    }

                    case RevealPart.Title:
                    {
                        float dt = age - TitleAt;
                        HudWrite.Scale(it.Rect, dt >= 0f ? UiMotion.ScaleAt(TitleIn, dt) : (UiMotion.Still ? 1f : TitleIn.ScaleFrom));
                        break;
                    }

                    case RevealPart.Mvp:
                    {
                        float mt = age - MvpStart(_chips, _xpEnd);
                        HudWrite.Scale(it.Rect, MvpScale(mt));
                        if (_hasMvp && mt >= 0f && !_mvpSounded) { _mvpSounded = true; UiFeedback.Emit(UiCue.Mvp, 1f); }
                        break;
                    }
                }
            }

            PosePodium(age);
        }

        static void Move(Item it, UiRecipe r, float a, Vector2 from)
        {
            if (a < 0f)
            {
                HudWrite.Alpha(it.Group, 0f);
                if (it.HasHome) HudWrite.Offset(it.Rect, it.Home, UiMotion.Reduced ? Vector2.zero : from);
                return;
            }
            HudWrite.Alpha(it.Group, UiMotion.AlphaAt(r, a));
            if (it.HasHome) HudWrite.Offset(it.Rect, it.Home, UiMotion.OffsetAt(r, a, from));
        }

        void PosePodium(float age)
        {
            if (_podium == null) return;
            if (!_withPodium) { _podium.SetShown(false); return; }
            float exit = age - PodiumOutAt;
            bool exited = exit >= 0f && UiMotion.Done(PodiumOut, exit);
            _podium.SetShown(!exited);
            if (exited) return;
            float draw = age - PodiumAt;
            _podium.Apply(draw, exit >= 0f ? UiMotion.AlphaAt(PodiumOut, exit) : 1f);
            // Each notch sounds once, as its tier's start passes.
            int tiers = _podium.Count;
            while (_podiumNotches < tiers)
            {
                int row = tiers - _podiumNotches;
                if (draw < PodiumRules.StartOf(row, tiers)) break;
                UiFeedback.Emit(UiCue.BarFill, PodiumRules.NotchValue(_podiumNotches, tiers));
                _podiumNotches++;
            }
        }
    }
}
