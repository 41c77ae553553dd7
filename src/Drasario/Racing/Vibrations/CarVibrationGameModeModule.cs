/*
 * Gives each generated racer's vehicle a CarVibrationController and pauses and resumes those
 * controllers with the game. Initialize registers the module with the pause manager and preloads
 * every VibrationData referenced by the parameters. At pre-start the module finds the racers
 * module and subscribes to RacerGenerated, so each new racer gets one controller, stored by actor
 * id. Delete unregisters from pausing, deletes and destroys the controllers, and unsubscribes from
 * the racers module.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using System;
using System.Collections.Generic;

namespace Drasario.Racing.Vibrations
{
    public class CarVibrationGameModeModule : IGameModeModule, IPausable
    {
        /// <summary>
        /// Shared with every controller created here and also the source of the clips loaded in
        /// Initialize.
        /// </summary>
        private CarVibrationGameModeModuleParameters _vibrationsParameters;
        private RaceMode _raceMode;
        /// <summary>
        /// Keyed by vehicle actor id, holding one controller per vehicle.
        /// </summary>
        private Dictionary<int, CarVibrationController> _vibrationHandlers;
        private RacersManagementModule _racersManagementModule;

        public override bool HasUpdate => true;

        public Dictionary<int, CarVibrationController> VibrationHandlers { get => _vibrationHandlers; set => _vibrationHandlers = value; }
        public CarVibrationGameModeModuleParameters VibrationsParameters => _vibrationsParameters;

        /// <summary>
        /// Only the curve parameters are kept. The cast gives null when the game mode is not a
        /// RaceMode.
        /// </summary>
        public CarVibrationGameModeModule(IGameMode gameMode, CarVibrationGameModeModuleParameters curveVibrationsParameters, CarVibrationGameModeModuleParameters fileVibrationsParameters) : base(gameMode)
        {
            _raceMode = gameMode as RaceMode;
            _vibrationsParameters = curveVibrationsParameters;
            _vibrationHandlers = new Dictionary<int, CarVibrationController>();
        }

        /// <summary>
        /// Decides whether the module may be added at all: that depends only on curve parameters
        /// being present, and the file parameters play no part.
        /// </summary>
        public static bool CanThisModuleBeAdded(CarVibrationGameModeModuleParameters curveVibrationsParameters, CarVibrationGameModeModuleParameters fileVibrationsParameters)
        {
            return curveVibrationsParameters != null;
        }

        public override void Delete()
        {
            // Unregistering first stops the pause manager from calling OnGamePaused or
            // OnGameResumed while the controllers are being torn down.
            TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);
            _vibrationsParameters = null;
            _raceMode = null;
            if (_vibrationHandlers != null)
            {
                foreach (var controller in _vibrationHandlers)
                {
                    // The null check below casts to object so that Unity's overloaded null test
                    // does not skip controllers whose component is already destroyed; Unity's test
                    // reports such components as null.
                    CarVibrationController vibrationController = controller.Value;
                    // Its component is already destroyed with its vehicle (the racers go at the mode's post-stop, before
                    // the modules are deleted), yet it still listens to the input manager: it is cleaned up all the same.
                    if ((object)vibrationController != null)
                    {
                        vibrationController.Delete();
                        UnityEngine.Object.Destroy(vibrationController);
                    }
                }
                _vibrationHandlers.Clear();
                _vibrationHandlers = null;
            }
            if (_racersManagementModule != null)
            {
                // Unsubscribing drops the delegate through which the racers module still
                // references this module.
                _racersManagementModule.RacerGenerated -= OnRacerGenerated;
                _racersManagementModule = null;
            }
            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations queuedAsyncOperations)
        {
            base.OnGameModePreStart(ref queuedAsyncOperations);
            // If no racers module is found, the early return leaves RacerGenerated unsubscribed,
            // so racer generation creates no handlers.
            if (!_raceMode.TryGetFirstModuleOfType(out _racersManagementModule))
            {
                IDrasarioLogger.LogError<RacingTags.VibrationTag>(" Couldn't find RacerManagementModule in current GameMode. Can't use CarVibrationGameModeModule.");
                return;
            }
            _racersManagementModule.RacerGenerated += OnRacerGenerated;
        }

        /// <summary>
        /// Adds at most one controller per vehicle game object. It returns early if the object
        /// already has a controller or if the actor has no input controller module.
        /// </summary>
        public virtual void CreatePlayerVibrationHandler(IRacer racer)
        {
            IVehicleActor va = racer.VehicleActor;
            int actorID = va.ActorId;
            GameObject actorGO = va.gameObject;
            CarVibrationController controller;
            if (actorGO.TryGetComponent(out controller))
            {
                return;
            }
            if (va.VehicleInputControllerActorModule == null)
                return;

            controller = actorGO.AddComponent<CarVibrationController>();
            // By default the first device of any type on the player input is used. In a race that
            // is not local multiplayer, with a gamepad as the input manager's main device, the
            // player input's first gamepad is picked instead, so the pad vibrates even if another
            // device is listed first.
            InputDevice relatedDevice = va.VehicleInputControllerActorModule.PlayerInput.GetDevice<InputDevice>();
            if (GameMode is RaceMode raceMode)
            {
                if (!raceMode.RaceModeData.IsLocalMultiplayer() && InputManager.Instance.MainDevice is Gamepad)
                {
                    relatedDevice = va.VehicleInputControllerActorModule.PlayerInput.GetDevice<Gamepad>();
                }
            }

            // This is set before Initialize, and this module always permits vibration without
            // checking any user setting.
            controller.IsVibrationAllowedBySettings = true;

            controller.Initialize(racer, relatedDevice, _raceMode, _vibrationsParameters);
            // TryAdd keeps the first controller for an actor id and ignores later ones.
            _vibrationHandlers.TryAdd(actorID, controller);
        }

        /// <summary>
        /// Called by the pause manager after the registration in Initialize. It returns early once
        /// Delete has cleared the dictionary. Unity's null test then skips destroyed controllers.
        /// </summary>
        public void OnGamePaused()
        {
            if (_vibrationHandlers == null)
            {
                return;
            }
            foreach (var controller in _vibrationHandlers)
            {
                CarVibrationController vibrationController = controller.Value;
                if (vibrationController != null)
                {
                    vibrationController.PauseVibrations();
                }
            }
        }

        /// <summary>
        /// Mirrors OnGamePaused, resuming each live controller.
        /// </summary>
        public void OnGameResumed()
        {
            if (_vibrationHandlers == null)
            {
                return;
            }
            foreach (var controller in _vibrationHandlers)
            {
                CarVibrationController vibrationController = controller.Value;
                if (vibrationController != null)
                {
                    vibrationController.ResumeVibrations();
                }
            }
        }

        /// <summary>
        /// Runs base initialization, then registers for pause callbacks and loads every configured
        /// vibration clip.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
            LoadVibrationFiles();
        }

        /// <summary>
        /// Covers each parameter group. Array and single CarVibrationParameters entries are
        /// unwrapped to their VibrationData, while the shifting and race-start fields are already
        /// VibrationData.
        /// </summary>
        void LoadVibrationFiles()
        {
            LoadDataFile(_vibrationsParameters.CollisionImpactRoad);
            LoadDataFile(_vibrationsParameters.CollisionImpactCar);
            LoadDataFile(_vibrationsParameters.CollisionSlideCar);
            LoadDataFile(_vibrationsParameters.CollisionSlideRoad);
            LoadDataFile(_vibrationsParameters.JumpLanding);
            LoadDataFile(_vibrationsParameters.Rolling);
            LoadDataFile(_vibrationsParameters.RollingRoadSide);
            LoadDataFile(_vibrationsParameters.ShiftingDownAuto);
            LoadDataFile(_vibrationsParameters.ShiftingUpAuto);
            LoadDataFile(_vibrationsParameters.ShiftingDownManual);
            LoadDataFile(_vibrationsParameters.ShiftingUpManual);
            LoadDataFile(_vibrationsParameters.HandBrakeActive);
            LoadDataFile(_vibrationsParameters.Drifting);
            LoadDataFile(_vibrationsParameters.RaceStartCount);
            LoadDataFile(_vibrationsParameters.RaceStartGo);
        }

        /// <summary>
        /// Overloads resolve by static type. Null arrays, null entries and null data are all
        /// skipped, so empty inspector slots load nothing and raise no error.
        /// </summary>
        void LoadDataFile(CarVibrationParameters[] parametersArray)
        {
            if (parametersArray != null)
            {
                for (int i = 0, length = parametersArray.Length; i < length; i++)
                {
                    LoadDataFile(parametersArray[i]);
                }
            }
        }

        void LoadDataFile(CarVibrationParameters parameters)
        {
            if (parameters != null)
            {
                LoadDataFile(parameters.VibrationData);
            }
        }

        void LoadDataFile(VibrationData data)
        {
            if (data != null)
            {
                data.Load();
            }
        }

        /// <summary>
        /// Handler for RacersManagementModule.RacerGenerated, subscribed in OnGameModePreStart.
        /// </summary>
        void OnRacerGenerated(IRacer racer)
        {
            CreatePlayerVibrationHandler(racer);
        }
    }
}
