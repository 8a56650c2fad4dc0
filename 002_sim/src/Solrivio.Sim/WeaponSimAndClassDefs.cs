using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// Per-weapon trigger state machine. Its state lives on the CombatantState.
    /// No class logic, no movement. Works on any CombatantState.
    public static class WeaponSim
    {
        const int MaxShotsPerTick = 8;
        const int MaxPhaseStepsPerTick = 16;
        public static void Update(Sim sim, CombatantState s, in InputCommand cmd)
        {
            GameConfig cfg = sim.Config;
            float dt = sim.Dt;
            float now = sim.Time;
            float tickStart = now - dt;

            WeaponDef w = s.Def(cfg, s.CurrentSlot);
            s.LaserOn = cmd.IsHeld(Buttons.Laser);

            // A fire click that lands before the current shell reload stage
            // ends queues an early stop.
            if (w.ShellReload && s.Phase == WeaponPhase.Reloading
                && cmd.WasPressed(Buttons.Fire) && cmd.FireSubTick > 0
                && s.CurrentWeapon.Rounds > 0
                && (tickStart + cmd.FireSubTickFraction * dt) < s.PhaseEndTime)
                s.ReloadStopRequested = true;

            // -- finish phases that have elapsed (a bounded walk for safety) --
            AdvancePhases(sim, s, now);
            w = s.Def(cfg, s.CurrentSlot);     // weapon may have changed

            // -- weapon-key handling: swap / cancel / buffer --
            HandleSwapRequest(sim, s, in cmd, w, now);
            w = s.Def(cfg, s.CurrentSlot);

            // -- ADS -----------------------------------------------------------
            // A grenade whose pin is coming out cannot be aimed: the click that
            // pulls the pin is itself an aiming key, and a lethal that moves with
            // it is aimed by the same click that throws it. This is the same test
            // that lets a throw start from draw.
            bool holdingLook = s.CookStart >= 0f || ProjectileSim.PinComesOut(s, in cmd);
            bool wantAds = cmd.IsHeld(Buttons.Ads) && w.CanAds && !s.Sprinting
                           && (s.Phase == WeaponPhase.Ready || s.Phase == WeaponPhase.Reloading)
                           && !(w.ScopeOverlay && s.Phase == WeaponPhase.Reloading)
                           && !holdingLook
                           && !s.OnLadder;
            float adsT = MathF.Max(w.AdsTime, 0.01f);
            if (!wantAds) adsT = MathF.Max(adsT * cfg.AdsOutTimeScale, 0.01f);
            s.AdsBlend = SimMath.MoveTowards(s.AdsBlend, wantAds ? 1f : 0f, dt / adsT);

            // -- recoil / bloom recovery ---------------------------------------
            RecoilRecovery.Step(cfg, s, w, now, dt);
            s.Bloom = MathF.Max(0f, s.Bloom - w.BloomDecayPerSec * dt);
            float resetClock = cfg.SubTickAim ? tickStart : now;
            if (resetClock - s.LastShotTime > w.RecoilResetTime) s.RecoilIndex = 0;

            // -- melee ---------------------------------------------------------
            if (w.Mode == FireMode.Melee)
            {
                UpdateMelee(sim, s, in cmd, w, now, tickStart);
                return;
            }

            // -- shell reload stop ---------------------------------------------
            if (w.ShellReload && s.Phase == WeaponPhase.Reloading && cmd.WasPressed(Buttons.Fire) && s.CurrentWeapon.Rounds > 0)
                s.ReloadStopRequested = true;   // takes effect at end of insert stage

            // -- reload press / buffer -----------------------------------------
            if (cmd.WasPressed(Buttons.Reload) && s.Phase != WeaponPhase.Ready
                && s.Phase != WeaponPhase.Reloading && s.Phase != WeaponPhase.SwappingOut)
            {
                s.ReloadQueued = true;
                s.ReloadQueuedTime = now;
            }
            if (s.ReloadQueued && (cmd.WasPressed(Buttons.Fire)
                                   || now - s.ReloadQueuedTime > cfg.WeaponKeyBufferSeconds))
                s.ReloadQueued = false;   // a shot click replaces a waiting reload

            // Ready -> reload. A buffered press is dispatched only once the
            // weapon is Ready again (this branch is unreachable from Reloading,
            // so the buffer never fires mid-reload).
            if (s.Phase == WeaponPhase.Ready && (cmd.WasPressed(Buttons.Reload) || s.ReloadQueued))
            {
                // A pin coming out, or an arm already waiting, holds the
                // reload request exactly as it holds a shot: the upward tug
                // belongs to the arm and the request stays buffered until it
                // is thrown.
                if (holdingLook || ProjectileSim.ThrowWaiting(cfg, s, in cmd, now))
                {
                    s.ReloadQueued = true;
                    s.ReloadQueuedTime = now;
                }
                else
                {
                    s.ReloadQueued = false;
                    TryStartReload(sim, s, w, now);
                }
            }

            // -- fire ----------------------------------------------------------
            UpdateFire(sim, s, in cmd, w, now, tickStart);
        }

        // ---- phase walker --------------------------------------------------

        static void AdvancePhases(Sim sim, CombatantState s, float now)
        {
            GameConfig cfg = sim.Config;
            int guard = 0;
            while (s.Phase != WeaponPhase.Ready && now >= s.PhaseEndTime && guard++ < MaxPhaseStepsPerTick)
            {
                switch (s.Phase)
                {
                    case WeaponPhase.Reloading:
                        AdvanceReload(sim, s, s.Def(cfg, s.CurrentSlot));
                        continue;
                    case WeaponPhase.SwappingOut:
                        // old weapon stowed -> pull the pending one out
                        s.CurrentSlot = s.PendingSlot;
                        s.PendingSlot = -1;
                        s.Phase = WeaponPhase.SwappingIn;
                        // deadline grows from the old deadline so a fire-click during
                        // the stow window (which buffers but cannot fire yet) still
                        // gets the full SwapIn to land once the new draw completes.
                        s.PhaseEndTime += s.Def(cfg, s.CurrentSlot).SwapIn;
                        s.RecoilIndex = 0;
                        s.Bloom = 0f;
                        sim.Events.Add(new SimEvent { Kind = SimEventKind.WeaponSwapped, Actor = s.Id,
                            Target = -1, Slot = s.CurrentSlot, Weapon = s.Loadout[s.CurrentSlot] });
                        break;
                    case WeaponPhase.SwappingIn:
                        s.Phase = WeaponPhase.Ready;
                        // cannot fire while unholstering
                        if (s.NextFireTime < s.PhaseEndTime) s.NextFireTime = s.PhaseEndTime;
                        // a swing buffered before the pull-out finished is still
                        // valid: once the weapon lands and the swing is allowed
                        // to start, fire it rather than letting the fresh weapon
                        // silently eat a click that was meant for melee.
                        if (s.FireQueued && s.Def(cfg, s.CurrentSlot).Mode == FireMode.Melee
                            && s.FireQueuedTime < s.PhaseEndTime)
                            s.FireQueuedTime = s.PhaseEndTime;
                        break;
                    case WeaponPhase.MeleeSwing:
                        Hitscan.Melee(sim, s, s.Def(cfg, s.CurrentSlot));
                        s.Phase = WeaponPhase.MeleeRecover;
                        s.PhaseEndTime = s.MeleeCooldownEnd;
                        break;
                    case WeaponPhase.MeleeRecover:
                        s.Phase = WeaponPhase.Ready;
                        break;
                    case WeaponPhase.Throwing:
                        s.Phase = WeaponPhase.Ready;
                        if (s.NextFireTime < s.PhaseEndTime) s.NextFireTime = s.PhaseEndTime;
                        break;
                }
            }
        }

        // ---- weapon key handling -------------------------------------------

        static void HandleSwapRequest(Sim sim, CombatantState s, in InputCommand cmd, WeaponDef current, float now)
        {
            // Throwing a lethal or tactical is committed. Through a pin prep
            // the slot change is remembered rather than acted on, and taken
            // up once the throw is out of the way.
            bool committed = s.Phase == WeaponPhase.MeleeSwing || s.Phase == WeaponPhase.Throwing
                || s.CookStart >= 0f
                || ProjectileSim.PinComesOut(s, in cmd);
            bool clickWaits = s.FireQueued
                && ClickWaitsForKnife(sim.Config, s);
            bool fromLateClick = false;
            // A slot key 1/2/3, or a scroll step counted from the slot any
            // swap already under way is headed to.
            int chosen = -1;
            if (cmd.WeaponSlot >= 1
                && cmd.WeaponSlot <= 3)
                chosen = cmd.WeaponSlot - 1;
            else if (cmd.Scroll != 0)
                chosen = ((s.Phase == WeaponPhase.SwappingOut ? s.PendingSlot
                           : s.QueuedSlot >= 0 ? s.QueuedSlot : s.CurrentSlot) + cmd.Scroll + 3) % 3;

            // A key pressed during a pin hold is remembered, not thrown away.
            if (s.QueuedSlot >= 0 && (s.CookStart >= 0f || ProjectileSim.PinComesOut(s, in cmd)))
                s.QueuedSlotTime = now;
            if (chosen < 0 && s.QueuedSlot >= 0)
            {
                if (now - s.QueuedSlotTime > sim.Config.WeaponKeyBufferSeconds)
                    s.QueuedSlot = -1;
                else if (!committed)
                {
                    chosen = s.QueuedSlot;
                    fromLateClick = true;
                    s.QueuedSlot = -1;
                }
            }
            if (chosen < 0) return;

            if (committed)
            {
                if (chosen == s.CurrentSlot)
                {
                    s.QueuedSlot = -1;
                    return;
                }
                s.QueuedSlot = chosen;
                s.QueuedSlotTime = now;
                return;
            }
            s.QueuedSlot = -1;
            // already stowing: take over the pending slot if it's a real swap
            if (s.Phase == WeaponPhase.SwappingOut)
            {
                if (chosen == s.CurrentSlot)
                {
                    s.PendingSlot = -1;             // back to the weapon already up
                    // Do not return to Ready until the current draw finishes.
                    s.Phase = WeaponPhase.SwappingIn;
                    s.PhaseEndTime = now + current.SwapIn;
                }
                else s.PendingSlot = chosen;
                return;
            }
            if (chosen == s.CurrentSlot) return;
            if (s.Phase == WeaponPhase.Reloading) CancelReload(s);   // a swap cancels an interruptible reload
            s.Phase = WeaponPhase.SwappingOut;
            s.PendingSlot = chosen;
            s.PhaseEndTime = now + current.SwapOut;
            s.FireQueued = false;
            s.ReloadQueued = false;
            // A shootable click meeting a key through a pin carries the key
            // straight into its own lower; the shot is already lost.
            if (clickWaits && fromLateClick)
            {
                s.FireQueued = true;
                s.FireQueuedTime = now;
            }
        }

        // ---- reload --------------------------------------------------------

        public static bool TryStartReload(Sim sim, CombatantState s, WeaponDef w, float now)
        {
            WeaponState ws = s.CurrentWeapon;
            if (w.Mode == FireMode.Melee || ws.Reserve <= 0) return false;
            if (ws.Rounds >= w.MagSize) return false;
            s.ReloadWasEmpty = ws.Rounds == 0;
            s.Phase = WeaponPhase.Reloading;
            s.ReloadStopRequested = false;
            if (w.ShellReload)
            {
                s.ReloadStage = ReloadStage.Open;
                s.PhaseEndTime = now + ReloadTimeline.StageSeconds(w, ReloadStage.Open);
            }
            else
            {
                s.ReloadStage = ReloadStage.None;
                s.PhaseEndTime = now + (s.ReloadWasEmpty ? w.ReloadEmpty : w.ReloadTactical);
            }
            s.FireQueued = false;   // cannot pre-fire during reload
            sim.Events.Add(new SimEvent { Kind = SimEventKind.ReloadStarted, Actor = s.Id,
                Target = -1, Slot = s.CurrentSlot });
            return true;
        }

        static void AdvanceReload(Sim sim, CombatantState s, WeaponDef w)
        {
            if (!w.ShellReload) { CompleteReload(s, w); FinishReload(s, w); return; }

            WeaponState ws = s.CurrentWeapon;
            int topUp = w.Capacity(!s.ReloadWasEmpty);
            switch (s.ReloadStage)
            {
                case ReloadStage.Open:
                    if (s.ReloadStopRequested && ws.Rounds > 0)
                        EnterStage(s, w, ReloadStage.Close);
                    else EnterStage(s, w, ReloadStage.Insert);
                    break;
                case ReloadStage.Insert:
                    ws.Rounds++; ws.Reserve--;
                    sim.Events.Add(new SimEvent { Kind = SimEventKind.ShellInserted, Actor = s.Id,
                        Target = -1, Slot = s.CurrentSlot, Weapon = s.Loadout[s.CurrentSlot] });
                    if (s.ReloadStopRequested || ws.Rounds >= topUp || ws.Reserve <= 0)
                        EnterStage(s, w, ReloadStage.Close);
                    else EnterStage(s, w, ReloadStage.Insert);
                    break;
                case ReloadStage.Close:
                    if (s.ReloadWasEmpty) EnterStage(s, w, ReloadStage.Pump);
                    else FinishReload(s, w);
                    break;
                default:
                    FinishReload(s, w);
                    break;
            }
        }

        static void EnterStage(CombatantState s, WeaponDef w, ReloadStage stage)
        {
            s.ReloadStage = stage;
            s.PhaseEndTime += ReloadTimeline.StageSeconds(w, stage);
        }

        static void FinishReload(CombatantState s, WeaponDef w)
        {
            bool stopped = s.ReloadStopRequested;
            s.Phase = WeaponPhase.Ready;
            s.ReloadStage = ReloadStage.None;
            s.ReloadStopRequested = false;
            if (w.ShellReload && stopped && s.FireQueued)
                s.FireQueuedTime = s.PhaseEndTime;
            if (s.NextFireTime < s.PhaseEndTime) s.NextFireTime = s.PhaseEndTime;
        }

        static void CompleteReload(CombatantState s, WeaponDef w)
        {
            WeaponState ws = s.CurrentWeapon;
            int topUp = Math.Min(w.Capacity(!s.ReloadWasEmpty) - ws.Rounds, ws.Reserve);
            if (topUp > 0) { ws.Rounds += topUp; ws.Reserve -= topUp; }
        }

        public static void CancelReload(CombatantState s)
        {
            if (s == null || s.Phase != WeaponPhase.Reloading) return;
            s.Phase = WeaponPhase.Ready;
            s.PhaseEndTime = 0f;
            s.ReloadWasEmpty = false;
            s.ReloadStage = ReloadStage.None;
            s.ReloadStopRequested = false;
            s.FireQueued = false;
        }

        // ---- melee ---------------------------------------------------------

        static void UpdateMelee(Sim sim, CombatantState s, in InputCommand cmd, WeaponDef w, float now, float tickStart)
        {
            if (cmd.WasPressed(Buttons.Fire))
            {
                s.FireQueued = true;
                s.FireQueuedTime = tickStart + cmd.FireSubTickFraction * sim.Dt;
            }
            if (s.FireQueued && s.Phase != WeaponPhase.SwappingIn && now - s.FireQueuedTime > sim.Config.FireBufferSeconds)
                s.FireQueued = false;
            if (s.Phase != WeaponPhase.Ready || !s.FireQueued) return;
            if (now < s.MeleeCooldownEnd) return;
            // Lethal/tactical throw commits over melee: while the grenade is
            // cooking or its pin is coming out, a buffered stab waits.
            if (s.CookStart >= 0f) return;
            if (ProjectileSim.PinComesOut(s, in cmd)) return;
            // Stab clicks that only land while the lethal is still waiting on
            // the pin yield to it.
            if (s.TacticalQueued && s.FireQueuedTime >= s.TacticalQueuedTime - 0.5f * sim.Dt / 255f
                && ProjectileSim.ThrowWaiting(sim.Config, s, in cmd, now)) return;
            s.FireQueued = false;
            s.Phase = WeaponPhase.MeleeSwing;
            s.PhaseEndTime = now + w.MeleeSwing;
            s.MeleeCooldownEnd = now + w.MeleeCooldown;
            s.FiredSinceSpawn = true;
            s.Sprinting = false;
            sim.Events.Add(new SimEvent { Kind = SimEventKind.MeleeSwing, Actor = s.Id,
                Target = -1, Slot = s.CurrentSlot, Weapon = s.Loadout[s.CurrentSlot] });
        }

        // ---- fire ----------------------------------------------------------

        static void UpdateFire(Sim sim, CombatantState s, in InputCommand cmd, WeaponDef w, float now, float tickStart)
        {
            GameConfig cfg = sim.Config;

            if (cmd.WasPressed(Buttons.Fire))
            {
                s.FireQueued = true;
                s.FireQueuedTime = tickStart + cmd.FireSubTickFraction * sim.Dt;
            }
            if (s.FireQueued && !s.ReloadStopRequested
                && !ClickWaitsForKnife(cfg, s)
                && tickStart - ClickBufferFrom(s, w) > cfg.FireBufferSeconds)
                s.FireQueued = false;

            bool holstered = s.Sprinting || now - s.SprintEndTime < w.SprintOut;
            // Through a pin prep a shootable click waits and then flows
            // into the throw, never a buffered shot.
            bool canFire = s.Phase == WeaponPhase.Ready
                && !holstered && s.CookStart < 0f
                && !ProjectileSim.PinComesOut(s, in cmd);
            bool wants = s.FireQueued || (w.Mode == FireMode.Auto && cmd.IsHeld(Buttons.Fire));
            if (wants && canFire)
            {
                WeaponState ws = s.CurrentWeapon;
                if (ws.Rounds <= 0)
                {
                    if (s.FireQueued && !TryStartReload(sim, s, w, now))
                        // Empty trigger click (no mag AND no reserve). Emit a
                        // DryFire at the eye origin so the audio layer plays a
                        // click; no bullet flies.
                        sim.Events.Add(new SimEvent
                        {
                            Kind = SimEventKind.DryFire,
                            Actor = s.Id,
                            Target = -1,
                            Slot = s.CurrentSlot,
                            Weapon = s.Loadout[s.CurrentSlot],
                            Origin = s.EyePosition(cfg)
                        });
                    s.FireQueued = false;
                }
                else
                {
                    float t = s.FireQueued ? s.FireQueuedTime : tickStart;
                    // no shot leaves before the sprint holster has released
                    float holsterRelease = s.SprintEndTime + w.SprintOut;
                    if (holsterRelease > t) t = holsterRelease;
                    int guard = 0;
                    while (ws.Rounds > 0 && guard++ < MaxShotsPerTick)
                    {
                        float actual = MathF.Max(t, s.NextFireTime);
                        if (actual > now) break;
                        FireShot(sim, s, w, actual);
                        s.FireQueued = false;
                        t = actual;
                        if (w.Mode == FireMode.Semi) break;
                    }
                }
            }

            if (s.FireQueued && !s.ReloadStopRequested
                && !ClickWaitsForKnife(cfg, s)
                && now - ClickBufferFrom(s, w) > cfg.FireBufferSeconds)
                s.FireQueued = false;
        }

        static float ClickBufferFrom(CombatantState s, WeaponDef w)
        {
            if (s.Phase != WeaponPhase.Ready) return s.FireQueuedTime;
            return MathF.Max(s.FireQueuedTime, s.SprintEndTime + w.SprintOut);
        }

        static bool ClickWaitsForKnife(GameConfig cfg, CombatantState s)
        {
            return s.QueuedSlot >= 0
                && s.FireQueuedTime >= s.QueuedSlotTime - cfg.TickDt
                && s.Def(cfg, s.QueuedSlot).Mode == FireMode.Melee;
        }

        static void FireShot(Sim sim, CombatantState s, WeaponDef w, float shotTime)
        {
            GameConfig cfg = sim.Config;
            s.CurrentWeapon.Rounds--;
            s.ShotCount++;
            s.FiredSinceSpawn = true;
            if (cfg.SubTickAim && shotTime - s.LastShotTime > w.RecoilResetTime) s.RecoilIndex = 0;
            s.LastShotTime = shotTime;
            s.NextFireTime = shotTime + w.SecondsPerShot;

            // bloom + random recoil jitter widen the actual shot cone
            float cone = SpreadCone(cfg, s, w);
            s.Rng.InsideUnitCircle(out float jx, out float jy);
            // The shot uses the aim at its own shot time: with SubTickAim a
            // shot inside the tick interpolates between last tick's and this
            // tick's view.
            ShotLook(sim, s, shotTime, out float baseYaw, out float basePitch);
            float yaw = AimYawFrom(baseYaw, s) + jx * cone;
            float pitch = SimMath.Clamp(AimPitchFrom(basePitch, s, cfg) + jy * cone, -cfg.MaxPitch, cfg.MaxPitch);
            Vector3 dir = SimMath.DirectionFromAngles(yaw, pitch);
            Vector3 origin = s.EyePosition(cfg);

            // shotguns emit many pellets in one cone; everything else is 1
            Hitscan.FireSpread(sim, s, origin, dir, w, sim.RewindTickFor(s.ViewLag));

            // deterministic recoil pattern indexed by shots fired in the burst
            RecoilStep step = w.Recoil.At(s.RecoilIndex);
            s.RecoilIndex++;
            // the kick is scaled by the aim state
            float recoilMult = RecoilRecovery.KickMult(cfg, s, w);
            float rp = s.Rng.Range(-w.RecoilRandom, w.RecoilRandom);
            float ry = s.Rng.Range(-w.RecoilRandom, w.RecoilRandom);
            s.RecoilPitch += (step.Pitch + rp) * recoilMult;
            s.RecoilYaw += (step.Yaw + ry) * recoilMult;
            s.Bloom = MathF.Min(1f, s.Bloom + w.BloomPerShot);
        }

        static float AimYawFrom(float lookYaw, CombatantState s)
        {
            return lookYaw + s.RecoilYaw;
        }

        static float AimPitchFrom(float lookPitch, CombatantState s, GameConfig cfg)
        {
            return SimMath.Clamp(lookPitch + s.RecoilPitch, -cfg.MaxPitch, cfg.MaxPitch);
        }

        public static void ShotLook(Sim sim, CombatantState s, float shotTime, out float yaw, out float pitch)
        {
            yaw = s.Yaw;
            pitch = s.Pitch;
            if (!sim.Config.SubTickAim || sim.Dt <= 0f) return;

            float tickEnd = sim.Time;
            float tickStart = tickEnd - sim.Dt;
            if (shotTime <= tickStart || shotTime >= tickEnd) return;

            float frac = SimMath.Clamp((tickEnd - shotTime) / sim.Dt, 0f, 1f);
            yaw = s.Yaw - SimMath.WrapAngle(s.Yaw - s.PrevYaw) * frac;
            pitch = s.Pitch - (s.Pitch - s.PrevPitch) * frac;
        }

        /// The shot cone: base spread scaled by the ADS blend lerped between
        /// 1 and the ADS multiplier; crouch, speed and airborne multipliers;
        /// bloom; then the laser multiplier while the laser is visible.
        public static float SpreadCone(GameConfig cfg, CombatantState s, WeaponDef w)
        {
            float adsMult = w.AdsSpreadMult >= 0 ? w.AdsSpreadMult : cfg.AdsSpreadMult;
            float eff = SimMath.Lerp(1f, adsMult, s.AdsBlend);
            float spread = w.BaseSpread * eff;
            if (s.IsCrouched) spread *= cfg.CrouchSpreadMult;

            // speed as a fraction of the weapon's move speed, capped at 1
            float speedFraction = MathF.Min(1f, SimMath.FlatLength(s.Velocity) / MathF.Max(w.MoveSpeed, 0.01f));
            spread *= 1f + (cfg.MovingSpreadMult - 1f) * speedFraction;

            if (!s.Grounded && !s.OnLadder) spread *= cfg.AirSpreadMult;
            spread += w.MaxBloom * s.Bloom * eff;

            // laser multiplier applies only while the laser is visible
            if (LaserRule.Visible(cfg, s, w)) spread *= cfg.LaserHipSpreadMult;
            return spread;
        }
    }
}


