using System.Collections.Generic;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
	/// <summary>
	/// Construction and state of <see cref="FreeplayVehicleSelectionDataElement"/>: one button holding the presets
	/// of one vehicle, browsed as a carousel that starts on the first one.
	/// </summary>
	public sealed partial class FreeplayVehicleSelectionDataElement
	{
		private List<GCU3VehicleSaveData> _vehicleSaveDataList;
		private int _currentSaveDataIndex;
		private bool _isLeftPressRequested;
		private bool _isRightPressRequested;

		public FreeplayVehicleSelectionDataElement(in List<GCU3VehicleSaveData> vehicleSaveDataList, in System.Nullable<int> specificPlayerIndex = null) :
			base(vehicleSaveDataList[0], false, false, specificPlayerIndex)
		{
			_vehicleSaveDataList = vehicleSaveDataList;
			_currentSaveDataIndex = 0;
		}
	}
}
