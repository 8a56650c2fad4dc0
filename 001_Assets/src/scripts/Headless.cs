using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Which <see cref="GameRunner.OnRunnerCreated"/> subscribers a bare runner keeps,
    /// and why the rest are left out.
    ///
    /// A runner created by <c>new GameObject(...).AddComponent&lt;GameRunner&gt;()</c>
    /// has no local player, no HUD, no camera and no audio, so every subscriber
    /// that needs one of them is left out. Ownership is decided by
    /// <see cref="OwnerOf"/> - the subscriber's <i>declaring type</i>, and for a
    /// lambda the outermost type the compiler nested it in - never by the
    /// handler's name.
    /// </summary>
    public static class HeadlessSubscribers
    {
        /// <summary>The scripts that keep their <c>OnRunnerCreated</c> subscription.</summary>
        public static readonly Type[] Kept =
        {
            typeof(BotManager), typeof(NavMeshLoader), typeof(MatchWarmup),
            typeof(NetSmokeRunner), typeof(ServerRunner),
        };

        /// <summary>Whether the bare runner would keep <paramref name="owner"/>'s subscription.</summary>
        public static bool Keeps(Type owner)
        {
            if (owner == null) return false;
            for (int i = 0; i < Kept.Length; i++) if (Kept[i] == owner) return true;
            return false;
        }

        /// <summary>
        /// Who owns an <c>OnRunnerCreated</c> handler: its declaring type, walking
        /// out of the <c>&lt;&gt;c__DisplayClassN</c> / <c>&lt;&gt;c</c> types the
        /// compiler nests a capturing lambda in up to the host that wrote it.
        /// Null for a null handler or one with no method.
        /// </summary>
        public static Type OwnerOf(Delegate handler)
        {
            if (handler == null || handler.Method == null) return null;
            var t = handler.Method.DeclaringType;
            while (t != null && t.DeclaringType != null) t = t.DeclaringType;
            return t;
        }

        /// <summary>Whether <paramref name="handler"/>'s subscription belongs to a keeper.</summary>
        public static bool Keeps(Delegate handler)
        {
            return Keeps(OwnerOf(handler));
        }

        /// <summary>
        /// Why <paramref name="typeName"/>'s subscription is left out of a bare
        /// runner, or null when it is not in the table.
        /// </summary>
        public static string SkipReason(string typeName)
        {
            for (int i = 0; i < Skipped.GetLength(0); i++)
                if (Skipped[i, 0] == typeName) return Skipped[i, 1];
            return null;
        }

        /// <summary>
        /// Invokes the handlers of <c>GameRunner.OnRunnerCreated</c> that
        /// <see cref="Keeps(Delegate)"/> accepts, logging every handler it
        /// skips; a handler that throws is logged and does not stop the rest.
        /// </summary>
        /// <returns>How many handlers ran.</returns>
        public static int InvokeKept(Action<GameRunner> handlers, GameRunner runner)
        {
            if (handlers == null) return 0;
            var list = handlers.GetInvocationList();
            int ran = 0;
            var skipped = new List<string>();
            for (int i = 0; i < list.Length; i++)
            {
                var handler = list[i];
                if (!Keeps(handler))
                {
                    var owner = OwnerOf(handler);
                    skipped.Add(owner != null ? owner.Name : "?");
                    continue;
                }
                try
                {
                    ((Action<GameRunner>)handler)(runner);
                    ran++;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
            UnityEngine.Debug.Log("[Solrivio] headless runner: " + ran + " of " + list.Length +
                                  " OnRunnerCreated handlers kept; skipped " + string.Join(",", skipped.ToArray()));
            return ran;
        }

        /// <summary>
        /// Every subscriber left out of a bare runner, with the reason: the
        /// views, the HUD, the audio, the local player's screens and the
        /// capture harnesses.
        /// </summary>
        public static readonly string[,] Skipped =
        {
            { "AdShotRunner", "storefront capture tool (--adshots): cameras and screenshots, nothing to capture headless" },
            { "FilmRunner", "storefront capture tool (--film): a PNG sequence from a camera, nothing to film headless" },
            { "LaserSights", "gun laser beams, surface dots and glints: views, nothing to draw headless" },
            { "ReflexSight", "the first-person reflex dot and lens glass: a view, no local player" },
            { "AdsVignette", "the aimed-down-sights vignette over the first-person picture: a view, no local player" },
            { "SightShotRunner", "the sights-and-lasers photo harness (--sightshots, or ?sightshots=1 hold mode on a local page): screenshots from the local player's camera, nothing to capture headless (its --lasers-all switch is set in Register, before any runner exists)" },
            { "UiTestRunner", "the unattended UI test (--uitest): menu and match screenshots, and its full-match capture's stats recorder; nothing to capture headless" },
            { "HudPoseRunner", "the HUD pose harness (--hudpose): stages HUD poses through IHudPreview and screenshots the local camera; a harness, never on a server" },
            { "AnimShotRunner", "the weapon-animation photo harness (--animshots): first-person screenshots from the local player's camera, nothing to capture headless" },
            { "AudioDemo", "audio demo tool (--audio-demo): plays sounds, a server has no audio" },
            { "GameAudio", "the whole game audio mixer and emitters: no audio on a server" },
            { "AdsFoley", "own-body aim-in / aim-out rustles for the ears' body: audio, and a server has none" },
            { "HandlingFoley", "own-body laser switch click and sprint-start jostle: audio, and a server has none" },
            { "BotSoak", "the bench soak's on-screen stuck-window meter; a server reports through its own status line" },
            { "DeathClassMenu", "the local player's death-screen class chips: no local player" },
            { "DroppedWeaponView", "draws guns on the floor: a view" },
            { "EndScreen", "the end-of-match screen and its REMATCH / NEXT MAP buttons; ServerRunner owns the intermission and rotation" },
            { "GrenadeIndicator", "HUD: the local player's incoming-grenade indicator (glyph and chevron) (reads the sim, writes nothing back); no local player and no HUD headless" },
            { "GrenadeView", "draws grenades in flight: a view" },
            { "HudDeathCard", "HUD: the local player's death card" },
            { "HudEnemyName", "HUD: the name under the local crosshair" },
            { "HudFeedback", "HUD: hitmarkers, the damage edge, the centre RELOAD prompt, FLASHBANG DARK and the crosshair for the local player" },
            { "HudKillFeed", "HUD: the kill feed" },
            { "HudMinimap", "HUD: the minimap" },
            { "HudPanels", "HUD: the crosshair and aimed dot, the scope overlays, the respawn countdown and the match-over card" },
            { "HudRangeTimer", "HUD: the Range's kill-house board (Range only; a server never loads the Range)" },
            { "HudRoot", "HUD: the canvas every HUD piece hangs off" },
            { "HudScoreboard", "HUD: the Tab scoreboard" },
            { "KillcamDirector", "the offline final killcam; never records on a host (KillcamDirector.ShouldRecord), and it resets statics only the skipped EndScreen reads" },
            { "KillTagView", "draws Kill Confirmed tags: a view (the tags themselves are the sim's)" },
            { "MapSigns", "Nuketown's Welcome sign population counter and Doomsday Clock hand: views, nothing to draw headless" },
            { "PauseMenu", "the local player's pause menu: input and UI, and it would set runner.Paused" },
            { "MatchStatsRecorder", "books career stats and XP for the player at this machine; a server's matches are nobody's profile" },
            { "QualitySafetyNet", "drops the graphics tier after slow frames: no graphics to tune" },
            { "RangeBots", "the Range's sparring consoles (Range only)" },
            { "RangeCourse", "the Range's movement-course timer (Range only)" },
            { "RangeCues", "the Range's shot-timer beeps, checkpoint pip, steel tings, NEW BEST and round stings, and the gunsmith click: audio for the local player (Range only; a server never loads the Range)" },
            { "RangeDummies", "the Range's dummies (Range only)" },
            { "RangeGrenades", "the Range's grenade-field readouts (Range only)" },
            { "RangeGunRack", "the Range's weapon wall (Range only)" },
            { "RangeKillHouse", "the Range's timed kill house (Range only)" },
            { "RangeStations", "the Range's consoles (Range only)" },
            { "ScriptRunner", "the V-scripts QA harness (--script) that drives the local player through menus" },
            { "SettingsScreen", "VideoSettings.ApplyForMatch: a player's saved frame limit and quality rows over the server's cap" },
            { "ShotEffects", "tracers, muzzle flashes and impacts: views" },
            { "SpreadWall", "the Range's spread-pattern wall (Range only)" },
            { "StreakAirViews", "the UAV drone and the airstrike jet and bombs: views, nothing to draw headless" },
            { "StreakGroundHost", "the mortar's smoke column, falling shells and strike camera shake: views, nothing to draw headless" },
            { "TouchHud", "on-screen touch controls: no touch, no local player" },
            { "TuningPanel", "the F1 tuning panel: UI for the player at this machine" },
            { "Viewmodel", "the first-person gun: no local player, no camera" },
            { "ViewmodelLighting", "lights the first-person gun: no viewmodel" },
            { "ViewTarget", "clears the spectate / killcam view override: no camera to aim" },
        };
    }

    /// <summary>
    /// The incoming-grenade cues, as pure decisions over headless inputs: the presenters
    /// call these each frame, so the decisions themselves need nothing from Unity.
    /// </summary>
    public static class GrenadeCues
    {
        /// <summary>Fixed chevron-ring radius, metres (design/cod-hud-research.md §3.3).</summary>
        public const float ChevronRadius = 8f;

        /// <summary>Enemy frags on screen at once; the nearest three.</summary>
        public const int MaxChevrons = 3;

        /// <summary>The cooking tick's interval with a second or more of fuse left.</summary>
        public const float CookTickSlow = 0.30f;

        /// <summary>The cooking tick's interval as the frag explodes.</summary>
        public const float CookTickFast = 0.10f;

        /// <summary>The fuse time below which the cooking interval starts shrinking.</summary>
        public const float CookTickFastWindow = 1.0f;

        /// <summary>The SFX low-pass ceiling a full flash sets, Hz (design/cod-hud-research.md §3.5).</summary>
        public const float FlashMuffleFloorHz = 550f;

        /// <summary>An enemy frag: active, not mine, not a teammate's.</summary>
        public static bool IsEnemyFrag(in Projectile p, CombatantState local, List<CombatantState> all)
        {
            if (!p.Active || p.Kind != ProjectileKind.Frag) return false;
            if (local == null) return false;
            if (p.Owner == local.Id) return false;
            if (all != null && p.Owner >= 0 && p.Owner < all.Count && Damage.AreTeammates(all[p.Owner], local)) return false;
            return true;
        }

        /// <summary>Straight-line distance from the body's centre — the threat test's distance.</summary>
        public static float DistanceToBody(in Projectile p, CombatantState local, GameConfig cfg)
        {
            float cy = local.Position.Y + local.Height(cfg) * 0.5f;
            float dx = p.Position.X - local.Position.X, dy = p.Position.Y - cy, dz = p.Position.Z - local.Position.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Which frags earn a chevron: inside <see cref="ChevronRadius"/> of the
        /// player, the nearest of them up to the rows' length (cod-hud-research.md §3.3).
        /// That centre is the body's centre, not the eye.
        /// </summary>
        /// <param name="slots">Pool slots, nearest first.</param>
        /// <param name="distances">Their distances, parallel to <paramref name="slots"/>.</param>
        /// <returns>How many were written.</returns>
        public static int Collect(Projectile[] pool, CombatantState local, List<CombatantState> all, GameConfig cfg, int[] slots, float[] distances)
        {
            if (pool == null || local == null || !local.Alive) return 0;
            int cap = slots.Length < distances.Length ? slots.Length : distances.Length;
            int n = 0;
            for (int i = 0; i < pool.Length; i++)
            {
                if (!IsEnemyFrag(in pool[i], local, all)) continue;
                float d = DistanceToBody(in pool[i], local, cfg);
                if (d > ChevronRadius) continue;
                // Insert into the nearest-first rows; once they are full, the farthest drops off.
                int k = n;
                while (k > 0 && distances[k - 1] > d) k--;
                if (k >= cap) continue;
                for (int j = n < cap ? n : cap - 1; j > k; j--)
                {
                    slots[j] = slots[j - 1];
                    distances[j] = distances[j - 1];
                }
                slots[k] = i;
                distances[k] = d;
                if (n < cap) n++;
            }
            return n;
        }

        /// <summary>
        /// Degrees clockwise of the player's forward to the grenade's bearing, wrapped to
        /// (-180, 180] (design/cod-hud-research.md §3.2). Yaw 0 faces +Z.
        /// </summary>
        public static float RelativeBearing(float px, float pz, float gx, float gz, float yawDegrees)
        {
            double world = Math.Atan2(gx - px, gz - pz) * (180.0 / Math.PI);
            float r = ((float)world - yawDegrees) % 360f;
            if (r > 180f) r -= 360f;
            else if (r <= -180f) r += 360f;
            return r;
        }

        /// <summary>
        /// Arrow alpha from distance: nearer reads as more urgent
        /// (design/cod-hud-research.md §3.3).
        /// </summary>
        public static float ChevronAlpha(float distance)
        {
            float near01 = 1f - distance / ChevronRadius;
            if (near01 < 0f) near01 = 0f;
            else if (near01 > 1f) near01 = 1f;
            return 0.55f + 0.45f * near01;
        }

        /// <summary>
        /// The pip period, laid out by time left: 0.3 s at the 1 s mark and above,
        /// 0.2 s midway, 0.1 s at the detonation.
        /// </summary>
        public static float CookTickInterval(float fuseLeft)
        {
            if (fuseLeft >= CookTickFastWindow) return CookTickSlow;
            if (fuseLeft <= 0f) return CookTickFast;
            return CookTickFast + (CookTickSlow - CookTickFast) * (fuseLeft / CookTickFastWindow);
        }

        /// <summary>
        /// How far the pip interval at `fuseLeft` has come: 0 at 0.3 s, 1 at 0.1 s, linear
        /// between (design/cod-hud-research.md §3.4).
        /// </summary>
        public static float CookUrgency(float fuseLeft)
        {
            return (CookTickSlow - CookTickInterval(fuseLeft)) / (CookTickSlow - CookTickFast);
        }

        /// <summary>True for a flash hit the local player landed on someone else who is not a teammate.</summary>
        public static bool IsFlashCue(in SimEvent e, int localId, List<CombatantState> all)
        {
            if (e.Kind != SimEventKind.Flashed) return false;
            if (localId < 0 || e.Actor != localId || e.Target == localId) return false;
            if (e.Strength <= 0f) return false;
            if (all == null || e.Target < 0 || e.Target >= all.Count || localId >= all.Count) return false;
            return !Damage.AreTeammates(all[localId], all[e.Target]);
        }

        /// <summary>
        /// The SFX low-pass ceiling: <paramref name="openHz"/> at no flash,
        /// <see cref="FlashMuffleFloorHz"/> at a full one, linear between; always open on
        /// the web (design/cod-hud-research.md §3.5).
        /// </summary>
        public static float FlashMuffleHz(float level, bool web, float openHz)
        {
            if (web) return openHz;
            if (level < 0f) level = 0f; else if (level > 1f) level = 1f;
            return openHz + (FlashMuffleFloorHz - openHz) * level;
        }
    }

    /// <summary>
    /// Paces the repeating cooking tick: pure, so the cadence is one piece of arithmetic
    /// (design/cod-hud-research.md §3.4).
    /// </summary>
    public sealed class CookTickClock
    {
        bool _armed;
        float _next;

        /// <summary>Re-zero, so the next poll arms the clock again.</summary>
        public void Reset() { _armed = false; }

        /// <summary>
        /// Called once a frame while a cooking frag is the target, with the frame's fuse
        /// reading: true when a pip is due. The first reading only arms the clock; a
        /// reading that skips past a due tick sounds once and the cadence picks up from it.
        /// </summary>
        public bool Poll(float fuseLeft)
        {
            if (fuseLeft <= 0f) return false;
            if (!_armed)
            {
                _armed = true;
                _next = fuseLeft - GrenadeCues.CookTickInterval(fuseLeft);
                // The first pip comes one interval after first sight.
                return false;
            }
            if (fuseLeft > _next) return false;
            float gap = GrenadeCues.CookTickInterval(_next);
            _next -= gap;
            if (_next >= fuseLeft) _next = fuseLeft - gap; // a skipped tick never comes due again
            return true;
        }
    }

    /// <summary>
    /// The look of the incoming-grenade indicator, as pure geometry and alpha. The
    /// presenter, <see cref="GrenadeIndicator"/>, reads its layout from here.
    /// </summary>
    public static class GrenadeIndicatorLook
    {
        /// <summary>The damage ring's inner radius, canvas px.</summary>
        public const float DamageRingInner = 192f;
        /// <summary>The damage ring's outer radius, canvas px.</summary>
        public const float DamageRingOuter = 208f;
        /// <summary>Where the glyph disc sits, canvas px out from the crosshair.</summary>
        public const float GlyphRadius = 178f;
        /// <summary>The grenade disc's box, canvas px.</summary>
        public const float DiscSize = 40f;
        /// <summary>The disc's alpha.</summary>
        public const float DiscAlpha = 0.8f;
        /// <summary>How far the glyph scales up from its cell.</summary>
        public const float GlyphCellScale = 4f / 3f;
        /// <summary>Where the outward chevron rides, canvas px out from the crosshair, just past the damage ring.</summary>
        public const float ChevronRadius = 214f;
        /// <summary>Each arm's width, canvas px (design/cod-hud-research.md §5).</summary>
        public const float ArmWidth = 6f;
        /// <summary>Each arm's length, canvas px (design/cod-hud-research.md §5).</summary>
        public const float ArmLength = 22f;
        /// <summary>Each arm's offset off the chevron's centre line, canvas px.</summary>
        public const float ArmSpread = 7f;
        /// <summary>Each arm's lean, degrees: + on the right arm, − on the left.</summary>
        public const float ArmAngle = 42f;
        /// <summary>The outline's overhang past each edge of the red arm, in screen pixels.</summary>
        public const float OutlineRealPx = 1f;
        /// <summary>The floor the overhang is clamped to, ref units.</summary>
        public const float OutlineMinRef = 1f;
        /// <summary>The outline's alpha — a sliver of dark behind, not a second shape.</summary>
        public const float OutlineAlpha = 0.85f;
        /// <summary>The fastest the blink may run, Hz.</summary>
        public const float MaxBlinkHz = 2f;
        /// <summary>The blink runs only over the last second of fuse.</summary>
        public const float BlinkWindowSeconds = 1f;

        /// <summary>How big the glyph grows when the frag is close.</summary>
        public static float NearScale = 1.4f;
        /// <summary>Inside this distance, metres, the glyph is at <see cref="NearScale"/>.</summary>
        public static float NearMetres = 2f;
        /// <summary>The blink rate, Hz, capped at <see cref="MaxBlinkHz"/>.</summary>
        public static float BlinkHz = 2f;
        /// <summary>The blink's lower alpha.</summary>
        public static float BlinkLow = 0.35f;

        /// <summary>Puts the tunable fields back to their defaults.</summary>
        public static void ResetTuning()
        {
            NearScale = 1.4f;
            NearMetres = 2f;
            BlinkHz = 2f;
            BlinkLow = 0.35f;
        }

        /// <summary>
        /// The glyph's scale from distance: 1 at the chevron radius and beyond,
        /// <see cref="NearScale"/> inside <see cref="NearMetres"/>, linear between.
        /// </summary>
        public static float GlyphScale(float distance)
        {
            float far = GrenadeCues.ChevronRadius;
            float near = NearMetres < far ? NearMetres : far;
            float big = NearScale >= 1f ? NearScale : 1f;
            if (!(distance < far)) return 1f;
            if (distance <= near) return big;
            return 1f + (big - 1f) * (far - distance) / (far - near);
        }

        /// <summary>The disc's outer edge, canvas px out from the crosshair, at a glyph scale.</summary>
        public static float DiscOuterEdge(float scale)
        {
            if (!(scale > 1f)) scale = 1f;
            return GlyphRadius + DiscSize * 0.5f * scale;
        }

        /// <summary>The chevron's radius at a glyph scale: pushed out as far as the disc grows.</summary>
        public static float ChevronRadiusAt(float scale)
        {
            if (!(scale > 1f)) scale = 1f;
            return ChevronRadius + DiscSize * 0.5f * (scale - 1f);
        }

        /// <summary>
        /// How far the chevron reaches in from its centre along the radius, canvas px:
        /// a leaning arm's half-length and half-width plus the outline.
        /// </summary>
        public static float ChevronHalfDepth(float outlineRef)
        {
            if (!(outlineRef > 0f)) outlineRef = 0f;
            double angle = ArmAngle * Math.PI / 180.0;
            return (float)((ArmLength * 0.5 + outlineRef) * Math.Cos(angle) + (ArmWidth * 0.5 + outlineRef) * Math.Sin(angle));
        }

        /// <summary>The chevron's inner edge, canvas px out from the crosshair.</summary>
        public static float ChevronInnerEdge(float scale, float outlineRef)
        {
            return ChevronRadiusAt(scale) - ChevronHalfDepth(outlineRef);
        }

        /// <summary>
        /// The outline's overhang in ref units for a canvas scale, so it stays
        /// <see cref="OutlineRealPx"/> on screen, never under <see cref="OutlineMinRef"/>.
        /// </summary>
        public static float OutlineRef(float canvasScale)
        {
            if (!(canvasScale > 0f) || float.IsInfinity(canvasScale)) canvasScale = 1f;
            float r = OutlineRealPx / canvasScale;
            return r > OutlineMinRef ? r : OutlineMinRef;
        }

        /// <summary>The blink rate in use: <see cref="BlinkHz"/>, 0 when not positive, capped at <see cref="MaxBlinkHz"/>.</summary>
        public static float BlinkRate()
        {
            float hz = BlinkHz;
            if (!(hz > 0f)) return 0f;
            if (!(hz > MaxBlinkHz)) return hz;
            return MaxBlinkHz;
        }

        /// <summary>The fuse pulse's alpha (design/cod-hud-research.md §5): 1 until the
        /// <see cref="BlinkWindowSeconds"/> window, then a triangle wave at <see cref="BlinkRate"/>
        /// eased by a cosine between 1 and <see cref="BlinkLow"/>.</summary>
        public static float BlinkAlpha(float fuseLeft)
        {
            if (!(fuseLeft < BlinkWindowSeconds)) return 1f;
            float rate = BlinkRate();
            if (rate <= 0f) return 1f;
            double phase = (double)(BlinkWindowSeconds - fuseLeft) * rate;
            double frac = phase - Math.Floor(phase);
            double k = frac < 0.5 ? frac * 2.0 : 2.0 - frac * 2.0;
            double low = BlinkLow;
            if (double.IsNaN(low)) low = 1.0;
            else if (low < 0.0) low = 0.0;
            else if (low > 1.0) low = 1.0;
            return (float)(1.0 - (1.0 - low) * (0.5 - 0.5 * Math.Cos(Math.PI * k)));
        }
    }

    /// <summary>
    /// Tells you where an enemy frag is and how soon it blows (design/cod-hud-research.md §3.2 and
    /// §3.3). Presentation only: it reads the sim's grenade pool and the view's facing,
    /// and writes nothing back.
    /// </summary>
    public sealed class GrenadeIndicator : UnityEngine.MonoBehaviour
    {
        const int Max = GrenadeCues.MaxChevrons;

        readonly UnityEngine.RectTransform[] _groups = new UnityEngine.RectTransform[Max];
        readonly UnityEngine.CanvasGroup[] _fades = new UnityEngine.CanvasGroup[Max];
        readonly UnityEngine.RectTransform[] _badges = new UnityEngine.RectTransform[Max];
        readonly UnityEngine.RectTransform[] _arrows = new UnityEngine.RectTransform[Max];
        /// <summary>Each chevron's two dark outline arms, behind the red pair.</summary>
        readonly UnityEngine.RectTransform[] _outlines = new UnityEngine.RectTransform[Max * 2];
        readonly float[] _scales = new float[Max];
        readonly bool[] _shown = new bool[Max];
        readonly int[] _slots = new int[Max];
        readonly float[] _distances = new float[Max];
        bool _built;
        HudRoot _hud;
        // The canvas scale the outlines were last sized for.
        float _outlineFor = -1f;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // The indicator builds itself on its first Update once the HUD exists.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<GrenadeIndicator>() == null) r.gameObject.AddComponent<GrenadeIndicator>();
            };
        }

        /// <summary>True once the canvas pieces exist.</summary>
        public bool IsBuilt { get { return _built; } }

        /// <summary>
        /// Builds once the HUD exists, then poses a chevron for each nearby enemy frag
        /// and hides the rest; everything stays hidden while a HUD preview holds.
        /// </summary>
        void Update()
        {
            if (!_built)
            {
                if (HudRoot.Instance == null) return;
                Build(HudRoot.Instance);
            }

            if (HudPreviews.Holding)
            {
                for (int k = 0; k < Max; k++) Show(k, false);
                return;
            }

            var runner = GameRunner.Instance;
            var sim = runner != null ? runner.Sim : null;
            var local = runner != null ? runner.LocalPlayer : null;
            int n = 0;
            if (sim != null && local != null && !KillcamDirector.IsReplaying && runner.Config != null)
                n = GrenadeCues.Collect(sim.Projectiles, local, sim.Combatants, runner.Config, _slots, _distances);

            float yaw = n > 0 ? (runner.Input != null ? runner.Input.Yaw : local.Yaw) : 0f;
            if (n > 0) FitOutlines();
            for (int k = 0; k < Max; k++)
            {
                bool on = k < n;
                Show(k, on);
                if (!on) continue;
                var p = sim.Projectiles[_slots[k]];
                float rel = GrenadeCues.RelativeBearing(local.Position.X, local.Position.Z, p.Position.X, p.Position.Z, yaw);
                float ticks = runner.Config.TickRate > 1f ? runner.Config.TickRate : 60f;
                Pose(k, rel, _distances[k], p.FuseTicks / ticks);
            }
        }

        /// <summary>Hides a finished indicator outright rather than leaving its last alpha.</summary>
        void Show(int k, bool on)
        {
            if (!_built || on == _shown[k]) return;
            _shown[k] = on;
            _groups[k].gameObject.SetActive(on);
            if (!on) _fades[k].alpha = 0f;
        }

        /// <summary>
        /// The geometry, the glyph scale and the alpha of one indicator, taking raw
        /// distance and the fuse in seconds (design/cod-hud-research.md §3.3).
        /// </summary>
        public void Pose(int k, float relativeDegrees, float distance, float fuseSecondsLeft)
        {
            if (!_built || k < 0 || k >= Max) return;
            // The group turns to the bearing; the badge turns back so the glyph stays upright.
            _groups[k].localEulerAngles = new UnityEngine.Vector3(0f, 0f, -relativeDegrees);
            _badges[k].localEulerAngles = new UnityEngine.Vector3(0f, 0f, relativeDegrees);
            float s = GrenadeIndicatorLook.GlyphScale(distance);
            if (s != _scales[k])
            {
                _scales[k] = s;
                _badges[k].localScale = new UnityEngine.Vector3(s, s, 1f);
                _arrows[k].anchoredPosition = new UnityEngine.Vector2(0f, GrenadeIndicatorLook.ChevronRadiusAt(s));
            }
            float a = GrenadeCues.ChevronAlpha(distance);
            // Reduce Motion steadies the pulse, not the cue.
            if (!UiMotion.Still) a *= GrenadeIndicatorLook.BlinkAlpha(fuseSecondsLeft);
            _fades[k].alpha = a;
        }

        /// <summary>
        /// The pieces from plain canvas pieces: per chevron a disc with the grenade glyph
        /// on the glyph radius and a two-armed arrow on the chevron radius, all hidden.
        /// </summary>
        public void Build(HudRoot hud)
        {
            if (_built || hud == null) return;
            _hud = hud;
            var layer = hud.Layer(HudLayer.Center);
            var c = new UnityEngine.Vector2(0.5f, 0.5f);
            var disc = UiTheme.Bg0; disc.a = GrenadeIndicatorLook.DiscAlpha;
            var ink = BlockStyle.Ink; ink.a = GrenadeIndicatorLook.OutlineAlpha;
            float size = GrenadeIndicatorLook.DiscSize;
            float glyph = BlockIcons.Width(BlockIcon.Grenade, BlockStyle.Micro.Cell);
            float arm = GrenadeIndicatorLook.ArmSpread;
            float armAngle = GrenadeIndicatorLook.ArmAngle;
            var armSize = new UnityEngine.Vector2(GrenadeIndicatorLook.ArmWidth, GrenadeIndicatorLook.ArmLength);
            for (int k = 0; k < Max; k++)
            {
                var group = hud.CreateGroup(layer, "Grenade Chevron " + k);
                HudRoot.Anchor(group, c, c, UnityEngine.Vector2.zero, UnityEngine.Vector2.zero); // turns in the slot's step

                var badge = hud.CreateGroup(group, "Badge");
                HudRoot.Anchor(badge, c, c, new UnityEngine.Vector2(0f, GrenadeIndicatorLook.GlyphRadius),
                    new UnityEngine.Vector2(size, size));
                var discImage = hud.CreateImage(badge, "Disc", disc);
                UiSprites.Apply(discImage, UiSprites.Circle);
                discImage.type = UnityEngine.UI.Image.Type.Simple;
                HudRoot.Stretch(discImage.rectTransform);

                var glyphObject = new UnityEngine.GameObject("Glyph", typeof(UnityEngine.RectTransform));
                glyphObject.transform.SetParent(badge, false);
                var icon = glyphObject.AddComponent<BlockText>();
                icon.SetIcon(BlockIcon.Grenade);
                icon.Cell = BlockStyle.Micro;
                icon.Swatch = BlockSwatch.From(BlockStyle.Text);
                icon.OnWorld = false;
                icon.Alignment = UnityEngine.TextAnchor.MiddleCenter;
                HudRoot.Anchor(icon.rectTransform, c, c, UnityEngine.Vector2.zero, new UnityEngine.Vector2(glyph, glyph));
                icon.rectTransform.localScale = new UnityEngine.Vector3(GrenadeIndicatorLook.GlyphCellScale, GrenadeIndicatorLook.GlyphCellScale, 1f);

                var arrow = hud.CreateGroup(group, "Arrow");
                HudRoot.Anchor(arrow, c, c, new UnityEngine.Vector2(0f, GrenadeIndicatorLook.ChevronRadius), UnityEngine.Vector2.zero);

                // The dark rim behind the red arms, so they read against any
                // background. Rotations mirror the red pair exactly; sizes are
                // FitOutlines' job because the rim is stated in screen pixels.
                _outlines[k * 2] = MakeArm(hud, arrow, "Outline L",
                    -arm, -armAngle, ink, armSize);
                _outlines[k * 2 + 1] = MakeArm(hud, arrow, "Outline R",
                    arm, armAngle, ink, armSize);
                MakeArm(hud, arrow, "Arm L", -arm, -armAngle, hud.ColorDanger, armSize);
                MakeArm(hud, arrow, "Arm R", arm, armAngle, hud.ColorDanger, armSize);

                var fade = group.gameObject.AddComponent<UnityEngine.CanvasGroup>();
                fade.alpha = 0f; fade.interactable = false; fade.blocksRaycasts = false;
                group.gameObject.SetActive(false);

                _groups[k] = group; _fades[k] = fade; _badges[k] = badge; _arrows[k] = arrow; _scales[k] = 1f;
            }
            _built = true;
            FitOutlines();
        }

        /// <summary>
        /// Sizes the dark rim at a fixed screen-pixel overhang, through
        /// <see cref="GrenadeIndicatorLook.OutlineRef"/>; recomputed only when the
        /// canvas scale moves.
        /// </summary>
        void FitOutlines()
        {
            float cs = _hud != null && _hud.Canvas != null ? _hud.Canvas.scaleFactor : 1f;
            if (cs == _outlineFor) return;
            _outlineFor = cs;
            float os = GrenadeIndicatorLook.OutlineRef(cs);
            var sz = new UnityEngine.Vector2(GrenadeIndicatorLook.ArmWidth + 2f * os,
                GrenadeIndicatorLook.ArmLength + 2f * os);
            for (int i = 0; i < Max * 2; i++)
                if (_outlines[i] != null) _outlines[i].sizeDelta = sz;
        }

        /// <summary>
        /// One chevron arm: a coloured bar at <paramref name="x"/> across the arrow,
        /// turned <paramref name="zDegrees"/>.
        /// </summary>
        static UnityEngine.RectTransform MakeArm(HudRoot hud, UnityEngine.RectTransform arrow, string name, float x, float zDegrees, UnityEngine.Color colour, UnityEngine.Vector2 size)
        {
            var c = new UnityEngine.Vector2(0.5f, 0.5f);
            var p = hud.CreateImage(arrow, name, colour);
            var pr = p.GetComponent<UnityEngine.RectTransform>();
            HudRoot.Anchor(pr, c, c, new UnityEngine.Vector2(x, 0f), size);
            pr.localEulerAngles = new UnityEngine.Vector3(0f, 0f, zDegrees);
            return pr;
        }
    }
}