namespace Solrivio.Sim
{
    /// One player class: its name, the kind and gun for each of its two
    /// slots, and its grenade counts.
    [Serializable]
    public sealed class ClassDef
    {
        // Which category each slot holds.
        public WeaponKind Primary = WeaponKind.Rifle;
        public string Name = "Assault";
        public WeaponKind Secondary = WeaponKind.Pistol;
        public int PrimaryGun = -1;   // weapon index, -1 for the stock gun of the kind
        public int SecondaryGun = -1;
        public int Lethals = 2;
        public int Tacticals = 2;
    }

    public static class ClassDefs
    {
        public const int Count = 7;
        public const int Assault = 0, Commando = 1, Rush = 2, Raider = 3,
            Striker = 4, Recon = 5, Cqb = 6;

        public static ClassDef[] Default() => new ClassDef[]
        {
            Exact("Assault", WeaponId.Ak47,   WeaponId.Glock),
            Exact("Commando", WeaponId.Ar15,   WeaponId.Usp),
            Exact("Rush", WeaponId.Mp5,    WeaponId.Glock),
            Exact("Raider", WeaponId.Mac10,  WeaponId.Usp),
            Exact("Striker", WeaponId.Mp9,    WeaponId.DesertEagle),
            Exact("Recon", WeaponId.Awp,    WeaponId.DesertEagle),
            Exact("CQB", WeaponId.Shotgun, WeaponId.Usp)
        };

