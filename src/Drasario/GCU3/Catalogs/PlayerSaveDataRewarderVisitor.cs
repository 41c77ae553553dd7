/*
 * Grants rewards to a player's save data through double dispatch, where each reward's Accept calls
 * the matching Visit overload here. Currency, engineers, parts and paints are written to the save
 * at once. Vehicle rewards are only scheduled: each starts a task that computes the vehicle's PI
 * and then adds it. The caller must await ExecutePendingTasks after visiting before the granted
 * vehicles are in the save.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    using PlayerSaveDataSM = GCU3SaveStrategy;
    using Vehicle = VehicleDescription;

    /// <summary>
    /// Visitor to reward passed reward on a <see cref="GCU3PlayerSaveData"/>
    /// </summary>
    public class PlayerSaveDataRewarderVisitor : IRewardVisitor
    {
        private PlayerSaveDataRewarderVisitorParameters _parameters;

        /// <summary>
        /// Holds one task per visited VehicleModelReward, which ExecutePendingTasks awaits in the
        /// order the rewards were visited.
        /// </summary>
        private List<Task> _pendingTasks = new List<Task>();

        /// <summary>
        /// <inheritdoc cref="PlayerSaveDataRewarderVisitor"/>
        /// </summary>
        /// <param name="parameters"> <inheritdoc cref="PlayerSaveDataRewarderVisitorParameters"/> </param>
        public PlayerSaveDataRewarderVisitor(PlayerSaveDataRewarderVisitorParameters parameters)
        {
            _parameters = parameters;
        }

        /// <inheritdoc/>
        public void Visit(CurrencyReward currencyReward)
        {
            _parameters.PlayerSaveData.Wallet.AddCurrencyToWallet(currencyReward.Currency);
        }

        /// <summary>
        /// Grant amount of <see cref="EngineerReward"/> to the player
        /// </summary>
        /// <param name="staffReward"> <see cref="EngineerReward"/> to grant </param>
        public void Visit(EngineerReward staffReward)
        {
            GCU3OwnedEngineersSaveData engineers = PlayerSaveDataSM.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers;
            // An Amount of zero or less adds no engineers; each engineer added gets its own random
            // catalog description.
            for(int i=0; i < staffReward.Amount; i++)
            {
                engineers.AddNewEngineer(EngineerCatalog.GetRandomDescription());
            }
        }

        /// <inheritdoc/>
        public void Visit(VehicleModelReward vehicleModelReward)
        {
            // The save data is built at once from the configuration, but it is only added to the
            // player after its PI is known.
            GCU3VehicleSaveData vehicleSaveData = vehicleModelReward.VehicleConfiguration.GenerateVehicleSaveData();

            // Schedule a task to compute the PI of the vehicle and then save it
            _pendingTasks.Add(ComputePiAndUpdateSaveData(vehicleSaveData));
        }

        /// <summary>
        /// Visit a reward list and reward all its reward
        /// </summary>
        /// <param name="listReward"> The <see cref="ListReward"/> to grant </param>
        public void Visit(ListReward listReward)
        {
            // Nested list rewards recurse through this same visitor, so every leaf reward is
            // granted to the same save data.
            foreach(var reward in listReward.Rewards)
                reward.Accept(this);
        }
     

        /// <inheritdoc/>
        public void Visit(VehiclePartReward vehiclePartReward)
        {
            // Parts are looked up across all vehicle descriptions because the reward carries only
            // a part ID and no vehicle ID.
            if (!TryGetVehiclePartFromVehicleCatalog(_parameters.VehicleCatalog, vehiclePartReward.VehiclePartId, out VehiclePart? vehiclePart))
            {
                Drasario.Common.Logger.LogError(GetType().Name, $"Could not retrieve the vehicle part for the reward of id : {vehiclePartReward.VehiclePartId}");
                return;
            }

            VehiclePartTypeDescription description = _parameters.VehiclePartTypeCatalog.GetDescription(vehiclePart.PartTypeId);
            // Part types with dynamic influences are stored as crafted parts; all other parts are
            // stored as cosmetics.
            if (description.HasDynamicInfluences)
            {
                _parameters.PlayerSaveData.CraftedParts.AddCraftedPartId(vehiclePartReward.VehiclePartId);
            }
            else
            {
                _parameters.PlayerSaveData.OwnedCosmetics.AddCosmeticPartId(vehiclePartReward.VehiclePartId);
            }
        }

        /// <inheritdoc/>
        public void Visit(VehiclePaintReward vehiclePaintReward)
        {
            // If the palette ID maps to typed palettes, the paint is unlocked as a common paint on
            // every model of every vehicle in the catalog; otherwise it is stored as one paint ID.
            if(_parameters.VehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>().TryGetTypedPalettesFromPaletteId(vehiclePaintReward.VehiclePaintPaletteId, out TypedPalettes typedPalettes))
            {
                foreach (VehicleDescription vehicleDescription in _parameters.VehicleCatalog.Data.Descriptions)
                {
                    foreach(VehicleModel vehicleModel in vehicleDescription.Models)
                    {
                        _parameters.PlayerSaveData.OwnedCosmetics.AddCommonPaintIdForVehicle(vehicleModel.UniqueId, vehiclePaintReward.VehiclePaintPaletteId);
                    }
                }
            }
            else
            {
                _parameters.PlayerSaveData.OwnedCosmetics.AddPaintId(vehiclePaintReward.VehiclePaintPaletteId);
            }
        }

        /// <summary>
        /// Execute any pending tasks that needed to be resolved
        /// </summary>
        public async Task ExecutePendingTasks()
        {
            // Each task is already running by the time it is listed, because an async method runs
            // until its first await, so awaiting here only waits for it to finish.
            foreach(Task task in _pendingTasks)
            {
                await task;
            }

            return;
        }

        private bool TryGetVehiclePartFromVehicleCatalog(VehicleCatalog vehicleCatalog, UniqueId vehiclePartId, out VehiclePart vehiclePart)
        {
            foreach(Vehicle vehicleDescription in vehicleCatalog.Data.Descriptions)
            {
                // The first vehicle description that contains the part wins, and the search stops
                // there.
                if(vehicleDescription.TryGetPart(vehiclePartId, out VehiclePart retrievedVehiclePart, true))
                {
                    vehiclePart = retrievedVehiclePart;
                    return true;
                }
            }

            vehiclePart = null;
            return false;
        }

        /// <summary>
        /// The PI is set on the save data before AddVehicle, so the vehicle enters the player's
        /// save with its PI already computed.
        /// </summary>
        private async Task ComputePiAndUpdateSaveData(GCU3VehicleSaveData vehicleSaveData)
        {
            vehicleSaveData.PI = await GCU3PIComputingSingleton.Instance.ComputePiFromVehicleSaveData(vehicleSaveData, forceComputing: true);

            _parameters.PlayerSaveData.AddVehicle(vehicleSaveData, isVehicleBought: false);
        }
    }
}
