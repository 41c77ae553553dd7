/*
 * Player racer data for split-screen play. On top of PlayerRacerData it records the racer id and
 * the split view the player renders into, and forwards every other argument unchanged to the base
 * constructor.
 */
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using Drasario.Vehicle;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    public sealed class SplitscreenPlayerRacerData : PlayerRacerData
    {
        public int RacerId => _racerId;
        public RacerViewType ViewType => _viewType;

        /// <summary>
        /// Both defaults are replaced by the constructor arguments, so they never show through on a
        /// constructed instance.
        /// </summary>
        private RacerViewType _viewType = RacerViewType.Split_2;
        private int _racerId = int.MaxValue;

        /// <summary>
        /// The racer id and view type come first; the remaining parameters follow PlayerRacerData's
        /// constructor in the same order.
        /// </summary>
        public SplitscreenPlayerRacerData(int racerId, RacerViewType viewType, VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile,
            RacerCreationData racerCreationData, string nickname, InputDevice device, PlayerControls playerControls,
            VehicleInputController vehicleInputController, RacerPlacementData racerPlacementData = null, IRacerCustomisationData customisationData = null)
            : base(vehicleSaveData, vehicleDynamicsProfile, racerCreationData, nickname, device, playerControls, vehicleInputController, racerPlacementData, customisationData)
        {
            _viewType = viewType;
            _racerId = racerId;
        }
    }
}
