/*
 * Holds an angle together with a sign coefficient; the struct only stores the two values passed to
 * its constructor.
 */
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Profiling;

namespace Drasario.Ai.DOTS
{
    public struct SteeringAngleData
    {
        public float angle;
        public float signCoef;

        public SteeringAngleData(float angle, float signCoef)
        {
            this.angle    = angle;
            this.signCoef = signCoef;
        }
    }
}
