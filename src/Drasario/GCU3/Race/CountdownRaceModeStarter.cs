/*
 * Starts a countdown race from values set in the inspector. It looks up the race description by
 * id, builds vehicle save data from the player preset, and passes a one- or two-entry vehicle list
 * with a free-play post-race handler to CountdownStarterHelper. It then awaits the game mode
 * manager starting the resulting game mode.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using UnityEngine;

namespace Drasario.GCU3.Race
{
	[UseVisualElements]
	public sealed class CountdownRaceModeStarter : IRaceModeStarter
	{
		[Header("Race")]
		[SerializeField, UniqueIdLinker(typeof(Drasario.Racing.Catalogs.IRaceDescription))] private UniqueId _raceUniqueId = UniqueId.Invalid;

		[SerializeField] private bool _isSplitscreen = false;

		[Header("Vehicle")]
		[SerializeField] private Vehicle.Configuration.VehiclePreset _playerVehiclePreset;

		/// <summary>
		/// Being async void, this cannot be awaited by its caller, and exceptions from the awaited
		/// start do not return to the caller.
		/// </summary>
		public override async void StartRaceMode()
		{
			var raceDescription = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<RacesCatalog>().GetDescription(_raceUniqueId);

			var vehicle = _playerVehiclePreset.GenerateVehicleSaveData();
			
			List<GCU3VehicleSaveData> vehicles;
			if (_isSplitscreen)
			{
				// Split-screen adds the same vehicle object twice, so both players get identical
				// preset data.
				vehicles = new List<GCU3VehicleSaveData>(2);
				vehicles.Add(vehicle);
				vehicles.Add(vehicle);
			}
			else
			{
				vehicles = new List<GCU3VehicleSaveData>(1);
				vehicles.Add(vehicle);
			}
			
			CountdownStarterHelper.PrepareRaceMode(new GCU3Race(raceDescription), vehicles, new FreePlayPostRaceHandler(), out var raceModeData, out var gameModeInfo);

			await BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.StartGameMode(gameModeInfo, raceModeData);
		}
	}
}
