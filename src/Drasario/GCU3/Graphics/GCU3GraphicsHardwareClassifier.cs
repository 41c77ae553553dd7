/*
 * Picks a graphics quality preset and an upscaler ratio for the current machine, and separately
 * picks a default upscaler type. The GPU name and vendor ID are parsed into a vendor, generation
 * and tier. That identity, together with VRAM, is turned into one integer score. The score selects
 * a rung on the experience ladder within the band set by the display's pixel count. The result is
 * then capped by VRAM. The public overloads that take raw values skip the Unity SystemInfo,
 * Display and Screen reads, apart from the plugin support checks.
 */
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.FSR;
using Drasario.Graphics.Streamline;
using Intel;
using UnityEngine;
using static Drasario.GCU3.Graphics.GCU3GraphicsPreset;

namespace Drasario.GCU3.Graphics
{
    /// <summary>
    /// GCU3 User Experience unit for GPU hardware. It owns one decision: given the machine's own chip, memory and
    /// resolution, which graphics preset and which upscaler ratio deliver the best user experience. The preset and the
    /// ratio share one score scale, so they degrade together rather than one swinging while the other holds.
    ///
    /// GPU score: looked up per vendor, generation and tier in the tables below. Integrated GPUs get a fixed low score,
    /// mobile parts lose 25 percent, and GPUs whose name cannot be parsed fall back to VRAM bands.
    /// The display size selects a band of the experience ladder; within that band the highest rung the score reaches
    /// wins. The resulting preset is then capped by the available VRAM.
    /// </summary>
    public static class GCU3GraphicsHardwareClassifier
    {
        public enum GpuVendor
        {
            Unknown = 0,
            Nvidia = 1,
            Amd = 2,
            Intel = 3
        }

        /// <summary>
        /// ToDlssMode, ToXessQuality and ToFsrQuality each map UpscalerRatio one to one. Their
        /// default branch sends UltraPerformance and any value outside the enum to the
        /// ultra-performance mode.
        /// </summary>
        public enum UpscalerRatio
        {
            NativeAA = 0,
            Quality = 1,
            Balanced = 2,
            Performance = 3,
            UltraPerformance = 4
        }

        /// <summary>
        /// Parsed is set only when ParseDeviceName reached its final assignment. Generation and
        /// Tier are left at 0 on the early returns. Tier already includes any suffix bonus for ti,
        /// xt, xtx or super.
        /// </summary>
        public struct GpuIdentity
        {
            public GpuVendor Vendor;
            public int Generation;
            public int Tier;
            public bool IsMobile;
            public bool IsIntegrated;
            public bool Parsed;
        }

        /// <summary>
        /// Score is the value used for the ladder lookup. Only Preset is later reduced by the VRAM
        /// caps, so Ratio always reflects the uncapped rung.
        /// </summary>
        public struct HardwareExperience
        {
            public GraphicsQualityPreset Preset;
            public UpscalerRatio Ratio;
            public int Score;
        }

        // ---- SCORING TABLES ------------------------------------------------------------------------------------------
        // For a GPU, the entry with the highest generation not above its own is used; within it, the tier with the
        // highest minimum not above its own tier gives the score.
        private struct TierScore
        {
            /// <summary>
            /// Lower bound of the GPU tier for this entry. An entry with 0 catches every tier of
            /// its generation.
            /// </summary>
            public int MinTier;
            public int Score;
            public TierScore(int minTier, int score) { MinTier = minTier; Score = score; }
        }

        private struct GenerationScores
        {
            public GpuVendor Vendor;
            public int Generation;
            public TierScore[] Tiers;
            public GenerationScores(GpuVendor vendor, int generation, params TierScore[] tiers)
            {
                Vendor = vendor; Generation = generation; Tiers = tiers;
            }
        }

