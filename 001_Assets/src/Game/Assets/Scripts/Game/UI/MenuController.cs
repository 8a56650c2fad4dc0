using Solrivio.Game.Net;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The Menu scene's root: builds the menu canvas, the moving backdrop and the page stack with every
    /// menu page, opens the page a match sent the player back to (or the start page), and runs the
    /// stack and the backdrop each frame.
    /// </summary>
    public sealed class MenuController : MonoBehaviour
    {
        public const int SortingOrder = 100;

        public MenuUi Ui;

        /// <summary>The title screen, kept for the first-launch report and the film cursor.</summary>
        StartPage _start;
        UiPageStack _stack;
        MenuBackdrop _backdrop;

        public UiPageStack Stack
        {
            get { return _stack; }
        }

        void Awake()
        {
            Ui = MenuUi.Create("Menu UI", SortingOrder, UiScaleRule.Expand);
            Ui.transform.SetParent(transform, false);
            _backdrop = MenuBackdrop.Create(Ui, Ui.Root);
            _stack = new UiPageStack(Ui, Ui.Stage);
            IUiPage[] pages = MenuPages.All();
            for (int i = 0; i < pages.Length; i++)
            {
                _stack.Register(pages[i]);
                if (pages[i] is StartPage) _start = (StartPage)pages[i];
            }
            _stack.Reset(MenuPages.Start);
            string back = MenuReturn.Consume();
            if (!string.IsNullOrEmpty(back)) Open(back);
            // The page's launch link: joined on the join screen, held for the player's yes, or its
            // problem named there.
            LaunchJoinAction launch = NetSession.TakeLaunchJoin();
            if (launch == LaunchJoinAction.JoinNow) JoinConfirmDialog.Join(Ui, _stack);
            else if (launch == LaunchJoinAction.Confirm) JoinConfirmDialog.ShowPending(Ui, _stack);
            else if (launch != LaunchJoinAction.None) Open(MenuPages.Join);
        }

        /// <summary>
        /// Open a page by its name or an alias word, with its variant (`settings:audio`, `play:bots`);
        /// "join" raises the join dialog over the multiplayer page.
        /// </summary>
        public void Open(string raw)
        {
            string variant;
            string page = MenuPages.Resolve(raw, out variant);
            if (page == MenuPages.Start)
            {
                _stack.PopTo(MenuPages.Start);
                return;
            }
            if (page == MenuPages.Join)
            {
                _stack.Push(MenuPages.Multi);
                JoinDialog.Open(Ui, _stack);
                return;
            }
            if (page == MenuPages.Settings)
            {
                _stack.Push(page, MenuPages.TabOf(variant));
                return;
            }
            _stack.Push(page, variant.Length > 0 ? variant : null);
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (_stack != null) _stack.Tick(dt);
            if (_backdrop != null) _backdrop.Tick(dt);
        }
    }
}
