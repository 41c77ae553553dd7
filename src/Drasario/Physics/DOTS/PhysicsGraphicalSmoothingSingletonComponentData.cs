/*
 * ECS data-only component of floats and one flag that tracks physics and scenaric elapsed and
 * delta times, the fixed step, and time ahead both raw and normalized.
 */
using Unity.Entities;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
    public struct PhysicsGraphicalSmoothingSingletonComponentData : IComponentData
    {
        public float LastPhysicsElapsedTime;
        public float LastScenaricElapsedTime;
        public float CurrentPhysicsDeltaTime;
        public float CurrentScenaricDeltaTime;
        public float FixedDeltaTime;
        public float TimeAhead;
        public float NormalizedTimeAhead;
        public bool IsScenaricTimeTooMuchInFront;
    }
}
