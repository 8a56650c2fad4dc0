using System.Globalization;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    // The gates a frame has to pass before the picture is cut, and the prose
    // for why one didn't. Busy says whether the body is at rest before a
    // pose's lead-in; Problem says whether the lead-in then took.
    public static class AnimShotRules
    {
        // An aim blend at or below this is not aimed.
        public const float AimedFrom = 0.02f;

        // Above this the gun is still coming up, and a sprint weight above it
        // is a sprint.
        public const float LoweredEpsilon = 0.0001f;

        // At or above this an empty gun's action is locked back.
        public const float LockedFrom = 0.999f;

        // Whether the frame is at rest.
        public static bool Quiet(AnimShotDef def, ref WeaponAnimFrame f, ref AnimOutput o)
        {
            return Busy(def, ref f, ref o) == null;
        }

        // Why the frame is not at rest, or null when it is: the right gun,
        // Ready, raised, not aimed, not sprinting, no grenade in the hand and
        // no layer drawing.
        public static string Busy(AnimShotDef def, ref WeaponAnimFrame f, ref AnimOutput o)
        {
            if (f.Self == null) return "no viewed body";
            if (!f.Self.Alive) return "dead";
            if (def != null && f.GunId != (int)def.Gun)
                return "the gun shown is " + GunName(f.GunId) + ", not the " + def.Gun;
            if (f.Phase != WeaponPhase.Ready) return "the weapon is " + f.Phase;
            if (f.Lowered > LoweredEpsilon) return "the gun is still coming up (lowered " + F3(f.Lowered) + ")";
            if (f.Ads > AimedFrom || f.Self.AdsBlend > AimedFrom) return "aimed";
            if (f.Sprinting || f.SprintWeight > LoweredEpsilon) return "sprinting";
            if (f.CookStart >= 0 || f.Cook > AimedFrom || f.ThrowArc > AimedFrom) return "a grenade is in the hand";
            if (!o.IsNeutral) return "a layer is still drawing (" + Outputs(ref o) + ")";
            return null;
        }

        // Whether a pose's own lead-in took: null when the frame shows the
        // pose's layer drawing, otherwise why not.
        public static string Problem(AnimShotDef def, ref WeaponAnimFrame f, ref AnimOutput o, bool taken)
        {
            if (def == null) return "no pose";
            if (!taken) return "the layers never took this pose's " + def.Layer + " request";
            if (f.GunId != (int)def.Gun)
                return "the gun shown is " + GunName(f.GunId) + ", the pose needs the " + def.Gun;
            if (!f.Paused)
                return "the world is not frozen (the pose would drift)";
            switch (def.Layer)
            {
                case WeaponAnimLayer.Inspect:
                    if (!o.HasRoot && !(o.Action > 0))
                        return "no inspect drawn (a rule of the layer refused it: "
                            + "not Ready, aimed, sprinting, cooking, busy, or INSPECT switched off)";
                    break;
                case WeaponAnimLayer.Draw:
                    if (!o.DrawSet || (o.DrawPos == Vector3.zero && o.DrawEuler == Vector3.zero))
                        return "no raise drawn";
                    break;
                case WeaponAnimLayer.FireStroke:
                    if (def.LeadIn == AnimShotLeadIn.EmptyMagazine)
                    {
                        if (!f.LastRound) return "the magazine is not empty (" + f.Rounds + " rounds)";
                        if (!(f.TodayResting >= LockedFrom))
                            return "the empty gun is not locked back (resting "
                                + f.TodayResting.ToString("F2", CultureInfo.InvariantCulture) + ")";
                    }
                    else if (!(o.Action > 0))
                        return "no stroke drawn (the action is home)";
                    break;
                case WeaponAnimLayer.Flourish:
                    if (o.IsNeutral) return "no rack drawn (a rule of the layer refused it, or the gun has no clip)";
                    break;
                case WeaponAnimLayer.Carry:
                    if (!f.Sprinting || f.SprintWeight < AnimShotTuning.SprintWeightMin)
                        return "not at a full sprint (sprint weight "
                            + f.SprintWeight.ToString("F2", CultureInfo.InvariantCulture) + ")";
                    if (!o.SprintSet) return "no carry pose drawn";
                    break;
                case WeaponAnimLayer.Tablet:
                    if (!(o.OffHand.Weight > 0)) return "no tablet in the off hand";
                    break;
                case WeaponAnimLayer.GrenadeParts:
                    if (!(f.CookStart >= 0)) return "no frag cooking";
                    if (f.Cook < AnimShotTuning.CookRaisedMin)
                        return "the off hand is not up (raise "
                            + f.Cook.ToString("F2", CultureInfo.InvariantCulture) + ")";
                    break;
                default:
                    return "the " + def.Layer + " layer has no pose check";
            }
            return null;
        }

        // What the frame actually read, for the reason strings.
        public static string Describe(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            return "frame phase " + f.Phase + " rounds " + f.Rounds
                + " ads " + F2(f.Ads) + " sprint_w " + F2(f.SprintWeight)
                + " cook " + F2(f.Cook) + " resting " + F2(f.TodayResting)
                + " lowered " + F3(f.Lowered) + " paused " + (f.Paused ? 1 : 0)
                + " output " + Outputs(ref o);
        }

        // The parts of an output that are not neutral, named.
        static string Outputs(ref AnimOutput o)
        {
            if (o.IsNeutral) return "neutral";
            var sb = new StringBuilder();
            if (o.HasRoot)
                sb.Append("root ").Append(V(o.RootPos)).Append('/').Append(V(o.RootEuler)).Append(' ');
            if (o.Action > 0) sb.Append("action ").Append(F3(o.Action)).Append(' ');
            if (o.RestingSet) sb.Append("resting ").Append(F2(o.Resting)).Append(' ');
            if (o.HandWeight > 0) sb.Append("hands ").Append(F2(o.HandWeight)).Append(' ');
            if (o.SprintSet) sb.Append("sprint_pose ");
            if (o.DrawSet) sb.Append("draw ").Append(V(o.DrawPos)).Append('/').Append(V(o.DrawEuler)).Append(' ');
            if (o.KnifeSet) sb.Append("knife ");
            if (o.OffHand.Weight > 0 || o.OffHand.Prop != null) sb.Append("off_hand ").Append(F2(o.OffHand.Weight)).Append(' ');
            return sb.ToString().TrimEnd();
        }

        // The weapon's name, or "none" outside the weapon ids.
        static string GunName(int gunId)
        {
            if (gunId < 0 || gunId >= 11) return "none";
            return ((WeaponId)gunId).ToString();
        }

        static string V(Vector3 v)
        {
            return "(" + F3(v.x) + "," + F3(v.y) + "," + F3(v.z) + ")";
        }

        static string F2(float v)
        {
            return v.ToString("F2", CultureInfo.InvariantCulture);
        }

        static string F3(float v)
        {
            return v.ToString("F3", CultureInfo.InvariantCulture);
        }
    }
}
