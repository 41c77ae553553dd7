namespace Drasario.Common
{
    using System.IO;

    /// <summary>
    /// Disposing this reader also disposes the stream it was given.
    /// </summary>
    public sealed class VelravexBinaryReader : BinaryReader
    {
        public VelravexBinaryReader(Stream stream) : base(stream)
        {
        }
    }
}
