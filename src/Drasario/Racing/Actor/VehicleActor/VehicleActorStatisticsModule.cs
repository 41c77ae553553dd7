/*
 * Builds a statistics object on the first computation and reuses it for later ones. Each
 * computation goes through the static ComputeStatisticsAsync: it checks the actor, creates the
 * statistics from the actor's save data and characteristics data if needed, and awaits the
 * computation. A non-null result is then stored, logged at debug level and sent to
 * StatisticsUpdated listeners. Delete releases the statistics object and clears the actor, the
 * stored result and the listeners. The lifecycle and module hooks do nothing.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Controller;
using Drasario.Racing.Vehicle.Statistics;
using System;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Computes the vehicle's performance figures lazily and keeps the latest result for listeners.
    /// </summary>
    public class VehicleActorStatisticsModule : IVehicleActorStatisticsModule
    {
        private VehicleActor _actor;
        /// <summary>
        /// Null until the first computation; Delete calls Delete on it and clears it.
        /// </summary>
        private IVehicleStatistics _statistics;
        /// <summary>
        /// Null until a computation returns data; a later null result does not clear it.
        /// </summary>
        private VehicleStatisticsData _latestData;

        /// <summary>
        /// Backing delegate for StatisticsUpdated; its add accessor keeps each handler in the list
        /// at most once.
        /// </summary>
        private Action<VehicleStatisticsData> _statisticsUpdatedEvent;

        public IVehicleStatistics Statistics => _statistics;
        public VehicleStatisticsData LatestData => _latestData;

        /// <summary>
        /// Removing before adding makes a repeat subscription of the same handler a no-op.
        /// </summary>
        public event Action<VehicleStatisticsData> StatisticsUpdated
        {
            add
            {
                _statisticsUpdatedEvent -= value;
                _statisticsUpdatedEvent += value;
            }
            remove
            {
                _statisticsUpdatedEvent -= value;
            }
        }

        public VehicleActorStatisticsModule(VehicleActor actor)
        {
            _actor = actor;
        }

        public virtual void Delete()
        {
            if (_statistics != null)
            {
                _statistics.Delete();
                _statistics = null;
            }

            // With the actor cleared, any later computation logs an error and returns null before
            // creating a new statistics object.
            _actor = null;
            _latestData = null;

            _statisticsUpdatedEvent = null;
        }

        public void Deactivate()
        {
        }

        public void Activate()
        {
        }

        public virtual void OnModuleAdded(IActorModule addedModule)
        {
        }

        public virtual void OnModuleRemoved(IActorModule removedModule)
        {
        }

        public virtual void OnModuleAttached()
        {
        }

        public virtual void OnModuleDetached()
        {
        }

        /// <summary>
        /// The statistics object is created on first use from the actor's save data and
        /// characteristics, so the characteristics module must be ready.
        /// </summary>
        public static async Task<VehicleStatisticsData> ComputeStatisticsAsync(VehicleActorStatisticsModule module)
        {
            // Null after Delete, or when the constructor was given null.
            if (module._actor == null)
            {
                IDrasarioLogger.LogError<ActorTags.Modules>(module.GetType().Name, "Actor is null, the module won't be able to perform the statistics computation.");
                return null;
            }

            if (module._statistics == null)
            {
                // Only the first successful call builds this; later calls reuse it without reading
                // the save data again.
                module._statistics = new VehicleStatistics(module._actor.SaveData, module._actor.CharacteristicsModule.CharacteristicsComputationData);
            }

            var telemetryTask = module._statistics.ComputeStatisticsAsync();
            await telemetryTask;

            // A null result leaves the previous LatestData in place and notifies nobody.
            if (telemetryTask == null || telemetryTask.Result == null)
            {
                return null;
            }

            module._latestData = telemetryTask.Result;
            IDrasarioLogger.LogDebug<ActorTags.Telemetry>(module._latestData.ToString());
            // Listeners get the same object that is stored in LatestData and returned to the
            // caller.
            module._statisticsUpdatedEvent?.Invoke(telemetryTask.Result);
            return telemetryTask.Result;
        }

        public Task<VehicleStatisticsData> ComputeStatisticsAsync()
        {
            // Runs the static form on this module.
            return ComputeStatisticsAsync(this);
        }
    }
}
