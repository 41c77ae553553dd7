/*
 * Adds AR labels over the other racers' vehicles, attached to the race HUD of the racer that owns
 * this module's vehicle. The constructor starts loading one addressable prefab per enabled display
 * flag, with both loaders sharing one completion handler. Once every prefab needed for the enabled
 * flags is loaded, Initialize hooks into the current RaceMode, but only if it has a RaceARModule.
 * When the race starts, or immediately if it already has, one label is spawned per opposing racer.
 * Delete detaches every subscription this module made.
 */
using System;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Actor;
using Drasario.Game.Camera;
using Drasario.Game.UI.ARSystem;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.UI.ARSystem;
using Drasario.GCU3.Game;
using UnityEngine;
using UnityEngine.InputSystem.HID;
using UnityEngine.UIElements;

namespace Drasario.GCU3.Race
{
    using RaceMode = Drasario.Racing.Game.RaceMode;
    public sealed class OpponentRacerARActorModule : IActorModule, IDeletable
    {
        #region Private Constants
        /// <summary>
        /// Group name under which every label is registered in the AR overlay.
        /// </summary>
        private const string OPPONENT_RACER_GROUP_NAME = "OpponentRacerAR";
        #endregion

        #region Private Fields
        private VehicleActor _vehicleActor;
        private OpponentRacerARActorModuleParameters _parameters;

        private AddressableLoader<GameObject> _opponentAIRacerARGameObjectPrefabLoader;
        private AddressableLoader<GameObject> _opponentPlayerRacerARGameObjectPrefabLoader;

        private RaceMode _raceMode;
        #endregion

        #region Constructor
        public OpponentRacerARActorModule(VehicleActor vehicleActor, OpponentRacerARActorModuleParameters parameters)
        {
            _vehicleActor = vehicleActor;
            _parameters = parameters;

            // A loader exists only for enabled flags; the other loader field stays null, which
            // IsARPrefabLoadedForDisplayMode and Delete account for.
            if (_parameters.DisplayMode.HasFlag(OpponentRacerARActorModuleParameters.ARDisplayMode.DisplayAI))
            {
                _opponentAIRacerARGameObjectPrefabLoader = new AddressableLoader<GameObject>(parameters.OpponentIARacerARPrefab.RuntimeKey);
                _opponentAIRacerARGameObjectPrefabLoader.AssetLoaded += OnOpponentRacerARGameObjectPrefabLoaded;
                _opponentAIRacerARGameObjectPrefabLoader.TryLoadAsset();
            }

            if (_parameters.DisplayMode.HasFlag(OpponentRacerARActorModuleParameters.ARDisplayMode.DisplayPlayers))
            {
                _opponentPlayerRacerARGameObjectPrefabLoader = new AddressableLoader<GameObject>(parameters.OpponentPlayerRacerARPrefab.RuntimeKey);
                _opponentPlayerRacerARGameObjectPrefabLoader.AssetLoaded += OnOpponentRacerARGameObjectPrefabLoaded;
                _opponentPlayerRacerARGameObjectPrefabLoader.TryLoadAsset();
            }
        }
        #endregion

        #region IDeletable Methods
        public void Delete()
        {
            _vehicleActor = null;
            _parameters = null;

            if (_opponentPlayerRacerARGameObjectPrefabLoader != null)
            {
                _opponentPlayerRacerARGameObjectPrefabLoader.AssetLoaded -= OnOpponentRacerARGameObjectPrefabLoaded;
                _opponentPlayerRacerARGameObjectPrefabLoader = null;
            }

            if (_opponentAIRacerARGameObjectPrefabLoader != null)
            {
                _opponentAIRacerARGameObjectPrefabLoader.AssetLoaded -= OnOpponentRacerARGameObjectPrefabLoaded;
                _opponentAIRacerARGameObjectPrefabLoader = null;
            }

            // _raceMode is set only if Initialize ran, so this unsubscribe covers a race that had
            // not yet started.
            if (_raceMode != null)
            {
                _raceMode.RaceStarted -= OnRaceModeStarted;
                _raceMode = null;
            }
        }
        #endregion

        #region IActorModule Methods
        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Requires the HUD root to carry a GCU3RaceHudMenu; without it only an error is logged and
        /// no label is created.
        /// </summary>
        public void CreateOpponentRacerARElement(IRacer opponentRacer, Transform parent, GameObject uiPrefab, int playerId = -1)
        {
            if (parent.TryGetComponent<GCU3RaceHudMenu>(out GCU3RaceHudMenu raceHudMenu))
            {
                CreateOpponentRacerARElement(raceHudMenu.ArOverlay, opponentRacer, uiPrefab, playerId);
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"There is no {typeof(GCU3RaceHudMenu)} in {parent.gameObject}.");
            }
        }
        #endregion

        #region Private Methods
        private void Initialize()
        {
            // Only a RaceMode can hold labels; in any other game mode the module does nothing
            // further.
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode is not RaceMode raceMode)
            {
                return;
            }

            _raceMode = raceMode;

            if (!_raceMode.TryGetFirstModuleOfType(out RaceARModule _))
            {
                return;
            }

            _raceMode.RaceStarted += OnRaceModeStarted;

