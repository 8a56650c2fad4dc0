using System;
using System.IO;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// Where the game config comes from: the player's saved config.json in the
    /// "tuning" folder under persistentDataPath when it reads, else the shipped
    /// one (a `config` TextAsset under Resources, else the code's defaults). The
    /// file holds the GameConfig's fields and a "Presentation" block of feel
    /// tunables. The config.json straight under persistentDataPath is the
    /// dedicated server's (ServerRunner), beside its status.json and server.lock.
    public static class ConfigStore
    {
        public const string FileName = "config.json";
        public const string Folder = "tuning";
        public const string ShippedResource = "config";

        [Serializable]
        sealed class PresentationBlock
        {
            public PresentationTuning Presentation;
        }

        public static string SavePath => Path.Combine(Application.persistentDataPath, Folder, FileName);

        /// The presentation block that came with the last Load.
        public static PresentationTuning LoadedPresentation { get; private set; } = new PresentationTuning();

        /// A fresh copy of the config the game ships with.
        public static GameConfig Shipped()
        {
            string text = ShippedText();
            GameConfig cfg = text != null ? Parse(text, "Resources/" + ShippedResource) : null;
            return cfg ?? GameConfig.Default();
        }

        /// The shipped file's presentation block; empty when nothing ships.
        public static PresentationTuning ShippedPresentation()
        {
            return PresentationOf(ShippedText()) ?? new PresentationTuning();
        }

        /// The saved config when it reads, else the shipped one.
        public static GameConfig Load()
        {
            string path = SavePath;
            try
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    GameConfig saved = Parse(text, path);
                    if (saved != null)
                    {
                        LoadedPresentation = PresentationOf(text) ?? new PresentationTuning();
                        return saved;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Solrivio] Could not read " + path + ": " + e.Message);
            }
            LoadedPresentation = ShippedPresentation();
            return Shipped();
        }

        /// A config from a file's text, or null (logged with the file's name)
        /// when the text is not a config of this version.
        public static GameConfig Parse(string json, string path)
        {
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                Debug.LogWarning("[Solrivio] " + path + " is not a JSON object; using the shipped config.");
                return null;
            }
            var cfg = new GameConfig();
            cfg.Version = 0;
            try
            {
                JsonUtility.FromJsonOverwrite(json, cfg);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Solrivio] " + path + " does not parse: " + e.Message);
                return null;
            }
            if (cfg.Version != GameConfig.CurrentVersion)
            {
                Debug.LogWarning("[Solrivio] " + path + " is config version " + cfg.Version + ", not "
                    + GameConfig.CurrentVersion + "; using the shipped config.");
                return null;
            }
            if (cfg.Weapons == null || cfg.Weapons.Length == 0) cfg.Weapons = WeaponDefs.Default();
            if (cfg.Classes == null || cfg.Classes.Length == 0) cfg.Classes = ClassDefs.Default();
            return cfg;
        }

        /// Writes the config and the presentation block to SavePath. False
        /// (logged) when the write fails.
        public static bool Save(GameConfig cfg, PresentationTuning presentation)
        {
            if (cfg == null) return false;
            string path = SavePath;
            try
            {
                cfg.Version = GameConfig.CurrentVersion;
                string body = JsonUtility.ToJson(cfg, true).TrimEnd();
                var block = new PresentationBlock { Presentation = presentation ?? new PresentationTuning() };
                string extra = JsonUtility.ToJson(block, true).Trim();
                // Both are JSON objects: splice the block's field into the config's.
                string json = body.Substring(0, body.Length - 1).TrimEnd() + ",\n"
                    + extra.Substring(1, extra.Length - 2).Trim('\n', '\r') + "\n}\n";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json);
                LoadedPresentation = block.Presentation;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[Solrivio] Could not save " + path + ": " + e.Message);
                return false;
            }
        }

        static string ShippedText()
        {
            var asset = Resources.Load<TextAsset>(ShippedResource);
            return asset != null ? asset.text : null;
        }

        static PresentationTuning PresentationOf(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var block = new PresentationBlock();
                JsonUtility.FromJsonOverwrite(json, block);
                return block.Presentation;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
