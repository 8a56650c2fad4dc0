using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The page stack's transition: a forward-or-backward slide with a fade,
    /// staggered over the page's named panels. The leaving page fades
    /// out in place while the entering page slides and fades in.
    ///
    /// Pure math over an injectable panel list - no canvas, no assets - so motion
    /// tests run headless, the UiHealthBar and UiSkillBarLayout precedent.
    /// </summary>
    public sealed class UiPageTransition
    {
        /// <summary>Direction the pages move in navigation order (Settings -> Modes).</summary>
        public const int Forward = +1;
        /// <summary>Direction the pages move in when popped (back, return to Main).</summary>
        public const int Backward = -1;

        /// <summary>The page's hide leg: a short fade in place.
        /// <see cref="ExitSeconds"/> is tunable; <see cref="ResetTuning"/> restores
        /// this shipped value.</summary>
        public const float ShippedExitSeconds = 0.10f;

        public static float ExitSeconds = ShippedExitSeconds;

        /// <summary>Restores the shipped default.</summary>
        public static void ResetTuning()
        {
            ExitSeconds = ShippedExitSeconds;
        }

        public RectTransform Entering { get { return _enterRoot; } }
        public RectTransform Exiting { get { return _exitRoot; } }
        public int Direction { get { return _direction; } }
        public bool Busy { get { return _enterRoot != null || _exitRoot != null; } }
        public int PanelCount { get { return _panels.Count; } }

        /// <summary>
        /// The whole page slides in the travel direction, unless the page stages
        /// its own panels - then the root stays put and the panels slide.
        /// </summary>
        public static Vector2 RootOffsetAt(int direction, float age, bool hasPanels)
        {
            if (hasPanels) return Vector2.zero;
            return UiMotion.OffsetAt(UiMotion.PageSlide, age,
                UiMotion.PageSlideFrom(direction >= 0));
        }

        /// <summary>The root fades in with the same slide.</summary>
        public static float RootAlphaAt(float age)
        {
            return UiMotion.AlphaAt(UiMotion.PageSlide, age);
        }

        /// <summary>A panel's entry start - its stagger delay
        /// past the page's own slide.</summary>
        public static float PanelDelay(int order)
        {
            return UiMotion.StaggerDelay(UiMotion.PanelStagger, order);
        }

        /// <summary>A panel's offset at <paramref name="age"/> of navigation: the
        /// direction's slide, started late by the panel's stagger delay, plus the
        /// drop.</summary>
        public static Vector2 PanelOffsetAt(int direction, int order, float age)
        {
            float local = age - PanelDelay(order);
            Vector2 slide = UiMotion.OffsetAt(UiMotion.PageSlide, local,
                UiMotion.PageSlideFrom(direction >= 0));
            Vector2 drop = UiMotion.OffsetAt(UiMotion.Drop, local);
            return slide + drop;
        }

        /// <summary>A panel's alpha at <paramref name="age"/>, shifted by its
        /// stagger delay.</summary>
        public static float PanelAlphaAt(int order, float age)
        {
            return UiMotion.AlphaAt(UiMotion.Drop, age - PanelDelay(order));
        }

        /// <summary>How long the enter motion runs for a page whose last panel starts
        /// at <paramref name="maxOrder"/> (-1: no panels): until the last panel lands,
        /// never less than the root's slide.</summary>
        public static float EnterSeconds(int maxOrder)
        {
            float slide = UiMotion.Seconds(UiMotion.PageSlide);
            if (maxOrder < 0) return slide;
            float panel = Mathf.Max(slide, UiMotion.Seconds(UiMotion.Drop) + UiMotion.HoldSeconds(UiMotion.Drop));
            return Mathf.Max(slide, PanelDelay(maxOrder) + panel);
        }

        public static float ExitDuration { get { return UiMotion.FadeSeconds(ExitSeconds); } }

        public static float ExitAlphaAt(float age)
        {
            float duration = ExitDuration;
            if (!(duration > 0f)) return 0f;
            return 1f - UiMotion.Ease(UiMotion.Fade.Ease, age / duration, UiMotion.Fade.BackS);
        }

        private int _direction = Forward;
        private RectTransform _enterRoot;
        private CanvasGroup _enterGroup;
        private Vector2 _enterHome;
        private Vector2 _enterWritten;
        private float _enterClock;
        private float _enterSeconds;
        private readonly List<Panel> _panels = new List<Panel>();
        private RectTransform _exitRoot;
        private CanvasGroup _exitGroup;
        private float _exitClock;
        private float _exitAlpha = 1f;
        private bool _exitInteractable = true;
        private bool _exitBlocks = true;

        /// <summary>
        /// Starts the enter motion for a page already shown and parked at its
        /// home: the root slides and fades, and each <see cref="UiStagger"/>
        /// panel below it eases in over its own shifted window. A root already
        /// mid-exit is cancelled and taken over in place - Push of a just-Popped
        /// page - so the page comes back without a dip. Instant motion settles
        /// at once.
        /// </summary>
        public void Enter(RectTransform root, Vector2 home, int direction)
        {
            FinishEnter();
            if (root == null) return;
            if (_exitRoot == root) CancelExit();
            _direction = direction >= 0 ? Forward : Backward;
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            if (UiMotion.Instant)
            {
                if (group != null) group.alpha = 1f;
                root.anchoredPosition = home;
                return;
            }
            if (group == null) group = root.gameObject.AddComponent<CanvasGroup>();
            CollectPanels(root);
            int maxOrder = -1;
            for (int i = 0; i < _panels.Count; i++)
                if (_panels[i].Order > maxOrder) maxOrder = _panels[i].Order;
            _enterRoot = root;
            _enterGroup = group;
            _enterHome = home;
            _enterWritten = root.anchoredPosition;
            _enterClock = 0f;
            _enterSeconds = EnterSeconds(maxOrder);
            Apply();
        }

        /// <summary>
        /// Starts the exit motion: the fade's named leg, in place - the root
        /// only fades and loses interactivity; it is deactivated when the
        /// window passes, or at once when a new Enter cancels it. Instant
        /// motion and an inactive root leave at once.
        /// </summary>
        public void Exit(RectTransform root)
        {
            FinishExit();
            if (root == null) return;
            if (_enterRoot == root) FinishEnter();
            if (UiMotion.Instant || !(ExitDuration > 0f) || !root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(false);
                return;
            }
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            if (group == null) group = root.gameObject.AddComponent<CanvasGroup>();
            _exitRoot = root;
            _exitGroup = group;
            _exitClock = 0f;
            _exitAlpha = group.alpha;
            _exitInteractable = group.interactable;
            _exitBlocks = group.blocksRaycasts;
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        /// <summary>
        /// Moves both motions <paramref name="dt"/> on; a window that has
        /// passed settles into its final state and leaves.
        /// </summary>
        public void Advance(float dt)
        {
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            if (_exitRoot != null)
            {
                if (UiMotion.Instant) FinishExit();
                else
                {
                    _exitClock += dt;
                    if (_exitClock >= ExitDuration) FinishExit();
                    else if (_exitGroup != null) _exitGroup.alpha = _exitAlpha * ExitAlphaAt(_exitClock);
                }
            }
            if (_enterRoot != null)
            {
                if (UiMotion.Instant) FinishEnter();
                else
                {
                    _enterClock += dt;
                    if (_enterClock >= _enterSeconds) FinishEnter();
                    else Apply();
                }
            }
        }

        /// <summary>
        /// Settles any in-flight motion at its resting values.
        /// </summary>
        public void FinishAll()
        {
            FinishExit();
            FinishEnter();
        }

        public void FinishEnter()
        {
            if (_enterRoot == null) return;
            // Owner writes that landed during the motion become the rest pose
            // before it settles, so the settle does not write back over them.
            Rebase();
            if (_enterGroup != null) _enterGroup.alpha = 1f;
            SetExactly(_enterRoot, _enterHome);
            for (int i = 0; i < _panels.Count; i++)
            {
                Panel panel = _panels[i];
                if (panel.Rect != null) SetExactly(panel.Rect, panel.Home);
                if (panel.Group != null) panel.Group.alpha = panel.Alpha;
            }
            _panels.Clear();
            _enterRoot = null;
            _enterGroup = null;
        }

        /// <summary>
        /// Re-reads every home the live position has moved off:
        /// the owner's write that lands during an enter window becomes the rest
        /// pose the settle restores, so a slide runs to that target instead of
        /// over it. Compensate-on-move, so the owner keeps the one writer.
        /// </summary>
        private void Rebase()
        {
            if (_enterRoot != null && MovedSince(_enterRoot.anchoredPosition, _enterWritten))
                _enterHome += _enterRoot.anchoredPosition - _enterWritten;
            for (int i = 0; i < _panels.Count; i++)
            {
                Panel panel = _panels[i];
                if (panel.Rect == null || !MovedSince(panel.Rect.anchoredPosition, panel.Written)) continue;
                panel.Home += panel.Rect.anchoredPosition - panel.Written;
                _panels[i] = panel;
            }
        }

        /// <summary>Writes the rest pose; when the rect reads back something else,
        /// nudges it off by a pixel and writes the pose again, so the final write
        /// registers as a change.</summary>
        public static void SetExactly(RectTransform rt, Vector2 at)
        {
            if (rt == null) return;
            rt.anchoredPosition = at;
            Vector2 after = rt.anchoredPosition;
            if (after.x == at.x && after.y == at.y) return;
            rt.anchoredPosition = at + new Vector2(1f, 1f);
            rt.anchoredPosition = at;
        }

        /// <summary>A move no larger than this slack still counts as the motion's
        /// own last write.</summary>
        public const float MovedSlackPx = 0.01f;

        public static bool MovedSince(Vector2 now, Vector2 written)
        {
            return (now - written).sqrMagnitude > MovedSlackPx * MovedSlackPx;
        }

        public void FinishExit()
        {
            if (_exitRoot == null) return;
            RectTransform root = _exitRoot;
            RestoreExitGroup();
            if (root != null)
                root.gameObject.SetActive(false);
        }

        /// <summary>Restores the root's group - alpha, state - and forgets it;
        /// the stack re-Shows a page that left early.</summary>
        public void CancelExit()
        {
            if (_exitRoot == null) return;
            RestoreExitGroup();
        }

        private void RestoreExitGroup()
        {
            if (_exitGroup != null)
            {
                _exitGroup.alpha = _exitAlpha;
                _exitGroup.interactable = _exitInteractable;
                _exitGroup.blocksRaycasts = _exitBlocks;
            }
            _exitRoot = null;
            _exitGroup = null;
            _exitClock = 0f;
        }

        private void Apply()
        {
            // Owner writes since the last pass are folded into the rest pose
            // before this pass writes, so the motion never reads its own output
            // as the owner's.
            Rebase();
            bool hasPanels = _panels.Count > 0;
            if (_enterGroup != null) _enterGroup.alpha = RootAlphaAt(_enterClock);
            if (_enterRoot != null)
            {
                _enterWritten = _enterHome + RootOffsetAt(_direction, _enterClock, hasPanels);
                _enterRoot.anchoredPosition = _enterWritten;
            }
            for (int i = 0; i < _panels.Count; i++)
            {
                Panel panel = _panels[i];
                if (panel.Rect != null)
                {
                    panel.Written = panel.Home + PanelOffsetAt(_direction, panel.Order, _enterClock);
                    panel.Rect.anchoredPosition = panel.Written;
                    _panels[i] = panel;
                }
                if (panel.Group != null) panel.Group.alpha = panel.Alpha * PanelAlphaAt(panel.Order, _enterClock);
            }
        }

        private struct Panel
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public Vector2 Home;
            public Vector2 Written;
            public float Alpha;
            public int Order;
        }

        private static readonly List<UiStagger> MarkerBuffer = new List<UiStagger>();

        private void CollectPanels(RectTransform root)
        {
            _panels.Clear();
            MarkerBuffer.Clear();
            root.GetComponentsInChildren(false, MarkerBuffer);
            for (int i = 0; i < MarkerBuffer.Count; i++)
            {
                UiStagger marker = MarkerBuffer[i];
                if (marker == null || marker.transform == root) continue;
                // Markers nest because a panel can hold pills, but motion is ONE
                // transform deep: an inner marker's rect rides its parent panel's
                // offset, so two CanvasGroup windows would compound alphas and
                // raycast gates.
                if (HasMarkedAncestor(marker.transform, root)) continue;
                if (!(marker.transform is RectTransform panelRect)) continue;
                CanvasGroup group = panelRect.GetComponent<CanvasGroup>();
                if (group == null) group = panelRect.gameObject.AddComponent<CanvasGroup>();
                Panel panel = new Panel
                {
                    Rect = panelRect,
                    Group = group,
                    Home = panelRect.anchoredPosition,
                    Written = panelRect.anchoredPosition,
                    Alpha = group.alpha,
                    Order = marker.Order,
                };
                int at = _panels.Count;
                while (at > 0 && _panels[at - 1].Order > panel.Order) at--;
                _panels.Insert(at, panel);
            }
            MarkerBuffer.Clear();
        }

        private static bool HasMarkedAncestor(Transform t, Transform root)
        {
            for (Transform parent = t.parent; parent != null && parent != root; parent = parent.parent)
                if (parent.GetComponent<UiStagger>() != null) return true;
            return false;
        }
    }
}
