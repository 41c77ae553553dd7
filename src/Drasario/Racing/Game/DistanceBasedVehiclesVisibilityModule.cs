using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.Racing.Game
{
	/// <summary>
	/// Shows or hide racers when the distance with the Hero is higher/lower than the specified threshold.
	/// </summary>
	public class DistanceBasedVehiclesVisibilityModule : ISinglePlayerVehiclesVisibilityModule
	{
		//---------------------------------------------------------------------
		#region Members
		//---------------------------------------------------------------------

		private readonly float _sqrShowDistance = 12.0f * 12.0f;	// Squared distance
		/// <summary>
		/// Hiding happens below 10 and showing above 12, so a racer between 10 and 12 keeps its
		/// state and does not flicker at the edge.
		/// </summary>
		private readonly float _sqrHideDistance = 10.0f * 10.0f;	// Squared distance

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction/Init
		//---------------------------------------------------------------------

		public DistanceBasedVehiclesVisibilityModule(RaceMode raceMode, DistanceBasedVehiclesVisibilityModuleSettings settings) : base(raceMode)
		{
			// Construction with parameters, to avoid reading the settings in a coroutine, from which we cannot get its lifetime.
			if (settings != null)
			{
				// Squared here once so each frame compares squared distances with no square root;
				// e.g. ShowDistance 12 gives 144.
				_sqrShowDistance = settings.ShowDistance * settings.ShowDistance;
				_sqrHideDistance = settings.HideDistance * settings.HideDistance;
			}
			else
			{
				// Without settings the 12 and 10 defaults above stay in place.
				Drasario.Common.Logger.LogWarning(GetType().Name, "No settings were provided for the visibility module. Will use defaults.");
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region ISinglePlayerVehiclesVisibilityModule methods implementation
		//---------------------------------------------------------------------

		protected override IVehiclesVisibilityModule.RacerInfo CreateRacerInfo(IRacer racer)
		{
			// The display state is taken from the first hideable child; a vehicle with no hideable
			// child would throw here.
			IVehiclesVisibilityModule.RacerInfo racerInfo = base.CreateRacerInfo(racer);
			racerInfo._isDisplayed = racerInfo._hideableChildren[0].activeSelf;
			return racerInfo;
		}

		protected override void UpdateRacer(IVehiclesVisibilityModule.RacerInfo racer)
		{
			// The hero itself is never hidden, and nothing is updated before a hero is known.
			if (Hero == null || racer._racer == Hero)
			{
				return;
			}

			Vector3 heroToRacer = ComputeHeroToRacer(racer);
			bool isBehindHero = IsBehindHero(heroToRacer);

			// Only racers in front of the hero are hidden; any racer behind it is always shown.
			if (racer._isDisplayed)
			{
				// Visible or appearing
				if (!isBehindHero && ComputeSqrDistance(heroToRacer) < _sqrHideDistance)
				{
					// Too close -> hide it except if it is behind
					ShowRacer(racer, false);
				}
			}
			else
			{
				// Hidden or disappearing
				if (isBehindHero)
				{
					// Behind -> display it if it is hidden
					ShowRacer(racer, true);
				}
				else
				{
					// A hidden racer in front comes back only past the show distance, not as soon
					// as it leaves the hide distance.
					if (ComputeSqrDistance(heroToRacer) > _sqrShowDistance)
					{
						// Too far -> display it
						ShowRacer(racer, true);
					}
				}
			}
		}

		/// <summary>
		/// Toggles every hideable child and keeps the stored flag in step with them.
		/// </summary>
		private void ShowRacer(IVehiclesVisibilityModule.RacerInfo racer, bool show)
		{
			foreach (GameObject child in racer._hideableChildren)
			{
				child.SetActive(show);
			}

			racer._isDisplayed = show;
		}

		/// <summary>
		/// Vector from the hero to the racer in world space.
		/// </summary>
		private Vector3 ComputeHeroToRacer(IVehiclesVisibilityModule.RacerInfo racer)
		{
			IVehicleActor racerActor = racer._racer.VehicleActor;
			Vector3 heroPos = Hero.VehicleActor.transform.position;
			return racerActor.transform.position - heroPos;
		}

		private float ComputeSqrDistance(Vector3 heroToRacer)
		{
			// This is for performance reasons (and also because we don't care too much about the exact distance
			return heroToRacer.sqrMagnitude;
		}

		/// <summary>
		/// A negative dot product with the hero's forward means the racer is in the half-space
		/// behind the hero.
		/// </summary>
		private bool IsBehindHero(Vector3 heroToRacer)
		{
			return Vector3.Dot(Hero.VehicleActor.transform.forward, heroToRacer) < 0.0f;
		}

		#endregion
	}
}
