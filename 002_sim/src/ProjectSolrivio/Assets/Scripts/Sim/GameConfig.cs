/*
 * Holds the serializable tuning values for the simulation: movement, health and regen, spread and
 * recoil, grenades, killstreaks, scoring, pickups and match limits. TickDt and HistoryTicks turn
 * TickRate into per-tick timing. Effective merges a weapon def with a loadout attachment kit and
 * caches the result in non-serialized arrays, one slot per weapon index and mask. That cache is
 * reallocated when the Weapons array reference or its length changes. It is wiped when any of the
 * seven attachment tuning values differs from the remembered snapshot, and a single slot is
 * rebuilt when its recorded base def no longer matches the current Weapons entry.
 */
using System;

namespace Solrivio.Sim
{
    [Serializable]
    public sealed class GameConfig
    {
        /// <summary>
        /// TickDt and HistoryTicks both divide or multiply by this value; at 128 a tick lasts 1/128
        /// = 0.0078125 s.
        /// </summary>
        public float TickRate = 128f;
        public float Radius = 0.35f;
        public float StandHeight = 1.8f;
        public float CrouchHeight = 1.25f;
        public float StandEye = 1.6f;
        public float CrouchEye = 1.05f;
        public float CrouchTransitionTime = 0.2f;
        public float Gravity = 20f;
        public float JumpHeight = 1.2f;
        public float StepOffset = 0.5f;
        public float GroundAccel = 60f;
        public float GroundDecel = 60f;
        public float SprintAccel = 25f;
        public float AirAccel = 8f;
        public float TerminalVelocity = 30f;
        public float SprintMult = 1.485f;
        public float CrouchMult = 0.5f;
        public float LadderClimbSpeed = 3f;
        public float LadderExitPush = 2.5f;
        public float MaxPitch = 89f;

        public float MaxHealth = 100f;
        public float ArmorAbsorb = 0.5f;
        public float RegenDelay = 5.25f;
        public float RegenTime = 5.5f;
        public float RespawnDelay = 2.5f;

        public bool RegenEnabled = true;

        public float SpawnArmor;

        public bool HardcoreHud;

        public bool FriendlyFire;

        public float FragDamageEdge;

        public bool FlashTeamImmune;

        public float BotHearSuppressedMeters;

        public bool AttachmentsLocked;

        public bool StreakKillsCountTowardStreaks;

        public int ScoreGrenadeKill;

        public float MovingSpreadMult = 2f;
        public float CrouchSpreadMult = 0.7f;
        public float AdsSpreadMult = 0.5f;
        public float AdsOutTimeScale = 0.8f;
        public float AirSpreadMult = 2.5f;
        public float CrouchRecoilMult = 0.9f;
        public bool RecoilRecoverAlongPath = true;
        public bool SubTickAim = true;
        public float LaserHipSpreadMult = 0.85f;
        public float AdsFovScale = 0.7f;

        public float FireBufferSeconds = 0.3f;
        public float TacticalBufferSeconds = 1f;

        // Input buffering window for weapon keys.
        public float WeaponKeyBufferSeconds = 1f;
        public float HitboxHistorySeconds = 1f;

        public int KillLimit = 30;
        public float TimeLimit = 600f;
        public float SpawnReuseCooldown = 5f;
        public float SpawnLosPenalty = 20f;
        public float SpawnDistanceCap = 30f;

        public int TeamKillLimit = 75;
        public int ConfirmLimit = 65;

        public float SpawnTeammateBonus = 8f;
        public float SpawnTeammateRadius = 12f;

        public float FragFuse = 2.5f;
        public float FlashFuse = 1f;
        public float ThrowSpeed = 19.9f;
        public float ThrowInheritVelocity = 0.5f;
        public float ThrowLoftDeg = 4f;
        public float ThrowTime = 0.5f;
        public float ThrowOffsetForward = 0.3f;
        public float ThrowOffsetRight = 0.2f;
        public float ThrowOffsetDown = 0.15f;

        public float GrenadeRadius = 0.08f;
        public float GrenadeRestitution = 0.35f;
        public float GrenadeFriction = 0.35f;
        public float GrenadeRestSpeed = 0.5f;
        public float GrenadeBounceEventSpeed = 2f;

        public float FragRadius = 7f;
        public float FragDamageCentre = 180f;
        public float FragFalloffPower = 1f;
        public float FragBlastLift = 0.15f;
        public float FragPartialCover = 0.55f;

