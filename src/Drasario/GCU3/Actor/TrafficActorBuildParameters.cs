/*
 * Carries everything needed to spawn one traffic vehicle: prefab, save data, car type, display
 * name, spawn pose, parent transform and two flags. It also offers a deduplicated event for
 * announcing the spawned actor. Values are set only by the constructors and read through getters;
 * Delete clears the references, and Clone copies the values but not the subscribers.
 */
using Drasario.Common;
using System;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;
using Drasario.GCU3.Traffic;

namespace Drasario.GCU3.Actor
{
    public sealed class TrafficActorBuildParameters : IDeletable
    {
        public GameObject Prefab { get { return _prefab; } }

        public VehicleSaveData VehicleSaveData { get { return _vehicleSaveData; } }

        public string Name { get { return _name; } }

        public Transform ParentTransform { get { return _parentTransform; } }

        public Vector3 SpawnPosition { get { return _spawnPosition; } }

        public Vector3 SpawnEulerAngles { get { return _spawnEulerAngles; } }

        public bool UseFrontPosition { get { return _useFrontPosition; } }

        public bool DestroyMergedMeshes { get { return _destroyMergedMeshes; } }

        public TrafficCarType TrafficCarType { get { return _trafficCarType; } }

        private GameObject _prefab;

        private VehicleSaveData _vehicleSaveData;

        private string _name = string.Empty;

        private Transform _parentTransform;

        private Vector3 _spawnPosition = Vector3.zero;

        private Vector3 _spawnEulerAngles = Vector3.zero;

        /// <summary>
        /// Keeps this default of true when the transform-based constructor is used, since that
        /// constructor does not set it.
        /// </summary>
        private bool _useFrontPosition = true;

        private bool _destroyMergedMeshes = false;

        private TrafficCarType _trafficCarType = TrafficCarType.None;

        private Action<TrafficActor> _trafficActorInstantiatedEvent;

        /// <summary>
        /// Takes an explicit spawn pose and parent. Example: name "Bus" with save data whose
        /// ToString is "S1" gives "Bus (S1)".
        /// </summary>
        public TrafficActorBuildParameters(GameObject prefab, VehicleSaveData vehicleSaveData, TrafficCarType trafficCarType, string name,
            Vector3 spawnPosition, Vector3 spawnEulerAngles, bool useFrontPosition, Transform parentTransform, bool destroyMergedMeshes = true)
        {
            _prefab = prefab;
            _vehicleSaveData = vehicleSaveData;
            _trafficCarType = trafficCarType;
            _name = string.Format("{0} ({1})", name, vehicleSaveData);
            _parentTransform = parentTransform;
            _spawnPosition = spawnPosition;
            _spawnEulerAngles = spawnEulerAngles;
            _useFrontPosition = useFrontPosition;
            _destroyMergedMeshes = destroyMergedMeshes;
        }

        /// <summary>
        /// The pose is copied from spawnTransform once, here, so later moves of that transform do
        /// not change it. The same transform also becomes the parent. The name uses " - " instead
        /// of parentheses.
        /// </summary>
        public TrafficActorBuildParameters(GameObject prefab, VehicleSaveData vehicleSaveData, TrafficCarType trafficCarType, string name, Transform spawnTransform,
            IVehicleActorDynamicsModule.IDynamicsInitializationParameters dynamicsInitializationParameters, IVehicleActorNetworkModule.NetworkInitializationParameters networkInitializationParameters, bool destroyMergedMeshes = true)
        {
            _prefab = prefab;
            _vehicleSaveData = vehicleSaveData;
            _trafficCarType = trafficCarType;
            _name = string.Format("{0} - {1}", name, vehicleSaveData);

            _parentTransform = spawnTransform;
            _spawnPosition = spawnTransform.position;
            _spawnEulerAngles = spawnTransform.eulerAngles;

            _destroyMergedMeshes = destroyMergedMeshes;
        }

        public void Delete()
        {
            _prefab = null;
            _vehicleSaveData = null;
            _parentTransform = null;
            _trafficActorInstantiatedEvent = null;
        }

        public TrafficActorBuildParameters Clone()
        {
            // Goes through the first constructor, which would wrap the already formatted name a
            // second time.
            TrafficActorBuildParameters clone = new TrafficActorBuildParameters(_prefab, _vehicleSaveData, _trafficCarType, _name, _spawnPosition, _spawnEulerAngles, _useFrontPosition, _parentTransform, _destroyMergedMeshes);
            // Restores the exact name, so "Bus (S1)" does not become "Bus (S1) (S1)". Subscribers
            // are not copied to the clone.
            clone._name = _name;
            return clone;
        }

        public event Action<TrafficActor> TrafficActorInstantiated
        {
            // Remove-then-add keeps each handler to a single registration.
            add { _trafficActorInstantiatedEvent -= value; _trafficActorInstantiatedEvent += value; }
            remove { _trafficActorInstantiatedEvent -= value; }
        }

        /// <summary>
        /// Raises TrafficActorInstantiated with the spawned actor; it does nothing when there are
        /// no subscribers.
        /// </summary>
        public void FireVehicleActorPrefabInstantiatedEvent(TrafficActor vehicleActor)
        {
            _trafficActorInstantiatedEvent?.Invoke(vehicleActor);
        }
    }
}
