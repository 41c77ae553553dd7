/*
 * Manages back-on-track trigger components for a highway race, where each trigger links the
 * player's ECS entity with one opponent's entity. InitializeComponents(EntityManager, Entity)
 * records the player entity and hooks race start and restart on the current race mode. It finds
 * the opponent among existing racers, or waits for later RacerGenerated events. The components are
 * added on the first race start, and every start or restart resets their data. Deactivate and
 * Activate remove and re-add them, and Delete detaches every subscription.
 */
using Drasario.DOTS;
using Drasario.Game.Actor;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using Drasario.GCU3.Racing;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Core.Game;

namespace Drasario.GCU3.RaceMode
{
    public sealed class HighwayBackOnTrackTriggerActorModule : IBackOnTrackTriggerActorModule 
    {
        private HighwayBackOnTrackTriggerActorModuleSettings _settings;

        private Drasario.Racing.Game.RaceMode _raceMode;
        private GCU3RaceModeData _raceModeData;

        private RacersManagementModule _racersManagementModule;
        private List<IRacer> _racers;

        /// <summary>
        /// Starts true, so Activate only does work after a Deactivate.
        /// </summary>
        private bool _isActivated = true;
        public bool IsActivated => _isActivated;

        private EntityManager _entityManager;
        private Entity _playerEntity = Entity.Null;

        private Entity _opponentEntity = Entity.Null;

        private bool _isInitialized = false;

        public HighwayBackOnTrackTriggerActorModule(HighwayBackOnTrackTriggerActorModuleSettings settings)
        {
            _settings = settings;

            _racers = new List<IRacer>();
        }

        public void Delete()
        {
            _settings = null;

            // Undoes the subscriptions made in InitializeComponents. Each one is guarded because
            // that method can return before making them.
            if (_raceMode != null)
            {
                _raceMode.RaceStarted -= OnRaceStarted;
                _raceMode.RestartRace -= OnRaceStarted;
                _raceMode = null;
            }
            _raceModeData = null;

            if (_racersManagementModule != null)
            {
                _racersManagementModule.RacerGenerated -= OnRacerGenerated;
                _racersManagementModule = null;
            }

            if (_racers != null)
            {
                _racers.Clear();
                _racers = null;
            }
        }

        public void Activate()
        {
            if (_isActivated || !_isInitialized)
            { 
                return;
            }

            InitializeComponents();
            _isActivated = true;
        }

        public void Deactivate()
        {
            RemoveComponents();
            _isActivated = false;
        }

        public void InitializeComponents(EntityManager entityManager, Entity entity)
        {
            _entityManager = entityManager;
            _playerEntity = entity;

            if (!GameModeManager.HasInstance)
            {
                return;
            }

            _raceMode = GameModeManager.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
            _raceModeData = _raceMode != null ? _raceMode.Data as GCU3RaceModeData : null;

            // Without a race mode carrying GCU3RaceModeData, nothing is subscribed and no
            // components are ever added.
            if (_raceMode == null || _raceModeData == null)
            {
                return;
            }

            _raceMode.RaceStarted += OnRaceStarted;
            _raceMode.RestartRace += OnRaceStarted;

            if (!_raceMode.TryGetFirstModuleOfType(out _racersManagementModule))
            {
                return;
            }

            // Works on a copy of the racers, so the list cannot change while OnRacerGenerated runs
            // on each entry.
            _racers = _racersManagementModule.GetRacersCopy();

            // Existing racers are checked first, and each non-player racer overwrites the
            // opponent, so the last one in the list wins. Only when no racer differs from the
            // player does the module subscribe and wait for RacerGenerated.
            if (_racers.Count >= 1)
            {
                foreach (IRacer racer in _racers)
                {
                    OnRacerGenerated(racer);
                }

                if (_opponentEntity == Entity.Null)
                {
                    _racersManagementModule.RacerGenerated += OnRacerGenerated;   
                }
            }
            else
            {
                _racersManagementModule.RacerGenerated += OnRacerGenerated;
            }
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }
        public void OnModuleAttached()
        {
        }
        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        private void InitializeComponents()
        {
            foreach (BackOnTrackTriggerHighwayDescription backOnTrackTriggerOtherDescription in _settings.BackOnTrackTriggerHighwayDescriptions)
            {
                // Each description receives both entities, linking the trigger on the player to
                // the opponent.
                backOnTrackTriggerOtherDescription.AddComponentData(_entityManager, _playerEntity, _opponentEntity);    
            }
            
            _isInitialized = true;
        }

         private void RemoveComponents()
        {
            foreach (BackOnTrackTriggerHighwayDescription backOnTrackTriggerOtherDescription in _settings.BackOnTrackTriggerHighwayDescriptions)
            {
                // Removal only needs the player entity, because the components were added to it.
                backOnTrackTriggerOtherDescription.RemoveComponentData(_entityManager, _playerEntity);    
            }
        }

        private void OnRacerGenerated(IRacer racer)
        {
            Drasario.Vehicle.Dynamics dynamics = racer.VehicleActor.DynamicsModule.Dynamics;
            // The player's own racer is skipped. A racer with a different entity becomes the
            // opponent, and the subscription is dropped so that later racers do not replace it.
            if (dynamics.EntityECS == _playerEntity)
            {
                return;
            }

            _racersManagementModule.RacerGenerated -= OnRacerGenerated;
            _opponentEntity = dynamics.EntityECS;
        }
        private void OnRaceStarted()
        {
            // Components are added on the first start, after the opponent has had a chance to
            // appear; restarts reuse them and only reset their data.
            if (!_isInitialized)
            {
                InitializeComponents();
            }
            
            foreach (BackOnTrackTriggerHighwayDescription backOnTrackTriggerOtherDescription in _settings.BackOnTrackTriggerHighwayDescriptions)
            {
                backOnTrackTriggerOtherDescription.ResetComponentData(_entityManager, _playerEntity);
            }
        }
    }
}
