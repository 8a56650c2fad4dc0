using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Solrivio.Game
{
    // Shows what a new or old install looks like at its first launch. Preference keys from a
    // fixture file are seeded into a qa prefs namespace and saved before the menu comes up.
    // The menu is then waited for and read. The report is logged and written as JSON, and then
    // the process quits. The fixture is data: a missing or duplicate key, or a value that does
    // not fit its type, is refused. A namespace that is not qa, or qa- or qa_ followed by
    // something, is refused too, because the seed clears that namespace first.
    public sealed class FirstLaunchCheck : MonoBehaviour
    {
        public const string Flag = "--first-launch";
        public const string FixtureFlag = "--first-launch-fixture";
        public const string LinePrefix = "[Solrivio] firstlaunch ";
        public const string ReportFile = "firstlaunch.json";
        public const int ReportVersion = 1;
        public const string QaNamespace = "qa";

        private const float MenuWaitSeconds = 30f;

        // the menu is read once it has settled for some frames and some time, and once the
        // name question has had its wait
        private const int SettleFrames = 10;
        private const float SettleSeconds = 1.5f;
        private const float NameQuestionWaitSeconds = 5f;

        private static FirstLaunchReport _pending;
        private static FirstLaunchFixture _fixture;
        private static string _outDir;
        private static float _startedAt;

        // Seed as soon as the assemblies are loaded, before the first scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void SeedBeforeAnythingReads()
        {
            string[] args;
            try
            {
                args = Environment.GetCommandLineArgs();
            }
            catch (Exception)
            {
                return;
            }
            var outDir = ArgValue(args, Flag);
            if (string.IsNullOrEmpty(outDir)) return;
            _outDir = outDir;
            _startedAt = Time.realtimeSinceStartup;
            // The listener goes up before the seed, so errors logged while seeding are counted.
            Application.logMessageReceived += OnLog;
            try
            {
                _pending = SeedFromCommandLine(args, ReadFile, out _fixture);
            }
            catch (Exception e)
            {
                _pending = new FirstLaunchReport();
                _pending.prefsNamespace = Prefs.Namespace;
                _pending.refused = "the seed threw: " + e.GetType().Name + ": " + e.Message;
                _fixture = null;
            }
            _pending.seedPhase = "AfterAssembliesLoaded";
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (_pending == null) return;
            var host = new GameObject("FirstLaunchCheck");
            DontDestroyOnLoad(host);
            host.AddComponent<FirstLaunchCheck>();
        }

        // Errors, exceptions and asserts only. The report's own line is filtered back out.
        // The messages are kept rather than counted.
        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            if (_pending == null) return;
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            if (condition != null && condition.StartsWith(LinePrefix, StringComparison.Ordinal)) return;
            _pending.consoleErrors.Add(type + ": " + condition);
        }

        private static string ReadFile(string path)
        {
            return File.ReadAllText(path);
        }

        private void Start()
        {
            StartCoroutine(Run());
        }

        private System.Collections.IEnumerator Run()
        {
            if (_pending.refused.Length == 0)
            {
                MenuController menu = null;
                for (var waited = 0f; menu == null && waited < MenuWaitSeconds;
                     waited += Time.unscaledDeltaTime)
                {
                    menu = FindAnyObjectByType<MenuController>();
                    if (menu != null) break;
                    yield return null;
                }

                // let the first page build and settle, and wait out the name question
                // before anything is read
                var frames = 0;
                var settled = 0f;
                StartPage sp = null;
                while (menu != null)
                {
                    yield return null;
                    frames++;
                    settled += Time.unscaledDeltaTime;
                    if (sp == null) sp = FindFieldOfType<StartPage>(menu);
                    var quiet = frames >= SettleFrames && settled >= SettleSeconds;
                    var waitOut = sp != null && sp.NameQuestionPending && settled < NameQuestionWaitSeconds + 1.5f;
                    if (quiet && !waitOut) break;
                }
                _pending.framesWaited = frames;
                Gather(_pending, _fixture, menu);
            }
            Finish();
        }

        private void Finish()
        {
            _pending.seconds = Time.realtimeSinceStartup - _startedAt;
            Application.logMessageReceived -= OnLog;
            var json = JsonUtility.ToJson(_pending);
            Debug.Log(LinePrefix + json);
            try
            {
                Directory.CreateDirectory(_outDir);
                File.WriteAllText(Path.Combine(_outDir, ReportFile), json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Solrivio] firstlaunch: could not write " + ReportFile + ": " + e.Message);
            }
            Application.Quit(_pending.refused.Length > 0 ? 2 : 0);
        }

        // ---------------------------------------------------------------- the seed (testable)

        // Reads, parses, clears, seeds and saves. Writes nothing when it has refused. After the
        // namespace is cleared, it records which keys are still on the store.
        public static FirstLaunchReport SeedFromCommandLine(string[] args, Func<string, string> readFile,
                                                            out FirstLaunchFixture fixture)
        {
            fixture = null;
            var report = new FirstLaunchReport();
            report.prefsNamespace = Prefs.Namespace;
            if (!IsQaNamespace(Prefs.Namespace))
            {
                report.refused = "refusing to seed the '" + Prefs.Namespace + "' prefs namespace"
                                 + " (the empty name is the player's real settings): the first-launch"
                                 + " check writes a whole old install over what is there."
                                 + " Launch with --prefs-namespace qa-firstlaunch.";
                return report;
            }
            var path = ArgValue(args, FixtureFlag);
            report.fixturePath = path ?? "";
            if (string.IsNullOrEmpty(path))
            {
                report.refused = "no " + FixtureFlag + " given; a first launch with no prefs is"
                                 + " tools/qa/fixtures/firstlaunch/empty.json, not a missing argument";
                return report;
            }
            string json;
            try
            {
                json = readFile(path);
            }
            catch (Exception e)
            {
                report.refused = "could not read the fixture " + path + ": " + e.Message;
                return report;
            }
            var f = ParseFixture(json, report.seedErrors);
            if (f == null || report.seedErrors.Count > 0)
            {
                report.refused = "the fixture " + path + " is not usable (" + report.seedErrors.Count
                                 + " problem(s)); nothing was seeded";
                return report;
            }
            report.scenario = f.name ?? "";
            Prefs.ClearNamespace();
            report.leftoversBeforeSeed.AddRange(Leftovers(f));
            report.seeded = Seed(f, report.seedErrors);
            // saved explicitly so the seed is on the store before the menu reads it
            Prefs.Save();
            fixture = f;
            return report;
        }

        // qa itself, or qa- or qa_ followed by something. The empty namespace is the player's
        // real settings and is never accepted.
        public static bool IsQaNamespace(string ns)
        {
            if (string.IsNullOrEmpty(ns)) return false;
            if (ns == QaNamespace) return true;
            if (ns.Length <= QaNamespace.Length + 1 || !ns.StartsWith(QaNamespace, StringComparison.Ordinal))
                return false;
            var sep = ns[QaNamespace.Length];
            return sep == '-' || sep == '_';
        }

        // Checks that every key is named, listed once and has a value that fits its type.
        // An unknown type is refused.
        public static FirstLaunchFixture ParseFixture(string json, List<string> errors)
        {
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0 || json.Trim()[0] != '{')
            {
                errors.Add("not a JSON object");
                return null;
            }
            FirstLaunchFixture f;
            try
            {
                f = JsonUtility.FromJson<FirstLaunchFixture>(json);
            }
            catch (Exception e)
            {
                errors.Add("JSON does not parse: " + e.Message);
                return null;
            }
            if (f == null)
            {
                errors.Add("JSON parsed to nothing");
                return null;
            }
            if (f.keys == null) f.keys = new List<FirstLaunchFixtureKey>();
            if (string.IsNullOrEmpty(f.name)) errors.Add("the fixture has no name");
            var seen = new HashSet<string>();
            for (var i = 0; i < f.keys.Count; i++)
            {
                var k = f.keys[i];
                if (k == null || string.IsNullOrEmpty(k.key))
                {
                    errors.Add("keys[" + i + "] has no key");
                    continue;
                }
                if (!seen.Add(k.key)) errors.Add(k.key + " is listed twice");
                var problem = ValueProblem(k);
                if (problem != null) errors.Add(k.key + ": " + problem);
            }
            return f;
        }

        private static string ValueProblem(FirstLaunchFixtureKey k)
        {
            if (k.value == null) return "no value";
            switch (k.type)
            {
                case "int":
                    return int.TryParse(k.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                               ? null : "'" + k.value + "' is not an int";
                case "float":
                    return float.TryParse(k.value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                               ? null : "'" + k.value + "' is not a float";
                case "string":
                    return null;
            }
            return "type '" + k.type + "' is not int, float or string";
        }

        public static int Seed(FirstLaunchFixture f, List<string> errors)
        {
            var seeded = 0;
            for (var i = 0; i < f.keys.Count; i++)
            {
                var k = f.keys[i];
                if (k == null || string.IsNullOrEmpty(k.key) || ValueProblem(k) != null) continue;
                switch (k.type)
                {
                    case "int":
                        Prefs.SetInt(k.key,
                                     int.Parse(k.value, NumberStyles.Integer, CultureInfo.InvariantCulture));
                        break;
                    case "float":
                        Prefs.SetFloat(k.key,
                                       float.Parse(k.value, NumberStyles.Float, CultureInfo.InvariantCulture));
                        break;
                    default:
                        Prefs.SetString(k.key, k.value);
                        break;
                }
                if (Current(k) != Canonical(k))
                    errors.Add(k.key + " did not read back as written (" + Current(k) + ")");
                else
                    seeded++;
            }
            return seeded;
        }

        // The known keys and every key in the fixture, listed once each, for those that are on
        // the store now.
        public static List<string> Leftovers(FirstLaunchFixture f)
        {
            var all = new List<string>(QualityAutoDetect.QualityKeys);
            all.Add("solrivio.quality.auto");
            all.Add("solrivio.quality.autotuned");
            all.Add("solrivio.name");
            all.Add("solrivio.profile.v2");
            all.Add("solrivio.profile.v2.bak");
            all.Add("solrivio.settings.v5");
            all.Add("solrivio.prefs.beta5sweep");
            all.Add("solrivio.display.mode");
            if (f != null)
            {
                for (var i = 0; i < f.keys.Count; i++)
                    if (f.keys[i] != null && !string.IsNullOrEmpty(f.keys[i].key)) all.Add(f.keys[i].key);
            }
            var present = new List<string>();
            for (var i = 0; i < all.Count; i++)
                if (Prefs.HasKey(all[i]) && !present.Contains(all[i])) present.Add(all[i]);
            return present;
        }

        // Compares what is on the store now with what was written. Missing keys and keys that
        // came back different are kept apart, since they are not the same finding.
        public static void Diff(FirstLaunchFixture f, List<string> missing, List<FirstLaunchChangedKey> changed)
        {
            if (f == null) return;
            for (var i = 0; i < f.keys.Count; i++)
            {
                var k = f.keys[i];
                if (k == null || string.IsNullOrEmpty(k.key)) continue;
                if (!Prefs.HasKey(k.key))
                {
                    missing.Add(k.key);
                    continue;
                }
                var after = Current(k);
                var want = Canonical(k);
                if (after == want) continue;
                changed.Add(new FirstLaunchChangedKey { key = k.key, before = want, after = after });
            }
        }

        private static string Canonical(FirstLaunchFixtureKey k)
        {
            switch (k.type)
            {
                case "int":
                    return int.Parse(k.value, NumberStyles.Integer, CultureInfo.InvariantCulture)
                               .ToString(CultureInfo.InvariantCulture);
                case "float":
                    return float.Parse(k.value, NumberStyles.Float, CultureInfo.InvariantCulture)
                               .ToString("R", CultureInfo.InvariantCulture);
            }
            return k.value;
        }

        private static string Current(FirstLaunchFixtureKey k)
        {
            switch (k.type)
            {
                case "int":
                    var a = Prefs.GetInt(k.key, int.MinValue);
                    var b = Prefs.GetInt(k.key, int.MaxValue);
                    return a != b ? "(not an int)" : a.ToString(CultureInfo.InvariantCulture);
                case "float":
                    var x = Prefs.GetFloat(k.key, float.MinValue);
                    var y = Prefs.GetFloat(k.key, float.MaxValue);
                    return x != y ? "(not a float)" : x.ToString("R", CultureInfo.InvariantCulture);
            }
            var s1 = Prefs.GetString(k.key, "\u0001a");
            var s2 = Prefs.GetString(k.key, "\u0001b");
            return s1 != s2 ? "(not a string)" : s1;
        }

        // ---------------------------------------- what the menu and the profile say (testable)

        // Reads back the store as it is now, and the menu's start page if there is a menu.
        // The start page is private to the menu, so it is reached through the menu's fields.
        public static void Gather(FirstLaunchReport r, FirstLaunchFixture f, MenuController menu)
        {
            r.unattended = VideoSettings.IsUnattendedRun;
            r.menuFound = menu != null;
            var startPage = FindFieldOfType<StartPage>(menu);
            r.startPageFound = startPage != null;
            r.namePromptShown = startPage != null && startPage.NamePrompt != null && startPage.NamePrompt.IsOpen;
            r.welcomeCardShown = startPage != null && startPage.WelcomeCardShown;
            r.hasSavedName = MatchSettings.HasSavedName;

            r.qualityStored = Prefs.HasKey("solrivio.quality") ? QualityTiers.StoredTier() : -1;
            r.autoPicked = Prefs.HasKey("solrivio.quality.auto")
                               ? Prefs.GetInt("solrivio.quality.auto", -1) : -1;
            r.pickForMachine = QualityAutoDetect.PickForThisMachine();
            r.gpu = SystemInfo.graphicsDeviceName ?? "";
            r.vramMb = SystemInfo.graphicsMemorySize;
            r.qualityKeysPresent = 0;
            for (var i = 0; i < QualityAutoDetect.QualityKeys.Length; i++)
                if (Prefs.HasKey(QualityAutoDetect.QualityKeys[i])) r.qualityKeysPresent++;

            r.mode = MatchSettings.Mode ?? "";
            r.map = MatchSettings.Map ?? "";
            r.classIndex = MatchSettings.ClassIndex;
            r.bots = MatchSettings.BotCount;
            r.difficulty = MatchSettings.Difficulty ?? "";
            r.storedMode = Prefs.GetString("solrivio.mode", "");
            r.storedMap = Prefs.GetString("solrivio.map", "");
            r.storedClass = Prefs.HasKey("solrivio.class")
                                ? Prefs.GetInt("solrivio.class", -1) : -1;

            var raw = Prefs.GetString("solrivio.profile.v2", "");
            r.profileV2Present = raw.Length > 0;
            var profile = r.profileV2Present ? PlayerStats.Parse(raw) : null;
            if (profile != null)
            {
                r.profileMigratedFrom = profile.MigratedFrom;
                r.profileSchema = profile.SchemaVersion;
                r.profileMatches = profile.Matches;
                r.profileKills = profile.Kills;
            }
            r.profileSource = PlayerStats.LastSource.ToString();

            r.settingsMigrated = Prefs.GetInt("solrivio.settings.v5", 0) >= 1;
            r.shadowsStored = Prefs.HasKey("solrivio.shadows")
                                  ? Prefs.GetInt("solrivio.shadows", -1) : -1;
            r.displayModeStored = Prefs.HasKey("solrivio.display.mode")
                                      ? Prefs.GetInt("solrivio.display.mode", -1) : -1;
            r.sweepRan = Prefs.GetInt("solrivio.prefs.beta5sweep", 0) != 0;

            r.missingKeys.Clear();
            r.changedKeys.Clear();
            Diff(f, r.missingKeys, r.changedKeys);
        }

        // "--flag value", with a value that is not another flag
        public static string ArgValue(string[] args, string flag)
        {
            if (args == null) return null;
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != flag) continue;
                var v = args[i + 1];
                return v != null && v.StartsWith("-", StringComparison.Ordinal) ? null : v;
            }
            return null;
        }

        // The first field on the owner that is assignable to T and holds a value, public or not.
        private static T FindFieldOfType<T>(object owner) where T : class
        {
            if (owner == null) return null;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var fields = owner.GetType().GetFields(flags);
            for (var i = 0; i < fields.Length; i++)
            {
                if (!typeof(T).IsAssignableFrom(fields[i].FieldType)) continue;
                var v = fields[i].GetValue(owner) as T;
                if (v != null) return v;
            }
            return null;
        }
    }
}
