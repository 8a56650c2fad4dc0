using System;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// HUD prompt card: shown while the local player is at a rack display, or
    /// showing the Gunsmith's card when there is one; faded out elsewhere.
    /// </summary>
    public sealed partial class RangeGunRack
    {
        public const float HudCardWidth = 460f;
        public const float HudCardHeight = 168f;
        // The taller plate used for the Gunsmith card.
        public const float HudGunsmithCardHeight = 216f;
        public const float HudCardFontSize = 22f;

        /// <summary>
        /// Shrink-to-fit floor for the card's font size.
        /// </summary>
        public const float HudCardMinFontSize = 14f;

        /// <summary>
        /// Horizontal text margin inside the card.
        /// </summary>
        private const float HudCardPad = 14f;

        /// <summary>
        /// Vertical text margin inside the card.
        /// </summary>
        public const float HudCardPadY = 9f;

        /// <summary>
        /// Line spacing of the card's lines, in em.
        /// </summary>
        public const float HudCardLinePitchEm = 1.17f;

        /// <summary>
        /// Ratio of the name line's size to HudCardFontSize, as HudCardFontFor counts it.
        /// </summary>
        public const float HudCardNameScale = 1.35f;

        public const float HudCardGap = 6f;

        private RectTransform _hudPlate;
        private CanvasGroup _hudGroup;
        private BlockPlate _hudBlock;
        private TextMeshProUGUI _hudText;
        private string _hudShownText;
        private HudPickupPrompt _hudPrompt;
        private bool _hudWanted;
        private float _hudFrom;
        private int _hudShown = -1;
        private float _hudPhase = 1f;
        private float _hudLast = -1f;

        /// <summary>HUD test seam: the card text currently shown, or null.</summary>
        public string HudCardShowing
        {
            get
            {
                return _hudPlate != null && _hudWanted && _hudPlate.gameObject.activeSelf
                    ? _hudShownText : null;
            }
        }

        /// <summary>HUD test seam: the card's own slot and parts (null until built).</summary>
        public RectTransform HudCardRoot { get { return _hudPlate; } }
        public BlockPlate HudCardPlate { get { return _hudBlock; } }
        public TextMeshProUGUI HudCardText { get { return _hudText; } }

        /// <summary>
        /// Shows the rack prompt while the pickup prompt is enabled, no Gunsmith is open
        /// and the local player is at a rack display; otherwise shows the Gunsmith's card
        /// when there is one, else fades the card out.
        /// </summary>
        void UpdateHudCard()
        {
            if (_hudPrompt == null)
            {
                _hudPrompt = _runner.GetComponent<HudPickupPrompt>();
            }
            bool listening = _hudPrompt != null && _hudPrompt.enabled && _gunsmith == null;
            int rack = listening
                ? PromptedRack(_runner.Sim, _runner.LocalPlayer, _dropIds)
                : -1;
            string text = rack >= 0 ? RackCardText(rack) : null;
            if (string.IsNullOrEmpty(text))
            {
                rack = -1;
            }
            bool gunsmith = false;
            if (rack < 0 && listening)
            {
                text = RangeGunsmith.CardFor(_runner.Config, _runner.LocalPlayer);
                gunsmith = !string.IsNullOrEmpty(text);
            }
            bool want = rack >= 0 || gunsmith;
            if (want && _hudPlate == null && !BuildHudCard())
            {
                // No HUD yet — retried next frame.
                return;
            }
            if (want)
            {
                ShowHudCard(text, rack, gunsmith);
            }
            else
            {
                _hudShown = -1;
            }
            DrawHudCard(want, HudAnim.Now);
        }

        // Test seams: setting the text and drawing the fade as separate calls.
        public void ShowHudCard(string text, int rack, bool gunsmith)
        {
            if (_hudPlate == null)
            {
                return;
            }
            float height = gunsmith ? HudGunsmithCardHeight : HudCardHeight;
            if (rack != _hudShown || text != _hudShownText)
            {
                FitHudCardText(_hudText, text,
                    HudCardFontFor(HudCardLines(text), height));
                _hudShown = rack;
                _hudShownText = text;
            }
            // The slot is only reapplied when the height changes.
            if (!Mathf.Approximately(_hudPlate.sizeDelta.y, height))
            {
                HudCardSlot(height).ApplyTo(_hudPlate);
            }
        }

        public void DrawHudCard(bool want, float now)
        {
            float dt = _hudLast < 0f ? 0f : Mathf.Max(0f, now - _hudLast);
            _hudLast = now;
            if (_hudPlate == null)
            {
                return;
            }
            if (want != _hudWanted)
            {
                _hudWanted = want;
                _hudFrom = _hudGroup.alpha;
                _hudPhase = 0f;
            }
            if (want)
            {
                HudWrite.Active(_hudPlate.gameObject, true);
            }
            // The fade time scales with how far the alpha still has to travel.
            float seconds = UiMotion.FadeSeconds(
                want ? HudCardFadeInSeconds : HudCardFadeOutSeconds)
                * Mathf.Abs((want ? 1f : 0f) - Mathf.Clamp01(_hudFrom));
            _hudPhase = seconds > 0f
                ? Mathf.Min(1f, _hudPhase + dt / seconds) : 1f;
            float eased = UiMotion.OutCubic(_hudPhase);
            float a = want ? _hudFrom + (1f - _hudFrom) * eased : _hudFrom * (1f - eased);
            HudWrite.Alpha(_hudGroup, a);
            if (!want && a <= 0f)
            {
                // Deactivated only once the fade lands.
                HudWrite.Active(_hudPlate.gameObject, false);
            }
        }

        /// <summary>
        /// The widest a card line may be: the card width less its side margins.
        /// </summary>
        public static float HudCardTextRoom
        {
            get { return HudCardWidth - 2f * HudCardPad; }
        }

        public static void FitHudCardText(TextMeshProUGUI label, string text)
        {
            FitHudCardText(label, text, HudCardFontSize);
        }

        public static void FitHudCardText(TextMeshProUGUI label, string text, float size)
        {
            if (label == null)
            {
                return;
            }
            size = Mathf.Clamp(size, HudCardMinFontSize, HudCardFontSize);
            label.fontSize = size;
            label.SetText(text ?? "");
            label.ForceMeshUpdate();
            float room = HudCardTextRoom;
            float widest = label.GetPreferredValues(text ?? "").x;
            if (widest > room && widest > 0f)
            {
                // Shrunk to fit the room, floored to a tenth of a point.
                label.fontSize = Mathf.Max(HudCardMinFontSize,
                    Mathf.Floor(size * room / widest * 10f) / 10f);
                label.ForceMeshUpdate();
            }
        }

        /// <summary>Builds the card under the HUD's centre layer; false when there is no HUD.</summary>
        public bool BuildHudCard()
        {
            if (_hudPlate != null)
            {
                return true;
            }
            HudRoot root = HudRoot.Instance;
            if (root == null)
            {
                return false;
            }
            RectTransform mid = root.Layer(HudLayer.Center);
            _hudPlate = root.CreateGroup(mid, "Range Gun Card");
            HudCardSlot(HudCardHeight).ApplyTo(_hudPlate);
            _hudGroup = _hudPlate.gameObject.AddComponent<CanvasGroup>();
            _hudGroup.alpha = 0f;
            _hudGroup.interactable = false;
            _hudGroup.blocksRaycasts = false;
            GameObject plate = new GameObject("Range Gun Card Plate", typeof(RectTransform));
            plate.transform.SetParent(_hudPlate, false);
            _hudBlock = plate.AddComponent<BlockPlate>();
            // The plate is not a pointer target.
            _hudBlock.raycastTarget = false;
            _hudBlock.Set(BlockStyle.Slate, 3f, 3f);
            HudRoot.Stretch(_hudBlock.rectTransform);
            _hudText = root.CreateText(_hudPlate, "Range Gun Card Text",
                HudCardFontSize, TextAlignmentOptions.TopLeft, root.ColorText, "");
            HudRoot.Stretch(_hudText.rectTransform);
            _hudText.margin = new Vector4(HudCardPad, HudCardPadY, HudCardPad, HudCardPadY);
            _hudPlate.gameObject.SetActive(false);
            _hudWanted = false;
            return true;
        }
    }
}