        /// <summary>
        /// Both lookups scan every entry and keep the best match, so the descending order here is
        /// for reading only. For example, RTX 4070 Ti parses to generation 40 and tier 75, which
        /// picks the 75 entry and scores 440. RX 7900 XTX parses to generation 7 and tier 98, which
        /// scores 560.
        /// </summary>
        private static readonly GenerationScores[] _GenerationScores =
        {
            // nvidia Blackwell RTX 50 (gen 50)
            new GenerationScores(GpuVendor.Nvidia, 50,
                new TierScore(90, 850), new TierScore(80, 600), new TierScore(75, 530), new TierScore(70, 430), new TierScore(65, 330), new TierScore(60, 300), new TierScore(50, 230), new TierScore(0, 180)),
            // nvidia Ada RTX 40 (gen 40)
            new GenerationScores(GpuVendor.Nvidia, 40,
                new TierScore(90, 700), new TierScore(80, 560), new TierScore(78, 470), new TierScore(75, 440), new TierScore(70, 380), new TierScore(65, 290), new TierScore(60, 260), new TierScore(50, 180), new TierScore(0, 150)),
            // nvidia Ampere RTX 30 (gen 30)
            new GenerationScores(GpuVendor.Nvidia, 30,
                new TierScore(90, 440), new TierScore(80, 400), new TierScore(70, 330), new TierScore(65, 270), new TierScore(60, 220), new TierScore(50, 165), new TierScore(0, 120)),
            // nvidia Turing RTX 20 (gen 20)
            new GenerationScores(GpuVendor.Nvidia, 20,
                new TierScore(85, 320), new TierScore(80, 230), new TierScore(70, 205), new TierScore(60, 180), new TierScore(0, 100)),
            // nvidia Turing GTX 16 (gen 16)
            new GenerationScores(GpuVendor.Nvidia, 16,
                new TierScore(65, 145), new TierScore(60, 130), new TierScore(50, 90), new TierScore(0, 80)),
            // nvidia Pascal GTX 10 (gen 10)
            new GenerationScores(GpuVendor.Nvidia, 10,
                new TierScore(85, 220), new TierScore(80, 175), new TierScore(75, 160), new TierScore(70, 140), new TierScore(60, 100), new TierScore(0, 70)),
            // amd RDNA4 RX 9000 (gen 9)
            new GenerationScores(GpuVendor.Amd, 9,
                new TierScore(75, 520), new TierScore(70, 460), new TierScore(65, 350), new TierScore(60, 300), new TierScore(0, 200)),
            // amd RDNA3 RX 7000 (gen 7)
            new GenerationScores(GpuVendor.Amd, 7,
                new TierScore(98, 560), new TierScore(95, 500), new TierScore(85, 390), new TierScore(75, 330), new TierScore(65, 240), new TierScore(60, 230), new TierScore(0, 150)),
            // amd RDNA2 RX 6000 (gen 6)
            new GenerationScores(GpuVendor.Amd, 6,
                new TierScore(85, 430), new TierScore(75, 290), new TierScore(65, 210), new TierScore(60, 185), new TierScore(55, 110), new TierScore(0, 90)),
            // amd RDNA1 RX 5000 (gen 5)
            new GenerationScores(GpuVendor.Amd, 5,
                new TierScore(75, 215), new TierScore(65, 175), new TierScore(55, 110), new TierScore(0, 90)),
            // amd RX Vega / Radeon VII (gen 4)
            new GenerationScores(GpuVendor.Amd, 4,
                new TierScore(70, 215), new TierScore(60, 175), new TierScore(48, 160), new TierScore(0, 150)),
            // intel Arc B-series (gen 2)
            new GenerationScores(GpuVendor.Intel, 2,
                new TierScore(58, 260), new TierScore(50, 220), new TierScore(0, 150)),
            // intel Arc A-series (gen 1)
            new GenerationScores(GpuVendor.Intel, 1,
                new TierScore(75, 190), new TierScore(58, 150), new TierScore(38, 85), new TierScore(0, 80))
        };

        /// <summary>
        /// Substring matches on the lowercased name. A hit only marks the part as mobile, which
        /// cuts the score to 75 percent in ComputeScore.
        /// </summary>
        private static readonly string[] _MobileKeywords = { "laptop", "mobile", "max-q", "notebook" };
        /// <summary>
        /// Checked only after the AMD "radeon vii" and "rx vega" cases have returned. This way "rx
        /// vega 64" is not caught by the plain "vega" keyword.
        /// </summary>
        private static readonly string[] _IntegratedKeywords = { "uhd graphics", "hd graphics", "iris", "radeon(tm) graphics", "radeon graphics", "vega", "adreno" };

