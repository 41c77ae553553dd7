/*
 * Pairs a file path with a Unity AsyncFileHandle that is created here without opening any file.
 */
using UnityEngine;
using Unity.IO.LowLevel.Unsafe;

namespace Drasario.Streaming.BigFile
{
    public class FileHandle
    {
        public string filePath;
        public AsyncFileHandle asyncHandle;

        public FileHandle(string filePath)
        {
            this.filePath = filePath;
            asyncHandle = new AsyncFileHandle();
        }
    }
}
