using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A hero figure's ticker target: the number written into the tile's text and, in the block kit,
    /// into its block numerals as well.
    /// </summary>
    public sealed class ProfileHeroTarget : ITickerTarget
    {
        public readonly TextMeshProUGUI Text;
        public readonly BlockText Block;

        public ProfileHeroTarget(TextMeshProUGUI text, BlockText block)
        {
            Text = text;
            Block = block;
        }

        public void Show(int units, UiTickerFormat format)
        {
            string words = (format ?? UiTickerFormat.Plain).Compose(units);
            if (Text != null) Text.SetText(words);
            if (Block != null) Block.SetText(words);
        }
    }

    /// <summary>
    /// The last matches of one stat as a row of bars beside a hero figure, oldest at the left; a bar's
    /// height is the match's value against the best of the row.
    /// </summary>
    public sealed class ProfileSparkline
    {
        public const float Width = 160f;
        public const float Height = 48f;
        public const float Gap = 4f;
        public const int Bars = ProfileData.RecentCap;

        public RectTransform Rect { get; private set; }
        public SparkStat Stat { get; private set; }
        public Image[] Columns { get; private set; }
        /// <summary>How many matches the row shows now.</summary>
        public int Shown { get; private set; }

        public static ProfileSparkline Make(MenuUi ui, RectTransform tile, string name, SparkStat stat, float inset)
        {
            var s = new ProfileSparkline { Stat = stat, Columns = new Image[Bars] };
            s.Rect = ui.MakeGroup(tile, name + " Sparkline");
            MenuUi.At(s.Rect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-inset, inset), new Vector2(Width, Height));
            float w = (Width - Gap * (Bars - 1)) / Bars;
            for (int i = 0; i < Bars; i++)
            {
                Image bar = ui.MakeImage(s.Rect, "Bar " + i, UiTheme.TextMute, false);
                MenuUi.At(bar.rectTransform, Vector2.zero, Vector2.zero, new Vector2(i * (w + Gap), 0f), new Vector2(w, 0f));
                bar.enabled = false;
                s.Columns[i] = bar;
            }
            return s;
        }

        /// <summary>The value a match gives this stat: a win stands tall, a draw half, a loss low.</summary>
        public static float ValueOf(SparkStat stat, MatchRow row)
        {
            switch (stat)
            {
                case SparkStat.KillDeath: return (float)row.Kills / Mathf.Max(1, row.Deaths);
                case SparkStat.Kills: return row.Kills;
                case SparkStat.Results:
                    return row.Result == PlayerStatsCore.ResultWin ? 1f : (row.Result == PlayerStatsCore.ResultDraw ? 0.5f : 0.15f);
                default: return row.Accuracy;
            }
        }

        /// <summary>Draw the recent matches (newest first, as the profile keeps them).</summary>
        public void Show(List<MatchRow> recent)
        {
            int n = recent != null ? Mathf.Min(recent.Count, Bars) : 0;
            Shown = n;
            float best = 0f;
            for (int i = 0; i < n; i++) best = Mathf.Max(best, ValueOf(Stat, recent[i]));
            for (int i = 0; i < Bars; i++)
            {
                Image bar = Columns[i];
                // Oldest at the left: column i shows the (n - 1 - i)th newest.
                if (i >= n)
                {
                    bar.enabled = false;
                    continue;
                }
                float v = ValueOf(Stat, recent[n - 1 - i]);
                float h = best > 0f ? Mathf.Max(2f, Height * v / best) : 2f;
                bar.rectTransform.sizeDelta = new Vector2(bar.rectTransform.sizeDelta.x, h);
                bar.color = i == n - 1 ? UiTheme.Accent : UiTheme.TextMute;
                bar.enabled = true;
            }
        }
    }

    /// <summary>A profile tile lit while the pointer is on it.</summary>
    public sealed class ProfileTileHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [System.NonSerialized] public MenuStatTile Tile;
        Color _rest;

        public bool Hovered { get; private set; }

        public static ProfileTileHover Add(MenuUi ui, MenuStatTile tile)
        {
            if (tile == null || tile.Rect == null) return null;
            var hover = tile.Rect.gameObject.AddComponent<ProfileTileHover>();
            hover.Tile = tile;
            hover._rest = tile.Slab != null ? tile.Slab.color : UiTheme.PanelRaised;
            return hover;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Hovered = true;
            Paint();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Hovered = false;
            Paint();
        }

        void OnDisable()
        {
            Hovered = false;
            Paint();
        }

        void Paint()
        {
            if (Tile == null) return;
            if (Tile.Block != null)
                Tile.Block.Swatch = Hovered ? BlockSwatch.From(UiButton.KeycapHoverFace, UiButton.KeycapHoverLip) : BlockStyle.SlateMenu;
            else if (Tile.Slab != null)
                Tile.Slab.color = Hovered ? UiButton.KeycapHoverFace : _rest;
        }
    }
}
