/*
 * Keeps the blockout guns' tuning values and two caches that serve the runtime-built gun models.
 * TintedMaterial clones a source material once per colour and records each clone's colour so
 * TryGetTint can map it back. PurgeDestroyedMaterials sweeps out clones or sources that have been
 * destroyed, and the count members either call it or skip dead entries. CombineParts walks a built
 * GunModel's renderers and groups them under the gun root or under its moving-part handles. It
 * bakes each group through CombinedMeshFor into one mesh, then strips the original renderers and
 * filters. Baked meshes are cached by a hash of their inputs and reused only after an exact
 * compare of those inputs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Blockout models for the guns the player sees: its own viewmodel and the
    /// remote guns in hand. Each gun is a tree of primitive boxes built at
    /// runtime, one object per gun piece.
    /// </summary>
    public static partial class GunModels
    {
        /// <summary>Name of the baked mesh object <see cref="CombineParts"/> adds under each owner.</summary>
        public const string CombinedPartName = "Combined";

        private const int LongGunBareSteel = 30;

        private const int PistolBareSteel = 30;

        public const float ArPostTipBelowCentre = 0.55f;

        public const float ArAimedStandInMargin = 0.0008f;
        public const float ArSupportHandAimedDrop = 0.015f;
        public const float ArAimedStandInInset = 0.0001f;
        public const float ArAimedStandInEyeRise = 0.003f;
        public const float ArAimedStandInMorphFrom = 0.8f;

        public const float ArOwnViewRingWall = 0.0006f;
        public const float ArOwnViewRingInset = 0.0001f;
        public const float ArOwnViewRingBehindLens = 0.0005f;
        public const float ArOwnViewRingFootBury = 0.001f;
        public const string ArOwnViewRingPrefix = "SightRingOwn";
        public const string ArOwnViewDetailName = "ArOwnViewDetail";
        public const string ArOwnViewDetailPrefix = "OwnDetail";
        public const int ArOwnViewDetailBoxCount = 12;
        public const int ArOwnViewRailRibs = 6;

        public const float ArOwnViewRailRibPitch = 0.0084f;
        public const float ArOwnViewRailRibLength = 0.0047f;
        public const float ArOwnViewRibProud = 0.0004f;

        private const int RifleActionSteel = 30;

        private const float AkDotRailTopY = 0.032f;
        private const float AkDotLoopZ = 0.095f;
        private const float AkDotMountHeight = 0.0054f;

        private const float RifleGripHandForward = 0.012f;
        private const float AkGripZ = 0.3386f;
        private const float AkHandguardBellyY = -0.0211f;
        private const float ArGripZ = 0.3189f;
        private const float ArHandguardBellyY = -0.0253f;

        private const float AkHoloZ = 0.125f;
        private const float AkScopeZ = 0.0763f;

        private const float AkSideRailArmCentreY = 0.0307f;
        private const float AkSideRailArmHeight = 0.0134f;
        private const float ArScopeZ = 0.07f;
        private const float AkSideRailArmBury = 0.0001f;

        private const float RifleHoloBaseFrontInset = 0.0001f;
        private const float RifleHoloBaseBury = 0.0001f;

        private const float ArIronsTowerBelowSight = 0.008f;

        // --- MP9 ---
        public const int Mp9RailSlotCount = 11;
        public const float Mp9RailSlotFirstZ = -0.04f;
        public const float Mp9RailSlotPitch = 0.0169f;
        public const float Mp9RailAimedEndZ = 0.135f;
        private const int SmgActionSteel = 30;

        public const float Mp5IronsSightHeight = 0.0625f;
        public const float Mp5IronsAdsZ = 0.34f;
        public const float Mac10IronsSightHeight = 0.0505f;
        public const float Mac10IronsAdsZ = 0.31f;

        public const float Mp9IronsSightHeight = 0.064f;
        public const float Mp9IronsAdsZ = 0.3f;

        public const float SmgSuppressorLength = 0.1266f;
        public const float SmgSuppressorSide = 0.0253f;
        public const float SmgSuppressorOverlap = 0.004f;
        public const float SmgGripSide = 0.0186f;
        public const float SmgGripHeight = 0.0464f;
        private const float Mp5OpticRailTopY = 0.0423f;
        private const float Mac10OpticRailTopY = 0.038f;
        private const float Mp9OpticRailTopY = 0.0516f;
        private const float Mp5HoloZ = 0.108f;
        private const float Mp5ScopeZ = 0.085f;

        private const float Mac10HoloZ = 0.083f;
        private const float Mac10HoloRearZ = 0.0305f;
        private const float Mac10HoloBodyWidth = 0.0318f;

        private const float Mp9HoloZ = 0.04f;

        // Palette indices.
        private const int Gunmetal = 14;
        private const int NearBlack = 9;
        private const int Wood = 6;
        private const int Orange = 5;
        private const int Skin = 8;

        public const float SuppressorWidth = 0.03f;
        public const float PistolSuppressorWidth = 0.026f;
        public const float SuppressorLength = 0.15f;
        public const float PistolSuppressorLength = 0.12f;
        public const float SuppressorBury = 0.004f;
        public const float SuppressorMuzzleAhead = 0.002f;

        public const float GripBury = 0.001f;

        public const float LaserEmitterAhead = 0.001f;

        public const float LaserMinBelowAimAxis = 0.015f;
        public const float MidScopeTubeEndBury = 0.0001f;
        public const float MidScopeMountWidth = 0.022f;
        public const float MidScopeMountLength = 0.04f;
        public const int MidScopeFibreStripPalette = 30;
        public const float MidScopeEyepieceLensProud = 0.0008f;
        public const int MidScopeEyepieceLensPalette = 35;

        /// <summary>Returns the tint instance for <paramref name="source"/> tinted
        /// <paramref name="color"/> -- the same instance every time, so every gun of a
        /// tint shares one material. A null <paramref name="source"/> returns null.</summary>
        public static Material TintedMaterial(Material source, Color color)
        {
            // A null source returns before any cache lookup, so no set is ever keyed to a null
            // source.
            if (source == null) return null;
            // Sets are found by a linear scan that compares each set's source with Unity's
            // overloaded ==.
            TintSet set = null;
            for (int i = 0; i < _tintSets.Count; i++)
                if (_tintSets[i].Source == source) { set = _tintSets[i]; break; }
            // A cached clone that has been destroyed compares equal to null, so it falls through
            // to a rebuild instead of being returned.
            if (set != null && set.ByColor.TryGetValue(color, out Material hit) && hit != null)
                return hit;
            // Purging only on a miss keeps the hit path cheap. It also drops this colour's stale
            // entry, and its reverse mapping, when the cached clone was destroyed.
            PurgeDestroyedMaterials();
            if (set == null)
            {
                set = new TintSet { Source = source };
                _tintSets.Add(set);
            }
            // The clone's name carries the colour as RGBA hex: a source named "Steel" tinted pure
            // red becomes "Steel #FF0000FF".
            var material = new Material(source)
            {
                name = source.name + " #" + ColorUtility.ToHtmlStringRGBA(color)
            };
            // URP and every built-in pipeline name the map colour differently -- set both, or
            // the channel silently does nothing on the pipeline that is not running.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // Both maps are written together. ByColor finds a clone by colour and _tintOf maps the
            // clone back for TryGetTint. Colour keys compare exactly, so colours that differ in
            // any channel by any amount get separate clones.
            set.ByColor[color] = material;
            _tintOf[material] = color;
            return material;
        }

        /// <summary>The tint a <see cref="TintedMaterial"/> result was given. False for null
        /// and for anything that is not such a tint.</summary>
        public static bool TryGetTint(Material material, out Color color)
        {
            // Assigned first so the out value is default on every false return.
            color = default;
            if (material == null) return false;
            // Only clones made by TintedMaterial are entered here, so a source material or any
            // other material gives false.
            return _tintOf.TryGetValue(material, out color);
        }

        /// <summary>Sweeps the cache for destroyed materials, and drops every tint of a
        /// source that has been destroyed.</summary>
        public static void PurgeDestroyedMaterials()
        {
            // Walks backwards so RemoveAt(s) does not skip the set that follows.
            for (int s = _tintSets.Count - 1; s >= 0; s--)
            {
                var set = _tintSets[s];
                if (set.Source != null)
                {
                    // Dead keys are gathered into the shared list first because the dictionary
                    // cannot be changed while it is being enumerated. The list is cleared again
                    // for each set.
                    _deadTints.Clear();
                    foreach (var kv in set.ByColor)
                        if (kv.Value == null) _deadTints.Add(kv.Key);
                    for (int i = 0; i < _deadTints.Count; i++)
                    {
                        // The reverse mapping is removed before the colour entry, because it is
                        // looked up through that entry's value.
                        _tintOf.Remove(set.ByColor[_deadTints[i]]);
                        set.ByColor.Remove(_deadTints[i]);
                    }
                }
                else
                {
                    // The source itself is gone, which takes every tint of it with it.
                    foreach (var kv in set.ByColor) { _tintOf.Remove(kv.Value); DestroyNow(kv.Value); }
                    _tintSets.RemoveAt(s);
                }
            }
        }

        /// <summary>Live tint materials across every source.</summary>
        public static int CachedMaterialCount
        {
            // Purges first, so sets of destroyed sources are already gone, then sums the live
            // clones of each remaining set.
            get { PurgeDestroyedMaterials(); int n = 0; for (int s = 0; s < _tintSets.Count; s++) n += CountLive(_tintSets[s]); return n; }
        }

        /// <summary>Live tint materials of one source.</summary>
        public static int CachedMaterialCountFor(Material source)
        {
            // A destroyed source also compares equal to null here and gives 0.
            if (source == null) return 0;
            for (int s = 0; s < _tintSets.Count; s++)
                if (_tintSets[s].Source == source) return CountLive(_tintSets[s]);
            return 0;
        }

        /// <summary>
        /// Counts only clones that still exist, since destroyed ones can stay in the map until the
        /// next purge.
        /// </summary>
        private static int CountLive(TintSet set)
        {
            int n = 0;
            foreach (var kv in set.ByColor) if (kv.Value != null) n++;
            return n;
        }

        /// <summary>
        /// Destroys on the right path for the context: <c>Destroy</c> at runtime,
        /// <c>DestroyImmediate</c> in edit mode.
        /// </summary>
        private static void DestroyNow(Object o)
        {
            // Unity does not allow Destroy in edit mode, so DestroyImmediate is used there. At
            // runtime the object goes away at the end of the frame.
            if (o == null) return;
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Hides the RightHand/LeftHand stand-ins under <paramref name="gunRoot"/>.
        /// </summary>
        public static void HideHeldHands(Transform gunRoot)
        {
            if (gunRoot == null) return;
            // Inactive objects are included, and the name match is exact at any depth, including
            // gunRoot itself. Every object with either name is switched off, not only the first.
            var all = gunRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string n = all[i].name;
                if (n == "RightHand" || n == "LeftHand")
                    all[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Welds the renderers under <see cref="GunModel.Root"/> into one baked mesh per owner.
        /// With <paramref name="keepMovingParts"/> the magazine, cycle part, hands and shell are
        /// owners of their own, so they keep a separate mesh and can still be posed. A
        /// switched-off subtree stays out of the bake. Returns the number of meshes built; 0 when
        /// any renderer has no material or an unreadable mesh.
        /// </summary>
        public static int CombineParts(GunModel model, bool keepMovingParts, ShadowCastingMode shadows, bool receiveShadows)
        {
            // A null model or root builds nothing and reports 0.
            if (model == null || model.Root == null) return 0;
            Transform root = model.Root;
            // The gun root is always entry 0. OwnerOf starts its search at index 1 and depends on
            // this.
            var owners = new List<Transform>(6);
            owners.Add(root);
            if (keepMovingParts)
            {
                // AddOwner skips null handles, the root, duplicates and handles outside the root,
                // so the list holds at most six owners.
                AddOwner(owners, root, model.Magazine);
                AddOwner(owners, root, model.CyclePart);
                AddOwner(owners, root, model.LeftHand);
                AddOwner(owners, root, model.RightHand);
                AddOwner(owners, root, model.Shell);
            }
            // Only the shell's own active flag is ignored by IsSwitchedOff. With keepMovingParts,
            // a hidden shell is still baked into its own mesh; without it, a hidden shell is left
            // out like any other switched-off part.
            Transform casing = keepMovingParts ? model.Shell : null;

            // Inactive objects are included so this validation pass checks them too, and the
            // grouping pass then filters them through IsSwitchedOff.
            var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            // Every renderer is checked before anything is changed. A model with a single renderer
            // lacking a material, or a single unreadable mesh, is left untouched and the call
            // returns 0.
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                // Earlier baked objects are skipped in both passes, so they are never welded into
                // a new bake.
                if (r.gameObject.name == CombinedPartName) continue;
                if (r.sharedMaterial == null) return 0;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null && !f.sharedMesh.isReadable) return 0;
            }

            var groups = new List<PartGroup>(owners.Count);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                if (r.gameObject.name == CombinedPartName) continue;
                // Disabled renderers are not welded and remain as separate, untouched objects.
                if (!r.enabled) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                if (IsSwitchedOff(r.transform, root, casing)) continue;  // a switched-off subtree is off, not welded in
                // Groups are found by a linear search on owner. The first renderer met for an
                // owner creates its group, so group order follows renderer traversal order.
                Transform owner = OwnerOf(r.transform, root, owners);
                PartGroup group = null;
                for (int j = 0; j < groups.Count; j++)
                    if (groups[j].Owner == owner) { group = groups[j]; break; }
                if (group == null) { group = new PartGroup(owner); groups.Add(group); }
                // The matrix maps part space into owner space, so the bake, parented at identity
                // under that owner, lands where the parts stood.
                group.Add(r, f.sharedMesh, LocalMatrix(r.transform, owner));
            }

            int built = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                PartGroup group = groups[i];
                if (group.Renderers.Count == 0) continue;
                // The label is the variant plus owner name. For a root "Awp" with mask 3 and owner
                // "Magazine" it is "Awp [kit 3]/Magazine", which BuildCombinedMesh prefixes with
                // "Gun ".
                Mesh baked = CombinedMeshFor(group, VariantLabel(model) + "/" + group.Owner.name);
                // The owner's layer is copied so the baked part renders on the same layer as the
                // parts it replaces.
                var part = new GameObject(CombinedPartName) { layer = group.Owner.gameObject.layer };
                // Not keeping the world position gives an identity local transform, matching the
                // space LocalMatrix produced.
                part.transform.SetParent(group.Owner, false);
                part.AddComponent<MeshFilter>().sharedMesh = baked;
                var merged = part.AddComponent<MeshRenderer>();
                // Material slots are in group order, which matches the submesh index each part was
                // assigned.
                merged.sharedMaterials = group.Materials.ToArray();
                merged.shadowCastingMode = shadows;
                merged.receiveShadows = receiveShadows;
                built++;
                // Only the renderer and filter are destroyed. The GameObjects and transforms stay,
                // so handles such as the magazine still exist to be posed.
                for (int j = 0; j < group.Renderers.Count; j++)
                {
                    MeshRenderer r = group.Renderers[j];
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    DestroyNow(r);
                    DestroyNow(f);
                }
            }
            // One mesh per non-empty group, so the count never exceeds the number of owners.
            return built;
        }

        /// <summary>Names a build for its baked meshes: the root's name, its kit mask and, for a
        /// holo or 2.5x scope, the sight's tag.</summary>
        public static string VariantLabel(GunModel model)
        {
            // A negative mask adds no kit suffix, and concatenating null adds nothing for other
            // sights. Mask 5 with a holo gives "name [kit 5] [tag]".
            string label = model.Root.name;
            return (model.Mask < 0 ? label : label + " [kit " + model.Mask + "]")
                 + (model.Sight == SightKind.Holo || model.Sight == SightKind.Scope2_5 ? " [" + SightDefs.Tag(model.Sight) + "]" : null);
        }

        private static void AddOwner(List<Transform> owners, Transform root, Transform handle)
        {
            // The root is already owner 0, so it is not added again.
            if (handle == null || handle == root || owners.Contains(handle)) return;
            if (!handle.IsChildOf(root)) return;
            owners.Add(handle);
        }

        private static bool IsSwitchedOff(Transform part, Transform root, Transform toggled)
        {
            // Checks the part itself and each ancestor up to, but not including, the root, so a
            // deactivated root does not count as switched off.
            for (Transform t = part; t != null && t != root; t = t.parent)
                if (t != toggled && !t.gameObject.activeSelf) return true;
            return false;
        }

        /// <summary>The nearest owned ancestor, or the gun root.</summary>
        private static Transform OwnerOf(Transform part, Transform root, List<Transform> owners)
        {
            // The inner loop starts at 1 to skip the root. Walking upward, the first match wins,
            // so a handle nested inside another handle owns its own parts.
            for (Transform t = part; t != null && t != root; t = t.parent)
                for (int i = 1; i < owners.Count; i++)
                    if (owners[i] == t) return t;
            return root;
        }

        /// <summary>
        /// The part's transform expressed in its owner's space.
        /// </summary>
        private static Matrix4x4 LocalMatrix(Transform part, Transform owner)
        {
            Matrix4x4 m = Matrix4x4.identity;
            // Each step pre-multiplies by the parent's local TRS. For example, a part at (0,0,0.1)
            // under a child at (0,0.02,0) of the owner gives a translation of (0,0.02,0.1). The
            // owner's own transform is left out.
            for (Transform t = part; t != null && t != owner; t = t.parent)
                m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
            return m;
        }

        /// <summary>Baked meshes still alive in the cache.</summary>
        public static int CombinedMeshCount
        {
            get
            {
                int n = 0;
                // Destroyed meshes stay in their buckets until CombinedMeshFor next visits that
                // bucket. They are not counted here.
                foreach (KeyValuePair<int, List<CombinedMesh>> pair in _combinedMeshes)
                    for (int i = 0; i < pair.Value.Count; i++) if (pair.Value[i].Mesh != null) n++;
                return n;
            }
        }

        /// <summary>
        /// The baked mesh for a group, reused when an earlier bake had the very same inputs.
        /// The hash only picks the bucket; a hit still has to pass <see cref="Matches"/>.
        /// Destroyed entries are dropped on the way.
        /// </summary>
        private static Mesh CombinedMeshFor(PartGroup group, string label)
        {
            // Different inputs can share a hash and so a bucket; Matches decides whether an entry
            // is actually reused.
            int key = HashOf(group);
            if (!_combinedMeshes.TryGetValue(key, out List<CombinedMesh> bucket))
            {
                bucket = new List<CombinedMesh>(1);
                _combinedMeshes[key] = bucket;
            }
            // Walks backwards so RemoveAt keeps the remaining indices valid. Dead entries are
            // removed only in the bucket being visited.
            for (int i = bucket.Count - 1; i >= 0; i--)
            {
                CombinedMesh cached = bucket[i];
                if (cached.Mesh == null) bucket.RemoveAt(i);
                else if (Matches(cached, group)) return cached.Mesh;
            }
            // The inputs are stored as array snapshots, so the key a later bake is compared
            // against cannot change.
            var entry = new CombinedMesh
            {
                Mesh = BuildCombinedMesh(group, label),
                SubMeshCount = group.Materials.Count,
                SubMesh = group.SubMesh.ToArray(),
                Source = group.Source.ToArray(),
                Matrix = group.Matrix.ToArray()
            };
            bucket.Add(entry);
            return entry.Mesh;
        }

        /// <summary>Order-dependent mix of each part's material slot, source mesh and matrix.</summary>
        private static int HashOf(PartGroup group)
        {
            // Integer overflow wraps in the default unchecked context. The mix depends on order,
            // so the same parts listed in another order bake a separate mesh.
            int hash = group.Materials.Count;
            for (int i = 0; i < group.Matrix.Count; i++)
            {
                hash = hash * 31 + group.SubMesh[i];
                hash = hash * 31 + group.Source[i].GetHashCode();
                Matrix4x4 m = group.Matrix[i];
                for (int k = 0; k < 16; k++)
                    hash = hash * 31 + m[k].GetHashCode();
            }
            return hash;
        }

        /// <summary>Exact compare of a cached bake's inputs with a group's.</summary>
        private static bool Matches(CombinedMesh cached, PartGroup group)
        {
            // Source meshes compare by Unity ==, and each matrix compares element by element with
            // exact floats, so a tiny float difference means a new bake.
            if (cached.SubMeshCount != group.Materials.Count || cached.Matrix.Length != group.Matrix.Count) return false;
            for (int i = 0; i < cached.Matrix.Length; i++)
            {
                if (cached.SubMesh[i] != group.SubMesh[i]) return false;
                if (cached.Source[i] != group.Source[i]) return false;
                if (!cached.Matrix[i].Equals(group.Matrix[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Bakes every part of the group into one mesh with one submesh per material slot.
        /// Tangents and UVs are carried only when every source mesh has a full set of them.
        /// </summary>
        private static Mesh BuildCombinedMesh(PartGroup group, string label)
        {
            int subMeshCount = group.Materials.Count;
            // Capacity assumes 24 vertices per part, the vertex count of Unity's cube primitive.
            var vertices = new List<Vector3>(group.Matrix.Count * 24);
            var normals = new List<Vector3>(group.Matrix.Count * 24);
            var tangents = new List<Vector4>(group.Matrix.Count * 24);
            var uvs = new List<Vector2>(group.Matrix.Count * 24);
            // One triangle list per material slot; group.SubMesh[i] picks the list that part i's
            // triangles go into.
            var triangles = new List<int>[subMeshCount];
            for (int i = 0; i < subMeshCount; i++) triangles[i] = new List<int>(64);

            // Decided across all sources before baking so the tangent and UV arrays stay as long
            // as the vertex array. A single source without UVs drops UVs from the whole bake.
            bool withTangents = true;
            bool withUvs = true;
            for (int i = 0; i < group.Source.Count; i++)
            {
                Mesh source = group.Source[i];
                if (source.tangents == null || source.tangents.Length != source.vertexCount) withTangents = false;
                if (source.uv == null || source.uv.Length != source.vertexCount) withUvs = false;
            }

            for (int i = 0; i < group.Matrix.Count; i++)
            {
                Mesh source = group.Source[i];
                Matrix4x4 m = group.Matrix[i];
                // Normals use the inverse transpose so non-uniform scale keeps them perpendicular.
                // With scale (2,1,1), normal (1,1,0) maps to (0.5,1,0) before normalising; the
                // plain matrix would give (2,1,0), tilted the wrong way.
                Matrix4x4 normalMatrix = m.inverse.transpose;
                // A negative determinant comes from an odd number of negative scale axes, as with
                // scale (-1,1,1), whose determinant is -1.
                bool mirrored = m.determinant < 0f;  // a mirrored part needs its winding flipped
                // This part's indices are offset past the vertices that earlier parts already
                // added.
                int baseVertex = vertices.Count;
                Vector3[] srcVertices = source.vertices;
                Vector3[] srcNormals = source.normals;
                Vector4[] srcTangents = withTangents ? source.tangents : null;
                Vector2[] srcUvs = withUvs ? source.uv : null;
                for (int v = 0; v < srcVertices.Length; v++)
                {
                    vertices.Add(m.MultiplyPoint3x4(srcVertices[v]));
                    // Missing or mismatched normals fall back to straight up rather than leaving
                    // the arrays uneven.
                    normals.Add(srcNormals != null && srcNormals.Length == srcVertices.Length
                        ? normalMatrix.MultiplyVector(srcNormals[v]).normalized
                        : Vector3.up);
                    if (withTangents)
                    {
                        Vector3 tangent = m.MultiplyVector(new Vector3(srcTangents[v].x, srcTangents[v].y, srcTangents[v].z)).normalized;
                        // The tangent's w sign is flipped on mirrored parts so the bitangent keeps
                        // the right handedness.
                        tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, mirrored ? -srcTangents[v].w : srcTangents[v].w));
                    }
                    if (withUvs) uvs.Add(srcUvs[v]);
                }
                List<int> target = triangles[group.SubMesh[i]];
                // Every submesh of the source goes into the one slot assigned to the part.
                for (int s = 0; s < source.subMeshCount; s++)
                {
                    int[] tris = source.GetTriangles(s);
                    // Reads whole triangles only; trailing indices that do not make a full
                    // triangle are ignored.
                    for (int k = 0; k + 2 < tris.Length; k += 3)
                    {
                        target.Add(baseVertex + tris[k]);
                        if (mirrored)
                        {
                            // Swapping the second and third indices reverses the winding, so
                            // mirrored faces still face outward.
                            target.Add(baseVertex + tris[k + 2]);
                            target.Add(baseVertex + tris[k + 1]);
                        }
                        else
                        {
                            target.Add(baseVertex + tris[k + 1]);
                            target.Add(baseVertex + tris[k + 2]);
                        }
                    }
                }
            }

            var mesh = new Mesh { name = "Gun " + label };
            // Above 65535 vertices the 32-bit index format is used; otherwise 16-bit indices keep
            // the mesh smaller.
            mesh.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            if (withTangents) mesh.SetTangents(tangents);
            if (withUvs) mesh.SetUVs(0, uvs);
            mesh.subMeshCount = subMeshCount;
            for (int i = 0; i < subMeshCount; i++)
                mesh.SetTriangles(triangles[i], i, false);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Forwards every argument unchanged to BoxCore.
        /// </summary>
        private static Transform LongGunBoxRot(Transform parent, string name, Vector3 center, Vector3 size, Vector3 euler, Color color, Material material, int layer)
        {
            return BoxCore(parent, name, center, size, euler, color, material, layer);
        }

        /// <summary>
        /// Builds the Awp with its default attachment mask by delegating to the four-argument
        /// overload.
        /// </summary>
        public static GunModel BuildAwp(Transform parent, Material material, int layer)
        {
            return BuildAwp(parent, material, layer, AttachmentDefs.DefaultMask(WeaponId.Awp));
        }
    }
}
