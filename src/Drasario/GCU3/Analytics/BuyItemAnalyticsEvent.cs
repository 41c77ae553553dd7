/*
 * Reports a "buy_item" analytics event when the player save data raises one of five acquisition
 * events: vehicle, paint, cosmetic part, crafted part or building. Activate subscribes to those
 * events on the player save module, and Deactivate removes the same handlers. Each handler turns
 * the acquired id into a readable name through the vehicle or building catalog. It stores a type
 * label and that name in two fields, then calls SendEvent, which serializes this instance, so the
 * fields always describe the latest acquisition. Failed lookups are logged and send nothing.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasario.GCU3.Analytics
{
    public sealed class BuyItemAnalyticsEvent : IBaseAnalyticsEvent
    {
        /// <summary>
        /// Labels written as item_type; each handler picks one, so the label shows which
        /// acquisition event fired.
        /// </summary>
        private const string VEHICLE_ITEM_TYPE = "Car";
        private const string VEHICLE_PAINT_ITEM_TYPE = "Car paint";
        private const string PERFORMANCE_PART_ITEM_TYPE = "Performance part";
        private const string COSMETIC_PART_ITEM_TYPE = "Cosmetic part";
        private const string BUILDING_ITEM_TYPE = "Building";
        
        /// <summary>
        /// These hold the latest acquisition's values between a handler setting them and SendEvent
        /// serializing them under item_type and item_name.
        /// </summary>
        private string _itemType = string.Empty;
        private string _itemName = string.Empty;

        protected override string EventType => "buy_item";                  


        public override void Activate()
        {
            base.Activate();
            
            // Handlers are attached to the objects reached through the module looked up here, and
            // Deactivate must reach the same objects to detach them; this line dereferences
            // SaveStrategy.Instance without a check.
            GCU3PlayerSaveModule playerSaveModule = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            playerSaveModule.PlayerSaveData.OwnedCosmetics.NewPaintAcquired += OnNewPaintAcquired;
            playerSaveModule.PlayerSaveData.OwnedCosmetics.NewCosmeticPartAcquired += OnNewCosmeticAcquired;
            playerSaveModule.PlayerSaveData.CraftedParts.NewPartCrafted += OnNewPartCraftedAcquired;
            playerSaveModule.PlayerSaveData.OwnedBuildings.NewBuildingAcquired += OnNewBuildingAcquired;
            playerSaveModule.PlayerSaveData.NewVehicleAcquired += OnNewVehicleAcquired;
        }

        public override void Deactivate()
        {
            // With no SaveStrategy instance there is nothing to detach from, so only the base
            // active flag is cleared.
            if (SaveStrategy.Instance == null)
            {
                base.Deactivate();
                return;
            }
            
            GCU3PlayerSaveModule playerSaveModule = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            playerSaveModule.PlayerSaveData.OwnedCosmetics.NewPaintAcquired -= OnNewPaintAcquired;
            playerSaveModule.PlayerSaveData.OwnedCosmetics.NewCosmeticPartAcquired -= OnNewCosmeticAcquired;
            playerSaveModule.PlayerSaveData.CraftedParts.NewPartCrafted -= OnNewPartCraftedAcquired;
            playerSaveModule.PlayerSaveData.OwnedBuildings.NewBuildingAcquired -= OnNewBuildingAcquired;
            playerSaveModule.PlayerSaveData.NewVehicleAcquired -= OnNewVehicleAcquired;
            
            base.Deactivate();
        }

        protected override void SerializeInternal(ISerializer serializer)
        {
            serializer.Serialize(ref _itemType, "item_type");
            serializer.Serialize(ref _itemName, "item_name");
        }

        /// <summary>
        /// Scans vehicle descriptions in catalog order and returns the first one whose TryGetPart
        /// finds the id, together with that part. When none match, both outputs are null and the
        /// result is false.
        /// </summary>
        private bool TryGetPart(UniqueId partId, out VehicleDescription vehicleDescription, out VehiclePart vehiclePart)
        {
            VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            
            for (int i = 0; i < vehicleCatalog.Data.Descriptions.Count; i++)
            {
                vehicleDescription = vehicleCatalog.Data.Descriptions[i];
                
                if (vehicleDescription.TryGetPart(partId, out vehiclePart)) return true;
            }

            vehicleDescription = null;
            vehiclePart = null;

            return false;
        }
        
        /// <summary>
        /// Searches per-vehicle paints first, then the shared typed palettes in the catalog
        /// configuration extension. A match in the shared palettes returns true with
        /// vehicleDescription null, which OnNewPaintAcquired reads as a paint not tied to any
        /// vehicle.
        /// </summary>
        private bool TryGetPaint(UniqueId paintId, out VehicleDescription vehicleDescription, out VehiclePaintPalette vehiclePaintPalette)
        {
            VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            
            for (int i = 0; i < vehicleCatalog.Data.Descriptions.Count; i++)
            {
                vehicleDescription = vehicleCatalog.Data.Descriptions[i];
                
                if (vehicleDescription.TryGetPaint(paintId, out vehiclePaintPalette)) return true;
            }
            
            vehicleDescription = null;
            // The nested loops stop at the first palette whose UniqueId equals paintId, across all
            // typed palette groups in order.
            foreach (TypedPalettes typedPalettes in vehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>().TypedPalettes)
            {
                foreach (var palette in typedPalettes.PaletteIdList)
                {
                    if (palette.UniqueId == paintId)
                    {
                        vehiclePaintPalette = palette;
                        return true;
                    }
                }
            }
            
            vehiclePaintPalette = null;
            return false;
        }

        private void OnNewVehicleAcquired(VehicleSaveData data, bool arg2)
        {
            _itemType = VEHICLE_ITEM_TYPE;
            // Joins the description name and the model name, e.g. description "Alpha" and model
            // "Sport" give "Alpha - Sport".
            _itemName = data.VehicleModel.VehicleDescription.Gameplay.Name + " - " + data.VehicleModel.Name;
            SendEvent();
        }

        private void OnNewBuildingAcquired(GCU3BuildingSaveData buildingSaveData)
        {
            // Only a blueprint found in the building catalog produces an event; an unknown id is
            // logged instead.
            if (DatabaseManager.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(buildingSaveData.BlueprintUID, out var blueprint))
            {
                _itemType = BUILDING_ITEM_TYPE;
                _itemName = blueprint.Name;
                SendEvent();
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.Analytics>(GetType().Name, $"Could not retrieve building blueprint of id {buildingSaveData.BlueprintUID}");
            }
        }

        private void OnNewCosmeticAcquired(UniqueId id)
        {
            // Cosmetic and crafted parts share the TryGetPart lookup, so their names are built the
            // same way and they differ only in the item type label.
            if (!TryGetPart(id, out var vehicleDescription, out var vehiclePart))
            {
                IDrasarioLogger.LogError<GCU3Tags.Analytics>(GetType().Name, $"Could not retrieve cosmetic part for {id}");
            }
            else
            {
                _itemType = COSMETIC_PART_ITEM_TYPE;
                _itemName = vehicleDescription.Gameplay.Name + " - " + vehiclePart.Name;
                SendEvent();
            }
        }

        private void OnNewPaintAcquired(UniqueId id)
        {
            if (!TryGetPaint(id, out var vehicleDescription, out var vehiclePaintPalette))
            {
                IDrasarioLogger.LogError<GCU3Tags.Analytics>(GetType().Name, $"Could not retrieve paint for {id}");
            }
            else
            {
                _itemType = VEHICLE_PAINT_ITEM_TYPE;
                // A null description means TryGetPaint matched a shared palette, e.g. a palette
                // whose text is "P" gives "Common paint - P"; otherwise the vehicle name is the
                // prefix.
                if (vehicleDescription == null)
                {
                    _itemName = "Common paint - " + vehiclePaintPalette.ToString();
                }
                else
                {
                    _itemName = vehicleDescription.Gameplay.Name + " - " + vehiclePaintPalette.ToString();
                }

                SendEvent();
            }
        }

        private void OnNewPartCraftedAcquired(UniqueId id)
        {
            if (!TryGetPart(id, out var vehicleDescription, out var vehiclePart))
            {
                IDrasarioLogger.LogError<GCU3Tags.Analytics>(GetType().Name, $"Could not retrieve cosmetic part for {id}");
            }
            else
            {
                _itemType = PERFORMANCE_PART_ITEM_TYPE;
                _itemName = vehicleDescription.Gameplay.Name + " - " + vehiclePart.Name;
                SendEvent();
            }
        }
    }
}
