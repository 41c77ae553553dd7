/*
 * Creates an AI manager for the race and keeps AI on/off requests queued until the AI behaviours
 * exist. The abstract base asks its derived class for the manager at pre-start, initializes it and
 * subscribes to restarts. Race init, vehicle placement and retries are forwarded to the manager as
 * events. An activation request is resolved from actor to dynamics entity to behaviour id through
 * the manager's map. A failed request is stored and replayed when vehicles are placed. At
 * post-stop the AI command buffer system is run once before the manager is deleted, and
 * RaceAiManagementModule supplies a DefaultAiManager on the main DOTS world.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using Drasario.Core.Game;
using Unity.Entities;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game
{
    public abstract class IRaceAiManagementModule : IRaceModeModule
    {
        private IAiManager _aiManager;
        /// <summary>
        /// Holds the latest requested activation per actor whose AI behaviour could not be found
        /// yet; created at pre-start and dropped at post-stop.
        /// </summary>
        private Dictionary<IVehicleActor, bool> _pendingActivationStatusChangeByActor;

        protected abstract IAiManager CreateAiManager();

        /// <summary>
        /// All three update flags report true so the game mode schedules this module for fixed,
        /// normal and late updates.
        /// </summary>
        public override bool HasFixedUpdate
        {
            get { return true; }
        }

        public override bool HasUpdate
        {
            get { return true; }
        }    
        
        public override bool HasLateUpdate
        {
            get { return true; }
        }

        public IAiManager AiManager
        {
            get { return _aiManager; }
        }

        public IRaceAiManagementModule(IGameMode gameMode) : base(gameMode)
        {
        }

        
        #region Releases
        public override void OnGameModePostStop()
        {
            RaceMode.RestartRace -= OnRaceRetried;
            
            if (_aiManager != null)
            {
                // Runs the behaviours' command buffer system once, so commands already recorded
                // are played back while the world and manager still exist.
                FlushPendingAiCommandBuffers();
                _aiManager.Delete();
            }

            if(_pendingActivationStatusChangeByActor != null)
            {
                _pendingActivationStatusChangeByActor.Clear();
                _pendingActivationStatusChangeByActor = null;
            }
            
            
            base.OnGameModePostStop();
        }
        #endregion
        
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);
            
            // Derived classes may return null; every later event forward then does nothing and
            // activation requests stay pending.
            _aiManager = CreateAiManager();
            
            if (_aiManager != null)
                _aiManager.Initialize(); // Initializing the created AI Manager
            else
                Logger.LogError(GetType().Name, "No Ai Manager was created, in that case maybe you should not use a Race Ai Management Module instead ?");
            
            RaceMode.RestartRace += OnRaceRetried;
            _pendingActivationStatusChangeByActor = new Dictionary<IVehicleActor, bool>();
        }

        public void OnRaceInitialized()
        {
            // Called from outside once race initialization is complete; does nothing without a
            // manager.
            if (_aiManager != null)
                // It means that race initialization has been completed : we can notify the AI Manager
                _aiManager.RaiseEvent((int)IAiManager.EventType.RaceInit);
        }

        /// <summary>
        /// This method is essential for code that need to initialize data after the player has been placed on the launchpad
        /// </summary>
        public void OnVehiclesPlaced()
        {
            if (_aiManager != null)
            {
                _aiManager.RaiseEvent((int)IAiManager.EventType.VehiclesPlacedForRaceStart);
                
                // The race is launched : we can manage pending activation change
                PerformAiPendingActivationStatusChange();
            }
        }
        
        public void OnRaceRetried()
        {
            // Also subscribed to RaceMode.RestartRace at pre-start, so each restart raises
            // RaceRetried.
            if (_aiManager != null)
                _aiManager.RaiseEvent((int)IAiManager.EventType.RaceRetried);
        }
        
        /// <summary>
        /// Start or Stop the ai driving
        /// </summary>
        public void ChangeAiActivationStatus(bool activate, IVehicleActor actor)
        {
            // Either applies at once or, on failure, is queued for the next OnVehiclesPlaced.
            IssueAiActivationStatusCommand(activate, actor);
        }
        
        /// <summary>
        /// Requests that still fail are put back into the dictionary after it has been emptied.
        /// </summary>
        private void PerformAiPendingActivationStatusChange()
        {
            if (_pendingActivationStatusChangeByActor != null)
            {
                // Works on a snapshot because IssueAiActivationStatusCommand re-adds still-failing
                // actors into this same dictionary. For example, with two pending actors where
                // only one resolves, the other is back in the dictionary afterwards.
                var pendingChanges = new List<KeyValuePair<IVehicleActor, bool>>(_pendingActivationStatusChangeByActor);
                _pendingActivationStatusChangeByActor.Clear();
                
                foreach (var keyValuePair in pendingChanges)
                {
                    IssueAiActivationStatusCommand(keyValuePair.Value, keyValuePair.Key);
                }
            }
        }

        private void IssueAiActivationStatusCommand(bool activate, IVehicleActor actor)
        {
            bool success = false;

            // IsCreated guards the manager's native map, which cannot be read before allocation or
            // after disposal.
            if (_aiManager != null && _aiManager.DynamicsEntityToAiBehaviourId.IsCreated)
            {
                // A missing actor, dynamics module or Dynamics all count as a failure and lead to
                // queuing.
                Dynamics dynamics = actor?.DynamicsModule?.Dynamics;
                if (dynamics != null)
                {
                    Entity dynamicsEntity = dynamics.EntityECS;
                    
                    if (_aiManager.DynamicsEntityToAiBehaviourId.TryGetValue(dynamicsEntity, out AiBehaviourId aiBehaviourId))
                    {
                        // ai Behaviour found !
                        _aiManager.ActivateAiBehaviour(aiBehaviourId, activate);
                        success = true;
                    }
                }
            }
            
            if (!success)
            {
                // The Ai Behaviour has not been setuped yet : let's add it to our pending list
                if (_pendingActivationStatusChangeByActor.ContainsKey(actor))
                    _pendingActivationStatusChangeByActor[actor] = activate;
                else
                    _pendingActivationStatusChangeByActor.Add(actor, activate);
            }
        }

        private void FlushPendingAiCommandBuffers()
        {
            if (_aiManager != null)
            {
                World ecsWorld = _aiManager.World;
                // Skipped when the manager's world is missing or already disposed.
                if ((ecsWorld != null) && (ecsWorld.IsCreated))
                {
                    // GetExistingSystemManaged does not create the system, so a missing system is
                    // simply not updated.
                    AiBehavioursEntityCommandBufferSystem behavioursCommandBufferSystem = ecsWorld.GetExistingSystemManaged<AiBehavioursEntityCommandBufferSystem>();
                    behavioursCommandBufferSystem?.Update(); 
                }
            }
        }
    }

    public class RaceAiManagementModule : IRaceAiManagementModule
    {
        public RaceAiManagementModule(IGameMode gameMode) : base(gameMode)
        {
        }

        protected override IAiManager CreateAiManager()
        {
            // Returns null without a racers module, which makes the base log an error and run
            // without AI.
            if (GameMode.TryGetFirstModuleOfType<IRacersManagementModule>(out IRacersManagementModule racersManagementModule))
                return new DefaultAiManager(BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld(), racersManagementModule);

            return null;
        }
    }
}
