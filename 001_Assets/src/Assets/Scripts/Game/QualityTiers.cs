using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Builds the catalogued video settings per quality tier.
    /// </summary>
    public static class QualityTiers
    {
        public static int Count => Tiers.Length;

        public static readonly string[] Names = { "LOW", "MEDIUM", "HIGH", "ULTRA" };

        /// <summary>Label shown when the live rows differ from the stored preset.</summary>
        public const string CustomLabel = "CUSTOM";

        public const int Low = 0;
        public const int Medium = 1;
        public const int High = 2;
        public const int Ultra = 3;

        /// <summary>
        /// <c>solrivio.shadows</c> row indices; <c>ShadowsFor</c> maps a row to a sun-shadow spec.
        /// </summary>
        public const int ShadowsOff = 0;
        public const int ShadowsLow = 1;
        public const int ShadowsHigh = 2;

        public const int ShippedAdditionalLights = 4;
        public const int ViewmodelRigLights = 3;
        public const float LowShadowDistance = 25f;

        public static int Clamp(int tier) => Mathf.Clamp(tier, 0, Tiers.Length - 1);

        public static TierDef Def(int tier) =>
            Tiers[Clamp(tier)];

        /// <summary>The sun-shadow spec for a <c>solrivio.shadows</c> row (off / low / per-tier high).</summary>
        public static ShadowSpec ShadowsFor(int shadowsRow, int tier) =>
            shadowsRow <= ShadowsOff ? NoShadows
            : shadowsRow == ShadowsLow ? LowShadows
            : Def(tier).HighShadows;

        /// <summary>Applies a preset through the video settings.</summary>
        public static void Apply(int tier)
        {
            var c = Clamp(tier);
            VideoSettings.ApplyQualityRows(Tiers[c].Rows, c, SettingsCatalog.CurrentPlatform);
        }

        /// <summary>Applies a preset's dynamic lights and writes its rows to the settings catalog.</summary>
        public static void WritePreset(int tier)
        {
            VideoSettings.ApplyDynamicLights(Def(tier).AdditionalLights, Def(tier).MuzzleLights);
            var r = Def(tier).Rows;
            WriteRow("solrivio.shadows", r.Shadows);
            WriteRow("solrivio.msaa", r.Msaa);
            WriteRow("solrivio.renderscale", r.RenderScale);
            WriteRow("solrivio.ao", r.AmbientOcclusion ? 1f : 0f);
            WriteRow("solrivio.post", r.PostProcessing ? 1f : 0f);
            WriteRow("solrivio.textures", r.Textures);
        }

        static void WriteRow(string key, float value)
        {
            var d = SettingsCatalog.Find(key);
            if (d != null) d.Write(value);
        }

        /// <summary>Stored preset from <c>solrivio.quality</c>, clamped; defaults to High.</summary>
        public static int StoredTier()
        {
            var d = SettingsCatalog.Find("solrivio.quality");
            if (d != null) return Clamp(Mathf.RoundToInt(d.Read()));
            return High;
        }

        /// <summary>Live video-setting rows from <see cref="SettingsCatalog"/>.</summary>
        public static TierRows CurrentRows() => new TierRows
        {
            Shadows = Mathf.RoundToInt(Read("solrivio.shadows", 2f)),
            Msaa = Mathf.RoundToInt(Read("solrivio.msaa", 8f)),
            RenderScale = Read("solrivio.renderscale", 1f),
            AmbientOcclusion = Read("solrivio.ao", 1f) >= 0.5f,
            PostProcessing = Read("solrivio.post", 1f) >= 0.5f,
            Textures = Mathf.RoundToInt(Read("solrivio.textures", 0f)),
        };

        private static float Read(string key, float fallback)
        {
            var d = SettingsCatalog.Find(key);
            return d != null ? d.Read() : fallback;
        }

        public static bool Matches(int tier, TierRows rows)
        {
            var t = Def(tier).Rows;
            return t.Shadows == rows.Shadows
                && t.Msaa == rows.Msaa
                && Mathf.Abs(t.RenderScale - rows.RenderScale) < 0.001f
                && t.AmbientOcclusion == rows.AmbientOcclusion
                && t.PostProcessing == rows.PostProcessing
                && t.Textures == rows.Textures;
        }

        /// <summary>Chooses a tier for a row mix: try <paramref name="storedTier"/> first, then scan.</summary>
        public static int MatchingTier(int storedTier, TierRows rows)
        {
            int stored = Clamp(storedTier);
            if (Matches(stored, rows)) return stored;
            for (int i = 0; i < Tiers.Length; i++)
                if (Matches(i, rows)) return i;
            return -1;
        }

        public static int MatchingTier() => MatchingTier(StoredTier(), CurrentRows());

        public static string PresetLabel()
        {
            int stored = StoredTier();
            if (!Matches(stored, CurrentRows())) return CustomLabel;
            return Names[stored];
        }

        /// <summary>The six preset-governed video values of a tier, kept as data so the
        /// catalog settings and <see cref="Matches"/> share one source of truth.</summary>
        public struct TierRows
        {
            public int Shadows;
            public int Msaa;
            public float RenderScale;
            public bool AmbientOcclusion;
            public bool PostProcessing;
            public int Textures;
        }

        /// <summary>A tier's catalog rows, its high sun shadow, its additional local light
        /// count and whether gunshots add a muzzle light.</summary>
        public struct TierDef
        {
            public string Name;
            public TierRows Rows;
            /// <summary>The sun shadow used when <c>solrivio.shadows</c> is at the high row.</summary>
            public ShadowSpec HighShadows;
            public int AdditionalLights;
            public bool MuzzleLights;
        }

        /// <summary>One sun-shadow configuration.</summary>
        public struct ShadowSpec
        {
            public bool On;
            public float Distance;
            public int Resolution;
            public int Cascades;
            public bool Soft;
        }

        /// <summary>The shared low sun shadow: 25 m.</summary>
        public static readonly ShadowSpec LowShadows = new ShadowSpec
            { On = true, Distance = LowShadowDistance, Resolution = 1024, Cascades = 1, Soft = false };

        public static readonly ShadowSpec NoShadows = new ShadowSpec
            { On = false, Distance = 25f, Resolution = 1024, Cascades = 1, Soft = false };

        static readonly TierDef[] Tiers =
        {
            new TierDef
            {
                Name = "LOW",
                Rows = new TierRows
                {
                    Shadows = 1, Msaa = 1, RenderScale = 0.75f,
                    AmbientOcclusion = false, PostProcessing = false, Textures = 2
                },
                HighShadows = new ShadowSpec
                    { On = true, Distance = 40f, Resolution = 2048, Cascades = 2, Soft = true },
                AdditionalLights = 3, MuzzleLights = false
            },
            new TierDef
            {
                Name = "MEDIUM",
                Rows = new TierRows
                {
                    Shadows = 2, Msaa = 4, RenderScale = 0.9f,
                    AmbientOcclusion = false, PostProcessing = true, Textures = 1
                },
                HighShadows = new ShadowSpec
                    { On = true, Distance = 60f, Resolution = 2048, Cascades = 2, Soft = true },
                AdditionalLights = 4, MuzzleLights = true
            },
            new TierDef
            {
                Name = "HIGH",
                Rows = new TierRows
                {
                    Shadows = 2, Msaa = 8, RenderScale = 1f,
                    AmbientOcclusion = true, PostProcessing = true, Textures = 0
                },
                HighShadows = new ShadowSpec
                    { On = true, Distance = 80f, Resolution = 4096, Cascades = 4, Soft = true },
                AdditionalLights = 4, MuzzleLights = true
            },
            new TierDef
            {
                Name = "ULTRA",
                Rows = new TierRows
                {
                    Shadows = 2, Msaa = 8, RenderScale = 1f,
                    AmbientOcclusion = true, PostProcessing = true, Textures = 0
                },
                HighShadows = new ShadowSpec
                    { On = true, Distance = 100f, Resolution = 4096, Cascades = 4, Soft = true },
                AdditionalLights = 4, MuzzleLights = true
            },
        };
    }
}
