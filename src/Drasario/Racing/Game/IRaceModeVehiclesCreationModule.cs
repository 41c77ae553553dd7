/*
 * Abstract contract for building racer vehicles. Public methods create the players' or the
 * opponents' vehicles as a batch and return one async operation for the batch. Protected methods
 * create a single vehicle actor per racer. Opponents take an explicit vehicle actor to build from,
 * and both paths share one settings struct.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using Drasario.Vehicle;



namespace Drasario.Racing.Game
{
	public abstract class IRaceModeVehiclesCreationModule : IGameModeModule
	{
		public IRaceModeVehiclesCreationModule(IGameMode gameMode) : base(gameMode)
		{
		}

		/// <summary>
		/// Settings applied to every vehicle in one creation batch: whether the race is multiplayer
		/// and whether the front position is used.
		/// </summary>
		public struct VehicleCreationGlobalSettings
		{
			public bool isMultiplayer;
			public bool useFrontPosition;

			public VehicleCreationGlobalSettings(bool isMultiplayer, bool useFrontPosition)
			{
				this.isMultiplayer = isMultiplayer;
				this.useFrontPosition = useFrontPosition;
			}
		}

		public abstract IAsyncOperation CreatePlayersVehicles(List<PlayerRacerData> playersData, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null);

		public abstract IAsyncOperation CreateOpponentsVehicles(List<OpponentRacerData> opponentRacersData, VehicleActor vehicleActor, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null);

		protected abstract IAsyncOperation CreatePlayerVehicleActor(PlayerRacerData playerData, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null);

		protected abstract IAsyncOperation CreateOpponentVehicleActor(OpponentRacerData opponentData, VehicleActor vehicleActor, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null);
	}
}
