/*
 * Defines the tuning numbers for every weapon in the simulation and a static catalogue that builds
 * them. RecoilStep and RecoilPattern hold a per-shot kick table, and At clamps the shot number
 * into that table's range. WeaponDef carries timing, damage, ammo, spread, recoil and melee
 * fields, plus small helpers that work out fire interval, capacity and damage by distance.
 * WeaponDefs has one factory per weapon, and each returns a new instance with its own recoil
 * array. Catalogue lists them in an order where a WeaponId cast to int is the array index, and the
 * lookup helpers map ids to kinds and kinds, with a team, back to indices.
 */
namespace Solrivio.Sim
{
    /// <summary>
    /// One shot's kick, a pitch amount and a yaw amount. It is a value type, so cloning an array of
    /// them duplicates the numbers themselves, which Clone relies on.
    /// </summary>
    [System.Serializable]
    public struct RecoilStep
    {
        public float Pitch;
        public float Yaw;

        public RecoilStep(float pitch, float yaw)
        {
            Pitch = pitch;
            Yaw = yaw;
        }
    }

    /// <summary>
    /// An ordered table of kicks indexed by shot number within a burst. Steps is a public field, so
    /// it can still be set to null or an empty array after construction, and At handles both cases.
    /// </summary>
    [System.Serializable]
    public sealed class RecoilPattern
    {
        /// <summary>
        /// The default single step has pitch 0.5 and no yaw. It is the same value At returns for a
        /// null or empty table, so a pattern built with no arguments and a missing table give
        /// identical kicks.
        /// </summary>
        public RecoilStep[] Steps = { new RecoilStep(0.5f, 0f) };

        /// <summary>
        /// Keeps the one-step default. Clone calls this and then overwrites Steps.
        /// </summary>
        public RecoilPattern() { }

        public RecoilPattern(params RecoilStep[] steps)
        {
            // Rejects null or zero-length input, so a pattern built this way always has a step to
            // fall back on. The array is stored as given and not copied, so later edits to the
            // caller's array show through.
            if (steps == null || steps.Length == 0)
                throw new System.ArgumentException("A recoil pattern needs at least one step.");
            Steps = steps;
        }

        // Recoil for one shot in the burst. Past the end of the table the
        // final step holds.
        public RecoilStep At(int shotIndex)
        {
            // Guards against a table that was nulled or emptied through the public field after
            // construction.
            if (Steps == null || Steps.Length == 0)
                return new RecoilStep(0.5f, 0f);
            // Negative indices clamp to the first step and indices past the end clamp to the last.
            // For the twelve-step rifle table, shot 15 returns step 11 and shot -1 returns step 0.
            if (shotIndex < 0) shotIndex = 0;
            if (shotIndex >= Steps.Length) shotIndex = Steps.Length - 1;
            return Steps[shotIndex];
        }
    }

    /// <summary>
    /// A mutable set of per-weapon tuning values. The field initialisers are the fallback for any
    /// factory that does not set a field; for example, the knife keeps Rpm 600 and Range 200.
    /// </summary>
    [System.Serializable]
    public sealed class WeaponDef
    {
        public string Name = "Weapon";
        public WeaponId Id = WeaponId.Ar15;
        public FireMode Mode;
        public WeaponKind Kind;

        // Shotguns fire this many pellets per trigger pull.
        public int Pellets = 1;
        /// <summary>
        /// Pellets and PelletSpread are set only by the shotgun factory. Every other weapon keeps
        /// one pellet and zero pellet spread.
        /// </summary>
        public float PelletSpread;
        public float AdsFovScale = 0.7f;

        // Spread multiplier while aiming down sights.
        public float AdsSpreadMult = -1f;

        // Draws a scope over the view while aiming.
        public bool ScopeOverlay;

        // Look-speed multiplier while the sight is up.
        public float ZoomSensitivityScale = 1f;

        // Rounds per minute.
        public float Rpm = 600f;

        // Damage falls off linearly from DamageNear to DamageFar across FalloffStart -> FalloffEnd.
        public float DamageNear = 28f;
        public float DamageFar = 20f;
        public float FalloffStart = 25f;
        public float FalloffEnd = 50f;

