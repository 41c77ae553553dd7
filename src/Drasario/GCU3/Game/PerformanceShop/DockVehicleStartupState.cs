/*
 * Before the shop runs, rewrites the owner's save data so that a vehicle is recorded as docked in
 * a chosen building. PreStartup can skip vehicles that already have a dock. It then picks a dock
 * through PerformanceShopHelper, either the best one overall or the first acceptable one from a
 * list of wanted building ids. AlterProfileFollowingPolicy applies the returned policy to the save
 * data. Startup is empty, so all the work happens on save data.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;

using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class DockVehicleStartupState : StartupState
    {
        private UniqueId _dockingVehicleUID = UniqueId.Invalid;
        private bool _evenIfAlreadyDocked = true;
        /// <summary>
        /// Remains Forbidden, with _chosenDock null, when PreStartup returns early, so nothing is
        /// altered.
        /// </summary>
        private PerformanceShopHelper.VehicleDockPolicy _dockPolicy = PerformanceShopHelper.VehicleDockPolicy.Forbidden;
        private GCU3BuildingDockableSaveData _chosenDock = null;
        private List<int> _wantedBuildingIdList = null;

        public DockVehicleStartupState(UniqueId dockingVehicleUID, bool evenIfAlreadyDocked = false, List<int> wantedBuildingIdList = null)
        {
            _dockingVehicleUID = dockingVehicleUID;
            _wantedBuildingIdList = wantedBuildingIdList;
            _evenIfAlreadyDocked = evenIfAlreadyDocked;
        }

        protected override void PreStartup(GCU3PerformanceShopSaveData shopOwnerProfile)
        {
            // When false, a vehicle that already has a dock returns before
            // AlterProfileFollowingPolicy runs, which leaves the save data untouched.
            if (!_evenIfAlreadyDocked)
            {
                GCU3BuildingDockableSaveData currentDock = PerformanceShopHelper.GetVehicleCurrentDock(shopOwnerProfile, (int)_dockingVehicleUID);
                if (currentDock != null)
                    return;
            }

            if (_wantedBuildingIdList == null)
            {
                _chosenDock = PerformanceShopHelper.SelectBestDockCandidate(shopOwnerProfile, (int)_dockingVehicleUID, out _dockPolicy);
            }
            else
            {
                // Wanted ids are tried in order, and the first that gives a dock with a policy
                // earlier than Forbidden in the enum wins. Otherwise the dock is reset to null so
                // a refused candidate is never applied. Example: for ids {3, 8}, if 3 yields
                // Forbidden and 8 yields Dock_OnEmpty, the dock from 8 is used. An empty list
                // leaves no dock.
                for (int i = 0; i < _wantedBuildingIdList.Count; i++)
                {
                    _chosenDock = PerformanceShopHelper.SelectBestDockCandidateWithBuildingId(shopOwnerProfile, (int)_dockingVehicleUID, out _dockPolicy, _wantedBuildingIdList[i]);
                    if (_chosenDock != null && _dockPolicy < PerformanceShopHelper.VehicleDockPolicy.Forbidden)
                        break;
                    else
                        _chosenDock = null;
                }
            }

            AlterProfileFollowingPolicy(shopOwnerProfile);
        }

        protected override void Startup(PerformanceShopGameMode shop)
        {
        }

        /// <summary>
        /// Only Dock_OnEmpty and Dock_AutoSwitch change save data. AlreadyDocked, PromptUser and
        /// any other policy leave it as it was.
        /// </summary>
        private void AlterProfileFollowingPolicy(GCU3PerformanceShopSaveData shopProfile)
        {
            if (_chosenDock != null)
            {
                switch (_dockPolicy)
                {
                    case PerformanceShopHelper.VehicleDockPolicy.AlreadyDocked:
                        break;

                    case PerformanceShopHelper.VehicleDockPolicy.PromptUser:
                        break;

                    case PerformanceShopHelper.VehicleDockPolicy.Dock_OnEmpty:
                        {
                            // The vehicle's old dock is looked up before the chosen dock is given
                            // its id. After that assignment the search could return the chosen
                            // dock itself. The old dock is then emptied and set to Idle, and the
                            // chosen one is marked Functionning.
                            GCU3BuildingDockableSaveData previousDock = shopProfile.Buildings.ConvertAllSubClassOf<GCU3BuildingDockableSaveData>().Find((GCU3BuildingDockableSaveData profile) => profile.DockedUId == _dockingVehicleUID);
                            _chosenDock.DockedUId = _dockingVehicleUID;
                            _chosenDock.Phase = BuildingPhase.Functionning;
                            if (previousDock != null)
                            {
                                previousDock.DockedUId = UniqueId.Invalid;
                                previousDock.Phase = BuildingPhase.Idle;
                            }
                        }
                        break;

                    case PerformanceShopHelper.VehicleDockPolicy.Dock_AutoSwitch:
                        {
                            // Swaps occupants: the vehicle shown in the chosen dock moves to the
                            // dock the incoming vehicle leaves, and phases stay as they were. If
                            // the incoming vehicle had no dock, the displaced id is simply
                            // overwritten.
                            UniqueId previousShownVehicleUID = _chosenDock.DockedUId;
                            GCU3BuildingDockableSaveData previousDock = shopProfile.Buildings.ConvertAllSubClassOf<GCU3BuildingDockableSaveData>().Find((GCU3BuildingDockableSaveData profile) => profile.DockedUId == _dockingVehicleUID);
                            if (previousDock != null)
                            {
                                previousDock.DockedUId = previousShownVehicleUID;
                            }
                            _chosenDock.DockedUId = _dockingVehicleUID;
                        }
                        break;
                }
            }
        }

        public override void Delete()
        {
            _chosenDock = null;
        }
    }
}
