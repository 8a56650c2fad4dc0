/*
 * Measures weapon models once off-screen, poses displays from their markers when a model can't be
 * measured, stocks each rack with a permanent drop, and builds the stat-card and wall-caption text
 * and objects. Stock fills the drop-id array that ties each drop to its rack, and MeasureModel
 * caches bounds in the shared _measured dictionary so later calls for the same id skip the build.
 * For a weapon, CardLines gives five lines that CardText, WallCardLines, WallCardText and
 * PromptCardText each reshape. BuildWallCards and RefreshWallCards build one WorldSign per rack
 * and then even out letter sizes across every built card, so any rebuild re-equalises the whole
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Model measuring, the unmeasured display pose, stocking the racks, and the
    /// stat card and wall caption text.
    /// </summary>
    public sealed partial class RangeGunRack
    {
        public const float CardTextSideMargin = 0.07f;
        public const float CardPaperMetres = 10f;
        public const BodyPart CardPaperPart = BodyPart.UpperTorso;
        public const string RedDotTag = "RED DOT";
        public const string BestCaseTag = "BEST CASE";
        public const string OneShotWords = "ONE SHOT";
        public const float CardNameMinCapMetres = 0.12f;
        public const string WallHeaderBox = "armoury display header";
        /// <summary>
        /// After BuildWallCaption auto-sizes the caption, its capital height is capped to this
        /// share of the header box height; a 0.5 m tall header allows 0.29 m capitals.
        /// </summary>
        public const float WallCaptionCapShare = 0.58f;
        public const float WallCaptionMaxWidth = 14f;
        /// <summary>
        /// Distance the caption sits in front of the header's face along the outward direction, so
        /// the text lies outside the box rather than on its surface.
        /// </summary>
        public const float WallCaptionOffFace = 0.006f;
        public const string WallCaptionName = "Weapon Wall Caption";
        /// <summary>
        /// Percent sizes written into rich-text size tags by WallCardText, for the name line, the
        /// class line, the last (result) line and the line before the last, in that order.
        /// </summary>
        public const int WallNameSizePercent = 150;
        public const int WallClassSizePercent = 125;
        public const int WallResultSizePercent = 145;
        public const int WallHeadingSizePercent = 85;
        /// <summary>
        /// Applied to each face's lineSpacing in FitCard; the negative value pulls the card's lines
        /// closer together.
        /// </summary>
        public const float WallCardLineSpacing = -25f;
        public const float WallNameSideMargin = 0.13f;

        /// <summary>
        /// The weapon model's bounds in its holder's space, built once off-screen and
        /// cached per id. False when the model has no visible mesh.
        /// </summary>
        public static bool MeasureModel(WeaponId id, out Bounds bounds)
        {
            // A failed measurement is never stored, so a model with no visible mesh is built and
            // measured again on every call.
            if (_measured.TryGetValue(id, out bounds))
            {
                return true;
            }
            // Zero-size bounds are what the out parameter carries on every false return.
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            GameObject holder = new GameObject("Rack measure " + id);
            // The finally block destroys the holder and everything built under it on every return
            // path, including the early false ones.
            try
            {
                holder.transform.position = new Vector3(0f, -1000f, 0f);
                GunModel model = GunModels.Build(id, holder.transform, null, 0);
                if (model == null || model.Root == null)
                {
                    return false;
                }
                Transform root = model.Root;
                // Resetting the root to identity keeps any placement offset from the model builder
                // out of the measured bounds.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                // The loop below skips meshes on inactive objects, so anything left inactive here
                // is excluded from the bounds.
                GunModels.HideHeldHands(root);
                bool any = false;
                // Combined with each filter's localToWorld, this maps mesh space into holder
                // space, so the holder's -1000 placement cancels out of the result.
                Matrix4x4 toHolder = holder.transform.worldToLocalMatrix;
                MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(false);
                for (int i = 0; i < filters.Length; i++)
                {
                    Mesh mesh = filters[i].sharedMesh;
                    if (mesh == null || !filters[i].gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    Matrix4x4 toLocal = toHolder * filters[i].transform.localToWorldMatrix;
                    Bounds local = mesh.bounds;
                    // The eight corners of the mesh's local box: bit 0 picks the x sign, bit 1 the
                    // y sign, bit 2 the z sign, so corner 5 (binary 101) is (+x, -y, +z).
                    // Transforming corners keeps rotated children correct and yields an
                    // axis-aligned box around them.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 sign = new Vector3(
                            (corner & 1) == 0 ? -1f : 1f,
                            (corner & 2) == 0 ? -1f : 1f,
                            (corner & 4) == 0 ? -1f : 1f);
                        Vector3 point = toLocal.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign));
                        // The first point seeds a zero-size box so the origin is not swept into
                        // the result.
                        if (!any)
                        {
                            bounds = new Bounds(point, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                    }
                }
                // No active mesh with a shared mesh was found; nothing is cached.
                if (!any)
                {
                    return false;
                }
                _measured[id] = bounds;
                return true;
            }
            finally
            {
                // DestroyImmediate removes the holder at once, in edit mode as well as in play.
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        /// <summary>
        /// A display's pose without a measured model: lifted by DisplayLift, set back
        /// to DisplayPanelGap in front of the panel face, and turned across the room
        /// direction. False when the display has no clear side.
        /// </summary>
        public static bool DisplayPose(MapLayout layout, int n, Marker gun,
            out Vector3 position, out Quaternion rotation)
        {
            // The out values default to the marker position and identity, so a false return still
            // leaves usable values.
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
            // With a panel present the display is moved back toward it until it sits
            // DisplayPanelGap in front of the face; a marker 0.4 in front gives a set-back of 0.3.
            // A marker already within the gap or behind the face gets no set-back.
            float setBack = 0f;
            float panelInFront;
            if (PanelFaceDepth(layout, n, base0, toRoom, out panelInFront))
            {
                setBack = Mathf.Max(0f, panelInFront - DisplayPanelGap);
            }
            position = base0 + Vector3.up * DisplayLift - toRoom * setBack;
            // Up crossed with toRoom lies along the wall, so the model's forward runs parallel to
            // the panel with its side toward the room.
            rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, toRoom), Vector3.up);
            return true;
        }

        /// <summary>
        /// Places one permanent drop per rack marker and records its id in
        /// <paramref name="dropIds"/> (-1 where none). Returns how many were placed.
        /// </summary>
        public static int Stock(Sim.Sim sim, MapLayout layout, int[] dropIds)
        {
            // Every slot is reset to -1 before any early return, so racks without a marker or with
            // a refused placement read as -1.
            if (dropIds != null)
            {
                for (int i = 0; i < dropIds.Length; i++)
                {
                    dropIds[i] = -1;
                }
            }
            if (sim == null || layout == null)
            {
                return 0;
            }
            int placed = 0;
            // The rack index doubles as the weapon id: rack i is stocked with (WeaponId)i.
            for (int i = 0; i < RackCount; i++)
            {
                Marker gun;
                if (!RangeMarkers.TryGet(layout, "rack.gun." + i, out gun))
                {
                    continue;
                }
                int id = DroppedWeapons.PlacePermanent(sim, (WeaponId)i, gun.Position);
                if (id < 0)
                {
                    Debug.LogWarning("[Solrivio] Range: rack " + i + " (" + (WeaponId)i
                        + ") could not be placed; the drop pool refused it.");
                }
                else
                {
                    // An array shorter than RackCount still counts the placement but cannot record
                    // its id.
                    if (dropIds != null && i < dropIds.Length)
                    {
                        dropIds[i] = id;
                    }
                    placed++;
                }
            }
            return placed;
        }

        /// <summary>
        /// Any kind not listed here, including values outside the enum, reads as KNIFE.
        /// </summary>
        public static string KindLabel(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Rifle:
                    return "RIFLE";
                case WeaponKind.Smg:
                    return "SMG";
                case WeaponKind.Sniper:
                    return "SNIPER";
                case WeaponKind.Shotgun:
                    return "SHOTGUN";
                case WeaponKind.Pistol:
                    return "PISTOL";
                default:
                    return "KNIFE";
            }
        }

        public static string SightTag(SightKind sight)
        {
            // The default sight gives an empty tag, which callers test by its length.
            return sight != default(SightKind) ? SightDefs.Word(sight) : "";
        }

        /// <summary>
        /// The five card lines: name, class (with a red dot tag), damage, rate/magazine/range
        /// and the paper line.
        /// </summary>
        public static string[] CardLines(WeaponDef weapon, GameConfig cfg)
        {
            if (weapon == null)
            {
                return new string[0];
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string name = string.IsNullOrEmpty(weapon.Name) ? "WEAPON" : weapon.Name.ToUpperInvariant();
            string kind = KindLabel(weapon.Kind);
            // A reflex optic adds the red-dot word to the class line after three spaces, e.g.
            // "RIFLE   " followed by the tag.
            if (CrosshairLook.HasReflexOptic(weapon))
            {
                kind = kind + "   " + SightTag(SightKind.RedDot);
            }
            // Near and far damage go through Number, so 30 and 22.5 read "DAMAGE 30 / 22.5"; more
            // than one pellet appends the count, e.g. "  x 8".
            string damage = "DAMAGE " + Number(weapon.DamageNear) + " / " + Number(weapon.DamageFar);
            if (weapon.Pellets > 1)
            {
                damage = damage + "  x " + weapon.Pellets.ToString(inv);
            }
            string stats = "RPM " + Number(weapon.Rpm) + "   MAG " + weapon.MagSize.ToString(inv)
                + "   RANGE " + Number(weapon.Range) + " M";
            string paper = PaperLine(weapon, cfg);
            // The order is relied on elsewhere: WallCardLines takes index 4 as the paper line and
            // PromptCardText rewrites index 1.
            return new[] { name, kind, damage, stats, paper };
        }

        /// <summary>
        /// Hits (or trigger pulls) and time to kill on paper at CardPaperMetres.
        /// </summary>
        public static string PaperLine(WeaponDef weapon, GameConfig cfg)
        {
            // Number(10) gives "10", so the head reads "10 M ON PAPER: ".
            string head = Number(CardPaperMetres) + " M ON PAPER: ";
            if (weapon == null || cfg == null)
            {
                return head + "--";
            }
            RangePaper paper = RangeScore.Paper(weapon, cfg, CardPaperMetres, CardPaperPart);
            if (paper.OutOfRange)
            {
                return head + "OUT OF RANGE";
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string time = paper.Seconds.ToString("0.00", inv) + " S";
            // Best-case results change the head and count trigger pulls; 3 pulls in 0.5 s read "10
            // M BEST CASE: 3 PULLS  0.50 S".
            if (paper.BestCase)
            {
                string bestHead = Number(CardPaperMetres) + " M " + BestCaseTag + ": ";
                if (paper.Pulls == 1)
                {
                    return bestHead + OneShotWords;
                }
                return bestHead + paper.Pulls.ToString(inv) + " PULLS  " + time;
            }
            // A single hit reads ONE SHOT and drops the time.
            if (paper.Hits == 1)
            {
                return head + OneShotWords;
            }
            return head + paper.Hits.ToString(inv) + " HITS  " + time;
        }

        /// <summary>
        /// The wall card's lines: name, class and the paper line's result.
        /// </summary>
        public static string[] WallCardLines(WeaponDef weapon, GameConfig cfg)
        {
            string[] lines = CardLines(weapon, cfg);
            // Fewer than five lines means CardLines had no weapon; the empty array is passed
            // through unchanged.
            if (lines.Length < 5)
            {
                return lines;
            }
            string head, result;
            // A paper line with no ": " split keeps its whole text as the third line; otherwise
            // only the result survives, e.g. "3 HITS  0.42 S".
            if (!SplitPaperLine(lines[4], out head, out result))
            {
                return new[] { lines[0], lines[1], lines[4] };
            }
            return new[] { lines[0], lines[1], result };
        }

        public static string WallCaption
        {
            // Built from the same distance as the paper lines, e.g. "HITS AND TIME TO KILL AT 10
            // M, ON PAPER".
            get { return "HITS AND TIME TO KILL AT " + Number(CardPaperMetres) + " M, ON PAPER"; }
        }

        public static Color WallCaptionColor
        {
            get { return RangeStations.KeycapInk; }
        }

        /// <summary>
        /// The caption on the wall header box, facing the way the first card faces,
        /// auto-sized to the box and then capped to WallCaptionCapShare of its height.
        /// Null when the header box or the first card marker is missing.
        /// </summary>
        public static TextMeshPro BuildWallCaption(Transform parent, MapLayout layout)
        {
            if (layout == null)
            {
                return null;
            }
            Box header = default(Box);
            bool found = false;
            // Linear search by name; the first box named WallHeaderBox wins.
            for (int i = 0; i < layout.Boxes.Count; i++)
            {
                if (layout.Boxes[i].Name == WallHeaderBox)
                {
                    header = layout.Boxes[i];
                    found = true;
                    break;
                }
            }
            Marker sign;
            if (!found || !RangeMarkers.TryGet(layout, CardMarker(0), out sign))
            {
                return null;
            }
            // The facing comes from the first card's marker; outward is the opposite of that
            // sign's forward, flattened and renormalised.
            Quaternion facing = RangeStations.SignRotation(sign.YawDeg);
            Vector3 outward = -(facing * Vector3.forward);
            outward.y = 0f;
            outward.Normalize();
            Vector3 centre = SimConv.ToUnity(header.Center);
            // Picks which horizontal half-extent is the box's thickness: outward (0.2, 0, -0.98)
            // is mostly along Z, so thickness is Half.Z and the width is 2 × Half.X.
            bool facesZ = Mathf.Abs(outward.z) > Mathf.Abs(outward.x);
            float halfThick = facesZ ? header.Half.Z : header.Half.X;
            float width = 2f * (facesZ ? header.Half.X : header.Half.Z);
            GameObject go = new GameObject(WallCaptionName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Sits a half-thickness plus WallCaptionOffFace out from the box centre, on the face
            // the first card faces.
            go.transform.position = centre + outward * (halfThick + WallCaptionOffFace);
            go.transform.rotation = facing;
            TextMeshPro text = go.AddComponent<TextMeshPro>();
            if (TMP_Settings.defaultFontAsset != null)
            {
                text.font = TMP_Settings.defaultFontAsset;
            }
            text.fontSharedMaterial = RangeStations.BackCulledFaceMaterial(text.fontSharedMaterial);
            text.color = WallCaptionColor;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Truncate;
            float height = 2f * header.Half.Y;
            // Width is capped at WallCaptionMaxWidth even on a wider header; the height is the
            // header's full height.
            text.rectTransform.sizeDelta = new Vector2(Mathf.Min(width, WallCaptionMaxWidth), height);
            // Auto-sizing runs once to find a fitting size and is then switched off, so the manual
            // size set below is not overwritten.
            text.enableAutoSizing = true;
            text.fontSizeMin = 0.05f;
            text.fontSizeMax = 24f;
            text.text = WallCaption;
            text.ForceMeshUpdate();
            float size = text.fontSize;
            text.enableAutoSizing = false;
            float bottom, top;
            // If the measured capitals are taller than the cap, the size shrinks in proportion:
            // with a 0.5 m header the cap is 0.29, so capitals of 0.35 at size 2 give 2 × 0.29 /
            // 0.35 ≈ 1.66.
            if (CapExtent(text, out bottom, out top) && top > bottom)
            {
                float cap = WallCaptionCapShare * height;
                if (top - bottom > cap)
                {
                    size *= cap / (top - bottom);
                }
                text.fontSize = size;
                text.ForceMeshUpdate();
                // The second measure finds the new baseline and cap line; their midpoint, e.g.
                // -0.1 and 0.2 giving 0.05, is shifted down to the header's centre.
                if (CapExtent(text, out bottom, out top))
                {
                    // Centre the capitals on the header.
                    go.transform.position -= Vector3.up * (0.5f * (bottom + top));
                }
            }
            else
            {
                // When no capitals could be measured the auto-sized size is kept as it is.
                text.fontSize = size;
            }
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                // Shadows are off both ways on the caption's renderer.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            return text;
        }

        /// <summary>
        /// The lowest baseline and highest cap line of the visible characters, in the
        /// text's local space. False when nothing visible is laid out.
        /// </summary>
        public static bool CapExtent(TextMeshPro t, out float bottom, out float top)
        {
            // The infinities let the first visible character set both limits; with none, top >
            // bottom fails and false is returned.
            bottom = float.PositiveInfinity;
            top = float.NegativeInfinity;
            if (t == null || t.font == null)
            {
                return false;
            }
            TMP_TextInfo info = t.textInfo;
            float capLine = t.font.faceInfo.capLine;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo ch = info.characterInfo[i];
                if (!ch.isVisible)
                {
                    continue;
                }
                bottom = Mathf.Min(bottom, ch.baseLine);
                // The cap line from the font's face info is scaled per character, so characters at
                // different sizes each count at their own height.
                top = Mathf.Max(top, ch.baseLine + ch.scale * capLine);
            }
            return top > bottom;
        }

        /// <summary>
        /// Splits a paper line at its first ": " into head and result.
        /// </summary>
        public static bool SplitPaperLine(string paper, out string head, out string result)
        {
            head = paper ?? "";
            result = "";
            if (string.IsNullOrEmpty(paper))
            {
                return false;
            }
            // Ordinal search; the split must come after index 0 and leave at least one character
            // after ": ". "10 M ON PAPER: ONE SHOT" gives head "10 M ON PAPER" and result "ONE
            // SHOT"; on false the head holds the whole line and the result is empty.
            int split = paper.IndexOf(": ", StringComparison.Ordinal);
            if (split <= 0 || split + 2 >= paper.Length)
            {
                return false;
            }
            head = paper.Substring(0, split);
            result = paper.Substring(split + 2);
            return true;
        }

        public static string WallCardText(string[] lines)
        {
            if (lines == null || lines.Length == 0)
            {
                return "";
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string text = "<size=" + WallNameSizePercent.ToString(inv) + "%>" + lines[0] + "</size>";
            if (lines.Length > 1)
            {
                text = text + "\n<size=" + WallClassSizePercent.ToString(inv) + "%>" + lines[1] + "</size>";
            }
            for (int i = 2; i < lines.Length; i++)
            {
                // With WallCardLines' three lines the sizes are name 150, class 125 and result
                // 145, and no heading. With five lines, index 2 is plain, index 3 takes the
                // heading size and index 4 the result size.
                bool last = lines.Length >= 3 && i == lines.Length - 1;
                bool heading = lines.Length >= 4 && i == lines.Length - 2;
                if (last)
                {
                    text = text + "\n<size=" + WallResultSizePercent.ToString(inv) + "%>" + lines[i] + "</size>";
                }
                else if (heading)
                {
                    text = text + "\n<size=" + WallHeadingSizePercent.ToString(inv) + "%>" + lines[i] + "</size>";
                }
                else
                {
                    text = text + "\n" + lines[i];
                }
            }
            return text;
        }

        public static string WallCardText(GameConfig cfg, int n)
        {
            if (cfg == null || cfg.Weapons == null || n < 0 || n >= cfg.Weapons.Length)
            {
                return "";
            }
            return WallCardText(WallCardLines(cfg.Weapons[n], cfg));
        }

        /// <summary>
        /// A whole number when the value is within 0.05 of one, else one decimal.
        /// </summary>
        public static string Number(float v)
        {
            // Values within 0.05 of a whole number print without decimals: 29.97 reads "30", 1.06
            // reads "1.1" and 22.5 reads "22.5".
            float rounded = Mathf.Round(v);
            if (Mathf.Abs(v - rounded) < 0.05f)
            {
                return ((int)rounded).ToString(CultureInfo.InvariantCulture);
            }
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static string CardText(string[] lines)
        {
            if (lines == null || lines.Length == 0)
            {
                return "";
            }
            // The name line's 135% matches HudCardNameScale, which HudCardFontFor counts for the
            // first line.
            string text = "<size=135%>" + lines[0] + "</size>";
            for (int i = 1; i < lines.Length; i++)
            {
                text = text + "\n" + lines[i];
            }
            return text;
        }

        public static string CardText(GameConfig cfg, int n)
        {
            if (cfg == null || cfg.Weapons == null || n < 0 || n >= cfg.Weapons.Length)
            {
                return "";
            }
            return CardText(CardLines(cfg.Weapons[n], cfg));
        }

        /// <summary>
        /// Card markers follow this scheme; BuildWallCaption takes its facing from card 0's marker.
        /// </summary>
        public static string CardMarker(int n)
        {
            return "sign.gun." + n;
        }

        /// <summary>
        /// One wall card per rack (null where there is none), with letter sizes
        /// evened out across the cards.
        /// </summary>
        public static WorldSign[] BuildWallCards(Transform parent, MapLayout layout, GameConfig cfg)
        {
            // The result is RackCount long with nulls where no card was built; only the non-null
            // cards go into the equalising list.
            WorldSign[] cards = new WorldSign[RackCount];
            if (layout == null || cfg == null)
            {
                return cards;
            }
            List<WorldSign> built = new List<WorldSign>();
            for (int i = 0; i < RackCount; i++)
            {
                cards[i] = BuildCard(parent, layout, cfg, i);
                if (cards[i] != null)
                {
                    built.Add(cards[i]);
                }
            }
            RangeStations.EqualiseLetterSize(built, "sign.gun.");
            return cards;
        }

        static WorldSign BuildCard(Transform parent, MapLayout layout, GameConfig cfg, int n)
        {
            // An empty text means no weapon at index n, so no card is built.
            string text = WallCardText(cfg, n);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            Marker marker;
            if (!RangeMarkers.TryGet(layout, CardMarker(n), out marker))
            {
                return null;
            }
            bool fitted;
            Vector2 rect = RangeStations.SignRectFor(layout, marker, out fitted);
            // The plate is at most 1.9 m wide and the text 0.14 narrower, but never under 0.1: a
            // 2.4 m rect gives a 1.9 plate and 1.76 text, a 0.2 rect gives a 0.2 plate and 0.1
            // text.
            float plate = Mathf.Min(1.9f, rect.x);
            float textWidth = Mathf.Max(0.1f, plate - 0.14f);
            float frontOffset, backOffset;
            RangeStations.FaceOffsetFor(layout, marker, out frontOffset, out backOffset);
            WorldSign card = RangeStations.CreateSign(parent, marker.Name, text, RangeMarkers.Unity(marker),
                marker.YawDeg, new Vector2(textWidth, rect.y), textWidth,
                RangeStations.PlaqueColorFor(marker.Name), frontOffset, backOffset);
            // The plaque's x scale is set to the plate width afterwards, so the plaque is wider
            // than the text box passed to CreateSign.
            if (card != null && card.Plaque != null)
            {
                Vector3 scale = card.Plaque.localScale;
                card.Plaque.localScale = new Vector3(plate, scale.y, scale.z);
            }
            if (card != null)
            {
                FitCard(card, plate);
            }
            return card;
        }

        /// <summary>
        /// Sizes each face's text to fit its box, and its first line to fit the plate
        /// less its side margins.
        /// </summary>
        static void FitCard(WorldSign card, float plate)
        {
            // Each face is measured at size 1, so preferred sizes scale linearly. The size is the
            // smallest of fontSizeMax, 98% of the box-to-text width and height ratios, and the
            // plate less 0.26 over the first line's width. With a width of 5 against a 1.76 box,
            // 0.345; a name of 6 on a 1.9 plate gives 1.64 / 6 ≈ 0.273, which wins. The result is
            // then floored at fontSizeMin.
            foreach (TextMeshPro face in new[] { card.Front, card.Back })
            {
                if (face == null || string.IsNullOrEmpty(face.text))
                {
                    continue;
                }
                Vector2 box = face.rectTransform.sizeDelta;
                face.lineSpacing = WallCardLineSpacing;
                face.enableAutoSizing = false;
                face.fontSize = 1f;
                Vector2 whole = face.GetPreferredValues(face.text, float.PositiveInfinity, float.PositiveInfinity);
                int firstBreak = face.text.IndexOf('\n');
                // Without a line break the whole text counts as the first line.
                string firstLine = firstBreak > 0 ? face.text.Substring(0, firstBreak) : face.text;
                Vector2 name = face.GetPreferredValues(firstLine, float.PositiveInfinity, float.PositiveInfinity);
                float size = face.fontSizeMax;
                if (whole.x > 0f)
                {
                    size = Mathf.Min(size, 0.98f * box.x / whole.x);
                }
                if (whole.y > 0f)
                {
                    size = Mathf.Min(size, 0.98f * box.y / whole.y);
                }
                float nameRoom = plate - 0.26f;
                if (name.x > 0f && nameRoom > 0f)
                {
                    size = Mathf.Min(size, nameRoom / name.x);
                }
                face.fontSize = Mathf.Max(face.fontSizeMin, size);
                face.ForceMeshUpdate();
            }
        }

        /// <summary>
        /// Rebuilds the cards whose text no longer matches the config. Returns how many
        /// were rebuilt.
        /// </summary>
        public static int RefreshWallCards(WorldSign[] cards, Transform parent, MapLayout layout, GameConfig cfg)
        {
            if (cards == null || layout == null || cfg == null)
            {
                return 0;
            }
            int rebuilt = 0;
            for (int i = 0; i < cards.Length && i < RackCount; i++)
            {
                // A card is rebuilt only when its front text differs from what the current config
                // produces.
                if (cards[i] == null || cards[i].Front == null
                    || WallCardText(cfg, i) == cards[i].Front.text)
                {
                    continue;
                }
                // The fresh card is built before the old one is destroyed, so a failed build
                // leaves the old card in place.
                WorldSign fresh = BuildCard(parent, layout, cfg, i);
                if (fresh == null)
                {
                    continue;
                }
                GameObject old = cards[i].Root.gameObject;
                // Destroy is deferred to the end of the frame in play mode; DestroyImmediate is
                // used otherwise, as edit mode requires.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(old);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(old);
                }
                cards[i] = fresh;
                rebuilt++;
            }
            // After any rebuild every live card, not only the rebuilt ones, is equalised again so
            // the letter sizes match across the wall.
            if (rebuilt > 0)
            {
                List<WorldSign> live = new List<WorldSign>();
                for (int i = 0; i < cards.Length; i++)
                {
                    if (cards[i] != null)
                    {
                        live.Add(cards[i]);
                    }
                }
                RangeStations.EqualiseLetterSize(live, "sign.gun.");
            }
            return rebuilt;
        }
    }
}