        /// <summary>
        /// Fire interval from rounds per minute: 600 gives 0.1 s and the AK's 540 gives about 0.111
        /// s. An Rpm of zero gives positive infinity under float division rather than an exception.
        /// </summary>
        public float SecondsPerShot { get { return 60f / Rpm; } }

        /// <summary>
        /// Set true on the AK-47, AR-15, Desert Eagle and AWP. Every other weapon leaves it false.
        /// </summary>
        public bool HeadIgnoresFalloff;

        // Per-region multipliers over the base damage curve.
        public float HeadMultiplier = 1.43f;
        public float ChestMult = 1.0f;
        public float StomachMult = 0.9f;
        public float ArmMult = 0.75f;
        public float LegMult = 0.75f;

        // Hitscan range.
        public float Range = 200f;

        // Magazine model (`MagSize`/`ReserveStart`/`ChambersRound`).
        // MagSize is the mag proper; ReserveStart is the carried ammo the
        // weapon comes into play with.
        public int MagSize = 30;
        public int ReserveStart = 90;
        /// <summary>
        /// When false, the chamber never adds a round in Capacity. The AWP, shotgun and knife set
        /// it false.
        /// </summary>
        public bool ChambersRound = true;

        // Two reload timings: tactical (rounds left in the mag) and empty.
        public float ReloadTactical = 1.8f;
        public float ReloadEmpty = 2.3f;

        // Shell-by-shell loader (shotguns): open the tube, insert single
        // rounds, close, and pump.
        public bool ShellReload;
        /// <summary>
        /// The shotgun factory sums these four timings into its ReloadTactical and ReloadEmpty, so
        /// changing them there changes both reload totals.
        /// </summary>
        public float ShellOpen = 0.4f;
        public float ShellInsert = 0.5f;
        public float ShellClose = 0.35f;
        public float ShellPump = 0.45f;

        // Time to raise the sights.
        public float AdsTime = 0.25f;

        // Holster, draw and sprint-out timings.
        public float SwapOut = 0.2f;
        public float SwapIn = 0.45f;
        public float SprintOut = 0.25f;

        // Base move speed and its multiplier while aiming down sights.
        public float MoveSpeed = 4.6f;
        public float AdsMoveMult = 0.6f;

        /// <summary>
        /// Only the knife turns this off.
        /// </summary>
        public bool CanAds = true;
        public float BaseSpread = 1.2f;
        public float MaxBloom = 2.5f;
        public float BloomPerShot = 0.2f;
        public float BloomDecayPerSec = 1.5f;

        // Per-shot recoil table: pitch kick and yaw for each shot of a burst.
        // Past the end of the list the last step holds.
        public RecoilPattern Recoil = new RecoilPattern(new RecoilStep(0.6f, 0f));
        // Per-shot jitter so a spray isn't perfectly uniform.
        public float RecoilRandom = 0.1f;
        /// <summary>
        /// Weapons that don't set RecoilRecoveryDelay or RecoilReturnPerSec keep zero for both; the
        /// Desert Eagle, AWP and shotgun do this. Those three also keep RecoilRecoveryWhileFiring
        /// at 1.
        /// </summary>
        public float RecoilRecoveryPerSec = 12f;
        public float RecoilRecoveryWhileFiring = 1f;
        public float RecoilRecoveryDelay;
        public float RecoilReturnPerSec;
        public float RecoilResetTime = 0.3f;
        // Recoil multiplier while aiming down sights.
        public float AdsRecoilMult = 0.7f;

        public float MeleeDamage = 150f;
        public float MeleeSwing = 0.5f;
        public float MeleeCooldown = 0.8f;
        public float MeleeRange = 1.8f;
        public float MeleeAngle = 60f;

        // Copies the definition with its own recoil table.
        public WeaponDef Clone()
        {
            // MemberwiseClone copies every field shallowly. Without the step below, the copy and
            // the original would share one RecoilPattern, and editing either table would change
            // both.
            WeaponDef copy = (WeaponDef)MemberwiseClone();
            if (Recoil != null)
            {
                // A new pattern gets a cloned step array, and because RecoilStep is a struct the
                // clone duplicates the values. A null source table stays null in the copy, which
                // At then treats as the default step.
                RecoilPattern pattern = new RecoilPattern();
                pattern.Steps = Recoil.Steps != null ? (RecoilStep[])Recoil.Steps.Clone() : null;
                copy.Recoil = pattern;
            }
            return copy;
        }

