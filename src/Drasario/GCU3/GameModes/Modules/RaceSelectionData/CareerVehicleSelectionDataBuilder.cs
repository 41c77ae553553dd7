/*
 * Builds the career vehicle-selection list from the player's saved garage. Build creates an empty
 * container and fills it through AddCareerVehiclePage. That method adds a single page, and only
 * when the garage is non-empty. It takes the override's vehicles when an override is given,
 * otherwise the garage filtered by the optional filter. It sorts them with CompareSaveData and
 * inserts a region separator before each run of same-region cars. No step awaits real asynchronous
 * work; the awaited completed task only fits the async signatures.
 */
using System.Collections.Generic;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public sealed class CareerVehicleSelectionDataBuilder : IVehicleSelectionDataBuilder
    {
        /// <summary>
        /// Returns a container with no pages when the player owns no vehicles.
        /// </summary>
        public async System.Threading.Tasks.Task<ScrollableItemsData.ScrollableItemsData> Build(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, System.Nullable<int> specificPlayerIndex)
        {
            ScrollableItemsData.ScrollableItemsData data = new ScrollableItemsData.ScrollableItemsData();

            await AddCareerVehiclePage(data, vehicleFilter, vehicleSelectionOverride);

            return data;
        }

        private async System.Threading.Tasks.Task AddCareerVehiclePage(ScrollableItemsData.ScrollableItemsData data, IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride)
        {
            GCU3PlayerSaveData playerData = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            IReadOnlyList<GCU3VehicleSaveData> vehicleSavesModel = playerData.Vehicles;

            // The garage count decides whether a page exists even when an override is supplied, so
            // with an empty garage nothing is shown whatever the override would list.
            if (vehicleSavesModel.Count > 0)
            {
                ScrollableItemsData.ScrollableItemsDataPage vehiclePage = new ScrollableItemsData.ScrollableItemsDataPage();
                data.AddPage(in vehiclePage);

                List<GCU3VehicleSaveData> vehicleSavesList = new List<GCU3VehicleSaveData>();
                // An override replaces filtering entirely: its vehicles are taken as given and
                // vehicleFilter is not consulted.
                if (vehicleSelectionOverride != null)
                {
                    foreach (GCU3VehicleSaveData vehicleOverrideModel in vehicleSelectionOverride.AvailableVehicles())
                    {
                        vehicleSavesList.Add(vehicleOverrideModel);
                    }
                }
                else
                {
                    foreach (GCU3VehicleSaveData vehicleSaveData in vehicleSavesModel)
                    {
                        // A null filter admits every saved vehicle.
                        if (vehicleFilter == null || vehicleFilter.IsEligible(vehicleSaveData))
                        {
                            vehicleSavesList.Add(vehicleSaveData);
                        }
                    }
                }

                // Ensure we are linked to a valid configuration before sorting.
                ((IDatabaseData<Drasario.Racing.Catalogs.VehicleDescription>)((IBuildableCatalog<Drasario.Racing.Catalogs.VehicleCatalog, Drasario.Racing.Catalogs.VehicleCatalogData, Drasario.Racing.Catalogs.VehicleDescription>)BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Drasario.Racing.Catalogs.VehicleCatalog>()).Data).GetConfiguration();

                // The same region settings drive both the sort order and the separator grouping
                // below.
                RegionSettingsContainer regionSettingsContainer = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<RegionSettingsContainer>();

                // Region is the first sort key, so each region's cars end up contiguous, and the
                // loop below emits one separator per run.
                vehicleSavesList.Sort((p1, p2) => {
                    return CompareSaveData(p1, p2, regionSettingsContainer);
                });

                // Holds the identifier of the region whose separator was emitted last.
                string lastRegionIdentifier = string.Empty;
                foreach (GCU3VehicleSaveData vehicleSavesModel3 in vehicleSavesList)
                {
                    // Vehicles whose nationality maps to no region are sorted last and then
                    // skipped here, so they never appear in the list.
                    if (regionSettingsContainer.TryGetRegionContainingNationalityOfId(vehicleSavesModel3.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId, out RegionSettings regionSettings))
                    {
                        string currentRegionIdenfitier = regionSettings.LocalizedName.Identifier;
                        // If region changed insert a separator
                        if (!currentRegionIdenfitier.Equals(lastRegionIdentifier))
                        {
                            vehiclePage.AddElement(new ScrollableItemsData.SeparatorDataElement(in currentRegionIdenfitier, true));
                            lastRegionIdentifier = currentRegionIdenfitier;
                        }

                        // Career entries are never marked as the current vehicle or as the first
                        // selection, and carry no player index.
                        vehiclePage.AddElement(new VehicleSelectionDataElement(in vehicleSavesModel3, false, false, default));
                    }
                }

                await System.Threading.Tasks.Task.CompletedTask;
            }
        }

        /// <summary>
        /// Sorts ascending by region display text, then by constructor name, then by model year.
        /// Example: two cars in the same region from the same constructor with years "2003" and
        /// "1998" compare as 2003 &gt; 1998, so the 1998 car comes first.
        /// </summary>
        private int CompareSaveData(GCU3VehicleSaveData first, GCU3VehicleSaveData second, RegionSettingsContainer regionSettingsContainer)
        {
            // A car whose nationality has no region sorts after every car that has one; such cars
            // compare equal to each other.
            bool firstFound = regionSettingsContainer.TryGetRegionContainingNationalityOfId(first.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId, out RegionSettings firstRegion);
            bool secondFound = regionSettingsContainer.TryGetRegionContainingNationalityOfId(second.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId, out RegionSettings secondRegion);
            if (!firstFound || !secondFound)
            {
                return firstFound == secondFound ? 0 : (firstFound ? -1 : 1);
            }

            // Region order follows the localized display text, so it can change with the language,
            // while the separators key on the region identifier.
            int result = firstRegion.LocalizedName.Text.CompareTo(secondRegion.LocalizedName.Text);
            if (result == 0)
            {
                result = first.VehicleModel.VehicleDescription.Gameplay.Constructor.Name.CompareTo(second.VehicleModel.VehicleDescription.Gameplay.Constructor.Name);
            }

            if (result == 0)
            {
                // Year strings must parse as integers; int.Parse throws otherwise, and that
                // exception propagates out of List.Sort.
                result = int.Parse(first.VehicleModel.VehicleDescription.Gameplay.Year).CompareTo(int.Parse(second.VehicleModel.VehicleDescription.Gameplay.Year));
            }

            return result;
        }
    }
}
