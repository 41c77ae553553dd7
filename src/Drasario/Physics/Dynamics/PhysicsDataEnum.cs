/*
 * Enumerations for how a body is driven, which parts of its motion are replicated, its physics
 * lifecycle state, the axes for center-of-mass realignment, and linear versus angular motion.
 */
#pragma warning disable CS0618 // Obsolete warnings

using System;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Physics.Authoring.Conversion;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    public enum ControlMode
    {
        Input,
        Record,
        Network,
        FromLocalTransform
    }

    /// <summary>
    /// Byte-backed flags: Velocity | Position gives 0x5, and all four flags together give 0xF.
    /// </summary>
    [Flags]
    public enum MotionReplicated : byte
    {
        None = 0,
        Velocity = 0x1,
        AngularVelocity = 0x2,
        Position = 0x4,
        Rotation = 0x8
    }

    public enum DynamicsPhysicsState
    {
        Activation,
        Activated,
        Deactivation,
        Deactivated,
        Destroyed,
    }

    [Flags]
    public enum RealignCenterOfMassStrategy : byte
    {
        None = 0x0,
        XAxis = 0x1,
        YAxis = 0x2,
        ZAxis = 0x4
    }

    public enum MotionType
    {
        Linear,
        Angular,
        /// <summary>
        /// Count is 2, the number of motion kinds before it, so it can size a per-kind array.
        /// </summary>
        Count
    }
}