        // The magazine plus the chambered round, if the weapon chambers one
        // and a round is in it.
        public int Capacity(bool roundInChamber)
        {
            // The AK-47 with a round chambered gives 30 + 1 = 31. The AWP has ChambersRound false,
            // so it gives 5 whatever roundInChamber is, and the knife gives 0.
            return MagSize + (ChambersRound && roundInChamber ? 1 : 0);
        }

        // Linear damage falloff by distance traveled.
        public float DamageAt(float distance)
        {
            // Control reaches the division only when FalloffStart < distance < FalloffEnd. The
            // divisor is therefore always positive, and an equal or reversed band returns
            // DamageNear or DamageFar without dividing.
            if (distance <= FalloffStart) return DamageNear;
            if (distance >= FalloffEnd) return DamageFar;
            // t runs from 0 to 1 across the band. For the AK-47 at distance 45, t = (45 - 30) / 30
            // = 0.5, and damage = 34 + (25 - 34) * 0.5 = 29.5.
            float t = (distance - FalloffStart) / (FalloffEnd - FalloffStart);
            return DamageNear + (DamageFar - DamageNear) * t;
        }
    }

    // The weapon catalogue. Slot 0 primary, 1 secondary, 2 melee.
    public static class WeaponDefs
    {
        /// <summary>
        /// Slot numbers run from 0 to 2, and SlotCount is one past the last, so it can size a
        /// per-slot array.
        /// </summary>
        public const int PrimarySlot = 0;
        public const int SecondarySlot = 1;
        public const int MeleeSlot = 2;
        public const int SlotCount = 3;

        // Negative weapon ids tag kills by equipment and streaks.
        public const int LethalTag = -2;
        public const int TacticalTag = -3;
        public const int UavTag = -4;
        public const int MortarTag = -5;
        public const int AirstrikeTag = -6;

        /// <summary>
        /// Equals the eleven entries Catalogue builds. Adding a weapon there means updating this
        /// count as well.
        /// </summary>
        public const int CatalogueCount = 11;

        // Shared rifle climb.
        static RecoilPattern RifleRecoil()
        {
            // Twelve steps. Pitch climbs from 0.70 to 0.83 by the third shot, then eases to 0.38,
            // which holds for the rest of the burst. Yaw rises to 0.35, falls to -0.3 and returns
            // to 0.1. Each call allocates a new array, so the AK-47 and AR-15 never share one.
            return new RecoilPattern(
                new RecoilStep(0.70f, 0f),
                new RecoilStep(0.76f, 0.05f),
                new RecoilStep(0.83f, 0.1f),
                new RecoilStep(0.70f, 0.25f),
                new RecoilStep(0.57f, 0.35f),
                new RecoilStep(0.51f, 0.3f),
                new RecoilStep(0.45f, 0.1f),
                new RecoilStep(0.45f, -0.15f),
                new RecoilStep(0.45f, -0.3f),
                new RecoilStep(0.38f, -0.3f),
                new RecoilStep(0.38f, -0.1f),
                new RecoilStep(0.38f, 0.1f));
        }

        // Scales the pitch of every step, keeping the yaw.
        static RecoilPattern ScaledPitch(RecoilPattern source, float scale)
        {
            // Builds a new array and leaves the source untouched. With a scale of 0.75, the
            // rifle's first pitch of 0.70 becomes 0.525 and its peak of 0.83 becomes 0.6225. A
            // source with an empty table makes the RecoilPattern constructor throw.
            RecoilStep[] steps = new RecoilStep[source.Steps.Length];
            for (int i = 0; i < steps.Length; i++)
                steps[i] = new RecoilStep(source.Steps[i].Pitch * scale,
                    source.Steps[i].Yaw);
            return new RecoilPattern(steps);
        }

