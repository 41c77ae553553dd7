/*
 * Holds the constants BinCount and Size, and a Bin struct with Size inline uint counters.
 */
namespace Drasario.Graphics
{
    public struct CPURadixSort
    {
        public const int BinCount = 8;
        public const int Size = 256;

        public unsafe struct Bin
        {
            public fixed uint count[Size];
        }
    }
}
