using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The ungloved forearms on the first-person arms: skin where the hand is bare, a
    /// sleeve for the team's colour running into a cuff at the wrist, both laid along the
    /// way each glove's wrist leads. Runtime-only, never baked.
    /// </summary>
    public sealed class ViewmodelHands
    {
        public const float MinGunColourDeltaE = 20f;
        public const float MinColouredPartHueGap = 30f;
        public const float MinSameHueLightnessGap = 15f;
        public const float MinSameHueDeltaE = 25f;

        /// The sleeve's grey step in the palette.
        public const int SleeveGreyIndex = 14;

        public const float MinMagazineSeparation = 0.1f;

        /// The palette step a skin part wears.
        public const int SkinPaletteIndex = 8;

        /// How much brighter the knuckles are than the skin.
        public const float KnuckleLift = 1.1f;

        /// How far a team sleeve is laid toward the grey.
        public const float SleeveMute = 0.5f;

        /// The no-team sleeve's palette step.
        public const int NeutralSleeveIndex = 1;

        /// How far the no-team sleeve is laid toward the grey.
        public const float NeutralSleeveMute = 0.25f;

        public const float MinSleeveSkinDeltaE = 25f;

        public const float CuffLength = 0.035f;
        public const float CuffWidth = 0.062f;
        public const float SleeveLength = 0.4f;
        public const float SleeveWidth = 0.074f;

        /// The sleeve narrows toward its far end by this factor (see TaperedSleeveMesh).
        public const float SleeveTaper = 0.6f;

        /// The raised-arm rule's angle, with a band above it the sleeve must come back under
        /// before it shows again (see HiddenForRaise).
        public const float RaisedSleeveLineDegrees = 10f;
        public const float RaisedSleeveHysteresisDegrees = 2f;

        /// How far the off-hand may leave its resting home before its sleeve is tested
        /// against the raised-arm rule.
        public const float SupportOffHomeMetres = 0.005f;

        // Corners of the sleeve at or nearer than this depth are left out of the tangent test.
        private const float LensDepth = 0.01f;

        /// How much of a cuff length the sleeve overlaps the cuff by.
        private const float SleeveOverlap = 0.4f;

        /// How much of the cuff's length reaches into the hand's own box at the wrist.
        private const float CuffIntoHand = 0.3f;

        public const string FiringCuffName = "CuffOfFiringHand";
        public const string FiringSleeveName = "SleeveOfFiringHand";
        public const string SupportCuffName = "CuffOfSupportHand";
        public const string SupportSleeveName = "SleeveOfSupportHand";

        public static readonly Color SkinBase = new Color(0.8f, 0.62f, 0.51f, 1f);

        public static Color SkinColor => SkinBase;

        /// The knuckles: the skin lifted by KnuckleLift.
        public static Color KnuckleColor
        {
            get
            {
                var c = SkinBase;
                return new Color(Mathf.Min(1f, c.r * KnuckleLift), Mathf.Min(1f, c.g * KnuckleLift), Mathf.Min(1f, c.b * KnuckleLift), 1f);
            }
        }

        public static Color CuffColor => SkinBase;

        /// <summary>
        /// The sleeve's colour: the team's base colour laid toward the palette's grey, or,
        /// without a team, the dark step laid more faintly toward it.
        /// </summary>
        public static Color SleeveColor(int team)
        {
            var grey = Palette.Get(SleeveGreyIndex);
            var byTeam = team == 0 || team == 1;
            var tint = byTeam ? Palette.Team(team, Palette.Roots.Base) : Palette.Get(NeutralSleeveIndex);
            var laid = Color.Lerp(tint, grey, byTeam ? SleeveMute : NeutralSleeveMute);
            laid.a = 1f;
            return laid;
        }

        /// <summary>
        /// True when a colour is the palette's skin step.
        /// </summary>
        public static bool IsSkin(Color c)
        {
            var skin = Palette.Get(SkinPaletteIndex);
            const float eps = 0.001f;
            return Mathf.Abs(c.r - skin.r) < eps && Mathf.Abs(c.g - skin.g) < eps && Mathf.Abs(c.b - skin.b) < eps;
        }

        /// <summary>
        /// True when a part sits under a node named "...Hand" below the gun's root and
        /// not under the gun's shell.
        /// </summary>
        public static bool IsHandPart(GunModel gun, Transform part)
        {
            if (gun == null || gun.Root == null || part == null)
                return false;
            var found = false;
            var t = part;
            while (t != null && t != gun.Root)
            {
                if (gun.Shell != null && t == gun.Shell)
                    return false;
                if (t.name.EndsWith("Hand", StringComparison.Ordinal))
                    found = true;
                t = t.parent;
            }
            return found;
        }

        /// <summary>
        /// Recolours every visible hand part already wearing the skin colour: "Fingers"
        /// parts take the knuckle tone, the rest the skin tone, each through one shared
        /// tinted material. Returns the count of renderers re-coloured.
        /// </summary>
        public static int ColourHands(GunModel gun, Material source)
        {
            if (gun == null || gun.Root == null || source == null)
                return 0;
            var tinted = GunModels.TintedMaterial(source, SkinColor);
            var knuckled = GunModels.TintedMaterial(source, KnuckleColor);
            var count = 0;
            var renderers = gun.Root.GetComponentsInChildren<MeshRenderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (GunModels.IsHiddenInOwnView(gun, r) || GunModels.IsHiddenWhileAimed(gun, r))
                    continue;
                if (!IsHandPart(gun, r.transform))
                    continue;
                if (!GunModels.TryGetTint(r.sharedMaterial, out var c) || !IsSkin(c))
                    continue;
                r.sharedMaterial = r.name.StartsWith("Fingers", StringComparison.Ordinal) ? knuckled : tinted;
                count++;
            }
            return count;
        }

        /// <summary>
        /// The largest visible hand part by scale product, on the support (left) hand or
        /// the firing hand, or <c>null</c> when there is none.
        /// </summary>
        public static Transform MainHandBox(GunModel gun, bool support)
        {
            if (gun == null || gun.Root == null || (support && gun.LeftHand == null))
                return null;
            var renderers = gun.Root.GetComponentsInChildren<MeshRenderer>(true);
            Transform best = null;
            var bestVolume = -1f;
            for (var i = 0; i < renderers.Length; i++)
            {
                var t = renderers[i].transform;
                if (GunModels.IsHiddenInOwnView(gun, t) || GunModels.IsHiddenWhileAimed(gun, t))
                    continue;
                if (!IsHandPart(gun, t))
                    continue;
                if ((gun.LeftHand != null && t.IsChildOf(gun.LeftHand)) != support)
                    continue;
                var s = t.localScale;
                var v = Mathf.Abs(s.x * s.y * s.z);
                if (v <= bestVolume)
                    continue;
                bestVolume = v;
                best = t;
            }
            return best;
        }

        private readonly Transform _holder;
        private readonly Transform[] _firing;
        private readonly Transform[] _support;
        private readonly GunModel[] _guns;
        private readonly Transform _firingCuff, _firingSleeve, _supportCuff, _supportSleeve;
        private readonly MeshRenderer _firingSleeveRenderer, _supportSleeveRenderer;
        private readonly Material _sleeveNeutral, _sleeveTeam0, _sleeveTeam1;
        private bool _supportRaised;
        private Transform _gloveOf;
        private bool _gloveHidden;
        private int _team = int.MinValue;

        public ViewmodelHands(Transform holder, Material source, int layer, GunModel[] guns)
        {
            _holder = holder;
            _guns = guns;
            var count = guns != null ? guns.Length : 0;
            _firing = new Transform[count];
            _support = new Transform[count];
            for (var i = 0; i < count; i++)
            {
                if (guns[i] == null)
                    continue;
                ColourHands(guns[i], source);
                _firing[i] = MainHandBox(guns[i], false);
                _support[i] = MainHandBox(guns[i], true);
            }
            var sleeveMat = GunModels.TintedMaterial(source, CuffColor);
            _sleeveNeutral = GunModels.TintedMaterial(source, SleeveColor(-1));
            _sleeveTeam0 = GunModels.TintedMaterial(source, SleeveColor(0));
            _sleeveTeam1 = GunModels.TintedMaterial(source, SleeveColor(1));
            _firingCuff = NewBox(FiringCuffName, holder, layer, sleeveMat);
            _firingSleeve = NewBox(FiringSleeveName, holder, layer, _sleeveNeutral, true);
            _supportCuff = NewBox(SupportCuffName, holder, layer, sleeveMat);
            _supportSleeve = NewBox(SupportSleeveName, holder, layer, _sleeveNeutral, true);
            _firingSleeveRenderer = _firingSleeve.GetComponent<MeshRenderer>();
            _supportSleeveRenderer = _supportSleeve.GetComponent<MeshRenderer>();
            SetTeam(-1);
        }

        /// The firing-hand box of this gun index, or null outside the array.
        public Transform FiringHandBox(int index) => index >= 0 && index < _firing.Length ? _firing[index] : null;

        /// The support-hand box of this gun index, or null outside the array.
        public Transform SupportHandBox(int index) => index >= 0 && index < _support.Length ? _support[index] : null;

        public Transform FiringCuff => _firingCuff;
        public Transform FiringSleeve => _firingSleeve;

        public Transform SupportCuff => _supportCuff;
        public Transform SupportSleeve => _supportSleeve;

        /// Lays this frame's cuffs and sleeves: each follows the shown gun's drawn hand
        /// box, the support side follows a stand-in glove while one is active, and all are
        /// hidden while the view is photo-framed.
        public void Follow(int shownGun, Transform offHand, int team, bool photoFramed)
        {
            if (_holder == null)
                return;
            SetTeam(team);
            if (photoFramed)
            {
                Hide();
                ShowGlove(offHand, true);
                return;
            }
            var gun = shownGun >= 0 && shownGun < _guns.Length ? _guns[shownGun] : null;
            var length = gun != null && gun.Root != null ? gun.Root.localScale.x : 1f;
            var firingBox = gun != null ? _firing[shownGun] : null;
            Place(_firingCuff, _firingSleeve, Drawn(firingBox) ? firingBox : null, FiringForearm, length);
            // The glove while one stands in, else the gun's own drawn support box.
            Transform support = null;
            var scaleForCuff = length;
            // Whether the support sleeve is tested against the raised-arm rule: always for
            // a glove, for the gun's own support hand once it has left its resting home.
            var hadGlove = gun != null && offHand != null && offHand.gameObject.activeInHierarchy;
            var cuffNeedsSleeve = false;
            if (hadGlove)
            {
                support = offHand;
                scaleForCuff = 1f;
                cuffNeedsSleeve = true;
            }
            else if (gun != null && Drawn(_support[shownGun]))
            {
                support = _support[shownGun];
                cuffNeedsSleeve = gun.LeftHand != null && (gun.LeftHand.localPosition - gun.LeftHandHome).sqrMagnitude > SupportOffHomeMetres * SupportOffHomeMetres;
            }
            if (support == null || !cuffNeedsSleeve)
                _supportRaised = false;
            Place(_supportCuff, _supportSleeve, support, SupportForearm, scaleForCuff, cuffNeedsSleeve, hadGlove);
            ShowGlove(offHand, !hadGlove || _supportSleeve.gameObject.activeSelf);
        }

        /// True while the follow pass holds a grenade glove out of sight.
        public bool GrenadeHandHidden => _gloveHidden;

        /// <summary>
        /// Shows or hides a glove's renderers, restoring a newly seen glove first.
        /// </summary>
        private void ShowGlove(Transform offHand, bool on)
        {
            if (offHand == null)
                return;
            if (!ReferenceEquals(offHand, _gloveOf))
            {
                _gloveOf = offHand;
                _gloveHidden = false;
                SetRenderers(offHand, true);
            }
            if (_gloveHidden != on)
                return;
            _gloveHidden = !on;
            SetRenderers(offHand, on);
        }

        private static void SetRenderers(Transform t, bool on)
        {
            var mr = t.GetComponent<MeshRenderer>();
            if (mr != null && mr.enabled != on)
                mr.enabled = on;
            for (var i = 0; i < t.childCount; i++)
                SetRenderers(t.GetChild(i), on);
        }

        /// <summary>
        /// The raised-arm rule: compares the sleeve's highest corner tangent against the
        /// raised line, or against the wider return line while already raised.
        /// </summary>
        private bool HiddenForRaise(Transform sleeve)
        {
            var threshold = _supportRaised ? -s_raisedReturnTan : -s_raisedLineTan;
            _supportRaised = HighestSleeveTangent(sleeve) > threshold;
            return _supportRaised;
        }

        /// <summary>
        /// The highest vertical tangent (y over z, holder-local) over the sleeve's eight
        /// corners, its far end drawn in by CuffIntoHand; corners at or nearer than
        /// LensDepth are skipped.
        /// </summary>
        public static float HighestSleeveTangent(Transform sleeve)
        {
            var best = float.NegativeInfinity;
            if (sleeve == null)
                return best;
            var pos = sleeve.localPosition;
            var rot = sleeve.localRotation;
            var scale = sleeve.localScale;
            for (var i = 0; i < 8; i++)
            {
                var fraction = (i & 4) != 0 ? CuffIntoHand : 0.5f;
                var local = new Vector3(
                    ((i & 1) != 0 ? fraction : -fraction) * scale.x,
                    ((i & 2) != 0 ? fraction : -fraction) * scale.y,
                    ((i & 4) != 0 ? 0.5f : -0.5f) * scale.z);
                var corner = pos + rot * local;
                if (corner.z <= LensDepth)
                    continue;
                var tan = corner.y / corner.z;
                if (tan > best)
                    best = tan;
            }
            return best;
        }

        public void Hide()
        {
            _supportRaised = false;
            if (_gloveHidden && _gloveOf != null)
            {
                _gloveHidden = false;
                SetRenderers(_gloveOf, true);
            }
            Show(_firingCuff, false);
            Show(_firingSleeve, false);
            Show(_supportCuff, false);
            Show(_supportSleeve, false);
        }

        private void SetTeam(int team)
        {
            var t = team == 0 || team == 1 ? team : -1;
            if (t == _team)
                return;
            _team = t;
            var mat = t == 1 ? _sleeveTeam1 : t == 0 ? _sleeveTeam0 : _sleeveNeutral;
            if (mat == null)
                return;
            if (_firingSleeveRenderer != null)
                _firingSleeveRenderer.sharedMaterial = mat;
            if (_supportSleeveRenderer != null)
                _supportSleeveRenderer.sharedMaterial = mat;
        }

        /// <summary>
        /// The material both sleeves currently share.
        /// </summary>
        public Material SleeveMaterial => _firingSleeveRenderer != null ? _firingSleeveRenderer.sharedMaterial : null;

        private static bool Drawn(Transform box)
        {
            if (box == null || !box.gameObject.activeInHierarchy)
                return false;
            var mr = box.GetComponent<MeshRenderer>();
            return mr == null || mr.enabled;
        }

        /// <summary>
        /// Lays a cuff-and-sleeve pair along one forearm from a hand. <paramref name="hand"/>
        /// is the box the hand fills: the wrist is that box's WristInBox point, carried into
        /// the holder's local frame.
        /// </summary>
        private void Place(Transform cuff, Transform sleeve, Transform hand, Vector3 forearm, float scale, bool raised = false, bool cuffNeedsSleeve = false)
        {
            if (hand == null)
            {
                Show(cuff, false);
                Show(sleeve, false);
                return;
            }
            var toHolder = _holder.worldToLocalMatrix * hand.localToWorldMatrix;
            var wrist = toHolder.MultiplyPoint3x4(WristInBox);
            var rot = Quaternion.LookRotation(forearm, Vector3.up);
            // The cuff starts (CuffIntoHand x CuffLength) inside the hand's box at the wrist.
            var cuffFar = -CuffIntoHand * CuffLength * scale;
            var cuffNear = cuffFar + CuffLength * scale;
            cuff.localPosition = wrist + forearm * ((cuffFar + cuffNear) * 0.5f);
            cuff.localRotation = rot;
            cuff.localScale = new Vector3(CuffWidth * scale, CuffWidth * scale, CuffLength * scale);
            // The sleeve overlaps the cuff's near end by SleeveOverlap of a cuff length.
            var length = SleeveLength * scale;
            var taperScale = new Vector3(SleeveWidth * scale, SleeveWidth * scale, length);
            var near = cuffNear - SleeveOverlap * CuffLength * scale;
            sleeve.localPosition = wrist + forearm * (near + length * 0.5f);
            sleeve.localRotation = rot;
            sleeve.localScale = taperScale;
            // The raised-arm rule alone decides visibility.
            var show = !raised || !HiddenForRaise(sleeve);
            Show(cuff, show || !cuffNeedsSleeve);
            Show(sleeve, show);
        }

        private static void Show(Transform box, bool on)
        {
            if (box != null && box.gameObject.activeSelf != on)
                box.gameObject.SetActive(on);
        }

        /// <summary>
        /// A copy of the cube mesh whose +z cap is drawn in by SleeveTaper on x and y,
        /// built once and cached.
        /// </summary>
        public static Mesh TaperedSleeveMesh(Mesh cube)
        {
            // Every early-returning path below leaves the cache unset, so a failed first
            // build never poisons a later one.
            if (s_taperedSleeve != null)
                return s_taperedSleeve;
            if (cube == null)
                return null;
            var v = cube.vertices;
            for (var i = 0; i < v.Length; i++)
            {
                if (v[i].z > 0f)
                {
                    v[i].x *= SleeveTaper;
                    v[i].y *= SleeveTaper;
                }
            }
            var taper = new Mesh
            {
                name = "Tapered Sleeve",
                vertices = v,
                uv = cube.uv,
                triangles = cube.triangles
            };
            taper.RecalculateNormals();
            taper.RecalculateBounds();
            taper.hideFlags = HideFlags.HideAndDontSave;
            s_taperedSleeve = taper;
            return taper;
        }

        private static Mesh s_taperedSleeve;

        private static Transform NewBox(string name, Transform parent, int layer, Material material, bool tapered = false)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            if (tapered)
            {
                var mf = box.GetComponent<MeshFilter>();
                var taper = mf != null ? TaperedSleeveMesh(mf.sharedMesh) : null;
                if (taper != null)
                    mf.sharedMesh = taper;
            }
            var col = box.GetComponent<Collider>();
            if (col != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(col);
                else
                    UnityEngine.Object.DestroyImmediate(col);
            }
            box.name = name;
            box.layer = layer;
            box.transform.SetParent(parent, false);
            var r = box.GetComponent<MeshRenderer>();
            if (material != null)
                r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            box.SetActive(false);
            return box.transform;
        }

        // Forearm directions in the holder's local frame.
        public static readonly Vector3 FiringForearm = new Vector3(0.30f, -0.60f, -0.75f).normalized;

        /// <summary>
        /// The off hand's forearm direction: mostly down and slightly across.
        /// </summary>
        public static readonly Vector3 SupportForearm = new Vector3(-0.20f, -0.88f, -0.42f).normalized;

        /// <summary>
        /// The wrist's place inside a hand box, as a fraction of the box on each axis.
        /// </summary>
        public static readonly Vector3 WristInBox = new Vector3(0f, -0.25f, -0.5f);

        private static readonly float s_raisedLineTan = Mathf.Tan(RaisedSleeveLineDegrees * Mathf.Deg2Rad);
        private static readonly float s_raisedReturnTan = Mathf.Tan((RaisedSleeveLineDegrees + RaisedSleeveHysteresisDegrees) * Mathf.Deg2Rad);
    }
}
