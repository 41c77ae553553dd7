/*
 * When the shop starts, finds the given vehicle's actor and, if it sits in a dock whose blueprint
 * matches the requested one, forces selection of that dock. PreStartup is empty, so the save data
 * stays unchanged.
 */
using UnityEngine;

using Drasario.Core;
using Drasario.Game.Actor;

using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game.Actor;

using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class CloseUpStartupState : StartupState
    {
        private UniqueId _closeUpVehicleUID = UniqueId.Invalid;
        private UniqueId _buildingBlueprintUID = UniqueId.Invalid;

        public UniqueId CloseUpVehicleUID => this._closeUpVehicleUID;

        public CloseUpStartupState(UniqueId closeUpVehicleUID, UniqueId buildingBlueprintUID)
        {
            _closeUpVehicleUID = closeUpVehicleUID;
            _buildingBlueprintUID = buildingBlueprintUID;
        }

        protected override void PreStartup(GCU3PerformanceShopSaveData shopOwnerProfile) { }

        protected override void Startup(PerformanceShopGameMode shop)
        {
            VehicleActor carActor = shop.FindVehicleByUID(CloseUpVehicleUID);
            BuildingCarDockActorModule dockModule = null;
            // Nothing happens if no actor with this id is found or the actor has no dock module.
            if (carActor != null && ((IActor)carActor).TryGetFirstModule(out dockModule))
            {
                if (CheckDockEligibility(dockModule))
                {
                    dockModule.CurrentDock.ForceSelection();
                }
            }
        }

        private bool CheckDockEligibility(BuildingCarDockActorModule closeUpdDockModule)
        {
            BuildingCarDock dock = closeUpdDockModule.CurrentDock;

            // A blueprint id of -1 accepts a dock of any blueprint. A vehicle that is not
            // currently in a dock is never selected.
            return (dock != null &&
                    (_buildingBlueprintUID == -1 || dock.ProfileBlueprint.UniqueId == _buildingBlueprintUID));
        }

        public override void Delete()
        {

        }
    }
}
