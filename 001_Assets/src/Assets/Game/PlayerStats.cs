using System.Collections.Generic;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    // The local player's end-of-match record, kept on device.
    public static class PlayerStats
    {
        public const string Prefix = "solrivio.stats.";

        const string KMatches = Prefix + "matches";
        const string KWins = Prefix + "wins";
        const string KLosses = Prefix + "losses";
        const string KKills = Prefix + "kills";
        const string KDeaths = Prefix + "deaths";
        const string KAssists = Prefix + "assists";
        const string KHeadshots = Prefix + "headshots";
        const string KBestStreak = Prefix + "beststreak";
        const string KSeconds = Prefix + "seconds";

        const int MaxRecentSlots = 3;

        const string ProfileKey = "solrivio.profile.v2";
        const string BackupKey = ProfileKey + ".bak";
        public const string UnreadableKey = ProfileKey + ".unreadable";

        static PlayerStatsCore _core;
        static bool _coreFromTestStore;
        static string _coreNamespace;

        // Same store-change rule as SettingsStore.Current: a cache loaded under one prefs
        // store is not handed out after a test points Prefs at another, and a cache that
        // was working never lags behind a test that has since switched namespace.
        public static PlayerStatsCore Data
        {
            get
            {
                if (_core == null || _coreFromTestStore != Prefs.IsTestStore || _coreNamespace != Prefs.Namespace)
                {
                    Load();
                }

                return _core;
            }
        }

        public static void Load()
        {
            _core = ReadV1();
            _coreFromTestStore = Prefs.IsTestStore;
            _coreNamespace = Prefs.Namespace;
        }

        // Whether there is anything to migrate from. One real key is enough.
        public static bool HasV1Profile()
        {
            return Prefs.HasKey(KMatches);
        }

        public static PlayerStatsCore ReadV1()
        {
            PlayerStatsCore s = new PlayerStatsCore();

            s.Matches = Prefs.GetInt(KMatches, 0);
            s.Wins = Prefs.GetInt(KWins, 0);
            s.Losses = Prefs.GetInt(KLosses, 0);
            s.Kills = Prefs.GetInt(KKills, 0);
            s.Deaths = Prefs.GetInt(KDeaths, 0);
            s.Assists = Prefs.GetInt(KAssists, 0);
            s.Headshots = Prefs.GetInt(KHeadshots, 0);
            s.BestStreak = Prefs.GetInt(KBestStreak, 0);
            s.SecondsPlayed = Prefs.GetFloat(KSeconds, 0f);

            int loaded = 0;
            for (int i = 0; i < MaxRecentSlots; i++)
            {
                string key = Prefix + "recent." + i + ".";
                string map = Prefs.GetString(key + "map", "");
                if (string.IsNullOrEmpty(map))
                {
                    break;
                }                           // first empty slot ends the list

                string mode = Prefs.GetString(key + "mode", "FFA");
                if (!IsListable(map, mode))
                {
                    continue;
                }

                MatchRecord m = new MatchRecord
                {
                    Map = map,
                    Mode = mode,
                    Result = Prefs.GetInt(key + "result", 0),
                    Kills = Prefs.GetInt(key + "kills", 0),
                    Deaths = Prefs.GetInt(key + "deaths", 0),
                    Assists = Prefs.GetInt(key + "assists", 0),
                    Headshots = Prefs.GetInt(key + "headshots", 0),
                    BestStreak = Prefs.GetInt(key + "streak", 0),
                    Seconds = Prefs.GetFloat(key + "seconds", 0f),
                };
                s.SetRecent(loaded++, m);
            }

            return s;
        }

        public static bool IsListable(string map, string mode)
        {
            return MatchSettings.SanitiseMap(map) == map && MatchSettings.SanitiseMode(mode) == mode;
        }

        public static void Save()
        {
            if (!WritesAllowedNow())
            {
                return;
            }

            PlayerStatsCore s = Data;
            Prefs.SetInt(KMatches, s.Matches);
            Prefs.SetInt(KWins, s.Wins);
            Prefs.SetInt(KLosses, s.Losses);
            Prefs.SetInt(KKills, s.Kills);
            Prefs.SetInt(KDeaths, s.Deaths);
            Prefs.SetInt(KAssists, s.Assists);
            Prefs.SetInt(KHeadshots, s.Headshots);
            Prefs.SetInt(KBestStreak, s.BestStreak);
            Prefs.SetFloat(KSeconds, s.SecondsPlayed);

            for (int i = 0; i < MaxRecentSlots; i++)
            {
                string key = Prefix + "recent." + i + ".";
                if (i >= s.RecentAvailable)
                {
                    // Blank the stale slot so Load's empty-map terminator stops here.
                    Prefs.SetString(key + "map", "");
                    continue;
                }
                MatchRecord m = s.Recent(i);
                Prefs.SetString(key + "map", m.Map ?? "");
                Prefs.SetString(key + "mode", m.Mode ?? "FFA");
                Prefs.SetInt(key + "result", m.Result);
                Prefs.SetInt(key + "kills", m.Kills);
                Prefs.SetInt(key + "deaths", m.Deaths);
                Prefs.SetInt(key + "assists", m.Assists);
                Prefs.SetInt(key + "headshots", m.Headshots);
                Prefs.SetInt(key + "streak", m.BestStreak);
                Prefs.SetFloat(key + "seconds", m.Seconds);
            }

            Prefs.Save();
        }

        public static void ResetAll()
        {
            Data.Clear();
            Save();
            ResetRangeBest();
            ResetRangeRecords();
            ResetProfile();
        }

        public static void RecordMatch(Sim.Sim sim, int localId, int result, string mode, string map, float seconds, int bestStreak)
        {
            CombatantState mine = Find(sim, localId);
            MatchRecord rec = new MatchRecord
            {
                Map = string.IsNullOrEmpty(map) ? "Shipment" : map,
                Mode = string.IsNullOrEmpty(mode) ? "FFA" : mode,
                Result = result,
                Kills = mine != null ? mine.Kills : 0,
                Deaths = mine != null ? mine.Deaths : 0,
                Assists = mine != null ? mine.Assists : 0,
                Headshots = mine != null ? mine.HeadshotKills : 0,
                BestStreak = bestStreak < 0 ? 0 : bestStreak,
                Seconds = seconds < 0f ? 0f : seconds,
            };
            Data.Add(rec);
            Save();
        }

        // Range personal best: the single fastest clean sweep. Range bests are kept apart
        // from the player's match record and never touch the match counters. Time only
        // ever drops, so this keeps the lowest run.
        public const string RangeBestKey = Prefix + "range.best";
        public const string RangeBestWeaponKey = Prefix + "range.bestgun";

        // 0 while no clean sweep has been recorded yet.
        public static float RangeBestSeconds
        {
            get { return Prefs.GetFloat(RangeBestKey, 0f); }
        }
        // The weapon the best sweep was set with; -1 while there is none.
        public static int RangeBestWeapon
        {
            get { return Prefs.GetInt(RangeBestWeaponKey, -1); }
        }

        // Record a clean sweep if it is the fastest yet. Returns true when a new best was set.
        public static bool RecordRangeRun(float seconds, int weaponIndex)
        {
            if (!(seconds > 0f))
            {
                return false;                           // not a clean sweep
            }

            float best = RangeBestSeconds;
            if (best > 0f && seconds >= best)
            {
                return false;                           // not an improvement
            }

            if (!WritesAllowedNow())
            {
                return false;
            }
            Prefs.SetFloat(RangeBestKey, seconds);
            Prefs.SetInt(RangeBestWeaponKey, weaponIndex);
            Prefs.Save();
            return true;
        }

        public static void ResetRangeBest()
        {
            if (!WritesAllowedNow())
            {
                return;
            }
            Prefs.DeleteKey(RangeBestKey);
            Prefs.DeleteKey(RangeBestWeaponKey);
            Prefs.Save();
        }

        // The range's own records. Call ResetRangeBest as well to clear the all-weapon best.
        public static void ResetRangeRecords()
        {
            if (!WritesAllowedNow())
            {
                return;
            }
            Prefs.DeleteKey(Prefix + "range.course.best");
            Prefs.DeleteKey(Prefix + "range.rounds.won");
            Prefs.Save();
        }

        // Where the current Profile instance actually came from (a save, a backup, a
        // rebuild, a migration, or a fresh start).
        public static ProfileSource LastSource { get; private set; }

        public static event System.Action<XpAward> Recorded;

        // The career profile. Separate instance from Data; same store-change cache rule as Data.
        public static ProfileData Profile
        {
            get
            {
                if (_profile == null || !CacheIsFromCurrentStore())
                {
                    LoadProfile();
                }
                return _profile;
            }
        }

        public static void LoadProfile()
        {
            _profileFromTestStore = Prefs.IsTestStore;
            _profileNamespace = Prefs.Namespace;

            string raw = Prefs.GetString(ProfileKey, "");
            _profileRawSeen = raw;
            if (!string.IsNullOrEmpty(raw))
            {
                ProfileData parsed = Parse(raw);
                if (parsed != null)
                {
                    _profile = parsed;
                    LastSource = ProfileSource.Saved;
                    return;
                }

                Debug.LogWarning("[Solrivio] profile: " + ProfileKey + " could not be read; trying the backup");

                ProfileData bak = Parse(Prefs.GetString(BackupKey, ""));
                if (bak != null)
                {
                    _profile = bak;
                    LastSource = ProfileSource.Backup;
                    return;
                }

                Debug.LogWarning("[Solrivio] profile: the backup could not be read either; "
                    + (HasV1Profile() ? "rebuilding from the Beta 4 profile" : "starting empty"));
                _profile = HasV1Profile() ? ProfileBook.FromV1(ReadV1()) : new ProfileData();
                LastSource = ProfileSource.Unreadable;
                return;
            }

            if (HasV1Profile())
            {
                _profile = ProfileBook.FromV1(ReadV1());
                LastSource = ProfileSource.Migrated;
                SaveProfile();
                return;
            }

            _profile = new ProfileData();
            LastSource = ProfileSource.Fresh;
        }

        // False when nothing was written: no profile, a profile from another prefs store,
        // or an edit-mode call on the real store.
        public static bool SaveProfile()
        {
            if (_profile == null)
            {
                return false;
            }
            if (!CacheIsFromCurrentStore())
            {
                Debug.LogWarning("[Solrivio] profile: refusing to save a profile loaded from another prefs store into this one");
                return false;
            }
            if (!WritesAllowedNow())
            {
                return false;
            }

            string raw = JsonUtility.ToJson(_profile);
            string previous = Prefs.GetString(ProfileKey, "");
            _profileRawSeen = raw;
            if (previous == raw)
            {
                return true;
            }

            // Keep the last good record readable before the new one goes in.
            if (!string.IsNullOrEmpty(previous))
            {
                if (Parse(previous) != null)
                {
                    Prefs.SetString(BackupKey, previous);
                }
                else
                {
                    Prefs.SetString(UnreadableKey, previous);
                }
            }

            Prefs.SetString(ProfileKey, raw);
            Prefs.Save();
            return true;
        }

        public static void ResetProfile()
        {
            _profile = new ProfileData();
            _profileFromTestStore = Prefs.IsTestStore;
            _profileNamespace = Prefs.Namespace;
            SaveProfile();
        }

        // Fold a finished match into the profile. False when the match was not recordable.
        public static bool RecordMatch(in MatchSummary s)
        {
            if (!ProfileBook.IsRecordable(in s))
            {
                return false;
            }

            // Reload first if the stored profile changed since it was last read or written.
            if (WritesAllowedNow() && CacheIsFromCurrentStore()
                && Prefs.GetString(ProfileKey, "") != _profileRawSeen)
            {
                LoadProfile();
            }

            ProfileData profile = Profile;
            int before = profile.CareerScore;
            ProfileBook.Fold(profile, in s);
            SaveProfile();

            NoteAward(new XpAward { XpBefore = before, XpAfter = profile.CareerScore });
            return true;
        }

        // The most recent award recorded in this process, if any.
        static bool _hasAward;
        static XpAward _lastAward;

        public static bool TryGetLastAward(out XpAward award)
        {
            award = _lastAward;
            return _hasAward;
        }

        static void NoteAward(XpAward award)
        {
            _lastAward = award;
            _hasAward = true;
            Recorded?.Invoke(award);
        }

        public static ProfileData Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            // Only a JSON object is accepted.
            string t = raw.Trim();
            if (t.Length < 2 || t[0] != '{' || t[t.Length - 1] != '}')
            {
                return null;
            }

            ProfileData p;
            try
            {
                p = JsonUtility.FromJson<ProfileData>(t);
            }
            catch (System.Exception)
            {
                return null;
            }
            if (p == null)
            {
                return null;
            }

            // A list that was not in the payload parses as absent. Normalise so
            // the readers and the writer have one shape to deal with.
            if (p.Weapons == null) p.Weapons = new List<WeaponRow>();
            if (p.MapModes == null) p.MapModes = new List<MapModeRow>();
            if (p.Classes == null) p.Classes = new List<ClassRow>();
            if (p.Recent == null) p.Recent = new List<MatchRow>();
            if (p.BestMatch == null) p.BestMatch = new MatchRow();
            if (p.Legacy == null) p.Legacy = new MapModeRow();
            return p;
        }

        // Writes are allowed on a test store, outside the editor, or while playing.
        public static bool WritesAllowed(bool testStore, bool isEditor, bool isPlaying)
        {
            return testStore || !isEditor || isPlaying;
        }

        static ProfileData _profile;
        static bool _profileFromTestStore;
        static string _profileNamespace;
        static string _profileRawSeen;

        // Whether the profile cache was read from the current prefs store and namespace.
        static bool CacheIsFromCurrentStore()
        {
            return _profileFromTestStore == Prefs.IsTestStore && _profileNamespace == Prefs.Namespace;
        }

        static bool WritesAllowedNow()
        {
            if (WritesAllowed(Prefs.IsTestStore, Application.isEditor, Application.isPlaying))
            {
                return true;
            }
            Debug.LogWarning("[Solrivio] profile: not written - an edit-mode caller is on the real prefs store; use Prefs.UseMemoryForTests");
            return false;
        }

        static Sim.CombatantState Find(Sim.Sim sim, int id)
        {
            if (sim == null || id < 0)
            {
                return null;
            }
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                if (sim.Combatants[i].Id == id)
                {
                    return sim.Combatants[i];
                }
            }
            return null;
        }

        // Human label for a stored mode key.
        public static string ModeLabel(string mode)
        {
            return MatchSettings.RulesFor(mode).ShortLabel;
        }

        // One row of recent play: "CANAL  FFA  WIN  23/7  3.29".
        public static string RecentLine(in MatchRecord m)
        {
            string map = (m.Map ?? "").ToUpperInvariant();
            return map + "   " + ModeLabel(m.Mode) + "   " + PlayerStatsCore.ResultLabel(m.Result)
                + "   " + m.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + m.Deaths.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "   " + PlayerStatsCore.FormatRatio(PlayerStatsCore.Ratio(m.Kills, m.Deaths));
        }
    }
}
