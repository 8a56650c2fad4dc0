using UnityEngine;

namespace Solrivio.Game
{
    public static class BlockStyle
    {
        public static readonly Color Text = UiTheme.Text;
        public static readonly Color TextDim = new Color(Text.r, Text.g, Text.b, TextDimAlpha);

        public static readonly Color Ink = UiTheme.AccentInk;
        public static readonly Color InkDrop = new Color(Ink.r, Ink.g, Ink.b, InkDropAlpha);

        public const float SideRightFactor = 0.62f;
        public const float SideBottomFactor = 0.42f;
        public const float SeamFactor = 0.80f;
        public const float LipLift = 0.35f;
        public const float TextDimAlpha = 0.62f;
        public const float InkDropAlpha = 0.85f;
        public static readonly Color EmptyBlock = new Color(1f, 1f, 1f, EmptyBlockAlpha);
        public const float EmptyBlockAlpha = 0.1f;
        public static readonly Color DangerText = new Color(1f, 0.48235294f, 0.44313726f, 1f);
        public static readonly Color DangerTextSource = new Color(1f, 0.3529412f, 0.30588236f, 1f);
        public static readonly Color HurtBruise = new Color(0.17254902f, 0.047058824f, 0.047058824f, 1f);

        public static readonly Color EnemyHud = new Color(1f, 0.41568628f, 0.16862746f, 1f);
        public const float DangerTextLift = 0.2f;
        public const float EnemyHueFromAccent = 20f;
        public const float EnemyHueFromDanger = 15f;

        public static readonly BlockSwatch Slate = BlockSwatch.From(
            new Color(0.08627451f, 0.101960786f, 0.12941177f, SlateAlpha),
            new Color(0.14901961f, 0.16862746f, 0.20784314f, SlateAlpha));
        public static readonly BlockSwatch SlateMenu = BlockSwatch.From(
            UiTheme.PanelRaised,
            new Color(0.14901961f, 0.16862746f, 0.20784314f, 1f));
        public const float SlateAlpha = 0.95f;
        public const float DangerTextPlateAlpha = 0.86f;
        public static readonly BlockSwatch Panel = BlockSwatch.From(
            new Color(0.07058824f, 0.08235294f, 0.105882354f, PanelAlpha),
            new Color(0.11764706f, 0.13333334f, 0.16862746f, PanelAlpha));
        public const float PanelAlpha = 0.94f;
        public static readonly BlockSwatch Accent = BlockSwatch.From(UiTheme.Accent, UiTheme.AccentHot);
        public static readonly BlockSwatch Health = BlockSwatch.From(UiTheme.Good);
        public static readonly BlockSwatch Danger = BlockSwatch.From(UiTheme.Danger);

        public static readonly BlockSwatch LightFace = BlockSwatch.From(
            new Color(1f, 0.95686275f, 0.8392157f, 1f));

        public static readonly BlockCell Micro = new BlockCell("Micro", 3, 1, 0);
        public static readonly BlockCell Num = new BlockCell("Num", 6, 2, 1);
        public static readonly BlockCell Word = new BlockCell("Word", 6, 2, 1);
        public static readonly BlockCell Big = new BlockCell("Big", 9, 3, 1);
        public static readonly BlockCell Hero = new BlockCell("Hero", 12, 4, 2);

        /// <summary>Every golden field is a multiple of this. Autofit keeps integer ratios, so
        /// depth, lip, seam and the type cell always land on whole device pixels.</summary>
        public const int CellQuantum = 3;

        /// <summary>A seam under ~9 physical pixels would round to zero and read as a welded
        /// edge; drawn at its minimum it is a 1px bevel line.</summary>
        public const int SeamMinCell = 9;

        public const int LogoCell = 22;

        public const int LogoDepth = 7;

        public const int PlateLip = CellQuantum;

        public const int HudDepth = CellQuantum;
        public const int HudTileDepth = CellQuantum;

        public const int ButtonDepth = CellQuantum * 2;
        public const int ButtonHoverDepth = CellQuantum * 3;
        public const int ButtonPressedDepth = 0;

        public const int PanelDepth = CellQuantum * 2;
        public const int ModalDepth = CellQuantum * 3;

        public const int FocusRingWidth = CellQuantum;
        public const int FocusRingGap = CellQuantum;

        public const float Radius = 0f;

        public const float FrameSide = 40f;
        public const float FrameBottom = 40f;
        public const float FrameTop = 24f;

        public const float NumeralMinRatio = 4.5f;

        /// <summary>One team's field, taken from the palette's single source.</summary>
        public static BlockSwatch TeamFace(int team, int combatantId = 0)
        {
            return BlockSwatch.From(Palette.Team(team, combatantId));
        }

        /// <summary>The five Caption cells, smallest first - the single place the
        /// quarter/half/three-quarters/full family is spelled out.</summary>
        public static BlockCell[] Cells()
        {
            return new BlockCell[] { Micro, Num, Word, Big, Hero };
        }

        /// <summary>True only for the five Caption cells - what lets the mesh and a plate stroke
        /// trust SeamMinCell to survive every autofit byte. A cell outside the table gets the
        /// raw integer bevel and may bevel edges that read as welded.</summary>
        public static bool IsOnCellTable(int cell)
        {
            return cell == Micro.Cell || cell == Num.Cell || cell == Word.Cell || cell == Big.Cell || cell == Hero.Cell;
        }

        /// <summary>The ink a numeral is cut in on the given face: Text unless Ink holds up
        /// strictly better against it. Callers must not pass a translucent face.</summary>
        public static Color NumeralOn(Color face)
        {
            return WorstRatio(Text, face) >= WorstRatio(Ink, face) ? Text : Ink;
        }

        /// <summary>Contrast of what NumeralOn actually returns.</summary>
        public static float NumeralRatio(Color face)
        {
            return WorstRatio(NumeralOn(face), face);
        }

        /// <summary>The glyph's ink is judged opaque. A translucent face is composited over
        /// white and over black, and whichever of the two backdrops the glyph holds up worse
        /// against is returned - the floor of its quality everywhere it shows.</summary>
        public static float WorstRatio(Color ink, Color face)
        {
            Color solid = ink;
            solid.a = 1f;
            if (face.a >= 1f)
            {
                return HudContrast.Ratio(solid, face);
            }

            float onWhite = HudContrast.Ratio(solid, HudContrast.Over(face, Color.white));
            float onBlack = HudContrast.Ratio(solid, HudContrast.Over(face, Color.black));
            return Mathf.Min(onWhite, onBlack);
        }
    }
}
