/*
 * Creates ground and drift particle systems for a wheel, given a ground material GUID and whether
 * the wheel is a front wheel.
 */
using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public interface IWheelFxInstanciator : IDeletable
    {
        ParticleSystem InstantiateGroundParticleSystem(Guid groundMaterialGuid, bool isFrontWheel);
        ParticleSystem InstantiateDriftParticleSystem(Guid groundMaterialGuid, bool isFrontWheel);
    }
}
