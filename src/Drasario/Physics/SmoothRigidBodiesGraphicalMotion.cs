/*
 * Draws each smoothed rigid body at a pose chosen for the current frame, and turns off the
 * built-in Unity Physics smoothing system when it is created. OnUpdate reads the smoothing
 * singleton and the elapsed time and schedules SmoothMotionJob in parallel over the entities of
 * the stored query. For each body, the job picks the current pose, the previous pose, a blend of
 * the two, or a velocity-based projection. It then writes the result into LocalToWorld and sets
 * the body's ApplySmoothing flag back to 1.
 */
using Unity.Assertions;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Burst;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Drasario.Physics.DOTS;

namespace Drasario.Physics
{
    /// <summary>
    /// Translates the simulated rigid body motion of dynamic rigid bodies with ComponentType.ReadWrite<PhysicsGraphicalSmoothing>
    /// is computed from the interpolation or extrapolation.
    /// This system is updated before LocalToWorldSystem.
    /// </summary>
    [BurstCompile]
    [UpdateInGroup(typeof(TransformSystemGroup))]
    [UpdateBefore(typeof(LocalToWorldSystem))]
    public partial struct SmoothRigidBodiesGraphicalMotion : ISystem
    {
        /// <summary>
        /// This one query both gates the update and defines which entities the job visits, so the
        /// job only ever runs on bodies that have all three components.
        /// </summary>
        EntityQuery _smoothedDynamicBodiesQuery;

        public void OnCreate(ref SystemState state)
        {
            // Require rigid body motion is smoothed.
            _smoothedDynamicBodiesQuery = state.GetEntityQuery(ComponentType.ReadOnly<LocalTransform>(), ComponentType.ReadWrite<LocalToWorld>(), ComponentType.ReadWrite<PhysicsGraphicalSmoothing>());
            // Without a matching entity the system skips OnUpdate entirely.
            state.RequireForUpdate(_smoothedDynamicBodiesQuery);

            // Require rigid bodies are smoothed from a smoothing timing.
            state.RequireForUpdate<MostRecentFixedTime>();
            // OnUpdate calls GetSingleton on this type, which throws unless exactly one instance
            // exists, so the update is held back until it does.
            state.RequireForUpdate<PhysicsGraphicalSmoothingSingletonComponentData>();

            // Disable the built-in Unity Physics smoothing system.
            var builtInSmoothingSystem = state.World.GetExistingSystem<global::Unity.Physics.GraphicsIntegration.SmoothRigidBodiesGraphicalMotion>();
            // Turning the built-in system off keeps two systems from writing LocalToWorld for the
            // same smoothed bodies.
            state.World.Unmanaged.ResolveSystemStateRef(builtInSmoothingSystem).Enabled = false;
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The singleton is copied into the job by value, so the job sees this frame's timing
            // even if the component changes later.
            var physicsGraphicalSmoothingSingleton = SystemAPI.GetSingleton<PhysicsGraphicalSmoothingSingletonComponentData>();

            var physicsWorldIndex = SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorldIndex;
            // Chaining on state.Dependency makes the job wait for earlier writers of these
            // components, and makes later systems wait for this job.
            state.Dependency =
                new SmoothMotionJob
                {
                    ElapsedTime = state.WorldUnmanaged.Time.ElapsedTime,
                    PhysicsWorldIndex = physicsWorldIndex,

                    PhysicsGraphicalSmoothingSingleton = physicsGraphicalSmoothingSingleton,
                }.ScheduleParallel(_smoothedDynamicBodiesQuery, state.Dependency);
        }

        #region Internal Types

