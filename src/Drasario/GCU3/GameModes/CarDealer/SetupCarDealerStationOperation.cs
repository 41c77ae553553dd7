/*
 * Sets up one car dealer station as a step of CarDealerStationModule's parallel operations.
 * OnExecute initializes the station, then either spawns the preset vehicle and waits frame by
 * frame for the station's spawned event, or, with no preset, loads the cover addressable and waits
 * until its handle is done. The loaded cover is placed at the station's hotspot. Delete unhooks
 * from the station and disposes the loader.
 */
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Catalogs;
using Drasario.Common;
using Drasario.GCU3.Vehicle.Configuration;
using System.Collections;
using UnityEngine;

namespace Drasario.GCU3.GameModes.CarDealer
{
    public sealed class SetupCarDealerStationOperation : IAsyncOperation, IDeletable
    {
        public SetupCarDealerStationOperation(VehiclePreset preset, CarDealerStation carDealerStation, AddressableReference coverAddressableRef = default)
        {
            _preset = preset;
            _carDealerStation = carDealerStation;
            _coverAddressableRef = coverAddressableRef;
        }

        /// <summary>
        /// The operation ends only after the final yield, one frame after the awaited work.
        /// </summary>
        public override IEnumerator OnExecute()
        {      
            _carDealerStation.Initialize();
            if (_preset != null)
            {
                /// We have to ensure the car has been properly spawned to drop the computation of the operation.
                _vehicleSpawned = false;
                // The flag is reset and the handler hooked before spawning, so a spawn that
                // finishes during SpawnVehicle still ends the wait.
                _carDealerStation.OnVehicleSpawned += OnVehicleSpawned;
                _carDealerStation.SpawnVehicle(_preset);
                while (!_vehicleSpawned) { yield return null; }
                if (_carDealerStation != null)
                {
                    _carDealerStation.OnVehicleSpawned -= OnVehicleSpawned;
                }
            }
            else if (_coverAddressableRef.RuntimeKey.ToString() != string.Empty)
            {
                // The runtime key is cast to string. The asset arrives through AssetLoaded, which
                // hands it to the station as a cover.
                _addressableLoader = new AddressableLoader<GameObject>((string)_coverAddressableRef.RuntimeKey);
                _addressableLoader.AssetLoaded += OnAssetLoaded;
                _addressableLoader.TryLoadAsset();
                while (!_addressableLoader.LoadingHandle.IsDone) { yield return null; }
            }
            yield return null;
        }

        public void Delete()
        {
            if (_carDealerStation != null)
            {
                _carDealerStation.OnVehicleSpawned -= OnVehicleSpawned;
                _carDealerStation = null;
            }
            if (_addressableLoader != null)
            {
                _addressableLoader.AssetLoaded -= OnAssetLoaded;
                _addressableLoader.Dispose();
                _addressableLoader = null; 
            }
            _preset = null;
        }

        private void OnVehicleSpawned()
        {
            _vehicleSpawned = true;
        }
        
        private void OnAssetLoaded(GameObject gameObject)
        {
            _carDealerStation.SpawnVehicleCove(gameObject);
        }

        private VehiclePreset _preset = default;
        private CarDealerStation _carDealerStation = null;
        private AddressableReference _coverAddressableRef = default;
        /// <summary>
        /// Set by OnVehicleSpawned and polled each frame by OnExecute.
        /// </summary>
        private bool _vehicleSpawned = false;
        private AddressableLoader<GameObject> _addressableLoader = null;
    }
}
