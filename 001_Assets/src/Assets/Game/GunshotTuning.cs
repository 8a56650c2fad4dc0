using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Policy numbers, tunable like GameAudio.Footsteps (the inspector
    /// wins and the SimMedia preset can revert). Code initializers are
    /// DEFAULTS only.
    /// </summary>
    public static class GunshotTuning
    {
        // suppressed report layer
        public const float DefaultSuppressedLayerDb = -7f;
        public const float SuppressedNoRowDb = -4f; // shotgun column, no file yet
        // crack table value for a weapon that never cracks
        public const float CrackOff = -999f;

        // per-gun pitch and crack-layer numbers, by WeaponId. The crack
        // layer column: -999f = this weapon class never cracks.
        public static readonly float[] ThumpPitchByGun = { 0.95f, 1f, 1.18f, 1.08f, 0.9f, 0.8f, 0.85f, 1.08f, 1f, 1.15f, 1f };
        public static readonly float[] CrackLayerDbByGun = { -999f, -999f, -999f, -999f, -5f, -14f, -12f, -999f, -999f, -999f, -999f };

        // suppressed variants: per-report pitch, by WeaponId
        public static readonly float[] SuppressedPitchByGun = { 0.92f, 1f, 1.12f, 1f, 1f, 1f, 1f, 1.04f, 0.94f, 1.12f, 1f };

        // the held-weapon cues by WeaponKind: the swap step's and the dry
        // pull's pitch each
        public static readonly float[] DryFirePitchByKind = { 1f, 1.1f, 0.9f, 0.85f, 1.25f, 1f };
        public static readonly float[] SwapPitchByKind = { 1f, 1.06f, 0.9f, 0.92f, 1.15f, 1f };

        public static void Reset()
        {
            SuppressedLayerDb = DefaultSuppressedLayerDb;
            SuppressedUnderlayDb = -15f;
            ShipmentTailWebDb = -14f;
            ShipmentTailDesktopDb = -20f;
            RustTailWebDb = -20f;
            RustTailDesktopDb = -26f;
            NuketownTailWebDb = -16f;
            NuketownTailDesktopDb = -22f;
            RangeTailDb = -18f;
            SuppressedTailDb = -8f;
            OwnTailDelaySeconds = 0.012f;
            OwnTailMinGapSeconds = 0.09f;
            RemoteTailDelaySeconds = 0.020f;
            RemoteTailMinGapSeconds = 0.12f;
            RemoteTailMinDistance = 6f;
            RemoteTailNearDb = +2f;
            RemoteTailFarDb = +10f;
            RemoteTailFarMeters = 60f;
            RemoteTailOccludedDb = -4f;
            DesktopOccludedDb = -6f;
            DesktopOccludedCutoffHz = 900f;
            WebOccludedDb = -8f;
            WebOccludedBlend = 0.5f;
            WebCloseGunDistance = 10f;
            WebFarGunDistance = 30f;
            WalledNearBlastDb = -5f;
            BlastSightHeight = 0.5f;
            BlastJitter = 0.03f;
            CookTickDb = 0f;
            CookTickTopPitch = 1.35f;
            SpoonDelaySeconds = 0.05f;
            SpoonAudibleMeters = 12f;
            PickupAudibleMeters = 10f;
            DropAudibleMeters = 20f;
            DropDb = -6f;
            DropPitch = 0.75f;
            Copy(DefaultTailKindDb, TailKindDb);
            Copy(DefaultTailKindPitch, TailKindPitch);
            Copy(DefaultThumpPitchByGun, ThumpPitchByGun);
            Copy(DefaultCrackLayerDbByGun, CrackLayerDbByGun);
            Copy(DefaultSuppressedPitchByGun, SuppressedPitchByGun);
            Copy(DefaultDryFirePitchByKind, DryFirePitchByKind);
            Copy(DefaultSwapPitchByKind, SwapPitchByKind);
        }

        private static void Copy(float[] from, float[] to)
        {
            for (int i = 0; i < from.Length && i < to.Length; i++) to[i] = from[i];
        }

        private static readonly float[] DefaultTailKindDb = { 0f, -1f, +3f, +2f, -2f, 0f };
        private static readonly float[] DefaultTailKindPitch = { 1f, 1.06f, 0.86f, 0.9f, 1.1f, 1f };
        private static readonly float[] DefaultThumpPitchByGun = { 0.95f, 1f, 1.18f, 1.08f, 0.9f, 0.8f, 0.85f, 1.08f, 1f, 1.15f, 1f };
        private static readonly float[] DefaultCrackLayerDbByGun = { -999f, -999f, -999f, -999f, -5f, -14f, -12f, -999f, -999f, -999f, -999f };
        private static readonly float[] DefaultSuppressedPitchByGun = { 0.92f, 1f, 1.12f, 1f, 1f, 1f, 1f, 1.04f, 0.94f, 1.12f, 1f };
        private static readonly float[] DefaultDryFirePitchByKind = { 1f, 1.1f, 0.9f, 0.85f, 1.25f, 1f };
        private static readonly float[] DefaultSwapPitchByKind = { 1f, 1.06f, 0.9f, 0.92f, 1.15f, 1f };

        public static float SuppressedLayerDb = DefaultSuppressedLayerDb;
        public static float SuppressedUnderlayDb = -15f;

        // tails: quieter on the hero map, louder in the range
        public static float ShipmentTailWebDb = -14f;
        public static float ShipmentTailDesktopDb = -20f;
        public static float RustTailWebDb = -20f;
        public static float RustTailDesktopDb = -26f;
        public static float NuketownTailWebDb = -16f;
        public static float NuketownTailDesktopDb = -22f;
        public static float RangeTailDb = -18f;
        // a suppressed shot's extra tail quieting
        public static float SuppressedTailDb = -8f;

        // sniper/shotgun tail reshape, by slot
        public static readonly float[] TailKindDb = { 0f, -1f, +3f, +2f, -2f, 0f };
        public static readonly float[] TailKindPitch = { 1f, 1.06f, 0.86f, 0.9f, 1.1f, 1f };

        // own second tail: delay ticks + sanity
        public static float OwnTailDelaySeconds = 0.012f;
        public static float OwnTailMinGapSeconds = 0.09f;

        // remote second tail
        public static float RemoteTailDelaySeconds = 0.020f;
        public static float RemoteTailMinGapSeconds = 0.12f;
        public static float RemoteTailMinDistance = 6f;
        public static float RemoteTailNearDb = +2f;
        public static float RemoteTailFarDb = +10f;
        public static float RemoteTailFarMeters = 60f;
        public static float RemoteTailOccludedDb = -4f;

        // occlusion
        public static float DesktopOccludedDb = -6f;
        public static float DesktopOccludedCutoffHz = 900f;
        public static float WebOccludedDb = -8f;
        public static float WebOccludedBlend = 0.5f;

        // web crack distance gate
        public static float WebCloseGunDistance = 10f;
        public static float WebFarGunDistance = 30f;

        // walled close blast
        public static float WalledNearBlastDb = -5f;

        public static float BlastSightHeight = 0.5f;

        // seeded per-emitter micro-pitch width around 1.0
        public static float BlastJitter = 0.03f;

        // cook tick
        public static float CookTickDb = 0f;
        public static float CookTickTopPitch = 1.35f;

        // pickups
        public static float SpoonDelaySeconds = 0.05f;
        public static float SpoonAudibleMeters = 12f;
        public static float PickupAudibleMeters = 10f;
        public static float DropAudibleMeters = 20f;
        public static float DropDb = -6f;
        public static float DropPitch = 0.75f;
    }

    /// <summary>
    /// Gun-character policy over SoundGuard's clip set. Pure: no Unity
    /// API beyond Mathf, and no recipe bytes.
    /// </summary>
    public static class GunshotRules
    {
        public static float ThumpPitch(WeaponId gun)
        {
            return At(GunshotTuning.ThumpPitchByGun, (int)gun, 1f);
        }

        /// <summary>
        /// The transient crack layer's level under the throat voice, or
        /// false for classes that never crack (-999).
        /// </summary>
        public static bool CrackLayerDb(WeaponId gun, out float db)
        {
            db = At(GunshotTuning.CrackLayerDbByGun, (int)gun, GunshotTuning.CrackOff);
            return db > -998f;
        }

        /// <summary>
        /// The suppressed report for a gun, by class. false = no own file:
        /// the caller plays the normal bank lower.
        /// </summary>
        public static bool SuppressedReportFor(WeaponId gun, out SoundId id)
        {
            switch (gun)
            {
                case WeaponId.Glock:
                case WeaponId.Usp:
                    id = SoundId.GunSuppPistol;
                    return true;
                case WeaponId.Ak47:
                case WeaponId.Awp:
                    id = SoundId.GunSuppRifle;
                    return true;
                case WeaponId.Mp5:
                case WeaponId.Mac10:
                case WeaponId.Mp9:
                    id = SoundId.GunSuppSmg;
                    return true;
                default:
                    id = SoundId.GunSuppRifle;
                    return false;
            }
        }

        /// <summary>The suppressed pitch offset per gun.</summary>
        public static float SuppressedPitch(WeaponId gun)
        {
            return At(GunshotTuning.SuppressedPitchByGun, (int)gun, 1f);
        }

        /// <summary>The per-map tail: map overrides, range the default.</summary>
        public static SoundId TailFor(string mapName, bool isRange)
        {
            if (isRange) return SoundId.TailRange;
            if (mapName == "Rust") return SoundId.TailOpen;
            if (mapName == "Nuketown") return SoundId.TailStreet;
            return SoundId.TailYard;
        }

        /// <summary>The map/web/desktop tail dB (the tail sets distance).</summary>
        public static float TailDb(string mapName, bool isRange, bool web)
        {
            if (isRange) return GunshotTuning.RangeTailDb;
            if (mapName == "Rust") return web ? GunshotTuning.RustTailWebDb : GunshotTuning.RustTailDesktopDb;
            if (mapName == "Nuketown") return web ? GunshotTuning.NuketownTailWebDb : GunshotTuning.NuketownTailDesktopDb;
            return web ? GunshotTuning.ShipmentTailWebDb : GunshotTuning.ShipmentTailDesktopDb;
        }

        /// <summary>
        /// Sniper/shotgun tail reshape, by kind, plus a suppressed
        /// shot's extra quieting.
        /// </summary>
        public static float TailKindDb(WeaponKind kind, bool suppressed)
        {
            return At(GunshotTuning.TailKindDb, (int)kind, 0f)
                + (suppressed ? GunshotTuning.SuppressedTailDb : 0f);
        }

        public static float TailPitch(WeaponKind kind)
        {
            return At(GunshotTuning.TailKindPitch, (int)kind, 1f);
        }

        /// <summary>
        /// Rate gate over a scheduled one-shot: false while inside the
        /// minimum gap of the last one that played. Time jumps backward
        /// never hold the gate shut.
        /// </summary>
        public static bool Due(ref RateGate gate, double now, float minGap)
        {
            if (gate.Started)
            {
                double elapsed = now - gate.Last;
                if (elapsed >= 0.0 && elapsed < minGap) return false;
            }
            gate.Started = true;
            gate.Last = now;
            return true;
        }

        /// <summary>
        /// Remote tail: a ranged shot over the web, between the minimum
        /// distance and the audible range.
        /// </summary>
        public static bool RemoteTailPlays(bool web, float distance, float audible)
        {
            return web && distance >= GunshotTuning.RemoteTailMinDistance && distance <= audible;
        }

        /// <summary>
        /// The remote tail's distance dB: the near/far reads and the walled
        /// miss.
        /// </summary>
        public static float RemoteTailDistanceDb(float distance, bool occluded)
        {
            float far = GunshotTuning.RemoteTailFarMeters > 0f ? GunshotTuning.RemoteTailFarMeters : 60f;
            float t = Mathf.Clamp01(distance / far);
            return Mathf.Lerp(GunshotTuning.RemoteTailNearDb, GunshotTuning.RemoteTailFarDb, t)
                + (occluded ? GunshotTuning.RemoteTailOccludedDb : 0f);
        }

        /// <summary>
        /// The close-in blast's level when its emitter is walled off WITHOUT
        /// a line: flat shapes (inside 20 m) take the WalledNearBlastDb
        /// policy (-5 dB); otherwise no change.
        /// </summary>
        public static float WalledBlastDb(bool flat, bool lineOfSight)
        {
            return flat && !lineOfSight ? GunshotTuning.WalledNearBlastDb : 0f;
        }

        /// <summary>True for a strike impact that hit the world.</summary>
        public static bool StrikePlays(in SimEvent e)
        {
            return e.Kind == SimEventKind.StrikeImpact && e.HitWorld;
        }

        /// <summary>Edge rule: the replay state just flipped.</summary>
        public static bool ReplayEdge(ref bool wasReplaying, bool replayingNow)
        {
            bool edge = !(wasReplaying == replayingNow);
            wasReplaying = replayingNow;
            return edge;
        }

        /// <summary>The cook tick's pitch rides the countdown, hard-capped at the top.</summary>
        public static float CookTickPitch(float urgency)
        {
            return Mathf.Lerp(1f, GunshotTuning.CookTickTopPitch, Mathf.Clamp01(urgency));
        }

        // pickups rules: pure functions of event + stored data.

        /// <summary>True iff a sim event declares a grenade pin pull/spoon.</summary>
        public static bool SpoonFor(in SimEvent e)
        {
            return e.Kind == SimEventKind.GrenadeThrown && e.Slot == -2;
        }

        /// <summary>The dry pull's pitch by the HELD weapon's kind.</summary>
        public static float DryFirePitch(WeaponKind kind)
        {
            return At(GunshotTuning.DryFirePitchByKind, (int)kind, 1f);
        }

        /// <summary>The swap's step-clack pitch by the incoming weapon's kind.</summary>
        public static float SwapPitch(WeaponKind kind)
        {
            return At(GunshotTuning.SwapPitchByKind, (int)kind, 1f);
        }

        /// <summary>Pickup confirm by STORED Strength: full (0.5) reads as a weapon pickup, below as ammo.</summary>
        public static SoundId PickupCue(float strength)
        {
            return strength >= 0.5f ? SoundId.WeaponPickup : SoundId.AmmoPickup;
        }

        /// <summary>
        /// The pickup cue judged against stored data: full strength (>= 0.5)
        /// always plays; below full, a pickup of a permanent drop plays
        /// nothing.
        /// </summary>
        public static bool PickupCueFor(in SimEvent e, DroppedWeapon[] drops, out SoundId id)
        {
            id = PickupCue(e.Strength);
            if (e.Strength >= 0.5f || drops == null) return true;
            for (int i = 0; i < drops.Length; i++)
                if (drops[i].Id == e.Projectile && DroppedWeapons.IsPermanent(drops[i]))
                    return false;
            return true;
        }

        // The refusal rule: a sim refusal event for THIS body
        // (Actor == cue id) plays the refusal; other bodies' refusals
        // read as silence here.
        public static bool RefusalCueFor(in SimEvent e, int cueId, out SoundId id)
        {
            id = SoundId.StreakDenied;
            return e.Kind == SimEventKind.StreakRefused && cueId >= 0 && e.Actor == cueId;
        }

        private static float At(float[] table, int index, float fallback)
        {
            return table != null && index >= 0 && index < table.Length ? table[index] : fallback;
        }
    }
}
