using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    /// <summary>
    /// Contain all the data needed for a Player or an Opponent
    /// </summary>
    public abstract class IRacerData : IVehicleGameModeData
    {
        /// <summary>
        /// IRacer data
        /// </summary>
        /// <param name="vehicleSaveData"></param>
        /// <param name="vehicleDynamicsProfile"></param>
        /// <param name="racerCreationData"></param>
        /// <param name="racerPlacementData">Can be null, used for initial placement, has priority over all other placement settings!</param>
        /// <param name="customisationData">Can be null, used for player customization, primarily for the vehicle</param>
        protected IRacerData(VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile,
            RacerCreationData racerCreationData, RacerPlacementData racerPlacementData, IRacerCustomisationData customisationData)
            : base(vehicleSaveData, vehicleDynamicsProfile)
        {
            _racerCreationData = racerCreationData;

            _placementData = racerPlacementData;

            _customisationData = customisationData;
        }

        private RacerCreationData _racerCreationData;
        private RacerPlacementData _placementData;
        private IRacerCustomisationData _customisationData;


        public abstract string Nickname { get; }

        public abstract IRacerData Clone();

        public RacerCreationData RacerCreationData => _racerCreationData;
        public RacerPlacementData RacerPlacementData => _placementData;
        public IRacerCustomisationData CustomizationData => _customisationData;

        /// <summary>
        /// May be set to null. Placement data takes priority over other placement settings when it
        /// is present.
        /// </summary>
        public void UpdatePlacementData(RacerPlacementData newPlacementData)
        {
            _placementData = newPlacementData;
        }

        /// <summary>
        /// Only the customisation data is owned and deleted here. Creation and placement data are
        /// only dereferenced, since clones share them.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            _placementData = null;
            _racerCreationData = null;

            if (_customisationData != null)
            {
                _customisationData.Delete();
                _customisationData = null;
            }
        }
    }
}
