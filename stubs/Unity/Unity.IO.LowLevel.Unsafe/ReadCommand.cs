// Stand-in for Unity.IO.LowLevel.Unsafe (ReadCommand, ReadCommandArray, ReadStatus, FileStatus): not the engine's
// async file reader; the plain data types the game's own reader fills and reads.
namespace Unity.IO.LowLevel.Unsafe
{
    public unsafe struct ReadCommand
    {
        public void* Buffer;
        public long Offset;
        public long Size;
    }

    public unsafe struct ReadCommandArray
    {
        public ReadCommand* ReadCommands;
        public int CommandCount;
    }

    public enum ReadStatus
    {
        Complete = 0,
        InProgress = 1,
        Failed = 2,
        Truncated = 4,
        Canceled = 5,
    }

    public enum FileStatus
    {
        Closed = 0,
        Pending = 1,
        Open = 2,
        OpenFailed = 3,
    }
}