        private struct ExperienceRung
        {
            /// <summary>
            /// Lower bound of display pixels (width times height) for the band this rung belongs
            /// to. Each band ends with a MinScore 0 rung, so any non-negative score finds a rung in
            /// its band.
            /// </summary>
            public int MinDisplayPixels;
            public int MinScore;
            public GraphicsQualityPreset Preset;
            public UpscalerRatio Ratio;
            public ExperienceRung(int minDisplayPixels, int minScore, GraphicsQualityPreset preset, UpscalerRatio ratio)
            {
                MinDisplayPixels = minDisplayPixels; MinScore = minScore; Preset = preset; Ratio = ratio;
            }
        }

        // The display size picks the band with the largest MinDisplayPixels it reaches; within that band the rung with
        // the highest MinScore not above the GPU score wins.
        private static readonly ExperienceRung[] _ExperienceLadder =
        {
            // < 3.2M display pixels
            new ExperienceRung(0, 310, GraphicsQualityPreset.Ultra, UpscalerRatio.NativeAA),
            new ExperienceRung(0, 270, GraphicsQualityPreset.High, UpscalerRatio.NativeAA),
            new ExperienceRung(0, 210, GraphicsQualityPreset.Medium, UpscalerRatio.NativeAA),
            new ExperienceRung(0, 160, GraphicsQualityPreset.Medium, UpscalerRatio.Quality),
            new ExperienceRung(0, 130, GraphicsQualityPreset.Low, UpscalerRatio.NativeAA),
            new ExperienceRung(0, 0, GraphicsQualityPreset.Low, UpscalerRatio.Performance),
            // 3.2M-5.5M display pixels
            new ExperienceRung(3200000, 440, GraphicsQualityPreset.Ultra, UpscalerRatio.NativeAA),
            new ExperienceRung(3200000, 390, GraphicsQualityPreset.High, UpscalerRatio.NativeAA),
            new ExperienceRung(3200000, 330, GraphicsQualityPreset.High, UpscalerRatio.Quality),
            new ExperienceRung(3200000, 290, GraphicsQualityPreset.Medium, UpscalerRatio.NativeAA),
            new ExperienceRung(3200000, 210, GraphicsQualityPreset.Medium, UpscalerRatio.Balanced),
            new ExperienceRung(3200000, 155, GraphicsQualityPreset.Low, UpscalerRatio.Quality),
            new ExperienceRung(3200000, 0, GraphicsQualityPreset.Low, UpscalerRatio.Performance),
            // >= 5.5M display pixels
            new ExperienceRung(5500000, 620, GraphicsQualityPreset.Ultra, UpscalerRatio.Quality),
            new ExperienceRung(5500000, 460, GraphicsQualityPreset.Ultra, UpscalerRatio.Balanced),
            new ExperienceRung(5500000, 400, GraphicsQualityPreset.High, UpscalerRatio.Performance),
            new ExperienceRung(5500000, 300, GraphicsQualityPreset.Medium, UpscalerRatio.Performance),
            new ExperienceRung(5500000, 200, GraphicsQualityPreset.Low, UpscalerRatio.Performance),
            new ExperienceRung(5500000, 0, GraphicsQualityPreset.Low, UpscalerRatio.UltraPerformance)
        };

        // Vendor ID is authoritative; the name string is only used when the ID is not recognised.
        private const int NvidiaVendorId = 0x10DE;
        private const int AmdVendorId = 0x1002;
        /// <summary>
        /// Also mapped to GpuVendor.Amd by ResolveVendor.
        /// </summary>
        private const int AmdCpuVendorId = 0x1022;
        private const int IntelVendorId = 0x8086;

        /// <summary>
        /// VRAM bounds in MB used by ApplyVRamLimits. Below LowVRamFloor forces Low, below
        /// MediumVRamCap caps at Medium, and below HighVRamCap caps at High.
        /// </summary>
        private const int LowVRamFloor = 5500;
        private const int MediumVRamCap = 7500;
        private const int HighVRamCap = 10000;
        /// <summary>
        /// VRAM bounds in MB for ComputeScore when the name was not parsed. At least 11500 gives
        /// the high score, at least 7500 the medium score, anything else the low score.
        /// </summary>
        private const int FallbackHighVRam = 11500;
        private const int FallbackMediumVRam = 7500;

        // Scores for GPUs whose name could not be parsed, chosen by VRAM.
        private const int FallbackHighScore = 330;
        private const int FallbackMediumScore = 200;
        private const int FallbackLowScore = 90;

