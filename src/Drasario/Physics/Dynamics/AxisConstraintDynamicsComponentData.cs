/*
 * ECS component pairing two AxisConstraint values, one for position and one for rotation, so axes
 * can be chosen separately for each kind of motion.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Extensions;
using UnityEngine;

using Unity.Burst.Intrinsics;
using static Unity.Physics.Math;

namespace Drasario.Physics.Dynamics
{
    public struct AxisConstraintDynamicsComponentData : IComponentData
    {
        public AxisConstraint PositionConstraint;
        public AxisConstraint RotationConstraint;
    }
}
