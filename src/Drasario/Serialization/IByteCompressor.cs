/*
 * Declares paired compression and decompression of serialized byte arrays.
 */
namespace Drasario.Serialization {
    public interface IByteCompressor {
        byte[] Compress(byte[] serializedData);
        byte[] Decompress(byte[] compressedData);
    }
}
