/*
 * A coroutine-driven async operation that also carries the traffic actor being built, so Done
 * handlers such as TrafficActorCreator.OnActorCreated can reach the actor after casting.
 */
using System.Collections;
using Drasario.Common;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Actor
{
    public class TrafficActorCreationAsyncOperation : IAsyncOperation
    {
        private TrafficActor _trafficActor;
        public TrafficActor TrafficActor => _trafficActor;

        public TrafficActorCreationAsyncOperation(TrafficActor vehicleActor, IEnumerator enumerator, string name)
            : base(enumerator, name)
        {
            _trafficActor = vehicleActor;
        }
    }
}
