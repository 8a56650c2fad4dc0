using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The damage indicator: damage to the local soldier from a known source shows as a wedge on the
    /// centre layer, pointing toward that source, arriving, holding and fading. Four slots, one per
    /// concurrent wedge.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class HudDamageIndicator : MonoBehaviour, IHudPreview
    {
        /// <summary>
        /// The preview's stand-in source key.
        /// </summary>
        public const int PreviewSourceKey = -1;

        private readonly DamageWedgeSet _set = new();

        private GameRunner _runner;
        private RectTransform _root;
        private Slot[] _slots;
        private bool _shown = true;

        public RectTransform Root => _root;

        /// <summary>
        /// The live wedge table.
        /// </summary>
        public DamageWedgeSet Wedges => _set;

        public bool Shown => _shown;

        public string PreviewKey => "damage";

        /// <summary>
        /// Hook into the HUD's build.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        /// <summary>
        /// Build on the centre layer, apply the match setting, bind the tick.
        /// </summary>
        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null)
            {
                return;
            }

            var piece = runner.GetComponent<HudDamageIndicator>();
            if (piece == null)
            {
                piece = runner.gameObject.AddComponent<HudDamageIndicator>();
            }

            piece.Build(hud.Layer(HudLayer.Center));
            // The match's setting decides whether the indicator shows.
            piece.SetShown(ShowsFor(runner.Config));
            piece.Bind(runner);
        }

        /// <summary>
        /// Whether the match's config shows the damage direction.
        /// </summary>
        public static bool ShowsFor(GameConfig cfg)
        {
            return HudHardcore.Shows(HudPiece.DamageDirection, cfg);
        }

        /// <summary>
        /// A watched replay is nobody's fight, so the indicator stays away.
        /// </summary>
        public static bool ShouldShow(bool replaying)
        {
            return !replaying;
        }

        /// <summary>
        /// Off, nothing shows.
        /// </summary>
        public void SetShown(bool shown)
        {
            _shown = shown;
        }

        /// <summary>
        /// The piece's own hierarchy, built once: one container on the centre layer with four wedge
        /// slots. Rebuild-safe.
        /// </summary>
        public void Build(RectTransform centreLayer)
        {
            if (_root != null || centreLayer == null)
            {
                return;
            }

            var go = new GameObject("Damage Direction", typeof(RectTransform));
            go.transform.SetParent(centreLayer, false);
            _root = (RectTransform)go.transform;
            Centre(_root, Vector2.zero);
            // First child, so the rest of the centre layer draws over it.
            _root.SetAsFirstSibling();
            _slots = new Slot[4];
            for (var i = 0; i < _slots.Length; i++)
            {
                _slots[i] = BuildSlot(i);
            }
        }

        private Slot BuildSlot(int i)
        {
            var holder = new GameObject("Damage Wedge " + i, typeof(RectTransform));
            holder.transform.SetParent(_root, false);
            var rt = (RectTransform)holder.transform;
            Centre(rt, Vector2.zero);
            var group = holder.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            var wedgeGo = new GameObject("Wedge", typeof(RectTransform));
            wedgeGo.transform.SetParent(rt, false);
            var wedgeRt = (RectTransform)wedgeGo.transform;
            // The graphic's rect is the chord box of the widest wedge.
            var chord = 2f * (DamageWedgeTuning.RingRadius + DamageWedgeTuning.Thickness)
                * Mathf.Sin(0.5f * DamageWedgeTuning.WideDegrees * Mathf.Deg2Rad);
            Centre(wedgeRt, new Vector2(chord, DamageWedgeTuning.Thickness * 4f));
            // The wedge sits on the ring, one radius up from the slot's centre.
            wedgeRt.anchoredPosition = new Vector2(0f, DamageWedgeTuning.RingRadius);
            var wedge = wedgeGo.AddComponent<DamageWedgeGraphic>();
            wedge.raycastTarget = false;

            holder.SetActive(false);
            return new Slot { Go = holder, Rt = rt, Group = group, WedgeRt = wedgeRt, Wedge = wedge };
        }

        private static void Centre(RectTransform rt, Vector2 size)
        {
            var c = new Vector2(0.5f, 0.5f);
            rt.anchorMin = c;
            rt.anchorMax = c;
            rt.pivot = c;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Bind (and rebind) to the runner.
        /// </summary>
        public void Bind(GameRunner runner)
        {
            if (runner == null || runner == _runner)
            {
                return;
            }

            Unbind();
            _runner = runner;
            _runner.OnTick += OnTick;
        }

        private void Unbind()
        {
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }

            _runner = null;
        }

        private void OnDestroy()
        {
            Unbind();
            if (_root != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_root.gameObject);
                }
                else
                {
                    DestroyImmediate(_root.gameObject);
                }
            }

            _root = null;
        }

        /// <summary>
        /// Take the tick's events for the local seat; nothing while a preview holds the HUD or a replay runs.
        /// </summary>
        private void OnTick(Solrivio.Sim.Sim sim)
        {
            if (HudPreviews.Holding || sim == null)
            {
                return;
            }

            if (KillcamDirector.IsReplaying)
            {
                return;
            }

            var runner = _runner;
            if (runner == null)
            {
                return;
            }

            _set.TakeLocal(sim, runner.LocalPlayer, HudAnim.Now);
        }

        private void Update()
        {
            if (_root == null)
            {
                return;
            }

            if (HudPreviews.Holding)
            {
                return;
            }

            var now = HudAnim.Now;
            if (!ShouldShow(KillcamDirector.IsReplaying))
            {
                // During a replay every wedge is cleared and hidden.
                _set.Clear();
                Render(now, 0f, 0f, 0f);
                return;
            }

            // Expire, then draw from the local player's position and the input's yaw (the body's yaw
            // when there is no input).
            _set.Advance(now);
            var runner = _runner;
            var target = runner != null ? runner.LocalPlayer : null;
            if (target == null)
            {
                Render(now, 0f, 0f, 0f);
                return;
            }

            var yaw = runner.Input != null ? runner.Input.Yaw : target.Yaw;
            Render(now, target.Position.X, target.Position.Z, yaw);
        }

        /// <inheritdoc />
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (_root == null)
            {
                return;
            }

            // The peak and the direction belong to this frame's clock, not the real one.
            const float now = 0f;
            _set.Clear();
            const int key = PreviewSourceKey;
            if (pose.ChipFrom >= 0f && pose.ChipFrom > pose.Health
                && HudHardcore.Shows(HudPiece.DamageDirection, pose.Hardcore))
            {
                // From the composite point on, the wedge shows as fully arrived.
                var arrival = tSeconds >= 10f
                    ? Mathf.Max(0f, DamageWedgeTuning.ArriveSeconds)
                    : Mathf.Max(0f, tSeconds);
                // A fixed source one unit from the viewer.
                const float from = -Mathf.PI * 0.5f;
                _set.Raise(key, Mathf.Sin(from), Mathf.Cos(from), pose.ChipFrom - pose.Health, now - arrival);
            }

            var shown = _shown;
            _shown = true; // the preview shows regardless of the setting
            Render(now, 0f, 0f, 0f);
            _shown = shown;
        }

        /// <summary>
        /// Write every slot from the wedge table at this clock, for a player at (px, pz) looking along
        /// yaw.
        /// </summary>
        public void Render(float now, float px, float pz, float yaw)
        {
            if (_root == null || _slots == null)
            {
                return;
            }

            for (var i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (!_shown || !_set.Sample(i, now, px, pz, yaw, out var s) || !(s.Alpha > 0f))
                {
                    if (HudWrite.Active(slot.Go, false))
                    {
                        slot.Group.alpha = 0f;
                    }

                    continue;
                }

                // A changed width rebuilds the mesh; an unchanged one is quiet.
                slot.Wedge.SetDegrees(s.Degrees);
                HudWrite.Active(slot.Go, true);

                // Turn the slot only when the rotation has actually moved.
                if (!(Mathf.Abs(Mathf.DeltaAngle(slot.ShownRotation, s.Rotation)) < 0.01f))
                {
                    slot.ShownRotation = s.Rotation;
                    slot.Rt.localEulerAngles = new Vector3(0f, 0f, s.Rotation);
                }

                // The wedge sits at the sampled radius from the centre.
                HudWrite.Offset(slot.WedgeRt, Vector2.zero, new Vector2(0f, s.Radius));
                HudWrite.Alpha(slot.Group, s.Alpha);
            }
        }

        /// <summary>
        /// Inspection seam (tests): a slot's container rect, or null out of range.
        /// </summary>
        public RectTransform SlotRect(int slot)
        {
            return _slots == null || slot < 0 || slot >= _slots.Length ? null : _slots[slot].Rt;
        }

        /// <summary>
        /// Inspection seam (tests): a slot's wedge graphic, or null out of range.
        /// </summary>
        public DamageWedgeGraphic WedgeGraphic(int slot)
        {
            return _slots == null || slot < 0 || slot >= _slots.Length ? null : _slots[slot].Wedge;
        }

        /// <summary>
        /// Inspection seam (tests): whether a slot's wedge is in the hierarchy.
        /// </summary>
        public bool SlotVisible(int slot)
        {
            return _slots != null && slot >= 0 && slot < _slots.Length && _slots[slot].Go.activeSelf;
        }

        private sealed class Slot
        {
            public GameObject Go;
            public RectTransform Rt;
            public CanvasGroup Group;
            public RectTransform WedgeRt;
            public DamageWedgeGraphic Wedge;
            public float ShownRotation = float.NaN;
        }
    }
}
