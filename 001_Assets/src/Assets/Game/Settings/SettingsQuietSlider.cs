using System;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>Hover, drag, and focus paint for the quiet Settings volume
    /// sliders. The prefab already supplies the track, fill band, and handle;
    /// this thins the track and fill bands, narrows the handle, wakes a handle
    /// edge on hover, press or focus, and records what the last Paint drew.
    /// Paint-only: the slider's own handling and value still live on the prefab.</summary>
    public sealed class SettingsQuietSlider
        : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
          IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public const string EdgeName = "Quiet Edge";

        [NonSerialized] public Slider Slider;
        [NonSerialized] public Image Track;
        [NonSerialized] public Image Fill;
        [NonSerialized] public Image Handle;
        [NonSerialized] public Image HandleEdge;

        bool _inside;
        bool _down;
        bool _selected;

        public bool Focused => _inside || _down || _selected;

        /// <summary>True or false -- never stale: every Paint writes it.</summary>
        public bool PaintedFocused { get; private set; }

        /// <summary>Dress one sound-settings volume slider. Returns the component
        /// (null on the block kit or a block row -- the prefab look is already their idiom).</summary>
        public static SettingsQuietSlider Apply(MenuUi ui, MenuSliderRow row)
        {
            if (ui == null || row == null || row.Slider == null) return null;
            if (UiTheme.Kit == KitStyle.Block || row.Blocks != null) return null;

            var slider = row.Slider;
            var q = slider.GetComponent<SettingsQuietSlider>();
            if (q == null) q = slider.gameObject.AddComponent<SettingsQuietSlider>();
            q.Slider = slider;

            var trackT = slider.transform.Find("Track");
            q.Track = trackT != null ? trackT.GetComponent<Image>() : null;
            if (q.Track != null) MakeThinnerBand(q.Track.rectTransform);
            q.Fill = slider.fillRect != null ? slider.fillRect.GetComponent<Image>() : null;
            if (slider.fillRect != null) MakeThinnerBand(slider.fillRect.parent as RectTransform);

            if (slider.handleRect != null)
            {
                q.Handle = slider.handleRect.GetComponent<Image>();
                // The handle's sliding area is inset by the handle width so the
                // handle stays inside the track at both ends.
                if (slider.handleRect.parent is RectTransform window)
                    window.sizeDelta = new Vector2(-10f, 26f);
                // A narrow handle; its height is left to the prefab.
                slider.handleRect.sizeDelta = new Vector2(
                    10f, slider.handleRect.sizeDelta.y);
                var existing = slider.handleRect.Find(EdgeName);
                q.HandleEdge = existing != null
                    ? existing.GetComponent<Image>()
                    : ui.MakeImage(slider.handleRect, EdgeName, QuietBarLook.HandleEdgeRest, false);
                MenuUi.Stretch(q.HandleEdge.rectTransform);
                UiSprites.Apply(q.HandleEdge, UiSprites.RoundedOutline(UiTheme.RadiusControl, 2f));
                q.HandleEdge.raycastTarget = false;
                if (q.Handle != null) q.Handle.color = QuietBarLook.Handle;
            }

            // Flatten the Selectable tint so only Paint colours the slider.
            var colors = slider.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.pressedColor = Color.white;
            colors.selectedColor = Color.white;
            slider.colors = colors;
            q.Paint();
            return q;
        }

        /// <summary>Keep the width (the drag range) and set the band to a thin
        /// 4px height.</summary>
        static void MakeThinnerBand(RectTransform rt)
        {
            if (rt == null) return;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, 4f);
        }

        public void Paint()
        {
            bool f = Focused;
            PaintedFocused = f;
            if (Track != null) Track.color = QuietBarLook.Track;
            if (Fill != null) Fill.color = QuietBarLook.SliderFill(f);
            if (HandleEdge != null) HandleEdge.color = QuietBarLook.HandleEdge(f);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _inside = true;
            Paint();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _inside = false;
            Paint();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            _down = true;
            Paint();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            _down = false;
            Paint();
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            Paint();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
            Paint();
        }

        void OnDisable()
        {
            _inside = false;
            _down = false;
            _selected = false;
            Paint();
        }
    }
}
