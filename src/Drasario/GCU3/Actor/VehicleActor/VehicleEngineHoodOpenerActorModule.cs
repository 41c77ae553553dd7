/*
 * Opens and closes a vehicle's engine hood through the PartOpener on the vehicle's game object.
 * The constructor initializes that opener, either at once or when the actor finishes initializing.
 * It then picks hood settings from a car linker asset by the vehicle model's id: the rear hood
 * when the engine is at the rear, otherwise the front hood. OpenEngineHood and CloseEngineHood do
 * nothing without settings. On first use they look up the opener trigger whose part transform is
 * the hood named in those settings.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Vehicles.PartsOpener;
using Drasario.Racing.Catalogs;
using UnityEngine;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Actor.VehicleActor
{
    public sealed class VehicleEngineHoodOpenerActorModule : Drasario.Game.Actor.IActorModule, Drasario.Common.IDeletable
    {
        private const string FRONT_HOOD_TRANSFORM_NAME = "H_FrontHood";
        private const string REAR_HOOD_TRANSFORM_NAME = "H_RearHood";
        
        private Drasario.Racing.Actor.VehicleActor.VehicleActor _vehicleActor;

        private PartOpener _partOpener;
        private PartOpenerSettings _partOpenerSettings;
        private PartOpenerTrigger _partOppenerTrigger;
        private Transform _partTransform;
        
        public VehicleEngineHoodOpenerActorModule(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;

            _vehicleActor.gameObject.TryGetComponent<PartOpener>(out _partOpener);

            if (_vehicleActor.IsInitialized)
            {
                _partOpener.Initialize();
            }
            else
            {
                // If the actor has not finished initializing, the opener's initialization waits
                // for that event.
                _vehicleActor.InitializationCompleted += OnVehicleActorInitialized;
            }
            
            var carPartOpenerLinker = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<GCU3PartOpenerCarLinker>();
            carPartOpenerLinker.TryGetCarPartOpenerFromId(_vehicleActor.VehicleModel.UniqueId, out var carPartOpenerParameter);

            // Without a linker entry the settings stay null, which turns both hood methods into
            // no-ops.
            if (carPartOpenerParameter == null)
            {
                return;
            }

            // Any engine location other than Rear uses the front hood.
            if (_vehicleActor.VehicleModel.VehicleDescription.Gameplay.EngineLocation == EngineLocation.Rear)
            {
                carPartOpenerParameter.TryGetSettingsForTransformName(REAR_HOOD_TRANSFORM_NAME, out _partOpenerSettings );
            }
            else
            {
                carPartOpenerParameter.TryGetSettingsForTransformName(FRONT_HOOD_TRANSFORM_NAME, out _partOpenerSettings);
            }
        }

        private void OnVehicleActorInitialized()
        {
            _partOpener.Initialize();
        }

        /// <summary>
        /// Releases the references held by this module.
        /// </summary>
        public void Delete()
        {
            _partOpener = null;
            _vehicleActor = null;
            _partOpenerSettings = null;
            _partTransform = null;
            _partOppenerTrigger = null;
        }

        public void OpenEngineHood()
        {
            if (_partOpenerSettings == null)
            {
                return;
            }

            InitializeIfNull();
            // Also returns when no trigger matched the hood, or when the hood is already open.
            if (_partOppenerTrigger == null || _partOppenerTrigger.PartOpenerCommand.PartState == PartState.Opened)
            {
                return;
            }

            // Stops the opener's running coroutines, then simulates a handle touch and the release
            // check to start the opening.
            _partOpener.StopAllCoroutines();
            
            _partOppenerTrigger.HandleTouched(true);
            _partOppenerTrigger.CheckForHandleReleased();
        }

        public void CloseEngineHood()
        {
            if (_partOpenerSettings == null)
            {
                return;
            }

            InitializeIfNull();
            if (_partOppenerTrigger == null || _partOppenerTrigger.PartOpenerCommand.PartState == PartState.Closed)
            {
                return;
            }
            // Closes every part through the opener, not only the hood.
            _partOpener.CloseAllParts();
        }

        private void InitializeIfNull()
        {
            // The trigger is cached after the first match; if nothing matched, the search runs
            // again on the next call.
            if (_partOppenerTrigger != null)
            {
                return;
            }

            // The transform lookup by the settings' name is done once and then cached.
            if (_partTransform is null)
            {
                _partTransform = _vehicleActor.transform.FindChildRecursively(_partOpenerSettings.PartTransformName);
            }

            foreach (var trigger in _partOpener.Triggers)
            {
                if(trigger.PartOpenerCommand.PartTransform == _partTransform)
                {
                    _partOppenerTrigger = trigger;
                    break;
                }
            }
        }

        #region IActorModule Methods
        /// <summary>
        /// The lifecycle hooks are empty; the module works only through its public hood methods.
        /// </summary>
        public void Activate() {}

        public void Deactivate() {}

        public void OnModuleAdded(Drasario.Game.Actor.IActorModule addedModule) {}

        public void OnModuleAttached() {}

        public void OnModuleDetached() {}

        public void OnModuleRemoved(Drasario.Game.Actor.IActorModule removedModule) {}
        #endregion
    }
}
