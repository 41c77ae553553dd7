/*
 * Exposes a vehicle's dynamics state to callers: whether dynamics exist, the owning actor, its ECS
 * entity, brake and steering positions, longitudinal speed in km/h, and linear and angular
 * velocity, with an event for when initialization completes.
 */
using System;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Actor
{
    public interface IDynamicsAccessor
    {
        bool HasDynamics { get; }
        IActor Actor { get; }
        Unity.Entities.Entity EntityECS { get; }
        
        event Action InitializationCompleted;

        float GetBrakingPedalPosition();
        float GetSteeringControlPosition();
        float GetLongitudinalVelocityInKmph();
        VehicleActorPartsModule GetVehicleActorPartsModule();
        Vector3 GetVelocity();
        Vector3 GetAngularVelocity();
    }
}
