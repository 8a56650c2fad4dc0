/*
 * Gives each game runner a component that draws the mortar's smoke column and falling shells
 * through a StreakGroundViews pool. A hook registered before the first scene loads adds the
 * component once per runner. Start checks for a headless run, a runner and a source material, then
 * builds alpha-blended and additive copies of that material and one-sided variants of each. It
 * hands these to the views and subscribes to the runner's tick. Each tick the views copy sim state
 * and apply camera shake, each frame they are drawn at the runner's interpolation alpha, and
 * OnDestroy unsubscribes and frees the pool and every material made here.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Builds and drives the streak's ground views (StreakGroundViews) — its smoke column and the shells
    /// still on their way down.  Added to every runner as it is created; does nothing when headless or
    /// when the runner has no material to draw with.
    /// </summary>
    public sealed class StreakGroundHost : MonoBehaviour
    {
        GameRunner _runner;
        StreakGroundViews _views;
        Material _alpha;
        Material _alphaCube;
        Material _additive;
        Material _additiveCube;
        /// <summary>
        /// Set only once the views are built and OnTick is subscribed; both OnTick and Update
        /// return early until then.
        /// </summary>
        bool _ready;

        /// <summary>
        /// BeforeSceneLoad puts the hook in place before any runner in the first scene can be
        /// created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                // Skips a runner that already has the component, so raising the event again for
                // the same runner never adds a second host.
                if (r == null || r.GetComponent<StreakGroundHost>() != null)
                {
                    return;
                }
                r.gameObject.AddComponent<StreakGroundHost>();
            };
        }

        void Start()
        {
            if (GameRunner.IsHeadless)
            {
                // Disabling stops Update; OnDestroy still runs and copes with every field left
                // null.
                enabled = false;
                return;
            }
            var runner = GameRunner.Instance;
            if (runner == null)
            {
                enabled = false;
                return;
            }

            // The unlit material, else the body material, is the source of every material here.
            var source = runner.UnlitMaterial != null ? runner.UnlitMaterial : runner.BodyMaterial;
            if (source == null)
            {
                Debug.LogWarning("StreakGroundHost: no material on the runner; the mortar's smoke column and shells will be invisible.");
                enabled = false;
                return;
            }

            _alpha = BuildAlpha(source);
            _additive = BuildAdditive(source);
            // The one-sided variants are made from the two transparent copies built just above, so
            // those copies must exist first.
            _alphaCube = ShotEffects.OneSided(_alpha, "Streak column cube (alpha, one-sided)");
            _additiveCube = ShotEffects.OneSided(_additive, "Streak shell trail (additive, one-sided)");
            _views = new StreakGroundViews();
            // The views take the source material for the shell bodies, the one-sided alpha copy
            // for column cubes and the one-sided additive copy for trails.
            if (!_views.Build(transform, source, _alphaCube, _additiveCube))
            {
                enabled = false;
                return;
            }
            _runner = runner;
            // Subscribed only after Build succeeds, so OnTick never reaches views that have no
            // pool.
            _runner.OnTick += OnTick;
            _ready = true;
        }

        void OnDestroy()
        {
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }
            if (_views != null)
            {
                _views.Release();
            }
            // Tint copies made from the one-sided materials are released before those materials
            // are destroyed.
            EffectTint.ReleaseMadeFrom(_alphaCube);
            EffectTint.ReleaseMadeFrom(_additiveCube);
            DestroyMaterial(_alphaCube);
            DestroyMaterial(_additiveCube);
            DestroyMaterial(_alpha);
            DestroyMaterial(_additive);
        }

        static void DestroyMaterial(Material m)
        {
            if (m != null)
            {
                Destroy(m);
            }
        }

        void OnTick(Sim.Sim sim)
        {
            if (!_ready)
            {
                return;
            }
            // Attaching first lets the shake applied during the views' tick reach whichever camera
            // is current.
            Attach();
            _views.OnTick(sim);
        }

        void Update()
        {
            if (!_ready || _runner == null)
            {
                return;
            }
            Attach();
            // Alpha is the fraction of the way from the last tick to the next, so the columns and
            // shells move smoothly between ticks.
            _views.Frame(_runner.Alpha);
        }

        /// <summary>Points the views at the runner's player camera: cleared while there is none, and
        /// reattached whenever the camera changes.</summary>
        void Attach()
        {
            var pc = _runner.PlayerCamera;
            if (pc == null)
            {
                _views.Viewer = null;
                _views.Shaker = null;
                return;
            }
            // Comparing against the stored camera means the viewer transform is reassigned only
            // when the camera changes.
            if (_views.Shaker != pc)
            {
                _views.Shaker = pc;
                _views.Viewer = pc.transform;
            }
        }

        static Material BuildAlpha(Material source)
        {
            var m = new Material(source) { name = "Streak effect (alpha)" };
            m.SetFloat("_Surface", 1f); // Transparent
            m.SetFloat("_Blend", 0f); // Alpha
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are off so overlapping translucent cubes do not hide one another; with
            // culling off, both faces are drawn.
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_AlphaClip", 0f);
            m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // The transparent queue draws these after opaque geometry, so they blend over it.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }

        static Material BuildAdditive(Material source)
        {
            var m = new Material(source) { name = "Streak effect (additive)" };
            m.SetFloat("_Surface", 1f); // Transparent
            m.SetFloat("_Blend", 2f); // Additive
            // One/One adds the trail's colour to what is already drawn, so it can only brighten
            // the scene, never darken it.
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_AlphaClip", 0f);
            m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }
    }
}
