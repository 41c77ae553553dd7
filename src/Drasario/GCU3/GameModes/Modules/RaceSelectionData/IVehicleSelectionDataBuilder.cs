/*
 * A contract that asynchronously builds vehicle selection items from a vehicle filter, a selection
 * override and a nullable player index.
 */
using System;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using System.Threading.Tasks;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
	public interface IVehicleSelectionDataBuilder
	{
		Task<ScrollableItemsData.ScrollableItemsData> Build(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, Nullable<int> specificPlayerIndex);
	}
}
