/*
 * Lets a player cycle through a list of vehicle save entries as a carousel, where the current
 * index picks the entry that VehicleSaveData returns. The next and previous methods wrap that
 * index and raise press flags that the UI can read and clear through the public properties.
 */
using System.Collections.Generic;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
	public sealed partial class FreeplayVehicleSelectionDataElement : VehicleSelectionDataElement, ICarouselUIDataProvider
	{
		public FreeplayVehicleSelectionDataElement(List<GCU3VehicleSaveData> vehicleSaveDataList, int? specificPlayerIndex)
			: base(vehicleSaveDataList != null && vehicleSaveDataList.Count > 0 ? vehicleSaveDataList[0] : null, specificPlayerIndex: specificPlayerIndex)
		{
			_vehicleSaveDataList = vehicleSaveDataList;
		}

		private readonly List<GCU3VehicleSaveData> _vehicleSaveDataList;
		private int _currentSaveDataIndex;
		private bool _isLeftPressRequested;
		private bool _isRightPressRequested;

		public override GCU3VehicleSaveData VehicleSaveData => _vehicleSaveDataList[_currentSaveDataIndex];
		/// <summary>
		/// Icons show only when there is more than one entry to switch between.
		/// </summary>
		public bool ShowCarouselIcons => _vehicleSaveDataList.Count > 1;
		public bool IsLeftPressRequested { get => _isLeftPressRequested; set => _isLeftPressRequested = value; }
		public bool IsRightPressRequested { get => _isRightPressRequested; set => _isRightPressRequested = value; }
		public int CarouselPipsCount => _vehicleSaveDataList?.Count ?? 0;

		public void SelectNextVehicleSaveData()
		{
			_currentSaveDataIndex++;
			// With 3 entries and the index at 2, the index becomes 3 and then wraps to 0.
			if (_currentSaveDataIndex >= _vehicleSaveDataList.Count)
			{
				_currentSaveDataIndex = 0;
			}
			_isRightPressRequested = true;
		}

		public void SelectPreviousVehicleSaveData()
		{
			_currentSaveDataIndex--;
			// Going back from 0 gives -1, which wraps to the last entry, index 2 when there are 3
			// entries.
			if (_currentSaveDataIndex < 0)
			{
				_currentSaveDataIndex = _vehicleSaveDataList.Count - 1;
			}
			_isLeftPressRequested = true;
		}
	}
}