        public float FlashRadius = 60f;
        public float FlashDuration = 4f;
        public float FlashFullInside = 60f;
        public float FlashFullDot = 0.5f;
        public float FlashSideFactor = 0.35f;
        public float FlashBehindFactor = 0.15f;
        public float FlashSprintLockLevel = 0.35f;

        public float BotHearGunfireMeters = 35f;
        public float BotHearSprintStepsMeters = 10f;

        public float AttachOpticAdsTimeAdd = 0.01f;
        public float AttachOpticAdsFovMult = 0.94f;
        public float AttachSuppressorFalloffMult = 0.85f;
        public float AttachSuppressorAdsTimeAdd = 0.02f;
        public float AttachGripRecoilMult = 0.85f;
        public float AttachGripAdsTimeAdd = 0.02f;
        public float AttachGripAdsMoveMult = 0.92f;

        // Killstreak toggles
        public bool KillstreaksEnabled = true;
        public bool StreaksSurviveDeath = true;

        // Streak knobs
        public int UavKills = 3;
        public int MortarKills = 5;
        public int AirstrikeKills = 7;
        public float UavSeconds = 24f;
        public float UavSweepSeconds = 2f;
        public float MortarWarnSeconds = 2f;
        public float MortarShellGapSeconds = 0.6f;
        public float MortarDamageCentre = 200f;
        public float MortarRadius = 6f;
        public float AirstrikeWarnSeconds = 1.75f;
        public float AirstrikeBombGapSeconds = 0.1f;
        public float AirstrikeLength = 42f;
        public int AirstrikeBombs = 7;
        public float AirstrikeDamageCentre = 220f;
        public float AirstrikeRadius = 6f;
        public float StreakCallRange = 90f;

        // Score ledger values
        public int ScoreKill = 100;
        public int ScoreHeadshot = 25;
        public int ScoreAssist = 50;
        public float AssistWindow = 5f;
        public float SpawnProtection = 1f;

        // Pickups
        public float PickupRadius = 0.8f;
        public float PickupHeight = 1.2f;
        public float DropAmmoCap = 2f;

        // Objective scoring
        public int ScoreConfirm = 100;
        public int ScoreDeny = 100;

        // Kill tags
        public float KillTagLifetime = 30f;
        public float KillTagPickupRadius = 1f;

        /// <summary>
        /// Effective indexes this array by weaponIndex and keys its cache to this array reference,
        /// so assigning a new array resets the cache on the next Effective call.
        /// </summary>
        public WeaponDef[] Weapons = WeaponDefs.Default();

        public ClassDef[] Classes = ClassDefs.Default();

        public const int CurrentVersion = 6;
        /// <summary>
        /// A new config is stamped with CurrentVersion through this field initializer.
        /// </summary>
        public int Version = CurrentVersion;

        // Attachment-effective defs cache. Tuning and bases are compared on every
        // read, so any change — including an arrays swap — rebuilds lazily without
        // an explicit invalidate.
        [NonSerialized] private WeaponDef[] _effective;
        /// <summary>
        /// Records, per slot, which base def the cached entry was built from; a slot is reused only
        /// while this matches Weapons[weaponIndex] by reference.
        /// </summary>
        [NonSerialized] private WeaponDef[] _effectiveBase;
        /// <summary>
        /// The Weapons array reference the cache was sized for.
        /// </summary>
        [NonSerialized] private WeaponDef[] _effectiveFor;
        /// <summary>
        /// Snapshot of the seven attachment values in the order TuningMatchesCache compares them;
        /// null means no snapshot yet.
        /// </summary>
        [NonSerialized] private float[] _effectiveTuning;

        public float TickDt => 1f / TickRate;
        /// <summary>
        /// Truncates, then adds one so the current tick is included: 1 s at 128 Hz gives 128 + 1 =
        /// 129, and 0.5 s at 60 Hz gives 30 + 1 = 31.
        /// </summary>
        public int HistoryTicks => (int)(HitboxHistorySeconds * TickRate) + 1;

        /// <summary>
        /// Any part other than Head, UpperTorso, LowerTorso or Arm falls through to LegMult; a null
        /// weapon throws on member access.
        /// </summary>
        public float BodyPartMultiplier(BodyPart part, WeaponDef weapon)
        {
            switch (part)
            {
                case BodyPart.Head:        return weapon.HeadMultiplier;
                case BodyPart.UpperTorso:  return weapon.ChestMult;
                case BodyPart.LowerTorso:  return weapon.StomachMult;
                case BodyPart.Arm:         return weapon.ArmMult;
                default:                   return weapon.LegMult;
            }
        }

