/*
 * Holds a fixed table of keyframed reload animations, one recipe per weapon, and samples them by
 * normalized time. For picks a recipe by using the weapon id's numeric value as an array index.
 * TrackFor picks the track for a shell stage, or for an empty or tactical reload. Evaluate blends
 * the two keys around a time in 0..1 into a pose sample, and CuesCrossed reports the event cues
 * passed between two times. The table is built once during static initialization by the Build
 * methods, which assemble keys through small helpers that fill in hand, magazine and action
 * offsets. No per-reload state is kept here; the caller holds the time.
 */
using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// Every recipe lives once in Table and is shared. For returns the same ReloadRecipe reference
    /// on each call, so a caller that edits a recipe or one of its tracks changes it for every
    /// later caller. The extension helpers (Awp, M870, RifleHand, Smg and the rest) are private and
    /// are used only while building the table.
    /// </summary>
    public static class ReloadRecipes
    {
        /// <summary>
        /// Full backward travel of the bolt knob along -Z at action 1. AwpKnobAt scales it by the
        /// action channel. Action 0.03, as on the Empty track's first lifted key, moves the knob
        /// back 0.00228, and action 1 moves it the full 0.07594.
        /// </summary>
        private const float AwpBoltThrow = 0.07594f;
        /// <summary>
        /// Lift angle in degrees that Awp writes to ActionEuler.Z and that AwpKnobAt turns the knob
        /// through. The Empty track holds it from 0.09 to 0.90 and uses 0 on the keys just outside
        /// that span. The turn is therefore blended in over 0.05 to 0.09 and out over 0.90 to 0.94.
        /// </summary>
        private const float AwpLiftDegrees = 35f;
        /// <summary>
        /// One constant feeds both the recipe's MagTravel and AwpSupportAt's downward shift of the
        /// mag-holding hand, so changing it moves both together. At mag 1 the hand drops 0.036
        /// along -Y, the same axis as the recipe's MagOutDir.
        /// </summary>
        private const float AwpMagDrop = 0.036f;

        /// <summary>
        /// Built once when the class is first used. Static initializers run in textual order and
        /// this is the only static field with an initializer, so BuildTable sees only the constants
        /// and the getter properties below. Entries are found by position, so their order has to
        /// follow the numeric values of WeaponId.
        /// </summary>
        private static readonly ReloadRecipe[] Table = BuildTable();

        /// <summary>
        /// Returns null when the id's numeric value falls outside Table or lands on its trailing
        /// null entry.
        /// </summary>
        public static ReloadRecipe For(WeaponId id) { return Lookup(id); }

        /// <summary>
        /// Picks which track of a recipe plays for a stage. The four shell stages map straight to
        /// the shell tracks and ignore wasEmpty. Every other stage value picks Empty when wasEmpty
        /// is true and Tactical otherwise. A null recipe yields null, which Evaluate answers with a
        /// default sample and CuesCrossed with zero cues.
        /// </summary>
        public static ReloadTrack TrackFor(ReloadRecipe recipe, bool wasEmpty, ReloadStage stage)
        {
            if (recipe == null) { return null; }
            switch (stage)
            {
                // Only BuildM870 fills the shell tracks, and it leaves Tactical and Empty unset.
                // Asking a magazine weapon for a shell stage, or the shotgun for any other stage,
                // therefore returns whatever ReloadRecipe holds in those fields by default.
                case ReloadStage.Open: return recipe.ShellOpen;
                case ReloadStage.Insert: return recipe.ShellInsert;
                case ReloadStage.Close: return recipe.ShellClose;
                case ReloadStage.Pump: return recipe.ShellPump;
                default: return wasEmpty ? recipe.Empty : recipe.Tactical;
            }
        }

        /// <summary>
        /// Samples a track at normalized time t01 by blending linearly between the two keys around
        /// it. Keys must be sorted by ascending T for the search to work, and every track built
        /// here starts at 0 and ends at 1. Before the first key or after the last, the nearest end
        /// key is returned unchanged.
        /// </summary>
        public static ReloadSample Evaluate(ReloadTrack track, float t01)
        {
            ReloadSample result = new ReloadSample();
            // A missing track, or one with no keys, gives a freshly constructed ReloadSample with
            // its default values, so a caller can sample without checking for null first.
            if (track == null || track.Keys == null || track.Keys.Length == 0) { return result; }
            // Clamping keeps an overshooting time, say 1.02 on a last frame, on the final key
            // instead of extrapolating past it.
            if (t01 < 0f) { t01 = 0f; }
            if (t01 > 1f) { t01 = 1f; }

            ReloadKey[] keys = track.Keys;
            // A single-key track, or a time at or before the first key, returns that key as it is.
            // With t01 = 0 on any track here, that is its Rest, RestActionOpen or carry key.
            if (keys.Length == 1 || t01 <= keys[0].T) { return SampleOf(keys[0]); }
            // At or after the last key the last key is returned. The search below is therefore
            // reached only when keys[0].T < t01 < last T, and it stops at an index with a key on
            // each side.
            if (t01 >= keys[keys.Length - 1].T) { return SampleOf(keys[keys.Length - 1]); }

            int index = 1;
            // Linear search for the first key whose T is not below t01. Example on the Awp
            // Tactical track at t01 = 0.12: the keys at 0.08 and 0.16 surround it. The loop stops
            // at index 2, so a is the 0.08 key and b is the 0.16 key.
            while (index < keys.Length && keys[index].T < t01) { index++; }
            ReloadKey a = keys[index - 1], b = keys[index];
            float span = b.T - a.T;
            // Fraction of the way from a to b; for the example, u = (0.12 - 0.08) / 0.08 = 0.5.
            // The 1e-6 guard keeps u finite when two neighbouring keys sit almost on the same
            // time, and then a's values are used.
            float u = span > 1e-6f ? (t01 - a.T) / span : 0f;
            // Vector3.Lerp gives a + (b - a) * u per component, so positions move in straight
            // lines between keys.
            result.GunPos = Vector3.Lerp(a.GunPos, b.GunPos, u);
            result.GunEuler = Vector3.Lerp(a.GunEuler, b.GunEuler, u);
            result.MagEuler = Vector3.Lerp(a.MagEuler, b.MagEuler, u);
            // Scalar channels blend the same way. With u = 0.5 in the Awp example, Hand = 0.50 +
            // (0.95 - 0.50) * 0.5 = 0.725, while Mag and Action stay 0. Angles in GunEuler,
            // MagEuler and ActionEuler are blended per component as plain numbers. A pitch jump
            // such as -28 to 7 on the Glock is therefore swept linearly across its 0.01 span.
            result.Mag = a.Mag + (b.Mag - a.Mag) * u;
            result.Action = a.Action + (b.Action - a.Action) * u;
            result.Hand = a.Hand + (b.Hand - a.Hand) * u;
            result.HandPos = Vector3.Lerp(a.HandPos, b.HandPos, u);
            result.MagPos = Vector3.Lerp(a.MagPos, b.MagPos, u);
            result.RightHandPos = Vector3.Lerp(a.RightHandPos, b.RightHandPos, u);
            result.ActionEuler = Vector3.Lerp(a.ActionEuler, b.ActionEuler, u);
            return result;
        }

        /// <summary>
        /// Writes into the caller's buffer every cue whose time lies in the window (fromT, toT] and
        /// returns how many it wrote. A cue at exactly fromT is skipped and one at exactly toT
        /// counts. Back-to-back windows such as (0.10, 0.18] and then (0.18, 0.26] therefore report
        /// a cue at 0.18 once. Cues come out in array order, not sorted by time.
        /// </summary>
        public static int CuesCrossed(ReloadTrack track, float fromT, float toT, ReloadCue[] into)
        {
            // A null track, cue list or buffer reports nothing. A zero-length buffer also returns
            // 0, because the first matching cue hits the capacity check.
            if (track == null || track.Cues == null || into == null) { return 0; }
            int found = 0;
            for (int index = 0; index < track.Cues.Length; index++)
            {
                float t = track.Cues[index].T;
                // When toT is not above fromT no cue passes, so a window that runs backwards
                // returns 0. A cue placed at 0 could never be reported for a window starting at 0;
                // none of the tracks here put one there.
                if (t <= fromT || t > toT) { continue; }
                // Once the buffer is full, the remaining matches are dropped and the count stops
                // at the buffer length. Example: Awp Empty over (0.10, 0.30] matches ActionOpen at
                // 0.16 and MagOut at 0.28. A one-slot buffer gets only ActionOpen, and the call
                // returns 1.
                if (found >= into.Length) { return found; }
                into[found++] = track.Cues[index].Cue;
            }
            return found;
        }

        /// <summary>
        /// Copies every channel that Evaluate blends, so samples taken at the ends of a track and
        /// between keys carry the same set of fields.
        /// </summary>
        private static ReloadSample SampleOf(ReloadKey key)
        {
            return new ReloadSample
            {
                GunPos = key.GunPos, GunEuler = key.GunEuler, MagEuler = key.MagEuler,
                Mag = key.Mag, Action = key.Action, Hand = key.Hand,
                HandPos = key.HandPos, MagPos = key.MagPos,
                RightHandPos = key.RightHandPos, ActionEuler = key.ActionEuler
            };
        }

        /// <summary>
        /// The cast makes the enum's numeric value the table position. Negative values and values
        /// past the last entry leave recipe untouched, and Lookup has already set it to null.
        /// </summary>
        private static void LookupInto(WeaponId id, ref ReloadRecipe recipe)
        {
            int index = (int)id;
            if (index < 0 || index >= Table.Length) { return; }
            recipe = Table[index];
        }

        /// <summary>
        /// Starts from null so that an id with no table slot yields null.
        /// </summary>
        private static ReloadRecipe Lookup(WeaponId id)
        {
            ReloadRecipe result = null;
            LookupInto(id, ref result);
            return result;
        }

        /// <summary>
        /// These Awp reference points are getter properties that build a new vector on each read.
        /// Because of that they give their values even while Table's initializer runs BuildTable. A
        /// static readonly field declared below Table would still read as zero at that point. Awp
        /// subtracts the support and firing homes from the hand targets, so a hand at home has a
        /// zero offset.
        /// </summary>
        private static Vector3 AwpSupportHome { get { return new Vector3(0f, -0.0615f, 0.26114f); } }
        private static Vector3 AwpFiringHome { get { return new Vector3(0f, -0.06825f, 0.00802f); } }
        private static Vector3 AwpMagazineHome { get { return new Vector3(0f, -0.05306f, 0.10294f); } }
        /// <summary>
        /// The point the knob turns about. AwpKnobAt adds the turned knob offset to it and slides
        /// the sum back by the bolt throw.
        /// </summary>
        private static Vector3 AwpBoltAxis { get { return new Vector3(0f, 0.01778f, 0.08395f); } }
        /// <summary>
        /// Knob position relative to the bolt axis with the bolt down. Its X and Y are rotated by
        /// the lift, and its Z is left alone.
        /// </summary>
        private static Vector3 AwpKnobOnBolt { get { return new Vector3(0.05231f, -0.02612f, -0.06075f); } }
        /// <summary>
        /// Extra path for the held mag while it is away from the gun. Both AWP tracks hold it for
        /// two keys and then use a quarter of it. The mag, and the hand riding it, come back in
        /// stages before the path returns to zero.
        /// </summary>
        private static Vector3 AwpPouch { get { return new Vector3(-0.03f, -0.111f, -0.053f); } }

        /// <summary>
        /// Where the firing hand is on the AWP. AwpFiringAt maps Grip, and any value not named
        /// there, to AwpFiringHome, which gives a zero offset. Knob and OffKnob follow the knob as
        /// the bolt moves.
        /// </summary>
        private enum AwpFiringHand : byte
        {
            Grip,
            BesideGrip,
            Knob,
            OffKnob
        }

        /// <summary>
        /// Where the support hand is. AwpSupportAt maps Forend, and any unnamed value, to
        /// AwpSupportHome. Reaching is a fixed point, and Magazine follows the mag's drop and path.
        /// </summary>
        private enum AwpSupportHand : byte
        {
            Forend,
            Reaching,
            Magazine
        }

        /// <summary>
        /// Finishes an AWP key whose gun pose and channels come from Key. It writes the bolt lift
        /// to ActionEuler.Z, stores the mag path, and turns the named hand places into offsets from
        /// the hand homes. It reads key.Action and key.Mag, so the key must already carry its
        /// channel values. magPath defaults to zero.
        /// </summary>
        private static ReloadKey Awp(
            this ReloadKey key,
            float lift,
            ReloadRecipes.AwpFiringHand firing,
            ReloadRecipes.AwpSupportHand support,
            Vector3 magPath = default(Vector3))
        {
            key.ActionEuler = new Vector3(0f, 0f, lift);
            key.MagPos = magPath;
            // The offset is fixed at each key from this key's action and lift. Between keys,
            // Evaluate blends it linearly and does not recompute the knob's arc. Grip gives
            // AwpFiringHome - AwpFiringHome, which is zero.
            key.RightHandPos = ReloadRecipes.AwpFiringAt(firing, key.Action, lift) - ReloadRecipes.AwpFiringHome;
            // Example for Magazine at mag 1 with the full AwpPouch path: AwpSupportAt gives
            // (-0.034, -0.25506, 0.04994). Subtracting AwpSupportHome leaves HandPos = (-0.034,
            // -0.19356, -0.2112).
            key.HandPos = ReloadRecipes.AwpSupportAt(support, key.Mag, magPath) - ReloadRecipes.AwpSupportHome;
            return key;
        }

        // The knob rides the bolt carrier, so it shares the throw and turns
        // through the same lift about the bolt axis.
        private static Vector3 AwpKnobAt(float action, float liftDegrees)
        {
            // Converts the lift from degrees to radians for Math.Sin and Math.Cos, which take
            // radians. The results are narrowed to float for the vector math.
            double turn = liftDegrees * Math.PI / 180.0;
            float sin = (float)Math.Sin(turn), cos = (float)Math.Cos(turn);
            Vector3 radius = AwpKnobOnBolt;
            // Rotation about the Z axis: X and Y turn by the lift angle and Z is kept. For 35
            // degrees (sin 0.5736, cos 0.8192), the knob offset (0.05231, -0.02612, -0.06075)
            // becomes about (0.05783, 0.00861, -0.06075).
            Vector3 veering = new Vector3(
                radius.X * cos - radius.Y * sin,
                radius.X * sin + radius.Y * cos,
                radius.Z);
            // At action 0 and lift 0 the knob sits at (0.05231, -0.00834, 0.02320). At action 1
            // and lift 35 it sits at about (0.05783, 0.02639, -0.05274): 0.07594 further back,
            // plus the turned offset.
            return AwpBoltAxis + new Vector3(0f, 0f, -AwpBoltThrow * action) + veering;
        }

        /// <summary>
        /// Returns the firing hand target in the same space as AwpFiringHome. Knob and OffKnob add
        /// different fixed offsets to the knob point. Switching between them moves the hand off the
        /// knob while it keeps following the bolt's throw and lift.
        /// </summary>
        private static Vector3 AwpFiringAt(ReloadRecipes.AwpFiringHand where, float action, float liftDegrees)
        {
            switch (where)
            {
                case ReloadRecipes.AwpFiringHand.Knob:
                    return AwpKnobAt(action, liftDegrees) + new Vector3(0.0180f, -0.0120f, -0.0200f);
                case ReloadRecipes.AwpFiringHand.OffKnob:
                    return AwpKnobAt(action, liftDegrees) + new Vector3(0.0300f, -0.0340f, -0.0120f);
                case ReloadRecipes.AwpFiringHand.BesideGrip:
                    return new Vector3(0.0500f, -0.0600f, 0.0060f);
                // Grip, and any value not named above, falls back to the home, which Awp turns
                // into a zero offset.
                default: return AwpFiringHome;
            }
        }

        // The mag hand rides the mag so a hand-held mag does not split from it.
        private static Vector3 AwpSupportAt(ReloadRecipes.AwpSupportHand where, float mag, Vector3 magPath)
        {
            // Reaching is a fixed point used on the keys where the hand travels between forend and
            // mag. It does not depend on mag or path.
            switch (where)
            {
                case ReloadRecipes.AwpSupportHand.Reaching:
                    return new Vector3(-0.0060f, -0.1280f, 0.1750f);
                case ReloadRecipes.AwpSupportHand.Magazine:
                    // The target is the mag home, lowered by AwpMagDrop times the mag channel,
                    // moved along the mag path, and shifted by a fixed grip offset. At mag 0 with
                    // no path this is (-0.004, -0.10806, 0.10294).
                    return AwpMagazineHome + new Vector3(0f, -AwpMagDrop * mag, 0f) + magPath + new Vector3(-0.0040f, -0.0550f, 0f);
                default: return AwpSupportHome;
            }
        }

        /// <summary>
        /// Builds the bolt-action recipe. Both tracks keep the firing hand on the grip through the
        /// mag swap, and the Empty track wraps the same swap in bolt work. The MagOut cue sits on
        /// the first key where mag leaves 0, and MagIn on the key where it is 0 again. These are
        /// 0.18 and 0.70 in Tactical, and 0.28 and 0.72 in Empty.
        /// </summary>
        private static ReloadRecipe BuildAwp()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Awp;
            recipe.Style = ReloadActionStyle.BoltAction;
            recipe.MagOutDir = V(0f, -1f, 0f);
            recipe.MagTravel = AwpMagDrop;
            // The Empty track starts from Rest with the action at 0 and opens the bolt itself.
            // Each recipe here that sets this flag to true begins its Empty track with
            // RestActionOpen instead.
            recipe.ActionOpenOnEmpty = false;
            // Tactical: the gun tilts and the support hand moves from Reaching to Magazine by
            // 0.16. The mag drops out over 0.18 to 0.30, follows the pouch path from 0.38 to 0.56,
            // and is run back up by 0.70. Lift and action stay 0 on every key.
            recipe.Tactical = Track(new[]
            {
                Rest(0.0f),
                Awp(Key(0.08f, V(-0.006f, 0.018f, 0.004f), V(-3f, -2f, -6f), 0f, 0f, 0f, 0.50f), 0f, AwpFiringHand.Grip, AwpSupportHand.Reaching),
                Awp(Key(0.16f, V(-0.015f, 0.043f, 0.009f), V(-7f, -4f, -15f), 0f, 0f, 0f, 0.95f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.18f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0.04f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.23f, V(-0.018f, 0.048f, 0.009f), V(-8f, -5f, -18f), 0f, 0.50f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.30f, V(-0.018f, 0.048f, 0.009f), V(-8f, -5f, -18f), 0f, 1.00f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.38f, V(-0.018f, 0.046f, 0.008f), V(-9f, -5f, -19f), 0f, 1.00f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine, AwpPouch),
                Awp(Key(0.48f, V(-0.018f, 0.046f, 0.008f), V(-9f, -5f, -19f), 0f, 1.00f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine, AwpPouch),
                Awp(Key(0.56f, V(-0.018f, 0.048f, 0.009f), V(-8f, -5f, -18f), 0f, 1.00f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine, AwpPouch * 0.25f),
                Awp(Key(0.62f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0.55f, 0f, 1.00f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.70f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0f, 0f, 0.95f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.76f, V(-0.015f, 0.043f, 0.009f), V(-7f, -4f, -15f), 0f, 0f, 0f, 0.85f), 0f, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                Awp(Key(0.86f, V(-0.007f, 0.020f, 0.004f), V(-3f, -2f, -7f), 0f, 0f, 0f, 0.40f), 0f, AwpFiringHand.Grip, AwpSupportHand.Reaching),
                Awp(Key(0.94f, V(-0.002f, 0.005f, 0.001f), V(-1f, -1f, -2f), 0f, 0f, 0f, 0f), 0f, AwpFiringHand.Grip, AwpSupportHand.Forend),
                Rest(1.0f)
            },
            Cue(0.18f, ReloadCue.MagOut), Cue(0.70f, ReloadCue.MagIn));

            // The bolt is lifted and drawn back first, the mag is swapped with the
            // bolt held open, and the bolt is run home and turned down at the end.
            recipe.Empty = Track(
                new[]
                {
                    Rest(0.0f),
                    Awp(Key(0.03f, V(-0.004f, 0.007f, 0.004f), V(-1f, -1f, 4f), 0f, 0f, 0f, 0f), 0f, AwpFiringHand.BesideGrip, AwpSupportHand.Forend),
                    Awp(Key(0.05f, V(-0.008f, 0.016f, 0.009f), V(-1f, -3f, 9f), 0f, 0f, 0f, 0f), 0f, AwpFiringHand.Knob, AwpSupportHand.Forend),
                    Awp(Key(0.09f, V(-0.012f, 0.024f, 0.014f), V(-2f, -4f, 14f), 0f, 0f, 0.03f, 0f), AwpLiftDegrees, AwpFiringHand.Knob, AwpSupportHand.Forend),
                    Awp(Key(0.16f, V(-0.012f, 0.024f, 0.014f), V(-2f, -4f, 14f), 0f, 0f, 1f, 0f), AwpLiftDegrees, AwpFiringHand.Knob, AwpSupportHand.Forend),
                    Awp(Key(0.19f, V(-0.012f, 0.026f, 0.012f), V(-2f, -4f, 10f), 0f, 0f, 1f, 0f), AwpLiftDegrees, AwpFiringHand.OffKnob, AwpSupportHand.Forend),
                    Awp(Key(0.23f, V(-0.015f, 0.037f, 0.012f), V(-5f, -4f, -2f), 0f, 0f, 1f, 0.55f), AwpLiftDegrees, AwpFiringHand.BesideGrip, AwpSupportHand.Reaching),
                    Awp(Key(0.26f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0f, 1f, 0.95f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                    Awp(Key(0.28f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0.04f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                    Awp(Key(0.33f, V(-0.018f, 0.048f, 0.009f), V(-8f, -5f, -18f), 0f, 0.50f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                    Awp(Key(0.40f, V(-0.018f, 0.048f, 0.009f), V(-8f, -5f, -18f), 0f, 1.00f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                    Awp(Key(0.48f, V(-0.018f, 0.046f, 0.008f), V(-9f, -5f, -19f), 0f, 1.00f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine, AwpPouch),
                    Awp(Key(0.56f, V(-0.018f, 0.046f, 0.008f), V(-9f, -5f, -19f), 0f, 1.00f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine, AwpPouch),
                    Awp(Key(0.64f, V(-0.018f, 0.048f, 0.009f), V(-8f, -5f, -18f), 0f, 1.00f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine, AwpPouch * 0.25f),
                    Awp(Key(0.68f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0.55f, 1f, 1.00f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                    Awp(Key(0.72f, V(-0.018f, 0.050f, 0.010f), V(-8f, -5f, -18f), 0f, 0f, 1f, 0.95f), AwpLiftDegrees, AwpFiringHand.Grip, AwpSupportHand.Magazine),
                    Awp(Key(0.75f, V(-0.018f, 0.049f, 0.010f), V(-8f, -5f, -16f), 0f, 0f, 1f, 0.90f), AwpLiftDegrees, AwpFiringHand.BesideGrip, AwpSupportHand.Magazine),
                    Awp(Key(0.78f, V(-0.015f, 0.037f, 0.012f), V(-5f, -4f, -4f), 0f, 0f, 1f, 0.50f), AwpLiftDegrees, AwpFiringHand.BesideGrip, AwpSupportHand.Reaching),
                    Awp(Key(0.82f, V(-0.012f, 0.024f, 0.014f), V(-2f, -4f, 14f), 0f, 0f, 1f, 0f), AwpLiftDegrees, AwpFiringHand.Knob, AwpSupportHand.Forend),
                    Awp(Key(0.90f, V(-0.012f, 0.024f, 0.014f), V(-2f, -4f, 14f), 0f, 0f, 0.03f, 0f), AwpLiftDegrees, AwpFiringHand.Knob, AwpSupportHand.Forend),
                    Awp(Key(0.94f, V(-0.007f, 0.013f, 0.008f), V(-1f, -2f, 8f), 0f, 0f, 0f, 0f), 0f, AwpFiringHand.Knob, AwpSupportHand.Forend),
                    Awp(Key(0.97f, V(-0.002f, 0.005f, 0.003f), V(0f, -1f, 3f), 0f, 0f, 0f, 0f), 0f, AwpFiringHand.BesideGrip, AwpSupportHand.Forend),
                    Rest(1.0f)
                },
                Cue(0.16f, ReloadCue.ActionOpen), Cue(0.28f, ReloadCue.MagOut), Cue(0.72f, ReloadCue.MagIn),
                Cue(0.94f, ReloadCue.Action));
            // In Empty the action channel reaches 1 at 0.16, where the ActionOpen cue sits, and
            // holds at 1 until 0.82. It falls to 0.03 at 0.90 and to 0 at 0.94, where the Action
            // cue sits, so the cues mark the two ends of the bolt's travel.
            return recipe;
        }

        /// <summary>
        /// Support hand home for the shotgun. M870 subtracts it, so the Forend place gives a zero
        /// HandPos.
        /// </summary>
        private static Vector3 M870SupportHome { get { return new Vector3(0f, -0.04369f, 0.41091f); } }

        /// <summary>
        /// Support hand places along the shell loading path. M870HandAt maps Forend, and any value
        /// not named there, to the home.
        /// </summary>
        private enum M870Hand : byte
        {
            Forend,
            OffForend,
            Midway,
            UnderPort,
            Belt,
            PortMouth,
            HalfIn,
            PushedIn,
            Seated
        }

        /// <summary>
        /// Fixed target points that do not depend on the gun pose. The insert sequence Belt,
        /// PortMouth, HalfIn, PushedIn, Seated moves Y up from -0.200 to -0.061 and Z from 0.030 to
        /// 0.198.
        /// </summary>
        private static Vector3 M870HandAt(M870Hand where)
        {
            switch (where)
            {
                case M870Hand.OffForend: return new Vector3(-0.004f, -0.090f, 0.390f);
                case M870Hand.Midway: return new Vector3(-0.005f, -0.088f, 0.280f);
                case M870Hand.UnderPort: return new Vector3(-0.005f, -0.095f, 0.172f);
                case M870Hand.Belt: return new Vector3(0.030f, -0.200f, 0.030f);
                case M870Hand.PortMouth: return new Vector3(0.000f, -0.088f, 0.177f);
                case M870Hand.HalfIn: return new Vector3(0.000f, -0.072f, 0.178f);
                case M870Hand.PushedIn: return new Vector3(0.000f, -0.063f, 0.190f);
                case M870Hand.Seated: return new Vector3(0.000f, -0.061f, 0.198f);
                default: return M870SupportHome;
            }
        }

        /// <summary>
        /// Only HandPos is written; RightHandPos, MagPos and ActionEuler stay as Key left them.
        /// Example: UnderPort gives HandPos = (-0.005, -0.05131, -0.23891).
        /// </summary>
        private static ReloadKey M870(this ReloadKey key, ReloadRecipes.M870Hand support)
        {
            key.HandPos = ReloadRecipes.M870HandAt(support) - ReloadRecipes.M870SupportHome;
            return key;
        }

        /// <summary>
        /// The rolled-over carry pose, with the hand under the port. It ends ShellOpen, starts and
        /// ends ShellInsert, and starts ShellClose. Those tracks therefore meet on the same pose,
        /// and any number of inserts can follow one another without a jump.
        /// </summary>
        private static ReloadKey M870Carry(float t)
        {
            return ReloadRecipes.M870(ReloadRecipes.Key(t, V(0f, 0.040f, 0f), V(6f, -20f, -68f), 0f, 0f, 0f, 0f), ReloadRecipes.M870Hand.UnderPort);
        }

        // The shotgun reloads one shell at a time: the gun is rolled over to the
        // loading port, each shell is fed from the belt, and the gun is rolled back.
        private static ReloadRecipe BuildM870()
        {
            // The shotgun recipe carries WeaponId.Shotgun and fills the seventh slot of Table.
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Shotgun;
            recipe.Style = ReloadActionStyle.PumpRack;
            // No mag leaves this gun, so both the direction and the travel are zero.
            recipe.MagOutDir = V(0f, 0f, 0f);
            recipe.MagTravel = 0f;
            recipe.ActionOpenOnEmpty = false;

            // ShellOpen rolls the gun from rest to the carry pose over the whole track. The hand
            // leaves the forend at 0.28, where the ActionOpen cue sits. The keys before that do
            // not call M870, so their HandPos is whatever Key leaves.
            recipe.ShellOpen = Track(new[]
            {
                Rest(0f),
                Key(0.18f, V(0f, 0.011f, 0f), V(2f, -6f, -19f), 0f, 0f, 0f, 0f),
                M870(Key(0.28f, V(0f, 0.018f, 0f), V(3f, -9f, -30f), 0f, 0f, 0f, 0f), M870Hand.OffForend),
                M870(Key(0.60f, V(0f, 0.036f, 0f), V(5f, -18f, -61f), 0f, 0f, 0f, 0f), M870Hand.Midway),
                M870Carry(1f)
            }, Cue(0.28f, ReloadCue.ActionOpen));

            // ShellInsert: the hand goes to the belt, and the Hand channel rises from 0.02 at 0.20
            // to 1.0 at 0.62 as the hand reaches HalfIn. It eases to 0.92 at Seated, where the
            // ShellInsert cue fires at 0.88. It drops to 0 by 0.905, before the carry pose returns
            // at 1.
            recipe.ShellInsert = Track(new[]
            {
                M870Carry(0f),
                M870(Key(0.16f, V(0f, 0.038f, 0f), V(6f, -19f, -66f), 0f, 0f, 0f, 0f), M870Hand.Belt),
                M870(Key(0.20f, V(0f, 0.038f, 0f), V(6f, -19f, -66f), 0f, 0f, 0f, 0.02f), M870Hand.Belt),
                M870(Key(0.44f, V(0.001f, 0.041f, 0.002f), V(6f, -20f, -69f), 0f, 0f, 0f, 0.50f), M870Hand.PortMouth),
                M870(Key(0.62f, V(0.002f, 0.043f, 0.004f), V(7f, -21f, -71f), 0f, 0f, 0f, 1.0f), M870Hand.HalfIn),
                M870(Key(0.80f, V(0.002f, 0.043f, 0.004f), V(7f, -21f, -71f), 0f, 0f, 0f, 0.97f), M870Hand.PushedIn),
                M870(Key(0.88f, V(0.001f, 0.042f, 0.003f), V(7f, -21f, -70f), 0f, 0f, 0f, 0.92f), M870Hand.Seated),
                M870(Key(0.905f, V(0.001f, 0.042f, 0.003f), V(7f, -21f, -70f), 0f, 0f, 0f, 0f), M870Hand.Seated),
                M870Carry(1f)
            }, Cue(0.88f, ReloadCue.ShellInsert));

            // ShellClose rolls the gun back from the carry pose to rest. The action channel bumps
            // to 0.30 at 0.48 and returns to 0 at 0.62, where the Action cue sits.
            recipe.ShellClose = Track(new[]
            {
                M870Carry(0f),
                M870(Key(0.16f, V(0f, 0.029f, 0f), V(4f, -14f, -49f), 0f, 0f, 0f, 0f), M870Hand.Midway),
                Key(0.34f, V(0f, 0.018f, 0f), V(3f, -9f, -31f), 0f, 0f, 0f, 0f),
                Key(0.48f, V(0f, 0.010f, 0f), V(2f, -5f, -17f), 0f, 0f, 0.30f, 0f),
                Key(0.62f, V(0f, 0.005f, 0f), V(1f, -2f, -8f), 0f, 0f, 0f, 0f),
                Rest(1f)
            }, Cue(0.62f, ReloadCue.Action));

            // ShellPump works the action through the channel alone: 0.55 at 0.22, 1 at 0.36, then
            // back through 0.45 to 0 at 0.72. The ActionOpen cue at 0.34 falls between keys, at
            // about action 0.94 by linear blending. The Action cue sits on the return to 0.
            recipe.ShellPump = Track(new[]
            {
                Rest(0f),
                Key(0.22f, V(0.004f, -0.007f, -0.014f), V(-3f, 2f, 2f), 0f, 0f, 0.55f, 0f),
                Key(0.36f, V(0.005f, -0.009f, -0.018f), V(-4f, 3f, 3f), 0f, 0f, 1f, 0f),
                Key(0.60f, V(0.004f, -0.007f, -0.014f), V(-3f, 2f, 2f), 0f, 0f, 0.45f, 0f),
                Key(0.72f, V(0.003f, -0.005f, -0.010f), V(-2f, 2f, 2f), 0f, 0f, 0f, 0f),
                Key(0.88f, V(0.001f, -0.002f, -0.004f), V(-1f, 1f, 1f), 0f, 0f, 0f, 0f),
                Rest(1f)
            }, Cue(0.34f, ReloadCue.ActionOpen), Cue(0.72f, ReloadCue.Action));
            return recipe;
        }

        /// <summary>
        /// Builds a pistol key and sets the support hand, firing hand and mag path directly as
        /// offsets, each defaulting to zero. Unlike Awp there is no home subtraction, so the
        /// numbers in the pistol tracks are the offsets themselves.
        /// </summary>
        private static ReloadKey PistolKey(float t, Vector3 gunPos, Vector3 gunEuler, float magPitch, float mag, float action, float hand,
            Vector3 supportHand = default(Vector3), Vector3 firingHand = default(Vector3), Vector3 magPath = default(Vector3))
        {
            ReloadKey key = Key(t, gunPos, gunEuler, magPitch, mag, action, hand);
            key.HandPos = supportHand;
            key.RightHandPos = firingHand;
            key.MagPos = magPath;
            return key;
        }

        /// <summary>
        /// Builds the Glock recipe. Tactical and Empty share the same run of poses and channel
        /// values for the mag swap, with Empty's times moved earlier (its mag reaches 1 at 0.16
        /// against 0.21). In both, the mag goes to 1.12, then within 0.01 drops to 0.84 as the mag
        /// pitch swings from -28 to 7 and a mag path appears. It is run back to 0 at the MagIn cue.
        /// </summary>
        private static ReloadRecipe BuildGlock()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Glock;
            recipe.Style = ReloadActionStyle.PistolSlideRelease;
            // Direction of unit length: 0.9272² + 0.3746² ≈ 1.0000, pointing down and toward -Z.
            recipe.MagOutDir = V(0f, -0.9272f, -0.3746f);
            recipe.MagTravel = 0.115f;
            // Empty starts from RestActionOpen, so the action channel is 1 from the first key and
            // stays 1 until 0.55. It falls to 0 by 0.58, where the Action cue sits. The firing
            // hand offsets are nonzero from 0.45 to 0.64, around that drop.
            recipe.ActionOpenOnEmpty = true;

            // A Tactical swap drops the mag at the catch, the hand turns to the
            // spare and back.
            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                PistolKey(0.04f, V(0.00084f, -0.00169f, -0.00084f), V(-2f, 1f, 3f), 0f, 0f, 0f, 0.15f,
                    V(-0.00844f, -0.00506f, 0.00844f),
                    V(0.00042f, -0.00169f, 0.00127f)),
                PistolKey(0.09f, V(0.00169f, -0.00506f, -0.00253f), V(-4f, 2f, 6f), 0f, 0f, 0f, 0.35f,
                    V(-0.02025f, -0.01856f, 0.0135f),
                    V(0.00084f, -0.00506f, 0.00338f)),
                PistolKey(0.12f, V(0.00169f, -0.00591f, -0.00253f), V(-4f, 2f, 7f), -2f, 0.1f, 0f, 0.45f,
                    V(-0.02531f, -0.02869f, 0.01434f),
                    V(0.00084f, -0.00506f, 0.00338f)),
                PistolKey(0.17f, V(0.00253f, -0.00759f, -0.00338f), V(-5f, 3f, 8f), -10f, 0.5f, 0f, 0.62f,
                    V(-0.03206f, -0.04556f, 0.01181f),
                    V(0.00042f, -0.00253f, 0.00169f)),
                PistolKey(0.21f, V(0.00253f, -0.00844f, -0.00338f), V(-5f, 3f, 8f), -20f, 1f, 0f, 0.76f,
                    V(-0.03544f, -0.05906f, 0.00928f),
                    default(Vector3)),
                PistolKey(0.24f, V(0.00253f, -0.00844f, -0.00338f), V(-5f, 3f, 8f), -28f, 1.12f, 0f, 0.84f,
                    V(-0.03713f, -0.06581f, 0.00759f),
                    default(Vector3)),
                PistolKey(0.25f, V(0.00253f, -0.00844f, -0.00338f), V(-5f, 3f, 8f), 7f, 0.84f, 0f, 0.9f,
                    V(-0.01519f, -0.11892f, -0.02647f),
                    default(Vector3),
                    V(-0.04388f, 0.01013f, 0.03375f)),
                PistolKey(0.33f, V(0.00253f, -0.00844f, -0.00338f), V(-6f, 3f, 8f), 3f, 0.56f, 0f, 1f,
                    V(0.02278f, -0.09919f, -0.04479f),
                    default(Vector3),
                    V(-0.00591f, 0f, 0.00338f)),
                PistolKey(0.43f, V(0.00253f, -0.00759f, -0.00338f), V(-5f, 3f, 8f), 1f, 0.24f, 0f, 0.7f,
                    V(0.027f, -0.07133f, -0.03606f),
                    default(Vector3),
                    V(-0.00169f, 0f, 0.00084f)),
                PistolKey(0.48f, V(0.00253f, -0.00759f, -0.00338f), V(-5f, 3f, 7f), 0f, 0.07f, 0f, 0.55f,
                    V(0.02869f, -0.05946f, -0.03211f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.51f, V(0.00253f, -0.00591f, -0.00253f), V(-6f, 3f, 7f), 0f, 0f, 0f, 0.5f,
                    V(0.02869f, -0.05356f, -0.02973f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.58f, V(0.00169f, -0.00422f, -0.00169f), V(-4f, 2f, 5f), 0f, 0f, 0f, 0.28f,
                    V(0.01013f, -0.02363f, -0.0135f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.66f, V(0.00084f, -0.00253f, -0.00084f), V(-3f, 1f, 3f), 0f, 0f, 0f, 0.1f,
                    V(0f, -0.00506f, -0.00338f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.76f, V(0.00084f, -0.00169f, -0.00084f), V(-2f, 1f, 2f), 0f, 0f, 0f, 0.03f,
                    V(0f, -0.00084f, 0f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.88f, V(0f, -0.00084f, 0f), V(-1f, 0f, 1f), 0f, 0f, 0f, 0f,
                    default(Vector3),
                    default(Vector3),
                    default(Vector3)),
                Rest(1f)
            }, Cue(0.09f, ReloadCue.MagOut), Cue(0.51f, ReloadCue.MagIn));

            // Dry fire: the slide locks open and stays until a fresh mag is seated.
            // The firing hand works the slide-stop lever once the mag is home.
            recipe.Empty = Track(new[]
            {
                RestActionOpen(0f),
                PistolKey(0.03f, V(0.00084f, -0.00169f, -0.00084f), V(-2f, 1f, 3f), 0f, 0f, 1f, 0.15f,
                    V(-0.00844f, -0.00506f, 0.00844f),
                    V(0.00042f, -0.00169f, 0.00127f)),
                PistolKey(0.07f, V(0.00169f, -0.00506f, -0.00253f), V(-4f, 2f, 6f), 0f, 0f, 1f, 0.35f,
                    V(-0.02025f, -0.01856f, 0.0135f),
                    V(0.00084f, -0.00506f, 0.00338f)),
                PistolKey(0.09f, V(0.00169f, -0.00591f, -0.00253f), V(-4f, 2f, 7f), -2f, 0.1f, 1f, 0.45f,
                    V(-0.02531f, -0.02869f, 0.01434f),
                    V(0.00084f, -0.00506f, 0.00338f)),
                PistolKey(0.13f, V(0.00253f, -0.00759f, -0.00338f), V(-5f, 3f, 8f), -10f, 0.5f, 1f, 0.62f,
                    V(-0.03206f, -0.04556f, 0.01181f),
                    V(0.00042f, -0.00253f, 0.00169f)),
                PistolKey(0.16f, V(0.00253f, -0.00844f, -0.00338f), V(-5f, 3f, 8f), -20f, 1f, 1f, 0.76f,
                    V(-0.03544f, -0.05906f, 0.00928f),
                    default(Vector3)),
                PistolKey(0.18f, V(0.00253f, -0.00844f, -0.00338f), V(-5f, 3f, 8f), -28f, 1.12f, 1f, 0.84f,
                    V(-0.03713f, -0.06581f, 0.00759f),
                    default(Vector3)),
                PistolKey(0.19f, V(0.00253f, -0.00844f, -0.00338f), V(-5f, 3f, 8f), 7f, 0.84f, 1f, 0.9f,
                    V(-0.01519f, -0.11892f, -0.02647f),
                    default(Vector3),
                    V(-0.04388f, 0.01013f, 0.03375f)),
                PistolKey(0.25f, V(0.00253f, -0.00844f, -0.00338f), V(-6f, 3f, 8f), 3f, 0.56f, 1f, 1f,
                    V(0.02278f, -0.09919f, -0.04479f),
                    default(Vector3),
                    V(-0.00591f, 0f, 0.00338f)),
                PistolKey(0.33f, V(0.00253f, -0.00759f, -0.00338f), V(-5f, 3f, 8f), 1f, 0.24f, 1f, 0.7f,
                    V(0.027f, -0.07133f, -0.03606f),
                    default(Vector3),
                    V(-0.00169f, 0f, 0.00084f)),
                PistolKey(0.38f, V(0.00253f, -0.00759f, -0.00338f), V(-5f, 3f, 7f), 0f, 0.07f, 1f, 0.55f,
                    V(0.02869f, -0.05946f, -0.03211f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.40f, V(0.00253f, -0.00591f, -0.00253f), V(-6f, 3f, 7f), 0f, 0f, 1f, 0.5f,
                    V(0.02869f, -0.05356f, -0.02973f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.45f, V(0.00169f, -0.00506f, -0.00253f), V(-5f, 2f, 6f), 0f, 0f, 1f, 0.3f,
                    V(0.01013f, -0.02363f, -0.0135f),
                    V(-0.00169f, 0.00506f, 0.00253f),
                    default(Vector3)),
                PistolKey(0.50f, V(0.00169f, -0.00422f, -0.00169f), V(-4f, 2f, 5f), 0f, 0f, 1f, 0.14f,
                    V(0f, -0.00506f, -0.00338f),
                    V(-0.00253f, 0.01266f, 0.00506f),
                    default(Vector3)),
                PistolKey(0.55f, V(0.00169f, -0.00422f, -0.00169f), V(-4f, 2f, 5f), 0f, 0f, 1f, 0.1f,
                    V(0f, -0.00253f, -0.00169f),
                    V(0f, 0.00928f, 0.00506f),
                    default(Vector3)),
                PistolKey(0.58f, V(0.00169f, -0.00253f, -0.00084f), V(-6f, 2f, 5f), 0f, 0f, 0f, 0.08f,
                    V(0f, -0.00169f, -0.00084f),
                    V(0f, 0.00844f, 0.00506f),
                    default(Vector3)),
                PistolKey(0.64f, V(0.00084f, -0.00253f, -0.00084f), V(-3f, 1f, 3f), 0f, 0f, 0f, 0.05f,
                    V(0f, -0.00084f, 0f),
                    V(0f, 0.00338f, 0.00169f),
                    default(Vector3)),
                PistolKey(0.72f, V(0.00084f, -0.00169f, -0.00084f), V(-2f, 1f, 2f), 0f, 0f, 0f, 0.02f,
                    default(Vector3),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.86f, V(0f, -0.00084f, 0f), V(-1f, 0f, 1f), 0f, 0f, 0f, 0f,
                    default(Vector3),
                    default(Vector3),
                    default(Vector3)),
                Rest(1f)
            }, Cue(0.07f, ReloadCue.MagOut), Cue(0.40f, ReloadCue.MagIn), Cue(0.58f, ReloadCue.Action));
            // The cues sit on keys. In Empty, MagOut is at 0.07, the last key with mag 0 (the 0.09
            // key has 0.1), MagIn at 0.40 where mag returns to 0, and Action at 0.58 where the
            // action channel reaches 0. Tactical follows the same pattern with MagOut at 0.09 and
            // MagIn at 0.51.
            return recipe;
        }

        /// <summary>
        /// Builds the USP recipe on the Glock's pattern: both tracks share the swap poses, and
        /// Empty runs earlier. Empty holds the action channel at 1 from RestActionOpen until 0.70,
        /// then drops it to 0 by 0.72, where the Action cue sits. The firing hand keeps a fixed
        /// offset of (0, 0.00928, -0.00338) through the middle of both tracks instead of returning
        /// to zero during the swap.
        /// </summary>
        private static ReloadRecipe BuildUsp()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Usp;
            recipe.Style = ReloadActionStyle.PistolSlideRelease;
            // Direction of unit length: 0.9816² + 0.1908² ≈ 1.000.
            recipe.MagOutDir = V(0f, -0.9816f, -0.1908f);
            recipe.MagTravel = 0.12f;
            recipe.ActionOpenOnEmpty = true;

            // Tactical: the mag starts moving at 0.14 (0.08), reaches 1 at 0.28 and 1.1 at 0.32,
            // then within 0.02 drops to 0.86 as the pitch goes from -9 to 8 and a mag path
            // appears. It is back to 0 at 0.63, the MagIn cue.
            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                PistolKey(0.05f, V(0.00084f, -0.00253f, -0.00084f), V(-3f, 2f, 5f), 0f, 0f, 0f, 0.1f,
                    V(-0.00675f, -0.00506f, 0.01013f),
                    V(0f, -0.00084f, -0.00506f)),
                PistolKey(0.11f, V(0.00169f, -0.00675f, -0.00253f), V(-6f, 3f, 11f), 0f, 0f, 0f, 0.25f,
                    V(-0.01519f, -0.01013f, 0.02025f),
                    V(0f, -0.00169f, -0.01097f)),
                PistolKey(0.14f, V(0.00253f, -0.00928f, -0.00338f), V(-8f, 4f, 14f), -1f, 0.08f, 0f, 0.32f,
                    V(-0.01856f, -0.0135f, 0.02278f),
                    V(0f, -0.00169f, -0.01097f)),
                PistolKey(0.21f, V(0.00338f, -0.0135f, -0.00506f), V(-10f, 5f, 19f), -3f, 0.52f, 0f, 0.45f,
                    V(-0.02194f, -0.02363f, 0.02025f),
                    V(0f, 0.00338f, -0.00675f)),
                PistolKey(0.28f, V(0.00422f, -0.01603f, -0.00591f), V(-12f, 6f, 23f), -6f, 1f, 0f, 0.62f,
                    V(-0.027f, -0.0405f, 0.01519f),
                    V(0f, 0.00928f, -0.00338f)),
                PistolKey(0.32f, V(0.00422f, -0.01688f, -0.00591f), V(-12f, 6f, 25f), -9f, 1.1f, 0f, 0.76f,
                    V(-0.03038f, -0.05231f, 0.01181f),
                    V(0f, 0.00928f, -0.00338f)),
                PistolKey(0.34f, V(0.00422f, -0.01688f, -0.00591f), V(-12f, 6f, 25f), 8f, 0.86f, 0f, 0.86f,
                    V(-0.01519f, -0.12429f, -0.01126f),
                    V(0f, 0.00928f, -0.00338f),
                    V(-0.04219f, 0.01013f, 0.02531f)),
                PistolKey(0.42f, V(0.00422f, -0.01688f, -0.00591f), V(-12f, 6f, 25f), 3f, 0.6f, 0f, 1f,
                    V(0.02194f, -0.10378f, -0.02809f),
                    V(0f, 0.00928f, -0.00338f),
                    V(-0.00506f, 0f, 0.00253f)),
                PistolKey(0.53f, V(0.00422f, -0.01603f, -0.00591f), V(-11f, 6f, 24f), 1f, 0.26f, 0f, 0.72f,
                    V(0.02531f, -0.07036f, -0.02328f),
                    V(0f, 0.00928f, -0.00338f),
                    V(-0.00169f, 0f, 0.00084f)),
                PistolKey(0.60f, V(0.00422f, -0.01519f, -0.00591f), V(-11f, 6f, 23f), 0f, 0.07f, 0f, 0.58f,
                    V(0.027f, -0.05295f, -0.02074f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.63f, V(0.00338f, -0.0135f, -0.00506f), V(-11f, 5f, 22f), 0f, 0f, 0f, 0.52f,
                    V(0.027f, -0.04636f, -0.01946f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.71f, V(0.00253f, -0.00928f, -0.00338f), V(-8f, 4f, 16f), 0f, 0f, 0f, 0.25f,
                    V(0.00675f, -0.01519f, -0.01013f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.80f, V(0.00169f, -0.00591f, -0.00253f), V(-6f, 3f, 11f), 0f, 0f, 0f, 0.08f,
                    V(0f, -0.00338f, -0.00169f),
                    V(0f, 0.00506f, -0.00169f),
                    default(Vector3)),
                PistolKey(0.89f, V(0.00084f, -0.00253f, -0.00084f), V(-3f, 2f, 5f), 0f, 0f, 0f, 0.02f,
                    default(Vector3),
                    default(Vector3),
                    default(Vector3)),
                Rest(1f)
            }, Cue(0.11f, ReloadCue.MagOut), Cue(0.63f, ReloadCue.MagIn));

            // Empty runs the same swap 0.04 to 0.08 earlier and has mag 0 at 0.55 for MagIn. From
            // 0.66 to 0.72 the support hand's Y offset is positive (0.01941 at 0.66) while the
            // action is still 1 up to 0.70.
            recipe.Empty = Track(new[]
            {
                RestActionOpen(0f),
                PistolKey(0.04f, V(0.00084f, -0.00253f, -0.00084f), V(-3f, 2f, 5f), 0f, 0f, 1f, 0.1f,
                    V(-0.00675f, -0.00506f, 0.01013f),
                    V(0f, -0.00084f, -0.00506f)),
                PistolKey(0.09f, V(0.00169f, -0.00675f, -0.00253f), V(-6f, 3f, 11f), 0f, 0f, 1f, 0.25f,
                    V(-0.01519f, -0.01013f, 0.02025f),
                    V(0f, -0.00169f, -0.01097f)),
                PistolKey(0.12f, V(0.00253f, -0.00928f, -0.00338f), V(-8f, 4f, 14f), -1f, 0.08f, 1f, 0.32f,
                    V(-0.01856f, -0.0135f, 0.02278f),
                    V(0f, -0.00169f, -0.01097f)),
                PistolKey(0.18f, V(0.00338f, -0.0135f, -0.00506f), V(-10f, 5f, 19f), -3f, 0.52f, 1f, 0.45f,
                    V(-0.02194f, -0.02363f, 0.02025f),
                    V(0f, 0.00338f, -0.00675f)),
                PistolKey(0.24f, V(0.00422f, -0.01603f, -0.00591f), V(-12f, 6f, 23f), -6f, 1f, 1f, 0.62f,
                    V(-0.027f, -0.0405f, 0.01519f),
                    V(0f, 0.00928f, -0.00338f)),
                PistolKey(0.28f, V(0.00422f, -0.01688f, -0.00591f), V(-12f, 6f, 25f), -9f, 1.1f, 1f, 0.76f,
                    V(-0.03038f, -0.05231f, 0.01181f),
                    V(0f, 0.00928f, -0.00338f)),
                PistolKey(0.30f, V(0.00422f, -0.01688f, -0.00591f), V(-12f, 6f, 25f), 8f, 0.86f, 1f, 0.86f,
                    V(-0.01519f, -0.12429f, -0.01126f),
                    V(0f, 0.00928f, -0.00338f),
                    V(-0.04219f, 0.01013f, 0.02531f)),
                PistolKey(0.37f, V(0.00422f, -0.01688f, -0.00591f), V(-12f, 6f, 25f), 3f, 0.6f, 1f, 1f,
                    V(0.02194f, -0.10378f, -0.02809f),
                    V(0f, 0.00928f, -0.00338f),
                    V(-0.00506f, 0f, 0.00253f)),
                PistolKey(0.46f, V(0.00422f, -0.01603f, -0.00591f), V(-11f, 6f, 24f), 1f, 0.26f, 1f, 0.72f,
                    V(0.02531f, -0.07036f, -0.02328f),
                    V(0f, 0.00928f, -0.00338f),
                    V(-0.00169f, 0f, 0.00084f)),
                PistolKey(0.52f, V(0.00422f, -0.01519f, -0.00591f), V(-11f, 6f, 23f), 0f, 0.07f, 1f, 0.58f,
                    V(0.027f, -0.05295f, -0.02074f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.55f, V(0.00338f, -0.0135f, -0.00506f), V(-11f, 5f, 22f), 0f, 0f, 1f, 0.52f,
                    V(0.027f, -0.04636f, -0.01946f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.61f, V(0.00338f, -0.01097f, -0.00422f), V(-9f, 5f, 19f), 0f, 0f, 1f, 0.34f,
                    V(0.00506f, -0.00338f, -0.01013f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.66f, V(0.00253f, -0.00928f, -0.00338f), V(-8f, 4f, 17f), 0f, 0f, 1f, 0.24f,
                    V(0.00084f, 0.01941f, -0.01856f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.70f, V(0.00253f, -0.00844f, -0.00338f), V(-8f, 4f, 16f), 0f, 0f, 1f, 0.2f,
                    V(0.00084f, 0.01603f, -0.01772f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.72f, V(0.00253f, -0.00759f, -0.00338f), V(-9f, 4f, 16f), 0f, 0f, 0f, 0.18f,
                    V(0.00084f, 0.01181f, -0.01434f),
                    V(0f, 0.00928f, -0.00338f),
                    default(Vector3)),
                PistolKey(0.78f, V(0.00169f, -0.00591f, -0.00253f), V(-6f, 3f, 12f), 0f, 0f, 0f, 0.08f,
                    V(0f, 0.00338f, -0.00422f),
                    V(0f, 0.00506f, -0.00169f),
                    default(Vector3)),
                PistolKey(0.86f, V(0.00084f, -0.00338f, -0.00169f), V(-4f, 2f, 6f), 0f, 0f, 0f, 0.02f,
                    default(Vector3),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.93f, V(0f, -0.00084f, 0f), V(-1f, 1f, 2f), 0f, 0f, 0f, 0f,
                    default(Vector3),
                    default(Vector3),
                    default(Vector3)),
                Rest(1f)
            }, Cue(0.09f, ReloadCue.MagOut), Cue(0.55f, ReloadCue.MagIn), Cue(0.72f, ReloadCue.Action));
            // In both tracks MagOut sits on the last key with mag 0: 0.09 here and 0.11 in
            // Tactical.
            return recipe;
        }

        // Both reloads end with the fresh mag run up; on the empty reload the slide
        // is then sent forward.
        private static ReloadRecipe BuildDesertEagle()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.DesertEagle;
            recipe.Style = ReloadActionStyle.DeagleSlingshot;
            // Direction of unit length: 0.9397² + 0.342² ≈ 1.0000.
            recipe.MagOutDir = V(0f, -0.9397f, -0.342f);
            recipe.MagTravel = 0.135f;
            // Empty begins at RestActionOpen. Its action channel overshoots to 1.08 at 0.76 and
            // 0.80 before falling to 0 at 0.82, where the Action cue sits. Evaluate blends
            // straight through these values, so a sample can carry a value just above 1.
            recipe.ActionOpenOnEmpty = true;

            // A Tactical swap drops the mag and seats the spare.
            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                PistolKey(0.05f, V(0.00084f, -0.00253f, -0.00169f), V(-2f, 2f, 3f), 0f, 0f, 0f, 0.1f,
                    V(-0.00675f, -0.00844f, 0.01013f),
                    V(0.00042f, -0.00338f, 0.00253f)),
                PistolKey(0.12f, V(0.00253f, -0.00759f, -0.00422f), V(-6f, 4f, 8f), 0f, 0f, 0f, 0.2f,
                    V(-0.01181f, -0.01688f, 0.01519f),
                    V(0.00084f, -0.01013f, 0.00844f)),
                PistolKey(0.16f, V(0.00338f, -0.01013f, -0.00591f), V(-8f, 5f, 10f), 0f, 0.05f, 0f, 0.26f,
                    V(-0.01519f, -0.02363f, 0.01688f),
                    V(0.00084f, -0.01013f, 0.00844f)),
                PistolKey(0.23f, V(0.00422f, -0.01519f, -0.00844f), V(-10f, 7f, 12f), -1f, 0.22f, 0f, 0.38f,
                    V(-0.02025f, -0.03375f, 0.01688f),
                    V(0.00042f, -0.00506f, 0.00422f)),
                PistolKey(0.30f, V(0.00506f, -0.01856f, -0.01013f), V(-12f, 8f, 13f), -3f, 0.62f, 0f, 0.52f,
                    V(-0.02531f, -0.04725f, 0.01434f),
                    default(Vector3)),
                PistolKey(0.36f, V(0.00591f, -0.02025f, -0.01097f), V(-12f, 8f, 14f), -4f, 1f, 0f, 0.68f,
                    V(-0.02869f, -0.05738f, 0.01181f),
                    default(Vector3)),
                PistolKey(0.41f, V(0.00591f, -0.02109f, -0.01097f), V(-12f, 8f, 14f), -6f, 1.12f, 0f, 0.8f,
                    V(-0.03038f, -0.06413f, 0.01013f),
                    default(Vector3)),
                PistolKey(0.43f, V(0.00591f, -0.02109f, -0.01097f), V(-12f, 8f, 14f), 8f, 0.86f, 0f, 0.86f,
                    V(-0.01687f, -0.11941f, -0.03864f),
                    default(Vector3),
                    V(-0.04556f, 0.00844f, 0.03038f)),
                PistolKey(0.52f, V(0.00591f, -0.02109f, -0.01097f), V(-13f, 8f, 14f), 3f, 0.62f, 0f, 1f,
                    V(0.02194f, -0.0974f, -0.05456f),
                    default(Vector3),
                    V(-0.00675f, 0f, 0.00338f)),
                PistolKey(0.60f, V(0.00591f, -0.02025f, -0.01097f), V(-13f, 8f, 14f), 2f, 0.56f, 0f, 0.96f,
                    V(0.02532f, -0.08979f, -0.05347f),
                    default(Vector3),
                    V(-0.00338f, 0f, 0.00169f)),
                PistolKey(0.67f, V(0.00506f, -0.01856f, -0.01013f), V(-12f, 7f, 13f), 1f, 0.22f, 0f, 0.72f,
                    V(0.02785f, -0.053f, -0.04093f),
                    default(Vector3),
                    V(-0.00084f, 0f, 0.00084f)),
                PistolKey(0.70f, V(0.00506f, -0.01772f, -0.01013f), V(-12f, 7f, 13f), 0f, 0.06f, 0f, 0.6f,
                    V(0.02869f, -0.03746f, -0.03612f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.72f, V(0.00506f, -0.01434f, -0.00928f), V(-15f, 7f, 13f), 0f, 0f, 0f, 0.56f,
                    V(0.02869f, -0.03144f, -0.03392f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.78f, V(0.00422f, -0.01266f, -0.00759f), V(-11f, 6f, 11f), 0f, 0f, 0f, 0.4f,
                    V(0.01181f, -0.02025f, -0.01519f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.86f, V(0.00253f, -0.00759f, -0.00506f), V(-6f, 3f, 6f), 0f, 0f, 0f, 0.14f,
                    V(0.00253f, -0.00506f, -0.00422f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.94f, V(0.00084f, -0.00253f, -0.00169f), V(-2f, 1f, 2f), 0f, 0f, 0f, 0.03f,
                    V(0f, -0.00084f, 0f),
                    default(Vector3),
                    default(Vector3)),
                Rest(1f)
            }, Cue(0.12f, ReloadCue.MagOut), Cue(0.72f, ReloadCue.MagIn));

            // Dry fire: the slide locks open and stays until a fresh mag is seated,
            // then the support hand comes over the top and sends the slide home.
            recipe.Empty = Track(new[]
            {
                RestActionOpen(0f),
                PistolKey(0.04f, V(0.00084f, -0.00253f, -0.00169f), V(-2f, 2f, 3f), 0f, 0f, 1f, 0.1f,
                    V(-0.00675f, -0.00844f, 0.01013f),
                    V(0.00042f, -0.00338f, 0.00253f)),
                PistolKey(0.10f, V(0.00253f, -0.00759f, -0.00422f), V(-6f, 4f, 8f), 0f, 0f, 1f, 0.2f,
                    V(-0.01181f, -0.01688f, 0.01519f),
                    V(0.00084f, -0.01013f, 0.00844f)),
                PistolKey(0.13f, V(0.00338f, -0.01013f, -0.00591f), V(-8f, 5f, 10f), 0f, 0.05f, 1f, 0.26f,
                    V(-0.01519f, -0.02363f, 0.01688f),
                    V(0.00084f, -0.01013f, 0.00844f)),
                PistolKey(0.19f, V(0.00422f, -0.01519f, -0.00844f), V(-10f, 7f, 12f), -1f, 0.22f, 1f, 0.38f,
                    V(-0.02025f, -0.03375f, 0.01688f),
                    V(0.00042f, -0.00506f, 0.00422f)),
                PistolKey(0.25f, V(0.00506f, -0.01856f, -0.01013f), V(-12f, 8f, 13f), -3f, 0.62f, 1f, 0.52f,
                    V(-0.02531f, -0.04725f, 0.01434f),
                    default(Vector3)),
                PistolKey(0.30f, V(0.00591f, -0.02025f, -0.01097f), V(-12f, 8f, 14f), -4f, 1f, 1f, 0.68f,
                    V(-0.02869f, -0.05738f, 0.01181f),
                    default(Vector3)),
                PistolKey(0.34f, V(0.00591f, -0.02109f, -0.01097f), V(-12f, 8f, 14f), -6f, 1.12f, 1f, 0.8f,
                    V(-0.03038f, -0.06413f, 0.01013f),
                    default(Vector3)),
                PistolKey(0.36f, V(0.00591f, -0.02109f, -0.01097f), V(-12f, 8f, 14f), 8f, 0.86f, 1f, 0.86f,
                    V(-0.01687f, -0.11941f, -0.03864f),
                    default(Vector3),
                    V(-0.04556f, 0.00844f, 0.03038f)),
                PistolKey(0.43f, V(0.00591f, -0.02109f, -0.01097f), V(-13f, 8f, 14f), 3f, 0.62f, 1f, 1f,
                    V(0.02194f, -0.0974f, -0.05456f),
                    default(Vector3),
                    V(-0.00675f, 0f, 0.00338f)),
                PistolKey(0.49f, V(0.00591f, -0.02025f, -0.01097f), V(-13f, 8f, 14f), 2f, 0.56f, 1f, 0.96f,
                    V(0.02532f, -0.08979f, -0.05347f),
                    default(Vector3),
                    V(-0.00338f, 0f, 0.00169f)),
                PistolKey(0.55f, V(0.00506f, -0.01856f, -0.01013f), V(-12f, 7f, 13f), 1f, 0.22f, 1f, 0.72f,
                    V(0.02785f, -0.053f, -0.04093f),
                    default(Vector3),
                    V(-0.00084f, 0f, 0.00084f)),
                PistolKey(0.58f, V(0.00506f, -0.01772f, -0.01013f), V(-12f, 7f, 13f), 0f, 0.06f, 1f, 0.6f,
                    V(0.02869f, -0.03746f, -0.03612f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.60f, V(0.00506f, -0.01434f, -0.00928f), V(-15f, 7f, 13f), 0f, 0f, 1f, 0.56f,
                    V(0.02869f, -0.03144f, -0.03392f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.63f, V(0.00422f, -0.01603f, -0.00928f), V(-12f, 6f, 12f), 0f, 0f, 1f, 0.45f,
                    V(0.01181f, -0.01688f, -0.01519f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.69f, V(0.00338f, -0.0135f, -0.01013f), V(-8f, -2f, 16f), 0f, 0f, 1f, 0.32f,
                    V(0.02194f, 0.05906f, -0.04219f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.73f, V(0.00253f, -0.01181f, -0.01181f), V(-7f, -5f, 18f), 0f, 0f, 1f, 0.28f,
                    V(0.02531f, 0.08353f, -0.05484f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.76f, V(0.00253f, -0.01181f, -0.01519f), V(-7f, -5f, 18f), 0f, 0f, 1.08f, 0.28f,
                    V(0.02531f, 0.08353f, -0.05738f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.80f, V(0.00253f, -0.01181f, -0.01603f), V(-7f, -5f, 18f), 0f, 0f, 1.08f, 0.28f,
                    V(0.02531f, 0.08353f, -0.05738f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.82f, V(0.00253f, -0.01097f, -0.01434f), V(-8f, -5f, 17f), 0f, 0f, 0f, 0.3f,
                    V(0.02531f, 0.08775f, -0.06244f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.86f, V(0.00169f, -0.00928f, -0.01097f), V(-6f, -4f, 14f), 0f, 0f, 0f, 0.34f,
                    V(0.00844f, 0.09788f, -0.07088f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.92f, V(0.00084f, -0.00506f, -0.00506f), V(-3f, -1f, 7f), 0f, 0f, 0f, 0.18f,
                    V(0.01013f, 0.04219f, -0.02531f),
                    default(Vector3),
                    default(Vector3)),
                PistolKey(0.97f, V(0f, -0.00169f, -0.00169f), V(-1f, 0f, 2f), 0f, 0f, 0f, 0.04f,
                    V(0.00084f, 0.00338f, -0.00169f),
                    default(Vector3),
                    default(Vector3)),
                Rest(1f)
            }, Cue(0.10f, ReloadCue.MagOut), Cue(0.60f, ReloadCue.MagIn), Cue(0.82f, ReloadCue.Action));
            // Between 0.69 and 0.86 the support hand's Y offset is strongly positive (up to
            // 0.09788) and the gun's Y euler turns negative. In the Tactical track, the support
            // hand's Y offsets stay below zero on every key after the first.
            return recipe;
        }

        /// <summary>
        /// Sets only the support hand offset. Chained with RifleFiringHand and RifleMagPath, it
        /// lets a key carry one, two or all three offsets while the rest stay as Key left them.
        /// </summary>
        private static ReloadKey RifleHand(this ReloadKey key, Vector3 supportHand)
        {
            key.HandPos = supportHand;
            return key;
        }

        /// <summary>
        /// Sets only the firing hand offset. The AR15 tracks use it on their first keys only, so
        /// later keys fall back to Key's value and Evaluate blends the offset away.
        /// </summary>
        private static ReloadKey RifleFiringHand(this ReloadKey key, Vector3 firingHand)
        {
            key.RightHandPos = firingHand;
            return key;
        }

        /// <summary>
        /// Sets only the mag path. The rifle tracks use it on the keys where the mag is held off
        /// the gun and leave it out before and after, so the path blends in and out.
        /// </summary>
        private static ReloadKey RifleMagPath(this ReloadKey key, Vector3 path)
        {
            key.MagPos = path;
            return key;
        }

        /// <summary>
        /// Builds the AK recipe. Both tracks open with the same swap: the mag pitch turns to -24 as
        /// mag reaches 0.03, then to -28 as mag reaches 1. The path is then held for three keys,
        /// and mag is back to 0.03 at pitch -20 before pitch and mag reach 0 at MagIn.
        /// </summary>
        private static ReloadRecipe BuildAk47()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Ak47;
            recipe.Style = ReloadActionStyle.AkSideBolt;
            // Unlike the pistols, this direction has a positive Z part; 0.848² + 0.53² ≈ 1.0000.
            recipe.MagOutDir = V(0f, -0.848f, 0.53f);
            recipe.MagTravel = 0.13f;
            // Empty starts from Rest with the action at 0. The action channel is 1 only on the
            // keys at 0.80 and 0.83, and is back to 0 at 0.86, where the Action cue sits.
            recipe.ActionOpenOnEmpty = false;

            // In Tactical the action channel is 0 on every key. MagOut at 0.14 is the last key
            // before the pitch change at 0.23, and MagIn at 0.72 is the key where pitch and mag
            // are both 0.
            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                RifleHand(Key(0.08f, V(0.005f, -0.008f, -0.010f), V(-3f, 5f, 6f), 0f, 0f, 0f, 0.30f),
                    V(-0.018f, -0.027f, -0.0581f)),
                RifleHand(Key(0.14f, V(0.008f, -0.015f, -0.018f), V(-6f, 8f, 10f), 0f, 0f, 0f, 0.50f),
                    V(-0.022f, -0.0353f, -0.0869f)),
                RifleHand(Key(0.23f, V(0.011f, -0.022f, -0.026f), V(-7f, 9f, 13f), -24f, 0.03f, 0f, 1f),
                    V(-0.022f, -0.0298f, -0.0675f)),
                RifleHand(Key(0.34f, V(0.012f, -0.026f, -0.030f), V(-8f, 10f, 15f), -28f, 1f, 0f, 0.97f),
                    V(-0.022f, -0.1347f, 0.0018f)),
                RifleMagPath(RifleHand(Key(0.40f, V(0.012f, -0.028f, -0.030f), V(-8f, 10f, 15f), -26f, 1f, 0f, 0.97f),
                    V(-0.028f, -0.1357f, -0.0495f)), V(-0.006f, 0f, -0.05f)),
                RifleMagPath(RifleHand(Key(0.46f, V(0.012f, -0.027f, -0.030f), V(-8f, 10f, 15f), -22f, 1f, 0f, 0.96f),
                    V(-0.026f, -0.1378f, -0.042f)), V(-0.004f, 0f, -0.04f)),
                RifleMagPath(RifleHand(Key(0.54f, V(0.011f, -0.024f, -0.028f), V(-7f, 9f, 14f), -21f, 0.5f, 0f, 0.95f),
                    V(-0.024f, -0.0831f, -0.0551f)), V(-0.002f, 0f, -0.018f)),
                RifleHand(Key(0.62f, V(0.010f, -0.021f, -0.025f), V(-6f, 8f, 12f), -20f, 0.03f, 0f, 0.93f),
                    V(-0.022f, -0.0318f, -0.0701f)),
                RifleHand(Key(0.72f, V(0.009f, -0.020f, -0.022f), V(-5f, 7f, 10f), 0f, 0f, 0f, 0.88f),
                    V(-0.022f, -0.0353f, -0.0869f)),
                RifleHand(Key(0.80f, V(0.006f, -0.012f, -0.015f), V(-3f, 4f, 6f), 0f, 0f, 0f, 0.50f),
                    V(-0.016f, -0.023f, -0.0461f)),
                RifleHand(Key(0.90f, V(0.002f, -0.004f, -0.005f), V(-1f, 1f, 2f), 0f, 0f, 0f, 0.15f),
                    V(-0.004f, -0.007f, -0.0121f)),
                Rest(1f)
            },
            Cue(0.14f, ReloadCue.MagOut), Cue(0.72f, ReloadCue.MagIn));

            // Empty: mag swap, then the charging handle is pulled back and let go,
            // and the returning handle brings one round from the mag into the chamber.
            recipe.Empty = Track(new[]
            {
                Rest(0f),
                RifleHand(Key(0.07f, V(0.005f, -0.009f, -0.011f), V(-4f, 5f, 7f), 0f, 0f, 0f, 0.30f),
                    V(-0.018f, -0.027f, -0.0581f)),
                RifleHand(Key(0.12f, V(0.009f, -0.017f, -0.020f), V(-6f, 8f, 11f), 0f, 0f, 0f, 0.50f),
                    V(-0.022f, -0.0353f, -0.0869f)),
                RifleHand(Key(0.20f, V(0.011f, -0.024f, -0.028f), V(-8f, 10f, 14f), -24f, 0.03f, 0f, 1f),
                    V(-0.022f, -0.0298f, -0.0675f)),
                RifleHand(Key(0.28f, V(0.012f, -0.027f, -0.031f), V(-9f, 11f, 16f), -28f, 1f, 0f, 0.97f),
                    V(-0.022f, -0.1347f, 0.0018f)),
                RifleMagPath(RifleHand(Key(0.34f, V(0.012f, -0.028f, -0.031f), V(-9f, 11f, 16f), -26f, 1f, 0f, 0.97f),
                    V(-0.028f, -0.1357f, -0.0495f)), V(-0.006f, 0f, -0.05f)),
                RifleMagPath(RifleHand(Key(0.40f, V(0.012f, -0.027f, -0.030f), V(-8f, 10f, 15f), -22f, 1f, 0f, 0.96f),
                    V(-0.026f, -0.1378f, -0.042f)), V(-0.004f, 0f, -0.04f)),
                RifleMagPath(RifleHand(Key(0.47f, V(0.011f, -0.024f, -0.027f), V(-7f, 9f, 13f), -21f, 0.5f, 0f, 0.95f),
                    V(-0.024f, -0.0831f, -0.0551f)), V(-0.002f, 0f, -0.018f)),
                RifleHand(Key(0.54f, V(0.010f, -0.021f, -0.024f), V(-6f, 8f, 12f), -20f, 0.03f, 0f, 0.93f),
                    V(-0.022f, -0.0318f, -0.0701f)),
                RifleHand(Key(0.64f, V(0.009f, -0.019f, -0.022f), V(-6f, 8f, 11f), 0f, 0f, 0f, 0.88f),
                    V(-0.022f, -0.0353f, -0.0869f)),
                // Fingers meeting on the charging handle.
                RifleHand(Key(0.66f, V(0.009f, -0.018f, -0.021f), V(-5f, 7f, 15f), 0f, 0f, 0f, 0.60f),
                    V(-0.062f, -0.027f, -0.0941f)),
                RifleHand(Key(0.69f, V(0.009f, -0.017f, -0.020f), V(-5f, 7f, 22f), 0f, 0f, 0f, 0.50f),
                    V(-0.065f, 0.118f, -0.1541f)),
                // Slight pull on the charging handle.
                RifleHand(Key(0.71f, V(0.008f, -0.017f, -0.019f), V(-5f, 6f, 28f), 0f, 0f, 0f, 0.45f),
                    V(0.045f, 0.143f, -0.1741f)),
                // Letting go of the charging handle.
                RifleHand(Key(0.74f, V(0.008f, -0.016f, -0.018f), V(-5f, 6f, 32f), 0f, 0f, 0f, 0.40f),
                    V(0.047f, 0.1131f, -0.1092f)),
                // Spring release, the round is chambered.
                RifleHand(Key(0.80f, V(0.008f, -0.015f, -0.016f), V(-5f, 6f, 36f), 0f, 0f, 1f, 0.40f),
                    V(0.047f, 0.1131f, -0.2189f)),
                // Gun drop.
                RifleHand(Key(0.83f, V(0.008f, -0.015f, -0.016f), V(-5f, 6f, AwpLiftDegrees), 0f, 0f, 1f, 0.40f),
                    V(0.047f, 0.1171f, -0.2189f)),
                RifleHand(Key(0.86f, V(0.007f, -0.013f, -0.014f), V(-4f, 5f, 30f), 0f, 0f, 0f, 0.40f),
                    V(0.057f, 0.1291f, -0.2229f)),
                RifleHand(Key(0.90f, V(0.005f, -0.010f, -0.010f), V(-3f, 4f, 22f), 0f, 0f, 0f, 0.35f),
                    V(-0.05f, 0.138f, -0.1641f)),
                RifleHand(Key(0.95f, V(0.002f, -0.005f, -0.005f), V(-1f, 2f, 10f), 0f, 0f, 0f, 0.20f),
                    V(-0.055f, 0.013f, -0.0291f)),
                Rest(1f)
            }, Cue(0.12f, ReloadCue.MagOut), Cue(0.64f, ReloadCue.MagIn), Cue(0.86f, ReloadCue.Action));
            // After MagIn at 0.64 the support hand offset swings to X near 0.05, Y above 0.11 and
            // Z down to -0.2229 by 0.86, then heads back toward zero by 0.95. Over the same
            // stretch the gun's Z euler climbs from 15 to 36 at 0.80.
            return recipe;
        }

        /// <summary>
        /// Builds the AR15 recipe. Tactical carries a small firing hand offset on its first three
        /// keys only. Both tracks hold the mag at 1 along a drawn-out path and bring it back to
        /// 0.12 for three keys before the 0 at MagIn.
        /// </summary>
        private static ReloadRecipe BuildAr15()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Ar15;
            recipe.Style = ReloadActionStyle.ArBoltCatch;
            // Straight down, like the AWP and MAC10.
            recipe.MagOutDir = V(0f, -1f, 0f);
            recipe.MagTravel = 0.11f;
            // Empty begins at RestActionOpen. The action channel stays 1 on every key up to 0.84
            // and is 0 at 0.86, where the Action cue sits.
            recipe.ActionOpenOnEmpty = true;
            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                RifleFiringHand(RifleHand(Key(0.06f, V(0.003f, -0.006f, -0.007f), V(-2f, 3f, 4f), 0f, 0f, 0f, 0.35f),
                    V(-0.018f, -0.0500f, -0.0324f)), V(0.004f, 0.003f, 0.010f)),
                RifleFiringHand(RifleHand(Key(0.11f, V(0.006f, -0.012f, -0.016f), V(-4f, 5f, 7f), 0f, 0f, 0f, 0.7f),
                    V(-0.022f, -0.0772f, -0.1030f)), V(0.004f, 0.003f, 0.010f)),
                RifleFiringHand(RifleHand(Key(0.14f, V(0.007f, -0.014f, -0.019f), V(-5f, 6f, 8f), 0f, 0f, 0f, 0.75f),
                    V(-0.022f, -0.0772f, -0.1030f)), V(0.004f, 0.003f, 0.010f)),
                RifleHand(Key(0.26f, V(0.008f, -0.018f, -0.024f), V(-6f, 7f, 9f), 0f, 1f, 0f, 0.85f),
                    V(-0.022f, -0.1872f, -0.1030f)),
                RifleMagPath(RifleHand(Key(0.34f, V(0.008f, -0.019f, -0.024f), V(-6f, 7f, 9f), 0f, 1f, 0f, 0.9f),
                    V(-0.026f, -0.1872f, -0.1330f)), V(-0.004f, 0f, -0.030f)),
                RifleMagPath(RifleHand(Key(0.40f, V(0.008f, -0.019f, -0.024f), V(-6f, 7f, 9f), 0f, 1f, 0f, 0.9f),
                    V(-0.024f, -0.1872f, -0.1190f)), V(-0.002f, 0f, -0.016f)),
                RifleHand(Key(0.52f, V(0.006f, -0.015f, -0.019f), V(-5f, 6f, 8f), 0f, 0.12f, 0f, 0.85f),
                    V(-0.022f, -0.0904f, -0.1030f)),
                RifleHand(Key(0.56f, V(0.006f, -0.015f, -0.019f), V(-5f, 6f, 8f), 0f, 0.12f, 0f, 0.87f),
                    V(-0.04f, -0.1716f, -0.1171f)),
                RifleHand(Key(0.61f, V(0.006f, -0.014f, -0.018f), V(-5f, 5f, 7f), 0f, 0.12f, 0f, 0.9f),
                    V(0f, -0.1916f, -0.1171f)),
                RifleHand(Key(0.66f, V(0.006f, -0.010f, -0.017f), V(-6.5f, 5f, 6f), 0f, 0f, 0f, 1.0f),
                    V(0f, -0.1584f, -0.1171f)),
                RifleHand(Key(0.72f, V(0.005f, -0.012f, -0.015f), V(-4f, 4f, 5f), 0f, 0f, 0f, 0.8f),
                    V(0f, -0.1764f, -0.1171f)),
                RifleHand(Key(0.78f, V(0.004f, -0.009f, -0.012f), V(-3f, 3f, 4f), 0f, 0f, 0f, 0.6f),
                    V(-0.010f, -0.1650f, -0.0394f)),
                RifleHand(Key(0.88f, V(0.002f, -0.005f, -0.006f), V(-2f, 2f, 2f), 0f, 0f, 0f, 0.25f),
                    V(-0.010f, -0.0450f, -0.0144f)),
                Rest(1f)
            }, Cue(0.14f, ReloadCue.MagOut), Cue(0.66f, ReloadCue.MagIn));

            // The bolt stays locked back through the mag change and is released
            // once the new mag is seated.
            recipe.Empty = Track(new[]
            {
                RestActionOpen(0f),
                RifleFiringHand(RifleHand(Key(0.06f, V(0.003f, -0.006f, -0.008f), V(-2f, 3f, 4f), 0f, 0f, 1f, 0.3f),
                    V(-0.018f, -0.0500f, -0.0324f)), V(0.004f, 0.003f, 0.010f)),
                RifleFiringHand(RifleHand(Key(0.12f, V(0.006f, -0.013f, -0.017f), V(-4f, 5f, 7f), 0f, 0f, 1f, 0.55f),
                    V(-0.040f, -0.0950f, -0.0694f)), V(0.004f, 0.003f, 0.010f)),
                RifleHand(Key(0.22f, V(0.008f, -0.018f, -0.024f), V(-6f, 7f, 9f), 0f, 1f, 1f, 0.85f),
                    V(-0.050f, -0.1500f, -0.1144f)),
                RifleMagPath(RifleHand(Key(0.28f, V(0.008f, -0.019f, -0.025f), V(-6f, 7f, 9f), 0f, 1f, 1f, 0.9f),
                    V(-0.026f, -0.1872f, -0.1330f)), V(-0.004f, 0f, -0.030f)),
                RifleHand(Key(0.44f, V(0.007f, -0.016f, -0.021f), V(-5f, 6f, 8f), 0f, 0.12f, 1f, 0.85f),
                    V(-0.022f, -0.0904f, -0.1030f)),
                RifleHand(Key(0.48f, V(0.007f, -0.016f, -0.021f), V(-5f, 6f, 8f), 0f, 0.12f, 1f, 0.87f),
                    V(-0.040f, -0.1716f, -0.1171f)),
                RifleHand(Key(0.53f, V(0.006f, -0.015f, -0.019f), V(-5f, 5f, 7f), 0f, 0.12f, 1f, 0.9f),
                    V(0f, -0.1916f, -0.1171f)),
                RifleHand(Key(0.58f, V(0.006f, -0.011f, -0.018f), V(-6.5f, 5f, 6f), 0f, 0f, 1f, 1.0f),
                    V(0f, -0.1584f, -0.1171f)),
                RifleHand(Key(0.63f, V(0.006f, -0.013f, -0.017f), V(-4f, 5f, 6f), 0f, 0f, 1f, 0.8f),
                    V(0f, -0.1734f, -0.1171f)),
                RifleHand(Key(0.66f, V(0.006f, -0.013f, -0.016f), V(-4f, 5f, 5f), 0f, 0f, 1f, 0.72f),
                    V(-0.048f, -0.1700f, -0.1144f)),
                RifleHand(Key(0.71f, V(0.006f, -0.012f, -0.015f), V(-4f, 4f, 3f), 0f, 0f, 1f, 0.62f),
                    V(-0.055f, -0.0750f, -0.1444f)),
                RifleHand(Key(0.78f, V(0.005f, -0.011f, -0.013f), V(-4f, 4f, -2f), 0f, 0f, 1f, 0.55f),
                    V(-0.0544f, -0.0050f, -0.1684f)),
                RifleHand(Key(0.84f, V(0.005f, -0.010f, -0.012f), V(-4f, 4f, -6f), 0f, 0f, 1f, 0.50f),
                    V(-0.0424f, -0.0050f, -0.1684f)),
                RifleHand(Key(0.86f, V(0.005f, -0.008f, -0.012f), V(-3f, 3f, -5f), 0f, 0f, 0f, 0.45f),
                    V(-0.0414f, -0.0050f, -0.1684f)),
                RifleHand(Key(0.89f, V(0.004f, -0.007f, -0.010f), V(-2f, 3f, -4f), 0f, 0f, 0f, 0.35f),
                    V(-0.0584f, -0.0050f, -0.1684f)),
                RifleHand(Key(0.95f, V(0.002f, -0.003f, -0.004f), V(-1f, 1f, -2f), 0f, 0f, 0f, 0.15f),
                    V(-0.0580f, 0f, -0.0294f)),
                Rest(1f)
            }, Cue(0.12f, ReloadCue.MagOut), Cue(0.58f, ReloadCue.MagIn), Cue(0.86f, ReloadCue.Action));
            // In both AR15 tracks the MagOut key still has mag 0 and the next key has mag 1, so
            // the whole drop is blended over one span: 0.14 to 0.26 in Tactical, 0.12 to 0.22 in
            // Empty.
            return recipe;
        }

        /// <summary>
        /// Sets all four offsets at once: support hand, firing hand, mag path and action turn. Any
        /// argument left out is written as zero, so .Smg(hand) also clears the other three. A track
        /// that wants a turn held must repeat it on every key, as the MP5 Empty track does with (0,
        /// 0, -50).
        /// </summary>
        private static ReloadKey Smg(this ReloadKey key,
            Vector3 hand = default(Vector3),
            Vector3 grip = default(Vector3),
            Vector3 mag = default(Vector3),
            Vector3 turn = default(Vector3))
        {
            key.HandPos = hand;
            key.RightHandPos = grip;
            key.MagPos = mag;
            key.ActionEuler = turn;
            return key;
        }

        /// <summary>
        /// Builds the MP5 recipe. In both tracks the mag pitch swings from -50 to 14 within 0.005
        /// (0.37 to 0.375 in Tactical, 0.415 to 0.42 in Empty), while the mag path moves to a new
        /// point. Evaluate sweeps linearly across that short gap.
        /// </summary>
        private static ReloadRecipe BuildMp5()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Mp5;
            recipe.Style = ReloadActionStyle.Mp5LockAndSlap;
            // This direction has a positive Z part; 0.97² + 0.243² ≈ 1.000.
            recipe.MagOutDir = V(0f, -0.9700f, 0.2430f);
            recipe.MagTravel = 0.12f;
            // Empty starts from Rest. The action channel reaches 1 at 0.11 and holds to 0.83,
            // peaks at 1.06 at 0.87, and is 0 at 0.90, where the Action cue sits.
            recipe.ActionOpenOnEmpty = false;

            // Tactical leaves the firing hand and the action turn at zero on every key, because
            // each .Smg call passes only the support hand and sometimes a mag path.
            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                Key(0.07f, V(0.004f, -0.009f, -0.010f), V(-3f, 5f, 5f), 0f, 0f, 0f, 0.40f).Smg(V(-0.048f, -0.035f, -0.0353f)),
                Key(0.13f, V(0.006f, -0.016f, -0.018f), V(-5f, 9f, 9f), 0f, 0f, 0f, 0.66f).Smg(V(-0.034f, -0.0778f, -0.0930f)),
                Key(0.15f, V(0.007f, -0.018f, -0.020f), V(-6f, 10f, 10f), 0f, 0.04f, 0f, 0.66f).Smg(V(-0.034f, -0.0825f, -0.0918f)),
                Key(0.22f, V(0.009f, -0.024f, -0.027f), V(-8f, 13f, 13f), -6f, 0.45f, 0f, 0.66f).Smg(V(-0.034f, -0.1302f, -0.0799f)),
                Key(0.26f, V(0.009f, -0.026f, -0.029f), V(-8f, 14f, 14f), -9f, 0.75f, 0f, 0.66f).Smg(V(-0.040f, -0.1546f, -0.0738f)),
                Key(0.30f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), -14f, 1f, 0f, 0.66f).Smg(V(-0.052f, -0.1788f, -0.1004f)),
                Key(0.37f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), -50f, 1f, 0f, 0.95f)
                    .Smg(V(-0.0685f, -0.2120f, -0.1370f), default(Vector3), V(0f, -0.12f, 0.035f)),
                Key(0.375f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), 14f, 1f, 0f, 1f)
                    .Smg(V(-0.0700f, -0.2150f, -0.1403f), default(Vector3), V(-0.044f, 0.0152f, -0.0865f)),
                Key(0.40f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), 14f, 1f, 0f, 1f)
                    .Smg(V(-0.0700f, -0.1930f, -0.1363f), default(Vector3), V(-0.044f, 0.0372f, -0.0825f)),
                Key(0.50f, V(0.009f, -0.025f, -0.028f), V(-8f, 13f, 13f), 12f, 0.55f, 0f, 0.9f)
                    .Smg(V(-0.0360f, -0.1938f, -0.0810f), default(Vector3), V(-0.010f, -0.016f, -0.014f)),
                Key(0.60f, V(0.008f, -0.021f, -0.024f), V(-7f, 11f, 11f), 4f, 0.14f, 0f, 0.8f)
                    .Smg(V(-0.0260f, -0.1301f, -0.0789f)),
                Key(0.66f, V(0.008f, -0.020f, -0.023f), V(-7f, 11f, 11f), 0f, 0f, 0f, 0.75f)
                    .Smg(V(-0.0260f, -0.1098f, -0.0830f)),
                Key(0.76f, V(0.005f, -0.013f, -0.015f), V(-4f, 7f, 7f), 0f, 0f, 0f, 0.45f)
                    .Smg(V(-0.0200f, -0.0200f, -0.0253f)),
                Key(0.88f, V(0.002f, -0.006f, -0.007f), V(-2f, 3f, 3f), 0f, 0f, 0f, 0.15f)
                    .Smg(V(-0.0040f, -0.0060f, -0.0053f)),
                Rest(1f)
            }, Cue(0.15f, ReloadCue.MagOut), Cue(0.66f, ReloadCue.MagIn));

            // Empty: the hand goes over the gun to lock the cocking handle back,
            // swaps the mag, and comes back over the top to slap the handle home.
            recipe.Empty = Track(new[]
            {
                Rest(0f),
                Key(0.04f, V(0.002f, -0.004f, -0.003f), V(-2f, -2f, -6f), 0f, 0f, 0f, 0.35f).Smg(V(-0.05f, 0.06f, 0.0247f)),
                Key(0.07f, V(0.003f, -0.006f, -0.004f), V(-3f, -3f, -11f), 0f, 0f, 0f, 0.6f).Smg(V(-0.0508f, 0.1072f, 0.0435f)),
                Key(0.11f, V(0.004f, -0.008f, -0.008f), V(-4f, -4f, -13f), 0f, 0f, 1f, 0.66f).Smg(V(-0.0508f, 0.1072f, -0.0324f)),
                Key(0.13f, V(0.004f, -0.008f, -0.008f), V(-4f, -4f, -14f), 0f, 0f, 1f, 0.66f)
                    .Smg(V(-0.0196f, 0.129f, -0.0324f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.15f, V(0.004f, -0.009f, -0.010f), V(-4f, -1f, -8f), 0f, 0f, 1f, 0.66f)
                    .Smg(V(-0.064f, 0.095f, -0.0433f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.17f, V(0.005f, -0.011f, -0.012f), V(-4f, 2f, -2f), 0f, 0f, 1f, 0.66f)
                    .Smg(V(-0.06f, 0.01f, -0.0653f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.21f, V(0.006f, -0.013f, -0.015f), V(-5f, 7f, 7f), 0f, 0f, 1f, 0.66f)
                    .Smg(V(-0.034f, -0.0778f, -0.093f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.22f, V(0.006f, -0.014f, -0.016f), V(-5f, 8f, 8f), 0f, 0.04f, 1f, 0.66f)
                    .Smg(V(-0.034f, -0.0825f, -0.0918f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.28f, V(0.009f, -0.024f, -0.027f), V(-8f, 13f, 13f), -6f, 0.45f, 1f, 0.66f)
                    .Smg(V(-0.034f, -0.1302f, -0.0799f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.31f, V(0.009f, -0.026f, -0.029f), V(-8f, 14f, 14f), -9f, 0.75f, 1f, 0.66f)
                    .Smg(V(-0.04f, -0.1546f, -0.0738f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.35f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), -14f, 1f, 1f, 0.66f)
                    .Smg(V(-0.052f, -0.1788f, -0.1004f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.415f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), -50f, 1f, 1f, 0.95f)
                    .Smg(V(-0.0685f, -0.2120f, -0.1370f), default(Vector3), V(0f, -0.12f, 0.035f), V(0f, 0f, -50f)),
                Key(0.42f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), 14f, 1f, 1f, 1f)
                    .Smg(V(-0.07f, -0.2150f, -0.1403f), default(Vector3), V(-0.044f, 0.0152f, -0.0865f), V(0f, 0f, -50f)),
                Key(0.45f, V(0.010f, -0.028f, -0.031f), V(-9f, 15f, 15f), 14f, 1f, 1f, 1f)
                    .Smg(V(-0.07f, -0.1930f, -0.1363f), default(Vector3), V(-0.044f, 0.0372f, -0.0825f), V(0f, 0f, -50f)),
                Key(0.55f, V(0.009f, -0.024f, -0.027f), V(-8f, 12f, 12f), 12f, 0.55f, 1f, 0.9f)
                    .Smg(V(-0.036f, -0.1938f, -0.0810f), default(Vector3), V(-0.010f, -0.016f, -0.014f), V(0f, 0f, -50f)),
                Key(0.63f, V(0.008f, -0.021f, -0.023f), V(-7f, 11f, 11f), 4f, 0.14f, 1f, 0.8f)
                    .Smg(V(-0.026f, -0.1301f, -0.0789f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.68f, V(0.008f, -0.020f, -0.022f), V(-7f, 11f, 11f), 0f, 0f, 1f, 0.75f)
                    .Smg(V(-0.0260f, -0.1098f, -0.0830f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.71f, V(0.007f, -0.018f, -0.019f), V(-6f, 7f, 4f), 0f, 0f, 1f, 0.73f)
                    .Smg(V(-0.06f, -0.055f, -0.0753f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.75f, V(0.007f, -0.016f, -0.016f), V(-5f, 2f, -4f), 0f, 0f, 1f, 0.72f)
                    .Smg(V(-0.06f, 0.06f, -0.0453f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.83f, V(0.006f, -0.012f, -0.012f), V(-5f, -3f, -12f), 0f, 0f, 1f, 0.8f)
                    .Smg(V(-0.0218f, 0.1647f, -0.0314f), default(Vector3), default(Vector3), V(0f, 0f, -50f)),
                Key(0.87f, V(0.006f, -0.016f, -0.012f), V(-4f, -3f, -10f), 0f, 0f, 1.06f, 0.78f)
                    .Smg(V(-0.0338f, 0.1247f, -0.036f)),
                Key(0.90f, V(0.005f, -0.014f, -0.010f), V(-4f, -2f, -8f), 0f, 0f, 0f, 0.7f)
                    .Smg(V(-0.0398f, 0.1107f, -0.028f)),
                Key(0.93f, V(0.004f, -0.010f, -0.007f), V(-3f, -2f, -6f), 0f, 0f, 0f, 0.5f)
                    .Smg(V(-0.064f, 0.07f, -0.0103f)),
                Key(0.96f, V(0.002f, -0.004f, -0.003f), V(-2f, -1f, -2f), 0f, 0f, 0f, 0.25f)
                    .Smg(V(-0.058f, -0.005f, -0.0033f)),
                Rest(1f)
            }, Cue(0.13f, ReloadCue.ActionOpen),
               Cue(0.22f, ReloadCue.MagOut), Cue(0.68f, ReloadCue.MagIn),
               Cue(0.90f, ReloadCue.Action));
            // In Empty the action turn of -50 about Z is set from 0.13, where the ActionOpen cue
            // sits, through 0.83. The 0.87 key leaves it out, so the turn blends from -50 back to
            // 0 over 0.83 to 0.87 and is -25 halfway.
            return recipe;
        }

        /// <summary>
        /// Builds the MAC10 recipe. Both tracks share the swap: the mag pitch rises to 38 while mag
        /// is held at 1. It then flips to -10 within 0.005 (0.41 to 0.415 in Tactical, 0.39 to
        /// 0.395 in Empty) as the mag path jumps to a new point.
        /// </summary>
        private static ReloadRecipe BuildMac10()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Mac10;
            recipe.Style = ReloadActionStyle.Mac10TopKnob;
            // Straight down, with the longest travel of the magazine recipes here at 0.14.
            recipe.MagOutDir = V(0f, -1f, 0f);
            recipe.MagTravel = 0.14f;
            // Empty starts from Rest. The action channel is 0 on every key except 0.84, where it
            // is 1, so it ramps up over 0.76 to 0.84 and back down by 0.88, the Action cue.
            recipe.ActionOpenOnEmpty = false;

            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                Key(0.07f, V(0.004f, -0.017f, -0.009f), V(-6f, 5f, 5f), 0f, 0f, 0f, 0.35f)
                    .Smg(V(-0.045f, -0.068f, -0.041f)),
                Key(0.14f, V(0.007f, -0.032f, -0.018f), V(-11f, 9f, 8f), 0f, 0f, 0f, 0.62f)
                    .Smg(V(-0.030f, -0.0988f, -0.1258f)),
                Key(0.16f, V(0.007f, -0.034f, -0.019f), V(-12f, 9f, 9f), 0f, 0.03f, 0f, 0.62f)
                    .Smg(V(-0.030f, -0.1030f, -0.1258f)),
                Key(0.20f, V(0.008f, -0.038f, -0.021f), V(-13f, 10f, 10f), 0f, 0.2f, 0f, 0.66f)
                    .Smg(V(-0.062f, -0.1180f, -0.1410f)),
                Key(0.26f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), 0f, 0.5f, 0f, 0.70f)
                    .Smg(V(-0.078f, -0.1680f, -0.1480f)),
                Key(0.31f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), 3f, 0.84f, 0f, 0.72f)
                    .Smg(V(-0.074f, -0.2180f, -0.1530f)),
                Key(0.34f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), 6f, 1f, 0f, 0.75f)
                    .Smg(V(-0.068f, -0.2480f, -0.1550f)),
                Key(0.41f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), 38f, 1f, 0f, 0.95f)
                    .Smg(V(-0.0668f, -0.2540f, -0.1554f), default(Vector3), V(0f, -0.11f, 0.02f)),
                Key(0.415f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), -10f, 1f, 0f, 1f)
                    .Smg(V(-0.065f, -0.2630f, -0.1560f), default(Vector3), V(-0.041f, 0.0008f, -0.0402f)),
                Key(0.44f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), -10f, 1f, 0f, 1f)
                    .Smg(V(-0.065f, -0.2380f, -0.1500f), default(Vector3), V(-0.041f, 0.0258f, -0.0342f)),
                Key(0.53f, V(0.009f, -0.042f, -0.024f), V(-15f, 12f, 11f), -8f, 0.6f, 0f, 0.9f)
                    .Smg(V(-0.034f, -0.2078f, -0.1038f), default(Vector3), V(-0.010f, 0f, 0.012f)),
                Key(0.59f, V(0.009f, -0.040f, -0.022f), V(-14f, 11f, 10f), -2f, 0.2f, 0f, 0.82f)
                    .Smg(V(-0.024f, -0.1518f, -0.1158f)),
                Key(0.62f, V(0.009f, -0.041f, -0.023f), V(-14f, 11f, 10f), 0f, 0.1f, 0f, 0.8f)
                    .Smg(V(-0.006f, -0.2228f, -0.1158f)),
                Key(0.65f, V(0.008f, -0.034f, -0.019f), V(-12f, 9f, 9f), 0f, 0f, 0f, 0.74f)
                    .Smg(V(-0.006f, -0.1838f, -0.1158f)),
                Key(0.72f, V(0.006f, -0.026f, -0.014f), V(-9f, 6f, 6f), 0f, 0f, 0f, 0.55f)
                    .Smg(V(-0.050f, -0.1380f, -0.0760f)),
                Key(0.80f, V(0.004f, -0.017f, -0.009f), V(-6f, 4f, 4f), 0f, 0f, 0f, 0.38f)
                    .Smg(V(-0.035f, -0.0430f, -0.0260f)),
                Key(0.90f, V(0.002f, -0.008f, -0.004f), V(-2f, 2f, 2f), 0f, 0f, 0f, 0.15f)
                    .Smg(V(-0.006f, -0.0080f, -0.0060f)),
                Rest(1f)
            }, Cue(0.16f, ReloadCue.MagOut), Cue(0.65f, ReloadCue.MagIn));

            // Empty: the mag swap is followed by the support hand working the
            // charging handle on top of the receiver.
            recipe.Empty = Track(new[]
            {
                Rest(0f),
                Key(0.06f, V(0.004f, -0.018f, -0.010f), V(-6f, 5f, 5f), 0f, 0f, 0f, 0.35f)
                    .Smg(V(-0.045f, -0.068f, -0.041f)),
                Key(0.12f, V(0.007f, -0.032f, -0.018f), V(-11f, 9f, 8f), 0f, 0f, 0f, 0.62f)
                    .Smg(V(-0.030f, -0.0988f, -0.1258f)),
                Key(0.14f, V(0.007f, -0.034f, -0.019f), V(-12f, 9f, 9f), 0f, 0.03f, 0f, 0.62f)
                    .Smg(V(-0.030f, -0.1030f, -0.1258f)),
                Key(0.18f, V(0.008f, -0.038f, -0.021f), V(-13f, 10f, 10f), 0f, 0.2f, 0f, 0.66f)
                    .Smg(V(-0.062f, -0.1180f, -0.1410f)),
                Key(0.24f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), 0f, 0.5f, 0f, 0.70f)
                    .Smg(V(-0.078f, -0.1680f, -0.1480f)),
                Key(0.29f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), 3f, 0.84f, 0f, 0.72f)
                    .Smg(V(-0.074f, -0.2180f, -0.1530f)),
                Key(0.32f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), 6f, 1f, 0f, 0.75f)
                    .Smg(V(-0.068f, -0.2480f, -0.1550f)),
                Key(0.39f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), 38f, 1f, 0f, 0.95f)
                    .Smg(V(-0.0668f, -0.2540f, -0.1554f), default(Vector3), V(0f, -0.11f, 0.02f)),
                Key(0.395f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), -10f, 1f, 0f, 1f)
                    .Smg(V(-0.065f, -0.2630f, -0.1560f), default(Vector3), V(-0.041f, 0.0008f, -0.0402f)),
                Key(0.42f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), -10f, 1f, 0f, 1f)
                    .Smg(V(-0.065f, -0.2380f, -0.1500f), default(Vector3), V(-0.041f, 0.0258f, -0.0342f)),
                Key(0.51f, V(0.009f, -0.043f, -0.024f), V(-15f, 12f, 11f), -8f, 0.6f, 0f, 0.9f)
                    .Smg(V(-0.034f, -0.2078f, -0.1038f), default(Vector3), V(-0.010f, 0f, 0.012f)),
                Key(0.57f, V(0.009f, -0.040f, -0.022f), V(-14f, 11f, 10f), -2f, 0.2f, 0f, 0.82f)
                    .Smg(V(-0.024f, -0.1518f, -0.1158f)),
                Key(0.60f, V(0.009f, -0.041f, -0.023f), V(-14f, 11f, 10f), 0f, 0.1f, 0f, 0.8f)
                    .Smg(V(-0.006f, -0.2228f, -0.1158f)),
                Key(0.63f, V(0.008f, -0.034f, -0.019f), V(-12f, 9f, 9f), 0f, 0f, 0f, 0.74f)
                    .Smg(V(-0.006f, -0.1838f, -0.1158f)),
                Key(0.66f, V(0.007f, -0.031f, -0.017f), V(-13f, 7f, 8f), 0f, 0f, 0f, 0.70f)
                    .Smg(V(-0.062f, -0.1180f, -0.1060f)),
                Key(0.70f, V(0.006f, -0.028f, -0.015f), V(-14f, 4f, 6f), 0f, 0f, 0f, 0.66f)
                    .Smg(V(-0.058f, 0.0520f, -0.0860f)),
                Key(0.73f, V(0.006f, -0.026f, -0.017f), V(-14f, 3f, 5f), 0f, 0f, 0f, 0.68f)
                    .Smg(V(-0.050f, 0.1070f, -0.0860f)),
                Key(0.76f, V(0.006f, -0.024f, -0.018f), V(-14f, 2f, 5f), 0f, 0f, 0f, 0.70f)
                    .Smg(V(-0.020f, 0.1034f, -0.0915f)),
                Key(0.84f, V(0.005f, -0.022f, -0.024f), V(-12f, 2f, 4f), 0f, 0f, 1f, 0.74f)
                    .Smg(V(-0.020f, 0.1034f, -0.1590f)),
                Key(0.88f, V(0.004f, -0.018f, -0.012f), V(-9f, 2f, 4f), 0f, 0f, 0f, 0.70f)
                    .Smg(V(-0.020f, 0.1114f, -0.1590f)),
                Key(0.92f, V(0.003f, -0.013f, -0.008f), V(-6f, 2f, 3f), 0f, 0f, 0f, 0.55f)
                    .Smg(V(-0.058f, 0.0920f, -0.1260f)),
                Key(0.96f, V(0.001f, -0.005f, -0.003f), V(-2f, 1f, 1f), 0f, 0f, 0f, 0.25f)
                    .Smg(V(-0.055f, -0.0030f, -0.0460f)),
                Rest(1f)
            }, Cue(0.14f, ReloadCue.MagOut), Cue(0.63f, ReloadCue.MagIn),
               Cue(0.88f, ReloadCue.Action));
            // After MagIn at 0.63 the support hand offset climbs to a positive Y of 0.1034 and
            // 0.1114 on the 0.84 and 0.88 keys. It is pushed to Z -0.1590 on those two keys before
            // easing back to near zero at 0.96.
            return recipe;
        }

        /// <summary>
        /// Builds the MP9 recipe. Its swap flips the mag pitch from 40 to -6 within 0.005 (0.285 to
        /// 0.29 in Tactical, 0.265 to 0.27 in Empty) with a jump in mag path. The gun yaws to about
        /// 21 degrees on Y during the swap. Empty's later keys tilt the gun's X euler positive
        /// while the support hand reaches up and back.
        /// </summary>
        private static ReloadRecipe BuildMp9()
        {
            ReloadRecipe recipe = new ReloadRecipe();
            recipe.Id = WeaponId.Mp9;
            recipe.Style = ReloadActionStyle.Mp9RearHandle;
            // Direction of unit length: 0.951² + 0.309² ≈ 1.000.
            recipe.MagOutDir = V(0f, -0.9510f, -0.3090f);
            recipe.MagTravel = 0.12f;
            // Empty starts from Rest. The action channel is 1 only on the 0.68 key, so it ramps up
            // from 0.61 and is back to 0 at 0.72, where the Action cue sits.
            recipe.ActionOpenOnEmpty = false;

            recipe.Tactical = Track(new[]
            {
                Rest(0f),
                Key(0.05f, V(0.002f, -0.006f, -0.004f), V(-2f, 7f, -4f), 0f, 0f, 0f, 0.35f)
                    .Smg(V(-0.02f, -0.025f, -0.0491f)),
                Key(0.10f, V(0.004f, -0.012f, -0.009f), V(-4f, 13f, -7f), 0f, 0f, 0f, 0.62f)
                    .Smg(V(-0.028f, -0.0795f, -0.1412f)),
                Key(0.12f, V(0.004f, -0.014f, -0.010f), V(-4f, 14f, -8f), 0f, 0.04f, 0f, 0.62f)
                    .Smg(V(-0.028f, -0.0841f, -0.1427f)),
                Key(0.17f, V(0.005f, -0.020f, -0.014f), V(-6f, 19f, -11f), 0f, 0.5f, 0f, 0.68f)
                    .Smg(V(-0.075f, -0.150f, -0.1791f)),
                Key(0.20f, V(0.006f, -0.022f, -0.015f), V(-7f, 20f, -12f), 4f, 0.85f, 0f, 0.72f)
                    .Smg(V(-0.068f, -0.200f, -0.1891f)),
                Key(0.22f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), 8f, 1f, 0f, 0.75f)
                    .Smg(V(-0.062f, -0.225f, -0.1931f)),
                Key(0.285f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), 40f, 1f, 0f, 0.95f)
                    .Smg(V(-0.0612f, -0.229f, -0.1935f), default(Vector3), V(0f, -0.10f, -0.03f)),
                Key(0.29f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), -6f, 1f, 0f, 1f)
                    .Smg(V(-0.06f, -0.235f, -0.1941f), default(Vector3), V(-0.034f, -0.0154f, -0.0078f)),
                Key(0.31f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), -6f, 1f, 0f, 1f)
                    .Smg(V(-0.06f, -0.213f, -0.1881f), default(Vector3), V(-0.034f, 0.0066f, -0.0018f)),
                Key(0.38f, V(0.006f, -0.022f, -0.015f), V(-7f, 20f, -12f), -6f, 0.55f, 0f, 0.9f)
                    .Smg(V(-0.036f, -0.1743f, -0.1616f), default(Vector3), V(-0.010f, -0.006f, 0.008f)),
                Key(0.44f, V(0.005f, -0.020f, -0.014f), V(-6f, 18f, -11f), -2f, 0.12f, 0f, 0.8f)
                    .Smg(V(-0.026f, -0.1192f, -0.1536f)),
                Key(0.49f, V(0.005f, -0.018f, -0.012f), V(-6f, 17f, -10f), 0f, 0f, 0f, 0.66f)
                    .Smg(V(-0.026f, -0.1015f, -0.1492f)),
                Key(0.66f, V(0.003f, -0.011f, -0.007f), V(-4f, 10f, -6f), 0f, 0f, 0f, 0.40f)
                    .Smg(V(-0.02f, -0.015f, -0.0291f)),
                Key(0.84f, V(0.001f, -0.004f, -0.003f), V(-1f, 4f, -2f), 0f, 0f, 0f, 0.12f)
                    .Smg(V(-0.006f, 0.002f, -0.0091f)),
                Rest(1f)
            }, Cue(0.12f, ReloadCue.MagOut), Cue(0.49f, ReloadCue.MagIn));

            // Empty: after the mag swap the support hand reaches back to the
            // charging handle, pulls it and lets it run home.
            recipe.Empty = Track(new[]
            {
                Rest(0f),
                Key(0.04f, V(0.002f, -0.006f, -0.004f), V(-2f, 7f, -4f), 0f, 0f, 0f, 0.35f)
                    .Smg(V(-0.02f, -0.025f, -0.0491f)),
                Key(0.08f, V(0.004f, -0.012f, -0.009f), V(-4f, 13f, -7f), 0f, 0f, 0f, 0.62f)
                    .Smg(V(-0.028f, -0.0795f, -0.1412f)),
                Key(0.10f, V(0.004f, -0.014f, -0.010f), V(-4f, 14f, -8f), 0f, 0.04f, 0f, 0.62f)
                    .Smg(V(-0.028f, -0.0841f, -0.1427f)),
                Key(0.15f, V(0.005f, -0.020f, -0.014f), V(-6f, 19f, -11f), 0f, 0.5f, 0f, 0.68f)
                    .Smg(V(-0.075f, -0.150f, -0.1791f)),
                Key(0.18f, V(0.006f, -0.022f, -0.015f), V(-7f, 20f, -12f), 4f, 0.85f, 0f, 0.72f)
                    .Smg(V(-0.068f, -0.200f, -0.1891f)),
                Key(0.20f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), 8f, 1f, 0f, 0.75f)
                    .Smg(V(-0.062f, -0.225f, -0.1931f)),
                Key(0.265f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), 40f, 1f, 0f, 0.95f)
                    .Smg(V(-0.0612f, -0.229f, -0.1935f), default(Vector3), V(0f, -0.10f, -0.03f)),
                Key(0.27f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), -6f, 1f, 0f, 1f)
                    .Smg(V(-0.06f, -0.235f, -0.1941f), default(Vector3), V(-0.034f, -0.0154f, -0.0078f)),
                Key(0.29f, V(0.006f, -0.023f, -0.016f), V(-7f, 21f, -12f), -6f, 1f, 0f, 1f)
                    .Smg(V(-0.06f, -0.213f, -0.1881f), default(Vector3), V(-0.034f, 0.0066f, -0.0018f)),
                Key(0.36f, V(0.006f, -0.022f, -0.015f), V(-7f, 20f, -12f), -6f, 0.55f, 0f, 0.9f)
                    .Smg(V(-0.036f, -0.1743f, -0.1616f), default(Vector3), V(-0.010f, -0.006f, 0.008f)),
                Key(0.42f, V(0.005f, -0.020f, -0.014f), V(-6f, 18f, -11f), -2f, 0.12f, 0f, 0.8f)
                    .Smg(V(-0.026f, -0.1192f, -0.1536f)),
                Key(0.47f, V(0.005f, -0.018f, -0.012f), V(-6f, 17f, -10f), 0f, 0f, 0f, 0.66f)
                    .Smg(V(-0.026f, -0.1015f, -0.1492f)),
                Key(0.54f, V(0.004f, -0.010f, -0.006f), V(2f, 8f, -12f), 0f, 0f, 0f, 0.66f)
                    .Smg(V(-0.052f, 0.070f, -0.1491f)),
                Key(0.575f, V(0.004f, -0.008f, -0.001f), V(4f, 6f, -12f), 0f, 0f, 0f, 0.70f)
                    .Smg(V(-0.052f, 0.140f, -0.1841f)),
                Key(0.61f, V(0.004f, -0.006f, 0.004f), V(5f, 4f, -12f), 0f, 0f, 0f, 0.72f)
                    .Smg(V(-0.016f, 0.1218f, -0.1986f)),
                Key(0.68f, V(0.004f, -0.006f, 0.006f), V(6f, 4f, -11f), 0f, 0f, 1f, 0.76f)
                    .Smg(V(-0.016f, 0.1218f, -0.2365f)),
                Key(0.72f, V(0.003f, -0.006f, 0.004f), V(4f, 3f, -9f), 0f, 0f, 0f, 0.72f)
                    .Smg(V(-0.016f, 0.1278f, -0.2365f)),
                Key(0.76f, V(0.003f, -0.006f, 0.001f), V(3f, 3f, -7f), 0f, 0f, 0f, 0.60f)
                    .Smg(V(-0.052f, 0.130f, -0.1891f)),
                Key(0.80f, V(0.002f, -0.005f, -0.002f), V(1f, 3f, -5f), 0f, 0f, 0f, 0.45f)
                    .Smg(V(-0.05f, 0.02f, -0.0591f)),
                Key(0.90f, V(0.001f, -0.002f, -0.001f), V(0f, 1f, -2f), 0f, 0f, 0f, 0.15f)
                    .Smg(V(-0.02f, -0.015f, -0.0091f)),
                Rest(1f)
            }, Cue(0.10f, ReloadCue.MagOut), Cue(0.47f, ReloadCue.MagIn),
               Cue(0.72f, ReloadCue.Action));
            // In both MP9 tracks MagOut sits on the first key where mag leaves 0 (0.04 at 0.12 and
            // 0.10), and MagIn sits on the key where mag returns to 0.
            return recipe;
        }

        /// <summary>
        /// The order must follow the numeric values of WeaponId, because LookupInto indexes by the
        /// cast id. The final slot is null, so an id whose value is 10 gets null from For. Each
        /// Build method sets its own recipe.Id, so keeping that Id and the slot in step is up to
        /// this list.
        /// </summary>
        private static ReloadRecipe[] BuildTable()
        {
            return new ReloadRecipe[]
            {
                BuildAk47(), BuildAr15(), BuildGlock(), BuildUsp(), BuildDesertEagle(),
                BuildAwp(), BuildM870(), BuildMp5(), BuildMac10(), BuildMp9(), null
            };
        }

        /// <summary>
        /// Shorthand that keeps the long key tables readable.
        /// </summary>
        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Builds a key with the gun pose, the three scalar channels, and a mag rotation about X
        /// only. The hand offsets, mag path and action turn are not set here; they come from the
        /// helpers chained after it.
        /// </summary>
        private static ReloadKey Key(float t, Vector3 gunPos, Vector3 gunEuler, float magPitch, float mag, float action, float hand)
        {
            return new ReloadKey { T = t, GunPos = gunPos, GunEuler = gunEuler, MagEuler = new Vector3(magPitch, 0f, 0f), Mag = mag, Action = action, Hand = hand };
        }

        /// <summary>
        /// Every channel and the gun pose are zero. Every track here ends on Rest(1) except
        /// ShellOpen and ShellInsert, which end on the carry pose.
        /// </summary>
        private static ReloadKey Rest(float t)
        {
            return Key(t, Vector3.Zero, Vector3.Zero, 0f, 0f, 0f, 0f);
        }

        // The action is already back when the mag is exhausted.
        private static ReloadKey RestActionOpen(float t)
        {
            // Same zero pose as Rest, except the action channel is 1. Each recipe here with
            // ActionOpenOnEmpty set starts its Empty track with it, so sampling at 0 gives Action
            // = 1.
            return Key(t, Vector3.Zero, Vector3.Zero, 0f, 0f, 1f, 0f);
        }

        /// <summary>
        /// A cue is a time plus an event, and its time is not checked against the keys. Most cues
        /// here sit on key times, but ShellPump's 0.34 falls between keys.
        /// </summary>
        private static ReloadCuePoint Cue(float t, ReloadCue cue)
        {
            return new ReloadCuePoint { T = t, Cue = cue };
        }

        /// <summary>
        /// Cues are taken as params, so a track can carry any number of them, including none. The
        /// keys array is stored as given, without sorting, so it must already be in ascending T for
        /// Evaluate.
        /// </summary>
        private static ReloadTrack Track(ReloadKey[] keys, params ReloadCuePoint[] cues)
        {
            return new ReloadTrack { Keys = keys, Cues = cues };
        }
    }
}