        /// <summary>
        /// Each factory returns a new object, so callers may modify what they get without affecting
        /// later calls. Here HeadMultiplier 3.00 against DamageNear 34 gives 102, and 540 rounds
        /// per minute is about 0.111 s per shot.
        /// </summary>
        public static WeaponDef Ak47()
        {
            return new WeaponDef
            {
                Name = "AK-47", Kind = WeaponKind.Rifle, Id = WeaponId.Ak47,
                Mode = FireMode.Auto,
                Rpm = 540, DamageNear = 34, DamageFar = 25, FalloffStart = 30, FalloffEnd = 60,
                HeadMultiplier = 3.00f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                HeadIgnoresFalloff = true,
                MagSize = 30, ReserveStart = 90, ChambersRound = true,
                ReloadTactical = 2.2f, ReloadEmpty = 2.8f,
                AdsTime = 0.25f, AdsFovScale = 0.8f, SwapOut = 0.2f,
                SwapIn = 0.45f, SprintOut = 0.25f,
                MoveSpeed = 4.75f, AdsMoveMult = 0.6f,
                BaseSpread = 1.3f, MaxBloom = 2.5f, BloomPerShot = 0.15f, BloomDecayPerSec = 0.6f,
                AdsSpreadMult = 0.0f,
                Recoil = RifleRecoil(), RecoilRandom = 0.0f,
                RecoilRecoveryPerSec = 3f, RecoilRecoveryWhileFiring = 0.75f, RecoilRecoveryDelay = 0.13f,
                RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.3f, AdsRecoilMult = 0.7f,
            };
        }

        /// <summary>
        /// Near and far damage differ by only 1.5, so DamageAt stays between 26 and 24.5 at every
        /// distance. 700 rounds per minute is about 0.0857 s per shot, and the recoil is the rifle
        /// table at three quarters of its pitch.
        /// </summary>
        public static WeaponDef Ar15()
        {
            return new WeaponDef
            {
                Name = "AR-15", Kind = WeaponKind.Rifle, Id = WeaponId.Ar15,
                Mode = FireMode.Auto,
                Rpm = 700, DamageNear = 26, DamageFar = 24.5f, FalloffStart = 32, FalloffEnd = 60,
                HeadMultiplier = 3.95f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.75f,
                HeadIgnoresFalloff = true,
                MagSize = 30, ReserveStart = 120, ChambersRound = true,
                ReloadTactical = 1.7f, ReloadEmpty = 2.2f,
                AdsTime = 0.2f, AdsFovScale = 0.75f, SwapOut = 0.18f,
                SwapIn = 0.42f, SprintOut = 0.22f,
                MoveSpeed = 4.85f, AdsMoveMult = 0.62f,
                BaseSpread = 1.1f, MaxBloom = 2.2f, BloomPerShot = 0.13f, BloomDecayPerSec = 0.6f,
                AdsSpreadMult = 0f,
                Recoil = ScaledPitch(RifleRecoil(), 0.75f), RecoilRandom = 0.0f,
                RecoilRecoveryPerSec = 3.5f, RecoilRecoveryWhileFiring = 0.65f, RecoilRecoveryDelay = 0.1f,
                RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.3f, AdsRecoilMult = 0.7f,
            };
        }

        /// <summary>
        /// Three-step recoil: from the fourth shot on, At keeps returning the last step, pitch 0.85
        /// and yaw -0.1. Range, Pellets and HeadIgnoresFalloff stay at their class defaults.
        /// </summary>
        public static WeaponDef Glock()
        {
            return new WeaponDef
            {
                Name = "Glock 17", Kind = WeaponKind.Pistol, Id = WeaponId.Glock,
                Mode = FireMode.Semi,
                Rpm = 600, DamageNear = 26, DamageFar = 20, FalloffStart = 12, FalloffEnd = 28,
                HeadMultiplier = 2.00f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                MagSize = 17, ReserveStart = 68, ChambersRound = true,
                ReloadTactical = 1.1f, ReloadEmpty = 1.5f,
                AdsTime = 0.14f, AdsFovScale = 0.85f, SwapOut = 0.15f,
                SwapIn = 0.3f, SprintOut = 0.18f,
                MoveSpeed = 5.05f, AdsMoveMult = 0.65f,
                BaseSpread = 1.0f, MaxBloom = 2.0f, BloomPerShot = 0.25f, BloomDecayPerSec = 1.0f,
                AdsSpreadMult = 0.3f,
                Recoil = new RecoilPattern(new RecoilStep(0.85f, 0f), new RecoilStep(0.85f, 0.1f), new RecoilStep(0.85f, -0.1f)), RecoilRandom = 0.1f,
                RecoilRecoveryPerSec = 6f, RecoilRecoveryWhileFiring = 0.85f, RecoilRecoveryDelay = 0.12f, RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.25f, AdsRecoilMult = 0.75f,
            };
        }

