/*
 * A contract that turns a read-only list of saved vehicles into ScrollableItemsData for race
 * selection. It takes an optional forced game mode, which defaults to null, and both arguments are
 * passed as in parameters.
 */
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Vehicle;
using System.Collections.Generic;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
	public interface IRaceSelectionDataBuilder
	{
		/// <summary>
		/// Build the ScrollableItemsData for RacingMode.
		/// </summary>
		ScrollableItemsData.ScrollableItemsData Build(
			in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList,
			in ProjectSpecificGameMode? forcedRaceMode = null);
	}
}
