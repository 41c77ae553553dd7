using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.Assertions;

namespace Drasario.Racing.Race.UI
{
	/// <summary>
	/// This is the typical metrics manager. The internal metrics will be checked each frame for your UI Element to fill.
	/// Typical input : the car xxx KM.H
	/// </summary>
	public abstract class UIRacerMetricsBehaviour : MonoBehaviour, IRacerViewComponent
	{
		private IRacer _racer = null;
		private IVehicleActor _actor = null;

		protected IRacer Racer => _racer;
		protected IVehicleActor Actor => _actor;

		protected virtual void OnDestroy()
		{
			_racer = null;
			_actor = null;
		}

		/// <summary>
		/// Racer and actor must be set before RacerViewInitialized, because the overrides read
		/// Actor.
		/// </summary>
		void IRacerViewComponent.Initialize(RacerView racerView)
		{
			_racer = racerView.Racer;
			_actor = _racer.VehicleActor;
			RacerViewInitialized(racerView);
		}

		/// <summary>
		/// Initialize the behaviour for into a NON-racer View mode.
		/// Needed for Racing Menu for instance.
		/// </summary>
		/// <param name="vehicleActor"></param>
		public void Initialize(IVehicleActor vehicleActor)
		{
			// Only the actor is set here; Racer stays null and RacerViewInitialized is not called.
			_actor = vehicleActor;
		}

		protected virtual void RacerViewInitialized(RacerView racerView)
		{
		}
	}
}
