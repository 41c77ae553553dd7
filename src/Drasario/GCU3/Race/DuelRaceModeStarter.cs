/*
 * Starts a duel from an inspector-chosen race and vehicle preset. It looks up the race description
 * and generates vehicle save data. It passes one copy of that data, or two for splitscreen, to
 * DuelStarterHelper, then awaits the game mode start with the prepared data.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Race
{
	[UseVisualElements]
	public sealed class DuelRaceModeStarter : IRaceModeStarter
	{
		[Header("Race")]
		[SerializeField]
		[UniqueIdLinker(typeof(IRaceDescription))]
		private UniqueId _raceUniqueId = UniqueId.Invalid;

		[SerializeField]
		private bool _isSplitscreen;

		[Header("Vehicle")]
		[SerializeField]
		private VehiclePreset _playerVehiclePreset;

		/// <summary>
		/// Being async void, this returns to its caller at the first await and cannot be awaited.
		/// </summary>
		public override async void StartRaceMode()
		{
			RaceDescription raceDescription = DatabaseManager.Instance.GetCatalog<RacesCatalog>().GetDescription(_raceUniqueId);
			GCU3.Vehicle.GCU3VehicleSaveData vehicleSaveData = _playerVehiclePreset.GenerateVehicleSaveData();

			System.Collections.Generic.List<GCU3.Vehicle.GCU3VehicleSaveData> vehicleDatas;

			// If it's a splitscreen, we give to the manager two vehicle save datas. Else, we only give one.
			if (_isSplitscreen)
			{
				// The same generated save data is added twice, so both splitscreen players get the
				// same vehicle configuration.
				vehicleDatas = new(2) { vehicleSaveData, vehicleSaveData };
			}
			else
			{
				vehicleDatas = new(1) { vehicleSaveData };
			}

			DuelStarterHelper.PrepareRaceMode(new GCU3Race(raceDescription), vehicleDatas, new FreePlayPostRaceHandler(), out GCU3RaceModeData gcu3racemodeData, out GameModeInfo gmInfo);

			await GameModeManager.Instance.StartGameMode(gmInfo, gcu3racemodeData);
		}
	}
}
