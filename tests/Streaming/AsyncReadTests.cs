/*
 * Checks the asynchronous file reader. A file open is scheduled on a loading thread, a buffer of
 * raw-pointer read commands is submitted against it, and the test waits for completion and
 * inspects the buffer. Then the buffer is cleared and disposed, and the file handle is closed and
 * its job completed.
 */
using System.IO;
using Drasario.Streaming;
using Unity.IO.LowLevel.Unsafe;
using Xunit;

namespace Drasario.Tests.Streaming
{
    public class AsyncReadTests
    {
        [Fact]
        public unsafe void CommandBufferReadsEachRegionOfAFileOnTheLoadingThreads()
        {
            string path = Path.GetTempFileName();
            var content = new byte[256];
            // Each byte holds its own offset, so a read at offset 10 must yield 10, 11, 12 and 13.
            for (int i = 0; i < content.Length; i++) content[i] = (byte)i;
            File.WriteAllBytes(path, content);

            var first = new byte[4];
            var second = new byte[3];
            AsyncFileHandle file = AsyncFileHandle.ScheduleOpenFile(path, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
            AsyncReadCommandBuffer buffer = AsyncReadCommandBuffer.Create(2);
            // The commands hold raw pointers, so the arrays stay pinned until the reads have
            // completed and the buffer is disposed.
            fixed (byte* a = first, b = second)
            {
                buffer.cmds[0] = new ReadCommand { Buffer = a, Offset = 10, Size = 4 };
                buffer.cmds[1] = new ReadCommand { Buffer = b, Offset = 200, Size = 3 };
                buffer.cmdCount = 2;
                AsyncReadCommandBuffer.Submit(ref buffer, ref file, closeFile: true);
                AsyncReadCommandBuffer.WaitForCompletion(ref buffer);

                Assert.True(AsyncReadCommandBuffer.IsComplete(&buffer));
                Assert.False(AsyncReadCommandBuffer.HasFailed(&buffer));
                AsyncReadCommandBuffer.Clear(ref buffer);
                AsyncReadCommandBuffer.Dispose(&buffer);
            }
            Assert.Equal(new byte[] { 10, 11, 12, 13 }, first);
            Assert.Equal(new byte[] { 200, 201, 202 }, second);
            Assert.True(AsyncFileHandle.IsClosed(file));
            // The handle's job is completed before the temporary file is deleted.
            file.handle.Complete();
            File.Delete(path);
        }

        [Fact]
        public unsafe void AMissingFileFailsToOpenAndItsReadFails()
        {
            // A fresh GUID in the name makes sure the path does not exist.
            string path = Path.Combine(Path.GetTempPath(), "drasario-missing-" + System.Guid.NewGuid() + ".bin");
            var target = new byte[4];
            AsyncFileHandle file = AsyncFileHandle.ScheduleOpenFile(path, DrasarioAsyncReadManager.ThreadIndex.Two);
            AsyncReadCommandBuffer buffer = AsyncReadCommandBuffer.Create(1);
            fixed (byte* a = target)
            {
                buffer.cmds[0] = new ReadCommand { Buffer = a, Offset = 0, Size = 4 };
                buffer.cmdCount = 1;
                // With closeFile false, the failed handle is closed explicitly after the buffer is
                // disposed.
                AsyncReadCommandBuffer.Submit(ref buffer, ref file, closeFile: false);
                AsyncReadCommandBuffer.WaitForCompletion(ref buffer);

                Assert.True(AsyncReadCommandBuffer.HasFailed(&buffer));
                Assert.True(AsyncFileHandle.HasFailed(file));
                AsyncReadCommandBuffer.Clear(ref buffer);
                AsyncReadCommandBuffer.Dispose(&buffer);
            }
            AsyncFileHandle.ScheduleCloseFile(ref file);
            file.handle.Complete();
        }
    }
}
