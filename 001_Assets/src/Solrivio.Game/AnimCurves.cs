using UnityEngine;

namespace Solrivio.Game
{
    // Keyframed pose curves for movement and one-shot viewmodel motions.
    public static class AnimCurves
    {
        // Last key's time — a move plays to here, then holds the last pose.
        public static float Duration(PoseKey[] keys)
        {
            if (keys == null || keys.Length == 0) return 0f;
            return keys[keys.Length - 1].T;
        }

        // Every key's T strictly after the previous one.
        public static bool IsSorted(PoseKey[] keys)
        {
            if (keys == null) return false;
            for (int i = 1; i < keys.Length; i++)
                if (!(keys[i].T > keys[i - 1].T)) return false;
            return true;
        }

        public static PoseSample Sample(PoseKey[] keys, float t)
        {
            PoseSample s;
            Sample(keys, t, out s);
            return s;
        }

        public static void Sample(PoseKey[] keys, float t, out PoseSample s)
        {
            s = default(PoseSample);
            if (keys == null || keys.Length == 0) return;
            int last = keys.Length - 1;

            // Hold the first key before it starts, the last after it ends — no clamp to a fixed span.
            if (float.IsNaN(t) || t <= keys[0].T) { FromKey(keys[0], out s); return; }
            if (t >= keys[last].T) { FromKey(keys[last], out s); return; }

            // Last key at or before t; unsorted keys just sample past the first.
            int i = 0;
            while (i < last - 1 && t >= keys[i + 1].T) i++;

            float span = keys[i + 1].T - keys[i].T;
            if (!(span > 0f)) { FromKey(keys[i + 1], out s); return; }

            float u = (t - keys[i].T) / span, uu = u * u, uuu = uu * u;
            float h00 = 2f * uuu - 3f * uu + 1f, h10 = uuu - 2f * uu + u;
            float h01 = -2f * uuu + 3f * uu, h11 = uuu - uu;

            // Hermite per float channel; slopes vanish where the segment's slope flips sign, so a pose holds instead of overshooting.
            s.Pos = new Vector3(Hermite(keys, i, 0, false, span, h00, h10, h01, h11),
                                Hermite(keys, i, 1, false, span, h00, h10, h01, h11),
                                Hermite(keys, i, 2, false, span, h00, h10, h01, h11));
            s.Euler = new Vector3(Hermite(keys, i, 0, true, span, h00, h10, h01, h11),
                                  Hermite(keys, i, 1, true, span, h00, h10, h01, h11),
                                  Hermite(keys, i, 2, true, span, h00, h10, h01, h11));

            // Action and Mag ease through UiMotion.Sine between their own keyed values.
            float e = UiMotion.Sine(u);
            s.Action = keys[i].Action + (keys[i + 1].Action - keys[i].Action) * e;
            s.Mag = keys[i].Mag + (keys[i + 1].Mag - keys[i].Mag) * e;
        }

        // Fritsch-Carlson tangent for a key's interior channel; a turning key gets zero, and so does either end key.
        public static float Tangent(PoseKey[] keys, int k, int axis, bool euler)
        {
            if (keys == null || k <= 0 || k >= keys.Length - 1) return 0f;
            float p0 = Channel(keys[k - 1], axis, euler), p1 = Channel(keys[k], axis, euler), p2 = Channel(keys[k + 1], axis, euler);
            float d0 = keys[k].T - keys[k - 1].T, d1 = keys[k + 1].T - keys[k].T;
            if (!(d0 > 0f) || !(d1 > 0f)) return 0f;
            float s0 = (p1 - p0) / d0, s1 = (p2 - p1) / d1;
            if (s0 == 0f || s1 == 0f || (s0 > 0f) != (s1 > 0f)) return 0f;
            float weighted = (p2 - p0) / (d0 + d1);
            float limit = 3f * Mathf.Min(Mathf.Abs(s0), Mathf.Abs(s1));
            return Mathf.Clamp(weighted, -limit, limit);
        }

