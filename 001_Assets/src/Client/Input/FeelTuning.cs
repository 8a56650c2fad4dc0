/*
 * Describes each tunable feel value as a keyed float binding and moves those values between live
 * objects and saved tuning blocks. Plain groups get their bindings by reflecting over an owner
 * type, or over the type of one of its fields, while the kick spring table and the
 * weapon-animation groups build theirs by hand from getter and setter delegates. Bindings builds
 * each group's list once and caches it. Snapshot, Apply and Capture walk every group, ask the
 * FeelTargets for that group's live owner, and skip or carry over groups whose owner is null. The
 * kick spring table is cloned on its first read so ResetStatics can copy those values back in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The feel-tuning schema: groups of numeric bindings over the live
    /// tunables and per-instance tune objects.
    ///
    /// Bindings are generated from the types by reflection, so adding a field to
    /// a group adds a key with no registration: KeyPrefix + "." + field
    /// name, in declaration order. A group names either an owner type's public
    /// instance fields, an instance field of that type holding a nested tune
    /// object (StructField), or a Custom binding list.
    /// </summary>
    public static class FeelTuning
    {
        /// <summary>
        /// Only the reflected groups built by BuildGroups; the spring table and weapon-animation
        /// groups are exposed separately through TableGroups and WeaponAnimGroups.
        /// </summary>
        public static IReadOnlyList<FeelGroup> Groups => GroupTable;

        // Per-weapon tables, not scalars: the kick spring table with its
        // pristine copy, under their own keys ("Viewmodel.KickSpring.Ak47.Damping").
        public static IReadOnlyList<FeelGroup> TableGroups => TableGroupTable;

        /// <summary>
        /// Must stay above GroupTable: static initializers run in textual order, and BuildGroups
        /// reads this array while GroupTable is being initialized. The order also decides which
        /// tier's group ends up last, which CopyProfile relies on.
        /// </summary>
        public static readonly string[] Tiers = { "Easy", "Normal", "Hard", "Veteran" };

        /// <summary>
        /// Built eagerly, but building a group only records names and types; no bindings exist
        /// until Bindings is first called for it.
        /// </summary>
        static readonly FeelGroup[] GroupTable = BuildGroups();

        /// <summary>
        /// One binding array per group, filled lazily by Bindings; every later call returns the
        /// same array, so a binding list is fixed once built.
        /// </summary>
        static readonly Dictionary<FeelGroup, FeelBinding[]> BindingCache =
            new Dictionary<FeelGroup, FeelBinding[]>();

        /// <summary>
        /// SpringBindings is passed as a delegate and not run here; it runs on the first Bindings
        /// call for this group, which is also when the pristine copy of the table is usually taken.
        /// </summary>
        static readonly FeelGroup[] TableGroupTable = new FeelGroup[]
        {
            new FeelGroup("Gun - kick spring per gun (R6 table)", "Viewmodel.KickSpring",
                typeof(Viewmodel), SpringBindings),
        };

        /// <summary>The weapon-animation layer: hand-built bindings over the clip tunables.</summary>
        static readonly FeelGroup[] WeaponAnimGroupTable = new FeelGroup[]
        {
            new FeelGroup(WeaponAnimTitle, WeaponAnimPrefix, typeof(Viewmodel), WeaponAnimBindings),
            new FeelGroup(FireStrokeTitle, FireStrokePrefix, typeof(Viewmodel), FireStrokeBindings),
            new FeelGroup(DrawTitle, DrawPrefix, typeof(Viewmodel), DrawBindings),
            new FeelGroup(InspectTitle, InspectPrefix, typeof(Viewmodel), InspectBindings),
            new FeelGroup(FlourishTitle, FlourishPrefix, typeof(Viewmodel), FlourishBindings),
        };

        /// <summary>Every group - plain groups, tables and weapon animation alike.</summary>
        static readonly FeelGroup[] AllGroupTable = Concat(Concat(GroupTable,
            TableGroupTable), WeaponAnimGroupTable);

        /// <summary>Weapon animation written as WA.</summary>
        public const string WeaponAnimTitle = "Gun - weapon animation (WA)";
        /// <summary>
        /// The gun classes that each get a FireStrokeShare cell in WeaponAnimBindings, in this
        /// order.
        /// </summary>
        public static readonly WeaponAnimClass[] StrokeShareClasses =
            new[] { WeaponAnimClass.Rifle, WeaponAnimClass.Smg, WeaponAnimClass.Pistol };
        public const string FireStrokeTitle = "Gun - fire stroke per gun (WA table)";
        public const string DrawTitle = "Gun - draw (WA)";
        public const string InspectTitle = "Gun - inspect (WA)";
        public const string FlourishTitle = "Gun - first draw rack (WA)";
        public const string WeaponAnimKeyPrefix = "WeaponAnim.";
        public const string WeaponAnimPrefix = "WeaponAnim";
        public const string FireStrokePrefix = "WeaponAnim.FireStroke";
        public const string DrawPrefix = "WeaponAnim.Draw";
        public const string InspectPrefix = "WeaponAnim.Inspect";
        public const string FlourishPrefix = "WeaponAnim.Flourish";
        public static IReadOnlyList<FeelGroup> WeaponAnimGroups => WeaponAnimGroupTable;

        /// <summary>Number of weapon ids the per-gun bindings walk.</summary>
        const int WeaponIdCount = 11;

        /// <summary>The knife's weapon id - it has no press-check beat.</summary>
        const int KnifeWeaponId = 10;

        /// <summary>
        /// Every weapon-animation key (WeaponAnim.*), kept next to the groups
        /// they cover.
        /// </summary>
        public static List<string> AllWeaponAnimKeys()
        {
            // Covers only the five weapon-animation groups; AllKeys and AllTableKeys cover the
            // other two sets.
            var keys = new List<string>();
            for (var gi = 0; gi < WeaponAnimGroupTable.Length; gi++)
            {
                // Calling Bindings here builds and caches the hand-made lists on first use; the
                // lambdas inside read the live statics only when Get or Set runs.
                var bindings = Bindings(WeaponAnimGroupTable[gi]);
                for (var bi = 0; bi < bindings.Length; bi++)
                {
                    keys.Add(bindings[bi].Key);
                }
            }

            return keys;
        }

        /// <summary>
        /// Hand-built bindings cannot ride the KeyPrefix + field-name rule -
        /// same key shape, explicit get/set.
        /// </summary>
        static FeelBinding Cell(string prefix, string label,
            Func<float> get, Action<float> set, float min, float max)
        {
            // Example: Cell(DrawPrefix, "PitchOvershoot", ...) yields key
            // "WeaponAnim.Draw.PitchOvershoot" with "PitchOvershoot" as its label and min and max
            // as its range.
            return new FeelBinding(prefix + "." + label, label, get, set, min, max);
        }

        /// <summary>
        /// Same key shape as Cell, but over a bool getter and setter and with no range.
        /// </summary>
        static FeelBinding Switch(string prefix, string label,
            Func<bool> get, Action<bool> set)
        {
            return new FeelBinding(prefix + "." + label, label, get, set);
        }

        /// <summary>
        /// The shared dials: one stroke share per class in StrokeShareClasses, keyed by the enum
        /// name (for example "WeaponAnim.FireStrokeShare.Rifle"), then four single values.
        /// </summary>
        static FeelBinding[] WeaponAnimBindings()
        {
            var b = new List<FeelBinding>();
            for (var i = 0; i < StrokeShareClasses.Length; i++)
            {
                var wc = StrokeShareClasses[i];
                // wc is declared inside the loop body, so each lambda captures its own class
                // rather than the last one.
                b.Add(Cell(WeaponAnimPrefix, "FireStrokeShare." + wc, () =>
                    WeaponAnimTuning.FireStrokeShareFor(wc),
                    v => WeaponAnimTuning.SetFireStrokeShare(wc, v), 0f, 1.5f));
            }
            b.Add(Cell(WeaponAnimPrefix, "AimedPistolStrokeShare",
                () => WeaponAnimTuning.AimedPistolStrokeShare,
                v => WeaponAnimTuning.SetAimedPistolStrokeShare(v), 0f, 1f));
            b.Add(Cell(WeaponAnimPrefix, "DrawSpeedScale",
                () => WeaponAnimTuning.DrawSpeedScale,
                v => WeaponAnimTuning.SetDrawSpeedScale(v), 0.5f, 1.5f));
            b.Add(Switch(WeaponAnimPrefix, "InspectEnabled",
                () => WeaponAnimTuning.InspectEnabled,
                v => WeaponAnimTuning.InspectEnabled = v));
            b.Add(Cell(WeaponAnimPrefix, "StrideSwingDeg",
                () => WeaponAnimTuning.StrideSwingDeg,
                v => WeaponAnimTuning.SetStrideSwingDeg(v), 0f, 6f));
            return b.ToArray();
        }

        /// <summary>
        /// Three cells per weapon id from 0 to WeaponIdCount - 1, skipping ids FireStroke reports
        /// as manual cycle, then four dry-fire twitch values shared by all guns.
        /// </summary>
        static FeelBinding[] FireStrokeBindings()
        {
            var b = new List<FeelBinding>();
            for (var wid = 0; wid < WeaponIdCount; wid++)
            {
                // A manual-cycle gun gets no Share, BackSeconds or ForwardSeconds keys at all, so
                // saved values under such keys are never applied.
                if (FireStroke.IsManualCycle(wid))
                {
                    continue;
                }
                var id = (WeaponId)wid;
                // A for-loop variable is one variable shared across iterations, so lambdas
                // capturing wid directly would all see its final value; this per-iteration copy
                // pins each lambda to its own gun.
                var captured = wid;
                var name = id.ToString();
                // Each setter reads the whole spec, changes one member and writes it back through
                // SetSpec, so the change lands even when SpecFor hands back a copy rather than a
                // live reference.
                b.Add(Cell(FireStrokePrefix, name + ".Share",
                    () => FireStroke.SpecFor(captured).Share, v =>
                    {
                        var s = FireStroke.SpecFor(captured);
                        s.Share = v;
                        FireStroke.SetSpec(captured, s);
                    }, 0f, 1.5f));
                b.Add(Cell(FireStrokePrefix, name + ".BackSeconds",
                    () => FireStroke.SpecFor(captured).BackSeconds, v =>
                    {
                        var s = FireStroke.SpecFor(captured);
                        s.BackSeconds = v;
                        FireStroke.SetSpec(captured, s);
                    }, 0.004f, 0.06f));
                b.Add(Cell(FireStrokePrefix, name + ".ForwardSeconds",
                    () => FireStroke.SpecFor(captured).ForwardSeconds, v =>
                    {
                        var s = FireStroke.SpecFor(captured);
                        s.ForwardSeconds = v;
                        FireStroke.SetSpec(captured, s);
                    }, 0.008f, 0.12f));
            }
            // The twitch pitch range runs from -0.95 up to 0, so the slider only allows zero or
            // negative pitch.
            b.Add(Cell(FireStrokePrefix, "DryTwitchPitchDeg",
                () => FireStroke.DryTwitchPitchDeg, v => FireStroke.SetDryTwitchPitchDeg(v),
                -0.95f, 0f));
            b.Add(Cell(FireStrokePrefix, "DryTwitchPullback",
                () => FireStroke.DryTwitchPullback, v => FireStroke.SetDryTwitchPullback(v),
                0f, 0.004f));
            b.Add(Cell(FireStrokePrefix, "DryTwitchRiseSeconds",
                () => FireStroke.DryTwitchRiseSeconds,
                v => FireStroke.SetDryTwitchRiseSeconds(v), 0.01f, 0.03f));
            b.Add(Cell(FireStrokePrefix, "DryTwitchReturnSeconds",
                () => FireStroke.DryTwitchReturnSeconds,
                v => FireStroke.SetDryTwitchReturnSeconds(v), 0.03f, 0.06f));
            return b.ToArray();
        }

        /// <summary>
        /// Two fixed draw cells; the key shape is "WeaponAnim.Draw.&lt;label&gt;".
        /// </summary>
        static FeelBinding[] DrawBindings()
        {
            return new[]
            {
                Cell(DrawPrefix, "PitchOvershoot", () => DrawAnim.PitchOvershoot,
                    v => DrawAnim.SetPitchOvershoot(v), 0f, 0.9f),
                Cell(DrawPrefix, "ChangeOfMindDipShare", () => DrawAnim.ChangeOfMindDipShare,
                    v => DrawAnim.SetChangeOfMindDipShare(v), 0.4f, 1.5f),
            };
        }

        static FeelBinding[] InspectBindings()
        {
            var b = new List<FeelBinding>
            {
                Cell(InspectPrefix, "Speed", () => InspectAnim.Speed,
                    v => InspectAnim.SetSpeed(v), 0.75f, 1.33f),
                Cell(InspectPrefix, "EarlyPressShare", () => InspectAnim.EarlyPressShare,
                    v => InspectAnim.SetEarlyPressShare(v), 0.3f, 0.9f),
                Cell(InspectPrefix, "RestartBlendSeconds", () => InspectAnim.RestartBlendSeconds,
                    v => InspectAnim.SetRestartBlendSeconds(v), 0.1f, 0.5f),
            };
            // The per-gun press beat - every gun but the knife.
            for (var wid = 0; wid < WeaponIdCount; wid++)
            {
                // The knife is skipped by id: it has no press-check share, so no "PressCheck" key
                // exists for it.
                if (wid == KnifeWeaponId)
                {
                    continue;
                }
                // Per-iteration copy for the same capture reason as in FireStrokeBindings.
                var id = wid;
                b.Add(Cell(InspectPrefix, "PressCheck." + ((WeaponId)wid),
                    () => InspectClips.PressCheckShareFor(id),
                    v => InspectClips.SetPressCheckShare(id, v), 0f, 0.4f));
            }
            // The per-cue volumes in dB.
            var kinds = (InspectCueKind[])Enum.GetValues(typeof(InspectCueKind));
            // One cell per value of the InspectCueKind enum, keyed "<kind>Db" in the range -30 to
            // 0 dB; adding a cue kind adds a key automatically.
            for (var i = 0; i < kinds.Length; i++)
            {
                var kind = kinds[i];
                b.Add(Cell(InspectPrefix, kind + "Db",
                    () => InspectClips.DbFor(kind), v => InspectClips.SetDb(kind, v),
                    -30f, 0f));
            }

            return b.ToArray();
        }

        static FeelBinding[] FlourishBindings()
        {
            return new[]
            {
                Switch(FlourishPrefix, "Enabled", () => FirstDrawFlourish.Enabled,
                    v => FirstDrawFlourish.Enabled = v),
                Cell(FlourishPrefix, "ActionDb", () => FirstDrawFlourish.ActionDb,
                    v => FirstDrawFlourish.SetActionDb(v), -30f, 0f),
            };
        }

        /// <summary>
        /// Returns a new array holding a's groups followed by b's, so AllGroupTable keeps plain,
        /// table, then weapon-animation order.
        /// </summary>
        static FeelGroup[] Concat(FeelGroup[] a, FeelGroup[] b)
        {
            var c = new FeelGroup[a.Length + b.Length];
            Array.Copy(a, c, a.Length);
            Array.Copy(b, 0, c, a.Length, b.Length);
            return c;
        }

        /// <summary>
        /// Reflects a private static field of Viewmodel by name; it stays null if that field is
        /// renamed or removed, and every spring feature then does nothing.
        /// </summary>
        static readonly FieldInfo SpringTableField =
            typeof(Viewmodel).GetField("KickSpringTable", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The live kick spring table - null if the internals moved.</summary>
        public static float[] SpringTable =>
            SpringTableField != null ? SpringTableField.GetValue(null) as float[] : null;

        /// <summary>
        /// Called by both SpringBindings and ResetStatics, so whichever runs first takes the copy.
        /// Because Apply reaches the table only through these bindings, the copy is taken before
        /// Apply's first write to it.
        /// </summary>
        static void EnsureSpringPristine()
        {
            // First read only: the pristine copy is taken once.
            var table = SpringTable;
            // While the table is unreachable nothing is copied, and a later call can still take
            // the copy once the table appears.
            if (_springPristine == null && table != null)
            {
                // Clone makes a separate array; later slider edits write the live table and leave
                // this copy as the reset source.
                _springPristine = (float[])table.Clone();
            }
        }

        /// <summary>
        /// Values of the kick spring table as first seen; also the source of each gun's slider
        /// maximum in SpringBindings.
        /// </summary>
        static float[] _springPristine;

        /// <summary>
        /// Restores the weapon-animation tunables and the kick spring table to
        /// their compiled defaults.
        /// </summary>
        public static void ResetStatics()
        {
            // Instance-owned groups such as camera, viewmodel and bot fields are not touched here;
            // only the static animation tunables and the spring table are reset.
            WeaponAnimTuning.ResetToDefaults();
            FireStroke.ResetToDefaults();
            DrawAnim.ResetToDefaults();
            InspectAnim.ResetToDefaults();
            FirstDrawFlourish.ResetToDefaults();
            // Ensures a copy exists before restoring; if the first read happens here, it copies
            // the current table and the restore changes nothing.
            EnsureSpringPristine();
            var table = SpringTable;
            // A missing table, a missing copy or a length change skips only the table restore; the
            // five static resets above have already run.
            if (table == null || _springPristine == null || table.Length != _springPristine.Length)
            {
                return;
            }

            // Copies into the existing array rather than replacing it, because each spring
            // binding's lambdas hold a reference to this same array.
            Array.Copy(_springPristine, table, table.Length);
        }

        /// <summary>Never below this, per gun.</summary>
        public const float MinSpringStiffness = 100f;
        /// <summary>
        /// Floor for each gun's damping: it is both the slider minimum and the lowest value the
        /// setter writes.
        /// </summary>
        public const float MinSpringDamping = 4f;

        /// <summary>
        /// One stiffness and one damping binding per gun with a positive
        /// pristine entry; the table holds three values per gun.
        /// </summary>
        static FeelBinding[] SpringBindings()
        {
            // Runs before any binding can write, so the pristine copy reflects the table before
            // these sliders touch it.
            EnsureSpringPristine();
            var table = SpringTable;
            var b = new List<FeelBinding>();
            if (table == null || _springPristine == null)
            {
                return b.ToArray();
            }

            const int stride = 3;
            // The table holds three floats per gun (stiffness, damping and a third value that gets
            // no binding); the loop condition keeps index at + 1 in range. With 33 entries, wid
            // runs 0 to 10, since 10 * 3 + 1 = 31 < 33 but 11 * 3 + 1 = 34 is not.
            for (var wid = 0; wid * stride + 1 < table.Length; wid++)
            {
                var at = wid * stride;
                // A gun whose stiffness or damping in the copy is zero or negative gets no keys.
                if (_springPristine[at] <= 0f || _springPristine[at + 1] <= 0f)
                {
                    continue;
                }

                var name = ((WeaponId)wid).ToString();
                var stiffness = _springPristine[at];
                var damping = _springPristine[at + 1];
                // The lambdas close over the array read above, so they keep writing that array.
                // The slider spans the floor up to three times the original: stiffness 400 gives
                // 100 to 1200, and a Set of 50 stores 100.
                b.Add(new FeelBinding("Viewmodel.KickSpring." + name + ".Stiffness",
                    name + " stiffness", () => table[at],
                    v => table[at] = Mathf.Max(MinSpringStiffness, v),
                    MinSpringStiffness, stiffness * 3f));
                b.Add(new FeelBinding("Viewmodel.KickSpring." + name + ".Damping",
                    name + " damping", () => table[at + 1],
                    v => table[at + 1] = Mathf.Max(MinSpringDamping, v),
                    MinSpringDamping, damping * 3f));
            }

            return b.ToArray();
        }

        /// <summary>The aim-kick ease ceiling in seconds.</summary>
        public const float AimKickEaseMaxSeconds = 0.0225f;

        /// <summary>
        /// Set-time validation range for a key: a value outside it is refused.
        /// Null = no range beyond the key's own binding.
        /// </summary>
        public static RangeAttribute RangeFor(string key)
        {
            // Exact-key ranges come first; a null key matches no case and falls through to the
            // null check below, so it gets no range.
            switch (key)
            {
                case "Camera.AimKickEaseSeconds":
                    return new RangeAttribute(0f, AimKickEaseMaxSeconds);
                // The ADS dials: 1.0 keeps the kick, 0 suppresses it.
                case "Camera.ShotKickAdsScale":
                case "Camera.OpticAdsFeelScale":
                case "Camera.OpticAdsShakeScale":
                case "Viewmodel.OpticAdsSteadyScale":
                    return new RangeAttribute(0f, 1f);
            }

            // Matches keys of the per-class kick profile groups, for example
            // "Camera.KickRifle.BuzzHz" gives 0 to 60. "Camera.ShotKick..." keys do not start with
            // this prefix.
            if (key != null && key.StartsWith("Camera.Kick", StringComparison.Ordinal))
            {
                if (key.EndsWith(".FovPunchDegrees", StringComparison.Ordinal))
                {
                    return new RangeAttribute(0f, 6f);
                }

                if (key.EndsWith(".BuzzDegrees", StringComparison.Ordinal))
                {
                    return new RangeAttribute(0f, 0.3f);
                }

                if (key.EndsWith(".BuzzHz", StringComparison.Ordinal))
                {
                    return new RangeAttribute(0f, 60f);
                }

                if (key.EndsWith(".ReferenceRecoil", StringComparison.Ordinal))
                {
                    return new RangeAttribute(0f, 2f);
                }
            }

            // A key with no rule here is limited only by its own binding's range, if any.
            return null;
        }

        /// <summary>
        /// Each entry gives title, key prefix and owner type, then either a field of that type
        /// holding a nested tune object or null, a further argument (the tier name for bots), and
        /// an optional list of field names. With no list, every numeric field of the scanned type
        /// becomes a key.
        /// </summary>
        static FeelGroup[] BuildGroups()
        {
            // The plain per-layer groups first.
            var g = new List<FeelGroup>
            {
            new FeelGroup("Camera - step smoothing", "Camera", typeof(PlayerCamera),
                null, null, "StepSmoothing", "StepSmoothSeconds", "StepMinRise", "StepSnapRise"),
            new FeelGroup("Camera - shot kick (fallback only: a gun with no profile)",
                "Camera", typeof(PlayerCamera), null, null,
                "ShotKickBaseDegrees", "ShotKickPerRecoilDegree",
                "ShotKickMinDegrees", "ShotKickMaxDegrees", "ShotKickSideDegrees",
                "ShotKickRiseSeconds", "ShotKickReturnSeconds"),
            new FeelGroup("Camera - kick: ADS and optic dials", "Camera",
                typeof(PlayerCamera), null, null,
                "ShotKickAdsScale", "OpticAdsFeelScale", "OpticAdsShakeScale"),
            new FeelGroup("Camera - kick: aim ease and SMG buzz", "Camera",
                typeof(PlayerCamera), null, null,
                "AimKickEaseSeconds", "BuzzFadeSeconds"),
            // One set per kick profile - one knob aimed at one gun class.
            new FeelGroup("Camera - kick: rifle (AK, AR)", "Camera.KickRifle",
                typeof(PlayerCamera), "KickRifle", null, null),
            new FeelGroup("Camera - kick: SMG (MP5, MAC-10, MP9)", "Camera.KickSmg",
                typeof(PlayerCamera), "KickSmg", null, null),
            new FeelGroup("Camera - kick: pistol (Glock, USP)", "Camera.KickPistol",
                typeof(PlayerCamera), "KickPistol", null, null),
            new FeelGroup("Camera - kick: hand cannon (Desert Eagle)", "Camera.KickHandCannon",
                typeof(PlayerCamera), "KickHandCannon", null, null),
            new FeelGroup("Camera - kick: sniper (AWP)", "Camera.KickSniper",
                typeof(PlayerCamera), "KickSniper", null, null),
            new FeelGroup("Camera - kick: shotgun (M870)", "Camera.KickShotgun",
                typeof(PlayerCamera), "KickShotgun", null, null),
            new FeelGroup("Camera - sprint FOV", "Camera", typeof(PlayerCamera),
                null, null,
                "SprintFovDegrees", "SprintFovSeconds"),
            new FeelGroup("Camera - landing", "Camera", typeof(PlayerCamera), null, null,
                "LandingDipSeconds", "LandingDipMinSpeed", "LandingDipFullSpeed",
                "LandingDipMinDepth", "LandingDipMaxDepth",
                "LandingTiltMinDegrees", "LandingTiltMaxDegrees"),
            new FeelGroup("Camera - damage jolt", "Camera", typeof(PlayerCamera), null, null,
                "DamageJoltYawDegrees", "DamageJoltPitchDegrees", "DamageJoltRollDegrees",
                "DamageJoltFullDamage", "DamageJoltMinScale",
                "DamageJoltRiseSeconds", "DamageJoltReturnSeconds"),
            new FeelGroup("Camera - shake", "Camera", typeof(PlayerCamera), null, null,
                "ShakeSeconds", "ShakeFullDistance", "ShakeMaxDistance", "ShakeDegrees",
                "ShakeRollDegrees", "ShakeFrequency", "FlashShakeScale"),
            new FeelGroup("Gun - kick spring", "Viewmodel", typeof(Viewmodel), null, null,
                "KickBack", "KickUp", "KickSide", "KickPitchDegrees", "KickRollDegrees",
                "KickStiffness", "KickDamping", "KickAdsScale"),
            new FeelGroup("Gun - optic steadiness", "Viewmodel", typeof(Viewmodel), null, null,
                "OpticAdsSteadyScale"),
            new FeelGroup("Gun - bob", "Viewmodel", typeof(Viewmodel), null, null,
                "BobAmplitude", "BobReferenceSpeed", "BobVerticalScale", "BobRollDegrees",
                "BobFadeTime"),
            new FeelGroup("Gun - muzzle flash", "Viewmodel", typeof(Viewmodel), null, null,
                "FlashSize", "FlashLengthScale", "FlashSideWidthScale", "FlashForward",
                "FlashSizeJitter", "FlashSeconds", "FlashIntensity"),
            new FeelGroup("Gun - reload stroke", "Viewmodel", typeof(Viewmodel), null, null,
                "ReloadStrokeScale"),
            new FeelGroup("Sound - footsteps", "Audio.Footsteps", typeof(GameAudio),
                "Footsteps", null,
                "OwnDb", "EnemyDb", "FullDistance", "FloorDb", "FadeDb", "WallDb",
                "WallCutoffHz"),
            new FeelGroup("Sound - own gun", "Audio", typeof(GameAudio), null, null,
                "OwnThumpEnabled", "OwnThumpDb"),
            new FeelGroup("Sound - heartbeat", "Audio", typeof(GameAudio), null, null,
                "HeartbeatBelowHealth", "HeartbeatMinLevel", "HeartbeatVolume",
                "HeartbeatPitchAtZero", "HeartbeatFadeSeconds"),
            new FeelGroup("Screen - damage edge", "Hud.DamageEdge", typeof(HudFeedback),
                "DamageEdge", null,
                "MaxAlpha", "StartMissing", "Exponent", "InnerRadius",
                "RegenCueSeconds", "RegenCueDip", "RegenCueTint"),
            };
            // Bots last, one group per tier: tiers are separate profiles, no sync.
            for (var i = 0; i < Tiers.Length; i++)
            {
                // StructField and field list are both null, so each tier group binds every public
                // numeric field declared on BotDifficulty, under "Bots.<tier>.". These groups must
                // stay last: CopyProfile takes the final group of GroupTable as its bot binding
                // list.
                g.Add(new FeelGroup("Bots - " + Tiers[i], "Bots." + Tiers[i], typeof(BotDifficulty),
                    null, Tiers[i], null));
            }

            return g.ToArray();
        }

        /// <summary>
        /// Resolution order: cache, then the Custom builder, then reflection over OwnerType or the
        /// type of its StructField.
        /// </summary>
        public static FeelBinding[] Bindings(FeelGroup group)
        {
            // A group's list is fixed once built: fields added at runtime or a table that becomes
            // reachable later will not show up until the process restarts.
            if (BindingCache.TryGetValue(group, out var cached))
            {
                return cached;
            }

            FeelBinding[] result;
            // Custom groups return whatever the builder makes, including an empty array when the
            // spring table is unreachable, and that result is cached too.
            if (group.Custom != null)
            {
                result = group.Custom();
                BindingCache[group] = result;
                return result;
            }

            var list = new List<FeelBinding>();
            var structField = (FieldInfo)null;
            var scanType = group.OwnerType;
            // The nested field must be a public instance field of OwnerType; its declared type is
            // then scanned, and each binding keeps structField so it can reach the nested object
            // through the owner.
            if (group.StructField != null)
            {
                structField = group.OwnerType.GetField(group.StructField,
                    BindingFlags.Public | BindingFlags.Instance);
                // If the named field is missing, scanType becomes null and the group caches an
                // empty list; MissingFields reports that case.
                scanType = structField != null ? structField.FieldType : null;
            }

            if (scanType != null)
            {
                // With no field list, every public instance field declared directly on the scanned
                // type is tried; inherited fields are excluded by DeclaredOnly.
                if (group.Fields == null)
                {
                    var fields = scanType.GetFields(
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (var i = 0; i < fields.Length; i++)
                    {
                        // Non-numeric and readonly fields are silently left out rather than
                        // reported.
                        if (IsNumber(fields[i]))
                        {
                            list.Add(new FeelBinding(group.KeyPrefix + "." + fields[i].Name,
                                structField, fields[i]));
                        }
                    }
                }
                else
                {
                    // A listed name that is not a public instance number field is dropped without
                    // error, so keys follow the list's order minus unknown names.
                    for (var i = 0; i < group.Fields.Length; i++)
                    {
                        var f = scanType.GetField(group.Fields[i],
                            BindingFlags.Public | BindingFlags.Instance);
                        // A misspelt name yields no binding here; MissingFields is the check that
                        // catches it.
                        if (f != null && IsNumber(f))
                        {
                            list.Add(new FeelBinding(group.KeyPrefix + "." + f.Name,
                                structField, f));
                        }
                    }
                }
            }

            // Cached even when empty, so a failed lookup is not retried.
            result = list.ToArray();
            BindingCache[group] = result;
            return result;
        }

        /// <summary>
        /// Bindable means a writable float, int or bool field; a readonly float, a double or a
        /// string is skipped.
        /// </summary>
        static bool IsNumber(FieldInfo f)
        {
            return !f.IsInitOnly &&
                   (f.FieldType == typeof(float) || f.FieldType == typeof(int) ||
                    f.FieldType == typeof(bool));
        }

        /// <summary>
        /// Keys a group names that the types do not have: empty means every
        /// field name resolves and every group owns at least one number.
        /// </summary>
        public static List<string> MissingFields()
        {
            // Walks every group, including tables and weapon animation, and builds and caches
            // their bindings as a side effect.
            var missing = new List<string>();
            for (var gi = 0; gi < AllGroupTable.Length; gi++)
            {
                var group = AllGroupTable[gi];
                var bindings = Bindings(group);
                // Checked here separately because Bindings turns a missing nested field into an
                // empty list without saying why.
                if (group.StructField != null &&
                    group.OwnerType.GetField(group.StructField,
                        BindingFlags.Public | BindingFlags.Instance) == null)
                {
                    missing.Add(group.Title + ": " + group.StructField);
                }

                // A group with no field list, such as a reflected profile or a Custom group, is
                // reported only when it produced no bindings at all.
                if (group.Fields == null)
                {
                    if (bindings.Length == 0)
                    {
                        missing.Add(group.Title + ": (no numbers)");
                    }
                }
                else
                {
                    // Each listed name must match the Field of some built binding; since Bindings
                    // drops unknown or non-numeric names, any name not matched here is one of
                    // those.
                    for (var i = 0; i < group.Fields.Length; i++)
                    {
                        var found = false;
                        for (var j = 0; j < bindings.Length; j++)
                        {
                            if (bindings[j].Field.Name == group.Fields[i])
                            {
                                found = true;
                            }
                        }

                        if (!found)
                        {
                            missing.Add(group.Title + ": " + group.Fields[i]);
                        }
                    }
                }
            }

            return missing;
        }

        /// <summary>Every key of the plain groups.</summary>
        public static List<string> AllKeys()
        {
            // Plain reflected groups only, in group order; duplicate keys across groups would
            // appear twice.
            var keys = new List<string>();
            for (var gi = 0; gi < GroupTable.Length; gi++)
            {
                var bindings = Bindings(GroupTable[gi]);
                for (var bi = 0; bi < bindings.Length; bi++)
                {
                    keys.Add(bindings[bi].Key);
                }
            }

            return keys;
        }

        /// <summary>The table keys alone.</summary>
        public static List<string> AllTableKeys()
        {
            // Reading these keys builds the spring bindings, which also takes the pristine copy of
            // the table if none exists yet.
            var keys = new List<string>();
            for (var gi = 0; gi < TableGroupTable.Length; gi++)
            {
                var bindings = Bindings(TableGroupTable[gi]);
                for (var bi = 0; bi < bindings.Length; bi++)
                {
                    keys.Add(bindings[bi].Key);
                }
            }

            return keys;
        }

        /// <summary>
        /// Case-insensitive match to one of the other three tiers; anything else, including null or
        /// an unknown name such as "Expert", maps to "Normal".
        /// </summary>
        public static string TierOf(string difficulty)
        {
            return string.Equals(difficulty, "Easy", StringComparison.OrdinalIgnoreCase) ? "Easy" :
                   string.Equals(difficulty, "Hard", StringComparison.OrdinalIgnoreCase) ? "Hard" :
                   string.Equals(difficulty, "Veteran", StringComparison.OrdinalIgnoreCase) ? "Veteran" :
                   "Normal";
        }

        /// <summary>
        /// Snapshot of every binding's current value, by key.
        /// </summary>
        public static Dictionary<string, float> Snapshot(FeelTargets targets)
        {
            // Keys of unmounted groups are absent rather than zero, so callers can tell "not live"
            // from a real 0.
            var snapshot = new Dictionary<string, float>();
            for (var gi = 0; gi < AllGroupTable.Length; gi++)
            {
                // FeelTargets decides which live object serves each group; null means that group
                // is currently not mounted.
                var owner = targets.For(AllGroupTable[gi]);
                if (owner == null)
                {
                    continue;
                }

                var bindings = Bindings(AllGroupTable[gi]);
                for (var bi = 0; bi < bindings.Length; bi++)
                {
                    // If two groups produced the same key, the later group's value would overwrite
                    // the earlier one.
                    snapshot[bindings[bi].Key] = bindings[bi].Get(owner);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// A copy of the values with the block's entries applied on top. Keys
        /// not already in the values are skipped.
        /// </summary>
        public static Dictionary<string, float> Overlay(IDictionary<string, float> values,
            PresentationTuning block)
        {
            // A new dictionary, so the caller's values are never changed; a null block returns a
            // plain copy.
            var overlaid = new Dictionary<string, float>(values);
            if (block == null)
            {
                return overlaid;
            }

            // Keys are copied to a list first so the loop does not enumerate the dictionary it is
            // writing to.
            var keys = new List<string>(overlaid.Keys);
            for (var i = 0; i < keys.Count; i++)
            {
                // Only keys already in values can change; block entries with other keys are
                // ignored, so the result keeps exactly the input key set.
                if (block.TryGet(keys[i], out var pushed))
                {
                    overlaid[keys[i]] = pushed;
                }
            }

            return overlaid;
        }

        /// <summary>
        /// Applies a layer's entries onto the live tunables - keys not in the
        /// block keep their current value. Returns the number of applied entries.
        /// </summary>
        public static int Apply(PresentationTuning block, FeelTargets targets)
        {
            // A null or empty block or null targets applies nothing and reports 0.
            if (block == null || block.Count == 0 || targets == null)
            {
                return 0;
            }

            var applied = 0;
            for (var gi = 0; gi < AllGroupTable.Length; gi++)
            {
                var owner = targets.For(AllGroupTable[gi]);
                if (owner == null)
                {
                    continue;
                }

                var bindings = Bindings(AllGroupTable[gi]);
                for (var bi = 0; bi < bindings.Length; bi++)
                {
                    // NaN and infinite values are skipped and not counted; block keys matching no
                    // binding, or belonging to an unmounted group, are ignored the same way. Range
                    // checks, if any, are left to the binding's Set.
                    if (block.TryGet(bindings[bi].Key, out var value) &&
                        !float.IsNaN(value) && !float.IsInfinity(value))
                    {
                        bindings[bi].Set(owner, value);
                        applied++;
                    }
                }
            }

            return applied;
        }

        /// <summary>
        /// Captures a live layer: only values that differ from the code
        /// defaults go into the block. Where a target is not mounted, the
        /// carry block's entry survives.
        /// </summary>
        public static PresentationTuning Capture(FeelTargets live, IDictionary<string, float> codeDefaults,
            PresentationTuning carry)
        {
            // A fresh block, so entries in carry for mounted groups are dropped and replaced by
            // their live values, or left out when at the code default.
            var block = new PresentationTuning();
            for (var gi = 0; gi < AllGroupTable.Length; gi++)
            {
                var owner = live.For(AllGroupTable[gi]);
                var bindings = Bindings(AllGroupTable[gi]);
                for (var bi = 0; bi < bindings.Length; bi++)
                {
                    // For an unmounted group the live value cannot be read, so the carry's saved
                    // entry is kept unchanged.
                    if (owner == null)
                    {
                        // Target unmounted: the carry's entry (if any) survives.
                        if (carry != null && carry.TryGet(bindings[bi].Key, out var kept))
                        {
                            block.Set(bindings[bi].Key, kept);
                        }

                        continue;
                    }

                    var value = bindings[bi].Get(owner);
                    // Relative tolerance of 1e-6 times max(1, |code|): a code default of 0.5
                    // allows 0.000001, so 0.5000005 is dropped, while 2000 allows 0.002. A key
                    // with no code default, or a null codeDefaults, is always written.
                    if (codeDefaults != null && codeDefaults.TryGetValue(bindings[bi].Key, out var code) &&
                        Mathf.Abs(value - code) <= 1e-6f * Mathf.Max(1f, Mathf.Abs(code)))
                    {
                        continue; // at code default - contributes nothing
                    }

                    block.Set(bindings[bi].Key, value);
                }
            }

            return block;
        }

        public static readonly string[] PlayerSettingFields =
            { "HorizontalFov", "SprintFov", "CameraShakeScale" };

        /// <summary>
        /// Copies every bot-profile binding from <paramref name="from"/> onto
        /// <paramref name="to"/>.
        /// </summary>
        public static void CopyProfile(BotDifficulty from, BotDifficulty to)
        {
            // Copying a profile onto itself, or to or from null, does nothing.
            if (from == null || to == null || ReferenceEquals(from, to))
            {
                return;
            }

            // The last entry of GroupTable is the final tier's bot group; its bindings read and
            // write whatever BotDifficulty they are given, so the tier name in its keys does not
            // matter here.
            var bindings = Bindings(GroupTable[GroupTable.Length - 1]);
            for (var i = 0; i < bindings.Length; i++)
            {
                bindings[i].Set(to, bindings[i].Get(from));
            }
        }

        /// <summary>
        /// Reflects a private instance field of BotBrain by name; null if it is renamed, which
        /// makes ProfileOf return null for every brain.
        /// </summary>
        public static readonly FieldInfo BrainProfileField =
            typeof(BotBrain).GetField("_tune", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>The tier a mounted bot's brain plays under, if reachable.</summary>
        public static BotDifficulty ProfileOf(BotBrain brain)
        {
            // Also null when the field holds something other than a BotDifficulty, since the as
            // cast yields null then.
            return brain != null && BrainProfileField != null
                ? BrainProfileField.GetValue(brain) as BotDifficulty
                : null;
        }
    }
}
