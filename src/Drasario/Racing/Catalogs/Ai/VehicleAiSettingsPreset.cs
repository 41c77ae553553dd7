/*
 * Groups the unique ids of the separate settings used by one vehicle AI setup: path following,
 * extrapolation, heatmap, avoidance, racing line to path, route planification, steering PID and
 * FSM structure. Each id is serialized with DtdSerializeField, tagged by UniqueIdLinker with the
 * settings type it points to, exposed read-only, and left at UniqueId.Invalid until data sets it.
 */
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class VehicleAiSettingsPreset
    {
        public UniqueId PathFollowingSettingsUID => _pathFollowingSettingsUID;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiPathFollowingSettings))]
        UniqueId _pathFollowingSettingsUID = UniqueId.Invalid;

        /// <summary>
        /// Returns _heatmapSettingsUID, which is declared further down and linked to
        /// VehicleAiHeatmapSettings.
        /// </summary>
        public UniqueId HeatmapSettingsUID => _heatmapSettingsUID;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiExtrapolationSettings))]
        UniqueId _extrapolationSettingsUID = UniqueId.Invalid;
        public UniqueId ExtrapolationSettingsUID => _extrapolationSettingsUID;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiHeatmapSettings))]
        UniqueId _heatmapSettingsUID = UniqueId.Invalid;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiAvoidanceSettings))]
        UniqueId _avoidanceSettingsUID = UniqueId.Invalid;
        public UniqueId AvoidanceSettingsUID => _avoidanceSettingsUID;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiRacingLineToPathSettings))]
        UniqueId _racingLineToPathSettingsUID = UniqueId.Invalid;
        public UniqueId RacingLineToPathSettingsUID => _racingLineToPathSettingsUID;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiRoutePlanificationSettings))]
        UniqueId _routePlanificationSettingsUID = UniqueId.Invalid;
        public UniqueId RoutePlanificationSettingsUID => _routePlanificationSettingsUID;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiSteeringControlPidSettings))]
        UniqueId _vehicleAiSteeringControlPidSettingsUID = UniqueId.Invalid;
        public UniqueId VehicleAiSteeringControlPidSettingsUID => _vehicleAiSteeringControlPidSettingsUID;

        /// <summary>
        /// Points to the structure settings that VehicleAiFsmStructureSettingsBlobifiable turns
        /// into a transitions blob.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(VehicleAiFsmStructureSettings))]
        UniqueId _vehicleAiFsmStructureSettingsUID = UniqueId.Invalid;
        public UniqueId VehicleAiFsmStructureSettingsUID => _vehicleAiFsmStructureSettingsUID;
    }
}
