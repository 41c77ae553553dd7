/*
 * Defines a handle that holds an integer offset, with -1 as its invalid value, and an enum naming
 * graphics data kinds, from render textures and scalars to buffers and acceleration structures.
 */
namespace Drasario.Graphics
{
    public struct GraphicsDataHandle
    {
        public int offset;
        public const int InvalidHandleOffset = -1;
    }

    public enum GraphicsDataType
    {
        None,
        RenderTexture,
        SignedInteger,
        HalfScalar,
        Scalar,
        Vector2,
        Vector2i,
        Vector3,
        Vector3i,
        Vector4,
        CommandBuffer,
        Boolean,
        String,
        Fence,
        GraphicsBuffer,
        RendererList,
        AccelerationStructure,
        Module,
        Custom,
        Unknown
    }
}
