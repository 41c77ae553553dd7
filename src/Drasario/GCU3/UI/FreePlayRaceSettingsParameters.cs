/*
 * Serialized configuration for free-play race setup: one editor-authored ScriptableObject holds
 * lap and opponent count ranges, vehicle categories, difficulty labels, per-country traffic
 * density options and per-race-mode toggles. The other serializable classes are plain data rows.
 * The asset finds them by scanning its lists in order and matching on UniqueId or race mode. For a
 * race mode, its boolean toggles are turned into a RaceSettingsFlag bit mask, so callers can test
 * which settings apply to that mode. Lookups use the Try pattern: a false return comes with null
 * or zero outputs instead of an exception.
 */
namespace Drasario.GCU3.UI
{
    using System;
    using System.Collections.Generic;
    using Core;
    using Core.Game;
    using Common;
    using Catalogs;
    using Game;
    using Traffic;
    using Vehicle.Configuration;
    using Core.Localization;
    using UnityEngine;

    /// <summary>
    /// One selectable traffic density option: a display name paired with the id of a
    /// TrafficSettings entry. Its position in the owning country's list is what
    /// TryGetTrafficDensitySettingsInfos reports as the default index.
    /// </summary>
    [Serializable]
    public sealed class FreePlayTrafficDensitySettings
    {
        public LocalizedString NameLocalizedString => _nameLocalizedString;

        public UniqueId TrafficSettingsUniqueId => _trafficSettingsUniqueId;

        [SerializeField] private LocalizedString _nameLocalizedString = new LocalizedString();
        [SerializeField]
        [UniqueIdLinker(typeof(TrafficSettings))]
        private UniqueId _trafficSettingsUniqueId = UniqueId.Invalid;
    }

    /// <summary>
    /// Traffic density options for one country. The default id is resolved to an index by searching
    /// SettingsList for an option with the same TrafficSettingsUniqueId, so it has to name one of
    /// those options or the lookup logs an error and fails.
    /// </summary>
    [Serializable]
    public sealed class FreePlayCountryTrafficDensitySettings
    {
        public UniqueId CountryUniqueId => _countryUniqueId;

        public UniqueId DefaultTrafficSettingsUniqueId => _defaultTrafficSettingsUniqueId;

        public IReadOnlyList<FreePlayTrafficDensitySettings> SettingsList => _settingsList;

        [SerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _countryUniqueId = UniqueId.Invalid;
        [SerializeField]
        [UniqueIdLinker(typeof(TrafficSettings))]
        private UniqueId _defaultTrafficSettingsUniqueId = UniqueId.Invalid;
        [SerializeField] private List<FreePlayTrafficDensitySettings> _settingsList = new List<FreePlayTrafficDensitySettings>();
    }

    /// <summary>
    /// Maps a vehicle category to a list of AI vehicle preset bank ids, indexed by the difficulty
    /// index the caller passes in.
    /// </summary>
    [Serializable]
    public sealed class FreePlayDifficultyForVehicleCategory
    {
        public UniqueId VehicleCategory => _vehicleCategory;

        public bool TryGetVehiclePresetBankFromVehicleCategory(int difficultyIndex, out UniqueId? aiVehiclePresetBankId)
        {
            // Get vehicle preset bank unique id
            int listSize = _iaVehiclePresetBankIdList.Count;
            // Bounds check: with three banks, indices 0 to 2 succeed, while -1 or 3 return false
            // with a null id. An empty list rejects every index.
            if (difficultyIndex < 0 || difficultyIndex >= listSize)
            {
                aiVehiclePresetBankId = null;
                return false;
            }
            
            aiVehiclePresetBankId = _iaVehiclePresetBankIdList[difficultyIndex];
            
            return true;
        }