        // Weapon params with a loadout kit folded in: extras outside the allow mask
        // are dropped, and a kit equal to the weapon's defaults returns the base def.
        public WeaponDef Effective(int weaponIndex, int kit)
        {
            // An out-of-range weaponIndex throws; a negative kit or a null entry returns the entry
            // as it is, so null stays null.
            WeaponDef w = Weapons[weaponIndex];
            if (kit < 0 || w == null)
                return w;
            int defaults = AttachmentDefs.DefaultMask(w.Id);
            // Keeps only the kit bits the weapon allows, so kit 0b101 with allow mask 0b011
            // becomes 0b001. A result equal to the defaults returns the base def without touching
            // the cache.
            int mask = kit & AttachmentDefs.AllowMask(w.Id);
            if (mask == defaults)
                return w;
            // Allocates when there is no cache yet, when Weapons was reassigned, or when its
            // length changed. Nulling the tuning snapshot makes the next check fail, so the
            // snapshot is taken below.
            if (_effective == null || _effectiveFor != Weapons || _effective.Length != Weapons.Length * AttachmentDefs.MaskCount)
            {
                _effective = new WeaponDef[Weapons.Length * AttachmentDefs.MaskCount];
                _effectiveBase = new WeaponDef[_effective.Length];
                _effectiveFor = Weapons;
                _effectiveTuning = null;
            }
            // Clearing happens before the slot lookup so that no entry built under old tuning can
            // be returned.
            if (!TuningMatchesCache())
            {
                // Tuning changed in place (inspector): drop everything, restamp below.
                Array.Clear(_effective, 0, _effective.Length);
                Array.Clear(_effectiveBase, 0, _effectiveBase.Length);
                RememberTuning();
            }
            // Each weapon owns MaskCount consecutive slots, so if MaskCount were 8, weapon 2 with
            // mask 5 lands in slot 21; the layout needs mask to stay below MaskCount.
            int slot = weaponIndex * AttachmentDefs.MaskCount + mask;
            WeaponDef fx = _effective[slot];
            // Replacing one Weapons entry in place rebuilds only the slots that entry uses, and
            // only when they are next read.
            if (fx != null && _effectiveBase[slot] == w)
                return fx;
            // Apply receives this config, which is why the attachment tuning values are tracked
            // for invalidation.
            fx = AttachmentDefs.Apply(w, defaults, mask, this);
            _effective[slot] = fx;
            _effectiveBase[slot] = w;
            return fx;
        }

        // Clears every stamp and the remembered tuning.
        public void InvalidateEffective()
        {
            // Keeps the arrays allocated. The null snapshot makes the next Effective call clear
            // again and restamp.
            if (_effective != null) Array.Clear(_effective, 0, _effective.Length);
            if (_effectiveBase != null) Array.Clear(_effectiveBase, 0, _effectiveBase.Length);
            _effectiveTuning = null;
        }

        // The attachment knobs Effective reads: any of them moving rebuilds the stamps.
        private bool TuningMatchesCache()
        {
            // A null snapshot reports a mismatch, so the first call after allocation or
            // invalidation clears and remembers. Comparison is exact float equality.
            float[] t = _effectiveTuning;
            return t != null
                && t[0] == AttachOpticAdsTimeAdd && t[1] == AttachOpticAdsFovMult
                && t[2] == AttachSuppressorFalloffMult && t[3] == AttachSuppressorAdsTimeAdd
                && t[4] == AttachGripRecoilMult && t[5] == AttachGripAdsTimeAdd && t[6] == AttachGripAdsMoveMult;
        }

        private void RememberTuning()
        {
            // Reuses the existing array, and the index order must match TuningMatchesCache.
            if (_effectiveTuning == null) _effectiveTuning = new float[7];
            _effectiveTuning[0] = AttachOpticAdsTimeAdd;
            _effectiveTuning[1] = AttachOpticAdsFovMult;
            _effectiveTuning[2] = AttachSuppressorFalloffMult;
            _effectiveTuning[3] = AttachSuppressorAdsTimeAdd;
            _effectiveTuning[4] = AttachGripRecoilMult;
            _effectiveTuning[5] = AttachGripAdsTimeAdd;
            _effectiveTuning[6] = AttachGripAdsMoveMult;
        }

        /// <summary>
        /// Returns a fresh instance built from the field initializers, including newly built
        /// default weapon and class arrays, with an empty cache.
        /// </summary>
        public static GameConfig Default()
        {
            return new GameConfig();
        }
    }
}