        private static float Hermite(PoseKey[] keys, int i, int axis, bool euler, float h, float h00, float h10, float h01, float h11)
        {
            float p0 = Channel(keys[i], axis, euler), p1 = Channel(keys[i + 1], axis, euler);
            float m0 = Tangent(keys, i, axis, euler), m1 = Tangent(keys, i + 1, axis, euler);
            return h00 * p0 + h10 * h * m0 + h01 * p1 + h11 * h * m1;
        }

        private static float Channel(in PoseKey k, int axis, bool euler)
        {
            Vector3 v = euler ? k.Euler : k.Pos;
            return axis == 1 ? v.y : (axis == 0 ? v.x : v.z);
        }

        private static void FromKey(in PoseKey k, out PoseSample s)
        {
            s.Pos = k.Pos;
            s.Euler = k.Euler;
            s.Action = k.Action;
            s.Mag = k.Mag;
        }
    }

    // Runs the viewmodel animation layers in order each frame.
    public static class WeaponAnimator
    {
        public static bool Enabled = true;

        // Launch flag that lets QA start a clip at a set time. Without it, outside the editor, ForceStart is refused.
        public const string AnimShotsFlag = "--animshots";

        // ADS range over which root motion fades out: full below From, none from Full on.
        public const float AimedSilenceFrom = 0.90f;
        public const float AimedSilenceFull = 0.98f;

        private static WeaponAnimLayer _pendingForce = WeaponAnimLayer.None;
        private static int _epoch;
        private static float _pendingForceTime;
        private static int _flagOnCommandLine = -1;

        private static void FireStrokeLayer(ref WeaponAnimFrame f, ref AnimOutput o) { FireStroke.Run(ref f, ref o); }
        private static void DrawLayer(ref WeaponAnimFrame f, ref AnimOutput o) { DrawAnim.Run(ref f, ref o); }
        private static void InspectLayer(ref WeaponAnimFrame f, ref AnimOutput o) { InspectAnim.Run(ref f, ref o); }
        private static void FlourishLayer(ref WeaponAnimFrame f, ref AnimOutput o) { FirstDrawFlourish.Run(ref f, ref o); }
        private static void CarryLayer(ref WeaponAnimFrame f, ref AnimOutput o) { CarryPoses.Apply(ref f, ref o); }
        private static void KnifeLayer(ref WeaponAnimFrame f, ref AnimOutput o) { KnifeSwings.Apply(ref f, ref o); }
        private static void GrenadePartsLayer(ref WeaponAnimFrame f, ref AnimOutput o) { GrenadeHandParts.Apply(ref f); }
        private static void TabletLayer(ref WeaponAnimFrame f, ref AnimOutput o) { StreakTablet.Apply(ref f, ref o); }

        // A pending forced clip is handed to this frame first; fire-stroke then runs and its action is kept as what Settle owes while lowering.
        public static void Step(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            o = default(AnimOutput);
            if (_pendingForce != WeaponAnimLayer.None)
            {
                f.ForceLayer = _pendingForce;
                f.ForceTime = _pendingForceTime;
                LastForceLayer = _pendingForce;
                LastForceTime = _pendingForceTime;
                ForcesTaken++;
                _pendingForce = WeaponAnimLayer.None;
                _pendingForceTime = 0f;
            }
            FireStrokeLayer(ref f, ref o);
            float strokeAction = o.Action;
            DrawLayer(ref f, ref o);
            InspectLayer(ref f, ref o);
            FlourishLayer(ref f, ref o);
            CarryLayer(ref f, ref o);
            KnifeLayer(ref f, ref o);
            GrenadePartsLayer(ref f, ref o);
            TabletLayer(ref f, ref o);
            Settle(f.Phase, f.Ads, f.MotionScale, strokeAction, ref o);
            // Cleared now the layers have been told once; keeping it would restart the clip every frame.
            f.ForceLayer = WeaponAnimLayer.None;
            f.ForceTime = 0f;
        }

