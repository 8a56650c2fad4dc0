using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// The class pick shown on death: while the local player waits to respawn
    /// in a match, a card holds the respawn count and a row of class chips,
    /// and a number key chooses the class the next life spawns with.
    /// </summary>
    public sealed partial class DeathClassMenu : MonoBehaviour
    {
        const float ChipWidth = 150f;
        const float ChipGap = 8f;
        const float CardY = 150f;

        GameRunner _runner;
        RectTransform _card;
        CanvasGroup _group;
        TextMeshProUGUI _respawn;
        TextMeshProUGUI[] _chips;
        int _lastSecond = -1;
        int _lastChosen = -2;

        /// <summary>True while the class row is on screen.</summary>
        public bool RowVisible { get; private set; }

        /// <summary>The row's card takes the death screen over: it shows the respawn count itself.</summary>
        public bool OwnsDeathScreen => RowVisible;

        /// <summary>True while any of the card is drawn, fading in or out.</summary>
        public bool CardDrawn => _group != null && _group.alpha > 0f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated -= Attach;
            GameRunner.OnRunnerCreated += Attach;
        }

        static void Attach(GameRunner runner)
        {
            if (runner == null || runner.IsRange) return;
            if (runner.GetComponent<DeathClassMenu>() == null)
                runner.gameObject.AddComponent<DeathClassMenu>();
        }

        void Awake()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null) enabled = false;
        }

        void Update()
        {
            HudRoot hud = HudRoot.Instance;
            Sim.Sim sim = _runner.Sim;
            CombatantState me = _runner.LocalPlayer;
            if (hud == null || sim == null || me == null)
            {
                RowVisible = false;
                return;
            }
            if (_card == null) Build(hud);

            // Dead in a running match, with nothing over the HUD.
            RowVisible = sim.MatchEnabled && !me.Alive && !sim.Match.Ended && !KillcamDirector.IsReplaying && !hud.Hidden;
            float target = RowVisible ? 1f : 0f;
            float step = FrameClock.Delta / 0.15f;
            _group.alpha = Mathf.MoveTowards(_group.alpha, target, UiMotion.Instant ? 1f : step);
            if (_card.gameObject.activeSelf != (_group.alpha > 0f)) _card.gameObject.SetActive(_group.alpha > 0f);
            if (!RowVisible) return;

            int seconds = Mathf.Max(0, Mathf.CeilToInt(me.RespawnAt - sim.Time));
            if (seconds != _lastSecond)
            {
                _respawn.SetText("RESPAWNING IN " + seconds.ToString(CultureInfo.InvariantCulture));
                _lastSecond = seconds;
            }

            // The pause menu's class page reads the same keys while it is open.
            if (!_runner.Paused)
            {
                int key = ClassKeyPressed(Keyboard.current);
                if (key >= 0) Choose(key);
            }

            int chosen = me.PendingClassIndex >= 0 ? me.PendingClassIndex : me.ClassIndex;
            if (chosen != _lastChosen)
            {
                for (int i = 0; i < _chips.Length; i++)
                    _chips[i].color = i == chosen ? hud.ColorAccent : hud.ColorDim;
                _lastChosen = chosen;
            }
        }

        /// <summary>The next life spawns with this class; the choice is kept for later matches.</summary>
        void Choose(int index)
        {
            MatchSettings.ClassIndex = index;
            MatchSettings.Save();
            Net.NetSession.RequestClass(index);
        }

        void Build(HudRoot hud)
        {
            RectTransform layer = hud.Layer(HudLayer.Center);
            _card = hud.CreateGroup(layer, "Death Class Row");
            int n = ClassCatalog.Count;
            float width = n * ChipWidth + (n - 1) * ChipGap;
            HudRoot.Anchor(_card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -CardY),
                new Vector2(width, 96f));
            _group = _card.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.alpha = 0f;

            _respawn = hud.CreateText(_card, "Respawn", 26f, TextAlignmentOptions.Center, hud.ColorText);
            HudRoot.Anchor(_respawn.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -18f),
                new Vector2(0f, 36f));

            _chips = new TextMeshProUGUI[n];
            Sim.GameConfig cfg = _runner.Sim != null ? _runner.Sim.Config : null;
            for (int i = 0; i < n; i++)
            {
                TextMeshProUGUI chip = hud.CreateText(_card, "Class " + (i + 1), 18f, TextAlignmentOptions.Center,
                    hud.ColorDim, (i + 1).ToString(CultureInfo.InvariantCulture) + "  "
                    + ClassCatalog.TitleFor(cfg, i).ToUpperInvariant());
                HudRoot.Anchor(chip.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                    new Vector2(i * (ChipWidth + ChipGap) + ChipWidth * 0.5f, 22f), new Vector2(ChipWidth, 32f));
                _chips[i] = chip;
            }
            _card.gameObject.SetActive(false);
        }
    }
}
