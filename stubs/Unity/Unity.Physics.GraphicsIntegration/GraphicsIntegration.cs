// Stand-in for Unity Physics (Unity.Physics.GraphicsIntegration: PhysicsGraphicalSmoothing, the interpolation buffer,
// MostRecentFixedTime and its recording system, GraphicalSmoothingUtility, SmoothRigidBodiesGraphicalMotion): not the
// package; the data and the interpolation/extrapolation maths. The built-in smoothing system writes nothing (the game
// turns it off and smooths bodies itself).
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Unity.Physics.GraphicsIntegration
{
    public struct PhysicsGraphicalSmoothing : IComponentData
    {
        public PhysicsVelocity CurrentVelocity;
        public byte ApplySmoothing;
    }

    public struct PhysicsGraphicalInterpolationBuffer : IComponentData
    {
        public RigidTransform PreviousTransform;
        public PhysicsVelocity PreviousVelocity;
    }

    public struct MostRecentFixedTime : IBufferElementData
    {
        public double ElapsedTime;
        public float DeltaTime;
    }

    public static class GraphicalSmoothingUtility
    {
        /// <summary>The pose a body would reach in timeAhead at its current velocity (angular velocity in its motion space).</summary>
        public static RigidTransform Extrapolate(ref RigidTransform currentTransform, ref PhysicsVelocity currentVelocity, ref PhysicsMass mass, float timeAhead)
        {
            var worldFromMotion = math.mul(currentTransform, mass.Transform);
            var pos = worldFromMotion.pos;
            var rot = worldFromMotion.rot;
            Integrator.IntegratePosition(ref pos, currentVelocity.Linear, timeAhead);
            Integrator.IntegrateOrientation(ref rot, currentVelocity.Angular, timeAhead);
            return math.mul(new RigidTransform(rot, pos), math.inverse(mass.Transform));
        }

        /// <summary>Linear blend of positions and spherical blend of rotations, by normalizedTimeAhead in [0, 1].</summary>
        public static RigidTransform Interpolate(ref RigidTransform previousTransform, ref RigidTransform currentTransform, float normalizedTimeAhead) =>
            new RigidTransform(
                math.nlerp(previousTransform.rot, currentTransform.rot, normalizedTimeAhead),
                math.lerp(previousTransform.pos, currentTransform.pos, normalizedTimeAhead));

    }

    /// <summary>Keeps the time of the most recent fixed step in a singleton buffer.</summary>
    [UpdateInGroup(typeof(BeforePhysicsSystemGroup))]
    public partial class RecordMostRecentFixedTime : SystemBase
    {
        Entity _singleton;

        protected internal override void OnCreate()
        {
            _singleton = EntityManager.CreateEntity();
            EntityManager.AddBuffer<MostRecentFixedTime>(_singleton);
        }

        protected internal override void OnUpdate()
        {
            if (!EntityManager.Exists(_singleton)) return;
            var buffer = EntityManager.GetBuffer<MostRecentFixedTime>(_singleton);
            var value = new MostRecentFixedTime { ElapsedTime = World.Time.ElapsedTime, DeltaTime = World.Time.DeltaTime };
            if (buffer.Length == 0) buffer.Add(value); else buffer[0] = value;
        }
    }

    /// <summary>Before each step, the bodies' current pose and velocity become their previous ones.</summary>
    [UpdateInGroup(typeof(BeforePhysicsSystemGroup))]
    public partial class BufferInterpolatedRigidBodiesMotion : SystemBase
    {
        EntityQuery _query;

        protected internal override void OnCreate()
        {
            _query = GetEntityQuery(ComponentType.ReadWrite<PhysicsGraphicalInterpolationBuffer>(), ComponentType.ReadOnly<LocalTransform>(), ComponentType.ReadOnly<PhysicsVelocity>());
        }

        protected internal override void OnUpdate()
        {
            var entities = _query.ToEntityArray(Unity.Collections.Allocator.Temp);
            foreach (var e in entities)
            {
                var lt = EntityManager.GetComponentData<LocalTransform>(e);
                EntityManager.SetComponentData(e, new PhysicsGraphicalInterpolationBuffer
                {
                    PreviousTransform = new RigidTransform(lt.Rotation, lt.Position),
                    PreviousVelocity = EntityManager.GetComponentData<PhysicsVelocity>(e)
                });
            }
            entities.Dispose();
        }
    }

    /// <summary>The package's smoothing system; here it leaves LocalToWorld to the transform systems.</summary>
    [UpdateInGroup(typeof(TransformSystemGroup))]
    [UpdateBefore(typeof(LocalToWorldSystem))]
    public partial struct SmoothRigidBodiesGraphicalMotion : ISystem
    {
        public void OnCreate(ref SystemState state) { }
        public void OnUpdate(ref SystemState state) { }
        public void OnDestroy(ref SystemState state) { }
    }
}
