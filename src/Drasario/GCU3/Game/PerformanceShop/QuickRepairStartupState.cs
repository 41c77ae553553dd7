/*
 * Starts a free repair of one vehicle when the shop opens. PreStartup gets the best dock and the
 * vehicle's current dock from PerformanceShopHelper. It writes the vehicle into the chosen
 * building's save data only when the vehicle had no dock. Startup resolves the chosen building as
 * a RepairWorkshop and moves vehicle actors between docks according to the dock policy. It then
 * starts the repair and selects the workshop. Both phases share the building, previous dock and
 * policy fields, so PreStartup must run first.
 */
using Drasario.Core;
using Drasario.Game.Actor;

using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game.Actor;

using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class QuickRepairStartupState : StartupState
    {
        public enum BuildingCategory
        {
            PartShop,
            CarPark,
            Furniture,
            HiringCenter,
            Extension,
            Research,
            Repair,
            Crafting,
            TrainingCenter,
            PaintShop,
            CosmeticShop
        }

        /// <summary>
        /// Building picked by SelectBestDockCandidate. When it is null, Startup does nothing.
        /// </summary>
        private GCU3BuildingDockableSaveData _quickRepairBuilding = null;
        /// <summary>
        /// The vehicle's dock before startup. When it is non-null, the save data is left unchanged
        /// and the move happens between actors in Startup.
        /// </summary>
        private GCU3BuildingDockableSaveData _quickRepairedVehiclePreviousDock = null;

        private UniqueId _quickRepairedVehicleUID = UniqueId.Invalid;
        public UniqueId QuickRepairedVehicleUID
        {
            get { return _quickRepairedVehicleUID; }
            private set { _quickRepairedVehicleUID = value; }
        }

        private RepairWorkshop _quickRepairWorkshop = null;

        private PerformanceShopHelper.VehicleDockPolicy _dockPolicy = PerformanceShopHelper.VehicleDockPolicy.Forbidden;

        public QuickRepairStartupState(UniqueId repairedVehicleUID)
        {
            QuickRepairedVehicleUID = repairedVehicleUID;
        }

        protected override void PreStartup(GCU3PerformanceShopSaveData shopOwnerProfile)
        {
            // Both lookups run before AlterProfileFollowingPolicy, so the current dock still
            // reflects the save data as it was before any change.
            _quickRepairBuilding = PerformanceShopHelper.SelectBestDockCandidate(shopOwnerProfile, (int)_quickRepairedVehicleUID, out _dockPolicy);
            _quickRepairedVehiclePreviousDock = PerformanceShopHelper.GetVehicleCurrentDock(shopOwnerProfile, (int)_quickRepairedVehicleUID);

            AlterProfileFollowingPolicy(shopOwnerProfile);
        }

        protected override void Startup(PerformanceShopGameMode shop)
        {
            if (_quickRepairBuilding != null)
            {
                // Looked up by the dock's blueprint id. A building that is not a RepairWorkshop
                // gives null, and no repair starts.
                _quickRepairWorkshop = shop.FindBuildingByUID(_quickRepairBuilding.BlueprintUID) as RepairWorkshop;
                if (_quickRepairWorkshop != null)
                {
                    switch (_dockPolicy)
                    {
                        case PerformanceShopHelper.VehicleDockPolicy.Dock_OnEmpty:
                            {
                                // If the vehicle had a dock, its actor is removed from it and
                                // placed in the workshop. If not, PreStartup already wrote it into
                                // the save data and only the repair is started.
                                if (_quickRepairedVehiclePreviousDock != null)
                                {
                                    VehicleActor closeUptStartedActor = shop.FindVehicleByUID(QuickRepairedVehicleUID);
                                    ((IActor)closeUptStartedActor).TryGetFirstModule(out BuildingCarDockActorModule previousDockModule);
                                    previousDockModule.CurrentDock.DockedActor = null;
                                    _quickRepairWorkshop.DockedActor = closeUptStartedActor;
                                }
                            }
                            break;

                        case PerformanceShopHelper.VehicleDockPolicy.Dock_AutoSwitch:
                        case PerformanceShopHelper.VehicleDockPolicy.PromptUser:
                            {
                                // Swap order: hold the workshop's actor, empty the workshop, take
                                // the vehicle out of its old dock, put it in the workshop, then
                                // put the held actor in the old dock.
                                if (_quickRepairedVehiclePreviousDock != null)
                                {
                                    VehicleActor previousActor = _quickRepairWorkshop.DockedActor;
                                    _quickRepairWorkshop.DockedActor = null;
                                    VehicleActor closeUptStartedActor = shop.FindVehicleByUID(QuickRepairedVehicleUID);
                                    ((IActor)closeUptStartedActor).TryGetFirstModule(out BuildingCarDockActorModule previousDockModule);
                                    BuildingCarDock previousDock = previousDockModule.CurrentDock;
                                    previousDock.DockedActor = null;
                                    _quickRepairWorkshop.DockedActor = closeUptStartedActor;
                                    previousDock.DockedActor = previousActor;
                                }
                                else if (_dockPolicy == PerformanceShopHelper.VehicleDockPolicy.PromptUser)
                                {
                                    return;
                                }
                            }
                            break;

                        case PerformanceShopHelper.VehicleDockPolicy.AlreadyDocked:
                            break;

                        // Forbidden and any other unlisted policy start no repair.
                        default:
                            return;
                    }

                    QuickStartRepair();
                }
            }
        }

        /// <summary>
        /// Acts only on vehicles without a current dock and on a non-Forbidden policy. Dock_OnEmpty
        /// also marks the building Functionning. Dock_AutoSwitch overwrites the docked id without
        /// relocating the vehicle that held it.
        /// </summary>
        private void AlterProfileFollowingPolicy(GCU3PerformanceShopSaveData shopProfile)
        {
            if (_quickRepairedVehiclePreviousDock == null &&
                _quickRepairBuilding != null &&
                _dockPolicy != PerformanceShopHelper.VehicleDockPolicy.Forbidden)
            {
                switch (_dockPolicy)
                {
                    case PerformanceShopHelper.VehicleDockPolicy.AlreadyDocked:
                        break;

                    case PerformanceShopHelper.VehicleDockPolicy.PromptUser:
                        break;

                    case PerformanceShopHelper.VehicleDockPolicy.Dock_OnEmpty:
                        _quickRepairBuilding.DockedUId = _quickRepairedVehicleUID;
                        _quickRepairBuilding.Phase = BuildingPhase.Functionning;
                        break;

                    case PerformanceShopHelper.VehicleDockPolicy.Dock_AutoSwitch:
                        _quickRepairBuilding.DockedUId = _quickRepairedVehicleUID;
                        break;
                }
            }
        }

        /// <summary>
        /// Starts the free repair and then selects the workshop. It does nothing when no workshop
        /// was resolved.
        /// </summary>
        private void QuickStartRepair()
        {
            if (_quickRepairWorkshop != null)
            {
                _quickRepairWorkshop.StartFreeRepair();

                _quickRepairWorkshop.ForceSelection();
            }
        }

        /// <summary>
        /// Acts only after a successful job under PromptUser. It swaps the repaired vehicle with
        /// the actor the workshop currently holds through the warehouse, then starts another free
        /// repair.
        /// </summary>
        private void OnJobFinished(bool success, PerformanceShopGameMode shop)
        {
            if (success && _dockPolicy == PerformanceShopHelper.VehicleDockPolicy.PromptUser && _quickRepairWorkshop != null)
            {
                VehicleActor previousActor = _quickRepairWorkshop.DockedActor;
                VehicleActor lastRepairedActor = shop.FindVehicleByUID(_quickRepairedVehicleUID);
                shop.Warehouse.SwapVehicles(lastRepairedActor, previousActor);

                QuickStartRepair();
            }
        }

        /// <summary>
        /// Only clears references. The vehicle id and policy are kept.
        /// </summary>
        public override void Delete()
        {
            _quickRepairBuilding = null;
            _quickRepairedVehiclePreviousDock = null;
            _quickRepairWorkshop = null;
        }
    }
}
