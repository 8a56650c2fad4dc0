using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The laser shot's visual: one screen-facing ribbon laid along the shot,
    /// and the UVs along it.
    /// </summary>
    public static class LaserRibbon
    {
        /// <summary>Sections along the ribbon: 8 intervals plus 1.</summary>
        public const int Sections = 9;

        /// <summary>18: <c>Sections</c> two-vertex rings along the chord.</summary>
        public const int VertexCount = 18;

        /// <summary>2 triangles per interval, 8 intervals.</summary>
        public const int TriangleCount = 16;

        /// <summary>
        /// Both triangles of every interval share the same diagonal, so the
        /// chord is a clean quad strip.
        /// </summary>
        public static readonly int[] Triangles = BuildTriangles();

        static int[] BuildTriangles()
        {
            var indices = new int[TriangleCount * 3];
            var k = 0;
            for (var i = 0; i < Sections - 1; i++)
            {
                var a = i * 2;
                indices[k++] = a;     indices[k++] = a + 1; indices[k++] = a + 2;
                indices[k++] = a + 1; indices[k++] = a + 3; indices[k++] = a + 2;
            }
            return indices;
        }

        /// <summary>
        /// The ribbon's half-width at view depth <paramref name="depth"/>: the
        /// number that would cover <paramref name="widthPx"/> screen pixels.
        /// </summary>
        public static float HalfWidthAt(float depth, float vFovDeg, float screenHeightPx, float widthPx)
        {
            var height = Mathf.Max(1f, screenHeightPx);
            var tanHalf = Mathf.Tan(0.5f * vFovDeg * Mathf.Deg2Rad);
            return 0.5f * widthPx * depth * 2f * tanHalf / height;
        }

        /// <summary>
        /// Lay the ribbon along its own chord, widened to face <c>camPos</c>.
        /// </summary>
        /// <remarks>
        /// When <paramref name="start"/> and <paramref name="end"/> are the same
        /// point, the chord falls back to <paramref name="camForward"/>.
        /// </remarks>
        public static void Build(Vector3 start, Vector3 end, Vector3 camPos,
            Vector3 camForward, Vector3 camUp, float vFovDeg, float screenHeightPx,
            float widthPx, float fadeLength, Vector3[] verts, Vector2[] uvs)
        {
            var chord = end - start;
            var length = chord.magnitude;
            var axis = length > 1e-6f ? chord / length : camForward;
            var fade = Mathf.Max(0.001f, fadeLength);

            for (var i = 0; i < Sections; i++)
            {
                var t = i / (Sections - 1f);
                var point = start + chord * t;

                var toCamera = point - camPos;
                var depth = Mathf.Max(0.01f, Vector3.Dot(toCamera, camForward));
                var across = Vector3.Cross(axis, toCamera.sqrMagnitude > 1e-12f ? toCamera.normalized : camForward);
                across = across.magnitude < 0.0001f ? camUp : across.normalized;

                var half = HalfWidthAt(depth, vFovDeg, screenHeightPx, widthPx);
                verts[i * 2] = point - across * half;
                verts[i * 2 + 1] = point + across * half;

                // U runs along the chord in units of the fade length.
                var arc = length * t / fade;
                uvs[i * 2] = new Vector2(arc, 0f);
                uvs[i * 2 + 1] = new Vector2(arc, 1f);
            }
        }
    }
}
