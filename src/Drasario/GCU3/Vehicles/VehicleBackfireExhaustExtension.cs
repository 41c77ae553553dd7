/*
 * The description extension holds optional backfire settings. The actor module uses them to load
 * an addressable backfire prefab, instantiate it under every exhaust hotspot transform and listen
 * to gearbox events. When the gear moves above First to a higher ratio than the last one seen, it
 * rolls two random values and passes the same pair to every exhaust, so all exhausts pop and flame
 * together. Delete unregisters, destroys the spawned effects and disposes the loader.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Vehicles
{
    /// <summary>
    /// A vehicle description extension to set up exhaust module data.
    /// </summary>
    public sealed class VehicleBackfireExhaustExtension : IDescriptionExtension<VehicleDescription>
    {
        [DtdSerializeField, OptionalModule(true, false, null)] private VehicleBackfireExhaustExtensionData _backfireExhaustExtensionData;

        public VehicleBackfireExhaustExtensionData BackfireExhaustExtensionData => _backfireExhaustExtensionData;
    }
    
    public sealed class VehicleBackfireExhaustExtensionData
    {
        /// <summary>
        /// Both chances are compared with UnityEngine.Random.value, which lies in 0–1. The fire
        /// roll is checked only after a pop, so with 0.25 and 0.65 about 0.25 × 0.65 ≈ 16% of
        /// qualifying shifts show flames.
        /// </summary>
        [DtdSerializeField] private float _soundPopChance = 0.25f;
        [DtdSerializeField] private float _fireFxChance = 0.65f;
        /// <summary>
        /// Every descendant of the vehicle with this name gets its own effect instance.
        /// </summary>
        [DtdSerializeField] private string _exhaustHotspotTransformName = "H_Fx_Exhaust";
        /// <summary>
        /// Left at Default, loading logs an error and no effects are created.
        /// </summary>
        [DtdSerializeField] private AddressableReference _exhaustBackfirePrefab = AddressableReference.Default;

        public float PopSoundChance => _soundPopChance;
        public float FireFxChance => _fireFxChance;
        public string ExhaustHotspotTransformName => _exhaustHotspotTransformName;
        public AddressableReference ExhaustBackfirePrefab => _exhaustBackfirePrefab;
    }

    public sealed class VehicleBackfireExhaustActorModule : IActorModule, IInitializationActorModule 
    {
        private VehicleBackfireExhaustExtensionData _backfireExhaustExtensionData;
        private VehicleActor _vehicleActor;
        private bool _isEnabled;
        private AddressableLoader<GameObject> _exhaustFxLoader;
        
        /// <summary>
        /// Last ratio seen. Starting at First means the first shift into a higher gear fires.
        /// </summary>
        private GearBoxRatio _gearBoxRatio = GearBoxRatio.First;
        
        /// <summary>
        /// The list is created here so Fire and Delete can use it before the asynchronous load has
        /// finished.
        /// </summary>
        public VehicleBackfireExhaustActorModule(VehicleActor vehicleActor, VehicleBackfireExhaustExtensionData vehicleBackfireExhaustExtensionData)
        {
            _vehicleActor = vehicleActor;
            _backfireExhaustExtensionData = vehicleBackfireExhaustExtensionData;
            _exhausts = new();
        }
        
        /// <summary>
        /// Unregisters from gearbox events before destroying the effects, so no Fire runs over
        /// destroyed objects. The list, loader and references are then released.
        /// </summary>
        public void Delete()
        {
            if (_isEnabled)
            {
                Deactivate();
            }

            if (_exhausts != null)
            {
                foreach (VehicleBackfireExhaustFx exhaust in _exhausts)
                {
                    UnityEngine.Object.Destroy(exhaust.gameObject);
                }
                _exhausts.Clear();
                _exhausts = null;
            }

            _exhaustFxLoader?.Dispose();
            _exhaustFxLoader = null;

            _vehicleActor = null;
            _backfireExhaustExtensionData = null;
        }

        /// <summary>
        /// async void, so the caller cannot await it or see its exceptions. Activate runs once
        /// retrieval returns, even after a logged failure, and Fire then loops over whatever list
        /// it has.
        /// </summary>
        public async void Initialize()
        {
            await RetrieveExhaustsHotspot();
            Activate();
        }

        /// <summary>
        /// Returns without registering when the actor or its dynamics module is missing. _isEnabled
        /// is set only after registration, and Delete relies on it to decide whether to deactivate.
        /// </summary>
        public void Activate()
        {
            if (_vehicleActor == null || ((IVehicleActor)_vehicleActor).DynamicsModule == null)
            {
                return;
            }
            
            ((IVehicleActor)_vehicleActor).DynamicsModule.RegisterToGearBoxEvent(OnGearBoxUpdate);
            _isEnabled = true;
        }

        public void Deactivate()
        {
            if (_vehicleActor == null || ((IVehicleActor)_vehicleActor).DynamicsModule == null)
            {
                return;
            }
            
            ((IVehicleActor)_vehicleActor).DynamicsModule.UnregisterToGearBoxEvent(OnGearBoxUpdate);
            _isEnabled = false;
        }

        /// <summary>
        /// The module lifecycle hooks need no work here.
        /// </summary>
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
        /// Logs and returns null when no prefab is set. Otherwise it loads from the reference's
        /// RuntimeKey, cast to string, and returns the loaded object once the handle's task
        /// completes.
        /// </summary>
        private async Task<GameObject> TryLoadExhaustBackfirePrefab()
        {
            if (_backfireExhaustExtensionData.ExhaustBackfirePrefab.IsDefault())
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"Exhaust prefab is not set in vehicle description {((IVehicleActor)_vehicleActor).VehicleModel.VehicleDescription}.");
                return null;
            }
            
            // Created on the first call and reused afterwards. Its address is set on the next line
            // before loading.
            _exhaustFxLoader ??= new AddressableLoader<GameObject>("");

            _exhaustFxLoader.ChangeAssetAddress((string)_backfireExhaustExtensionData.ExhaustBackfirePrefab.RuntimeKey);
            _exhaustFxLoader.TryLoadAsset();
            return await _exhaustFxLoader.LoadingHandle.Task;
        }

        private List<VehicleBackfireExhaustFx> _exhausts;

        private async Task RetrieveExhaustsHotspot()
        {
            List<Transform> exhaustHotspots = new();

            // Collects every transform matching the hotspot name into exhaustHotspots.
            _vehicleActor.transform.FindChildrenRecursively(_backfireExhaustExtensionData.ExhaustHotspotTransformName, ref exhaustHotspots, true);

            if (exhaustHotspots.Count == 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"Could not find exhausts on vehicle {_vehicleActor}.");
                return;
            }
            
            GameObject exhaustFxPrefab = await TryLoadExhaustBackfirePrefab();
            
            if (exhaustFxPrefab == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"Could not load the exhaust fx prefab for vehicle {_vehicleActor}.");
                return;
            }

            // One effect per hotspot. If an instance lacks VehicleBackfireExhaustFx, that instance
            // is destroyed and the loop stops. Earlier exhausts stay in the list, and later
            // hotspots get no effect.
            foreach (Transform exhaustHotspot in exhaustHotspots)
            {
                GameObject exhaustFx = UnityEngine.Object.Instantiate(exhaustFxPrefab, exhaustHotspot);
                if (!exhaustFx.TryGetComponent(out VehicleBackfireExhaustFx backfireExhaustFx))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"Could not find a {nameof(VehicleBackfireExhaustFx)} in {exhaustFx}.");
                    UnityEngine.Object.Destroy(exhaustFx);
                    return;
                }

                backfireExhaustFx.Initialize(_vehicleActor, _backfireExhaustExtensionData);
                
                _exhausts.Add(backfireExhaustFx);
            }
        }

        /// <summary>
        /// Any ratio at or below First is only recorded. For example, with First stored, a move to
        /// Second fires and stores Second, a repeat of Second does not fire, and a drop to First
        /// fires nothing.
        /// </summary>
        private void OnGearBoxUpdate(GearBoxEventArgs args)
        {
            if (args.Ratio <= GearBoxRatio.First)
            {
                _gearBoxRatio = args.Ratio;
                return;
            }

            if (args.Ratio > _gearBoxRatio)
            {
                Fire();
            }
            
            _gearBoxRatio = args.Ratio;
        }

        /// <summary>
        /// The rolls are drawn once, not per exhaust, so every exhaust makes the same pop and flame
        /// decision.
        /// </summary>
        private void Fire()
        {
            float randomSoundValue = UnityEngine.Random.value;
            float randomFireFxValue = UnityEngine.Random.value;
            
            foreach (VehicleBackfireExhaustFx backFireFx in _exhausts)
            {
                backFireFx.StartFx(randomSoundValue, randomFireFxValue);
            }
        }
    }
}