        // While lowering, root motion, rest and hand requests are cleared and the owed fire action is kept; any root motion then fades by RootWeight.
        public static void Settle(Solrivio.Sim.WeaponPhase phase, float ads, float motionScale, float owedAction, ref AnimOutput o)
        {
            if (phase == Solrivio.Sim.WeaponPhase.SwappingOut)
            {
                o.RootPos = Vector3.zero;
                o.RootEuler = Vector3.zero;
                o.RestingSet = false;
                o.Resting = 0f;
                o.OffHand = default(OffHandRequest);
                if (o.ReloadTail)
                {
                    if (owedAction > o.Action) o.Action = owedAction;
                    if (!(o.Action > 0f)) o.Action = 0f;
                }
                else
                {
                    o.Action = owedAction > 0f ? owedAction : 0f;
                    o.HandWeight = 0f;
                    o.HandPos = Vector3.zero;
                    o.RightHandPos = Vector3.zero;
                    o.ActionEuler = Vector3.zero;
                }
            }
            if (!o.HasRoot) return;
            float rootWeight = RootWeight(ads, motionScale);
            if (rootWeight == 1f) return;
            o.RootPos *= rootWeight;
            o.RootEuler *= rootWeight;
        }

        public static float RootWeight(float ads, float motionScale)
        {
            float bobWeight = float.IsNaN(motionScale) ? 1f : Mathf.Clamp01(motionScale);
            return AimedRootWeight(ads) * bobWeight;
        }

        public static float AimedRootWeight(float ads)
        {
            if (!(ads > AimedSilenceFrom)) return 1f;
            if (ads >= AimedSilenceFull) return 0f;
            return 1f - UiMotion.Sine((ads - AimedSilenceFrom) / (AimedSilenceFull - AimedSilenceFrom));
        }

        public static WeaponAnimClass ClassOf(int gunId)
        {
            // An unknown slot falls back to the rifle rates.
            if (gunId < 0 || gunId >= Solrivio.Sim.WeaponDefs.CatalogueCount) return WeaponAnimClass.Rifle;
            switch (Solrivio.Sim.WeaponDefs.KindOf((Solrivio.Sim.WeaponId)gunId))
            {
                case Solrivio.Sim.WeaponKind.Smg: return WeaponAnimClass.Smg;
                case Solrivio.Sim.WeaponKind.Pistol: return WeaponAnimClass.Pistol;
                // Shotgun and sniper share the long-gun curve.
                case Solrivio.Sim.WeaponKind.Shotgun:
                case Solrivio.Sim.WeaponKind.Sniper: return WeaponAnimClass.LongGun;
                // Knife has its own sprint-hold curve; rifle is the fallback.
                case Solrivio.Sim.WeaponKind.Knife: return WeaponAnimClass.Knife;
                default: return WeaponAnimClass.Rifle;
            }
        }

        // Zero stays reserved for "no clip".
        public static int NextEpoch()
        {
            _epoch++;
            if (_epoch <= 0) _epoch = 1;
            return _epoch;
        }

        // Gates on the editor or the launch flag.
        public static bool ForceStart(WeaponAnimLayer layer, float t)
        {
            if (layer == WeaponAnimLayer.None || !ForceStartAllowed) return false;
            _pendingForce = layer;
            _pendingForceTime = float.IsNaN(t) || t < 0f ? 0f : t;
            return true;
        }

        // The request awaiting the next frame; clears once Step takes it.
        public static WeaponAnimLayer PendingForce { get { return _pendingForce; } }

        public static WeaponAnimLayer LastForceLayer { get; private set; }
        public static float LastForceTime { get; private set; }
        public static int ForcesTaken { get; private set; }

        public static void CancelForce()
        {
            _pendingForce = WeaponAnimLayer.None;
            _pendingForceTime = 0f;
        }

        // The launch arguments don't change, so their answer is cached.
        public static bool ForceStartAllowed
        {
            get
            {
                if (_flagOnCommandLine < 0)
                {
                    string[] args;
                    try { args = System.Environment.GetCommandLineArgs(); }
                    catch (System.Exception) { args = null; }
                    _flagOnCommandLine = ForceStartAllowedFor(false, args) ? 1 : 0;
                }
                return Application.isEditor || _flagOnCommandLine == 1;
            }
        }

