using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>Smooths a combatant's interpolation per its origin: a URP rig, a fading corpse, or a hidden body under local eyes.</summary>
    public sealed class CombatantView : MonoBehaviour
    {
        public int CombatantId;
        public bool IsLocal;

        BodyRig _rig;
        BodyPose _pose;
        Material _material;
        Color _color;

        struct Sample
        {
            public Vector3 Pos;
            public float Yaw;
            public float Pitch;
            public float Crouch;
            public float Height;
            public float Speed;
            public float Phase;
            public float StepOffset;
            // Aim-down-sights blend as shown on this body.
            public float Ads;
        }

        Sample _prev, _curr;
        Vector3 _moveDir;
        float _vertical; // previous tick's simulated vertical speed — what the step-smooth below reads as a take-off
        bool _grounded = true;
        bool _onLadder;
        bool _sprinting;
        float _yawOffset;

        WeaponPhase _phase;
        float _phaseProgress = 1f;

        float _hitSide;
        bool _flashHead; // whether the pending shimmer is a headshot's
        int _flashShown; // what's on the body's surface now: 0 none, 1 white, 2 red — so a same-tick swap can show as one
        bool _flashPending; // hit this tick, not yet shown
        float _timeSinceHit = 1000f;
        float _timeSinceSpawn = 1000f;
        float _flashStart = float.NegativeInfinity;
        float _popStart = float.NegativeInfinity;
        float _popSeconds;
        bool _popPending; // a pop asked for while dead — waits for the respawn
        bool _eyesInside;

        // True when this viewer has hidden the body that sits too near the camera.
        public bool HiddenNearCamera => _rig != null && _rig.NearHidden;

        ReloadRecipe _gunRecipe; // the held gun's gesture, read only while the reload phase still reads its pose
        ReloadSample _gunSample; // where its mechanism sits on its bracket right now
        bool _hasGunSample;
        bool _reloadGesture; // a live reload pose is in — while it is, the sampled pose is the reload's and the ease below is not wanted fighting it
        // The reload ease: a reload's last hold sample, released on the tick the reload pose ends.
        Vector3 _reloadEasePos;
        Vector3 _reloadEaseEuler;
        float _reloadEaseStart = float.NegativeInfinity;
        int _reloadEaseSlot = -1;
        bool _wasReloadGesture;
        // The shot stroke: a gun that cycles its action moves it at each shot, not only at a reload.
        float _strokeStart = float.NegativeInfinity;
        float _strokeSeconds = 1f;
        int _strokeGun = -1;
        ReloadRecipe _strokeRecipe;
        GunModel _posedGun;

        float _bodyYaw; // the body's own floating yaw
        float _cycle; // distance run, 0..1 per stride pair
        float _simTime = float.NaN; // sim time sampled once per tick, used by death fades
        SolrivioSimRef _sim;
        float _dt = 1f / 128f;

        struct SolrivioSimRef
        {
            public Sim.Sim Value;
            public bool Tried;
        }

        int _team = -1;
        float _blinkStart = float.NegativeInfinity;
        bool _alive = true;
        bool _wasProtected;

        const float ProtectedFlashHz = 4f;
        const float ProtectedWhite = 0.6f;

        const int WeaponCount = 11;
        const int MeleeSlot = 2;

        public const float BodyNearHide = 0.6f;
        public const float BodyNearShow = 0.7f;

        UnityEngine.Color _shownColor; // the tick's protection only lands on the surface when the shown half changes
        int _layer;

        public static CombatantView Create(CombatantState s, Material bodyMaterial, bool isLocal,
                                           int viewmodelLayer, int team)
        {
            var go = new GameObject("Combatant " + s.Id + " " + s.Name);
            var v = go.AddComponent<CombatantView>();
            v.CombatantId = s.Id; v.IsLocal = isLocal; v._eyesInside = isLocal;
            v._material = bodyMaterial;
            v._color = Palette.Team(team, s.Id);
            v._layer = go.layer; // byte-for-byte default layer as before
            v._pose = BodyPose.Create();
            CorpsePool.Remember(bodyMaterial, v._layer);
            // Only a remote body gets its rig here; the local player's is built later on demand. Corpses come from a fixed recycled pool.
            if (!isLocal) v.BuildRig();
            var gr = GameRunner.Instance;
            v.Snap(s, gr != null && gr.Config != null ? gr.Config : GameConfig.Default()); // seed timers (LastDamageTime == -1e9)
            // The local player's own body stays hidden under first-person eyes.
            if (isLocal) go.SetActive(false);
            return v;
        }

        public void EnsureBody()
        {
            if (_rig == null) BuildRig();
            if (!gameObject.activeSelf && _alive) gameObject.SetActive(true);
        }

        /// <summary>Turns an existing remote body into the local player's: its rig goes and the object is hidden.</summary>
        public void MakeLocal()
        {
            if (IsLocal) return;
            IsLocal = true;
            _eyesInside = true;
            if (_rig != null) { _rig.Dispose(); _rig = null; }
            _posedGun = null;
            _flashShown = 0;
            gameObject.SetActive(false);
        }

        void BuildRig()
        {
            _rig = new BodyRig(transform, _material, _color, _layer);
            _shownColor = _color;
            _flashShown = 0; // a white shimmer the team tint lands on later would be left standing
        }

        /// <summary>Re-tint after <see cref="Create"/>; use this after a team-color reassignment.</summary>
        public void SetBodyColor(Color c)
        {
            _color = c;
            _shownColor = c;
            if (_rig != null) _rig.SetTeamColor(_material, c);
        }

        /// <summary>The held gun's muzzle or null when no rig: this frame's projectile origin for a visible body.</summary>
        public Transform BodyMuzzle
        {
            get
            {
                if (_rig == null || _eyesInside || !_alive || !gameObject.activeInHierarchy || _rig.NearHidden) return null;
                var gun = _rig.CurrentGun;
                return gun != null ? gun.Muzzle : null;
            }
        }

        /// <summary>Builds every gun model once, corpse pool included, so a first use doesn't hitch.</summary>
        public void PrewarmWeapons()
        {
            CorpsePool.Prewarm(_material, _color, _layer);
            if (_rig == null) return;
            int original = _rig.CurrentWeaponIndex;
            for (int i = 0; i < WeaponCount; i++) _rig.SetWeapon((WeaponId)i, _material);
            if (original >= 0) _rig.SetWeapon((WeaponId)original, _material);
        }

        void OnDestroy() { if (_rig != null) _rig.Dispose(); _rig = null; _posedGun = null; }

        public void BeginTick() { _prev = _curr; }

        public void EndTick(CombatantState s, GameConfig cfg)
        {
            float simTime = SimTime(cfg);
            _dt = cfg.TickDt;
            _team = s.Team;

            float speed = Solrivio.Sim.SimMath.FlatLength(s.Velocity);
            AdvanceCycle(s, speed, cfg.TickDt);

            _curr.Pos = SimConv.ToUnity(s.Position);
            _curr.Yaw = s.Yaw;
            _curr.Pitch = s.Pitch;
            _curr.Crouch = s.CrouchBlend;
            _curr.Height = s.HeightScale(cfg);
            _curr.Speed = speed;
            _curr.Phase = _cycle;
            // The server's Ads interior, shown where it is actually being simulated — see BodyRig.AdsBlendSimulatedHere.
            var gr = GameRunner.Instance;
            _curr.Ads = BodyRig.AdsBlendShown(s.AdsBlend,
                BodyRig.AdsBlendSimulatedHere(gr != null && gr.IsNetClient, IsLocal));

            // The body turns toward the aim with a short lag; the remainder shows as the aim's yaw against the body.
            float yawRate = 1f - Mathf.Exp(-cfg.TickDt / Mathf.Max(0.001f, 0.12f));
            _bodyYaw = Mathf.LerpAngle(_bodyYaw, s.Yaw, yawRate);
            _yawOffset = Mathf.DeltaAngle(_bodyYaw, s.Yaw);

            float prevVertical = _vertical;
            bool prevGrounded = _grounded;
            _moveDir = BodyLocalMoveDir(s);
            _vertical = s.Velocity.Y;
            _grounded = s.Grounded;
            _onLadder = s.OnLadder;
            _sprinting = s.Sprinting;
            _phase = s.Phase;
            _phaseProgress = PhaseProgress(s, cfg, simTime);
            SampleGunPose(s, cfg, simTime);
            TrackShotStroke(s, cfg, simTime);
            TrackReloadEase(s, simTime);

            _timeSinceHit = simTime - s.LastDamageTime;
            bool spawnProtected = Damage.HasSpawnProtection(cfg, s, simTime);
            _blinkStart = BlinkStartFor(spawnProtected, _wasProtected, _blinkStart, s.LastSpawnTime, simTime);
            _wasProtected = spawnProtected;
            _timeSinceSpawn = simTime - SpawnClockStart(spawnProtected, _blinkStart, s.LastSpawnTime);
            UpdateProtectedTint(spawnProtected, simTime);
            TrackHitFlash(s, simTime);
            if (_flashStart > float.NegativeInfinity)
                _timeSinceHit = Mathf.Min(_timeSinceHit, simTime - (_flashStart + _dt));

            if (_rig != null)
                _rig.SetWeapon((WeaponId)s.Loadout[s.CurrentSlot], s.Kit(cfg, s.CurrentSlot), _material);

            bool aliveChanged = _alive != s.Alive;
            if (aliveChanged)
            {
                _alive = s.Alive;
                if (!_alive && s.Present)
                {
                    // The corpse takes this snapshot's pose and the gun held at the kill.
                    int seed = CombatantId * 486187739 + Mathf.RoundToInt(simTime * 1000f);
                    CorpsePool.Add(_curr.Pos, _curr.Yaw, _curr.Crouch, _curr.Height, DeathFallDir(s), _color, simTime, seed, WasHeadshotKill(s), s.Loadout[s.CurrentSlot], s.Kit(cfg, s.CurrentSlot));
                    _bodyYaw = _curr.Yaw;
                }
                if (_rig != null)
                    gameObject.SetActive(_alive && !_eyesInside);
                _curr.StepOffset = 0f;
                _prev.StepOffset = 0f;
                // A death or respawn drops any pending hit shimmer.
                _flashStart = float.NegativeInfinity;
                _flashPending = false;
                // A pop-up asked for while dead starts with the respawn, one fixed tick back so it reads from this frame.
                if (_alive && _popPending) { _popStart = simTime - _dt; _popPending = false; }
            }
            if (!s.Alive) return; // a corpse is captured once by CorpsePool.Add — no per-tick pose

            _curr.StepOffset = aliveChanged ? 0f : NextStepOffset(_prev.StepOffset, _curr.Pos.y - _prev.Pos.y,
                prevVertical, prevGrounded, s.Grounded, s.OnLadder, cfg.TickDt, StepSmoothing);

            // A relocation — death to respawn, the observer snap — reads as instant, not a slide.
            if ((_curr.Pos - _prev.Pos).sqrMagnitude > 25f)
            {
                _curr.StepOffset = 0f;
                _prev = _curr; _bodyYaw = _curr.Yaw; _yawOffset = 0f;
            }
        }

        /// <summary>Snaps the interpolation to a state (spawn, respawn) so there is no slide between positions.</summary>
        public void Snap(CombatantState s, GameConfig cfg)
        {
            _bodyYaw = s.Yaw;          // snap, so a spawn doesn't swing in from wherever the last body was facing
            EndTick(s, cfg);
            _curr.StepOffset = 0f;     // a relocation has no height error to smooth; never shown, but never a garbage delta later
            _prev = _curr;
            Apply(1f);
        }

        /// <summary>Renders the combatant, lerping between the two sampled ticks by the render-frame fraction <paramref name="alpha"/>.</summary>
        public void Apply(float alpha)
        {
            CorpsePool.Pump(_simTime, _material, _layer); // corpse fades/despawns every rendered frame regardless of who this combatant is
            SyncViewTarget();
            transform.position = Vector3.Lerp(_prev.Pos, _curr.Pos, alpha)
                               + new Vector3(0f, Mathf.Lerp(_prev.StepOffset, _curr.StepOffset, alpha), 0f);
            transform.rotation = SimConv.Yaw(Mathf.LerpAngle(_prev.Yaw, _curr.Yaw, alpha));
            // The pop-up scales the height only, timed on the same interpolated frame as the position above.
            float popAge = _simTime - (1f - alpha) * _dt - _popStart;
            transform.localScale = new Vector3(1f, PopUpScaleAt(popAge, _popSeconds, PopUpRise), 1f);
            if (_rig == null) return;
            var input = new BodyAnimInput
            {
                Speed = Mathf.Lerp(_prev.Speed, _curr.Speed, alpha),
                MoveDir = _moveDir,
                VerticalSpeed = _vertical,
                CyclePhase = LerpPhase(_prev.Phase, _curr.Phase, alpha),
                Crouch = Mathf.Lerp(_prev.Crouch, _curr.Crouch, alpha),
                HeightScale = Mathf.Lerp(_prev.Height, _curr.Height, alpha),
                Pitch = Mathf.LerpAngle(_prev.Pitch, _curr.Pitch, alpha),
                AimYawOffset = _yawOffset,
                Grounded = _grounded,
                OnLadder = _onLadder,
                Sprinting = _sprinting,
                Phase = _phase,
                PhaseProgress = _phaseProgress,
                HasReloadPose = _reloadGesture,
                ReloadGunPos = _reloadGesture ? new Vector3(_gunSample.GunPos.X, _gunSample.GunPos.Y, _gunSample.GunPos.Z) : default,
                ReloadGunEuler = _reloadGesture ? new Vector3(_gunSample.GunEuler.X, _gunSample.GunEuler.Y, _gunSample.GunEuler.Z) : default,
                ReloadHand = _reloadGesture ? _gunSample.Hand : default,
                ReloadEaseGunPos = _reloadEasePos * ReloadEaseWeight(_simTime - (1f - alpha) * _dt - _reloadEaseStart),
                ReloadEaseGunEuler = _reloadEaseEuler * ReloadEaseWeight(_simTime - (1f - alpha) * _dt - _reloadEaseStart),
                Alive = true,
                TimeSinceDeath = 0f,
                TimeSinceHit = _timeSinceHit + alpha * _dt,
                HitFromSide = _hitSide,
                TimeSinceSpawn = _timeSinceSpawn + alpha * _dt,
                DeathFallDir = new Vector3(0f, 0f, 1f),
                AdsBlend = Mathf.Lerp(_prev.Ads, _curr.Ads, alpha),
            };
            input.HasSupportGrip = _rig.TryGetGripAnchor(out input.SupportGripGun);
            BodyAnimator.Evaluate(input, ref _pose);
            _rig.Apply(in _pose);
            UpdateNearHide();
            ShowHitFlash(_simTime - (1f - alpha) * _dt);
            PoseGunParts(_simTime - (1f - alpha) * _dt);
        }

        // Hides the body the camera currently sits in and shows it again once the view moves elsewhere.
        void SyncViewTarget()
        {
            if (!ViewTarget.HasOverride && _eyesInside == IsLocal) return;
            var runner = GameRunner.Instance;
            if (runner == null) return;
            bool inside = ViewTarget.ResolveId(runner) == CombatantId;
            if (inside == _eyesInside) return;
            _eyesInside = inside;
            if (inside) { gameObject.SetActive(false); return; }
            if (_rig == null) BuildRig();             // a first-person kill left the victim's rig disposed and its object off
            if (gameObject.activeSelf != _alive) gameObject.SetActive(_alive);
        }

        // The spawn-protection white alternation: the tint settles back the instant the protection ends rather than
        // holding whatever point of the alternation the ending fell on.
        void UpdateProtectedTint(bool isProtected, float now)
        {
            if (_rig == null) return;
            Color shown = isProtected && ProtectedBlinkWhite(now, _blinkStart)
                ? Color.Lerp(_color, Color.white, ProtectedWhite)
                : _color;
            if (shown == _shownColor) return;
            _shownColor = shown;
            _rig.SetTeamColor(_material, shown);
        }

        /// <summary>The alternation's clock start for this tick: on entering protection the spawn time, or <paramref name="now"/> when the
        /// spawn does not lie before it; otherwise the prior start is kept.</summary>
        public static float BlinkStartFor(bool protectedNow, bool wasProtected, float blinkStart, float lastSpawnTime, float now)
        {
            if (!protectedNow) return blinkStart;
            if (wasProtected) return blinkStart;
            return lastSpawnTime < now ? lastSpawnTime : now;
        }

        /// <summary>Which clock survives into the <c>_timeSinceSpawn</c> the BodyAnimInput reads — the two never rewind it, or the spawn kick
        /// would play twice.</summary>
        public static float SpawnClockStart(bool protectedNow, float blinkStart, float lastSpawnTime)
            => protectedNow ? blinkStart : lastSpawnTime;

        /// <summary>The shown half of the alternation, a pure function so a test names it: white on every other half-period of a 4 Hz cycle.</summary>
        public static bool ProtectedBlinkWhite(float now, float blinkStart)
        {
            float age = now - blinkStart;
            if (age < 0f) age = 0f;
            const float Hz = ProtectedFlashHz;
            return ((int)(age * Hz * 2f) & 1) == 0;
        }

        // Picks up this tick's non-lethal, unprotected hits on this target for the hit shimmer and the flinch.
        void TrackHitFlash(CombatantState s, float now)
        {
            var sim = _sim.Value;
            if (sim == null || !s.Alive) return;
            var events = sim.Events.Items;
            int count = sim.Events.Count;
            bool hit = false, head = false;
            int attacker = -1;
            for (int i = 0; i < count; i++)
            {
                var ev = events[i];
                if (ev.Kind != SimEventKind.Hit || ev.Target != s.Id) continue;
                if (ev.Protected || ev.Killed) continue;
                hit = true;
                if (ev.Headshot) head = true;
                attacker = ev.Actor;
            }
            if (!hit) return;
            _flashStart = now - _dt; // the hit is seen tick N+1's Apply right after tick N's — stamping it an age the rendered frame hasn't reached would skip the bump
            _flashHead = head;
            _flashPending = true;
            _hitSide = HitSideOf(sim, s, attacker);
        }

        // The attacker's bearing off the victim, in the body's own frame — the flinch kicks this way.
        static float HitSideOf(Sim.Sim sim, CombatantState s, int attacker)
        {
            if (attacker < 0 || attacker >= sim.Combatants.Count || attacker == s.Id) return 0f;
            Vector3 d = SimConv.ToUnity(sim.Combatants[attacker].Position) - SimConv.ToUnity(s.Position);
            d.y = 0f;
            if (d.sqrMagnitude < 1e-4f) return 0f;
            return Mathf.Clamp((Quaternion.Euler(0f, -s.Yaw, 0f) * d.normalized).x, -1f, 1f);
        }

        // The shimmer over the body's surface: 0 none, 1 white, 2 red (head).
        const int FlashNone = 0, FlashBody = 1, FlashHead = 2;

        /// <summary>
        /// Hit-flash palette. Default: <see cref="DefaultBodyColor"/> white on a body, <see cref="DefaultHeadColor"/> strong red on a
        /// confirmed head — the knock reads as a separate beat.
        /// </summary>
        [System.Serializable]
        public struct HitFlashSettings
        {
            /// <summary>One shimmer length; after its expiry the surface is back on the team tint.</summary>
            public float Seconds;
            /// <summary>Non-head enemy shimmer.</summary>
            public Color BodyColor;
            /// <summary>Confirmed head shimmer.</summary>
            public Color HeadColor;
            public const float DefaultSeconds = 0.06f;
            public static readonly Color DefaultBodyColor = new Color(1.0f, 1.0f, 1.0f, 1f);
            public static readonly Color DefaultHeadColor = new Color(1.0f, 0.32f, 0.26f, 1f);
            public static HitFlashSettings Default() => new HitFlashSettings
            {
                Seconds = DefaultSeconds,
                BodyColor = DefaultBodyColor,
                HeadColor = DefaultHeadColor,
            };
        }

        public static HitFlashSettings HitFlash = HitFlashSettings.Default();

        /// <summary>The flash level at <paramref name="age"/> seconds since the hit: the head color for a confirmed head, the body color otherwise, and nothing once the window has passed or when no flash is wanted.</summary>
        public static int HitFlashLevel(float age, bool headshot, in HitFlashSettings settings, bool notYetShown = false)
        {
            // Off, negative, undefined, forever, or past the window: no flash. The window closing on the frame bounds it.
            if (!(age >= 0f) || float.IsPositiveInfinity(age) || !(settings.Seconds > 0f)) return FlashNone;
            // A hit not yet shown is shown once, even when the frame is already past its window.
            if (!notYetShown && age >= settings.Seconds) return FlashNone;
            return headshot ? FlashHead : FlashBody;
        }

        void ShowHitFlash(float frameTime)
        {
            int level = HitFlashLevel(frameTime - _flashStart, _flashHead, in HitFlash, _flashPending);
            _flashPending = false;
            if (level == _flashShown) return;
            _flashShown = level;
            if (level == FlashNone) { _rig.ClearFlash(); return; }
            var runner = GameRunner.Instance;
            var flashMaterial = FlashBase(runner != null ? runner.UnlitMaterial : null, _material);
            var cam = runner != null && runner.PlayerCamera != null ? runner.PlayerCamera.Cam : null;
            _rig.SetFlash(flashMaterial, level == FlashHead ? HitFlash.HeadColor : HitFlash.BodyColor, VideoSettings.RendersHdrPost(cam));
        }

        /// <summary>The shimmer's material: the unlit one when there is one, the body's own otherwise.</summary>
        public static Material FlashBase(Material unlit, Material body) => unlit != null ? unlit : body;

        /// <summary>Starts a pop-up of <paramref name="seconds"/>; asked for while dead, it waits for the respawn.</summary>
        public void PopUp(float seconds)
        {
            _popSeconds = seconds;
            if (_alive)
            {
                _popStart = _simTime - _dt;
                _popPending = false;
                return;
            }
            _popStart = float.NegativeInfinity;
            _popPending = true;
        }

        /// <summary>
        /// The body's height scale <paramref name="age"/> seconds into a pop-up of <paramref name="seconds"/>: a fast rise from the start
        /// scale to a slight overshoot, then a smoothstep settle back to full height. Outside the pop it is 1.
        /// </summary>
        public static float PopUpScaleAt(float age, float seconds, in PopUpSettings settings)
        {
            if (!(seconds > 0f) || !(age >= 0f) || age >= seconds) return 1f;
            const float DefaultPeakFraction = 0.72222215f;
            float peakFraction = settings.Seconds > 0f ? settings.PeakSeconds / settings.Seconds : DefaultPeakFraction;
            if (!(peakFraction >= 0f)) peakFraction = DefaultPeakFraction;
            float peak = seconds * Mathf.Clamp01(peakFraction);
            if (age < peak)
            {
                float rest = 1f - age / peak;
                return Mathf.LerpUnclamped(settings.StartScale, settings.PeakScale, 1f - rest * rest * rest);
            }
            float t = (age - peak) / (seconds - peak);
            return Mathf.LerpUnclamped(settings.PeakScale, 1f, t * t * (3f - 2f * t));
        }

        /// <summary>Pop-up shape: how long it lasts, where it starts, how far it overshoots and when it peaks.</summary>
        [System.Serializable]
        public struct PopUpSettings
        {
            /// <summary>Reference length the peak time is a share of.</summary>
            public float Seconds;
            /// <summary>Height scale the pop starts from.</summary>
            public float StartScale;
            /// <summary>Overshoot at the peak.</summary>
            public float PeakScale;
            /// <summary>When the peak is reached, within <see cref="Seconds"/>.</summary>
            public float PeakSeconds;
            public const float DefaultSeconds = 0.18f;
            public const float DefaultStartScale = 0.15f;
            public const float DefaultPeakScale = 1.04f;
            public const float DefaultPeakSeconds = 0.13f;
            public static PopUpSettings Default() => new PopUpSettings
            {
                Seconds = DefaultSeconds,
                StartScale = DefaultStartScale,
                PeakScale = DefaultPeakScale,
                PeakSeconds = DefaultPeakSeconds,
            };
        }

        public static PopUpSettings PopUpRise = PopUpSettings.Default();

        /// <summary>Whether a friendly body this near the camera is hidden; the show distance is wider than the hide one so it doesn't flicker.</summary>
        public static bool NearCameraHidden(bool wasHidden, bool friendly, bool haveCamera, float distance)
        {
            if (!friendly || !haveCamera || !(distance >= 0f)) return false;
            return distance < (wasHidden ? BodyNearShow : BodyNearHide);
        }

        /// <summary>A body on the viewer's team that is not the viewer.</summary>
        public static bool IsFriendOfViewer(int bodyId, int bodyTeam, int viewerId, int viewerTeam)
            => viewerId >= 0 && bodyId != viewerId && viewerTeam >= 0 && bodyTeam == viewerTeam;

        public GunModel HeldGun => _rig?.CurrentGun;

        void UpdateNearHide()
        {
            var viewer = BodyRig.BurstViewer;
            bool haveCamera = viewer != null;
            bool friendly = false;
            float distance = float.NaN;
            if (haveCamera)
            {
                var target = ViewTarget.Resolve(GameRunner.Instance);
                friendly = target != null && IsFriendOfViewer(CombatantId, _team, target.Id, target.Team);
                if (friendly)
                {
                    Vector3 eye = viewer.position;
                    float head = (_rig.Cube(BodyCube.Head).position - eye).sqrMagnitude;
                    float chest = (_rig.Cube(BodyCube.Chest).position - eye).sqrMagnitude;
                    distance = Mathf.Sqrt(Mathf.Min(head, chest));
                }
            }
            _rig.SetNearHidden(NearCameraHidden(_rig.NearHidden, friendly, haveCamera, distance));
        }

        /// <summary>
        /// Step-smoothing configuration: a step up renders as a short ease rather than a snap.
        /// Default: 0.09 s smoothing, a 0.55 m cap on the visible catch-up, and a 0.002 m floor.
        /// </summary>
        [System.Serializable]
        public struct StepSmoothSettings
        {
            /// <summary>Exponential decay constant; <c>0</c> disables smoothing entirely.</summary>
            public float EaseSeconds;
            /// <summary>Cap on visible catch-up; a larger rise is not smoothed.</summary>
            public float MaxStep;
            /// <summary>Smaller height changes are not smoothed.</summary>
            public float MinStep;
            public const float DefaultEaseSeconds = 0.09f;
            public const float DefaultMaxStep = 0.55f;
            public const float DefaultMinStep = 0.002f;
            public static StepSmoothSettings Default() => new StepSmoothSettings
            {
                EaseSeconds = DefaultEaseSeconds,
                MaxStep = DefaultMaxStep,
                MinStep = DefaultMinStep,
            };
        }

        public static StepSmoothSettings StepSmoothing = StepSmoothSettings.Default();

        /// <summary>
        /// One fixed-tick step of the view-only height-smooth offset (always ≤ 0 — the rendered floor trails the true one). A grounded
        /// rise that is not the jump's own impulse is taken into the offset and decays away; a level or descending move, a ladder,
        /// and a rise above the cap are not smoothed.
        /// </summary>
        public static float NextStepOffset(float offset, float rise, float lastVy, bool wasGrounded, bool grounded,
            bool onLadder, float dt, in StepSmoothSettings settings)
        {
            if (!(settings.EaseSeconds > 0f)) return 0f;
            if (!(rise > -settings.MinStep)) return 0f;      // level or descending — fall as the sim does: always in view
            if (offset > 0f) offset = 0f;
            float ease = settings.EaseSeconds / 3f;
            offset *= Mathf.Exp(-Mathf.Max(0f, dt) / ease);
            float excess = StepExcess(rise, lastVy, wasGrounded, dt);
            if (grounded && !onLadder && rise <= settings.MaxStep && excess > settings.MinStep)
                offset -= Mathf.Min(excess, rise);
            if (offset < -settings.MaxStep) offset = -settings.MaxStep;
            if (offset > -0.0005f) offset = 0f;
            return offset;
        }

        /// <summary>
        /// How much of this tick's rise was not the jump's impulse. An airborne rise still carrying upward speed Vy counts Vy·dt
        /// of it as the jump's; a grounded one counts none.
        /// </summary>
        public static float StepExcess(float rise, float lastVy, bool wasGrounded, float dt)
        {
            float takeoff = wasGrounded ? 0f : Mathf.Max(0f, lastVy);
            if (float.IsNaN(takeoff)) takeoff = 0f;
            return rise - takeoff * Mathf.Max(0f, dt);
        }

        float SimTime(GameConfig cfg)
        {
            // The sim is looked up once; where no sim answers, the clock accumulates by dt so a death fade still reaches its end.
            if (!_sim.Tried)
            {
                _sim.Tried = true;
                var runner = GameRunner.Instance;
                _sim.Value = runner != null ? runner.Sim : null;
            }
            _simTime = _sim.Value != null ? _sim.Value.Time : _simTime + cfg.TickDt;
            return _simTime;
        }

        void AdvanceCycle(CombatantState s, float speed, float dt)
        {
            // On a ladder the body moves along its own axis while the horizontal velocity is zero,
            // so the stride tracks the vertical speed instead — a climb climbs.
            float reference = s.OnLadder ? Mathf.Max(speed, Mathf.Abs(s.Velocity.Y)) : speed;
            _cycle += reference * dt * BodyAnimator.CyclesPerMetre(reference);
            if (_cycle >= 1f) _cycle -= Mathf.Floor(_cycle);
        }

        static float LerpPhase(float a, float b, float t)
        {
            if (b < a) b += 1f;
            float v = Mathf.Lerp(a, b, t);
            return v >= 1f ? v - 1f : v;
        }

        static Vector3 BodyLocalMoveDir(CombatantState s)
        {
            var planar = new Vector3(s.Velocity.X, 0f, s.Velocity.Z);
            if (planar.sqrMagnitude < 1e-6f) return Vector3.zero;
            return Quaternion.Euler(0f, -s.Yaw, 0f) * planar.normalized;
        }

        Vector3 DeathFallDir(CombatantState s)
        {
            var fallDir = new Vector3(0f, 0f, 1f);
            var sim = _sim.Value;
            if (sim != null && s.LastAttackerId >= 0 && s.LastAttackerId < sim.Combatants.Count && s.LastAttackerId != s.Id)
            {
                var killer = sim.Combatants[s.LastAttackerId];
                var d = SimConv.ToUnity(s.Position) - SimConv.ToUnity(killer.Position);
                d.y = 0f;
                if (d.sqrMagnitude > 1e-4f) fallDir = d.normalized;
            }
            return Quaternion.Euler(0f, -s.Yaw, 0f) * fallDir;
        }

        bool WasHeadshotKill(CombatantState s)
        {
            var sim = _sim.Value;
            if (sim == null) return false;
            var events = sim.Events.Items;
            int count = sim.Events.Count;
            for (int i = 0; i < count; i++)
            {
                var ev = events[i];
                if (ev.Kind == SimEventKind.Hit && ev.Target == s.Id && ev.Killed) return ev.Headshot;
            }
            return false;
        }

        static float PhaseProgress(CombatantState s, GameConfig cfg, float now)
        {
            float duration;
            switch (s.Phase)
            {
                case WeaponPhase.Reloading: duration = ReloadTimeline.Duration(s.Def(cfg, s.CurrentSlot), s); break;
                case WeaponPhase.SwappingOut: duration = s.Def(cfg, s.CurrentSlot).SwapOut; break;
                case WeaponPhase.SwappingIn: duration = s.Def(cfg, s.CurrentSlot).SwapIn; break;
                case WeaponPhase.MeleeSwing: duration = s.Def(cfg, MeleeSlot).MeleeSwing; break;
                case WeaponPhase.MeleeRecover:
                {
                    var stab = s.Def(cfg, MeleeSlot);
                    duration = Mathf.Max(0.01f, stab.MeleeCooldown - stab.MeleeSwing);
                    break;
                }
                case WeaponPhase.Throwing: duration = cfg.ThrowTime; break;
                default: return 1f;
            }
            if (duration <= 0.0001f) return 1f;
            return Mathf.Clamp01(1f - (s.PhaseEndTime - now) / duration);
        }

        // Resolve the held gun's reload gesture for this tick: during a reload, the point on the current stage's own track;
        // otherwise an action that locks open on empty is held open while the gun is empty.
        void SampleGunPose(CombatantState s, GameConfig cfg, float now)
        {
            _hasGunSample = false;
            _reloadGesture = false;
            _gunRecipe = null;
            _gunSample = default;
            if (!s.Alive) return;
            var recipe = ReloadRecipes.For((WeaponId)s.Loadout[s.CurrentSlot]);
            if (recipe == null) return;
            if (s.Phase == WeaponPhase.Reloading)
            {
                var def = s.Def(cfg, s.CurrentSlot);
                var track = def != null ? ReloadRecipes.TrackFor(recipe, s.ReloadWasEmpty, s.ReloadStage) : null;
                if (track == null || track.Keys == null || track.Keys.Length == 0) return;
                // Where through the stage's own span the mechanism is.
                _gunRecipe = recipe;
                _gunSample = ReloadRecipes.Evaluate(track, ReloadTimeline.StageProgress(def, s, now));
                _hasGunSample = true;
                _reloadGesture = true;
            }
            else if (recipe.ActionOpenOnEmpty)
            {
                // The action stays open while the gun is empty.
                var weapon = s.CurrentWeapon;
                if (weapon == null || weapon.Rounds > 0) return;
                _gunRecipe = recipe;
                _gunSample.Action = 1f;
                _hasGunSample = true;
            }
        }

        // Detect this combatant's shots this tick and time the stroke of a gun that cycles its action after each one.
        void TrackShotStroke(CombatantState s, GameConfig cfg, float now)
        {
            // The stroke follows the gun model shown; a change of gun ends it.
            int gun = Viewmodel.GunShownFor(s);
            if (_strokeGun >= 0 && gun != _strokeGun) EndShotStroke();
            if (_rig == null || gun < 0) return;
            var sim = _sim.Value;
            if (sim == null) return;
            var events = sim.Events.Items;
            int count = sim.Events.Count;
            for (int i = 0; i < count; i++)
            {
                var ev = events[i];
                if (ev.Kind != SimEventKind.ShotFired || ev.Actor != s.Id) continue;
                var def = s.Def(cfg, s.CurrentSlot);
                if (!Viewmodel.NeedsCycle(def)) return;
                _strokeStart = now;
                _strokeSeconds = 2f * GameAudio.CycleDelay(def);
                _strokeGun = gun;
                _strokeRecipe = ReloadRecipes.For((WeaponId)gun);
                return;
            }
        }

        void EndShotStroke()
        {
            _strokeStart = float.NegativeInfinity;
            _strokeGun = -1;
            _strokeRecipe = null;
        }

        /// <summary>The stroke's lift this frame: one half sine over the stroke's length.</summary>
        float ShotStrokeArc(float time)
        {
            float progress = (time - _strokeStart) / Mathf.Max(0.01f, _strokeSeconds);
            return progress > 0f && progress < 1f ? Mathf.Sin(progress * Mathf.PI) : 0f;
        }

        // Time the reload ease: while a reload pose is in, keep its latest sample; on the tick it ends, start easing that sample out.
        // Keyed to the held slot: a weapon switch or a death drops the ease.
        void TrackReloadEase(CombatantState s, float now)
        {
            if (_reloadGesture)
            {
                _reloadEasePos = new Vector3(_gunSample.GunPos.X, _gunSample.GunPos.Y, _gunSample.GunPos.Z);
                _reloadEaseEuler = new Vector3(_gunSample.GunEuler.X, _gunSample.GunEuler.Y, _gunSample.GunEuler.Z);
                _reloadEaseSlot = s.CurrentSlot;
                // The ease clock only starts once the hold ends.
                _reloadEaseStart = float.NegativeInfinity;
            }
            else if (_wasReloadGesture)
            {
                _reloadEaseStart = now;
            }
            if (!s.Alive || s.CurrentSlot != _reloadEaseSlot)
            {
                _reloadEaseStart = float.NegativeInfinity;
                _reloadEasePos = Vector3.zero;
                _reloadEaseEuler = Vector3.zero;
            }
            _wasReloadGesture = _reloadGesture;
        }

        /// <summary>
        /// The ease's weight a given time past the release: a smoothstep from full down to nothing over <b>0.1 s</b>, so
        /// it is gone well inside the first idle cycle.
        /// </summary>
        public static float ReloadEaseWeight(float elapsed)
        {
            float remaining = 1f - elapsed / 0.1f;
            if (!(remaining > 0f)) return 0f;
            return Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, remaining));
        }

        // Pose the mechanism along the recipe's bracket or the shot stroke, resetting it when the gun changes or both end.
        void PoseGunParts(float frameTime)
        {
            var current = _rig != null ? _rig.CurrentGun : null;
            if (_posedGun != null && !ReferenceEquals(_posedGun, current))
            {
                GunModels.ResetReloadParts(_posedGun);
                _posedGun = null;
            }
            float stroke = ShotStrokeArc(frameTime);
            if (_hasGunSample || stroke > 0f)
            {
                if (current != null)
                {
                    var sample = _gunSample;
                    if (stroke > sample.Action) sample.Action = stroke; // the follow the arms already use
                    GunModels.ApplyReloadParts(current, _hasGunSample ? _gunRecipe : _strokeRecipe, in sample);
                    _posedGun = current;
                    return;
                }
            }
            if (_posedGun != null)
            {
                GunModels.ResetReloadParts(_posedGun);
                _posedGun = null;
            }
        }

        static class CorpsePool
        {
            public const int Capacity = 4;
            const float CorpseDwellSeconds = 2.4f;
            static readonly BodyRig[] Rigs = new BodyRig[Capacity];
            static readonly Transform[] Anchors = new Transform[Capacity];
            static readonly BodyPose[] Poses = new BodyPose[Capacity];
            static readonly float[] DeathTime = new float[Capacity];
            static readonly float[] Crouch = new float[Capacity];
            static readonly float[] Height = new float[Capacity];
            static readonly UnityEngine.Vector3[] FallDir = new UnityEngine.Vector3[Capacity];
            static readonly int[] Seed = new int[Capacity];
            static readonly bool[] Headshot = new bool[Capacity];
            static readonly bool[] Active = new bool[Capacity];

            static Transform _holder;
            static UnityEngine.Material _material;
            static int _layer;
            static bool _prewarmed;
            static int _pumpFrame = -1;

            public static void Remember(UnityEngine.Material material, int layer)
            {
                _material = material;
                _layer = layer;
            }

            public static void Prewarm(UnityEngine.Material material, UnityEngine.Color color, int layer)
            {
                if (_material == null) _material = material;
                _layer = layer;
                if (!EnsureHolder() || _prewarmed) return;
                for (var i = 0; i < Capacity; i++)
                {
                    if (Rigs[i] == null || Rigs[i].Root == null)
                    {
                        var anchorGo = new GameObject($"Corpse {i}");
                        anchorGo.transform.SetParent(_holder, false);
                        Anchors[i] = anchorGo.transform;
                        Rigs[i] = new BodyRig(anchorGo.transform, _material, color, _layer);
                        Poses[i] = BodyPose.Create();
                    }
                    int originalWeapon = Rigs[i].CurrentWeaponIndex;
                    for (var weapon = 0; weapon < WeaponCount; weapon++)
                        Rigs[i].SetWeapon((WeaponId)weapon, _material);
                    if (originalWeapon >= 0) Rigs[i].SetWeapon((WeaponId)originalWeapon, _material);
                    if (!Active[i]) Anchors[i].gameObject.SetActive(false);
                }
                _prewarmed = true;
            }

            public static void Add(UnityEngine.Vector3 feet, float yaw, float crouch, float height, UnityEngine.Vector3 fallDir,
                UnityEngine.Color color, float now, int seed, bool headshot, int weaponIndex, int kit)
            {
                if (!EnsureHolder()) return;
                int slot = -1;
                for (var i = 0; i < Capacity; i++)
                {
                    if (Active[i]) continue;
                    slot = i;
                    break;
                }
                if (slot < 0)
                {
                    slot = 0;
                    for (var i = 1; i < Capacity; i++)
                        if (DeathTime[i] < DeathTime[slot]) slot = i;
                }

                if (Rigs[slot] == null || Rigs[slot].Root == null)
                {
                    var anchorGo = new GameObject($"Corpse {slot}");
                    anchorGo.transform.SetParent(_holder, false);
                    Anchors[slot] = anchorGo.transform;
                    Rigs[slot] = new BodyRig(anchorGo.transform, _material, color, _layer);
                    Poses[slot] = BodyPose.Create();
                }
                else
                {
                    Rigs[slot].SetTeamColor(_material, color);
                }
                Rigs[slot].SetWeapon((WeaponId)weaponIndex, kit, _material);
                Anchors[slot].gameObject.SetActive(true);
                Anchors[slot].position = feet;
                Anchors[slot].rotation = SimConv.Yaw(yaw);
                DeathTime[slot] = now;
                Crouch[slot] = crouch;
                Height[slot] = height;
                FallDir[slot] = fallDir;
                Seed[slot] = seed;
                Headshot[slot] = headshot;
                Active[slot] = true;
            }

            public static void Pump(float now, UnityEngine.Material material, int layer)
            {
                if (_pumpFrame == UnityEngine.Time.frameCount) return;
                _pumpFrame = UnityEngine.Time.frameCount;
                if (_material == null) _material = material;
                _layer = layer;
                for (var i = 0; i < Capacity; i++)
                {
                    if (!Active[i]) continue;
                    if (Rigs[i] == null || Rigs[i].Root == null || Anchors[i] == null) { Active[i] = false; continue; }
                    float age = now - DeathTime[i];
                    if (age >= CorpseDwellSeconds || age < 0f)
                    {
                        Active[i] = false;
                        Anchors[i].gameObject.SetActive(false);
                        continue;
                    }
                    var input = BodyAnimInput.Rest();
                    input.Alive = false;
                    input.TimeSinceDeath = age;
                    input.Crouch = Crouch[i];
                    input.HeightScale = Height[i];
                    input.DeathFallDir = FallDir[i];
                    input.DeathSeed = Seed[i];
                    input.Headshot = Headshot[i];
                    input.TimeSinceHit = 1000f;
                    input.TimeSinceSpawn = 1000f;
                    BodyAnimator.Evaluate(input, ref Poses[i]);
                    Rigs[i].Apply(Poses[i]);
                }
            }

            static bool EnsureHolder()
            {
                if (_holder != null) return true;
                if (_material == null) return false;
                var holderGo = new GameObject("Corpses");
                _holder = holderGo.transform;
                for (var i = 0; i < Capacity; i++)
                {
                    Active[i] = false;
                    Rigs[i] = null;
                    Anchors[i] = null;
                }
                _prewarmed = false;
                return true;
            }
        }
    }
}
