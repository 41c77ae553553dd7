/*
 * Keeps the motion state of one physics body: pose, linear and angular velocity, pending impulses,
 * ground plane, gravity and a set of bit flags. Methods that need mass, inertia or speed
 * thresholds read them from a DynamicsDataBlob passed in. Each step runs in this order: PreUpdate
 * refreshes the rigid body index, zeroes the applied-impulse totals and advances time. PreSimulate
 * refreshes the speed flags, may queue the ground-tangent part of gravity, then applies pending
 * impulses. PostSimulate queues the rest of gravity and a ground push, and applies impulses again.
 * LateUpdate then reads the new pose and velocities back from physics, or integrates them itself.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using Plane = Unity.Physics.Plane;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Value type, so each copy has its own pose, velocities, impulses and flags, and writes to a
    /// copy do not reach the stored instance.
    /// </summary>
    public struct NativeDynamics : ISerializable
    {
        /// <summary>
        /// Holds FrameCount as it was at the last ClearVelocity call; it is readable through
        /// FrameCountAtClear.
        /// </summary>
        int _frameCountAtClear;
        /// <summary>
        /// World-space linear impulse waiting to be applied; the Add methods add to it and
        /// ApplyImpulse turns it into a velocity change and zeroes it.
        /// </summary>
        public float3 Impulse;
        /// <summary>
        /// Total of the linear impulses applied since the last PreUpdate, which zeroes it; both
        /// PreSimulate and PostSimulate add to it.
        /// </summary>
        public float3 LastAppliedImpulse;
        /// <summary>
        /// World-space angular impulse waiting to be applied; ApplyAngularImpulse consumes it
        /// through the inverse inertia.
        /// </summary>
        public float3 AngularImpulse;
        /// <summary>
        /// Total of the angular impulses applied since the last PreUpdate, which zeroes it.
        /// </summary>
        public float3 LastAppliedAngularImpulse;

        /// <summary>
        /// Bit flags backing the state properties of the dynamics.
        /// </summary>
        public BitArray _flags;

        /// <summary>
        /// Incremented in PreUpdate only while CanUdpateTimeElapsed is true, so it stops counting
        /// during a pause or in Record control mode.
        /// </summary>
        public int FrameCount;
        /// <summary>
        /// Advanced by deltaTime in PreUpdate under the same condition as FrameCount;
        /// ResetElapsedTime zeroes it.
        /// </summary>
        public float ElapsedTime; //! must be updated on each fixed updated (once per step)
        /// <summary>
        /// Columns c0, c1 and c2 are the local X, Y and Z axes in world space and c3 is the
        /// position. Assign it through SetLocalToWorld so WorldToLocal is kept in step.
        /// </summary>
        public float4x4 LocalToWorld;
        /// <summary>
        /// Cached inverse of LocalToWorld that GetLocalVector uses; it goes stale if LocalToWorld
        /// is assigned without SetLocalToWorld.
        /// </summary>
        public float4x4 WorldToLocal;
        /// <summary>
        /// World-space linear velocity; impulses, the physics read-back and the Force methods
        /// change it.
        /// </summary>
        public float3 Velocity;
        /// <summary>
        /// World-space angular velocity; the local-axis readers rotate it into the body frame
        /// through WorldToLocal.
        /// </summary>
        public float3 AngularVelocity;

        /// <summary>
        /// Entity.Null after Destroy; PreUpdate skips the rigid body lookup while it is null.
        /// </summary>
        public Unity.Entities.Entity EntityECS;

        /// <summary>
        /// -1 means no rigid body, and LateUpdate then moves the pose itself from Velocity and
        /// AngularVelocity.
        /// </summary>
        public int RigidBodyIndex;
        /// <summary>
        /// Acceleration vector; ComputeWeight scales it by mass and by one plus
        /// ExtraGravityCoefficient.
        /// </summary>
        public float3 Gravity;
        /// <summary>
        /// Extra fraction of gravity; 0 gives plain weight and 0.5 gives one and a half times the
        /// weight.
        /// </summary>
        public float ExtraGravityCoefficient;
        /// <summary>
        /// Reset to 0 by Init, and carried through serialization and Lerp.
        /// </summary>
        public float InTheAirRatio;
        /// <summary>
        /// Its normal splits gravity and velocity into along-normal and tangent parts, and its
        /// signed distance gives GroundClearance.
        /// </summary>
        public Plane Ground;
        /// <summary>
        /// PostSimulate uses only the part of this along the ground normal, and only when that part
        /// is positive.
        /// </summary>
        public float3 GroundVelocity;
        /// <summary>
        /// Signed distance from Position to Ground, recomputed by LateUpdate, InitGround, Serialize
        /// and Lerp.
        /// </summary>
        public float GroundClearance;
        /// <summary>
        /// Only the horizontal cap uses it, through ComputeMaxHorizontalSpeedScaled: a cap of 20
        /// with scale 0.5 gives 10. The vertical and rotation caps are not scaled.
        /// </summary>
        public float MaxVelocityScale; /// < Act on the maximum velocity of the dynamics (multiply by max speed, must be from 0 to 1)
        /// <summary>
        /// Field behind PhysicsState; writing it directly skips the velocity clear and timer reset
        /// done by the property setter.
        /// </summary>
        public DynamicsPhysicsState CurrentPhysicsState;

        /// <summary>
        /// Chronometer for the CurrentState
        /// </summary>
        public float StateTimer; //!< Chrono for the current state.

        /// <summary>
        /// Type of control for the entity bound to this dynamics.
        /// </summary>
        public ControlMode ControlMode;

        /// <summary>
        /// Ground clearance of the object.  If the update is not automatically called, the ground clearance will remain what it was the last frame.
        /// </summary>
        public float GroundClearanceDefault;


        /// <summary>
        /// The setter acts only when the state changes. A change resets StateTimer, and entering
        /// Deactivated also calls ClearVelocity. Setting the same state again does nothing, so the
        /// timer keeps running.
        /// </summary>
        public DynamicsPhysicsState PhysicsState
        {
            get
            {
                return CurrentPhysicsState;
            }
            set
            {
                if (CurrentPhysicsState != value)
                {
                    CurrentPhysicsState = value;
                    if (CurrentPhysicsState == DynamicsPhysicsState.Deactivated)
                    {
                        ClearVelocity();
                    }
                    StateTimer = 0.0f;
                }
            }
        }
        /// <summary>
        /// True for every state except Deactivated, so a Destroyed body still reports active.
        /// </summary>
        public bool IsActive => PhysicsState != DynamicsPhysicsState.Deactivated;

        /// <summary>
        /// Set up by Init for an entity and not destroyed since.
        /// </summary>
        public bool IsValid => EntityECS != Entity.Null && PhysicsState != DynamicsPhysicsState.Destroyed;
        public int FrameCountAtClear => _frameCountAtClear;

        /// <summary>
        /// Velocity along the local Z axis.
        /// </summary>
        public float LongitudinalVelocity => GetLocalVelocity(Axis.Z);

        /// <summary>
        /// Velocity along the local X axis.
        /// </summary>
        public float LateralVelocity => GetLocalVelocity(Axis.X);

        /// <summary>
        /// Yaw velocity of the object in rad per second around its up axis.
        /// </summary>
        public float YawVelocity => GetLocalAngularVelocity(Axis.Y);

        /// <summary>
        /// atan2 of local lateral speed over the absolute local forward speed, in the range -pi/2
        /// to pi/2. A local velocity of (1,0,1) and one of (1,0,-1) both give pi/4, so reversing
        /// does not flip the angle. Zero velocity gives 0.
        /// </summary>
        public float SlipAngle
        {
            get
            {
                float3 localVelocity = GetLocalVelocity();
                return math.atan2(localVelocity.x, math.abs(localVelocity.z));
            }
        }
        public float SlipAngleInDeg => SlipAngle * Constants.RadToDeg;
        /// <summary>
        /// First column of LocalToWorld, the body X axis in world space; Up and Forward read the
        /// second and third columns.
        /// </summary>
        public float3 Right => new float3(LocalToWorld.c0.x, LocalToWorld.c0.y, LocalToWorld.c0.z);
        public float3 Up => new float3(LocalToWorld.c1.x, LocalToWorld.c1.y, LocalToWorld.c1.z);
        public float3 Forward => new float3(LocalToWorld.c2.x, LocalToWorld.c2.y, LocalToWorld.c2.z);
        /// <summary>
        /// The setter rebuilds the matrix from the current Rotation and the new position through
        /// SetLocalToWorld, so the inverse is refreshed.
        /// </summary>
        public float3 Position
        {
            get => new float3(LocalToWorld.c3.x, LocalToWorld.c3.y, LocalToWorld.c3.z);
            set
            {
                SetLocalToWorld(new float4x4(Rotation, new float3(value)));
            }
        }
        /// <summary>
        /// The getter takes the quaternion from the rotation part of LocalToWorld. The setter keeps
        /// Position and rebuilds the matrix through SetLocalToWorld.
        /// </summary>
        public quaternion Rotation
        {
            get => new quaternion(LocalToWorld);
            set
            {
                SetLocalToWorld(new float4x4(value, Position));
            }
        }

        #region Flags

        /// <summary>
        /// Raw integer of every flag bit at once, for copying the whole flag set in one assignment.
        /// </summary>
        public int FlagsData
        {
            get => _flags.Data;
            set => _flags.Data = value;
        }
        /// <summary>
        /// Each flag below uses its own power-of-two value with the BitArray, from 1 up to 1048576.
        /// While set, PreUpdate neither adds to ElapsedTime nor increments FrameCount.
        /// </summary>
        public bool IsUdpateTimePaused
        {
            get => _flags.GetBit(32);
            set => _flags.SetBit(32, value);
        }

        /// <summary>
        /// Read by CanApplyDynamicsToRigidBody; Record control mode sets it, and the
        /// constraint-free override clears it.
        /// </summary>
        public bool IsApplyVelocitiesToRigidBodyPaused
        {
            get => _flags.GetBit(64);
            set => _flags.SetBit(64, value);
        }

        /// <summary>
        /// Stops both time advance in PreUpdate and velocity application through
        /// CanApplyDynamicsToRigidBody.
        /// </summary>
        public bool IsSimulationPaused
        {
            get => _flags.GetBit(16);
            set => _flags.SetBit(16, value);
        }

        /// <summary>
        /// This flag and the three below have private setters; only UpdateMovingFlags writes them,
        /// from squared thresholds in the blob.
        /// </summary>
        public bool IsRotatingVerySlowly
        {
            get => _flags.GetBit(4);
            private set => _flags.SetBit(4, value);
        }
        /// <summary>
        /// Set when the squared linear speed is at or below MaxVerySlowSpeedSquare.
        /// </summary>
        public bool IsMovingVerySlowly
        {
            get => _flags.GetBit(2);
            private set => _flags.SetBit(2, value);
        }
        /// <summary>
        /// Set when the squared linear speed is at or below MaxSlowSpeedSquare.
        /// </summary>
        public bool IsMovingSlowly
        {
            get => _flags.GetBit(1);
            private set => _flags.SetBit(1, value);
        }
        /// <summary>
        /// Set when the squared linear speed is at or below MaxNotMovingSpeedSquare.
        /// </summary>
        public bool IsNotMoving
        {
            get => _flags.GetBit(8);
            private set => _flags.SetBit(8, value);
        }

        /// <summary>
        /// Whether the object is in the air according to its ground clearance.
        /// </summary>
        public bool IsInTheAir
        {
            // Nothing in this struct writes it except the property setter. PostSimulate adds the
            // ground push only while it is clear.
            get => _flags.GetBit(128);
            set => _flags.SetBit(128, value);
        }

        /// <summary>
        /// Plain negation of IsInTheAir.
        /// </summary>
        public bool IsOnGround => !IsInTheAir;

        /// <summary>
        /// Prevent subsequent modules from applying any visual smoothing.
        /// </summary>
        public bool DontApplyGraphicalSmoothing
        {
            get => _flags.GetBit(256);
            set => _flags.SetBit(256, value);
        }

        /// <summary>
        /// Materials specified per ground contact are ignored and the ground material is used.
        /// </summary>
        public bool IsNotGroundMaterialSensitive
        {
            get => _flags.GetBit(512);
            set => _flags.SetBit(512, value);
        }

        /// <summary>
        /// The object has a maximal velocity and will be limited once per frame.
        /// </summary>
        public bool HasMaxVelocity
        {
            // Record mode and the constraint-free override clear it; Input, Network and Init set
            // it.
            get => _flags.GetBit(1024);
            set => _flags.SetBit(1024, value);
        }

        /// <summary>
        /// Whether gravity will be applied to this entity.
        /// </summary>
        public bool DontApplyGravity
        {
            // When set, neither PreSimulate nor PostSimulate queues any gravity impulse.
            get => _flags.GetBit(2048);
            set => _flags.SetBit(2048, value);
        }

        /// <summary>
        /// Whether gravity will be applied on post simulate.
        /// </summary>
        public bool DontApplyGravityOnPostSimulate
        {
            // When set, gravity is split across the step: PreSimulate queues the part along the
            // ground and PostSimulate queues the part along the normal. When clear, PostSimulate
            // queues all of it.
            get => _flags.GetBit(8192);
            set => _flags.SetBit(8192, value);
        }

        /// <summary>
        /// Whether the state flags are free of constraints.
        /// </summary>
        public bool IsConstraintFree
        {
            // Changed only through SetConstraintFree, which reapplies the control-mode flags.
            get => _flags.GetBit(4096);
            private set => _flags.SetBit(4096, value);
        }
        /// <summary>
        /// This flag and the two below compare the absolute local Z speed with plain, unsquared
        /// blob thresholds.
        /// </summary>
        public bool IsLongitudinalMovingSlowly
        {
            get => _flags.GetBit(16384);
            private set => _flags.SetBit(16384, value);
        }
        public bool IsLongitudinalMovingVerySlowly
        {
            get => _flags.GetBit(32768);
            private set => _flags.SetBit(32768, value);
        }
        public bool IsLongitudinalNotMoving
        {
            get => _flags.GetBit(65536);
            private set => _flags.SetBit(65536, value);
        }

        /// <summary>
        /// Boolean which indicates if the dynamics is preUpdated automatically. If not, you need to call PreUpdate manually.
        /// </summary>
        public bool IsDynamicsPreUpdatedAutomatically
        {
            get => _flags.GetBit(131072);
            set => _flags.SetBit(131072, value);
        }

        /// <summary>
        /// Turns on the zeroing of small local X and Z speeds in ApplyCutMinVelocityLimitation.
        /// </summary>
        public bool CleanHorizontalVelocityBelowNotMovingSpeed
        {
            get => _flags.GetBit(262144);
            set => _flags.SetBit(262144, value);
        }

        /// <summary>
        /// Turns on the zeroing of angular velocity in ApplyCutMinVelocityLimitation when both
        /// linear and angular speed are tiny.
        /// </summary>
        public bool CleanAngularVelocityBelowVerySlowRotationSpeedOnNotMovingSpeed
        {
            get => _flags.GetBit(524288);
            set => _flags.SetBit(524288, value);
        }

        /// <summary>
        /// Keeps local Z speed from being zeroed, and also stops the angular clearing in
        /// ApplyCutMinVelocityLimitation.
        /// </summary>
        public bool IgnoreCleanLongitudinalVelocity
        {
            get => _flags.GetBit(1048576);
            set => _flags.SetBit(1048576, value);
        }
        #endregion

        /// <summary>
        /// Every field is given a value, as a struct constructor requires. The flags start empty,
        /// so HasMaxVelocity is false here, unlike after Init.
        /// </summary>
        public NativeDynamics(Entity entity)
        {
            EntityECS = entity;
            _frameCountAtClear = 0;
            FrameCount = 0;
            ElapsedTime = 0.0f;
            LocalToWorld = float4x4.identity;
            // The inverse of the identity is the identity; it is computed anyway so that
            // WorldToLocal always matches LocalToWorld.
            WorldToLocal = math.fastinverse(LocalToWorld);
            Velocity = float3.zero;
            AngularVelocity = float3.zero;
            Impulse = float3.zero;
            AngularImpulse = float3.zero;
            LastAppliedImpulse = float3.zero;
            LastAppliedAngularImpulse = float3.zero;
            RigidBodyIndex = -1;
            // Copies the global gravity at the moment of the call; later changes to the global
            // value do not reach this copy.
            Gravity = UnityEngine.Physics.gravity;
            ExtraGravityCoefficient = 0.0f;
            InTheAirRatio = 0.0f;
            Ground = new Plane(math.up(), 0.0f);
            GroundVelocity = float3.zero;
            // Assigned directly because the setter would compare against a field that has no value
            // yet.
            CurrentPhysicsState = DynamicsPhysicsState.Activation;
            StateTimer = 0.0f;
            _flags = new BitArray();
            GroundClearance = 0.0f;
            GroundClearanceDefault = 0.0f;
            MaxVelocityScale = 1.0f;

            ControlMode = ControlMode.Input;
        }

        /// <summary>
        /// Resets the pose, velocities, impulses, gravity and ground for a new entity. It keeps the
        /// flags, ControlMode, GroundVelocity and FrameCountAtClear. The matrix and its inverse are
        /// assigned directly rather than through SetLocalToWorld.
        /// </summary>
        public void Init(Entity entity, float4x4 localToWorld)
        {
            FrameCount = 0;
            ElapsedTime = 0.0f;
            LocalToWorld = localToWorld;
            WorldToLocal = math.fastinverse(LocalToWorld);
            Velocity = float3.zero;
            AngularVelocity = float3.zero;
            Impulse = float3.zero;
            AngularImpulse = float3.zero;
            LastAppliedImpulse = float3.zero;
            LastAppliedAngularImpulse = float3.zero;

            EntityECS = entity;
            RigidBodyIndex = -1;
            Gravity = UnityEngine.Physics.gravity;
            ExtraGravityCoefficient = 0.0f;
            InTheAirRatio = 0.0f;
            Ground = new Plane(math.up(), 0.0f);
            // Goes through the setter, so the timer resets only if the state was not already
            // Activation; the next line resets it in every case.
            PhysicsState = DynamicsPhysicsState.Activation;
            StateTimer = 0.0f;
            GroundClearance = 0.0f;
            GroundClearanceDefault = 0.0f;
            MaxVelocityScale = 1.0f;
            HasMaxVelocity = true;
        }

        /// <summary>
        /// After this, IsValid is false because of both the null entity and the Destroyed state.
        /// Velocities and the pose are left as they were.
        /// </summary>
        public void Destroy()
        {
            EntityECS = Entity.Null;
            PhysicsState = DynamicsPhysicsState.Destroyed;
        }

        /// <summary>
        /// Initializes the dynamics information and makes sure it is ready to be processed by the Update.
        /// </summary>
        public void PreUpdate(float deltaTime, PhysicsWorld physicsWorld)
        {
            //! Update rigid body index if within an ecs world with physics
            if (EntityECS != Entity.Null)
            {
                // Looked up again every step because a body's index in the physics world can
                // change between steps; it is -1 when the entity has no body there.
                RigidBodyIndex = physicsWorld.GetRigidBodyIndex(EntityECS);
            }

            // Zeroed here so the totals cover only the impulses applied during this step.
            LastAppliedImpulse = float3.zero;
            LastAppliedAngularImpulse = float3.zero;

            // Both the time pause and the simulation pause must be clear for the clock and frame
            // count to advance.
            if (CanUdpateTimeElapsed())
            {
                ElapsedTime += deltaTime;
                ++FrameCount;
            }
        }

        public void PreSimulate(float deltaTime, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Flags are taken from the velocity before this step's impulses are applied.
            UpdateMovingFlags(dynamicsDataBlobReference);

            if (!DontApplyGravity && DontApplyGravityOnPostSimulate)
            {
                float3 gravityImpulse = ComputeWeight(dynamicsDataBlobReference) * deltaTime;
                // Removes the part along the ground normal, leaving the part along the ground.
                // With a flat normal (0,1,0), straight-down gravity has no part left, so nothing
                // is added; on a slope the downhill part remains.
                gravityImpulse -= math.dot(gravityImpulse, Ground.Normal) * Ground.Normal;
                AddImpulse(gravityImpulse);
            }

            // Linear impulses are applied before angular ones; the two do not depend on each
            // other.
            ApplyImpulse(dynamicsDataBlobReference);
            ApplyAngularImpulse(dynamicsDataBlobReference);
        }

        public void PostSimulate(float deltaTime, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            if (!DontApplyGravity && DontApplyGravityOnPostSimulate)
            {
                float3 gravityImpulse = ComputeWeight(dynamicsDataBlobReference) * deltaTime;
                // Keeps only the part along the ground normal, the complement of the part queued
                // in PreSimulate, so the two halves add up to the full weight times deltaTime.
                gravityImpulse = math.dot(gravityImpulse, Ground.Normal) * Ground.Normal;
                AddImpulse(gravityImpulse);
            }
            if (!DontApplyGravity && !DontApplyGravityOnPostSimulate)
            {
                // With no split, the whole weight impulse for the step is queued here.
                float3 gravityImpulse = ComputeWeight(dynamicsDataBlobReference) * deltaTime;
                AddImpulse(gravityImpulse);
            }

            // Update Ground Velocity
            if (!IsInTheAir)
            {
                // Pushes the body along the normal so it moves at least as fast as the ground
                // rising under it. With the ground rising at 2 and the body moving at -1 along the
                // normal, the impulse is mass times 3. A body already faster than the ground gets
                // nothing, and a ground moving away is clamped to 0, so it never pulls. Velocity
                // here does not yet include the gravity queued above.
                float projectedGroundVelocity = math.max(0.0f, math.dot(GroundVelocity, Ground.Normal));
                float projectedVelocity = math.dot(Velocity, Ground.Normal);
                float3 verticalVelocity = math.max(0.0f, projectedGroundVelocity - projectedVelocity) * Ground.Normal;
                AddImpulse(dynamicsDataBlobReference.Value.Mass * verticalVelocity);
            }

            // Applies gravity and the ground push together.
            ApplyImpulse(dynamicsDataBlobReference);
            ApplyAngularImpulse(dynamicsDataBlobReference);
        }

        public void LateUpdate(ref NativeDynamicsInfos dynamicsInfos, float deltaTime, in LocalTransform localTransform, float3 physicsLinearVelocity, float3 physicsAngularVelocity)
        {
            // With a rigid body, the pose and velocities come from the physics results.
            if (RigidBodyIndex != -1)
            {
                LateUpdateFromPhysicsData(localTransform, physicsLinearVelocity, physicsAngularVelocity);
            }
            else
            {
                // Without a rigid body, the position moves by Velocity times deltaTime and the
                // rotation turns by AngularVelocity.
                float3 newPosition = Position + Velocity * deltaTime;
                quaternion newRotation = MathUtils.Rotate(Rotation, AngularVelocity, deltaTime);

                float4x4 newLocalToWorld = new float4x4(newRotation, newPosition);
                SetLocalToWorld(newLocalToWorld);
            }
            // Runs after the pose is updated, so the infos see this step's final pose and
            // velocities.
            dynamicsInfos.Update(deltaTime, this);
            // Clearance is measured from the new position.
            GroundClearance = ComputeGroundClearance();
        }

        public void LateUpdateFromPhysicsData(in LocalTransform localTransform, float3 physicsLinearVelocity, float3 physicsAngularVelocity)
        {
            // Only rotation and position are taken; any scale in the LocalTransform is not used.
            float4x4 newLocalToWorld = new float4x4(localTransform.Rotation, localTransform.Position);
            SetLocalToWorld(newLocalToWorld);
            // Overwrites the velocities, so changes made to them since the simulation ran are
            // replaced by the physics values.
            Velocity = physicsLinearVelocity;
            AngularVelocity = physicsAngularVelocity;
        }

        public void ResetElapsedTime()
        {
            // FrameCount is left unchanged.
            ElapsedTime = 0.0f;
        }

        public void PostSetMotion(BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Refreshes the speed flags after motion has been set from outside the regular step.
            UpdateMovingFlags(dynamicsDataBlobReference);
        }

        ///<summary>
        ///Reset all variables to defaults
        ///</summary>
        public void Reset()
        {
            // Clears motion, timing and impulses but keeps the pose, ground, gravity, flags,
            // entity and control mode.
            Velocity = float3.zero;
            AngularVelocity = float3.zero;
            FrameCount = 0;
            ElapsedTime = 0.0f;
            Impulse = float3.zero;
            AngularImpulse = float3.zero;
            LastAppliedImpulse = float3.zero;
            LastAppliedAngularImpulse = float3.zero;
            // The setter resets the timer only when the state changes; the next line covers the
            // case where it was already Activation.
            PhysicsState = DynamicsPhysicsState.Activation;
            StateTimer = 0.0f;
            RigidBodyIndex = -1;
        }

        public void InitGround(Plane ground)
        {
            Ground = ground;
            // The default is recorded once from the initial ground; afterwards only
            // GroundClearance is recomputed.
            GroundClearanceDefault = ComputeGroundClearance();
            GroundClearance = GroundClearanceDefault;
        }

        public void UpdateMovingFlags(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Thresholds are compared with `<=`, so a speed equal to the threshold counts as slow.
            // A squared threshold of 0.01 matches a speed of 0.1.
            IsRotatingVerySlowly = IsRotationVelocitySlowerThan(dynamicsDataBlobReference.Value.MaxVerySlowRotationSpeedSquare);
            IsMovingVerySlowly = IsSlowerThan(dynamicsDataBlobReference.Value.MaxVerySlowSpeedSquare);
            IsMovingSlowly = IsSlowerThan(dynamicsDataBlobReference.Value.MaxSlowSpeedSquare);
            IsNotMoving = IsSlowerThan(dynamicsDataBlobReference.Value.MaxNotMovingSpeedSquare);

            // The longitudinal checks use the absolute local Z speed, so moving backwards is
            // judged the same as moving forwards.
            IsLongitudinalMovingVerySlowly = IsLongitudinallySlowerThan(dynamicsDataBlobReference.Value.MaxVerySlowSpeed);
            IsLongitudinalMovingSlowly = IsLongitudinallySlowerThan(dynamicsDataBlobReference.Value.MaxSlowSpeed);
            IsLongitudinalNotMoving = IsLongitudinallySlowerThan(dynamicsDataBlobReference.Value.MaxNotMovingSpeed);
        }

        public void SetControlMode(ControlMode controlMode)
        {
            // Does nothing if the mode is unchanged. Otherwise the mode flags are set first and
            // the constraint-free override is applied on top, so the override wins.
            if (this.ControlMode != controlMode)
            {
                this.ControlMode = controlMode;
                ApplyControlMode();
                ApplyConstraintFreeOverride();
            }
        }

        public void SetConstraintFree(bool isContraintFree)
        {
            // Does nothing if the value is unchanged. Turning it off reruns ApplyControlMode,
            // which restores the flags of the current mode.
            if (IsConstraintFree != isContraintFree)
            {
                IsConstraintFree = isContraintFree;
                ApplyControlMode();
                ApplyConstraintFreeOverride();
            }
        }

        private void ApplyControlMode()
        {
            // A mode other than Record, Network or Input leaves all three flags as they were.
            switch (ControlMode)
            {
                // Recorded dynamics cannot have their velocity modified or be updated
                case ControlMode.Record:
                    IsApplyVelocitiesToRigidBodyPaused = true;
                    IsUdpateTimePaused = true;
                    HasMaxVelocity = false;
                    break;
                // Input dynamics are capped by max velocites and can move natively
                case ControlMode.Network:
                case ControlMode.Input:
                    IsApplyVelocitiesToRigidBodyPaused = false;
                    IsUdpateTimePaused = false;
                    HasMaxVelocity = true;
                    break;
                default:
                    break;
            }
        }

        private void ApplyConstraintFreeOverride()
        {
            // When set, it re-enables velocity application and removes the speed cap; the time
            // pause of Record mode stays. When clear, it changes nothing.
            if (IsConstraintFree)
            {
                IsApplyVelocitiesToRigidBodyPaused = false;
                HasMaxVelocity = false;
            }
        }
        
        /// <summary>
        /// Writes any bit directly, including the ones with private setters, and skips the
        /// control-mode logic.
        /// </summary>
        public void SetFlag(int bit, bool value)
        {
            _flags.SetBit(bit, value);
        }

        public void SetGround(float3 normal, float3 position, float3 groundVelocity)
        {
            // Builds a plane through position with the given normal. GroundClearance is not
            // refreshed here; LateUpdate refreshes it.
            Ground = Unity.Physics.Math.PlaneFromDirection(position, normal);
            GroundVelocity = groundVelocity;
        }

        private bool IsSlowerThan(float velocitySquareThreshold)
        {
            // Squared speeds are compared with squared thresholds, so no square root is needed.
            float velocitySquare = math.lengthsq(Velocity);
            return velocitySquare <= velocitySquareThreshold;
        }

        private bool IsLongitudinallySlowerThan(float velocityThreshold)
        {
            return math.abs(LongitudinalVelocity) <= velocityThreshold;
        }

        private bool IsRotationVelocitySlowerThan(float angularVelocitySquareThreshold)
        {
            float angularVelocitySquare = math.lengthsq(AngularVelocity);
            return angularVelocitySquare <= angularVelocitySquareThreshold;
        }

        public bool CanApplyDynamicsToRigidBody()
        {
            // True only when neither the velocity pause nor the simulation pause is set.
            return !IsApplyVelocitiesToRigidBodyPaused && !IsSimulationPaused;
        }

        public bool CanPrepareDynamicsRaycast()
        {
            // False only in Record control mode.
            return ControlMode != ControlMode.Record;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool CanUdpateTimeElapsed()
        {
            // Inlined because PreUpdate checks it every step; both pauses must be clear.
            return !IsUdpateTimePaused && !IsSimulationPaused;
        }

        public void ClearVelocity()
        {
            // Records the frame before zeroing; pending impulses are kept and still apply later.
            _frameCountAtClear = FrameCount;
            Velocity = float3.zero;
            AngularVelocity = float3.zero;
        }

        public void ClearImpulses()
        {
            // Drops pending impulses; the last-applied totals stay as they are.
            Impulse = float3.zero;
            AngularImpulse = float3.zero;
        }

        public float3 GetLocalPoint(float3 point)
        {
            // Takes the point relative to the body origin, then projects it onto each axis column,
            // which applies the transposed rotation. With origin (1,0,0) and no rotation, point
            // (3,0,0) maps to (2,0,0). It reads LocalToWorld, not the cached inverse.
            point.x -= LocalToWorld.c3.x;
            point.y -= LocalToWorld.c3.y;
            point.z -= LocalToWorld.c3.z;

            float3 ret;
            ret.x = LocalToWorld.c0.x * point.x + LocalToWorld.c0.y * point.y + LocalToWorld.c0.z * point.z;
            ret.y = LocalToWorld.c1.x * point.x + LocalToWorld.c1.y * point.y + LocalToWorld.c1.z * point.z;
            ret.z = LocalToWorld.c2.x * point.x + LocalToWorld.c2.y * point.y + LocalToWorld.c2.z * point.z;
            return ret;
        }

        public float3 GetPoint(float3 localPoint)
        {
            float3 ret;
            // Full local-to-world transform: the rotated local coordinates plus the translation in
            // column c3.
            ret.x = LocalToWorld.c0.x * localPoint.x + LocalToWorld.c1.x * localPoint.y + LocalToWorld.c2.x * localPoint.z + LocalToWorld.c3.x;
            ret.y = LocalToWorld.c0.y * localPoint.x + LocalToWorld.c1.y * localPoint.y + LocalToWorld.c2.y * localPoint.z + LocalToWorld.c3.y;
            ret.z = LocalToWorld.c0.z * localPoint.x + LocalToWorld.c1.z * localPoint.y + LocalToWorld.c2.z * localPoint.z + LocalToWorld.c3.z;
            return ret;
        }

        public float3 GetVector(float3 localVector)
        {
            // Rotates without translating, for directions and offsets rather than points.
            return math.rotate(LocalToWorld, localVector);
        }

        public float GetImpulseToVelocityCoefficient(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 impulseAnchor, float3 impulseVector, float3 velocityOffsetAnchor, float3 velocityOffsetVector)
        {
            // Both offsets start at zero and are filled by the call below.
            float3 velocityOffset = default;
            float3 angularVelocityOffset = default;
            GetVelocityOffset(dynamicsDataBlobReference, impulseAnchor, impulseVector, velocityOffsetAnchor, ref velocityOffset, ref angularVelocityOffset);
            // Gives the change in velocity at the anchor along the given direction per applied
            // impulse. With a zero anchor, InvMass 0.5, impulse (1,0,0) and direction (1,0,0), it
            // returns 0.5.
            return math.dot(velocityOffset, velocityOffsetVector);
        }

        public void GetVelocityOffset(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 impulseAnchorIn, float3 impulseIn, float3 velocityOffsetAnchorIn, ref float3 velocityOffsetOut, ref float3 angularVelocityOffsetOut)
        {
            // The angular impulse is the impulse anchor crossed with the impulse; the linear
            // change then adds the spin term at the second anchor.
            float3 angularImpulse = math.cross(impulseAnchorIn, impulseIn);
            angularVelocityOffsetOut = GetAngularVelocityOffset(dynamicsDataBlobReference, angularImpulse);
            velocityOffsetOut = GetVelocityOffsetAtPosition(dynamicsDataBlobReference, impulseIn, velocityOffsetAnchorIn, angularVelocityOffsetOut);
        }

        public float3 GetAngularVelocityOffset(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 angularImpulse)
        {
            // The inertia is treated as diagonal in the body frame. The impulse is rotated into
            // local space, scaled per axis by the inverse inertia, and rotated back.
            float3 angularInvInertia = dynamicsDataBlobReference.Value.InvInertiaTensor;
            float3 localInvAngularVelocityOffset = GetLocalVector(angularImpulse);
            localInvAngularVelocityOffset.x *= angularInvInertia.x;
            localInvAngularVelocityOffset.y *= angularInvInertia.y;
            localInvAngularVelocityOffset.z *= angularInvInertia.z;

            return GetVector(localInvAngularVelocityOffset);
        }

        public float3 GetLocalAngularVelocityOffset(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 localAngularImpulse)
        {
            float3 angularInvInertia = dynamicsDataBlobReference.Value.InvInertiaTensor;
            // Same scaling as GetAngularVelocityOffset, but input and output stay in the local
            // frame with no rotation.
            float3 localInvAngularVelocityOffset = localAngularImpulse;
            localInvAngularVelocityOffset.x *= angularInvInertia.x;
            localInvAngularVelocityOffset.y *= angularInvInertia.y;
            localInvAngularVelocityOffset.z *= angularInvInertia.z;

            return localInvAngularVelocityOffset;
        }

        public float3 GetLocalVector(float3 vector)
        {
            // Uses the cached WorldToLocal, so it depends on the matrix having been set through
            // SetLocalToWorld.
            return math.rotate(WorldToLocal, vector);
        }

        public float3 GetAxis(Axis localAxis)
        {
            switch (localAxis)
            {
                case Axis.X: return Right;
                case Axis.Y: return Up;
                case Axis.Z: return Forward;
            }
            // An Axis value other than X, Y or Z gives a zero vector.
            return float3.zero;
        }

        /// <summary>
        /// Set only the velocity to the given one. This is not recommended to use.
        /// </summary>
        /// <param name="velocity">New velocity</param>
        public void ForceVelocity(float3 velocity)
        {
            Velocity = velocity;
        }

        /// <summary>
        /// Set the impulse from the velocity (impulse = mass * velocity). This is not recommended to use.
        /// </summary>
        /// <param name="velocity">Velocity which will be used to set the impulse</param>
        public void ForceImpulseFromVelocity(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 velocity)
        {
            // Replaces, rather than adds to, the pending impulse, with mass times the velocity
            // difference. With Mass 10, target (5,0,0) and current (3,0,0) the impulse is
            // (20,0,0). With InvMass 0.1, the next ApplyImpulse brings Velocity to the target if
            // nothing else is queued.
            Impulse = dynamicsDataBlobReference.Value.Mass * (velocity - Velocity);
        }

        /// <summary>
        /// Velocity of the rigid body in its own referential.
        /// </summary>
        public float3 GetLocalVelocity()
        {
            return GetLocalVector(Velocity);
        }

        /// <summary>
        /// Velocity of the rigid body in its own referential on a given axis.
        /// </summary>
        public float GetLocalVelocity(Axis localAxis)
        {
            // Indexes the local velocity with the integer value of the Axis enum.
            return GetLocalVelocity()[(int)localAxis];
        }

        /// <summary>
        /// Set the angular velocity of the rigid body.This is not recommended to use.
        /// </summary>
        /// <param name="angularVelocity">New angular velocity.</param>
        public void ForceAngularVelocity(float3 angularVelocity)
        {
            AngularVelocity = angularVelocity;
        }

        /// <summary>
        /// Set the angular impulse of the dynamic object from its new intended angular velocity. This is not recommended to use.
        /// </summary>
        /// <param name="angularVelocity">Angular velocity which is used to set up the angular impulse.</param>
        public void ForceAngularImpulseFromAngularVelocity(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 angularVelocity)
        {
            // Converts the target to the local frame and uses the local overload, which replaces
            // AngularImpulse.
            ForceAngularImpulseFromLocalAngularVelocity(dynamicsDataBlobReference, GetLocalVector(angularVelocity));
        }

        /// <summary>
        /// Angular velocity of the dynamic object along a given local axis. 
        /// </summary>
        /// <param name="localAxis">Local referential axis.</param>
        public float GetLocalAngularVelocity(Axis localAxis)
        {
            return GetLocalAngularVelocity()[(int)localAxis];
        }

        /// <summary>
        /// Set the local velocity of the dynamic object.
        /// </summary>
        /// <param name="localVelocity">New velocity.</param>
        public void ForceLocalVelocity(float3 localVelocity)
        {
            // Rotates the local velocity to world space and overwrites Velocity directly, with no
            // impulse.
            float3 velocity = GetVector(localVelocity);
            ForceVelocity(velocity);
        }

        /// <summary>
        /// Set the angular velocity of the rigid body in local space.
        /// </summary>
        /// <param name="localAngularVelocity">New angular velocity.</param>
        public void ForceLocalAngularVelocity(float3 localAngularVelocity)
        {
            float3 angularVelocity = GetVector(localAngularVelocity);
            ForceAngularVelocity(angularVelocity);
        }

        /// <summary>
        /// Angular velocity of the object in its referential.
        /// </summary>
        public float3 GetLocalAngularVelocity()
        {
            return GetLocalVector(AngularVelocity);
        }

        /// <summary>
        /// Set angular impulse of the object from its desired local angular velocity.
        /// </summary>
        /// <param name="localAngularVelocity">Local referential axis along which to set the angular velocity</param>
        public void ForceAngularImpulseFromLocalAngularVelocity(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 localAngularVelocity)
        {
            // Uses the inertia, not its inverse, per local axis. With inertia (2,2,2), current
            // (0,1,0) and target (0,3,0), the local impulse is (0,4,0). The result replaces any
            // pending AngularImpulse.
            float3 localAngularInertia = dynamicsDataBlobReference.Value.InertiaTensor;
            float3 currentAngularVelocity = GetLocalAngularVelocity();

            float3 localAngularImpulse = new float3(
                localAngularInertia.x * (localAngularVelocity.x - currentAngularVelocity.x),
                localAngularInertia.y * (localAngularVelocity.y - currentAngularVelocity.y),
                localAngularInertia.z * (localAngularVelocity.z - currentAngularVelocity.z));
            AngularImpulse = GetVector(localAngularImpulse);
        }

        /// <summary>
        /// Set angular impulse of the object from its desired angular velocity along a specified local axis.
        /// Angular velocity of the object along the other axes will not be changed.
        /// </summary>
        /// <param name="localAxis">Local referential axis along which to set the angular velocity</param>
        /// <param name="localAxisAngularSpeed">Desired angular velocity along the specified local axis.</param>
        public void ForceAngularImpulseFromLocalAngularVelocity(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, Axis localAxis, float localAxisAngularSpeed)
        {
            float3 localAngularVelocity = GetLocalAngularVelocity();
            // The other axes keep their current speed, so their impulse comes out zero. Any
            // impulse already pending on them is still discarded by the replacement.
            localAngularVelocity[(int)localAxis] = localAxisAngularSpeed;
            ForceAngularImpulseFromLocalAngularVelocity(dynamicsDataBlobReference, localAngularVelocity);
        }

        /// <summary>
        /// Set angular impulse of the object from its desired angular velocity along a full local axis.
        /// Angular velocity of the object around the other axes will not be changed.
        /// </summary>
        /// <param name="localAxis">Local referential axis along which to set the angular velocity</param>
        /// <param name="localAxisAngularSpeed">Desired angular velocity along the specified local axis.</param>
        public void ForceAxisAngularImpulseFromLocalAngularVelocity(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, Axis localAxis, float localAxisAngularSpeed)
        {
            int axis = (int)localAxis;
            // Changes only one component of the pending impulse and keeps the others. The new
            // component does not include impulse already queued on that axis.
            float3 localAngularImpulse = GetLocalVector(AngularImpulse);
            localAngularImpulse[axis] = dynamicsDataBlobReference.Value.InertiaTensor[axis] * (localAxisAngularSpeed - GetLocalAngularVelocity(localAxis));
            AngularImpulse = GetVector(localAngularImpulse);
        }

        public float3 GetVelocityOffsetAtPosition(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 impulse, float3 velocityOffsetAnchor, float3 angularVelocityOffset)
        {
            // Linear change from the impulse plus the spin change crossed with the offset to the
            // anchor.
            return GetVelocityOffset(dynamicsDataBlobReference, impulse) + math.cross(angularVelocityOffset, velocityOffsetAnchor);
        }

        public float3 GetVelocityOffset(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 impulse)
        {
            // Scales by the blob's InvMass.
            return dynamicsDataBlobReference.Value.InvMass * impulse;
        }

        /// <summary>
        /// Get velocity of dynamic object at a given anchor.
        /// </summary>
        public float3 GetVelocityAtLocalAnchor(float3 localAnchor)
        {
            // The local anchor is an offset, so it is rotated but not translated before the
            // world-space velocities are used.
            return GetVelocityAtAnchor(GetVector(localAnchor));
        }

        public float3 GetVelocityAtPosition(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float3 position)
        {
            // The anchor is measured from the world position of the center of mass, given by the
            // blob's local center.
            float3 anchor = position - GetPoint(dynamicsDataBlobReference.Value.LocalCenterOfMass);
            return GetVelocityAtAnchor(anchor);
        }

        public float3 GetVelocityAtAnchor(float3 anchor)
        {
            // Rigid-body point velocity: the linear velocity plus the angular velocity crossed
            // with the offset.
            return Velocity + math.cross(AngularVelocity, anchor);
        }

        public float3 GetLocalVelocityAtAnchor(float3 localAnchor)
        {
            // The same formula in the body frame, using both velocities rotated to local space.
            return GetLocalVector(Velocity) + math.cross(GetLocalAngularVelocity(), localAnchor);
        }

        public float3 ComputeHorizontalVelocity()
        {
            return ComputeHorizontalVelocity(Velocity, out _);
        }

        public float3 ComputeHorizontalVelocity(float3 velocity, out float3 verticalVelocity)
        {
            // Projects onto the ground normal, which is exact only for a unit normal. With normal
            // (0,1,0) and velocity (3,-2,4), the vertical part is (0,-2,0) and the horizontal part
            // is (3,0,4).
            verticalVelocity = math.dot(velocity, Ground.Normal) * Ground.Normal;
            return velocity - verticalVelocity;
        }

        /// <summary>
        /// Limit the dynamics object speed to the given one.
        /// </summary>
        public void ApplyMaxVelocityLimitation(float defaultMaxHorizontalSpeed, float defaultMaxVerticalSpeed, float3 defaultMaxRotationSpeed)
        {
            // Caps the two parts separately and then recombines them. It does not check
            // HasMaxVelocity itself.
            float3 horizontalVelocity = ComputeHorizontalVelocity(Velocity, out float3 verticalVelocity);
            float horizontalSpeedSquared = math.lengthsq(horizontalVelocity);
            float currentHorizontalSpeed = ComputeMaxHorizontalSpeedScaled(defaultMaxHorizontalSpeed);

            // A vertical cap of zero or less disables the vertical limit.
            if (defaultMaxVerticalSpeed > 0.0f)
            {
                float verticalSpeedSquared = math.lengthsq(verticalVelocity);
                if (verticalSpeedSquared > defaultMaxVerticalSpeed * defaultMaxVerticalSpeed && verticalSpeedSquared > 0.0f)
                {
                    float3 normalizedVerticalVelocity = math.normalizesafe(verticalVelocity, float3.zero);
                    verticalVelocity = defaultMaxVerticalSpeed * normalizedVerticalVelocity;
                }
            }

            // The scaled horizontal cap always applies. With a cap of 10 and scale 0.5, a
            // horizontal speed of 10 along (6,0,8) becomes (3,0,4). A cap of zero removes all
            // horizontal motion.
            if (horizontalSpeedSquared > currentHorizontalSpeed * currentHorizontalSpeed && horizontalSpeedSquared > 0.0f)
            {
                float3 normalizedHorizontalVelocity = math.normalizesafe(horizontalVelocity, float3.zero);
                horizontalVelocity = currentHorizontalSpeed * normalizedHorizontalVelocity;
            }

            // Always writes Velocity back, even when neither part was capped.
            ForceVelocity(horizontalVelocity + verticalVelocity);

            // Each local rotation axis is clamped only when its cap is positive; a zero cap leaves
            // that axis free.
            if (defaultMaxRotationSpeed.x > 0.0f || defaultMaxRotationSpeed.y > 0.0f || defaultMaxRotationSpeed.z > 0.0f)
            {
                float3 localAngularVelocity = GetLocalAngularVelocity();

                if (defaultMaxRotationSpeed.x > 0.0f)
                {
                    localAngularVelocity.x = math.clamp(localAngularVelocity.x, -defaultMaxRotationSpeed.x, defaultMaxRotationSpeed.x);
                }
                if (defaultMaxRotationSpeed.y > 0.0f)
                {
                    localAngularVelocity.y = math.clamp(localAngularVelocity.y, -defaultMaxRotationSpeed.y, defaultMaxRotationSpeed.y);
                }
                if (defaultMaxRotationSpeed.z > 0.0f)
                {
                    localAngularVelocity.z = math.clamp(localAngularVelocity.z, -defaultMaxRotationSpeed.z, defaultMaxRotationSpeed.z);
                }

                ForceLocalAngularVelocity(localAngularVelocity);
            }
        }

        public void ApplyCutMinVelocityLimitation(float defaultMaxNotMovingSpeed, float defaultMaxVerySlowRotationSpeedSquare)
        {
            // The first argument is a plain speed and is squared here. The second is already
            // squared. For example, 0.1 becomes 0.01.
            float notMovingSpeedSquare = math.square(defaultMaxNotMovingSpeed);

            if (CleanHorizontalVelocityBelowNotMovingSpeed)
            {
                float3 localVelocity = GetLocalVelocity();
                // Uses strict `<` per local axis. Local Y, the vertical axis, is never zeroed
                // here.
                if (math.abs(localVelocity.x) < defaultMaxNotMovingSpeed)
                {
                    localVelocity.x = 0.0f;
                }
                if (math.abs(localVelocity.z) < defaultMaxNotMovingSpeed && !IgnoreCleanLongitudinalVelocity)
                {
                    localVelocity.z = 0.0f;
                }
                ForceLocalVelocity(localVelocity);
            }

            // Runs after the linear cleaning, so it sees the already-cleaned velocity. All four
            // conditions must hold for the angular velocity to be zeroed.
            if (CleanAngularVelocityBelowVerySlowRotationSpeedOnNotMovingSpeed 
                && math.lengthsq(AngularVelocity) < defaultMaxVerySlowRotationSpeedSquare 
                && math.lengthsq(Velocity) < notMovingSpeedSquare 
                && !IgnoreCleanLongitudinalVelocity)
            {
                ForceAngularVelocity(float3.zero);
            }
        }

        public void AddImpulse(float3 impulse)
        {
            Impulse += impulse;
        }

        public void AddLocalImpulse(float3 localImpulse)
        {
            // Rotated from the local to the world frame before being added.
            Impulse += GetVector(localImpulse);
        }

        public void AddImpulseFromVelocity(float3 velocity, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Adds mass times the velocity change; unlike ForceImpulseFromVelocity, it adds to the
            // pending impulse instead of replacing it.
            Impulse += dynamicsDataBlobReference.Value.Mass * velocity;
        }

        public void AddAngularImpulse(float3 angularImpulse)
        {
            AngularImpulse += angularImpulse;
        }

        public void AddLocalAngularImpulse(float3 localAngularImpulse)
        {
            AngularImpulse += GetVector(localAngularImpulse);
        }

        public void AddAngularImpulseFromAngularVelocity(float3 angularVelocity, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Multiplies each component by the matching inertia entry and adds the result to the
            // world-space AngularImpulse without any frame rotation.
            AddAngularImpulse(new float3(dynamicsDataBlobReference.Value.InertiaTensor.x * angularVelocity.x, dynamicsDataBlobReference.Value.InertiaTensor.y * angularVelocity.y, dynamicsDataBlobReference.Value.InertiaTensor.z * angularVelocity.z));
        }

        public void AddLocalImpulseAtAnchor(float3 localImpulse, float3 localAnchor, out float3 localAngularImpulse)
        {
            // The linear part is added in full. The torque, taken as local anchor cross local
            // impulse, is added too and returned through the out parameter.
            AddLocalImpulse(localImpulse);
            localAngularImpulse = math.cross(localAnchor, localImpulse);
            AddLocalAngularImpulse(localAngularImpulse);
        }

        public void SetLocalToWorld(float4x4 localToWorld)
        {
            // Rejects any matrix whose bottom row is not (0,0,0,1) with an ArithmeticException and
            // leaves the old pose untouched.
            if (localToWorld.c0.w != 0.0f || localToWorld.c1.w != 0.0f || localToWorld.c2.w != 0.0f || localToWorld.c3.w != 1.0f)
            {
                throw new System.ArithmeticException();
            }
            LocalToWorld = localToWorld;
            // math.fastinverse is exact only for rotation-plus-translation matrices; a matrix with
            // scale would give a wrong WorldToLocal.
            WorldToLocal = math.fastinverse(LocalToWorld);
        }
        /// <summary>
        /// Compute ground clearance of the object.
        /// </summary>
        public float ComputeGroundClearance()
        {
            // Positive on the side the normal points to and negative below the plane.
            return Ground.SignedDistanceToPoint(Position);
        }
        /// <summary>
        /// Compute weight using mass, gravity and extra gravity coefficients.
        /// </summary>
        public float3 ComputeWeight(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Mass 2, gravity (0,-9.81,0) and coefficient 0.5 give (0,-29.43,0).
            return dynamicsDataBlobReference.Value.Mass * Gravity * (1.0f + ExtraGravityCoefficient);
        }
        
        public float ComputeMaxHorizontalSpeedScaled(float defaultMaxHorizontalSpeed)
        {
            return defaultMaxHorizontalSpeed * MaxVelocityScale;
        }

        public void SetGravity(float3 gravity)
        {
            this.Gravity = gravity;
        }

        public void SetExtraGravityCoefficient(float value)
        {
            ExtraGravityCoefficient = value;
        }

        public void ApplyImpulse(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // The velocity change uses InvMass. The pending impulse is then added to the step
            // total and zeroed, so each impulse applies once.
            Velocity += GetVelocityOffset(dynamicsDataBlobReference, Impulse);
            LastAppliedImpulse += Impulse;
            Impulse = (float3)0.0f;
        }

        public void ApplyAngularImpulse(in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // Converted through the inverse inertia in the body frame, then recorded and zeroed
            // like the linear impulse.
            AngularVelocity += GetAngularVelocityOffset(dynamicsDataBlobReference, AngularImpulse);
            LastAppliedAngularImpulse += AngularImpulse;
            AngularImpulse = (float3)0.0f;
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // One method serves both directions. Each value is passed by reference and values
            // behind properties are copied into locals and written back, so after a read the
            // struct holds the stream values.
            serializer.SerializeObject(ref _flags, "Flags", parentDataVersion);

            serializer.Serialize(ref FrameCount, "frameCount");
            serializer.Serialize(ref ElapsedTime, "elapsedTime");
            serializer.Serialize(ref Velocity, "velocity");
            Vector3 angularVelocity = AngularVelocity;
            // The angular velocity goes through a local Vector3 and is written back afterwards.
            serializer.Serialize(ref angularVelocity, "angularVelocity");
            AngularVelocity = angularVelocity;
            Vector3 groundNormal = Ground.Normal;
            float groundDistance = Ground.Distance;
            serializer.Serialize(ref groundNormal, "groundNormal");
            serializer.Serialize(ref groundDistance, "groundDistance");
            // The ground plane is rebuilt from the serialized normal and distance.
            Ground = new Plane(groundNormal, groundDistance);

            serializer.Serialize(ref Gravity, "gravity");
            serializer.Serialize(ref ExtraGravityCoefficient, "extraGravityCoefficient");
            float3 position = Position;
            quaternion rotation = Rotation;
            serializer.Serialize(ref position, "position");
            serializer.Serialize(ref rotation, "rotation");
            // Rebuilt through SetLocalToWorld so WorldToLocal matches the restored pose.
            float4x4 localToWorld = new float4x4(rotation, position);
            SetLocalToWorld(localToWorld);
            serializer.Serialize(ref InTheAirRatio, "inTheAirRatio");
            serializer.Serialize(ref MaxVelocityScale, "maxVelocityScale");
            byte physicsState = (byte)PhysicsState;

            serializer.Serialize(ref physicsState, "physicsState");
            // Goes through the setter, so restoring a different state resets the timer and, for
            // Deactivated, zeroes the velocities just read. The timer is read after this so the
            // stored value wins.
            PhysicsState = (DynamicsPhysicsState)physicsState;
            serializer.Serialize(ref StateTimer, "physicsStateTimer");

            // Clearance is not stored; it is recomputed from the restored pose and ground.
            GroundClearance = ComputeGroundClearance();
        }

        public void Lerp(NativeDynamics nativeDynamics1, NativeDynamics nativeDynamics2, float ratio)
        {
            // Discrete values switch to the second snapshot only at ratio 1 or more; continuous
            // values are interpolated.
            FrameCount = ratio >= 1.0f ? nativeDynamics2.FrameCount : nativeDynamics1.FrameCount;
            ElapsedTime = math.lerp(nativeDynamics1.ElapsedTime, nativeDynamics2.ElapsedTime, ratio);
            Velocity = math.lerp(nativeDynamics1.Velocity, nativeDynamics2.Velocity, ratio);
            AngularVelocity = math.lerp(nativeDynamics1.AngularVelocity, nativeDynamics2.AngularVelocity, ratio);
            // The normal is spherically interpolated so it keeps its length; the distance is
            // interpolated linearly.
            Ground.Normal = MathUtils.Slerp(nativeDynamics1.Ground.Normal, nativeDynamics2.Ground.Normal, ratio);
            Ground.Distance = math.lerp(nativeDynamics1.Ground.Distance, nativeDynamics2.Ground.Distance, ratio);
            Gravity = math.lerp(nativeDynamics1.Gravity, nativeDynamics2.Gravity, ratio);
            ExtraGravityCoefficient = math.lerp(nativeDynamics1.ExtraGravityCoefficient, nativeDynamics2.ExtraGravityCoefficient, ratio);
            // Position is set before Rotation. The Rotation setter then keeps the new position, so
            // both parts end up interpolated.
            Position = math.lerp(nativeDynamics1.Position, nativeDynamics2.Position, ratio);
            Rotation = Quaternion.Slerp(nativeDynamics1.Rotation, nativeDynamics2.Rotation, ratio);
            InTheAirRatio = math.lerp(nativeDynamics1.InTheAirRatio, nativeDynamics2.InTheAirRatio, ratio);
            MaxVelocityScale = math.lerp(nativeDynamics1.MaxVelocityScale, nativeDynamics2.MaxVelocityScale, ratio);
            // Uses the setter, so switching into Deactivated zeroes the velocities interpolated
            // above; StateTimer is set after it so the snapshot value wins.
            PhysicsState = ratio >= 1.0f ? nativeDynamics2.PhysicsState : nativeDynamics1.PhysicsState;
            StateTimer = ratio >= 1.0f ? nativeDynamics2.StateTimer : nativeDynamics1.StateTimer;
            GroundClearance = ComputeGroundClearance();
        }
        /// <summary>
        /// Calls to this method are compiled only when the DEBUG_PHYSICS_CHECKVelocity symbol is
        /// defined.
        /// </summary>
        [Conditional("DEBUG_PHYSICS_CHECKVelocity")]
        public void CheckVelocity()
        {
            // A vector is zeroed as a whole if any component is NaN; infinite values are not
            // caught.
            if (math.isnan(Velocity.x) || math.isnan(Velocity.y) || math.isnan(Velocity.z))
            {
                Velocity = float3.zero;
            }
            if (math.isnan(AngularVelocity.x) || math.isnan(AngularVelocity.y) || math.isnan(AngularVelocity.z))
            {
                AngularVelocity = float3.zero;
            }
        }

    }
}
