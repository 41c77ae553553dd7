/*
 * Loads a vehicle's hierarchy prefab through Addressables and builds at most one instance of it,
 * placed under a given parent and layer. LoadAllAssets starts the load only while the handle is
 * invalid and then awaits it. TryInstantiateHierarchy creates the instance once the load has
 * succeeded and then raises HierarchyObjectInstantiatedEvent. Delete destroys materials created at
 * runtime on the instance, releases the prefab and drops the instance reference.
 */
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Actor.VehicleActor
{
	public class VehicleActorHierarchyResourcesHandler : IVehicleActorResourcesHandler
	{
        private VehicleSaveData _vehicleSaveData = null;
        private AsyncOperationHandle<GameObject> _hierarchyPrefabLoadingHandle = new AsyncOperationHandle<GameObject>();
        private GameObject _hierarchyObject = null;
        private event Action _hierarchyObjectInstantiatedEvent;

        public GameObject HierarchyObject => _hierarchyObject;

        public event Action HierarchyObjectInstantiatedEvent
        {
            // Removing the handler first keeps it from being subscribed twice; a handler added
            // after instantiation is called at once, so late subscribers still get the
            // notification.
            add
            {
                _hierarchyObjectInstantiatedEvent -= value;
                _hierarchyObjectInstantiatedEvent += value;
                if(HierarchyObject != null && value != null)
                {
                    value();
                }
            }
            remove { _hierarchyObjectInstantiatedEvent -= value; }
        }

        public VehicleActorHierarchyResourcesHandler(VehicleSaveData vehicleSaveData) : base(vehicleSaveData)
        {
            _vehicleSaveData = vehicleSaveData;
        }

        public override void Delete()
        {
            _hierarchyObjectInstantiatedEvent = null;
            _vehicleSaveData = null;

            DestroyInstancedMaterials();

            UnloadAllAssets();

            _hierarchyObject = null;
        }

        /// <summary>
        /// Materials with a negative instance ID are treated as runtime copies and destroyed, while
        /// materials with other IDs are left alone. The set makes sure each copy is destroyed once
        /// even if several renderers share it, and inactive children are searched too.
        /// </summary>
        private void DestroyInstancedMaterials()
        {
            if (_hierarchyObject == null)
            {
                return;
            }

            HashSet<Material> instancedMaterials = new HashSet<Material>();
            var renderers = _hierarchyObject.GetComponentsInChildren<Renderer>(true);

            foreach (var renderer in renderers)
            {
                var mats = renderer.sharedMaterials;
                foreach (var mat in mats)
                {
                    if (mat != null && mat.GetInstanceID() < 0)
                    {
                        instancedMaterials.Add(mat);
                    }
                }
            }

            foreach (var m in instancedMaterials)
            {
                UnityEngine.Object.Destroy(m);
            }
        }

        /// <summary>
        /// The handle is reset after release, so a later load finds it invalid and loads again.
        /// </summary>
        public override void UnloadAllAssets()
        {
            if (_hierarchyPrefabLoadingHandle.IsValid())
            {
                Addressables.Release(_hierarchyPrefabLoadingHandle);
            }
            _hierarchyPrefabLoadingHandle = new AsyncOperationHandle<GameObject>();
        }

        /// <summary>
        /// The returned task is discarded, so the load goes on without being awaited here.
        /// </summary>
        public override void PreloadAllAssets()
        {
            LoadAllAssets();
        }

        public override async Task LoadAllAssets()
        {
            if (!_hierarchyPrefabLoadingHandle.IsValid())
            {
                AddressableReference addressableHierarchyReference = _vehicleSaveData.FindVehicleDescription().VehicleGraphics.HierarchyAddressableReference;
                _hierarchyPrefabLoadingHandle = Addressables.LoadAssetAsync<GameObject>(addressableHierarchyReference.RuntimeKey);
            }
            if (_hierarchyPrefabLoadingHandle.IsValid())
            {
                await _hierarchyPrefabLoadingHandle.Task;
            }
        }

        /// <summary>
        /// Later calls return the first instance and ignore parent and layer. While the prefab is
        /// not loaded or its load did not succeed, this returns false and no instance.
        /// </summary>
        public bool TryInstantiateHierarchy(out GameObject hierarchy, Transform parent, int layer)
        {
            if (_hierarchyObject != null)
            {
                hierarchy = _hierarchyObject;
                return true;
            }

            if (!_hierarchyPrefabLoadingHandle.IsValid() || _hierarchyPrefabLoadingHandle.Status != AsyncOperationStatus.Succeeded)
            {
                hierarchy = null;
                return false;
            }

            _hierarchyObject = UnityEngine.Object.Instantiate(_hierarchyPrefabLoadingHandle.Result);
            _hierarchyObject.name = "Bundled";
            // Passing false keeps the prefab's local position, rotation and scale relative to the
            // new parent.
            _hierarchyObject.transform.SetParent(parent, false);
            _hierarchyObject.SetLayerRecursively(layer);

            // The delegate is copied before the null check so the invocation uses one consistent
            // handler list.
            var handler = _hierarchyObjectInstantiatedEvent;
            if (handler != null)
            {
                handler();
            }

            hierarchy = _hierarchyObject;
            return true;
        }
    }
}
