/*
 * Assembles the car selection list for free play. The free play page is added first, so it sits
 * ahead of everything else. It then gets one element per preset bank slot that yields at least one
 * eligible kit, and that element carries all of the slot's kits. The pages from the career
 * builder, run with the same filter, override and player index, are appended after it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    /// <summary>
    /// Builds the free play car list: page 0 holds one entry per unlocked slot of the free play
    /// preset bank (its kits on a carousel), page 1 the career cars, as
    /// VehicleSelectionDataPageToShow expects.
    /// </summary>
    public sealed class FreePlayVehicleSelectionDataBuilder : IVehicleSelectionDataBuilder
    {
        public async Task<ScrollableItemsData.ScrollableItemsData> Build(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, int? specificPlayerIndex)
        {
            ScrollableItemsData.ScrollableItemsData data = new ScrollableItemsData.ScrollableItemsData();
            ScrollableItemsData.ScrollableItemsDataPage freeplayPage = new ScrollableItemsData.ScrollableItemsDataPage();
            data.AddPage(in freeplayPage);

            FreeplayVehiclePresetBank presetBank = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<FreeplayVehiclePresetBank>();
            // A missing bank gives zero slots. The free play page then stays in the result with no
            // elements, and the career pages still follow it.
            int slotCount = presetBank != null ? presetBank.VehicleCount : 0;
            for (int i = 0; i < slotCount; i++)
            {
                // A locked slot gives no items.
                List<FreeplayVehiclePresetBank.VehiclePresetItem> presetItems = presetBank.GetVehiclePresetItemsForIndex(i);
                if (presetItems == null)
                {
                    continue;
                }

                List<GCU3VehicleSaveData> kits = new List<GCU3VehicleSaveData>();
                foreach (FreeplayVehiclePresetBank.VehiclePresetItem presetItem in presetItems)
                {
                    GCU3VehicleSaveData kit = presetItem.Preset != null ? presetItem.Preset.GenerateVehicleSaveData() : null;
                    // A null filter accepts every generated kit. A null preset, or one that
                    // generates no save data, is skipped either way.
                    if (kit == null || (vehicleFilter != null && !vehicleFilter.IsEligible(kit)))
                    {
                        continue;
                    }

                    kit.VehiclePresetKitName = presetItem.Preset.name;
                    kits.Add(kit);
                }

                // A slot whose kits were all filtered out adds no element, so element positions do
                // not match slot indices. For example, with slots 0 to 2 and slot 1 fully
                // filtered, slot 2 becomes the second element.
                if (kits.Count > 0)
                {
                    freeplayPage.AddElement(new FreeplayVehicleSelectionDataElement(kits, specificPlayerIndex));
                }
            }

            // The override is only passed on here, because the free play loop above never consults
            // it.
            ScrollableItemsData.ScrollableItemsData careerData = await ((IVehicleSelectionDataBuilder)new CareerVehicleSelectionDataBuilder()).Build(vehicleFilter, vehicleSelectionOverride, specificPlayerIndex);
            foreach (ScrollableItemsData.ScrollableItemsDataPage careerPage in careerData.DataPagesList)
            {
                data.AddPage(in careerPage);
            }

            return data;
        }
    }
}