        /// <summary>
        /// Returned as is for integrated GPUs. The mobile reduction is not applied to it.
        /// </summary>
        private const int IntegratedScore = 50;
        /// <summary>
        /// Used when the tables have no generation at or below the parsed one, for example a
        /// three-digit NVIDIA or AMD model.
        /// </summary>
        private const int LegacyScore = 80;
        /// <summary>
        /// Applied with integer division: 440 * 75 / 100 = 330.
        /// </summary>
        private const int MobileScorePercent = 75;

        /// <summary>The machine's own quality preset.</summary>
        public static GraphicsQualityPreset SelectPreset()
        {
            // Runs the full selection and logs each time it is called. Code that needs both preset
            // and ratio can call SelectExperience once instead.
            return SelectExperience().Preset;
        }

        /// <summary>The machine's own upscaler ratio, the same band as SelectPreset.</summary>
        public static UpscalerRatio SelectDefaultUpscalerRatio()
        {
            return SelectExperience().Ratio;
        }

        /// <summary>
        /// Preset and ratio from the machine's own chip, VRAM and display. The screen sets the band, and within a band
        /// the chip buys more or less of it.
        /// </summary>
        public static HardwareExperience SelectExperience()
        {
            int displayWidth;
            int displayHeight;
            // Pixels come from the display itself, not from the game window, so a windowed game on
            // a large monitor still uses the large-display band.
            GetDisplaySize(out displayWidth, out displayHeight);
            HardwareExperience experience = SelectExperience(
                SystemInfo.graphicsDeviceName,
                SystemInfo.graphicsDeviceVendorID,
                SystemInfo.graphicsMemorySize,
                displayWidth * displayHeight);
            // Reads SystemInfo again only for the log line. The result itself was computed from
            // the same values passed above.
            IDrasarioLogger.Log<GraphicsLogTag>("GCU3GraphicsHardwareClassifier",
                $"'{SystemInfo.graphicsDeviceName}' vendorId=0x{SystemInfo.graphicsDeviceVendorID:X4} vram={SystemInfo.graphicsMemorySize}MB display {displayWidth}x{displayHeight} -> score {experience.Score}, {experience.Preset} + {experience.Ratio}");
            return experience;
        }

        /// <summary>
        /// Takes display pixels directly and never touches the Unity display subsystem.
        /// </summary>
        public static HardwareExperience SelectExperience(string deviceName, int vendorId, int vramMB, int displayPixels)
        {
            // A null or empty name yields an unparsed, non-integrated identity of vendor Unknown.
            // It is scored from the VRAM bands.
            GpuIdentity identity = ParseDeviceName(deviceName, vendorId);
            HardwareExperience experience;
            experience.Score = ComputeScore(identity, vramMB);
            // Default kept only if no rung matches. Since every band has a MinScore 0 rung and
            // scores are positive, a rung is found.
            experience.Preset = GraphicsQualityPreset.Low;
            experience.Ratio = UpscalerRatio.Performance;

            // Finds the largest band start not above displayPixels. At 2560x1440 = 3,686,400
            // pixels this is 3200000. At 3840x2160 = 8,294,400 it is 5500000. Anything under 3.2M
            // stays at 0.
            int activeDisplayRung = 0;
            for (int i = 0; i < _ExperienceLadder.Length; i++)
            {
                if (_ExperienceLadder[i].MinDisplayPixels <= displayPixels
                    && _ExperienceLadder[i].MinDisplayPixels > activeDisplayRung)
                {
                    activeDisplayRung = _ExperienceLadder[i].MinDisplayPixels;
                }
            }

            // Within the chosen band, keeps the rung with the highest MinScore the score reaches.
            // A score of 440 in the 3.2M band picks Ultra + NativeAA. A score of 330 picks High +
            // Quality.
            int bestRung = -1;
            for (int i = 0; i < _ExperienceLadder.Length; i++)
            {
                if (_ExperienceLadder[i].MinDisplayPixels == activeDisplayRung
                    && _ExperienceLadder[i].MinScore <= experience.Score)
                {
                    if (bestRung < 0 || _ExperienceLadder[i].MinScore > _ExperienceLadder[bestRung].MinScore)
                    {
                        bestRung = i;
                    }
                }
            }

            if (bestRung >= 0)
            {
                experience.Preset = _ExperienceLadder[bestRung].Preset;
                experience.Ratio = _ExperienceLadder[bestRung].Ratio;
            }

            // Runs after the ladder so VRAM only lowers the preset. With 8192 MB, an Ultra result
            // becomes High while the ratio is kept.
            experience.Preset = ApplyVRamLimits(experience.Preset, vramMB);
            return experience;
        }