        /// <summary>
        /// 400 rounds per minute gives 0.15 s per shot. Damage drops from 34 to 24 between
        /// distances 12 and 26, so at 19, t = 0.5 and DamageAt returns 29.
        /// </summary>
        public static WeaponDef Usp()
        {
            return new WeaponDef
            {
                Name = "USP", Kind = WeaponKind.Pistol, Id = WeaponId.Usp,
                Mode = FireMode.Semi,
                Rpm = 400, DamageNear = 34, DamageFar = 24, FalloffStart = 12, FalloffEnd = 26,
                HeadMultiplier = 1.55f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                MagSize = 12, ReserveStart = 48, ChambersRound = true,
                ReloadTactical = 1.2f, ReloadEmpty = 1.6f,
                AdsTime = 0.14f, AdsFovScale = 0.85f, SwapOut = 0.15f,
                SwapIn = 0.3f, SprintOut = 0.18f,
                MoveSpeed = 5.05f, AdsMoveMult = 0.65f,
                BaseSpread = 1.0f, MaxBloom = 2.0f, BloomPerShot = 0.25f, BloomDecayPerSec = 1.0f,
                AdsSpreadMult = 0.3f,
                Recoil = new RecoilPattern(new RecoilStep(1.0f, 0f), new RecoilStep(1.05f, -0.12f), new RecoilStep(1.1f, 0.08f)), RecoilRandom = 0.1f,
                RecoilRecoveryPerSec = 6f, RecoilRecoveryWhileFiring = 0.75f, RecoilRecoveryDelay = 0.18f, RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.25f, AdsRecoilMult = 0.75f,
            };
        }

        /// <summary>
        /// Single-step recoil, so every shot kicks 2.2 pitch with no yaw. Falloff runs from 6.5 to
        /// 30; at 18.25, t = 0.5 and damage is 55 - 21 * 0.5 = 44.5. 240 rounds per minute is 0.25
        /// s per shot.
        /// </summary>
        public static WeaponDef DesertEagle()
        {
            return new WeaponDef
            {
                Name = "Desert Eagle", Kind = WeaponKind.Pistol, Id = WeaponId.DesertEagle,
                Mode = FireMode.Semi,
                Rpm = 240, DamageNear = 55, DamageFar = 34, FalloffStart = 6.5f, FalloffEnd = 30,
                HeadMultiplier = 1.90f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                HeadIgnoresFalloff = true,
                MagSize = 7, ReserveStart = 28, ChambersRound = true,
                ReloadTactical = 1.5f, ReloadEmpty = 2.0f,
                AdsTime = 0.18f, AdsFovScale = 0.8f, SwapOut = 0.2f,
                SwapIn = 0.38f, SprintOut = 0.2f,
                MoveSpeed = 4.95f, AdsMoveMult = 0.6f,
                BaseSpread = 2.0f, MaxBloom = 3.0f, BloomPerShot = 0.35f, BloomDecayPerSec = 1.2f,
                AdsSpreadMult = 0f,
                Recoil = new RecoilPattern(new RecoilStep(2.2f, 0f)), RecoilRandom = 0.0f, RecoilRecoveryPerSec = 5f, RecoilResetTime = 0.3f, AdsRecoilMult = 0.75f,
            };
        }

        /// <summary>
        /// DamageNear equals DamageFar, so DamageAt returns 115 at every distance despite the
        /// falloff band. 67 rounds per minute is about 0.896 s per shot, and with ChambersRound
        /// false, Capacity is 5 either way. This is the only factory that sets ScopeOverlay.
        /// </summary>
        public static WeaponDef Awp()
        {
            return new WeaponDef
            {
                Name = "AWP", Kind = WeaponKind.Sniper, Id = WeaponId.Awp,
                Mode = FireMode.Semi,
                Rpm = 67, DamageNear = 115, DamageFar = 115, FalloffStart = 100, FalloffEnd = 200,
                HeadMultiplier = 1.50f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.75f,
                HeadIgnoresFalloff = true,
                Range = 200f,
                MagSize = 5, ReserveStart = 25, ChambersRound = false,
                ReloadTactical = 2.6f, ReloadEmpty = 3.4f,
                AdsTime = 0.3f, SwapOut = 0.3f,
                SwapIn = 0.7f, SprintOut = 0.3f,
                MoveSpeed = 4.45f, AdsMoveMult = 0.5f,
                BaseSpread = 6.0f, MaxBloom = 0.4f, BloomPerShot = 0.6f, BloomDecayPerSec = 1.2f,
                Recoil = new RecoilPattern(new RecoilStep(2.8f, 0f)), RecoilRandom = 0.0f, RecoilRecoveryPerSec = 8f, RecoilResetTime = 0.8f, AdsRecoilMult = 0.85f,
                AdsFovScale = 0.25f, AdsSpreadMult = 0f,
                ScopeOverlay = true, ZoomSensitivityScale = 0.9f,
            };
        }

