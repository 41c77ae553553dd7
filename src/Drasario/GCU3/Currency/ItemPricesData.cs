/*
 * Single entry point for price lookups, delegating to five referenced price assets: building
 * ranks, vehicle models, paints, and two part tables for cosmetic and performance parts. Each
 * lookup walks the relevant list in order and returns the whole matching entry, not just its
 * price, through an out parameter, with default and false when nothing matches. Each referenced
 * asset is dereferenced directly, so all five fields need to be assigned on the asset.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Currency
{
    public sealed class ItemPricesData : ScriptableObject
    {
        [SerializeField] private VehiclePartCurrencyData _vehicleCosmeticPartCurrencyData;
        /// <summary>
        /// Cosmetic and performance parts use the same VehiclePartCurrencyData type; only which of
        /// these two fields is read separates them.
        /// </summary>
        [SerializeField] private VehiclePartCurrencyData _vehiclePerformancePartCurrencyData;
        [SerializeField] private VehiclePaintCurrencyData _vehiclePaintCurrencyData;
        [SerializeField] private VehicleModelCurrencyData _vehicleModelCurrencyData;
        [SerializeField] private BuildingRankCurrencyData _buildingRankCurrencyData;
        
        public bool TryGetBuildingRankPrice(UniqueId rankUid, out BuildingRankCurrency resultBuildingRankCurrency)
        {
            foreach (BuildingRankCurrency buildingRank in _buildingRankCurrencyData.BuildingRankCurrencies)
            {
                if (buildingRank.RankUid != rankUid)
                    continue;

                resultBuildingRankCurrency = buildingRank;
                return true;
            }
            
            // The default struct has null BlueprintName and RankPrice, so read the fields only
            // after a true return.
            resultBuildingRankCurrency = default;
            return false;
        }
        
        public bool TryGetVehicleModelPrice(UniqueId modelId, out VehicleModelCurrency vehicleModelItemData)
        {
            foreach (VehicleModelCurrency vehicleModelCurrency in _vehicleModelCurrencyData.VehicleModelCurrencies)
            {
                if (vehicleModelCurrency.VehicleModelId != modelId)
                    continue;

                vehicleModelItemData = vehicleModelCurrency;
                return true;
            }
            
            vehicleModelItemData = default;
            return false;
        }

        /// <summary>
        /// Paints, cosmetic parts and performance parts all share the item record type, so these
        /// three methods pass their own table to the common search below.
        /// </summary>
        public bool TryGetPaintData(UniqueId paintPaletteId, out VehicleItemCurrencyData vehicleItemCurrencyData)
        {
            return TryGetVehicleItemData(paintPaletteId, _vehiclePaintCurrencyData.VehiclePaintCurrencies, out vehicleItemCurrencyData);
        }

        public bool TryGetCosmeticPartData(UniqueId cosmeticPartId, out VehicleItemCurrencyData vehicleItemCurrencyData)
        {
            return TryGetVehicleItemData(cosmeticPartId, _vehicleCosmeticPartCurrencyData.VehiclePartCurrencies, out vehicleItemCurrencyData);
        }

        public bool TryGetPerformancePartData(UniqueId performancePartId, out VehicleItemCurrencyData vehicleItemCurrencyData)
        {
            return TryGetVehicleItemData(performancePartId, _vehiclePerformancePartCurrencyData.VehiclePartCurrencies, out vehicleItemCurrencyData);
        }

        private bool TryGetVehicleItemData(UniqueId vehicleItemId, IReadOnlyList<VehicleItemCurrencyData> vehicleItemCurrencies, out VehicleItemCurrencyData vehicleItemCurrencyData)
        {
            foreach (VehicleItemCurrencyData currencyData in vehicleItemCurrencies)
            {
                // Matches on VehicleItemId only; the first matching record wins.
                if (currencyData.VehicleItemId != vehicleItemId)
                    continue;

                vehicleItemCurrencyData = currencyData;
                return true;
            }
                
            vehicleItemCurrencyData = default;
            return false;
        }
    }
}
