/*
 * Builds and animates a three-place podium on which each column holds a block whose height depends
 * on its place, an ordinal label and a player name, all sized and timed from PodiumRules. Build
 * creates the whole hierarchy once, inactive. Present then fills it from a list of combatants,
 * shows only the columns that received one and sets Count. After that, Apply is called with the
 * elapsed age to grow the blocks and fade the labels in. Apply animates only the first Count
 * columns, so Present has to run before it.
 */
using System;
using System.Collections.Generic;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    public sealed class Podium
    {
        /// <summary>
        /// The arrays are indexed by place minus one, so index 0 is first place, and the accessors
        /// below take a 1-based place with no range check.
        /// </summary>
        readonly RectTransform[] _columns = new RectTransform[PodiumRules.Places];
        readonly CanvasGroup[] _columnGroups = new CanvasGroup[PodiumRules.Places];
        readonly BlockPlate[] _blocks = new BlockPlate[PodiumRules.Places];
        readonly BlockText[] _places = new BlockText[PodiumRules.Places];
        readonly CanvasGroup[] _labelGroups = new CanvasGroup[PodiumRules.Places];
        readonly TextMeshProUGUI[] _names = new TextMeshProUGUI[PodiumRules.Places];
        /// <summary>
        /// Filled by PodiumRules.TopThree in Present, with entries from Count onward left null.
        /// </summary>
        readonly CombatantState[] _top = new CombatantState[PodiumRules.Places];

        public RectTransform Root { get; private set; }
        public CanvasGroup Group { get; private set; }
        public int Count { get; private set; }
        public BlockPlate Block(int place) { return _blocks[place - 1]; }
        public TextMeshProUGUI Name(int place) { return _names[place - 1]; }
        public CombatantState Standing(int place) { return _top[place - 1]; }

        public static Podium Build(MenuUi ui, RectTransform parent)
        {
            Podium podium = new Podium();
            podium.Root = ui.MakeGroup(parent, "Podium");
            podium.Group = podium.Root.gameObject.AddComponent<CanvasGroup>();
            // The podium is for display only, so it neither blocks pointer rays nor takes input.
            podium.Group.blocksRaycasts = false;
            podium.Group.interactable = false;
            Vector2 size = PodiumRules.Size;
            for (int i = 0; i < PodiumRules.Places; i++)
            {
                int place = i + 1;
                RectTransform column = ui.MakeGroup(podium.Root, "Place " + place);
                // Columns hang from the bottom centre of the root, and with stock sizes CentreXOf
                // puts first place at 0, second at -216 and third at +216.
                MenuUi.At(column, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                          new Vector2(PodiumRules.CentreXOf(place), 0f), new Vector2(PodiumRules.BlockWidth, size.y));
                podium._columns[i] = column;
                podium._columnGroups[i] = column.gameObject.AddComponent<CanvasGroup>();
                GameObject blockObject = new GameObject("Block", typeof(RectTransform));
                blockObject.transform.SetParent(column, false);
                BlockPlate plate = blockObject.AddComponent<BlockPlate>();
                plate.Set(BlockStyle.SlateMenu, 6f, 3f);
                MenuUi.At(plate.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                          Vector2.zero, new Vector2(PodiumRules.BlockWidth, PodiumRules.HeightOf(place)));
                podium._blocks[i] = plate;
                RectTransform labels = ui.MakeGroup(column, "Labels");
                MenuUi.Stretch(labels);
                podium._labelGroups[i] = labels.gameObject.AddComponent<CanvasGroup>();
                GameObject numberObject = new GameObject("Place", typeof(RectTransform));
                numberObject.transform.SetParent(labels, false);
                BlockText number = numberObject.AddComponent<BlockText>();
                number.Cell = BlockStyle.Num;
                number.OnWorld = false;
                number.Alignment = TextAnchor.MiddleCenter;
                number.SetText(ScoreboardLook.Ordinal(place));
                float height = PodiumRules.HeightOf(place);
                float numberSize = BlockStyle.Num.GlyphHeight;
                // The ordinal's centre sits inside the block, at least half a glyph plus 12 below
                // its top but never above the block's middle. For example, a 120-high block with a
                // 40-high glyph gives 120 - max(32, 60) = 60.
                MenuUi.At(number.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                          new Vector2(0f, height - Mathf.Max(numberSize * 0.5f + 12f, height * 0.5f)),
                          new Vector2(PodiumRules.BlockWidth, numberSize));
                podium._places[i] = number;
                TextMeshProUGUI name = ui.MakeText(labels, "Name", PodiumRules.NameSize,
                                                   TextAlignmentOptions.Bottom, UiTheme.Text, "");
                name.fontStyle |= FontStyles.UpperCase;
                name.overflowMode = TextOverflowModes.Ellipsis;
                UiAllowTruncate.On(name);
                // The name sits NameGap above the full block height, so it lines up with the
                // block's top once the block has fully risen.
                MenuUi.At(name.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                          new Vector2(0f, height + PodiumRules.NameGap), new Vector2(PodiumRules.BlockWidth, PodiumRules.NameHeight));
                podium._names[i] = name;
                // The columns and the root start inactive, and Present and SetShown turn them on.
                column.gameObject.SetActive(false);
            }
            podium.Root.gameObject.SetActive(false);
            return podium;
        }

        public int Present(IReadOnlyList<CombatantState> all, int localId, bool teams)
        {
            // TopThree clears _top first, so combatants from an earlier call never linger.
            Count = PodiumRules.TopThree(all, _top);
            for (int i = 0; i < PodiumRules.Places; i++)
            {
                CombatantState combatant = _top[i];
                bool shown = i < Count && combatant != null;
                _columns[i].gameObject.SetActive(shown);
                if (!shown) continue;
                bool local = combatant.Id == localId;
                // The local player gets the accent colour. Otherwise, in team mode a combatant
                // with a team index of 0 or more uses its team colour, and everyone else gets
                // plain text.
                Color text = local ? UiTheme.Accent
                           : (teams && combatant.Team >= 0 ? HudContrast.TeamText(combatant.Team) : UiTheme.Text);
                _names[i].SetText(PlayerNameText.Clean(combatant.Name ?? ""));
                _names[i].color = text;
                _places[i].SetFace(local ? UiTheme.Accent : UiTheme.Text);
                // The local player's block uses a swatch built from the slate face and the accent,
                // while the others keep the stock slate swatch.
                _blocks[i].Swatch = local ? BlockSwatch.From(BlockStyle.SlateMenu.Face, UiTheme.Accent) : BlockStyle.SlateMenu;
            }
            return Count;
        }

        /// <summary>
        /// Age is the time in seconds from when the podium started, and alpha is the whole podium's
        /// fade. Each place starts at StartOf, so lower places rise first, grows over Rise, and
        /// only then fades its labels in over LabelIn.
        /// </summary>
        public void Apply(float age, float alpha)
        {
            HudWrite.Alpha(Group, alpha);
            bool reduced = UiMotion.Reduced;
            for (int i = 0; i < Count; i++)
            {
                int place = i + 1;
                float start = PodiumRules.StartOf(place, Count);
                float progress = Mathf.Clamp01(UiMotion.Progress(PodiumRules.Rise, age - start));
                float full = PodiumRules.HeightOf(place);
                // With reduced motion the block is drawn at full height and the column fades with
                // the rise progress instead. Otherwise the height grows with eased progress, is
                // quantised, and the column jumps to full alpha at its start.
                float height = reduced ? full : HudWrite.QuantiseOffset(full * progress);
                RectTransform blockRect = _blocks[i].rectTransform;
                // Comparing first avoids reassigning sizeDelta on every frame when the height has
                // not changed.
                if (blockRect.sizeDelta.y != height) blockRect.sizeDelta = new Vector2(PodiumRules.BlockWidth, height);
                HudWrite.Alpha(_columnGroups[i], reduced ? progress : (age >= start ? 1f : 0f));
                // The label timer starts only when this column's rise has finished.
                float labelAge = age - start - UiMotion.Seconds(PodiumRules.Rise);
                HudWrite.Alpha(_labelGroups[i], labelAge >= 0f ? UiMotion.AlphaAt(PodiumRules.LabelIn, labelAge) : 0f);
            }
        }

        public void SetShown(bool on) { HudWrite.Active(Root.gameObject, on); }
        /// <summary>
        /// Returns the current animated height, not the target height.
        /// </summary>
        public float HeightShown(int place) { return _blocks[place - 1].rectTransform.sizeDelta.y; }
    }
}