        // False outside the editor on a launch without the flag, however the request arrives — the ship-build guard rail.
        public static bool ForceStartAllowedFor(bool isEditor, string[] args)
        {
            if (isEditor) return true;
            return args != null && System.Array.IndexOf(args, AnimShotsFlag) >= 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            CancelForce();
            LastForceLayer = WeaponAnimLayer.None;
            LastForceTime = 0f;
            ForcesTaken = 0;
            Enabled = true;
            // The launch flag is read again on next use.
            _flagOnCommandLine = -1;
        }
    }

    // Per-class sprint-hold swing: each class carries relative to where RestStance actually put its sprint rest, so a forced sprint hold sits on that class's own carry.
    public static class CarryPoses
    {
        // One slot per WeaponAnimClass (Smg, Rifle, LongGun, Pistol, Knife).
        private static readonly Vector3[] SprintPositionDeltaDefaults = { Vector3.zero, new Vector3(-0.025f, 0.01f, -0.01f), new Vector3(-0.02f, 0.02f, -0.02f), new Vector3(0f, -0.01f, 0f), new Vector3(0f, 0f, 0.01f) };
        private static readonly Vector3[] SprintEulerDeltaDefaults = { Vector3.zero, new Vector3(-4f, 4f, -8f), new Vector3(-22f, -18f, 14f), new Vector3(6f, -6f, -10f), new Vector3(-10f, 0f, 20f) };
        private static readonly Vector3[] _sprintPositionDelta = new Vector3[5];
        private static readonly Vector3[] _sprintEulerDelta = new Vector3[5];

        // Per-class stride scale; long gun 0.8 and pistol 1.2 over the 1.0 base.
        private static readonly float[] StrideScaleDefaults = { 1f, 1f, 0.8f, 1.2f, 1f };
        private static readonly float[] _strideScale = new float[5];

        // Stride sway travel in metres, shared by every carry, for a 5-degree peak swing.
        public const float StrideScaleMin = 0f;
        public const float StrideScaleMax = 1.5f;
        public const float StrideSideMetresDefault = 0.016f;
        public const float StrideSideMetresMin = 0f;
        public const float StrideSideMetresMax = 0.04f;
        public static float StrideSideMetres = StrideSideMetresDefault;
        public const float StrideDipMetresDefault = 0.010f;
        public const float StrideDipMetresMin = 0f;
        public const float StrideDipMetresMax = 0.03f;
        public static float StrideDipMetres = StrideDipMetresDefault;

        // Sway shape across pitch, yaw and roll; only its direction counts, Amplitudes scales it to the peak.
        public const float StridePitchShapeDefault = 2f;
        public const float StrideYawShapeDefault = -3f;
        public const float StrideRollShapeDefault = 4.5f;
        public static float StridePitchShape = StridePitchShapeDefault;
        public static float StrideYawShape = StrideYawShapeDefault;
        public static float StrideRollShape = StrideRollShapeDefault;

        public static bool StridePinned => _pinned;
        public static float PinnedSteps => _pinnedSteps;

        private static bool _pinned;
        private static float _pinnedSteps;
        private static int _pinEpoch;
        private static int _pinGunEpoch;

        // Releases a forced stride pin, so the hand can't hold a stale sway.
        public static void ReleasePin()
        {
            _pinned = false;
            _pinnedSteps = 0f;
            _pinEpoch = 0;
            _pinGunEpoch = 0;
        }

        static CarryPoses()
        {
            ResetToDefaults();
        }

        public static GunPose Sprint(int gunId, GunPose modelSprint)
        {
            return Sprint(WeaponAnimator.ClassOf(gunId), modelSprint);
        }

