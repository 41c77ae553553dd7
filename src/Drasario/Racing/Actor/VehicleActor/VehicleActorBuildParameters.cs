/*
 * Holds the inputs for building one vehicle actor: the prefab, the save data, optional racer data,
 * the spawn pose and parent, the per-module initialization parameters and an optional extra
 * payload. Three constructors fill the same fields, and all of them build the display name as
 * "label (save data)". Values are read-only after construction, except the extra payload, which
 * SetAdditionalData can replace. Delete releases most references, Clone makes a copy for another
 * build, and the instantiation event lets the builder tell subscribers when the prefab is
 * instantiated.
 */
using System;
using Drasario.Game.Actor;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Inputs for one vehicle build. Name is derived as "nickname (save data)" so instances are
    /// tellable apart in the hierarchy.
    /// </summary>
    public class VehicleActorBuildParameters : IVehicleActorBuildParameters
    {
        private GameObject _prefab;
        private IRacerData _racerData;

        private VehicleSaveData _vehicleSaveData;

        /// <summary>
        /// Every constructor overwrites this, so the empty default is never observed through Name.
        /// </summary>
        private string _name = string.Empty;

        private Vector3 _spawnPosition = Vector3.zero;
        private Vector3 _spawnEulerAngles = Vector3.zero;
        /// <summary>
        /// Only the spawn-transform constructor relies on this default of true; the other two set
        /// it from their argument.
        /// </summary>
        private bool _useFrontPosition = true;
        
        private Transform _parentTransform;
        private bool _destroyMergedMeshes;

        /// <summary>
        /// This is the only reference Clone copies in depth; a null value stays null there through
        /// the conditional call.
        /// </summary>
        private IVehicleActorDynamicsModule.IDynamicsInitializationParameters _dynamicsInitializationParameters;
        private IVehicleActorNetworkModule.NetworkInitializationParameters _networkInitializationParameters;
        private VehicleInputControllerActorModuleParameters _vehicleInputControllerActorModuleParameters;
        private object _additionalData;
        
        
        public VehicleActorBuildParameters(GameObject prefab, IRacerData racerData, Vector3 spawnPosition, Vector3 spawnEulerAngles, bool useFrontPosition,
            Transform parentTransform, IVehicleActorDynamicsModule.IDynamicsInitializationParameters dynamicsInitializationParameters, IVehicleActorNetworkModule.NetworkInitializationParameters networkInitializationParameters, VehicleInputControllerActorModuleParameters vehicleInputControllerActorModuleParameters,
            bool destroyMergedMeshes = true,
            object additionalData = null)
        {
            _prefab = prefab;
            
            _racerData = racerData;
            // racerData must be non-null; its nickname and save data feed the name.
            _vehicleSaveData = racerData.VehicleSaveData;
            // The save data is formatted through its string conversion, so a nickname "Ace" gives
            // "Ace (" + that text + ")".
            _name = $"{racerData.Nickname} ({racerData.VehicleSaveData})";
            
            _parentTransform = parentTransform;
            _spawnPosition = spawnPosition;
            _spawnEulerAngles = spawnEulerAngles;
            _useFrontPosition = useFrontPosition;
            
            _dynamicsInitializationParameters = dynamicsInitializationParameters;
            _destroyMergedMeshes = destroyMergedMeshes;
            
            _networkInitializationParameters = networkInitializationParameters;
            _vehicleInputControllerActorModuleParameters = vehicleInputControllerActorModuleParameters;
            
            _additionalData = additionalData;
        }

        public VehicleActorBuildParameters(GameObject prefab, VehicleSaveData vehicleSaveData, string name, Vector3 spawnPosition, Vector3 spawnEulerAngles, bool useFrontPosition,
            Transform parentTransform, IVehicleActorDynamicsModule.IDynamicsInitializationParameters dynamicsInitializationParameters, IVehicleActorNetworkModule.NetworkInitializationParameters networkInitializationParameters, VehicleInputControllerActorModuleParameters vehicleInputControllerActorModuleParameters,
            bool destroyMergedMeshes = true,
            object additionalData = null)
        {
            _prefab = prefab;
            
            // No racer data; the name is built from the given name and save data.
            _racerData = null;
            _vehicleSaveData = vehicleSaveData;
            // The name is built from its own argument and the save data, which is why Clone has to
            // patch the name afterwards.
            _name = $"{name} ({vehicleSaveData})";
            
            _parentTransform = parentTransform;
            _spawnPosition = spawnPosition;
            _spawnEulerAngles = spawnEulerAngles;
            _useFrontPosition = useFrontPosition;
            
            _dynamicsInitializationParameters = dynamicsInitializationParameters;
            _destroyMergedMeshes = destroyMergedMeshes;
            
            _networkInitializationParameters = networkInitializationParameters;
            _vehicleInputControllerActorModuleParameters = vehicleInputControllerActorModuleParameters;
            
            _additionalData = additionalData;
        }

        /// <summary>
        /// Spawns as a child of spawnTransform at its world pose; useFrontPosition keeps its
        /// default true and racer data stays null.
        /// </summary>
        public VehicleActorBuildParameters(GameObject prefab, VehicleSaveData vehicleSaveData, string name, Transform spawnTransform,
            IVehicleActorDynamicsModule.IDynamicsInitializationParameters dynamicsInitializationParameters, IVehicleActorNetworkModule.NetworkInitializationParameters networkInitializationParameters, VehicleInputControllerActorModuleParameters vehicleInputControllerActorModuleParameters,
            bool destroyMergedMeshes = true,
            object additionalData = null)
        {
            _prefab = prefab;

            _vehicleSaveData = vehicleSaveData;
            _name = $"{name} ({vehicleSaveData})";

            // The spawn transform is both parent and pose source, so the actor starts at the
            // parent's origin.
            _parentTransform = spawnTransform;
            // Position and rotation are captured once, as world values, so moving spawnTransform
            // after construction does not move the spawn point.
            _spawnPosition = spawnTransform.position;
            _spawnEulerAngles = spawnTransform.eulerAngles;

            _dynamicsInitializationParameters = dynamicsInitializationParameters;
            _destroyMergedMeshes = destroyMergedMeshes;

            _networkInitializationParameters = networkInitializationParameters;
            _vehicleInputControllerActorModuleParameters = vehicleInputControllerActorModuleParameters;

            _additionalData = additionalData;
        }

        /// <summary>
        /// None of these properties has a setter; only AdditionalData can change after
        /// construction, through SetAdditionalData.
        /// </summary>
        public GameObject Prefab => _prefab;
        public IRacerData RacerData => _racerData;
        public override VehicleSaveData VehicleSaveData => _vehicleSaveData;
        public string Name => _name;
        
        public Transform ParentTransform => _parentTransform;
        public Vector3 SpawnPosition => _spawnPosition;
        public Vector3 SpawnEulerAngles => _spawnEulerAngles;
        public bool UseFrontPosition => _useFrontPosition;
        
        public bool DestroyMergedMeshes => _destroyMergedMeshes;
        public IVehicleActorDynamicsModule.IDynamicsInitializationParameters DynamicsInitializationParameters =>
            _dynamicsInitializationParameters;

        public IVehicleActorNetworkModule.NetworkInitializationParameters NetworkInitializationParameters =>
            _networkInitializationParameters;

        public VehicleInputControllerActorModuleParameters VehicleInputControllerActorModuleParameters =>
            _vehicleInputControllerActorModuleParameters;

        public object AdditionalData => _additionalData;

        /// <summary>
        /// The name, spawn pose, front-position flag and merged-mesh flag are not cleared and
        /// remain readable after Delete.
        /// </summary>
        public override void Delete()
        {
            _prefab = null;
            _racerData = null;
            _vehicleSaveData = null;
            _parentTransform = null;
            _dynamicsInitializationParameters = null;
            // Instantiated subscribers are dropped here, though network and input parameters are
            // kept.
            _vehicleActorInstantiatedEvent = null;
            _additionalData = null;
        }

        /// <summary>
        /// Only dynamics parameters are deep-copied; other references are shared, and additional
        /// data and event subscribers are not carried over.
        /// </summary>
        public override IVehicleActorBuildParameters Clone()
        {
            // The copy is made once and handed to whichever constructor the branch below picks, so
            // the clone never shares the dynamics parameters object with the original.
            var dynamicsInitializationParametersClone =
                _dynamicsInitializationParameters?.Clone();
            
            // The branch depends on whether racer data exists. Instances built by either save-data
            // constructor take this path, and their parent and captured pose carry over as plain
            // values.
            if (_racerData == null)
            {
                var clone = new VehicleActorBuildParameters(_prefab, _vehicleSaveData, _name, _spawnPosition, _spawnEulerAngles, _useFrontPosition,
                    _parentTransform, dynamicsInitializationParametersClone, _networkInitializationParameters, _vehicleInputControllerActorModuleParameters,
                    _destroyMergedMeshes);
                // Passing _name into the constructor wraps it a second time: "Car (S)" would
                // become "Car (S) (S)". This assignment restores the original "Car (S)".
                clone._name = _name;
                return clone;
            }
            
            // Here the name is rebuilt from the racer data's current nickname and save data. If
            // the nickname has changed since construction, the clone's name differs from the
            // original's.
            return new VehicleActorBuildParameters(_prefab, _racerData, _spawnPosition, _spawnEulerAngles, _useFrontPosition,
                _parentTransform, dynamicsInitializationParametersClone, _networkInitializationParameters, _vehicleInputControllerActorModuleParameters,
                _destroyMergedMeshes);
        }

        public event Action<VehicleActor> VehicleActorInstantiated
        {
            add
            {
                // Remove-then-add keeps each handler registered at most once.
                _vehicleActorInstantiatedEvent -= value;
                _vehicleActorInstantiatedEvent += value;
            }
            remove => _vehicleActorInstantiatedEvent -= value;
        }
        
        /// <summary>
        /// Backing store for VehicleActorInstantiated. Delete sets it to null, and Clone does not
        /// copy it, so each copy needs its own subscribers.
        /// </summary>
        private Action<VehicleActor> _vehicleActorInstantiatedEvent;
        
        /// <summary>
        /// Raised by the builder right after the prefab is instantiated and initialized, before
        /// modules exist.
        /// </summary>
        public void FireVehicleActorPrefabInstantiatedEvent(VehicleActor vehicleActor) =>
            _vehicleActorInstantiatedEvent?.Invoke(vehicleActor);

        /// <summary>
        /// Lets a payload be attached after construction, for example to a clone, because Clone
        /// does not carry AdditionalData over.
        /// </summary>
        public void SetAdditionalData(object additionalData)
        {
            _additionalData = additionalData;
        }

    }
}
