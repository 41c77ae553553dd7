/*
 * Shows a single vehicle actor on a stand by having the scene's main vehicle factory build it
 * asynchronously, then parenting it under a spawn point. DisplayCar first hides any current car.
 * It then registers a build request, creates the async operation and records it as the one pending
 * operation before executing it. When an operation finishes, its actor is shown only if it is
 * still the pending one; otherwise the actor is handed back to the factory. HideCar runs on
 * disable and destroy; it clears the pending operation and deactivates the shown actor.
 */
using System;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Vehicle
{
    public class CarStand : MonoBehaviour, ICarStand
    {
        [SerializeField] 
        private Transform _spawnPoint;

        [SerializeField] 
        private GameObject _actorPrefab;
        
        private VehicleActor _actor;
        private IAsyncOperation _pendingOperation;
        /// <summary>
        /// Backing delegate for NewVehicleDisplayedEvent; it is invoked with the actor once that
        /// actor is placed on the stand.
        /// </summary>
        private Action<VehicleActor> _newVehicleDisplayedEvent;
        
        /// <summary>
        /// Resolved through the scene singleton each time it is used. It is null when that instance
        /// is not a VehicleActorFactoryManager, and MainFactory is then null too.
        /// </summary>
        private VehicleActorFactoryManager FactoryManager => BaseSceneSingleton<IActorFactoriesManager, SingletonNotAutoCreatable>.Instance as VehicleActorFactoryManager;
        private VehicleActorFactory MainFactory => FactoryManager != null ? FactoryManager.GetMainVehicleFactory() : null;

        public event Action<VehicleActor> NewVehicleDisplayedEvent
        {
            add
            {
                // Removing before adding means subscribing the same handler twice leaves it
                // registered once, so it fires once per displayed car.
                _newVehicleDisplayedEvent -= value;
                _newVehicleDisplayedEvent += value;
            }
            remove => _newVehicleDisplayedEvent -= value;
        }
        
        protected void OnDisable()
        {
            HideCar();
        }

        /// <summary>
        /// Display a car on the stand
        /// </summary>
        /// <param name="vehicleSaveData"></param>
        public void DisplayCar(VehicleSaveData vehicleSaveData)
        {
            HideCar();
            
            var buildRequest = CreateBuildRequest(vehicleSaveData, null);
            if (!MainFactory.TryAddBuildRequest(buildRequest))
            {
                Logger.LogError(GetType().Name, "Error while creating the build request");
                return;
            }
            
            var createOperation = MainFactory.CreateActorAsyncOperation(buildRequest.Id);
            if (createOperation != null)
            {
                createOperation.Done += OnCreateActorAsyncOperationDone;
                // Stored before Execute so that the pending check still matches if the Done event
                // fires during Execute itself.
                _pendingOperation = createOperation;
                createOperation.Execute();
            }
            else
            {
                Logger.LogError(GetType().Name, "Error while creating the operation");
            }
        }

        public void HideCar()
        {
            // Clearing this makes any build still running count as superseded. Its actor is
            // deactivated when it finishes instead of being shown.
            _pendingOperation = null;
            if (_actor != null)
            {
                MainFactory?.DeactivateVehicleActor(_actor);
                _actor = null;
            }
        }
        
        protected void OnDestroy()
        {
            HideCar();
            _actor = null;
            _spawnPoint = null;
            _actorPrefab = null;
        }

        private void OnCreateActorAsyncOperationDone(IAsyncOperation operation)
        {
            // Detached first, so each operation calls this handler at most once through this
            // subscription.
            operation.Done -= OnCreateActorAsyncOperationDone;

            VehicleActorCreationAsyncOperation createOperation = operation as VehicleActorCreationAsyncOperation;

            // A build that was superseded or hidden before finishing is released instead of shown.
            if (operation != _pendingOperation)
            {
                if (createOperation?.VehicleActor != null)
                {
                    MainFactory?.DeactivateVehicleActor(createOperation.VehicleActor);
                }
                return;
            }
            _pendingOperation = null;

            _actor = createOperation.VehicleActor;
            _actor.SetPersistentMode();

            // Dynamics are switched off so the displayed car does not move under physics while on
            // the stand.
            _actor.DynamicsModule.Dynamics.enabled = false;
            Transform vehicleTransform = _actor.transform;
            // With worldPositionStays false, the local values are kept as-is; the next two lines
            // reset them so the car sits exactly on the spawn point.
            vehicleTransform.SetParent(_spawnPoint, false);
            vehicleTransform.localPosition = Vector3.zero;
            vehicleTransform.localRotation = Quaternion.identity;
            
            // The event fires only when Utils.IsActionValid accepts the delegate.
            if (Utils.IsActionValid(ref _newVehicleDisplayedEvent))
            {
                _newVehicleDisplayedEvent.Invoke(_actor);
            }
        }
        
        private VehicleActorBuildRequest CreateBuildRequest(VehicleSaveData vehicleSaveData)
        {
            // Builds a profile in Normal dynamics mode and forwards it to the two-argument
            // overload.
            var dynamicsProfile = new VehicleDynamicsProfile(
                VehiclePhysicsDescription.DynamicsMode.Normal,
                false,
                false,
                true,
                false);

            return CreateBuildRequest(vehicleSaveData, dynamicsProfile);
        }

        private VehicleActorBuildRequest CreateBuildRequest(VehicleSaveData vehicleSaveData, VehicleDynamicsProfile vehicleDynamicsProfile)
        {
            // The actor is placed at the spawn point's world position and Euler rotation, with the
            // spawn point and the given dynamics profile passed along. Network initialization uses
            // the INVALID value.
            var buildParameters = new VehicleActorBuildParameters(_actorPrefab,
                vehicleSaveData,
                "Showroom Car",
                _spawnPoint.position,
                _spawnPoint.rotation.eulerAngles,
                false,
                _spawnPoint,
                new VehicleActorDynamicsModule.DynamicsInitializationParameters(vehicleDynamicsProfile),
                IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID,
                null);

            return MainFactory.CreateBuildRequest<VehicleActorBuildRequest>(buildParameters);
        }
    }
}