        /// <summary>
        /// A buffer storing the PhysicsWorldIndex assigned to a rigid body. This is stored as a buffer so that it can be elided from
        /// exported entities.
        /// </summary>
        [InternalBufferCapacity(256)]
        internal struct RigidBodySmoothingWorldIndex : IBufferElementData, System.IEquatable<RigidBodySmoothingWorldIndex>, System.IComparable<RigidBodySmoothingWorldIndex>
        {
            /// <summary>
            /// The index assigned to the rigid body in destination world.
            /// </summary>
            public int Value;
            /// <summary>
            /// Keeps only the numeric index, cast to int.
            /// </summary>
            public RigidBodySmoothingWorldIndex(PhysicsWorldIndex index) { Value = (int)index.Value; }
            public bool Equals(RigidBodySmoothingWorldIndex other) { return other.Value == Value; }
            /// <summary>
            /// Sorts in ascending order of Value.
            /// </summary>
            public int CompareTo(RigidBodySmoothingWorldIndex other) { return Value.CompareTo(other.Value); }
        }

        internal readonly partial struct SmoothMotionAspect : IAspect
        {
            /// <summary>
            /// Only LocalToWorld and PhysicsGraphicalSmoothing are writable; every other component
            /// is read only.
            /// </summary>
            readonly RefRW<LocalToWorld> _localToWorldRefRW;
            readonly RefRW<PhysicsGraphicalSmoothing> _physicsGraphicalSmoothingRefRW;

            readonly RefRO<LocalTransform> _localTransformRefRO;
            /// <summary>
            /// Optional refs may be absent, so callers must check the matching Has property before
            /// reading Value.
            /// </summary>
            [Optional] readonly RefRO<PostTransformMatrix> _postTransformMatrixRefRO;
            [Optional] readonly RefRO<PhysicsMass> _physicsMassRefRO;
            [Optional] readonly RefRO<PhysicsGraphicalInterpolationBuffer> _physicsGraphicalInterpolationBufferRefRO;

            public LocalToWorld LocalToWorld { get => _localToWorldRefRW.ValueRO; set => _localToWorldRefRW.ValueRW = value; }
            public PhysicsGraphicalSmoothing PhysicsGraphicalSmoothing { get => _physicsGraphicalSmoothingRefRW.ValueRO; set => _physicsGraphicalSmoothingRefRW.ValueRW = value; }
            public LocalTransform LocalTransform => _localTransformRefRO.ValueRO;
            public bool HasPostTransformMatrix => _postTransformMatrixRefRO.IsValid;
            public PostTransformMatrix PostTransformMatrix => _postTransformMatrixRefRO.ValueRO;
            public bool HasPhysicsMass => _physicsMassRefRO.IsValid;
            public PhysicsMass PhysicsMass => _physicsMassRefRO.ValueRO;
            public bool HasInterpolationBuffer => _physicsGraphicalInterpolationBufferRefRO.IsValid;
            public PhysicsGraphicalInterpolationBuffer InterpolationBuffer => _physicsGraphicalInterpolationBufferRefRO.ValueRO;
        }

        [BurstCompile]
        internal partial struct SmoothMotionJob : IJobEntity
        {
            [ReadOnly] public double ElapsedTime;
            [ReadOnly] public float TimeStep;
            [ReadOnly] public PhysicsWorldIndex PhysicsWorldIndex;
            [ReadOnly] public PhysicsGraphicalSmoothingSingletonComponentData PhysicsGraphicalSmoothingSingleton;

