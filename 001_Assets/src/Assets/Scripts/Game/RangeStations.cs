/*
 * Builds and runs the Sparring Range's stations, consoles and world signs on top of a range
 * GameRunner. A static hook adds this component to each range runner that lacks it. Start reads
 * the station and console markers from the layout, builds every text sign, and subscribes to the
 * runner's tick and to key-binding changes. Each frame, Update rebuilds the signs whose data has
 * changed (Kill House and course bests, arena state, track speed, laser switch), ticks the welcome
 * card and offers the nearest console's prompt. Each sim tick records the last station stood at
 * and handles the interact press; outside a live round, a local death puts the player back at that
 * station.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>Sparring Range: the signposted stations between the lanes, the consoles the player uses
    /// standing at them, the signs and boards drawn from the layout's text markers, and the welcome card.
    /// A player who dies outside a live round is put back at the last station they stood at.</summary>
    public sealed class RangeStations : MonoBehaviour
    {
        /// <summary>
        /// Row that LegendColorRow returns for the "YOU ARE HERE" line. Station titles take their
        /// rows from StationColorRows instead.
        /// </summary>
        public const int YouAreHereColorRow = 12;
        public const string YouAreHereText = "YOU ARE HERE";

        /// <summary>
        /// StationKeys, StationTitles and StationColorRows are parallel arrays, so their order
        /// matters. Each key becomes the marker name "station.&lt;key&gt;" that ReadStations looks
        /// up. Station indexes held in _lastStation count only the keys whose marker was found, so
        /// they can differ from indexes into this array.
        /// </summary>
        public static readonly string[] StationKeys =
        {
            "lanes", "optics", "moving", "armoury", "grenades", "kh", "arena", "course"
        };

        /// <summary>
        /// Titles in the same order as StationKeys. LegendColorRow matches a legend line against
        /// them exactly, case included.
        /// </summary>
        public static readonly string[] StationTitles =
        {
            "FIRING LANES", "OPTICS LANE", "MOVING TARGETS", "ARMOURY", "GRENADE FIELD", "KILL HOUSE", "SPARRING ARENA", "MOVEMENT COURSE"
        };

        /// <summary>
        /// Entry i is the row LegendColorRow returns for title i. For example, "ARMOURY" at index 3
        /// gives 31.
        /// </summary>
        public static readonly int[] StationColorRows =
        {
            13, 15, 11, 31, 5, 2, 3, 4
        };

        /// <summary>
        /// Raised by RequestReadoutReset after any live readout has been reset. Listeners are
        /// called with no arguments.
        /// </summary>
        public static event Action ReadoutResetRequested;

        /// <summary>
        /// Counts every call to RequestReadoutReset, whether or not a readout or any listener
        /// exists.
        /// </summary>
        public static int ReadoutResetCount { get; private set; }

        /// <summary>
        /// Used by the reset console and open to other callers. It bumps the count, resets the live
        /// RangeReadout if there is one, then notifies subscribers.
        /// </summary>
        public static void RequestReadoutReset()
        {
            ReadoutResetCount++;
            var stats = RangeReadout.Instance;
            if (stats != null) stats.ResetReadout();
            // Copying the delegate to a local before the null check means a subscriber that leaves
            // between the check and the call cannot turn the call into a null invocation.
            var subscribers = ReadoutResetRequested;
            if (subscribers != null) subscribers();
        }

        /// <summary>Distance from a station's entry that counts as standing at it.</summary>
        public const float StationRadius = 4f;

        /// <summary>One armful - the console button is used standing at it, like a pickup.</summary>
        public const float ConsoleRadius = 1.6f;

        /// <summary>Share of one line's pitch a glyph height is drawn at.</summary>
        public const float LegendLineFill = 0.9f;

        public const float SitePlanLegendMinShare = 0.5f;

        /// <summary>
        /// Sizes in metres (width, height) that a sign is designed at, before it is fitted to a
        /// holder wall or narrowed by nearby markers. SignSizeFor chooses among them by marker
        /// name.
        /// </summary>
        public static readonly Vector2 ArchBoardMetres = new Vector2(3.8f, 0.7f);
        public static readonly Vector2 PlainSignMetres = new Vector2(2.6f, 0.45f);
        public static readonly Vector2 SitePlanLegendMetres = new Vector2(1.28f, 2.34f);

        /// <summary>Marker name of the legend this class draws itself.</summary>
        public const string SitePlanSignMarker = "sign.siteplan";

        public static readonly Vector2 TuningDeskSignMetres = new Vector2(1.4f, 0.36f);
        public static readonly Vector2 ConsoleSignMetres = new Vector2(1f, 0.45f);

        public const string TuningSignMarker = "sign.tuning";

        public const string SpeedSignMarker = "sign.moving.console";

        /// <summary>Marker name of the drawn movement-course legend.</summary>
        public const string CourseLegendMarker = "course.legend";
        public static readonly Vector2 CourseLegendMetres = new Vector2(2.4f, 1.45f);
        public const string CoursePurposeLine = "BEAT YOUR TIME";

        public const string BunkerSignMarker = "sign.grenade.bunker";
        public static readonly Vector2 BunkerSignMetres = new Vector2(3.6f, 0.5f);
        public static readonly Vector2 KillHouseBoardMetres = new Vector2(1.6f, 0.7f);

        /// <summary>Marker name of the Kill House scoreboard, so the board can find and refresh it.</summary>
        public const string KillHouseBoardMarker = "kh.board";
        public static readonly Vector2 ReArmSignMetres = new Vector2(1.2f, 0.45f);

        /// <summary>Marker name of the optics lane's sign.</summary>
        public const string OpticsSignMarker = "sign.optics";

        /// <summary>Title the optics lane's sign is headed with.</summary>
        public const string OpticsTitle = "TEST YOUR SIGHT";

        /// <summary>Size of the optics sign's list, as a percentage of its head.</summary>
        public const int OpticsListSizePercent = 55;
        /// <summary>
        /// Markers that start with this prefix are stat cards. DrawnElsewhere keeps them out of
        /// BuildAllSigns, SignSizeFor gives them the gun rack's card size, and PlaqueColorFor gives
        /// them the dark label colour.
        /// </summary>
        public const string StatCardPrefix = "sign.gun.";

        public const float MinLegibleShare = 0.5f;

        /// <summary>How far round from where the marker faces a sign's front is turned.</summary>
        public const float SignFacingOffsetDeg = 180f;
        /// <summary>
        /// Class plates: every sign whose marker starts with this prefix is set at one letter size
        /// through SameSizeSignGroups, then narrowed and spread by FitClassPlates.
        /// </summary>
        public const string ClassSignPrefix = "sign.class.";
        /// <summary>
        /// Horizontal scale applied to class plate text faces. FitClassPlates multiplies measured
        /// widths by it and divides the rect width by it, so the squeezed glyphs still cover the
        /// plate's text width.
        /// </summary>
        public const float ClassPlateGlyphWidth = 0.82f;
        /// <summary>
        /// The maximum and minimum bounds a class plate's width is clamped to, plus the margin kept
        /// at each side of its text.
        /// </summary>
        public const float ClassPlateMaxWidth = 1.32f;
        public const float ClassPlateMinWidth = 0.5f;
        public const float ClassPlateSideMargin = 0.03f;
        public const float ClassPlateMinProjectedPx = 8.4f;
        public const float ClassPlateCharacterSpacing = 0f;
        /// <summary>
        /// Least clear space between neighbouring class plates along their row, enforced by
        /// SpreadClassPlates.
        /// </summary>
        public const float ClassPlateMinGap = 0.3f;
        /// <summary>
        /// Negative line spacing that pulls the two lines of a drop sign closer. FitDropSign sets
        /// it on the front face before measuring, so the measured height already includes it.
        /// </summary>
        public const float DropSignLineSpacing = -25f;
        public const float DropSignPadding = 0.05f;

        /// <summary>
        /// Course signs whose two-part text is broken onto two lines by DropSignText, then sized by
        /// FitDropSign.
        /// </summary>
        public static readonly string[] DropSignMarkers =
        {
            "course.sign.11", "course.sign.12", "course.sign.13", "course.sign.14"
        };

        public static readonly Vector2 DropSignMetres = new Vector2(2.7f, 0.9f);

        /// <summary>Whether the marker is one of the course's drop signs.</summary>
        public static bool IsDropSign(string markerName)
        {
            // Null or empty names never match. Other names are compared ordinally and exactly
            // against each listed marker.
            if (string.IsNullOrEmpty(markerName)) return false;
            for (int i = 0; i < DropSignMarkers.Length; i++)
            {
                if (markerName == DropSignMarkers[i]) return true;
            }
            return false;
        }

        /// <summary>Breaks a drop sign's text after its first joint onto a second line.</summary>
        public static string DropSignText(string specText)
        {
            // Breaks at the first LineJoin when it is neither at the start nor at the end;
            // otherwise at the first ": ", keeping the colon on the first line. For example, "DROP
            // 2 - KEEP LEFT" becomes "DROP 2\nKEEP LEFT" and "DROP: LEFT" becomes "DROP:\nLEFT".
            // Text with neither joint is returned as it is.
            if (string.IsNullOrEmpty(specText)) return specText;
            int at = specText.IndexOf(LineJoin, StringComparison.Ordinal);
            // The check at > 0 stops a joint at the very start from leaving an empty first line.
            // The length check stops a joint at the end from leaving an empty second line.
            if (at > 0 && at + LineJoin.Length < specText.Length)
                return specText.Substring(0, at) + "\n" + specText.Substring(at + LineJoin.Length);
            int colon = specText.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && colon + 2 < specText.Length)
                return specText.Substring(0, colon + 1) + "\n" + specText.Substring(colon + 2);
            return specText;
        }

        /// <summary>The optics sign: its title, then the list set smaller and broken after its colon.</summary>
        public static string OpticsSignText(string specText)
        {
            // Text without ": " is returned unchanged and gets no title. Otherwise the parts
            // before and after the colon become two lines inside a size tag of
            // OpticsListSizePercent, under the title, and the colon is dropped. For example,
            // "SCOPES: RED DOT" gives "TEST YOUR SIGHT\n<size=55%>SCOPES\nRED DOT</size>".
            if (string.IsNullOrEmpty(specText)) return specText;
            int colon = specText.IndexOf(": ", StringComparison.Ordinal);
            if (colon < 0) return specText;
            // The invariant culture keeps the number inside the rich-text size tag in plain digits
            // whatever the player's locale.
            return OpticsTitle + "\n<size=" + OpticsListSizePercent.ToString(CultureInfo.InvariantCulture) + "%>"
                + specText.Substring(0, colon) + "\n" + specText.Substring(colon + 2) + "</size>";
        }

        /// <summary>Markers whose text another component draws.</summary>
        public static bool DrawnElsewhere(string markerName)
        {
            // BuildAllSigns skips every marker this returns true for: names the readout claims,
            // and every stat card.
            if (string.IsNullOrEmpty(markerName)) return false;
            if (RangeReadout.DrawsMarker(markerName)) return true;
            return markerName.StartsWith(StatCardPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds SignFacingOffsetDeg (half a turn) to the marker's yaw. CreateFace, CreateLegendFace
        /// and CreatePlaque all take their orientation from this.
        /// </summary>
        public static Quaternion SignRotation(float markerYawDeg)
        {
            return SimConv.Yaw(markerYawDeg + SignFacingOffsetDeg);
        }

        /// <summary>Sign shape for a marker, by its name.</summary>
        public static Vector2 SignSizeFor(string markerName)
        {
            // Rules are checked in order and the first match wins. Null, empty and unlisted names
            // get the plain size, an "arch." prefix gets the arch board, and stat cards get the
            // gun rack's card size; the rest match exact names. NearestOtherTextMarkerDistance
            // also uses these heights to decide which markers are close enough vertically to
            // matter.
            if (string.IsNullOrEmpty(markerName)) return PlainSignMetres;
            if (markerName.StartsWith("arch.", StringComparison.Ordinal)) return ArchBoardMetres;
            if (markerName.StartsWith(StatCardPrefix, StringComparison.Ordinal)) return RangeGunRack.CardMetres;
            if (markerName == SitePlanSignMarker) return SitePlanLegendMetres;
            if (markerName == TuningSignMarker) return TuningDeskSignMetres;
            if (markerName == "sign.optics.laser" || markerName == SpeedSignMarker)
                return ConsoleSignMetres;
            if (markerName == CourseLegendMarker) return CourseLegendMetres;
            if (markerName == BunkerSignMarker) return BunkerSignMetres;
            if (markerName == KillHouseBoardMarker) return KillHouseBoardMetres;
            if (markerName == "sign.kh.reset") return ReArmSignMetres;
            if (IsDropSign(markerName)) return DropSignMetres;
            return PlainSignMetres;
        }

        public const float ConsoleTextSideMargin = 0.05f;

        /// <summary>
        /// Dark plaque colour kept for stat cards, as chosen by PlaqueColorFor.
        /// </summary>
        public static readonly Color LabelPlaqueColor = new Color(0.3f, 0.3f, 0.32f, 1f);

        public static readonly Color SignPlaqueColor = UiTheme.Bg0;

        /// <summary>Marker-name prefixes whose glyphs are set at one size.</summary>
        public static readonly string[] SameSizeSignGroups = { ClassSignPrefix };

        /// <summary>Plaque colour for a marker, by what its text is: the stat cards keep the dark card;
        /// every other sign takes the theme's background.</summary>
        public static Color PlaqueColorFor(string markerName)
        {
            if (!string.IsNullOrEmpty(markerName)
                && markerName.StartsWith(StatCardPrefix, StringComparison.Ordinal))
                return LabelPlaqueColor;
            return SignPlaqueColor;
        }

        /// <summary>Text a sign is drawn with, by what it is.</summary>
        public static string SignText(string markerName, string specText,
            string tuningKey, string interactKey, string laserKey)
        {
            // Reads the laser switch's stored position, so text built before any runner exists
            // still matches the switch.
            return SignText(markerName, specText, tuningKey, interactKey, laserKey, RangeOptics.StoredLaserOn());
        }

        /// <summary>Takes the switch's stored position rather than reading it from a live runner,
        /// so the sign <see cref="BuildSigns"/> assembled before any GameRunner existed says it too.</summary>
        public static string SignText(string markerName, string specText,
            string tuningKey, string interactKey, string laserKey, bool laserOn)
        {
            // Null or empty text or name returns the text unchanged. Otherwise the first rule that
            // matches the marker name reshapes the text. Arena bot consoles (any name
            // RangeBots.SignConsoleOf maps to an index) ignore specText and get the sign for 0
            // bots, difficulty 1 and no live round. BuildSigns records that same state, so the
            // first refresh rebuilds only if the live arena differs. Unmatched names return the
            // spec text as it is.
            if (string.IsNullOrEmpty(specText) || string.IsNullOrEmpty(markerName)) return specText;
            if (markerName == SitePlanSignMarker)
            {
                // The site plan splits on every LineJoin. Each part becomes one line, and
                // CreateLegend later draws each line as its own face.
                string[] parts = specText.Split(new[] { LineJoin }, StringSplitOptions.None);
                for (int i = 0; i < parts.Length; i++) parts[i] = LegendLine(parts[i]);
                return string.Join("\n", parts);
            }
            if (markerName == TuningSignMarker) return TuningSignText(specText, tuningKey, interactKey);
            if (markerName == "sign.optics.laser") return RangeOptics.BoardText(laserOn, interactKey, laserKey);
            int bot = RangeBots.SignConsoleOf(markerName);
            if (bot >= 0) return RangeBots.SignText(bot, 0, 1, false, interactKey);
            // The speed board is first drawn at RangeTrackSpeed.Run. Relabel resets _speedShown to
            // that same value after rebuilding.
            if (markerName == SpeedSignMarker) return RangeDummies.SpeedSignText(RangeTrackSpeed.Run, interactKey);
            if (markerName == CourseLegendMarker)
                return CoursePurposeLine + "\n" + specText.Replace(LineJoin, "\n");
            // Each sentence break ". " becomes ".\n", so every sentence starts a new line.
            if (markerName == BunkerSignMarker) return specText.Replace(". ", ".\n");
            if (markerName == StanceSignMarker) return StanceSignText(specText);
            if (markerName == BoothSignMarker) return specText.Replace(LineJoin, "\n");
            if (markerName == OpticsSignMarker) return OpticsSignText(specText);
            if (IsDropSign(markerName)) return DropSignText(specText);
            return specText;
        }

        /// <summary>The help desk sign: each of its instructions leads with its key drawn as a keycap.</summary>
        public static string TuningSignText(string specText, string tuningKey, string interactKey)
        {
            // Only the first two LineJoin parts are used; any further parts are dropped. A missing
            // tuning key falls back to F1 and a missing interact key to F. The interact key is
            // upper-cased, but the tuning key is used as given. For example, "OPEN TUNING - F
            // RESET" with keys "F1" and "e" gives an F1 keycap, two spaces and "OPEN TUNING", then
            // a newline, an E keycap, two spaces and "RESET".
            if (string.IsNullOrEmpty(specText)) return specText;
            string key = string.IsNullOrEmpty(tuningKey) ? "F1" : tuningKey;
            string interact = string.IsNullOrEmpty(interactKey) ? "F" : interactKey.ToUpperInvariant();
            string[] lines = specText.Split(new[] { LineJoin }, StringSplitOptions.None);
            string head = KeycapTag(key) + KeycapGap + lines[0];
            if (lines.Length < 2) return head;
            string use = lines[1];
            // Only a second line that starts with the literal "F " has that F swapped for the
            // interact keycap, whatever the interact key actually is.
            if (use.StartsWith("F ", StringComparison.Ordinal))
                use = KeycapTag(interact) + KeycapGap + use.Substring(2);
            return head + "\n" + use;
        }

        /// <summary>Link id that marks a key in sign text, so it is drawn as a keycap.</summary>
        public const string KeycapLinkId = "key";
        /// <summary>
        /// Space placed between a keycap and its text. AddKeycaps pads each block sideways by
        /// KeycapPadX of the key's height.
        /// </summary>
        public const string KeycapGap = "  ";

        public static readonly Color KeycapFace = new Color(0.84f, 0.83f, 0.79f, 1f);

        /// <summary>
        /// Padding around a keycap's glyphs, as shares of the key's height: KeycapPadX on each
        /// side, KeycapPadY above and below.
        /// </summary>
        public const float KeycapPadX = 0.38f;
        public const float KeycapPadY = 0.34f;
        /// <summary>
        /// Share of the key's height taken by the lighter strip along a keycap's top edge.
        /// </summary>
        public const float KeycapLipShare = 0.14f;

        /// <summary>
        /// Share of the key's height by which the darker side block is shifted right and down from
        /// the face block.
        /// </summary>
        public const float KeycapDepthShare = 0.16f;
        /// <summary>
        /// Margin added on each side of the plaque when AddKeycaps widens it.
        /// </summary>
        public const float KeycapPlaqueMargin = 0.04f;

        /// <summary>Name every keycap block starts with.</summary>
        public const string KeycapName = "Keycap";
        public static readonly Color KeycapLip = new Color(0.97f, 0.96f, 0.93f, 1f);
        public static readonly Color KeycapSide = new Color(0.36f, 0.37f, 0.39f, 1f);
        public static readonly Color KeycapInk = new Color(20f / 255f, 17f / 255f, 10f / 255f, 1f);

        /// <summary>
        /// Wraps the key in a link with KeycapLinkId, plus ink colour and bold. AddKeycaps finds
        /// this link in the laid-out text to place its blocks. ToHtmlStringRGB gives six hex digits
        /// with no alpha.
        /// </summary>
        public static string KeycapTag(string key)
        {
            return "<link=\"" + KeycapLinkId + "\"><color=#" + ColorUtility.ToHtmlStringRGB(KeycapInk)
                + "><b>" + key + "</b></color></link>";
        }

        /// <summary>Draws a keycap block behind every key link on both faces of the sign and widens
        /// the plaque to hold them. Returns how many were drawn.</summary>
        public static int AddKeycaps(WorldSign s)
        {
            // Both faces are laid out again first, so textInfo holds current character positions.
            // For each key link on a face, the bounds of its visible characters give a box in
            // face-local units. Three cubes (side, face and lip) are built under that face. The
            // widest reach, scaled by the face's world x scale, decides whether the plaque must
            // grow. A null sign or root gives 0.
            if (s == null || s.Root == null) return 0;
            int added = 0;
            float halfWidth = 0f;
            // Each face gets its own blocks, because each is a separate text mesh turned half a
            // turn from the other.
            foreach (var face in new[] { s.Front, s.Back })
            {
                if (face == null || face.font == null) continue;
                face.ForceMeshUpdate(false, false);
                TMP_TextInfo info = face.textInfo;
                if (info == null) continue;
                // Depth is the distance from the face to the plaque along the face's forward axis,
                // less a small gap, and at least 0.01. The blocks run back to this depth so they
                // meet the plaque. With no plaque the dot product is 0 and the 0.01 floor applies.
                float depth = Mathf.Max(0.01f, Vector3.Dot(
                    s.Plaque != null ? s.Plaque.position - face.transform.position : Vector3.zero,
                    face.transform.forward) - 0.015f);
                // Links with any other id are ignored, so only text marked by KeycapTag gets
                // blocks.
                for (int l = 0; l < info.linkCount; l++)
                {
                    TMP_LinkInfo link = info.linkInfo[l];
                    if (link.GetLinkID() != KeycapLinkId) continue;
                    bool any = false;
                    var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                    var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                    float capTop = float.NegativeInfinity;
                    float baseLine = float.PositiveInfinity;
                    // Only characters inside both the link and the laid-out character count are
                    // used. Invisible characters such as spaces are skipped, and a link with no
                    // visible characters gets no blocks.
                    for (int c = link.linkTextfirstCharacterIndex;
                         c < link.linkTextfirstCharacterIndex + link.linkTextLength && c < info.characterCount; c++)
                    {
                        TMP_CharacterInfo ch = info.characterInfo[c];
                        if (!ch.isVisible) continue;
                        any = true;
                        min = Vector2.Min(min, new Vector2(ch.bottomLeft.x, ch.bottomLeft.y));
                        max = Vector2.Max(max, new Vector2(ch.topRight.x, ch.topRight.y));
                        baseLine = Mathf.Min(baseLine, ch.baseLine);
                        capTop = Mathf.Max(capTop, ch.baseLine + (ch.ascender - ch.baseLine) * 0.7911603f);
                    }
                    if (!any) continue;
                    // Worked example: glyphs from x -0.2 to 0.2 and y 0 to 0.5, with baseline 0
                    // and capTop 0.4. Height is 0.5, bottom -0.17, top 0.67, left -0.39, right
                    // 0.39 and drop 0.08.
                    float height = Mathf.Max(capTop - baseLine, max.y - min.y);
                    float bottom = Mathf.Min(min.y, baseLine) - KeycapPadY * height;
                    float top = Mathf.Max(max.y, baseLine + height) + KeycapPadY * height;
                    float left = min.x - KeycapPadX * height;
                    float right = max.x + KeycapPadX * height;
                    float drop = KeycapDepthShare * height;
                    // Local z runs from the text toward the plaque. Near keeps the blocks just
                    // behind the glyphs, and far is at least 0.005 past near so every block keeps
                    // some thickness. The lip's front sits nearest the text, then the face's, then
                    // the side's, which starts 0.003 further back.
                    const float near = 0.004f;
                    float far = Mathf.Max(near + 0.005f, depth - 0.002f);
                    KeycapBlock(face.transform, "side", new Vector3(left + drop, bottom - drop, near + 0.003f),
                        new Vector3(right + drop, top - drop, far), KeycapSide);
                    KeycapBlock(face.transform, "face", new Vector3(left, bottom, near),
                        new Vector3(right, top, far), KeycapFace);
                    KeycapBlock(face.transform, "lip", new Vector3(left, top - KeycapLipShare * height, near - 0.001f),
                        new Vector3(right, top, near + 0.002f), KeycapLip);
                    // The half width is measured from the face's origin, using the side block's
                    // right edge (shifted by drop), and converted to world units by the face's x
                    // scale.
                    halfWidth = Mathf.Max(halfWidth, Mathf.Max(Mathf.Abs(left), Mathf.Abs(right + drop))
                        * Mathf.Abs(face.transform.lossyScale.x));
                    added++;
                }
            }
            if (added > 0 && s.Plaque != null)
            {
                Vector3 scale = s.Plaque.localScale;
                // The plaque only ever widens here. A plaque that is already wide enough keeps its
                // scale.
                float width = 2f * halfWidth + 2f * KeycapPlaqueMargin;
                if (width > scale.x) s.Plaque.localScale = new Vector3(width, scale.y, scale.z);
            }
            return added;
        }

        /// <summary>
        /// Builds one shadowless cube spanning corners a and b in the face's local space. Its
        /// collider is removed so the block takes no part in physics; outside play mode this
        /// happens immediately, because deferred Destroy is for play mode. Each scale axis is
        /// floored at 0.0001, so a degenerate pair of corners still gives a usable transform.
        /// </summary>
        static void KeycapBlock(Transform face, string part, Vector3 a, Vector3 b, Color color)
        {
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = KeycapName + " " + part;
            var collider = block.GetComponent<Collider>();
            if (collider != null)
            {
                if (Application.isPlaying) Destroy(collider);
                else DestroyImmediate(collider);
            }
            block.transform.SetParent(face, false);
            Vector3 min = Vector3.Min(a, b);
            Vector3 max = Vector3.Max(a, b);
            block.transform.localPosition = 0.5f * (min + max);
            block.transform.localRotation = Quaternion.identity;
            Vector3 size = max - min;
            block.transform.localScale = new Vector3(Mathf.Max(0.0001f, size.x), Mathf.Max(0.0001f, size.y),
                Mathf.Max(0.0001f, size.z));
            var renderer = block.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                var runner = GameRunner.Instance;
                // Without a runner or its unlit material, the cube keeps its default material and
                // colour. With them, the colour is set through a property block, so the shared
                // material itself is left unchanged.
                if (runner != null && runner.UnlitMaterial != null)
                {
                    renderer.sharedMaterial = runner.UnlitMaterial;
                    var props = new MaterialPropertyBlock();
                    props.SetColor("_BaseColor", color);
                    renderer.SetPropertyBlock(props);
                }
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Marker names of the grenade field's stance and booth signs. SignText reshapes their
        /// text.
        /// </summary>
        public const string StanceSignMarker = "sign.grenade.stance";

        public const string BoothSignMarker = "sign.grenade.booth";

        /// <summary>
        /// The trailing space is part of the match, so text must have a space after "FULL THROW" to
        /// be split.
        /// </summary>
        const string StanceLead = "FULL THROW ";

        /// <summary>Puts the words after the stance's lead on a line of their own.</summary>
        public static string StanceSignText(string specText)
        {
            // The text is returned unchanged unless it starts with the lead and has something
            // after it. For example, "FULL THROW HOLD RIGHT CLICK" becomes "FULL THROW\nHOLD RIGHT
            // CLICK"; the lead's trailing space is trimmed before the break.
            if (string.IsNullOrEmpty(specText) || !specText.StartsWith(StanceLead, StringComparison.Ordinal)
                || specText.Length <= StanceLead.Length) return specText;
            return StanceLead.TrimEnd() + "\n" + specText.Substring(StanceLead.Length);
        }

        /// <summary>
        /// Fills in the current tuning, pickup and laser keys. BuildSignFor calls this, so signs
        /// carry the bindings in force when they are built, and Relabel rebuilds them when bindings
        /// change.
        /// </summary>
        public static string SignText(string markerName, string specText)
        {
            return SignText(markerName, specText, TuningPanel.KeyName, HudPickupPrompt.PickupKey(), RangeOptics.LaserKey());
        }

        /// <summary>
        /// Exact matches only: "YOU ARE HERE" gives YouAreHereColorRow, a station title gives its
        /// StationColorRows entry, and anything else gives -1.
        /// </summary>
        public static int LegendColorRow(string line)
        {
            if (line == YouAreHereText) return YouAreHereColorRow;
            for (int i = 0; i < StationTitles.Length; i++)
            {
                if (line == StationTitles[i]) return StationColorRows[i];
            }
            return -1;
        }

        /// <summary>
        /// Every site plan line passes through here before the lines are joined. It returns the
        /// line as given.
        /// </summary>
        public static string LegendLine(string line)
        {
            return line;
        }

        /// <summary>Joint between the parts of a marker's text.</summary>
        public const string LineJoin = " - ";

        /// <summary>Margin kept inside a holder's edges when a sign is sized to it.</summary>
        public const float HolderMargin = 0.02f;

        /// <summary>Reach past a holder's face that still counts as holding the sign.</summary>
        public const float HolderReach = 0.25f;
        /// <summary>
        /// A box thicker than twice this is not taken as a wall that can hold a sign.
        /// </summary>
        public const float HolderMaxHalfThickness = 0.35f;

        /// <summary>
        /// Default distance each text face sits out from the marker along its own outward
        /// direction. FaceOffsetFor can shrink it separately for each side.
        /// </summary>
        public const float SignReadOffset = 0.14f;
        /// <summary>
        /// Gap left past a holder wall's surface when FaceOffsetFor brings a face in to just
        /// outside the wall.
        /// </summary>
        public const float FaceGap = 0.02f;
        /// <summary>
        /// Room kept free at the right end of each legend line when fitting line widths.
        /// </summary>
        public const float LegendRightMargin = 0.03f;
        /// <summary>
        /// Plaque depth, and the clearance taken off plaque widths (and added to drop-sign heights)
        /// when text is fitted.
        /// </summary>
        public const float SignPlaqueThickness = 0.03f;
        public const float SignPlaqueClearance = 0.1f;

        /// <summary>The thin upright wall nearest the marker that faces the way it does, and the room
        /// it leaves for a sign.</summary>
        public static bool TryFindHolder(MapLayout layout, Marker marker, out Box holder, out Vector2 room)
        {
            // Scans every box and skips ladders, hidden boxes and any box that is pitched or
            // rolled. A box's thin axis is the smaller of its X and Z. A box qualifies when that
            // half thickness is at most HolderMaxHalfThickness and the marker lies within the
            // thickness plus HolderReach of its mid-plane. The marker's yaw must also be within
            // about 26 degrees of the wall yaw, or of its opposite, and the marker must sit more
            // than 0.04 inside both the wall's length and its height. Of the qualifying boxes, the
            // one with the smallest offset wins.
            holder = default(Box);
            room = Vector2.zero;
            if (layout == null) return false;
            float best = float.PositiveInfinity;
            for (int i = 0; i < layout.Boxes.Count; i++)
            {
                Box box = layout.Boxes[i];
                if (box.Kind == BoxKind.Ladder || box.Hidden) continue;
                if (box.PitchDeg != 0f || box.RollDeg != 0f) continue;
                var local = box.ToLocal(marker.Position);
                bool x = box.Half.X >= box.Half.Z;
                float face = x ? box.Half.Z : box.Half.X;
                float across = x ? box.Half.X : box.Half.Z;
                float off = x ? local.Z : local.X;
                float along = x ? local.X : local.Z;
                if (face > HolderMaxHalfThickness || Mathf.Abs(off) > face + HolderReach) continue;
                float wallYaw = x ? box.YawDeg : box.YawDeg + 90f;
                if (Mathf.Abs(Mathf.Cos((marker.YawDeg - wallYaw) * Mathf.Deg2Rad)) < 0.9f) continue;
                // Reach and rise are the distances from the marker to the nearer end and to the
                // nearer of the top and bottom. Room doubles them, so the sign stays centred on
                // the marker. Example: a wall of half length 1.0 with the marker 0.3 from its
                // centre gives reach 0.7 and room width 2 × (0.7 − 0.02) = 1.36.
                float reach = across - Mathf.Abs(along);
                float rise = box.Half.Y - Mathf.Abs(local.Y);
                // Markers within 0.04 of an end, the top or the bottom, or outside the wall, are
                // rejected, so room is never near zero or negative.
                if (reach <= 0.04f || rise <= 0.04f) continue;
                float distance = Mathf.Abs(off);
                // On an equal distance the box found earlier is kept.
                if (distance >= best) continue;
                best = distance;
                holder = box;
                room = new Vector2(2f * (reach - HolderMargin), 2f * (rise - HolderMargin));
            }
            // True only if some box passed every test.
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// Takes the smaller value on each axis, so a sign is shrunk to fit the wall but never
        /// enlarged to fill it.
        /// </summary>
        public static Vector2 FitToHolder(Vector2 design, Vector2 room)
        {
            return new Vector2(Mathf.Min(design.x, room.x), Mathf.Min(design.y, room.y));
        }

        /// <summary>
        /// With no holder, both faces sit SignReadOffset out. With a holder, along is the marker's
        /// signed distance from the wall's centre along the marker's facing. Each face is then
        /// brought in to sit FaceGap past the wall surface on its side, clamped between 0.035 and
        /// SignReadOffset. Example: half thickness 0.05 and along 0.02 give front 0.05 − 0.02 +
        /// 0.02 = 0.05 and back 0.05 + 0.02 + 0.02 = 0.09.
        /// </summary>
        public static void FaceOffsetFor(MapLayout layout, Marker marker, out float front, out float back)
        {
            front = SignReadOffset;
            back = SignReadOffset;
            if (!TryFindHolder(layout, marker, out var holder, out _)) return;
            float yaw = marker.YawDeg * Mathf.Deg2Rad;
            var normal = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            float along = Vector3.Dot(SimConv.ToUnity(marker.Position)
                - SimConv.ToUnity(holder.Center), normal);
            // The thin half extent of the holder, measured on the same axis that TryFindHolder
            // tested.
            float reach = holder.Half.X >= holder.Half.Z ? holder.Half.Z : holder.Half.X;
            const float minOpening = 0.035f;
            front = Mathf.Clamp(reach - along + FaceGap, minOpening, SignReadOffset);
            back = Mathf.Clamp(reach + along + FaceGap, minOpening, SignReadOffset);
        }

        public const string TuningDeskMarker = "hub.tuning";
        public const string SitePlanMarker = "hub.siteplan";
        public const string ClassConsolePrefix = "armoury.class.";
        /// <summary>
        /// RefreshKillHouseBoard reads the stored bests and the run summary at most once per this
        /// many seconds of unscaled time.
        /// </summary>
        const float BoardPollSeconds = 0.5f;
        public const string CourseBoardMarker = "course.board";
        /// <summary>
        /// Shader property that BackCulledFaceMaterial sets. Materials without it are used as they
        /// are.
        /// </summary>
        public const string CullModeProperty = "_CullMode";

        /// <summary>
        /// Welcome card position in HUD units from the bottom-left corner, followed by its size,
        /// font size and side padding.
        /// </summary>
        const float WelcomeX = 40f;
        const float WelcomeY = 170f;
        const float WelcomeWidth = 760f;
        const float WelcomeHeight = 164f;
        const float WelcomeFontSize = 24f;
        const float WelcomePad = 18f;

        /// <summary>
        /// Shared across all instances: one back-culled copy per source font material, so every
        /// face built from the same font reuses a single material.
        /// </summary>
        static readonly Dictionary<Material, Material> _backCulled = new Dictionary<Material, Material>();

        GameRunner _runner;
        bool _subscribed;
        bool _keysSubscribed;
        /// <summary>
        /// Set by the key-binding event and acted on in the next Update, so several binding changes
        /// in one frame cause a single relabel.
        /// </summary>
        bool _relabel;
        /// <summary>
        /// Both laser console prompts are built on every ReadConsoles call. PromptOf picks between
        /// them each frame by the live switch position.
        /// </summary>
        string _laserOnPrompt;
        string _laserOffPrompt;
        /// <summary>
        /// Signs that are rebuilt when their data changes. The Refresh methods replace each one and
        /// destroy the old root.
        /// </summary>
        WorldSign _board;
        WorldSign _courseBoard;
        Transform _signParent;
        MapLayout _signLayout;
        /// <summary>
        /// The values the Kill House board, its run line and the course board were last built with.
        /// A refresh rebuilds only when the stored values differ from these.
        /// </summary>
        float _boardBest;
        string _boardSummary;
        float _courseBoardBest;
        /// <summary>
        /// Countdown to the next board poll, in unscaled seconds.
        /// </summary>
        float _boardPollIn;
        /// <summary>
        /// Components fetched from the runner lazily, the first time they are needed.
        /// </summary>
        RangeBots _arenaBots;
        WorldSign _speedSign;
        RangeDummies _speedDummies;
        /// <summary>
        /// The track speed last drawn on the speed sign, compared each frame by RefreshSpeedSign.
        /// </summary>
        RangeTrackSpeed _speedShown;
        WorldSign _laserSign;
        /// <summary>
        /// The laser state last drawn on the optics laser sign.
        /// </summary>
        bool _laserShown;
        RectTransform _welcomePlate;
        TextMeshProUGUI _welcomeText;
        RangeGunRack _gunRack;
        /// <summary>
        /// Becomes true only once the gun rack is found, so GunCardUp keeps looking until then.
        /// </summary>
        bool _gunRackLooked;

        /// <summary>
        /// Parallel lists. Entry i across the three station lists describes one found station, and
        /// entry i across the four console lists describes one console, in the order ReadStations
        /// and ReadConsoles added them. An index from NearestWithin addresses every list in its
        /// group alike.
        /// </summary>
        readonly List<System.Numerics.Vector3> _stationEntries = new List<System.Numerics.Vector3>();
        readonly List<float> _stationYaws = new List<float>();
        readonly List<string> _stationNames = new List<string>();
        readonly List<System.Numerics.Vector3> _consoles = new List<System.Numerics.Vector3>();
        readonly List<string> _consolePrompts = new List<string>();
        readonly List<ConsoleKind> _consoleKinds = new List<ConsoleKind>();
        readonly List<int> _consoleClasses = new List<int>();
        /// <summary>
        /// Index into the station lists of the last station the local player stood within
        /// StationRadius of. It is -1 until a station is reached, and PutBackAtLastStation does
        /// nothing while it is -1.
        /// </summary>
        int _lastStation = -1;
        /// <summary>
        /// One slot per arena console index from RangeBots.SignConsoleOf. BuildSigns writes each
        /// sign into the slot for its index, so that index must be below the array's length.
        /// </summary>
        readonly WorldSign[] _arenaSigns = new WorldSign[3];
        /// <summary>
        /// Starts at int.MinValue, a negative value that ArenaSignState can never return, so it
        /// matches nothing until BuildSigns records the state.
        /// </summary>
        int _arenaShown = int.MinValue;
        readonly RangeWelcomeCard _welcome = new RangeWelcomeCard();

        /// <summary>
        /// What pressing a console does. Class applies the class in _consoleClasses, ResetReadout
        /// resets the readout, Welcome shows the welcome card again, and Laser flips the optics
        /// laser.
        /// </summary>
        public enum ConsoleKind
        {
            Class = 0,
            ResetReadout = 1,
            Welcome = 2,
            Laser = 3,
        }

        /// <summary>
        /// Runs before the first scene loads and hooks runner creation, so every range runner is
        /// given this component if it lacks one. Null runners and runners that are not ranges are
        /// left alone.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange) return;
                if (r.GetComponent<RangeStations>() == null) r.gameObject.AddComponent<RangeStations>();
            };
        }

        public int LastStation => _lastStation;

        /// <summary>
        /// Counts the stations that were found, which can be fewer than StationKeys.
        /// </summary>
        public int StationCount => _stationEntries.Count;

        public int ConsoleCount => _consoles.Count;

        /// <summary>
        /// An empty key falls back to "F". The key is upper-cased and joined to the action by
        /// KeycapGap; for example ("e", "RESET THE READOUT") gives "E  RESET THE READOUT".
        /// </summary>
        public static string ConsolePrompt(string interactKey, string action)
        {
            return (string.IsNullOrEmpty(interactKey) ? "F" : interactKey.ToUpperInvariant()) + KeycapGap + action;
        }

        /// <summary>
        /// Number of signs made by the most recent BuildSigns.
        /// </summary>
        public int SignCount { get; private set; }

        /// <summary>
        /// Disables itself unless the runner is a range with a sim and a layout, so Update and
        /// LateUpdate never run without them and no tick is subscribed. Stations and consoles are
        /// read before the signs are built, and the tick is hooked only after the lists are filled.
        /// The two flags let OnDestroy undo exactly the subscriptions that were made.
        /// </summary>
        void Start()
        {
            var runner = GameRunner.Instance;
            if (runner == null || !runner.IsRange || runner.Sim == null || runner.Layout == null)
            {
                enabled = false;
                return;
            }
            _runner = runner;
            ReadStations(runner.Layout);
            ReadConsoles(runner.Layout, runner.Config);
            BuildSigns(runner.Layout);
            RangeDressing.Build(transform, runner.Layout, runner.BodyMaterial);
            runner.OnTick += OnTick;
            _subscribed = true;
            KeyBindings.Changed += OnKeyBindingsChanged;
            _keysSubscribed = true;
            // Tells the welcome card the player has arrived now, and whether this is an unattended
            // run.
            _welcome.Arrive(VideoSettings.IsUnattendedRun, Time.unscaledTime);
        }

        /// <summary>
        /// Unhooks only what Start hooked, then releases the shared range prompt.
        /// </summary>
        void OnDestroy()
        {
            if (_subscribed && _runner != null) _runner.OnTick -= OnTick;
            _subscribed = false;
            if (_keysSubscribed) KeyBindings.Changed -= OnKeyBindingsChanged;
            _keysSubscribed = false;
            RangePrompt.Release();
        }

        /// <summary>
        /// Missing station markers are skipped, so the lists can be shorter than StationKeys and
        /// later indexes shift down.
        /// </summary>
        void ReadStations(MapLayout layout)
        {
            for (int i = 0; i < StationKeys.Length; i++)
            {
                if (!RangeMarkers.TryGet(layout, "station." + StationKeys[i], out Marker station)) continue;
                _stationEntries.Add(station.Position);
                _stationYaws.Add(station.YawDeg);
                _stationNames.Add(StationKeys[i]);
            }
        }

        /// <summary>
        /// The candidate names are one class console per configured class, then the tuning desk,
        /// the site plan and the laser console. Names with no marker are skipped. Prompts are fixed
        /// with the pickup key in force at this moment, which is why Relabel runs this again after
        /// a key change. With no config or no classes, no class consoles are read.
        /// </summary>
        void ReadConsoles(MapLayout layout, GameConfig cfg)
        {
            string key = HudPickupPrompt.PickupKey();
            int classCount = cfg != null && cfg.Classes != null ? cfg.Classes.Length : 0;
            var names = new List<string>();
            // Class consoles are named by index, for example "armoury.class.0", which is the form
            // ConsoleKindOf parses.
            for (int i = 0; i < classCount; i++) names.Add(ClassConsolePrefix + i.ToString());
            names.Add(TuningDeskMarker);
            names.Add(SitePlanMarker);
            names.Add("optics.console.laser");
            for (int i = 0; i < names.Count; i++)
            {
                if (!RangeMarkers.TryGet(layout, names[i], out Marker console)) continue;
                if (!ConsoleKindOf(names[i], out var kind, out int classIndex)) continue;
                switch (kind)
                {
                    case ConsoleKind.Class:
                        AddConsole(console.Position, kind, classIndex,
                            ConsolePrompt(key, "CLASS: " + NameOfClass(cfg, classIndex)));
                        break;
                    case ConsoleKind.ResetReadout:
                        AddConsole(console.Position, kind, -1, ConsolePrompt(key, "RESET THE READOUT"));
                        break;
                    case ConsoleKind.Welcome:
                        AddConsole(console.Position, kind, -1, ConsolePrompt(key, "SHOW THE WELCOME CARD"));
                        break;
                    case ConsoleKind.Laser:
                        // The laser console starts with the on prompt stored. PromptOf chooses
                        // between the two prompts at display time.
                        _laserOnPrompt = RangeOptics.Prompt(key, true);
                        _laserOffPrompt = RangeOptics.Prompt(key, false);
                        AddConsole(console.Position, kind, -1, _laserOnPrompt);
                        break;
                }
            }
        }

        /// <summary>
        /// A class console needs digits only after the prefix. NumberStyles.None rejects signs,
        /// spaces and separators, so "armoury.class.2" gives index 2, while "armoury.class.-1",
        /// "armoury.class. 2" and an empty suffix return false. The tuning desk maps to
        /// ResetReadout and the site plan to Welcome. On false, kind is Class and classIndex is -1.
        /// </summary>
        public static bool ConsoleKindOf(string markerName, out ConsoleKind kind, out int classIndex)
        {
            kind = ConsoleKind.Class;
            classIndex = -1;
            if (string.IsNullOrEmpty(markerName)) return false;
            if (markerName.StartsWith(ClassConsolePrefix, StringComparison.Ordinal))
            {
                if (!int.TryParse(markerName.Substring(ClassConsolePrefix.Length), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int index)) return false;
                classIndex = index;
                return true;
            }
            if (markerName == TuningDeskMarker)
            {
                kind = ConsoleKind.ResetReadout;
                return true;
            }
            if (markerName == SitePlanMarker)
            {
                kind = ConsoleKind.Welcome;
                return true;
            }
            if (markerName == "optics.console.laser")
            {
                kind = ConsoleKind.Laser;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends to all four console lists together, so they always have the same length.
        /// </summary>
        void AddConsole(System.Numerics.Vector3 at, ConsoleKind kind, int classIndex, string prompt)
        {
            _consoles.Add(at);
            _consoleKinds.Add(kind);
            _consoleClasses.Add(classIndex);
            _consolePrompts.Add(prompt);
        }

        /// <summary>
        /// An out-of-range index or an empty name gives "CLASS &lt;index&gt;". A class name is
        /// upper-cased.
        /// </summary>
        static string NameOfClass(GameConfig cfg, int index)
        {
            if (cfg == null || cfg.Classes == null || index < 0 || index >= cfg.Classes.Length)
                return "CLASS " + index.ToString();
            string name = cfg.Classes[index].Name;
            if (!string.IsNullOrEmpty(name)) return name.ToUpperInvariant();
            return "CLASS " + index.ToString();
        }

        /// <summary>
        /// Creates every sign under a new "Range Signs" object parented here, using the current
        /// bests and run summary. It then picks out, by root name, the signs that later refreshes
        /// replace, and records the state each was drawn in. With no markers nothing is built and
        /// _signParent and _signLayout stay null, which leaves every refresh idle.
        /// </summary>
        void BuildSigns(MapLayout layout)
        {
            if (layout.Markers.Count == 0) return;
            Transform parent = new GameObject("Range Signs").transform;
            parent.SetParent(transform, false);
            _boardBest = PlayerStats.RangeBestSeconds;
            _courseBoardBest = CourseBestSeconds();
            _boardSummary = CurrentKillHouseSummary();
            List<WorldSign> signs = BuildAllSigns(parent, layout, _boardBest, _courseBoardBest, _boardSummary);
            SignCount = signs.Count;
            for (int i = 0; i < signs.Count; i++)
            {
                // Each root is named after its marker, since CreateSign and CreateLegend name the
                // root from the marker name.
                string name = signs[i].Root.name;
                if (name == KillHouseBoardMarker) _board = signs[i];
                if (name == CourseBoardMarker) _courseBoard = signs[i];
                int bot = RangeBots.SignConsoleOf(name);
                if (bot >= 0) _arenaSigns[bot] = signs[i];
                if (name == SpeedSignMarker) _speedSign = signs[i];
                if (name == "sign.optics.laser") _laserSign = signs[i];
            }
            // Matches the default state SignText used for the arena consoles, and the stored laser
            // position that the laser board was drawn with.
            _arenaShown = ArenaSignState(0, 1, false);
            _laserShown = RangeOptics.StoredLaserOn();
            _signParent = parent;
            _signLayout = layout;
        }

        /// <summary>
        /// Only raises a flag; the rebuild waits for the next Update.
        /// </summary>
        void OnKeyBindingsChanged(string id)
        {
            _relabel = true;
        }

        /// <summary>
        /// Reads the consoles again so prompts show the new keys, then tears down the whole sign
        /// tree and builds it again. Every sign handle is cleared first, so no refresh can touch a
        /// destroyed sign. Destroy is deferred to the end of the frame, so the old and new trees
        /// exist side by side until then.
        /// </summary>
        void Relabel()
        {
            if (_runner == null || _runner.Layout == null) return;
            _consoles.Clear();
            _consolePrompts.Clear();
            _consoleKinds.Clear();
            _consoleClasses.Clear();
            ReadConsoles(_runner.Layout, _runner.Config);
            if (_signParent == null) return;
            Destroy(_signParent.gameObject);
            _signParent = null;
            _signLayout = null;
            _board = null;
            _courseBoard = null;
            for (int i = 0; i < _arenaSigns.Length; i++) _arenaSigns[i] = null;
            _speedSign = null;
            _laserSign = null;
            BuildSigns(_runner.Layout);
            // The rebuilt speed sign shows Run, so the shown speed is reset to match. The next
            // RefreshSpeedSign redraws it if the dummies are running at another speed.
            _speedShown = RangeTrackSpeed.Run;
        }

        /// <summary>
        /// The stored best course time, or 0 when none is stored.
        /// </summary>
        public static float CourseBestSeconds()
        {
            return Prefs.GetFloat("solrivio.stats.range.course.best", 0f);
        }

        public static string KillHouseBoardText(string markerText, float bestSeconds)
        {
            // A best of zero, a negative value or NaN counts as no best. The negated comparison is
            // true for NaN as well.
            if (!(bestSeconds > 0f)) return markerText;
            return markerText + "\nBEST  " + HudRangeTimer.Format(bestSeconds);
        }

        /// <summary>
        /// With a last run, the board shows the marker text, the best line if there is one, then
        /// the run part. With no run and no best, it shows the targets line instead. With no run
        /// but a best, nothing is added.
        /// </summary>
        public static string KillHouseBoardText(string markerText, float bestSeconds, string lastRunSummary)
        {
            string board = KillHouseBoardText(markerText, bestSeconds);
            string run = KillHouseBoardRunPart(lastRunSummary);
            if (string.IsNullOrEmpty(run))
            {
                if (!(bestSeconds > 0f)) return board + "\n" + KillHouseTargetsLine;
                return board;
            }
            return board + "\n" + run;
        }

        /// <summary>
        /// A fixed target count and a par time built from 25 seconds, with " S" added if the
        /// formatter left it off.
        /// </summary>
        public static string KillHouseTargetsLine =>
            "12 TARGETS\n" + WithSecondsUnit(RangeCourseTimer.ParText(25f));

        /// <summary>
        /// Appends " S" unless it is already there. Null or empty text passes through.
        /// </summary>
        public static string WithSecondsUnit(string time)
        {
            if (string.IsNullOrEmpty(time)) return time;
            if (!time.EndsWith(" S", StringComparison.Ordinal)) return time + " S";
            return time;
        }

        /// <summary>
        /// Keeps the summary up to its "  BEST " part, because KillHouseBoardText already shows the
        /// best on its own line. A summary without that part is kept whole. For example, "RUN 31.2
        /// BEST 28.0" gives "RUN 31.2".
        /// </summary>
        public static string KillHouseBoardRunPart(string lastRunSummary)
        {
            if (string.IsNullOrEmpty(lastRunSummary)) return null;
            int at = lastRunSummary.IndexOf("  BEST ", StringComparison.Ordinal);
            if (at < 0) return lastRunSummary;
            return lastRunSummary.Substring(0, at);
        }

        /// <summary>
        /// Null when there is no Kill House instance.
        /// </summary>
        static string CurrentKillHouseSummary()
        {
            var killHouse = RangeKillHouse.Instance;
            return killHouse != null ? killHouse.LastRunSummary : null;
        }

        /// <summary>
        /// Stale when the best differs by value or the summary differs ordinally. Two null
        /// summaries count as equal.
        /// </summary>
        public static bool KillHouseBoardStale(float storedBest, float shownBest, string summary, string shownSummary)
        {
            return storedBest != shownBest || !string.Equals(summary, shownSummary, StringComparison.Ordinal);
        }

        /// <summary>
        /// Polls every BoardPollSeconds. The Kill House board rebuilds on a new best or a new
        /// summary, and the course board on a new course best. Each rebuild passes the other
        /// board's last shown values, so refreshing one board does not change what the other would
        /// be built with. An old sign is destroyed only if its rebuild succeeded; otherwise it
        /// stays on show.
        /// </summary>
        void RefreshKillHouseBoard()
        {
            if ((_board == null && _courseBoard == null) || _signLayout == null) return;
            // Uses unscaled time, so polling carries on while game time is paused or slowed.
            _boardPollIn -= Time.unscaledDeltaTime;
            if (_boardPollIn > 0f) return;
            _boardPollIn = BoardPollSeconds;
            float best = PlayerStats.RangeBestSeconds;
            float courseBest = CourseBestSeconds();
            string summary = CurrentKillHouseSummary();
            if (_board != null && KillHouseBoardStale(best, _boardBest, summary, _boardSummary))
            {
                _boardBest = best;
                _boardSummary = summary;
                WorldSign rebuilt = RebuildSign(_signParent, _signLayout, KillHouseBoardMarker, best,
                    _courseBoardBest, summary, null);
                if (rebuilt != null)
                {
                    Destroy(_board.Root.gameObject);
                    _board = rebuilt;
                }
            }
            if (_courseBoard != null && courseBest != _courseBoardBest)
            {
                _courseBoardBest = courseBest;
                WorldSign rebuilt = RebuildSign(_signParent, _signLayout, CourseBoardMarker, _boardBest,
                    courseBest, _boardSummary, null);
                if (rebuilt != null)
                {
                    Destroy(_courseBoard.Root.gameObject);
                    _courseBoard = rebuilt;
                }
            }
        }

        /// <summary>
        /// Builds one sign for the first text marker with this name, under parent. A non-empty
        /// textOverride replaces the computed text. Returns null if the layout has no such text
        /// marker; destroying the old sign is left to the caller.
        /// </summary>
        static WorldSign RebuildSign(Transform parent, MapLayout layout, string markerName, float killHouseBest,
            float courseBest, string killHouseSummary, string textOverride = null)
        {
            List<int> textMarkers = TextMarkers(layout);
            for (int i = 0; i < textMarkers.Count; i++)
            {
                if (layout.Markers[textMarkers[i]].Name != markerName) continue;
                return BuildSignFor(parent, layout, textMarkers, i, killHouseBest, courseBest, killHouseSummary, textOverride);
            }
            return null;
        }

        /// <summary>
        /// Packs the arena state into one int for cheap comparison: the low byte holds the bot
        /// count, the next byte the difficulty, and bit 16 the live flag. Each value is masked to 8
        /// bits. Example: 3 bots, difficulty 2, live gives 3 | 0x200 | 0x10000 = 0x10203.
        /// </summary>
        public static int ArenaSignState(int botCount, int difficultyIndex, bool roundLive)
        {
            return (botCount & 0xFF) | ((difficultyIndex & 0xFF) << 8) | (roundLive ? 0x10000 : 0);
        }

        /// <summary>
        /// Does no work while the packed state matches what was last drawn. On a change, each arena
        /// sign whose front text differs is rebuilt with the new text. If any sign was rebuilt, all
        /// arena signs are refitted to one font size so the row keeps a single letter size.
        /// </summary>
        void RefreshArenaSigns()
        {
            if (_signLayout == null || _runner == null) return;
            if (_arenaBots == null)
            {
                _arenaBots = _runner.GetComponent<RangeBots>();
                if (_arenaBots == null) return;
            }
            bool live = _arenaBots.RoundLive;
            int state = ArenaSignState(_arenaBots.ArenaBotCount, _arenaBots.DifficultyIndex, live);
            // The state is recorded before rebuilding, so a rebuild that fails is not retried
            // until the state changes again.
            if (state == _arenaShown) return;
            _arenaShown = state;
            string key = HudPickupPrompt.PickupKey();
            bool rebuilt = false;
            for (int i = 0; i < _arenaSigns.Length; i++)
            {
                if (_arenaSigns[i] == null) continue;
                string text = RangeBots.SignText(i, _arenaBots.ArenaBotCount, _arenaBots.DifficultyIndex, live, key);
                // Signs already showing the new text are left as they are.
                if (_arenaSigns[i].Front != null && _arenaSigns[i].Front.text == text) continue;
                WorldSign sign = RebuildSign(_signParent, _signLayout, RangeBots.SignMarkers[i], _boardBest,
                    _courseBoardBest, _boardSummary, text);
                if (sign == null) continue;
                Destroy(_arenaSigns[i].Root.gameObject);
                _arenaSigns[i] = sign;
                rebuilt = true;
            }
            if (rebuilt) FitArenaSigns(_arenaSigns, key);
        }

        /// <summary>
        /// Rebuilds only when the dummies' speed has changed and the text would differ. The new
        /// sign is fitted to the largest size every speed's text can use, so its letters stay the
        /// same size across speeds.
        /// </summary>
        void RefreshSpeedSign()
        {
            if (_speedSign == null || _signLayout == null || _runner == null) return;
            if (_speedDummies == null)
            {
                _speedDummies = _runner.GetComponent<RangeDummies>();
                if (_speedDummies == null) return;
            }
            RangeTrackSpeed speed = _speedDummies.Speed;
            if (speed == _speedShown) return;
            _speedShown = speed;
            string key = HudPickupPrompt.PickupKey();
            string text = RangeDummies.SpeedSignText(speed, key);
            // If the text already matches, no rebuild happens, but _speedShown has already moved
            // to the new speed.
            if (_speedSign.Front != null && _speedSign.Front.text == text) return;
            WorldSign sign = RebuildSign(_signParent, _signLayout, SpeedSignMarker, _boardBest, _courseBoardBest,
                _boardSummary, text);
            if (sign == null) return;
            Destroy(_speedSign.Root.gameObject);
            _speedSign = sign;
            FitConsoleSign(_speedSign, SpeedSignTexts(key));
        }

        /// <summary>
        /// Reads the live laser state every frame and rebuilds only when it flips and the text
        /// differs. The sign is sized against every text the board can show, so on and off use one
        /// letter size.
        /// </summary>
        void RefreshLaserSign()
        {
            if (_laserSign == null || _signLayout == null || _runner == null) return;
            bool on = RangeOptics.CurrentLaserOn(_runner.Input, _runner.Config, _runner.LocalPlayer);
            if (on == _laserShown) return;
            _laserShown = on;
            string key = HudPickupPrompt.PickupKey();
            string laserKey = RangeOptics.LaserKey();
            string text = RangeOptics.BoardText(on, key, laserKey);
            if (_laserSign.Front != null && _laserSign.Front.text == text) return;
            WorldSign sign = RebuildSign(_signParent, _signLayout, "sign.optics.laser", _boardBest, _courseBoardBest,
                _boardSummary, text);
            if (sign == null) return;
            Destroy(_laserSign.Root.gameObject);
            _laserSign = sign;
            FitConsoleSign(_laserSign, RangeOptics.BoardTexts(key, laserKey));
        }

        /// <summary>
        /// One text per RangeTrackSpeed value with the given key, in the ascending value order that
        /// Enum.GetValues returns.
        /// </summary>
        public static string[] SpeedSignTexts(string key)
        {
            var speeds = (RangeTrackSpeed[])Enum.GetValues(typeof(RangeTrackSpeed));
            var texts = new string[speeds.Length];
            for (int i = 0; i < speeds.Length; i++) texts[i] = RangeDummies.SpeedSignText(speeds[i], key);
            return texts;
        }

        /// <summary>
        /// Refits only the speed sign and the optics laser sign in the list, each against every
        /// text it can show.
        /// </summary>
        public static void FitLaneConsoleSigns(IList<WorldSign> signs, string interactKey, string laserKey)
        {
            if (signs == null) return;
            for (int i = 0; i < signs.Count; i++)
            {
                WorldSign sign = signs[i];
                if (sign == null || sign.Root == null) continue;
                if (sign.Root.name == SpeedSignMarker)
                    FitConsoleSign(sign, SpeedSignTexts(interactKey));
                else if (sign.Root.name == "sign.optics.laser")
                    FitConsoleSign(sign, RangeOptics.BoardTexts(interactKey, laserKey));
            }
        }

        /// <summary>Sets one font size on both faces that fits every text the console sign can show.</summary>
        public static float FitConsoleSign(WorldSign s, IList<string> texts)
        {
            // Measures each text on the front face at font size 1, which gives its width and
            // height per unit of size. It keeps the smallest size that fits within 98% of both the
            // plaque width less clearance and the face height. Example: width 0.9, height 0.45 and
            // a text of 0.3 × 0.1 per unit give limits of 2.94 and 4.41, so 2.94. The shown text
            // is put back after measuring.
            if (s == null || s.Front == null || s.Plaque == null || texts == null) return 0f;
            float width = s.Plaque.localScale.x - SignPlaqueClearance;
            float height = s.Front.rectTransform.sizeDelta.y;
            if (width <= 0f || height <= 0f) return 0f;
            string shown = s.Front.text;
            s.Front.enableAutoSizing = false;
            s.Front.fontSize = 1f;
            float size = float.PositiveInfinity;
            for (int i = 0; i < texts.Count; i++)
            {
                if (string.IsNullOrEmpty(texts[i])) continue;
                Vector2 unit = s.Front.GetPreferredValues(texts[i], float.PositiveInfinity, float.PositiveInfinity);
                if (unit.x > 0f) size = Mathf.Min(size, 0.98f * width / unit.x);
                if (unit.y > 0f) size = Mathf.Min(size, 0.98f * height / unit.y);
            }
            s.Front.text = shown;
            // When nothing could be measured, this returns 0 and leaves the front at size 1 with
            // auto sizing off.
            if (float.IsInfinity(size) || size <= 0f) return 0f;
            foreach (var face in new[] { s.Front, s.Back })
            {
                if (face == null) continue;
                face.enableAutoSizing = false;
                face.fontSize = size;
                face.ForceMeshUpdate(false, false);
            }
            return size;
        }

        /// <summary>
        /// Builds one sign per marker that has text, except those drawn elsewhere. It then runs the
        /// fitting passes in order: equal letter size per group, arena signs, lane console signs,
        /// class plates, drop signs, and finally keycaps on the tuning sign. Keycaps go last
        /// because they read the laid-out glyph positions, which depend on the final font sizes. It
        /// needs no runner; the bests default to 0 and the summary to null.
        /// </summary>
        public static List<WorldSign> BuildAllSigns(Transform parent, MapLayout layout, float killHouseBest = 0f,
            float courseBest = 0f, string killHouseSummary = null)
        {
            var signs = new List<WorldSign>();
            if (layout == null) return signs;
            List<int> textMarkers = TextMarkers(layout);
            for (int i = 0; i < textMarkers.Count; i++)
            {
                if (DrawnElsewhere(layout.Markers[textMarkers[i]].Name)) continue;
                WorldSign sign = BuildSignFor(parent, layout, textMarkers, i, killHouseBest, courseBest, killHouseSummary, null);
                if (sign != null) signs.Add(sign);
            }
            // For the class prefix, FitClassPlates later sets its own shared size over this one.
            for (int i = 0; i < SameSizeSignGroups.Length; i++) EqualiseLetterSize(signs, SameSizeSignGroups[i]);
            FitArenaSigns(signs, HudPickupPrompt.PickupKey());
            FitLaneConsoleSigns(signs, HudPickupPrompt.PickupKey(), RangeOptics.LaserKey());
            FitClassPlates(signs);
            for (int i = 0; i < signs.Count; i++)
            {
                if (signs[i] != null && signs[i].Root != null && IsDropSign(signs[i].Root.name))
                    FitDropSign(signs[i]);
            }
            for (int i = 0; i < signs.Count; i++)
            {
                if (signs[i] != null && signs[i].Root != null && signs[i].Root.name == TuningSignMarker)
                    AddKeycaps(signs[i]);
            }
            return signs;
        }

        /// <summary>Sets the class plates' letters at one size, narrows each plate to its name and
        /// spreads the row so no two overlap.</summary>
        public static float FitClassPlates(IList<WorldSign> signs)
        {
            if (signs == null) return 0f;
            var plates = new List<WorldSign>();
            for (int i = 0; i < signs.Count; i++)
            {
                WorldSign sign = signs[i];
                if (sign == null || sign.Root == null || sign.Front == null || sign.Back == null || sign.Plaque == null)
                    continue;
                if (sign.Root.name.StartsWith(ClassSignPrefix, StringComparison.Ordinal)) plates.Add(sign);
            }
            if (plates.Count < 2) return 0f;
            float size = float.PositiveInfinity;
            for (int i = 0; i < plates.Count; i++)
            {
                WorldSign plate = plates[i];
                float width = ClassPlateMaxWidth - 2f * ClassPlateSideMargin;
                float height = plate.Front.rectTransform.sizeDelta.y;
                if (width <= 0f || height <= 0f) continue;
                plate.Front.enableAutoSizing = false;
                plate.Front.characterSpacing = ClassPlateCharacterSpacing;
                plate.Front.fontSize = 1f;
                Vector2 unit = plate.Front.GetPreferredValues(plate.Front.text, float.PositiveInfinity, float.PositiveInfinity);
                if (unit.x > 0f) size = Mathf.Min(size, 0.98f * width / (unit.x * ClassPlateGlyphWidth));
                if (unit.y > 0f) size = Mathf.Min(size, 0.98f * height / unit.y);
            }
            if (float.IsInfinity(size) || size <= 0f) return 0f;
            for (int i = 0; i < plates.Count; i++)
            {
                WorldSign plate = plates[i];
                plate.Front.fontSize = size;
                // Example: at size 1.88, text of 0.8 units is 1.504 wide, 1.233 once squeezed.
                // Adding 0.06 of margins and 0.01 gives 1.303, which lies inside the 0.5 to 1.32
                // clamp.
                float plateWidth = Mathf.Clamp(
                    plate.Front.GetPreferredValues(plate.Front.text, float.PositiveInfinity, float.PositiveInfinity).x
                    * ClassPlateGlyphWidth + 2f * ClassPlateSideMargin + 0.01f, ClassPlateMinWidth, ClassPlateMaxWidth);
                Vector3 scale = plate.Plaque.localScale;
                plate.Plaque.localScale = new Vector3(plateWidth, scale.y, scale.z);
                float textWidth = Mathf.Max(0.01f, plateWidth - 2f * ClassPlateSideMargin);
                foreach (var face in new[] { plate.Front, plate.Back })
                {
                    face.enableAutoSizing = false;
                    face.textWrappingMode = TextWrappingModes.NoWrap;
                    face.characterSpacing = ClassPlateCharacterSpacing;
                    face.transform.localScale = new Vector3(ClassPlateGlyphWidth, 1f, 1f);
                    RectTransform rect = face.rectTransform;
                    // The face is scaled by the glyph width in x, so its rect is widened by the
                    // inverse factor to span textWidth in the plate's units.
                    rect.sizeDelta = new Vector2(textWidth / ClassPlateGlyphWidth, rect.sizeDelta.y);
                    face.fontSize = size;
                    face.ForceMeshUpdate(false, false);
                }
            }
            SpreadClassPlates(plates);
            return size;
        }

        /// <summary>Moves the plates along their row as little as possible so neighbours keep
        /// <see cref="ClassPlateMinGap"/> between them. Returns the largest move.</summary>
        public static float SpreadClassPlates(IList<WorldSign> plates)
        {
            if (plates == null || plates.Count < 2) return 0f;
            Vector3 axis = plates[0].Plaque.right;
            axis.y = 0f;
            if (axis.sqrMagnitude < 1e-8f) return 0f;
            axis.Normalize();
            int count = plates.Count;
            var order = new int[count];
            var along = new float[count];
            for (int i = 0; i < count; i++)
            {
                order[i] = i;
                along[i] = Vector3.Dot(plates[i].Plaque.position, axis);
            }
            // Maps rank along the row to the plate's index, so the centres and widths below are in
            // row order for ClassRowCentres.
            Array.Sort(order, (a, b) => along[a].CompareTo(along[b]));
            var centres = new float[count];
            var widths = new float[count];
            for (int i = 0; i < count; i++)
            {
                centres[i] = along[order[i]];
                widths[i] = plates[order[i]].Plaque.localScale.x;
            }
            float[] placed = ClassRowCentres(centres, widths, ClassPlateMinGap);
            float moved = 0f;
            for (int i = 0; i < count; i++)
            {
                float shift = placed[i] - centres[i];
                if (Mathf.Abs(shift) < 1e-6f) continue;
                plates[order[i]].Root.position += axis * shift;
                moved = Mathf.Max(moved, Mathf.Abs(shift));
            }
            return moved;
        }

        /// <summary>Centres nearest the given ones, in order, that keep each pair of neighbours at least
        /// their half widths plus <paramref name="gap"/> apart.</summary>
        public static float[] ClassRowCentres(float[] centres, float[] widths, float gap)
        {
            int n = centres == null ? 0 : centres.Length;
            var result = new float[n];
            if (n == 0) return result;
            var offsets = new float[n];
            float run = 0f;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) run += 0.5f * (widths[i - 1] + widths[i]) + gap;
                offsets[i] = run;
            }
            var means = new float[n];
            var sizes = new int[n];
            int blocks = 0;
            for (int i = 0; i < n; i++)
            {
                means[blocks] = centres[i] - offsets[i];
                sizes[blocks] = 1;
                blocks++;
                // Blocks merge while the previous block's mean is above the newest one. The merged
                // mean is weighted by block sizes, and a merge can cascade backwards.
                while (blocks > 1 && means[blocks - 2] > means[blocks - 1])
                {
                    int merged = sizes[blocks - 2] + sizes[blocks - 1];
                    means[blocks - 2] = (means[blocks - 2] * sizes[blocks - 2] + means[blocks - 1] * sizes[blocks - 1]) / merged;
                    sizes[blocks - 2] = merged;
                    blocks--;
                }
            }
            int at = 0;
            for (int b = 0; b < blocks; b++)
            {
                for (int k = 0; k < sizes[b]; k++, at++) result[at] = means[b] + offsets[at];
            }
            // Shifts below 1e-6 snap back to the exact input, so SpreadClassPlates sees zero and
            // leaves those plates untouched.
            for (int i = 0; i < n; i++)
            {
                if (Mathf.Abs(result[i] - centres[i]) < 1e-6f) result[i] = centres[i];
            }
            return result;
        }

        /// <summary>
        /// Sets the drop spacing, measures the text at size 1, and picks the largest size within
        /// 98% of the plaque's inner width and face height and not above the face's maximum; both
        /// faces then take it. The plaque can only shrink in height, to text height plus clearance.
        /// Example: 1.2 × 0.3 per unit on a 2.7 × 0.9 sign gives min(2.12, 2.94) = 2.12, so the
        /// plaque shrinks to 0.3 × 2.12 + 0.1 ≈ 0.74.
        /// </summary>
        public static float FitDropSign(WorldSign s)
        {
            if (s == null || s.Front == null || s.Plaque == null || string.IsNullOrEmpty(s.Front.text)) return 0f;
            float width = s.Plaque.localScale.x - SignPlaqueClearance;
            float height = s.Front.rectTransform.sizeDelta.y;
            if (width <= 0f || height <= 0f) return 0f;
            s.Front.lineSpacing = DropSignLineSpacing;
            s.Front.enableAutoSizing = false;
            s.Front.fontSize = 1f;
            Vector2 unit = s.Front.GetPreferredValues(s.Front.text, float.PositiveInfinity, float.PositiveInfinity);
            if (unit.x <= 0f || unit.y <= 0f) return 0f;
            float size = Mathf.Min(s.Front.fontSizeMax, Mathf.Min(0.98f * width / unit.x, 0.98f * height / unit.y));
            foreach (var face in new[] { s.Front, s.Back })
            {
                if (face == null) continue;
                face.lineSpacing = DropSignLineSpacing;
                face.enableAutoSizing = false;
                face.fontSize = size;
                face.ForceMeshUpdate(false, false);
            }
            float plateHeight = unit.y * size + SignPlaqueClearance;
            Vector3 scale = s.Plaque.localScale;
            if (plateHeight < scale.y) s.Plaque.localScale = new Vector3(scale.x, plateHeight, scale.z);
            return size;
        }

        /// <summary>Sets one font size on every arena sign that fits every text any of them can show.</summary>
        public static float FitArenaSigns(IList<WorldSign> signs, string key)
        {
            if (signs == null) return 0f;
            float size = float.PositiveInfinity;
            for (int i = 0; i < signs.Count; i++)
            {
                WorldSign sign = signs[i];
                if (sign == null || sign.Front == null || sign.Plaque == null) continue;
                int bot = RangeBots.SignConsoleOf(sign.Root.name);
                if (bot < 0) continue;
                float width = sign.Plaque.localScale.x - SignPlaqueClearance;
                float height = sign.Front.rectTransform.sizeDelta.y;
                if (width <= 0f || height <= 0f) continue;
                string shown = sign.Front.text;
                sign.Front.enableAutoSizing = false;
                sign.Front.fontSize = 1f;
                foreach (string text in RangeBots.SignTexts(bot, key))
                {
                    Vector2 unit = sign.Front.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
                    if (unit.x > 0f) size = Mathf.Min(size, 0.98f * width / unit.x);
                    if (unit.y > 0f) size = Mathf.Min(size, 0.98f * height / unit.y);
                }
                sign.Front.text = shown;
            }
            if (float.IsInfinity(size) || size <= 0f) return 0f;
            for (int i = 0; i < signs.Count; i++)
            {
                WorldSign sign = signs[i];
                if (sign == null || sign.Front == null || RangeBots.SignConsoleOf(sign.Root.name) < 0) continue;
                foreach (var face in new[] { sign.Front, sign.Back })
                {
                    if (face == null) continue;
                    face.enableAutoSizing = false;
                    face.fontSize = size;
                    face.ForceMeshUpdate(false, false);
                }
            }
            return size;
        }

        /// <summary>
        /// Needs two or more signs with the prefix. It starts from the smallest current font size
        /// among them, then lowers it for any sign whose text would not fit within 98% of its
        /// plaque width at that size. Every matching face then takes that size with auto sizing
        /// off. Each sign's own size and auto-sizing flag are restored after it is measured.
        /// </summary>
        public static void EqualiseLetterSize(List<WorldSign> signs, string prefix)
        {
            float size = float.PositiveInfinity;
            int count = 0;
            for (int i = 0; i < signs.Count; i++)
            {
                if (!signs[i].Root.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                count++;
                size = Mathf.Min(size, Mathf.Min(signs[i].Front.fontSize, signs[i].Back.fontSize));
            }
            if (count < 2 || float.IsInfinity(size)) return;
            for (int i = 0; i < signs.Count; i++)
            {
                WorldSign sign = signs[i];
                if (!sign.Root.name.StartsWith(prefix, StringComparison.Ordinal) || sign.Front == null || sign.Plaque == null)
                    continue;
                float width = sign.Plaque.localScale.x - SignPlaqueClearance;
                if (width <= 0f) continue;
                float was = sign.Front.fontSize;
                bool autoSized = sign.Front.enableAutoSizing;
                sign.Front.enableAutoSizing = false;
                sign.Front.fontSize = 1f;
                Vector2 unit = sign.Front.GetPreferredValues(sign.Front.text, float.PositiveInfinity, float.PositiveInfinity);
                if (unit.x > 0f) size = Mathf.Min(size, 0.98f * width / unit.x);
                sign.Front.fontSize = was;
                sign.Front.enableAutoSizing = autoSized;
            }
            for (int i = 0; i < signs.Count; i++)
            {
                if (!signs[i].Root.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                foreach (var face in new[] { signs[i].Front, signs[i].Back })
                {
                    face.enableAutoSizing = false;
                    face.fontSize = size;
                    face.ForceMeshUpdate(false, false);
                }
            }
        }

        /// <summary>
        /// Returns indexes into layout.Markers of every marker that has non-empty text. Callers
        /// index through this list, so a position in it is not itself a marker index.
        /// </summary>
        static List<int> TextMarkers(MapLayout layout)
        {
            var markers = new List<int>();
            for (int i = 0; i < layout.Markers.Count; i++)
            {
                if (!string.IsNullOrEmpty(layout.Markers[i].Text)) markers.Add(i);
            }
            return markers;
        }

        /// <summary>
        /// The text is chosen by the first match: the override, the Kill House board with its best
        /// and summary, the course board with its best, or else SignText. Width is capped at the
        /// distance to the nearest other text marker at a comparable height, less clearance. The
        /// site plan is drawn as a legend with one face per line; every other marker becomes a
        /// two-faced sign.
        /// </summary>
        static WorldSign BuildSignFor(Transform parent, MapLayout layout, List<int> textMarkers, int index,
            float killHouseBest, float courseBest, string killHouseSummary, string textOverride = null)
        {
            Marker marker = layout.Markers[textMarkers[index]];
            // With no other text marker within reach, the distance is infinite and the width has
            // no cap.
            float maxWidth = NearestOtherTextMarkerDistance(layout, textMarkers, index) - SignPlaqueClearance;
            string text;
            if (!string.IsNullOrEmpty(textOverride)) text = textOverride;
            else if (marker.Name == KillHouseBoardMarker) text = KillHouseBoardText(marker.Text, killHouseBest, killHouseSummary);
            else if (marker.Name == CourseBoardMarker) text = RangeCourseTimer.BoardText(marker.Text, courseBest);
            else text = SignText(marker.Name, marker.Text);
            Vector2 size = SignRectFor(layout, marker, out bool held);
            // A held sign is also capped to the wall's room, so its text narrows and wraps to fit
            // the wall.
            if (held) maxWidth = Mathf.Min(maxWidth, size.x);
            FaceOffsetFor(layout, marker, out float front, out float back);
            if (marker.Name == SitePlanSignMarker)
                return CreateLegend(parent, marker.Name, text.Split('\n'), RangeMarkers.Unity(in marker), marker.YawDeg,
                    size, maxWidth, PlaqueColorFor(marker.Name), front, back);
            return CreateSign(parent, marker.Name, text, RangeMarkers.Unity(in marker), marker.YawDeg, size, maxWidth,
                PlaqueColorFor(marker.Name), front, back);
        }

        /// <summary>
        /// Takes the design size for the marker name, shrunk on each axis to the holder's room when
        /// a holder is found.
        /// </summary>
        public static Vector2 SignRectFor(MapLayout layout, Marker m, out bool held)
        {
            Vector2 size = SignSizeFor(m.Name);
            held = TryFindHolder(layout, m, out _, out Vector2 room);
            if (held) size = FitToHolder(size, room);
            return size;
        }

        /// <summary>
        /// Straight-line distance to the closest other text marker whose sign could overlap this
        /// one vertically. Markers whose height difference is at least the two half heights plus
        /// clearance are ignored. Example: two plain signs 0.45 tall need 0.225 + 0.225 + 0.1 =
        /// 0.55, so at 0.5 apart vertically they count, and at 0.6 they do not.
        /// </summary>
        static float NearestOtherTextMarkerDistance(MapLayout layout, List<int> textMarkers, int index)
        {
            Marker self = layout.Markers[textMarkers[index]];
            System.Numerics.Vector3 at = self.Position;
            float halfHeight = SignSizeFor(self.Name).y * 0.5f;
            float best = float.PositiveInfinity;
            for (int i = 0; i < textMarkers.Count; i++)
            {
                if (i == index) continue;
                Marker other = layout.Markers[textMarkers[i]];
                System.Numerics.Vector3 there = other.Position;
                float dx = at.X - there.X;
                float dy = at.Y - there.Y;
                float dz = at.Z - there.Z;
                if (Mathf.Abs(dy) >= halfHeight + SignSizeFor(other.Name).y * 0.5f + SignPlaqueClearance) continue;
                float distance = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                if (distance < best) best = distance;
            }
            return best;
        }

        /// <summary>
        /// Uses the default plaque colour and puts both faces SignReadOffset out; the -1 back
        /// offset makes the back copy the front's offset.
        /// </summary>
        public static WorldSign CreateSign(Transform parent, string name, string text, Vector3 position, float yawDeg,
            Vector2 sizeMetres, float maxPlaqueWidth = float.PositiveInfinity)
        {
            return CreateSign(parent, name, text, position, yawDeg, sizeMetres, maxPlaqueWidth, SignPlaqueColor,
                SignReadOffset, -1f);
        }

        /// <summary>
        /// Empty text gives null with nothing created. The root sits at the marker with no
        /// rotation, and each child carries its own facing, the two faces half a turn apart. The
        /// plaque takes its width from the front face's final rect, still capped by maxPlaqueWidth,
        /// so any widening done by CreateFace widens the plaque too.
        /// </summary>
        public static WorldSign CreateSign(Transform parent, string name, string text, Vector3 position, float yawDeg,
            Vector2 sizeMetres, float maxPlaqueWidth, Color plaqueColor, float faceOffset = SignReadOffset,
            float backFaceOffset = -1f)
        {
            if (backFaceOffset < 0f) backFaceOffset = faceOffset;
            if (string.IsNullOrEmpty(text)) return null;
            string rootName = string.IsNullOrEmpty(name) ? "Sign" : name;
            var root = new GameObject(rootName);
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            root.transform.rotation = Quaternion.identity;
            TextMeshPro front = CreateFace(root.transform, rootName + " front", text, position, yawDeg, sizeMetres,
                maxPlaqueWidth, faceOffset);
            TextMeshPro back = CreateFace(root.transform, rootName + " back", text, position,
                yawDeg + SignFacingOffsetDeg, sizeMetres, maxPlaqueWidth, backFaceOffset);
            Transform plaque = CreatePlaque(root.transform, position, yawDeg, front.rectTransform.sizeDelta,
                maxPlaqueWidth, plaqueColor);
            return new WorldSign { Root = root.transform, Front = front, Back = back, Plaque = plaque };
        }

        /// <summary>
        /// Places one face faceOffset out from the marker with the back-culled font material,
        /// centred, and auto-sized between 0.2 and 24. If the width cap is narrower than the
        /// design, the rect narrows and the text wraps. The size that fits the height is then
        /// measured, and if the width would allow less than half of it, the rect widens toward
        /// fitting the text at half that size, up to the cap.
        /// </summary>
        static TextMeshPro CreateFace(Transform parent, string name, string text, Vector3 markerPosition, float yawDeg,
            Vector2 designSize, float maxWidth, float faceOffset)
        {
            Quaternion rotation = SignRotation(yawDeg);
            Vector3 outward = rotation * Vector3.back;
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.position = markerPosition + outward * faceOffset;
            go.transform.rotation = rotation;
            var tmp = go.AddComponent<TextMeshPro>();
            if (TMP_Settings.defaultFontAsset != null) tmp.font = TMP_Settings.defaultFontAsset;
            // Set after the font, so the culled copy is made from the chosen font's material.
            tmp.fontSharedMaterial = BackCulledFaceMaterial(tmp.fontSharedMaterial);
            tmp.text = text;
            tmp.color = UiTheme.Text;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Truncate;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.2f;
            tmp.fontSizeMax = 24f;
            var rect = (RectTransform)go.transform;
            if (maxWidth > 0f && maxWidth < designSize.x)
            {
                designSize = new Vector2(maxWidth, designSize.y);
                tmp.textWrappingMode = TextWrappingModes.Normal;
            }
            rect.sizeDelta = designSize;
            // Auto sizing is switched off so the text can be measured at size 1, then switched
            // back on so TMP picks the final size.
            tmp.enableAutoSizing = false;
            tmp.fontSize = 1f;
            Vector2 unit = tmp.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
            tmp.enableAutoSizing = true;
            if (unit.x > 0f && unit.y > 0f)
            {
                // Example: a 2.6 × 0.45 design with text of 4.0 × 0.2 per unit gives 2.25 from the
                // height. The width allows only 0.65, under half of 2.25, so the rect widens to
                // 4.0 × 1.125 = 4.5, limited by maxWidth.
                float size = Mathf.Min(designSize.y / unit.y, tmp.fontSizeMax);
                if (designSize.x / unit.x < 0.5f * size)
                {
                    float wanted = unit.x * 0.5f * size;
                    rect.sizeDelta = new Vector2(Mathf.Max(designSize.x, Mathf.Min(wanted, maxWidth)), designSize.y);
                }
            }
            tmp.ForceMeshUpdate(false, false);
            // Read after a forced layout so it reflects the current rect. A truncated face is
            // widened to the text's preferred width at the design height.
            if (tmp.isTextTruncated)
            {
                Vector2 fit = tmp.GetPreferredValues(text, float.PositiveInfinity, designSize.y);
                rect.sizeDelta = new Vector2(Mathf.Max(rect.sizeDelta.x, fit.x), designSize.y);
                tmp.ForceMeshUpdate(false, false);
            }
            var renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return tmp;
        }

        /// <summary>A sign of one text face per line, every line set at one size.</summary>
        public static WorldSign CreateLegend(Transform parent, string name, string[] lines, Vector3 position,
            float yawDeg, Vector2 sizeMetres, float maxPlaqueWidth, Color plaqueColor,
            float faceOffset = SignReadOffset, float backFaceOffset = -1f)
        {
            if (lines == null || lines.Length == 0) return null;
            if (backFaceOffset < 0f) backFaceOffset = faceOffset;
            var root = new GameObject(string.IsNullOrEmpty(name) ? "Legend" : name);
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            root.transform.rotation = Quaternion.identity;
            float width = Mathf.Min(sizeMetres.x, maxPlaqueWidth);
            float pitch = sizeMetres.y / lines.Length;
            var fronts = new TextMeshPro[lines.Length];
            var backs = new TextMeshPro[lines.Length];
            float size = float.PositiveInfinity;
            for (int i = 0; i < lines.Length; i++)
            {
                Vector3 centre = position + Vector3.up * LegendLineOffset(i, lines.Length, pitch);
                var slot = new Vector2(width, pitch);
                fronts[i] = CreateLegendFace(root.transform, root.name + " line " + i.ToString() + " front", lines[i],
                    centre, yawDeg, slot, faceOffset);
                backs[i] = CreateLegendFace(root.transform, root.name + " line " + i.ToString() + " back", lines[i],
                    centre, yawDeg + SignFacingOffsetDeg, slot, backFaceOffset);
                // Measured while the face is still at size 1, as CreateLegendFace leaves it.
                Vector2 unit = fronts[i].GetPreferredValues(lines[i], float.PositiveInfinity, float.PositiveInfinity);
                if (unit.x > 0f) size = Mathf.Min(size, 0.99f * (width - LegendRightMargin) / unit.x);
                if (unit.y > 0f) size = Mathf.Min(size, LegendLineFill * pitch / unit.y);
            }
            // A size that could not be measured falls back to 1.
            if (float.IsInfinity(size) || size <= 0f) size = 1f;
            for (int i = 0; i < lines.Length; i++)
            {
                foreach (var face in new[] { fronts[i], backs[i] })
                {
                    face.fontSize = size;
                    face.ForceMeshUpdate(false, false);
                }
            }
            Transform plaque = CreatePlaque(root.transform, position, yawDeg, new Vector2(width, sizeMetres.y),
                maxPlaqueWidth, plaqueColor);
            return new WorldSign { Root = root.transform, Front = fronts[0], Back = backs[0], Plaque = plaque, Lines = fronts };
        }

        /// <summary>
        /// Offset of line k from the centre, with the top line first. Example: 3 lines at pitch 0.5
        /// give 0.5, 0 and -0.5 for k = 0, 1 and 2.
        /// </summary>
        public static float LegendLineOffset(int k, int count, float pitch)
        {
            return ((count - 1) * 0.5f - k) * pitch;
        }

        /// <summary>
        /// Works like CreateFace but is left-aligned in a fixed slot at size 1 with no auto sizing.
        /// CreateLegend sets the shared size afterwards.
        /// </summary>
        static TextMeshPro CreateLegendFace(Transform parent, string name, string text, Vector3 centre, float yawDeg,
            Vector2 slot, float faceOffset)
        {
            Quaternion rotation = SignRotation(yawDeg);
            Vector3 outward = rotation * Vector3.back;
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.position = centre + outward * faceOffset;
            go.transform.rotation = rotation;
            var tmp = go.AddComponent<TextMeshPro>();
            if (TMP_Settings.defaultFontAsset != null) tmp.font = TMP_Settings.defaultFontAsset;
            tmp.fontSharedMaterial = BackCulledFaceMaterial(tmp.fontSharedMaterial);
            tmp.text = text;
            tmp.color = UiTheme.Text;
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Truncate;
            tmp.enableAutoSizing = false;
            tmp.fontSize = 1f;
            ((RectTransform)go.transform).sizeDelta = slot;
            var renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return tmp;
        }

        /// <summary>A copy of the font material that culls back faces, so each face of a sign reads
        /// only from its own side.</summary>
        public static Material BackCulledFaceMaterial(Material source)
        {
            // Returns the source itself when it is null or has no cull property. Copies are cached
            // by source, and a cached copy that has since been destroyed is made again.
            if (source == null || !source.HasProperty(CullModeProperty)) return source;
            if (_backCulled.TryGetValue(source, out var culled) && culled != null) return culled;
            culled = new Material(source) { name = source.name + " (sign face, back culled)" };
            culled.SetFloat(CullModeProperty, (float)CullMode.Back);
            _backCulled[source] = culled;
            return culled;
        }

        /// <summary>
        /// Builds a collider-free, shadowless cube at the marker, turned like the sign faces. Its
        /// width is capped by maxWidth and floored at 0.01, its height floored at 0.01, and its
        /// depth is SignPlaqueThickness. The colour is applied through a property block only when
        /// the runner's unlit material exists.
        /// </summary>
        static Transform CreatePlaque(Transform parent, Vector3 markerPosition, float yawDeg, Vector2 sizeMetres,
            float maxWidth, Color color)
        {
            var plaque = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plaque.name = "Plaque";
            var collider = plaque.GetComponent<Collider>();
            if (collider != null)
            {
                if (Application.isPlaying) Destroy(collider);
                else DestroyImmediate(collider);
            }
            plaque.transform.SetParent(parent, false);
            plaque.transform.position = markerPosition;
            plaque.transform.rotation = SignRotation(yawDeg);
            float width = Mathf.Max(0.01f, Mathf.Min(sizeMetres.x, maxWidth));
            plaque.transform.localScale = new Vector3(width, Mathf.Max(sizeMetres.y, 0.01f), SignPlaqueThickness);
            var renderer = plaque.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                var runner = GameRunner.Instance;
                if (runner != null && runner.UnlitMaterial != null)
                {
                    renderer.sharedMaterial = runner.UnlitMaterial;
                    var props = new MaterialPropertyBlock();
                    props.SetColor("_BaseColor", color);
                    renderer.SetPropertyBlock(props);
                }
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return plaque.transform;
        }

        /// <summary>
        /// A pending relabel runs first, so the refreshes below work on the rebuilt signs. Then
        /// come the sign refreshes, the welcome card and the console prompt. Prompts are offered
        /// only to a living, present local player, together with the flat squared distance to the
        /// console. LateUpdate resolves the offers made this frame.
        /// </summary>
        void Update()
        {
            if (_relabel)
            {
                _relabel = false;
                Relabel();
            }
            RefreshKillHouseBoard();
            RefreshArenaSigns();
            RefreshSpeedSign();
            RefreshLaserSign();
            UpdateWelcomeCard();
            CombatantState local = _runner != null ? _runner.LocalPlayer : null;
            if (local == null || !local.Alive || !local.Present) return;
            // Uses the same call and radius as PressConsole, so a prompt shows for the same
            // console a press would act on.
            int console = RangeMarkers.NearestWithin(_consoles, local.Position, ConsoleRadius);
            if (console >= 0) RangePrompt.Offer(PromptOf(console), FlatSq(_consoles[console], local.Position));
        }

        /// <summary>
        /// A laser console shows the on or off prompt that matches the live switch. Any other
        /// console shows its fixed prompt.
        /// </summary>
        string PromptOf(int i)
        {
            if (_consoleKinds[i] != ConsoleKind.Laser) return _consolePrompts[i];
            return RangeOptics.CurrentLaserOn(_runner.Input, _runner.Config, _runner.LocalPlayer)
                ? _laserOnPrompt
                : _laserOffPrompt;
        }

        public RangeWelcomeCard Welcome => _welcome;

        /// <summary>
        /// Ticks the card with unscaled time and whether any key went down this frame. The HUD
        /// plate is built lazily the first time the card shows, then toggled only when its
        /// visibility changes. The card stays hidden while the gun rack's HUD card is up.
        /// </summary>
        void UpdateWelcomeCard()
        {
            // Keyboard.current is null when no keyboard is present, and that counts as no key
            // pressed.
            bool anyKey = Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
            _welcome.Tick(Time.unscaledTime, anyKey, VideoSettings.IsUnattendedRun);
            if (_welcome.Showing && _welcomePlate == null) BuildWelcomeCard();
            if (_welcomePlate == null) return;
            bool show = _welcome.Showing && !GunCardUp();
            if (_welcomePlate.gameObject.activeSelf != show) _welcomePlate.gameObject.SetActive(show);
        }

        bool GunCardUp()
        {
            if (!_gunRackLooked && _runner != null)
            {
                _gunRack = _runner.GetComponent<RangeGunRack>();
                _gunRackLooked = _gunRack != null;
            }
            return _gunRack != null && _gunRack.HudCardShowing != null;
        }

        /// <summary>
        /// Returns without building when there is no HUD, so the next Update tries again. The plate
        /// is anchored to the bottom-left and starts inactive; UpdateWelcomeCard activates it in
        /// the same call. The text uses the tuning key in force when the plate is built.
        /// </summary>
        void BuildWelcomeCard()
        {
            var hud = HudRoot.Instance;
            if (hud == null) return;
            RectTransform layer = hud.Layer(HudLayer.Bottom);
            var plate = hud.CreateImage(layer, "Range Welcome Card", UiTheme.HudPanel);
            _welcomePlate = plate.rectTransform;
            HudRoot.Anchor(_welcomePlate, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(WelcomeX, WelcomeY), new Vector2(WelcomeWidth, WelcomeHeight));
            HudKillFeed.AddPlateEdge(hud, _welcomePlate);
            _welcomeText = hud.CreateText(_welcomePlate, "Range Welcome Text", WelcomeFontSize,
                TextAlignmentOptions.TopLeft, hud.ColorText, RangeWelcomeCard.Text(TuningPanel.KeyName));
            HudRoot.Stretch(_welcomeText.rectTransform);
            _welcomeText.margin = new Vector4(WelcomePad, 10.8f, WelcomePad, 10.8f);
            _welcomePlate.gameObject.SetActive(false);
        }

        /// <summary>
        /// Resolves the prompts offered during Update. LateUpdate runs after every component's
        /// Update in the frame, so every offer is in by then.
        /// </summary>
        void LateUpdate()
        {
            RangePrompt.Resolve();
        }

        /// <summary>
        /// Squared distance on the ground plane, ignoring height (Y). Example: (0, 5, 0) to (3, 0,
        /// 4) gives 25.
        /// </summary>
        static float FlatSq(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Skipped entirely during a killcam replay. For a living, present local player, it updates
        /// the last station and handles this tick's interact press. Then, unless a range round is
        /// live, it scans this tick's events for the local player's death; this scan also runs for
        /// a player who is already dead.
        /// </summary>
        void OnTick(Sim.Sim sim)
        {
            if (KillcamDirector.IsReplaying) return;
            CombatantState local = _runner.LocalPlayer;
            if (local == null) return;
            if (local.Alive && local.Present)
            {
                int station = RangeMarkers.NearestWithin(_stationEntries, local.Position, StationRadius);
                // Leaving every station keeps the previous value, so the player is put back at the
                // last station they stood at, not the nearest one.
                if (station >= 0) _lastStation = station;
                if (_runner.LastLocalCommand.WasPressed(Buttons.Interact)) PressConsole(sim, local);
            }
            // While any range round is live, a death here moves no one.
            if (RangeRound.AnyLive) return;
            int count = sim.Events.Count;
            for (int i = 0; i < count; i++)
            {
                // Reads only the first Count items of the event buffer and acts on the first
                // matching death.
                SimEvent e = sim.Events.Items[i];
                if (e.Kind == SimEventKind.Death && e.Target == local.Id)
                {
                    PutBackAtLastStation(sim, local);
                    return;
                }
            }
        }

        /// <summary>
        /// Acts on the nearest console within ConsoleRadius, if there is one; a press anywhere else
        /// does nothing.
        /// </summary>
        void PressConsole(Sim.Sim sim, CombatantState local)
        {
            int console = RangeMarkers.NearestWithin(_consoles, local.Position, ConsoleRadius);
            if (console < 0) return;
            switch (_consoleKinds[console])
            {
                case ConsoleKind.Class:
                    // The index is below the configured class count, because ReadConsoles only
                    // names consoles for existing classes.
                    sim.ApplyClassNow(local.Id, _consoleClasses[console]);
                    break;
                case ConsoleKind.ResetReadout:
                    RequestReadoutReset();
                    break;
                case ConsoleKind.Welcome:
                    _welcome.AtBoard(VideoSettings.IsUnattendedRun, Time.unscaledTime);
                    break;
                case ConsoleKind.Laser:
                    // Passes null input when there is no runner.
                    RangeOptics.Flip(_runner != null ? _runner.Input : null);
                    break;
            }
        }

        /// <summary>
        /// Does nothing until a station has been reached. It snaps the station entry to the ground
        /// for the configured body, then places the player there facing the station's yaw. If
        /// PlaceAt returns null, nothing else changes. Otherwise mouse and touch look are set to
        /// that yaw with level pitch and the camera snaps, so the view matches the new facing.
        /// </summary>
        void PutBackAtLastStation(Sim.Sim sim, CombatantState local)
        {
            if (_lastStation < 0 || _lastStation >= _stationEntries.Count) return;
            GameConfig cfg = _runner.Config;
            System.Numerics.Vector3 at = _stationEntries[_lastStation];
            // The position is adjusted in place through the ref argument before it is used for
            // placement.
            sim.World.SnapToGround(ref at, cfg.Radius, cfg.StandHeight, 0.5f);
            float yaw = _stationYaws[_lastStation];
            if (sim.PlaceAt(local.Id, at, yaw, true) == null) return;
            if (_runner.Input != null)
            {
                _runner.Input.Yaw = yaw;
                _runner.Input.Pitch = 0f;
            }
            if (_runner.Touch != null)
            {
                _runner.Touch.Yaw = yaw;
                _runner.Touch.Pitch = 0f;
            }
            if (_runner.PlayerCamera != null) _runner.PlayerCamera.Snap(local, cfg);
        }
    }
}
