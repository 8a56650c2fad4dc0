using System;
using System.Collections.Generic;

namespace Solrivio.Game
{
    // A first-launch fixture file: a scenario's name and the preference keys an install of
    // that kind holds. Read with JsonUtility, so the field names are the file's keys.
    [Serializable]
    public sealed class FirstLaunchFixture
    {
        public string name;
        public List<FirstLaunchFixtureKey> keys = new List<FirstLaunchFixtureKey>();
    }

    // One preference key of a fixture; type is int, float or string, value is its text.
    [Serializable]
    public sealed class FirstLaunchFixtureKey
    {
        public string key;
        public string type;
        public string value;
    }

    // A seeded key that the first launch changed: the value written, and the value read back.
    [Serializable]
    public sealed class FirstLaunchChangedKey
    {
        public string key;
        public string before;
        public string after;
    }

    // What the first launch did with the seed and what the menu showed, written as
    // firstlaunch.json. refused is empty unless the check would not run.
    [Serializable]
    public sealed class FirstLaunchReport
    {
        public int version = FirstLaunchCheck.ReportVersion;
        public string refused = "";
        public string prefsNamespace = "";
        public string seedPhase = "";
        public string fixturePath = "";
        public string scenario = "";
        public int seeded;
        public List<string> seedErrors = new List<string>();
        public List<string> leftoversBeforeSeed = new List<string>();
        public List<string> consoleErrors = new List<string>();
        public int framesWaited;
        public float seconds;

        public bool unattended;
        public bool menuFound;
        public bool startPageFound;
        public bool namePromptShown;
        public bool welcomeCardShown;
        public bool hasSavedName;

        public int qualityStored;
        public int autoPicked;
        public int pickForMachine;
        public string gpu = "";
        public int vramMb;
        public int qualityKeysPresent;

        public string mode = "";
        public string map = "";
        public int classIndex;
        public int bots;
        public string difficulty = "";
        public string storedMode = "";
        public string storedMap = "";
        public int storedClass;

        public bool profileV2Present;
        public int profileMigratedFrom;
        public int profileSchema;
        public int profileMatches;
        public int profileKills;
        public string profileSource = "";

        public bool settingsMigrated;
        public int shadowsStored;
        public int displayModeStored;
        public bool sweepRan;

        public List<string> missingKeys = new List<string>();
        public List<FirstLaunchChangedKey> changedKeys = new List<FirstLaunchChangedKey>();
    }
}
