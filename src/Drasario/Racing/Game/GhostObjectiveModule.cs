/*
 * Ties ghost racers to objective times: each time slot gets one record-driven racer, which replays
 * the stored ghost record whose time lies closest to that objective. Before start it finds the
 * racers, ghost record handler and add-ghost modules. It then queues loading of the race's ghost
 * bank, finds the hero's vehicle save data and queues one ghost per slot built from it. As racers
 * are generated, record-controlled non-player ones take the first free slot, and removed racers
 * free theirs. Slots live in _objectiveTimeRacer, where a null value marks a free slot.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Racing.Ghosts;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Save;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using static Drasario.Racing.Ghosts.GhostRecordBank;

namespace Drasario.Racing.Game
{
	[UseVisualElements]
	public class GhostObjectiveModuleParameters : IGameModeModuleParameters
	{
		public LocalizedString GhostDefaultName => _ghostDefaultName;

		[SerializeField]
		private LocalizedString _ghostDefaultName;
	}

	public class GhostObjectiveModule : IGameModeModule
	{
		/// <summary>
		/// Adding first removes the same handler, so a handler subscribed twice is still invoked
		/// once per assignment.
		/// </summary>
		public event Action<IRacer> ObjectiveAssigned
		{
			add
			{
				_objectiveAssignedEvent -= value;
				_objectiveAssignedEvent += value;
			}
			remove => _objectiveAssignedEvent -= value;
		}

		public GhostObjectiveModule(IGameMode gameMode, List<TimeSpan> objectiveTimes = null, GhostObjectiveModuleParameters parameters = null) : base(gameMode)
		{
			_parameters = parameters;
			// Times are only stored as free slots here; ghosts for them are created in
			// OnGameModePreStart.
			PopulateObjectiveTimes(objectiveTimes);
		}

		public override void Delete()
		{
			_addGhostModule = null;
			if(_racersManagementModule != null)
			{
				_racersManagementModule.RacerGenerated -= OnRacerGenerated;
				_racersManagementModule.RacerRemoved -= OnRacerRemoved;
			}
			_racersManagementModule = null;
			_ghostRecordHandlerModule = null;
			_ghostRecordBank = null;
			_hereSaveData = null;
			if(_objectiveTimeRacer != null)
			{
				_objectiveTimeRacer.Clear();
				_objectiveTimeRacer = null;
			}
			_parameters = null;
			base.Delete();
		}

		public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			// Each lookup runs only while its reference is still null.
			if(_racersManagementModule == null && GameMode.TryGetFirstModuleOfType<RacersManagementModule>(out _racersManagementModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"This gameMode should have a RacerManagementModule");
			}
			_racersManagementModule.RacerGenerated += OnRacerGenerated;
			_racersManagementModule.RacerRemoved += OnRacerRemoved;

			if(_ghostRecordHandlerModule == null && GameMode.TryGetFirstModuleOfType<GhostRecordHandlerModule>(out _ghostRecordHandlerModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"This gameMode should have a GhostRecordHandler");
			}

			if(_addGhostModule == null && GameMode.TryGetFirstModuleOfType<AddGhostModule>(out _addGhostModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"This gameMode should have a AddGhostModule");
			}

			RaceModeData raceModeData = (GameMode as RaceMode).RaceModeData;
			string raceName = raceModeData.Race.RaceName;
			// The bank load is queued before the ghost creation below, in the same operations the
			// game mode runs before starting.
			gameModeRequiredOperations.AddOperation(new IAsyncOperation(LoadGhostBankCoroutine(raceName), "LoadGhostCoroutine"));
			// With several hero racers, the last one's save data is kept.
			foreach(IRacerData racer in raceModeData.PredefinedRacers)
			{
				if(racer.RacerCreationData.IsHero)
				{
					_hereSaveData = racer.VehicleSaveData;
				}
			}
			if(_hereSaveData == null)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"Can't find a hero profile in the racemode data");
				return;
			}

			string ghostNameDefault = null;
			if(_parameters != null)
			{
				ghostNameDefault = _parameters.GhostDefaultName.Text;
			}
			// One ghost per stored objective time, built from the hero's vehicle and added to the
			// same queue; these racers get their slots through OnRacerGenerated.
			_addGhostModule.AddGhost(_objectiveTimeRacer.Count, false, _hereSaveData, ref gameModeRequiredOperations, ghostNameDefault);
		}

		public async Task SetObjectiveTimeAsync(List<TimeSpan> objectiveTimes)
		{
			// Current ghosts lose their record handlers and move to the unassigned list without
			// being deactivated, so the loop below can reuse them.
			ClearObjectiveTimes(false);
			PopulateObjectiveTimes(objectiveTimes);

			if(_hereSaveData == null)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"Can't find a profile to create ghosts with");
				return;
			}
			foreach(TimeSpan objectiveTime in objectiveTimes)
			{
				// Unassigned ghosts are reused from the end of the list first; only when none
				// remain is a new ghost created, and that one is assigned through
				// OnRacerGenerated.
				if(_unassignedGhostRacers.Count > 0)
				{
					int lastIdx = _unassignedGhostRacers.Count - 1;
					IRacer racer = _unassignedGhostRacers[lastIdx];
					_unassignedGhostRacers.Remove(racer);
					await TryAssignObjectiveToGhostAsync(racer);
				}
				else
				{
					string ghostNameDefault = null;
					if(_parameters != null)
					{
						ghostNameDefault = _parameters.GhostDefaultName.Text;
					}
					// This overload executes its own queue at once instead of waiting for a game
					// mode queue.
					_addGhostModule.AddGhost(1, false, _hereSaveData, ghostNameDefault);
				}
			}
		}

		public bool TryGetObjectiveTime(IRacer racer, out TimeSpan objectiveTime)
		{
			// Linear scan matching by Id; free slots are skipped.
			foreach(KeyValuePair<TimeSpan, IRacer> kp in _objectiveTimeRacer)
			{
				if(kp.Value != null && kp.Value.Id == racer.Id)
				{
					objectiveTime = kp.Key;
					return true;
				}
			}
			objectiveTime = TimeSpan.Zero;
			return false;
		}

		public bool TryGetRacer(TimeSpan timespan, out IRacer racer)
		{
			// Can return true with a null racer when the time exists but its slot is free.
			return _objectiveTimeRacer.TryGetValue(timespan, out racer);
		}

		/// <summary>
		/// With disableGhost the vehicles are also deactivated; every assigned racer goes to the
		/// unassigned list for reuse by SetObjectiveTimeAsync.
		/// </summary>
		public void ClearObjectiveTimes(bool disableGhost)
		{
			foreach(IRacer racer in _objectiveTimeRacer.Values)
			{
				if(racer != null)
				{
					if(disableGhost && racer.VehicleActor != null)
					{
						racer.VehicleActor.Deactivate();
					}
					_ghostRecordHandlerModule.RemoveRecordHandler(racer);
					_unassignedGhostRacers.Add(racer);
				}
			}
			_objectiveTimeRacer.Clear();
		}

		private void PopulateObjectiveTimes(List<TimeSpan> objectiveTimes)
		{
			if(objectiveTimes != null)
			{
				foreach(TimeSpan objectiveTime in objectiveTimes)
				{
					// A duplicate time keeps a single slot, and an existing slot keeps its racer.
					if(_objectiveTimeRacer.ContainsKey(objectiveTime) == false)
					{
						_objectiveTimeRacer.Add(objectiveTime, null);
					}
				}
			}
		}

		public IEnumerator LoadGhostBankCoroutine(string raceName)
		{
			Task<GhostRecordBank> ghostRecordBankTask = _ghostRecordHandlerModule.LoadGhosts(raceName);
			// The task is polled once per frame so the coroutine can run inside the game mode's
			// operation queue; a null bank makes later assignments fail and remove their racers.
			while(ghostRecordBankTask.IsCompleted == false)
			{
				yield return null;
			}
			_ghostRecordBank = ghostRecordBankTask.Result;
			if(_ghostRecordBank == null)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"failed to load ghost bank for race {raceName}");
			}
		}

		private async void OnRacerGenerated(IRacer racer)
		{
			// Player-controlled racers are left out even when a record drives them.
			if(racer.VehicleActor.IsControlledByRecord && !racer.VehicleActor.IsControlledByPlayer)
			{
				await TryAssignObjectiveToGhostAsync(racer);
			}
		}

		private void OnRacerRemoved(IRacer racer)
		{
			if(racer.VehicleActor.IsControlledByRecord)
			{
				_ghostRecordHandlerModule.RemoveRecordHandler(racer);

				foreach(KeyValuePair<TimeSpan, IRacer> kp in _objectiveTimeRacer)
				{
					// Only the first slot holding this racer, matched by reference, is freed.
					if(kp.Value == racer)
					{
						_objectiveTimeRacer[kp.Key] = null;
						break;
					}
				}

				_unassignedGhostRacers.Remove(racer);
			}
		}

		/// <returns>true if assignment is done, false if it failed and the racer will be removed</returns>
		private async Task<bool> TryAssignObjectiveToGhostAsync(IRacer racer)
		{
			if(_ghostRecordBank == null)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"The ghost bank is null");
				_racersManagementModule.TryRemoveRacer(racer.Id);
				return false;
			}

			IReadOnlyList<GhostRecordData> ghostData = _ghostRecordBank.GetGhosts();
			if(ghostData.Count == 0)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"There's no ghost in the bank");
				_racersManagementModule.TryRemoveRacer(racer.Id);
				return false;
			}

			// Activation and handler registration happen before the slot search, so the failure
			// paths below remove the handler before removing the racer.
			racer.VehicleActor.Activate();
			_ghostRecordHandlerModule.AddRecordHandler(racer);

			// The ghost will perform a record with the time closest to its objective time.
			TimeSpan objectiveTime = TimeSpan.Zero;
			bool slotFound = false;
			// Takes the first free slot in dictionary order; with no free slot the racer is
			// removed.
			foreach(TimeSpan objectiveTimespan in _objectiveTimeRacer.Keys)
			{
				if(_objectiveTimeRacer[objectiveTimespan] == null)
				{
					_objectiveTimeRacer[objectiveTimespan] = racer;
					objectiveTime = objectiveTimespan;
					slotFound = true;
					break;
				}
			}
			if(slotFound == false)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"There's no free objective for this ghost");
				_ghostRecordHandlerModule.RemoveRecordHandler(racer);
				_racersManagementModule.TryRemoveRacer(racer.Id);
				return false;
			}
			// Converts the objective to microseconds, the unit in which the search below compares
			// it with record times.
			double objectiveTimeMicroS = objectiveTime.TotalMilliseconds * 1000;
			double minimumTimeDifference = double.MaxValue;
			GhostRecordData selectedGhostData = ghostData[0];
			// Example: an objective of 60 s gives 60,000,000; records at 58,000,000 and 63,000,000
			// have gaps of 2,000,000 and 3,000,000, so the first is chosen; on a tie the earlier
			// record stays.
			foreach(GhostRecordData ghostEntry in ghostData)
			{
				double gap = Math.Abs(objectiveTimeMicroS - ghostEntry.Time);
				if(gap < minimumTimeDifference)
				{
					selectedGhostData = ghostEntry;
					minimumTimeDifference = gap;
				}
			}
			// Ratio of the chosen record time to the objective; in the example above 58,000,000 /
			// 60,000,000 ≈ 0.967.
			float ghostTime = (float)(selectedGhostData.Time / objectiveTimeMicroS);

			// A failed read unregisters and removes the racer, as the other failure paths do.
			if(await _ghostRecordHandlerModule.TryReadRecordAsync(racer, selectedGhostData.Path, ghostTime) == false)
			{
				_ghostRecordHandlerModule.RemoveRecordHandler(racer);
				_racersManagementModule.TryRemoveRacer(racer.Id);
				return false;
			}

			// Raised only after the record was read, with the racer already stored in its slot.
			_objectiveAssignedEvent?.Invoke(racer);
			return true;
		}

		private AddGhostModule _addGhostModule;
		private RacersManagementModule _racersManagementModule;
		private GhostRecordHandlerModule _ghostRecordHandlerModule;
		private GhostRecordBank _ghostRecordBank;
		private Dictionary<TimeSpan, IRacer> _objectiveTimeRacer = new Dictionary<TimeSpan, IRacer>();
		private GhostObjectiveModuleParameters _parameters;
		/// <summary>
		/// Ghost racers freed by ClearObjectiveTimes, waiting to be reused.
		/// </summary>
		private List<IRacer> _unassignedGhostRacers = new List<IRacer>();
		private VehicleSaveData _hereSaveData;
		private Action<IRacer> _objectiveAssignedEvent;
	}
}
