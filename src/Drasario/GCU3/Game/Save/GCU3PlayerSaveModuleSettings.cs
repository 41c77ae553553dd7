/*
 * Designer-set defaults used to fill a newly created player save with starting vehicles,
 * currencies and buildings, applied in that order by CreateNew. Each vehicle preset produces a
 * vehicle record added to the save, and the parts and paints on it are registered as owned. Parts
 * whose type has dynamic influences go to crafted parts, and the rest go to owned cosmetics.
 * Building entries are rank ids, which are resolved through the building catalog into a blueprint
 * id plus a rank index.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// The configuration required for generating newly created GCU3PlayerSaveData.
    /// </summary>
    [UseVisualElements]
    public sealed class GCU3PlayerSaveModuleSettings : ISaveModuleSettings
    {
        /// <summary>
        /// Each id names a blueprint rank, not a blueprint; GiveBuildings turns it into a blueprint
        /// id and a rank index.
        /// </summary>
        [UniqueIdLinker(typeof(BuildingBlueprintRank))]
        [SerializeField] 
        private List<UniqueId>                      _defaultBuildings = null;
        
        [SerializeField] 
        private List<VehiclePreset>                 _defaultVehicles = new List<VehiclePreset>();
        [SerializeField] 
        private List<GCU3Currency>                  _defaultCurrencies = new List<GCU3Currency>();

        public IReadOnlyList<VehiclePreset>         DefaultVehicles => _defaultVehicles;
        public IReadOnlyList<GCU3Currency>          DefaultCurrencies => _defaultCurrencies;

        public void                                 CreateNew(ref GCU3PlayerSaveData saveData)
        {
            GiveVehicles(ref saveData);
            GiveCurrencies(ref saveData);
            GiveBuildings(ref saveData);
        }

        private void GiveVehicles(ref GCU3PlayerSaveData saveData)
        {
            // Existing vehicles are cleared so only the presets remain; currencies and buildings
            // are added without any clearing.
            saveData.ClearVehicles();
            foreach (var preset in _defaultVehicles)
            {
                var vehicleSaveData = preset.GenerateVehicleSaveData();
                saveData.AddVehicle(vehicleSaveData, true);
                GivePartsAndPaints(vehicleSaveData, ref saveData);
            }
        }

        private void GivePartsAndPaints(in VehicleSaveData vehicleSaveData, ref GCU3PlayerSaveData playerSaveData)
        {
            var parts = vehicleSaveData.PartsData;
            var paints = vehicleSaveData.PaintsData;

            var partsCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            foreach (var part in parts)
            {
                // The part type description decides the destination. Types with dynamic influences
                // count as crafted parts, which raises NewPartCrafted; all other part types are
                // recorded as cosmetics.
                if (partsCatalog.GetDescription(part.TypeUniqueID).HasDynamicInfluences)
                {
                    playerSaveData.CraftedParts.AddCraftedPartId(part.CurrentPartUniqueID);
                }
                else
                {
                    playerSaveData.OwnedCosmetics.AddCosmeticPartId(part.CurrentPartUniqueID);
                }
            }

            foreach (var paint in paints)
            {
                playerSaveData.OwnedCosmetics.AddPaintId(paint.AppliedPaintUniqueID);
            }
        }
        private void GiveCurrencies(ref GCU3PlayerSaveData saveData)
        {
            foreach (var currency in _defaultCurrencies)
            {
                saveData.Wallet.SetCurrencyToWallet(currency.CurrencyTypeId, currency.Credits);
            }
        }
        
        private void GiveBuildings(ref GCU3PlayerSaveData saveData)
        {
            BuildingCatalog buildingCatalog = DatabaseManager.Instance.GetCatalog<BuildingCatalog>();
            foreach (var buildingId in _defaultBuildings)
            {
                // Ids that do not resolve are skipped without a log. The building record
                // constructor checks the rank index against the blueprint again, and the default
                // bought flag of false means NewBuildingAcquired is not raised for starting
                // buildings.
                if (buildingCatalog.TryGetBlueprintRankOfId(buildingId, out var blueprintRank))
                {
                    var data = new GCU3BuildingSaveData(blueprintRank.Blueprint.UniqueId, blueprintRank.RankIndex);
                    saveData.OwnedBuildings.AddBuildingSaveData(data);
                }
            }
        }
    }
}
