/*
 * Each frame, one camera-facing ribbon mesh is drawn per combatant whose laser is visible, reusing
 * a pool of child objects. LateUpdate reads the runner's sim, config and camera, and casts a ray
 * in sim space from each body's eye along its yaw and pitch. It converts the ends to Unity space
 * and hands them to Draw through Next, which grows the pool only when more beams are needed than
 * ever before. Pool entries past this frame's count are switched off rather than destroyed.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The laser beams: for every body whose laser shows (<see cref="LaserRule.Visible"/>) a
    /// <see cref="LaserRibbon"/> from its gun to where the beam meets the world. The viewed
    /// body's beam leaves its first-person gun's emitter; the others' leave their eyes.
    /// Runner-owned: every runner gets one when it is created.
    /// </summary>
    public sealed class LaserSights : MonoBehaviour
    {
        /// <summary>
        /// Beam length in sim units when the ray hits nothing; a hit shortens the beam to the hit
        /// distance.
        /// </summary>
        public const float Range = 60f;
        /// <summary>
        /// Ribbon width in screen pixels; LaserRibbon.Build is given the camera's field of view and
        /// Screen.height with it.
        /// </summary>
        public const float WidthPx = 2f;
        public const float FadeLength = 8f;
        public static readonly Color BeamColor = new Color(1f, 0.1f, 0.08f, 0.8f);

        /// <summary>
        /// Mask tested against the held gun's kit value in ModuleFitted.
        /// </summary>
        private const int LaserBit = 8;

        private GameRunner _runner;
        private readonly List<Beam> _beams = new List<Beam>();

        /// <summary>
        /// One pooled beam; its vertex and UV arrays are sized once and rewritten in place every
        /// frame.
        /// </summary>
        private sealed class Beam
        {
            public GameObject Go;
            public Mesh Mesh;
            public readonly Vector3[] Verts = new Vector3[LaserRibbon.VertexCount];
            public readonly Vector2[] Uvs = new Vector2[LaserRibbon.VertexCount];
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                // The GetComponent check keeps a runner that already has one from getting a
                // second.
                if (r.GetComponent<LaserSights>() == null) r.gameObject.AddComponent<LaserSights>();
            };
        }

        /// <summary>Whether the gun the body holds carries a laser module in its kit, switched
        /// on or not.</summary>
        public static bool ModuleFitted(GameConfig cfg, CombatantState body)
        {
            // Each index is range-checked before use, so a missing loadout, a bad slot or a bad
            // weapon index answers false rather than throwing.
            if (cfg == null || body == null || body.Loadout == null || cfg.Weapons == null) return false;
            int slot = body.CurrentSlot;
            if (slot < 0 || slot >= body.Loadout.Length) return false;
            int gun = body.Loadout[slot];
            if (gun < 0 || gun >= cfg.Weapons.Length || cfg.Weapons[gun] == null) return false;
            return (body.Kit(cfg, slot) & LaserBit) != 0;
        }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
        }

        private void LateUpdate()
        {
            Sim.Sim sim = _runner != null ? _runner.Sim : null;
            GameConfig cfg = _runner != null ? _runner.Config : null;
            Camera cam = _runner != null && _runner.PlayerCamera != null ? _runner.PlayerCamera.Cam : null;
            // Counts beams drawn this frame; it is also the pool index of the next beam, and
            // everything from it onward is hidden after the loop.
            int shown = 0;
            if (sim != null && cfg != null && cam != null)
            {
                CombatantState viewed = ViewTarget.Resolve(_runner);
                for (int i = 0; i < sim.Combatants.Count; i++)
                {
                    CombatantState s = sim.Combatants[i];
                    if (!LaserRule.Visible(cfg, s)) continue;
                    Vector3 eye = SimConv.ToUnity(s.EyePosition(cfg));
                    System.Numerics.Vector3 dir = SimMath.DirectionFromAngles(s.Yaw, s.Pitch);
                    // The ray uses the sim's eye position and direction, so the end point is where
                    // the sim's world says the beam stops, up to Range.
                    float length = sim.World.Raycast(s.EyePosition(cfg), dir, Range, out float dist, out _) ? dist : Range;
                    Vector3 end = eye + SimConv.ToUnity(dir) * length;
                    Vector3 start = eye;
                    // Only the start moves to the first-person gun's emitter; the end stays at the
                    // eye ray's hit, so that beam still ends where the body aims.
                    if (viewed != null && s.Id == viewed.Id)
                    {
                        GunModel gun = Viewmodel.Instance != null ? Viewmodel.Instance.ShownGun : null;
                        if (gun != null && gun.LaserEmitter != null) start = gun.LaserEmitter.position;
                    }
                    Draw(Next(shown++), start, end, cam);
                }
            }
            // Beams beyond this frame's count are hidden, which also clears every beam when the
            // sim, config or camera is missing.
            for (int i = shown; i < _beams.Count; i++)
                if (_beams[i].Go.activeSelf) _beams[i].Go.SetActive(false);
        }

        private Beam Next(int index)
        {
            // Pool slots are filled in order, so a new object is made only when index equals the
            // pool size.
            if (index < _beams.Count) return _beams[index];
            var go = new GameObject("LaserBeam");
            go.transform.SetParent(transform, false);
            var beam = new Beam { Go = go, Mesh = new Mesh { name = "LaserBeam" } };
            go.AddComponent<MeshFilter>().sharedMesh = beam.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            // _runner is not null here, because Next is reached only when the sim came from the
            // runner.
            renderer.sharedMaterial = GunModels.TintedMaterial(_runner.UnlitMaterial, BeamColor);
            _beams.Add(beam);
            return beam;
        }

        private static void Draw(Beam beam, Vector3 start, Vector3 end, Camera cam)
        {
            if (!beam.Go.activeSelf) beam.Go.SetActive(true);
            Transform view = cam.transform;
            // The ribbon is rebuilt from the current camera every frame so that its pixel width
            // and facing follow the view.
            LaserRibbon.Build(start, end, view.position, view.forward, view.up, cam.fieldOfView,
                Screen.height, WidthPx, FadeLength, beam.Verts, beam.Uvs);
            // Vertices are assigned before triangles so that the indices refer to vertices the
            // mesh already holds.
            beam.Mesh.vertices = beam.Verts;
            beam.Mesh.uv = beam.Uvs;
            beam.Mesh.triangles = LaserRibbon.Triangles;
            // Bounds are recomputed so that culling uses the beam's new extent rather than last
            // frame's.
            beam.Mesh.RecalculateBounds();
        }
    }
}
