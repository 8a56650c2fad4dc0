using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>The low-ammo prompt's pure logic, shaped after LowHealthRules: which level a magazine is at,
    /// who may see it, and where the prompt sits. Warning states carry shape, text and blink, never colour alone.</summary>
    public static class LowAmmoRules
    {
        /// <summary>The prompt's steady alpha at Low.</summary>
        public const float LowAlpha = 0.85f;
        /// <summary>Gap between a reload hint's bind key and its words.</summary>
        public const float KeycapGap = 8f;
        /// <summary>Horizontal padding on each side of the plate.</summary>
        public const float PlatePadX = 10f;
        /// <summary>The width of the plate's end line.</summary>
        public const float PlateEndWidth = 6f;
        public const float StandingTargetReach = 250f;
        /// <summary>An ADS reticle's keep-out half-size in reference px from the centre.</summary>
        public static readonly Vector2 ViewmodelSightKeepOut = new Vector2(110f, 110f);
        /// <summary>The prompt's alpha at a level: steady at Low, blinking at Last and Empty.</summary>
        public static float PromptAlpha(LowAmmoLevel level, float seconds)
        {
            switch (level)
            {
                case LowAmmoLevel.Low: return LowAlpha;
                case LowAmmoLevel.Last:
                case LowAmmoLevel.Empty: return HudBlink.Alpha(HudBlink.KindFor(level), seconds);
                default: return 0f;
            }
        }

        /// <summary>The alpha from the shared live beat (HudBlink.Shared), so the bind key and its words pulse
        /// together.</summary>
        public static float PromptAlphaShared(LowAmmoLevel level)
        {
            switch (level)
            {
                case LowAmmoLevel.Low: return LowAlpha;
                case LowAmmoLevel.Last:
                case LowAmmoLevel.Empty: return HudBlink.Shared(HudBlink.KindFor(level));
                default: return 0f;
            }
        }

        /// <summary>The level for a magazine this frame; dead, melee, reloading or no magazine return None.
        /// A magazine at or below a quarter is Low, a single round left in a larger magazine is Last and an
        /// empty one is Empty.</summary>
        public static LowAmmoLevel LevelFor(int rounds, int magSize, int reserve, bool melee, bool reloading, bool alive)
        {
            if (!alive || melee || reloading || magSize <= 0)
            {
                return LowAmmoLevel.None;
            }
            if (rounds <= 0)
            {
                return LowAmmoLevel.Empty;
            }
            if (rounds == 1 && magSize > 1)
            {
                return LowAmmoLevel.Last;
            }
            return rounds <= magSize / 4 ? LowAmmoLevel.Low : LowAmmoLevel.None;
        }

        /// <summary>True when a single magazine is at or below its quarter.</summary>
        public static bool IsLow(int rounds, int magSize)
        {
            return rounds <= magSize / 4;
        }

        /// <summary>The prompt's words: RELOAD while a reserve makes reloading possible, otherwise LOW AMMO or
        /// NO AMMO; LAST ROUND either way.</summary>
        public static string TextFor(LowAmmoLevel level, bool hasReserve)
        {
            switch (level)
            {
                case LowAmmoLevel.Low: return hasReserve ? "RELOAD" : "LOW AMMO";
                case LowAmmoLevel.Last: return "LAST ROUND";
                case LowAmmoLevel.Empty: return hasReserve ? "RELOAD" : "NO AMMO";
                default: return "";
            }
        }

        /// <summary>Whether a change calls for a cue: only an escalation into Low or Last.</summary>
        public static bool ShouldCue(LowAmmoLevel previous, LowAmmoLevel now)
        {
            return (now == LowAmmoLevel.Low || now == LowAmmoLevel.Last) && now > previous;
        }

        /// <summary>When the bind key shows: only while a reserve exists, at Low and Empty. With no reserve the
        /// key does nothing and the caption alone can say so.</summary>
        public static bool ShowsKeycap(LowAmmoLevel level, bool hasReserve)
        {
            return hasReserve && (level == LowAmmoLevel.Low || level == LowAmmoLevel.Empty);
        }

        /// <summary>The bind key's offset: `(key + gap)/2` right of the centre and `(gap + ink)/2` below it when
        /// the key shows, both zero when there is no key.</summary>
        public static Vector2 PromptOffsets(float wordsInk, float keyWidth, float gap, bool key)
        {
            if (!key)
            {
                return Vector2.zero;
            }
            float ink = Mathf.Max(0f, wordsInk);
            float mark = Mathf.Max(0f, keyWidth);
            float g = Mathf.Max(0f, gap);
            return new Vector2((mark + g) * 0.5f, -(g + ink) * 0.5f);
        }

        /// <summary>The prompt's reading colour: Text while the bind key is armed at Low or Empty, the warning
        /// register otherwise.</summary>
        public static Color WordColour(LowAmmoLevel level, bool hasReserve)
        {
            return hasReserve && (level == LowAmmoLevel.Low || level == LowAmmoLevel.Empty) ? BlockStyle.Text : BlockStyle.DangerText;
        }

        /// <summary>The plate's horizontal span: PlatePadX outside the ink, which includes the bind key and gap
        /// while there is one, and the end line's width on the left.</summary>
        public static Vector2 PlateSpan(float wordsInk, float keyWidth, float gap, bool key)
        {
            float ink = Mathf.Max(0f, wordsInk);
            float half = (key ? Mathf.Max(0f, keyWidth) + Mathf.Max(0f, gap) + ink : ink) * 0.5f;
            return new Vector2(-half - PlatePadX - PlateEndWidth, half + PlatePadX);
        }

        /// <summary>When a teammate's name band is up, the plate yields to it.</summary>
        public static LowAmmoLevel ShownLevel(LowAmmoLevel level, bool teammateNameUp)
        {
            return teammateNameUp ? LowAmmoLevel.None : level;
        }

        /// <summary>The band the prompt's lines occupy, below the centre.</summary>
        public static HudBand PromptBand { get { return new HudBand(286f, 316f); } }
        /// <summary>The plate's footprint in the centre's local frame: the x span PlateSpan draws and the
        /// prompt band, grown a little on the right and at the bottom.</summary>
        public static Rect PlateFootprint(float wordsInk, float keyWidth, bool key)
        {
            Vector2 span = PlateSpan(wordsInk, keyWidth, KeycapGap, key);
            HudBand band = PromptBand;
            float bottom = 3f;
            return Rect.MinMaxRect(span.x, band.Top, span.y + bottom, band.Bottom + bottom);
        }
    }

    /// <summary>The health block's styling tuning: heights and gaps in reference px. Reset restores the
    /// defaults.</summary>
    public static class HealthBlockTuning
    {
        public static float BlockGap = 3f;
        public static float BlockHeight = 24f;
        public static float BlockDepth = 1f;
        public static float DeathFadeSeconds = 0.15f;
        /// <summary>The suffix lines' type size.</summary>
        public static float TagSize = 18f;
        public static float TagTracking = 3f;
        public static float ProtectedAlpha = 0.8f;
        public static float NoRegenAlpha = 0.62f;
        /// <summary>Horizontal padding around a suffix line's text, reference px.</summary>
        public static float TagPadX = 9f;
        /// <summary>On: a low numeral wears the Danger text register.</summary>
        public static bool NumeralDangerWhenLow = true;

        /// <summary>Restores every field to its default.</summary>
        public static void Reset()
        {
            BlockGap = 3f;
            BlockHeight = 24f;
            BlockDepth = 1f;
            DeathFadeSeconds = 0.15f;
            TagSize = 18f;
            TagTracking = 3f;
            ProtectedAlpha = 0.8f;
            NoRegenAlpha = 0.62f;
            TagPadX = 9f;
            NumeralDangerWhenLow = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Reset(); }
    }

    /// <summary>The readout's geometry: a 318x72 plate 12 in from the screen's left, the numeral in its own
    /// column, the blocks filling 129..306 with a gap between, and suffix tag backings above. Every extent is
    /// reference px.</summary>
    public static class HealthBlockLayout
    {
        public const float Width = 318f;
        public const float Height = 72f;
        public const float Inset = 12f;
        /// <summary>The numeral's column's width.</summary>
        public const float NumeralSlotWidth = 102f;
        public const float NumeralRightX = Inset + NumeralSlotWidth;
        /// <summary>The block row's vertical centre above the plate's bottom.</summary>
        public const float Middle = 36f;
        public const float BarX = 129f;
        public const float BarWidth = 177f;
        /// <summary>A suffix line's backing, reference px: its height, its gap from the backing beside it, and
        /// its bottom's height above the plate's bottom.</summary>
        public const float TagHeight = 22f;
        public const float TagGap = 6f;
        public const float TagBottom = 78f;

        /// <summary>A tag's backing height for a font size: TagHeight scaled with the font against TagSize,
        /// rounded up and never below TagHeight.</summary>
        public static float TagHeightFor(float fontSize)
        {
            float size = HealthBlockTuning.TagSize > 0f ? HealthBlockTuning.TagSize : 18f;
            return Mathf.Max(TagHeight, Mathf.Ceil(fontSize * TagHeight / size - 0.001f));
        }

        /// <summary>The numeral's ink height, from BlockStyle.Num.</summary>
        public static float NumeralHeight { get { return BlockStyle.Num.GlyphHeight; } }
        /// <summary>The numeral's bottom above the plate's bottom, centred on Middle.</summary>
        public static float NumeralBottom { get { return Middle - NumeralHeight * 0.5f; }  }
        public static float BlockBottom { get { return Middle - HealthBlockTuning.BlockHeight * 0.5f; } }

        /// <summary>A block's width for a block count: `floor((177 - (blocks - 1) * gap) / blocks)` reference px,
        /// never below 1.</summary>
        public static float BlockWidth(int blocks)
        {
            if (blocks <= 0)
            {
                return 0f;
            }
            float width = Mathf.Floor((BarWidth - (blocks - 1) * HealthBlockTuning.BlockGap) / blocks);
            return width > 1f ? width : 1f;
        }
        public static float BlockX(int i, int blocks) { return i * (BlockWidth(blocks) + HealthBlockTuning.BlockGap); }
        /// <summary>The extent the blocks actually draw: the floored widths and gaps, which may end short of the bar's 177.</summary>
        public static float DrawnBarWidth(int blocks)
        {
            if (blocks <= 0)
            {
                return 0f;
            }
            return blocks * BlockWidth(blocks) + (blocks - 1) * HealthBlockTuning.BlockGap;
        }
    }

    /// <summary>The pulse clock: a phase in [0,1) advanced at the beat rate for a severity, reset to 0 while
    /// there is none.</summary>
    public struct HeartbeatClock
    {
        public float Phase;

        /// <summary>Advances the phase by dt at the severity's beat rate.</summary>
        public void Advance(float dt, float severity)
        {
            if (!(severity > 0f))
            {
                Phase = 0f;
                return;
            }
            Phase += Mathf.Max(0f, dt) * HealthBlockRules.BeatHz(severity);
            Phase -= Mathf.Floor(Phase);
        }
    }

    /// <summary>Health block colour, motion and suffix-line rules as pure functions, so the colour and pulse
    /// rules have a test.</summary>
    public static class HealthBlockRules
    {
        public const float ChipShade = 0.5f;

        /// <summary>One block's lit face: the health face, or the danger face when low.</summary>
        public static Color LitFace(bool low) { return low ? BlockStyle.Danger.Face : BlockStyle.Health.Face; }
        /// <summary>An unfilled block's face.</summary>
        public static Color EmptyFace { get { return BlockStyle.EmptyBlock; } }
        /// <summary>A block's ghost fill, the same at every level.</summary>
        public static Color ChipFaceFor(bool low) { return ChipGhost; }

        /// <summary>The ghost fill: 0.62 of Text over 0.38 of the slate plate, opaque.</summary>
        private static Color GhostOverSlate()
        {
            Color slate = BlockStyle.Slate.Face;
            Color plate = slate * slate.a;
            plate.a = 1f;
            const float a = 0.62f;
            Color ghost = BlockStyle.Text * a + plate * (1f - a);
            ghost.a = 1f;
            return ghost;
        }

        /// <summary>The ghost fill, resolved once.</summary>
        public static readonly Color ChipGhost = GhostOverSlate();

        /// <summary>One block's ghost fill.</summary>
        public static Color ChipFace { get { return ChipFaceFor(false); } }

        /// <summary>The heartbeat cue's health line for a max health: GameAudio's setting, or the fixed 30 when
        /// no GameAudio lives.</summary>
        public static float HeartbeatLine(float maxHealth)
        {
            float below = GameAudio.Instance != null ? GameAudio.Instance.HeartbeatBelowHealth : LowHealthRules.Threshold;
            return GameAudio.HeartbeatLine(below, maxHealth > 0f ? maxHealth : 100f);
        }

        /// <summary>How hard the low-health cue is running, 0 at rest up to 1 at empty, through
        /// LowHealthRules.Severity against the heartbeat line.</summary>
        public static float Severity(in HudReadout r)
        {
            if (!r.Valid)
            {
                return 0f;
            }
            return LowHealthRules.Severity(r.Health, r.Alive, HeartbeatLine(r.MaxHealth));
        }

        /// <summary>Whether the low-health cue is on.</summary>
        public static bool Low(in HudReadout r) { return Severity(in r) > 0f; }

        /// <summary>The beat rate in Hz at a cue severity, through UiMotion's rate ceiling.</summary>
        public static float BeatHz(float severity)
        {
            return UiMotion.ClampHz(LowHealthRules.BeatsPerMinute(severity) / 60f);
        }

        /// <summary>The block's beat scale: a cosine across one cycle between UiMotion.PulseRecipe.ScaleTo at
        /// the cycle's ends and 1 at its middle.</summary>
        public static float PulseScale(float phase)
        {
            float to = UiMotion.PulseRecipe.ScaleTo;
            float t = phase - Mathf.Floor(phase);
            float beat = 0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * t);
            return 1f + (to - 1f) * beat;
        }

        /// <summary>The beat the panel shows, held at full size under reduced motion.</summary>
        public static float PulseScaleLive(float phase) { return UiMotion.Still ? 1f : PulseScale(phase); }

        /// <summary>The suffix line the state calls for, if any: PROTECTED while protection is left, NO REGEN
        /// while regen is off; none when invalid, dead or in hardcore.</summary>
        public static HealthTag TagFor(in HudReadout r)
        {
            if (!r.Valid || !r.Alive || r.Hardcore)
            {
                return HealthTag.None;
            }
            if (r.ProtectedLeft > 0f)
            {
                return HealthTag.Protected;
            }
            return r.RegenOn ? HealthTag.None : HealthTag.NoRegen;
        }

        /// <summary>A line's alpha: the protection line fades with the protection left, the regen line stays
        /// solid.</summary>
        public static float TagAlpha(in HudReadout r, HealthTag tag)
        {
            if (tag == HealthTag.Protected)
            {
                return Mathf.Clamp01(r.ProtectedLeft);
            }
            return tag == HealthTag.NoRegen ? 1f : 0f;
        }

        public static string TagText(HealthTag tag)
        {
            switch (tag)
            {
                case HealthTag.Protected: return "PROTECTED";
                case HealthTag.NoRegen: return "NO REGEN";
                default: return "";
            }
        }
        /// <summary>The suffix lines' colour: Text at the protected or the no-regen alpha.</summary>
        public static Color TagColour(HealthTag tag)
        {
            Color c = BlockStyle.Text;
            c.a = tag == HealthTag.Protected ? HealthBlockTuning.ProtectedAlpha : HealthBlockTuning.NoRegenAlpha;
            return c;
        }

        /// <summary>The plate's swatch: the slate backing, with a danger-red lip while low.</summary>
        public static BlockSwatch PlateSwatch(bool low)
        {
            BlockSwatch swatch = BlockStyle.Slate;
            if (!low)
            {
                return swatch;
            }
            Color lip = BlockStyle.Danger.Face;
            lip.a = 0.95f;
            swatch.Lip = lip;
            return swatch;
        }

        /// <summary>The numeral's colour: Text at rest, the warning register while low when that is on, so the
        /// signal never carries red alone.</summary>
        public static Color NumeralColour(bool low)
        {
            return low && HealthBlockTuning.NumeralDangerWhenLow ? BlockStyle.DangerText : BlockStyle.Text;
        }
    }
}
