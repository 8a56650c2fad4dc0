using System;
using System.Collections.Generic;
using SimSystem = System.Numerics;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Plays a short flourish, cut from the gun's own reload track, the first
    /// time each gun is drawn in a life, and cancels it smoothly when the
    /// player fires, aims or otherwise takes the gun back.
    /// </summary>
    public static class FirstDrawFlourish
    {
        public const float CancelSeconds = 0.07f;
        public const float AimedFrom = 0.02f;

        // Bounds on the clip's length.
        public const float MinSeconds = 0.55f;
        public const float MaxSeconds = 0.95f;
        public const float ActionOpen = 0.95f;
        public const float ActionShut = 0.05f;
        public const float MagSeated = 0.02f;
        public const float HoldOpenTolerance = 0.0001f;
        const float ClockSlackSeconds = 0.05f;

        // Inspect is held off at least this far past every drawn frame.
        const float InspectHoldOffMinSeconds = 1f / 30f;

        // Gap after a synthetic peak key when the track never holds the action open.
        public const float PartBackSeconds = 0.1f;

        // Gap used when a far reach joins the track, and the hand distance
        // that still counts as near.
        public const float JoinSeconds = 0.06f;
        public const float HandReachMetres = 0.05f;

        // ---- settings, in the setting's units --------------------------

        public const bool EnabledDefault = true;

        /// <summary>The action cue's level in dB.</summary>
        public const float ActionDbDefault = -6f;
        public const float ActionDbMin = -30f;
        public const float ActionDbMax = 0f;

        public static float SetActionDb(float db)
        {
            if (!float.IsNaN(db)) ActionDb = Mathf.Clamp(db, ActionDbMin, ActionDbMax);
            return ActionDb;
        }

        public static void ResetToDefaults()
        {
            Enabled = EnabledDefault;
            ActionDb = ActionDbDefault;
        }
        public static bool AtDefaults => Enabled == EnabledDefault && ActionDb == ActionDbDefault;

        public static bool Enabled = EnabledDefault;
        public static float ActionDb = ActionDbDefault;

        // ---- the draw clock as a forced weapon-animation layer ----
        /// <summary>Forces the flourish layer to start at the given clip time.</summary>
        public static bool ForceStart(float clipTime)
        {
            return WeaponAnimator.ForceStart(WeaponAnimLayer.Flourish, clipTime);
        }

        // ================= clips =================

        // Per weapon; each weapon's sample sits at its OWN ActionCue time.

        static FlourishClip[] _clips;
        /// <summary>The flourish's clip for a gun id (0..10); null for non-guns.</summary>
        public static FlourishClip For(int gunId)
        {
            if (_clips == null) _clips = BuildAll();
            return gunId >= 0 && gunId < _clips.Length ? _clips[gunId] : null;
        }
        static FlourishClip[] BuildAll()
        {
            WeaponDef[] defs = WeaponDefs.Default();
            var all = new FlourishClip[11];
            for (int i = 0; i < all.Length; i++)
            {
                var recipe = ReloadRecipes.For((WeaponId)i);
                var def = i < defs.Length ? defs[i] : null;
                all[i] = recipe != null && def != null ? From(recipe, def) : null;
            }
            return all;
        }

        /// <summary>
        /// The recipe's load track cut into a flourish clip, null when the
        /// weapon has nothing to draw this way.
        ///
        /// A pump-action's loop is Shape.Pump. A load that shuts the action
        /// somewhere between the seat and the pull is Shape.Rack. A load that
        /// starts shut and opens the action before the magazine comes out is
        /// Shape.LockAndClose. Everything else is Shape.Release.
        /// </summary>
        public static FlourishClip From(ReloadRecipe recipe)
        {
            if (recipe == null) return null;
            WeaponDef[] defs = WeaponDefs.Default();
            int gun = (int)recipe.Id;
            if (gun < 0 || gun >= defs.Length) return null;
            return From(recipe, defs[gun]);
        }

        /// <summary>
        /// Same, on an explicit def.
        /// </summary>
        public static FlourishClip From(ReloadRecipe recipe, WeaponDef def)
        {
            if (recipe == null || def == null) return null;
            int gun = (int)recipe.Id;
            bool shell = recipe.Style == ReloadActionStyle.PumpRack
                         || recipe.Empty == null || recipe.Empty.Keys == null || recipe.Empty.Keys.Length == 0;
            ReloadTrack track = shell ? recipe.ShellPump : recipe.Empty;
            if (track == null || track.Keys == null || track.Keys.Length < 3) return null;
            float seconds = shell ? def.ShellPump : def.ReloadEmpty;
            if (!(seconds > 0f)) return null;

            ReloadKey[] k = track.Keys;
            int last = k.Length - 1;
            int seatBegin = shell ? 0 : SeatIndex(k);
            int pull = -1, release = -1;
            for (int i = last; i > seatBegin; i--)
                if (k[i].Action >= ActionOpen) { pull = i; break; }
            if (pull < 0) return null;
            for (int i = pull + 1; i <= last; i++)
                if (k[i].Action < ActionShut) { release = i; break; }
            if (release < 0) return null;

            // Rack: the last key before the pull with the action shut.
            int control = -1;
            for (int i = pull - 1; i > seatBegin; i--)
                if (k[i].Action < ActionShut) { control = i; break; }

            var b = new ClipBuilder(k, seconds);
            FlourishShape shape;
            if (shell)
            {
                // The rest pose stands in for the loop's first key.
                shape = FlourishShape.Pump;
                b.Rest();
                for (int i = 1; i <= last; i++)
                    b.Add(i, FlourishKeyKind.Track, b.Gap(i - 1, i), k[i].Action);
            }
            else if (control >= 0)
            {
                shape = FlourishShape.Rack;
                BuildApproach(b, k, seatBegin, control, pull, release, releaseShape: false);
            }
            else if (LocksBeforeTheMagazine(k, out int lockOpen, out int lockOut))
            {
                shape = FlourishShape.LockAndClose;
                BuildLockAndClose(b, k, seatBegin, pull, lockOpen, lockOut);
            }
            else
            {
                // Release: join the track where the hands are already within
                // reach of the pull.
                shape = FlourishShape.Release;
                int from = pull;
                while (from - 1 > seatBegin && HandGap(k[from - 1], k[pull]) <= HandReachMetres) from--;
                BuildApproach(b, k, seatBegin, from, pull, release, releaseShape: true);
            }
            return b.Finish(gun, shape, track, seatBegin, pull, release,
                            ActionCueKeyTime(track), InspectClips.ActionSoundFor(gun));
        }

        // Rest, then the track from the join key on. When the hands start far
        // out, the keys after the release are laid in as reach keys first and
        // the join moves up to where the hands are as near the peak as the
        // release's follower is. With `releaseShape` a track that never holds
        // the action open gets a synthetic peak key.
        static void BuildApproach(ClipBuilder b, ReloadKey[] k, int seat, int control, int peak, int release, bool releaseShape)
        {
            int last = k.Length - 1;
            int reach = releaseShape ? peak : control;
            int join = releaseShape ? control : seat + 1;

            b.Rest();
            float gap;
            if (HandReach(k[join]) > HandReachMetres && release < last - 1)
            {
                for (int i = last - 1; i > release; i--)
                    b.Add(i, FlourishKeyKind.Reach, b.Gap(i, i + 1), k[i].Action);
                float meets = HandGap(k[release + 1], k[reach]);
                while (join < reach && HandGap(k[join], k[reach]) > meets) join++;
                gap = JoinSeconds;
            }
            else gap = b.Gap(seat, join);

            if (!releaseShape)
            {
                for (int i = join; i <= last; i++)
                {
                    b.Add(i, FlourishKeyKind.Track, gap, k[i].Action);
                    if (i < last) gap = b.Gap(i, i + 1);
                }
                return;
            }

            bool held = false;
            int lastTrack = -1;
            for (int i = join; i < peak; i++)
            {
                float a = Mathf.Abs(k[i].Action - 1f) <= HoldOpenTolerance ? 0f : k[i].Action;
                if (a >= ActionOpen) held = true;
                b.Add(i, FlourishKeyKind.Track, gap, a);
                gap = b.Gap(i, i + 1);
                lastTrack = i;
            }
            if (!held)
            {
                if (lastTrack >= 0) gap = b.Gap(lastTrack, peak);
                b.AddSynthetic(peak, gap);
                gap = PartBackSeconds;
            }
            for (int i = peak; i <= last; i++)
            {
                b.Add(i, FlourishKeyKind.Track, gap, k[i].Action);
                if (i < last) gap = b.Gap(i, i + 1);
            }
        }

        // LockAndClose: rest, the track up to the last key that still moves
        // the action before the magazine comes out, then the track from the
        // first key near that pose back to the end.
        static void BuildLockAndClose(ClipBuilder b, ReloadKey[] k, int seat, int peak, int open, int firstOut)
        {
            int last = k.Length - 1;
            int close = open;
            for (int i = open + 1; i < firstOut; i++)
                if (k[i].Action != k[i - 1].Action || k[i].ActionEuler != k[i - 1].ActionEuler) close = i;
            int resume = peak;
            while (resume - 1 > seat && HandGap(k[resume - 1], k[close]) <= HandReachMetres) resume--;

            b.Rest();
            for (int i = 1; i <= close; i++)
                b.Add(i, FlourishKeyKind.Track, b.Gap(i - 1, i), k[i].Action);

            // When the resume key is the very pose already reached, merge
            // into it instead of adding it a second time.
            int r = resume;
            float rg = JoinSeconds;
            if (SamePose(k[resume], k[close]))
            {
                b.Merge(resume);
                r = resume + 1;
                rg = b.Gap(resume, resume + 1);
            }
            for (int i = r; i <= last; i++)
            {
                b.Add(i, FlourishKeyKind.Track, rg, k[i].Action);
                if (i < last) rg = b.Gap(i, i + 1);
            }
        }

        /// <summary>
        /// True when this load starts with the action shut and opens it
        /// while the magazine is still seated. `open` is the first key with
        /// the action open; `firstOut` is where the magazine first leaves
        /// its seat (k.Length when it never does).
        /// </summary>
        static bool LocksBeforeTheMagazine(ReloadKey[] k, out int open, out int firstOut)
        {
            open = -1;
            firstOut = k.Length;
            for (int i = 0; i < k.Length; i++)
                if (!Seated(k[i])) { firstOut = i; break; }
            if (!(k[0].Action < ActionShut)) return false; // starts open: no lock to have
            for (int i = 1; i < firstOut; i++)
                if (k[i].Action >= ActionOpen) { open = i; return true; }
            return false;
        }

        /// <summary>
        /// The start of the seated run that ends the track.
        /// </summary>
        public static int SeatIndex(ReloadKey[] k)
        {
            int i = k.Length - 1;
            while (i > 0 && Seated(k[i - 1])) i--;
            return i;
        }

        /// <summary>
        /// A key with the magazine home: its travel below MagSeated and its
        /// position offset exactly zero.
        /// </summary>
        public static bool Seated(in ReloadKey key) =>
            key.Mag < MagSeated && key.MagPos.X == 0f && key.MagPos.Y == 0f && key.MagPos.Z == 0f;

        /// <summary>
        /// How far the hands sit from the grip: the longer of the two.
        /// </summary>
        public static float HandReach(in ReloadKey key) =>
            Mathf.Max(key.HandPos.Length(), key.RightHandPos.Length());

        public static float HandGap(in ReloadKey a, in ReloadKey b) =>
            Mathf.Max((a.HandPos - b.HandPos).Length(), (a.RightHandPos - b.RightHandPos).Length());

        static bool SamePose(in ReloadKey a, in ReloadKey b) =>
            a.GunPos == b.GunPos && a.GunEuler == b.GunEuler
            && a.HandPos == b.HandPos && a.RightHandPos == b.RightHandPos
            && a.ActionEuler == b.ActionEuler && a.Action == b.Action;

        /// <summary>
        /// The time of the track's last ActionCue marker.
        /// NaN when the track carries none.
        /// </summary>
        static float ActionCueKeyTime(ReloadTrack track)
        {
            if (track.Cues == null) return float.NaN;
            for (int i = track.Cues.Length - 1; i >= 0; i--)
                if (track.Cues[i].Cue == ReloadCue.Action) return track.Cues[i].T;
            return float.NaN;
        }

        static Vector3 U(SimSystem.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        // ================= gating =================

        /// <summary>The first condition that would refuse a draw this frame.</summary>
        public static FlourishBlock Blocker(ref WeaponAnimFrame f)
        {
            if (f.Self == null) return FlourishBlock.NoBody;
            if (f.GunId < 0 || f.GunId >= 11) return FlourishBlock.NoGun;
            if (!f.OwnView) return FlourishBlock.NotOwnView;
            if (f.Replaying) return FlourishBlock.Replaying;
            if (!f.Self.Alive) return FlourishBlock.Dead;
            if (!Enabled) return FlourishBlock.Disabled;
            if (f.Phase != WeaponPhase.Ready) return FlourishBlock.NotReady;
            if (f.ShotsThisFrame > 0) return FlourishBlock.Firing;
            if (f.Ads > AimedFrom || f.Self.AdsBlend > AimedFrom) return FlourishBlock.Aimed;
            if (f.Sprinting) return FlourishBlock.Sprinting;
            if (f.CookStart >= 0f) return FlourishBlock.Cooking;
            if (f.OnLadder) return FlourishBlock.OnLadder;
            return FlourishBlock.None;
        }

        // No block: no cancel. The structural blocks stop on the spot; the
        // rest fade out over CancelSeconds.
        public static float CancelSecondsFor(FlourishBlock b)
        {
            switch (b)
            {
                case FlourishBlock.None: return -1f;
                case FlourishBlock.NoBody:
                case FlourishBlock.NoGun:
                case FlourishBlock.NotOwnView:
                case FlourishBlock.Replaying:
                case FlourishBlock.Dead:
                    return 0f;
                default: return CancelSeconds;
            }
        }

        /// <summary>
        /// Whether a changed spawn stamp means a new life. A stamp seen while
        /// the clock's last reading was already more than a hold past the
        /// previous stamp is not taken as one.
        /// </summary>
        public const float HeldOpenSeconds = 0.25f;
        public static bool SpawnStampIsNewLife(float lastStamp, float stamp, float lastNow)
        {
            if (stamp == lastStamp) return false;
            // First observation: nothing to compare against.
            if (float.IsNaN(lastNow)) return true;
            return !(lastStamp >= lastNow - HeldOpenSeconds);
        }
        public static bool UnderCapture
        {
            get
            {
                if (CaptureForTests != null) return CaptureForTests();
                if (BenchRunner.PhotoMode) return true;
                if (_captureLaunch < 0) // 0 = not, 1 = is, decided once per launch
                {
                    string[] args;
                    try { args = System.Environment.GetCommandLineArgs(); }
                    catch (System.Exception) { args = null; }
                    _captureLaunch = CaptureLaunch(args) ? 1 : 0;
                }
                return _captureLaunch == 1;
            }
        }
        static int _captureLaunch = -1;
        public static System.Func<bool> CaptureForTests;
        public static bool CaptureLaunch(string[] args)
        {
            if (args == null) return false;
            return System.Array.IndexOf(args, "--hudpose") >= 0
                || System.Array.IndexOf(args, "--sightshots") >= 0
                || System.Array.IndexOf(args, "--animshots") >= 0;
        }

        // ================= state =================

        static int _epoch;
        static int _gunEpoch;
        static float _lastNow = float.NaN;
        static int _seenShots;
        static int _seenDryFires;
        static int _seenStreaks;
        static int _seenPickups;
        static int _seenRespawns;
        static int _drawn; // bit per gun: drawn this life
        public static int DrawnThisLife => _drawn;
        static bool _lifeKnown;
        static int _lifeBody = -1;
        static float _lifeSpawn;
        static bool _active;
        static bool _forced;
        public static bool Running => _active;
        static int _gun = -1;
        public static bool Cancelling => _active && _cancelling;
        static bool _cancelling;
        static FlourishClip _clip;
        static float _start;
        static float _cueTime;
        static float _cancelFrom, _cancelTo;
        static float _weightFrom;
        // The last clip time and weight drawn.
        public static float ClipTime => _lastClipTime;
        static float _lastClipTime;
        public static float Weight { get { return _active ? _lastWeight : 0f; } }
        static float _lastWeight;
        public static float CancelDeadline => _active && _cancelling ? _cancelTo : float.PositiveInfinity;
        /// <summary>Gun id of the active flourish, −1 when none.</summary>
        public static int ActiveGun => _active ? _gun : -1;
        public static int Starts { get; private set; }
        public static int Skipped { get; private set; }

        public static void ResetState()
        {
            _epoch = 0;
            _gunEpoch = 0;
            _seenShots = 0; _seenDryFires = 0; _seenStreaks = 0;
            _seenPickups = 0; _seenRespawns = 0;
            _lastNow = float.NaN;
            _drawn = 0;
            _lifeKnown = false;
            _lifeBody = -1;
            _lifeSpawn = 0f;
            Stop();
            _lastClipTime = 0f;
            _lastWeight = 0f;
        }

        static void Stop()
        {
            _active = false; _cancelling = false; _forced = false;
            _gun = -1;
        }

        /// <summary>
        /// Advances the flourish for this frame: tracks lives and draw
        /// signals, cancels or starts the flourish, and draws it into the output.
        /// </summary>
        public static void Run(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            float now = f.SimNow;
            float last = _lastNow;
            bool clockDipped = !float.IsNaN(_lastNow) && now < _lastNow - ClockSlackSeconds;
            _lastNow = now;
            bool capture = UnderCapture;
            if (capture && _active && !_forced) Stop();

            // A level change stops the flourish and rebases the signal
            // counters; a gun change only stops it.
            if (f.Epoch != _epoch)
            {
                Stop();
                _epoch = f.Epoch;
                _gunEpoch = f.GunEpoch;
                _seenShots = f.Shots;
                _seenDryFires = f.DryFires;
                _seenStreaks = f.StreakCalls;
            }
            else if (f.GunEpoch != _gunEpoch)
            {
                Stop();
                _gunEpoch = f.GunEpoch;
            }

            int shotSeen = f.Shots - _seenShots; _seenShots = f.Shots;
            int dryFireSeen = f.DryFires - _seenDryFires; _seenDryFires = f.DryFires;
            int streakSeen = f.StreakCalls - _seenStreaks; _seenStreaks = f.StreakCalls;

            // The draw budget is per life: a new body, a new spawn stamp, a
            // respawn, a pickup counter going back or a clock going back all
            // start a new one.
            bool ownLife = f.OwnView && !f.Replaying && f.Self != null;
            if (ownLife)
            {
                if (!_lifeKnown || f.Self.Id != _lifeBody
                    || SpawnStampIsNewLife(_lifeSpawn, f.Self.LastSpawnTime, last)
                    || f.Respawns != _seenRespawns
                    || f.Pickups < _seenPickups
                    || clockDipped)
                {
                    _drawn = _active && !clockDipped && f.GunId == _gun && _gun >= 0 && _gun < 31
                        ? 1 << _gun
                        : 0;
                    _lifeKnown = true;
                    _lifeBody = f.Self.Id;
                    _seenPickups = f.Pickups;
                }
                _lifeSpawn = f.Self.LastSpawnTime;
                // A picked-up gun may draw its flourish again.
                if (f.Pickups > _seenPickups)
                {
                    int pickedUp = f.LastPickupGun;
                    if (pickedUp >= 0 && pickedUp < 31)
                        _drawn &= ~(1 << pickedUp);
                }
            }
            _seenRespawns = f.Respawns;
            _seenPickups = f.Pickups;

            // ---- cancel / end of the active flourish ----
            if (_active)
            {
                var block = Blocker(ref f);
                float since = now - _start;
                bool gunChange = CancelSecondsFor(block) == 0f || f.GunId != _gun;
                if (gunChange || clockDipped || float.IsNaN(since) || since < -ClockSlackSeconds
                    || _cancelling && now < _cancelFrom - ClockSlackSeconds)
                {
                    Stop();
                }
                else
                {
                    if (shotSeen > 0) CancelBy(f.LastShotTime + CancelSeconds, now);
                    if (dryFireSeen > 0) CancelBy(f.LastDryFireTime + CancelSeconds, now);
                    if (streakSeen > 0) CancelBy(now + CancelSeconds, now);
                    if (block != FlourishBlock.None) CancelBy(now + CancelSeconds, now);
                }
            }

            // ---- start ----
            if (f.ForceLayer == WeaponAnimLayer.Flourish)
            {
                var disc = For(f.GunId);
                if (disc != null && Blocker(ref f) == FlourishBlock.None)
                {
                    _drawn |= 1 << f.GunId;
                    Start(ref f, disc, f.ForceTime, true);
                }
            }
            else if (!_active && ownLife && f.GunId >= 0 && f.GunId < 11
                     && f.Self.Alive && f.Phase == WeaponPhase.Ready
                     && (_drawn & (1 << f.GunId)) == 0)
            {
                _drawn |= 1 << f.GunId;
                FlourishClip clip = For(f.GunId);
                if (clip != null)
                {
                    if (shotSeen <= 0 && dryFireSeen <= 0 && streakSeen <= 0 && !capture
                        && f.Rounds > 0 && Blocker(ref f) == FlourishBlock.None
                        && !InspectAnim.Running)
                    {
                        Start(ref f, clip, 0f, false);
                    }
                    else Skipped++;
                }
            }

            if (_active) Draw(ref f, ref o);
        }

        static void CancelBy(float deadline, float now)
        {
            // A NaN deadline reads as "now", which stops the flourish on the spot.
            if (float.IsNaN(deadline)) deadline = now;
            if (_cancelling)
            {
                // Keep the earliest deadline.
                if (deadline >= _cancelTo) return;
                _weightFrom = WeightAt(now); // carry off is continuous
            }
            else
            {
                _weightFrom = 1f;
                _cancelling = true;
            }
            _cancelFrom = now;
            _cancelTo = deadline;
            if (!(_cancelTo > now)) Stop();
        }

        static void Start(ref WeaponAnimFrame f, FlourishClip clip, float clipTime, bool forced)
        {
            _clip = clip;
            _gun = f.GunId;
            _start = f.SimNow - clipTime;
            _cueTime = forced ? clipTime : -1f;
            _forced = forced;
            _cancelling = false;
            _active = true;
            Starts++;
        }

        // Eases the weight from its start down to 0 over the cancel.
        static float WeightAt(float now)
        {
            if (!_cancelling) return 1f;
            float span = _cancelTo - _cancelFrom;
            if (!(span > 0f) || now >= _cancelTo) return 0f;
            float u = UiMotion.Sine((now - _cancelFrom) / span);
            return _weightFrom * (1f - u);
        }

        // ================= drawing =================

        static void Draw(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            float now = f.SimNow;
            FlourishClip clip = _clip;
            float since = now - _start;
            float weight = 1f;

            if (_cancelling)
            {
                if (now >= _cancelTo)
                {
                    Stop();
                    return;
                }
                weight = WeightAt(now);
            }
            else if (since >= clip.Duration)
            {
                Stop();
                return;
            }

            float t = since < clip.Duration ? (since > 0f ? since : 0f) : clip.Duration;
            FlourishSample sample;
            clip.Sample(t, out sample);
            _lastClipTime = t;
            _lastWeight = weight;

            // The gun root: set as the draw pose while reloading (unless one
            // is already set), added onto the root otherwise.
            Vector3 add = sample.Pos * weight;
            Vector3 addEuler = sample.Euler * weight;
            if (!IsZero(add) || !IsZero(addEuler))
            {
                if (f.Phase == WeaponPhase.Reloading)
                {
                    if (!o.DrawSet)
                    {
                        float w = WeaponAnimator.RootWeight(f.Ads, f.MotionScale);
                        o.SetDraw(add * w, addEuler * w);
                    }
                }
                else o.AddRoot(add, addEuler);
            }

            float trackAction = sample.Action * weight;
            if (trackAction > 0f) o.RaiseAction(trackAction);

            // Hand targets, blended in at `weight`.
            bool puppet = weight > 0f && (!IsZero(sample.HandPos) || !IsZero(sample.RightHandPos) || !IsZero(sample.ActionEuler));
            if (puppet) o.SetHands(sample.HandPos, sample.RightHandPos, sample.ActionEuler, weight);

            if (f.Phase == WeaponPhase.Reloading && (trackAction > 0f || puppet)) o.MarkReloadTail();

            float dt = f.SimDt > 0f ? f.SimDt : 0f;
            InspectAnim.HoldOff(now + Mathf.Max(InspectHoldOffMinSeconds, 1.5f * dt));

            if (!_cancelling && t > _cueTime)
            {
                if (clip.CueTime > _cueTime && clip.CueTime <= t) Play(clip.Cue, ActionDb);
                _cueTime = t;
            }
        }

        // ================= audio =================

        // The sink, when a test installs one, observes what the flourish
        // would have played, volume included.
        public static Action<SoundId, float> CueSinkForTests;
        static void Play(SoundId id, float db)
        {
            if (CueSinkForTests != null)
            {
                CueSinkForTests(id, db);
                return;
            }
            var audio = GameAudio.Instance;
            if (audio != null) audio.PlayFoley(id, true, Vector3.zero, db, 1f, true);
        }

        static bool IsZero(Vector3 v) => v.x == 0f && v.y == 0f && v.z == 0f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
            CueSinkForTests = null;
            CaptureForTests = null;
        }

        // Collects pose keys from a reload track into a flourish clip.
        sealed class ClipBuilder
        {
            readonly ReloadKey[] _k;
            readonly float _seconds;
            float _t;
            readonly List<PoseKey> _keys = new List<PoseKey>();
            readonly List<Vector3> _hand = new List<Vector3>();
            readonly List<Vector3> _right = new List<Vector3>();
            readonly List<Vector3> _turn = new List<Vector3>();
            readonly List<int> _source = new List<int>();
            readonly List<FlourishKeyKind> _kinds = new List<FlourishKeyKind>();
            int _mergedInto = -1;
            int _mergedSource = -1;

            public ClipBuilder(ReloadKey[] keys, float seconds)
            {
                _k = keys;
                _seconds = seconds;
            }

            // Seconds between two track keys at the recipe's length.
            public float Gap(int from, int to) => Mathf.Abs(_k[to].T - _k[from].T) * _seconds;

            public void Rest()
            {
                _keys.Add(new PoseKey(0f, Vector3.zero, Vector3.zero, 0f, 0f));
                _hand.Add(Vector3.zero);
                _right.Add(Vector3.zero);
                _turn.Add(Vector3.zero);
                _source.Add(-1);
                _kinds.Add(FlourishKeyKind.Rest);
                _t = 0f;
            }

            public void Add(int index, FlourishKeyKind kind, float gap, float action)
            {
                ReloadKey key = _k[index];
                _t += gap > 0f ? gap : 0f;
                _keys.Add(new PoseKey(_t, U(key.GunPos), U(key.GunEuler), action, 0f));
                _hand.Add(U(key.HandPos));
                _right.Add(U(key.RightHandPos));
                _turn.Add(U(key.ActionEuler));
                _source.Add(index);
                _kinds.Add(kind);
            }

            public void AddSynthetic(int index, float gap)
            {
                Add(index, FlourishKeyKind.Synthetic, gap, 0f);
                _source[_source.Count - 1] = -1;
            }

            // The track key `index` is represented by the last key added.
            public void Merge(int index)
            {
                _mergedInto = _keys.Count - 1;
                _mergedSource = index;
            }

            public FlourishClip Finish(int gunId, FlourishShape shape, ReloadTrack track, int seat, int peak, int release, float cueT, SoundId cue)
            {
                float authored = _t;
                float length = Mathf.Clamp(authored, MinSeconds, MaxSeconds);
                float scale = authored > 0f ? length / authored : 1f;
                int count = _keys.Count;
                var keys = new PoseKey[count];
                for (int i = 0; i < count; i++)
                {
                    keys[i] = _keys[i];
                    keys[i].T = i == count - 1 ? length : _keys[i].T * scale;
                }
                int peakKey = IndexOfSource(peak);
                int releaseKey = IndexOfSource(release);
                int cueKey = -1;
                if (!float.IsNaN(cueT))
                {
                    for (int i = peakKey + 1; i < count && cueKey < 0; i++)
                        if (_source[i] >= 0 && Mathf.Abs(_k[_source[i]].T - cueT) < HoldOpenTolerance) cueKey = i;
                }
                if (cueKey < 0) cueKey = releaseKey;
                return new FlourishClip(gunId, shape, track, keys,
                                        _hand.ToArray(), _right.ToArray(), _turn.ToArray(),
                                        _source.ToArray(), _kinds.ToArray(), authored,
                                        keys[peakKey].T, keys[releaseKey].T, keys[cueKey].T,
                                        cue, seat, peak, release);
            }

            int IndexOfSource(int index)
            {
                if (index == _mergedSource && _mergedInto >= 0) return _mergedInto;
                for (int i = 0; i < _source.Count; i++)
                    if (_source[i] == index && _kinds[i] == FlourishKeyKind.Track) return i;
                return _source.Count - 1;
            }
        }
    }
}