        /// <summary>
        /// Built into a local first because the reload totals below read other fields of the same
        /// object, which an object initialiser cannot do.
        /// </summary>
        public static WeaponDef Shotgun()
        {
            WeaponDef gun = new WeaponDef
            {
                Name = "M870", Kind = WeaponKind.Shotgun, Id = WeaponId.Shotgun,
                Mode = FireMode.Semi,
                Rpm = 75, DamageNear = 17f, DamageFar = 5f, FalloffStart = 10, FalloffEnd = 20,
                HeadMultiplier = 1.25f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                Range = 30f,
                MagSize = 6, ReserveStart = 24, ChambersRound = false,
                ShellReload = true, ShellOpen = 0.4f, ShellInsert = 0.5f, ShellClose = 0.35f, ShellPump = 0.45f,
                AdsTime = 0.2f, SwapOut = 0.22f,
                SwapIn = 0.5f, SprintOut = 0.22f,
                MoveSpeed = 4.9f, AdsMoveMult = 0.7f,
                BaseSpread = 0.6f, MaxBloom = 0.8f, BloomPerShot = 0.35f, BloomDecayPerSec = 0.9f,
                Recoil = new RecoilPattern(new RecoilStep(3.2f, 0.4f)), RecoilRandom = 0.3f,
                RecoilRecoveryPerSec = 10f, RecoilResetTime = 0.5f, AdsRecoilMult = 0.9f,
                AdsFovScale = 0.9f, AdsSpreadMult = 0.7f,
                Pellets = 8, PelletSpread = 2.2f,
            };
            // A tactical reload is open, one insert and close: 0.4 + 0.5 + 0.35 = 1.25.
            gun.ReloadTactical = gun.ShellOpen + gun.ShellInsert + gun.ShellClose;
            // An empty reload fills the whole tube and adds the pump: 0.4 + 6 * 0.5 + 0.35 + 0.45
            // = 4.2. Both totals follow MagSize and the shell timings set above, and they
            // overwrite the class defaults.
            gun.ReloadEmpty = gun.ShellOpen + gun.MagSize * gun.ShellInsert + gun.ShellClose + gun.ShellPump;
            return gun;
        }

        /// <summary>
        /// 860 rounds per minute is about 0.0698 s per shot. The eight-step table front-loads 0.42
        /// pitch for three shots, then tapers to 0.22, which holds for the rest of a spray.
        /// </summary>
        public static WeaponDef Mp5()
        {
            return new WeaponDef
            {
                Name = "MP5", Kind = WeaponKind.Smg, Id = WeaponId.Mp5,
                Mode = FireMode.Auto,
                Rpm = 860, DamageNear = 26, DamageFar = 17, FalloffStart = 14, FalloffEnd = 28,
                HeadMultiplier = 1.60f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                Range = 120f,
                MagSize = 30, ReserveStart = 120, ChambersRound = true,
                ReloadTactical = 1.6f, ReloadEmpty = 2.1f,
                AdsTime = 0.15f, SwapOut = 0.15f,
                SwapIn = 0.35f, SprintOut = 0.15f,
                MoveSpeed = 5.0f, AdsMoveMult = 0.7f,
                BaseSpread = 1.6f, MaxBloom = 2.5f, BloomPerShot = 0.1f, BloomDecayPerSec = 0.9f,
                AdsSpreadMult = 0.35f,
                Recoil = new RecoilPattern(new RecoilStep(0.42f, 0f), new RecoilStep(0.42f, 0.05f), new RecoilStep(0.42f, -0.05f), new RecoilStep(0.30f, -0.15f), new RecoilStep(0.28f, -0.15f), new RecoilStep(0.26f, -0.15f), new RecoilStep(0.24f, -0.12f), new RecoilStep(0.22f, -0.10f)), RecoilRandom = 0.15f,
                RecoilRecoveryPerSec = 4f, RecoilRecoveryWhileFiring = 0.5f, RecoilRecoveryDelay = 0.085f, RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.25f, AdsRecoilMult = 0.75f, AdsFovScale = 0.8f,
            };
        }

