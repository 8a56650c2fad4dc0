using System;
using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The medal rules as pure decisions: which bits one kill earns, the
    /// tunable thresholds behind them, and the caption text a set of bits makes.
    /// The thresholds are static fields, so they last for the whole session and
    /// <see cref="Reset"/> puts them back to their defaults.
    /// </summary>
    public static class MedalRules
    {
        /// <summary>How many <see cref="MedalId"/> values exist; <c>(1 &lt;&lt; Count) - 1</c> is the full set.</summary>
        public static readonly int Count = Enum.GetValues(typeof(MedalId)).Length;

        public const float DefaultLongshotMetres = 30f;
        public const float DefaultPointBlankMetres = 2.5f;
        public const int DefaultBuzzkillStreak = 3;
        public const float DefaultCloseCallShare = 0.25f;

        public static float LongshotMetres = DefaultLongshotMetres;
        public static float PointBlankMetres = DefaultPointBlankMetres;
        public static int BuzzkillStreak = DefaultBuzzkillStreak;
        public static float CloseCallShare = DefaultCloseCallShare;

        /// <summary>Puts every threshold back to its default.</summary>
        public static void Reset()
        {
            LongshotMetres = DefaultLongshotMetres;
            PointBlankMetres = DefaultPointBlankMetres;
            BuzzkillStreak = DefaultBuzzkillStreak;
            CloseCallShare = DefaultCloseCallShare;
        }

        // ---- identity ------------------------------------------------------

        public static bool IsDefined(int id)
        {
            return id >= 0 && id < Count;
        }

        public static int Bit(MedalId medal)
        {
            int i = (int)medal;
            return i < 0 || i >= 31 ? 0 : 1 << i;
        }

        /// <summary>The word a medal is shown as.</summary>
        public static string Word(MedalId medal)
        {
            int i = (int)medal;
            return i < 0 || i >= Words.Length ? string.Empty : Words[i];
        }

        /// <summary>The pictogram each medal owns — the mortar and the strike have their own shapes, anything without one is the plain medal.</summary>
        public static BlockIcon Emblem(MedalId medal)
        {
            switch (medal)
            {
                case MedalId.MortarKill: return BlockIcon.Mortar;
                case MedalId.AirstrikeKill: return BlockIcon.Airstrike;
                default:
                    return (int)medal >= 0 && (int)medal <= 9
                        ? BlockIcons.Emblem((BlockMedal)medal)
                        : BlockIcon.Medal;
            }
        }

        /// <summary>The "read this one" tier: rare, or the end of someone's run.</summary>
        public static bool IsRare(MedalId medal)
        {
            return medal == MedalId.Revenge
                || medal == MedalId.Buzzkill
                || medal == MedalId.FirstBlood;
        }

        // ---- per-medal scalars ----------------------------------------------

        /// <summary>One of the two gun slots.</summary>
        public static bool IsGunSlot(int slot)
        {
            return slot == 0 || slot == 1;
        }

        /// <summary>A head hit, unless it came from slot -2 or a killstreak tag.</summary>
        public static bool IsHeadshot(int slot, bool headshot)
        {
            return headshot && slot != -2 && !Killstreaks.IsStreakTag(slot);
        }

        /// <summary>A gun, and the victim at least this far away.</summary>
        public static bool IsLongshot(int slot, float flatMetres)
        {
            return IsGunSlot(slot) && flatMetres >= LongshotMetres;
        }

        /// <summary>A gun, and the victim this close.</summary>
        public static bool IsPointBlank(int slot, float flatMetres)
        {
            return IsGunSlot(slot) && flatMetres <= PointBlankMetres;
        }

        /// <summary>
        /// Still standing, with health at or below <see cref="CloseCallShare"/>
        /// of the tank. A <paramref name="maxHealth"/> that isn't positive
        /// falls back to 100.
        /// </summary>
        public static bool IsCloseCall(bool alive, float health, float maxHealth)
        {
            if (!alive || health <= 0f)
                return false;
            float full = maxHealth > 0f ? maxHealth : 100f;
            return health <= full * CloseCallShare;
        }

        /// <summary>Killing someone who was racking up a streak.</summary>
        public static bool IsBuzzkill(int victimStreak)
        {
            return victimStreak >= BuzzkillStreak;
        }

        /// <summary>Straight-line distance across the floor. Height is left out.</summary>
        public static float FlatMetres(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // ---- the whole evaluation, as one pure call --------------------------

        /// <summary>
        /// The bits one kill earns. Nothing is earned on the range, for a
        /// team-kill or for a self-kill.
        /// </summary>
        public static int Evaluate(in MedalKillFacts f)
        {
            if (f.IsRange || f.TeamKill || f.Suicide)
                return 0;

            int bits = 0;

            // Aim at what you killed with.
            if (IsHeadshot(f.Slot, f.Headshot))
                bits |= Bit(MedalId.Headshot);
            if (IsLongshot(f.Slot, f.FlatMetres))
                bits |= Bit(MedalId.Longshot);
            if (IsPointBlank(f.Slot, f.FlatMetres))
                bits |= Bit(MedalId.PointBlank);

            // How you got there.
            if (f.Slot == 2)
                bits |= Bit(MedalId.Melee);
            if (f.Slot == -2)
                bits |= Bit(MedalId.Fragged);
            if (f.Slot == -5)
                bits |= Bit(MedalId.MortarKill);
            if (f.Slot == -6)
                bits |= Bit(MedalId.AirstrikeKill);

            // The map and the match.
            if (f.KilledMyKiller)
                bits |= Bit(MedalId.Revenge);
            if (IsBuzzkill(f.VictimStreak))
                bits |= Bit(MedalId.Buzzkill);
            if (f.FirstOfMatch)
                bits |= Bit(MedalId.FirstBlood);

            // About you, not about the kill.
            if (!f.LocalAlive)
                bits |= Bit(MedalId.Afterlife);
            else if (IsCloseCall(true, f.LocalHealth, f.LocalMaxHealth))
                bits |= Bit(MedalId.CloseCall);

            return bits;
        }

        /// <summary>How many bits a mask holds.</summary>
        public static int CountBits(int bits)
        {
            int n = 0;
            uint u = (uint)bits;
            while (u != 0)
            {
                u &= u - 1; // clear the lowest set bit
                n++;
            }
            return n;
        }

        /// <summary>
        /// Which medal a mask is about, for a caption that names its best one:
        /// the <paramref name="i"/>-th set bit in <see cref="ShowOrder"/>. False
        /// past the last set bit.
        /// </summary>
        public static bool NthOf(int bits, int i, out MedalId medal)
        {
            medal = MedalId.Headshot;
            if (i < 0 || bits == 0)
                return false;
            int seen = 0;
            for (int k = 0; k < ShowOrder.Length; k++)
            {
                if ((bits & Bit(ShowOrder[k])) == 0)
                    continue;
                if (seen == i)
                {
                    medal = ShowOrder[k];
                    return true;
                }
                seen++;
            }
            return false;
        }

        // ---- the caption ------------------------------------------------------

        /// <summary>Goes between the words of a caption.</summary>
        public static readonly string CaptionSeparator = " · ";

        /// <summary>
        /// Build a kill caption into <paramref name="sb"/> (which you clear first):
        /// "HEADSHOT · LONGSHOT N M · REVENGE". Appends nothing if
        /// <paramref name="award"/> has no bits. Returns how many words it wrote.
        /// </summary>
        public static int AppendCaption(StringBuilder sb, in MedalAward award)
        {
            if (sb == null)
                return 0;
            int wrote = 0;
            for (int i = 0; i < ShowOrder.Length; i++)
            {
                MedalId medal = ShowOrder[i];
                if ((award.Bits & Bit(medal)) == 0)
                    continue;
                if (wrote > 0)
                    sb.Append(CaptionSeparator);
                sb.Append(Word(medal));
                // The one number that's worth the ink: how far it went.
                if (medal == MedalId.Longshot && award.Metres >= 0f
                    && award.Metres < MaxPrintableMetres)
                {
                    sb.Append(' ');
                    AppendWhole(sb, (int)Math.Floor(award.Metres));
                    sb.Append(" M");
                }
                wrote++;
            }
            return wrote;
        }

        // Hand-rolled integer formatting, so no culture is involved.
        private const float MaxPrintableMetres = 100000f;

        private static void AppendWhole(StringBuilder sb, int v)
        {
            if (v < 0)
                v = 0;
            int divisor = 1;
            while (v / divisor >= 10)
                divisor *= 10; // leading digit found without floats
            while (divisor > 0)
            {
                sb.Append((char)('0' + (v / divisor) % 10));
                divisor /= 10;
            }
        }

        /// <summary>
        /// The medals in the order captions list them.
        /// </summary>
        public static readonly MedalId[] ShowOrder = new MedalId[]
        {
            MedalId.Headshot,
            MedalId.Longshot,
            MedalId.PointBlank,
            MedalId.Melee,
            MedalId.Fragged,
            MedalId.MortarKill,
            MedalId.AirstrikeKill,
            MedalId.CloseCall,
            MedalId.Afterlife,
            MedalId.Revenge,
            MedalId.Buzzkill,
            MedalId.FirstBlood,
        };

        // --- spellings ---------------------------------------------------------

        private static readonly string[] Words = new string[]
        {
            "HEADSHOT",       // Headshot
            "LONGSHOT",       // Longshot
            "POINT BLANK",    // PointBlank
            "MELEE",          // Melee
            "FRAGGED",        // Fragged
            "REVENGE",        // Revenge
            "BUZZKILL",       // Buzzkill
            "FIRST BLOOD",    // FirstBlood
            "AFTERLIFE",      // Afterlife
            "CLOSE CALL",     // CloseCall
            "MORTAR KILL",    // MortarKill
            "AIRSTRIKE KILL",  // AirstrikeKill
        };
    }
}
