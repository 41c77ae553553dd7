/*
 * Serializable set of three booleans, one for each of the X, Y and Z axes, that marks which axes
 * are locked; AxisConstraintDynamicsComponentData uses it for both position and rotation.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

using Object = UnityEngine.Object;
using static Unity.Mathematics.math;
using static Drasario.Physics.Dynamics.BaseColliderType;
using static Unity.Physics.Math;
using Unity.Transforms;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Serializable, so Unity serialization can store it as a nested field.
    /// </summary>
    [Serializable]
    public struct AxisConstraint
    {
        public bool LockX;
        public bool LockY;
        public bool LockZ;
    }
}
