using System;
using System.Collections.Generic;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The range's armoury wall rack: one permanent weapon drop per rack, a fitted
    /// display pose for each, stat cards and a caption on the wall, and unlit
    /// lightboxes, lamps and fill lights. Pressing V while the game has the pointer
    /// opens the Gunsmith; V or Escape closes it again.
    /// </summary>
    public sealed partial class RangeGunRack : MonoBehaviour
    {
        public const int RackCount = 10;

        /// <summary>
        /// How often the wall cards are refreshed and the cached prompt texts are
        /// dropped, in unscaled seconds.
        /// </summary>
        public const float CardPollSeconds = 0.5f;

        GameRunner _runner;
        readonly int[] _dropIds = new int[RackCount];
        readonly bool[] _havePose = new bool[RackCount];
        readonly Vector3[] _posePosition = new Vector3[RackCount];
        readonly Quaternion[] _poseRotation = new Quaternion[RackCount];
        readonly float[] _poseScale = new float[RackCount];
        float _cardPollIn;
        WorldSign[] _cards;
        Transform _cardParent;
        static RangeGunRack _instance;

        /// <summary>The UI layer the rack's Gunsmith draws on.</summary>
        public const int GunsmithUiLayer = 170;

        MenuUi _gunsmithUi;
        GunsmithPanel _gunsmith;
        int _gunsmithOpenedFrame = -1;

        /// <summary>
        /// True from the frame the Gunsmith closes until the input is handed back to
        /// the game on a later frame.
        /// </summary>
        bool _gunsmithHandBack;

        int _gunsmithClosedFrame = -1;

        /// <summary>
        /// Set once the rack itself is going, so the Gunsmith's close path does not
        /// start a hand-back.
        /// </summary>
        bool _tearingDown;

        TuningPanel _tuning;

        /// <summary>Lift above the marker for a display whose model could not be measured.</summary>
        public const float DisplayLift = 0.25f;

        /// <summary>Least depth reserved between a display and its panel's face.</summary>
        public const float DisplayPanelGap = 0.1f;

        /// <summary>Added to the fitted model's depth when setting it back from the panel.</summary>
        public const float DisplayMargin = 0.03f;

        /// <summary>
        /// The height band a fitted display has to stay inside.
        /// </summary>
        public const float DisplayBandBottom = 0.78f;
        public const float DisplayBandTop = 1.4200001f;

        /// <summary>
        /// The longest scaled length (local Z extent) any display is allowed.
        /// </summary>
        public const float DisplayMaxLength = 1.6f;

        public const float PistolDisplayScale = 2.3f;

        /// <summary>
        /// Adds the rack to every range runner as it is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange)
                {
                    return;
                }
                if (r.GetComponent<RangeGunRack>() == null)
                {
                    r.gameObject.AddComponent<RangeGunRack>();
                }
            };
        }

        public int PlacedCount { get; private set; }

        /// <summary>Drop id of rack n, or -1.</summary>
        public int DropIdOf(int n)
        {
            return n < 0 || n >= RackCount ? -1 : _dropIds[n];
        }

        void Start()
        {
            GameRunner r = GameRunner.Instance;
            if (r == null || !r.IsRange || r.Sim == null || r.Layout == null)
            {
                enabled = false;
                return;
            }
            _runner = r;
            PlacedCount = Stock(r.Sim, r.Layout, _dropIds);
            // Pose every placed display from its measured model, or from the
            // marker alone when the model cannot be measured.
            for (int i = 0; i < RackCount; i++)
            {
                Marker gun;
                if (_dropIds[i] >= 0 && RangeMarkers.TryGet(r.Layout, "rack.gun." + i, out gun))
                {
                    Bounds box;
                    if (MeasureModel((WeaponId)i, out box))
                    {
                        _havePose[i] = DisplayPose(r.Layout, i, gun, box,
                            out _posePosition[i], out _poseRotation[i], out _poseScale[i]);
                    }
                    else
                    {
                        _havePose[i] = DisplayPose(r.Layout, i, gun, out _posePosition[i], out _poseRotation[i]);
                        _poseScale[i] = 1f;
                    }
                }
            }
            _instance = this;
            Transform cards = new GameObject("Range Stat Cards").transform;
            cards.SetParent(transform, false);
            _cards = BuildWallCards(cards, r.Layout, r.Config);
            _cardParent = cards;
            BuildWallCaption(transform, r.Layout);
            WallLights = BuildWallLight(transform, r.Layout, r.UnlitMaterial, r.ViewmodelLayer);
        }

        void OnDestroy()
        {
            _tearingDown = true;
            if (_gunsmith != null && _gunsmith.Modal != null)
            {
                _gunsmith.Modal.Close();
            }
            _gunsmith = null;
            _gunsmithHandBack = false;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        void Update()
        {
            if (_runner == null || _runner.Sim == null)
            {
                return;
            }
            _cardPollIn -= Time.unscaledDeltaTime;
            if (_cardPollIn <= 0f)
            {
                _cardPollIn = CardPollSeconds;
                RefreshWallCards(_cards, _cardParent, _runner.Layout, _runner.Config);
                // The config or the local wish may have moved; drop the cached
                // prompt texts so they are rebuilt on next use.
                System.Array.Clear(_rackCardText, 0, _rackCardText.Length);
                RangeGunsmith.ForgetCards();
            }
            PollGunsmith();
            if (!HudPreviews.Holding)
            {
                UpdateHudCard();
            }
        }

        /// <summary>The open Gunsmith, or null.</summary>
        public GunsmithPanel Gunsmith { get { return _gunsmith; } }

        /// <summary>
        /// True while a rack-opened Gunsmith is open or its hand-back is still
        /// pending.
        /// </summary>
        public static bool GunsmithHoldsPointer
        {
            get
            {
                RangeGunRack r = _instance;
                return r != null && (r._gunsmith != null || r._gunsmithHandBack);
            }
        }

        /// <summary>
        /// Drives an open Gunsmith, finishes a pending hand-back, or opens the
        /// Gunsmith on a V press while the game has the pointer.
        /// </summary>
        void PollGunsmith()
        {
            Keyboard kb = Keyboard.current;
            if (_gunsmith != null)
            {
                TickGunsmith(kb);
                return;
            }
            if (_gunsmithHandBack)
            {
                HandBackInput();
                return;
            }
            if (kb == null || !kb.vKey.wasPressedThisFrame)
            {
                return;
            }
            if (_runner.Paused)
            {
                return;
            }
            PlayerCommandSource input = _runner.Input;
            if (input == null || !input.Enabled || !input.CursorLocked)
            {
                // Something else already has the pointer.
                return;
            }
            OpenGunsmith();
        }

        void OpenGunsmith()
        {
            if (_gunsmithUi == null)
            {
                _gunsmithUi = MenuUi.Create("Range Gunsmith UI", GunsmithUiLayer, UiScaleRule.Expand);
                // Parented to the rack so the instance that built it owns it.
                _gunsmithUi.transform.SetParent(transform, false);
            }
            GunsmithPanel panel = RangeGunsmith.Open(_gunsmithUi, _runner.Sim, _runner.LocalPlayer,
                null, OnGunsmithClosed);
            if (panel == null)
            {
                return;
            }
            _gunsmith = panel;
            _gunsmithOpenedFrame = Time.frameCount;
            // Stop game input and free the pointer for the panel.
            if (_runner.Input != null)
            {
                _runner.Input.Enabled = false;
            }
            if (Application.isPlaying)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            DimHud(true);
            MenuUi.ClearSelection();
            MenuUi.SyncNavigationToCursor();
        }

        void TickGunsmith(Keyboard kb)
        {
            if (_gunsmith.Modal == null || !_gunsmith.Modal.IsOpen)
            {
                // Closed some other way — just observe that it is gone.
                OnGunsmithClosed();
                return;
            }
            if (_runner.Input != null && _runner.Input.Enabled)
            {
                _runner.Input.Enabled = false;
            }
            if (Application.isPlaying && Cursor.lockState == CursorLockMode.Locked)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // The key that opened the panel is ignored on the frame it opened, so the
            // same press cannot also close it. The panel also closes as soon as it can
            // no longer open for the weapon it shows.
            bool close = kb != null && Time.frameCount > _gunsmithOpenedFrame
                && GunsmithCloseKey(kb.escapeKey.wasPressedThisFrame, kb.vKey.wasPressedThisFrame,
                    Application.platform == RuntimePlatform.WebGLPlayer);
            bool canOpen;
            int mine, rack;
            canOpen = RangeGunsmith.CanOpen(_runner.Sim, _runner.LocalPlayer, out mine, out rack)
                && rack == _gunsmith.WeaponIndex;
            if (close || !canOpen)
            {
                _gunsmith.Modal.Dismiss();
            }
        }

        // Static and pure so the key gate is testable without a Keyboard: on the
        // web platform Escape is not a close key, so V is the only close there.
        public static bool GunsmithCloseKey(bool escape, bool v, bool web)
        {
            return v || (escape && !web);
        }

        void OnGunsmithClosed()
        {
            if (_gunsmith == null && _gunsmithHandBack)
            {
                // Already closing.
                return;
            }
            _gunsmith = null;
            if (_tearingDown)
            {
                return;
            }
            // Input is handed back on a later frame (HandBackInput).
            _gunsmithHandBack = true;
            _gunsmithClosedFrame = Time.frameCount;
            DimHud(false);
            MenuUi.ClearSelection();
            if (Application.isPlaying && GameHasThePointer())
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        void HandBackInput()
        {
            if (Time.frameCount <= _gunsmithClosedFrame)
            {
                // Not on the frame the Gunsmith closed.
                return;
            }
            _gunsmithHandBack = false;
            if (!GameHasThePointer())
            {
                return;
            }
            if (_runner.Input != null)
            {
                _runner.Input.Enabled = true;
            }
            if (Application.isPlaying)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            MenuUi.SyncNavigationToCursor();
        }

        /// <summary>
        /// True when the game — not some other modal — has the pointer: unpaused and
        /// with no tuning panel open.
        /// </summary>
        bool GameHasThePointer()
        {
            if (_runner == null || _runner.Paused)
            {
                return false;
            }
            if (_tuning == null)
            {
                _tuning = _runner.GetComponent<TuningPanel>();
            }
            return _tuning == null || !_tuning.IsOpen;
        }

        static void DimHud(bool dimmed)
        {
            HudRoot root = HudRoot.Instance;
            if (root != null)
            {
                root.SetDimmed(dimmed);
            }
        }

        /// <summary>
        /// The largest display scale for a weapon: the sidearms get
        /// <see cref="PistolDisplayScale"/>, everything else 2.4.
        /// </summary>
        public static float MaxDisplayScale(WeaponId id)
        {
            return id == WeaponId.Glock || id == WeaponId.Usp || id == WeaponId.DesertEagle
                ? PistolDisplayScale : 2.4f;
        }

        /// <summary>
        /// The display's position and rotation for a drop, if it has been placed.
        /// False until the rack has laid its displays out.
        /// </summary>
        public static bool TryDisplayPose(int dropId, out Vector3 position, out Quaternion rotation)
        {
            float scale;
            return TryDisplayPose(dropId, out position, out rotation, out scale);
        }

        /// <summary>
        /// The same pose plus the model's fitted scale.
        /// </summary>
        public static bool TryDisplayPose(int dropId, out Vector3 position, out Quaternion rotation,
            out float scale)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            scale = 1f;
            RangeGunRack rack = _instance;
            if (rack == null)
            {
                return false;
            }
            for (int i = 0; i < RackCount; i++)
            {
                if (rack._dropIds[i] == dropId && dropId >= 0 && rack._havePose[i])
                {
                    position = rack._posePosition[i];
                    rotation = rack._poseRotation[i];
                    scale = rack._poseScale[i] > 0f ? rack._poseScale[i] : 1f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Largest uniform scale, at most 2.4, that keeps a model's height within the
        /// display band and its length within DisplayMaxLength. 0 extent never divides.
        /// </summary>
        public static float FitScale(Vector3 modelSize)
        {
            return FitScale(modelSize, 2.4f);
        }

        /// <summary>
        /// The fit against an explicit ceiling; never below 0.01.
        /// </summary>
        public static float FitScale(Vector3 modelSize, float maxScale)
        {
            float scale = maxScale;
            float reserved = DisplayBandTop - DisplayBandBottom;
            if (modelSize.y > 0.0001f)
            {
                scale = Mathf.Min(scale, reserved / modelSize.y);
            }
            if (modelSize.z > 0.0001f)
            {
                scale = Mathf.Min(scale, DisplayMaxLength / modelSize.z);
            }
            return Mathf.Max(0.01f, scale);
        }

        /// <summary>
        /// A display's pose with the model measured: fitted scale, turned across the
        /// room direction, centred on the model's bounds and set back toward the panel
        /// as far as its depth allows. False when the display has no clear side.
        /// </summary>
        public static bool DisplayPose(MapLayout layout, int n, Marker gun, Bounds model,
            out Vector3 position, out Quaternion rotation, out float scale)
        {
            scale = 1f;
            Vector3 base0 = RangeMarkers.Unity(gun);
            position = base0;
            rotation = Quaternion.identity;
            if (layout == null)
            {
                return false;
            }
            Vector3 toRoom;
            if (!ToRoom(layout, n, gun, base0, out toRoom))
            {
                return false;
            }
            scale = FitScale(model.size, MaxDisplayScale((WeaponId)n));
            Vector3 forward = Vector3.Cross(Vector3.up, toRoom);
            rotation = Quaternion.LookRotation(forward, Vector3.up);
            float depth = Mathf.Max(DisplayPanelGap, scale * model.max.x + DisplayMargin);
            float setBack = 0f;
            float panelInFront;
            if (PanelFaceDepth(layout, n, base0, toRoom, out panelInFront))
            {
                setBack = Mathf.Max(0f, panelInFront - depth);
            }
            float facePlane = 1.10f;
            position = new Vector3(base0.x, facePlane - scale * model.center.y, base0.z)
                - toRoom * setBack - forward * (scale * model.center.z);
            return true;
        }

        /// <summary>
        /// The horizontal direction from the display toward the room: toward the
        /// stand marker when there is one, else along the gun marker's yaw. False
        /// when there is no clear side.
        /// </summary>
        static bool ToRoom(MapLayout layout, int n, Marker gun, Vector3 at, out Vector3 toRoom)
        {
            Marker stand = default(Marker);
            if (layout.TryGetMarker("rack.stand." + n, out stand))
            {
                toRoom = RangeMarkers.Unity(stand) - at;
            }
            else
            {
                toRoom = Quaternion.Euler(0f, gun.YawDeg, 0f) * Vector3.forward;
            }
            toRoom.y = 0f;
            if (toRoom.sqrMagnitude < 1e-6f)
            {
                return false;
            }
            toRoom.Normalize();
            return true;
        }

        /// <summary>
        /// How far in front of the rack's panel face the point lies along toRoom,
        /// using the panel's thinner half-extent. False when the panel is absent.
        /// </summary>
        static bool PanelFaceDepth(MapLayout layout, int n, Vector3 at, Vector3 toRoom,
            out float inFront)
        {
            inFront = 0f;
            string name = "armoury rack panel " + n;
            for (int i = 0; i < layout.Boxes.Count; i++)
            {
                Box panel = layout.Boxes[i];
                if (panel.Name != name)
                {
                    continue;
                }
                Vector3 center = SimConv.ToUnity(panel.Center);
                float halfDepth = Mathf.Min(panel.Half.X, panel.Half.Z);
                inFront = Vector3.Dot(at - center, toRoom) - halfDepth;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Measured model bounds per weapon id, filled on first measurement.
        /// </summary>
        static readonly Dictionary<WeaponId, Bounds> _measured = new Dictionary<WeaponId, Bounds>();

        /// <summary>
        /// The wall-label card's size in metres.
        /// </summary>
        public static readonly Vector2 CardMetres = new Vector2(1.7f, 0.58f);

        /// <summary>Colour of the lamp slabs over the light fittings.</summary>
        public static readonly Color LampColor = new Color(1f, 0.97f, 0.9f, 1f);
        public static readonly Color FillColor = new Color(1f, 0.92f, 0.8f, 1f);
        public static readonly float[] FillXs = { -7f, 0f, 7f };

        public const string OpticsLampPrefix = "lanes optics lamp";
        public const float LightboxLift = 0.0025f;
        public const float LightboxThickness = 0.003f;
        public const float LampGrow = 0.004f;
        public const float FillY = 2.8f;
        public const float FillOut = 2.2f;
        public const float FillIntensity = 8f;
        public const float FillRange = 7.5f;

        public static float HudCardFadeInSeconds = 0.1f;
        public static float HudCardFadeOutSeconds = 0.15f;

        /// <summary>
        /// The wall lighting built by <see cref="BuildWallLight"/>: a lightbox per
        /// rack panel (indexed by rack number), the header lightbox, lamps and fills.
        /// </summary>
        public sealed class WallLight
        {
            public Transform Root;
            public Transform HeaderLightbox;
            public Transform[] Lightboxes = new Transform[RackCount];
            public readonly List<Transform> Lamps = new List<Transform>();
            public readonly List<Light> Fills = new List<Light>();
        }

        public WallLight WallLights { get; private set; }

        /// <summary>The name of rack n's panel box.</summary>
        public static string PanelName(int n)
        {
            return "armoury rack panel " + n;
        }

        public static bool IsLightFitting(string boxName)
        {
            if (string.IsNullOrEmpty(boxName))
            {
                return false;
            }
            return boxName == "armoury display light"
                || boxName.StartsWith("armoury ceiling light", StringComparison.Ordinal)
                || boxName.StartsWith(OpticsLampPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// One unlit slab just proud of each rack panel's room face and of the wall
        /// header, an unlit lamp slab over every light fitting, and point fill lights
        /// in front of the wall. Nothing built here is a collider.
        /// </summary>
        public static WallLight BuildWallLight(Transform parent, MapLayout layout, Material unlit,
            int viewmodelLayer)
        {
            WallLight wall = new WallLight();
            if (layout == null)
            {
                return wall;
            }
            GameObject rootGo = new GameObject("Range Weapon Wall Light");
            if (parent != null)
            {
                rootGo.transform.SetParent(parent, false);
            }
            wall.Root = rootGo.transform;
            Color slab = Palette.Get(32);
            for (int n = 0; n < RackCount; n++)
            {
                Box panel;
                Vector3 toRoom;
                if (!TryPanel(layout, n, out panel, out toRoom))
                {
                    continue;
                }
                Vector3 at = SimConv.ToUnity(panel.Center);
                bool thinZ = panel.Half.Z <= panel.Half.X;
                float halfThick = thinZ ? panel.Half.Z : panel.Half.X;
                float halfLong = thinZ ? panel.Half.X : panel.Half.Z;
                Vector3 center = at + toRoom * (halfThick + LightboxLift);
                Transform plate = UnlitSlab(wall.Root, "Lightbox " + n, center,
                    Quaternion.LookRotation(toRoom, Vector3.up),
                    new Vector3(2f * halfLong, 2f * panel.Half.Y, LightboxThickness),
                    unlit, slab);
                wall.Lightboxes[n] = plate;
            }
            Box firstPanel;
            Vector3 wallToRoom;
            if (TryPanel(layout, 0, out firstPanel, out wallToRoom))
            {
                for (int i = 0; i < layout.Boxes.Count; i++)
                {
                    Box header = layout.Boxes[i];
                    if (header.Name != WallHeaderBox)
                    {
                        continue;
                    }
                    bool thinZ = header.Half.Z <= header.Half.X;
                    float halfThick = thinZ ? header.Half.Z : header.Half.X;
                    float halfLong = thinZ ? header.Half.X : header.Half.Z;
                    Vector3 center = SimConv.ToUnity(header.Center) + wallToRoom * (halfThick + LightboxLift);
                    wall.HeaderLightbox = UnlitSlab(wall.Root, "Lightbox header", center,
                        Quaternion.LookRotation(wallToRoom, Vector3.up),
                        new Vector3(2f * halfLong, 2f * header.Half.Y, LightboxThickness),
                        unlit, slab);
                    break;
                }
            }
            for (int i = 0; i < layout.Boxes.Count; i++)
            {
                Box box = layout.Boxes[i];
                if (IsLightFitting(box.Name))
                {
                    Vector3 size = 2f * new Vector3(box.Half.X, box.Half.Y, box.Half.Z)
                        + Vector3.one * (2f * LampGrow);
                    Transform lamp = UnlitSlab(wall.Root, "Lamp " + box.Name,
                        SimConv.ToUnity(box.Center), SimConv.Yaw(box.YawDeg), size, unlit, LampColor);
                    wall.Lamps.Add(lamp);
                }
            }
            Box fillPanel;
            Vector3 fillToRoom;
            if (TryPanel(layout, 0, out fillPanel, out fillToRoom))
            {
                Vector3 panelCentre = SimConv.ToUnity(fillPanel.Center);
                Vector3 along = Vector3.Cross(Vector3.up, fillToRoom);
                float halfThick = Mathf.Min(fillPanel.Half.X, fillPanel.Half.Z);
                int mask = ShotEffects.EffectLightMask(viewmodelLayer);
                for (int i = 0; i < FillXs.Length; i++)
                {
                    GameObject fillGo = new GameObject("Wall Fill " + i);
                    fillGo.transform.SetParent(wall.Root, false);
                    Vector3 at = panelCentre + fillToRoom * (halfThick + FillOut)
                        + along * (FillXs[i] - Vector3.Dot(panelCentre, along));
                    fillGo.transform.position = new Vector3(at.x, FillY, at.z);
                    Light fill = fillGo.AddComponent<Light>();
                    fill.type = LightType.Point;
                    fill.color = FillColor;
                    fill.intensity = FillIntensity;
                    fill.range = FillRange;
                    fill.shadows = LightShadows.None;
                    fill.cullingMask = mask;
                    wall.Fills.Add(fill);
                }
            }
            return wall;
        }

        /// <summary>
        /// Rack n's panel box and the horizontal direction from it toward the room
        /// (the side the stand marker is on, when there is one). False when the box
        /// is absent or the direction is degenerate.
        /// </summary>
        public static bool TryPanel(MapLayout layout, int n, out Box panel, out Vector3 toRoom)
        {
            panel = default(Box);
            toRoom = Vector3.zero;
            if (layout == null)
            {
                return false;
            }
            string name = PanelName(n);
            for (int i = 0; i < layout.Boxes.Count; i++)
            {
                if (layout.Boxes[i].Name != name)
                {
                    continue;
                }
                panel = layout.Boxes[i];
                Vector3 centre = SimConv.ToUnity(panel.Center);
                bool thinZ = panel.Half.Z <= panel.Half.X;
                Vector3 axis = thinZ
                    ? SimConv.Yaw(panel.YawDeg) * Vector3.forward
                    : SimConv.Yaw(panel.YawDeg) * Vector3.right;
                Marker stand = default(Marker);
                Vector3 roomward = layout.TryGetMarker("rack.stand." + n, out stand)
                    ? RangeMarkers.Unity(stand) - centre
                    : axis;
                roomward.y = 0f;
                if (Vector3.Dot(axis, roomward) < 0f)
                {
                    axis = -axis;
                }
                axis.y = 0f;
                if (axis.sqrMagnitude < 1e-6f)
                {
                    return false;
                }
                toRoom = axis.normalized;
                return true;
            }
            return false;
        }

        static Transform UnlitSlab(Transform parent, string name, Vector3 position,
            Quaternion rotation, Vector3 size, Material unlit, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            Collider collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(collider);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = size;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                if (unlit != null)
                {
                    mr.sharedMaterial = unlit;
                }
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_BaseColor", color);
                mr.SetPropertyBlock(block);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            return go.transform;
        }

        // --- Rack prompt ---

        /// <summary>
        /// The rack whose drop is the nearest in-range live drop to the local player,
        /// by planar distance, or -1. Drops of a weapon already carried are skipped,
        /// and a drop that is not a rack's gives -1.
        /// </summary>
        public static int PromptedRack(Sim.Sim sim, CombatantState s, int[] dropIds)
        {
            if (sim == null || s == null || dropIds == null)
            {
                return -1;
            }
            if (!s.Alive || !s.Present || !HudPickupPrompt.HandIsFree(s))
            {
                return -1;
            }
            GameConfig cfg = sim.Config;
            DroppedWeapon[] drops = sim.Drops;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < drops.Length; i++)
            {
                if (!drops[i].Active || !DroppedWeapons.InRange(cfg, s, ref drops[i])
                    || DroppedWeapons.SlotCarrying(s, drops[i].WeaponIndex) >= 0
                    || cfg.Weapons == null || drops[i].WeaponIndex < 0
                    || drops[i].WeaponIndex >= cfg.Weapons.Length)
                {
                    continue;
                }
                float dx = drops[i].Position.X - s.Position.X;
                float dz = drops[i].Position.Z - s.Position.Z;
                float d = dx * dx + dz * dz;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            if (best < 0)
            {
                return -1;
            }
            for (int i = 0; i < dropIds.Length; i++)
            {
                if (dropIds[i] >= 0 && dropIds[i] == drops[best].Id)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void ResetHudCardTuning()
        {
            HudCardFadeInSeconds = 0.1f;
            HudCardFadeOutSeconds = 0.15f;
        }

        public static HudSlot HudCardSlot(float height)
        {
            return new HudSlot(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                new Vector2(0f, -(HudLanes.PickupBand.Bottom + HudCardGap)),
                new Vector2(HudCardWidth, height), false);
        }

        /// <summary>HudCardSlot at the plain or the Gunsmith card height.</summary>
        public static HudSlot HudCardSlot(bool gunsmith)
        {
            return HudCardSlot(gunsmith ? HudGunsmithCardHeight : HudCardHeight);
        }

        /// <summary>
        /// The whole-pixel font size that fits <paramref name="lines"/> lines (the first
        /// at the name scale) into a plate of the given height, clamped between the
        /// minimum and the full card font size.
        /// </summary>
        public static float HudCardFontFor(int lines, float plateHeight)
        {
            if (lines <= 0)
            {
                return HudCardFontSize;
            }
            float linesEm = ((lines - 1) + HudCardNameScale) * HudCardLinePitchEm;
            float room = plateHeight - 2f * HudCardPadY;
            return room <= 0f ? HudCardMinFontSize
                : Mathf.Clamp(Mathf.Floor(room / linesEm), HudCardMinFontSize, HudCardFontSize);
        }

        /// <summary>
        /// How many lines <paramref name="text"/> holds; 0 for empty text.
        /// </summary>
        public static int HudCardLines(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int lines = 1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lines++;
                }
            }
            return lines;
        }

        readonly string[] _rackCardText = new string[RackCount];
        readonly int[] _rackCardKit = new int[RackCount];
        readonly int[] _rackCardEpoch = new int[RackCount];

        /// <summary>
        /// The prompt card text for rack <paramref name="n"/> on the local combatant.
        /// </summary>
        string RackCardText(int n)
        {
            return RackCardText(_runner.Config, _runner.LocalPlayer, n);
        }

        /// <summary>
        /// The rack's stored kit for the combatant's wish, or -1 for the plain weapon.
        /// </summary>
        public static int WishedKit(Sim.GameConfig cfg, Sim.CombatantState s, int n)
        {
            return cfg == null || cfg.Weapons == null || n < 0 || n >= cfg.Weapons.Length
                ? -1
                : Sim.CombatantState.StoredKit(cfg, n, s == null ? -1 : s.WishFor(n));
        }

        public string RackCardText(Sim.GameConfig cfg, Sim.CombatantState s, int n)
        {
            int kit = WishedKit(cfg, s, n);
            if (n < 0 || n >= _rackCardText.Length)
            {
                return PromptCardText(cfg, n, kit);
            }
            int epoch = SightPrefs.Epoch;
            // Cached per rack until the kit or the sight preferences change.
            string cached = _rackCardText[n];
            if (cached != null && _rackCardKit[n] == kit && _rackCardEpoch[n] == epoch)
            {
                return cached;
            }
            _rackCardText[n] = cached = PromptCardText(cfg, n, kit);
            _rackCardKit[n] = kit;
            _rackCardEpoch[n] = epoch;
            return cached;
        }

        /// <summary>
        /// The prompt card for station <paramref name="n"/> at kit <paramref name="kit"/>
        /// (-1 for the plain weapon), with the class line carrying the kit's sight tag.
        /// </summary>
        public static string PromptCardText(Sim.GameConfig cfg, int n, int kit)
        {
            if (cfg == null || cfg.Weapons == null || n < 0 || n >= cfg.Weapons.Length
                || cfg.Weapons[n] == null)
            {
                return "";
            }
            Sim.WeaponDef shown = kit < 0 ? cfg.Weapons[n] : cfg.Effective(n, kit);
            string[] lines = CardLines(shown, cfg);
            if (lines.Length > 1)
            {
                string tag = SightTag(SightLook.ForKit(cfg, shown.Id, kit, true));
                lines[1] = KindLabel(shown.Kind) + (tag.Length > 0 ? "   " + tag : "");
            }
            return CardText(lines);
        }
    }
}
