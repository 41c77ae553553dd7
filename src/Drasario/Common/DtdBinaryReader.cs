/*
 * Binary reader over a caller-supplied stream, adding nothing to BinaryReader.
 */
namespace Drasario.Common
{
    using System.IO;

    public sealed class DtdBinaryReader : BinaryReader
    {
        public DtdBinaryReader(Stream stream) : base(stream)
        {
        }
    }
}
