/*
 * Enumerates the kind of resource being disposed and when: immediately with or without a GPU
 * flush, or postponed.
 */
namespace Drasario.Graphics
{
    public enum DisposeResourceType
    {
        Memory,
        Buffer,
        Texture
    }

    public enum DisposeType
    {
        ImmediateWithPriorGPUFlush,
        ImmediateNoGPUFlush,
        PostponedToNFrame
    }
}
