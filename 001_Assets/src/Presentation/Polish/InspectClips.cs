/*
 * Builds a fixed table of inspect clips indexed by gun id, with 11 slots, once when the class is
 * first used. Each clip is made of authored holder-local pose keys, which Landing extends with an
 * eased settle back to rest, and timed sound cues. SMG clips are time-scaled copies of the rifle
 * clip, and the Deagle's clip is a time-scaled copy of the pistol clip. Alongside the clips the
 * class keeps runtime-tunable state: five cue volumes in dB and a per-gun press-check share array.
 * Setters clamp both, and ResetToDefaults restores them. The built clips never read these
 * tunables, so changing them does not rebuild or alter any clip.
 */
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game {
    /// <summary>
    /// The authored inspect clip for each gun: holder-local pose keys ending
    /// in a landing settle, plus the sound cues the clip fires. Cue volumes
    /// and per-gun press-check shares are tunable at runtime.
    /// </summary>
    public static class InspectClips {
        /// <summary>
        /// Upper bound for every press-check share. It is also the Deagle's default share.
        /// </summary>
        public const float PressCheckMax = 0.4f;
        /// <summary>
        /// This value s feeds both OutBack and LandingPeak. With 0.8, LandingPeak gives 1 - 1.6 /
        /// (3 * 1.8) ≈ 0.704, so the landing key sits about 70% of the way from the last authored
        /// key to the clip end.
        /// </summary>
        public const float LandingOvershoot = 0.8f;   // out-back overshoot of the landing settle
        // Clip lengths: rifles 2.7 s, SMGs 2.4 s, pistols 2.2 s, Deagle 2.42 s,
        // AWP 3.0 s, shotgun 2.6 s, knife 2.0 s.
        public const float RifleSeconds = 2.7f;
        /// <summary>
        /// Build reaches this length by scaling the rifle clip by 2.4 / 2.7 ≈ 0.8888889. No
        /// SMG-specific keys exist.
        /// </summary>
        public const float SmgSeconds = 2.4f;
        public const float PistolSeconds = 2.2f;
        /// <summary>
        /// The pistol keys end at PistolSeconds, so scaling by 1.1 stretches the Deagle clip's end
        /// from 2.2 s to 2.42 s.
        /// </summary>
        public const float DeagleStretch = 1.1f;      // Deagle clip = PistolSeconds * this = 2.42 s
        public const float AwpSeconds = 3f;
        public const float M870Seconds = 2.6f;
        public const float KnifeSeconds = 2f;

        // Cue volume defaults in dB.
        public const float RustleDbDefault = -14f;    // = db(0.2)  = 20*log10(0.2)
        public const float ActionDbDefault = -10f;    // = db(0.3)
        public const float TapDbDefault = -12f;
        public const float SwingDbDefault = -14f;     // = db(0.2)  = 20*log10(0.2)
        public const float CatchDbDefault = -16f;

        // Clamp bounds for the per-cue volumes.
        public const float CueDbMin = -30f;
        public const float CueDbMax = 0f;

        // Current per-cue volumes in dB, tunable at runtime.
        public static float RustleDb = RustleDbDefault;
        public static float ActionDb = ActionDbDefault;
        public static float TapDb = TapDbDefault;
        public static float SwingDb = SwingDbDefault;
        public static float CatchDb = CatchDbDefault;

        // Per-gun press-check share, capped at PressCheckMax.
        static readonly float[] _pressCheck = BuildPressChecks();
        /// <summary>
        /// Any kind other than the four named ones, including out-of-range enum values, reads and
        /// writes the Catch volume.
        /// </summary>
        public static float DbFor(InspectCueKind kind) { switch (kind) { case InspectCueKind.Rustle: return RustleDb; case InspectCueKind.Action: return ActionDb; case InspectCueKind.Tap: return TapDb; case InspectCueKind.Swing: return SwingDb; default: return CatchDb; } }
        /// <summary>Sets one cue's dB, clamped to [CueDbMin, CueDbMax]; NaN
        /// keeps the current value. Returns the value set.</summary>
        public static float SetDb(InspectCueKind kind, float db) { float d = DbFor(kind); if (!float.IsNaN(db)) d = Mathf.Clamp(db, CueDbMin, CueDbMax); switch (kind) { case InspectCueKind.Rustle: RustleDb = d; break; case InspectCueKind.Action: ActionDb = d; break; case InspectCueKind.Tap: TapDb = d; break; case InspectCueKind.Swing: SwingDb = d; break; default: CatchDb = d; break; } return d; }
        /// <summary>Restores every press-check share and cue volume to its
        /// default.</summary>
        public static void ResetToDefaults() { for (int g = 0; g < _pressCheck.Length; g++) { _pressCheck[g] = DefaultPressCheckFor(g); } RustleDb = RustleDbDefault; ActionDb = ActionDbDefault; TapDb = TapDbDefault; SwingDb = SwingDbDefault; CatchDb = CatchDbDefault; }
        /// <summary>True when every press-check share and every cue volume is
        /// at its default.</summary>
        public static bool AtDefaults { get { for (int g = 0; g < _pressCheck.Length; g++) { if (_pressCheck[g] != DefaultPressCheckFor(g)) return false; } return RustleDb == RustleDbDefault && ActionDb == ActionDbDefault && TapDb == TapDbDefault && SwingDb == SwingDbDefault && CatchDb == CatchDbDefault; } }
        /// <summary>
        /// Slots whose ids match no listed weapon get a share of 0 from DefaultPressCheckFor.
        /// </summary>
        static float[] BuildPressChecks() { float[] a = new float[11]; for (int g = 0; g < a.Length; g++) a[g] = DefaultPressCheckFor(g); return a; }
        /// <summary>
        /// Out-of-range ids read as 0 instead of throwing, so callers can pass any int.
        /// </summary>
        public static float PressCheckShareFor(int gunId) { if (gunId < 0 || gunId >= _pressCheck.Length) return 0f; return _pressCheck[gunId]; }
        /// <summary>Sets one gun's press-check share, clamped to
        /// [0, PressCheckMax]; NaN keeps the current value, the unarmed row
        /// stays 0 and unknown ids return 0.</summary>
        public static float SetPressCheckShare(int gunId, float share) {
            // Unknown ids store nothing and report 0.
            if (gunId < 0 || gunId >= _pressCheck.Length) return 0f;
            // The knife row is forced back to 0 whatever share is passed, so the knife never gets
            // a press-check share.
            if (gunId == (int)WeaponId.Knife) return _pressCheck[gunId] = 0f;
            // For example, 0.5 is stored as 0.4 and -1 as 0. NaN leaves the stored value
            // untouched, and the current value is returned.
            if (!float.IsNaN(share)) _pressCheck[gunId] = Mathf.Clamp(share, 0f, PressCheckMax);
            return _pressCheck[gunId];
        }
        /// <summary>
        /// Knife and any id not listed fall to the default case and get 0.
        /// </summary>
        public static float DefaultPressCheckFor(int gunId) {
            switch ((WeaponId)gunId) {
                case WeaponId.Ak47: case WeaponId.Ar15: return 0.22f;
                case WeaponId.Mp5: return 0.15f;
                case WeaponId.Mac10: case WeaponId.Mp9: return 0.25f;
                case WeaponId.Glock: case WeaponId.Usp: return 0.3f;
                case WeaponId.DesertEagle: return PressCheckMax;
                case WeaponId.Awp: return 0.35f;
                case WeaponId.Shotgun: return 0.25f;
                default: return 0f;
            }
        }
        /// <summary>
        /// Each of the 11 slots is built from its id through Build, so an id outside WeaponId's
        /// named values still gets the knife clip.
        /// </summary>
        static InspectClip[] BuildAll() { InspectClip[] a = new InspectClip[11]; for (int g = 0; g < a.Length; g++) a[g] = Build(g); return a; }
        /// <summary>The clip for a gun, or null for unknown ids.</summary>
        public static InspectClip For(int gunId) { if (gunId < 0 || gunId >= _clips.Length) return null; return _clips[gunId]; }
        /// <summary>
        /// This field is declared after For but is initialized when the class's static constructor
        /// runs. Building the AWP slot calls into ReloadRecipes through LiftFromRecipe.
        /// </summary>
        static readonly InspectClip[] _clips = BuildAll();
        /// <summary>Builds a gun's clip: SMGs run the rifle clip stretched to
        /// SmgSeconds, the Deagle the pistol clip by DeagleStretch; anything
        /// else gets the knife clip.</summary>
        public static InspectClip Build(int gunId) {
            // Only the AWP, shotgun and knife clips are built unscaled, with their own lengths.
            // Rifles and pistols go through Scaled with factor 1, which returns the clip as is.
            switch ((WeaponId)gunId) {
                case WeaponId.Ak47: case WeaponId.Ar15: return Rifle(gunId, 1f);
                // 0.8888889 is SmgSeconds / RifleSeconds. The rifle landing ends at 2.7 s, so
                // after scaling it ends at 2.4 s.
                case WeaponId.Mp5: case WeaponId.Mac10: case WeaponId.Mp9: return Rifle(gunId, 0.8888889f);
                case WeaponId.Glock: case WeaponId.Usp: return Pistol(gunId, 1f);
                case WeaponId.DesertEagle: return Pistol(gunId, DeagleStretch);
                case WeaponId.Awp: return Awp(gunId);
                case WeaponId.Shotgun: return M870(gunId);
                default: return Knife(gunId);
            }
        }
        /// <summary>
        /// The scale is applied only after the landing settle is appended. That keeps the settle's
        /// share of the clip the same for every scaled variant.
        /// </summary>
        static InspectClip Rifle(int gunId, float scale) {
            Vector3 left = new Vector3(-0.042f, 0.017f, -0.05f), pull = new Vector3(-0.03f, 0.02f, -0.04f);
            // The last authored key is at 2.10, so the landing key lands at 2.10 + 0.6 * 0.704 ≈
            // 2.52 and rest follows at 2.7.
            PoseKey[] keys = Landing(new PoseKey[] {
                Rest(0f), new PoseKey(0.40f, new Vector3(-0.04f, 0.015f, -0.05f), new Vector3(-6f, 38f, 22f), 0.0f, 0.0f),
                new PoseKey(0.62f, left, new Vector3(-6f, 40f, 20f), 0f, 0f), new PoseKey(0.78f, left, new Vector3(-6f, 40f, 20f), 1f, 0f),
                new PoseKey(0.92f, left, new Vector3(-6f, 40f, 20f), 1f, 0f), new PoseKey(1.0f, left, new Vector3(-6f, 41f, 19f), 0f, 0f),
                new PoseKey(1.15f, new Vector3(-0.04f, 0.016f, -0.048f), new Vector3(-5f, 42f, 18f), 0f, 0f),
                new PoseKey(1.65f, pull, new Vector3(8f, -28f, -40f), 0f, 0f), new PoseKey(1.85f, new Vector3(-0.03f, 0.026f, -0.04f), new Vector3(6f, -28f, -40f), 0f, 0f),
                new PoseKey(2.10f, pull, new Vector3(8f, -27f, -39f), 0f, 0f) }, RifleSeconds);
            // The action cue at 1.0 and the tap cue at 1.85 fire at the same times as authored
            // keys. Scaling moves the cues and keys together, so they stay aligned.
            InspectCue[] cues = new InspectCue[] { new InspectCue(0.0f, SoundId.ReloadRustle, InspectCueKind.Rustle), new InspectCue(1.0f, InspectClips.ActionSoundFor(gunId), InspectCueKind.Action), new InspectCue(1.85f, InspectClips.MagInSoundFor(gunId), InspectCueKind.Tap), new InspectCue(2.10f, SoundId.ReloadRustle, InspectCueKind.Rustle) };
            // The rifle family passes zero for every flip and lift window and a zero lift Euler.
            InspectClip c = new InspectClip(gunId, keys, cues, 0f, 0f, 0f, 0f, 0f, 0f, 0f, Vector3.zero);
            return Scaled(c, scale);
        }
        /// <summary>
        /// The last key is at 1.7, so the landing key falls near 1.7 + 0.5 * 0.704 ≈ 2.05 and rest
        /// at 2.2. The Deagle's factor of 1.1 moves these to about 2.26 and 2.42.
        /// </summary>
        static InspectClip Pistol(int gunId, float scale) {
            Vector3 left = new Vector3(-0.03f, 0.021f, -0.03f), settle = new Vector3(-0.028f, 0.022f, -0.03f);
            PoseKey[] keys = Landing(new PoseKey[] {
                Rest(0f), new PoseKey(0.30f, new Vector3(-0.03f, 0.02f, -0.03f), new Vector3(-10f, 20f, 65f), 0.0f, 0.0f),
                new PoseKey(0.38f, left, new Vector3(-10f, 21f, 64f), 0f, 0f), new PoseKey(0.45f, left, new Vector3(-10f, 21f, 64f), 1f, 0f),
                new PoseKey(0.60f, left, new Vector3(-10f, 21f, 64f), 1f, 0f), new PoseKey(0.8f, left, new Vector3(-9f, 22f, 62f), 0f, 0f),
                new PoseKey(0.9f, left, new Vector3(-9f, 22f, 61f), 0f, 0f), new PoseKey(1.4f, settle, new Vector3(5f, -25f, -55f), 0f, 0f),
                new PoseKey(1.7f, settle, new Vector3(4f, -24f, -53f), 0f, 0f) }, PistolSeconds);
            InspectCue[] cues = new InspectCue[] { new InspectCue(0.0f, SoundId.ReloadRustle, InspectCueKind.Rustle), new InspectCue(0.8f, InspectClips.ActionSoundFor(gunId), InspectCueKind.Action), new InspectCue(1.7f, SoundId.ReloadRustle, InspectCueKind.Rustle) };
            InspectClip c = new InspectClip(gunId, keys, cues, 0f, 0f, 0f, 0f, 0f, 0f, 0f, Vector3.zero);
            return Scaled(c, scale);
        }
        /// <summary>
        /// The AWP clip is never scaled. It is the only clip with lift windows and a non-zero lift
        /// Euler.
        /// </summary>
        static InspectClip Awp(int gunId) {
            Vector3 left = new Vector3(-0.036f, 0.021f, -0.045f);
            PoseKey[] keys = Landing(new PoseKey[] {
                Rest(0f), new PoseKey(0.50f, new Vector3(-0.035f, 0.02f, -0.045f), new Vector3(-4f, 30f, 25f), 0.0f, 0.0f),
                new PoseKey(0.70f, left, new Vector3(-4f, 31f, 24f), 0f, 0f), new PoseKey(0.85f, left, new Vector3(-4f, 31f, 24f), 0f, 0f),
                new PoseKey(1.1f, left, new Vector3(-4f, 32f, 24f), 1f, 0f), new PoseKey(1.25f, left, new Vector3(-4f, 32f, 23f), 1f, 0f),
                new PoseKey(1.45f, left, new Vector3(-4f, 32f, 23f), 0f, 0f), new PoseKey(1.65f, new Vector3(-0.034f, 0.021f, -0.044f), new Vector3(-3f, 30f, 22f), 0f, 0f),
                new PoseKey(2.15f, new Vector3(-0.030f, 0.022f, -0.040f), new Vector3(0f, -20f, -30f), 0f, 0f), new PoseKey(2.45f, new Vector3(-0.030f, 0.023f, -0.040f), new Vector3(1f, -20f, -29f), 0f, 0f) }, AwpSeconds);
            InspectCue[] cues = new InspectCue[] { new InspectCue(0.0f, SoundId.ReloadRustle, InspectCueKind.Rustle), new InspectCue(1.45f, InspectClips.ActionSoundFor(gunId), InspectCueKind.Action), new InspectCue(2.45f, SoundId.ReloadRustle, InspectCueKind.Rustle) };
            // Arguments follow the order Scaled uses: flip from, to and degrees, then lift up from
            // and to, lift down from and to, then the lift Euler. Here the lift rises over
            // 0.70–0.85 and lowers over 1.45–1.60, bracketing the action cue at 1.45.
            return new InspectClip(gunId, keys, cues, 0f, 0f, 0f, 0.70f, 0.85f, 1.45f, 1.60f, LiftFromRecipe(gunId));
        }
        static InspectClip M870(int gunId) {
            Vector3 left = new Vector3(-0.031f, 0.031f, -0.040f);
            PoseKey[] keys = Landing(new PoseKey[] {
                Rest(0f), new PoseKey(0.45f, new Vector3(-0.03f, 0.03f, -0.04f), new Vector3(10f, 0f, -55f), 0.0f, 0.0f),
                new PoseKey(0.75f, left, new Vector3(10f, 1f, -54f), 0f, 0f), new PoseKey(0.92f, left, new Vector3(10f, 1f, -54f), 1f, 0f),
                new PoseKey(1.06f, left, new Vector3(10f, 1f, -54f), 1f, 0f), new PoseKey(1.20f, left, new Vector3(10f, 2f, -53f), 0f, 0f),
                new PoseKey(1.7f, new Vector3(-0.030f, 0.03f, -0.040f), new Vector3(9f, 3f, -52f), 0f, 0f) }, M870Seconds);
            InspectCue[] cues = new InspectCue[] { new InspectCue(0.0f, SoundId.ReloadRustle, InspectCueKind.Rustle), new InspectCue(0.75f, InspectClips.ActionSoundFor(gunId), InspectCueKind.Action), new InspectCue(1.7f, SoundId.ReloadRustle, InspectCueKind.Rustle) };
            return new InspectClip(gunId, keys, cues, 0f, 0f, 0f, 0f, 0f, 0f, 0f, Vector3.zero); // flip/lift windows are zeroed
        }
        /// <summary>
        /// The knife clip is the only one with a flip window. Build also gives this clip to any id
        /// it does not name.
        /// </summary>
        static InspectClip Knife(int gunId) {
            PoseKey[] keys = Landing(new PoseKey[] {
                Rest(0f), new PoseKey(0.15f, new Vector3(0f, -0.01f, 0f), Vector3.zero, 0.0f, 0.0f),
                new PoseKey(0.35f, new Vector3(0f, 0.06f, 0f), new Vector3(-3f, 2f, 0f), 0f, 0f),
                new PoseKey(0.55f, Vector3.zero, new Vector3(-5f, 4f, 0f), 0f, 0f),
                new PoseKey(0.565f, new Vector3(-0.0012f, -0.008f, -0.0012f), new Vector3(-5.6f, 5.2f, 0f), 0f, 0f),
                new PoseKey(0.60f, new Vector3(-0.004f, 0.00f, -0.004f), new Vector3(-7f, 8f, 0f), 0f, 0f),
                new PoseKey(0.95f, new Vector3(-0.03f, 0.02f, -0.02f), new Vector3(-25f, 50f, 0f), 0f, 0f),
                new PoseKey(1.3f, new Vector3(-0.03f, 0.021f, -0.020f), new Vector3(-24f, 49f, 1f), 0f, 0f) }, KnifeSeconds);
            // The swing cue fires at 0.2, just after the flip starts at 0.15. The catch click at
            // 0.55 coincides with the flip's end.
            InspectCue[] cues = new InspectCue[] { new InspectCue(0.2f, SoundId.KnifeSwing, InspectCueKind.Swing), new InspectCue(0.55f, SoundId.AttachClick, InspectCueKind.Catch) };
            // The flip runs from 0.15 s to 0.55 s through 360 degrees. Lift windows are zero.
            return new InspectClip(gunId, keys, cues, 0.15f, 0.55f, 360f, 0f, 0f, 0f, 0f, Vector3.zero);
        }
        static PoseKey Rest(float t) { return new PoseKey(t, Vector3.zero, Vector3.zero, 0f, 0f); }
        /// <summary>Appends the landing settle: one key at LandingPeak of the
        /// way from the last authored key to `end`, its position eased out
        /// and its Euler overshooting past home (OutBack, LandingOvershoot),
        /// then a rest key at `end`.</summary>
        public static PoseKey[] Landing(PoseKey[] keys, float end) {
            // At least one authored key is required, because an empty array throws here. Every
            // caller starts with Rest(0f), so there is always one.
            PoseKey last = keys[keys.Length - 1];
            float peak = LandingPeak(LandingOvershoot);
            // If end is at or before the last key's time, until is not later than that key either.
            // The appended keys would then not move forward in time.
            float until = last.T + (end - last.T) * peak;
            PoseKey[] all = new PoseKey[keys.Length + 2];
            for (int i = 0; i < keys.Length; i++) all[i] = keys[i];
            // Position and Euler are both the last pose scaled by one minus an easing value,
            // sampled at the same progress peak. Only the Euler easing takes the overshoot
            // argument.
            all[keys.Length] = new PoseKey(until, last.Pos * (1f - UiMotion.OutCubic(peak)), last.Euler * (1f - UiMotion.OutBack(peak, LandingOvershoot)), 0f, 0f);
            // The final zero pose at end makes the clip's last key time equal end, so that value
            // is the clip length.
            all[keys.Length + 1] = Rest(end);
            return all;
        }
        /// <summary>Normalized progress of the landing key for overshoot s;
        /// 1 when s is not positive.</summary>
        public static float LandingPeak(float s) { return s > 0.0f ? 1.0f - 2.0f * s / (3.0f * (s + 1.0f)) : 1f; }
        /// <summary>Uniform time scaling: every key, cue, flip and lift time
        /// is multiplied by scale; poses, flip degrees and lift are unchanged.</summary>
        static InspectClip Scaled(InspectClip c, float scale) {
            // Factor 1 returns the same instance without copying any arrays.
            if (scale == 1f) return c;
            // The copies go into fresh arrays, so the scaled clip does not reuse the source's
            // arrays. For example, a rifle key at 2.10 becomes about 1.867 for the SMGs.
            PoseKey[] keys = new PoseKey[c.Keys.Length]; for (int i = 0; i < keys.Length; i++) { keys[i] = c.Keys[i]; keys[i].T *= scale; }
            InspectCue[] cues = new InspectCue[c.Cues.Length]; for (int i = 0; i < cues.Length; i++) { cues[i] = c.Cues[i]; cues[i].T *= scale; }
            // Flip and lift window times are scaled. FlipDegrees and LiftEuler pass through
            // unchanged.
            return new InspectClip(c.GunId, keys, cues, c.FlipFrom * scale, c.FlipTo * scale, c.FlipDegrees, c.LiftUpFrom * scale, c.LiftUpTo * scale, c.LiftDownFrom * scale, c.LiftDownTo * scale, c.LiftEuler);
        }
        /// <summary>The largest action Euler among the keys of the gun's
        /// empty-mag reload recipe, or zero when there is none.</summary>
        public static Vector3 LiftFromRecipe(int gunId) {
            // Only a non-null recipe with the BoltAction style and a non-null Empty sequence
            // contributes. Any other case returns zero.
            ReloadRecipe recipe = ReloadRecipes.For((WeaponId)gunId);
            if (recipe == null || recipe.Style != ReloadActionStyle.BoltAction || recipe.Empty == null) return Vector3.zero;
            Vector3 lift = Vector3.zero; ReloadKey[] keys = recipe.Empty.Keys;
            // Keys are compared by squared length, and only a strictly larger key replaces the
            // current one, so on a tie the earliest key wins. Each ActionEuler's X, Y and Z are
            // copied into a Unity Vector3.
            for (int i = 0; i < keys.Length; i++) { Vector3 e = new Vector3(keys[i].ActionEuler.X, keys[i].ActionEuler.Y, keys[i].ActionEuler.Z); if (e.sqrMagnitude > lift.sqrMagnitude) lift = e; }
            return lift;
        }
        /// <summary>The gun's mechanical action sound, reused for inspect cues;
        /// ReloadRustle for anything else.</summary>
        public static SoundId ActionSoundFor(int gunId) {
            // The knife and any unlisted id fall back to ReloadRustle, so a caller always gets a
            // playable sound id.
            switch ((WeaponId)gunId) {
                case WeaponId.Ak47: return SoundId.MechAk47Action; case WeaponId.Ar15: return SoundId.MechAr15Action;
                case WeaponId.Glock: return SoundId.MechGlockAction; case WeaponId.Usp: return SoundId.MechUspAction;
                case WeaponId.DesertEagle: return SoundId.MechDeagleAction; case WeaponId.Awp: return SoundId.MechAwpAction;
                case WeaponId.Shotgun: return SoundId.MechM870Pump; case WeaponId.Mp5: return SoundId.MechMp5Action;
                case WeaponId.Mac10: return SoundId.MechMac10Action; case WeaponId.Mp9: return SoundId.MechMp9Action;
                default: return SoundId.ReloadRustle;
            }
        }
        /// <summary>The mag-seat click per gun; ReloadRustle where the gun has
        /// none (shotgun and knife).</summary>
        public static SoundId MagInSoundFor(int gunId) {
            // The shotgun and knife have no case here and get ReloadRustle. Only the rifle family
            // plays this sound, as its Tap cue.
            switch ((WeaponId)gunId) {
                case WeaponId.Ak47: return SoundId.MechAk47MagIn; case WeaponId.Ar15: return SoundId.MechAr15MagIn;
                case WeaponId.Glock: return SoundId.MechGlockMagIn; case WeaponId.Usp: return SoundId.MechUspMagIn;
                case WeaponId.DesertEagle: return SoundId.MechDeagleMagIn; case WeaponId.Awp: return SoundId.MechAwpMagIn;
                case WeaponId.Mp5: return SoundId.MechMp5MagIn; case WeaponId.Mac10: return SoundId.MechMac10MagIn;
                case WeaponId.Mp9: return SoundId.MechMp9MagIn;
                default: return SoundId.ReloadRustle;
            }
        }
        /// <summary>
        /// Unity invokes SubsystemRegistration callbacks as play mode starts. This restores every
        /// tunable to its default even when static values would otherwise persist from an earlier
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad() { ResetToDefaults(); }
    }
}