        [SerializeField]
        [UniqueIdLinker(typeof(VehicleCategory))]
        private UniqueId _vehicleCategory = UniqueId.Invalid;
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePresetBank))]
        private List<UniqueId> _iaVehiclePresetBankIdList = new List<UniqueId>();
    }

    /// <summary>
    /// Per-difficulty game mode tuning. Entries are chosen by position through
    /// TryGetGameModeDifficultySetting.
    /// </summary>
    [Serializable]
    public sealed class FreePlayGameModeDifficultySettings
    {
        public float GentleRunTimerModifierCurveModifier => _gentleRunTimerModifierCurveModifier;

        [SerializeField] private float _gentleRunTimerModifierCurveModifier = 1f;
    }

    /// <summary>
    /// Per-race-mode toggles that say which free-play settings apply to that mode.
    /// GetFlagsForRaceMode uses the first entry whose RaceMode matches.
    /// </summary>
    [Serializable]
    public sealed class FreePlayRaceSettings
    {
        public ProjectSpecificGameMode RaceMode => _raceMode;

        [SerializeField] private ProjectSpecificGameMode _raceMode;
        [SerializeField] private bool _opponentNumber;
        [SerializeField] private bool _lapCountNumber;
        [SerializeField] private bool _vehicleCategory;
        [SerializeField] private bool _opponentDifficulty;
        [SerializeField] private bool _gameModeDifficulty;
        [SerializeField] private bool _timeOfTheDay;
        [SerializeField] private bool _trafficDensity;

        /// <summary>
        /// Each enabled toggle ORs in its own bit, so the result is a combination. For example,
        /// opponent number, lap count and traffic density switched on give 1 | 2 | 32 = 35, and all
        /// toggles off give None.
        /// </summary>
        public FreePlayRaceSettingsParameters.RaceSettingsFlag ComputeFlags()
        {
            FreePlayRaceSettingsParameters.RaceSettingsFlag flags = FreePlayRaceSettingsParameters.RaceSettingsFlag.None;
            if (_opponentNumber)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentCount;
            
            if (_lapCountNumber)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.LapCount;
            
            if (_vehicleCategory)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.VehicleCategory;
            
            if (_opponentDifficulty)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentDifficulty;
            
            if (_gameModeDifficulty)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.GameModeDifficulty;
            
            if (_timeOfTheDay)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.TimeOfTheDay;
            
            if (_trafficDensity)
                flags |= FreePlayRaceSettingsParameters.RaceSettingsFlag.TrafficDensity;
            
            return flags;
        }
    }

    [UseVisualElements]
    public sealed class FreePlayRaceSettingsParameters : ScriptableObject
    {
        /// <summary>
        /// Each value is a distinct power of two, so several settings fit in one int. The enum has
        /// no [Flags] attribute, so ToString on a combined value such as 35 prints the number, not
        /// the names. Bit order differs from the toggle order: GameModeDifficulty is 64 although
        /// its toggle comes before TimeOfTheDay.
        /// </summary>
        public enum RaceSettingsFlag
        {
            None        = 0,
            OpponentCount = 1 << 0,  // 1
            LapCount      = 1 << 1,  // 2
            VehicleCategory = 1 << 2,  // 4
            OpponentDifficulty = 1 << 3,  // 8
            TimeOfTheDay = 1 << 4,  // 16
            TrafficDensity = 1 << 5, // 32
            GameModeDifficulty = 1 << 6, // 64
        }

        public int LapCountMin => _lapCountMin;

        public int LapCountMax => _lapCountMax;

        public int LapCountDefault => _lapCountDefault;

        public int OpponentCountMin => _opponentCountMin;

        public int OpponentCountMax => _opponentCountMax;

        public int OpponentCountDefault => _opponentCountDefault;

        public int SplitOpponentCountMin => _splitOpponentCountMin;

        public int SplitOpponentCountMax => _splitOpponentCountMax;

        public int SplitOpponentCountDefault => _splitOpponentCountDefault;

        public UniqueId DefaultCategory => _defaultCategory;

        public LocalizedString AdaptativeCategoryLocalizedString => _adaptativeCategoryLocalizedString;

        public int DefaultOpponentDifficultyIndex => _defaultOpponentDifficultyIndex;

        public IReadOnlyList<LocalizedString> OpponentDifficultiesList => _opponentDifficultiesList;

        public int DefaultGameModeDifficultyIndex => _defaultGameModeDifficultyIndex;

        public IReadOnlyList<LocalizedString> GameModeDifficultiesList => _gameModeDifficultiesList;

        public IReadOnlyList<UniqueId> CategoriesList => _categoriesList;

        public IReadOnlyList<WeatherType> WeathersOrderList => _weathersOrderList;

        /// <summary>
        /// Linear scan in list order. The first entry with a matching mode wins, so later entries
        /// for the same mode are ignored. A mode with no entry yields None, meaning no optional
        /// settings.
        /// </summary>
        public RaceSettingsFlag GetFlagsForRaceMode(in ProjectSpecificGameMode raceMode)
        {
            int raceSettingListCount = _freePlayRaceSettingsList.Count;
            for (int i = 0; i < raceSettingListCount; i++)
            {
                FreePlayRaceSettings raceSettings = _freePlayRaceSettingsList[i];
                if (raceSettings.RaceMode == raceMode)
                    return raceSettings.ComputeFlags();
            }
            
            return RaceSettingsFlag.None;
        }

        /// <summary>
        /// Finds the first non-null entry for the country and resolves its default traffic id to a
        /// position in its options list. It returns true only when that position is found. A
        /// missing country, a null list, or a default id that is not in the list all return false
        /// with a null list and index 0; the last case also logs an error. Example: options with
        /// ids A, B, C and default B give index 1.
        /// </summary>
        public bool TryGetTrafficDensitySettingsInfos(UniqueId countryUniqueId, out IReadOnlyList<FreePlayTrafficDensitySettings> settingsList, out int trafficDensityDefaultIndex)
        {
            int settingsCount = _countryTrafficDensitySettings.Count;
            for (int i = 0; i < settingsCount; i++)
            {
                FreePlayCountryTrafficDensitySettings entry = _countryTrafficDensitySettings[i];

                if (entry == null || entry.CountryUniqueId != countryUniqueId)
                    continue;
                
                settingsList = entry.SettingsList;

                // A null options list ends the search as a failure instead of moving on to later
                // entries for the same country.
                if (settingsList == null)
                {
                    trafficDensityDefaultIndex = 0;
                    settingsList = null;
                    return false;
                }

                UniqueId defaultTrafficUniqueId = entry.DefaultTrafficSettingsUniqueId;

                for (int j = 0; j < settingsList.Count; j++)
                {
                    if (settingsList[j].TrafficSettingsUniqueId == defaultTrafficUniqueId)
                    {
                        trafficDensityDefaultIndex = j;
                        return true;
                    }
                }
                
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Incorrect default settings for country {entry.CountryUniqueId}");
                
                // Stops at the first matching country even when its default is broken, so later
                // entries for the same country are never consulted.
                break;
            }
            
            trafficDensityDefaultIndex = 0;
            settingsList = null;
            return false;
        }
        
        /// <summary>
        /// Both inputs are nullable so callers can pass an unset selection; if either is missing,
        /// the method returns false. Otherwise the first non-null entry for the category decides
        /// the result on its own, through its index check. A category with no entry returns false.
        /// </summary>
        public bool TryGetVehiclePresetBank(in UniqueId? vehicleCategory, int? difficultyIndex, out UniqueId? aiVehiclePresetBankId)
        {
            if (!vehicleCategory.HasValue || !difficultyIndex.HasValue)
            {
                aiVehiclePresetBankId = null;
                return false;
            }
            
            var opponentDifficultyListSize = _opponentDifficultyForVehicleCategorysList.Count;
            for (int i = 0; i < opponentDifficultyListSize; i++)
            {
                FreePlayDifficultyForVehicleCategory entry = _opponentDifficultyForVehicleCategorysList[i];

                if (entry == null || entry.VehicleCategory != vehicleCategory.Value)
                    continue;

                return entry.TryGetVehiclePresetBankFromVehicleCategory(difficultyIndex.Value, out aiVehiclePresetBankId);
            }

            aiVehiclePresetBankId = null;
            return false;
        }
        
        public bool TryGetGameModeDifficultySetting(int? difficultyIndex, out FreePlayGameModeDifficultySettings settings)
        {
            // Null, negative and too-large indices fail. With two entries, index 1 is accepted and
            // index 2 is rejected.
            if (!difficultyIndex.HasValue || difficultyIndex < 0 || difficultyIndex >= _gameModeDifficultySettingsList.Count)
            {
                settings = null;
                return false;
            }

            settings = _gameModeDifficultySettingsList[difficultyIndex.Value];

            // A null slot in the serialized list also counts as a failure.
            if (settings != null)
                return true;
            
            settings = null;
            return false;
        }

        /// <summary>
        /// Range attributes only limit editing in the inspector. Nothing in this class checks that
        /// min ≤ default ≤ max.
        /// </summary>
        [Header("Lap")]
        [SerializeField][Range(1, 99)] private int _lapCountMin = 1;
        [SerializeField][Range(1, 99)] private int _lapCountMax = 10;
        [SerializeField][Range(1, 99)] private int _lapCountDefault = 1;
        
        [Header("Singleplayer Opponents")]
        [SerializeField][Range(1, 9)] private int _opponentCountMin = 1;
        [SerializeField][Range(1, 9)] private int _opponentCountMax = 9;
        [SerializeField][Range(1, 9)] private int _opponentCountDefault = 9;
        
        [Header("Splitscreen Opponents")]
        [SerializeField][Range(0, 8)] private int _splitOpponentCountMin = 1;
        [SerializeField][Range(0, 8)] private int _splitOpponentCountMax = 9;
        [SerializeField][Range(0, 8)] private int _splitOpponentCountDefault = 9;
        
        [Header("Traffic")]
        [SerializeField] private List<FreePlayCountryTrafficDensitySettings> _countryTrafficDensitySettings = new List<FreePlayCountryTrafficDensitySettings>();
        
        [Header("Vehicles")]
        [SerializeField]
        [UniqueIdLinker(typeof(VehicleCategory))]
        private UniqueId _defaultCategory = UniqueId.Invalid;
        [SerializeField] private LocalizedString _adaptativeCategoryLocalizedString = new LocalizedString();
        /// <summary>
        /// Both defaults are zero-based indices, so 1 selects the second entry of whichever list
        /// the caller indexes with them.
        /// </summary>
        [SerializeField] private int _defaultOpponentDifficultyIndex = 1;
        [SerializeField] private int _defaultGameModeDifficultyIndex = 1;
        [SerializeField]
        [UniqueIdLinker(typeof(VehicleCategory))]
        private List<UniqueId> _categoriesList = new List<UniqueId>();
        [SerializeField] private List<LocalizedString> _opponentDifficultiesList = new List<LocalizedString>();
        /// <summary>
        /// Rows are matched by vehicle category in TryGetVehiclePresetBank, and null rows are
        /// skipped.
        /// </summary>
        [SerializeField] private List<FreePlayDifficultyForVehicleCategory> _opponentDifficultyForVehicleCategorysList= new List<FreePlayDifficultyForVehicleCategory>();
        [SerializeField] private List<LocalizedString> _gameModeDifficultiesList = new List<LocalizedString>();
        /// <summary>
        /// Indexed directly by the game mode difficulty index in TryGetGameModeDifficultySetting.
        /// </summary>
        [SerializeField] private List<FreePlayGameModeDifficultySettings> _gameModeDifficultySettingsList = new List<FreePlayGameModeDifficultySettings>();
        
        [Header("Race")]
        [SerializeField] private List<FreePlayRaceSettings> _freePlayRaceSettingsList = new List<FreePlayRaceSettings>();
        [SerializeField] private List<WeatherType> _weathersOrderList = new List<WeatherType>();
    }
}
