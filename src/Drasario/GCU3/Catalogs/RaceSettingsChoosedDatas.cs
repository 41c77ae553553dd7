/*
 * Carries the race options a player picked for a free play race: opponent count, lap count,
 * opponent category and difficulty, an AI preset bank override, a gentle run curve modifier,
 * traffic setup, the adaptative traffic flag and weather. The constructor stores each argument as
 * given and the properties read them back. Because the fields are private, only Delete changes
 * them afterwards, and it clears most of them. GetScenaricBehaviours returns null.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Catalogs;
    using Drasario.GCU3.Game;
    using Drasario.GCU3.UI;
    using System.Collections.Generic;

    /// <summary>
    /// The player's chosen race options; a null value means no choice was made for that option.
    /// </summary>
    public class RaceSettingsChoosedDatas : IDeletable
    {
        private FreePlayRaceSettingsParameters _freePlayRaceSettingsParameters;

        private int? _opponentCount;

        private int? _lapCount;

        private UniqueId? _opponentVehicleCategoryId;

        private int? _opponentDifficultyIndex;

        private UniqueId? _aiVehiclePresetBankIdOverride;

        private bool _useAdaptativeTrafficDataSetup;

        private float? _gentleRunTimerModifierCurveModifier;

        /// <summary>
        /// A reference stored as passed to the constructor; it is null when the caller omits it.
        /// </summary>
        private TrafficDataSetup _trafficDataSetup;
        /// <summary>
        /// Read through AdaptativeTrafficDataSetup. It always equals
        /// _useAdaptativeTrafficDataSetup, because only the constructor assigns either one, and it
        /// gives both the same value.
        /// </summary>
        private bool _adaptativeTrafficDataSetup;

        public FreePlayRaceSettingsParameters FreePlayRaceSettingsParameters => _freePlayRaceSettingsParameters;
        public int? OpponentCount => _opponentCount;
        public int? LapCount => _lapCount;
        public UniqueId? OpponentVehicleCategoryId => _opponentVehicleCategoryId;
        public int? OpponentDifficultyIndex => _opponentDifficultyIndex;
        public UniqueId? AIVehiclePresetBankIdOverride => _aiVehiclePresetBankIdOverride;
        public bool UseAdaptativeTrafficDataSetup => _useAdaptativeTrafficDataSetup;
        public float? GentleRunTimerModifierCurveModifier => _gentleRunTimerModifierCurveModifier;
        public TrafficDataSetup TrafficDataSetup => _trafficDataSetup;
        public bool AdaptativeTrafficDataSetup => _adaptativeTrafficDataSetup;
        public WeatherType Weather => _weather;
        /// <summary>
        /// The constructor always assigns weather, so this initializer only matters before that
        /// assignment runs.
        /// </summary>
        private WeatherType _weather = WeatherType.SunnyLightClouds;


        /// <summary>
        /// Unlike the other nullable options, difficulty defaults to -1 rather than null, so a
        /// caller that omits it still passes a value. The weather default matches the field
        /// initializer.
        /// </summary>
        public RaceSettingsChoosedDatas(FreePlayRaceSettingsParameters freePlayRaceSettingsParameters,
                                        int? opponentCount = default,
                                        int? lapCount = default,
                                        UniqueId? opponentVehicleCategoryId = default,
                                        int? opponentDifficultyIndex = -1,
                                        UniqueId? aiVehiclePresetBankIdOverride = default,
                                        bool useAdaptativeTrafficDataSetup = false,
                                        float? gentleRunTimerModifierCurveModifier = default,
                                        TrafficDataSetup trafficDataSetup = null,
                                        WeatherType weather = WeatherType.SunnyLightClouds)
        {
            _freePlayRaceSettingsParameters = freePlayRaceSettingsParameters;
            _opponentCount = opponentCount;
            _lapCount = lapCount;
            _opponentVehicleCategoryId = opponentVehicleCategoryId;
            _opponentDifficultyIndex = opponentDifficultyIndex;
            _aiVehiclePresetBankIdOverride = aiVehiclePresetBankIdOverride;
            _gentleRunTimerModifierCurveModifier = gentleRunTimerModifierCurveModifier;
            _trafficDataSetup = trafficDataSetup;
            // The flag fills both the use-adaptative field and the adaptative field.
            _useAdaptativeTrafficDataSetup = useAdaptativeTrafficDataSetup;
            _adaptativeTrafficDataSetup = useAdaptativeTrafficDataSetup;
            _weather = weather;
        }

        public IReadOnlyList<AddressableReference> GetScenaricBehaviours()
        {
            // Returns null rather than an empty list, so callers must test for null before
            // iterating.
            return null;
        }

        /// <summary>
        /// Weather and both adaptative flags are not reset here. Difficulty resets to null, not to
        /// the constructor's -1.
        /// </summary>
        public void Delete()
        {
            // Afterwards FreePlayRaceSettingsParameters and TrafficDataSetup read null, and every
            // nullable option reads as no choice made.
            _freePlayRaceSettingsParameters = null;
            _opponentCount = default;
            _lapCount = default;
            _opponentVehicleCategoryId = default;
            _opponentDifficultyIndex = default;
            _aiVehiclePresetBankIdOverride = default;
            _gentleRunTimerModifierCurveModifier = default;
            _trafficDataSetup = default;
        }
    }
}