        // The class's sprint rest, or modelSprint unchanged for an unknown class or a class carrying nothing.
        public static GunPose Sprint(WeaponAnimClass c, GunPose modelSprint)
        {
            int idx = (int)c;
            if (idx < 0 || idx >= 5) return modelSprint;
            Vector3 posDelta = _sprintPositionDelta[idx];
            Vector3 eulerDelta = _sprintEulerDelta[idx];
            if (IsZero(posDelta) && IsZero(eulerDelta)) return modelSprint;
            return new GunPose(modelSprint.Position + posDelta, modelSprint.Euler + eulerDelta);
        }

        // Blends the class's carry delta in by hipShare: modelSprint at 0, Sprint at 1.
        public static GunPose CarryAt(WeaponAnimClass c, GunPose modelSprint, float hipShare)
        {
            if (hipShare >= 1f) return Sprint(c, modelSprint);
            if (!(hipShare > 0f)) return modelSprint;
            int idx = (int)c;
            if (idx < 0 || idx >= 5) return modelSprint;
            return new GunPose(modelSprint.Position + _sprintPositionDelta[idx] * hipShare,
                               modelSprint.Euler + _sprintEulerDelta[idx] * hipShare);
        }

        public static bool HasCarry(WeaponAnimClass c)
        {
            int idx = (int)c;
            if (idx < 0 || idx >= 5) return false;
            return !IsZero(_sprintPositionDelta[idx]) || !IsZero(_sprintEulerDelta[idx]);
        }

        // Peak swing angle for a class, gated on its stride scale and held to a 6-degree ceiling.
        public static float PeakDegreesFor(WeaponAnimClass c, float strideSwingDeg)
        {
            if (!(strideSwingDeg > 0f)) return 0f;
            float peak = strideSwingDeg * StrideScaleFor(c);
            if (!(peak > 0f)) return 0f;
            return Mathf.Min(peak, 6f);
        }

        // Scales the sway shape so the larger of the two swing extremes, measured as a rotation from the carry, comes out at peakDegrees.
        public static void Amplitudes(Vector3 carryEuler, float peakDegrees, out Vector2 metres, out Vector3 euler)
        {
            metres = Vector2.zero;
            euler = Vector3.zero;
            if (!(peakDegrees > 0f)) return;
            Vector3 shape = new Vector3(StridePitchShape, StrideYawShape, StrideRollShape);
            // A zero shape degenerates to no stride, never a NaN the caller would feed into a Euler path.
            float mag = shape.magnitude;
            if (!(mag > 1e-6f)) return;
            Vector3 unit = shape * (peakDegrees / mag);
            Quaternion carry = Quaternion.Euler(carryEuler);
            for (int pass = 0; pass < 2; pass++)
            {
                // Probe both swing extremes: pitch keeps its sign, yaw and roll flip.
                float probe = Mathf.Max(RotationDegrees(carry, Quaternion.Euler(carryEuler + unit)),
                                        RotationDegrees(carry, Quaternion.Euler(carryEuler + new Vector3(unit.x, -unit.y, -unit.z))));
                if (!(probe > 1e-6f)) return;
                unit *= peakDegrees / probe;
            }
            euler = unit;
            // Travel scales with the peak, at the set metres for a 5-degree swing.
            float peakStrides = peakDegrees / 5f;
            metres = new Vector2(StrideSideMetres * peakStrides, StrideDipMetres * peakStrides);
        }

        public static void SwingAt(float steps, Vector2 metres, Vector3 euler, float weight, out Vector3 position, out Vector3 rotation)
        {
            float s = Mathf.Abs(Mathf.Sin(steps * Mathf.PI));
            position = new Vector3(metres.x * Mathf.Sin(steps * Mathf.PI), -metres.y * s, 0f) * weight;
            rotation = new Vector3(euler.x * s, euler.y * Mathf.Sin(steps * Mathf.PI), euler.z * Mathf.Sin(steps * Mathf.PI)) * weight;
        }

