using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    // The poses the animation-shot mode can freeze: a real gun, held in a real
    // layer, at one moment of that layer. This class only names the moments
    // and says how each one is timed (AnimShotTimes reads the numbers); it
    // knows nothing of how the frame is taken, so a pose can be added beside
    // the others without learning the runner first.
    public static class AnimShotPoses
    {
        // "all" in an argument names every pose, in the canonical order below.
        public const string AllWord = "all";

        // A raise is shot at this share of the weapon's own SwapIn.
        public const float RaiseShare = 0.25f;

        // The cook's moment in the grenade layer's own code, the pin leaving.
        public const float PinLeavingCode = 0.06f;

        // The tablet's moment in its layer's code, settled in the off hand.
        public const float UavHoldCode = 0.28f;

        // The carry's moment: the stride centred.
        public const float StrideCentredSteps = 0f;

        // How long after the last round the locked-back slide is shot.
        public const float LockSettledSeconds = 0.25f;

        static AnimShotDef P(int number, string name, string classWord,
            int classIndex, int slot, WeaponId gun, WeaponAnimLayer layer,
            AnimShotTime kind, float time, AnimShotLeadIn leadIn, string about)
        {
            return new AnimShotDef
            {
                Number = number, Name = name, ClassWord = classWord,
                ClassIndex = classIndex, Slot = slot, Gun = gun, Layer = layer,
                TimeKind = kind, Time = time, LeadIn = leadIn, About = about,
            };
        }

        // The poses, in their canonical order, each with its file-name number.
        // Resolve always hands them back in this order.
        public static readonly AnimShotDef[] All =
        {
            P( 1, "ak-inspect-right-flank",
                "assault", 0, 0, WeaponId.Ak47,
                WeaponAnimLayer.Inspect, AnimShotTime.Clip, 0.62f, AnimShotLeadIn.None,
                "AK inspect t 0.62: the right flank, the charging handle in view"),
            P( 2, "ak-inspect-left-flank",
                "assault", 0, 0, WeaponId.Ak47,
                WeaponAnimLayer.Inspect, AnimShotTime.Clip, 1.85f, AnimShotLeadIn.None,
                "AK inspect t 1.85: the left flank, the palm tap"),
            P( 6, "ak-raise",
                "assault", 0, 0, WeaponId.Ak47,
                WeaponAnimLayer.Draw, AnimShotTime.SwapInShare, RaiseShare, AnimShotLeadIn.None,
                "AK raise, mid-way up (a quarter of SwapIn: see the class summary)"),
            P(10, "ak-first-draw-rack",
                "assault", 0, 0, WeaponId.Ak47,
                WeaponAnimLayer.Flourish, AnimShotTime.FlourishPeak, 0, AnimShotLeadIn.None,
                "AK first-draw rack, the handle at the back of its stroke"),
            P(13, "uav-tablet-hold",
                "assault", 0, 0, WeaponId.Ak47,
                WeaponAnimLayer.Tablet, AnimShotTime.Code, UavHoldCode, AnimShotLeadIn.None,
                "UAV tablet at hold in the off hand, the AK dipped"),
            P( 4, "knife-inspect-flip",
                "assault", 0, 2, WeaponId.Knife,
                WeaponAnimLayer.Inspect, AnimShotTime.Clip, 0.35f, AnimShotLeadIn.None,
                "knife inspect t 0.35, mid-flip"),
            P( 3, "glock-inspect-press-check",
                "assault", 0, 1, WeaponId.Glock,
                WeaponAnimLayer.Inspect, AnimShotTime.Clip, 0.55f, AnimShotLeadIn.None,
                "Glock inspect t 0.55, the press check"),
            P( 7, "glock-raise",
                "assault", 0, 1, WeaponId.Glock,
                WeaponAnimLayer.Draw, AnimShotTime.SwapInShare, RaiseShare, AnimShotLeadIn.None,
                "Glock raise, mid-way up (a quarter of SwapIn)"),
            P( 8, "glock-stroke-peak",
                "assault", 0, 1, WeaponId.Glock,
                WeaponAnimLayer.FireStroke, AnimShotTime.StrokePeak, 0, AnimShotLeadIn.None,
                "Glock fire stroke at its peak, the slide all the way back"),
            P(12, "glock-sprint-high-ready",
                "assault", 0, 1, WeaponId.Glock,
                WeaponAnimLayer.Carry, AnimShotTime.Code, StrideCentredSteps, AnimShotLeadIn.Sprint,
                "Glock sprint, the high ready, the stride centred"),
            P(14, "frag-cook-pin-leaving",
                "assault", 0, 0, WeaponId.Ak47,
                WeaponAnimLayer.GrenadeParts, AnimShotTime.Code, PinLeavingCode, AnimShotLeadIn.Cook,
                "frag cook with the pin leaving, the AK in the gun hand"),
            P( 9, "deagle-locked-back",
                "recon", 5, 1, WeaponId.DesertEagle,
                WeaponAnimLayer.FireStroke, AnimShotTime.Code, LockSettledSeconds, AnimShotLeadIn.EmptyMagazine,
                "Desert Eagle after its last round, the slide locked back"),
            P( 5, "m870-inspect",
                "cqb", 6, 0, WeaponId.Shotgun,
                WeaponAnimLayer.Inspect, AnimShotTime.Clip, 1.0f, AnimShotLeadIn.None,
                "M870 inspect t 1.0"),
            P(11, "mp5-first-draw-slap",
                "rush", 2, 0, WeaponId.Mp5,
                WeaponAnimLayer.Flourish, AnimShotTime.FlourishPeak, 0, AnimShotLeadIn.None,
                "MP5 first-draw rack at the slap"),
        };

        // Resolves one token: its file-name number, or its name.
        public static AnimShotDef Find(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            string name = token.Trim().ToLowerInvariant();
            int number;
            bool isNumber = int.TryParse(
                name, NumberStyles.None, CultureInfo.InvariantCulture, out number);
            for (int i = 0; i < All.Length; i++)
            {
                if (isNumber ? All[i].Number == number : All[i].Name == name) return All[i];
            }
            return null;
        }

        // Resolves "all", numbers, ranges and names, mixed and repeated freely:
        // "ak-raise,glock-raise" and "6-7" are the same, and "1" and
        // "ak-inspect-right-flank" are the same. The result is in All's order
        // whatever the argument's was, and a token that names nothing is the
        // error, with the list spelled out.
        //
        // When `named` is given, every pose a name, a number or a range asked
        // for is recorded there ("all" records nothing), including one already
        // in the list.
        public static List<AnimShotDef> Resolve(string list, HashSet<AnimShotDef> named, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(list) || list.Trim().Length == 0)
            {
                error = "no pose named";
                return null;
            }
            var picked = new HashSet<AnimShotDef>();
            foreach (string raw in list.Split(','))
            {
                string token = raw.Trim().ToLowerInvariant();
                if (token.Length == 0)
                {
                    error = "an empty name in '" + list + "'";
                    return null;
                }
                if (token == AllWord)
                {
                    for (int i = 0; i < All.Length; i++) picked.Add(All[i]);
                    continue;
                }
                int lo, hi;
                if (TryRange(token, out lo, out hi))
                {
                    if (lo > hi)
                    {
                        error = "the range " + token + " runs backwards";
                        return null;
                    }
                    for (int n = lo; n <= hi; n++)
                    {
                        AnimShotDef p = Find(n.ToString(CultureInfo.InvariantCulture));
                        if (p == null)
                        {
                            error = "unknown pose " + n + " (in " + token + "): the poses are 1 to " + All.Length;
                            return null;
                        }
                        picked.Add(p);
                        if (named != null) named.Add(p);
                    }
                    continue;
                }
                AnimShotDef one = Find(token);
                if (one == null)
                {
                    error = "unknown pose '" + token + "': the poses are 1 to " + All.Length
                        + " or " + NameList();
                    return null;
                }
                picked.Add(one);
                if (named != null) named.Add(one);
            }
            var ordered = new List<AnimShotDef>(picked.Count);
            for (int i = 0; i < All.Length; i++)
            {
                if (picked.Contains(All[i])) ordered.Add(All[i]);
            }
            return ordered;
        }

        // "1-3": two non-negative numbers around a single dash, and nothing
        // else that a pose name could legitimately be.
        public static bool TryRange(string token, out int lo, out int hi)
        {
            lo = hi = 0;
            int dash = token.IndexOf('-');
            if (dash <= 0 || dash == token.Length - 1) return false;
            return int.TryParse(token.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out lo)
                && int.TryParse(token.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out hi);
        }

        static string NameList()
        {
            var names = new StringBuilder();
            for (int i = 0; i < All.Length; i++) names.Append(i == 0 ? "" : ", ").Append(All[i].Name);
            return names.ToString();
        }
    }
}
