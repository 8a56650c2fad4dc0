/*
 * Draws up to eight pooled teammate markers, each a rotated-square diamond with a name label above
 * it, over living teammates that are in range and on screen. Attach, run when the HUD is built,
 * adds this component to the runner and builds the pool once. Each LateUpdate decides whether
 * markers are on at all, then Gather refills the candidate buffers, the round-robin sight tracker
 * asks a few line-of-sight queries, and Draw sorts by distance, binds candidates to slots, eases
 * alphas and nudges positions clear of the crosshair name box. Slot arrays keep their state across
 * frames, and a change of Sim clears every per-id cache and slot binding.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Order 100 runs this component's LateUpdate after scripts left at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class HudTeammateMarkers : MonoBehaviour
    {
        /// <summary>
        /// Size of the marker pool; the slot arrays use it directly, and the candidate buffers
        /// start at twice this size.
        /// </summary>
        private const int Max = 8;

        /// <summary>
        /// Per-slot UI references filled once by Build, indexed by slot k rather than by gather
        /// index.
        /// </summary>
        private readonly RectTransform[] _roots = new RectTransform[Max];
        private readonly CanvasGroup[] _diamondFades = new CanvasGroup[Max];
        private readonly RectTransform[] _rims = new RectTransform[Max];
        private readonly RectTransform[] _fills = new RectTransform[Max];
        private readonly Image[] _fillImages = new Image[Max];
        private readonly TextMeshProUGUI[] _names = new TextMeshProUGUI[Max];
        private readonly CanvasGroup[] _nameFades = new CanvasGroup[Max];
        /// <summary>
        /// The body and Name reference a slot last rendered; they survive hiding, so a returning
        /// teammate can get its old slot back through SlotFor.
        /// </summary>
        private readonly CombatantState[] _slotBody = new CombatantState[Max];
        private readonly string[] _slotName = new string[Max];
        /// <summary>
        /// Half the label's preferred width, set by Rename and used to widen the marker box when
        /// the crosshair hold is active.
        /// </summary>
        private readonly float[] _nameHalf = new float[Max];
        private readonly float[] _diamondAlpha = new float[Max];
        private readonly float[] _nameAlpha = new float[Max];
        /// <summary>
        /// Build sets this to -1 first, so the following Resize call stores a real size.
        /// </summary>
        private readonly float[] _size = new float[Max];
        private readonly Vector2[] _pos = new Vector2[Max];
        /// <summary>
        /// _shown mirrors the root's active state, _nameOn mirrors the label's, and _used marks
        /// slots claimed during the current Draw pass.
        /// </summary>
        private readonly bool[] _shown = new bool[Max];
        private readonly bool[] _nameOn = new bool[Max];
        private readonly bool[] _used = new bool[Max];
        private bool _built;
        private HudRoot _hud;
        private Material _nameMaterial;
        /// <summary>
        /// A sentinel that no real team matches, so the first LateUpdate with markers on recolours
        /// for the local team.
        /// </summary>
        private int _team = int.MinValue;
        private int _count;
        /// <summary>
        /// Sentinels that make the first FitRims and FitNames calls run; NaN never compares equal,
        /// so the gap check always fails once.
        /// </summary>
        private float _rimFor = -1f;
        private float _gapFor = float.NaN;
        /// <summary>
        /// Parallel candidate buffers indexed 0.._count-1 in gather order; they are not readonly
        /// because GrowBuffers replaces them.
        /// </summary>
        private int[] _ids = new int[Max * 2];
        private CombatantState[] _bodies = new CombatantState[Max * 2];
        private float[] _dist = new float[Max * 2];
        private Vector2[] _local = new Vector2[Max * 2];
        private Vector3[] _feet = new Vector3[Max * 2];
        private float[] _height = new float[Max * 2];
        /// <summary>
        /// Gather indices of the nearest candidates, up to Max of them, in rising distance.
        /// </summary>
        private readonly int[] _order = new int[Max];
        /// <summary>
        /// Receives the ids chosen for sight queries this frame.
        /// </summary>
        private readonly int[] _picks = new int[2];
        private Sim.Sim _sim;
        private readonly TeammateSightRoundRobin _sight = new TeammateSightRoundRobin();
        private readonly CrosshairNameHold _hold = new CrosshairNameHold();

        private readonly HudEnemyName.NameCache _nameCache = new HudEnemyName.NameCache();
        private readonly SightInHand _sightInHand = new SightInHand();

        /// <summary>
        /// A name alpha above this counts as drawn; at or below it the label object is switched
        /// off.
        /// </summary>
        private const float NameDrawnFloor = 0.004f;

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription if this runs more than
        /// once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        /// <summary>
        /// Reuses a marker component already on the runner or adds one; Build returns early if it
        /// has already built.
        /// </summary>
        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            HudTeammateMarkers m = runner.GetComponent<HudTeammateMarkers>();
            if (m == null) m = runner.gameObject.AddComponent<HudTeammateMarkers>();
            m.Build(hud);
        }

        /// <summary>For the probe: built, and how many the last LateUpdate showed.</summary>
        public bool IsBuilt => _built;
        /// <summary>
        /// Counts only the picks that matched a current candidate, including ones treated as clear
        /// because no collision world was found.
        /// </summary>
        public int LastSightQueries { get; private set; }
        public int ShownCount { get; private set; }

        /// <summary>Which slot shows this body, or -1.</summary>
        public int SlotOf(CombatantState body)
        {
            // The match is by reference and considers only slots that are shown.
            if (body == null) return -1;
            for (int k = 0; k < Max; k++)
                if (_shown[k] && ReferenceEquals(_slotBody[k], body)) return k;
            return -1;
        }

        /// <summary>
        /// Alpha accessors return 0 for hidden slots, while size and position return the stored
        /// value even when the slot is hidden.
        /// </summary>
        public float DiamondAlphaOf(int k) => k >= 0 && k < Max && _shown[k] ? _diamondAlpha[k] : 0f;
        public float NameAlphaOf(int k) => k >= 0 && k < Max && _shown[k] && _nameOn[k] ? _nameAlpha[k] : 0f;
        public bool NameDrawn(int k) => k >= 0 && k < Max && _shown[k] && _nameOn[k] && _names[k].gameObject.activeSelf;
        public float DiamondSizeOf(int k) => k >= 0 && k < Max ? _size[k] : 0f;
        public Vector2 PositionOf(int k) => k >= 0 && k < Max ? _pos[k] : Vector2.zero;
        public Material NameMaterial => _nameMaterial;
        public TextMeshProUGUI NameText(int k) => k >= 0 && k < Max ? _names[k] : null;

        /// <summary>The crosshair-name letterbox for a half-width, as canvas y (Up positive).</summary>
        public static void CrosshairNameBox(float halfWidth, out float left, out float right,
            out float bottom, out float top)
        {
            float gap = TeammateMarkerTuning.StepGap;
            // A halfWidth that is zero, negative or NaN falls back to 240; the negated comparison
            // also catches NaN.
            if (!(halfWidth > 0f)) halfWidth = 240f;
            // The box is wider than the name by StepGap on each side, so halfWidth 100 gives left
            // -100-gap and right 100+gap.
            left = -halfWidth - gap;
            right = halfWidth + gap;
            HudBand band = HudLanes.Band(HudLanes.Lane.TeammateName);
            // The lane band is measured downward, so negating converts it to canvas y with up
            // positive.
            float nameTop = -band.Top;
            float nameBottom = -band.Bottom;
            const float slateBottom = -61f;
            const float slateTop = -82f;
            // The box always covers at least -82..-61; a band of -70..-90 gives top -61 and bottom
            // -90.
            top = nameTop > slateBottom ? nameTop : slateBottom;
            bottom = nameBottom < slateTop ? nameBottom : slateTop;
        }

        private void LateUpdate()
        {
            // Builds lazily if Attach never ran; Build can still bail when the centre layer is
            // missing.
            if (!_built)
            {
                if (HudRoot.Instance == null) return;
                Build(HudRoot.Instance);
                if (!_built) return;
            }
            LastSightQueries = 0;

            GameRunner runner = GameRunner.Instance;
            Sim.Sim sim = runner != null ? runner.Sim : null;
            // Ids and cached names belong to a Sim, so a new or missing Sim drops the sight
            // history, the hold, the name cache and the slot bindings.
            if (sim != _sim) { _sim = sim; _sight.Reset(); _hold.Reset(); _nameCache.Clear(); for (int i = 0; i < Max; i++) { _slotBody[i] = null; _slotName[i] = null; } HideAll(); }

            CombatantState me = runner != null ? runner.LocalPlayer : null;
            Camera cam = runner != null && runner.PlayerCamera != null ? runner.PlayerCamera.Cam : null;
            GameConfig cfg = runner != null ? runner.Config : null;

            bool modeHasTeams = sim != null && Sim.ModeRules.For(sim.Match.Mode).HasTeams;
            bool alive = me != null && me.Alive && me.Present;
            bool haveTeam = me != null && me.Team >= 0;
            bool killcam = HudEnemyName.KillcamShowing();
            bool ended = sim != null && sim.MatchEnabled && sim.Match.Ended;
            bool scoped = false;
            // The weapon and scope lookup runs only when markers could otherwise show.
            if (alive && modeHasTeams && haveTeam && sim != null)
            {
                WeaponDef aimedDef = me.Def(sim.Config, me.CurrentSlot);
                scoped = HudEnemyName.Scoped(aimedDef, _sightInHand.For(runner, me), me.AdsBlend, me.Phase);
            }
            bool should = TeammateMarkerRules.MarkersOn(modeHasTeams, haveTeam, alive, killcam,
                ended, scoped, HudPreviews.Holding);
            // When markers are off, the sight tracker is told to keep no ids.
            if (!should || cam == null || cfg == null)
            {
                HideAll();
                _sight.KeepOnly(null, 0);
                return;
            }

            // The order matters: KeepOnly and AskSightLines read the ids Gather just wrote, and
            // Draw reads the sight results recorded this frame.
            if (me.Team != _team) Recolour(me.Team);
            Gather(runner, sim, me, cam, cfg);
            _sight.KeepOnly(_ids, _count);
            AskSightLines(sim, cam.transform.position);
            Draw(cfg, Time.unscaledDeltaTime);
        }

        private void Gather(GameRunner runner, Sim.Sim sim, CombatantState me, Camera cam, GameConfig cfg)
        {
            // Rebuilt from scratch each frame.
            _count = 0;
            Vector3 eye = cam.transform.position;
            Vector2 size = CanvasExtent(cam);
            IReadOnlyList<CombatantView> views = runner.Views;
            List<CombatantState> combatants = sim.Combatants;
            for (int i = 0; i < combatants.Count; i++)
            {
                CombatantState c = combatants[i];
                if (c == null) continue;
                // Dead or absent combatants are forgotten by the sight tracker, so their earlier
                // result does not carry over.
                if (!c.Alive || !c.Present) { _sight.Forget(c.Id); continue; }
                if (!TeammateMarkerRules.IsMarked(true, me, c)) continue;

                // Uses the view's transform when a view exists at index Id, and otherwise the
                // converted simulation position.
                Vector3 feet = views != null && c.Id >= 0 && c.Id < views.Count && views[c.Id] != null
                    ? views[c.Id].transform.position
                    : SimConv.ToUnity(c.Position);
                float height = c.Height(cfg);
                Vector3 head = feet + new Vector3(0f, height, 0f);
                // Distance is measured from the camera to the top of the head, not to the feet.
                float distance = Vector3.Distance(eye, head);
                if (!TeammateMarkerRules.InRange(distance)) continue;

                // The marker is anchored HeadClearance above the head before it is projected.
                Vector3 anchor = head + new Vector3(0f, TeammateMarkerTuning.HeadClearance, 0f);
                Vector3 vp = cam.WorldToViewportPoint(anchor);
                if (!TeammateMarkerRules.OnScreen(vp.x, vp.y, vp.z)) continue;

                // Growth means Gather itself caps nothing; Draw keeps only the nearest Max.
                if (_count >= _ids.Length) GrowBuffers();
                _ids[_count] = c.Id;
                _bodies[_count] = c;
                _dist[_count] = distance;
                // Viewport 0..1 coordinates are turned into canvas-local coordinates using the
                // canvas size.
                _local[_count] = new Vector2(TeammateMarkerRules.ViewportToLocal(vp.x, size.x),
                    TeammateMarkerRules.ViewportToLocal(vp.y, size.y));
                _feet[_count] = feet;
                _height[_count] = height;
                _count++;
            }
        }

        private Vector2 CanvasExtent(Camera cam)
        {
            // Uses the HUD's stamped canvas size when both sides are positive, and otherwise
            // derives one from the camera's pixel size at scale 1.
            Vector2 stamped = _hud != null ? _hud.CanvasSize : Vector2.zero;
            if (stamped.x > 0f && stamped.y > 0f) return stamped;
            return HudLanes.CanvasSize(cam.pixelWidth, cam.pixelHeight, 1f);
        }

        private void AskSightLines(Sim.Sim sim, Vector3 eye)
        {
            int picks = _sight.Pick(_ids, _count, _picks);
            CollisionWorld world = HudDeathCard.DrawnWorld(sim.Map);
            System.Numerics.Vector3 eyeSim = SimConv.ToSim(eye);
            for (int p = 0; p < picks; p++)
            {
                int id = _picks[p];
                int index = IndexOf(id);
                // A picked id that is no longer a candidate is skipped and not counted.
                if (index < 0) continue;
                // The ray aims at 92% of body height, just under the top of the head.
                Vector3 head = _feet[index] + new Vector3(0f, _height[index] * 0.92f, 0f);
                // With no collision world, the line counts as clear.
                bool clear = world == null || world.HasLineOfSight(eyeSim, SimConv.ToSim(head));
                LastSightQueries++;
                _sight.Record(id, clear);
            }
        }

        private int IndexOf(int id)
        {
            for (int i = 0; i < _count; i++) if (_ids[i] == id) return i;
            return -1;
        }

        private void Draw(GameConfig cfg, float dt)
        {
            // Insertion sort that keeps only the nearest Max. With eight already held and a nearer
            // candidate, `at` lands below 8, the shift starts at index 7 and drops the farthest. A
            // candidate farther than all eight hits at>=Max and is skipped. Strict > keeps equal
            // distances in gather order.
            int ordered = 0;
            for (int i = 0; i < _count; i++)
            {
                float dist = _dist[i];
                int at = ordered;
                while (at > 0 && _dist[_order[at - 1]] > dist) at--;
                if (at >= Max) continue;
                for (int k = ordered < Max ? ordered : Max - 1; k > at; k--) _order[k] = _order[k - 1];
                _order[at] = i;
                if (ordered < Max) ordered++;
            }

            for (int k = 0; k < Max; k++) _used[k] = false;
            bool hardcore = HudHardcore.IsHardcore(cfg);
            int overCrosshairId = HudEnemyName.CurrentTargetId;
            float fade = UiMotion.FadeSeconds(TeammateMarkerTuning.FadeSeconds);
            // Reduced or instant motion turns off the animated step of the crosshair hold.
            float step = UiMotion.Instant || UiMotion.Reduced ? 0f : TeammateMarkerTuning.StepSeconds;
            float canvasScale = _hud.Canvas != null ? _hud.Canvas.scaleFactor : 1f;
            // Both calls return at once unless the canvas scale or the name gap changed.
            FitRims(canvasScale);
            FitNames();

            float boxLeft = 0f, boxRight = 0f, boxBottom = 0f, boxTop = 0f;
            bool overCrosshair = overCrosshairId >= 0;
            // The box is computed only when a crosshair target exists; otherwise the hold ticks
            // with a zero box.
            if (overCrosshair)
                CrosshairNameBox(HudEnemyName.CurrentNameHalfWidth, out boxLeft, out boxRight, out boxBottom, out boxTop);
            // ShownCount still holds last frame's count here, so the step animates only if markers
            // were already visible.
            _hold.Tick(overCrosshair, boxLeft, boxRight, boxBottom, boxTop, dt,
                ShownCount > 0 ? step : 0f);

            int used = 0;
            for (int r = 0; r < ordered; r++)
            {
                int i = _order[r];
                CombatantState body = _bodies[i];
                int slot = SlotFor(body);
                if (slot < 0) continue;
                _used[slot] = true;
                used++;

                bool known = _sight.IsKnown(body.Id);
                bool clear = _sight.IsClear(body.Id);
                float dist = _dist[i];
                // A newly shown slot starts from zero alpha so it fades in.
                if (!_shown[slot]) { _diamondAlpha[slot] = 0f; _nameAlpha[slot] = 0f; Show(slot, true); }
                // Names are compared by reference, so a new string with the same text still
                // triggers a rename.
                if (!ReferenceEquals(body.Name, _slotName[slot]) || !ReferenceEquals(_slotBody[slot], body)) Rename(slot, body);

                _diamondAlpha[slot] = TeammateMarkerRules.Approach(_diamondAlpha[slot],
                    TeammateMarkerRules.DiamondTarget(dist, known, clear), dt, fade);
                _nameAlpha[slot] = TeammateMarkerRules.Approach(_nameAlpha[slot],
                    TeammateMarkerRules.NameTarget(dist, clear, hardcore, body.Id == overCrosshairId), dt, fade);

                float size = TeammateMarkerRules.DiamondSize(dist);
                // Resize runs only on a change, since it also moves the rim and the label.
                if (size != _size[slot]) Resize(slot, size);

                Vector2 pos = _local[i];
                float reach = size * 0.5f;
                bool nameIsOn = _nameAlpha[slot] > NameDrawnFloor;
                // While the hold is active, the marker's box spans the wider of the half name
                // width and the half diamond size. It reaches from the diamond's bottom to the
                // name top plus a 22-unit margin, or to the diamond top when the name is off, and
                // StepFor returns the vertical offset to add.
                if (_hold.Hold > 0f)
                {
                    const float marginOfReadability = 22f;
                    float half = nameIsOn && _nameHalf[slot] > reach ? _nameHalf[slot] : reach;
                    float nameH = nameIsOn ? pos.y + reach + TeammateMarkerTuning.NameGap + marginOfReadability : pos.y + reach;
                    pos.y += _hold.StepFor(pos.x - half, pos.x + half, pos.y - reach, nameH,
                        TeammateMarkerTuning.StepGap);
                }
                // Snapping happens after the hold offset, so the final position sits on the canvas
                // pixel grid.
                pos.x = TeammateMarkerRules.Snap(pos.x, canvasScale);
                pos.y = TeammateMarkerRules.Snap(pos.y, canvasScale);
                // The RectTransform is written only when the snapped position changes.
                if (pos != _pos[slot]) { _pos[slot] = pos; _roots[slot].anchoredPosition = pos; }

                if (_diamondFades[slot].alpha != _diamondAlpha[slot]) _diamondFades[slot].alpha = _diamondAlpha[slot];
                SetNameOn(slot, nameIsOn);
                if (nameIsOn && _nameFades[slot].alpha != _nameAlpha[slot]) _nameFades[slot].alpha = _nameAlpha[slot];
            }

            // Slots not claimed this pass are hidden, which also zeroes their alphas.
            for (int k = 0; k < Max; k++) if (!_used[k] && _shown[k]) Show(k, false);
            ShownCount = used;
        }

        private int SlotFor(CombatantState body)
        {
            // Prefers the slot already bound to this body, then a hidden slot never bound, then
            // any hidden slot, replacing its old binding; a slot shown for another body is never
            // taken.
            for (int k = 0; k < Max; k++) if (!_used[k] && ReferenceEquals(_slotBody[k], body)) return k;
            for (int k = 0; k < Max; k++) if (!_used[k] && !_shown[k] && _slotBody[k] == null) return k;
            for (int k = 0; k < Max; k++) if (!_used[k] && !_shown[k]) return k;
            return -1;
        }

        private void Rename(int k, CombatantState body)
        {
            _slotBody[k] = body;
            _slotName[k] = body.Name;
            string trimmed = _nameCache.DisplayFor(body);
            _names[k].SetText(trimmed);
            // Width comes from TextMeshPro's preferred size; empty text measures as 0.
            float preferred = string.IsNullOrEmpty(trimmed) ? 0f : _names[k].GetPreferredValues(trimmed).x;
            // An infinite or non-positive width gives a half width of 0.
            _nameHalf[k] = preferred > 0f && !float.IsInfinity(preferred) ? preferred * 0.5f : 0f;
        }

        private void Resize(int k, float size)
        {
            _size[k] = size;
            float side = TeammateMarkerRules.SquareSide(size);
            _fills[k].sizeDelta = new Vector2(side, side);
            // Before FitRims has stored a positive scale, the rim defaults to 1; the rim square is
            // side + 2×rim, so it frames the fill by rim on each side.
            float rim = _rimFor > 0f ? TeammateMarkerRules.RimRef(_rimFor) : 1f;
            _rims[k].sizeDelta = new Vector2(side + 2f * rim, side + 2f * rim);
            PlaceName(k);
        }

        private void PlaceName(int k)
        {
            // The initial size of -1 is clamped to 0; the label's bottom pivot sits half the
            // diamond above the centre plus NameGap.
            float size = _size[k] > 0f ? _size[k] : 0f;
            _names[k].rectTransform.anchoredPosition
                = new Vector2(0f, size * 0.5f + TeammateMarkerTuning.NameGap);
        }

        private void FitNames()
        {
            float gap = TeammateMarkerTuning.NameGap;
            if (gap == _gapFor) return;
            _gapFor = gap;
            for (int k = 0; k < Max; k++) PlaceName(k);
        }

        private void FitRims(float scale)
        {
            // A scale change resizes every rim, hidden slots included, from each slot's stored
            // size.
            if (scale == _rimFor) return;
            _rimFor = scale;
            float rim = TeammateMarkerRules.RimRef(scale);
            for (int k = 0; k < Max; k++)
            {
                float side = TeammateMarkerRules.SquareSide(_size[k]);
                _rims[k].sizeDelta = new Vector2(side + 2f * rim, side + 2f * rim);
            }
        }

        private void SetNameOn(int k, bool on)
        {
            if (on == _nameOn[k]) return;
            _nameOn[k] = on;
            _names[k].gameObject.SetActive(on);
            // Turning the label off zeroes its fade so it cannot flash an old alpha when it
            // returns; Draw sets the alpha after switching it on.
            if (!on) _nameFades[k].alpha = 0f;
        }

        private void Show(int k, bool on)
        {
            if (on == _shown[k]) return;
            _shown[k] = on;
            _roots[k].gameObject.SetActive(on);
            // Hiding clears both alphas and the label, so the next Show starts from a fade-in.
            if (!on) { _diamondAlpha[k] = 0f; _nameAlpha[k] = 0f; _diamondFades[k].alpha = 0f; SetNameOn(k, false); }
        }

        private void HideAll()
        {
            // Before Build the UI arrays hold nulls, so nothing is touched.
            if (!_built) return;
            for (int k = 0; k < Max; k++) Show(k, false);
            ShownCount = 0;
            _hold.Reset();
        }

        private void GrowBuffers()
        {
            // Doubles all six candidate buffers together so they stay parallel; Array.Resize keeps
            // the existing entries.
            int newSize = _ids.Length * 2;
            Array.Resize(ref _ids, newSize);
            Array.Resize(ref _bodies, newSize);
            Array.Resize(ref _dist, newSize);
            Array.Resize(ref _local, newSize);
            Array.Resize(ref _feet, newSize);
            Array.Resize(ref _height, newSize);
        }

        private void Recolour(int team)
        {
            _team = team;
            Color fill = HudContrast.TeamText(team);
            Color text = HudEnemyName.TeammateFill(team);
            for (int k = 0; k < Max; k++)
            {
                _fillImages[k].color = fill;
                _names[k].color = text;
            }
            // The outline is on the shared copy, so one call recolours all the labels.
            if (_nameMaterial != null && _nameMaterial.HasProperty(ShaderUtilities.ID_OutlineColor))
                _nameMaterial.SetColor(ShaderUtilities.ID_OutlineColor, HudEnemyName.TeammateOutline(team));
        }

        public void Build(HudRoot hud)
        {
            // Does nothing once built, and needs the centre layer to exist.
            if (_built || hud == null || hud.Layer(HudLayer.Center) == null) return;
            _hud = hud;
            RectTransform parent = hud.Layer(HudLayer.Center);
            Vector2 centre = new Vector2(0.5f, 0.5f);

            Color black = BlockStyle.Ink;
            black.a = 0.85f;
            Color team = HudContrast.TeamText(0);

            for (int k = 0; k < Max; k++)
            {
                RectTransform root = hud.CreateGroup(parent, "Teammate Marker " + k);
                HudRoot.Anchor(root, centre, centre, Vector2.zero, Vector2.zero);

                RectTransform diamond = hud.CreateGroup(root, "Diamond");
                HudRoot.Anchor(diamond, centre, centre, Vector2.zero, Vector2.zero);
                // Rotating 45° turns the square images into a diamond.
                diamond.localEulerAngles = new Vector3(0f, 0f, 45f);

                // The rim is created before the fill, so the fill draws on top of it as the later
                // sibling.
                Image rim = hud.CreateImage(diamond, "Rim", black);
                HudRoot.Anchor(rim.rectTransform, centre, centre, Vector2.zero, Vector2.zero);
                Image fill = hud.CreateImage(diamond, "Fill", team);
                HudRoot.Anchor(fill.rectTransform, centre, centre, Vector2.zero, Vector2.zero);

                // The CanvasGroup fades the rim and fill together and is set so it does not block
                // raycasts.
                CanvasGroup diamondFade = diamond.gameObject.AddComponent<CanvasGroup>();
                diamondFade.alpha = 0f;
                diamondFade.interactable = false;
                diamondFade.blocksRaycasts = false;

                TextMeshProUGUI name = hud.CreateText(root, "Name", 18f,
                    TextAlignmentOptions.Bottom, UiTheme.Text, "");
                // Rich text is off, so names show their tags literally.
                name.richText = false;
                name.fontStyle = FontStyles.Bold;
                name.characterSpacing = 1f;
                // The bottom-centre pivot makes anchoredPosition the label's bottom edge, which
                // PlaceName relies on.
                HudRoot.Anchor(name.rectTransform, centre, centre, new Vector2(0.5f, 0f), Vector2.zero,
                    new Vector2(320f, 22f));
                CanvasGroup nameFade = name.gameObject.AddComponent<CanvasGroup>();
                nameFade.alpha = 0f;
                nameFade.interactable = false;
                nameFade.blocksRaycasts = false;

                name.gameObject.SetActive(false);
                root.gameObject.SetActive(false);
                _roots[k] = root;
                _rims[k] = rim.rectTransform;
                _fills[k] = fill.rectTransform;
                _fillImages[k] = fill;
                _diamondFades[k] = diamondFade;
                _names[k] = name;
                _nameFades[k] = nameFade;
                _size[k] = -1f;
            }
            BuildNameMaterial();
            // Set before the sizing calls below; Resize and FitRims read the arrays filled above.
            _built = true;
            for (int k = 0; k < Max; k++) Resize(k, TeammateMarkerTuning.DiamondSize);
            FitRims(hud.Canvas != null ? hud.Canvas.scaleFactor : 1f);
            Recolour(0);
            // Recolour(0) gives starting colours and stores team 0, so the sentinel is restored to
            // make the first LateUpdate recolour for the real team.
            _team = int.MinValue;
        }

        private void BuildNameMaterial()
        {
            Material shared = _names[0] != null ? _names[0].fontSharedMaterial : null;
            if (shared == null) return;
            // A copy of the font's shared material, so these outline settings reach only these
            // labels; each property is set only if the shader has it.
            _nameMaterial = new Material(shared) { name = "Teammate Names (shared)" };
            if (_nameMaterial.HasProperty(ShaderUtilities.ID_OutlineWidth))
                _nameMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.22f);
            if (_nameMaterial.HasProperty(ShaderUtilities.ID_OutlineColor))
                _nameMaterial.SetColor(ShaderUtilities.ID_OutlineColor, HudEnemyName.TeammateOutline(0));
            if (_nameMaterial.HasProperty(ShaderUtilities.ID_FaceDilate))
                _nameMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, 0.32f);
            for (int k = 0; k < Max; k++)
            {
                _names[k].fontSharedMaterial = _nameMaterial;
                // Recomputes mesh padding so the wider outline and dilation are not clipped.
                _names[k].UpdateMeshPadding();
            }
        }

        private void OnDestroy()
        {
            if (_nameMaterial != null)
            {
                // Destroy is used in play mode and DestroyImmediate otherwise.
                if (Application.isPlaying) Destroy(_nameMaterial);
                else DestroyImmediate(_nameMaterial);
                _nameMaterial = null;
            }
        }
    }
}