        // Both factors are load-bearing: the bob stands the swing down below a walk, and ADS fades it out regardless of bob.
        public static float SwingWeight(float sprintWeight, float bobAmount, float ads)
        {
            if (!(sprintWeight > 0f) || !(bobAmount > 0f)) return 0f;
            float adsFade = 1f - ViewmodelMotion.SmoothStep01(float.IsNaN(ads) ? 0f : ads);
            return Mathf.Clamp01(sprintWeight) * Mathf.Clamp01(bobAmount) * adsFade;
        }

        public static void Apply(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            // Pin first, before the sprint gate below can bail out.
            if (f.ForceLayer == WeaponAnimLayer.Carry)
            {
                _pinned = true;
                _pinnedSteps = WrapSteps(f.ForceTime);
                _pinEpoch = f.Epoch;
                _pinGunEpoch = f.GunEpoch;
            }
            else if (_pinned)
            {
                // A pin doesn't outlive the clip or gun it was set on.
                if (f.Epoch != _pinEpoch || f.GunEpoch != _pinGunEpoch) ReleasePin();
            }
            if (!(f.SprintWeight > 0f)) return;
            // The carry fades out as ADS rises.
            float carryShare = 1f - ViewmodelMotion.SmoothStep01(float.IsNaN(f.Ads) ? 0f : f.Ads);
            bool carryShown = HasCarry(f.Class) && carryShare > 0f;
            GunPose sprintPose = carryShown ? CarryAt(f.Class, f.TodaySprint, carryShare) : f.TodaySprint;
            float steps = _pinned ? _pinnedSteps : f.BobSteps;
            float anim = _pinned ? 1f : f.BobAmount;
            float stride = SwingWeight(1f, anim, f.Ads);
            float peakDeg = PeakDegreesFor(f.Class, WeaponAnimTuning.StrideSwingDeg);
            bool structured = stride > 0f && peakDeg > 0f;
            Vector3 extraPos = Vector3.zero;
            Vector3 extraEuler = Vector3.zero;
            if (structured)
            {
                Vector2 swingMetres;
                Vector3 swingEuler;
                Amplitudes(sprintPose.Euler, peakDeg, out swingMetres, out swingEuler);
                SwingAt(steps, swingMetres, swingEuler, stride, out extraPos, out extraEuler);
            }
            if (f.Phase == Solrivio.Sim.WeaponPhase.SwappingOut)
            {
                if (structured)
                {
                    // While lowering the swing is baked into the sprint pose, weighted like root motion.
                    float rootWeight = WeaponAnimator.RootWeight(f.Ads, f.MotionScale);
                    sprintPose = new GunPose(sprintPose.Position + extraPos * rootWeight,
                                             sprintPose.Euler + extraEuler * rootWeight);
                    carryShown = true;
                }
                if (carryShown) o.SetSprint(sprintPose);
            }
            else
            {
                if (carryShown) o.SetSprint(sprintPose);
                if (structured)
                {
                    float gate = Mathf.Clamp01(f.SprintWeight);
                    o.AddRoot(extraPos * gate, extraEuler * gate);
                }
            }
        }

        // Reach one class's delta. Out-of-range classes get zero.
        public static Vector3 SprintPositionDeltaFor(WeaponAnimClass c)
        {
            int idx = (int)c;
            return idx < 0 || idx >= 5 ? Vector3.zero : _sprintPositionDelta[idx];
        }

        public static Vector3 SprintEulerDeltaFor(WeaponAnimClass c)
        {
            int idx = (int)c;
            return idx < 0 || idx >= 5 ? Vector3.zero : _sprintEulerDelta[idx];
        }

        // The class's default deltas; zero for an unknown class.
        public static void DefaultSprintDeltaFor(WeaponAnimClass c, out Vector3 position, out Vector3 euler)
        {
            int idx = (int)c;
            bool inRange = idx >= 0 && idx < 5;
            position = inRange ? SprintPositionDeltaDefaults[idx] : Vector3.zero;
            euler = inRange ? SprintEulerDeltaDefaults[idx] : Vector3.zero;
        }

