using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    // Where on its layer's timeline each pose's moment is, read from the
    // layers and the weapon, never hard-coded here: a clip's length and peak
    // off the layer's For record, the stroke's peak off FireStroke.PeakSeconds,
    // and a raise off the weapon's SwapIn. The layers are read through
    // AnimShotLayers, so a moved or renamed one is an error to report.
    public static class AnimShotTimes
    {
        // The shortest SwapIn a raise is timed against.
        public const float MinPhaseSeconds = 0.01f;

        // Resolves one pose's time in seconds on the timeline its layer reads,
        // and says, in prose, what the number came from or why there isn't
        // one. A pose whose gun carries no clip is an error.
        public static bool TryResolve(AnimShotDef def, WeaponDef weapon, out float t, out string source, out string error)
        {
            t = 0;
            source = "";
            error = null;
            if (def == null)
            {
                error = "no pose";
                return false;
            }
            int gun = (int)def.Gun;
            switch (def.TimeKind)
            {
                case AnimShotTime.Clip:
                {
                    string owner = ClipOwner(def.Layer);
                    if (owner == null)
                    {
                        error = "the " + def.Layer + " layer has no clip to time";
                        return false;
                    }
                    float duration;
                    if (!ClipFloat(owner, gun, "Duration", out duration, out error)) return false;
                    t = def.Time;
                    if (!(t < duration))
                    {
                        error = "t " + t.ToString("F2", CultureInfo.InvariantCulture)
                            + " is past the end of the " + def.Gun + "'s clip ("
                            + duration.ToString("F2", CultureInfo.InvariantCulture) + " s)";
                        return false;
                    }
                    source = "clip time, of " + duration.ToString("F2", CultureInfo.InvariantCulture) + " s";
                    break;
                }
                case AnimShotTime.SwapInShare:
                {
                    if (weapon == null)
                    {
                        error = "no weapon definition for the " + def.Gun;
                        return false;
                    }
                    float swapIn = weapon.SwapIn > MinPhaseSeconds ? weapon.SwapIn : MinPhaseSeconds;
                    float share = Mathf.Clamp01(def.Time);
                    t = share * swapIn;
                    source = share.ToString("F2", CultureInfo.InvariantCulture) + " of SwapIn "
                        + swapIn.ToString("F3", CultureInfo.InvariantCulture) + " s";
                    break;
                }
                case AnimShotTime.StrokePeak:
                {
                    if (weapon == null)
                    {
                        error = "no weapon definition for the " + def.Gun;
                        return false;
                    }
                    object peak;
                    if (!AnimShotLayers.TryInvoke("FireStroke", "PeakSeconds",
                            new object[] { gun, weapon.SecondsPerShot }, out peak, out error)) return false;
                    t = peak is float ? (float)peak : 0;
                    if (!(t > 0))
                    {
                        error = "the " + def.Gun + " has no fire stroke (FireStroke.PeakSeconds is 0)";
                        return false;
                    }
                    source = "FireStroke.PeakSeconds at "
                        + weapon.SecondsPerShot.ToString("F3", CultureInfo.InvariantCulture) + " s a shot";
                    break;
                }
                case AnimShotTime.FlourishPeak:
                {
                    float rackAt;
                    float duration;
                    if (!ClipFloat("FirstDrawFlourish", gun, "PeakTime", out rackAt, out error)) return false;
                    if (!ClipFloat("FirstDrawFlourish", gun, "Duration", out duration, out error)) return false;
                    if (!(rackAt > 0) || !(rackAt < duration))
                    {
                        error = "the " + def.Gun + "'s rack peak "
                            + rackAt.ToString("F3", CultureInfo.InvariantCulture) + " is not inside its clip ("
                            + duration.ToString("F3", CultureInfo.InvariantCulture) + " s)";
                        return false;
                    }
                    t = rackAt;
                    source = "FirstDrawFlourish peak, of " + duration.ToString("F2", CultureInfo.InvariantCulture) + " s";
                    break;
                }
                case AnimShotTime.Code:
                    t = def.Time;
                    source = "the layer's code";
                    break;
                default:
                    error = "unknown time kind " + def.TimeKind;
                    return false;
            }
            if (float.IsNaN(t) || float.IsInfinity(t) || t < 0)
            {
                error = "the time is not a finite number of seconds (" + t.ToString(CultureInfo.InvariantCulture) + ")";
                return false;
            }
            return true;
        }

        // The layer that carries a timed clip's static table, or null for a
        // layer that has none.
        public static string ClipOwner(WeaponAnimLayer layer)
        {
            switch (layer)
            {
                case WeaponAnimLayer.Inspect: return "InspectClips";
                case WeaponAnimLayer.Flourish: return "FirstDrawFlourish";
                default: return null;
            }
        }

        // One float off a gun's clip record.
        static bool ClipFloat(string owner, int gun, string member, out float value, out string error)
        {
            value = 0;
            object record;
            if (!AnimShotLayers.TryInvoke(owner, "For", new object[] { gun }, out record, out error)) return false;
            if (record == null)
            {
                error = owner + ".For(" + (WeaponId)gun + ") has no clip";
                return false;
            }
            return AnimShotLayers.TryFloat(record, member, out value, out error);
        }
    }
}
