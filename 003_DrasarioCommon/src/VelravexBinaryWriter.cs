namespace Drasario.Common
{
    using System.IO;

    public sealed class VelravexBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// Always writes into its own MemoryStream; ToArray copies everything written so far.
        /// </summary>
        public VelravexBinaryWriter() : base(new MemoryStream())
        {
        }

        public byte[] ToArray()
        {
            return (this.OutStream as MemoryStream).ToArray();
        }
    }
}
