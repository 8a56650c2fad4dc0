using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Solrivio.Game
{
    /// <summary>
    /// The viewmodel's own lighting rig: a key, fill and bounce light on the viewmodel
    /// layer, parented under the viewmodel camera. While the rig runs, the scene's sun
    /// leaves the viewmodel layer out of its culling mask. The rig is only built when a
    /// light's culling mask can actually keep it to that one layer (see RestrictionHolds).
    /// </summary>
    public sealed class ViewmodelLighting : MonoBehaviour
    {
        /// key, fill and bounce: elevation, azimuth and intensity of each light
        private const float KeyElevationDegrees = 60f, KeyAzimuthDegrees = 60f, KeyIntensity = 0.48f;
        private const float FillElevationDegrees = 0f, FillAzimuthDegrees = -70f, FillIntensity = 0.38f;
        private const float BounceElevationDegrees = -65f, BounceAzimuthDegrees = 65f, BounceIntensity = 0.52f;

        private Light _sun;
        private int _sunMaskBefore;
        private bool _sunMasked;
        private int _layerBit;
        private GameObject _rig;
        private Light _key;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Every runner that is created carries the rig.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<ViewmodelLighting>() == null)
                    r.gameObject.AddComponent<ViewmodelLighting>();
            };
        }

        private void Awake()
        {
            var runner = GetComponent<GameRunner>();
            if (runner == null || runner.ViewmodelCamera == null)
                return;
            var layer = runner.ViewmodelLayer;
            // Checked before anything is built, with the sun's own mask left untouched on bail.
            var bail = RestrictionHolds(layer, runner.ViewmodelCamera, runner.PlayerCamera != null ? runner.PlayerCamera.Cam : null);
            if (bail != null)
            {
                Debug.LogWarning("[Solrivio] Viewmodel light rig not built (" + bail + "); the gun keeps the map's sun.");
                return;
            }
            _layerBit = 1 << layer;
            _sun = FindSun();
            if (_sun != null && RenderSettings.sun == null)
                RenderSettings.sun = _sun;
            _rig = new GameObject("Viewmodel Light Rig");
            _rig.layer = layer;
            _rig.transform.SetParent(runner.ViewmodelCamera.transform, false);
            _key = MakeLight("Viewmodel Key", KeyElevationDegrees, KeyAzimuthDegrees, KeyIntensity,
                _sun != null ? _sun.color : Color.white, layer);
            MakeLight("Viewmodel Fill", FillElevationDegrees, FillAzimuthDegrees, FillIntensity, Color.white, layer);
            MakeLight("Viewmodel Bounce", BounceElevationDegrees, BounceAzimuthDegrees, BounceIntensity, Color.white, layer);
        }

        private void OnEnable()
        {
            if (_rig == null)
                return;
            _rig.SetActive(true);
            // only while the rig runs, and return whatever the sun's own culling mask was
            if (_sun != null && !_sunMasked)
            {
                _sunMaskBefore = _sun.cullingMask;
                _sun.cullingMask = _sunMaskBefore & ~_layerBit;
                _sunMasked = true;
            }
        }

        private void OnDisable()
        {
            if (_rig != null)
                _rig.SetActive(false);
            if (_sun != null && _sunMasked)
                _sun.cullingMask = _sunMaskBefore;
            _sunMasked = false;
        }

        private void OnDestroy()
        {
            if (_rig != null)
                Destroy(_rig);
        }

        // The key light follows the sun's colour.
        private void LateUpdate()
        {
            if (_key == null || _sun == null)
                return;
            var color = _sun.color;
            if (_key.color != color)
                _key.color = color;
        }

        /// <summary>
        /// Returns null when the rig's lights can be kept to the viewmodel layer: a
        /// dedicated layer, a viewmodel camera drawing only that layer, a world camera not
        /// drawing it, and an active URP asset whose renderers are all Universal renderers
        /// in Forward mode. Otherwise returns the reason.
        /// </summary>
        private static string RestrictionHolds(int layer, Camera viewmodel, Camera world)
        {
            if (layer <= 0 || layer > 31)
                return "viewmodel layer " + layer + " is not a dedicated layer";
            var bit = 1 << layer;
            if (viewmodel.cullingMask != bit)
                return "the viewmodel camera draws more than its own layer";
            if (world != null && (world.cullingMask & bit) != 0)
                return "the world camera also draws the viewmodel layer";
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null)
                return "no URP asset is active";
            var renderers = asset.rendererDataList;
            if (renderers.Length == 0)
                return "the URP asset lists no renderers";
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                    continue;
                if (!(renderers[i] is UniversalRendererData data))
                    return "renderer " + i + " is not a UniversalRenderer";
                if (data.renderingMode != RenderingMode.Forward)
                    return "renderer " + i + " is " + data.renderingMode + ", where a light's culling mask does not keep it to one layer";
            }
            return null;
        }

        private static Light FindSun()
        {
            var s = RenderSettings.sun;
            if (s != null && s.type == LightType.Directional)
                return s;
            Light best = null;
            var all = FindObjectsByType<Light>();
            for (var i = 0; i < all.Length; i++)
            {
                if (all[i].type != LightType.Directional)
                    continue;
                if (best == null || all[i].intensity > best.intensity)
                    best = all[i];
            }
            return best;
        }

        private Light MakeLight(string name, float elevationDegrees, float azimuthDegrees, float intensity, Color color, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_rig.transform, false);
            // the light shoots along the negation of its direction (see FromDirection)
            go.transform.localRotation = Quaternion.LookRotation(-FromDirection(elevationDegrees, azimuthDegrees), Vector3.up);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            // no shadows for the hand rig
            light.shadows = LightShadows.None;
            light.cullingMask = _layerBit;
            LightExtensions.GetUniversalAdditionalLightData(light);
            return light;
        }

        /// <summary>
        /// The direction toward a light's source from its elevation and azimuth, in the
        /// rig's local frame.
        /// </summary>
        private static Vector3 FromDirection(float elevationDegrees, float azimuthDegrees)
        {
            var el = elevationDegrees * Mathf.Deg2Rad;
            var az = azimuthDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(az) * Mathf.Cos(el), Mathf.Sin(el), -Mathf.Cos(az) * Mathf.Cos(el));
        }
    }
}
