using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using Drasario.Vehicle;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    public class PlayerRacerData : IRacerData
    {
        private string _nickName = string.Empty;

        /// <summary>
        /// The input device, which drives the vehicle.
        /// This exists for convenience, the true device is also accessible from the VehicleActorController,
        /// which exists from the moment the vehicle is instantiated.
        /// </summary>
        private InputDevice _relatedDevice;

        /// <summary>
        /// This is the controller setup the player has customized.
        /// </summary>
        private PlayerControls _playerControls;

        private VehicleInputController _vehicleInputController;

        public PlayerRacerData(VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile, 
            RacerCreationData racerCreationData, string nickname, InputDevice device,
            PlayerControls playerControls, VehicleInputController vehicleInputController, RacerPlacementData racerPlacementData = null, IRacerCustomisationData customisationData = null)
            : base(vehicleSaveData, vehicleDynamicsProfile, racerCreationData, racerPlacementData, customisationData)
        {
            _nickName = nickname;
            _relatedDevice = device;
            _playerControls = playerControls;
            _vehicleInputController = vehicleInputController;
        }

        /// <summary>
        /// Shallow clone that shares the device, controls and every data object with the original.
        /// </summary>
        public override IRacerData Clone()
        {
            return new PlayerRacerData(VehicleSaveData, VehicleDynamicsProfile, RacerCreationData, Nickname, RelatedDevice, PlayerControls, VehicleInputController, RacerPlacementData, CustomizationData);
        }

        /// <summary>
        /// Registers the factory method the first time this type is touched, so the factory can
        /// build player racers from this data.
        /// </summary>
        static PlayerRacerData()
        {
            RacerFactory.AddFactoryMethod(typeof(PlayerRacerData), InstantiatePlayerRacer);
        }

        /// <summary>
        /// Expects PlayerRacerData or a subclass with a device and controls. With any other data,
        /// the cast yields null and the dereference throws.
        /// </summary>
        public static Racer InstantiatePlayerRacer(int racerId, RaceMode raceMode, IVehicleActor actor, IRacerData racerData = null,
            RacerViewType viewType = RacerViewType.UnRendered, int splitViewIndex = 0)
        {
            var data = racerData as PlayerRacerData;
            return new Racer(racerId, actor, raceMode, viewType, splitViewIndex, data.RelatedDevice.deviceId, data.PlayerControls, actor.VehicleInputControllerActorModule.PlayerInput, data.PlayerControls.ActorControllerSettings, racerData);
        }

        /// <summary>
        /// The input device, which drives the vehicle.
        /// This exists for convenience, the true device is also accessible from the VehicleActorController,
        /// which exists from the moment the vehicle is instantiated.
        /// </summary>
        public InputDevice RelatedDevice => _relatedDevice;
        
        /// <summary>
        /// This is the controller setup the player has customized.
        /// </summary>
        public PlayerControls PlayerControls => _playerControls;

        public VehicleInputController VehicleInputController => _vehicleInputController;

        public override string Nickname => _nickName;

        /// <summary>
        /// Clears player-only references before the base releases the shared data. The vehicle
        /// input controller reference is kept.
        /// </summary>
        public override void Delete()
        {
            _relatedDevice = null;
            _playerControls = null;
            base.Delete();
        }
    }
}