        /// <summary>
        /// The highest fire rate in the catalogue: 1200 rounds per minute is 0.05 s per shot.
        /// Damage falls 15.5 over a 12-unit band, the steepest of the three SMGs, and its yaw
        /// swings wider than theirs, from -0.40 to 0.42.
        /// </summary>
        public static WeaponDef Mac10()
        {
            return new WeaponDef
            {
                Name = "MAC-10", Kind = WeaponKind.Smg, Id = WeaponId.Mac10,
                Mode = FireMode.Auto,
                Rpm = 1200, DamageNear = 25.5f, DamageFar = 10, FalloffStart = 10, FalloffEnd = 22,
                HeadMultiplier = 1.50f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                Range = 100f,
                MagSize = 32, ReserveStart = 128, ChambersRound = true,
                ReloadTactical = 1.5f, ReloadEmpty = 2.0f,
                AdsTime = 0.14f, SwapOut = 0.14f,
                SwapIn = 0.32f, SprintOut = 0.15f,
                MoveSpeed = 5.05f, AdsMoveMult = 0.72f,
                BaseSpread = 2.6f, MaxBloom = 4.0f, BloomPerShot = 0.09f, BloomDecayPerSec = 1.0f,
                AdsSpreadMult = 0.5f,
                Recoil = new RecoilPattern( new RecoilStep(0.38f, 0f), new RecoilStep(0.40f, 0.14f), new RecoilStep(0.42f, -0.18f), new RecoilStep(0.44f, -0.34f), new RecoilStep(0.42f, -0.40f), new RecoilStep(0.40f, 0.2f), new RecoilStep(0.38f, 0.42f), new RecoilStep(0.36f, 0.3f)), RecoilRandom = 0.3f,
                RecoilRecoveryPerSec = 4f, RecoilRecoveryWhileFiring = 1.0f, RecoilRecoveryDelay = 0.06f, RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.25f, AdsRecoilMult = 0.75f, AdsFovScale = 0.85f,
            };
        }

        /// <summary>
        /// 900 rounds per minute is about 0.0667 s per shot. Damage falls from 25.5 to 13 over
        /// distances 10 to 20, so at 15 DamageAt returns 25.5 - 12.5 * 0.5 = 19.25.
        /// </summary>
        public static WeaponDef Mp9()
        {
            return new WeaponDef
            {
                Name = "MP9", Kind = WeaponKind.Smg, Id = WeaponId.Mp9,
                Mode = FireMode.Auto,
                Rpm = 900, DamageNear = 25.5f, DamageFar = 13, FalloffStart = 10, FalloffEnd = 20,
                HeadMultiplier = 1.70f, ChestMult = 1.0f, StomachMult = 0.9f, ArmMult = 0.8f, LegMult = 0.7f,
                Range = 120f,
                MagSize = 25, ReserveStart = 120, ChambersRound = true,
                ReloadTactical = 1.5f, ReloadEmpty = 2.0f,
                AdsTime = 0.13f, SwapOut = 0.15f,
                SwapIn = 0.35f, SprintOut = 0.15f,
                MoveSpeed = 5.05f, AdsMoveMult = 0.72f,
                BaseSpread = 1.8f, MaxBloom = 3.0f, BloomPerShot = 0.11f, BloomDecayPerSec = 0.9f,
                AdsSpreadMult = 0.3f,
                Recoil = new RecoilPattern(new RecoilStep(0.36f, 0f), new RecoilStep(0.38f, -0.06f), new RecoilStep(0.40f, -0.10f), new RecoilStep(0.36f, -0.12f), new RecoilStep(0.32f, 0.04f), new RecoilStep(0.30f, 0.12f), new RecoilStep(0.28f, 0.10f), new RecoilStep(0.26f, -0.04f)), RecoilRandom = 0.2f,
                RecoilRecoveryPerSec = 4f, RecoilRecoveryWhileFiring = 0.6f, RecoilRecoveryDelay = 0.09f, RecoilReturnPerSec = 6.0f, RecoilResetTime = 0.25f, AdsRecoilMult = 0.75f, AdsFovScale = 0.8f,
            };
        }

