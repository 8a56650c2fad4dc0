/*
 * Shows the name of the teammate under the local player's crosshair as a centred HUD label. Each
 * frame Update gathers the viewer's state and runs Decide once with placeholder target values, so
 * gates that don't depend on a body can hide the label before any ray work. Only if that passes
 * does it cast the aim ray through FindTarget against every combatant's scaled hitboxes, test
 * world occlusion, and call Decide again with the real hit. Draw rewrites text, colours and the
 * cached width only when the target, its name string or the show kind changes. It publishes
 * CurrentTargetId and CurrentNameHalfWidth as static state, and clears its caches whenever the
 * runner holds a new Sim instance.
 */
using System;
using System.Collections.Generic;
using Vector3 = System.Numerics.Vector3;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Name the player your crosshair is already on. Teammates only.
    /// </summary>
    public sealed class HudEnemyName : MonoBehaviour
    {
        /// <summary>
        /// Global switch fed to Decide as its enabled gate on every frame.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Length of the crosshair ray given to FindTarget, and the upper bound of Decide's range
        /// check.
        /// </summary>
        public const float MaxDistance = 60f;
        /// <summary>
        /// Added to every hitbox half-extent on each axis, so a ray just grazing a body still picks
        /// it; a half-width of 0.2 becomes 0.25.
        /// </summary>
        public const float EdgeSlack = 0.05f;
        public const float NameY = -61f;
        public const float NameFontSize = 21f;
        public const float NameWidth = 480f;
        public const float NameHeight = 21f;
        public const float KillConfirmBottomY = 34f;
        public const float PopupPeakTopY = -88f;

        public const float NameOutline = 0.35f;
        public const float HudFaceDilate = 0.1f;
        public const float NameFaceDilate = 0.45f;
        public const float RimDarkness = 0.35f;
        public const float TeammateFillLift = 0.75f;

        /// <summary>
        /// Stays -1 unless a teammate's name is on screen; only Draw and OnDisable write it.
        /// </summary>
        public static int CurrentTargetId { get; private set; } = -1;
        /// <summary>
        /// Half the rendered label width for the shown teammate, or 0 when nothing is shown.
        /// </summary>
        public static float CurrentNameHalfWidth { get; private set; }

        public static Color EnemyFill => UiTheme.Text;

        public static Color EnemyOutline
        {
            // Scaling by RimDarkness darkens alpha as well, so alpha is set back to 1 afterwards.
            get { var c = UiTheme.Danger * RimDarkness; c.a = 1f; return c; }
        }

        public static Color TeammateFill(int team)
        {
            // Team indices other than 0 and 1 fall back to the plain text colour.
            if (team != 0 && team != 1) return UiTheme.Text;
            // Moves 75% toward white, so a pure red team colour (1,0,0) becomes (1,0.75,0.75).
            var fill = Color.Lerp(Palette.Team(team), Color.white, TeammateFillLift);
            fill.a = 1f;
            return fill;
        }

        public static Color TeammateOutline(int team)
        {
            // Unknown teams start from a fixed grey before the same darkening.
            var source = (team == 0 || team == 1) ? Palette.Team(team) : new Color(0.3f, 0.3f, 0.3f, 1f);
            source *= RimDarkness;
            source.a = 1f;
            return source;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // The component check stops a second label being added if the runner already carries
            // one.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<HudEnemyName>() == null)
                    r.gameObject.AddComponent<HudEnemyName>();
            };
        }

        /// <summary>
        /// Overload for callers without a scope state; scoped is passed as false.
        /// </summary>
        public static EnemyNameShow Decide(
            bool enabled, bool photo, bool viewerAlive, bool inKillcam, bool matchOver,
            bool targetFound, float distance, bool sightClear, bool hasName, bool teammate)
            => Decide(enabled, photo, viewerAlive, inKillcam, matchOver, false,
                      targetFound, distance, sightClear, hasName, teammate);

        public static EnemyNameShow Decide(
            bool enabled, bool photo, bool viewerAlive, bool inKillcam, bool matchOver, bool scoped,
            bool targetFound, float distance, bool sightClear, bool hasName, bool teammate)
        {
            // Gates that don't involve a body come first, then target, range, line of sight and
            // team. Every non-teammate ends hidden, so Teammate is the only visible result.
            if (!enabled || photo || !viewerAlive || inKillcam || matchOver || scoped) return EnemyNameShow.Hidden;
            if (!targetFound || !hasName) return EnemyNameShow.Hidden;
            // The negated comparisons also reject a NaN distance.
            if (!(distance >= 0f) || !(distance <= MaxDistance)) return EnemyNameShow.Hidden;
            if (!sightClear) return EnemyNameShow.Hidden;
            if (!teammate) return EnemyNameShow.Hidden;
            return EnemyNameShow.Teammate;
        }

        public static bool IsTeammate(bool teamMode, CombatantState viewer, CombatantState target)
            => teamMode && Damage.AreTeammates(viewer, target);

        /// <summary>
        /// Counts as scoped only once the aim-down-sights blend passes 0.85.
        /// </summary>
        public static bool Scoped(bool heldHasScope, float adsBlend) => heldHasScope && adsBlend > 0.85f;

        public static bool Scoped(WeaponDef held, SightKind sight, float adsBlend, WeaponPhase phase)
            => HudPanels.ScopeUp(held, sight, adsBlend, phase);

        public static bool KillcamShowing()
        {
            if (KillcamDirector.IsReplaying) return true;
            var kd = KillcamDirector.Instance;
            // Post-roll counts as killcam too, so the label stays hidden until the killcam fully
            // ends.
            return kd != null && (kd.State == KillcamDirector.Phase.PostRoll
                                   || kd.State == KillcamDirector.Phase.Replaying);
        }

        // ── CROSSHAIR RAY ──

        public static bool FindTarget(List<CombatantState> bodies, CombatantState viewer,
                                       GameConfig cfg, int tick,
                                       Vector3 origin, Vector3 dir, float maxDist,
                                       out CombatantState target, out float distance)
        {
            target = null;
            // Starts at maxDist and shrinks to each closer hit, so a later box only wins if it is
            // nearer.
            distance = maxDist;
            if (bodies == null || cfg == null) return false;
            bool found = false;
            float t = 0f;
            Vector3 normal = default;
            for (int b = 0; b < bodies.Count; b++)
            {
                var c = bodies[b];
                // Skips empty slots, the viewer's own body and non-targetable bodies.
                if (c == null || c == viewer || !c.Targetable) continue;
                var p = Hitboxes.PoseOf(c, cfg, tick);
                // A sphere of radius 1.4 around a point 0.9 × HeightScale above the feet cheaply
                // rejects bodies far from the ray before the per-box tests.
                var centre = p.Feet + new Vector3(0f, 0.9f * p.HeightScale, 0f);
                if (!NearRay(origin, dir, centre, 1.4f, distance)) continue;
                for (int ob = 0; ob < Hitboxes.Count; ob++)
                {
                    var lc = Hitboxes.LocalCenter(ob);
                    var lh = Hitboxes.LocalHalf(ob);
                    // Only the vertical part of the local centre follows HeightScale; the box is
                    // then rotated by the body's yaw and placed at its feet.
                    var scaled = new Vector3(lc.X, lc.Y * p.HeightScale, lc.Z);
                    var abox = new Box
                    {
                        Center = SimMath.RotateY(scaled, p.Yaw) + p.Feet,
                        Half = new Vector3(lh.X + EdgeSlack, lh.Y * p.HeightScale + EdgeSlack, lh.Z + EdgeSlack),
                        YawDeg = p.Yaw,
                        Kind = BoxKind.Solid,
                    };
                    // Requiring t below the current distance keeps only the nearest hit across all
                    // bodies and boxes.
                    if (CollisionWorld.RayBox(in abox, origin, dir, distance, out t, out normal) && t < distance)
                    {
                        distance = t;
                        target = c;
                        found = true;
                    }
                }
            }
            return found;
        }

        private static bool NearRay(Vector3 origin, Vector3 dir, Vector3 centre, float radius, float maxDist)
        {
            // Projects the centre onto the ray; a point more than radius behind the origin or past
            // maxDist + radius is rejected before the perpendicular distance test.
            float along = Vector3.Dot(centre - origin, dir);
            if (along < -radius || along > maxDist + radius) return false;
            var closest = origin + dir * along;
            return Vector3.DistanceSquared(closest, centre) <= radius * radius;
        }

        // ── BEHAVIOUR ──

        private bool _built;
        private TextMeshProUGUI _text;

        private Color _enemyColor = Color.red;

        /// <summary>
        /// These four fields record what was last drawn, so Draw can skip text and colour work when
        /// nothing changed.
        /// </summary>
        private CombatantState _shownTarget;
        private string _shownName;
        private EnemyNameShow _shownKind = EnemyNameShow.Hidden;
        private float _shownHalfWidth;

        private readonly NameCache _names = new NameCache();
        /// <summary>
        /// Measured half-widths keyed by the display string, cleared together with the name cache.
        /// </summary>
        private readonly Dictionary<string, float> _halfWidths = new Dictionary<string, float>();
        private readonly SightInHand _sightInHand = new SightInHand();
        /// <summary>
        /// The Sim instance the caches were built for; a different instance triggers a reset in
        /// Update.
        /// </summary>
        private Sim.Sim _namesSim;

        /// <summary>Body-keyed cache of clean upper-case names. A new Sim clears it.</summary>
        public sealed class NameCache
        {
            private sealed class Entry { public string Source; public string Display; }

            private readonly Dictionary<CombatantState, Entry> _byBody = new Dictionary<CombatantState, Entry>();

            public int Count => _byBody.Count;

            public string DisplayFor(CombatantState body)
            {
                if (body == null) return string.Empty;
                // Entries are created on first lookup and only removed by Clear.
                if (!_byBody.TryGetValue(body, out var entry)) { entry = new Entry(); _byBody.Add(body, entry); }
                // The cleaned, upper-cased name is rebuilt whenever the body's Name text differs
                // from the one it was made from.
                if (entry.Display == null || entry.Source != body.Name)
                {
                    entry.Source = body.Name;
                    entry.Display = string.IsNullOrEmpty(body.Name)
                        ? string.Empty : PlayerNameText.Clean(body.Name).ToUpperInvariant();
                }
                return entry.Display;
            }

            public void Clear() => _byBody.Clear();
        }

        private void Update()
        {
            var runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null) return;

            if (!_built)
            {
                // Building waits until the HUD root exists; hardcore settings are applied first,
                // then the label is created once.
                if (HudRoot.Instance == null) return;
                HudHardcore.Apply(runner.Config);
                Build(HudRoot.Instance);
                _built = true;
            }

            var sim = runner.Sim;
            // Compared by reference, so a fresh Sim drops cached names and the shown body, and no
            // reference from the old Sim is kept.
            if (!ReferenceEquals(sim, _namesSim))
            {
                _names.Clear();
                _halfWidths.Clear();
                _namesSim = sim;
                _shownTarget = null;
                _shownName = null;
                _shownKind = EnemyNameShow.Hidden;
            }

            var viewer = runner.LocalPlayer;
            var cam = runner.PlayerCamera != null ? runner.PlayerCamera.Cam : null;
            // Being alive is not enough; the viewer must also be present.
            bool viewerAlive = viewer != null && viewer.Alive && viewer.Present;
            bool killcam = KillcamShowing();
            bool matchOver = sim.MatchEnabled && sim.Match.Ended;
            var held = viewerAlive ? viewer.Def(sim.Config, viewer.CurrentSlot) : null;
            bool scoped = viewerAlive && Scoped(held, _sightInHand.For(runner, viewer), viewer.AdsBlend, viewer.Phase);
            bool teamMode = ModeRules.For(sim.Match.Mode).HasTeams;
            // Team colouring needs a team mode and a viewer team index of zero or above.
            bool hasTeams = viewerAlive && teamMode && viewer.Team >= 0;

            // Every gate that names no body decides here, alone.
            var resting = Decide(Enabled, BenchRunner.PhotoMode, viewerAlive, killcam, matchOver,
                                 scoped, true, 0f, true, true, hasTeams);
            CombatantState target = null;
            // The ray and the occlusion test only run when the body-free gates pass and a camera
            // exists.
            if (resting != EnemyNameShow.Hidden && cam != null)
            {
                var origin = SimConv.ToSim(cam.transform.position);
                // Uses the camera's aim rotation to build the ray direction.
                var dirF = runner.PlayerCamera.AimRotation * UnityEngine.Vector3.forward;
                var dir = SimConv.ToSim(dirF);
                bool found = FindTarget(sim.Combatants, viewer, sim.Config, sim.Tick, origin, dir,
                                        MaxDistance, out target, out float dist);
                // A world hit closer than the body's distance means the name is blocked.
                bool clear = found && !sim.World.Raycast(origin, dir, dist);
                bool teammate = found && IsTeammate(teamMode, viewer, target);
                resting = Decide(Enabled, BenchRunner.PhotoMode, viewerAlive, killcam, matchOver,
                                 scoped, found, dist, clear, found && !string.IsNullOrEmpty(target.Name),
                                 teammate);
            }
            else
            {
                resting = EnemyNameShow.Hidden;
            }

            // The target is passed only when the label is to be shown.
            Draw(resting, resting == EnemyNameShow.Hidden ? null : target);
        }

        private void Build(HudRoot hud)
        {
            var anchorMid = new Vector2(0.5f, 0.5f);
            _enemyColor = EnemyFill;
            _text = hud.CreateText(hud.Layer(HudLayer.Center), "Enemy Name", NameFontSize,
                TextAlignmentOptions.Center, _enemyColor);
            // Rich text is off, so tag-like characters in names print as written.
            _text.richText = false;
            HudContrast.Outline(_text, NameOutline);
            _text.outlineColor = EnemyOutline;
            // This changes the shared font material, so FaceDilate reaches every text using it;
            // mesh padding is refreshed so the thicker glyphs are not clipped.
            var mat = _text.fontSharedMaterial;
            if (mat != null && mat.HasProperty(ShaderUtilities.ID_FaceDilate))
            {
                mat.SetFloat(ShaderUtilities.ID_FaceDilate, NameFaceDilate);
                _text.UpdateMeshPadding();
            }
            // The pivot is at the top centre, so NameY places the label's top edge 61 units below
            // screen centre.
            HudRoot.Anchor(_text.rectTransform, anchorMid, anchorMid, new Vector2(0.5f, 1f),
                new Vector2(0f, NameY), new Vector2(NameWidth, NameHeight));
            // Starts hidden; Draw turns it on.
            _text.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            // Clears the published state so other readers don't keep a stale target after the
            // component is disabled.
            CurrentTargetId = -1;
            CurrentNameHalfWidth = 0f;
        }

        private float HalfWidthOf(string display)
        {
            if (string.IsNullOrEmpty(display)) return 0f;
            if (_halfWidths.TryGetValue(display, out var cached)) return cached;
            var preferred = _text.GetPreferredValues(display).x;
            // Falls back to 240, half of NameWidth, when the measured width is zero, negative or
            // infinite.
            cached = preferred > 0f && !float.IsInfinity(preferred) ? preferred * 0.5f : 240f;
            _halfWidths[display] = cached;
            return cached;
        }

        private void Draw(EnemyNameShow show, CombatantState target)
        {
            // Before Build this is inert.
            if (!_built) return;

            if (show == EnemyNameShow.Hidden || target == null)
            {
                if (_text.gameObject.activeSelf) _text.gameObject.SetActive(false);
                CurrentTargetId = -1;
                CurrentNameHalfWidth = 0f;
                return;
            }

            // The name is compared by reference, so a new string instance refreshes the label even
            // if its text is the same.
            if (!ReferenceEquals(target, _shownTarget) || !ReferenceEquals(target.Name, _shownName)
                || show != _shownKind)
            {
                _shownTarget = target;
                _shownName = target.Name;
                _shownKind = show;
                var display = _names.DisplayFor(target);
                _text.SetText(display);
                _text.color = show == EnemyNameShow.Teammate ? TeammateFill(target.Team) : _enemyColor;
                _text.outlineColor = show == EnemyNameShow.Teammate
                    ? TeammateOutline(target.Team) : EnemyOutline;
                _shownHalfWidth = HalfWidthOf(display);
            }
            if (!_text.gameObject.activeSelf) _text.gameObject.SetActive(true);
            // Only a Teammate result publishes the id and width; any other result publishes -1 and
            // 0.
            CurrentTargetId = show == EnemyNameShow.Teammate ? target.Id : -1;
            CurrentNameHalfWidth = show == EnemyNameShow.Teammate ? _shownHalfWidth : 0f;
        }
    }
}
