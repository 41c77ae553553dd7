/*
 * Initializes the drive-rating multiplier display with the view of the current game mode's first
 * RacePlayer racer; the racers module and such a racer must exist, because neither lookup is
 * checked.
 */
using Drasario.GCU3.UI.DriveRating;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public sealed class RewardDriveRatingMultiplierUI : MonoBehaviour
	{
		[SerializeField] private DriveRatingMultiplierUI _driveRatingMultiplier;

		public void InitializeDriveRatingPoints()
		{
			IRacersManagementModule racersModule;
			Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out racersModule);
			IRacer player = racersModule.GetFirstRacer(ActorType.RacePlayer);

			_driveRatingMultiplier.Initialize(player.View);

		}
	}
}