        /// <summary>
        /// Default upscaler: DLSS when Streamline is supported or on NVIDIA RTX 20 and newer, FSR on AMD RX 7000 and newer
        /// when supported, then XeSS, then FSR, otherwise TAA.
        /// </summary>
        public static GraphicsUpscalerType SelectDefaultUpscaler()
        {
            return SelectDefaultUpscaler(SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVendorID);
        }

        public static GraphicsUpscalerType SelectDefaultUpscaler(string deviceName, int vendorId)
        {
            GpuIdentity identity = ParseDeviceName(deviceName, vendorId);
            // Streamline support alone is enough to pick DLSS, whatever the parsed vendor.
            // Otherwise a parsed NVIDIA generation of 20 or higher also picks DLSS.
            bool nvidiaReconstruction =
                StreamlinePlugin.IsSupported()
                || (identity.Vendor == GpuVendor.Nvidia && identity.Parsed && identity.Generation >= 20);
            // Requires a parsed generation of 7 or higher. Three-digit AMD models leave Generation
            // at 0 and fall through.
            bool amdUpscaling = identity.Vendor == GpuVendor.Amd && identity.Parsed && identity.Generation >= 7;

            // Priority order: DLSS, then FSR for qualifying AMD parts, then XeSS, then FSR for any
            // GPU that supports it, then TAA.
            GraphicsUpscalerType result = nvidiaReconstruction
                ? GraphicsUpscalerType.DLSS
                : (amdUpscaling && FSRPlugin.IsSupported()
                    ? GraphicsUpscalerType.FSR
                    : (Intel.XeSS.IsFeatureSupported()
                        ? GraphicsUpscalerType.XESS
                        : (FSRPlugin.IsSupported() ? GraphicsUpscalerType.FSR : GraphicsUpscalerType.TAA)));
            // The log re-queries both plugins, so the flags shown are fresh reads rather than the
            // values used above.
            IDrasarioLogger.Log<GraphicsLogTag>("GCU3GraphicsHardwareClassifier",
                $"'{deviceName}' vendorId=0x{vendorId:X4} -> default upscaler {result} (streamline={StreamlinePlugin.IsSupported()} fsr={FSRPlugin.IsSupported()})");
            return result;
        }

        public static StreamlinePlugin.DLSSMode ToDlssMode(UpscalerRatio ratio)
        {
            switch (ratio)
            {
                case UpscalerRatio.NativeAA:
                    return StreamlinePlugin.DLSSMode.DLAA;
                case UpscalerRatio.Quality:
                    return StreamlinePlugin.DLSSMode.MaxQuality;
                case UpscalerRatio.Balanced:
                    return StreamlinePlugin.DLSSMode.Balanced;
                case UpscalerRatio.Performance:
                    return StreamlinePlugin.DLSSMode.MaxPerformance;
                default:
                    return StreamlinePlugin.DLSSMode.UltraPerformance;
            }
        }

        public static Intel.XeSS.xess_quality_settings_t ToXessQuality(UpscalerRatio ratio)
        {
            switch (ratio)
            {
                case UpscalerRatio.NativeAA:
                    return Intel.XeSS.xess_quality_settings_t.XESS_QUALITY_SETTING_AA;
                case UpscalerRatio.Quality:
                    return Intel.XeSS.xess_quality_settings_t.XESS_QUALITY_SETTING_QUALITY;
                case UpscalerRatio.Balanced:
                    return Intel.XeSS.xess_quality_settings_t.XESS_QUALITY_SETTING_BALANCED;
                case UpscalerRatio.Performance:
                    return Intel.XeSS.xess_quality_settings_t.XESS_QUALITY_SETTING_PERFORMANCE;
                default:
                    return Intel.XeSS.xess_quality_settings_t.XESS_QUALITY_SETTING_ULTRA_PERFORMANCE;
            }
        }

