/*
 * Tracks per-renderer material copies by mapping each copy to the material it was cloned from.
 * When a renderer has such a copy, _BaseColor is written to and read from that copy; otherwise a
 * MaterialPropertyBlock is used. The release methods destroy copies by renderer subtree, by
 * source, or when either side has been destroyed, and they remove the map entry before destroying.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    public static class EffectTint
    {
        public static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private static readonly
            Dictionary<Material, Material> _sourceOf =
            new Dictionary<Material, Material>(512);

        /// <summary>
        /// Returns null for null input; registering the copy makes Set and Read write to it
        /// directly instead of using a block.
        /// </summary>
        public static Material Own(Material shared)
        {
            if (shared == null) return null;
            Material own = new Material(shared);
            own.name = shared.name + " (piece)";
            _sourceOf[own] = shared;
            return own;
        }

        public static bool IsOwned(Material m) =>
            m != null && _sourceOf.ContainsKey(m);

        public static Material SourceOf(Material m)
        {
            if (m == null) return null;
            Material src;
            // Materials that are not registered copies are returned unchanged.
            return _sourceOf.TryGetValue(m, out src) ? src : m;
        }

        public static void Set(Renderer r, Color c,
            MaterialPropertyBlock block)
        {
            Material m = r.sharedMaterial;
            if (m != null && _sourceOf.ContainsKey(m))
            {
                m.SetColor(BaseColorId, c);
                return;
            }
            // Without a block, a renderer without a copy is left untouched.
            if (block == null) return;
            block.SetColor(BaseColorId, c);
            r.SetPropertyBlock(block);
        }

        public static Color Read(Renderer r)
        {
            Material m = r.sharedMaterial;
            if (m != null && _sourceOf.ContainsKey(m))
                return m.GetColor(BaseColorId);
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b);
            return b.GetColor(BaseColorId);
        }

        /// <summary>
        /// Includes inactive children, then runs Forget to prune entries whose copy or source was
        /// destroyed elsewhere.
        /// </summary>
        public static void ReleaseUnder(Transform root)
        {
            if (root == null) return;
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Material m = rs[i].sharedMaterial;
                if (m == null || !_sourceOf.ContainsKey(m)) continue;
                DropCopy(m);
            }
            Forget();
        }

        public static void ReleaseMadeFrom(Material shared)
        {
            // ReferenceEquals matches by identity even after the source was destroyed, where
            // Unity's == would report it as null.
            if (ReferenceEquals(shared, null)) return;
            _dead.Clear();
            // Matches are gathered first because removing from the dictionary while enumerating it
            // would throw.
            foreach (KeyValuePair<Material, Material> pair in _sourceOf)
            {
                if (ReferenceEquals(pair.Value, shared)) _dead.Add(pair.Key);
            }
            for (int i = 0; i < _dead.Count; i++) DropCopy(_dead[i]);
            _dead.Clear();
        }

        public static void Forget()
        {
            _dead.Clear();
            foreach (KeyValuePair<Material, Material> pair in _sourceOf)
            {
                // Unity's == treats destroyed objects as null, so this catches copies already
                // destroyed and copies whose source is gone; a surviving copy is then destroyed
                // too.
                if (pair.Key == null || pair.Value == null)
                    _dead.Add(pair.Key);
            }
            for (int i = 0; i < _dead.Count; i++) DropCopy(_dead[i]);
            _dead.Clear();
        }

        /// <summary>
        /// Scratch list shared by the release methods, cleared before and after each use.
        /// </summary>
        private static readonly List<Material> _dead =
            new List<Material>(32);

        private static void DropCopy(Material copy)
        {
            _sourceOf.Remove(copy);
            if (copy == null) return;
            // Destroy is deferred and only allowed in play mode; in the editor DestroyImmediate is
            // needed.
            if (Application.isPlaying) Object.Destroy(copy);
            else Object.DestroyImmediate(copy);
        }

        public static int LiveCopies
        {
            // Prunes dead entries first, so the count includes only copies whose copy and source
            // both still exist.
            get { Forget(); return _sourceOf.Count; }
        }
    }
}
