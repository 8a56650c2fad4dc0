using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>One weapon slot's ammunition.</summary>
    public sealed class WeaponState
    {
        public int Rounds;
        public int Reserve;
    }

    /// <summary>
    /// Everything the simulation knows about one seat: identity, body, health, score, the weapon state
    /// machine, grenades and flash. Plain data; the rules live in Movement, WeaponSim, Damage and the rest.
    /// </summary>
    public sealed class CombatantState
    {
        public const int SlotCount = 3;
        public const int RecentAttackerSlots = 4;

        // ---- identity ----
        public int Id;
        public string Name = "";
        public bool IsBot;
        public int Team = -1;
        public int ClassIndex;
        public int PendingClassIndex = -1;
        public bool Present;
        public bool Alive;
        /// <summary>The seat waits for an explicit spawn after a death.</summary>
        public bool NoAutoRespawn;
        /// <summary>The seat's weapon stays with it on death.</summary>
        public bool NoDrop;
        public byte PingMs4;
        public DeterministicRng Rng;

        // ---- body ----
        public Vector3 Position;
        public Vector3 Velocity;
        public float Yaw;
        public float Pitch;
        public float PrevYaw;
        public float PrevPitch;
        public bool Grounded;
        public bool OnLadder;
        public int LadderExitTick = -1000;
        public bool Sprinting;
        public float SprintEndTime = -1000f;
        /// <summary>Sprint was held while crouch was held: the sprint wins.</summary>
        public bool SprintOverCrouch;
        /// <summary>The sprint stood the body up out of a crouch.</summary>
        public bool SprintStoodUp;
        /// <summary>0 standing .. 1 crouched.</summary>
        public float CrouchBlend;
        public Buttons LastHeld;
        public byte ViewLag;

        // ---- health ----
        public float Health;
        public float Armor;
        public float LastDamageTime = -1000f;
        public float LastSpawnTime;
        public float RespawnAt;
        public bool FiredSinceSpawn;
        public int LastAttackerId = -1;
        public readonly int[] RecentAttackerId = { -1, -1, -1, -1 };
        public readonly int[] RecentAttackerTick = { -1, -1, -1, -1 };
        public int RecentAttackerNext;

        // ---- score ----
        public int Kills;
        public int Deaths;
        public int Score;
        public int Assists;
        public int HeadshotKills;
        public int GrenadeKills;
        public int Confirms;
        public int Denies;
        /// <summary>Kills this life (killstreak count).</summary>
        public int LifeKills;
        /// <summary>Held killstreaks, one bit per <see cref="StreakKind"/>.</summary>
        public byte StreaksHeld;
        public int RadarUntilTick;

        // ---- weapons ----
        /// <summary>Weapon index per slot: 0 primary, 1 secondary, 2 melee.</summary>
        public readonly int[] Loadout = new int[SlotCount];
        /// <summary>Stored attachment kit per slot (<see cref="AttachmentDefs.DefaultKit"/> = the default).</summary>
        public readonly int[] Attach = { AttachmentDefs.DefaultKit, AttachmentDefs.DefaultKit, AttachmentDefs.DefaultKit };
        public readonly WeaponState[] Weapons = { new WeaponState(), new WeaponState(), new WeaponState() };
        /// <summary>The player's chosen kit per weapon index (-1 = default).</summary>
        public readonly int[] AttachTable = NewTable();
        public readonly int[] PendingAttachTable = NewTable();
        public bool HasPendingAttach;

        public int CurrentSlot;
        public int PendingSlot = -1;
        public int QueuedSlot = -1;
        public float QueuedSlotTime;
        public WeaponPhase Phase;
        public float PhaseEndTime;
        public float NextFireTime;
        public bool FireQueued;
        public float FireQueuedTime;
        public bool ReloadQueued;
        public float ReloadQueuedTime;
        public ReloadStage ReloadStage;
        public bool ReloadWasEmpty;
        public bool ReloadStopRequested;
        public float MeleeCooldownEnd;
        public float AdsBlend;
        public float Bloom;
        public int RecoilIndex;
        public float RecoilPitch;
        public float RecoilYaw;
        public float LastShotTime = -1000f;
        public int ShotCount;
        public bool LaserOn;

        // ---- grenades and flash ----
        public int Lethals;
        public int Tacticals;
        /// <summary>Time the held frag's pin came out; -1 when none is cooking.</summary>
        public float CookStart = -1f;
        public bool TacticalQueued;
        public float TacticalQueuedTime;
        public float FlashPeak;
        public int FlashStartTick;
        public int FlashEndTick;

        static int[] NewTable()
        {
            var t = new int[AttachmentDefs.TableSlots];
            for (int i = 0; i < t.Length; i++) t[i] = -1;
            return t;
        }

        /// <summary>In play and alive: can be hit, seen and blasted.</summary>
        public bool Targetable => Present && Alive;

        public bool IsCrouched => CrouchBlend >= 0.5f;

        public WeaponState CurrentWeapon => Weapons[ValidSlot(CurrentSlot)];

        /// <summary>Aim yaw including recoil.</summary>
        public float AimYaw => Yaw + RecoilYaw;

        public float AimPitch(GameConfig cfg) => SimMath.Clamp(Pitch + RecoilPitch, -cfg.MaxPitch, cfg.MaxPitch);

        public float Height(GameConfig cfg) => cfg.StandHeight + (cfg.CrouchHeight - cfg.StandHeight) * SimMath.Clamp01(CrouchBlend);

        public float EyeHeight(GameConfig cfg) => cfg.StandEye + (cfg.CrouchEye - cfg.StandEye) * SimMath.Clamp01(CrouchBlend);

        /// <summary>Body height over stand height: scales the hitboxes.</summary>
        public float HeightScale(GameConfig cfg) => cfg.StandHeight > 0f ? Height(cfg) / cfg.StandHeight : 1f;

        public Vector3 EyePosition(GameConfig cfg) => Position + new Vector3(0f, EyeHeight(cfg), 0f);

        /// <summary>Flash strength at <paramref name="tick"/>: the peak fading linearly to 0 at the end tick.</summary>
        public float FlashLevel(int tick)
        {
            if (tick >= FlashEndTick || FlashPeak <= 0f) return 0f;
            int span = FlashEndTick - FlashStartTick;
            if (span <= 0 || tick <= FlashStartTick) return FlashPeak;
            return FlashPeak * (FlashEndTick - tick) / span;
        }

        /// <summary>The kit in force on <paramref name="slot"/> (stored choice or the weapon default).</summary>
        public int Kit(GameConfig cfg, int slot)
        {
            slot = ValidSlot(slot);
            return AttachmentDefs.KitOf(cfg, Loadout[slot], Attach[slot]);
        }

        /// <summary>The weapon def on <paramref name="slot"/> with its kit folded in.</summary>
        public WeaponDef Def(GameConfig cfg, int slot)
        {
            slot = ValidSlot(slot);
            int w = Loadout[slot];
            if (w < 0 || w >= cfg.Weapons.Length) w = WeaponDefs.IndexOf(WeaponKind.Knife);
            return cfg.Effective(w, AttachmentDefs.KitOf(cfg, w, Attach[slot]));
        }

        /// <summary>The player's chosen kit for a weapon index, -1 for its default.</summary>
        public int WishFor(int weaponIndex)
            => weaponIndex >= 0 && weaponIndex < AttachTable.Length ? AttachTable[weaponIndex] : -1;

        /// <summary>The kit a slot stores for <paramref name="wish"/>: the default sentinel when nothing is
        /// chosen or kits are locked, else the wish clamped to what the weapon allows.</summary>
        public static int StoredKit(GameConfig cfg, int weaponIndex, int wish)
        {
            if (wish < 0 || (cfg != null && cfg.AttachmentsLocked)) return AttachmentDefs.DefaultKit;
            return wish & AttachmentDefs.AllowMask(AttachmentDefs.IdAt(cfg, weaponIndex));
        }

        static int ValidSlot(int slot) => slot >= 0 && slot < SlotCount ? slot : 0;

        /// <summary>
        /// Fresh life at <paramref name="feet"/>: pending class and kit choices take effect, the class's
        /// loadout is issued with full ammunition and grenades, health and every weapon state reset.
        /// <paramref name="spawnTime"/> starts the spawn protection (0 = none).
        /// </summary>
        public void ResetForSpawn(GameConfig cfg, Vector3 feet, float yawDeg, float spawnTime)
        {
            if (PendingClassIndex >= 0)
            {
                ClassIndex = PendingClassIndex;
                PendingClassIndex = -1;
            }
            if (HasPendingAttach)
            {
                Array.Copy(PendingAttachTable, AttachTable, AttachTable.Length);
                HasPendingAttach = false;
            }
            ClassDef cls = cfg.Classes != null && cfg.Classes.Length > 0
                ? cfg.Classes[ClassIndex >= 0 && ClassIndex < cfg.Classes.Length ? ClassIndex : 0] : null;
            for (int slot = 0; slot < SlotCount; slot++)
            {
                int w = ClassDefs.ResolveSlot(cfg, cls, slot, Team);
                Loadout[slot] = w;
                Attach[slot] = StoredKit(cfg, w, WishFor(w));
                WeaponDef d = Def(cfg, slot);
                Weapons[slot].Rounds = d.MagSize;
                Weapons[slot].Reserve = d.ReserveStart;
            }
            Lethals = cls != null ? cls.Lethals : 0;
            Tacticals = cls != null ? cls.Tacticals : 0;

            Alive = true;
            Position = feet;
            Velocity = Vector3.Zero;
            Yaw = yawDeg;
            Pitch = 0f;
            Grounded = true;
            OnLadder = false;
            Sprinting = false;
            SprintEndTime = -1000f;
            SprintOverCrouch = false;
            SprintStoodUp = false;
            CrouchBlend = 0f;
            LastHeld = Buttons.None;

            Health = cfg.MaxHealth;
            Armor = cfg.SpawnArmor;
            LastDamageTime = -1000f;
            LastSpawnTime = spawnTime;
            FiredSinceSpawn = false;

            CurrentSlot = 0;
            PendingSlot = -1;
            QueuedSlot = -1;
            Phase = WeaponPhase.Ready;
            PhaseEndTime = 0f;
            NextFireTime = 0f;
            FireQueued = false;
            ReloadQueued = false;
            ReloadStage = ReloadStage.None;
            ReloadWasEmpty = false;
            ReloadStopRequested = false;
            MeleeCooldownEnd = 0f;
            AdsBlend = 0f;
            Bloom = 0f;
            RecoilIndex = 0;
            RecoilPitch = 0f;
            RecoilYaw = 0f;
            LastShotTime = -1000f;
            LaserOn = false;

            CookStart = -1f;
            TacticalQueued = false;
            FlashPeak = 0f;
            FlashStartTick = 0;
            FlashEndTick = 0;
        }

        /// <summary>Copy every field into <paramref name="o"/> (rollback capture/restore). Identity,
        /// arrays and the RNG state included; no allocation once <paramref name="o"/> has its RNG.</summary>
        public void CopyTo(CombatantState o)
        {
            if (o == null || o == this) return;
            o.Id = Id; o.Name = Name; o.IsBot = IsBot; o.Team = Team; o.ClassIndex = ClassIndex;
            o.PendingClassIndex = PendingClassIndex; o.Present = Present; o.Alive = Alive;
            o.NoAutoRespawn = NoAutoRespawn; o.NoDrop = NoDrop; o.PingMs4 = PingMs4;
            if (Rng == null) o.Rng = null;
            else if (o.Rng == null) o.Rng = new DeterministicRng(0u) { State = Rng.State };
            else o.Rng.State = Rng.State;

            o.Position = Position; o.Velocity = Velocity; o.Yaw = Yaw; o.Pitch = Pitch;
            o.PrevYaw = PrevYaw; o.PrevPitch = PrevPitch; o.Grounded = Grounded; o.OnLadder = OnLadder;
            o.LadderExitTick = LadderExitTick; o.Sprinting = Sprinting; o.SprintEndTime = SprintEndTime;
            o.SprintOverCrouch = SprintOverCrouch; o.SprintStoodUp = SprintStoodUp; o.CrouchBlend = CrouchBlend;
            o.LastHeld = LastHeld; o.ViewLag = ViewLag;

            o.Health = Health; o.Armor = Armor; o.LastDamageTime = LastDamageTime; o.LastSpawnTime = LastSpawnTime;
            o.RespawnAt = RespawnAt; o.FiredSinceSpawn = FiredSinceSpawn; o.LastAttackerId = LastAttackerId;
            Array.Copy(RecentAttackerId, o.RecentAttackerId, RecentAttackerSlots);
            Array.Copy(RecentAttackerTick, o.RecentAttackerTick, RecentAttackerSlots);
            o.RecentAttackerNext = RecentAttackerNext;

            o.Kills = Kills; o.Deaths = Deaths; o.Score = Score; o.Assists = Assists;
            o.HeadshotKills = HeadshotKills; o.GrenadeKills = GrenadeKills; o.Confirms = Confirms; o.Denies = Denies;
            o.LifeKills = LifeKills; o.StreaksHeld = StreaksHeld; o.RadarUntilTick = RadarUntilTick;

            Array.Copy(Loadout, o.Loadout, SlotCount);
            Array.Copy(Attach, o.Attach, SlotCount);
            for (int i = 0; i < SlotCount; i++)
            {
                o.Weapons[i].Rounds = Weapons[i].Rounds;
                o.Weapons[i].Reserve = Weapons[i].Reserve;
            }
            Array.Copy(AttachTable, o.AttachTable, AttachTable.Length);
            Array.Copy(PendingAttachTable, o.PendingAttachTable, PendingAttachTable.Length);
            o.HasPendingAttach = HasPendingAttach;

            o.CurrentSlot = CurrentSlot; o.PendingSlot = PendingSlot; o.QueuedSlot = QueuedSlot;
            o.QueuedSlotTime = QueuedSlotTime; o.Phase = Phase; o.PhaseEndTime = PhaseEndTime;
            o.NextFireTime = NextFireTime; o.FireQueued = FireQueued; o.FireQueuedTime = FireQueuedTime;
            o.ReloadQueued = ReloadQueued; o.ReloadQueuedTime = ReloadQueuedTime; o.ReloadStage = ReloadStage;
            o.ReloadWasEmpty = ReloadWasEmpty; o.ReloadStopRequested = ReloadStopRequested;
            o.MeleeCooldownEnd = MeleeCooldownEnd; o.AdsBlend = AdsBlend; o.Bloom = Bloom;
            o.RecoilIndex = RecoilIndex; o.RecoilPitch = RecoilPitch; o.RecoilYaw = RecoilYaw;
            o.LastShotTime = LastShotTime; o.ShotCount = ShotCount; o.LaserOn = LaserOn;

            o.Lethals = Lethals; o.Tacticals = Tacticals; o.CookStart = CookStart;
            o.TacticalQueued = TacticalQueued; o.TacticalQueuedTime = TacticalQueuedTime;
            o.FlashPeak = FlashPeak; o.FlashStartTick = FlashStartTick; o.FlashEndTick = FlashEndTick;
        }
    }
}
