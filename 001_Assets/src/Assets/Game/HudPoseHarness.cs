using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// `--hudposes DIR [--hudposes-file tools/hudposes.json] [--hudposes POSES]`:
    /// pose the drawn HUD from tools/hudposes.json and shoot each pose to a PNG in
    /// DIR. tools/hudposes/run.py owns the client, the window and the map around it;
    /// this owns the poses.
    /// </summary>
    public sealed class HudPosePlan
    {
        public HudPoseArgs Args;
        public HudPoseTable Table;
        public List<HudPoseDef> Poses = new List<HudPoseDef>();
        public string TablePath;
        public string Error;
        public int ExitCode { get { return Error != null ? 2 : 0; } }

        /// <summary>
        /// A given `tableText` is used as the table; otherwise the table is the
        /// --hudposes-file path, or tools/hudposes.json found above `dataPath`.
        /// </summary>
        public static HudPosePlan Prepare(string[] args, string dataPath, string tableText = null)
        {
            var a = HudPoseArgs.Parse(args);
            if (a == null) return null;
            var plan = new HudPosePlan { Args = a };
            if (a.Error != null)
            {
                plan.Error = a.Error;
                return plan;
            }
            if (tableText == null)
            {
                plan.TablePath = !string.IsNullOrEmpty(a.TableFile)
                    ? a.TableFile
                    : HudPoseTable.FindFile(dataPath);
                if (string.IsNullOrEmpty(plan.TablePath) || !File.Exists(plan.TablePath))
                {
                    plan.Error = "no pose table: " + (string.IsNullOrEmpty(a.TableFile)
                        ? "tools/" + HudPoseTable.FileName + " was not found above " + dataPath
                          + " (pass --hudposes-file PATH)"
                        : a.TableFile + " does not exist");
                    return plan;
                }
                try { tableText = File.ReadAllText(plan.TablePath); }
                catch (Exception e)
                {
                    plan.Error = "cannot read " + plan.TablePath + ": " + e.Message;
                    return plan;
                }
            }
            else
            {
                plan.TablePath = "(given)";
            }
            plan.Table = HudPoseTable.Parse(tableText, out string perr);
            if (plan.Table == null)
            {
                plan.Error = "hudposes.json: " + perr;
                return plan;
            }
            plan.Poses = plan.Table.Resolve(a.PoseList, out string rerr);
            if (rerr != null) plan.Error = rerr;
            return plan;
        }
    }

    /// <summary>
    /// One entry of tools/hudposes.json's `poses`. `needs` are PIECE KEYS
    /// (HudPreviewKeys), and a build without one of them never takes the pose's
    /// shot.
    /// </summary>
    public sealed class HudPoseDef
    {
        public int Number;               // 1..99: the file name's prefix
        public string Name = "";         // lower-case words joined by dashes
        public int Hc9;                  // HC-9's pose number, 1..16; 0 = not set
        public string About = "";        // what this shot stages, in words
        public string[] Needs = new string[0];   // piece keys that must be drawing
        public string[] Awaits = new string[0];  // pieces the run may lack
        public string Blk;               // a BLK package tag, H0-H99; null = none
        public float T = 10f;
        public int Frames = HudPoseRunTuning.SettleFrames;  // draw-and-wait frames before the shot
        public int ResW, ResH;           // 0 = not set
        public HudBoundsMode Bounds;
        public bool Touch;               // a touch-run pose
        public string Class;             // one of HudPoseTable.ClassWords; null = the launch's

        // The map names this pose is for (tools/maps.py's names); null means every map.
        public string[] Maps;

        public HudPoseJsonObject Set = new HudPoseJsonObject();

        public string FileName { get { return Number.ToString("00", CultureInfo.InvariantCulture) + "-" + Name + ".png"; } }
        public bool IsBase { get { return ResW == 0 && !Touch && Class == null && Bounds == HudBoundsMode.Full && Maps == null; } }

        /// <summary>
        /// True when the pose is for the map `mapName` (tools/maps.py's name, e.g.
        /// "K5_Keycard"). A pose with no `maps`, or a run with no map, is at home everywhere.
        /// </summary>
        public bool OnMap(string mapName)
        {
            if (Maps == null || string.IsNullOrEmpty(mapName)) return true;
            for (int i = 0; i < Maps.Length; i++)
                if (string.Equals(Maps[i], mapName.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public bool TryBuild(string meName, out HudPose pose, out string error)
        {
            pose = HudPose.Rest;
            var errs = new List<string>();
            HudPoseFields.Apply(ref pose, Set, meName, errs);
            error = errs.Count == 0 ? null : string.Join("; ", errs.ToArray());
            return errs.Count == 0;
        }
    }

    /// <summary>
    /// tools/hudposes.json parsed by HudPoseJson.Parse.
    /// </summary>
    public sealed class HudPoseTable
    {
        public const string FileName = "hudposes.json";
        public const string AllWord = "all";
        public const int Version = 1;

        // The local player's name for the poses; null = the launch's own name
        // (HudPoseRunCore.MeNameFor).
        public string Callsign;
        public const string CallsignKey = "callsign";
        public const int CallsignMaxLength = 16;
        public static readonly string[] ClassWords = { "assault", "commando", "rush", "raider", "striker", "recon", "cqb" };

        // The pose-table keys, checked on parse so a typo fails before the client
        // starts rather than as a pose that silently shot something else.
        private static readonly string[] PoseKeys = { "n", "name", "hc9", "arc", "blk", "about", "needs", "awaits",
                                                      "t", "frames", "res", "bounds", "touch", "class", "maps", "set" };

        public readonly List<HudPoseDef> Poses = new List<HudPoseDef>();

        /// <summary>
        /// The nearest tools/hudposes.json in the data folder or up to five
        /// folders above it; null when there is none.
        /// </summary>
        public static string FindFile(string dataPath)
        {
            if (string.IsNullOrEmpty(dataPath)) return null;
            try
            {
                var dir = new DirectoryInfo(dataPath);
                for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
                {
                    string cand = Path.Combine(Path.Combine(dir.FullName, "tools"), FileName);
                    if (File.Exists(cand)) return cand;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static HudPoseTable Parse(string json, out string error)
        {
            var root = HudPoseJson.Parse(json, out error);
            if (root == null) return null;
            var top = root as HudPoseJsonObject;
            if (top == null) { error = "the top level is not an object"; return null; }
            if (!(top["version"] is double) || (double)top["version"] != Version)
            { error = "\"version\" must be " + Version; return null; }
            var poses = top["poses"] as List<object>;
            if (poses == null || poses.Count == 0) { error = "\"poses\" must be a non-empty list"; return null; }
            var keys = new HashSet<string>(PreviewKeys(), StringComparer.Ordinal);
            var t = new HudPoseTable();
            if (top.Has(CallsignKey))
            {
                string cs = top[CallsignKey] as string;
                if (!IsCallsign(cs))
                { error = "\"callsign\" must be 1-" + CallsignMaxLength + " capitals, digits, spaces, - or _, and not a placeholder (" + string.Join(", ", PlaceholderNames) + ")"; return null; }
                t.Callsign = cs;
            }
            var names = new HashSet<string>(StringComparer.Ordinal);
            var numbers = new HashSet<int>();
            for (int i = 0; i < poses.Count; i++)
            {
                var at = "poses[" + i + "]";
                var o = poses[i] as HudPoseJsonObject;
                if (o == null) { error = at + " is not an object"; return null; }
                var def = ParsePose(o, at, keys, out error);
                if (def == null) return null;
                if (!names.Add(def.Name)) { error = at + ": the name " + def.Name + " is used twice"; return null; }
                if (!numbers.Add(def.Number)) { error = at + ": the number " + def.Number + " is used twice"; return null; }
                t.Poses.Add(def);
            }
            error = null;
            return t;
        }

        private static HudPoseDef ParsePose(HudPoseJsonObject o, string at, HashSet<string> knownNeeds, out string error)
        {
            error = null;
            foreach (var k in o.Keys)
                if (Array.IndexOf(PoseKeys, k) < 0) { error = at + ": unknown key \"" + k + "\""; return null; }
            var p = new HudPoseDef();
            var n = o["n"];
            if (!(n is double) || !IsWhole((double)n) || (double)n < 1 || (double)n > 99)
            { error = at + ": \"n\" must be a whole number 1-99"; return null; }
            p.Number = (int)(double)n;
            p.Name = o["name"] as string;
            if (!IsPoseName(p.Name)) { error = at + ": \"name\" must be lower-case words joined by dashes"; return null; }
            at = at + " (" + p.Name + ")";
            if (o.Has("hc9"))
            {
                var v = o["hc9"];
                if (!(v is double) || !IsWhole((double)v) || (double)v < 1 || (double)v > 16)
                { error = at + ": \"hc9\" must be HC-9's pose number, 1-16"; return null; }
                p.Hc9 = (int)(double)v;
            }
            if (o.Has("about")) p.About = o["about"] as string ?? "";
            var needs = o["needs"] as List<object>;
            if (needs == null || needs.Count == 0) { error = at + ": \"needs\" must name at least one piece (the staging rule)"; return null; }
            p.Needs = new string[needs.Count];
            for (int i = 0; i < needs.Count; i++)
            {
                string s = needs[i] as string;
                if (s == null || !knownNeeds.Contains(s)) { error = at + ": need \"" + needs[i] + "\" is not a HudPreviewKeys value"; return null; }
                p.Needs[i] = s;
            }
            if (o.Has("awaits"))
            {
                var aw = o["awaits"] as List<object>;
                if (aw == null || aw.Count == 0) { error = at + ": \"awaits\" must be a non-empty list of piece keys"; return null; }
                p.Awaits = new string[aw.Count];
                for (int i = 0; i < aw.Count; i++)
                {
                    string s = aw[i] as string;
                    if (!IsKeyWord(s)) { error = at + ": awaited piece \"" + aw[i] + "\" must be one lower-case word"; return null; }
                    if (Array.IndexOf(p.Needs, s) >= 0)
                    { error = at + ": \"" + s + "\" is both needed and awaited"; return null; }
                    p.Awaits[i] = s;
                }
            }
            if (o.Has("blk"))
            {
                string blk = o["blk"] as string;
                if (!IsBlkTag(blk)) { error = at + ": \"blk\" must name a BLK package, H0-H99"; return null; }
                p.Blk = blk;
            }
            if (o.Has("t"))
            {
                var tv = o["t"];
                if (!(tv is double) || (double)tv < 0 || (double)tv > 10)
                { error = at + ": \"t\" must be seconds from 0 to " + 10f; return null; }
                p.T = (float)(double)tv;
            }
            if (o.Has("frames"))
            {
                var f = o["frames"];
                if (!(f is double) || !IsWhole((double)f) || (double)f < 1 || (double)f > 60)
                { error = at + ": \"frames\" must be 1-60"; return null; }
                p.Frames = (int)(double)f;
            }
            if (o.Has("res"))
            {
                string res = o["res"] as string;
                if (!SightShotArgs.ParseRes(res, out p.ResW, out p.ResH))
                { error = at + ": \"res\" '" + res + "' is not WIDTHxHEIGHT"; return null; }
            }
            if (o.Has("bounds"))
            {
                if (!ParseBounds(o["bounds"] as string, out p.Bounds))
                { error = at + ": \"bounds\" must be full, 95, 90 or 16:9"; return null; }
            }
            if (o.Has("touch"))
            {
                if (!(o["touch"] is bool)) { error = at + ": \"touch\" must be true or false"; return null; }
                p.Touch = (bool)o["touch"];
            }
            if (o.Has("arc") && !(o["arc"] is bool)) { error = at + ": \"arc\" must be true or false"; return null; }
            if (o.Has("class"))
            {
                string cls = o["class"] as string;
                if (cls == null || Array.IndexOf(ClassWords, cls) < 0)
                { error = at + ": \"class\" must be one of " + string.Join(", ", ClassWords); return null; }
                p.Class = cls;
            }
            if (o.Has("maps"))
            {
                var ms = o["maps"] as List<object>;
                if (ms == null || ms.Count == 0) { error = at + ": \"maps\" must be a non-empty list of map names"; return null; }
                p.Maps = new string[ms.Count];
                for (int i = 0; i < ms.Count; i++)
                {
                    string s = ms[i] as string;
                    if (!IsMapName(s)) { error = at + ": map \"" + ms[i] + "\" must be one word of letters, digits or _ (tools/maps.py's name)"; return null; }
                    p.Maps[i] = s;
                }
            }
            if (o.Has("set"))
            {
                var set = o["set"] as HudPoseJsonObject;
                if (set == null) { error = at + ": \"set\" must be an object of HudPose fields"; return null; }
                p.Set = set;
            }
            return p;
        }

        // --------- lookups ---------
        public HudPoseDef Find(string nameOrNumber)
        {
            if (string.IsNullOrEmpty(nameOrNumber)) return null;
            string key = nameOrNumber.Trim().ToLowerInvariant();
            int number; bool isNumber = int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out number);
            for (int i = 0; i < Poses.Count; i++)
                if (isNumber ? Poses[i].Number == number : Poses[i].Name == key) return Poses[i];
            return null;
        }

        public List<HudPoseDef> BaseSet()
        {
            var list = new List<HudPoseDef>();
            for (int i = 0; i < Poses.Count; i++) if (Poses[i].IsBase) list.Add(Poses[i]);
            return list;
        }

        /// <summary>
        /// A --hudposes value split on ',': each token a pose name, a pose number,
        /// "all", or a NUMERIC RANGE "A-B", into a list in table order with no pose
        /// doubled. `all` is the BASE SET, not every pose in the table.
        /// </summary>
        public List<HudPoseDef> Resolve(string list, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(list) || list.Trim().Length == 0) { error = "no pose named"; return null; }
            var chosen = new HashSet<HudPoseDef>();
            foreach (var raw in list.Split(','))
            {
                string token = raw.Trim().ToLowerInvariant();
                if (token.Length == 0) { error = "an empty name in '" + list + "'"; return null; }
                if (token == AllWord)
                {
                    var all = BaseSet();
                    for (int i = 0; i < all.Count; i++) chosen.Add(all[i]);
                    continue;
                }
                int lo, hi;
                if (TryRange(token, out lo, out hi))
                {
                    for (int n = lo; n <= hi; n++)
                    {
                        var def = Find(n.ToString(CultureInfo.InvariantCulture));
                        if (def == null) { error = "unknown pose " + n + " (in " + token + "): the table's numbers are " + NumberList(); return null; }
                        chosen.Add(def);
                    }
                    continue;
                }
                var def2 = Find(token);
                if (def2 == null) { error = "unknown pose '" + token + "': the table has " + NameList(); return null; }
                chosen.Add(def2);
            }
            var result = new List<HudPoseDef>();
            for (int i = 0; i < Poses.Count; i++) if (chosen.Contains(Poses[i])) result.Add(Poses[i]);
            return result;
        }

        private string NameList()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Poses.Count; i++) { sb.Append(i == 0 ? "" : ", ").Append(Poses[i].Name); }
            return sb.ToString();
        }

        private string NumberList()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Poses.Count; i++) { sb.Append(i == 0 ? "" : ",").Append(Poses[i].Number); }
            return sb.ToString();
        }

        // A number range token "A-B", both whole, A <= B, a hundred-pose ceiling.
        private static bool TryRange(string token, out int lo, out int hi)
        {
            lo = hi = 0;
            int dash = token.IndexOf('-');
            if (dash <= 0 || dash == token.Length - 1) return false;
            if (!int.TryParse(token.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out lo)) return false;
            if (!int.TryParse(token.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out hi)) return false;
            return lo >= 1 && hi >= lo && hi - lo <= 100;
        }

        // "full", "95", "90", "16:9" (and the table's own words).
        public static bool ParseBounds(string s, out HudBoundsMode mode)
        {
            mode = HudBoundsMode.Full;
            if (string.IsNullOrEmpty(s)) return false;
            switch (s.Trim().ToLowerInvariant())
            {
                case "full": mode = HudBoundsMode.Full; return true;
                case "95": case "95%": case "p95": mode = HudBoundsMode.P95; return true;
                case "90": case "p90": case "90%": mode = HudBoundsMode.P90; return true;
                case "16:9": case "16x9": case "w16x9": mode = HudBoundsMode.W16x9; return true;
            }
            return false;
        }

        // The HudPreviewKeys string constants, by reflection.
        public static List<string> PreviewKeys()
        {
            var keys = new List<string>();
            var fields = typeof(HudPreviewKeys).GetFields(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < fields.Length; i++)
                if (fields[i].IsLiteral && fields[i].FieldType == typeof(string)) keys.Add((string)fields[i].GetRawConstantValue());
            return keys;
        }

        private static bool IsWhole(double d) { return d == Math.Floor(d) && !double.IsInfinity(d); }

        private static bool IsPoseName(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 40 || s[0] == '-' || s[s.Length - 1] == '-' || !char.IsLetter(s[0])) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
                if (c == '-' && s[i - 1] == '-') return false;
            }
            return true;
        }

        public static bool IsCallsign(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > CallsignMaxLength || s.Trim() != s) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                if (i == 0 ? !ok : !(ok || c == ' ' || c == '-' || c == '_')) return false;
            }
            // The sim's own clean-name test, then no placeholder.
            if (PlayerNameText.IsClean(s) == false) return false;
            return Array.IndexOf(PlaceholderNames, s) < 0;
        }

        // Placeholder names a pose art must not show as the local player.
        public static readonly string[] PlaceholderNames = { "PLAYER", "YOU" };

        private static bool IsKeyWord(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 24) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] < 'a' || s[i] > 'z') return false;
            return true;
        }

        private static bool IsMapName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
            }
            return true;
        }

        private static bool IsBlkTag(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 2 || s.Length > 3 || s[0] != 'H') return false;
            for (int i = 1; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }
    }

    /// <summary>
    /// What a pose needs of the world around it, as data that can be judged
    /// without a scene: the window and display sizes, the touch switch, the map,
    /// and the local player's state.
    /// </summary>
    public struct HudPoseEnv
    {
        public int ScreenW, ScreenH;       // Screen.width/height at runtime
        public int TargetW, TargetH;       // the size the run asked for (0: any size)
        public bool Touch;                 // --touch was on the command line
        public string Map;                 // the run's map (tools/maps.py's name; null outside a run)
        public bool LocalAlive;            // this run has a live local player when the poses stage
        public bool HasLiveWeapon;         // the local player holds a weapon
        public WeaponId LiveWeapon;

        /// A 1920x1080 desktop run with a live, armed local player.
        public static HudPoseEnv Desktop1080
        {
            get { return new HudPoseEnv { ScreenW = 1920, ScreenH = 1080, TargetW = 1920, TargetH = 1080, Touch = false, LocalAlive = true, HasLiveWeapon = true, LiveWeapon = default(WeaponId) }; }
        }
    }

    /// <summary>
    /// One pose run, Unity-free: refuses a pose this build or world cannot shoot
    /// (WhyNot), stages it on the pieces (Begin), draws it for its frames (Frame),
    /// checks the needed pieces draw (CheckDrawn) and logs the shot (Shoot).
    /// </summary>
    public sealed class HudPoseRunCore
    {
        private readonly string _me;
        private readonly Action<string> _line;
        private List<IHudPreview> _pieces;
        private HudPoseDef _def;
        private HudPose _pose;
        private int _frames;          // settle frames drawn at this pose

        public const string OwnPattern = "??-*.png";   // a pose's own files
        public int Shot { get; private set; }
        public int Failed { get; private set; }
        public bool Staged { get; private set; }
        public HudPoseDef Current { get { return _def; } }
        public HudPose CurrentPose { get { return _pose; } }

        public HudPoseRunCore(string meName, Action<string> line)
        {
            _me = string.IsNullOrEmpty(meName) ? "YOU" : meName;
            _line = line ?? delegate { };
        }

        // The run's name for the local player: the table's callsign, else the
        // name the launch gave, else the placeholder.
        public static string MeNameFor(HudPoseTable table, string localName)
        {
            if (table != null && !string.IsNullOrEmpty(table.Callsign)) return table.Callsign;
            if (!string.IsNullOrEmpty(localName)) return localName;
            return "YOU";
        }

        /// <summary>
        /// Why this pose cannot take its shot in this build and world, or null when
        /// it can.
        /// </summary>
        public static string WhyNot(HudPoseDef def, List<IHudPreview> pieces, HudPoseEnv env, string me, out HudPose pose)
        {
            string berr;
            if (!def.TryBuild(me, out pose, out berr)) return "the pose does not build: " + berr;
            if (def.Touch && !env.Touch) return "a touch pose in a desktop run (launch with --touch)";
            if (!def.Touch && env.Touch) return "a desktop pose in a touch run (launch it without --touch)";
            if (!def.OnMap(env.Map))
                return "a pose for " + string.Join(", ", def.Maps) + " only, and this run is on " + env.Map
                    + " (launch it with --map " + def.Maps[0] + "; tools/hudposes/run.py does)";
            if (env.TargetW > 0 && (env.ScreenW != env.TargetW || env.ScreenH != env.TargetH))
                return "the screen is " + env.ScreenW + "x" + env.ScreenH + ", the pose needs " + env.TargetW + "x" + env.TargetH
                    + " (the window did not take the size: shoot it on a display that holds it)";
            for (int i = 0; i < def.Needs.Length; i++)
                if (HudPreviews.Find(pieces, def.Needs[i]) == null)
                    return "no piece '" + def.Needs[i] + "' in this build (nothing implementing IHudPreview has that key)";
            // A pose that names a class must be shot with that class's gun in hand.
            if (def.Class != null && env.HasLiveWeapon && env.LiveWeapon != pose.Weapon)
                return "the gun in hand is " + env.LiveWeapon + ", the pose shows " + pose.Weapon
                    + " (launch with --class " + def.Class + ")";
            return null;
        }

        /// <summary>
        /// Stage one pose: refuse it when WhyNot does (a FAILED line), else hold the
        /// HUD and pose every piece once. False on failure.
        /// </summary>
        public bool Begin(HudPoseDef def, List<IHudPreview> pieces, HudPoseEnv env)
        {
            _def = def;
            _pieces = pieces;
            _frames = 0;
            Staged = false;
            string why = WhyNot(def, pieces, env, _me, out _pose);
            if (why != null) return Fail(why);
            _notes = Notes(def, env, _pose, pieces);
            HudPreviews.Hold();
            Staged = true;
            return PreviewAll();
        }

        /// <summary>One frame of poses: returns true when the file should be shot.</summary>
        public bool Frame()
        {
            if (!Staged) return false;
            if (!PreviewAll()) return false;
            _frames++;
            return _frames >= Math.Max(1, _def.Frames);
        }

        /// <summary>Log the staged pose as shot to `file`, with `extra` at the end of the line.</summary>
        public void Shoot(string file, string extra)
        {
            if (!Staged) return;
            Staged = false;
            Shot++;
            _line("SHOT " + Tag(_def) + " file " + file
                + " t " + _def.T.ToString("F3", CultureInfo.InvariantCulture)
                + " frames " + _frames
                + " bounds " + _def.Bounds
                + " touch " + (_def.Touch ? 1 : 0)
                + " needs " + string.Join("+", _def.Needs)
                + " staged " + LiveCount(_pieces)
                + _notes + extra);
        }

        /// <summary>A shot the photographer could not take: the pose fails with `reason`.</summary>
        public void CaptureFailed(string reason)
        {
            Staged = false;
            Fail(reason);
        }

        /// <summary>Inputs are on only for a touch pose.</summary>
        public static bool InputOnFor(HudPoseDef def)
        {
            return def != null && def.Touch;
        }

        // --------- draw waiting ---------

        /// <summary>
        /// THE DRAW CHECK: true when every Needs piece draws at the pose's time. A
        /// null answer from `draws` is unknown (marked '?'), and a null `draws`
        /// checks nothing. A needed piece that draws nothing fails the pose: never
        /// shoot an element empty.
        /// </summary>
        public bool CheckDrawn(Func<IHudPreview, bool?> draws)
        {
            if (!Staged) return false;
            if (draws == null) return true;
            var names = new StringBuilder();
            for (int i = 0; i < _def.Needs.Length; i++)
            {
                string key = _def.Needs[i];
                IHudPreview p = HudPreviews.Find(_pieces, key);
                bool? v;
                try { v = p == null ? false : draws(p); }
                catch (Exception e) { Staged = false; return Fail("the draw check on piece '" + key + "' threw: " + e.GetType().Name + ": " + e.Message); }
                if (v == false)
                {
                    Staged = false;
                    return Fail("needed piece '" + key + "' drew nothing at t " + _def.T.ToString("F3", CultureInfo.InvariantCulture)
                        + " (a feed row older than its hold, a hidden tab, a piece with no state to show): fix the pose's t or set, never shoot it empty");
                }
                names.Append(names.Length == 0 ? "" : "+").Append(key).Append(v == null ? "?" : "");
            }
            _notes += " drawn " + names;
            return true;
        }

        // --------- finish ---------

        /// <summary>Release the override and close the run. 0 = clean.</summary>
        public int Finish()
        {
            HudPreviews.Release();
            Staged = false;
            _line("hudposes end " + DateTime.Now.ToString("s", CultureInfo.InvariantCulture)
                + " shot " + Shot + " failed " + Failed + (Failed > 0 ? " INCOMPLETE" : ""));
            return ExitCode;
        }

        public int ExitCode { get { return Failed > 0 ? 3 : 0; } }

        // --------- statics ---------

        // The live pieces' keys, each with its game object's name when it has one.
        public static string Describe(List<IHudPreview> pieces)
        {
            if (pieces == null || pieces.Count == 0) return "none";
            var sb = new StringBuilder();
            for (int i = 0; i < pieces.Count; i++)
            {
                IHudPreview p = pieces[i];
                if (IsGone(p)) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(p.PreviewKey);
                var c = p as Component;
                if (c != null) sb.Append('(').Append(c.gameObject.name).Append(')');
            }
            return sb.Length != 0 ? sb.ToString() : "none";
        }

        // --------- internals ---------

        private bool PreviewAll()
        {
            for (int i = 0; i < _pieces.Count; i++)
            {
                IHudPreview p = _pieces[i];
                if (IsGone(p)) continue;
                try { p.Preview(in _pose, _def.T); }
                catch (Exception e) { Staged = false; Fail("piece '" + SafeKey(p) + "' threw on Preview: " + e.GetType().Name + ": " + e.Message); return false; }
            }
            return true;
        }

        private bool Fail(string reason) { Failed++; _line("FAILED " + Tag(_def) + " " + reason); return false; }

        private static string Tag(HudPoseDef d) { return d == null ? "?" : d.Number.ToString("00", CultureInfo.InvariantCulture) + " " + d.Name; }

        // The SHOT line's notes: awaited pieces this build lacks, a gun in hand
        // that differs from the pose's, and a dead local player.
        private static string Notes(HudPoseDef def, HudPoseEnv env, HudPose pose, List<IHudPreview> pieces)
        {
            string notes = "";
            for (int i = 0; i < def.Awaits.Length; i++)
                if (HudPreviews.Find(pieces, def.Awaits[i]) == null) notes += " without " + def.Awaits[i];
            if (env.HasLiveWeapon && env.LiveWeapon != pose.Weapon)
                notes += " gun_mismatch in_hand " + env.LiveWeapon + " pose " + pose.Weapon + " (the viewmodel shows the gun in hand)";
            if (!env.LocalAlive) notes += " photographer_dead";
            return notes;
        }

        private static int LiveCount(List<IHudPreview> pieces)
        {
            int n = 0;
            if (pieces != null)
                for (int i = 0; i < pieces.Count; i++) if (!IsGone(pieces[i])) n++;
            return n;
        }

        // Null, or a Unity object that has been destroyed.
        private static bool IsGone(IHudPreview p)
        {
            if (p == null) return true;
            var o = p as UnityEngine.Object;
            return !ReferenceEquals(o, null) && o == null;
        }

        private static string SafeKey(IHudPreview p)
        {
            try { return p.PreviewKey; } catch (Exception) { return "?"; }
        }

        private string _notes = "";
    }

    /// <summary>
    /// The pose run's bounds override around one pose: Apply saves the stored
    /// preference once and sets PlayerUiPrefs.HudBounds; Restore puts the saved
    /// preference back.
    /// </summary>
    public sealed class HudBoundsHold
    {
        private const string HudBoundsKey = "solrivio.ui.hudBounds";

        private bool _saved;
        private bool _had;
        private int _value;

        public bool Holding { get { return _saved; } }

        public void Apply(HudBoundsMode mode)
        {
            if (!_saved)
            {
                _had = Prefs.HasKey(HudBoundsKey);
                _value = Prefs.GetInt(HudBoundsKey, 0);
                _saved = true;
            }
            PlayerUiPrefs.HudBounds = mode;
        }

        public bool Restore()
        {
            if (!_saved) return false;
            _saved = false;
            if (_had) Prefs.SetInt(HudBoundsKey, _value);
            else Prefs.DeleteKey(HudBoundsKey);
            PlayerUiPrefs.Reload();
            return true;
        }
    }
}