        public static FSRPlugin.Quality ToFsrQuality(UpscalerRatio ratio)
        {
            switch (ratio)
            {
                case UpscalerRatio.NativeAA:
                    return FSRPlugin.Quality.NativeAA;
                case UpscalerRatio.Quality:
                    return FSRPlugin.Quality.Quality;
                case UpscalerRatio.Balanced:
                    return FSRPlugin.Quality.Balanced;
                case UpscalerRatio.Performance:
                    return FSRPlugin.Quality.Performance;
                default:
                    return FSRPlugin.Quality.UltraPerformance;
            }
        }

        public static GpuIdentity ParseDeviceName(string deviceName, int vendorId)
        {
            // The default struct means Unknown vendor, generation 0, tier 0, with no flags set.
            GpuIdentity identity = new GpuIdentity();
            if (string.IsNullOrEmpty(deviceName))
            {
                return identity;
            }

            // Every keyword and token comparison below relies on this lowercase copy. The lists
            // and literals are all written in lowercase.
            string lowered = deviceName.ToLowerInvariant();
            identity.Vendor = ResolveVendor(lowered, vendorId);
            identity.IsMobile = ContainsAnyKeyword(lowered, _MobileKeywords);

            if (identity.Vendor == GpuVendor.Amd)
            {
                // Radeon VII gets a fixed generation 4 and tier 70, which scores 215 from the
                // table.
                if (lowered.Contains("radeon vii"))
                {
                    identity.Generation = 4;
                    identity.Tier = 70;
                    identity.Parsed = true;
                    return identity;
                }

                // RX Vega 56/64 are dedicated; smaller Vega numbers are integrated.
                if (lowered.Contains("rx vega"))
                {
                    // "amd radeon rx vega 64" yields 64, which is dedicated, generation 4 and tier
                    // 64, scoring 175. "radeon rx vega 11" yields 11, and a name with no two-digit
                    // token yields 0. Both of those are marked integrated.
                    int vegaTwoDigitModel = FindFirstTwoDigitNumber(lowered);
                    if (vegaTwoDigitModel >= 48)
                    {
                        identity.Generation = 4;
                        identity.Tier = vegaTwoDigitModel;
                        identity.Parsed = true;
                    }
                    else
                    {
                        identity.IsIntegrated = true;
                    }

                    return identity;
                }
            }

            identity.IsIntegrated = ContainsAnyKeyword(lowered, _IntegratedKeywords);
            // Any Intel name without "arc" is treated as integrated. This includes names that
            // matched no integrated keyword.
            if (identity.Vendor == GpuVendor.Intel && !lowered.Contains("arc"))
            {
                identity.IsIntegrated = true;
            }

            if (identity.IsIntegrated)
            {
                return identity;
            }

            // Splitting on these separators turns "rtx 4070-ti" or "rx 7900 xtx" into separate
            // model and suffix tokens.
            string[] tokens = lowered.Split(new char[] { ' ', '(', ')', '-', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            int familyIndex = -1;
            int model = 0;
            // Holds the Arc series letter. Only the Intel branch sets or reads it.
            char intelGeneration = '\0';
            // Set once an AMD token equal to "rx" is seen. After that, m or s suffixed digit
            // tokens are no longer treated as integrated.
            bool missingDigitSeen = false;

            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];

                if (identity.Vendor == GpuVendor.Intel)
                {
                    // Arc names are letter + three digits (A380).
                    if (token.Length != 4 || token[0] < 'a' || token[0] > 'z' || !IsAllDigits(token, 1))
                    {
                        continue;
                    }

                    // For "intel(r) arc(tm) a770 graphics", the token "a770" gives the letter 'a'
                    // and model 770.
                    intelGeneration = token[0];
                    model = int.Parse(token.Substring(1));
                    familyIndex = i;
                    break;
                }

                // Model numbers are three or four digits.
                if (token.Length == 3 || token.Length == 4)
                {
                    // The first three- or four-digit token is taken as the model, and the scan
                    // stops there. Suffix tokens are looked for only after it.
                    if (IsAllDigits(token, 0))
                    {
                        model = int.Parse(token);
                        familyIndex = i;
                        break;
                    }
                }

                // An AMD model with an 'm' or 's' suffix and no preceding "rx" token is treated as integrated.
                if (identity.Vendor == GpuVendor.Amd && token == "rx")
                {
                    missingDigitSeen = true;
                }
                else if (identity.Vendor == GpuVendor.Amd && !missingDigitSeen && token.Length >= 4)
                {
                    if (token[token.Length - 1] == 'm' || token[token.Length - 1] == 's')
                    {
                        if (IsAllDigits(token.Substring(0, token.Length - 1), 0))
                        {
                            identity.IsIntegrated = true;
                            return identity;
                        }
                    }
                }
            }

            // An Intel name that contains "arc" but has no letter-plus-three-digit token is also
            // treated as integrated.
            if (identity.Vendor == GpuVendor.Intel && familyIndex < 0)
            {
                identity.IsIntegrated = true;
                return identity;
            }

            // A model number with no recognised vendor is not scored from the tables. It falls
            // back to the VRAM bands.
            if (familyIndex < 0 || identity.Vendor == GpuVendor.Unknown)
            {
                return identity;
            }

            // Suffix bonuses add up over every later token, so "4070 ti super" gets 8. For
            // example, 70 + 8 = 78 picks the 78 entry of generation 40.
            int suffixBonus = 0;
            for (int i = familyIndex + 1; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (token == "ti" || token == "xt")
                {
                    suffixBonus += 5;
                }
                else if (token == "super")
                {
                    suffixBonus += 3;
                }
                else if (token == "xtx")
                {
                    suffixBonus += 8;
                }
            }

            switch (identity.Vendor)
            {
                case GpuVendor.Nvidia:
                    // Three-digit NVIDIA models keep generation and tier at 0 but are still marked
                    // Parsed. ScoreFromTables then returns LegacyScore.
                    if (model >= 1000)
                    {
                        // 4070 gives generation 40 and tier 70. 1660 gives generation 16 and tier
                        // 60.
                        identity.Generation = model / 100;
                        identity.Tier = model % 100 + suffixBonus;
                    }
                    break;
                case GpuVendor.Amd:
                    if (model >= 1000)
                    {
                        // 7900 gives generation 7 and tier part 900, which becomes 90. 6600 gives
                        // generation 6 and tier 60.
                        identity.Generation = model / 1000;
                        // Three-digit remainders drop their last digit (7800 -> 80).
                        int tierPart = model % 1000;
                        if (tierPart >= 100)
                        {
                            tierPart /= 10;
                        }

                        identity.Tier = tierPart + suffixBonus;
                    }
                    break;
                case GpuVendor.Intel:
                    // 'a' maps to generation 1 and 'b' to generation 2. A770 gets tier 77, which
                    // scores 190 from the 75 entry. B580 gets tier 58, which scores 260.
                    identity.Generation = intelGeneration - 'a' + 1;
                    identity.Tier = model / 10 + suffixBonus;
                    break;
            }

            identity.Parsed = true;
            return identity;
        }

