using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The menu's page navigator. Not a router - a stack: <see cref="Push"/> lays
    /// a page over the current one, <see cref="Pop"/> removes it, and back
    /// (Escape, controller east, mouse back) peels one layer at a time.
    /// <para>
    /// Why pages and not a scene per screen: scenes boot, tear down and lose focus,
    /// which is the wrong shape for a menu you flip through several times an hour;
    /// and back has to be one thing we own - <c>if (AnyModalOpen()) ... else if
    /// (active is ...) ...</c> by hand duplicates the back button and lets the two
    /// drift, and every page that forgot a branch shipped with a dead back key, which
    /// only a controller player notices.
    /// </para>
    /// <para>
    /// Pages register once and are built on <see cref="Register"/> - even the ones the
    /// player may never open (Cosmetics, Friends, Server list); building costs an empty
    /// panel per page, rebuilding it on every open is what the rest of the menu paid to
    /// avoid, and a page built lazily has a first frame nobody thought about. Registered
    /// pages stay hidden: positioning and visibility are the stack's job,
    /// <see cref="UiPageTransition"/> slides them.
    /// </para>
    /// <para>
    /// The stack holds one entry per page (Settings below Modes below Main), so back
    /// retraces and depth is bounded: pushing a page already on the stack moves it to
    /// the top instead of stacking a second copy. <see cref="Pop"/> and
    /// <see cref="HandleBack"/> refuse to pop the last entry, so the stack can never
    /// be emptied.
    /// </para>
    /// </summary>
    public sealed class UiPageStack
    {
        private struct Entry
        {
            public IUiPage Page;
            public object Arg;
        }

        private readonly MenuUi _ui;
        private readonly RectTransform _stage;
        private readonly List<IUiPage> _registered = new List<IUiPage>();
        private readonly List<Entry> _stack = new List<Entry>();
        private readonly Dictionary<IUiPage, Vector2> _homePositions = new Dictionary<IUiPage, Vector2>();
        private readonly UiPageTransition _transition = new UiPageTransition();
        private readonly UiNavFocus _focus = new UiNavFocus();
        private bool _fieldFocusedLastTick;

        public UiPageStack(MenuUi ui, RectTransform stage)
        {
            _ui = ui;
            _stage = stage;
        }

        public MenuUi Ui { get { return _ui; } }
        public RectTransform Stage { get { return _stage; } }

        public IUiPage Top { get { return _stack.Count > 0 ? _stack[_stack.Count - 1].Page : null; } }
        public int Depth { get { return _stack.Count; } }

        /// <summary>What just became the top page (Push/Replace/Reset/PopTo/Pop).</summary>
        public event Action<IUiPage> Changed;

        /// <summary>Fires after every back press the stack receives, with what it did.</summary>
        public event Action<UiBackResult> Backed;

        /// <summary>The motion the stack performs on page changes.</summary>
        public UiPageTransition Transition { get { return _transition; } }

        /// <summary>The ring focus's arming and disarm-on-change state.</summary>
        public UiNavFocus Focus { get { return _focus; } }

        /// <summary>Back read what was selected when the frame began; a
        /// page content's own step reads the same instant, not the cleared one.</summary>
        public bool FieldFocusedLastFrame { get { return _fieldFocusedLastTick; } set { _fieldFocusedLastTick = value; } }

        /// <summary>
        /// Registers a page and builds it (hidden) under the stage, in the order
        /// callers register - that is also the sibling order pages stack in, with
        /// Main first. A name may be registered once: a second page under
        /// the same name would make Push and Reset ambiguous, so the first wins and
        /// the mistake is logged.
        /// </summary>
        public void Register(IUiPage page)
        {
            if (page == null) return;
            if (Find(page.Name) != null)
            {
                Debug.LogWarning("[Solrivio] UiPageStack: a page called '" + page.Name + "' is already registered; ignoring the second.");
                return;
            }
            page.Build(_ui, _stage, this);
            if (page.Root != null) page.Root.gameObject.SetActive(false);
            _registered.Add(page);
        }

        /// <summary>The registered page, or null when nothing carries that name.</summary>
        public IUiPage Find(string name)
        {
            for (int i = 0; i < _registered.Count; i++)
                if (_registered[i].Name == name) return _registered[i];
            return null;
        }

        /// <summary>Whether a page is anywhere on the stack, not only on top.</summary>
        public bool Contains(string name)
        {
            return IndexOnStack(name) >= 0;
        }

        /// <summary>
        /// Lays a page over the current one with a forward slide. Pushing a page
        /// already on the stack moves it (and whatever opened above it) to the top
        /// instead of stacking a second copy: a panel is one entry per
        /// <see cref="Register"/>ed path, not per visit, and the page fires its
        /// <c>OnShow</c> again.
        /// </summary>
        public void Push(string name, object arg = null)
        {
            IUiPage page = Registered(name);
            if (page == null) return;
            int existing = IndexOnStack(name);
            HideTop();
            if (existing >= 0)
                _stack.RemoveRange(existing, _stack.Count - existing);
            _stack.Add(new Entry { Page = page, Arg = arg });
            ShowTop(+1);
            UiFeedback.Emit(UiCue.PageEnter);
        }

        /// <summary>
        /// Swaps the top page for this one - the same depth afterwards, so back from
        /// the result returns to where the click happened rather than to the page the
        /// click left. Move-to-top, like <see cref="Push"/>: a name already
        /// on the stack takes the top slot rather than putting two entries down.
        /// </summary>
        public void Replace(string name, object arg = null)
        {
            if (!SwapTop(name, arg)) return;
            ShowTop(+1);
            UiFeedback.Emit(UiCue.PageEnter);
        }

        /// <summary>
        /// The same swap, slid the way back-travel slides: the result
        /// screens replace the panel they came from, and a replacement that slides
        /// the travel direction is the one shape nothing on a page could author -
        /// the slide was the stack's, not the panel's.
        /// </summary>
        public void ReplaceBack(string name, object arg = null)
        {
            if (!SwapTop(name, arg)) return;
            ShowTop(-1);
        }

        /// <summary>
        /// Removes the top page and slides the one beneath it back in. A last page is
        /// never popped - the stack bottoms out at the page that was shown first.
        /// </summary>
        public void Pop()
        {
            if (_stack.Count <= 1) return;
            HideTop();
            _stack.RemoveAt(_stack.Count - 1);
            ShowTop(-1);
        }

        /// <summary>Pops until the named page is on top; absent, nothing moves.</summary>
        public void PopTo(string name)
        {
            int index = IndexOnStack(name);
            if (index < 0)
            {
                Debug.LogWarning("[Solrivio] UiPageStack: PopTo('" + name + "') but it is not on the stack.");
                return;
            }
            if (index == _stack.Count - 1) return;
            HideTop();
            _stack.RemoveRange(index + 1, _stack.Count - index - 1);
            ShowTop(-1);
        }

        /// <summary>
        /// Collapses the stack to one page, no transition - going home rather than
        /// travelling. The logout guarantee: whatever the player was
        /// looking at, a signed-out account lands on the main menu.
        /// </summary>
        public void Reset(string name)
        {
            IUiPage page = Registered(name);
            if (page == null) return;
            HideTop();
            _stack.Clear();
            _stack.Add(new Entry { Page = page, Arg = null });
            ShowTop(+1);
        }

        /// <summary>
        /// Settles any motion the stack owns to its rest values at once.
        /// </summary>
        public void FinishTransitions()
        {
            _transition.FinishAll();
        }

        /// <summary>
        /// The page loop's half in play mode: the keyboard Escape, a gamepad's east,
        /// the mouse's back button, into the same <see cref="PressBack"/> the test
        /// seam speaks.
        /// </summary>
        public void Tick(float dt)
        {
            Keyboard keyboard = Keyboard.current;
            Gamepad pad = Gamepad.current;
            Mouse mouse = Mouse.current;
            PressBack(
                keyboard != null && keyboard.escapeKey.wasPressedThisFrame,
                pad != null && pad.buttonEast.wasPressedThisFrame,
                mouse != null && mouse.backButton.wasPressedThisFrame);
            IUiPage top = Top;
            if (top != null) top.Tick(dt);
            _transition.Advance(dt);
            EventSystem system = EventSystem.current;
            StepFocus(UiNavFocus.MovePressedThisFrame(system), system);
            _fieldFocusedLastTick = FocusedField() != null;
        }

        /// <summary>
        /// The loop's focus half over <see cref="UiNavFocus"/>. Disarms when a modal
        /// stands on this stage: a ring left on an underlying page's button draws
        /// over the popup that covers the play area. Returns what the
        /// step selected so a caller with its own highlight system can bind it.
        /// </summary>
        public Selectable StepFocus(bool movePressed, EventSystem system)
        {
            IUiPage page = Top;
            return _focus.Step(movePressed, system,
                page != null ? page.Root : null,
                _ui != null && _ui.HasOpenModal);
        }

        /// <summary>
        /// The page loop's back, factored out of <see cref="Tick"/> so a headless run
        /// proves the answer by saying "back" rather than by inventing a keypress nobody
        /// rebound last week. Returns what the press did - which is what the
        /// click sound is allowed to depend on. Back out of a text field is
        /// handled by <see cref="HandleBack"/>.
        /// </summary>
        public UiBackResult PressBack(bool escape, bool padBack, bool mouseBack)
        {
            if (!escape && !padBack && !mouseBack) return UiBackResult.None;
            UiBackResult outcome = HandleBack();
            // Backing out of a text field proved nothing the player did.
            if (outcome == UiBackResult.Popped || outcome == UiBackResult.Page ||
                outcome == UiBackResult.Modal)
                UiFeedback.Emit(UiCue.Back);
            if (outcome != UiBackResult.None && Backed != null) Backed(outcome);
            return outcome;
        }

        /// <summary>
        /// Closes the topmost modal if one is open, otherwise backs out of a focused
        /// text field, otherwise asks the top page, otherwise pops - with
        /// nothing to go back to, nothing happens.
        /// </summary>
        public UiBackResult HandleBack()
        {
            if (_ui != null && _ui.DismissTopModal()) return UiBackResult.Modal;
            TMP_InputField selectedField = SelectedField();
            if ((selectedField != null && selectedField.isFocused) || _fieldFocusedLastTick)
            {
                if (selectedField != null) selectedField.DeactivateInputField(false);
                MenuUi.ClearSelection();
                // Deselect has done the work of this press; the flag is consumed
                // here, or the field would deselect and swallow every later back
                // press too.
                _fieldFocusedLastTick = false;
                return UiBackResult.InputField;
            }
            IUiPage page = Top;
            // The page answers one way: "<page> handles back itself" until now and
            // `Pop` after was two questions the caller had to keep in order - and a
            // page that handled back consumed the key without ever saying so.
            if (page != null && page.OnBack()) return UiBackResult.Page;
            if (_stack.Count > 1)
            {
                Pop();
                return UiBackResult.Popped;
            }
            return UiBackResult.None;
        }

        private IUiPage Registered(string name)
        {
            IUiPage page = Find(name);
            if (page == null)
                Debug.LogWarning("[Solrivio] UiPageStack: no page called '" + name + "' is registered.");
            return page;
        }

        /// <summary>
        /// Puts a registered page on top in place of whatever is there, through the
        /// same move-to-top rule as <see cref="Push"/>: the current page is
        /// hidden and its entry dropped, then a name already deeper loses its old
        /// entry and what lay above it. Returns false when the name is unregistered.
        /// </summary>
        private bool SwapTop(string name, object arg)
        {
            IUiPage page = Registered(name);
            if (page == null) return false;
            HideTop();
            if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
            int existing = IndexOnStack(name);
            if (existing >= 0)
                _stack.RemoveRange(existing, _stack.Count - existing);
            _stack.Add(new Entry { Page = page, Arg = arg });
            return true;
        }

        private int IndexOnStack(string name)
        {
            for (int i = 0; i < _stack.Count; i++)
                if (_stack[i].Page.Name == name) return i;
            return -1;
        }

        private void HideTop()
        {
            // Any running motion settles before the page is told it hid:
            // a page whose hide code reads its own rect must see its resting place,
            // not whatever offset the slide had reached.
            _transition.FinishAll();
            IUiPage page = Top;
            if (page == null) return;
            page.OnHide();
            if (page.Root != null)
                _transition.Exit(page.Root);
        }

        private void ShowTop(int direction)
        {
            Entry entry = _stack[_stack.Count - 1];
            RectTransform root = entry.Page.Root;
            Vector2 home = Vector2.zero;
            if (root != null)
            {
                if (_transition.Exiting == root) _transition.CancelExit();
                // Home is recorded once per page: a root still mid-slide from an
                // interrupted earlier transition must not be read as its resting place.
                if (!_homePositions.TryGetValue(entry.Page, out home))
                {
                    home = root.anchoredPosition;
                    _homePositions[entry.Page] = home;
                }
                root.anchoredPosition = home;
                root.gameObject.SetActive(true);
            }
            // Fresh setup per page entry, and a new page is a change in what
            // the screen offers: arming follows the loop into the page, so whatever a
            // previous page left selected is cleared here, before OnShow builds over
            // it.
            _focus.Disarm();
            MenuUi.ClearSelection();
            entry.Page.OnShow(entry.Arg);
            if (root != null && Top == entry.Page && root.gameObject.activeSelf)
                _transition.Enter(root, home, direction);
            if (Changed != null) Changed(entry.Page);
        }

        /// <summary>
        /// The input field the SELECTION holds: the selection, not the
        /// field's own flag, decides whose text is being edited. Null when nothing
        /// is selected or what is selected is no field.
        /// </summary>
        private static TMP_InputField SelectedField()
        {
            EventSystem system = EventSystem.current;
            if (system == null || system.currentSelectedGameObject == null) return null;
            return system.currentSelectedGameObject.GetComponent<TMP_InputField>();
        }

        private static TMP_InputField FocusedField()
        {
            TMP_InputField field = SelectedField();
            return field != null && field.isFocused ? field : null;
        }
    }
}