            // Covers prefabs that finish loading after the race began, when RaceStarted has
            // already fired.
            if (_raceMode.IsRaceStarted)
            {
                OnRaceModeStarted();
            }
        }

        private void CreateOpponentRacerARElement(AROverlay arOverlay, IRacer opponentRacer, GameObject uiPrefab, int playerId = -1)
        {
            GameObject spawnedGameObject = UnityEngine.Object.Instantiate(uiPrefab);
            RectTransform template = spawnedGameObject.GetComponent<RectTransform>();

            // Nickname and player-icon components are optional on the prefab; each is filled only
            // when present.
            if (spawnedGameObject.TryGetComponent<ARNickname>(out ARNickname arNickname))
            {
                arNickname.SetNickname(opponentRacer.Data.Nickname);
            }

            if (spawnedGameObject.TryGetComponent<PlayerOpponentRaceARComponent>(out PlayerOpponentRaceARComponent playerofRaceARComponent))
            {
                playerofRaceARComponent.SetPlayerIconActive(playerId);
            }

            // The overlay positions labels through a RectTransform, so a prefab without one is
            // destroyed.
            if (template == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"There is no RectTransform in gameobject {spawnedGameObject}.");
                UnityEngine.Object.Destroy(spawnedGameObject);
                return;
            }

            // Anchors the label to the opponent's vehicle transform with the configured offset; a
            // null result means the overlay rejected it, and the instance is destroyed.
            if (arOverlay.AddARElement(template, opponentRacer.VehicleActor.transform, OPPONENT_RACER_GROUP_NAME, _parameters.ARPositionOffset) == null)
            {
                UnityEngine.Object.Destroy(spawnedGameObject);
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Error while adding AR Element for {_vehicleActor.name}.");
            }
        }

        private void OnRaceModeStarted()
        {
            // Unsubscribes first so labels are built only once, even when this handler is also
            // called directly from Initialize.
            _raceMode.RaceStarted -= OnRaceModeStarted;

            if (!_raceMode.TryGetFirstModuleOfType<IRacersManagementModule>(out IRacersManagementModule racerManagementModule))
            {
                return;
            }

            // Labels go under the HUD of the racer driving this module's vehicle. A null result
            // here would throw at currentRacer below.
            IRacer currentRacer = GetCurrentVehicleActorRacer(racerManagementModule);

            int racerCount = racerManagementModule.RacersCount;

            for (int i = 0; i < racerCount; i++)
            {
                IRacer racer = racerManagementModule.GetRacerAtIndex(i);

                if (racer.VehicleActor != _vehicleActor)
                {
                    // A player-controlled opponent gets the player prefab only when DisplayPlayers
                    // is set. Otherwise it falls through to the AI prefab if DisplayAI is set.
                    if (racer.VehicleActor.IsControlledByPlayer && _parameters.DisplayMode.HasFlag(OpponentRacerARActorModuleParameters.ARDisplayMode.DisplayPlayers))
                    {
                        CreateOpponentRacerARElement(racer, currentRacer.View.RaceUIGameObject.transform, _opponentPlayerRacerARGameObjectPrefabLoader.LoadingHandle.Result, racer.Id);
                    }
                    else if (_parameters.DisplayMode.HasFlag(OpponentRacerARActorModuleParameters.ARDisplayMode.DisplayAI))
                    {
                        CreateOpponentRacerARElement(racer, currentRacer.View.RaceUIGameObject.transform, _opponentAIRacerARGameObjectPrefabLoader.LoadingHandle.Result);
                    }
                }
            }
        }

        /// <summary>
        /// Both loaders call this handler. With both flags enabled, the first completion finds the
        /// other load unfinished and does nothing, so only the second proceeds to Initialize.
        /// </summary>
        private void OnOpponentRacerARGameObjectPrefabLoaded(GameObject obj)
        {
            if (IsARPrefabLoadedForDisplayMode(OpponentRacerARActorModuleParameters.ARDisplayMode.DisplayPlayers, _opponentPlayerRacerARGameObjectPrefabLoader) &&
                IsARPrefabLoadedForDisplayMode(OpponentRacerARActorModuleParameters.ARDisplayMode.DisplayAI, _opponentAIRacerARGameObjectPrefabLoader))
            {
                if (_opponentAIRacerARGameObjectPrefabLoader != null)
                {
                    _opponentAIRacerARGameObjectPrefabLoader.AssetLoaded -= OnOpponentRacerARGameObjectPrefabLoaded;
                }

                if (_opponentPlayerRacerARGameObjectPrefabLoader != null)
                {
                    _opponentPlayerRacerARGameObjectPrefabLoader.AssetLoaded -= OnOpponentRacerARGameObjectPrefabLoaded;
                }

                Initialize();
            }
        }

        /// <summary>
        /// A mode that is not enabled counts as loaded, so it never blocks Initialize.
        /// </summary>
        private bool IsARPrefabLoadedForDisplayMode(OpponentRacerARActorModuleParameters.ARDisplayMode displayMode, AddressableLoader<GameObject> addressableLoader)
        {
            if (_parameters.DisplayMode.HasFlag(displayMode))
            {
                return addressableLoader != null && addressableLoader.LoadingHandle.IsDone;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Linear scan by vehicle identity; returns null when no racer drives this module's
        /// vehicle.
        /// </summary>
        private IRacer GetCurrentVehicleActorRacer(IRacersManagementModule racerManagementModule)
        {
            int racersCount = racerManagementModule.RacersCount;

            for (int i = 0; i < racersCount; i++)
            {
                IRacer racer = racerManagementModule.GetRacerAtIndex(i);

                if (racer.VehicleActor == _vehicleActor)
                {
                    return racer;
                }
            }

            return null;
        }
        #endregion
    }
}