        /// <summary>
        /// Zero magazine and reserve with ChambersRound false, so Capacity is 0. The firing,
        /// damage-curve and recoil fields keep the class defaults, and the melee fields carry its
        /// attack.
        /// </summary>
        public static WeaponDef Knife()
        {
            return new WeaponDef
            {
                Name = "Knife", Kind = WeaponKind.Knife, Id = WeaponId.Knife,
                Mode = FireMode.Melee,
                MagSize = 0, ReserveStart = 0, ChambersRound = false,
                SwapOut = 0.10f, SwapIn = 0.20f, SprintOut = 0.0f,
                MoveSpeed = 5.2f, CanAds = false,
                MeleeDamage = 150, MeleeSwing = 0.18f,
                MeleeCooldown = 0.5f, MeleeRange = 1.8f, MeleeAngle = 60f,
            };
        }

        // Catalogue order matches `WeaponId`.
        public static WeaponDef[] Catalogue()
        {
            // The order must follow WeaponId, because IndexOf(WeaponId) casts the id straight to
            // an index into this array. Each call builds eleven new definitions.
            return new WeaponDef[]
            {
                Ak47(), Ar15(), Glock(), Usp(), DesertEagle(),
                Awp(), Shotgun(), Mp5(), Mac10(), Mp9(), Knife(),
            };
        }

        public static int IndexOf(WeaponId id)
        {
            // The id's underlying value is used directly as the index. That is right only while
            // Catalogue lists weapons in WeaponId order.
            return (int)id;
        }

        // Team 1 gets the other weapon of a pair. Knife is a fallback for
        // the unmapped kinds.
        public static int IndexOf(WeaponKind kind, int team = 0)
        {
            // Only team 1 picks the alternate; team 0, 2 or any other value gets the first choice.
            // Sniper and shotgun ignore the team, and the MP9 and Desert Eagle are never returned
            // from here.
            bool other = team == 1;
            switch (kind)
            {
                case WeaponKind.Rifle: return other ? (int)WeaponId.Ar15 : (int)WeaponId.Ak47;
                case WeaponKind.Smg: return other ? (int)WeaponId.Mac10 : (int)WeaponId.Mp5;
                case WeaponKind.Sniper: return (int)WeaponId.Awp;
                case WeaponKind.Shotgun: return (int)WeaponId.Shotgun;
                case WeaponKind.Pistol: return other ? (int)WeaponId.Usp : (int)WeaponId.Glock;
                default: return (int)WeaponId.Knife;
            }
        }

        public static WeaponKind KindOf(WeaponId id)
        {
            // Agrees with the Kind each factory sets. Any id not listed here, the knife included,
            // falls to WeaponKind.Knife.
            switch (id)
            {
                case WeaponId.Ak47:
                case WeaponId.Ar15: return WeaponKind.Rifle;
                case WeaponId.Mp5:
                case WeaponId.Mac10:
                case WeaponId.Mp9: return WeaponKind.Smg;
                case WeaponId.Awp: return WeaponKind.Sniper;
                case WeaponId.Shotgun: return WeaponKind.Shotgun;
                case WeaponId.Glock:
                case WeaponId.Usp:
                case WeaponId.DesertEagle: return WeaponKind.Pistol;
                default: return WeaponKind.Knife;
            }
        }

        // The primary weapon kinds.
        public static bool IsPrimaryKind(WeaponKind kind)
        {
            // Pistols and the knife return false, as does any kind not named here.
            return kind == WeaponKind.Rifle || kind == WeaponKind.Smg
                || kind == WeaponKind.Sniper || kind == WeaponKind.Shotgun;
        }

        // The defaults are the full catalogue.
        public static WeaponDef[] Default()
        {
            // Builds a new catalogue on every call, so callers can edit the returned definitions
            // without affecting anyone else's.
            return Catalogue();
        }
    }
}
