/*
 * Declares the shared vocabulary of a vehicle dynamics model: drive layout, wheel and axle
 * indices, gearbox, clutch, differential, engine and physics states, plus an event delegate. Most
 * sequential enums start at 0 and end with a Count member whose value equals the number of members
 * before it. The [Flags] enums give each member one bit, so several can be combined with bitwise
 * OR and tested with AND. No type here holds state or defines behavior.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Mathematics;

#endregion

namespace Drasario.Vehicle
{
    /// <summary>
    /// Count is 3, one past FourWheels.
    /// </summary>
    public enum DriveMode
    {
        FrontWheels = 0,
        RearWheels,
        FourWheels,
        Count
    }

    /// <summary>
    /// Members run from Mass at 0 to Wear at 20, so Count is 21.
    /// </summary>
    public enum DynamicSettingsLevelType
    {
        Mass = 0,
        InertiaTensorSize,
        EngineRpm,
        EngineLowRpmTorqueCurve,
        EngineHighRpmTorqueCurve,
        GearBoxEfficiency,
        GearBoxRatio,
        GearBoxShifting,
        LateralFriction,
        LongitudinalFriction,
        DriftToLongitudinalBoost,
        Braking,
        Kers,
        DragCoefficient,
        SideForceCoefficient,
        LiftCoefficient,
        AeroDamping,
        AeroLateralDamping,
        AeroLoad,
        AeroGroundLoad,

        Wear,
        Count
    }

    /// <summary>
    /// The values are set so that index / 2 gives the FourWheelAxle value and index % 2 gives the
    /// AxleSide value. For example, RearRight is 3: 3 / 2 = 1 is Rear, and 3 % 2 = 1 is Right.
    /// </summary>
    public enum FourWheel
    {
        FrontLeft = 0,
        FrontRight = 1,
        RearLeft = 2,
        RearRight = 3,
        Count = 4
    }

    public enum FourWheelAxle
    {
        Front = 0,
        Rear = 1,
        Count = 2
    }

    public enum AxleSide
    {
        Left = 0,
        Right,
        Count
    }

    public enum GearBoxType
    {
        Automatic = 0,
        Manual,
        SemiAutomatic,
        Cycle,
        Sequential,
        Count
    }

    public enum ClutchType
    {
        Automatic = 0,
        Manual,
        Count
    }

    public enum ClutchGear
    {
        Input = 0,
        Output,
        Count
    }

    public enum ClutchState
    {
        Engaging = 0, // 接合中
        Engaged, // 已接合
        Disengaging, // 分離中
        Disengaged, // 已分離
        Count
    }

    public enum CircuitType
    {
        Standard = 0,
        Smooth,
        Limit,
        Count
    }

    public enum DynamicsSimulationMode
    {
        Normal = 0,
        Count
    }

    internal enum DynamicsPhysicsState
    {
        Activation = 0, // 激活中
        Activated, // 已激活
        Deactivation, // 释放中
        Deactivated, // 已释放
        Destroyed // 已销毁
    }

    /// <summary>
    /// Forward gear n has the value n + 1. For example, First is 2 and Ninth is 10. Final is 11 and
    /// Count is 12.
    /// </summary>
    public enum GearBoxRatio
    {
        Reverse = 0,
        Neutral,
        First,
        Second,
        Third,
        Fourth,
        Fifth,
        Sixth,
        Seventh,
        Eighth,
        Ninth,
        Final,
        Count
    }

    /// <summary>
    /// Reverse and Neutral have the values 0 and 1, the same as in GearBoxRatio. Drive stands for
    /// every forward ratio.
    /// </summary>
    public enum GearBoxState
    {
        Reverse = 0,
        Neutral,
        Drive,
        Count
    }

    public enum GearBoxGear
    {
        Input = 0,
        Idler,
        Output,
        Count
    }

    public enum GearBoxGlobalRatio
    {
        InputOutput = 0,
        OutputInput,
        Count
    }

    public enum DifferentialGear
    {
        Input = 0,
        Carrier,
        /// <summary>
        /// Carrier_ is a member of its own with the value 2, separate from Carrier at 1.
        /// </summary>
        Carrier_,
        Planet,
        FirstOutput,
        SecondOutput,
        Count
    }

    public enum DifferentialGearRatio
    {
        InputCarrier = 0,
        FirstOutputPlanet,
        SecondOutputPlanet,
        Count
    }

    public enum DumpValveState
    {
        Closed = 0,
        Opened = 1,
        Count
    }

    public enum EngineStarterState
    {
        On = 0,
        Idle,
        Off,
        Count
    }

    public enum EngineState
    {
        Starting = 0, // 启动中
        Started, // 已启动
        Limited, // 转速超限，切断喷油，但是没有熄火
        Stalling, // 转速过低，正在熄火
        Stopped, // 已熄火
        Count
    }

    /// <summary>
    /// Unlike the other sequential enums, this one has no Count member.
    /// </summary>
    public enum ControlMode
    {
        Input = 0,
        Record,
        Network,
    }

    public delegate void ClientPlayerEventHandler(object sender, ClientPlayerMessage message);

    /// <summary>
    /// Backed by ulong. Bits 0 through 10 are used, so 53 higher bits are free for new flags.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [Flags]
    internal enum DynamicsFlag : ulong
    {
        Instantiated = 1ul << 0,
        Initialized = 1ul << 1,

        HasCollision = 1ul << 2,
        Hero = 1ul << 3,

        MotionLocked = 1ul << 4, // 暂停运动
        MovingSlowly = 1ul << 5, // 正在缓慢移动
        MovingVerySlowly = 1ul << 6, // 正在很缓慢移动
        NotMoving = 1ul << 7, // 没有移动
        RotatingVerySlowly = 1ul << 8, // 正在很缓慢旋转

        SimulationPaused = 1ul << 9, // 模拟已暂停（delta=0）
        DontApplyGraphicalSmoothing = 1ul << 10 // 不要应用图形平滑
    }

    [Flags]
    public enum GearBoxFlag
    {
        /// <summary>
        /// The lowest bit used is bit 2, so the values 1 and 2 belong to no member.
        /// </summary>
        Broken = 1 << 2,
        TypeLocked = 1 << 3,
        AutoReverseEnabled = 1 << 4,
        ReverseStateForced = 1 << 5,
        NeutralStateForced = 1 << 6,
        ShiftingToReverseEnabled = 1 << 7,
        ShiftingToNeutralEnabled = 1 << 8,
        ShiftingToDriveEnabled = 1 << 9,
        ShiftingDownEnabled = 1 << 10,
        ShiftingUpEnabled = 1 << 11,
        DeclutchForced = 1 << 12,
        Cracking = 1 << 13,
        ShiftingLocked = 1 << 14
    }

    [Flags]
    public enum EngineFlag
    {
        StateLocked = 1 << 2
    }

    [Flags]
    public enum AxleFlag
    {
        /// <summary>
        /// Simulated is 2048, the same bit as HubFlag.JointBroken, so values from these two enums
        /// must not be mixed in one field.
        /// </summary>
        Simulated = 1 << 11
    }

    [Flags]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum HubFlag
    {
        TractionControlEnabled = 1 << 5,
        AngularVelocityControlled = 1 << 6,
        OnGround = 1 << 7,
        InTheAir = 1 << 8,
        FarFromGround = 1 << 9,
        VeryFarFromGround = 1 << 10,

        JointBroken = 1 << 11
    }

    [Flags]
    public enum DifferentialFlag
    {
        Locked = 1 << 2,
        Limited = 1 << 3,
        Central = 1 << 4
    }

    /// <summary>
    /// Only bits 0, 2 and 4 are used, which gives 1, 4 and 16. Bits 1 and 3 belong to no member.
    /// </summary>
    [Flags]
    public enum BrakingControlFlag
    {
        TransmissionLocked = 1 << 0,
        AbsControlApplied = 1 << 2,
        TractionControlApplied = 1 << 4,
    }
}
