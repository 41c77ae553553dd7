/*
 * Actor module that loads an interior-view prefab through an AddressableLoader, parents an
 * instance of it under a named child of the vehicle, and routes interior viewing requests to the
 * VehicleInteriorViewAccessor on that instance. Initialize only starts the load; the module counts
 * as initialized, and raises OnInitialization, once the load callback has found and initialized
 * the accessor. Until then Activate and Deactivate do nothing and TryStartViewingInterior returns
 * false. Delete destroys the instance and detaches the load handler. The parameters asset supplies
 * the addressable reference, the parent name, and the door and handle settings, and the whole
 * asset is passed to the accessor.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Catalogs;
using Drasario.Game.Actor;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    public sealed class VehicleInteriorViewActorModule : IActorModule,IDeletable, IInitializationActorModule
    {
        public VehicleInteriorViewAccessor VehicleInteriorViewAccessor => _vehicleInteriorViewAccessor;
        public bool IsInitialized => _isInitialized;

        public event Action OnInitialization
        {
            // Removing before adding keeps any one delegate registered at most once, however often
            // it is added. Handlers added after initialization has already fired are not called
            // for it, so callers should check IsInitialized too.
            add
            {
                _onInitializationEvent -= value;
                _onInitializationEvent += value;
            }
            remove => _onInitializationEvent -= value;
        }

        private VehicleInteriorViewActorModuleParameters _parameters;
        private VehicleActor _vehicleActor;
        private AddressableLoader<GameObject> _addressableLoader;
        private VehicleInteriorViewAccessor _vehicleInteriorViewAccessor;
        private bool _isInitialized;

        private Action _onInitializationEvent;

        public VehicleInteriorViewActorModule(VehicleActor vehicleActor, VehicleInteriorViewActorModuleParameters parameters)
        {
            _vehicleActor = vehicleActor;
            _parameters = parameters;
        }

        public void Delete()
        {
            _vehicleActor = null;
            _parameters = null;
            _onInitializationEvent = null;
            
            // The instance belongs to this module and is destroyed here; the check covers a load
            // that never finished or a failed component lookup.
            if (_vehicleInteriorViewAccessor != null && _vehicleInteriorViewAccessor.gameObject != null)
            {
                UnityEngine.Object.Destroy(_vehicleInteriorViewAccessor.gameObject);
            }

            if (_addressableLoader != null)
            {
                // Unhooking the handler means a load that finishes after Delete does not
                // instantiate anything.
                _addressableLoader.AssetLoaded -= OnVehicleInteriorViewAccessorAssetLoaded;
                _addressableLoader = null;
            }
            
            _vehicleInteriorViewAccessor = null;
        }

        public void Initialize()
        {
            // The addressable's RuntimeKey is cast to string, so the reference must carry a string
            // key.
            _addressableLoader = new AddressableLoader<GameObject>((string)_parameters.VehicleInteriorViewAccessorAR.RuntimeKey);
            _addressableLoader.AssetLoaded += OnVehicleInteriorViewAccessorAssetLoaded;
            _addressableLoader.TryLoadAsset();
        }

        public void Activate()
        {
            _vehicleInteriorViewAccessor?.Activate();
        }
        
        public void Deactivate()
        {
            _vehicleInteriorViewAccessor?.Deactivate();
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
        
        /// <summary>
        /// The interior view opens only once the accessor exists and reports the camera inside its
        /// trigger zone; otherwise nothing changes and false is returned.
        /// </summary>
        public bool TryStartViewingInterior()
        {
            if (!CanInteract())
            {
                return false;
            }
            
            _vehicleInteriorViewAccessor.ActivateInteriorView();
            return true;
        }
        
        public void StopViewingInterior()
        {
            _vehicleInteriorViewAccessor.DeactivateInteriorView();
        }
        
        private bool CanInteract()
        {
            if (_vehicleInteriorViewAccessor == null)
            {
                return false;
            }
            
            if (_vehicleInteriorViewAccessor.IsCameraInTriggerARZone())
            {
                return true;
            }

            return false;
        }
        
        private Transform FindVehicleViewAccessorTransform()
        {
            // The lookup by name searches all descendants. When nothing matches, an error is
            // logged and the vehicle's root transform is used as the parent instead.
            Transform hotSpotTransform = _vehicleActor.transform.FindChildRecursively(_parameters.VehicleInteriorViewParentTransformName);
            if (hotSpotTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name,
                    $"Could not retrieve hotspot of name {_parameters.VehicleInteriorViewParentTransformName} for vehicle {_vehicleActor}.");
                return _vehicleActor.transform;
            }

            return hotSpotTransform;
        }
        
        private void OnVehicleInteriorViewAccessorAssetLoaded(GameObject loadedPrefab)
        {
            // The handler unsubscribes first so that it runs only once per load.
            _addressableLoader.AssetLoaded -= OnVehicleInteriorViewAccessorAssetLoaded;

            GameObject viewAccessorObject = UnityEngine.Object.Instantiate(loadedPrefab, FindVehicleViewAccessorTransform());
            _vehicleInteriorViewAccessor = viewAccessorObject.GetComponent<VehicleInteriorViewAccessor>();

            // Without the component, the instance is destroyed and the module never becomes
            // initialized.
            if (_vehicleInteriorViewAccessor == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name,
                    $"No component of type {typeof(VehicleInteriorViewAccessor)} found on {viewAccessorObject}. Destroying the object.");
                UnityEngine.Object.Destroy(viewAccessorObject);
                return;
            }

            _vehicleInteriorViewAccessor.Initialize(_vehicleActor, _parameters);

            // The flag is set before the event fires, so handlers already see IsInitialized as
            // true.
            _isInitialized = true;
            if (_onInitializationEvent != null)
            {
                _onInitializationEvent.Invoke();
            }
        }
    }

    [UseVisualElements]
    public sealed class VehicleInteriorViewActorModuleParameters : ScriptableObject
    {
        public AddressableReference VehicleInteriorViewAccessorAR => _vehicleInteriorViewAccessorAR;
        public string VehicleInteriorViewParentTransformName => _vehicleInteriorViewParentTransformName;
        public Vector3 HandlePullDirection => _handlePullDirection;
        public string LeftDoorTransformName => _leftDoorTransformName;
        public string RightDoorTransformName => _RightDoorTransformName;

        [SerializeField] private AddressableReference _vehicleInteriorViewAccessorAR = AddressableReference.Default;
        /// <summary>
        /// Default name of the child transform the instance is parented under;
        /// FindVehicleViewAccessorTransform searches the vehicle's hierarchy for it by name.
        /// </summary>
        [SerializeField] private string _vehicleInteriorViewParentTransformName = "H_Cam_CockpitFar";
        [SerializeField] private string _leftDoorTransformName = "H_DoorL";
        [SerializeField] private string _RightDoorTransformName = "H_DoorR";
        [SerializeField, Tooltip("Pull direction we have to pull towards to open the part. This is local to that object's transform.")]
        private Vector3 _handlePullDirection = Vector3.right;
    }
}
