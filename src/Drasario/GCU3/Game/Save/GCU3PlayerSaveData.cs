/*
 * Gathers the player's save: owned vehicles, wallet, cosmetics, crafted parts, buildings,
 * engineers and passives. Serialization handles the vehicles first and then each sub-object in a
 * fixed order under a version enum. Reading a v0_Added save turns plain VehicleSaveData entries
 * into GCU3VehicleSaveData and starts a PI recomputation that runs without being awaited. Saves
 * older than v2_ConcatenatePassives hold two passive blocks that are merged into one. Vehicles are
 * kept in a list and looked up by model id with a linear scan.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3PlayerSaveData : IVersionnedSaveData<GCU3PlayerSaveVersions>
    {
        private List<GCU3VehicleSaveData> _vehicles = new List<GCU3VehicleSaveData>();
        private GCU3WalletSaveData _wallet = new GCU3WalletSaveData();
        private GCU3OwnedCosmeticsSaveData _ownedCosmetics = new GCU3OwnedCosmeticsSaveData();
        private GCU3CraftedPartsSaveData _craftedParts = new GCU3CraftedPartsSaveData();
        private GCU3OwnedBuildingSaveData _ownedBuildings = new GCU3OwnedBuildingSaveData();
        private GCU3OwnedEngineersSaveData _ownedEngineers = new GCU3OwnedEngineersSaveData();
        private GCU3OwnedPassivesSaveData _passivesSaveData = new GCU3OwnedPassivesSaveData();

        /// <summary>
        /// The bool is the isVehicleBought value given to AddVehicle.
        /// </summary>
        private Action<VehicleSaveData, bool> _newVehicleAcquiredEvent = null;

        /// <summary>
        /// Return all the owned vehicles.
        /// </summary>
        public List<GCU3VehicleSaveData> Vehicles => _vehicles;
        /// <summary>
        /// The player wallet.
        /// </summary>
        public GCU3WalletSaveData Wallet => _wallet;

        /// <summary>
        /// All woned cosmetics
        /// </summary>
        public GCU3OwnedCosmeticsSaveData OwnedCosmetics => _ownedCosmetics;

        /// <summary>
        /// Crafted parts currently in development or used in one of the owned vehicle.
        /// </summary>
        public GCU3CraftedPartsSaveData CraftedParts => _craftedParts;

        /// <summary>
        /// The player owned garages
        /// </summary>
        public GCU3OwnedBuildingSaveData OwnedBuildings => _ownedBuildings;

        public GCU3OwnedEngineersSaveData OwnedEngineers => _ownedEngineers;
        public GCU3OwnedPassivesSaveData PassivesSaveData => _passivesSaveData;

        /// <summary>
        /// Fired when a new vehicle is acquired. Won't fire if the player had already acquired the vehicle.
        /// The for the first parameters is the AcquiredVehicle.
        /// The second parameters is true if the vehicle was bought.
        /// </summary>
        public event Action<VehicleSaveData, bool> NewVehicleAcquired
        {
            add
            {
                // Removing first keeps one handler from being registered twice.
                _newVehicleAcquiredEvent -= value;
                _newVehicleAcquiredEvent += value;
            }
            remove
            {
                _newVehicleAcquiredEvent -= value;
            }
        }

        /// <summary>
        ///  Set all non-persistent data back to their default value
        /// </summary>
        public override void Reset()
        {
            // Empties the vehicle list and forwards to each sub-object's Reset; the objects
            // themselves are kept, not replaced.
            _vehicles?.Clear();
            _wallet.Reset();
            _ownedCosmetics.Reset();
            _craftedParts.Reset();
            _ownedBuildings.Reset();
            _ownedEngineers.Reset();
            _passivesSaveData.Reset();
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3PlayerSaveVersions serializedVersion)
        {
            var currentVersion = GetCurrentTypedVersion();
            // Saves at the current version read and write the vehicle list directly.
            if (serializedVersion == currentVersion)
            {
                serializer.SerializeObjects(ref _vehicles, "Vehicles");
            }
            else if (serializedVersion == GCU3PlayerSaveVersions.v0_Added)
            {
                // Only the reading side is handled here, so a write at this version serializes no
                // vehicles.
                if (serializer.IsReading())
                {
                    // Vehicles are read as base VehicleSaveData and rebuilt from their model id,
                    // parts, paints and decal. The new list is sized to the number of vehicles
                    // read.
                    List<VehicleSaveData> vehicleSaveData = new List<VehicleSaveData>();
                    serializer.SerializeObjects(ref vehicleSaveData, "Vehicles");
                    _vehicles = new List<GCU3VehicleSaveData>(vehicleSaveData.Count);

                    foreach (var v in vehicleSaveData)
                    {
                        var newGCU3VehicleSaveData = new GCU3VehicleSaveData(
                            v.ModelDescUniqueID,
                            v.PartsData,
                            v.PaintsData,
                            v.DecalBodyCompleteUniqueID
                        );

                        _vehicles.Add(newGCU3VehicleSaveData);
                    }

                    // HandlePIComputation is async void and not awaited, so Serialize returns
                    // before PI values are set; each vehicle's PI is filled in as its computation
                    // finishes.
                    HandlePIComputation();
                }

            }
            else
            {
                // Versions between v0_Added and the current one use the same list format as the
                // current one.
                serializer.SerializeObjects(ref _vehicles, "Vehicles");
            }


            // Each sub-object runs its own Serialize in this order after the vehicles.
            serializer.SerializeObject(ref _wallet, "Wallet");
            serializer.SerializeObject(ref _ownedCosmetics, "OwnedCosmetics");
            serializer.SerializeObject(ref _craftedParts, "CraftedParts");
            serializer.SerializeObject(ref _ownedBuildings, "Onwed Buildings");
            serializer.SerializeObject(ref _ownedEngineers, "Owned Engineers");


            // Before v2 the passives were stored as two blocks under separate keys; both are read
            // and merged into one object. Writing always uses the single passivesSaveData key.
            if (serializer.IsReading() && serializedVersion < GCU3PlayerSaveVersions.v2_ConcatenatePassives)
            {
                var francePassivesSaveData = new GCU3OwnedPassivesSaveData();
                var japanPassivesSaveData = new GCU3OwnedPassivesSaveData();
                
                serializer.SerializeObject(ref francePassivesSaveData, "francePassivesSaveData");
                serializer.SerializeObject(ref japanPassivesSaveData, "japanPassivesSaveData");

                _passivesSaveData = MergePassivesSaveData(francePassivesSaveData, japanPassivesSaveData);
            }
            else
            {
                serializer.SerializeObject(ref _passivesSaveData, "passivesSaveData");
            }
        }

        /// <summary>
        /// Offers every passive from the first set, then from the second, to a new object through
        /// TryAddNewPassive.
        /// </summary>
        private GCU3OwnedPassivesSaveData MergePassivesSaveData(GCU3OwnedPassivesSaveData passivesSaveData1, GCU3OwnedPassivesSaveData passivesSaveData2)
        {
            var passivesSaveData = new GCU3OwnedPassivesSaveData();

            foreach (var ownedPassive in passivesSaveData1.OwnedPassives)
            {
                passivesSaveData.TryAddNewPassive(ownedPassive);
            }
            
            foreach (var ownedPassive in passivesSaveData2.OwnedPassives)
            {
                passivesSaveData.TryAddNewPassive(ownedPassive);
            }

            return passivesSaveData;
        }

        /// <summary>
        /// Vehicles are handled in list order, each awaiting the previous one, so only one PI
        /// computation runs at a time.
        /// </summary>
        private async void HandlePIComputation()
        {
            foreach (var vehicleData in _vehicles)
            {
                vehicleData.PI = await GCU3PIComputingSingleton.Instance.ComputePiFromVehicleSaveData(vehicleData, false);
            }
        }

        /// <summary>
        /// No duplicate check is made: the vehicle is appended and NewVehicleAcquired fires on
        /// every call. isVehicleBought defaults to true.
        /// </summary>
        public void AddVehicle(GCU3VehicleSaveData vehicleSaveData, bool isVehicleBought = true)
        {
            _vehicles.Add(vehicleSaveData);
            _newVehicleAcquiredEvent?.Invoke(vehicleSaveData, isVehicleBought);
        }

        /// <summary>
        /// Returns true on the first vehicle whose model id matches.
        /// </summary>
        public bool OwnsVehicleModel(UniqueId modelId) //Not a Hashset, since VehicleSaveData require keeping a graph of parts for each part on the vehicle
        {
            foreach (var vehicleSaveData in _vehicles)
            {
                if (vehicleSaveData.ModelDescUniqueID == modelId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives back the first vehicle with the model id, or null with false when none matches.
        /// </summary>
        public bool TryGetVehicleDataForModel(UniqueId modelId, out GCU3VehicleSaveData vehicleSaveData)
        {
            foreach (var v in _vehicles)
            {
                if (v.ModelDescUniqueID == modelId)
                {
                    vehicleSaveData = v;
                    return true;
                }
            }

            vehicleSaveData = null;
            return false;
        }

        /// <summary>
        /// Empties only the vehicle list and raises no event.
        /// </summary>
        public void ClearVehicles()
        {
            _vehicles?.Clear();
        }
    }
}