        private static ClassDef Exact(string name, WeaponId primary, WeaponId secondary)
        {
            return new ClassDef
            {
                Name = name,
                Primary = WeaponDefs.KindOf(primary),
                Secondary = WeaponDefs.KindOf(secondary),
                PrimaryGun = WeaponDefs.IndexOf(primary),
                SecondaryGun = WeaponDefs.IndexOf(secondary)
            };
        }

        public static bool KindFitsSlot(WeaponKind kind, bool primary)
        {
            return kind != WeaponKind.Knife && WeaponDefs.IsPrimaryKind(kind) == primary;
        }

        /// What a slot resolves to: the class's own named gun where the class
        /// has a valid one, otherwise this team's stock gun of the slot's kind.
        public static int ResolveSlot(GameConfig cfg, ClassDef cls, int slot, int team)
        {
            if (slot == 2) return WeaponDefs.IndexOf(WeaponKind.Knife, team);
            bool primary = slot == 0;
            int chosen = cls == null ? -1 : (primary ? cls.PrimaryGun : cls.SecondaryGun);
            if (cfg != null && cfg.Weapons != null
                && chosen >= 0 && chosen < cfg.Weapons.Length && cfg.Weapons[chosen] != null)
            {
                WeaponKind kind = cfg.Weapons[chosen].Kind;
                if (kind != WeaponKind.Knife && WeaponDefs.IsPrimaryKind(kind) == primary)
                    return chosen;
            }
            WeaponKind fallbackKind = primary ? WeaponKind.Rifle : WeaponKind.Pistol;
            if (cls != null && KindFitsSlot(primary ? cls.Primary : cls.Secondary, primary))
                fallbackKind = primary ? cls.Primary : cls.Secondary;
            return WeaponDefs.IndexOf(fallbackKind, team);
        }
    }
}
