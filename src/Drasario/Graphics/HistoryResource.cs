/*
 * Generic record pairing a resource with a hash code and frame index.
 */
namespace Drasario.Graphics
{
    public struct HistoryResource<T>
    {
        public int hashCode;
        public T resource;
        public int frameIndex;
    }
}
