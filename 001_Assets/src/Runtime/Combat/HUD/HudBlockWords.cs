/*
 * Draws the callout banner and the match intro from ages passed in each frame, and keeps no clock
 * of its own. Build creates both groups once, hidden; ShowBanner, ShowIntro and the Hide methods
 * do nothing until it has run. The banner's plate is sized and coloured by Fit, and the result is
 * cached in _fitted and _wordsShown until the words change or Restamp clears it. The static
 * helpers turn a callout and an age into a tier, a cube's place in the burst and the glow's alpha.
 */
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The callouts' block words: the banner (a plate with the call's words, the teaching sub
    /// under it, hazard caps on a warning, the edge glow and the burst of cubes when it
    /// celebrates) in the banner lane, and the match intro's beats centred on the screen with
    /// the goal line under them. HudCallouts decides what and when; this draws it.
    /// </summary>
    public sealed class HudBlockWords
    {
        public const string BannerName = "Callout Banner";
        public const string IntroName = "Match Intro";
        /// <summary>
        /// How long a banner lives, in seconds of its own age; its last FadeOutSeconds fade it out.
        /// </summary>
        public const float BannerSeconds = 1.8f;
        public const float IntroWordSize = 96f;

        RectTransform _banner;
        CanvasGroup _bannerGroup;
        RectTransform _plateRt;
        BlockPlate _plate;
        TextMeshProUGUI _words;
        TextMeshProUGUI _sub;
        HazardStripes _capLeft, _capRight;
        BlockEdgeGlow _glow;
        BlockBurst _burst;
        RectTransform _intro;
        CanvasGroup _introGroup;
        TextMeshProUGUI _introWord;
        TextMeshProUGUI _goal;
        HudRoot _hud;
        /// <summary>
        /// Set once Fit has run for the words in _wordsShown; Restamp clears it so the next
        /// ShowBanner fits again.
        /// </summary>
        bool _fitted;
        string _wordsShown;

        public bool BannerShown => _banner != null && _banner.gameObject.activeSelf;
        public bool IntroShown => _intro != null && _intro.gameObject.activeSelf;
        public string BannerWords => _words != null ? _words.text : "";
        public string SubWords => _sub != null && _sub.gameObject.activeSelf ? _sub.text : "";
        public string IntroWord => _introWord != null ? _introWord.text : "";

        /// <summary>The call's weight: kills and streaks by their size, the lead, the quiet
        /// reads, and the enemy's strikes and the match's last moments as warnings.</summary>
        public static BannerTier TierFor(CalloutKind kind)
        {
            // Any kind not listed here gets BannerTier.None.
            switch (kind)
            {
                case CalloutKind.DoubleKill:
                case CalloutKind.Streak5:
                    return BannerTier.T1;
                case CalloutKind.TripleKill:
                case CalloutKind.Streak10:
                case CalloutKind.TookLead:
                case CalloutKind.StreakReadyUav:
                case CalloutKind.StreakReadyMortar:
                case CalloutKind.StreakReadyAirstrike:
                    return BannerTier.T2;
                case CalloutKind.MultiKill:
                case CalloutKind.Streak15:
                    return BannerTier.T3;
                case CalloutKind.LeadLost:
                case CalloutKind.StreakCalledUav:
                case CalloutKind.StreakCalledMortar:
                case CalloutKind.StreakCalledAirstrike:
                    return BannerTier.Quiet;
                case CalloutKind.OneKillLeft:
                case CalloutKind.OneMinuteLeft:
                case CalloutKind.EnemyUav:
                case CalloutKind.EnemyMortar:
                case CalloutKind.EnemyAirstrike:
                    return BannerTier.Warning;
                default:
                    return BannerTier.None;
            }
        }

        /// <summary>A pose's own tier when it names one, else the call's.</summary>
        public static BannerTier TierOf(CalloutKind kind, int poseTier)
        {
            // A poseTier above zero and no higher than Warning's value is cast straight to the
            // tier. Zero, negative or larger values fall back to the call's own tier.
            return poseTier > 0 && poseTier <= (int)BannerTier.Warning ? (BannerTier)poseTier : TierFor(kind);
        }

        /// <summary>The big calls celebrate (glow and burst); in hardcore only when tuned to.</summary>
        public static bool Celebrates(BannerTier tier, bool hardcore)
        {
            // Only T2 and T3 count as big; T1, Quiet and Warning never celebrate.
            bool big = tier == BannerTier.T2 || tier == BannerTier.T3;
            return big && (!hardcore || CalloutBannerTuning.HardcoreCelebrates);
        }

        /// <summary>The stamp's feedback cue: a slam for the biggest, a stamp for the rest; quiet reads none.</summary>
        public static void EmitStampCues(BannerTier tier)
        {
            // None and Quiet emit nothing, T3 slams, and T1, T2 and Warning stamp.
            if (tier == BannerTier.None || tier == BannerTier.Quiet) return;
            UiFeedback.Emit(tier == BannerTier.T3 ? UiCue.Slam : UiCue.Stamp);
        }

        public static bool BurstLive(float age)
        {
            // Half-open: a negative age means the burst has not started, and an age of
            // BurstSeconds or more means it is over.
            return age >= 0f && age < CalloutBannerTuning.BurstSeconds;
        }

        /// <summary>
        /// Cube i of n at an age of the burst: alternate cubes leave from the banner's left and
        /// right ends, fanned over BurstSpreadDegrees, eased out to their distance and fading.
        /// </summary>
        public static void BurstCube(int i, int n, float age, float width, float height,
            out Vector2 offset, out float size, out float alpha)
        {
            float span = CalloutBannerTuning.BurstSeconds;
            // Progress runs 0..1 over the burst; a zero span counts as already finished.
            float p = span > 0f ? Mathf.Clamp01(age / span) : 1f;
            // Even cubes go left and odd cubes go right, so cubes 2k and 2k+1 form a mirrored
            // pair.
            float side = i % 2 == 0 ? -1f : 1f;
            int pairs = Mathf.Max(1, (n + 1) / 2);
            // The pair index spread over 0..1. For n = 6 there are 3 pairs: cubes 0 and 1 get 0, 2
            // and 3 get 0.5, 4 and 5 get 1. A single pair sits at 0.5, which is straight out.
            float share = pairs > 1 ? (i / 2) / (float)(pairs - 1) : 0.5f;
            float spread = CalloutBannerTuning.BurstSpreadDegrees;
            // Shares 0..1 map to -spread/2..+spread/2, so the fan is centred on the horizontal.
            float angle = (share - 0.5f) * spread * Mathf.Deg2Rad;
            // Each cube's distance is fixed by its index between min and max, and it is reached
            // along an out-cubic ease, so cubes move fast early and settle.
            float reach = Mathf.Lerp(CalloutBannerTuning.BurstMinDistance, CalloutBannerTuning.BurstMaxDistance,
                Scatter(i)) * UiMotion.OutCubic(p);
            // Cubes start a share of the half-width out from the centre, on their own side.
            Vector2 origin = new Vector2(side * width * 0.5f * CalloutBannerTuning.BurstOriginShare, 0f);
            // The cosine is multiplied by side so right-hand cubes fan out to the right; the sine
            // is not, so a pair rises or falls together.
            offset = origin + new Vector2(side * Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
            // Seeded with i + 7 so a cube's size does not follow its distance.
            size = Mathf.Lerp(CalloutBannerTuning.BurstMinPx, CalloutBannerTuning.BurstMaxPx, Scatter(i + 7));
            // Fades linearly from 1 to 0 over the burst; outside it the cube is invisible.
            alpha = BurstLive(age) ? 1f - p : 0f;
        }

        static float Scatter(int i)
        {
            // The fractional part of a scaled sine of i gives a value in [0, 1) that is the same
            // for the same i every frame, so cubes do not flicker.
            float s = Mathf.Sin(i * 12.9898f + 4.1414f) * 43758.5453f;
            return s - Mathf.Floor(s);
        }

        public void Build(HudRoot hud)
        {
            // Runs only once; a second call, or a call with no HUD, leaves everything as it is.
            if (_banner != null || hud == null) return;
            _hud = hud;
            RectTransform top = hud.SafeLayer(HudLayer.Top);
            _banner = hud.CreateGroup(top, BannerName);
            HudLanes.Slot(HudLanes.Lane.Banner).ApplyTo(_banner);
            _bannerGroup = _banner.gameObject.AddComponent<CanvasGroup>();
            // The group is only used for fading; it takes no input and lets pointer events
            // through.
            _bannerGroup.interactable = false;
            _bannerGroup.blocksRaycasts = false;

            // Glow and burst are added before the plate, so as earlier siblings they draw beneath
            // it.
            _glow = NewGraphic<BlockEdgeGlow>(hud, _banner, "Glow");
            _burst = NewGraphic<BlockBurst>(hud, _banner, "Burst");
            _plateRt = hud.CreateGroup(_banner, "Plate");
            var mid = new Vector2(0.5f, 0.5f);
            // Centred at the full callout size; Fit later narrows the width to the words.
            HudRoot.Anchor(_plateRt, mid, mid, Vector2.zero, new Vector2(HudCallouts.CalloutWidth, HudCallouts.CalloutHeight));
            _plate = _plateRt.gameObject.AddComponent<BlockPlate>();
            _plate.Set(BlockStyle.Accent, 3f, 3f);
            // The caps are children of the plate, so _plateRt must exist first; they move and
            // scale with it.
            _capLeft = NewCap(hud, "Hazard Left", new Vector2(0f, 0.5f));
            _capRight = NewCap(hud, "Hazard Right", new Vector2(1f, 0.5f));
            _words = hud.CreateText(_plateRt, "Words", HudCallouts.CalloutFontSize, TextAlignmentOptions.Center, BlockStyle.Ink);
            _words.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            HudRoot.Stretch(_words.rectTransform);
            // The sub hangs off the banner, not the plate, so the plate's stamp scale and shake do
            // not move it.
            _sub = hud.CreateText(_banner, "Sub", CalloutBannerTuning.SubSize, TextAlignmentOptions.Center, BlockStyle.Text);
            _sub.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            _sub.characterSpacing = CalloutBannerTuning.SubTracking;
            // Offset by half the plate's height, the gap and half the sub's height, so the sub's
            // top sits SubGap below the plate's bottom.
            HudRoot.Anchor(_sub.rectTransform, mid, mid,
                new Vector2(0f, -(HudCallouts.CalloutHeight * 0.5f + CalloutBannerTuning.SubGap + CalloutBannerTuning.SubHeight * 0.5f)),
                new Vector2(HudCallouts.CalloutWidth, CalloutBannerTuning.SubHeight));
            _banner.gameObject.SetActive(false);

            // The intro goes on the plain Center layer, 120 units above the middle.
            _intro = hud.CreateGroup(hud.Layer(HudLayer.Center), IntroName);
            HudRoot.Anchor(_intro, mid, mid, new Vector2(0f, 120f), new Vector2(800f, 200f));
            _introGroup = _intro.gameObject.AddComponent<CanvasGroup>();
            _introGroup.interactable = false;
            _introGroup.blocksRaycasts = false;
            _introWord = hud.CreateText(_intro, "Beat", IntroWordSize, TextAlignmentOptions.Center, BlockStyle.Text);
            _introWord.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            // The beat is pinned to the top of the intro box and the goal line (below) to its
            // bottom.
            HudRoot.Anchor(_introWord.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(800f, 120f));
            _goal = hud.CreateText(_intro, "Goal", CalloutBannerTuning.GoalSize, TextAlignmentOptions.Center, BlockStyle.Text);
            _goal.richText = true;
            _goal.characterSpacing = CalloutBannerTuning.GoalTracking;
            HudRoot.Anchor(_goal.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(800f, 40f));
            _intro.gameObject.SetActive(false);
        }

        T NewGraphic<T>(HudRoot hud, RectTransform parent, string name) where T : Component
        {
            RectTransform rt = hud.CreateGroup(parent, name);
            HudRoot.Stretch(rt);
            return rt.gameObject.AddComponent<T>();
        }

        HazardStripes NewCap(HudRoot hud, string name, Vector2 side)
        {
            RectTransform rt = hud.CreateGroup(_plateRt, name);
            HudRoot.Anchor(rt, side, side, Vector2.zero, new Vector2(CalloutBannerTuning.HazardCapWidth, HudCallouts.CalloutHeight));
            var caps = rt.gameObject.AddComponent<HazardStripes>();
            // Caps start hidden; Fit shows them for warnings only.
            rt.gameObject.SetActive(false);
            return caps;
        }

        /// <summary>The next banner is a fresh stamp: its plate is fitted to its words again.</summary>
        public void Restamp()
        {
            // Without this, the same words shown again keep the last plate's size and colours even
            // if the tier changed.
            _fitted = false;
        }

        public void ShowBanner(CalloutKind kind, BannerTier tier, bool oneLeftIsTags, string sub, float age,
            float burstAt, float glowAt)
        {
            if (_banner == null) return;
            string words = HudCallouts.Words(kind, oneLeftIsTags);
            // A change of tier alone does not refit; only new words or a Restamp do.
            if (!_fitted || words != _wordsShown)
            {
                _fitted = true;
                _wordsShown = words;
                Fit(words, tier);
            }
            bool hasSub = !string.IsNullOrEmpty(sub);
            HudWrite.Active(_sub.gameObject, hasSub);
            if (hasSub && _sub.text != sub) _sub.SetText(sub);

            float fadeOut = CalloutBannerTuning.FadeOutSeconds;
            // Zero before the banner starts, 1 while it holds, then linear to 0 at BannerSeconds.
            // With FadeOutSeconds at 0.3, an age of 1.65 gives (1.8 - 1.65) / 0.3 = 0.5.
            float alpha = age < 0f ? 0f : age > BannerSeconds - fadeOut
                ? Mathf.Clamp01((BannerSeconds - age) / Mathf.Max(0.01f, fadeOut)) : 1f;
            // Quiet reads also fade in, and the lower of the two alphas wins.
            if (tier == BannerTier.Quiet && CalloutBannerTuning.QuietFadeInSeconds > 0f)
                alpha = Mathf.Min(alpha, Mathf.Clamp01(age / CalloutBannerTuning.QuietFadeInSeconds));
            // Once alpha reaches 0 the banner switches itself off, so no HideBanner is needed at
            // the end of its life.
            HudWrite.Active(_banner.gameObject, alpha > 0f);
            HudWrite.Alpha(_bannerGroup, alpha);
            // Quiet plates keep their size, and every other tier plays the stamp curve from age 0.
            HudWrite.Scale(_plateRt, tier == BannerTier.Quiet ? 1f : UiMotion.ScaleAt(UiMotion.Stamp, Mathf.Max(0f, age)));
            float shake = tier == BannerTier.Warning && age < CalloutBannerTuning.ShakeSeconds
                ? UiMotion.Shake(age, CalloutBannerTuning.ShakeHz, CalloutBannerTuning.ShakeDecay) * CalloutBannerTuning.ShakePx
                : 0f;
            // Written on every call, so any tier other than a shaking warning snaps back to the
            // centre.
            _plateRt.anchoredPosition = new Vector2(shake, 0f);

            // burstAt and glowAt are ages of their own, separate from the banner's, and are
            // negative until they start.
            bool bursting = BurstLive(burstAt);
            HudWrite.Active(_burst.gameObject, bursting);
            if (bursting) _burst.SetAge(burstAt);
            float glow = GlowAlpha(glowAt);
            HudWrite.Active(_glow.gameObject, glow > 0f);
            if (glow > 0f)
            {
                // Only the glow's alpha changes; its colour stays as set.
                Color c = _glow.color;
                c.a = glow;
                _glow.color = c;
            }
        }

        /// <summary>The edge glow: up fast to its peak, then down over the rest of its seconds.</summary>
        public static float GlowAlpha(float age)
        {
            float rise = CalloutBannerTuning.GlowRiseSeconds, span = CalloutBannerTuning.GlowSeconds;
            // The negated test also turns a NaN age into 0.
            if (!(age >= 0f) || age >= span) return 0f;
            if (age < rise) return CalloutBannerTuning.GlowPeak * (rise > 0f ? age / rise : 1f);
            // A linear fall from the peak to 0 at GlowSeconds. With a rise of 0.1, a span of 0.6
            // and a peak of 1, an age of 0.35 gives 1 - 0.25 / 0.5 = 0.5.
            return CalloutBannerTuning.GlowPeak * (1f - (age - rise) / Mathf.Max(0.01f, span - rise));
        }

        void Fit(string words, BannerTier tier)
        {
            _words.SetText(words);
            float pad = CalloutBannerTuning.PadX;
            // Measured unwrapped in a very wide box, rounded up, then padded on both sides.
            float width = Mathf.Ceil(_words.GetPreferredValues(words, 10000f, 100f).x) + 2f * pad;
            // Before layout gives the banner a width, the callout width stands in as the room.
            float room = _banner.rect.width > 0f ? _banner.rect.width : HudCallouts.CalloutWidth;
            // Too wide: measure again with the smaller padding, and clamp to the room if it is
            // still too wide.
            if (width > room)
            {
                pad = CalloutBannerTuning.MinPadX;
                width = Mathf.Min(room, Mathf.Ceil(_words.GetPreferredValues(words, 10000f, 100f).x) + 2f * pad);
            }
            _plateRt.sizeDelta = new Vector2(width, HudCallouts.CalloutHeight);
            bool warning = tier == BannerTier.Warning;
            bool quiet = tier == BannerTier.Quiet;
            // The plate's colour and the words' colour are picked per tier and kept until the next
            // fit.
            _plate.Swatch = warning ? BlockStyle.Danger : quiet ? BlockStyle.Slate : BlockStyle.Accent;
            _words.color = quiet ? CalloutBannerTuning.QuietWordFace : warning ? BlockStyle.Text : BlockStyle.Ink;
            HudWrite.Active(_capLeft.gameObject, warning);
            HudWrite.Active(_capRight.gameObject, warning);
            _plate.Resnap();
        }

        public void ShowIntro(int step, float age, string goalRich, float elapsed)
        {
            if (_intro == null) return;
            // A step outside the beat list hides the intro instead of showing anything.
            if (step < 0 || step >= MatchIntro.Words.Length) { HideIntro(); return; }
            HudWrite.Active(_intro.gameObject, true);
            string word = MatchIntro.Words[step];
            // The text is set only when it changes, and likewise for the goal line below.
            if (_introWord.text != word) _introWord.SetText(word);
            float a = Mathf.Max(0f, age);
            HudWrite.Scale(_introWord.rectTransform, UiMotion.ScaleAt(UiMotion.Stamp, a));
            bool last = step == MatchIntro.Words.Length - 1;
            float exit = CalloutBannerTuning.IntroExitSeconds;
            float hold = MatchIntro.StepSeconds;
            // Only the last beat fades: after StepSeconds it goes to 0 over IntroExitSeconds,
            // while earlier beats stay opaque.
            float alpha = last && a > hold ? Mathf.Clamp01(1f - (a - hold) / Mathf.Max(0.01f, exit)) : 1f;
            HudWrite.Alpha(_introGroup, alpha);
            bool goal = !string.IsNullOrEmpty(goalRich);
            HudWrite.Active(_goal.gameObject, goal);
            if (goal && _goal.text != goalRich) _goal.SetText(goalRich);
        }

        public void HideBanner()
        {
            if (_banner != null) HudWrite.Active(_banner.gameObject, false);
        }

        public void HideIntro()
        {
            if (_intro != null) HudWrite.Active(_intro.gameObject, false);
        }

        /// <summary>
        /// Hides both without tearing down what Build made, so either can be shown again.
        /// </summary>
        public void HideAll()
        {
            HideBanner();
            HideIntro();
        }
    }
}
