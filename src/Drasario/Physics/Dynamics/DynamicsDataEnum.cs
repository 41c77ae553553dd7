/*
 * Enumerations for dynamics: base collider shapes, kinds of collision, and a bit-flag set of
 * per-body dynamics states and options.
 */
using System;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    public enum BaseColliderType
    {
        Sphere,
        Capsule,
        Cylinder,
        Box,
        FourCapsuleOneBox,
        BeveledBox,
        Mesh,
        /// <summary>
        /// None comes last, so its value is 7, which equals the number of real shapes before it.
        /// </summary>
        None
    }

    public enum CollisionType
    {
        /// <summary>
        /// Invalid is 0, which is the default value of an uninitialized CollisionType.
        /// </summary>
        Invalid,
        Impact,
        Friction,
        Exit,
        WallFrontal, CornerContact, RollOver,
        Debris
    }

    /// <summary>
    /// Each member is a distinct power of two, so states can be combined with bitwise OR; for
    /// example, InTheAir | DontApplyGravity gives 0x80 | 0x800 = 0x880.
    /// </summary>
    [Flags]
    public enum DynamicsFlag : int
    {
        MovingSlowly = 0x1,
        MovingVerySlowly = 0x2,
        RotatingVerySlowly = 0x4,
        NotMoving = 0x8,
        SimulationPaused = 0x10,
        UdpateTimePaused = 0x20,
        ApplyVelocitiesToRigidBodyPaused = 0x40,
        InTheAir = 0x80,
        DontApplyGraphicalSmoothing = 0x100,
        IsNotGroundMaterialSensitive = 0x200, 
        HasMaxVelocity = 0x400,
        DontApplyGravity = 0x800,
        IsConstraintFree = 0x1000,
        DontApplyGravityOnPostSimulate= 0x2000,
        LongitudinalMovingSlowly = 0x4000,
        LongitudinalMovingVerySlowly = 0x8000,
        LongitudinalNotMoving = 0x10000,
        IsDynamicsPreUpdatedAutomatically = 0x20000,
        CleanHorizontalVelocityBelowNotMovingSpeed = 0x40000,
        CleanAngularVelocityBelowVerySlowRotationSpeedOnNotMovingSpeed = 0x80000,
        /// <summary>
        /// The highest bit used is 0x100000 (bit 20), so every flag fits in the int backing type.
        /// </summary>
        IgnoreCleanLongitudinalVelocity = 0x100000
    }
}
