using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Screen corners dim while the viewed combatant's sights are raised.
    /// Runner-owned: every runner gets one when it is created.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class AdsVignette : MonoBehaviour
    {
        public const int TextureSize = 128;
        public const int CanvasSortingOrder = 98;
        public const string ImageName = "ADS Vignette";

        private GameRunner _runner;
        private Canvas _canvas;
        private RawImage _image;
        private Texture2D _texture;
        private float _textureClear = float.NaN;

        private readonly SightInHand _sightInHand = new SightInHand();

        public static AdsVignette Instance { get; private set; }

        // The alpha applied last frame, 0 while down or suppressed.
        public float LastAlpha { get; private set; }

        public static readonly Color Shade = new Color(0f, 0f, 0f, 0f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<AdsVignette>() == null) r.gameObject.AddComponent<AdsVignette>();
            };
        }

        private void Start()
        {
            var run = GameRunner.Instance;
            if (run == null) return;
            _runner = run;
            Build();
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Release();
        }

        private void Release()
        {
            if (_texture != null) DestroyObject(_texture);
            if (_canvas != null) DestroyObject(_canvas.gameObject);
            _texture = null;
            _textureClear = float.NaN;
            _canvas = null;
            _image = null;
        }

        private static void DestroyObject(UnityEngine.Object o)
        {
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);       // editmode tests run outside play
        }

        /// <summary>
        /// Stand up the canvas without advancing a frame, for the editmode tests. Normal play builds
        /// it from <see cref="Start"/>.
        /// </summary>
        public void BuildForTests() { if (_image == null) Build(); }

        /// <summary>
        /// Drive one frame's apply step with a chosen alpha, for the editmode tests. Needs no
        /// <see cref="GameRunner"/>.
        /// </summary>
        public float StepForTests(float alpha)
        {
            Apply(alpha);
            return LastAlpha;
        }

        /// <summary>
        /// Tear the canvas down without racing Unity's destroy queue, for the editmode tests.
        /// </summary>
        public void ReleaseForTests() => Release();

        private void Build()
        {
            var go = new GameObject("ADS Vignette Canvas");
            go.transform.SetParent(transform, worldPositionStays: false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = CanvasSortingOrder;
            _canvas.pixelPerfect = false;

            var imageObj = new GameObject(ImageName);
            imageObj.transform.SetParent(go.transform, worldPositionStays: false);
            var rt = imageObj.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            _image = imageObj.AddComponent<RawImage>();
            _image.raycastTarget = false;
            _image.color = Shade;
            EnsureTexture();

            _image.enabled = false;
            LastAlpha = 0f;
        }

        private void EnsureTexture()
        {
            float clear = ClampClear(AdsVignetteTuning.ClearFraction);
            if (_texture != null && clear == _textureClear) return;
            if (_texture != null) DestroyObject(_texture);
            _texture = BuildTexture(clear);
            _textureClear = clear;
            if (_image != null) _image.texture = _texture;
        }

        // LateUpdate, after the camera has settled this frame.
        private void LateUpdate()
        {
            if (_runner == null || _image == null) return;
            var subject = ViewTarget.Resolve(_runner);
            float alpha = 0f;
            if (subject != null)
            {
                var cam = _runner.PlayerCamera;
                bool deathCam = cam != null && cam.DeathCamActive;
                var hud = HudRoot.Instance;
                bool hidden = hud != null && hud.Hidden;
                var def = HeldDef(_runner.Config, subject);
                var sight = _sightInHand.For(_runner, subject);
                alpha = AlphaFor(subject, def, sight, Suppressed(deathCam, hidden, KillcamDirector.IsReplaying));
            }
            Apply(alpha);
        }

        private void Apply(float alpha)
        {
            if (!(alpha > 0f))
            {
                LastAlpha = 0f;
                if (_image.enabled) _image.enabled = false;
                return;
            }
            EnsureTexture();
            alpha = Mathf.Min(alpha, 1f);
            var color = new Color(Shade.r, Shade.g, Shade.b, alpha);
            if (_image.color != color) _image.color = color;
            LastAlpha = alpha;
            if (!_image.enabled) _image.enabled = true;
        }

        /// <summary>The held weapon's definition: nothing held, or a slot out of range, is null.</summary>
        private static WeaponDef HeldDef(GameConfig cfg, CombatantState body)
        {
            if (cfg == null || body == null || cfg.Weapons == null) return null;
            int slot = body.CurrentSlot;
            if (slot < 0 || slot >= body.Loadout.Length || slot >= body.Attach.Length) return null;
            int w = body.Loadout[slot];
            if (w < 0 || w >= cfg.Weapons.Length) return null;
            return body.Def(cfg, slot);
        }

        /// <summary>
        /// The things that kill it outright, kept off <see cref="LateUpdate"/> so an editmode
        /// test feeds them through <see cref="AlphaFor"/> instead of staging a matching scene. The death
        /// camera, or a hidden HUD outside a killcam replay, must not be dimmed.
        /// </summary>
        public static bool Suppressed(bool deathCam, bool hudHidden, bool replaying) => deathCam || (hudHidden && !replaying);

        /// <summary>
        /// The pure per-frame decision, reading nothing from the scene, for the editmode tests.
        /// </summary>
        public static float AlphaFor(CombatantState subject, WeaponDef held, SightKind sight, bool suppressed)
        {
            if (subject == null || !subject.Alive || suppressed) return 0f;
            return Alpha(sight, SightDefs.Scoped(held, sight), CrosshairLook.OpticAds(subject), true, false);
        }

        /// <summary>
        /// The vignette's whole on/off rule, kept pure for the editmode tests.
        /// </summary>
        public static float Alpha(SightKind sight, bool scopedGun, float ads, bool alive, bool suppressed)
        {
            if (!AdsVignetteTuning.Enabled || !alive || suppressed) return 0f;
            if (!(ads > 0f)) return 0f;
            return Strength(sight, scopedGun) * CameraFeel.SmoothStep01(ads);
        }

        /// <summary>
        /// What the vignette does for a sight, without the raised-ness factor: the tuned strength for
        /// a gun that is on, 0 for a scoped gun.
        /// </summary>
        public static float Strength(SightKind sight, bool scopedGun)
        {
            if (scopedGun) return 0f;
            float tuned = SightDefs.HasGlassReticle(sight) ? AdsVignetteTuning.OpticAlpha : AdsVignetteTuning.IronsAlpha;
            return float.IsNaN(tuned) ? 0f : Mathf.Clamp01(tuned);
        }

        /// <summary>
        /// Alpha of one texel at frame radius <paramref name="radius"/>, 0 inside the clear radius and
        /// rising smoothly to 1 at the frame edge.
        /// </summary>
        public static float TexelAlpha(float radius, float clear)
        {
            clear = ClampClear(clear);
            if (!(radius > clear)) return 0f;
            return CameraFeel.SmoothStep01((radius - clear) / (1f - clear));
        }

        /// <summary>
        /// Radius of a texel measured normalized to the pixel radius of the centre column and row, so a
        /// corner is on the diagonal reading 1 and edge mid-points read about 0.71.
        /// </summary>
        public static float TexelRadius(int x, int y, int size)
        {
            float centre = (size - 1) * 0.5f;
            if (!(centre > 0f)) return 0f;      // size 1 divides by zero
            float dx = (x - centre) / centre;
            float dy = (y - centre) / centre;
            return Mathf.Sqrt((dx * dx + dy * dy) * 0.5f);
        }

        public static float ClampClear(float clear) => float.IsNaN(clear) ? 0.55f : Mathf.Clamp(clear, 0f, 0.95f);

        public static Texture2D BuildTexture(float clear)
        {
            var tex = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: false, linear: false);
            tex.name = ImageName;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y += 1)
            {
                for (int x = 0; x < TextureSize; x += 1)
                {
                    byte a = (byte)Mathf.RoundToInt(TexelAlpha(TexelRadius(x, y, TextureSize), clear) * 255f);
                    pixels[y * TextureSize + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }
    }
}
