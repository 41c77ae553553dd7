/*
 * Actor module contract around vehicle statistics: ComputeStatisticsAsync produces
 * VehicleStatisticsData, LatestData holds a value of the same type, and StatisticsUpdated carries
 * that type to subscribers.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Vehicle.Statistics;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public interface IVehicleActorStatisticsModule : IActorModule, IDeletable
    {
        IVehicleStatistics Statistics { get; }
        VehicleStatisticsData LatestData { get; }
        
        event Action<VehicleStatisticsData> StatisticsUpdated;
        Task<VehicleStatisticsData> ComputeStatisticsAsync();
    }
}