            [BurstCompile]
            public void Execute(SmoothMotionAspect smoothMotionAspect)
            {
                // Bodies without PhysicsMass fall back to a kinematic unit-sphere mass, so
                // Extrapolate still gets mass properties.
                var physicsMass = smoothMotionAspect.HasPhysicsMass ? smoothMotionAspect.PhysicsMass : PhysicsMass.CreateKinematic(MassProperties.UnitSphere);
                // This is a local copy; edits reach the entity only when it is written back at the
                // end of Execute.
                var physicsGraphicalSmoothingRW = smoothMotionAspect.PhysicsGraphicalSmoothing;
                var currentVelocity = physicsGraphicalSmoothingRW.CurrentVelocity;
                var currentTransform = new RigidTransform(smoothMotionAspect.LocalTransform.Rotation, smoothMotionAspect.LocalTransform.Position);
                RigidTransform targetTransform;

                //fixed time step's leftover.
                var timeAhead = PhysicsGraphicalSmoothingSingleton.TimeAhead;
                var fixedDeltaTime = PhysicsGraphicalSmoothingSingleton.FixedDeltaTime;
                // A negative lead time or a zero fixed step returns early, so LocalToWorld and
                // ApplySmoothing stay as they were this frame.
                if (timeAhead < 0 || fixedDeltaTime == 0) { return; }

                // Useing current transform without interpolation or extrapolation
                if (physicsGraphicalSmoothingRW.ApplySmoothing == 0 || timeAhead == 0)
                {
                    // This branch is reached with smoothing off, or with a zero lead time while
                    // smoothing is on; only the second case, with a buffer present, shows the
                    // previous pose.
                    if (smoothMotionAspect.HasInterpolationBuffer && physicsGraphicalSmoothingRW.ApplySmoothing != 0)
                    {
                        targetTransform = smoothMotionAspect.InterpolationBuffer.PreviousTransform; //time restore
                    }
                    else
                    {
                        targetTransform = currentTransform;
                    }
                }
                // Using the target transform interpolated with the current transform and the previous transform
                else if (smoothMotionAspect.HasInterpolationBuffer)
                {
                    var interpolationBuffer = smoothMotionAspect.InterpolationBuffer;
                    // Blends from the previous pose toward the current one by the normalized lead
                    // time; for example, 0.25 gives a pose a quarter of the way from previous to
                    // current.
                    var newTargetTransform = GraphicalSmoothingUtility.Interpolate(ref interpolationBuffer.PreviousTransform, ref currentTransform,
                        PhysicsGraphicalSmoothingSingleton.NormalizedTimeAhead);
                    targetTransform = newTargetTransform;
                }
                // Using the target transform extrapolated with the current transform and PhysicsVelocity
                else
                {
                    // Projects the current pose forward by timeAhead seconds using the stored
                    // velocity; for example, a linear velocity of (2,0,0) and a timeAhead of 0.01
                    // move the position by 0.02 along x.
                    var targetRigidTransform = GraphicalSmoothingUtility.Extrapolate(ref currentTransform, ref currentVelocity, ref physicsMass,
                        timeAhead);
                    targetTransform = targetRigidTransform;
                }

                // Writing the target transform to LocalToWorld
                smoothMotionAspect.LocalToWorld = BuildLocalToWorld(targetTransform, smoothMotionAspect);
                // Setting the flag back to 1 means a 0 written elsewhere turns smoothing off for
                // one frame only.
                physicsGraphicalSmoothingRW.ApplySmoothing = 1;
                smoothMotionAspect.PhysicsGraphicalSmoothing = physicsGraphicalSmoothingRW;
            }

            /// <summary>
            /// Scaling comes from PostTransformMatrix when it is present, otherwise from the
            /// uniform Scale, otherwise none is applied.
            /// </summary>
            public static LocalToWorld BuildLocalToWorld(RigidTransform transform, in SmoothMotionAspect smoothMotionAspect)
            {
                if (smoothMotionAspect.HasPostTransformMatrix)
                {
                    // Specialized LocalToWorld calculation that includes nonuniform scaling
                    var localToWorld = new LocalToWorld { Value = new float4x4(transform) };
                    // Multiplying on the right applies the post matrix in local space, before the
                    // rotation and translation, and it takes the place of LocalTransform.Scale.
                    localToWorld.Value = math.mul(localToWorld.Value, smoothMotionAspect.PostTransformMatrix.Value);
                    return localToWorld;
                }

                // A Scale of zero is treated as no scaling; Scale 2 instead multiplies the
                // rotation columns by 2 through TRS.
                if (smoothMotionAspect.LocalTransform.Scale != 0)
                {
                    // LocalToWorld with homogenous scaling
                    return new LocalToWorld { Value = float4x4.TRS(transform.pos, transform.rot, new float3(smoothMotionAspect.LocalTransform.Scale)) };
                }

                // LocalToWorld without scaling
                return new LocalToWorld { Value = new float4x4(transform) };
            }
        }
        #endregion
    }
}
