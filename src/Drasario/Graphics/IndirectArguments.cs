/*
 * Plain uint argument layouts for indirect GPU work: three thread-group counts for a dispatch,
 * four fields for a non-indexed draw and five for an indexed draw.
 */
namespace Drasario.Graphics
{
    public struct IndirectDispatchArguments
    {
        public uint threadGroupX;
        public uint threadGroupY;
        public uint threadGroupZ;
    }

    public struct IndirectDrawArguments
    {
        public uint indexCount;
        public uint instanceCount;
        public uint baseVertex;
        public uint baseInstance;
    }

    public struct IndirectDrawIndexedArguments
    {
        public uint indexCount;
        public uint instanceCount;
        public uint firstIndex;
        public uint baseVertex;
        public uint baseInstance;
    }
}
