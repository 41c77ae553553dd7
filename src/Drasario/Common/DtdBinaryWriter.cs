/*
 * Binary writer over an internal MemoryStream; ToArray copies out the bytes written to it.
 */
namespace Drasario.Common
{
    using System.IO;

    public sealed class DtdBinaryWriter : BinaryWriter
    {
        public DtdBinaryWriter() : base(new MemoryStream())
        {
        }

        public byte[] ToArray()
        {
            return (this.OutStream as MemoryStream).ToArray();
        }
    }
}
