/*
 * Limits engineer point-of-interest requests to one building's spots. GetFreePOI collects that
 * building's eligible spots and lets the owning module choose among them. Occupy and release go
 * straight to the module, which keeps the occupancy state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class AssignedBuildingPOIProvider : IEngineerPOIProvider, IDisposable
    {
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public AssignedBuildingPOIProvider(EngineersPOIModule owningPOIModule, IBuilding building)
        {
            _owningPOIModule = owningPOIModule;
            _building = building;
        }
        
        public void Dispose()
        {
            // After Dispose, the interface methods dereference these null fields, so the provider
            // must not be used again.
            _owningPOIModule = null;
            _building = null;
        }
        
        IEngineerPOI IEngineerPOIProvider.GetFreePOI(EngineerPOIUsageFlags usageFlags)
        {
            // The list is reused across calls and passed by ref, so the callee may fill or replace
            // it. Clearing it first keeps spots from an earlier request out of this one.
            _buildingSpotsCache.Clear();
            _building.EngineerSpots.RetrieveEligibleSpots(ref _buildingSpotsCache);
            return _owningPOIModule.GetFreePOI(usageFlags, _buildingSpotsCache);
        }

        bool IEngineerPOIProvider.OccupyPOI(IEngineerPOI engineerPOI, object occupant)
        {
            return _owningPOIModule.OccupyPOI(engineerPOI, occupant);
        }

        bool IEngineerPOIProvider.ReleasePOI(IEngineerPOI engineerPOI, object occupant)
        {
            return _owningPOIModule.ReleasePOI(engineerPOI, occupant);
        }

        private EngineersPOIModule _owningPOIModule;
        private IBuilding _building;
        private List<IEngineerRuntimeSpot> _buildingSpotsCache = new List<IEngineerRuntimeSpot>();
    }
}
