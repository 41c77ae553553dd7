/*
 * Defines the contract for modules that own a race's racers and leaves to derived classes racer
 * lookup, grid ordering, input preventers, simulation pause and sounds. It also hosts the
 * RacerGenerated and RacerRemoved events, whose add accessors keep each listener at most once.
 * Derived classes raise these events through the protected OnRacerGenerated and OnRacerRemoved.
 * Generation is dispatched over a snapshot, so a listener may unsubscribe during its own callback.
 * Delete clears both listener sets.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Ai;
using Drasario.Racing.Racer;
using Drasario.RacingLine;

namespace Drasario.Racing.Game
{
    
    public abstract class IRacersManagementModule : IRaceModeModule
    {
        /// <summary>
        /// Passed to each preventer method to choose which group of racers the preventer is added
        /// to or removed from.
        /// </summary>
        public enum PreventerApplier
        {
            All,
            Player,
            AI,
            None
        }
        
        /// <summary>
        /// Kept as a list rather than a multicast delegate so it can be copied into an array before
        /// dispatch and checked with Contains.
        /// </summary>
        private List<Action<IRacer>> _racerGeneratedDelegateList = new List<Action<IRacer>>();
        /// <summary>
        /// Multicast delegate; its add accessor removes before adding, so the same listener ends up
        /// in it once.
        /// </summary>
        private Action<IRacer> _racerRemovedEvent;
        
        public abstract int RacersCount { get; }

        public abstract void OnGameModeStart(RaceModeSettings settings, Checkpoint[] checkpoints, int lapCount);

        public event Action<IRacer> RacerGenerated
        {
            add
            {
                // We must never allow 2 callbacks to exist for the same listener
                if(!_racerGeneratedDelegateList.Contains(value))
                    _racerGeneratedDelegateList.Add(value);
            }

            remove
            {
                // Null-conditional because Delete sets the list to null; removing after Delete
                // does nothing.
                _racerGeneratedDelegateList?.Remove(value);
            }
        }
        
        public event Action<IRacer> RacerRemoved
        {
            add
            {
                // In case it was already added, we remove it to prevent double subscription
                _racerRemovedEvent -= value;
                // Removing a delegate that is absent is a no-op, so after these two steps the
                // listener is present exactly once.
                _racerRemovedEvent += value;
            }

            remove
            {
                _racerRemovedEvent -= value;
            }
        }
        
        public IRacersManagementModule(IGameMode gameMode) : base(gameMode)
        {
        }
        
        /// <summary>
        /// How to sort the racers at the grid start?
        /// </summary>
        public abstract bool ReorderRacersBeforeGrid();

        public abstract void PrepareRacersForRace();

        public abstract void OnRaceFinished(bool playerGaveUp);
        public abstract void OnRetry();
        public abstract bool TryAddRacer(IRacer racer);
        public abstract bool TryRemoveRacer(int racerId);
        public abstract IRacer GetRacerAtIndex(int racerIndex);
        public abstract IRacer GetRacerWithId(int racerId);
        public abstract IRacer GetFirstRacer(ActorType actorType);
        /// <summary>
        /// These fill a caller-supplied list passed by ref instead of allocating a new one.
        /// </summary>
        public abstract void GetPlayerRacers(ref List<IRacer> playerRacers);
        public abstract void GetRecordRacers(ref List<IRacer> recordRacers);
        public abstract void GetAIRacers(ref List<IRacer> aiRacers);
        /// <summary>
        /// Returns a bool so callers can tell whether the pause state was applied.
        /// </summary>
        public abstract bool TryPauseSimulationForAllRacers(bool pauseSimulation);
        public abstract void EnableGameControllers(bool enable);
        public abstract void AddPreventerToAllInputsForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void AddPreventerInputEngineForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void AddPreventerInputSteeringForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void AddPreventerInputBrakeForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void AddPreventerInputGearBoxForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void RemovePreventerToAllInputsForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void RemovePreventerInputEngineForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void RemovePreventerInputSteeringForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void RemovePreventerInputBrakeForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void RemovePreventerInputGearBoxForAllRacers(object preventer, PreventerApplier preventerApplier);
        public abstract void StartSoundsForAllRacers();
        public abstract void StopSoundsForAllRacers();

        public override void Delete()
        {
            base.Delete();
            
            // Clears before nulling so any other holder of the list also sees it empty.
            _racerGeneratedDelegateList?.Clear();
            _racerGeneratedDelegateList = null;
            _racerRemovedEvent = null;
        }
        
        protected void OnRacerGenerated(IRacer racer)
        {
            // We need to make a copy, since the list might be modified within one of the callback (meaning the listener is stopping itself in the callback)
            Action<IRacer>[] racerGeneratedDelegateCopy = _racerGeneratedDelegateList.ToArray();
            foreach (Action<IRacer> racerGeneratedDelegate in racerGeneratedDelegateCopy)
            {
                // The id check runs per listener, so a racer whose Id is -1 reaches no listener at
                // all.
                if (racer.Id != -1)
                    racerGeneratedDelegate.Invoke(racer);
            }
        }

        protected void OnRacerRemoved(IRacer racer)
        {
            // Null-safe when nobody has subscribed.
            _racerRemovedEvent?.Invoke(racer);
        }
    }
}