        /// <summary>Score from the tables for parsed GPUs, from VRAM bands otherwise; integrated GPUs get a fixed score and mobile parts a reduced one.</summary>
        public static int ComputeScore(GpuIdentity identity, int vramMB)
        {
            // Integrated wins over every other flag, so an integrated mobile chip still scores 50.
            if (identity.IsIntegrated)
            {
                return IntegratedScore;
            }

            int score;
            if (identity.Parsed)
            {
                score = ScoreFromTables(identity);
            }
            else if (vramMB <= 0)
            {
                // A non-positive VRAM value, read here as unknown, gives the medium fallback
                // rather than the low one.
                score = FallbackMediumScore;
            }
            else if (vramMB >= FallbackHighVRam)
            {
                score = FallbackHighScore;
            }
            else if (vramMB >= FallbackMediumVRam)
            {
                score = FallbackMediumScore;
            }
            else
            {
                score = FallbackLowScore;
            }

            if (identity.IsMobile)
            {
                // Applied to both table and fallback scores, before the ladder lookup.
                score = score * MobileScorePercent / 100;
            }

            return score;
        }

        // Uses the highest table generation not above the GPU's, then the highest tier minimum not above its tier.
        private static int ScoreFromTables(GpuIdentity identity)
        {
            int match = -1;

            for (int i = 0; i < _GenerationScores.Length; i++)
            {
                // Picks the newest table generation not above the GPU's own. An unlisted newer
                // NVIDIA generation, such as 60, would use the generation 50 table.
                if (_GenerationScores[i].Vendor == identity.Vendor && _GenerationScores[i].Generation <= identity.Generation)
                {
                    if (match < 0 || _GenerationScores[i].Generation > _GenerationScores[match].Generation)
                    {
                        match = i;
                    }
                }
            }

            // No entry for this vendor at or below the parsed generation. This covers generation 0
            // from three-digit model numbers.
            if (match < 0)
            {
                return LegacyScore;
            }

            TierScore[] tiers = _GenerationScores[match].Tiers;
            int tierMatch = -1;
            for (int j = 0; j < tiers.Length; j++)
            {
                if (tiers[j].MinTier <= identity.Tier)
                {
                    if (tierMatch < 0 || tiers[j].MinTier > tiers[tierMatch].MinTier)
                    {
                        tierMatch = j;
                    }
                }
            }

            // Every table has a MinTier 0 entry, so the LegacyScore branch is reached only for a
            // negative tier.
            return tierMatch < 0 ? LegacyScore : tiers[tierMatch].Score;
        }

