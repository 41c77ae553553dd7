/*
 * Serializable settings for the car dealer game mode, edited in the Unity inspector. The car
 * dealer modules read them through read-only properties: camera handling, the menu container, the
 * vehicle acquisition cinematic, quick navigation, the options menu and the stations grouped by
 * room.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.Game.CarDealer;
using System.Collections.Generic;
using UnityEngine;
namespace Drasario.GCU3.GameModes.CarDealer
{
    [System.Serializable]
    [UseVisualElements]
    public sealed class CarDealerGameModeSettings : IGameModeSettings
    {
        public CameraHandlerModuleSettings CarDealerCameraHandlerSettings => _carDealerCameraHandlerSettings;
        public CarDealerMenuContainerModuleSettings CarDealerMenuContainerSettings => _carDealerMenuContainerSettings;
        public VehicleAquirementCinematicModuleSettings VehicleAquirementCinematicSettings => _vehicleAquirementCinematicSettings;
        public CarDealerQuickNavModuleParameters QuickNavigationSettings => _quickNavigationSettings;
        public OptionsMenuModuleParameters OptionMenuParameters => _optionMenuParameters;
        /// <summary>
        /// Rooms in order. The station module fills their stations with vehicle presets room by
        /// room, first station first, and stops once every station of every room is used.
        /// </summary>
        public List<CarDealerRoom> StationsByRoom => _stationsByRoom;

        [SerializeField]
        private CameraHandlerModuleSettings _carDealerCameraHandlerSettings = default;
        [SerializeField]
        private CarDealerMenuContainerModuleSettings _carDealerMenuContainerSettings = default;
        [SerializeField]
        private VehicleAquirementCinematicModuleSettings _vehicleAquirementCinematicSettings = default;
        [SerializeField]
        private CarDealerQuickNavModuleParameters _quickNavigationSettings = default;
        [SerializeField]
        private OptionsMenuModuleParameters _optionMenuParameters = default;
        [SerializeField]
        private List<CarDealerRoom> _stationsByRoom = new List<CarDealerRoom>();

        /// <summary>
        /// Left empty, so the serialized fields are not cleared on delete.
        /// </summary>
        public override void Delete()
        {
        }
    }
}
