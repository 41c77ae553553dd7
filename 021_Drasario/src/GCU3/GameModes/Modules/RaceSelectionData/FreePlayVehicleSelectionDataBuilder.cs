using System.Collections.Generic;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    /// <summary>
    /// Builds the free play car list: one page with a carousel button per unlocked vehicle of the
    /// free play preset bank, holding that vehicle's presets that pass the filter.
    /// </summary>
    public sealed class FreePlayVehicleSelectionDataBuilder : IVehicleSelectionDataBuilder
    {
        public async System.Threading.Tasks.Task<ScrollableItemsData.ScrollableItemsData> Build(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, System.Nullable<int> specificPlayerIndex)
        {
            ScrollableItemsData.ScrollableItemsData data = new ScrollableItemsData.ScrollableItemsData();
            ScrollableItemsData.ScrollableItemsDataPage vehiclePage = new ScrollableItemsData.ScrollableItemsDataPage();
            data.AddPage(in vehiclePage);

            // As in career, an override replaces the list and skips the filter.
            if (vehicleSelectionOverride != null)
            {
                foreach (GCU3VehicleSaveData vehicleSaveData in vehicleSelectionOverride.AvailableVehicles())
                {
                    vehiclePage.AddElement(new VehicleSelectionDataElement(in vehicleSaveData, false, false, specificPlayerIndex));
                }
            }
            else
            {
                FreeplayVehiclePresetBank presetBank = DatabaseManager.Instance.GetScriptableObject<FreeplayVehiclePresetBank>();
                int vehicleCount = presetBank != null ? presetBank.VehicleCount : 0;
                for (int i = 0; i < vehicleCount; i++)
                {
                    // Locked or empty slots give no list and no button.
                    List<FreeplayVehiclePresetBank.VehiclePresetItem> presetItems = presetBank.GetVehiclePresetItemsForIndex(i);
                    if (presetItems == null)
                        continue;

                    List<GCU3VehicleSaveData> vehicleSaveDataList = new List<GCU3VehicleSaveData>(presetItems.Count);
                    foreach (FreeplayVehiclePresetBank.VehiclePresetItem presetItem in presetItems)
                    {
                        if (presetItem.Preset == null)
                            continue;

                        GCU3VehicleSaveData vehicleSaveData = presetItem.Preset.GenerateVehicleSaveData();
                        if (vehicleFilter == null || vehicleFilter.IsEligible(vehicleSaveData))
                        {
                            vehicleSaveDataList.Add(vehicleSaveData);
                        }
                    }

                    if (vehicleSaveDataList.Count > 0)
                    {
                        vehiclePage.AddElement(new FreeplayVehicleSelectionDataElement(in vehicleSaveDataList, specificPlayerIndex));
                    }
                }
            }

            await System.Threading.Tasks.Task.CompletedTask;
            return data;
        }
    }
}
