/*
 * Presents a free-play race settings screen of up to seven option selectors, lets the player pick
 * values, and hands the picks to subscribers on confirm. A caller first derives the allowed
 * settings with the static GetRaceFlags, then passes them to Initialize, which shows only the
 * panels whose flag survives and builds a selector handler over each panel's list of values.
 * OnButtonConfirmPressed reads every allowed handler back, turns difficulty and traffic indexes
 * into settings through the shared parameters asset, packs the result into
 * RaceSettingsChoosedDatas and raises SettingsConfirmed. OnDisable deletes the handlers, so
 * Initialize has to run again before a later confirm yields values. A nested comparer orders
 * weathers, and a menu context ties cancel to hiding the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.Traffic;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Its state is filled by Initialize, read by OnButtonConfirmPressed and torn down by OnDisable
    /// and OnDestroy.
    /// </summary>
    public sealed class RaceSettingsMenu : IModalEdgeBarsMenu<RaceSettingsMenuContext>, IFullScreenMenu
    {
        /// <summary>
        /// Shared asset supplying ranges, defaults, localized labels and the lookups that turn
        /// picked indexes into preset banks, difficulty settings and traffic lists; every selector
        /// block and formatter below reads from it.
        /// </summary>
        [SerializeField] private FreePlayRaceSettingsParameters _freePlayRaceSettingsParameters;

        /// <summary>
        /// Each panel pairs a GameObject that is shown or hidden per flag with the selector a
        /// handler binds to.
        /// </summary>
        [Header("OptionSelector")] [SerializeField] private OptionSelectorPanel _opponentCountPanel = new();
        [SerializeField] private OptionSelectorPanel _lapCountPanel = new();
        [SerializeField] private OptionSelectorPanel _vehicleCategoryPanel = new();
        [SerializeField] private OptionSelectorPanel _opponentDifficultyPanel = new();
        [SerializeField] private OptionSelectorPanel _gameModeDifficultyPanel = new();
        [SerializeField] private OptionSelectorPanel _timeOfTheDayPanel = new();
        [SerializeField] private OptionSelectorPanel _trafficDensityPanel = new();

        [Header("Confirm Button")] [SerializeField] private Selectable _confirmButton;

        /// <summary>
        /// One handler per panel; Initialize replaces a handler only when its panel is shown, and
        /// OnDisable deletes and nulls each one, which GetHandlerValueIfAllowed reads as no value.
        /// </summary>
        private OptionSelectorHandler<int> _opponentCountSelectorHandler = new();
        private OptionSelectorHandler<int> _lapCountSelectorHandler = new();
        private OptionSelectorHandler<int> _trafficDensitySelectorHandler = new();
        private OptionSelectorHandler<UniqueId> _vehicleCategorySelectorHandler = new();
        private OptionSelectorHandler<int> _opponentDifficultySelectorHandler = new();
        private OptionSelectorHandler<int> _gameModeDifficultySelectorHandler = new();
        private OptionSelectorHandler<int> _timeOfTheDaySelectorHandler = new();

        /// <summary>
        /// Last confirmed result; each confirm assigns a new instance and OnDestroy deletes the one
        /// held at that time.
        /// </summary>
        private RaceSettingsChoosedDatas _raceSettingsChoosedDatas;
        private IGCU3Race _baseRace;
        /// <summary>
        /// Flags from Initialize; they gate both which panels show and which handlers are read on
        /// confirm.
        /// </summary>
        private FreePlayRaceSettingsParameters.RaceSettingsFlag _raceFlags;
        /// <summary>
        /// Country-specific density entries found for the race; traffic selector values are indexes
        /// into this list.
        /// </summary>
        private IReadOnlyList<FreePlayTrafficDensitySettings> _trafficDensitySettingsList;
        private WeatherTypeSettings _weatherTypeSettings;

        /// <summary>
        /// Panels in navigation order, built once on the first Initialize; the last active entry
        /// becomes the confirm button's navigation target.
        /// </summary>
        private List<OptionSelectorPanel> _orderedOptionSelectorPanelsList;

        private IComparer<int> _weatherTypesComparer;

        /// <summary>
        /// Backing delegate for SettingsConfirmed, cleared on destroy.
        /// </summary>
        private event Action<RaceSettingsChoosedDatas, IVehicleFilter> _settingsConfirmedEvent;

        public FreePlayRaceSettingsParameters FreePlayRaceSettingsParameters => _freePlayRaceSettingsParameters;

        #region Methods

        public event Action<RaceSettingsChoosedDatas, IVehicleFilter> SettingsConfirmed
        {
            add
            {
                // Removing the same delegate before adding it keeps a repeated subscription from
                // being called twice per confirm.
                _settingsConfirmedEvent -= value;
                _settingsConfirmedEvent += value;
            }
            remove => _settingsConfirmedEvent -= value;
        }

        [Preserve]
        public void OnButtonConfirmPressed()
        {
            // Gathering 'selected' data
            GetHandlerValueIfAllowed(in _opponentCountSelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentCount, in _raceFlags, out int? opponentCount);
            // Each value comes out null when its flag was dropped or its handler has no current
            // pick, so null reaches RaceSettingsChoosedDatas for every setting the race does not
            // allow.
            GetHandlerValueIfAllowed(in _lapCountSelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.LapCount, in _raceFlags, out int? lapCount);
            GetHandlerValueIfAllowed(in _trafficDensitySelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.TrafficDensity, in _raceFlags, out int? trafficDataIndex);
            // The traffic pick is an index into _trafficDensitySettingsList; it becomes a
            // TrafficDataSetup only when the index, the list, the race and its mode setup are all
            // present and the index is in range, otherwise null.
            TrafficDataSetup trafficSetup = TryCreateTrafficDataSetupUniqueIdFromIndex(in trafficDataIndex, in _baseRace);

            GetHandlerValueIfAllowed(in _vehicleCategorySelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.VehicleCategory, in _raceFlags, out Drasario.Core.UniqueId? categoryUID);

            GetHandlerValueIfAllowed(in _opponentDifficultySelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentDifficulty, in _raceFlags, out int? opponentDifficultyIndex);
            // Both the category and the difficulty index feed the preset-bank lookup, so both are
            // read before it; the out value is passed on as it comes.
            _freePlayRaceSettingsParameters.TryGetVehiclePresetBank(in categoryUID, opponentDifficultyIndex, out Drasario.Core.UniqueId? vehiclePresetBankUID);

            GetHandlerValueIfAllowed(in _gameModeDifficultySelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.GameModeDifficulty, in _raceFlags, out int? gameModeDifficultyIndex);

            GetHandlerValueIfAllowed(in _timeOfTheDaySelectorHandler, FreePlayRaceSettingsParameters.RaceSettingsFlag.TimeOfTheDay, in _raceFlags, out int? weatherIndex);

            // The game-mode difficulty index is turned into a settings object; when that object is
            // null the ?. below yields a null timer-curve modifier.
            _freePlayRaceSettingsParameters.TryGetGameModeDifficultySetting(gameModeDifficultyIndex, out FreePlayGameModeDifficultySettings gameModeDifficultySettings);

            // The confirm event carries a null vehicle filter here.
            IVehicleFilter vehicleFilters = null;
            // Invalid is the extra first entry Initialize puts before the real categories, so
            // picking it means the adaptive category option; no pick at all (null) is not
            // adaptive.
            bool isAdaptativeCategory = categoryUID.HasValue && categoryUID.Value == Drasario.Core.UniqueId.Invalid;

            // When the weather panel was hidden or had no value, SunnyLightClouds is used instead
            // of null, so the weather is always set.
            _raceSettingsChoosedDatas = new RaceSettingsChoosedDatas(_freePlayRaceSettingsParameters,
                opponentCount,
                lapCount,
                categoryUID,
                opponentDifficultyIndex,
                vehiclePresetBankUID,
                isAdaptativeCategory,
                gameModeDifficultySettings?.GentleRunTimerModifierCurveModifier,
                trafficSetup,
                (WeatherType)(weatherIndex ?? (int)WeatherType.SunnyLightClouds)
            );
            // Listeners get the stored instance, which OnDestroy later deletes.
            _settingsConfirmedEvent?.Invoke(_raceSettingsChoosedDatas, vehicleFilters);
        }

        protected override void OnDestroy()
        {
            // Deletes the last confirmed data the menu still holds, then drops references and
            // subscribers so none of them outlive the menu.
            if (_raceSettingsChoosedDatas != null)
            {
                _raceSettingsChoosedDatas.Delete();
                _raceSettingsChoosedDatas = null;
            }

            _settingsConfirmedEvent = null;
            _baseRace = null;
            _trafficDensitySettingsList = null;
            _weatherTypeSettings = null;

            _orderedOptionSelectorPanelsList?.Clear();
            base.OnDestroy();
        }

        protected override void OnDisable()
        {
            // Handlers are deleted and nulled on every disable; after this, confirm reads null for
            // every setting until Initialize runs again and recreates the shown ones.
            if (_opponentCountSelectorHandler != null)
            {
                _opponentCountSelectorHandler.Delete();
                _opponentCountSelectorHandler = null;
            }

            if (_lapCountSelectorHandler != null)
            {
                _lapCountSelectorHandler.Delete();
                _lapCountSelectorHandler = null;
            }

            if (_trafficDensitySelectorHandler != null)
            {
                _trafficDensitySelectorHandler.Delete();
                _trafficDensitySelectorHandler = null;
            }

            if (_vehicleCategorySelectorHandler != null)
            {
                _vehicleCategorySelectorHandler.Delete();
                _vehicleCategorySelectorHandler = null;
            }

            if (_opponentDifficultySelectorHandler != null)
            {
                _opponentDifficultySelectorHandler.Delete();
                _opponentDifficultySelectorHandler = null;
            }

            if (_gameModeDifficultySelectorHandler != null)
            {
                _gameModeDifficultySelectorHandler.Delete();
                _gameModeDifficultySelectorHandler = null;
            }

            if (_timeOfTheDaySelectorHandler != null)
            {
                _timeOfTheDaySelectorHandler.Delete();
                _timeOfTheDaySelectorHandler = null;
            }

            base.OnDisable();
        }

        public void Initialize(in IGCU3Race baseRace, in FreePlayRaceSettingsParameters.RaceSettingsFlag raceFlags, bool isSplitscreen)
        {
            // Race and flags are kept for OnButtonConfirmPressed, which gates reads by the flags
            // and builds the traffic setup from the race.
            _baseRace = baseRace;
            _raceFlags = raceFlags;

            _weatherTypeSettings = DatabaseManager.Instance.GetScriptableObject<WeatherTypeSettings>();
            // The comparer is rebuilt on each call from WeathersOrderList and used below to sort
            // the eligible weathers.
            _weatherTypesComparer = new WeathersComparer(_freePlayRaceSettingsParameters.WeathersOrderList);

            // The order here decides which active panel counts as last for the confirm button's
            // navigation.
            if (_orderedOptionSelectorPanelsList == null)
            {
                _orderedOptionSelectorPanelsList = new List<OptionSelectorPanel>
                {
                    _opponentCountPanel,
                    _lapCountPanel,
                    _vehicleCategoryPanel,
                    _opponentDifficultyPanel,
                    _gameModeDifficultyPanel,
                    _timeOfTheDayPanel,
                    _trafficDensityPanel,
                };
            }

            // Each block hides or shows its panel and builds a handler only when shown; a hidden
            // panel keeps whatever handler its field already holds.
            bool showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentCount, _raceFlags);
            _opponentCountPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                // Split-screen uses its own opponent range and default.
                int min = isSplitscreen ? _freePlayRaceSettingsParameters.SplitOpponentCountMin : _freePlayRaceSettingsParameters.OpponentCountMin;
                int max = isSplitscreen ? _freePlayRaceSettingsParameters.SplitOpponentCountMax : _freePlayRaceSettingsParameters.OpponentCountMax;
                int defaultIndex = isSplitscreen ? _freePlayRaceSettingsParameters.SplitOpponentCountDefault : _freePlayRaceSettingsParameters.OpponentCountDefault;
                // The default is clamped into min..max, the same range the value list covers; e.g.
                // min 1, max 7, default 9 gives 7.
                defaultIndex = Math.Clamp(defaultIndex, min, max);
                _opponentCountSelectorHandler = new OptionSelectorHandler<int>(
                    _opponentCountPanel.OptionSelector,
                    CreateIntListFromMinMax(min, max),
                    defaultIndex
                );
            }

            showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.LapCount, _raceFlags);
            _lapCountPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                int min = _freePlayRaceSettingsParameters.LapCountMin;
                int max = _freePlayRaceSettingsParameters.LapCountMax;
                // The lap default is clamped the same way, and the list is built from the same min
                // and max.
                int defaultIndex = Math.Clamp(_freePlayRaceSettingsParameters.LapCountDefault, min, max);
                _lapCountSelectorHandler = new OptionSelectorHandler<int>(
                    _lapCountPanel.OptionSelector,
                    CreateIntListFromMinMax(_freePlayRaceSettingsParameters.LapCountMin, _freePlayRaceSettingsParameters.LapCountMax),
                    defaultIndex
                );
            }

            showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.VehicleCategory, _raceFlags);
            _vehicleCategoryPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                // Invalid goes first so the list starts with the adaptive choice, labelled by
                // FormatVehicleCategory's fallback, ahead of the configured categories.
                List<Drasario.Core.UniqueId> uniqueIdList = new()
                {
                    Drasario.Core.UniqueId.Invalid,
                };
                uniqueIdList.AddRange(_freePlayRaceSettingsParameters.CategoriesList);
                _vehicleCategorySelectorHandler = new OptionSelectorHandler<Drasario.Core.UniqueId>(
                    _vehicleCategoryPanel.OptionSelector,
                    uniqueIdList,
                    _freePlayRaceSettingsParameters.DefaultCategory,
                    FormatVehicleCategory
                );
            }

            showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentDifficulty, _raceFlags);
            _opponentDifficultyPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                int min = 0;
                // Values are indexes 0..Count-1 into OpponentDifficultiesList; with an empty list
                // CreateIntListFromMinMax(0, -1) yields the single value -1, which
                // FormatOpponentDifficulty shows as an empty string.
                int max = _freePlayRaceSettingsParameters.OpponentDifficultiesList.Count - 1;
                _opponentDifficultySelectorHandler = new OptionSelectorHandler<int>(
                    _opponentDifficultyPanel.OptionSelector,
                    CreateIntListFromMinMax(min, max),
                    _freePlayRaceSettingsParameters.DefaultOpponentDifficultyIndex,
                    FormatOpponentDifficulty
                );
            }

            showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.GameModeDifficulty, _raceFlags);
            _gameModeDifficultyPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                int min = 0;
                // Same index scheme against GameModeDifficultiesList, formatted through it and
                // resolved on confirm by TryGetGameModeDifficultySetting.
                int max = _freePlayRaceSettingsParameters.GameModeDifficultiesList.Count - 1;
                _gameModeDifficultySelectorHandler = new OptionSelectorHandler<int>(
                    _gameModeDifficultyPanel.OptionSelector,
                    CreateIntListFromMinMax(min, max),
                    _freePlayRaceSettingsParameters.DefaultGameModeDifficultyIndex,
                    FormatGameModeDifficulty
                );
            }

            List<int> weatherIndexes = null;
            // Shown only when the flag is set and the race handles at least one weather; the &&
            // skips the lookup when the flag is off, and weatherIndexes then holds WeatherType
            // values cast to int, sorted by the comparer.
            showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.TimeOfTheDay, _raceFlags) && TryGetEligibleWeathers(_baseRace, out weatherIndexes, _weatherTypesComparer) >= 1;
            _timeOfTheDayPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                // The default is the first weather after sorting: the earliest one in
                // WeathersOrderList that the race handles, or the lowest value if none of them are
                // listed.
                _timeOfTheDaySelectorHandler = new OptionSelectorHandler<int>(
                    _timeOfTheDayPanel.OptionSelector,
                    weatherIndexes,
                    weatherIndexes[0],
                    FormatTimeOfDay
                );
            }

            int trafficDensityDefaultIndex = 0;
            // The lookup runs only when the flag is set, and on success stores the country's
            // density list that the traffic formatter and the confirm step read later.
            showPanel = ContainsFlag(FreePlayRaceSettingsParameters.RaceSettingsFlag.TrafficDensity, _raceFlags) && TryGetTrafficDensitySettingsInfos(in _baseRace, _freePlayRaceSettingsParameters, out _trafficDensitySettingsList, out trafficDensityDefaultIndex);
            _trafficDensityPanel.Panel.SetActive(showPanel);
            if (showPanel)
            {
                _trafficDensitySelectorHandler = new OptionSelectorHandler<int>(
                    _trafficDensityPanel.OptionSelector,
                    CreateIntListFromMinMax(0, _trafficDensitySettingsList.Count - 1),
                    trafficDensityDefaultIndex,
                    FormatTrafficDensity
                );
            }

            // Navigation is overridden last because it depends on which panels were just activated
            // above.
            OverrideConfirmButtonNavigation();
        }

        private void OverrideConfirmButtonNavigation()
        {
            // Without the overrider component the error is logged and navigation is left
            // unchanged.
            var runtimeNavigationOverrider = _confirmButton.GetComponent<RuntimeNavigationOverrider>();
            if (runtimeNavigationOverrider == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"No {nameof(RuntimeNavigationOverrider)} on confirm button");
                return;
            }


            // When every panel is hidden, all four override slots are cleared; otherwise the first
            // slot points at the last active selector.
            var lastOptionLSelectorIndex = GetLastEnabledOptionLSelectorPanel(_orderedOptionSelectorPanelsList);
            if (lastOptionLSelectorIndex == null)
            {
                runtimeNavigationOverrider.SetOverride(null, null, null, null);
            }
            else
            {
                runtimeNavigationOverrider.SetOverride(lastOptionLSelectorIndex.OptionSelector, null, null, null);
            }
        }

        /// <summary>
        /// Starts from the mode's requested flags and only ever removes bits, so a flag absent from
        /// raceModeFlag stays absent even if the race supports it. Example: requesting
        /// OpponentCount|LapCount for a GentleRun race drops OpponentCount (it is not Classic or
        /// Duel) and keeps LapCount only if the track can loop.
        /// </summary>
        public static FreePlayRaceSettingsParameters.RaceSettingsFlag GetRaceFlags(in IGCU3Race baseRace, in FreePlayRaceSettingsParameters.RaceSettingsFlag raceModeFlag)
        {
            var raceFlags = raceModeFlag;

            // Category and opponent difficulty use the same opponents test, so those three flags
            // stay or go together.
            bool isConfigurable = IsRaceOpponentsConfigurable(in baseRace);
            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentCount, ref raceFlags, isConfigurable);
            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.LapCount, ref raceFlags, IsRaceLoopConfigurable(in baseRace));
            // Category = Opponents
            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.VehicleCategory, ref raceFlags, isConfigurable);
            // Difficulty = Opponents
            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.OpponentDifficulty, ref raceFlags, isConfigurable);
            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.GameModeDifficulty, ref raceFlags, IsRaceGameModeDifficultyConfigurable(in baseRace));

            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.TimeOfTheDay, ref raceFlags, GetRaceHandledWeathers(baseRace).Count() >= 1);
            KeepFlagIfExist(FreePlayRaceSettingsParameters.RaceSettingsFlag.TrafficDensity, ref raceFlags, IsRaceHaveTraffic(in baseRace));

            return raceFlags;
        }

        private static bool IsRaceLoopConfigurable(in IGCU3Race baseRace)
        {
            if (baseRace == null)
            {
                return false;
            }

            return GCU3TrackHelper.IsTrackCanLoop(baseRace.TrackUID);
        }

        private static bool IsRaceOpponentsConfigurable(in IGCU3Race baseRace)
        {
            if (baseRace == null)
            {
                return false;
            }

            // Only classic and duel setups have configurable opponents; a null race has already
            // returned false.
            return baseRace is {RaceModeSetup: ClassicRaceModeSetup} or {RaceModeSetup: DuelRaceModeSetup};
        }

        private static bool IsRaceGameModeDifficultyConfigurable(in IGCU3Race baseRace)
        {
            if (baseRace == null)
            {
                return false;
            }

            // Only GentleRun setups expose game-mode difficulty.
            return baseRace is {RaceModeSetup: GentleRunRaceModeSetup};
        }

        private static ICollection<WeatherType> GetRaceHandledWeathers(IGCU3Race race)
        {
            return GCU3RaceModeHelpers.GetRaceTopology(race).HandledWeathers;
        }

        /// <summary>
        /// Returns the number of handled weathers; weatherIndexes stays null when that number is
        /// zero, so callers check the count before using the list.
        /// </summary>
        private static int TryGetEligibleWeathers(IGCU3Race race, out List<int> weatherIndexes, IComparer<int> weathersComparer)
        {
            weatherIndexes = null;
            var eligibleWeathers = GetRaceHandledWeathers(race);
            int weatherCount = eligibleWeathers.Count();
            if (weatherCount > 0)
            {
                weatherIndexes = new List<int>(weatherCount);
                foreach (WeatherType t in eligibleWeathers)
                {
                    weatherIndexes.Add((int)t);
                }

                if (weathersComparer != null)
                {
                    weatherIndexes.Sort(weathersComparer);
                }
            }

            return weatherCount;
        }

        private string FormatTimeOfDay(int value)
        {
            var weatherType = (WeatherType)value;
            // Falls back to the enum name when the settings asset was not found or has no
            // localized name for this weather.
            var localizedString = _weatherTypeSettings?.RetrieveLocalizedName(weatherType);
            if (localizedString == null)
            {
                return weatherType.ToString();
            }

            return localizedString.Text;
        }

        private static bool IsRaceHaveTraffic(in IGCU3Race baseRace)
        {
            if (baseRace == null)
            {
                return false;
            }

            // Traffic is offered only when the race mode setup enables highway traffic; a null
            // RaceModeSetup fails the pattern.
            return baseRace is {RaceModeSetup: {EnableHighwayTraffic: true}};
        }

        /// <summary>
        /// Two-step lookup: the race's traffic settings give a country id, and the parameters asset
        /// maps that country to its density entries and default index; an empty list counts as
        /// failure.
        /// </summary>
        private static bool TryGetTrafficDensitySettingsInfos(in IGCU3Race baseRace, FreePlayRaceSettingsParameters freePlayRaceSettingsParameters, out IReadOnlyList<FreePlayTrafficDensitySettings> settingsList, out int trafficDensityDefaultIndex)
        {
            if (!TryGetTrafficSettings(in baseRace, out var trafficSettings))
            {
                settingsList = null;
                trafficDensityDefaultIndex = 0;
                return false;
            }

            if (!freePlayRaceSettingsParameters.TryGetTrafficDensitySettingsInfos(trafficSettings.CountryUniqueId, out settingsList, out trafficDensityDefaultIndex) || settingsList.Count <= 0)
            {
                settingsList = null;
                return false;
            }

            return true;
        }

        private static bool TryGetTrafficSettings(in IGCU3Race baseRace, out TrafficSettings trafficSettings)
        {
            if (baseRace == null)
            {
                trafficSettings = null;
                return false;
            }

            return baseRace.RaceModeSetup.TryGetTrafficSettings(out trafficSettings);
        }

        private string FormatTrafficDensity(int value)
        {
            // No list or an out-of-range value gives an empty label instead of throwing.
            if (_trafficDensitySettingsList == null)
            {
                return string.Empty;
            }

            int count = _trafficDensitySettingsList.Count;
            if (value < 0 || value >= count)
            {
                return string.Empty;
            }

            return _trafficDensitySettingsList[value].NameLocalizedString.Text;
        }

        public TrafficDataSetup TryCreateTrafficDataSetupUniqueIdFromIndex(in int? index, in IGCU3Race baseRace)
        {
            if (index == null || _trafficDensitySettingsList == null || baseRace == null || baseRace.RaceModeSetup == null)
            {
                return null;
            }

            int count = _trafficDensitySettingsList.Count;
            // Negative or too-large indexes give null rather than an exception.
            if (index < 0 || index >= count)
            {
                return null;
            }

            var trafficSettingsId = _trafficDensitySettingsList[index.Value].TrafficSettingsUniqueId;
            return new TrafficDataSetup(trafficSettingsId);
        }

        private string FormatVehicleCategory(Drasario.Core.UniqueId value)
        {
            // Any id the category helper cannot resolve shows the adaptive label, which is how the
            // Invalid first entry gets its text when it resolves to no category.
            if (!Vehicle.GCU3VehicleCategoryHelper.TryGetVehicleCategory(value, out VehicleCategory category))
            {
                return _freePlayRaceSettingsParameters.AdaptativeCategoryLocalizedString.Text;
            }

            return category.Name;
        }

        private string FormatOpponentDifficulty(int value)
        {
            IReadOnlyList<Drasario.Core.Localization.LocalizedString> opponentDifficultiesList = _freePlayRaceSettingsParameters.OpponentDifficultiesList;
            int count = opponentDifficultiesList.Count;
            if (value < 0 || value >= count)
            {
                return string.Empty;
            }

            return opponentDifficultiesList[value].Text;
        }

        private string FormatGameModeDifficulty(int value)
        {
            IReadOnlyList<Drasario.Core.Localization.LocalizedString> gameModeDifficultiesList = _freePlayRaceSettingsParameters.GameModeDifficultiesList;
            int count = gameModeDifficultiesList.Count;
            if (value < 0 || value >= count)
            {
                return string.Empty;
            }

            return gameModeDifficultiesList[value].Text;
        }

        private static bool ContainsFlag(in FreePlayRaceSettingsParameters.RaceSettingsFlag flag, FreePlayRaceSettingsParameters.RaceSettingsFlag currentFlags)
        {
            // True only when every bit of flag is set; a zero flag therefore always counts as
            // contained.
            return (currentFlags & flag) == flag;
        }

        private static void KeepFlagIfExist(
            FreePlayRaceSettingsParameters.RaceSettingsFlag flag,
            ref FreePlayRaceSettingsParameters.RaceSettingsFlag currentFlags,
            bool enable)
        {
            // Only flags already present are touched, so enable=true leaves the set unchanged and
            // enable=false clears the bit.
            if (!ContainsFlag(in flag, currentFlags))
            {
                return;
            }

            AddFlag(flag, ref currentFlags, enable);
        }

        private static void AddFlag(
            FreePlayRaceSettingsParameters.RaceSettingsFlag flag,
            ref FreePlayRaceSettingsParameters.RaceSettingsFlag currentFlags,
            bool enable)
        {
            currentFlags = enable ? currentFlags | flag : currentFlags & ~flag;
        }

        /// <summary>
        /// An inverted range collapses to the single value max, e.g. (5, 3) gives [3]; otherwise
        /// both ends are included, e.g. (1, 4) gives [1, 2, 3, 4].
        /// </summary>
        private static List<int> CreateIntListFromMinMax(int min, int max)
        {
            if (min > max)
            {
                min = max;
            }

            return Enumerable.Range(min, max - min + 1).ToList();
        }


        /// <summary>
        /// Yields null when the flag is off, without touching the handler, and also when the
        /// handler is null or reports no current value; only an allowed handler holding a value
        /// produces one.
        /// </summary>
        private static void GetHandlerValueIfAllowed<T_Value>(
            in OptionSelectorHandler<T_Value> optionSelectorHandler,
            in FreePlayRaceSettingsParameters.RaceSettingsFlag flag,
            in FreePlayRaceSettingsParameters.RaceSettingsFlag raceFlags,
            out T_Value? value)
            where T_Value : struct, IEquatable<T_Value>
        {
            if (!ContainsFlag(in flag, raceFlags))
            {
                value = null;
                return;
            }

            if (optionSelectorHandler != null && optionSelectorHandler.TryGetCurrentValue(out var curValue))
            {
                value = curValue;
            }
            else
            {
                value = null;
            }
        }

        /// <summary>
        /// Scans from the end, skipping null panels and those whose GameObject is inactive, so it
        /// returns the last active panel in list order, or null when all are hidden.
        /// </summary>
        private static OptionSelectorPanel GetLastEnabledOptionLSelectorPanel(in IReadOnlyList<OptionSelectorPanel> orderedOptionSelectorPanelsList)
        {
            for (int i = orderedOptionSelectorPanelsList.Count - 1; i >= 0; i--)
            {
                var optionSelectorPanel = orderedOptionSelectorPanelsList[i];
                if (optionSelectorPanel == null || !optionSelectorPanel.Panel.gameObject.activeSelf)
                {
                    continue;
                }

                return optionSelectorPanel;
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Orders WeatherType values by their position in a configured list: listed values come
        /// first in list order, unlisted values follow, ordered by their numeric value.
        /// </summary>
        public class WeathersComparer : IComparer<int>
        {
            private List<int> _weathersOrder;

            public WeathersComparer(IReadOnlyList<WeatherType> weathersOrder)
            {
                _weathersOrder = new List<int>(weathersOrder.Count);
                for (int i = 0; i < weathersOrder.Count; i++)
                {
                    _weathersOrder.Add((int)weathersOrder[i]);
                }
            }

            public int Compare(int x, int y)
            {
                // Example with order [3, 1]: Compare(1, 3) compares positions 1 and 0, so 3 sorts
                // first; Compare(1, 5) returns -1 because 5 is unlisted; Compare(5, 2), both
                // unlisted, falls back to 5.CompareTo(2) = 1. IndexOf is a linear search, so each
                // comparison scans the list.
                int valueX = _weathersOrder.IndexOf(x);
                int valueY = _weathersOrder.IndexOf(y);

                if (valueX == -1)
                {
                    return valueY == -1 ? x.CompareTo(y) : 1;
                }

                return valueY == -1 ? -1 : valueX.CompareTo(valueY);
            }
        }
    }

    public sealed class RaceSettingsMenuContext : MenuContext, IKeepPreviousMenuVisible, IVirtualMouseDisplayerMenuContext
    {
        /// <summary>
        /// Registers the back and primary-move actions and marks the context as using menu and back
        /// input.
        /// </summary>
        public RaceSettingsMenuContext(RaceSettingsMenu handler, MenuContext ownerContext = null) : base(
            handler,
            ownerContext,
            ActionFlags.UseBack | ActionFlags.UsePrimaryMove,
            OptionFlags.None)
        {
            IsUsingMenu = true;
            IsUsingBack = true;
        }

        /// <summary>
        /// Reports the mouse as displayed for this menu at all times.
        /// </summary>
        public bool IsMouseDisplayed => true;

        #region Methods

        /// <summary>
        /// Cancel acts only while the menu is enabled and the event was not already consumed; it
        /// runs the base cancel first and then hides the menu.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            var handler = Handler as RaceSettingsMenu;
            if (handler.Enabled)
            {
                if (eventData == null || !eventData.used)
                {
                    base._OnCancel(eventData);
                    handler.Hide();
                }
            }
        }

        #endregion
    }
}
