/*
 * Base for modules that show or hide racer vehicles while a race runs. The constructor ties
 * enabling and disabling to the race mode's start and finish events. At game mode pre-start the
 * module subscribes to racer creation and removal, building one RacerInfo per racer that holds the
 * racer and the child objects that may be hidden. Update hands each RacerInfo to the abstract
 * UpdateRacer, where derived classes decide visibility. Delete undoes every subscription and
 * empties the list.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.Racer;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

namespace Drasario.Racing.Game
{
	/// <summary>
	/// Base module for any vehicle visibility modules. 
	/// </summary>
	public abstract class IVehiclesVisibilityModule : IGameModeModule
	{
		//=====================================================================
		#region Member variables
		//=====================================================================

		private RacersManagementModule _racersManagementModule;
		/// <summary>
		/// Capacity of 128 is reserved up front so adding racers does not grow the list in small
		/// steps.
		/// </summary>
		private List<RacerInfo> _racers = new(128);
		private RaceMode _raceMode;

		#endregion

		//---------------------------------------------------------------------
		#region Construction
		//---------------------------------------------------------------------

		protected IVehiclesVisibilityModule(RaceMode raceMode) : base(raceMode)
		{
			_raceMode = raceMode;
			// These subscriptions are made at construction, before pre-start, so the module reacts
			// to the first race start.
			_raceMode.RaceStarted += OnRaceStarted;
			_raceMode.RaceFinished += OnRaceFinished;
		}

		public override void Delete()
		{
			// Unsubscribes in reverse order of subscription before dropping the race mode
			// reference.
			_raceMode.RaceFinished -= OnRaceFinished;
			_raceMode.RaceStarted -= OnRaceStarted;
			_raceMode = null;

			_racers.Clear();
			_racers = null;

			// The management module is null when pre-start never found one, so there is nothing to
			// unsubscribe.
			if (_racersManagementModule != null)
			{
				_racersManagementModule.RacerGenerated -= OnRacerGenerated;
				_racersManagementModule.RacerRemoved -= OnRacerRemoved;
				_racersManagementModule = null;
			}

			base.Delete();	
		}

		#endregion

		//---------------------------------------------------------------------
		#region Event handlers
		//---------------------------------------------------------------------

		protected virtual void OnRaceStarted()
		{
			// This will enabled the module. Deriving classes should implement a mean of filtering on the order of calls between this method and the other _raceMode events
			IsEnabled = true;
		}

		/// <summary>
		/// Parameters are ignored here; finishing the race only disables the module.
		/// </summary>
		protected virtual void OnRaceFinished(bool playerGaveUp, float playerTime)
		{
			// This will disabled the module. Deriving classes should implement a mean of filtering on the order of calls between this method and the other _raceMode events
			IsEnabled = false;
		}

		#endregion

		//---------------------------------------------------------------------
		#region IGameModeModule methods implementation
		//---------------------------------------------------------------------

		public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			base.OnGameModePreStart(ref gameModeRequiredOperations);

			// The found module is stored in the field through the out parameter and is also
			// exposed to derived classes.
			if (GameMode.TryGetFirstModuleOfType(out _racersManagementModule))
			{
				// Entries from an earlier pre-start are dropped, because racers generated after
				// this point are added again.
				_racers.Clear();

				_racersManagementModule.RacerGenerated += OnRacerGenerated;
				_racersManagementModule.RacerRemoved += OnRacerRemoved;
			}
			else
			{
				Drasario.Common.Logger.LogError(GetType().Name, "No RacersManagementModule found");
			}
		}

		public override void Update(float dt)
		{
			// Each entry is visited in list order, which follows the order in which racers were
			// generated.
			foreach (RacerInfo racer in _racers)
			{
				UpdateRacer(racer);
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region Updating
		//---------------------------------------------------------------------

		protected abstract void UpdateRacer(RacerInfo racer);

		#endregion

		//---------------------------------------------------------------------
		#region Racers creation/destruction
		//---------------------------------------------------------------------

		protected virtual void OnRacerGenerated(IRacer racer)
		{
			// Goes through the virtual CreateRacerInfo, so a derived class can set the initial
			// display state.
			RacerInfo racerInfo = CreateRacerInfo(racer);
			_racers.Add(racerInfo);
		}

		protected virtual void OnRacerRemoved(IRacer racer)
		{
			// Linear search for the first entry with this racer; the entry is deleted, removed and
			// the search stops, so a racer that is not tracked leaves the list unchanged.
			int racersCount = _racers.Count;
			for (int index = 0; index < racersCount; ++index)
			{
				RacerInfo racerInfo = _racers[index];
				if (racerInfo._racer == racer)
				{
					racerInfo.Delete();
					_racers.RemoveAt(index);
					return;
				}
			}
		}

		/// <summary>
		/// The racer starts marked as displayed, and its hideable objects are the vehicle's direct
		/// children, without grandchildren.
		/// </summary>
		protected virtual RacerInfo CreateRacerInfo(IRacer racer)
		{
			RacerInfo racerInfo = new RacerInfo
			{
				_racer = racer,
				_isDisplayed = true,
			};

			int childCount = racer.VehicleActor.transform.childCount;
			for (int index = 0; index < childCount; ++index)
			{
				GameObject child = racer.VehicleActor.transform.GetChild(index).gameObject;

				// Do not hide those
				if (child.GetComponent<IARElement>() != null || child.GetComponent<IARComponent>() != null)
				{
					continue;
				}

				racerInfo._hideableChildren.Add(child);
			}

			return racerInfo;
		}

		/// <summary>
		/// Holds what the module tracks for one racer. The _isDisplayed flag is what UpdateRacer
		/// compares against; it is not read back from the objects each frame.
		/// </summary>
		protected class RacerInfo : IDeletable
		{
			public IRacer _racer;
			public List<GameObject> _hideableChildren = new();
			public bool _isDisplayed;

			/// <summary>
			/// Clears the references so that a removed entry holds no scene objects.
			/// </summary>
			public void Delete()
			{
				_racer = null;
				_hideableChildren.Clear();
				_hideableChildren = null;
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region Properties
		//---------------------------------------------------------------------

		public override bool HasUpdate => true;
		/// <summary>
		/// Exposes the live list, not a copy, to derived classes.
		/// </summary>
		protected List<RacerInfo> Racers => _racers;
		protected RacersManagementModule RacersManagementModule => _racersManagementModule;

		#endregion
	}
}
