using Drasario.Common;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    /// <summary>
    /// Abstract racer: the id and data are held here, while vehicle, input, view and race lifecycle
    /// are left to subclasses.
    /// </summary>
    public abstract class IRacer : IDeletable
    {
        /// <summary>
        /// Id stored after Delete, marking the racer as no longer usable.
        /// </summary>
        public const int INVALID_RACER_ID = -1;

        public IRacer(int id, IRacerData racerData = null)
        {
            _id = id;
            _racerData = racerData;
        }

        private int _id = INVALID_RACER_ID;
        public int Id => _id;

        private IRacerData _racerData;
        public IRacerData Data => _racerData;

        private RacerView _racerView;
        public RacerView View { get => _racerView; protected set => _racerView = value; }

        /// <summary>
        /// The Racer Progression, which indicates a lot of the setup parameters used by GameMode's to initialize a racer
        /// or start a race.
        /// </summary>
        public abstract RacerProgression Progression { get; }

        /// <summary>
        /// The Vehicle Actor, which is the main entity, which will race. from the data stored here. All
        /// the data is calculated from this Actor, which is essentially the game object, that will drive currently.
        /// </summary>
        public abstract IVehicleActor VehicleActor { get; }

        /// <summary>
        /// The Racer Controller Data, which contains everything necessary for the input system.
        /// Input on vehicles is routed from the VehicleActorController, which receives and input device, from here.
        /// </summary>
        public abstract RacerControllerData ControllerData { get; }

        /// <summary>
        /// This is the actor type of the vehicle actor.
        /// </summary>
        [Obsolete(" The actor type shouldn't be used anymore")]
        public abstract ActorType ActorType { get; }

        /// <summary>
        /// Returns if the racer is currently running
        /// </summary>
        public abstract bool IsRacerRunning { get; }

        /// <summary>
        /// Prepare the vehicle for a race.
        /// Includes preparing the view if parameters has been set in the creation arguments, prepare the device and plug the controller setup from the data,
        /// change the behavior model and put the actor on the vehicle.
        /// </summary>
        public abstract void PrepareForRace();

        /// <summary>
        /// When the race is retried, the racer must be back to its initial value.
        /// </summary>
        public abstract void Retry();

        /// <summary>
        /// When the players finish, when the race ends.
        /// </summary>
        /// <param name="playerGaveUp"></param>
        public abstract void FinishRace(bool playerGaveUp);

        /// <summary>
        /// When the GameMode Starts
        /// </summary>
        public abstract void OnGameModeStart(RaceChrono chrono, int lapCount, int deviceId = int.MaxValue, bool isLocalMultiplayer = false);

        /// <summary>
        /// When the GameMode Stops
        /// </summary>
        public abstract void OnGameModeStop();
       
        /// <summary>
        /// Return the transform
        /// </summary>
        /// <returns></returns>
        public abstract Transform GetTransform();

        /// <summary>
        /// Used to enable or disable the Vehicle Actor's input.
        /// The VehicleActorController reads the input from a few locations. One of them can be this player.
        /// </summary>
        /// <param name="enable"></param>
        public abstract void EnableGameController(bool enable);

        /// <summary>
        /// Each preventer object blocks its input channel. Removal goes through the controller
        /// data.
        /// </summary>
        public abstract void AddPreventerInputEngine(object preventer);
        public abstract void AddPreventerInputSteering(object preventer);
        public abstract void AddPreventerInputBrake(object preventer);
        public abstract void AddPreventerInputGearBox(object preventer);

        protected abstract void ApplyControllerConfig(PlayerControls playerControls);

        protected abstract void PrepareView(RacerViewType viewType, int viewSplitIndex);
        protected abstract void PrepareGameControllers(int deviceId, PlayerControls playerControls, PlayerInput playerinput, ActorControllerSettings actorControllerSettings);

        protected abstract void OnDeviceAttached(InputDevice device);
        protected abstract void OnDeviceDetached(InputDevice device);
        protected abstract void OnMainDeviceChanged(InputDevice oldDevice, InputDevice newDevice);

        /// <summary>
        /// Resets the id to invalid and drops the data reference. The data itself is not deleted
        /// here, since it may be shared with clones.
        /// </summary>
        public virtual void Delete()
        {
            _id = IRacer.INVALID_RACER_ID;
            _racerData = null;
        }
    }
}