        // NaN components keep the current value; unknown classes are ignored.
        public static void SetSprintDelta(WeaponAnimClass c, Vector3 position, Vector3 euler)
        {
            int idx = (int)c;
            if (idx < 0 || idx >= 5) return;
            _sprintPositionDelta[idx] = Keep(position, _sprintPositionDelta[idx]);
            _sprintEulerDelta[idx] = Keep(euler, _sprintEulerDelta[idx]);
        }

        // Reach one class's stride scale; Set clamps to the editor slider's range and ignores NaN and unknown classes.
        public static float StrideScaleFor(WeaponAnimClass c)
        {
            int idx = (int)c;
            return idx < 0 || idx >= 5 ? 1f : _strideScale[idx];
        }

        public static float SetStrideScale(WeaponAnimClass c, float scale)
        {
            int idx = (int)c;
            if (idx < 0 || idx >= 5) return 1f;
            if (!float.IsNaN(scale)) _strideScale[idx] = Mathf.Clamp(scale, StrideScaleMin, StrideScaleMax);
            return _strideScale[idx];
        }

        public static float DefaultStrideScaleFor(WeaponAnimClass c)
        {
            int idx = (int)c;
            return idx < 0 || idx >= 5 ? 1f : StrideScaleDefaults[idx];
        }

        // Restores every class and the shared stride settings, and releases the pin.
        public static void ResetToDefaults()
        {
            for (int idx = 0; idx < 5; idx++)
            {
                _sprintPositionDelta[idx] = SprintPositionDeltaDefaults[idx];
                _sprintEulerDelta[idx] = SprintEulerDeltaDefaults[idx];
                _strideScale[idx] = StrideScaleDefaults[idx];
            }
            StrideSideMetres = StrideSideMetresDefault;
            StrideDipMetres = StrideDipMetresDefault;
            StridePitchShape = StridePitchShapeDefault;
            StrideYawShape = StrideYawShapeDefault;
            StrideRollShape = StrideRollShapeDefault;
            ReleasePin();
        }

        public static bool AtDefaults
        {
            get
            {
                for (int i = 0; i < 5; i++)
                {
                    if (_sprintPositionDelta[i] != SprintPositionDeltaDefaults[i]) return false;
                    if (_sprintEulerDelta[i] != SprintEulerDeltaDefaults[i]) return false;
                    if (_strideScale[i] != StrideScaleDefaults[i]) return false;
                }
                return StrideSideMetres == StrideSideMetresDefault &&
                       StrideDipMetres == StrideDipMetresDefault &&
                       StridePitchShape == StridePitchShapeDefault &&
                       StrideYawShape == StrideYawShapeDefault &&
                       StrideRollShape == StrideRollShapeDefault;
            }
        }

        public static float WrapSteps(float steps)
        {
            if (float.IsNaN(steps) || float.IsInfinity(steps)) return 0f;
            steps -= 2f * Mathf.Floor(steps * 0.5f);
            return steps >= 2f || steps < 0f ? 0f : steps;
        }

        // The angle between two orientations, in degrees.
        public static float RotationDegrees(Quaternion a, Quaternion b)
        {
            Quaternion dq = Quaternion.Inverse(a) * b;
            float n = Mathf.Sqrt(dq.x * dq.x + dq.y * dq.y + dq.z * dq.z);
            return 2f * Mathf.Atan2(n, Mathf.Abs(dq.w)) * Mathf.Rad2Deg;
        }

        private static bool IsZero(Vector3 v) { return v.x == 0f && v.y == 0f && v.z == 0f; }

        private static Vector3 Keep(Vector3 value, Vector3 old)
        {
            return new Vector3(float.IsNaN(value.x) ? old.x : value.x,
                               float.IsNaN(value.y) ? old.y : value.y,
                               float.IsNaN(value.z) ? old.z : value.z);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetToDefaults();
        }
    }

    public struct DrawPose
    {
        public Vector3 Pos;
        public Vector3 Euler;

        public DrawPose(Vector3 pos, Vector3 euler)
        {
            Pos = pos;
            Euler = euler;
        }
    }
}
