/*
 * Settings component of the race mode that holds the current race and its track and owns the race
 * chrono. Load stores the race and track, then runs a coroutine that waits a frame before
 * initializing the chrono. SetRace does the same setup immediately. Initializing the chrono reuses
 * a RaceChrono found on a direct child or creates a new child, initializes it with these settings
 * and then raises ChronoInitialized. Delete, called from OnDestroy, drops every subscriber.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Markers;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace Drasario.Racing.Game
{
	public class RaceModeSettings : IVehicleGameModeSettings
	{
		//---------------------------------------------------------------------
		#region Types Definition
		//---------------------------------------------------------------------

		public delegate void StartPositionChangedDelegate(Transform spawnPoint);

		#endregion

		//=====================================================================
		#region Attributes
		//=====================================================================

		//---------------------------------------------------------------------
		#region Member Variables
		//---------------------------------------------------------------------

		RouteMode _routeMode;

		/// <summary>
		/// Found among the direct children or created as a child by InitializeChrono, and then
		/// reused.
		/// </summary>
		private RaceChrono _raceChrono;

		private IRace _race;

		/// <summary>
		/// Derived from the race; null means no track, and ReverseTrack then reads false.
		/// </summary>
		private ITrack _track;

		#endregion

		//---------------------------------------------------------------------
		#region Checkpoints Settings
		//---------------------------------------------------------------------

		public static readonly int MIN_CHECKPOINT_COUNT = 0;
		/// <summary>
		/// Bounds on the number of checkpoints.
		/// </summary>
		public static readonly int MAX_CHECKPOINT_COUNT = 16;

		#endregion

		//---------------------------------------------------------------------
		#region Events
		//---------------------------------------------------------------------

		private Action _chronoInitializedEvent;

		public event Action ChronoInitialized
		{
			add
			{
				// Removing the handler first keeps a handler registered twice from being called
				// twice.
				_chronoInitializedEvent -= value;
				_chronoInitializedEvent += value;
			}
			remove
			{
				_chronoInitializedEvent -= value;
			}
		}

		#endregion

		#endregion

		//---------------------------------------------------------------------
		#region MonoBehaviour methods
		//---------------------------------------------------------------------

		protected void OnDestroy()
		{
			// Destroying the object also clears the ChronoInitialized subscribers.
			Delete();
		}

		protected virtual void OnEnable()
		{
			_ = BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance == null;
		}

		//---------------------------------------------------------------------
		#endregion
		#region IDeletable methods implementation
		//---------------------------------------------------------------------

		public override void Delete()
		{
			_chronoInitializedEvent = null;
		}

		#endregion

		//---------------------------------------------------------------------
		#region Public Methods
		//---------------------------------------------------------------------

		public IAsyncOperation Load(RaceModeData raceModeData)
		{
			if (!Application.isPlaying)
			{
				// Only logged; the load continues even outside play mode.
				Drasario.Common.Logger.LogError(nameof(RaceModeSettings), "You are trying to load the race mode settings in the editor using Load(), use LoadEditor() instead.");
			}

			// Race and track are set before the asynchronous part starts, so Race and ReverseTrack
			// answer right after Load returns.
			_race = raceModeData.Race;
			_track = RaceModeHelpers.GetTrackFromRace(_race);

			return LoadInternal(raceModeData);
		}

		public bool IsChronoInitialized()
		{
			// False when no chrono exists yet, or when its checkpoint sequence is not initialized.
			return _raceChrono != null && _raceChrono.IsCheckpointSequenceInitialized();
		}

		//---------------------------------------------------------------------
		#endregion
		#region Public Getters
		//---------------------------------------------------------------------

		public RouteMode Mode => _routeMode;

		public bool ReverseTrack => _track?.IsReversedTrack ?? false;

		/// <summary>
		/// Reads _race directly, so it needs Load or SetRace to have run first.
		/// </summary>
		public bool IsLooping => _race.IsLooping;

		/// <summary>
		/// At least one lap; a race with a lap count of 0 or less gives 1.
		/// </summary>
		public virtual int LapCount => Math.Max(1, _race.LapCount);

		public RaceChrono Chrono => _raceChrono;

		public IRace Race => _race;

		#endregion

		//---------------------------------------------------------------------
		#region Protected methods
		//---------------------------------------------------------------------

		protected virtual IAsyncOperation LoadInternal(RaceModeData raceModeData)
		{
			// The operation is started here and returned already running, so the caller can follow
			// its progress.
			IAsyncOperation op = new IAsyncOperation(LoadingCoroutine(raceModeData), "LoadRaceModeSettings");
			op.ShowProgression = true; // this is the long task
			op.Execute();

			return op;
		}

		protected IEnumerator LoadingCoroutine(RaceModeData raceModeData)
		{
			// Create the scene objects
			yield return null; // wait a frame before logically loading the rest
			// Runs one frame after Load, using the race from the same data that Load stored.
			InitializeChrono(raceModeData.Race);
		}

		/// <summary>
		/// Sets up the race and initializes the chrono at once, without the frame wait of Load.
		/// </summary>
		public void SetRace(IRace race)
		{
			_race = race;
			_track = RaceModeHelpers.GetTrackFromRace(_race);
			InitializeChrono(race);
		}

		protected void InitializeChrono(IRace race)
		{
			// Create a chrono if needed
			if (_raceChrono == null)
			{
				// Looks only at direct children and keeps the first RaceChrono found;
				// grandchildren are not searched.
				Transform gameModeTransform = gameObject.transform;
				int childCount = transform.childCount;
				for (int childIndex = 0; childIndex < childCount; ++childIndex)
				{
					Transform child = gameModeTransform.GetChild(childIndex);
					_raceChrono = child.GetComponent<RaceChrono>();
					if (_raceChrono != null)
					{
						break; // found a valid chrono
					}
				}
			}

			if (_raceChrono == null)
			{
				// create an instance
				GameObject chronoGO = new GameObject("RaceChrono");
				// Parented under this object so the child search finds it on later calls.
				chronoGO.transform.SetParent(transform);

				_raceChrono = chronoGO.AddComponent<RaceChrono>();
			}

			#region Initialize checkpoints

			// Runs on every call, whether the chrono was just found, just created or kept from
			// before.
			_raceChrono.Init(this, true);

			#endregion
			#region Send Events

			// Subscribers are told only after the chrono has been initialized.
			if (_chronoInitializedEvent != null)
				_chronoInitializedEvent.Invoke();

			#endregion
		}

		#endregion
	}
}
