using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The menu's background: map pictures dissolving between each other with a slow zoom and drift, an even
    /// scrim, a left-to-right split scrim and a vignette. A map can be pinned so the backdrop fades to it and holds.
    /// </summary>
    public sealed partial class MenuBackdrop : MonoBehaviour
    {
        public const float HoldSeconds = 7f;
        public const float FadeSeconds = 1.6f;

        /// <summary>
        /// The zoom runs linearly from <see cref="ZoomFrom"/> to <see cref="ZoomTo"/> over a hold and a fade
        /// (<see cref="ZoomFor"/>).
        /// </summary>
        public const float ZoomFrom = 1.04f;
        public const float ZoomTo = 1.1f;

        public const int WebCardMaxSize = 1024;
        public const int WebCardSecondarySize = 512;
        public const float VignetteAlpha = 0.55f;
        public const float SplitLeftAlpha = 0.85f;
        public const float SplitRightAlpha = 0.3f;
        public const float SplitSolidTo = 0.3f;
        public const float SplitClearFrom = 0.66f;
        public const int SplitTextureWidth = 256;
        public const float SplitSeconds = 0.25f;

        /// <summary>
        /// How far, in canvas pixels, the pictures drift at most (<see cref="DriftAt"/>).
        /// </summary>
        public static float DriftPixels = 12f;

        /// <summary>
        /// Seconds for one leg of the drift's out and back.
        /// </summary>
        public static float DriftSeconds = 20f;

        public static readonly Vector2 DriftDirection = new Vector2(1f, 0f);
        public static readonly Vector2Int BlurSize = new Vector2Int(512, 288);
        public static readonly Vector2Int PreBlurSize = new Vector2Int(1024, 576);

        /// <summary>
        /// The maps carded first; the rest of the map catalogue follows in <see cref="CardMaps"/>.
        /// </summary>
        public static readonly string[] LeadMaps = { "Range", "Rust" };

        public static readonly string[] CardMaps = BuildCardMaps();

        readonly List<Texture> _frames = new List<Texture>(8);
        readonly List<Rect> _uvs = new List<Rect>(8);
        readonly List<string> _frameMaps = new List<string>(8);
        readonly List<RenderTexture> _owned = new List<RenderTexture>(8);
        readonly RawImage[] _layers = new RawImage[2];
        static Texture2D _splitTexture;
        bool _splitEverSet;

        RectTransform _pictures;
        int _front;
        int _index;
        int _backIndex;
        float _frontAge;
        float _backAge;
        float _holdAge;
        bool _fading;
        int _flip;
        string _pinned;

        /// <summary>
        /// Seconds of drift accumulated, wrapped at twice <see cref="DriftSeconds"/>. The drift places the
        /// picture root from <see cref="PlacePictures"/> every layout.
        /// </summary>
        float _driftAge;

        public static int WebCardSizeFor(string map, int shot)
        {
            return shot == 0 || map + "_" + shot == "Rust_1" ? WebCardMaxSize : WebCardSecondarySize;
        }

        static string[] BuildCardMaps()
        {
            var list = new List<string>(LeadMaps);
            for (int i = 0; i < MapCatalog.Scenes.Length; i++)
            {
                if (!list.Contains(MapCatalog.Scenes[i])) list.Add(MapCatalog.Scenes[i]);
            }
            return list.ToArray();
        }

        /// <summary>
        /// The read order for loaded cards: round-robin by shot index — every map's first card, then every
        /// second — each map's own cards within it kept in file order.
        /// </summary>
        public static List<Vector2Int> Interleave(int[] shots)
        {
            var order = new List<Vector2Int>();
            int most = 0;
            for (int s = 0; s < shots.Length; s++) most = Mathf.Max(most, shots[s]);
            for (int shot = 0; shot < most; shot++)
            {
                for (int map = 0; map < shots.Length; map++)
                {
                    if (shot < shots[map]) order.Add(new Vector2Int(map, shot));
                }
            }
            return order;
        }

        public Image EvenScrim { get; private set; }
        public RawImage SplitScrim { get; private set; }
        public float SplitWeight { get; private set; }
        public bool SplitTarget { get; private set; }
        public RectTransform Rect { get; private set; }

        /// <summary>
        /// The transform holding the two pictures, stretched to the backdrop and above the ground. The drift
        /// moves only this, kept within <see cref="PictureRoom"/>.
        /// </summary>
        public RectTransform PictureRoot
        {
            get { return _pictures; }
        }

        /// <summary>
        /// The parallax the pictures are offset by. Created when the backdrop is built; <c>null</c> until then.
        /// </summary>
        public BackdropParallax Parallax { get; private set; }

        /// <summary>
        /// The picture root's offset as it stands now, in canvas pixels; zero when there is no root.
        /// </summary>
        public Vector2 PictureOffset
        {
            get { return _pictures != null ? _pictures.anchoredPosition : Vector2.zero; }
        }

        /// <summary>
        /// Seconds of drift accumulated, 0..2×<see cref="DriftSeconds"/>.
        /// </summary>
        public float DriftAge
        {
            get { return _driftAge; }
        }

        public int FrameCount
        {
            get { return _frames.Count; }
        }

        public string PinnedMap
        {
            get { return _pinned; }
        }

        /// <summary>
        /// The scene the visible picture belongs to, or null while there is nothing to show.
        /// </summary>
        public string ShownMap
        {
            get { return _frames.Count > 0 ? _frameMaps[_index] : null; }
        }

        /// <summary>
        /// The scene the incoming picture belongs to, or null when nothing is fading.
        /// </summary>
        public string IncomingMap
        {
            get { return _fading ? _frameMaps[_backIndex] : null; }
        }

        public bool Fading
        {
            get { return _fading; }
        }
        public bool Blurred { get; private set; }
        public RawImage FrontLayer { get { return _layers[_front]; } }
        public RawImage BackLayer { get { return _layers[1 - _front]; } }

        /// <summary>
        /// The zoom at time <paramref name="age"/>: linear from <see cref="ZoomFrom"/> to <see cref="ZoomTo"/>
        /// over a hold and a fade, held at <see cref="ZoomTo"/> after.
        /// </summary>
        public static float ZoomFor(float age)
        {
            float t = Mathf.Clamp01(age / (HoldSeconds + FadeSeconds));
            return Mathf.Lerp(ZoomFrom, ZoomTo, t);
        }

        /// <summary>
        /// The backdrop's drift at time <paramref name="seconds"/>: out over <see cref="DriftSeconds"/> and back
        /// over the next, eased in and out. Zero for non-positive time; bounded by 0..<see cref="DriftPixels"/>.
        /// </summary>
        public static float DriftAt(float seconds)
        {
            float period = DriftSeconds > 0f ? DriftSeconds : 1f;
            if (!(seconds > 0f)) return 0f;
            float x = seconds / period;
            int cycle = (int)Mathf.Floor(x);
            float phase = UiMotion.InOutCubic(x - cycle);
            return DriftPixels * ((cycle & 1) == 0 ? phase : (1f - phase));
        }

        public static MenuBackdrop Create(MenuUi ui, RectTransform parent)
        {
            var go = ui.MakeGroup(parent, "Backdrop");
            MenuUi.Stretch(go);
            go.SetAsFirstSibling();
            var bd = go.gameObject.AddComponent<MenuBackdrop>();
            bd.Rect = go;
            bd.Build(ui);
            return bd;
        }

        void Build(MenuUi ui)
        {
            MenuUi.Stretch(ui.MakeImage(Rect, "Ground", UiTheme.Bg0, false).rectTransform);

            // The pictures sit on their own canvas.
            _pictures = ui.MakeGroup(Rect, "Pictures");
            MenuUi.Stretch(_pictures);
            _pictures.gameObject.AddComponent<Canvas>();
            for (int i = 0; i < _layers.Length; i++)
            {
                var layerGo = new GameObject("Picture " + i);
                layerGo.transform.SetParent(_pictures, false);
                var layer = layerGo.AddComponent<RawImage>();
                layer.raycastTarget = false;
                layer.color = new Color(1f, 1f, 1f, 0f);
                var rt = layer.rectTransform;
                rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                _layers[i] = layer;
            }

            // The even scrim over the pictures (BackdropScrim in UiTheme).
            EvenScrim = ui.MakeImage(Rect, "Scrim", UiTheme.BackdropScrim, false);
            MenuUi.Stretch(EvenScrim.rectTransform);

            // The split: a darkening strongest on the left that eases off towards the right. RawImage rather
            // than Image — Graphic.color multiplies the texture, so the texture's alpha gradient survives the tint.
            var splitGo = new GameObject("Split Scrim");
            splitGo.transform.SetParent(Rect, false);
            SplitScrim = splitGo.AddComponent<RawImage>();
            SplitScrim.raycastTarget = false;
            SplitScrim.texture = SplitTexture();
            MenuUi.Stretch(SplitScrim.rectTransform);
            SplitWeight = 0f; SplitTarget = false; ApplySplit();

            var veil = UiTheme.Bg0; veil.a = VignetteAlpha;
            var vignette = ui.MakeImage(Rect, "Vignette", veil, false);
            UiSprites.Apply(vignette, UiSprites.Vignette);
            MenuUi.Stretch(vignette.rectTransform);

            LoadFrames();
            _front = 0; _index = 0; _backIndex = 0;
            _frontAge = 0f; _backAge = 0f; _holdAge = 0f;
            _fading = false; _flip = 0; _pinned = null; _driftAge = 0f;
            Parallax = new BackdropParallax();
            if (_frames.Count > 0) Show(_layers[_front], 0, 1f);
            Layout();
        }

        void LoadFrames()
        {
            // Up to three cards per map (CardMaps), loaded from Resources and added shot by shot across the maps.
            var maps = CardMaps;
            var cards = new List<Sprite>[maps.Length];
            var shots = new int[maps.Length];
            for (int map = 0; map < maps.Length; map++)
            {
                cards[map] = new List<Sprite>(3);
                for (int c = 0; c < 3; c++)
                {
                    Sprite card = Resources.Load<Sprite>("MapCards/" + maps[map] + "_" + c);
                    if (card == null) break;
                    cards[map].Add(card);
                }
                shots[map] = cards[map].Count;
            }

            Blurred = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

            var order = Interleave(shots);
            for (int i = 0; i < order.Count; i++)
            {
                int m = order[i].x;
                int shot = order[i].y;
                AddFrame(cards[m][shot], maps[m]);
            }
        }

        void Show(RawImage layer, int frame, float alpha)
        {
            layer.texture = _frames[frame];
            layer.uvRect = _uvs[frame];
            layer.color = new Color(1f, 1f, 1f, alpha);
        }

        void Layout()
        {
            if (Rect == null) return;
            var area = Rect.rect.size;
            bool still = UiMotion.Reduced;
            for (int i = 0; i < _layers.Length; i++)
            {
                var layer = _layers[i];
                if (layer == null) continue;
                float aspect = 16f / 9f;
                var tex = layer.texture;
                if (tex != null && tex.height > 0)
                {
                    var uv = layer.uvRect;
                    aspect = (tex.width * uv.width) / Mathf.Max(1f, tex.height * uv.height);
                }
                bool wideArea = area.x / Mathf.Max(1f, area.y) > aspect;
                Vector2 size = wideArea ? new Vector2(area.x, area.x / aspect) : new Vector2(area.y * aspect, area.y);
                float zoom = still ? ZoomFrom : ZoomFor(i == _front ? _frontAge : (_fading ? _backAge : 0f));
                layer.rectTransform.sizeDelta = size;
                layer.rectTransform.localScale = new Vector3(zoom, zoom, 1f);
                float pan = (zoom - ZoomFrom) * size.x * SplitSeconds * ((_flip + (i == _front ? 0 : 1)) % 2 == 0 ? 1f : -1f);
                layer.rectTransform.anchoredPosition = new Vector2(pan, 0f);
            }
            PlacePictures();
        }

        /// <summary>
        /// How far a zoomed, panned picture overhangs the backdrop on each side, never below zero.
        /// </summary>
        public static Vector2 OverscanMargin(Vector2 backdrop, Vector2 cover, float zoom, float panX)
        {
            float x = (zoom * cover.x - backdrop.x) * 0.5f - Mathf.Abs(panX);
            float y = (zoom * cover.y - backdrop.y) * 0.5f;
            return new Vector2(Mathf.Max(0f, x), Mathf.Max(0f, y));
        }

        /// <summary>
        /// The room left around the pictures, per side: how far each can travel before a picture edge meets
        /// the backdrop's edge. The tightest layer binds each axis.
        /// </summary>
        public Vector2 PictureRoom()
        {
            if (Rect == null) return Vector2.zero;
            var area = Rect.rect.size;
            var room = new Vector2(float.MaxValue, float.MaxValue);
            for (int i = 0; i < _layers.Length; i++)
            {
                var layer = _layers[i];
                if (layer == null) continue;
                var rt = layer.rectTransform;
                Vector2 margin = OverscanMargin(area, rt.sizeDelta, rt.localScale.x, rt.anchoredPosition.x);
                room = Vector2.Min(room, margin);
            }
            return room.x != float.MaxValue ? room : Vector2.zero;
        }

        /// <summary>
        /// Where the root sits this layout: the drift's offset plus the parallax, clamped to the room.
        /// While motion is stilled the root is held at origin.
        /// </summary>
        void PlacePictures()
        {
            if (_pictures == null) return;
            Vector2 offset = Vector2.zero;
            if (!UiMotion.Still)
            {
                offset = DriftDirection * DriftAt(_driftAge);
                if (Parallax != null) offset += Parallax.Offset;
                Vector2 room = PictureRoom();
                offset.x = Mathf.Clamp(offset.x, -room.x, room.x);
                offset.y = Mathf.Clamp(offset.y, -room.y, room.y);
            }
            if (_pictures.anchoredPosition != offset)
                _pictures.anchoredPosition = offset;
        }

        void StepPictureMotion(float dt)
        {
            if (!UiMotion.Still && dt > 0f)
            {
                _driftAge += dt;
                float period = 2f * (DriftSeconds > 0f ? DriftSeconds : 1f);
                if (_driftAge >= period) _driftAge -= period * Mathf.Floor(_driftAge / period);
            }
            if (Parallax != null) Parallax.Step(dt);
        }

        /// <summary>
        /// Advance the hold/fade by <paramref name="dt"/> without Unity's frame clock — what Update does each frame.
        /// </summary>
        public void Tick(float dt)
        {
            StepSplit(dt);
            StepPictureMotion(dt);
            if (UiTheme.InstantTransitions || _frames.Count == 0) { PlacePictures(); return; }
            bool still = UiMotion.Reduced;
            bool holding = _pinned != null && !_fading && SameMap(_index, _pinned);
            if (!still)
            {
                if (!holding || _frontAge < HoldSeconds) _frontAge += dt;
            }
            if (_fading) _backAge += dt;
            else if (_pinned != null)
            {
                if (!holding) StartFade(FirstFrameOf(_pinned), 0f);
            }
            else if (!still)
            {
                _holdAge += dt;
                if (_frames.Count > 1 && _holdAge >= HoldSeconds) StartFade((_index + 1) % _frames.Count, _holdAge - HoldSeconds);
            }
            if (_fading) StepFade();
            Layout();
        }

        void StartFade(int frame, float age)
        {
            if (frame < 0 || frame >= _frames.Count) return;
            var incoming = _layers[1 - _front];
            Show(incoming, frame, 0f);
            // The incoming panel is top-most so the fade reads as arriving, not retreating.
            incoming.transform.SetAsLastSibling();
            _backIndex = frame;
            _backAge = age;
            _fading = true;
        }

        void StepFade()
        {
            float t = Mathf.Clamp01(_backAge / FadeSeconds);
            _layers[1 - _front].color = new Color(1f, 1f, 1f, t);
            if (t < 1f) return;
            _layers[_front].color = new Color(1f, 1f, 1f, 0f);
            _front = 1 - _front;
            _index = _backIndex;
            _frontAge = _backAge;
            _holdAge = _backAge;
            _flip ^= 1;
            _fading = false;
        }

        /// <summary>
        /// Fade to the given scene's card and hold it. False when there is no card for it; the rotation then
        /// resumes on its own.
        /// </summary>
        public bool Pin(string sceneName)
        {
            int frame = FirstFrameOf(sceneName);
            if (frame < 0) { Unpin(); return false; }
            string map = _frameMaps[frame];
            if (_pinned == map && !UiTheme.InstantTransitions) return true;
            _pinned = map;
            if (UiTheme.InstantTransitions)
            {
                if (_fading || !SameMap(_index, map)) Snap(frame);
                return true;
            }
            if (_fading || SameMap(_index, map)) return true;
            StartFade(frame, 0f);
            StepFade();
            Layout();
            return true;
        }

        /// <summary>
        /// Carry on with the rotation.
        /// </summary>
        public void Unpin()
        {
            if (_pinned == null) return;
            _pinned = null;
            _holdAge = 0f;
            if (UiTheme.InstantTransitions && _frames.Count > 0) Snap(0);
        }

        public bool HasCardFor(string sceneName)
        {
            return FirstFrameOf(sceneName) >= 0;
        }

        /// <summary>
        /// Pin the backdrop under the given menu, if it has one.
        /// </summary>
        public static void PinOn(MenuUi ui, string sceneName)
        {
            MenuBackdrop backdrop = On(ui);
            if (backdrop != null) backdrop.Pin(sceneName);
        }

        public static void UnpinOn(MenuUi ui)
        {
            MenuBackdrop backdrop = On(ui);
            if (backdrop != null) backdrop.Unpin();
        }

        void Snap(int frame)
        {
            Show(_layers[_front], frame, 1f);
            _layers[1 - _front].color = new Color(1f, 1f, 1f, 0f);
            _index = frame;
            _frontAge = 0f; _backAge = 0f; _holdAge = 0f;
            _fading = false;
            Layout();
        }

        /// <summary>
        /// The scene's first picture, or -1 when <paramref name="sceneName"/> has none.
        /// </summary>
        int FirstFrameOf(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return -1;
            for (int i = 0; i < _frameMaps.Count; i++)
            {
                if (string.Equals(_frameMaps[i], sceneName, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Whether frame <paramref name="frame"/> carries <paramref name="map"/>'s picture (false for a frame
        /// out of range).
        /// </summary>
        bool SameMap(int frame, string map)
        {
            return frame >= 0 && frame < _frameMaps.Count && _frameMaps[frame] == map;
        }

        void Update()
        {
            Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Turn the left-to-right darkening on or off. The first call, and any under instant transitions, snaps
        /// to the settled state; later calls ease onto it.
        /// </summary>
        public void SetSplit(bool split)
        {
            SplitTarget = split;
            if (!_splitEverSet || UiTheme.InstantTransitions) SplitWeight = split ? 1f : 0f;
            _splitEverSet = true;
            ApplySplit();
        }

        public static MenuBackdrop On(MenuUi ui)
        {
            if (ui == null || ui.Root == null) return null;
            return ui.Root.GetComponentInChildren<MenuBackdrop>(true);
        }

        void OnRectTransformDimensionsChange()
        {
            Layout();
        }

        void StepSplit(float dt)
        {
            float target = SplitTarget ? 1f : 0f;
            if (SplitWeight == target) return;
            if (UiTheme.InstantTransitions) SplitWeight = target;
            else SplitWeight = Mathf.MoveTowards(SplitWeight, target, dt / SplitSeconds);
            ApplySplit();
        }

        void ApplySplit()
        {
            float w = SplitWeight;
            if (EvenScrim != null)
            {
                var bg = UiTheme.BackdropScrim; bg.a *= 1f - w;
                EvenScrim.color = bg;
                EvenScrim.enabled = w < 1f;
            }
            if (SplitScrim != null)
            {
                SplitScrim.color = new Color(1f, 1f, 1f, w);
                SplitScrim.enabled = w > 0f;
            }
        }

        /// <summary>
        /// One row of black: <see cref="SplitLeftAlpha"/> up to <see cref="SplitSolidTo"/>, easing down to
        /// <see cref="SplitRightAlpha"/> by <see cref="SplitClearFrom"/>. Built once rather than per frame — the
        /// weight is applied as the graphic's color, and stretching the row across the screen is bilinear.
        /// </summary>
        public static Texture2D SplitTexture()
        {
            if (_splitTexture != null) return _splitTexture;
            var tex = new Texture2D(SplitTextureWidth, 1, TextureFormat.RGBA32, false);
            tex.name = "Backdrop Split Scrim";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[SplitTextureWidth];
            for (int i = 0; i < SplitTextureWidth; i++)
            {
                float x = (i + 0.5f) / SplitTextureWidth;
                float a = SplitAlphaAt(x);
                pixels[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _splitTexture = tex;
            return tex;
        }

        public static float SplitAlphaAt(float x01)
        {
            float u = Mathf.Clamp01((x01 - SplitSolidTo) / (SplitClearFrom - SplitSolidTo));
            u = u * u * (3f - 2f * u);
            return Mathf.Lerp(SplitLeftAlpha, SplitRightAlpha, u);
        }

        void OnDestroy()
        {
            ReleaseTextures();
        }

        /// <summary>
        /// Release the render textures this backdrop owns (the cards loaded from Resources are left alone).
        /// </summary>
        public void ReleaseTextures()
        {
            for (int i = 0; i < _owned.Count; i++)
            {
                if (_owned[i] == null) continue;
                _owned[i].Release();
                if (Application.isPlaying) Destroy(_owned[i]);
                else DestroyImmediate(_owned[i]);
            }
            _owned.Clear();
        }
    }
}
