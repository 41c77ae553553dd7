using Drasario.RacingLine.DOTS;
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.RacingLine;
using UnityEngine;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Use this class to manage the lifecycle of the racing lines for this <see cref="IGameMode"/>.
    /// This class provides useful methods to access the racing line and its racing points.
    /// This class takes in charge the lifecycle of the racing lines registering the current race data on them. The racing line is unregisted once the game mode is stopped.
    /// </summary>
    public abstract class IRacingLineManagementModule : IGameModeModule
    {
        /// <summary>
        /// Set by the second constructor or by SetCheckpointToRacingLine; released in
        /// CleanRacingLineDataContainer.
        /// </summary>
        protected RacingLineDataContainer _racingLineDataContainer;

        protected RacingLineDataContainer RacingLineDataContainer => _racingLineDataContainer;

        private IRaceCheckpointsManagementModule _checkpointsManagementModule;

        public IRacingLineManagementModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public IRacingLineManagementModule(IGameMode gameMode, RacingLineDOTSComponent racingLineDOTSComponent) : base(gameMode)
        {
            // The container comes from the shared manager keyed on the serialized line; a null
            // result is an error because the track data is required.
            _racingLineDataContainer = RacingLineDataContainersManager.Instance.GetOrCreateRacingLineContainerFromSerializedRacingLine(racingLineDOTSComponent.RacingLine);

            if (_racingLineDataContainer == null)
            {
                throw new Exception($"IRacingLineManagementModule - There is no active loaded {typeof(RacingLineDataContainer)} in the opened scenes. Please add one to call this method.");
            }
        }

        /// Called when the game mode starts
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // Racing lines can only be built after the checkpoints exist, so setup waits for the
            // CheckpointsCreated event.
            if (!GameMode.TryGetFirstModuleOfType(out _checkpointsManagementModule))
            {
                IDrasarioLogger.LogError<RacingTags>($"Couldn't find IRaceCheckpointsManagementModule in current GameMode. Can't use RacingLineModule.");
                return;
            }

            _checkpointsManagementModule.CheckpointsCreated += InitializeVehicleRacingLine;
        }

        /// Called when the game mode stops
        public override void OnGameModeStop()
        {
            // The container is released back to the shared manager before unsubscribing, so the
            // racing line data is freed on every stop.
            CleanRacingLineDataContainer();

            if (_checkpointsManagementModule != null)
            {
                _checkpointsManagementModule.CheckpointsCreated -= InitializeVehicleRacingLine;
                _checkpointsManagementModule = null;
            }
            base.OnGameModeStop();
        }

        /// <summary>
        /// Called when the manager is deleted
        /// </summary>
        public override void Delete()
        {
            CleanRacingLineDataContainer();
            if (_checkpointsManagementModule != null)
            {
                _checkpointsManagementModule.CheckpointsCreated -= InitializeVehicleRacingLine;
                _checkpointsManagementModule = null;
            }

            base.Delete();
        }

        /// <summary>
        /// Initialize the racers vehicle racing line module with the required data.
        /// </summary>
        protected virtual void InitializeVehicleRacingLine()
        {
            if (!GameMode.TryGetFirstModuleOfType(out IRacersManagementModule racersManagementModule))
            {
                IDrasarioLogger.LogError<RacingTags>($" Couldn't find RacersManagementModule in current GameMode. Can't use RacingLineModule.");
                return;
            }

            // Unsubscribes right away so the racing line components are built only once, even if
            // checkpoints are created again.
            _checkpointsManagementModule.CheckpointsCreated -= InitializeVehicleRacingLine;

            // Assumes the mode settings are RaceModeSettings; anything else throws here.
            int lapCount = ((GameMode.ModeSettings as RaceModeSettings).LapCount);

            int racersCount = racersManagementModule.RacersCount;
            for (int i = 0; i < racersCount; i++)
            {
                var racer = racersManagementModule.GetRacerAtIndex(i);

                IVehicleRacingLineActorModuleBase racingLineModule = racer.VehicleActor.RacingLineModule;
                // A racer without a racing line module is logged and skipped; the other racers are
                // still set up.
                if (racingLineModule == null)
                {
                    IDrasarioLogger.LogError<RacingTags>(this.GetType().Name, $"Vehicle actor {racer.VehicleActor.name} has no racing line module.");
                    continue;
                }

                racingLineModule.CreateRacingLineAndCheckpointComponents(lapCount, _racingLineDataContainer);
            }
        }

        /// <summary>
        /// Set the track's checkpoints to the racing line data container.
        /// </summary>
        public void SetCheckpointToRacingLine(Checkpoint[] checkpoints)
        {
            // Reads back the same field, so this throws if no container was ever loaded.
            _racingLineDataContainer = GetRacingLineDataContainer();
            _racingLineDataContainer.SetCheckpoints(checkpoints);
        }

        /// <summary>
        /// Returns the racing line data container of the track.
        /// </summary>
        public RacingLineDataContainer GetRacingLineDataContainer()
        {
            return _racingLineDataContainer;
        }

        /// <summary>
        /// Returns the length of the main racing line of the track.
        /// </summary>
        public float GetTrackLength()
        {
            var racingLineContainer = GetRacingLineDataContainer();
            // A new RacingLine wrapper is built on each call over the same container.
            var racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineContainer);
            return racingLine.GetMainRouteLength();
        }

        /// <summary>
        /// Returns whether the main racing line of the track is a loop or not.
        /// </summary>
        public bool IsMainRouteLooping()
        {
            var racingLineContainer = GetRacingLineDataContainer();
            var racingLine = new Drasario.RacingLine.DOTS.RacingLine(racingLineContainer);
            return racingLine.IsMainRouteLooping();
        }

        public void CleanRacingLineDataContainer()
        {
            if (_racingLineDataContainer != null)
            {
                // Disposed by Id through the shared manager; the field is nulled either way so a
                // second clean does nothing.
                RacingLineDataContainersManager.Instance.DisposeRacingLineDataContainer(_racingLineDataContainer.Id);
            }

            _racingLineDataContainer = null;
        }
    }
}
