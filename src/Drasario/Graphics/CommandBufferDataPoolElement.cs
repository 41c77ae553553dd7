/*
 * Pairs a command buffer with flag bits, where Used is bit one and Everything, -1, sets every bit.
 */
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct CommandBufferDataPoolElement
    {
        public CommandBufferDataPoolElementFlags flags;
        public CommandBuffer cmdBuffer;
    }

    [System.Flags]
    public enum CommandBufferDataPoolElementFlags
    {
        None = 0,
        Used = 1,
        Everything = -1
    }
}
