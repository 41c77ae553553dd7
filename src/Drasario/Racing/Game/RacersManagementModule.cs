/*
 * Holds the race's racers in an ordered list, plus per-ActorType lists filled as racers are added,
 * and forwards game-mode and race events to them. List order is what GetRacerAtIndex exposes, and
 * an IRacersOrderingModule sub-module can rewrite it before the grid is formed. Input preventers,
 * simulation pause, game controllers and vehicle sounds are applied in loops filtered by control
 * type, hero flag or null checks. OnGameModePostStop deletes the module and its racers, leaving
 * both collections null.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

using Drasario.Core.Game;

using Drasario.Racing.Racer;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;
using Logger = Drasario.Common.Logger;

using Drasario.RacingLine;
using Drasario.RacingLine.DOTS;

namespace Drasario.Racing.Game
{
	public class RacersManagementModule : IRacersManagementModule
	{
		/// --- PUBLICS ---
		public override int RacersCount => _racers.Count;

		/// --- PRIVATES ---
		private List<IRacer> _racers = new List<IRacer>();
		/// <summary>
		/// Filled by TryAddRacer alongside _racers: each racer is appended to the list for its
		/// vehicle's ActorType.
		/// </summary>
		private Dictionary<ActorType, List<IRacer>> _filteredRacers = new Dictionary<ActorType, List<IRacer>>(); // For optimization proposes

		/// <summary>
		/// Manager of Racer and tools to use them
		/// </summary>
		public RacersManagementModule(IGameMode gameMode) : base(gameMode)
		{}



		/// <summary>
		/// Delete the object
		/// </summary>
		public override void Delete()
        {
	        base.Delete();
	        
            if (_racers != null)
            {
				// Racers are deleted here before the list is dropped.
				foreach (IRacer racer in _racers)
                {
                    racer.Delete();
                }
                _racers.Clear();
                _racers = null;
            }

            if (_filteredRacers != null)
            {
                _filteredRacers.Clear();
                _filteredRacers = null;
            }
        }

		/// Called when game mode stop
		public override void OnGameModeStop()
		{
			base.OnGameModeStop();

			foreach (IRacer racer in _racers)
			{
				// Only racers of the concrete Racer.Racer type get the stop call; other IRacer
				// implementations are skipped.
				if (racer is Racer.Racer _racer)
				{
					_racer?.OnGameModeStop();
				}
			}
		}

		public override void OnGameModePostStop()
        {
	        base.OnGameModePostStop();
			// Delete nulls _racers and _filteredRacers, so other racer methods cannot run on this
			// module after post-stop.
			Delete();
		}

        public override void OnGameModeStart(RaceModeSettings settings, Checkpoint[] checkpoints, int lapCount)
		{
			int racersCount = _racers.Count;
			// Every racer receives the same chrono and lap count, in list order.
			for (int i = 0; i < racersCount; i++)
			{
				_racers[i].OnGameModeStart(settings.Chrono, lapCount, int.MaxValue, false);
			}
		}

		public override void PrepareRacersForRace()
		{
			foreach (IRacer racer in _racers)
			{
				if (racer is Racer.Racer _racer)
				{
					_racer?.PrepareForRace();
				}
			}
		}

		public override void OnRaceFinished(bool playerGaveUp)
        {
			for (int i = 0; i < _racers.Count; i++)
			{
				var racer = _racers[i];
				
				// Only player-controlled racers are told the race finished; AI and record racers
				// are skipped, as are null entries.
				if (racer == null || !racer.VehicleActor.IsControlledByPlayer)
					continue;

				_racers[i].FinishRace(playerGaveUp);
			}
		}

		public override void OnRetry()
		{
			foreach (IRacer racer in _racers)
			{
                if (racer != null)
				{
					// Each non-null racer is treated as a Racer.Racer here.
					Racer.Racer _racer = racer as Racer.Racer;
					_racer.Retry();
					if (_racer.VehicleActor != null && _racer.VehicleActor.SoundModule != null)
					{
						_racer.VehicleActor.SoundModule.TryRestartSound();
					}

                }
			}
		}

		public override bool ReorderRacersBeforeGrid()
		{
			if (TryGetFirstSubModuleOfType(out IRacersOrderingModule orderingModule))
			{
				// Passed by ref so the ordering module can reorder or replace the list itself; the
				// method returns false when no such sub-module exists.
				return orderingModule.ReorderRacersBeforeGrid(ref _racers);
			}

			return false;
		}

		public override bool TryAddRacer(IRacer racer)
        {
	        // Contains rejects a racer already in the list and returns false without touching
	        // _filteredRacers.
	        if (_racers.Contains(racer))
		        return false;
	        
	        _racers.Add(racer);

	        if (!_filteredRacers.TryGetValue(racer.VehicleActor.ActorType, out List<IRacer> filteredRacers))
	        {
		        filteredRacers = new List<IRacer>();
		        _filteredRacers[racer.VehicleActor.ActorType] = filteredRacers;
	        }
	        filteredRacers.Add(racer);
        
	        OnRacerGenerated(racer);

	        // The racer stays registered even when this returns false; the result only reports
	        // whether its Id differs from -1 after OnRacerGenerated ran.
	        return racer.Id != -1;
        }

		public override bool TryRemoveRacer(int racerId)
        {
	        // Searches from the end and stops at the first matching id; the vehicle is deactivated
	        // and OnRacerRemoved called, while this method itself leaves _racers unchanged.
	        for (int i = RacersCount - 1; i >= 0; i--)
			{
				IRacer racer = _racers[i];
				if (racer.Id == racerId)
				{
					racer.VehicleActor.Deactivate();
					OnRacerRemoved(racer);
					
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Get the racer at the given index
		/// </summary>
		public override IRacer GetRacerAtIndex(int racerIndex)
		{
			int racersCount = _racers.Count;

			// Check if index is valid
			if (racerIndex < 0 || racerIndex > racersCount - 1) 
			{
                // Valid indices run from 0 to Count-1: with 3 racers, index 3 or -1 logs an error
                // and returns null.
                Logger.LogError(GetType().Name, "Invalid Racer index : " + racerIndex + " / racers count : " + RacersCount);
				return null;
			}

			return _racers[racerIndex];
		}

		public override IRacer GetRacerWithId(int racerId)
		{
			int racersCount = _racers.Count;
			// Linear search in list order; the first racer with the id wins, otherwise an error is
			// logged and null returned.
			for (int i = 0; i < racersCount; i++)
			{
				if (_racers[i].Id == racerId)
				{
					return _racers[i];
				}
			}
			Logger.LogError(GetType().Name, "Could not find actor with ID" + racerId + " in the racer list.");
			return null;
		}

		/// <summary>
		/// Return the list of AI racer
		/// </summary>
		public override void GetAIRacers(ref List<IRacer> aiRacers)
		{
			// Appends to the caller's list without clearing it, so the caller passes a non-null
			// list and clears it when needed; the record and player variants work the same way.
			foreach (IRacer racer in _racers)
			{
				if (racer.VehicleActor.IsControlledByAI)
				{
					aiRacers.Add(racer);
				}
			}
		}

		/// <summary>
		/// Return the list of Record racer
		/// </summary>
		public override void GetRecordRacers(ref List<IRacer> recordRacers)
		{
			foreach (IRacer racer in _racers)
			{
				if (racer.VehicleActor.IsControlledByRecord)
				{
					recordRacers.Add(racer);
				}
			}
		}

		public override void GetPlayerRacers(ref List<IRacer> playerRacers)
		{
			foreach (IRacer racer in _racers)
			{
				if (racer.VehicleActor.IsControlledByPlayer)
				{
					playerRacers.Add(racer);
				}
			}
		}

		public override IRacer GetFirstRacer(ActorType actorType)
		{
			// First match in list order, or null without logging.
			int racersCount = _racers.Count;
			for (int i = 0; i < racersCount; i++)
			{
				if (_racers[i].VehicleActor.ActorType == actorType)
				{
					return _racers[i];
				}
			}
			return null;
		}

		public override bool TryPauseSimulationForAllRacers(bool pauseSimulation)
        {
	        bool success = true;

	        // The foreach casts each entry to Racer.Racer, so an entry of another IRacer type
	        // throws InvalidCastException; this holds for every loop below written this way.
	        foreach (Racer.Racer racer in _racers)
	        {
		        if (racer == null)
			        continue;

				// Every racer is tried even after one fails, and any single failure makes the
				// result false.
				if (!racer.VehicleActor.DynamicsModule.TryPauseSimulation(pauseSimulation))
                {
					success = false;
                }
	        }
	        
	        return success;
        }

		/// <summary>
		/// Enable all racer game controllers
		/// </summary>
		public override void EnableGameControllers(bool enable)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (racer == null)
					continue;
				
				// Only hero racers have their game controller enabled or disabled.
				if (racer.Data.RacerCreationData.IsHero == false)
					continue;
				
				racer.EnableGameController(enable);
			}
		}

		/// <summary>
		/// Add a preventer to input engine for all racer
		/// </summary>
		public override void AddPreventerInputEngineForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			// Each Add and Remove preventer method filters racers through
			// IsRacerValidForPreventerApplier, and a Remove must pass the same preventer object to
			// undo an Add.
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
					
				racer.AddPreventerInputEngine(preventer);
			}
		}

		/// <summary>
		/// Add a preventer to input steering for all racer
		/// </summary>
		public override void AddPreventerInputSteeringForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
					
				racer.AddPreventerInputSteering(preventer);
			}
		}

		/// <summary>
		/// Add a preventer to input brake for all racer
		/// </summary>
		public override void AddPreventerInputBrakeForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
					
				racer.AddPreventerInputBrake(preventer);
			}
		}

		/// <summary>
		/// Add a preventer to input gearbox for all racer
		/// </summary>
		public override void AddPreventerInputGearBoxForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
					
				racer.AddPreventerInputGearBox(preventer);
			}
		}

		/// <summary>
		/// Add a preventer to all input for all racer
		/// </summary>
		public override void AddPreventerToAllInputsForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
					
				racer.AddPreventerAllInputs(preventer);
			}
		}
		
		/// <summary>
		/// Remove a preventer to input engine for all racer
		/// </summary>
		public override void RemovePreventerInputEngineForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
				
				racer.RemovePreventerInputEngine(preventer);
			}
		}

		/// <summary>
		/// Remove a preventer to input steering for all racer
		/// </summary>
		public override void RemovePreventerInputSteeringForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
				
				racer.RemovePreventerInputSteering(preventer);
			}
		}

		/// <summary>
		/// Remove a preventer to input brake for all racer
		/// </summary>
		public override void RemovePreventerInputBrakeForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
				
				racer.RemovePreventerInputBrake(preventer);
			}
		}

		/// <summary>
		/// Remove a preventer to input gearbox for all racer
		/// </summary>
		public override void RemovePreventerInputGearBoxForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
				
				racer.RemovePreventerInputGearBox(preventer);
			}
		}

		/// <summary>
		/// Remove a preventer to all inputs for all racer
		/// </summary>
		public override void RemovePreventerToAllInputsForAllRacers(object preventer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (!IsRacerValidForPreventerApplier(racer, preventerApplier))
					continue;
				
				racer.RemovePreventerAllInputs(preventer);
			}
		}

		private bool IsRacerValidForPreventerApplier(Racer.Racer racer, IRacersManagementModule.PreventerApplier preventerApplier)
		{
			// None matches no racer and All matches every non-null racer; Player selects
			// player-controlled racers and any other value selects AI-controlled ones.
			if (racer == null || preventerApplier == IRacersManagementModule.PreventerApplier.None)
				return false;
			
			if (preventerApplier == IRacersManagementModule.PreventerApplier.All)
				return true;
			
			return preventerApplier == IRacersManagementModule.PreventerApplier.Player ? racer.VehicleActor.IsControlledByPlayer : racer.VehicleActor.IsControlledByAI;
		}

		/// <summary>
		/// Start vehicle sounds for all racers
		/// </summary>
		public override void StartSoundsForAllRacers()
		{
			foreach (Racer.Racer racer in _racers)
			{
				// Racers without a vehicle or sound module are skipped; the stop, pause and resume
				// loops use the same check.
				if (racer != null && racer.VehicleActor != null && racer.VehicleActor.SoundModule != null)
				{
					racer.VehicleActor.SoundModule.TryStartSound();
				}
			}
		}

		/// <summary>
		/// Stop vehicle sounds for all racers
		/// </summary>
		public override void StopSoundsForAllRacers()
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (racer != null && racer.VehicleActor != null && racer.VehicleActor.SoundModule != null)
				{
					racer.VehicleActor.SoundModule.TryStopSound();
				}
			}
		}
		
		/// <summary>
		/// Pause vehicle sounds for all racers
		/// </summary>
		public void PauseSoundsForAllRacers()
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (racer != null && racer.VehicleActor != null && racer.VehicleActor.SoundModule != null)
				{
					racer.VehicleActor.SoundModule.TryPauseSound();
				}
			}
		}
		
		/// <summary>
		/// Resume vehicle sounds for all racers
		/// </summary>
		public void ResumeSoundsForAllRacers()
		{
			foreach (Racer.Racer racer in _racers)
			{
				if (racer != null && racer.VehicleActor != null && racer.VehicleActor.SoundModule != null)
				{
					racer.VehicleActor.SoundModule.TryResumeSound();
				}
			}
		}
		

		public void EnableAllRacingLines(bool enable)
		{
		}
		
		
		/// <summary>
		/// Return the list of racers in this manager
		/// </summary>
		public List<IRacer> GetRacersCopy()
		{
			// New list holding the same racer references: changing the copy leaves this module's
			// order untouched, but the racers themselves are shared.
			return new List<IRacer>(_racers);
		}
	}
}