        private static GraphicsQualityPreset ApplyVRamLimits(GraphicsQualityPreset preset, int vramMB)
        {
            // A non-positive VRAM value skips every cap and leaves the preset unchanged.
            if (vramMB <= 0)
            {
                return preset;
            }

            if (vramMB < LowVRamFloor)
            {
                return GraphicsQualityPreset.Low;
            }

            // Caps compare the presets' integer values, so they rely on better presets having
            // larger values. 6144 MB turns High or Ultra into Medium.
            if (vramMB < MediumVRamCap && (int)preset > (int)GraphicsQualityPreset.Medium)
            {
                return GraphicsQualityPreset.Medium;
            }

            // 7500 to 9999 MB only blocks presets above High.
            if (vramMB < HighVRamCap && (int)preset > (int)GraphicsQualityPreset.High)
            {
                return GraphicsQualityPreset.High;
            }

            return preset;
        }

        // The main display's system size, falling back to the current screen resolution.
        private static void GetDisplaySize(out int width, out int height)
        {
            // Display.main can be null, and systemWidth can be 0. In either case the code uses the
            // current screen resolution instead.
            width = Display.main != null ? Display.main.systemWidth : 0;
            height = Display.main != null ? Display.main.systemHeight : 0;
            if (width <= 0 || height <= 0)
            {
                width = Screen.currentResolution.width;
                height = Screen.currentResolution.height;
            }
        }

        private static GpuVendor ResolveVendor(string loweredName, int vendorId)
        {
            // The PCI vendor ID decides first. The name checks below run only for unrecognised
            // IDs, in the order NVIDIA, AMD, then Intel.
            switch (vendorId)
            {
                case NvidiaVendorId:
                    return GpuVendor.Nvidia;
                case AmdVendorId:
                case AmdCpuVendorId:
                    return GpuVendor.Amd;
                case IntelVendorId:
                    return GpuVendor.Intel;
                default:
                    if (loweredName.Contains("nvidia") || loweredName.Contains("geforce"))
                    {
                        return GpuVendor.Nvidia;
                    }

                    if (loweredName.Contains("radeon") || loweredName.Contains("amd"))
                    {
                        return GpuVendor.Amd;
                    }

                    if (loweredName.Contains("intel") || loweredName.Contains("arc"))
                    {
                        return GpuVendor.Intel;
                    }

                    return GpuVendor.Unknown;
            }
        }

        private static bool ContainsAnyKeyword(string loweredName, string[] keywords)
        {
            for (int i = 0; i < keywords.Length; i++)
            {
                if (loweredName.Contains(keywords[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static int FindFirstTwoDigitNumber(string loweredName)
        {
            string[] tokens = loweredName.Split(new char[] { ' ', '(', ')', '-', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                // Only tokens of exactly two digits count, so "vega 8" or a three-digit token is
                // skipped.
                if (tokens[i].Length == 2 && IsAllDigits(tokens[i], 0))
                {
                    return int.Parse(tokens[i]);
                }
            }

            // Zero means no two-digit token was found. The RX Vega check in ParseDeviceName treats
            // that as integrated.
            return 0;
        }

        private static bool IsAllDigits(string token, int startIndex)
        {
            for (int i = startIndex; i < token.Length; i++)
            {
                if (token[i] < '0' || token[i] > '9')
                {
                    return false;
                }
            }

            // An empty range, where startIndex is at or past the end, returns false. So a lone "m"
            // or "s" never counts as a digit string.
            return startIndex < token.Length;
        }
    }
}
