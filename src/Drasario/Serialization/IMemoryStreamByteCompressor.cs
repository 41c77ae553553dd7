/*
 * Adds a compression entry point that takes a MemoryStream instead of an array.
 */
using System.IO;

namespace Drasario.Serialization {
    public interface IMemoryStreamByteCompressor : IByteCompressor {
        byte[] Compress(MemoryStream memoryStream);
    }
}
