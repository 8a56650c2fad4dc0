using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The menu's "settings" page: the settings screen laid out as a whole page, opening on the tab its
    /// argument names.
    /// </summary>
    public sealed class SettingsPage : IUiPage
    {
        public const string PageName = "settings";

        public string Name { get { return PageName; } }
        public RectTransform Root { get; private set; }
        public SettingsScreen Screen { get; private set; }

        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            Root = ui.MakeGroup(stage, "Page Settings");
            MenuUi.Stretch(Root);
            Screen = SettingsScreen.CreatePage(ui, Root, () => stack.Pop());
        }

        public void OnShow(object arg)
        {
            if (arg is SettingsTab) Screen.Show((SettingsTab)arg);
            else Screen.Show();
        }

        public void OnHide()
        {
            Screen.Hide();
        }

        public bool OnBack()
        {
            // A rebind capture owns Esc while it is armed.
            return SettingsRebindCapture.ConsumeBack();
        }

        public void Tick(float unscaledDt) { }
    }
}
