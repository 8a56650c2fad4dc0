using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrivio.Game
{
    /// <summary>
    /// Marks a UI element that should surface a help string while the pointer is over it. The text
    /// comes from the attached <see cref="MenuButton"/> when it has some, else from <see cref="Text"/>.
    /// </summary>
    public sealed class UiHelpTag : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [System.NonSerialized] public MenuButton Button;
        public string Text;

        private static readonly List<UiHelpTag> Entered = new List<UiHelpTag>(4);

        /// <summary>
        /// The help string itself: a <see cref="Button"/>'s own copy when it has some, else this element's
        /// <see cref="Text"/>, or null when neither has any.
        /// </summary>
        public string Help => (Button != null && !string.IsNullOrEmpty(Button.Help))
            ? Button.Help
            : (!string.IsNullOrEmpty(Text) ? Text : null);

        /// <summary>
        /// The tag to show help for: among the live, enabled tags with help that the pointer is over,
        /// the deepest one in the hierarchy. Destroyed entries are dropped along the way.
        /// </summary>
        public static UiHelpTag Hovered
        {
            get
            {
                UiHelpTag tag = null;
                int depth = -1;
                for (int i = Entered.Count - 1; i >= 0; i--)
                {
                    var t = Entered[i];
                    if (t == null) { Entered.RemoveAt(i); continue; }
                    if (!t.enabled || !t.gameObject.activeInHierarchy || t.Help == null) continue;
                    int d = Depth(t.transform);
                    if (d > depth) { tag = t; depth = d; }
                }
                return tag;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!Entered.Contains(this)) Entered.Add(this);
        }

        public void OnPointerExit(PointerEventData eventData) { Entered.Remove(this); }

        private void OnDisable() { Entered.Remove(this); }

        private void OnDestroy() { Entered.Remove(this); }

        private static int Depth(Transform t)
        {
            int d = 0;
            for (var c = t; c != null; c = c.parent) d++;
            return d;
        }
    }
}
