// Stand-in for Unity Entities (Unity.Transforms: LocalTransform, LocalToWorld, Parent, PostTransformMatrix):
// not the package; an entity's position, rotation and uniform scale and its world matrix.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        /// <summary>
        /// This is the only factory member here; the package also has Identity, FromPosition,
        /// FromRotation and others. A default LocalTransform has Scale 0, as in the package, so a
        /// transform built field by field needs Scale set to 1.
        /// </summary>
        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale) => new LocalTransform { Position = position, Scale = scale, Rotation = rotation };

        public float3 Right() => TransformDirection(new float3(1, 0, 0));
        public float3 Up() => TransformDirection(new float3(0, 1, 0));
        public float3 Forward() => TransformDirection(new float3(0, 0, 1));

        public float3 TransformPoint(float3 point) => Position + math.rotate(Rotation, point) * Scale;
        public float3 InverseTransformPoint(float3 point) => math.rotate(math.inverse(Rotation), point - Position) / Scale;
        public float3 TransformDirection(float3 direction) => math.rotate(Rotation, direction);
        public float3 InverseTransformDirection(float3 direction) => math.rotate(math.inverse(Rotation), direction);
        public LocalTransform Inverse()
        {
            var inv = math.inverse(Rotation);
            float invScale = 1f / Scale;
            return FromPositionRotationScale(math.rotate(inv, -Position) * invScale, inv, invScale);
        }

        public float4x4 ToMatrix() => float4x4.TRS(Position, Rotation, new float3(Scale, Scale, Scale));

        public LocalTransform Translate(float3 translation) { var t = this; t.Position += translation; return t; }
        public LocalTransform Rotate(quaternion rotation) { var t = this; t.Rotation = math.mul(rotation, Rotation); return t; }

        public override string ToString() => $"Position={Position} Rotation={Rotation} Scale={Scale}";
    }

    public struct LocalToWorld : IComponentData
    {
        public float4x4 Value;
        public float3 Right => math.normalize(Value.c0.xyz);
        public float3 Up => math.normalize(Value.c1.xyz);
        public float3 Forward => math.normalize(Value.c2.xyz);
        public float3 Position => Value.c3.xyz;
        public quaternion Rotation => new quaternion(new float3x3(math.normalize(Value.c0.xyz), math.normalize(Value.c1.xyz), math.normalize(Value.c2.xyz)));
    }

    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    [InternalBufferCapacity(8)]
    public struct Child : IBufferElementData
    {
        public Entity Value;
    }

    public struct PostTransformMatrix : IComponentData
    {
        public float4x4 Value;
    }

    /// <summary>Marks an entity whose transform the transform systems do not write.</summary>
    public struct Static : IComponentData { }
}
