using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>The trailer's cursor: one arrow that travels over the title screen on the shot.</summary>
    /// <remarks>
    /// It does what a hand with a mouse does: it hovers, by driving the very `IPointerEnterHandler` /
    /// `IPointerExitHandler` callbacks the EventSystem would, on the menu's own buttons.
    ///
    /// Where the arrow goes comes from `FilmMenuPlan`: the shot's waypoints, reduced to legs.
    /// </remarks>
    public sealed class FilmMenuCursor
    {
        /// <summary>The rectangle the arrow moves in.</summary>
        private readonly RectTransform _root;
        /// <summary>The shot's waypoints, reduced to legs.</summary>
        private readonly FilmCursorLeg[] _legs;
        /// <summary>When the cursor comes in. Before this the arrow is where the plan says but is not drawn.</summary>
        private readonly float _cursorIn;
        /// <summary>Waypoint name to the button rectangle it names.</summary>
        private readonly Dictionary<string, RectTransform> _targets;
        /// <summary>The selectables the arrow may go over.</summary>
        private readonly List<Selectable> _hoverables;
        /// <summary>Which selectable each waypoint name is, for naming what the arrow hovered.</summary>
        private readonly Dictionary<Selectable, string> _names = new Dictionary<Selectable, string>();

        /// <summary>Where the arrow is, in <see cref="_root"/>'s space.</summary>
        public Vector2 Position { get; private set; }

        /// <summary>Whether the take has reached its cursor-in time yet.</summary>
        public bool Visible { get; private set; }

        /// <summary>The selectable the arrow is over right now, or null over open interface.</summary>
        public Selectable Hovered { get; private set; }

        /// <summary>How many buttons the arrow has entered.</summary>
        public int Enters { get; private set; }

        /// <summary>How many it has left.</summary>
        public int Exits { get; private set; }

        /// <summary>The selectables the arrow may go over.</summary>
        public IList<Selectable> Hoverables { get { return _hoverables; } }

        /// <summary>The buttons the arrow entered, in order, with repeats where it left and came back, and "other" for unnamed ones.</summary>
        public readonly List<string> Visited = new List<string>();

        /// <summary>Builds the cursor over a root, the targets its waypoints can name, and every button it may hover.</summary>
        public FilmMenuCursor(RectTransform root, FilmShot shot, Dictionary<string, RectTransform> targets, List<Selectable> hoverables)
        {
            _root = root;
            _legs = FilmMenuPlan.Legs(shot);
            _cursorIn = shot != null ? shot.CursorInSeconds : 0f;
            _targets = targets ?? new Dictionary<string, RectTransform>();
            _hoverables = hoverables ?? new List<Selectable>();
            foreach (var pair in _targets)
            {
                var s = pair.Value != null ? pair.Value.GetComponent<Selectable>() : null;
                if (s != null && !_names.ContainsKey(s)) _names.Add(s, pair.Key);
            }
            // Rest is not a button: it is a fraction of the canvas.
            Position = PointOf("rest");
        }

        /// <summary>Every button of a title screen, by the name a waypoint names it with.</summary>
        public static Dictionary<string, RectTransform> TargetsOf(StartPage page)
        {
            var d = new Dictionary<string, RectTransform>();
            if (page == null) return d;
            Add(d, "play", page.Play);
            Add(d, "multiplayer", page.Multiplayer);
            Add(d, "range", page.Range);
            Add(d, "classes", page.Classes);
            Add(d, "profile", page.Profile);
            Add(d, "settings", page.Settings);
            return d;
        }

        private static void Add(Dictionary<string, RectTransform> d, string name, MenuButton b)
        {
            var r = RectOf(b);
            if (r != null) d[name] = r;
        }

        private static RectTransform RectOf(MenuButton b)
        {
            if (b == null) return null;
            return b.Button != null ? b.Button.transform as RectTransform : b.Rect;
        }

        /// <summary>Every button of a title screen the arrow may hover, each once.</summary>
        public static List<Selectable> HoverablesOf(StartPage page)
        {
            var list = new List<Selectable>();
            if (page == null) return list;
            MenuButton[] all = { page.Play, page.PlayOnline, page.Multiplayer, page.Range, page.Classes, page.Profile, page.Settings, page.Quit, page.Card };
            for (int i = 0; i < all.Length; i++)
            {
                var b = all[i] != null ? all[i].Button : null;
                if (b != null && !list.Contains(b)) list.Add(b);
            }
            return list;
        }

        /// <summary>Where a named place is, in <see cref="_root"/>'s space.</summary>
        public Vector2 PointOf(string place)
        {
            RectTransform r;
            if (place != null && place != "rest" && _targets.TryGetValue(place, out r) && r != null)
                return LocalRect(_root, r).center;
            Rect rect = _root != null ? _root.rect : new Rect();
            return new Vector2(rect.xMin + rect.width * FilmMenuPlan.RestX, rect.yMin + rect.height * FilmMenuPlan.RestY);
        }

        /// <summary>Advances to shot-time <paramref name="t"/> and hovers whatever the arrow is now over.</summary>
        public void Step(float t)
        {
            string a, b;
            float u;
            FilmMenuPlan.Sample(_legs, t, out a, out b, out u);
            Position = FilmMenuPlan.Along(PointOf(a), PointOf(b), u);
            Visible = t >= _cursorIn;
            HoverOnto(Visible ? HitTest(Position) : null);
        }

        /// <summary>Lets go of whatever the arrow is over, at the end of the take.</summary>
        public void Release()
        {
            HoverOnto(null);
        }

        /// <summary>The last active selectable under a point of <see cref="_root"/>, or null.</summary>
        public Selectable HitTest(Vector2 p)
        {
            Selectable inside = null;
            for (int i = 0; i < _hoverables.Count; i++)
            {
                var s = _hoverables[i];
                if (s == null || !s.gameObject.activeInHierarchy) continue;
                var r = s.transform as RectTransform;
                if (r == null) continue;
                if (LocalRect(_root, r).Contains(p)) inside = s;
            }
            return inside;
        }

        private void HoverOnto(Selectable next)
        {
            if (next == Hovered) return;
            var shared = SharedParent(Hovered != null ? Hovered.transform : null, next != null ? next.transform : null);
            if (Hovered != null) { Send(Hovered.transform, shared, false); Exits++; }
            Hovered = next;
            if (next != null) { Send(next.transform, shared, true); Enters++; string n; Visited.Add(_names.TryGetValue(next, out n) ? n : "other"); }
        }

        private void Send(Transform from, Transform stop, bool enter)
        {
            var data = new PointerEventData(EventSystem.current) { pointerEnter = enter ? from.gameObject : null };
            for (var t = from; t != null && t != stop && t != _root; t = t.parent)
            {
                if (enter) ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                else ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
            }
        }

        /// <summary>
        /// The deepest transform the two share, so that leaving one button and meeting another
        /// inside the same panel does not send the panel an exit and an enter in the same moment.
        /// </summary>
        private static Transform SharedParent(Transform a, Transform b)
        {
            if (a == null || b == null) return null;
            for (var t = a; t != null; t = t.parent)
                for (var u = b; u != null; u = u.parent)
                    if (t == u) return t;
            return null;
        }

        /// <summary>The bounds of a rect's world corners, in <paramref name="root"/>'s own space.</summary>
        public static Rect LocalRect(RectTransform root, RectTransform r)
        {
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                var p = root != null ? root.InverseTransformPoint(c[i]) : c[i];
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>A point of the menu root's space in screen pixels.</summary>
        public static Vector2 ToScreen(MenuUi ui, Vector2 local)
        {
            if (ui == null || ui.Root == null) return local;
            var c = ui.Canvas;
            return RectTransformUtility.WorldToScreenPoint(
                c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null,
                ui.Root.TransformPoint(new Vector3(local.x, local.y, 0f)));
        }
    }
}
