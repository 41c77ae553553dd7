// Stand-in for the Zlib library's ZlibStream (Zlib.ZlibStream.CompressBuffer / UncompressBuffer): not that library;
// it hands the work on to System.IO.Compression.ZLibStream, which reads and writes the same zlib (RFC 1950) format.
using System.IO;
using System.IO.Compression;

namespace Zlib
{
    public static class ZlibStream
    {
        public static byte[] CompressBuffer(byte[] b)
        {
            using var output = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
                z.Write(b, 0, b.Length);
            return output.ToArray();
        }

        public static byte[] UncompressBuffer(byte[] compressed)
        {
            using var input = new MemoryStream(compressed);
            using var z = new System.IO.Compression.ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            z.CopyTo(output);
            return output.ToArray();
        }
    }
}
